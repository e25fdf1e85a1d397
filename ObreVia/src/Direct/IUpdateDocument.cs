/*
 * Exposes an open document's busy state and file path, and a save prompt.
 */
namespace ObreVia.Direct;

public interface IUpdateDocument
{
    bool IsBusy { get; }

    string? FilePath { get; }

    bool AskToSave();
}
