/*
 * Whether this app opens PDFs when they are double-clicked, read from the user's choice for .pdf
 * in the registry, and a way to the system's default-apps settings, where only the person may
 * change it.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ObreVia.Home;

public static class DefaultPdfApp
{
    /// <summary>True when the program registered for the user's .pdf choice is this exe.</summary>
    public static bool IsDefault
    {
        get
        {
            try
            {
                using RegistryKey? choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
                if (choice?.GetValue("ProgId") is not string progId || Environment.ProcessPath is not { } exe)
                    return false;
                using RegistryKey? command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
                return command?.GetValue(null) is string line && line.Contains(exe, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // An unreadable registry says nothing either way; the Choose button stays offered.
                return false;
            }
        }
    }

    /// <summary>Opens the system settings page for default apps.</summary>
    public static void OpenSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); }
        catch
        {
            // Without the settings app there is nowhere to send the person.
        }
    }
}
