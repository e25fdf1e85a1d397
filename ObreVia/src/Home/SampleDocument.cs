using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using ObreVia.Engine;

namespace ObreVia.Home;

/// <summary>The document the Sample button opens: three text pages with filled-in
/// instructions and form fields, and one scanned-looking page with no text layer.</summary>
public static class SampleDocument
{
    /// <summary>Where <see cref="Make"/> puts the two text field lines (page points).</summary>
    public const double FieldsY = 230;

    /// <summary>Where it puts the signature line (page points).</summary>
    public const double SignatureY = 150;

    const double Left = 64; // page points from the left edge

    const string WinAnsiExtras = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ"; // outside Latin-1, inside WinAnsi

    /// <summary>The localised row for <paramref name="name"/>; when it holds a character
    /// outside Latin-1 and WinAnsi, the neutral catalogue's row instead, or the name itself
    /// when that is missing.</summary>
    static string Text(string name)
    {
        string text = Strings.ResourceManager.GetString(name, CultureInfo.CurrentUICulture) ?? name;
        if (text.All(c => c <= 0xFF || WinAnsiExtras.Contains(c))) return text;
        return Strings.ResourceManager.GetString(name, CultureInfo.InvariantCulture) ?? name;
    }

    /// <summary>Opens the sample document in a new, unsaved window.</summary>
    public static DocumentWindow Open() => DocumentOpener.OpenNew(Make(), Strings.Sample_Name, false);

    /// <summary>Opens only the sample's last, scanned-looking page in a new, unsaved window.</summary>
    public static DocumentWindow OpenScan()
    {
        using var document = Make();
        return DocumentOpener.OpenNew(
            document.Extract([document.PageCount - 1]),
            Strings.Sample_Name, false);
    }

    /// <summary>Builds the sample document without opening any window.</summary>
    public static PdfDocument Make()
    {
        PdfSize size = PaperSize.Standard;
        var document = new PdfDocument();

        for (int i = 0; i < 3; i++) document.InsertBlankPage(i, size);
        Page(document, 0, size, new (string Text, double Size, bool Bold)[]
            {
                (Text("Sample_Title"), 26, true),
                (Text("Sample_Intro"), 12, false),
                ("", 12, false),
                (Text("Sample_Step1"), 12, false),
                (Text("Sample_Step2"), 12, false),
                (Text("Sample_Step3"), 12, false),
                (Text("Sample_Step4"), 12, false),
                (Text("Sample_Step5"), 12, false),
                (Text("Sample_Step6"), 12, false),
                (Text("Sample_Step7"), 12, false),
                (Text("Sample_Step8"), 12, false),
                (Text("Sample_Step9"), 12, false),
            },
            [
                (Text("Sample_Name_Field"), Left, FieldsY),
                (Text("Sample_Date_Field"), 324, FieldsY),
                (Text("Sample_Signature_Field"), Left, SignatureY),
            ],
            [
                (new PdfPoint(Left, FieldsY), new PdfPoint(284, FieldsY)),
                (new PdfPoint(324, FieldsY), new PdfPoint(484, FieldsY)),
                (new PdfPoint(Left, SignatureY), new PdfPoint(364, SignatureY)),
            ]);
        Page(document, 1, size, new (string Text, double Size, bool Bold)[]
        {
            (Text("Sample_PageTwo"), 22, true),
            (Text("Sample_PageTwoMove"), 12, false),
            (Text("Sample_PageTwoDrop"), 12, false),
        });
        Page(document, 2, size, new (string Text, double Size, bool Bold)[]
        {
            (Text("Sample_PageThree"), 22, true),
            (Text("Sample_PageThreeRotate"), 12, false),
        });
        var scanned = ScannedPage(size, new (string Text, double Size, bool Bold)[]
        {
            (Text("Sample_ScanTitle"), 22, true),
            (Text("Sample_ScanText"), 12, false),
            (Text("Sample_ScanSearch"), 12, false),
            ("Invoice 2026-117, Total CHF 1,980.00", 12, false),
        });
        document.InsertImagePage(3, scanned.PageSize, scanned.Jpeg, scanned.Pixels);
        return document;
    }

    /// <summary>One body page: text from the top, wrapped to the page width less the margins,
    /// with the given labels under the form fields' rules.</summary>
    static void Page(PdfDocument document, int index, PdfSize size, (string Text, double Size, bool Bold)[] items,
        (string Text, double X, double Y)[]? labels = null, (PdfPoint Start, PdfPoint End)[]? lines = null)
    {
        double maxWidth = size.Width - 128;
        double y = size.Height - 72;
        var textLines = new List<PdfDocument.TextLine>();

        foreach ((string text, double fontSize, bool bold) in items)
        {
            if (text.Length == 0) { y -= 12; continue; }
            foreach (string line in Wrap(text, fontSize, bold, maxWidth))
            {
                y -= fontSize;
                textLines.Add(new PdfDocument.TextLine(line, new PdfPoint(Left, y), fontSize, bold));
                y -= fontSize * 0.25;
            }
            y -= fontSize > 16 ? fontSize * 0.7 : 7;
        }
        foreach ((string text, double x, double labelY) in labels ?? [])
            textLines.Add(new PdfDocument.TextLine(text, new PdfPoint(x, labelY - 12), 10));
        document.Draw(index, textLines, lines);
    }

