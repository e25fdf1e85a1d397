namespace ObreVia.Engine.Sync;

/// <summary>Where syncing with the settings folder stands.</summary>
public enum SettingsSyncStatus
{
    /// <summary>Nothing read or written yet, a change is waiting for its write, or the folder is not there.</summary>
    Waiting,

    /// <summary>The folder's file and this PC's settings were last brought into step at <see cref="ISettingsSyncState.LastSynced"/>.</summary>
    Synced,

    /// <summary>The folder holds a settings file that could not be read; it is left as it is.</summary>
    CannotRead,
}
