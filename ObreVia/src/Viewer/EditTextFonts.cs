/*
 * Chooses the typeface for editing a page text block. Embedded font bytes are written once to a
 * per-user folder and loaded by their family name. Without them, a bundled Liberation family from
 * the application's fonts folder is used, with weight and style taken from the block.
 */
using System.Windows;
using System.Windows.Media;
using System.IO;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using ObreVia.Foundation;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Viewer;

/// <summary>Typeface for editing: the source's embedded font first, otherwise the word's family from the program's fonts.</summary>
internal static class EditTextFonts
{
    /// <summary>Family and styles for editing: the page font embedded in the source (<paramref name="embedded"/>) before all others.</summary>
    public static (System.Windows.Media.FontFamily Family, System.Windows.FontWeight Weight, System.Windows.FontStyle Style) For(TextBlock block, byte[]? embedded)
    {
        // An embedded font is always used with normal weight and style, whatever the block's bold
        // and italic flags say.
        if (embedded is not null && FromData(embedded) is { } direct)
            return (direct, System.Windows.FontWeights.Normal, System.Windows.FontStyles.Normal);
        // Only Serif and Mono are mapped explicitly; every other family falls back to Liberation
        // Sans.
        string family = block.Style.Family switch
        {
            FontLibrary.Family.Serif => "Liberation Serif",
            FontLibrary.Family.Mono  => "Liberation Mono",
            _                        => "Liberation Sans",
        };
        // The trailing separator makes the base URI a folder, so "./#family" resolves inside the
        // fonts directory.
        return (new System.Windows.Media.FontFamily(new Uri(System.IO.Path.Combine(System.AppContext.BaseDirectory, "fonts") + System.IO.Path.DirectorySeparatorChar), $"./#{family}"),
                block.Style.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                block.Style.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal);
    }

    /// <summary>The document's embedded font, saved to the editing folder under a name from its hash; <c>null</c> if the font can't be read.</summary>
    private static System.Windows.Media.FontFamily FromData(byte[] data)
    {
        try
        {
            var folder = System.IO.Path.Combine(Preferences.LocalFolder, "EditFonts");
            System.IO.Directory.CreateDirectory(folder);
            // The name comes from the first 16 hex digits of the SHA-256 hash. Identical font
            // bytes from any document therefore share one file, which is written only once.
            var file = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))[..16] + ".ttf";
            var path = System.IO.Path.Combine(folder, file);
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, data);
            var typeface = new GlyphTypeface(new Uri(path));
            var name = typeface.Win32FamilyNames.Values.FirstOrDefault()
                ?? typeface.FamilyNames.Values.FirstOrDefault();
            // Any failure, whether writing, parsing, or a missing name, returns null so that For
            // falls back to a bundled font.
            return string.IsNullOrEmpty(name) ? null! : new(new Uri($"{folder}{Path.DirectorySeparatorChar}"), $"./{file}#{name}");
        }
        catch { return null!; }
    }
}
