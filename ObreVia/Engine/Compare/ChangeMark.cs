namespace ObreVia.Engine.Compare;

/// <summary>A marked area of one page, in that page's display space (points, y down from its top-left corner).</summary>
public sealed record ChangeMark(int Page, PdfRect Rect);
