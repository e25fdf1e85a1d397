/*
 * The accent the settings panel kit draws with, in a light and a dark variant. The app hands in
 * its own accent at startup (AppAccent.UseInPanel); until then the Fluent default blue is used.
 */
using System.Windows;
using System.Windows.Media;

namespace ObreVia.Foundation;

public static class SettingsPalette
{
    /// <summary>Accent fill for light and dark themes, and the text drawn on each.</summary>
    public static (Color Light, Color Dark, Color OnLight, Color OnDark) AppAccent { get; set; } =
        (Color.FromRgb(0x00, 0x5F, 0xB8), Color.FromRgb(0x60, 0xCD, 0xFF), Colors.White, Colors.Black);

    /// <summary>Accent-coloured text for light and dark themes.</summary>
    public static (Color Light, Color Dark) AppAccentText { get; set; } =
        (Color.FromRgb(0x00, 0x5A, 0x9E), Color.FromRgb(0x99, 0xEB, 0xFF));

    /// <summary>
    /// Whether the theme around <paramref name="element"/> is dark, read from the luma of the
    /// theme's base background as AppAccent reads it.
    /// </summary>
    internal static bool IsDark(FrameworkElement element)
        => element.TryFindResource("SolidBackgroundFillColorBaseBrush") is SolidColorBrush back
            && (0.299 * back.Color.R + 0.587 * back.Color.G + 0.114 * back.Color.B) < 128;
}
