/*
 * Keeps one colour, stroke width and font size per tool in the preferences and falls back to fixed
 * defaults for tools never changed. When the shared preferences change, it notifies open toolbars.
 */
using ObreVia.Engine;
using ObreVia.Foundation;

namespace ObreVia.MarkupTools;

/// <summary>The colour and size a tool carries into its next mark and onto the markup the drag creates.</summary>
public sealed record ToolStyle(Rgba Color, double LineWidth = 2, double FontSize = 14);

/// <summary>One mark style per tool so switching back restores the settings instead of overwriting them.</summary>
public static class ToolStyles
{
    /// <summary>Ready-made stroke widths.</summary>
    public static readonly double[] LineWidths = [1, 2, 4];

    /// <summary>Ready-made type sizes, points.</summary>
    public static readonly int[] FontSizes = [9, 10, 11, 12, 14, 16, 18, 24, 32, 48];

    /// <summary>Fires when another window changes a style, so an open toolbar follows.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Reads from the shared preferences, while the overload below reads from any preferences
    /// object.
    /// </summary>
    public static ToolStyle Style(Tool tool) => Style(Preferences.Shared, tool);

    /// <summary>
    /// Styles are keyed by the enum member's name, so renaming a member leaves its saved style
    /// unreached and Standard applies instead.
    /// </summary>
    public static ToolStyle Style(Preferences preferences, Tool tool) =>
        preferences.ToolStyles.TryGetValue(tool.ToString(), out var saved) ? saved : Standard(tool);

    /// <summary>Applies a change to a tool's current style and stores the result.</summary>
    public static void Update(Tool tool, Func<ToolStyle, ToolStyle> change)
    {
        // The current style, defaults included, is read before the change is applied. The first
        // change to a never-saved tool therefore starts from Standard's colour with width 2 and
        // size 14.
        var current = Style(tool);
        Set(Preferences.Shared, tool, change(current));
    }

    public static void Set(Preferences preferences, Tool tool, ToolStyle style)
    {
        preferences.ToolStyles[tool.ToString()] = style;
        preferences.Changed(nameof(Preferences.ToolStyles));
        // Only shared preferences raise the static event. Writing into another instance stores and
        // reports the change without notifying open toolbars.
        if (preferences.IsShared) Changed?.Invoke();
    }

    /// <summary>What a tool means before the author picks another colour.</summary>
    public static ToolStyle Standard(Tool tool) => tool switch
    {
        Tool.Highlight or Tool.Note => new(Palette.Yellow),
        Tool.Underline => new(Palette.Green),
        Tool.Strikeout => new(Palette.Red),
        Tool.Pen => new(Palette.Ink),
        Tool.Rectangle or Tool.Oval or Tool.Line or Tool.Arrow => new(Palette.Red),
        Tool.Redact => new(Palette.Red),
        _ => new(Palette.Black),
    };
}
