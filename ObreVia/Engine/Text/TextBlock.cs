using ObreVia.Engine.Fonts;

namespace ObreVia.Engine.Text;

/// <summary>
/// One paragraph of a page's own text, as the Edit Text tool edits it: its text (lines joined by spaces), its
/// lines with their baseline origins, its colour, alignment, type size, left edge (of the lines after the first)
/// and line spacing, the area it covers and the face it is set in, all in page space; and
/// <see cref="Problem" /> when it can't be edited (null when it can).
/// </summary>
public sealed record TextBlock(string Text, IReadOnlyList<TextBlock.Line> Lines, Rgba Color,
    TextBlock.TextAlignment Alignment, double FontSize, double LeftEdge, double LineSpacing,
    PdfRect Bounds, TextBlock.TextStyle Style, TextEditProblem? Problem)
{
    public enum TextAlignment { Left, Right, Center, Justify }

    public sealed record Line(string Text, PdfPoint Origin, double Width);

    /// <summary>The nearest bundled family to the block's font, and its weight and slant.</summary>
    public sealed record TextStyle(FontLibrary.Family Family, bool Bold, bool Italic);

    /// <summary>The page objects the block is drawn with, by their place in the page's list.</summary>
    internal IReadOnlyList<int> Objects { get; init; } = [];
}
