namespace ObreVia.Engine;

/// <summary>A width and height in points.</summary>
public readonly record struct PdfSize(double Width, double Height)
{
    public static PdfSize Zero => default;

    public static PdfSize A4 => new(595, 842);

    public static PdfSize Letter => new(612, 792);
}
