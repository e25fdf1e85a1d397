namespace ObreVia.Engine;

/// <summary>
/// The filled triangle at the tip of an arrow from <c>start</c> to <c>tip</c>, sized by the line width. The
/// shaft stops at <see cref="Base" />, so a round cap doesn't show through the point.
/// </summary>
public readonly struct ArrowHead
{
    public ArrowHead(PdfPoint start, PdfPoint tip, double lineWidth)
    {
        double dx = tip.X - start.X, dy = tip.Y - start.Y, length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length arrow points right rather than nowhere.
        (double ux, double uy) = length > 0 ? (dx / length, dy / length) : (1, 0);
        // The head is never shorter than 8 units and never longer than the arrow.
        double size = Math.Max(8, lineWidth * 4), depth = length > 0 ? Math.Min(size, length) : size, half = depth * 0.5;
        Base = new(tip.X - ux * depth, tip.Y - uy * depth);
        Left = new(Base.X - uy * half, Base.Y + ux * half);
        Right = new(Base.X + uy * half, Base.Y - ux * half);
    }

    public PdfPoint Base { get; }
    public PdfPoint Left { get; }
    public PdfPoint Right { get; }
}
