/*
 * Translates between the preferences object and the engine's shared and per-PC dictionaries.
 * Export writes each synced preference under a fixed key and each styled tool as a small JSON
 * object, and always leaves the per-PC dictionary empty. Import reads the same keys back and
 * assigns only values that pass their checks and differ from this PC's. It records the properties
 * that change through a temporary PropertyChanged handler, so Applied reports exactly those. Local
 * changes to the listed properties set Unwritten and raise Changed; _importing keeps Import's own
 * assignments from counting as local changes.
 */
using ObreVia.Engine;
using ObreVia.Engine.Sync;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Sign;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Home;

/// <summary>
/// The preferences as a syncable document: the behavior settings under stable spec keys, each
/// markup tool's style under its own key, and an empty per-PC section.
/// </summary>
/// <remarks>
/// Every read from the folder is checked before it reaches the preferences. A value that is not a kind the
/// preference takes, a choice that is not on offer, a tool's width or font size that is not one of the
/// choices the tool part offers, or a timestamp URL that is not in the server list each keep this PC's value.
/// </remarks>
internal sealed class SyncedPreferences : ISyncedSettings
{
    /// <summary>Every property name on <see cref="ObreVia.Foundation.Preferences"/> a write can change.</summary>
    public static readonly IReadOnlySet<string> Properties = new HashSet<string>
    {
        nameof(Preferences.Appearance),
        nameof(Preferences.ShowStartWindow),
        nameof(Preferences.OpenZoom),
        nameof(Preferences.ShowSidebar),
        nameof(Preferences.TimestampsEnabled),
        nameof(Preferences.TimestampServer),
        nameof(Preferences.ToolStyles),
        nameof(Preferences.CheckForUpdates),
    };

    /// <summary>The tools whose style the settings folder carries, each under its own key.</summary>
    public static readonly Tool[] StyledTools =
    [
        Tool.Highlight, Tool.Underline, Tool.Strikeout, Tool.Note,
        Tool.Pen, Tool.Rectangle, Tool.Oval, Tool.Line, Tool.Arrow,
        Tool.Text,
    ];

    /// <summary>The folder's key for one markup tool.</summary>
    public static string StyleKey(Tool tool) => "markup.styles." + tool.ToString().ToLowerInvariant();

    /// <summary>
    /// These keys are what the folder holds; Export looks values up with First, so an Appearance
    /// value missing from this table makes Export throw InvalidOperationException.
    /// </summary>
    private static readonly (string Key, Appearance Value)[] Appearances =
    [
        ("system", Appearance.System), ("light", Appearance.Light), ("dark", Appearance.Dark),
    ];

    /// <summary>
    /// The same rule as for appearances: every OpenZoom value Export can meet must have a key here.
    /// </summary>
    private static readonly (string Key, OpenZoom Value)[] Zooms =
    [
        ("fit_width", OpenZoom.FitWidth), ("fit_page", OpenZoom.FitPage), ("actual_size", OpenZoom.ActualSize),
    ];

    /// <summary>Bridges a set of preferences for the sync engine.</summary>
    public SyncedPreferences(Preferences preferences)
    {
        _preferences = preferences;
        preferences.PropertyChanged += (_, e) =>
        {
            // Changes made by Import, nameless notifications and properties outside Properties are
            // ignored, so the SettingsSync preferences that SyncState writes on the same object
            // never trigger a write.
            if (_importing || e.PropertyName is not { } name || !Properties.Contains(name))
                return;
            // The flag is set before Changed is raised, so a Stop that follows still finds the
            // change and writes it.
            Unwritten = true;
            Changed?.Invoke();
        };
    }

    /// <summary>A sync value changed; the engine starts its write.</summary>
    public event Action? Changed;

    /// <summary>The engine folded what the folder held into the preferences; these properties changed from it.</summary>
    public event Action<IReadOnlySet<string>>? Applied;

    /// <summary>
    /// Whether a change is held for the write that has not happened yet.
    /// </summary>
    public bool Unwritten { get; private set; }

