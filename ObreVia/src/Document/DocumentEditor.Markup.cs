/*
 * The editor's markup side: the tool in hand, the selected annotation and text, and the
 * annotation changes, each one undoable step through Edit.
 */
using ObreVia.Engine;
using ObreVia.MarkupTools;
using ObreVia.Resources;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    private Tool _tool;
    private AnnotationSelection? _selectedAnnotation;
    private TextSelection? _textSelection;

    public Tool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            _tool = value;
            SelectedAnnotation = null; // a drawing tool doesn't carry a selection along
            Raise();
            Raise(nameof(IsEditingText));
        }
    }

    public AnnotationSelection? SelectedAnnotation
    {
        get => _selectedAnnotation;
        set
        {
            if (_selectedAnnotation == value) return;
            _selectedAnnotation = value;
            Canvas?.EditorOverlayChanged();
            Raise();
        }
    }

    public TextSelection? TextSelection
    {
        get => _textSelection;
        set
        {
            if (_textSelection == value) return;
            _textSelection = value;
            Canvas?.EditorOverlayChanged();
            Raise();
        }
    }

    /// <summary>The selected text, or null with nothing selected.</summary>
    public string? SelectedText => _textSelection is { } selection ? Pdf.Text(selection.Page, selection.Range) : null;

    /// <summary>Selects all the text of a page; nothing where the page has none.</summary>
    public void SelectAllText(int page)
    {
        if (State != EditorState.Ready || page < 0 || page >= PageCount) return;
        int count = Pdf.CharacterCount(page);
        var range = new CharRange(0, count);
        TextSelection = count == 0 ? null : new TextSelection(page, range, Pdf.TextRects(page, range));
    }

    /// <summary>Highlights, underlines or strikes out the selected text in its tool's colour.</summary>
    public void MarkSelectedText(Markup.Kind kind)
    {
        if (_textSelection is not { } selection) return;
        var markup = new Markup(kind, ToolStyles.Style(Tools.ForMarkup(kind)).Color) { Rects = [.. selection.Rects] };
        TextSelection = null;
        Add(markup, selection.Page);
    }

    /// <summary>The annotation at a point of a page (page space), the one on top first.</summary>
    public PageAnnotation? Annotation(int page, PdfPoint point) =>
        State == EditorState.Ready && page >= 0 && page < PageCount ? Pdf.AnnotationAt(page, point) : null;

    /// <summary>Puts a markup on a page; a text box or a stamp comes with what it draws.</summary>
    public void Add(Markup markup, int page = 0, StampContent? content = null)
    {
        Edit(Tools.ActionName(markup.Type), document => document.AddAnnotation(page, markup, content), [page],
            Strings.Error_AnnotationNotAdded);
    }

    /// <summary>Puts <paramref name="replacement"/> where <paramref name="original"/> was; null removes it.</summary>
    public void ReplaceAnnotation(PageAnnotation original, int page, Markup? replacement, StampContent? content = null)
    {
        string name = replacement is null ? Strings.Action_DeleteAnnotation
            : original.Markup is { } before && (!before.Rects.SequenceEqual(replacement.Rects)
                || !before.Strokes.SelectMany(stroke => stroke).SequenceEqual(replacement.Strokes.SelectMany(stroke => stroke)))
                ? Strings.Action_MoveAnnotation
            : Tools.ActionName(replacement.Type);
        bool selected = _selectedAnnotation is { } selection && selection.Page == page && selection.Annotation == original;
        SelectedAnnotation = null; // the page's annotations are read afresh after the change
        PageAnnotation? added = null;
        Edit(name, document =>
        {
            // A text box only moved keeps its drawing: laid out again without its content, it would lose its font.
            if (content is null && original.Markup is { Type: Markup.Kind.Text } box && replacement is { Rects.Count: 1 }
                && replacement with { Rects = box.Rects } == box)
            {
                added = document.MoveAnnotation(page, original, replacement.Rects[0]);
                return;
            }
            document.RemoveAnnotation(page, original);
            if (replacement is not null) added = document.AddAnnotation(page, replacement, content);
        }, [page]);
        if (selected && added is not null) SelectedAnnotation = new AnnotationSelection(page, added);
    }

    public void RemoveSelectedAnnotation()
    {
        if (_selectedAnnotation is not { } selection || selection.Annotation.IsLocked) return;
        ReplaceAnnotation(selection.Annotation, selection.Page, null);
    }

    public void RecolorSelectedAnnotation(Rgba color)
    {
        if (_selectedAnnotation is not { } selection || !CanRecolor(selection.Annotation)) return;
        var annotation = selection.Annotation;
        Edit(Strings.Action_ChangeColor, document => document.Recolor(selection.Page, annotation, color), [selection.Page],
            Strings.Error_ColorNotChanged);
        // The recoloured annotation is read from the page again, so the options bar shows its colour.
        SelectedAnnotation = Pdf.Annotations(selection.Page).FirstOrDefault(other => other.Rect == annotation.Rect) is { } again
            ? new AnnotationSelection(selection.Page, again) : null;
    }

    /// <summary>Makes every annotation and form field part of the page content.</summary>
    public void Flatten()
    {
        SelectedAnnotation = null;
        if (Edit(Strings.Action_Flatten, document => document.Flatten(), Enumerable.Range(0, PageCount).ToArray()))
            Search.DocumentChanged();
    }

    /// <summary>What the options bar calls a selected annotation.</summary>
    public static string Title(PageAnnotation annotation) =>
        annotation.Markup?.Type switch
        {
            Markup.Kind.Ink => Strings.Annotation_Drawing,
            Markup.Kind.Text => Strings.Annotation_TextBox,
            { } kind => Tools.Title(Tools.ForMarkup(kind)),
            null => annotation.IsNote ? Tools.Title(Tool.Note) : Strings.Annotation_Other,
        };

    /// <summary>Whether the colour swatches apply: a markup of ours that isn't locked or a redaction.</summary>
    public static bool CanRecolor(PageAnnotation annotation) =>
        annotation.Markup is { } markup && !annotation.IsLocked && markup.Type != Markup.Kind.Redact;

    /// <summary>Drops the annotation and text selections, which hold pages by index.</summary>
    private void ClearSelection()
    {
        SelectedAnnotation = null;
        TextSelection = null;
    }
}
