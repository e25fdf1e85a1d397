/*
 * Applying the redaction marks: asked first, then done on a copy of the document, which is written to
 * a new file the person picks. The open document keeps its marks; the new file is opened by the caller.
 */
using System.Globalization;
using ObreVia.Engine;
using ObreVia.Resources;

namespace ObreVia.Document;

public static class RedactionFlow
{
    /// <summary>What was written: the notice to show and the new file.</summary>
    public sealed record Outcome(string Message, string Path);

    /// <summary>Null when the person said no, cancelled, or the copy could not be written.</summary>
    public static async Task<Outcome?> ApplyAsync(DocumentEditor editor, Window owner, string? filePath, string displayName,
        Action showApplying, CancellationToken cancel)
    {
        if (MessageDialog.Ask(owner, Strings.Redact_ApplyTitle, Strings.Redact_ApplyDetail,
                [Strings.Redact_ApplyAndSave, Strings.Common_Cancel], 0, 1, MessageBoxImage.Warning) != 0)
            return null;
        if (AskWhere(owner, filePath, displayName) is not { } path)
            return null;

        byte[] data = editor.FileData(false);
        string? password = editor.DocumentPassword;
        showApplying();
        editor.IsRedacting = true;
        try
        {
            var (redacted, areas) = await Task.Run(() =>
            {
                using var copy = new PdfDocument(data, password);
                int count = copy.ApplyRedactions();
                cancel.ThrowIfCancellationRequested();
                return (copy.Data(), count);
            }, cancel).ConfigureAwait(true);
            ReduceWindow.WriteFile(path, redacted);
            string message = string.Format(CultureInfo.CurrentCulture,
                areas == 1 ? Strings.Redact_DoneOne : Strings.Redact_DoneOther, areas);
            return new Outcome(message, path);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception exception) when (exception is PdfException or IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(owner, Strings.Redact_SaveFailed,
                Strings.Redact_OriginalStays + Environment.NewLine + Environment.NewLine + ErrorText.Describe(exception),
                MessageBoxImage.Error);
            return null;
        }
        finally
        {
            editor.IsRedacting = false;
        }
    }

    /// <summary>Where to write the copy, next to the document; never over the document itself.</summary>
    private static string? AskWhere(Window owner, string? filePath, string displayName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Strings.Dialog_PdfFilter + "|*.pdf", DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = true,
            FileName = string.Format(CultureInfo.CurrentCulture, Strings.Redact_FileName, Path.GetFileNameWithoutExtension(displayName)) + ".pdf",
            InitialDirectory = filePath is null ? null : Path.GetDirectoryName(filePath),
        };
        while (dialog.ShowDialog(owner) == true)
        {
            if (filePath is null || !string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase))
                return dialog.FileName;
            MessageDialog.Show(owner, Strings.Redact_ChooseAnotherName, Strings.Redact_OriginalStays, MessageBoxImage.Warning);
        }
        return null;
    }
}
