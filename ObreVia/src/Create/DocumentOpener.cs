using System.Windows;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Resources;
using Win = System.Windows;

namespace ObreVia.Create;

/// <summary>Opens documents in windows, dealing first with whatever isn't a PDF.</summary>
public static class DocumentOpener {
    /// <summary>
    /// Opens whatever's there: the PDFs each in its own window, and the pictures together in one
    /// — several pictures are several pages of a single new document. A file that can't be read
    /// as a PDF or a picture isn't guessed at. Each file that isn't there gets a note.
    /// </summary>
    public static void Open(IEnumerable<string> paths) {
        var files = paths.Where(File.Exists).ToList();
        var pictures = new List<string>();
        foreach (var path in files) {
            if (ImportSource.IsPdf(path))
                OpenFile(path);
            else if (ImagePage.IsImage(path))
                pictures.Add(path);
        }
        if (pictures.Count > 0) NewFromPictures(pictures, AppWindows.Latest);
        foreach (var path in paths.Where(path => !File.Exists(path)))
            MessageDialog.Show(AppWindows.Latest,
                string.Format(Strings.Start_Missing, Path.GetFileName(path)),
                image: MessageBoxImage.Warning);
    }

    /// <summary>Opens a PDF, or brings its window to the front if it's already open.</summary>
    public static DocumentWindow? OpenFile(string path) {
        string full = Path.GetFullPath(path);
        var existing = AppWindows.Documents
            .FirstOrDefault(window => string.Equals(window.FilePath, full, StringComparison.OrdinalIgnoreCase));
        if (existing != null) {
            AppWindows.Activate(existing);
            return existing;
        }
        DocumentEditor editor;
        try {
            byte[] data = File.ReadAllBytes(full);
            try { editor = new DocumentEditor(new PdfDocument(data), data); }
            catch (PdfException required) when (required.Error == PdfError.PasswordRequired) {
                editor = new DocumentEditor(data);  // opens encrypted, shows the password page
            }
        } catch (Exception ex) {
            MessageDialog.Show(AppWindows.Latest,
                string.Format(Strings.Error_CouldNotOpen, Path.GetFileName(full)), ErrorText.Describe(ex),
                image: MessageBoxImage.Error);
            return null;
        }
        var window = new DocumentWindow(editor, full, Path.GetFileName(full));
        Place(window);
        window.Show();
        RecentDocuments.Opened(full, editor);
        StartWindow.CloseIfShown();
        return window;
    }

    /// <summary>Opens a document built in memory — from pictures, the clipboard, several files. Not saved, but can be.</summary>
    public static DocumentWindow OpenNew(PdfDocument document, string name, bool edited = true) {
        var editor = new DocumentEditor(document);
        if (edited) editor.MarkEdited();  // so it asks, once, where to put it
        var window = new DocumentWindow(editor, null, name);
        Place(window);
        window.Show();
        StartWindow.CloseIfShown();
        return window;
    }

    /// <summary>
    /// Puts a new window where it won't cover the last one: offset a little from it, centred on the
    /// screen if that would run it off. Only visible windows in their normal state count as
    /// "the last one".
    /// </summary>
    static void Place(Window window) {
        if (AppWindows.Offscreen) return;
        var last = AppWindows.Documents.LastOrDefault(other => other != window
            && other.IsVisible && other.WindowState == Win.WindowState.Normal);
        if (last == null) {
            window.WindowStartupLocation = Win.WindowStartupLocation.CenterScreen;
            return;
        }
        window.WindowStartupLocation = Win.WindowStartupLocation.Manual;
        window.Left = last.Left + 26;
        window.Top = last.Top + 26;
        window.Width = last.Width;
        window.Height = last.Height;
        // One too close to the corner would put the new window off screen.
        if (window.Top + 200 > SystemParameters.WorkArea.Bottom || window.Left + 200 > SystemParameters.WorkArea.Right)
            window.WindowStartupLocation = Win.WindowStartupLocation.CenterScreen;
    }

    public static void NewBlank() {
        var document = new PdfDocument();
        document.InsertBlankPage(0, PaperSize.Standard);
        OpenNew(document, Strings.Name_Untitled, edited: false);
    }

