namespace ObreVia.Engine.Redaction;

/// <summary>An area marked to be blacked out when the redactions are applied, in page space.</summary>
public sealed record RedactionMark(int Page, PdfRect Rect);
