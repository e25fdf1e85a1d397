using System.Windows;
using System.Windows.Media;

namespace ObreVia.Foundation;

/// <summary>One settings page: what it is called in the list and what it shows.</summary>
public sealed record SettingsPage(
    string Id,
    string Title,
    string Glyph,
    Func<FrameworkElement> Build,

    // True when the page must own the whole content area, not sit inside the settings
    // pane's margins.
    bool FillsPage = false,

    // Tools shown for this page, or null.
    Func<FrameworkElement>? Tools = null,

    // The font the glyph is a character of, or null for the default.
    FontFamily? GlyphFont = null,

    // A short word drawing attention to this page, or null.
    string? Attention = null);
