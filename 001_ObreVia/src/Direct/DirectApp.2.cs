using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Direct;

/// <summary>
/// Startup for the standalone branch: update checks, the periodic installation count, and a
/// menu line for pending updates. Automated runs skip the update check.
/// </summary>
public static class DirectApp
{
    private static readonly bool CountsInstallations = true;

    /// <summary>The update checker's client: short timeout, capped response size.</summary>
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 1 << 20,
    };
    private static readonly CancellationTokenSource Stopping = new();

    private static Func<string> s_machine = Installation.MachineId;
    private static Reviewer? s_reviews;
    private static IInstallCountSettings? s_installSettings;
    private static InstallCounter? s_installs;

    /// <summary>The review source; throws until <see cref="Start"/> has run.</summary>
    public static Reviewer Reviews =>
        s_reviews ?? throw new InvalidOperationException("DirectApp.Start was not called.");

    public static UpdateNotifier? Updates { get; private set; }

    public static void Start(bool automated, bool countInstallation, bool installUpdateNow = false)
    {
        // Automated runs never install an update at once.
        Updates = new UpdateNotifier(new UpdateChecker(Http))
        { InstallsAtOnce = installUpdateNow && !automated };
        if (!automated) Updates.Start(Stopping.Token);
        var settings = new DirectSettings();
        s_installSettings = settings;
        s_installs = new InstallCounter(InstallCounter.CreateClient(), settings, () => s_machine());
        s_reviews = new Reviewer(new ReviewSender(ReviewSender.CreateClient()), settings, "pdf",
            () => s_machine());
        if (countInstallation && CountsInstallations) CountInstallationDaily();
    }

    /// <summary>Lets tests supply their own count settings and machine identity.</summary>
    public static void UseInstallation(IInstallCountSettings settings, Func<string> machine)
    {
        s_installSettings = settings;
        s_machine = machine;
    }

    /// <summary>
    /// The Installation settings section; empty without a count source.
    /// </summary>
    public static System.Windows.UIElement[] InstallationSettings()
    {
        if (s_installSettings is not { } settings) return [];
        return new InstallationSection(settings, s_machine, CopyText, Open,
            System.Globalization.CultureInfo.CurrentUICulture.Name).Elements;
    }

    private static bool CopyText(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Stops the background loops.</summary>
    public static void Stop() => Stopping.Cancel();

    public static IEnumerable<(string Header, Action Open)> MenuItems()
    {
        if (Updates?.Available is not null)
            yield return (Strings.Update_MenuItem, Updates.Show);
    }

    public static void CheckForUpdates(System.Windows.Window owner) => Updates?.CheckFromMenu(owner);

    public static void Open(Uri page) => Document.LinkOpener.Open(page);

    private static async void CountInstallationDaily()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(60), Stopping.Token);
            while (!Stopping.IsCancellationRequested)
            {
                try
                {
                    if (s_installs is { } counter)
                        await counter.SendIfDueAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion,
                            Stopping.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                }
                await Task.Delay(TimeSpan.FromHours(1), Stopping.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}

/// <summary>The count, installation and review settings, kept in the shared preferences.</summary>
internal sealed class DirectSettings : IInstallCountSettings, IInstallationSettings, IReviewSettings
{
    public bool Enabled
    {
        get => Preferences.Shared.CountInstallation;
        set => Preferences.Shared.CountInstallation = value;
    }
    public string? Install
    {
        get => Preferences.Shared.InstallId;
        set => Preferences.Shared.InstallId = value;
    }
    public string LastSentDay
    {
        get => Preferences.Shared.LastInstallCount;
        set => Preferences.Shared.LastInstallCount = value;
    }
    public bool ReviewSent
    {
        get => Preferences.Shared.ReviewSent;
        set => Preferences.Shared.ReviewSent = value;
    }
    public ReviewDraft? Draft
    {
        get => Preferences.Shared.ReviewDraft;
        set => Preferences.Shared.ReviewDraft = value;
    }
}
