using System;
using ObreVia.Engine;
using ObreVia.Foundation;

namespace ObreVia.MarkupTools;

/// <summary>One tool's remembered color / line width / font size. </summary>
public sealed record ToolStyle(Rgba Color, double LineWidth = 2, double FontSize = 14);

/// <summary>
/// Every tool's own color / width / size in Preferences, seeded from the standard look.
/// </summary>
public static class ToolStyles {
    /// <summary>Raised when any tool's style changes, so the inspector can show it.</summary>
    public static event System.Action? Changed;

    public static ToolStyle Style(Tool tool) =>
        Preferences.Shared.ToolStyles.TryGetValue(tool.ToString(), out var saved) ? saved : Standard(tool);

    public static void Update(Tool tool, Func<ToolStyle, ToolStyle> change) {
        Preferences.Shared.ToolStyles[tool.ToString()] = change(Style(tool));
        Preferences.Shared.Changed(nameof(Preferences.Shared.ToolStyles));
        Changed?.Invoke();
    }

    public static ToolStyle Standard(Tool tool) => tool switch {
        Tool.Highlight or Tool.Note => new(Palette.Yellow),
        Tool.Underline => new(Palette.Green),
        Tool.Strikeout => new(Palette.Red),
        Tool.Pen => new(Palette.Ink),
        Tool.Rectangle or Tool.Oval or Tool.Line or Tool.Arrow => new(Palette.Red),
        _ => new(Palette.Black)
    };
}