    /// <inheritdoc />
    public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export()
    {
        // Cleared at the start, so a change made during or after this export sets it again and is
        // written next time.
        Unwritten = false;
        Preferences preferences = _preferences;
        // Choice values are written as their key strings, e.g. Appearance.Dark as "dark" and
        // OpenZoom.FitPage as "fit_page"; booleans are written as JSON booleans.
        Dictionary<string, JsonNode?> shared = new(StringComparer.Ordinal)
        {
            ["appearance"] = Appearances.First(a => a.Value == preferences.Appearance).Key,
            ["start_window.show"] = preferences.ShowStartWindow,
            ["viewing.open_zoom"] = Zooms.First(z => z.Value == preferences.OpenZoom).Key,
            ["viewing.show_sidebar"] = preferences.ShowSidebar,
            ["signing.timestamps"] = preferences.TimestampsEnabled,
            ["signing.timestamp_server"] = TimestampServer(preferences),
            ["updates.check_automatically"] = preferences.CheckForUpdates,
        };
        // Each tool goes under its own key, e.g. Tool.Highlight under "markup.styles.highlight".
        foreach (Tool tool in StyledTools)
            shared[StyleKey(tool)] = StyleJson(tool, ToolStyles.Style(preferences, tool));
        return (shared, new Dictionary<string, JsonNode?>(StringComparer.Ordinal));
    }

    /// <inheritdoc />
    public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
    {
        Preferences preferences = _preferences;
        HashSet<string> changed = new(StringComparer.Ordinal);

        void Recorded(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is { } name)
                changed.Add(name);
        }

