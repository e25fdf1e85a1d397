/*
 * Adds each kind of markup to a one-page A4 document, saves and reopens it, and checks that kind,
 * colour, rectangle and text come back and that the rendering changes. Other tests draw a text
 * stamp in an embedded outline font for characters outside WinAnsi; they also move, recolour and
 * remove annotations, flatten them into page content and type into a form field through mouse and
 * key events. Box is the shared spot for marks in page space. Written builds a small PDF by hand
 * for the form test.
 */
using System.Text;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.MarkupTools;

namespace ObreVia.Tests;

/// <summary>Annotations, text stamps with an embedded outline font, flattening and form filling, through the engine.</summary>
public class MarkupTests
{
    /// <summary>
    /// In page space, y upwards: x runs from 100 to 300 and y from 600 to 640.
    /// </summary>
    private static readonly PdfRect Box = new(100, 600, 200, 40);

    /// <summary>An A4 page with a line of text where the marks go.</summary>
    private static PdfDocument Page()
    {
        var document = new PdfDocument();
        document.InsertBlankPage(0, PdfSize.A4);
        document.Draw(0, [new PdfDocument.TextLine("Marked words", new PdfPoint(Box.X, Box.Y + 10), 24)]);
        return document;
    }

    /// <summary>
    /// Disposes the document it is given, so callers use only the one returned, which is read back
    /// from the saved bytes.
    /// </summary>
    private static PdfDocument Reopened(PdfDocument document)
    {
        var data = document.Data();
        document.Dispose();
        return new PdfDocument(data);
    }

    /// <summary>
    /// Counts pixels whose byte at offset 1 is under 230, a lighter cut than 128, so light colours
    /// count as ink too.
    /// </summary>
    private static int Ink(PixelBuffer pixels) =>
        Enumerable.Range(0, pixels.Height).Sum(y => Enumerable.Range(0, pixels.Width).Count(x => pixels.Data[y * pixels.Stride + x * 4 + 1] < 230));

    /// <summary>The box in display space, with a margin, rendered at one pixel a point.</summary>
    private static PixelBuffer Rendered(PdfDocument document) =>
        document.Render(0, document.Geometry(0)!.Value.ToDisplay(Box).Inset(-20, -20), 1);

    /// <summary>
    /// Ink gets a V from the box's bottom corners up to its top middle, Line and Arrow a single
    /// diagonal, and every other kind the box itself with text at size 20.
    /// </summary>
    private static Markup Sample(Markup.Kind kind) => kind switch
    {
        Markup.Kind.Ink => new(kind, Palette.Blue) { Strokes = [[new(Box.MinX, Box.MinY), new(Box.MidX, Box.MaxY), new(Box.MaxX, Box.MinY)]] },
        Markup.Kind.Line or Markup.Kind.Arrow => new(kind, Palette.Blue) { Strokes = [[new(Box.MinX, Box.MinY), new(Box.MaxX, Box.MaxY)]] },
        _ => new(kind, Palette.Blue) { Rects = [Box], Text = "Marked words", FontSize = 20 },
    };

    /// <summary>Every tool that makes a markup.</summary>
    public static TheoryData<Tool> DrawingTools => [.. Tools.All.Where(tool => tool.MarkupKind() is not null)];

    [Theory]
    [MemberData(nameof(DrawingTools))]
    public void EachToolsMarkupIsSavedAndReadBackWithItsKindColourAndPlace(Tool tool)
    {
        // MarkupKind and Tools.ForMarkup must map back and forth for each drawing tool.
        var kind = tool.MarkupKind()!.Value;
        Assert.Equal(tool, Tools.ForMarkup(kind));
        var document = Page();
        // Ink is counted before the annotation goes on, so the reopened rendering can be compared
        // with the bare page.
        var blank = Ink(Rendered(document));
        document.AddAnnotation(0, Sample(kind), null);
        using var reopened = Reopened(document);

        var annotation = Assert.Single(reopened.Annotations(0));
        Assert.Equal(kind, annotation.Markup?.Type);
        Assert.True(Palette.Matches(annotation.Markup!.Color, Palette.Blue));
        // The rectangle holds the marked box and reaches no further than the stroke around it.
        Assert.True(annotation.Rect.Inset(-0.5, -0.5).Contains(Box) && Box.Inset(-8, -8).Contains(annotation.Rect), $"{annotation.Rect}");
        // Text and Note both keep the words in Contents; only Text has its font size checked,
        // while for Note the value 20 is compared with itself.
        if (kind is Markup.Kind.Text or Markup.Kind.Note) Assert.Equal(("Marked words", 20.0), (annotation.Contents, kind == Markup.Kind.Text ? annotation.Markup.FontSize : 20));
        Assert.NotEqual(blank, Ink(Rendered(reopened)));
        Assert.NotNull(reopened.AnnotationAt(0, new PdfPoint(Box.MidX, Box.MidY)));
    }

