namespace ObreVia.Engine;

/// <summary>A drawn path: an ink stroke, a glyph outline or a line of a signature, filled or stroked.</summary>
public sealed record VectorPath
{
    public IReadOnlyList<PathElement> Elements { get; init; } = [];

    public bool Filled { get; init; }

    public double LineWidth { get; init; } = 1;

    /// <summary>The box of the points and control points, which holds the whole path.</summary>
    public PdfRect Bounds => PdfRect.Bounds(Elements.SelectMany(Points));

    /// <summary>The same path with every point moved by <paramref name="map" />.</summary>
    public VectorPath Mapped(Func<PdfPoint, PdfPoint> map) =>
        this with { Elements = [.. Elements.Select(e => e with { P1 = map(e.P1), P2 = map(e.P2), P3 = map(e.P3) })] };

    /// <summary>
    /// A stroke through the points with the corners rounded off: each span becomes a Bézier curve whose
    /// tangents follow the neighbouring points (Catmull-Rom), so a hand-drawn line looks drawn, not plotted.
    /// </summary>
    public static VectorPath Smooth(IReadOnlyList<PdfPoint> points)
    {
        if (points.Count == 0) return new();
        var elements = new List<PathElement> { PathElement.MoveTo(points[0]) };
        // A single point still shows as a dot with round caps.
        if (points.Count == 1) elements.Add(PathElement.LineTo(points[0]));
        for (int i = 0; i + 1 < points.Count; i++)
        {
            PdfPoint before = points[Math.Max(i - 1, 0)], from = points[i], to = points[i + 1], after = points[Math.Min(i + 2, points.Count - 1)];
            elements.Add(PathElement.CurveTo(
                new(from.X + (to.X - before.X) / 6, from.Y + (to.Y - before.Y) / 6),
                new(to.X - (after.X - from.X) / 6, to.Y - (after.Y - from.Y) / 6),
                to));
        }
        return new() { Elements = elements };
    }

    private static IEnumerable<PdfPoint> Points(PathElement element) => element.Type switch
    {
        PathElement.Kind.CurveTo => [element.P1, element.P2, element.P3],
        PathElement.Kind.ClosePath => [],
        _ => [element.P1],
    };
}
