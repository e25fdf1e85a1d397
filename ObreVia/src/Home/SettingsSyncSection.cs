/*
 * Builds the settings window's sync rows and keeps them in step with the engine and state through
 * one local Show routine that every handler calls last. Checking the box reuses the saved folder
 * if it still exists, or else asks for one. Start then enables the engine, first asking which copy
 * wins when the folder already holds settings; unchecking disables syncing. Picking a folder while
 * syncing is off only records it; while on, a different folder restarts syncing there. Engine
 * status changes are marshalled to the UI thread and subscribed only while the checkbox is loaded.
 */
using ObreVia.Engine.Sync;
using ObreVia.Foundation;
using ObreVia.Resources;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObreVia.Home;

/// <summary>
/// The settings folder section of the settings window.
/// </summary>
internal static class SettingsSyncSection
{
    /// <summary>
    /// Replaces the folder browser, for a sync test.
    /// </summary>
    [ThreadStatic]
    internal static Func<string?>? PickFolder;

    /// <summary>Builds the section for the settings window.</summary>
    public static UIElement[] Build(Window owner, SettingsSyncEngine engine, ISettingsSyncState state)
    {
        CheckBox keep = new() { MinWidth = 0 };
        // The button's real handler is attached to Click further down.
        Button pick = SettingsWindow.Button(Strings.SettingsSync_Choose, () => { });
        Grid folderRow = SettingsWindow.Row(Strings.SettingsSync_Folder, pick, "");
        AutomationProperties.SetName(pick, Strings.SettingsSync_Choose);
        // Relies on the layout from SettingsWindow.Row: the casts throw if the row's last child is
        // not a StackPanel holding a TextBlock at this index.
        TextBlock folderText = (TextBlock)((StackPanel)folderRow.Children[^1]).Children[1];
        folderText.TextWrapping = TextWrapping.NoWrap;
        folderText.TextTrimming = TextTrimming.CharacterEllipsis;

        Button syncNow = SettingsWindow.Button(Strings.SettingsSync_SyncNow, () => engine.SyncNow());
        Grid statusRow = SettingsWindow.Row("", syncNow, null);
        AutomationProperties.SetName(syncNow, Strings.SettingsSync_SyncNow);
        TextBlock status = (TextBlock)((StackPanel)statusRow.Children[^1]).Children[0];
        // Polite lets screen readers announce a new status without interrupting what they are
        // reading.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        // Show rereads everything from state and engine, so the checkbox always ends up matching
        // state.Enabled even after a refused or dismissed start.
        void Show()
        {
            keep.IsChecked = state.Enabled;
            folderText.Text = state.Folder is { Length: > 0 } ? state.Folder : Strings.SettingsSync_NoFolder;
            folderText.ToolTip = state.Folder is { Length: > 0 } ? state.Folder : null;
            syncNow.IsEnabled = state.Enabled;
            status.Text = state.Enabled ? StatusText(engine.Status, state.LastSynced, DateTime.Now) : "";
            // A resource reference rather than a fixed brush, so the colour follows theme changes;
            // the critical brush is used only while syncing is on and the folder cannot be read.
            status.SetResourceReference(TextBlock.ForegroundProperty, state.Enabled && engine.Status == SettingsSyncStatus.CannotRead
                ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        }

        keep.Click += (_, _) =>
        {
            if (keep.IsChecked == true)
            {
                // The saved folder is reused without asking only while it still exists on disk;
                // otherwise the browser opens.
                string? folder = state.Folder is { Length: > 0 } existing && Directory.Exists(existing)
                    ? existing : Pick(owner, state.Folder);
                // No folder chosen or the question dismissed: the engine is left untouched and the
                // box is unchecked again.
                if (folder is null || !Start(owner, engine, folder))
                    keep.IsChecked = false;
            }
            else
                engine.Disable();
            Show();
        };
        pick.Click += (_, _) =>
        {
            string? folder = Pick(owner, state.Folder);
            if (folder is null) return;
            // While syncing is off, the chosen folder is only stored, so checking the box later
            // reuses it without browsing again.
            if (!state.Enabled)
                state.Folder = folder;
            else if (!SameFolder(folder, state.Folder))
                Start(owner, engine, folder);
            Show();
        };

        Action changed = () =>
        {
            // StatusChanged may be raised off the UI thread, so Show is queued on the checkbox's
            // dispatcher when called from another thread.
            if (keep.Dispatcher.CheckAccess())
                Show();
            else
                keep.Dispatcher.BeginInvoke(Show);
        };
        keep.Loaded += (_, _) =>
        {
            // Removing before adding keeps a repeated Loaded from subscribing twice; Unloaded
            // removes the handler so the engine stops updating controls that are gone.
            engine.StatusChanged -= changed;
            engine.StatusChanged += changed;
            Show();
        };
        keep.Unloaded += (_, _) => engine.StatusChanged -= changed;
        // Filled once at build time so the controls show the state before they are loaded.
        Show();

        return [
            SettingsWindow.HeadingText(Strings.SettingsSync_Section),
            SettingsWindow.Card(
                SettingsWindow.Row(Strings.SettingsSync_Keep, keep, null),
                folderRow,
                statusRow),
            SettingsWindow.FooterText(Strings.SettingsSync_Note),
        ];
    }

    /// <summary>The status line: waiting, unreadable, or when the settings were last synced.</summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced, DateTime now)
    {
        switch (status)
        {
            case SettingsSyncStatus.Waiting:
                return Strings.SettingsSync_Waiting;
            case SettingsSyncStatus.CannotRead:
                return Strings.SettingsSync_CannotRead;
            // Synced without a last-sync time, and any other status, fall through to an empty
            // line.
            case SettingsSyncStatus.Synced when lastSynced is { } at:
                {
                    // The stored offset is converted to this PC's zone before its date is compared
                    // with now; a sync at 23:30 UTC can be today or yesterday locally.
                    DateTime local = at.ToLocalTime().DateTime;
                    string time = local.ToString("t", CultureInfo.CurrentCulture);
                    // For example, a sync at 09:05 today gives the Today text with the short time,
                    // while one on an earlier day also carries the short date in the current
                    // culture.
                    return local.Date == now.Date
                        ? string.Format(Strings.SettingsSync_LastSyncedToday, time)
                        : string.Format(Strings.SettingsSync_LastSyncedOn, local.ToString("d", CultureInfo.CurrentCulture), time);
                }
        }
        return "";
    }

    /// <summary>
    /// Enables syncing into <paramref name="folder"/>, asking first when the folder already holds one.
    /// </summary>
    /// <remarks><c>false</c> when the question is dismissed without a choice, for the caller to put the
    /// checkbox back.</remarks>
    internal static bool Start(Window owner, SettingsSyncEngine engine, string folder)
    {
        bool keepThis = true;
        // The question is asked only when the folder already holds settings; otherwise keepThis
        // stays true.
        if (engine.FolderHasSettings(folder))
        {
            int choice = MessageDialog.Ask(owner,
                string.Format(Strings.SettingsSync_AskTitle, Strings.App_Name),
                Strings.SettingsSync_Note,
                [Strings.SettingsSync_UseFolder, Strings.SettingsSync_UseThis]);
            // The first button takes the folder's settings and the second keeps this PC's; any
            // other return, such as the dialog being closed, stops before the engine is enabled.
            if (choice is not (0 or 1))
                return false;
            keepThis = choice == 1;
        }
        engine.Enable(folder, keepThis);
        return true;
    }

    /// <summary>Asks for a folder, from the test seam when one is installed.</summary>
    private static string? Pick(Window owner, string? current)
    {
        // PickFolder is ThreadStatic, so a seam installed on one thread does not affect another.
        if (PickFolder is { } pick)
            return pick();
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Strings.SettingsSync_ChooseFolderTitle };
        // The browser starts in the current folder if it still exists, else in the first cloud
        // folder found, else wherever the dialog defaults.
        if (current is { Length: > 0 } && Directory.Exists(current))
            dialog.InitialDirectory = current;
        else if (CloudFolder() is { } cloud)
            dialog.InitialDirectory = cloud;
        // ShowDialog returns a nullable bool; only true yields a folder, and cancel or close gives
        // null.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// A folder the OS already syncs: OneDrive (set as an environment variable), iCloud Drive and
    /// Dropbox (both ordinary folders under the profile). The guesses only open the browser near one;
    /// the person still chooses.
    /// </summary>
    private static string? CloudFolder()
    {
        // Candidates are tried in order; unset variables give null and are skipped by the length
        // check, and the first folder that exists wins.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new[]
        {
            Environment.GetEnvironmentVariable("OneDrive"),
            Environment.GetEnvironmentVariable("OneDriveConsumer"),
            Environment.GetEnvironmentVariable("OneDriveCommercial"),
            Path.Combine(profile, "iCloudDrive"),
            Path.Combine(profile, "Dropbox"),
        }.FirstOrDefault(folder => folder is { Length: > 0 } && Directory.Exists(folder));
    }

    /// <summary>Whether two paths name the same folder, ignoring case and a trailing separator.</summary>
    private static bool SameFolder(string a, string? b)
    {
        // Without a saved folder nothing matches, so picking while on always starts syncing.
        if (b is null) return false;
        try
        {
            // GetFullPath resolves relative segments and TrimEnd drops a trailing backslash, so
            // "D:\Sync\" and "d:\sync" compare equal.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unparsable path counts as different, so the pick handler goes on to Start with
            // it.
            return false;
        }
    }
}
