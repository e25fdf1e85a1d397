namespace ObreVia.Engine;

/// <summary>A drawing cropped to its own box: paths from (0, 0) within <paramref name="Size" />, y down.</summary>
public sealed record VectorArt(PdfSize Size, IReadOnlyList<VectorPath> Paths)
{
    public bool IsEmpty => Paths.Count == 0;

    /// <summary>The paths scaled evenly to fit inside <paramref name="box" /> and centred in it.</summary>
    public List<VectorPath> Fitted(PdfRect box)
    {
        if (IsEmpty || Size.Width <= 0 || Size.Height <= 0) return [];
        double scale = Math.Min(box.Width / Size.Width, box.Height / Size.Height);
        double left = box.MinX + (box.Width - Size.Width * scale) / 2, top = box.MinY + (box.Height - Size.Height * scale) / 2;
        return [.. Paths.Select(path => path.Mapped(p => new PdfPoint(left + p.X * scale, top + p.Y * scale))
            with { LineWidth = path.LineWidth * scale })];
    }
}
