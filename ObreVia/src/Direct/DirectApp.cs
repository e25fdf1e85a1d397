/*
 * Sets up the direct-download extras at startup. Start builds the update notifier, the
 * installation counter and the reviewer around one settings object backed by user preferences, and
 * can launch a background loop that tries an installation count each hour. One cancellation
 * source, fired by Stop, ends both the update checks and that loop. The machine identity is read
 * through a replaceable delegate that UseInstallation can swap.
 */
using System.Collections;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;

namespace ObreVia.Direct;

/// <summary>
/// The direct business surface: update checking, reviews and anonymous
/// installation counting. Counting runs on <see cref="CountsInstallations"/>.
/// </summary>
public static class DirectApp
{
    /// <summary>Used for update checks.</summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 1024 * 1024
    };

    /// <summary>Stops the installation pings.</summary>
    private static readonly CancellationTokenSource Stopping = new();
    /// <summary>The machine identity source; replaceable through <see cref="UseInstallation"/>.</summary>
    private static Func<string?> s_machine = Installation.MachineId;
    /// <summary>
    /// Both this flag and the countInstallation argument of Start must be true for the hourly loop
    /// to start.
    /// </summary>
    private static readonly bool CountsInstallations = true;
    private static IInstallCountSettings? s_installSettings;
    private static InstallCounter? s_installs;
    private static Reviewer? s_reviews;

    /// <summary>
    /// Throws until Start has run.
    /// </summary>
    public static Reviewer Reviews =>
        s_reviews ?? throw new InvalidOperationException("DirectApp.Start was not called.");

    public static UpdateNotifier? Updates { get; private set; }

    /// <param name="installUpdateNow">Developer mode: an update found is installed immediately. Ignored when <paramref name="automated"/>.</param>
    public static void Start(bool automated, bool countInstallation, bool installUpdateNow = false)
    {
        // Created even for automated runs, so update UI has something to bind to; InstallsAtOnce
        // is never set when automated.
        Updates = new UpdateNotifier(new UpdateChecker(Http))
        {
            InstallsAtOnce = installUpdateNow && !automated
        };
        // An automated run mounts update UI but performs no update checks.
        if (!automated)
            Updates.Start(Stopping.Token);

        DirectSettings settings = new();
        s_installSettings = settings;
        // The lambdas read s_machine on every call, so a delegate set later through
        // UseInstallation also reaches the counter and reviewer built here.
        s_installs = new InstallCounter(InstallCounter.CreateClient(), settings, () => s_machine());
        s_reviews = new Reviewer(new ReviewSender(ReviewSender.CreateClient()), settings, "pdf", () => s_machine());
        // The task is discarded; the loop handles its own failures and cancellation.
        if (countInstallation && CountsInstallations) _ = CountInstallationDaily();
    }

    /// <summary>Test seam: substitutes installation storage and identity.</summary>
    public static void UseInstallation(IInstallCountSettings settings, Func<string?> machine)
    {
        // The new settings reach only code that reads s_installSettings afterwards, such as
        // InstallationSettings and IdeasPage; the counter built in Start keeps the object it was
        // given.
        s_installSettings = settings;
        s_machine = machine;
    }

    /// <summary>The installation rows; empty when counting is unavailable.</summary>
    public static UIElement[] InstallationSettings() =>
        s_installSettings is { } settings
            ? new InstallationSection(settings, s_machine, CopyText, Open, CultureInfo.CurrentUICulture.Name).Elements
            : [];

    private static bool CopyText(string text)
    {
        try { Clipboard.SetText(text); return true; }
        catch (Exception) { return false; }   // a busy clipboard is not an error to report
    }

    /// <summary>
    /// After this the hourly loop stops at its next delay or loop check, and the token given to the
    /// update notifier is cancelled.
    /// </summary>
    public static void Stop() => Stopping.Cancel();

    /// <summary>Update availability, for the hamburger menu.</summary>
    public static IEnumerable<(string Title, Action Open)> MenuItems()
    {
        if (Updates?.Available != null)
            yield return (Strings.Update_MenuItem, Updates.Show);
    }

    /// <summary>Manually checks for updates.</summary>
    public static void CheckForUpdates(Window owner) => Updates?.CheckFromMenu(owner);

    public static void Open(Uri page) => ObreVia.Document.LinkOpener.Open(page);

    /// <summary>Opens the idea page with this installation's anonymous identifier.</summary>
    public static void SuggestFeature() => Open(IdeasPage());

    internal static Uri IdeasPage()
    {
        // The cast needs the settings to implement IInstallationSettings as well; DirectSettings
        // does, and a substitute must too. Without settings, an empty identifier is passed.
        string? id = s_installSettings is { } settings
            ? Installation.IdFor("pdf", s_machine, (IInstallationSettings)settings) : null;
        return WebIdea.Address("pdf", CultureInfo.CurrentUICulture.Name, id ?? "");
    }

    /// <summary>
    /// First attempt a minute after start, then one each hour; whether anything is sent on an
    /// attempt is left to SendIfDueAsync. A failed attempt is only written to debug output and
    /// tried again an hour later, while cancellation from the delays or the send exits through the
    /// outer catch.
    /// </summary>
    private static async Task CountInstallationDaily()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(60), Stopping.Token);
            while (!Stopping.IsCancellationRequested)
            {
                try
                {
                    if (s_installs is { } installs)
                        await installs.SendIfDueAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion, Stopping.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
                await Task.Delay(TimeSpan.FromHours(1), Stopping.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
}

/// <summary>
/// Installation and review storage for the direct distribution, kept in the
/// user preferences.
/// </summary>
internal sealed class DirectSettings : IInstallCountSettings, IInstallationSettings, IReviewSettings
{
    /// <summary>
    /// Holds no state of its own: every property reads and writes straight through to the shared
    /// preferences.
    /// </summary>
    public bool Enabled { get => Preferences.Shared.CountInstallation;
        set => Preferences.Shared.CountInstallation = value; }

    public string? Install { get => Preferences.Shared.InstallId;
        set => Preferences.Shared.InstallId = value; }

    public string? LastSentDay { get => Preferences.Shared.LastInstallCount;
        set => Preferences.Shared.LastInstallCount = value; }

    public bool ReviewSent { get => Preferences.Shared.ReviewSent;
        set => Preferences.Shared.ReviewSent = value; }

    public ReviewDraft? Draft { get => Preferences.Shared.ReviewDraft;
        set => Preferences.Shared.ReviewDraft = value; }
}
