using System.Globalization;

namespace ObreVia.Direct;

/// <summary>Paths and home address of the product's site — one place, so no download or
/// page link is built from a string scattered around the program.</summary>
public static class BelsarelSite
{
    public static readonly Uri Home = new Uri("https://belsarel.example/");

    public const string ProductPage = "pdf";

    public const string WhatsNew = "pdf/whats-new";

    public const string Download = "pdf/download";

    public const string Privacy = "pdf/privacy";

    public const string Support = "support";

    public const string Terms = "terms";

    /// <summary>The language folder for <paramref name="culture"/>, or null for English —
    /// English sits at the site's root, not in a folder of its own.</summary>
    public static string Folder(CultureInfo culture)
    {
        for (var c = culture; c.Name.Length > 0; c = c.Parent)
        {
            var index = Array.IndexOf(Folders, c.Name.ToLowerInvariant());
            if (index >= 0)
                return Folders[index];
        }
        return null;
    }

    /// <summary>The page at <paramref name="page"/> in the language of
    /// <paramref name="culture"/> — beneath its language folder when the site has one,
    /// at the root otherwise.</summary>
    public static Uri Page(string page, CultureInfo culture)
    {
        var folder = Folder(culture);
        return new Uri(Home, folder != null ? $"{folder}/{page}" : page);
    }

    private static readonly string[] Folders =
        ["de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant"];
}
