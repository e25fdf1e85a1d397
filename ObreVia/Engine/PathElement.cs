namespace ObreVia.Engine;

/// <summary>One step of a vector path. A move or line goes to P1; a curve bends by P1 and P2 to P3.</summary>
public readonly record struct PathElement(PathElement.Kind Type, PdfPoint P1, PdfPoint P2, PdfPoint P3)
{
    public enum Kind { MoveTo, LineTo, CurveTo, ClosePath }

    public static PathElement MoveTo(PdfPoint p) => new(Kind.MoveTo, p, default, default);

    public static PathElement LineTo(PdfPoint p) => new(Kind.LineTo, p, default, default);

    public static PathElement CurveTo(PdfPoint c1, PdfPoint c2, PdfPoint end) => new(Kind.CurveTo, c1, c2, end);

    public static PathElement ClosePath { get; } = new(Kind.ClosePath, default, default, default);
}
