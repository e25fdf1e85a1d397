namespace ObreVia.Engine;

/// <summary>Where a link on a page leads: a page of the document or an address.</summary>
public sealed record PdfLink(int? Page, string? Uri);
