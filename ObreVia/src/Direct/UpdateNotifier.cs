using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Resources;

namespace ObreVia.Direct;

/// <summary>Checks for a new version and lets the user choose. It works the same way for
/// the user who turned automatic checks on and for the one who pressed the button.</summary>
/// <remarks>A build that installs by itself starts the installer instead of asking.</remarks>
public sealed class UpdateNotifier(UpdateChecker checker)
{
    /// <summary>The running version, as the manifest names it.  It is read once because it
    /// does not change while the process is running.</summary>
    public static Version CurrentVersion { get; } =
        UpdateManifest.Normalize(typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0));

    /// <summary>Installs a found update at once instead of asking, when it comes with an installer.</summary>
    public bool InstallsAtOnce { get; init; }

    /// <summary>The offer that the last successful check saved, if it is still newer than
    /// the running version.</summary>
    /// <returns>The saved offer, or <c>null</c> if there is none.  The installer is kept
    /// only when its address, length, hash and signature were all saved intact.</returns>
    public UpdateInfo? Available
    {
        get
        {
            var saved = Preferences.Shared.AvailableUpdate;
            var version = saved == null ? null : UpdateManifest.ParseVersion(saved.Version);
            if (version == null || !UpdateManifest.IsNewer(version, CurrentVersion))
                return null;

            UpdateInstaller? offered = null;
            if (saved is { File: { } file, Length: > 0, Sha256: { } sha, Signature: { } signature }
                && Uri.TryCreate(file, UriKind.Absolute, out var packageAddress)
                && UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == packageAddress)
            {
                try { offered = new UpdateInstaller(packageAddress, saved.Length, sha, Convert.FromBase64String(signature)); }
                catch (FormatException) { }
            }
            return new(version,
                       UpdateManifest.Link(saved!.Download, UpdateManifest.DefaultDownload),
                       UpdateManifest.Link(saved.Notes, UpdateManifest.DefaultNotes),
                       offered, saved.Critical);
        }
    }

    /// <summary>Keeps asking, once per check interval, for as long as <paramref name="stop"/>
    /// is not signaled, and announces a new version as soon as one is found.</summary>
    public async void Start(CancellationToken stop)
    {
        try
        {
            // The first check waits a little after launch.
            await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // A build that installs by itself always checks.
                    if (Preferences.Shared.CheckForUpdates || InstallsAtOnce)
                    {
                        var check = await CheckAsync(announce: true, stop);
                        // An offer that is still unanswered may be brought up again.
                        if (Available is { } unanswered
                            && UpdateAnnouncement.RemindsUnanswered(
                                   check.Status, unanswered.Critical, _checkedSinceLaunch)
                            && ShouldAnnounce(unanswered, firstCheckSinceLaunch: false))
                            await AnnounceAsync(unanswered, stop);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException) { /* tried again next round */ }
                await Task.Delay(UpdateAnnouncement.CheckInterval, stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Asks the feed whether there is anything newer.  The periodic check and
    /// the menu item ask the same question.</summary>
    /// <param name="announce">Whether a new version may be announced.</param>
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        var check = await checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
        if (check.Status is not (UpdateStatus.Available or UpdateStatus.UpToDate))
            return check;

        Preferences.Shared.LastUpdateCheck = DateTimeOffset.UtcNow;

        var firstCheckSinceLaunch = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;

        if (check is { Status: UpdateStatus.Available, Update: { } update })
        {
            // Saved before anything is asked, together with what the manifest says about
            // the installer.
            var installer = update.Installer;
            Preferences.Shared.AvailableUpdate = new(Format(update.Version), update.Download.AbsoluteUri,
                update.Notes.AbsoluteUri, installer?.File.AbsoluteUri, installer?.Length ?? 0L,
                installer?.Sha256, installer == null ? null : Convert.ToBase64String(installer.Signature), update.Critical);

            if (InstallsAtOnce && installer is not null)
            {
                SelfUpdate.Shared.Install(update);
                return check;
            }
            if (announce && ShouldAnnounce(update, firstCheckSinceLaunch))
                await AnnounceAsync(update, stop);
        }
        // Nothing newer: an offer saved earlier no longer stands.
        else if (Preferences.Shared.AvailableUpdate != null)
            Preferences.Shared.AvailableUpdate = null;
        return check;
    }

    /// <summary>Whether this check asks about it.</summary>
    private static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        var alert = Preferences.Shared.CriticalUpdateAlert;
        return UpdateAnnouncement.ShouldAnnounce(
            Format(update.Version), update.Critical,
            Preferences.Shared.AnnouncedUpdate, alert is { } a ? (a.Version, a.Date) : null,
            firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }

    /// <summary>Asks about it, once.</summary>
    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        // The moment the decision is made.
        var decided = DateTimeOffset.UtcNow;

        // Waits while a modal window is open, an update is being installed, or the user
        // does not accept notices.
        while (ComponentDispatcher.IsThreadModal || SelfUpdate.Shared.IsUnderway || !UserAcceptsNotices())
            await Task.Delay(TimeSpan.FromSeconds(30), stop);

        // After the wait, only an offer that is still unanswered and still current is shown.
        var formatted = Format(update.Version);
        var answered = update.Critical
            ? Preferences.Shared.CriticalUpdateAlert is { } alert
              && alert.Version == formatted && alert.Date >= decided
            : Preferences.Shared.AnnouncedUpdate == formatted;
        if (answered
            || !Preferences.Shared.CheckForUpdates
            || Available?.Version != update.Version)
            return;
        Show();
    }

    /// <summary>Whether the person on this workstation would want to be interrupted now.</summary>
    /// <remarks>If the question itself fails, the answer is yes.</remarks>
    private static bool UserAcceptsNotices()
    {
        try
        {
            return SHQueryUserNotificationState(out var state) != 0
                   || state == 5;                                                  // QUNS_ACCEPTS_NOTIFICATIONS
        }
        catch (Exception) { return true; }
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>Shows the offer.  If the offer is already on screen, it is brought to the front.</summary>
    public async void Show()
    {
        if (Available is not { } update) return;

        // While an installation is underway, the offer is handed to it.
        if (SelfUpdate.Shared.IsUnderway)
        {
            SelfUpdate.Shared.Install(update);
            return;
        }

        // Remembered as announced before the dialog opens.
        var formatted = Format(update.Version);
        Preferences.Shared.AnnouncedUpdate = formatted;
        if (update.Critical) Preferences.Shared.CriticalUpdateAlert = new(formatted, DateTimeOffset.UtcNow);

        if (_dialog != null) { _dialog.BringToFront(); return; }

        var current = AboutWindow.Version;
        // With an installer the dialog offers to install.  Without one it offers a download.
        _dialog = update.Installer == null
            ? new AlertDialog(
                Format(Strings.Update_Title, formatted),
                Format(Strings.Update_Text, current),
                [Strings.Update_Download, Strings.Update_WhatsNew, Strings.Update_Later], 2, 0)
            : update.Critical
                ? new AlertDialog(
                    Format(Strings.Update_CriticalTitle, formatted),
                    Format(Strings.Update_CriticalText, current),
                    [Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later], 2, 0)
                : new AlertDialog(
                    Format(Strings.Update_Title, formatted),
                    Format(Strings.Update_InstallText, current),
                    [Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later], 2, 0);

        int choice;
        try
        {
            choice = await _dialog.Present(AppWindows.Latest);
        }
        finally { _dialog = null; }

        switch (choice)
        {
            case 0 when update.Installer == null: DirectApp.Open(update.Download); break;
            case 0:                      SelfUpdate.Shared.Install(update); break;
            case 1:                      DirectApp.Open(update.Notes); break;
        }
    }

    private AlertDialog? _dialog;   // at most one offer at a time; raised again, not two.

    /// <summary>Checks in response to the menu item and says what came of it.  If there
    /// is an offer, it shows the offer.</summary>
    public async void CheckFromMenu(Window owner)
    {
        if (_checkingFromMenu) return;
        _checkingFromMenu = true;
        UpdateCheck check;
        try { check = await CheckAsync(announce: false); }
        catch (Exception) { check = new(UpdateStatus.Failed, null); }
        finally { _checkingFromMenu = false; }

        if (check.Status == UpdateStatus.Available)
        { Show(); return; }
        var (title, message) = MenuCheckNotice(check.Status);
        await new AlertDialog(title, message, [Strings.Common_OK], 0, 0).Present(
            owner.IsVisible ? owner : AppWindows.Latest);
    }

    /// <summary>What the menu item's dialog says for a check that found nothing to offer.</summary>
    internal static (string Title, string Message) MenuCheckNotice(UpdateStatus status)
    {
        if (status == UpdateStatus.UpToDate)
            return (Strings.Update_UpToDateTitle, Format(Strings.Update_UpToDateText, AboutWindow.Version));
        return (Strings.Update_CheckFailedTitle,
                status == UpdateStatus.Offline ? Strings.Update_Offline : Strings.Update_ErrorServer);
    }

    private bool _checkingFromMenu;

    /// <summary>Whether a check has succeeded since launch.</summary>
    private bool _checkedSinceLaunch;

    /// <summary>A Version as it is shown and remembered, as the manifest gave it.</summary>
    public static string Format(Version version) =>
        version.Revision > 0 ? version.ToString(4) : version.ToString(3);

    private static string Format(string text, params object?[] values) =>
        string.Format(CultureInfo.CurrentCulture, text, values);

    /// <summary>The section shown at the foot of Settings.</summary>
    public UIElement[] SettingsSection()
    {
        var progress = new ProgressBar
        {
            IsIndeterminate = true, Width = 60, VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 12, 0),
        };

        var checkNow = SettingsWindow.Button(Strings.Update_CheckNow, () => { });

        var updateNow = SettingsWindow.Button(Strings.Update_Now, () =>
        {
            // It makes the same choice as the dialog: install if there is an installer, otherwise download.
            if (Available is not { } update) return;
            if (update.Installer == null) DirectApp.Open(update.Download);
            else SelfUpdate.Shared.Install(update);
        });
        updateNow.Margin = new Thickness(8, 0, 0, 0);
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            updateNow.Style = accent;

        void showAvailable()
            => updateNow.Visibility = Available != null ? Visibility.Visible : Visibility.Collapsed;

        showAvailable();

        string versionText() => Available is { } update
            ? Format(Strings.Update_Available, Format(update.Version))
            : Strings.App_Name + " " + AboutWindow.Version;

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(progress);
        actions.Children.Add(checkNow);
        actions.Children.Add(updateNow);
        var row = SettingsWindow.Row(versionText(), actions);
        var status = (TextBlock)((StackPanel)row.Children[^1]).Children[0];
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(checkNow, Strings.Update_CheckNow);
        AutomationProperties.SetName(updateNow, Strings.Update_Now);

        async void runCheck(object sender, RoutedEventArgs e)
        {
            checkNow.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            status.Text = Strings.Update_Checking;
            UpdateCheck check;
            try { check = await CheckAsync(announce: false); }
            catch (Exception) { check = new(UpdateStatus.Failed, null); }
            finally
            {
                progress.Visibility = Visibility.Collapsed;
                checkNow.IsEnabled = true;
            }

            status.Text = check.Status switch
            {
                UpdateStatus.Available => Format(Strings.Update_Available, Format(check.Update!.Version)),
                UpdateStatus.UpToDate  => Format(Strings.Update_UpToDate, AboutWindow.Version),
                UpdateStatus.Offline   => Strings.Update_Offline,
                _                      => Strings.Update_ErrorServer,
            };
            showAvailable();
            if (check.Status == UpdateStatus.Available) Show();
        }

        checkNow.Click += runCheck;

        var automatic = new CheckBox { IsChecked = Preferences.Shared.CheckForUpdates, MinWidth = 0 };
        automatic.Click += (_, _) => Preferences.Shared.CheckForUpdates = automatic.IsChecked ?? false;

        return
        [
            SettingsWindow.HeadingText(Strings.Update_Section),
            SettingsWindow.Card(SettingsWindow.Row(Strings.Update_CheckAutomatically, automatic), row),
            SettingsWindow.FooterText(Strings.Update_Note),
        ];
    }
}
