/*
 * The editor's Edit Text side: the paragraphs of a page as the engine recovers them, and replacing
 * one paragraph's text as one undoable step through Edit. Failures name their reason through
 * Describe, which ErrorText uses too.
 */
using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    // The blocks of the page last asked about, kept while the page stays as it was: the pointer asks on every move.
    private (int Page, long Stamp, int Generation, IReadOnlyList<TextBlock> Blocks)? _textBlocks;

    /// <summary>True while the Edit Text tool is chosen: the window shows how to use it.</summary>
    public bool IsEditingText => Tool == Tool.EditText;

    /// <summary>The paragraphs of a page's own text.</summary>
    public IReadOnlyList<TextBlock> TextBlocks(int page)
    {
        if (State != EditorState.Ready || page < 0 || page >= PageCount) return [];
        if (_textBlocks is { } held && held.Page == page && held.Stamp == PageStamp(page) && held.Generation == Generation)
            return held.Blocks;
        var blocks = Pdf.TextBlocks(page);
        _textBlocks = (page, PageStamp(page), Generation, blocks);
        return blocks;
    }

    /// <summary>The paragraph under a point of the page, if any.</summary>
    public TextBlock? TextBlockAt(int page, PdfPoint point) =>
        TextBlocks(page).FirstOrDefault(block => block.Bounds.Inset(-2, -2).Contains(point));

    /// <summary>
    /// Replaces the paragraph's text as one undoable step; an unchanged text is no step. A block that can't be
    /// edited, or a change that fails, leaves the page as it was and raises the reason. True when it went in.
    /// </summary>
    public bool ReplaceText(int page, TextBlock block, string text)
    {
        if (text == block.Text) return true;
        if (!Edit(Strings.Action_EditText, pdf => pdf.ReplaceText(page, block, text), [page], Strings.EditText_Failed)) return false;
        // What the search found was in the old text.
        Search.DocumentChanged();
        return true;
    }

    /// <summary>The sentence that tells the user why a text edit could not be made.</summary>
    public static string Describe(TextEditException error) => error.Problem switch
    {
        TextEditProblem.Angled => Strings.EditText_Angled,
        TextEditProblem.InGraphic => Strings.EditText_InGraphic,
        TextEditProblem.Invisible => Strings.EditText_Invisible,
        TextEditProblem.ClipsContent => Strings.EditText_ClipsContent,
        TextEditProblem.NoUnicode => Strings.EditText_NoUnicode,
        TextEditProblem.UnsupportedCharacters => Strings.EditText_UnsupportedCharacters,
        TextEditProblem.NotDrawn => Strings.EditText_NotDrawn,
        TextEditProblem.PageChanged => Strings.EditText_PageChanged,
        _ => Strings.EditText_Failed
    };
}
