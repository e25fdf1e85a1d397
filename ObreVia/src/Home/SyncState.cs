/*
 * Adapts the preferences to the engine's ISettingsSyncState. Each property reads and writes one
 * SettingsSync preference directly, with no copy kept here, so a value set through this adapter is
 * exactly what the next read of the preferences returns. None of these preferences is in
 * SyncedPreferences.Properties, so state written here never counts as a local settings change.
 */
using ObreVia.Engine.Sync;
using System;

namespace ObreVia.Home;

/// <summary>The sync engine's state, kept in the preferences.</summary>
internal sealed class SyncState(Preferences preferences) : ISettingsSyncState
{
    /// <summary>Whether syncing is switched on.</summary>
    public bool Enabled
    {
        get => preferences.SettingsSyncEnabled;
        set => preferences.SettingsSyncEnabled = value;
    }

    /// <summary>The settings folder.</summary>
    public string? Folder
    {
        get => preferences.SettingsSyncFolder;
        set => preferences.SettingsSyncFolder = value;
    }

    /// <summary>This PC's sync id.</summary>
    public string? SyncId
    {
        get => preferences.SettingsSyncId;
        set => preferences.SettingsSyncId = value;
    }

    /// <summary>When the synced settings were last modified.</summary>
    public DateTimeOffset? LastModified
    {
        get => preferences.SettingsSyncLastModified;
        set => preferences.SettingsSyncLastModified = value;
    }

    /// <summary>When the settings were last synced.</summary>
    public DateTimeOffset? LastSynced
    {
        get => preferences.SettingsSyncLastSynced;
        set => preferences.SettingsSyncLastSynced = value;
    }
}
