namespace ObreVia.Direct;

/// <summary>A document window that the updater can ask to save before it restarts.</summary>
public interface IUpdateDocument {
    bool IsBusy { get; }
    string? FilePath { get; }
    bool AskToSave();
}
