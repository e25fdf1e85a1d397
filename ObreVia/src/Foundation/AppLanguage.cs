/*
 * Chooses the UI culture from a per-run override, then the saved preference, then the current UI
 * culture. It applies that culture to the threads, the Strings resources and WPF's default
 * Language. Shown maps any culture to the nearest supported code in Languages.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using ObreVia.Resources;

namespace ObreVia.Foundation;

public static class AppLanguage
{
    public static readonly IReadOnlyList<(string Culture, string Name)> Languages =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("pt-BR", "Português (Brasil)"),
        ("ja", "日本語"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ko", "한국어"),
        ("el", "Ελληνικά"),
    ];

    public static void Apply(string? forThisRun = null)
    {
        CultureInfo culture = Culture(forThisRun)
            ?? Culture(Preferences.Shared.Language)
            ?? CultureInfo.CurrentUICulture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        Strings.Culture = culture;
        // OverrideMetadata throws if it is repeated for the same type, so Apply can run only once
        // per process.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    public static string Code => Shown(CultureInfo.CurrentUICulture);

    public static string Shown(CultureInfo culture)
    {
        // Walks up parent cultures until the invariant culture: de-AT tries de-AT, then de, and
        // returns de. When nothing matches, the result is en.
        for (CultureInfo? candidate = culture; !string.IsNullOrEmpty(candidate.Name); candidate = candidate.Parent)
        {
            foreach ((string code, string _) in Languages)
                if (string.Equals(candidate.Name, code, StringComparison.OrdinalIgnoreCase)) return code;
        }
        return "en";
    }

    private static CultureInfo? Culture(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        try { return CultureInfo.GetCultureInfo(name); }
        catch (CultureNotFoundException) { return null; }
    }
}
