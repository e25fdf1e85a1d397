namespace ObreVia.Engine.Compare;

/// <summary>
/// The one layout both panes share, in points, y down: the page rows stacked with a gap around each page,
/// every page at its row's top and centred across. Pages side by side share a top, so a place in one pane is
/// the same place in the other.
/// </summary>
public sealed class CompareLayout
{
    /// <summary>Space around each page.</summary>
    public const double Gap = 12;

    private readonly Dictionary<int, PdfRect> _left = [];
    private readonly Dictionary<int, PdfRect> _right = [];

    public CompareLayout(IReadOnlyList<PageRow> rows, PdfSize[] leftSizes, PdfSize[] rightSizes)
    {
        double width = leftSizes.Concat(rightSizes).Select(s => s.Width).DefaultIfEmpty(0).Max() + 2 * Gap;
        double top = Gap;
        foreach (var row in rows)
        {
            var left = row.Left is { } l && l < leftSizes.Length ? leftSizes[l] : PdfSize.Zero;
            var right = row.Right is { } r && r < rightSizes.Length ? rightSizes[r] : PdfSize.Zero;
            if (row.Left is { } lp && lp < leftSizes.Length) _left[lp] = new PdfRect((width - left.Width) / 2, top, left.Width, left.Height);
            if (row.Right is { } rp && rp < rightSizes.Length) _right[rp] = new PdfRect((width - right.Width) / 2, top, right.Width, right.Height);
            top += Math.Max(left.Height, right.Height) + Gap;
        }
        Size = new PdfSize(width, top);
    }

    /// <summary>The whole layout, the same for both panes.</summary>
    public PdfSize Size { get; }

    /// <summary>Where one side's pages are: page index and its place in the layout.</summary>
    public IReadOnlyDictionary<int, PdfRect> Pages(CompareSide side) => side == CompareSide.Original ? _left : _right;

    /// <summary>
    /// The top that shows the target side's area (the other one's when the target has none): unchanged when it
    /// is already in view, else the area centred, or its top at the top when it is taller than the view.
    /// </summary>
    public double Reveal(PdfRect? left, PdfRect? right, double viewportHeight, double currentTop, CompareSide target)
    {
        var area = (target == CompareSide.Original ? left ?? right : right ?? left) ?? PdfRect.Null;
        if (area.IsNull) return currentTop;
        if (area.MinY >= currentTop && area.MaxY <= currentTop + viewportHeight) return currentTop;
        double top = area.Height > viewportHeight ? area.MinY - Gap : area.MidY - viewportHeight / 2;
        return Clamp(top, viewportHeight, Size.Height);
    }

    /// <summary>The horizontal offset that shows an area of one side, kept when it is already in view.</summary>
    public double RevealAcross(CompareSide side, PdfRect? area, double viewportWidth, double currentLeft)
    {
        if (area is not { IsNull: false } a) return currentLeft;
        if (a.MinX >= currentLeft && a.MaxX <= currentLeft + viewportWidth) return currentLeft;
        double left = a.Width > viewportWidth ? a.MinX - Gap : a.MidX - viewportWidth / 2;
        return Clamp(left, viewportWidth, Size.Width);
    }

    /// <summary>The other pane's top for a pane's top: the same place, as rows share their tops.</summary>
    public double Follow(double sourceTop, double targetViewportHeight) => Clamp(sourceTop, targetViewportHeight, Size.Height);

    private static double Clamp(double offset, double viewport, double extent) => Math.Max(0, Math.Min(offset, extent - viewport));
}
