/*
 * The open document's model: the PDF, the page in view, the page commands and their undo. Every
 * change goes through Edit, which keeps the document's bytes from before it; undo and redo swap
 * those bytes back in as a fresh PdfDocument. That is coarse, but it undoes anything the engine
 * can do, the same way. Markup, selection and tools live in DocumentEditor.Markup.cs.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using ObreVia.Resources;
using ObreVia.Viewer;

namespace ObreVia.Document;

public sealed partial class DocumentEditor : INotifyPropertyChanged, IDisposable
{
    public enum EditorState { Ready, Locked }

    /// <summary>One undoable step: its name and the file as it was on the other side of it.</summary>
    private sealed record Step(string Name, byte[] Data);

    private readonly Stack<Step> _undo = new();
    private readonly Stack<Step> _redo = new();
    private readonly Dictionary<int, long> _stamps = new();
    private long _lastStamp;
    // The bytes the file was opened from; handed back unchanged while nothing has changed, so an
    // untouched file (a signed one especially) saves byte for byte.
    private byte[]? _data;
    private bool _changed;
    private IReadOnlySet<int> _selectedPages = new HashSet<int>();
    private IReadOnlyList<OutlineItem>? _outline;
    private PdfDocument _pdf;

    /// <summary>A document opened from a file, with the file's bytes; or one made in memory.</summary>
    public DocumentEditor(PdfDocument document, byte[]? data = null)
    {
        Pdf = document;
        _data = data;
        Search = new SearchState(this);
    }

    /// <summary>An encrypted file: it opens locked, with no pages, until <see cref="Unlock"/>.</summary>
    public DocumentEditor(byte[] data)
    {
        Pdf = new PdfDocument();
        _data = data;
        State = EditorState.Locked;
        Search = new SearchState(this);
    }

    /// <summary>
    /// The fonts shipped beside the program, by family, weight and slant: what text falls back to
    /// where a document's own fonts can't show it, here and in the PDFs the program writes.
    /// </summary>
    public static Func<FontLibrary.Family, bool, bool, byte[]> Fonts { get; } = FontLibrary.Font;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>IsEdited flipped.</summary>
    public event Action? EditedChanged;
    /// <summary>Something failed: the message and an optional detail line.</summary>
    public event Action<string, string?>? ErrorRaised;
    /// <summary>Something finished well, for a timed notice.</summary>
    public event Action<string>? NoticeRaised;
    /// <summary>Something finished with a warning, for a timed notice.</summary>
    public event Action<string>? CautionRaised;

    public EditorState State { get; private set; }
    public bool WrongPassword { get; private set; }
    /// <summary>The password the document was opened with, if it needed one.</summary>
    public string? DocumentPassword { get; private set; }
    public PdfDocument Pdf
    {
        get => _pdf;
        private set
        {
            _pdf = value;
            // A form field under the pointer asks the page view for its cursor.
            if (value.Form is { } form) form.CursorRequested += kind => Canvas?.EditorCursorChanged(kind);
        }
    }
    public SearchState Search { get; }
    /// <summary>The page view on screen; it registers itself and is told of every change.</summary>
    public IEditorCanvas? Canvas { get; set; }

    public int PageCount => Pdf.PageCount;
    public int CurrentPage { get; private set; }

    /// <summary>Each page's size as shown, rotation applied.</summary>
    public IReadOnlyList<PdfSize> PageSizes => Pdf.DisplaySizes;

    /// <summary>Counts rebuilds of the page set: views holding pages by index drop them when it moves.</summary>
    public int Generation { get; private set; }

    /// <summary>Changes whenever something on the page changes, so a thumbnail knows it's stale.</summary>
    public long PageStamp(int page) => _stamps.TryGetValue(page, out long stamp) ? stamp : 0;

    public IReadOnlyList<OutlineItem> Outline => _outline ??= Pdf.Outline;

    /// <summary>The pages picked in the sidebar.</summary>
    public IReadOnlySet<int> SelectedPages
    {
        get => _selectedPages;
        set { _selectedPages = value; Raise(); }
    }

    /// <summary>The pages a page command acts on: the sidebar's pick, else the page in view.</summary>
    public int[] TargetPages =>
        _selectedPages.Where(page => page < PageCount).Order().ToArray() is { Length: > 0 } picked ? picked
        : PageCount > 0 ? [CurrentPage] : [];

    public bool IsEdited { get; private set; }

    public bool Unlock(string password)
    {
        if (State != EditorState.Locked || _data is null) return true;
        PdfDocument document;
        try { document = new PdfDocument(_data, password); }
        catch (PdfException)
        {
            WrongPassword = true;
            Raise(nameof(WrongPassword));
            return false;
        }
        DocumentPassword = password;
        WrongPassword = false;
        Replace(document);
        State = EditorState.Ready;
        Raise(nameof(WrongPassword));
        Raise(nameof(State));
        return true;
    }

    /// <summary>Brings a page into view; a number past either end goes to that end.</summary>
    public void ShowPage(int page)
    {
        page = Math.Clamp(page, 0, Math.Max(PageCount - 1, 0));
        if (page != CurrentPage)
        {
            CurrentPage = page;
            Raise(nameof(CurrentPage));
        }
        if (PageCount > 0) Canvas?.EditorShow(page, null);
    }

    // -- page commands -----------------------------------------------------------------------

    public void Rotate(int[] pages, int quarterTurns)
    {
        if (pages.Length == 0) return;
        // The page sizes change with it, so the pages are laid out anew.
        Edit(quarterTurns < 0 ? Strings.Action_RotateLeft : Strings.Action_RotateRight,
            document => document.RotatePages(pages, quarterTurns));
    }

    /// <summary>Moves pages, in their order, to stand before <paramref name="index"/> (counted before the move).</summary>
    public void Move(int[] pages, int index)
    {
        pages = pages.Where(page => page >= 0 && page < PageCount).Distinct().Order().ToArray();
        int to = index - pages.Count(page => page < index); // where the first lands once they're out
        if (pages.Length == 0 || pages.Select((page, i) => page == to + i).All(same => same)) return;
        Edit(Strings.Action_MovePages, document => document.MovePages(pages, index),
            select: Enumerable.Range(to, pages.Length).ToHashSet());
    }

    /// <summary>Deletes pages, but never all of them: a document keeps at least one page.</summary>
    public void Delete(int[] pages)
    {
        pages = pages.Where(page => page >= 0 && page < PageCount).Distinct().OrderDescending().ToArray();
        if (pages.Length == 0) return;
        if (pages.Length >= PageCount)
        {
            ErrorRaised?.Invoke(Strings.Error_NeedsOnePage, null);
            return;
        }
        Edit(pages.Length == 1 ? Strings.Action_DeletePage : Strings.Action_DeletePages,
            document => document.DeletePages(pages), select: new HashSet<int>());
    }

    /// <summary>Copies the pages, in order, after the last of them.</summary>
    public void Duplicate(int[] pages)
    {
        pages = pages.Where(page => page >= 0 && page < PageCount).Distinct().Order().ToArray();
        if (pages.Length == 0) return;
        int at = pages[^1] + 1;
        Edit(Strings.Action_DuplicatePages, document => document.CopyPages(pages, at),
            select: Enumerable.Range(at, pages.Length).ToHashSet());
    }

    /// <summary>A blank page the size of the one before it (the standard paper size at the front).</summary>
    public void InsertBlankPage(int index)
    {
        index = Math.Clamp(index, 0, PageCount);
        PdfSize size = index > 0 ? Pdf.DisplaySize(index - 1) : PaperSize.Standard;
        Edit(Strings.Action_InsertBlankPage, document => document.InsertBlankPage(index, size),
            select: new HashSet<int> { index });
    }

    /// <summary>
    /// Puts the pages of PDFs and pictures in at <paramref name="index"/>, in order. A PDF that
    /// needs a password asks through <paramref name="askPassword"/> (name, wrong before), and is
    /// skipped when that gives null; a file that can't be read is reported and skipped.
    /// </summary>
    public void InsertFiles(List<string> files, int index, Func<string, bool, string?> askPassword)
    {
        index = Math.Clamp(index, 0, PageCount);
        var sources = new List<ImportSource>();
        try
        {
            foreach (string file in files)
            {
                try
                {
                    if (ImportSource.Load(file, askPassword) is { } source) sources.Add(source);
                }
                catch (Exception ex) when (ex is PdfException or IOException or UnauthorizedAccessException)
                {
                    ErrorRaised?.Invoke(string.Format(Strings.Error_FileNotAdded, Path.GetFileName(file), ex.Message), null);
                }
            }
            if (sources.Count == 0) return;
            var inserted = new HashSet<int>();
            Edit(Strings.Action_InsertPages, document =>
            {
                int at = index;
                foreach (var source in sources) at += source.Insert(document, at);
                inserted.UnionWith(Enumerable.Range(index, at - index));
            }, select: inserted);
        }
        finally
        {
            foreach (var source in sources) source.Dispose();
        }
    }

    /// <summary>The pages as a new document of their own; null when there are none or it fails.</summary>
    public PdfDocument? Extract(int[] pages)
    {
        pages = pages.Where(page => page >= 0 && page < PageCount).ToArray();
        if (pages.Length == 0) return null;
        CommitFormInput();
        try { return Pdf.Extract(pages); }
        catch (PdfException ex)
        {
            ErrorRaised?.Invoke(Strings.Error_OperationFailed, ex.Message);
            return null;
        }
    }

    // -- undo ---------------------------------------------------------------------------------

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoName => _undo.TryPeek(out var step) ? step.Name : null;
    public string? RedoName => _redo.TryPeek(out var step) ? step.Name : null;

    public void Undo() => Swap(_undo, _redo);
    public void Redo() => Swap(_redo, _undo);

    /// <summary>Puts back the file on top of <paramref name="from"/>, keeping today's on <paramref name="to"/>.</summary>
    private void Swap(Stack<Step> from, Stack<Step> to)
    {
        if (State != EditorState.Ready || !from.TryPop(out var step)) return;
        CommitFormInput();
        byte[] now = Pdf.Data();
        Replace(Open(step.Data));
        to.Push(step with { Data = now });
        Edited();
    }

    // -- saving -------------------------------------------------------------------------------

    /// <summary>The document as file bytes: the file it came from while nothing has changed, or while it's locked.</summary>
    public byte[] FileData(bool embedFonts)
    {
        CommitFormInput();
        return _data is not null && (!_changed || State == EditorState.Locked) ? _data : Pdf.Data();
    }

    /// <summary>Counts the document as changed, so closing asks to save it.</summary>
    public void MarkEdited() => Edited();

    /// <summary>The file is on disk as it is now, <paramref name="written"/>; a signed file's signatures are checked again on those bytes.</summary>
    public void MarkSaved(byte[] written)
    {
        if (!IsEdited) return;
        IsEdited = false;
        Raise(nameof(IsEdited));
        EditedChanged?.Invoke();
        if (_signed) CheckSignatures(written);
    }

    /// <summary>Finishes a form field still being typed in, so its value is part of the document.</summary>
    public void CommitFormInput()
    {
        if (State != EditorState.Ready || Pdf.Form is not { } form) return;
        form.EndEditing();
        if (form.TakeChanges()) Edited();
    }

    public void Dispose()
    {
        Search.Clear();
        Pdf.Dispose();
    }

    // -- how changes are made ---------------------------------------------------------------

    /// <summary>
    /// Makes one undoable change. <paramref name="pages"/> names the pages it touched when the page
    /// set itself stays (markup); without it the pages are rebuilt. A change that fails is taken
    /// back whole and reported as <paramref name="failed"/>. <paramref name="select"/> is the sidebar's pick
    /// afterwards, set before the views rebuild so they show it. True when it went in.
    /// </summary>
    private bool Edit(string name, Action<PdfDocument> change, IReadOnlyCollection<int>? pages = null,
        string? failed = null, IReadOnlySet<int>? select = null)
    {
        if (State != EditorState.Ready) return false;
        CommitFormInput();
        byte[] before = Pdf.Data();
        if (pages is null) Canvas?.EditorWillChange();
        try
        {
            change(Pdf);
        }
        catch (Exception ex) when (ex is PdfException or TextEditException)
        {
            if (pages is not null) Canvas?.EditorWillChange();
            Replace(Open(before));
            ErrorRaised?.Invoke(failed ?? Strings.Error_OperationFailed, ex is TextEditException text ? Describe(text) : ex.Message);
            return false;
        }
        _undo.Push(new Step(name, before));
        _redo.Clear();
        if (select is not null) _selectedPages = select;
        if (pages is null)
            Rebuilt();
        else
            Touched(pages);
        Edited();
        return true;
    }

    private PdfDocument Open(byte[] data) => new(data, DocumentPassword);

    /// <summary>Swaps in another document for the same file: the view lets go, then reloads.</summary>
    private void Replace(PdfDocument document)
    {
        Canvas?.EditorWillChange();
        var old = Pdf;
        Pdf = document;
        old.Dispose();
        Rebuilt();
    }

    /// <summary>The page set was rebuilt: everything held by page index starts over.</summary>
    private void Rebuilt()
    {
        Generation++;
        _stamps.Clear();
        _outline = null;
        ClearSelection();
        if (CurrentPage >= PageCount)
        {
            CurrentPage = Math.Max(PageCount - 1, 0);
            Raise(nameof(CurrentPage));
        }
        Canvas?.EditorReloaded();
        Raise(nameof(Generation));
        Raise(nameof(PageCount));
        Raise(nameof(Outline));
        Raise(nameof(IsScan));
        Search.DocumentChanged();
    }

    /// <summary>Pages whose content changed: fresh stamps and a redraw.</summary>
    private void Touched(IReadOnlyCollection<int> pages)
    {
        foreach (int page in pages) _stamps[page] = ++_lastStamp;
        Canvas?.EditorNeedsDisplay(pages);
        Raise(nameof(PageStamp));
    }

    private void Edited()
    {
        _changed = true;
        if (IsEdited) return;
        IsEdited = true;
        Raise(nameof(IsEdited));
        EditedChanged?.Invoke();
    }

    private void Notice(string message) => NoticeRaised?.Invoke(message);
    private void Caution(string message) => CautionRaised?.Invoke(message);

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
