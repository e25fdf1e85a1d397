/*
 * Decides whether stamped text can use the standard font. When it can't, it collects one outline
 * per distinct character from installed system faces and packs them into an embedded font. Content
 * runs the check, walks the lines' characters and asks GlyphOf for each one. GlyphOf tries the
 * fallback faces in order, through a cache that also remembers faces it could not find. PathOf
 * turns each WPF outline into path elements with the y axis flipped, and Cubic raises quadratic
 * curves to cubics along the way.
 */
using System.Windows;
using System.Windows.Media;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;

namespace ObreVia.MarkupTools;

/// <summary>How a drawn text markup renders its content: embedded vectors where the glyphs leave Helvetica.</summary>
public static class TextStamp
{
    /// <summary>WinAnsi code positions 128—159 name characters off the Latin-1 range;
    /// Helvetica's own table carries none of them.</summary>
    const string WinAnsiExtras = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";

    /// <summary>Whether every character already belongs to what a standard font draws.</summary>
    public static bool FitsHelvetica(string text) =>
        text.All(c => c is '\n' or '\r' || c is >= ' ' and <= '\xFF' and not (>= (char)127 and <= (char)159)
            || WinAnsiExtras.Contains(c));

    /// <summary>Text outside Helvetica becomes paths embedded once, each character drawn from the installed face that supplies it.</summary>
    public static StampContent Content(string text, List<StampContent.Line> lines)
    {
        // Text made only of line breaks, printable ASCII, Latin-1 characters above 159 or the
        // listed extras needs no embedded font. For example "café" passes because é is 0xE9, while
        // "Ω" fails and leads to embedding.
        if (FitsHelvetica(text)) return new() { Lines = lines };
        // Keyed by code point, so each distinct character is outlined and embedded once, however
        // often it repeats.
        var glyphs = new Dictionary<int, OutlineFont.Glyph>();
        // Runes rather than chars keep a surrogate pair such as an emoji as one code point. Values
        // below 32, such as line breaks, are skipped, and a character no face covers is left out
        // of the font.
        foreach (var rune in string.Concat(lines.Select(line => line.Text)).EnumerateRunes())
            if (rune.Value >= 32 && !glyphs.ContainsKey(rune.Value) && GlyphOf(rune.Value) is { } glyph)
                glyphs[rune.Value] = glyph;
        // GlyphOf measures outlines and advances at a 1000 scale, the same figure passed last
        // here, and only the byte output of Make is kept.
        return new() { Lines = lines, Font = OutlineFont.Make("ObreVia Outlines", 905, -212, glyphs, 1000).bytes };
    }

    /// <summary>The family the stamps ask for first — system-installed, every PDF viewer carries the same face.</summary>
    public static readonly FontFamily Family = new("Arial");

    /// <summary>Where a character the text face lacks comes from — Windows' measured per-script fonts.</summary>
    static readonly string[] Fallbacks =
    [
        "Arial", "Segoe UI", "Microsoft YaHei", "Yu Gothic", "Malgun Gothic", "Microsoft JhengHei", "Nirmala UI", "Leelawadee UI", "Ebrima", "Gadugi", "Segoe UI Historic",
        "Segoe UI Symbol", "SimSun", "MS Gothic", "Segoe UI Emoji",
    ];

    /// <summary>Faces probed before — a declared one's absence is otherwise re-walked for every character.</summary>
    static readonly Dictionary<string, GlyphTypeface?> Typefaces = [];

    /// <summary>Reports the declared families' absence honestly — WPF's own fallback answers for whatever it lacks.</summary>
    static readonly Lazy<HashSet<string>> Installed = new(() => new HashSet<string>(Fonts.SystemFontFamilies.Select(family => family.Source), StringComparer.OrdinalIgnoreCase));

    /// <summary>The outline of one character from the first installed face covering it, raw units.</summary>
    public static OutlineFont.Glyph? GlyphOf(int character)
    {
        // Order decides the result: the first face whose character map holds the code point wins,
        // so a Latin letter comes from the text face before any script font is tried.
        foreach (var name in Fallbacks)
        {
            var typeface = Typeface(name);
            // AdvanceWidths are fractions of the em, so multiplying by 1000 puts the advance in
            // the same units as an outline taken at em size 1000.
            if (typeface is not null && typeface.CharacterToGlyphMap.TryGetValue(character, out var index))
                return new(PathOf(typeface.GetGlyphOutline(index, 1000, 1000), true), typeface.AdvanceWidths[index] * 1000);
        }
        // Reached when no listed face covers the character, and Content then leaves that character
        // out.
        return null;
    }

