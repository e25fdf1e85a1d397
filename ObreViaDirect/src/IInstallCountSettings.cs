/*
 * Stored settings for install counting: an on/off switch, the last day sent and the install
 * identifier.
 */
namespace ObreVia.Direct;

// Settings for counting the install at most once a day.
public interface IInstallCountSettings : IInstallationSettings
{
    bool Enabled { get; set; }
    string? LastSentDay { get; set; }
}

// Holds the install's identifier.
public interface IInstallationSettings
{
    string? Install { get; set; }
}