    /// <summary>
    /// One page per picture, in the order given. A picture that can't be read is skipped, and
    /// named in a note once the rest are in hand; if none are readable there's nothing to open.
    /// </summary>
    public static void NewFromPictures(IReadOnlyList<string> paths, Window owner) {
        var document = new PdfDocument();
        var skipped = new List<string>();
        foreach (var path in paths) {
            try {
                var source = ImagePage.Load(path);
                document.InsertImagePage(document.PageCount, source.PageSize, source.Jpeg, source.Pixels);
            } catch {
                skipped.Add(Path.GetFileName(path));
            }
        }
        if (document.PageCount == 0) {
            document.Dispose();
            MessageDialog.Show(owner, Strings.Error_PicturesNotRead, string.Join(", ", skipped),
                image: MessageBoxImage.Warning);
            return;
        }
        string name = paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0]) : Strings.Name_Pictures;
        OpenNew(document, name);
        if (skipped.Count > 0)
            MessageDialog.Show(AppWindows.Latest, Strings.Error_SomePicturesNotRead, string.Join(", ", skipped),
                image: MessageBoxImage.Warning);
    }

    /// <summary>New document, one page per picture chosen — asks for them first.</summary>
    public static void NewFromPicturesWithDialog(Window owner) {
        var paths = AskForFiles(owner, Strings.Dialog_PicturesTitle, pdfs: false, pictures: true);
        if (paths != null) NewFromPictures(paths.Order(NaturalComparer.Instance).ToList(), owner);
    }

    /// <summary>New document from what's on the clipboard; says so if there's nothing usable there.</summary>
    public static void NewFromClipboard(Window owner) {
        try {
            if (Clipboard.ContainsFileDropList()) {
                var files = Clipboard.GetFileDropList();
                if (files is { Count: > 0 }) {
                    Open(files.Cast<string>());
                    return;
                }
            }
            if (Clipboard.GetData("Portable Document Format") is MemoryStream stream) {
                try {
                    OpenNew(new PdfDocument(stream.ToArray()), Strings.Name_Clipboard);
                    return;
                } catch (PdfException) { /* not a PDF after all — try the pictures */ }
            }
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image) {
                var source = ImagePage.From(image);
                var document = new PdfDocument();
                document.InsertImagePage(0, source.PageSize, null, source.Pixels);
                OpenNew(document, Strings.Name_Clipboard);
                return;
            }
        } catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or PdfException) { }
        MessageDialog.Show(owner, Strings.Error_ClipboardEmpty, Strings.Error_ClipboardEmptyDetail,
            image: MessageBoxImage.Warning);
    }

    /// <summary>Opens several files as one new document in order — asks for the files first.</summary>
    public static void CombineWithDialog(Window owner) {
        var paths = AskForFiles(owner, Strings.Dialog_CombineTitle, pdfs: true, pictures: true);
        if (paths != null) Combine(paths.Order(NaturalComparer.Instance).ToList(), owner);
    }

    public static void Combine(IReadOnlyList<string> paths, Window owner) {
        var document = new PdfDocument();
        foreach (var path in paths) {
            try {
                using var source = ImportSource.Load(path, (name, wrong) => PasswordDialog.Ask(owner, name, wrong));
                source?.Insert(document, document.PageCount);
            } catch (Exception ex) {
                MessageDialog.Show(owner, string.Format(Strings.Error_FileNotAdded, Path.GetFileName(path), ErrorText.Describe(ex)),
                    image: MessageBoxImage.Warning);
            }
        }
        if (document.PageCount == 0) { document.Dispose(); return; }
        OpenNew(document, Strings.Name_Combined);
    }

    /// <summary>Asks for files with the standard open dialog and opens them.</summary>
    public static void OpenWithDialog(Window owner) {
        string[]? paths = AskForFiles(owner, null, pdfs: true, pictures: true);
        if (paths != null) Open(paths);
    }

    /// <summary>Shows the common open dialog for PDFs, pictures, or both; null if the person cancelled.</summary>
    public static string[]? AskForFiles(Window owner, string? title, bool pdfs, bool pictures) {
        string pictureFilter = string.Join(";", ImagePage.Extensions.Select(extension => "*" + extension));
        var filters = new List<string>();
        if (pdfs && pictures) filters.Add(Strings.Dialog_PdfsAndPicturesFilter + "|*.pdf;" + pictureFilter);
        if (pdfs) filters.Add(Strings.Dialog_PdfFilter + "|*.pdf");
        if (pictures) filters.Add(Strings.Dialog_PicturesFilter + "|" + pictureFilter);
        filters.Add(Strings.Dialog_AllFiles + "|*.*");
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = string.Join("|", filters), Multiselect = true };
        if (title != null) dialog.Title = title;
        return dialog.ShowDialog(owner) == true && dialog.FileNames.Length > 0 ? dialog.FileNames : null;
    }
}

/// <summary>
/// Sorting file names the way Windows lists them in Explorer: "page2.png" before "page10.png".
/// The shell's own comparison — natural order, case-blind, digits wherever they are in a name.
/// </summary>
public sealed class NaturalComparer : IComparer<string> {
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y) =>
        StrCmpLogicalW(Path.GetFileName(x ?? ""), Path.GetFileName(y ?? ""));

    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int StrCmpLogicalW(string left, string right);
}
