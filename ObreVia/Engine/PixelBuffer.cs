namespace ObreVia.Engine;

/// <summary>32-bit BGRA pixels, rows top down, <see cref="Stride" /> bytes a row.</summary>
public sealed class PixelBuffer
{
    public PixelBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        Stride = width * 4;
        Data = new byte[Stride * height];
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Data { get; }
}