    /// <summary>
    /// Resolves a family name to its glyph face once and caches a null result too, so a missing
    /// family is probed only the first time.
    /// </summary>
    static GlyphTypeface? Typeface(string name)
    {
        if (Typefaces.TryGetValue(name, out var typeface)) return typeface;
        GlyphTypeface? resolved = null;
        // The installed-list check comes first because WPF's Typeface would otherwise substitute
        // another face, and that face's glyph map would be taken for the named family's.
        if (Installed.Value.Contains(name) && new Typeface(new(name), FontStyles.Normal, FontWeights.Normal,
                FontStretches.Normal).TryGetGlyphTypeface(out var glyphs))
            resolved = glyphs;
        return Typefaces[name] = resolved;
    }

    /// <summary>WPF geometry standing on a PDF page.</summary>
    public static VectorPath PathOf(Geometry geometry, bool flipY = false, bool filled = true)
    {
        // Only y is negated. An outline point 700 units above the baseline has WPF y −700 and
        // lands at +700 on the page.
        PdfPoint Map(Point p) => new(p.X, flipY ? -p.Y : p.Y);
        // Converting first reduces any geometry kind to figures made of the segment types the
        // switch below handles.
        var path = PathGeometry.CreateFromGeometry(geometry);
        var elements = new List<PathElement>();
        foreach (var figure in path.Figures)
        {
            // The cursor tracks the current point because a quadratic segment stores no start of
            // its own, and Cubic needs one.
            var cursor = figure.StartPoint;
            elements.Add(PathElement.MoveTo(Map(cursor)));
            foreach (var segment in figure.Segments)
            {
                switch (segment)
                {
                case LineSegment line:
                    elements.Add(PathElement.LineTo(Map(line.Point)));
                    cursor = line.Point;
                    break;
                case PolyLineSegment poly:
                    foreach (var point in poly.Points) elements.Add(PathElement.LineTo(Map(point)));
                    if (poly.Points.Count > 0) cursor = poly.Points[^1];
                    break;
                case BezierSegment bezier:
                    elements.Add(PathElement.CurveTo(Map(bezier.Point1), Map(bezier.Point2), Map(bezier.Point3)));
                    cursor = bezier.Point3;
                    break;
                case PolyBezierSegment poly:
                    // Points are consumed in groups of three, and a trailing incomplete group
                    // draws nothing.
                    for (var i = 0; i + 2 < poly.Points.Count; i += 3)
                        elements.Add(PathElement.CurveTo(Map(poly.Points[i]), Map(poly.Points[i + 1]), Map(poly.Points[i + 2])));
                    if (poly.Points.Count > 0) cursor = poly.Points[^1];
                    break;
                case QuadraticBezierSegment quad:
                    elements.Add(Cubic(cursor, quad.Point1, quad.Point2, Map));
                    cursor = quad.Point2;
                    break;
                case PolyQuadraticBezierSegment quads:
                    // Points are consumed in pairs, and the cursor advances after each pair so the
                    // next quadratic starts where this one ended.
                    for (var i = 0; i + 1 < quads.Points.Count; i += 2)
                    {
                        elements.Add(Cubic(cursor, quads.Points[i], quads.Points[i + 1], Map));
                        cursor = quads.Points[i + 1];
                    }
                    break;
                // An arc contributes only a straight line to its end point, so its curvature is
                // not reproduced.
                case ArcSegment arc:
                    elements.Add(PathElement.LineTo(Map(arc.Point)));
                    cursor = arc.Point;
                    break;
                }
            }
            if (figure.IsClosed) elements.Add(PathElement.ClosePath);
        }
        // Glyph figures are painted as solid shapes unless the caller asks for outlines.
        return new() { Elements = elements, Filled = filled };
    }

    /// <summary>A quadratic curve as the cubic PDF draws — same two endpoints, controls two thirds of the way along.</summary>
    static PathElement Cubic(Point start, Point control, Point end, Func<Point, PdfPoint> map)
    {
        const double thirds = 2.0 / 3;
        // With start (0,0), control (3,3) and end (6,0), before is (2,2) and after is (4,2).
        // Mapping happens after this arithmetic, so the flip applies to the finished points.
        var before = new Point(start.X + thirds * (control.X - start.X), start.Y + thirds * (control.Y - start.Y));
        var after = new Point(end.X + thirds * (control.X - end.X), end.Y + thirds * (control.Y - end.Y));
        return PathElement.CurveTo(map(before), map(after), map(end));
    }
}
