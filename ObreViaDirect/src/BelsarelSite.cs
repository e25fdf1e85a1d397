using System.Globalization;

namespace ObreVia.Direct;

/// <summary>Paths and home address of the product's site — one place, so no download or
/// page link is built from a string scattered around the program.</summary>
public static class BelsarelSite
{
    public static Uri Home => Served("https://belsarel.example/");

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

    /// <summary>The address itself, or the same path on the stand-in site that the
    /// OBREVIA_SITE environment variable names (for tests and runs on a machine of our own).</summary>
    internal static Uri Served(string address) =>
        Environment.GetEnvironmentVariable("OBREVIA_SITE") is { Length: > 0 } site
            ? new Uri(new Uri(site), new Uri(address).PathAndQuery) : new Uri(address);

    private static readonly string[] Folders =
        ["de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant"];
}
