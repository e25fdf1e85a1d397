namespace ObreVia.Engine;

/// <summary>
/// A rectangle in PDF units, from its lowest corner (X, Y) with a width and height. <see cref="Null" />
/// stands for "no rectangle": it is what bounds of nothing give, and Union with it gives the other side.
/// </summary>
public readonly record struct PdfRect(double X, double Y, double Width, double Height)
{
    public static PdfRect Null => new(double.NaN, double.NaN, 0, 0);

    public bool IsNull => double.IsNaN(X);

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public PdfSize Size => new(Width, Height);

    /// <summary>The lowest corner, the point the rectangle starts from.</summary>
    public PdfPoint Point() => new(X, Y);

    /// <summary>The smallest rectangle holding all the points; Null when there are none.</summary>
    public static PdfRect Bounds(IEnumerable<PdfPoint> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }
        return minX > maxX ? Null : new(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Moves each side inwards by dx and dy; negative values grow the rectangle.</summary>
    public PdfRect Inset(double dx, double dy) =>
        IsNull ? this : new(X + dx, Y + dy, Math.Max(0, Width - 2 * dx), Math.Max(0, Height - 2 * dy));

    public PdfRect Offset(double dx, double dy) => IsNull ? this : new(X + dx, Y + dy, Width, Height);

    public PdfRect Union(PdfRect other)
    {
        if (IsNull) return other;
        if (other.IsNull) return this;
        double minX = Math.Min(MinX, other.MinX), minY = Math.Min(MinY, other.MinY);
        return new(minX, minY, Math.Max(MaxX, other.MaxX) - minX, Math.Max(MaxY, other.MaxY) - minY);
    }

    public bool Contains(PdfPoint p) => !IsNull && p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

    /// <summary>True when <paramref name="other" /> lies wholly inside.</summary>
    public bool Contains(PdfRect other) =>
        !IsNull && !other.IsNull && other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

    public bool Intersects(PdfRect other) =>
        !IsNull && !other.IsNull && other.MinX < MaxX && other.MaxX > MinX && other.MinY < MaxY && other.MaxY > MinY;
}
