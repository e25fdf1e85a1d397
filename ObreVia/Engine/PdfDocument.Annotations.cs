using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Annotations: reading a page's markups, adding, replacing, recolouring and removing them, and flattening.
// Highlights, underlines, strike-outs, rectangles and ovals get the look PDFium draws for them; pen strokes,
// lines, arrows and text boxes carry their own drawing (ink and stamp annotations hold page objects); notes
// and redaction marks get a small appearance stream of paths.
public sealed partial class PdfDocument
{
    // Our own keys: the kind where a subtype alone doesn't tell it (a line or arrow drawn as ink, a text box
    // drawn as a stamp), and the colour, which PDFium reads from /C only while an annotation has no appearance.
    private const string KindKey = "ObreViaKind", ColorKey = "ObreViaColor";

    /// <summary>The annotations of a page a person can select, bottom to top; links, fields and popups are left out.</summary>
    public IReadOnlyList<PageAnnotation> Annotations(int page)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            var found = new List<PageAnnotation>();
            for (int index = 0, count = Native.FPDFPage_GetAnnotCount(handle); index < count; index++)
            {
                var annot = Native.FPDFPage_GetAnnot(handle, index);
                if (annot == 0) continue;
                try
                {
                    if (Read(annot, index) is { } annotation) found.Add(annotation);
                }
                finally
                {
                    Native.FPDFPage_CloseAnnot(annot);
                }
            }
            return found;
        }
    }

    /// <summary>The topmost annotation at a page-space point, with two points to spare around thin ones.</summary>
    public PageAnnotation? AnnotationAt(int page, PdfPoint point) =>
        Annotations(page).LastOrDefault(annotation => annotation.Rect.Inset(-2, -2).Contains(point));

    /// <summary>
    /// Puts a markup on a page and returns it as read back. A text box draws <paramref name="content" />; without
    /// it, its text is laid out in Helvetica from the top of its rectangle.
    /// </summary>
    public PageAnnotation AddAnnotation(int page, Markup markup, StampContent? content)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            var annot = Native.FPDFPage_CreateAnnot(handle, markup.Type switch
            {
                Markup.Kind.Highlight => Native.AnnotHighlight,
                Markup.Kind.Underline => Native.AnnotUnderline,
                Markup.Kind.Strikeout => Native.AnnotStrikeOut,
                // PDFium makes no redact annotations; a redaction mark is a square of ours.
                Markup.Kind.Rectangle or Markup.Kind.Redact => Native.AnnotSquare,
                Markup.Kind.Oval => Native.AnnotCircle,
                Markup.Kind.Ink or Markup.Kind.Line or Markup.Kind.Arrow => Native.AnnotInk,
                Markup.Kind.Text => Native.AnnotStamp,
                _ => Native.AnnotText,
            });
            if (annot == 0) throw new PdfException(PdfError.UnsupportedFeature, $"PDFium made no {markup.Type} annotation.");
            int index = Native.FPDFPage_GetAnnotIndex(handle, annot);
            try
            {
                Draw(page, annot, markup, content);
                Native.FPDFPage_CloseAnnot(annot);
                annot = 0;
                GenerateAppearances(handle);
                annot = Native.FPDFPage_GetAnnot(handle, index);
                return Read(annot, index)!;
            }
            catch
            {
                if (annot != 0) Native.FPDFPage_CloseAnnot(annot);
                annot = 0;
                Native.FPDFPage_RemoveAnnot(handle, index);
                throw;
            }
            finally
            {
                if (annot != 0) Native.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    public void RemoveAnnotation(int page, PageAnnotation annotation)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            if (Native.FPDFPage_RemoveAnnot(handle, Find(handle, annotation)) == 0)
                throw new PdfException(PdfError.UnsupportedFeature, "PDFium kept the annotation.");
        }
    }

    /// <summary>Gives an annotation another colour, its drawing included.</summary>
    public void Recolor(int page, PageAnnotation annotation, Rgba color)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            var annot = Native.FPDFPage_GetAnnot(handle, Find(handle, annotation));
            try
            {
                var (r, g, b, a) = color.Bytes;
                SetColor(annot, color);
                if (annotation.Subtype is Native.AnnotInk or Native.AnnotStamp)
                {
                    // Their drawing is page objects of ours: each takes the colour and the appearance is written anew.
                    for (int i = 0, count = Native.FPDFAnnot_GetObjectCount(annot); i < count; i++)
                    {
                        var pageObject = Native.FPDFAnnot_GetObject(annot, i);
                        Native.FPDFPageObj_SetStrokeColor(pageObject, r, g, b, a);
                        Native.FPDFPageObj_SetFillColor(pageObject, r, g, b, a);
                        Native.FPDFAnnot_UpdateObject(annot, pageObject);
                    }
                }
                else
                {
                    // PDFium sets /C only on an annotation without appearance; the appearance is then made again.
                    Native.FPDFAnnot_SetAP(annot, Native.AppearanceNormal, null);
                    Native.FPDFAnnot_SetColor(annot, Native.ColorStroke, r, g, b, a);
                    if (annotation.Subtype == Native.AnnotText) Native.FPDFAnnot_SetAP(annot, Native.AppearanceNormal, NoteAppearance(annotation.Rect, color));
                    if (annotation.Markup?.Type == Markup.Kind.Redact)
                        Native.FPDFAnnot_SetAP(annot, Native.AppearanceNormal, RedactAppearance([annotation.Rect], color));
                }
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
            GenerateAppearances(handle);
        }
    }

    /// <summary>Moves an annotation to <paramref name="rect" />'s corner with its own drawing, a text box's lines and font included.</summary>
    public PageAnnotation MoveAnnotation(int page, PageAnnotation annotation, PdfRect rect)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            int index = Find(handle, annotation);
            var annot = Native.FPDFPage_GetAnnot(handle, index);
            try
            {
                // The appearance keeps its box, and a reader fits that box into the rectangle: the drawing goes along.
                SetRect(annot, annotation.Rect.Offset(rect.X - annotation.Rect.X, rect.Y - annotation.Rect.Y));
                return Read(annot, index)!;
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    /// <summary>Makes every annotation and form field part of its page's content, looking as it did.</summary>
    public void Flatten()
    {
        lock (Pdfium.Pdfium.Gate)
        {
            for (int page = 0, count = PageCount; page < count; page++)
            {
                var handle = Page(page);
                GenerateAppearances(handle);
                if (Native.FPDFPage_Flatten(handle, Native.FlattenNormalDisplay) == 0)
                    throw new PdfException(PdfError.UnsupportedFeature, $"Page {page + 1} could not be flattened.");
            }
            ForgetPages();
        }
    }

    private void Draw(int page, IntPtr annot, Markup markup, StampContent? content)
    {
        SetColor(annot, markup.Color);
        Native.FPDFAnnot_SetFlags(annot, Native.AnnotFlagPrint);
        var points = markup.Strokes.SelectMany(stroke => stroke).ToList();
        var box = markup.Rects.Count > 0 ? markup.Rects.Aggregate(PdfRect.Null, (union, rect) => union.Union(rect)) : PdfRect.Bounds(points);
        if (box.IsNull) throw new PdfException(PdfError.UnsupportedFeature, $"A {markup.Type} needs a place on the page.");
        switch (markup.Type)
        {
        case Markup.Kind.Highlight or Markup.Kind.Underline or Markup.Kind.Strikeout:
            SetRect(annot, box);
            foreach (var rect in markup.Rects) Native.FPDFAnnot_AppendAttachmentPoints(annot, Quad(rect));
            break;
        case Markup.Kind.Rectangle or Markup.Kind.Oval:
            SetRect(annot, box);
            Native.FPDFAnnot_SetBorder(annot, 0, 0, (float)markup.LineWidth);
            break;
        case Markup.Kind.Ink or Markup.Kind.Line or Markup.Kind.Arrow:
            DrawInk(annot, markup);
            break;
        case Markup.Kind.Text:
            DrawText(page, annot, markup, box, content);
            break;
        case Markup.Kind.Redact:
            SetRect(annot, box);
            Native.FPDFAnnot_SetStringValue(annot, KindKey, nameof(Markup.Kind.Redact));
            Native.FPDFAnnot_SetAP(annot, Native.AppearanceNormal, RedactAppearance(markup.Rects.Count > 0 ? markup.Rects : [box], markup.Color));
            break;
        default:
            SetRect(annot, box);
            Native.FPDFAnnot_SetStringValue(annot, "Contents", markup.Text ?? "");
            Native.FPDFAnnot_SetAP(annot, Native.AppearanceNormal, NoteAppearance(box, markup.Color));
            break;
        }
    }

    /// <summary>Pen strokes smoothed as on screen; a line or an arrow (with its head) from its first point to its last.</summary>
    private void DrawInk(IntPtr annot, Markup markup)
    {
        var strokes = markup.Strokes.Where(stroke => stroke.Count > 0).ToList();
        if (strokes.Count == 0) throw new PdfException(PdfError.UnsupportedFeature, $"A {markup.Type} needs a stroke.");
        var paths = new List<(VectorPath Path, bool Filled)>();
        if (markup.Type == Markup.Kind.Ink)
        {
            paths.AddRange(strokes.Select(stroke => (VectorPath.Smooth(stroke), false)));
        }
        else
        {
            PdfPoint start = strokes[0][0], end = strokes[0][^1];
            strokes = [[start, end]];
            Native.FPDFAnnot_SetStringValue(annot, KindKey, markup.Type.ToString());
            if (markup.Type == Markup.Kind.Arrow)
            {
                var head = new ArrowHead(start, end, markup.LineWidth);
                paths.Add((new VectorPath { Elements = [PathElement.MoveTo(start), PathElement.LineTo(head.Base)] }, false));
                paths.Add((new VectorPath { Elements = [PathElement.MoveTo(end), PathElement.LineTo(head.Left), PathElement.LineTo(head.Right), PathElement.ClosePath] }, true));
            }
            else
            {
                paths.Add((new VectorPath { Elements = [PathElement.MoveTo(start), PathElement.LineTo(end)] }, false));
            }
        }
        // The rectangle holds every point the drawing reaches, and the caps round past the ends.
        var bounds = paths.Aggregate(PdfRect.Null, (union, p) => union.Union(p.Path.Bounds));
        var rect = bounds.Inset(-markup.LineWidth - 1, -markup.LineWidth - 1);
        // A drawing given a rectangle is moved there, strokes and all; read back, it has none, so moving its
        // strokes moves it too.
        if (markup.Rects.Count > 0)
        {
            double dx = markup.Rects[0].X - rect.X, dy = markup.Rects[0].Y - rect.Y;
            PdfPoint Move(PdfPoint p) => new(p.X + dx, p.Y + dy);
            strokes = [.. strokes.Select(stroke => (IReadOnlyList<PdfPoint>)[.. stroke.Select(Move)])];
            paths = [.. paths.Select(p => (p.Path.Mapped(Move), p.Filled))];
            rect = rect.Offset(dx, dy);
        }
        SetRect(annot, rect);
        Native.FPDFAnnot_SetBorder(annot, 0, 0, (float)markup.LineWidth);
        foreach (var stroke in strokes)
        {
            var list = stroke.Select(p => new Native.PointF { X = (float)p.X, Y = (float)p.Y }).ToArray();
            Native.FPDFAnnot_AddInkStroke(annot, list, (nuint)list.Length);
        }
        foreach (var (path, filled) in paths)
        {
            var pathObject = PathObject(path);
            Paint(pathObject, filled, markup.LineWidth, markup.Color);
            if (Native.FPDFAnnot_AppendObject(annot, pathObject) == 0)
            {
                Native.FPDFPageObj_Destroy(pathObject);
                throw new PdfException(PdfError.UnsupportedFeature, "PDFium took no drawing into the annotation.");
            }
        }
    }

    /// <summary>
    /// A text box as a stamp holding its lines as text objects, in Helvetica or in the embedded outline font.
    /// Each line's origin is in display space and turns with the page, so the text reads upright as shown.
    /// </summary>
    private unsafe void DrawText(int page, IntPtr annot, Markup markup, PdfRect box, StampContent? content)
    {
        var geometry = Geometry(page) ?? throw new PdfException(PdfError.UnsupportedFeature, "The page has no geometry.");
        SetRect(annot, box);
        Native.FPDFAnnot_SetStringValue(annot, KindKey, nameof(Markup.Kind.Text));
        Native.FPDFAnnot_SetStringValue(annot, "Contents", markup.Text ?? "");
        Native.FPDFAnnot_SetStringValue(annot, "DA", string.Create(CultureInfo.InvariantCulture, $"/Helv {markup.FontSize} Tf"));
        var lines = content?.Lines is { Count: > 0 } given ? given : FallbackLines(markup, geometry.ToDisplay(box));
        IntPtr font;
        if (content?.Font is { } program)
            font = LoadFont(program);
        else
            font = Native.FPDFText_LoadStandardFont(Handle, "Helvetica");
        if (font == 0) throw new PdfException(PdfError.UnsupportedFeature, "PDFium read no font for the text.");
        try
        {
            var (r, g, b, a) = markup.Color.Bytes;
            PdfPoint ToPage(double x, double y) => geometry.ToPage(new PdfRect(x, y, 0, 0)).Point();
            foreach (var line in lines.Where(line => line.Text.Length > 0))
            {
                PdfPoint origin = ToPage(line.Origin.X, line.Origin.Y), right = ToPage(line.Origin.X + 1, line.Origin.Y),
                    up = ToPage(line.Origin.X, line.Origin.Y - 1);
                var text = Native.FPDFPageObj_CreateTextObj(Handle, font, (float)markup.FontSize);
                Native.FPDFText_SetText(text, line.Text);
                Native.FPDFPageObj_SetFillColor(text, r, g, b, a);
                Native.FPDFPageObj_Transform(text, right.X - origin.X, right.Y - origin.Y, up.X - origin.X, up.Y - origin.Y, origin.X, origin.Y);
                if (Native.FPDFAnnot_AppendObject(annot, text) == 0)
                {
                    Native.FPDFPageObj_Destroy(text);
                    throw new PdfException(PdfError.UnsupportedFeature, "PDFium took no text into the annotation.");
                }
            }
        }
        finally
        {
            Native.FPDFFont_Close(font);
        }
    }

    /// <summary>The text's lines stacked from the top of its display rectangle, for a text box given without content.</summary>
    private static List<StampContent.Line> FallbackLines(Markup markup, PdfRect display) =>
        [.. (markup.Text ?? "").Split('\n').Select((text, index) =>
            new StampContent.Line(text, new PdfPoint(display.X, display.Y + markup.FontSize * (0.905 + 1.15 * index))))];

    private static IntPtr PathObject(VectorPath path)
    {
        var first = path.Elements.FirstOrDefault(e => e.Type == PathElement.Kind.MoveTo).P1;
        var pathObject = Native.FPDFPageObj_CreateNewPath((float)first.X, (float)first.Y);
        foreach (var element in path.Elements.Skip(1))
        {
            switch (element.Type)
            {
            case PathElement.Kind.MoveTo:
                Native.FPDFPath_MoveTo(pathObject, (float)element.P1.X, (float)element.P1.Y);
                break;
            case PathElement.Kind.LineTo:
                Native.FPDFPath_LineTo(pathObject, (float)element.P1.X, (float)element.P1.Y);
                break;
            case PathElement.Kind.CurveTo:
                Native.FPDFPath_BezierTo(pathObject, (float)element.P1.X, (float)element.P1.Y, (float)element.P2.X, (float)element.P2.Y,
                    (float)element.P3.X, (float)element.P3.Y);
                break;
            default:
                Native.FPDFPath_Close(pathObject);
                break;
            }
        }
        return pathObject;
    }

    /// <summary>A note's icon: a sheet in its colour with a dark edge and three lines of writing.</summary>
    private static string NoteAppearance(PdfRect box, Rgba color)
    {
        var (r, g, b, _) = color.Bytes;
        var appearance = new StringBuilder(Invariant($"q {r / 255.0:0.###} {g / 255.0:0.###} {b / 255.0:0.###} rg 0.25 G 0.75 w {box.X + 0.5:0.##} {box.Y + 0.5:0.##} {box.Width - 1:0.##} {box.Height - 1:0.##} re B "));
        for (int line = 1; line <= 3; line++)
        {
            double y = box.MaxY - box.Height * (0.1 + line * 0.2);
            appearance.Append(Invariant($"{box.X + box.Width * 0.2:0.##} {y:0.##} m {box.MaxX - box.Width * 0.2:0.##} {y:0.##} l S "));
        }
        return appearance.Append('Q').ToString();
    }

    /// <summary>A redaction mark: the outline of each area it covers.</summary>
    private static string RedactAppearance(IEnumerable<PdfRect> rects, Rgba color)
    {
        var (r, g, b, _) = color.Bytes;
        var appearance = new StringBuilder(Invariant($"q {r / 255.0:0.###} {g / 255.0:0.###} {b / 255.0:0.###} RG 1 w "));
        foreach (var rect in rects) appearance.Append(Invariant($"{rect.X + 0.5:0.##} {rect.Y + 0.5:0.##} {rect.Width - 1:0.##} {rect.Height - 1:0.##} re S "));
        return appearance.Append('Q').ToString();
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Draws the page once, one pixel large: PDFium then writes the appearance it makes for highlights, text
    /// lines and shapes into each annotation that has none, so saving and flattening keep them.
    /// </summary>
    private static void GenerateAppearances(IntPtr page)
    {
        var bitmap = Native.FPDFBitmap_CreateEx(1, 1, Native.BitmapBgra, 0, 0);
        if (bitmap == 0) return;
        Native.FPDF_RenderPageBitmap(bitmap, page, 0, 0, 1, 1, 0, Native.RenderAnnotations);
        Native.FPDFBitmap_Destroy(bitmap);
    }

    /// <summary>The annotation as read: its kind, colour, place and text.</summary>
    private static PageAnnotation? Read(IntPtr annot, int index)
    {
        int subtype = Native.FPDFAnnot_GetSubtype(annot);
        if (subtype is Native.AnnotWidget or Native.AnnotLink or Native.AnnotPopup) return null;
        var rect = Rect(annot);
        string contents = String(annot, "Contents"), kind = String(annot, KindKey);
        var color = Regex.Match(String(annot, ColorKey), "^#([0-9A-F]{8})$") is { Success: true } hex
            ? Rgba.FromBytes(Convert.ToUInt32(hex.Value[1..3], 16), Convert.ToUInt32(hex.Value[3..5], 16), Convert.ToUInt32(hex.Value[5..7], 16), Convert.ToUInt32(hex.Value[7..9], 16))
            : Native.FPDFAnnot_GetColor(annot, Native.ColorStroke, out var red, out var green, out var blue, out var alpha) != 0
            ? Rgba.FromBytes(red, green, blue, alpha) : Rgba.Black;
        double width = Native.FPDFAnnot_GetBorder(annot, out _, out _, out var border) != 0 ? border : 1;
        Markup? markup = subtype switch
        {
            Native.AnnotHighlight => new(Markup.Kind.Highlight, color) { Rects = Quads(annot) },
            Native.AnnotUnderline => new(Markup.Kind.Underline, color) { Rects = Quads(annot) },
            Native.AnnotStrikeOut => new(Markup.Kind.Strikeout, color) { Rects = Quads(annot) },
            Native.AnnotSquare when kind == nameof(Markup.Kind.Redact) => new(Markup.Kind.Redact, color) { Rects = [rect] },
            Native.AnnotSquare => new(Markup.Kind.Rectangle, color) { Rects = [rect], LineWidth = width },
            Native.AnnotCircle => new(Markup.Kind.Oval, color) { Rects = [rect], LineWidth = width },
            Native.AnnotInk => new(Enum.TryParse<Markup.Kind>(kind, out var drawn) && drawn is Markup.Kind.Line or Markup.Kind.Arrow ? drawn : Markup.Kind.Ink, color)
                { Strokes = InkList(annot), LineWidth = width },
            Native.AnnotLine when Native.FPDFAnnot_GetLine(annot, out var start, out var end) != 0 =>
                new(Markup.Kind.Line, color) { Strokes = [[new(start.X, start.Y), new(end.X, end.Y)]], LineWidth = width },
            Native.AnnotStamp when kind == nameof(Markup.Kind.Text) => new(Markup.Kind.Text, color)
                { Text = contents, Rects = [rect], FontSize = FontSize(String(annot, "DA")) },
            Native.AnnotText => new(Markup.Kind.Note, color) { Text = contents, Rects = [rect] },
            _ => null,
        };
        bool locked = (Native.FPDFAnnot_GetFlags(annot) & (Native.AnnotFlagLocked | Native.AnnotFlagReadOnly)) != 0;
        return new PageAnnotation(index, subtype, markup, contents, rect, subtype == Native.AnnotText, locked);
    }

    /// <summary>The annotation's place among the page's now: where it was read, or else the first of its subtype and rectangle.</summary>
    private static int Find(IntPtr page, PageAnnotation annotation)
    {
        bool Matches(int index)
        {
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == 0) return false;
            try
            {
                var rect = Rect(annot);
                return Native.FPDFAnnot_GetSubtype(annot) == annotation.Subtype && Math.Abs(rect.X - annotation.Rect.X) < 0.01
                    && Math.Abs(rect.Y - annotation.Rect.Y) < 0.01 && Math.Abs(rect.Width - annotation.Rect.Width) < 0.01
                    && Math.Abs(rect.Height - annotation.Rect.Height) < 0.01;
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        }
        int count = Native.FPDFPage_GetAnnotCount(page);
        if (annotation.Index < count && Matches(annotation.Index)) return annotation.Index;
        for (int index = 0; index < count; index++)
            if (Matches(index)) return index;
        throw new PdfException(PdfError.UnsupportedFeature, "The annotation is no longer on the page.");
    }

    /// <summary>The colour as /C, for any reader, and under our key, where it can still be read once the annotation has a look.</summary>
    private static void SetColor(IntPtr annot, Rgba color)
    {
        var (r, g, b, a) = color.Bytes;
        Native.FPDFAnnot_SetColor(annot, Native.ColorStroke, r, g, b, a);
        Native.FPDFAnnot_SetStringValue(annot, ColorKey, $"#{r:X2}{g:X2}{b:X2}{a:X2}");
    }

    private static void SetRect(IntPtr annot, PdfRect rect) =>
        Native.FPDFAnnot_SetRect(annot, new Native.RectF { Left = (float)rect.MinX, Bottom = (float)rect.MinY, Right = (float)rect.MaxX, Top = (float)rect.MaxY });

    /// <summary>A rectangle as quad points: top edge left to right, then bottom edge.</summary>
    private static Native.QuadPointsF Quad(PdfRect rect) => new()
    {
        X1 = (float)rect.MinX, Y1 = (float)rect.MaxY, X2 = (float)rect.MaxX, Y2 = (float)rect.MaxY,
        X3 = (float)rect.MinX, Y3 = (float)rect.MinY, X4 = (float)rect.MaxX, Y4 = (float)rect.MinY,
    };

    private static List<PdfRect> Quads(IntPtr annot)
    {
        var rects = new List<PdfRect>();
        for (nuint i = 0, count = Native.FPDFAnnot_CountAttachmentPoints(annot); i < count; i++)
            if (Native.FPDFAnnot_GetAttachmentPoints(annot, i, out var q) != 0)
                rects.Add(PdfRect.Bounds([new(q.X1, q.Y1), new(q.X2, q.Y2), new(q.X3, q.Y3), new(q.X4, q.Y4)]));
        return rects;
    }

    private static List<IReadOnlyList<PdfPoint>> InkList(IntPtr annot)
    {
        var strokes = new List<IReadOnlyList<PdfPoint>>();
        for (ulong i = 0, count = Native.FPDFAnnot_GetInkListCount(annot).Value; i < count; i++)
        {
            var length = Native.FPDFAnnot_GetInkListPath(annot, new CULong((nuint)i), null, new CULong(0));
            var points = new Native.PointF[length.Value];
            Native.FPDFAnnot_GetInkListPath(annot, new CULong((nuint)i), points, length);
            strokes.Add([.. points.Select(p => new PdfPoint(p.X, p.Y))]);
        }
        return strokes;
    }

    /// <summary>A string entry of the annotation, empty when it has none.</summary>
    private static string String(IntPtr annot, string key) =>
        Utf16((buffer, length) => Native.FPDFAnnot_GetStringValue(annot, key, buffer, length)) ?? "";

    /// <summary>The type size a default appearance string ("/Helv 14 Tf") sets; 12 when it sets none.</summary>
    private static double FontSize(string appearance) =>
        Regex.Match(appearance, @"([0-9.]+)\s+Tf") is { Success: true } match
            && double.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var size) ? size : 12;

    /// <summary>Fills a path object, or strokes it round at its ends and joins, in one colour.</summary>
    private static void Paint(IntPtr path, bool filled, double lineWidth, Rgba color)
    {
        var (r, g, b, a) = color.Bytes;
        if (filled)
        {
            Native.FPDFPageObj_SetFillColor(path, r, g, b, a);
            Native.FPDFPath_SetDrawMode(path, Native.FillWinding, 0);
            return;
        }
        Native.FPDFPageObj_SetStrokeColor(path, r, g, b, a);
        Native.FPDFPageObj_SetStrokeWidth(path, (float)lineWidth);
        Native.FPDFPageObj_SetLineCap(path, Native.LineCapRound);
        Native.FPDFPageObj_SetLineJoin(path, Native.LineJoinRound);
        Native.FPDFPath_SetDrawMode(path, 0, 1);
    }

    /// <summary>An annotation's rectangle in page space.</summary>
    private static PdfRect Rect(IntPtr annot)
    {
        Native.FPDFAnnot_GetRect(annot, out var r);
        return PdfRect.Bounds([new(r.Left, r.Bottom), new(r.Right, r.Top)]);
    }
}