    /// <summary>Greedy wrap by widths measured in Arial, so each line fits the given width.</summary>
    static IEnumerable<string> Wrap(string text, double fontSize, bool bold, double width)
    {
        var typeface = new Typeface(new FontFamily("Arial"),
            FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        static double measure(string s, Typeface typeface, double fontSize) =>
            new FormattedText(s, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace;

        string line = "";
        foreach (string word in text.Split(' '))
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && measure(candidate, typeface, fontSize) > width) { yield return line; line = word; }
            else line = candidate;
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>Demo markup on the sample's first page: a highlight, a strike-out and an
    /// underline on three steps in their tools' colours, an ellipse around a fourth, a
    /// rectangle and an arrow at a fifth, two filled-in name stamps and a note.</summary>
    public static void AddDemoMarkup(DocumentEditor editor)
    {
        // Where a sample's own step line sits. The PDF is fixed by this file, so a
        // found rectangle replaces the coordinates that would have to be kept in step
        // with it by hand forever.
        List<PdfRect> RectsOf(string resource)
        {
            string quote = Text(resource);
            CharRange range = editor.Pdf.Search(quote[..Math.Min(quote.Length, 40)]).FirstOrDefault();
            return range.IsEmpty ? [] : editor.Pdf.TextRects(0, new CharRange(range.Start,
                Math.Min(quote.Length, editor.Pdf.CharacterCount(0) - range.Start)));
        }
        if (editor.Pdf.Geometry(0) is not { } geometry) return;
        foreach ((string step, Markup.Kind kind) in new[]
        {
            ("Sample_Step2", Markup.Kind.Highlight),
            ("Sample_Step3", Markup.Kind.Strikeout),
            ("Sample_Step7", Markup.Kind.Underline)
        })
        {
            var rects = RectsOf(step);
            if (rects.Count > 0) editor.Add(new Markup(kind, ToolStyles.Style(Tools.ForMarkup(kind)).Color) { Rects = rects });
        }
        var circled = RectsOf("Sample_Step4").Aggregate(PdfRect.Null, (union, rect) => union.Union(rect));
        if (!circled.IsNull)
        {
            var box = circled.Inset(-16, -10);
            var path = Enumerable.Range(0, 49).Select(i =>
            {
                double angle = i / 48.0 * 2 * Math.PI;
                return new PdfPoint(box.MidX + box.Width / 2 * Math.Cos(angle), box.MidY + box.Height / 2 * Math.Sin(angle));
            }).ToList();
            editor.Add(new Markup(Markup.Kind.Oval, Palette.Ink) { LineWidth = 2, Strokes = [path] });
        }
        var boxed = RectsOf("Sample_Step8").Aggregate(PdfRect.Null, (union, rect) => union.Union(rect));
        if (!boxed.IsNull)
        {
            var box = boxed.Inset(-6, -5);
            editor.Add(new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [box] });
            editor.Add(new Markup(Markup.Kind.Arrow, Palette.Red)
            {
                Strokes = [[new PdfPoint(Math.Min(box.MaxX + 60, geometry.Box.MaxX - 12), box.MaxY + 44), new PdfPoint(box.MaxX - 24, box.MaxY + 4)]]
            });
        }
        foreach ((string content, double x) in new[] { ("Alex Sample", 66), ("Αλέξης", 330) })
        {
            const double fontSize = 14;
            var start = new PdfPoint(x, geometry.DisplaySize.Height - FieldsY - 6);
            var typeface = new Typeface(TextStamp.Family,
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal);
            double width = new FormattedText(content, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1).Width;
            double ascent = TextStamp.Family.Baseline * fontSize;
            double height = TextStamp.Family.LineSpacing * fontSize;
            var rect = geometry.ToPage(new PdfRect(x, start.Y - ascent, width, height));
            var markup = new Markup(Markup.Kind.Text, Palette.Black) { Text = content, FontSize = fontSize, Rects = [rect] };
            editor.Add(markup, 0, TextStamp.Content(content, [new StampContent.Line(content, start)]));
        }
        editor.Add(new Markup(Markup.Kind.Note, Palette.Yellow) { Text = "A note", Rects = [geometry.ToPage(new PdfRect(520, 140, 22, 22))] });
    }

    /// <summary>A scanned-looking page: the lines drawn in Times New Roman at 200 dpi over the
    /// page's point size, slightly rotated, converted to grey and JPEG-encoded at quality 80,
    /// with no text layer.</summary>
    public static ImagePage ScannedPage(PdfSize size, (string Text, double Size, bool Bold)[] lines)
    {
        int width = (int)(size.Width / 72 * 200), height = (int)(size.Height / 72 * 200);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(247, 247, 247)),
                null, new Rect(0, 0, width, height));
            context.PushTransform(new RotateTransform(-0.35, width / 2.0, height / 2.0));
            context.PushTransform(new ScaleTransform(200.0 / 72, 200.0 / 72));
            double y = 72;
            var brush = new SolidColorBrush(Color.FromRgb(31, 31, 31));
            foreach ((string text, double fontSize, bool bold) in lines)
            {
                var typeface = new Typeface(new FontFamily("Times New Roman"),
                    FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal);
                var formatted = new FormattedText(text, CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, fontSize, brush, 1)
                { MaxTextWidth = size.Width - 128 };
                context.DrawText(formatted, new Point(Left, y));
                y += fontSize > 16 ? fontSize * 2 : formatted.Height + 10;
            }
            context.Pop();
            context.Pop();
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var grey = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(grey));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return new ImagePage(stream.ToArray(), null, size);
    }
}
