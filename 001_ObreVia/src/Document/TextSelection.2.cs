using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>A stretch of text on one page: a page index, a range of characters within the page's text, and
/// the outline of that range.</summary>
public sealed record TextSelection(int Page, CharRange Range, IReadOnlyList<PdfRect> Rects);
