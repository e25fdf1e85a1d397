namespace ObreVia.Engine.Text;

/// <summary>
/// One paragraph of a page's own text, as the Edit Text tool edits it: its text, its lines with their
/// baseline origins (display space), its colour, alignment, type size, left edge and line spacing, and
/// <see cref="Problem" /> when it can't be edited (null when it can).
/// </summary>
public sealed record TextBlock(string Text, IReadOnlyList<TextBlock.Line> Lines, Rgba Color,
    TextBlock.TextAlignment Alignment, double FontSize, double LeftEdge, double LineSpacing, string? Problem)
{
    public enum TextAlignment { Left, Right, Center, Justify }

    public sealed record Line(string Text, PdfPoint Origin);
}
