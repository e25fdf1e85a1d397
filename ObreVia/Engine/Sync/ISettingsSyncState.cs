namespace ObreVia.Engine.Sync;

/// <summary>What the sync engine keeps between runs, stored by the app.</summary>
public interface ISettingsSyncState
{
    /// <summary>Whether syncing is switched on.</summary>
    bool Enabled { get; set; }

    /// <summary>The settings folder.</summary>
    string? Folder { get; set; }

    /// <summary>This PC's sync id, telling its writes and its system section apart from other PCs'.</summary>
    string? SyncId { get; set; }

    /// <summary>When the copy of the settings this PC holds was written to the folder.</summary>
    DateTimeOffset? LastModified { get; set; }

    /// <summary>When the settings were last synced.</summary>
    DateTimeOffset? LastSynced { get; set; }
}
