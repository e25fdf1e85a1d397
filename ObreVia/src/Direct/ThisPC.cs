using System;
using Microsoft.Win32;

namespace ObreVia.Direct;

/// <summary>OS identity of the machine the program runs on.</summary>
public static class ThisPC
{
    /// <summary>Windows version from Environment.OSVersion, with the update build revision (UBR)
    /// read from the registry as the fourth part (0 when it cannot be read).</summary>
    public static Version WindowsVersion
    {
        get
        {
            var os = Environment.OSVersion.Version;
            var ubr = 0;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key?.GetValue("UBR") is int revision) ubr = revision;
            }
            catch (Exception) { /* registry unavailable — fall back to the version API alone */ }
            return new Version(os.Major, os.Minor, Math.Max(os.Build, 0), ubr);
        }
    }
}
