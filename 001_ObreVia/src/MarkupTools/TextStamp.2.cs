using System.Windows;
using System.Windows.Media;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;

namespace ObreVia.MarkupTools;

public static class TextStamp
{
    // The characters WinAnsiEncoding places in 0x80-0x9F, where Latin-1 has control codes.
    private const string WinAnsiExtras = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";

    public static readonly FontFamily Family = new("Arial");

    // Fonts tried in order for text that Helvetica's WinAnsi range cannot carry; the first
    // installed one that has a character supplies its outline.
    private static readonly string[] Fallbacks =
    {
        "Arial", "Segoe UI", "Microsoft YaHei", "Yu Gothic", "Malgun Gothic", "Microsoft JhengHei",
        "Nirmala UI", "Leelawadee UI", "Ebrima", "Gadugi", "Segoe UI Historic", "Segoe UI Symbol",
        "SimSun", "MS Gothic", "Segoe UI Emoji",
    };

    private static readonly Dictionary<string, GlyphTypeface?> Typefaces = new();
    private static readonly Lazy<HashSet<string>> Installed = new(
        () => new HashSet<string>(
            Fonts.SystemFontFamilies.Select(family => family.Source),
            StringComparer.OrdinalIgnoreCase));

    public static bool FitsHelvetica(string text) => text.All(c =>
        c == '\n' || c == '\r' || c is (>= (char)32 and <= (char)255 and not (>= (char)127 and <= (char)159))
        || WinAnsiExtras.Contains(c));

    /// <summary>The stamp's content, carrying its own outline font exactly when the text needs one.</summary>
    public static StampContent Content(string text, List<StampContent.Line> lines)
    {
        if (FitsHelvetica(text))
            return new StampContent { Lines = lines };

        var glyphs = new Dictionary<int, OutlineFont.Glyph>();
        foreach (var rune in string.Concat(lines.Select(line => line.Text)).EnumerateRunes())
            if (rune.Value >= 32 && !glyphs.ContainsKey(rune.Value))
                if (GlyphOf(rune.Value) is { } glyph)
                    glyphs[rune.Value] = glyph;
        return new StampContent
        {
            Lines = lines,
            Font = OutlineFont.Make("ObreVia Outlines", 905, -212, glyphs, 1000).Item1,
        };
    }

    /// <summary>
    /// The glyph from the first installed fallback that carries <paramref name="character"/>, or
    /// <c>null</c> where none does.
    /// </summary>
    public static OutlineFont.Glyph? GlyphOf(int character)
    {
        foreach (var name in Fallbacks)
        {
            var typeface = Typeface(name);
            if (typeface != null && typeface.CharacterToGlyphMap.TryGetValue(character, out var index))
                return new OutlineFont.Glyph(
                    PathOf(typeface.GetGlyphOutline(index, 1000, 1000), flipY: true),
                    typeface.AdvanceWidths[index] * 1000);
        }
        return null;
    }

    /// <summary>
    /// The installed system typeface of that name, or <c>null</c> where none is installed; a miss
    /// is cached too. The name is checked against the installed families first, since WPF's
    /// family resolution substitutes near matches.
    /// </summary>
    private static GlyphTypeface? Typeface(string name)
    {
        if (Typefaces.TryGetValue(name, out var cached))
            return cached;
        GlyphTypeface? typeface = null;
        if (Installed.Value.Contains(name)
            && new Typeface(new FontFamily(name), FontStyles.Normal, FontWeights.Normal,
                    FontStretches.Normal).TryGetGlyphTypeface(out var glyphs))
            typeface = glyphs;
        return Typefaces[name] = typeface;
    }

    /// <summary>A WPF geometry as engine path space, flattened to its moves, lines and cubics.</summary>
    public static VectorPath PathOf(Geometry geometry, bool flipY)
    {
        PdfPoint Map(Point p) => new(p.X, flipY ? -p.Y : p.Y);
        var path = PathGeometry.CreateFromGeometry(geometry);
        var elements = new List<PathElement>();
        foreach (var figure in path.Figures)
        {
            var current = figure.StartPoint;
            elements.Add(PathElement.MoveTo(Map(current)));
            foreach (var segment in figure.Segments)
                switch (segment)
                {
                    case LineSegment line:
                        elements.Add(PathElement.LineTo(Map(line.Point)));
                        current = line.Point;
                        break;
                    case PolyLineSegment poly:
                        foreach (var point in poly.Points)
                            elements.Add(PathElement.LineTo(Map(point)));
                        if (poly.Points.Count > 0) current = poly.Points[^1];
                        break;
                    case BezierSegment bezier:
                        elements.Add(PathElement.CurveTo(Map(bezier.Point1), Map(bezier.Point2),
                            Map(bezier.Point3)));
                        current = bezier.Point3;
                        break;
                    case PolyBezierSegment poly:
                        for (var i = 0; i + 2 < poly.Points.Count; i += 3)
                            elements.Add(PathElement.CurveTo(Map(poly.Points[i]), Map(poly.Points[i + 1]),
                                Map(poly.Points[i + 2])));
                        if (poly.Points.Count > 0) current = poly.Points[^1];
                        break;
                    case QuadraticBezierSegment quad:
                        // A quadratic goes out as the cubic it is degree-raised to.
                        elements.Add(Cubic(current, quad.Point1, quad.Point2, Map));
                        current = quad.Point2;
                        break;
                    case PolyQuadraticBezierSegment poly:
                        for (var i = 0; i + 1 < poly.Points.Count; i += 2)
                        {
                            elements.Add(Cubic(current, poly.Points[i], poly.Points[i + 1], Map));
                            current = poly.Points[i + 1];
                        }

                        break;
                    case ArcSegment arc:
                        // An arc is approximated by its chord.
                        elements.Add(PathElement.LineTo(Map(arc.Point)));
                        current = arc.Point;
                        break;
                }

            if (figure.IsClosed) elements.Add(PathElement.ClosePath);
        }

        return new VectorPath { Elements = elements, Filled = true };
    }

    private static PathElement Cubic(Point start, Point control, Point end,
        Func<Point, PdfPoint> map)
    {
        // The standard degree raise of a quadratic to the cubic it is equivalent to.
        const double two_thirds = 2.0 / 3.0;
        var controlA = new Point(start.X + two_thirds * (control.X - start.X),
            start.Y + two_thirds * (control.Y - start.Y));
        var controlB = new Point(end.X + two_thirds * (control.X - end.X),
            end.Y + two_thirds * (control.Y - end.Y));
        return PathElement.CurveTo(map(controlA), map(controlB), map(end));
    }
}