    /// <summary>
    /// A one-glyph font is built so that a character missing from WinAnsi can be drawn; only the
    /// font bytes are kept from Make's result.
    /// </summary>
    private static byte[] OmegaFont()
    {
        // Omega as a filled square with a hole: one outer and one inner contour, the second one a curve.
        var outline = new VectorPath
        {
            Filled = true,
            Elements =
            [
                PathElement.MoveTo(new(50, 0)), PathElement.LineTo(new(650, 0)), PathElement.LineTo(new(650, 700)),
                PathElement.LineTo(new(50, 700)), PathElement.ClosePath,
                PathElement.MoveTo(new(200, 200)), PathElement.CurveTo(new(200, 500), new(500, 500), new(500, 200)), PathElement.ClosePath,
            ],
        };
        return OutlineFont.Make("Test Outlines", 905, -212, new() { ['Ω'] = new(outline, 700) }, 1000).bytes;
    }

    [Fact]
    public void TextOutsideWinAnsiIsDrawnWithTheEmbeddedOutlineFont()
    {
        var font = OmegaFont();
        // On an unrotated A4 page display y is 842 minus page y, so the baseline at page y 610 is
        // at display y 842 - 600 - 10 = 232.
        var display = new PdfPoint(Box.X, 842 - Box.Y - 10);
        var content = new StampContent { Lines = [new("ΩΩΩ", display)], Font = font };
        using var document = new PdfDocument();
        document.InsertBlankPage(0, PdfSize.A4);

        document.AddAnnotation(0, new Markup(Markup.Kind.Text, Palette.Black) { Text = "ΩΩΩ", FontSize = 30, Rects = [Box] }, content);

        // The strip is 3 * 21 = 63 wide and 30 high above the baseline, and more than a third of
        // its 1890 pixels, 630, must be inked.
        var pixels = document.Render(0, new PdfRect(Box.X, display.Y - 30, 3 * 21, 30), 1);
        Assert.True(Ink(pixels) > 3 * 21 * 30 / 3, $"ink {Ink(pixels)}");
    }

    [Fact]
    public void AMovedTextBoxKeepsItsTextInItsOwnFont()
    {
        using var editor = new DocumentEditor(Page());
        editor.Add(new Markup(Markup.Kind.Text, Palette.Black) { Text = "ΩΩΩ", FontSize = 30, Rects = [Box] }, 0,
            new StampContent { Lines = [new("ΩΩΩ", new PdfPoint(Box.X, 842 - Box.Y - 10))], Font = OmegaFont() });
        var box = Assert.Single(editor.Pdf.Annotations(0));

        // As the canvas ends a drag.
        editor.ReplaceAnnotation(box, 0, box.Markup! with { Rects = [box.Rect.Offset(0, -300)] });
        // The box is moved 300 down in page space with only Rects changed, and its rendering there
        // must still show the glyphs, so the replacement keeps the embedded font.
        Assert.True(Ink(editor.Pdf.Render(0, editor.Pdf.Geometry(0)!.Value.ToDisplay(Box.Offset(0, -300)), 1)) > 3 * 21 * 30 / 3);
        editor.Flatten();

        // After flattening, a case-sensitive search finds the text as page content, and its middle
        // must lie in the moved box, between y 300 and 340.
        var found = Assert.Single(editor.Pdf.Search("ΩΩΩ", 0, true));
        var drawn = editor.Pdf.TextRects(0, found)[0];
        Assert.InRange(drawn.MidY, Box.MinY - 300, Box.MaxY - 300);
    }

    [Fact]
    public void AnAnnotationIsMovedRecolouredAndRemoved()
    {
        using var document = Page();
        var arrow = document.AddAnnotation(0, Sample(Markup.Kind.Arrow), null);
        var moved = arrow.Rect.Offset(50, -300);

        // A move is a remove and then an add of a copy with only Rects changed. The first stroke
        // point still comes back shifted by (50, -300), so the added annotation places its strokes
        // from the new rectangle.
        document.RemoveAnnotation(0, arrow);
        document.AddAnnotation(0, arrow.Markup! with { Rects = [moved] }, null);
        arrow = Assert.Single(document.Annotations(0));
        Assert.True(Near(moved, arrow.Rect), $"{arrow.Rect}");
        Assert.True(Near(new PdfRect(Box.MinX + 50, Box.MinY - 300, 0, 0), new PdfRect(arrow.Markup!.Strokes[0][0].X, arrow.Markup.Strokes[0][0].Y, 0, 0)));

        var rectangle = document.AddAnnotation(0, Sample(Markup.Kind.Rectangle), null);
        document.Recolor(0, arrow, Palette.Red);
        document.Recolor(0, rectangle, Palette.Red);
        Assert.All(document.Annotations(0), annotation => Assert.True(Palette.Matches(annotation.Markup!.Color, Palette.Red)));
        var geometry = document.Geometry(0)!.Value;
        Assert.True(Red(document.Render(0, geometry.ToDisplay(moved), 1)) > 20 && Red(document.Render(0, geometry.ToDisplay(Box), 1)) > 20);

        foreach (var annotation in document.Annotations(0)) document.RemoveAnnotation(0, annotation);
        Assert.Empty(document.Annotations(0));
    }

