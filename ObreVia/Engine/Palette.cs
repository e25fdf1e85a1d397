namespace ObreVia.Engine;

/// <summary>The colours offered for marks and ink, in swatch order.</summary>
public static class Palette
{
    public static Rgba Yellow { get; } = Rgba.FromBytes(0xFF, 0xD6, 0x0A, 0xFF);
    public static Rgba Green { get; } = Rgba.FromBytes(0x2E, 0xB8, 0x4B, 0xFF);
    public static Rgba Blue { get; } = Rgba.FromBytes(0x1E, 0x88, 0xE5, 0xFF);
    public static Rgba Pink { get; } = Rgba.FromBytes(0xF0, 0x5A, 0xA8, 0xFF);
    public static Rgba Red { get; } = Rgba.FromBytes(0xE0, 0x24, 0x24, 0xFF);

    /// <summary>Dark blue, the ink of pens and signatures.</summary>
    public static Rgba Ink { get; } = Rgba.FromBytes(0x1A, 0x2F, 0x7A, 0xFF);
    public static Rgba Black { get; } = Rgba.Black;

    public static IEnumerable<Rgba> All { get; } = [Yellow, Green, Blue, Pink, Red, Ink, Black];

    /// <summary>True when the colour is that entry, compared as 0–255 values so a colour read back from text still matches.</summary>
    public static bool Matches(Rgba color, Rgba? entry) => entry is { } e && e.Bytes == color.Bytes;
}
