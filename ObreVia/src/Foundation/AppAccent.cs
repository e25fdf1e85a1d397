/*
 * Recolours the app's accent resources with a fixed green pair, chosen by whether the current
 * theme is light or dark. Install hands the colours to SettingsPalette and applies them once. It
 * then re-runs Refresh on every user-preference change and every window load. Refresh infers
 * darkness from the theme's background brush and calls Apply only when that answer changes, with
 * s_dark holding the last answer for all callers. Apply overwrites application-level brush keys,
 * so any dynamic lookups pick up the new colours.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ObreVia.Foundation;

internal static class AppAccent
{
    public static readonly Color Light = Color.FromRgb(0x11, 0x7E, 0x4D);

    public static readonly Color Dark = Color.FromRgb(0x3C, 0xAC, 0x77);

    public static readonly Color TextLight = Color.FromRgb(0x10, 0x7A, 0x4B);

    public static readonly Color TextDark = Color.FromRgb(0x4C, 0xB3, 0x82);

    public static readonly Color OnLight = Colors.White;

    public static readonly Color OnDark = Color.FromRgb(0x10, 0x10, 0x10);

    public static Color Of(bool dark) => dark ? Dark : Light;

    public static Color TextOf(bool dark) => dark ? TextDark : TextLight;

    /// <summary>
    /// Last applied theme; it is null until the first Refresh, so the first call always applies.
    /// </summary>
    private static bool? s_dark;

    public static void Install(Application app)
    {
        UseInPanel();
        Refresh();
        // Marshalled onto the app dispatcher at ApplicationIdle, so the check runs after
        // higher-priority queued work.
        SystemEvents.UserPreferenceChanged += (_, _) => app.Dispatcher.BeginInvoke(Refresh, DispatcherPriority.ApplicationIdle);
        // Also re-checked whenever any window loads; the s_dark guard reduces repeated calls to a
        // resource lookup.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((_, _) => Refresh()));
    }

    public static void UseInPanel()
    {
        SettingsPalette.AppAccent = (Light, Dark, OnLight, OnDark);
        SettingsPalette.AppAccentText = (TextLight, TextDark);
    }

    public static void Refresh()
    {
        if (Application.Current is not { } app) return;
        // Standard luma weights on the background colour: a base of (32,32,32) gives 32, below
        // 128, so dark; white gives 255, so light. A missing or non-solid brush counts as light.
        bool dark = app.TryFindResource("SolidBackgroundFillColorBaseBrush") is SolidColorBrush back
            && (0.299 * back.Color.R + 0.587 * back.Color.G + 0.114 * back.Color.B) < 128;
        if (s_dark == dark) return;
        s_dark = dark;
        Apply(app.Resources, dark);
    }

    public static void Apply(ResourceDictionary resources, bool dark)
    {
        Color accent = Of(dark);
        Color onAccent = dark ? OnDark : OnLight;

        resources["AccentFillColorDefaultBrush"] = Frozen(accent);
        // Secondary and tertiary fills reuse the accent hue at lower alpha instead of using
        // separate colours.
        resources["AccentFillColorSecondaryBrush"] = Frozen(Color.FromArgb(0xE6, accent.R, accent.G, accent.B));
        resources["AccentFillColorTertiaryBrush"] = Frozen(Color.FromArgb(0xCC, accent.R, accent.G, accent.B));

        Color accentText = TextOf(dark);
        resources["AccentTextFillColorPrimaryBrush"] = Frozen(accentText);
        resources["AccentTextFillColorSecondaryBrush"] = Frozen(accentText);
        resources["AccentTextFillColorTertiaryBrush"] = Frozen(accentText);
        resources["TextOnAccentFillColorPrimaryBrush"] = Frozen(onAccent);
        resources["TextOnAccentFillColorSecondaryBrush"] = Frozen(Color.FromArgb(0xB3, onAccent.R, onAccent.G, onAccent.B));
        resources["TextOnAccentFillColorSelectedTextBrush"] = Frozen(onAccent);

        // List selection states use tints of the accent that grow more opaque from plain to
        // pressed to pointer-over; one frozen brush is shared by both plain-selected keys.
        SolidColorBrush selection = Frozen(Color.FromArgb(0x29, accent.R, accent.G, accent.B));
        foreach (string key in new[] { "ListBoxItemSelectedBackgroundThemeBrush", "ListViewItemBackgroundSelected" })
            resources[key] = selection;
        foreach (string key in new[] { "ListBoxItemSelectedBackgroundPointerOverThemeBrush", "ListViewItemBackgroundSelectedPointerOver" })
            resources[key] = Frozen(Color.FromArgb(0x3D, accent.R, accent.G, accent.B));
        foreach (string key in new[] { "ListBoxItemSelectedBackgroundPressedThemeBrush", "ListViewItemBackgroundSelectedPressed" })
            resources[key] = Frozen(Color.FromArgb(0x33, accent.R, accent.G, accent.B));
        resources["ListBoxItemSelectedForegroundThemeBrush"] = Frozen(dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0));
        resources["AccentFillColorSelectedTextBackgroundBrush"] = Frozen(accent);
        // Stored as a Color, not a brush, unlike every other key set here.
        resources["SystemAccentColor"] = accent;
    }

    /// <summary>
    /// Frozen brushes are immutable, so one instance can be shared across keys and threads.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
