namespace ObreVia.Engine.Signing;

/// <summary>What a visible signature field shows, y-down inside <paramref name="Size"/>: a drawing, and
/// either lines of Helvetica text or, where Helvetica lacks a character, the text as outlines.</summary>
public sealed record SignatureAppearance(
    PdfSize Size,
    IReadOnlyList<VectorPath> Drawing,
    Rgba DrawingColor,
    IReadOnlyList<AppearanceLine> Lines,
    Rgba TextColor,
    IReadOnlyList<VectorPath> OutlinedText);
