/*
 * When a found update is put in front of the user. A normal update is announced once. A critical
 * one is alerted again on the first check of every launch, and at the daily checks while the
 * program keeps running, until it is installed.
 */
namespace ObreVia.Direct;

public static class UpdateAnnouncement
{
    /// <summary>The time between two checks.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    // How long a critical alert that went unanswered stands before it is shown again; well
    // under a check interval, so the next day's check shows it.
    private static readonly TimeSpan CriticalAgain = TimeSpan.FromHours(12);

    /// <summary>Whether an offer found earlier is brought up again on a round whose check
    /// could not answer: a critical one on every such round, a normal one only until a check
    /// has got through since launch (that check announced it already).</summary>
    public static bool RemindsUnanswered(UpdateStatus status, bool critical, bool checkedSinceLaunch) =>
        status is UpdateStatus.Offline or UpdateStatus.Failed && (critical || !checkedSinceLaunch);

    /// <param name="announced">The version last announced.</param>
    /// <param name="criticalAlert">The last critical alert shown.</param>
    public static bool ShouldAnnounce(string version, bool critical, string? announced,
        (string Version, DateTimeOffset Date)? criticalAlert, bool firstCheckSinceLaunch, DateTimeOffset now)
    {
        if (!critical)
            return announced != version;
        return criticalAlert is not { } alert || alert.Version != version
            || firstCheckSinceLaunch || now - alert.Date >= CriticalAgain;
    }
}