    private static bool Near(PdfRect a, PdfRect b) =>
        Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01 && Math.Abs(a.Width - b.Width) < 0.01 && Math.Abs(a.Height - b.Height) < 0.01;

    /// <summary>
    /// Counts pixels strong in byte 2 and weak in byte 1, which in the buffer's blue, green, red,
    /// alpha order means red.
    /// </summary>
    private static int Red(PixelBuffer pixels) =>
        Enumerable.Range(0, pixels.Height).Sum(y => Enumerable.Range(0, pixels.Width).Count(x =>
            pixels.Data[y * pixels.Stride + x * 4 + 2] > 180 && pixels.Data[y * pixels.Stride + x * 4 + 1] < 110));

    [Fact]
    public void FlatteningKeepsTheLookAndLeavesNoAnnotation()
    {
        using var document = Page();
        foreach (var kind in new[] { Markup.Kind.Highlight, Markup.Kind.Arrow, Markup.Kind.Text, Markup.Kind.Note })
            document.AddAnnotation(0, Sample(kind), null);
        var before = Rendered(document);

        document.Flatten();

        Assert.Empty(document.Annotations(0));
        var after = Rendered(document);
        // Fewer than 1% of bytes may differ by more than 40 between the two renderings, and the
        // flattened page must still differ in ink from a bare page, so the marks stayed as page
        // content.
        int differing = Enumerable.Range(0, before.Data.Length).Count(i => Math.Abs(before.Data[i] - after.Data[i]) > 40);
        Assert.True(differing < before.Data.Length / 100, $"{differing} bytes differ");
        Assert.NotEqual(Ink(Rendered(Page())), Ink(after));
    }

    [Fact]
    public void AValueTypedIntoAFieldIsSavedWithTheDocument()
    {
        using (var plain = Page()) Assert.Null(plain.Form);
        using var document = new PdfDocument(FormPdf());
        var form = Assert.IsType<PdfForm>(document.Form);
        // The point lies inside the widget's rectangle, [50 700 250 720] in FormPdf.
        var field = new PdfPoint(150, 710);
        Assert.Equal(PdfForm.FieldKind.TextField, form.FieldType(0, field));

        // A press and release focuses the field. "Hellp" is typed, 0x08 (backspace) removes the p,
        // and "o" follows, which leaves "Hello"; EndEditing commits it and TakeChanges reports the
        // change.
        form.MouseDown(0, field, KeyModifiers.None);
        form.MouseUp(0, field, KeyModifiers.None);
        Assert.Equal(0, form.FocusedPage);
        form.Insert("Hellp", 0);
        form.Key(0x08, 0, KeyModifiers.None);
        form.Insert("o", 0);
        form.EndEditing();
        Assert.True(form.TakeChanges());

        using var reopened = new PdfDocument(document.Data());
        // Flattening the reopened copy turns the saved field value into page content, which Search
        // then finds.
        reopened.Flatten();
        Assert.NotEmpty(reopened.Search("Hello"));
    }

    /// <summary>A one-page PDF with one empty text field.</summary>
    internal static byte[] FormPdf() => Written(
        "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 800] /Annots [4 0 R] >>",
        "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [50 700 250 720] /P 3 0 R /F 4 /DA (/Helv 12 Tf 0 g) >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

    /// <summary>A PDF of these objects, numbered from 1 and the first the catalog, written out with its classic cross-reference table.</summary>
    internal static byte[] Written(params string[] objects)
    {
        // Objects are numbered by position from 1, so the references in FormPdf depend on the
        // order of its strings, and /Root 1 0 R makes the first one the catalog. Offsets are
        // StringBuilder lengths, equal to byte offsets because the text is ASCII; the first object
        // starts at 9, after the header.
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Each entry is a 10-digit offset, a 5-digit generation and f or n followed by a space and
        // a newline; entry 0 is the free head with generation 65535, and /Size counts it as well.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
