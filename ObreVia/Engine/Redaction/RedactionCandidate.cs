namespace ObreVia.Engine.Redaction;

/// <summary>A match the search found: its page (from zero), its rectangles in page space, the
/// text it covers and what kind of data it is.</summary>
public sealed record RedactionCandidate(int Page, IReadOnlyList<PdfRect> Rects, string Text, SensitiveKind Kind);
