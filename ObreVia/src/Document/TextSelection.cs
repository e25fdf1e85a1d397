namespace ObreVia.Document;

using System.Collections.Generic;
using global::ObreVia.Engine;

/// <summary>
/// A selection on a rendered page: <see cref="Range"/> indexes the page's
/// text and <see cref="Rects"/> are the rectangles it covers.
/// </summary>
public sealed record TextSelection(int Page, CharRange Range, IReadOnlyList<PdfRect> Rects);
