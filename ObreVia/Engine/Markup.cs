namespace ObreVia.Engine;

/// <summary>
/// One markup to put on a page, or read back from one. Rects and Strokes are in page space: the marked
/// text's rectangles or a shape's box in Rects, the drawn lines of a pen, line or arrow in Strokes.
/// </summary>
public sealed record Markup(Markup.Kind Type, Rgba Color)
{
    /// <summary>What the markup is: one member for each tool that makes one.</summary>
    public enum Kind { Highlight, Underline, Strikeout, Ink, Rectangle, Oval, Line, Arrow, Text, Note, Redact }

    /// <summary>A text box's text or a note's contents.</summary>
    public string? Text { get; init; }

    /// <summary>The type size of a text box, in points.</summary>
    public double FontSize { get; init; } = 14;

    public double LineWidth { get; init; } = 2;

    public IReadOnlyList<PdfRect> Rects { get; init; } = [];

    public IReadOnlyList<IReadOnlyList<PdfPoint>> Strokes { get; init; } = [];
}
