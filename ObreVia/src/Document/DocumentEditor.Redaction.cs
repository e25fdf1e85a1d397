/*
 * The editor's redaction side: marks are redaction annotations on the pages, each one undoable step
 * through Edit; the candidates are what Search and Redact found and shows outlined. Applying the marks
 * happens on a copy (RedactionFlow), never in this document.
 */
using ObreVia.Engine;
using ObreVia.Engine.Redaction;
using ObreVia.MarkupTools;
using ObreVia.Resources;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    private IReadOnlyList<RedactionCandidate> _redactionCandidates = [];
    private bool _isRedacting;
    private (int Generation, long Stamp, IReadOnlyList<RedactionMark> Marks)? _marks;

    /// <summary>A mark was added or removed.</summary>
    public event Action? RedactionMarksChanged;

    /// <summary>The matches Search and Redact holds ticked; the pages outline them.</summary>
    public IReadOnlyList<RedactionCandidate> RedactionCandidates
    {
        get => _redactionCandidates;
        set
        {
            _redactionCandidates = value;
            Canvas?.EditorOverlayChanged();
        }
    }

    /// <summary>Every redaction mark of the document, page by page. Read from the pages again only once the
    /// page set or a page has changed, since the window asks on every tool and state change.</summary>
    public IReadOnlyList<RedactionMark> RedactionMarks
    {
        get
        {
            if (State != EditorState.Ready) return [];
            if (_marks is { } read && read.Generation == Generation && read.Stamp == _lastStamp) return read.Marks;
            var marks = Enumerable.Range(0, PageCount).SelectMany(page => Pdf.Annotations(page)
                .Where(annotation => annotation.Markup?.Type == Markup.Kind.Redact)
                .Select(annotation => new RedactionMark(page, annotation.Rect))).ToList();
            _marks = (Generation, _lastStamp, marks);
            return marks;
        }
    }

    /// <summary>True while the marks are being applied to a copy.</summary>
    public bool IsRedacting
    {
        get => _isRedacting;
        internal set { _isRedacting = value; Raise(); }
    }

    /// <summary>Every match of the words (any case) and of the kinds, page by page, with its rectangles.</summary>
    public Task<List<RedactionCandidate>> FindForRedactionAsync(string words, IReadOnlySet<SensitiveKind> kinds, CancellationToken cancel)
    {
        var pdf = Pdf;
        int pages = State == EditorState.Ready ? PageCount : 0;
        return Task.Run(() =>
        {
            var found = new List<RedactionCandidate>();
            for (int page = 0; page < pages; page++)
            {
                cancel.ThrowIfCancellationRequested();
                string text = pdf.Text(page, new CharRange(0, pdf.CharacterCount(page)));
                foreach (var (start, length, kind) in RedactionSearch.Find(text, words, kinds))
                {
                    var range = new CharRange(start, length);
                    found.Add(new RedactionCandidate(page, pdf.TextRects(page, range), text.Substring(start, length), kind));
                }
            }
            return found;
        }, cancel);
    }

    /// <summary>Marks every rectangle of the given matches, as one step.</summary>
    public void AddRedactionMarks(IEnumerable<(int Page, IReadOnlyList<PdfRect> Rects)> marks)
    {
        var list = marks.Where(mark => mark.Page >= 0 && mark.Page < PageCount && mark.Rects.Count > 0).ToList();
        if (list.Count == 0) return;
        var color = ToolStyles.Style(Tool.Redact).Color;
        if (Edit(Tools.ActionName(Markup.Kind.Redact), document =>
            {
                foreach (var (page, rects) in list)
                    foreach (var rect in rects)
                        document.AddAnnotation(page, new Markup(Markup.Kind.Redact, color) { Rects = [rect] }, null);
            }, list.Select(mark => mark.Page).Distinct().ToArray(), Strings.Error_AnnotationNotAdded))
            RedactionMarksChanged?.Invoke();
    }

    public void AddRedactionMark(int page, PdfRect rect) => AddRedactionMarks([(page, [rect])]);

    /// <summary>Marks the selected text and lets the selection go.</summary>
    public void MarkSelectedTextForRedaction()
    {
        if (TextSelection is not { } selection) return;
        TextSelection = null;
        AddRedactionMarks([(selection.Page, selection.Rects)]);
    }

    /// <summary>The redaction mark at a page-space point, if there is one.</summary>
    public PageAnnotation? RedactionMarkAt(int page, PdfPoint point) =>
        State == EditorState.Ready && page >= 0 && page < PageCount
            ? Pdf.Annotations(page).LastOrDefault(annotation =>
                annotation.Markup?.Type == Markup.Kind.Redact && annotation.Rect.Contains(point))
            : null;

    public void RemoveRedactionMark(int page, PageAnnotation mark)
    {
        SelectedAnnotation = null;
        if (Edit(Strings.Action_DeleteAnnotation, document => document.RemoveAnnotation(page, mark), [page]))
            RedactionMarksChanged?.Invoke();
    }

    public void RemoveAllRedactionMarks()
    {
        var pages = RedactionMarks.Select(mark => mark.Page).Distinct().ToArray();
        if (pages.Length == 0) return;
        SelectedAnnotation = null;
        if (Edit(Strings.Redact_RemoveAllMarks, document =>
            {
                foreach (int page in pages)
                    foreach (var mark in document.Annotations(page).Where(a => a.Markup?.Type == Markup.Kind.Redact).Reverse())
                        document.RemoveAnnotation(page, mark);
            }, pages))
            RedactionMarksChanged?.Invoke();
    }
}
