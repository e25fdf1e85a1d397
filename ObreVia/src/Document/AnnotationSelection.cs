using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>
/// An annotation together with the page it belongs to.
/// </summary>
public sealed record AnnotationSelection(int Page, PageAnnotation Annotation);