        // The flag and the recorder are undone in finally, so an exception partway through still
        // restores normal change handling; properties changed before the exception are not
        // reported through Applied.
        _importing = true;
        preferences.PropertyChanged += Recorded;
        try
        {
            // A missing or rejected value yields null and leaves the preference as it is, so each
            // setting is checked independently.
            if (Choice(shared, "appearance", Appearances) is { } appearance)
                preferences.Appearance = appearance;
            if (Bool(shared, "start_window.show") is { } start)
                preferences.ShowStartWindow = start;
            if (Choice(shared, "viewing.open_zoom", Zooms) is { } zoom)
                preferences.OpenZoom = zoom;
            if (Bool(shared, "viewing.show_sidebar") is { } sidebar)
                preferences.ShowSidebar = sidebar;
            if (Bool(shared, "signing.timestamps") is { } timestamps)
                preferences.TimestampsEnabled = timestamps;
            // The server is taken only if it is a string, is in the bundled list, and differs from
            // what Export would write for this PC.
            if (shared.TryGetValue("signing.timestamp_server", out JsonElement server) &&
                server.ValueKind == JsonValueKind.String &&
                server.GetString() is { } url && Timestamps.Servers.Any(s => s.Url == url) && url != TimestampServer(preferences))
            {
                preferences.TimestampServer = url;
            }
            if (Bool(shared, "updates.check_automatically") is { } check)
                preferences.CheckForUpdates = check;
            foreach (Tool tool in StyledTools)
            {
                // The current style is the base, so each part of the folder's style that is
                // rejected keeps this PC's value.
                ToolStyle current = ToolStyles.Style(preferences, tool);
                // Set only when the checked style differs, so an unchanged tool raises no change
                // and is not reported in Applied.
                if (shared.TryGetValue(StyleKey(tool), out JsonElement value) &&
                    Style(tool, value, current) is { } style && style != current)
                    ToolStyles.Set(preferences, tool, style);
            }
            // After a completed import there is no pending local change, so WriteWaiting will not
            // write on Stop.
            Unwritten = false;
        }
        finally
        {
            preferences.PropertyChanged -= Recorded;
            _importing = false;
        }
        // Applied is raised only after the recorder is removed and the flag is cleared, and only
        // when at least one property changed.
        if (changed.Count > 0)
            Applied?.Invoke(changed);
    }

    /// <summary>The preferences' timestamp server when it is in the bundled list, else the first of the list.</summary>
    private static string TimestampServer(Preferences preferences)
        => Timestamps.Servers.FirstOrDefault(s => s.Url == preferences.TimestampServer)?.Url
            ?? Timestamps.Servers[0].Url;

    /// <summary>A tool's style as its JSON form, carrying the dimension only where the tool has one.</summary>
    internal static JsonObject StyleJson(Tool tool, ToolStyle style)
    {
        // Colour is always written, e.g. opaque red as "#FF0000"; a line width or font size is
        // written only for tools that have that dimension.
        var node = new JsonObject { ["color"] = Hex(style.Color) };
        if (Tools.HasLineWidth(tool))
            node["line_width"] = style.LineWidth;
        if (Tools.HasFontSize(tool))
            node["font_size"] = style.FontSize;
        return node;
    }

    /// <summary>
    /// A tool's style from its folder form, checking each part against the values the tool part offers.
    /// </summary>
    /// <remarks>
    /// A part that is the wrong kind or not on offer keeps <paramref name="current"/>'s value, and the result
    /// is <c>null</c> when the folder's value is not an object at all.
    /// </remarks>
    internal static ToolStyle? Style(Tool tool, JsonElement value, ToolStyle current)
    {
        // A non-object yields null, and Import then leaves that tool's style alone.
        if (value.ValueKind != JsonValueKind.Object)
            return null;
        ToolStyle style = current;
        // The null-forgiving call is sound because the kind was checked to be String; text that is
        // not valid hex gives null and the colour is kept.
        if (value.TryGetProperty("color", out JsonElement color) && color.ValueKind == JsonValueKind.String &&
            Color(color.GetString()!) is { } rgba)
        {
            style = style with { Color = rgba };
        }
        // A width is taken only if it exactly equals one of ToolStyles.LineWidths; an exact double
        // comparison means a value that is only nearly equal to one of them is rejected.
        if (Tools.HasLineWidth(tool) && value.TryGetProperty("line_width", out JsonElement width) &&
            width.ValueKind == JsonValueKind.Number && width.TryGetDouble(out double pixels) &&
            ((ReadOnlySpan<double>)ToolStyles.LineWidths).Contains(pixels))
        {
            style = style with { LineWidth = pixels };
        }
        // Font sizes follow the same exact-match rule against ToolStyles.FontSizes.
        if (Tools.HasFontSize(tool) && value.TryGetProperty("font_size", out JsonElement size) &&
            size.ValueKind == JsonValueKind.Number && size.TryGetDouble(out double points) &&
            ToolStyles.FontSizes.Any(offered => offered == points))
        {
            style = style with { FontSize = points };
        }
        return style;
    }

    /// <summary>A colour as the folder's hex form: six hex digits for an opaque colour, eight when there is alpha.</summary>
    internal static string Hex(Rgba color)
    {
        (uint red, uint green, uint blue, uint alpha) = color.Bytes;
        // Alpha is omitted when it is 255: bytes (255,128,0,255) give "#FF8000", while alpha 128
        // gives "#FF800080".
        return alpha == 255
            ? $"#{red:X2}{green:X2}{blue:X2}"
            : $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}";
    }

    /// <summary>
    /// A colour from the folder's hex form, snapped to the palette colour it names when there is one.
    /// </summary>
    /// <remarks>
    /// <c>null</c> when the text is not hex at all, so the caller keeps the colour it already has.
    /// </remarks>
    internal static Rgba? Color(string text)
    {
        // Surrounding whitespace is allowed, but the leading '#' is required.
        string hex = text.Trim();
        if (!hex.StartsWith('#'))
            return null;
        hex = hex[1..];
        // Only 6 or 8 digits are accepted; eight hex digits fit a uint exactly, and
        // AllowHexSpecifier rejects signs and non-hex characters.
        if (hex.Length is not 6 and not 8 ||
            !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
        {
            return null;
        }
        // Six digits are read as RRGGBB and given full alpha: "#FF8000" parses to 0xFF8000, then
        // becomes 0xFF8000FF; eight digits are already RRGGBBAA.
        uint packed = hex.Length == 6 ? (value << 8) | 0xFF : value;
        Rgba color = Rgba.FromBytes(packed >> 24 & 0xFF, packed >> 16 & 0xFF, packed >> 8 & 0xFF, packed & 0xFF);
        // Both sides are compared in Hex form, so "#ff8000" and "#FF8000FF" both become "#FF8000"
        // and match the same palette entry, which is returned in place of the parsed colour.
        string name = Hex(color);
        foreach (Rgba offered in Palette.All)
        {
            if (Hex(offered) == name)
                return offered;
        }
        // A colour outside the palette is still accepted as parsed.
        return color;
    }

    /// <summary>A boolean preference's sync value, or <c>null</c> when the folder does not hold one as a boolean.</summary>
    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> values, string key)
        => values.TryGetValue(key, out JsonElement value) &&
           value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>A choice preference's sync value, or <c>null</c> when the folder does not hold one on offer.</summary>
    private static T? Choice<T>(IReadOnlyDictionary<string, JsonElement> values, string key, (string Key, T Value)[] choices)
        where T : struct
    {
        // A missing key or a non-string value yields null; matching is exact and case-sensitive,
        // so "Dark" does not match "dark".
        if (!values.TryGetValue(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return null;
        string name = value.GetString()!;
        foreach ((string text, T chosen) in choices)
        {
            if (text == name)
                return chosen;
        }
        return null;
    }

    /// <summary>
    /// The same preferences object that Start also hands to SyncState; both export and import act
    /// on it.
    /// </summary>
    private readonly Preferences _preferences;

    /// <summary>A write from the folder's copy is underway, so the preferences' own change handler stays quiet.</summary>
    private bool _importing;
}
