namespace ObreVia.Engine.Fonts;

/// <summary>
/// The Liberation fonts shipped in the fonts folder beside the program: the faces text editing falls back to
/// when a block's own font lacks a character typed.
/// </summary>
public static class FontLibrary
{
    /// <summary>The bundled families; a block's font is matched to the nearest one.</summary>
    public enum Family { Sans, Serif, Mono }

    /// <summary>The TrueType file of the family in the weight and slant asked.</summary>
    public static byte[] Font(Family family, bool bold, bool italic)
    {
        string face = (bold, italic) switch
        {
            (true, true) => "BoldItalic",
            (true, false) => "Bold",
            (false, true) => "Italic",
            _ => "Regular"
        };
        return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "fonts", $"Liberation{family}-{face}.ttf"));
    }

    /// <summary>
    /// The family a PDF font is nearest to, from its descriptor flags (fixed pitch 1, serif 2) or its name:
    /// Courier and other fixed-pitch fonts are Mono, Times and other serif fonts Serif, the rest Sans.
    /// </summary>
    internal static Family Nearest(string name, int flags)
    {
        bool Named(params string[] parts) => parts.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));
        if (flags > 0 && (flags & 1) != 0 || Named("Mono", "Courier", "Consolas", "NimbusMon"))
            return Family.Mono;
        if (flags > 0 && (flags & 2) != 0 || Named("Times", "Roman", "NimbusRom", "Georgia", "Garamond", "Cambria", "Palatino")
            || Named("Serif") && !Named("Sans"))
            return Family.Serif;
        return Family.Sans;
    }
}
