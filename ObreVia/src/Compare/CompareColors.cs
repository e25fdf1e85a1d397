/*
 * Builds one table of frozen brushes and pens per change kind when the class is first used, from
 * the engine's fill and ink colours, and the four public lookups only read that table. Each kind
 * gets a fill at 85 percent of its own alpha, a fully opaque ink brush shared with a 2-wide
 * outline pen, and a swatch that is the fill at full opacity.
 */
using System.Windows;
using System.Windows.Media;
using ObreVia.Engine;
using ObreVia.Engine.Compare;

namespace ObreVia.Compare;

/// <summary>
/// Brushes for the comparison, one set per kind of change.
/// </summary>
/// <remarks>
/// The table is built from every value of the kind enumeration, so no kind can be left without a brush.
/// </remarks>
public static class CompareColors
{
    // All shared so annotations and substituted swatches can reuse them without allocating new brushes per
    // draw. Frozen so they are safe to share across threads.
    private static readonly Dictionary<ChangeKind, (Brush Fill, Brush Line, Pen Stroke, Brush Swatch)> Kinds = Make();

    /// <summary>
    /// Enum.GetValues covers every kind, so the public lookups never miss a key for any defined
    /// kind.
    /// </summary>
    private static Dictionary<ChangeKind, (Brush Fill, Brush Line, Pen Stroke, Brush Swatch)> Make()
    {
        var kinds = new Dictionary<ChangeKind, (Brush, Brush, Pen, Brush)>();
        foreach (ChangeKind kind in Enum.GetValues<ChangeKind>())
        {
            Rgba fill = ComparisonReport.Fill(kind);
            Rgba strong = ComparisonReport.Ink(kind); // unfaded — swatch and stroke should read as solid colour
            // This one opaque brush serves as both the Ink result and the pen's brush.
            SolidColorBrush stroke = Frozen(new SolidColorBrush(Of(strong, 1.0)));
            var pen = new Pen(stroke, 2);
            pen.Freeze();

            // A fill alpha of 0.4 becomes 0.34 here, which Of turns into 87 after rounding 86.7.
            kinds[kind] = (
                Frozen(new SolidColorBrush(Of(fill, fill.Alpha * 0.85))),
                stroke,
                pen,
                Frozen(new SolidColorBrush(Of(fill, 1.0))));
        }

        return kinds;
    }

    /// <summary>Where that kind was, inside a pair.</summary>
    public static Brush Fill(ChangeKind kind) => Kinds[kind].Fill;

    /// <summary>The kind's own colour, on text where Fill would be too faint to read.</summary>
    public static Brush Ink(ChangeKind kind) => Kinds[kind].Line;

    /// <summary>The box round that kind.</summary>
    public static Pen Outline(ChangeKind kind) => Kinds[kind].Stroke;

    /// <summary>The action list's swatch, which is the fill at full strength.</summary>
    public static Brush Swatch(ChangeKind kind) => Kinds[kind].Swatch;

    /// <summary>
    /// This returns the same instance so that creation and freezing fit in one expression.
    /// </summary>
    internal static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Components are taken as fractions from 0 to 1. Math.Round rounds halves to even, so a red of
    /// 0.5 gives 127.5 and then 128.
    /// </summary>
    private static Color Of(Rgba rgba, double alpha) => Color.FromArgb(
        (byte)Math.Round(alpha * 255), (byte)Math.Round(rgba.Red * 255),
        (byte)Math.Round(rgba.Green * 255), (byte)Math.Round(rgba.Blue * 255));
}
