using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;

using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using ObreVia.Foundation;

namespace ObreVia.Viewer;

/// <summary>
/// Resolves a WPF <see cref="FontFamily"/> for a text block while editing, so a block is
/// redrawn with the same typeface it has in the PDF (on-screen approximation).
/// </summary>
internal static class EditTextFonts
{
    /// <remarks>Bold/Italic come from the block's own recovered style, so a document that
    /// names its styling only through the typeface still renders bold/italic correctly.</remarks>
    public static (FontFamily Family, FontWeight Weight, FontStyle Style) For(TextBlock block, byte[] embedded)
    {
        if (embedded is not null && FromData(embedded) is { } custom)
            return (custom, FontWeights.Normal, FontStyles.Normal);

        string face = block.Style.Family switch
        {
            FontLibrary.Family.Serif => "Liberation Serif",
            FontLibrary.Family.Mono => "Liberation Mono",
            _ => "Liberation Sans",
        };
        FontFamily family = new(new Uri(Path.Combine(AppContext.BaseDirectory, "fonts") + Path.DirectorySeparatorChar), "./#" + face);
        return (family,
                block.Style.Bold ? FontWeights.Bold : FontWeights.Normal,
                block.Style.Italic ? FontStyles.Italic : FontStyles.Normal);
    }

    /// <remarks>
    /// The engine hands back the whole font program, but WPF's
    /// <see cref="GlyphTypeface"/> only loads from a *file*. So spool the bytes to a file
    /// under the app's local folder once per distinct program (content-hash keyed; reused
    /// across blocks and editor sessions) and point the family there.
    /// </remarks>
    private static FontFamily? FromData(byte[] data)
    {
        try
        {
            string directory = Path.Combine(Preferences.LocalFolder, "EditFonts");
            Directory.CreateDirectory(directory);
            string fileName = Convert.ToHexString(SHA256.HashData(data))[..16] + ".ttf";
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
                File.WriteAllBytes(path, data);
            GlyphTypeface face = new(new Uri(path));
            string? family = face.Win32FamilyNames.Values.FirstOrDefault() ?? face.FamilyNames.Values.FirstOrDefault();
            return string.IsNullOrEmpty(family)
                ? null
                : new FontFamily(new Uri(directory + Path.DirectorySeparatorChar), "./" + fileName + "#" + family);
        }
        catch { return null; } // any parse failure → fall back to the standard Liberation face
    }
}
