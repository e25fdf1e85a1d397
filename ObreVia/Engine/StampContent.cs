namespace ObreVia.Engine;

/// <summary>
/// What a text box draws: its lines, each from a baseline-left origin in display space (y down, relative to
/// the page), and the font program to draw them with when the text leaves WinAnsi (null: Helvetica).
/// </summary>
public sealed record StampContent
{
    public sealed record Line(string Text, PdfPoint Origin);

    public List<Line> Lines { get; init; } = [];

    public byte[]? Font { get; init; }

    /// <summary>Nothing to draw: what a note passes, whose look is its icon.</summary>
    public static StampContent Empty { get; } = new();
}
