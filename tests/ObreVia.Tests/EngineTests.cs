/*
 * Builds PDF documents in memory, saves them to bytes and reopens them, then checks what the
 * engine reads back: page sizes, search hits and their rectangles, rendered pixels, rotation,
 * passwords, print permission, labels, outline, links and thumbnails. Pages come from
 * InsertBlankPage, Draw and InsertImagePage, and most checks run on a PdfDocument reopened from
 * Data, so they test the saved file. Rendered output is a PixelBuffer of four bytes a pixel with
 * rows Stride bytes apart, which Dark and InkIn read.
 */
using System.Text.Json;
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Engine;

namespace ObreVia.Tests;

/// <summary>The PDF engine over PDFium, through ImportSource and PaperSize where they take part.</summary>
public class EngineTests
{
    /// <summary>
    /// Test files are looked up in a Files folder beside the test assembly, so they have to be
    /// copied to the output directory.
    /// </summary>
    private static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "Files", name);

    /// <summary>An A4 document whose pages each carry one bold line of text near the top left.</summary>
    private static PdfDocument Written(params string[] pages)
    {
        // Page i is inserted at index i, so pages keep the order of the arguments; each line sits
        // at x 72, y 700 in page space, where y grows upwards.
        var document = new PdfDocument();
        for (int i = 0; i < pages.Length; i++)
        {
            document.InsertBlankPage(i, PdfSize.A4);
            document.Draw(i, [new PdfDocument.TextLine(pages[i], new PdfPoint(72, 700), 40, Bold: true)]);
        }
        return document;
    }

    /// <summary>
    /// Reads the byte at offset 1 of pixel (x, y); for x 10, y 2 and Stride 400 that is 2 * 400 +
    /// 40 + 1 = 841. Black text on white falls below 128, and a blank page does not.
    /// </summary>
    private static bool Dark(PixelBuffer pixels, int x, int y) =>
        pixels.Data[y * pixels.Stride + x * 4 + 1] < 128;

    /// <summary>
    /// Bounds are truncated to whole pixels, and the area has to lie inside the buffer for the
    /// indexing to stay within its rows.
    /// </summary>
    private static int InkIn(PixelBuffer pixels, PdfRect area)
    {
        int ink = 0;
        for (int y = (int)area.MinY; y < (int)area.MaxY; y++)
            for (int x = (int)area.MinX; x < (int)area.MaxX; x++)
                if (Dark(pixels, x, y)) ink++;
        return ink;
    }

    [Fact]
    public void TextAndPicturePagesSurviveSavingAndAreFoundAgain()
    {
        byte[] jpeg = File.ReadAllBytes(Sample("red.jpg"));
        byte[] data;
        using (var made = new PdfDocument())
        {
            made.InsertBlankPage(0, PaperSize.Standard);
            made.Draw(0, [new PdfDocument.TextLine("Quarterly figures", new PdfPoint(72, 700), 24)]);
            // An image page takes either encoded JPEG bytes or a PixelBuffer, with the other
            // argument null; 200 by 100 becomes the page's display size.
            made.InsertImagePage(1, new PdfSize(200, 100), jpeg, null);
            data = made.Data();
        }
        // The saved file holds the JPEG's bytes unchanged, so the image is embedded without being
        // encoded again.
        Assert.True(data.AsSpan().IndexOf(jpeg) >= 0, "the JPEG goes in as it is");

        using var reopened = new PdfDocument(data);
        Assert.Equal(2, reopened.PageCount);
        Assert.Equal(new PdfSize(200, 100), reopened.DisplaySize(1));
        // Search ignores case by default, so the upper-case query finds the lower-case word; its
        // rectangle starts right of x 72 because "Quarterly " comes first at 24 points.
        var found = Assert.Single(reopened.Search("FIGURES"));
        var rect = Assert.Single(reopened.TextRects(0, found));
        Assert.InRange(rect.MinX, 120, 200);
        Assert.InRange(rect.MinY, 690, 700);
        Assert.InRange(rect.MaxY, 710, 725);
        // With matchCase the upper-case query no longer matches, and with wholeWords "figure" is
        // refused as only part of "figures".
        Assert.Empty(reopened.Search("FIGURES", 0, matchCase: true));
        Assert.Empty(reopened.Search("figure", 0, wholeWords: true));
    }

    [Fact]
    public void PixelsBecomeThePicturesPage()
    {
        var blue = new PixelBuffer(4, 4);
        // Bytes 0 and 3 of each pixel are set, giving blue at full alpha; the rendered middle
        // pixel reads back (255, 0, 0) in the same byte order.
        for (int i = 0; i < blue.Data.Length; i += 4) (blue.Data[i], blue.Data[i + 3]) = (255, 255);
        using var document = new PdfDocument();
        document.InsertImagePage(0, new PdfSize(100, 100), null, blue);

        var pixels = document.Render(0, new PdfRect(0, 0, 100, 100), 1);
        int middle = 50 * pixels.Stride + 50 * 4;
        Assert.Equal((255, 0, 0), (pixels.Data[middle], pixels.Data[middle + 1], pixels.Data[middle + 2]));
    }

    [Fact]
    public void AThinPictureKeepsItsShapeOnItsPage()
    {
        var black = new PixelBuffer(200, 30);
        for (int i = 3; i < black.Data.Length; i += 4) black.Data[i] = 255;
        // The 200 by 30 pixel picture gets a page size from PageSizeFor; at scale 2 the dark run
        // along the middle row over the dark run down the middle column must stay near 200 / 30,
        // about 6.7.
        var size = ImagePage.PageSizeFor(black.Width, black.Height, 96);
        using var document = new PdfDocument();
        document.InsertImagePage(0, size, null, black);

        var pixels = document.Render(0, new PdfRect(0, 0, size.Width, size.Height), 2);
        var dark = Enumerable.Range(0, pixels.Height).Where(y => Dark(pixels, pixels.Width / 2, y)).ToList();
        var wide = Enumerable.Range(0, pixels.Width).Count(x => Dark(pixels, x, pixels.Height / 2));
        Assert.InRange((double)wide / dark.Count, 6.3, 7.1);
        // The first and last dark rows add up to about Height - 1 when the bar is centred
        // vertically, as when it spans row 0 to the last row.
        Assert.InRange(dark[0] + dark[^1], pixels.Height - 3, pixels.Height + 1);
    }

    [Fact]
    public void EncryptedFileOpensAfterTheRightPasswordOnly()
    {
        var asked = new List<bool>();
        string[] answers = ["guess", "open"];
        // The callback is told whether the previous answer was wrong and returns the next
        // password; the first answer fails and the second opens the file, so the flags come out
        // false, then true.
        using var source = ImportSource.Load(Sample("secret.pdf"), (_, wrongBefore) =>
        {
            asked.Add(wrongBefore);
            return answers[asked.Count - 1];
        });

        Assert.NotNull(source);
        Assert.Equal([false, true], asked);
        using var target = new PdfDocument();
        Assert.Equal(1, source.Insert(target, 0));
        Assert.Single(target.Search("Secret"));
        // A callback that returns null gives up, and Load then returns null.
        Assert.Null(ImportSource.Load(Sample("secret.pdf"), (_, _) => null));
    }

    [Fact]
    public void PrintPermissionIsRead()
    {
        using var forbidden = new PdfDocument(File.ReadAllBytes(Sample("secret.pdf")), "open");
        using var open = new PdfDocument();
        Assert.False(forbidden.AllowsPrinting);
        Assert.True(open.AllowsPrinting);
    }

    [Fact]
    public void BytesThatAreNoPdfAreRefused()
    {
        var refused = Assert.Throws<PdfException>(() => new PdfDocument("<html>no pdf</html>"u8.ToArray()));
        Assert.Equal(PdfError.DamagedFile, refused.Error);
    }

    [Fact]
    public void RenderedInkSitsWhereTheGeometryPutsTheText()
    {
        using var document = Written("MMMM");
        // The first pass leaves the page as drawn and the second gives it a quarter turn; each
        // time the text rectangle is mapped from page space to display space before the ink under
        // it is counted.
        foreach (int turns in new[] { 0, 1 })
        {
            document.RotatePages([0], turns);
            var geometry = document.Geometry(0)!.Value;
            var size = geometry.DisplaySize;
            var pixels = document.Render(0, new PdfRect(0, 0, size.Width, size.Height), 1);
            var text = geometry.ToDisplay(document.TextRects(0, new CharRange(0, 4))[0]);

            Assert.True(InkIn(pixels, text) > text.Width * text.Height / 4, $"ink on the text, {turns} turns");
            // The 40 by 40 square at the display's middle must stay blank, so text drawn at the
            // wrong spot after turning shows up here.
            Assert.Equal(0, InkIn(pixels, new PdfRect(size.Width / 2, size.Height / 2, 40, 40)));
        }
        // An area renders on its own, with the text at the same spot scaled.
        var area = document.Render(0, document.Geometry(0)!.Value.ToDisplay(document.TextRects(0, new CharRange(0, 4))[0]), 2);
        Assert.True(InkIn(area, new PdfRect(0, 0, area.Width, area.Height)) > area.Width * area.Height / 4);
    }

    [Fact]
    public void PagesMovedTurnedCopiedAndDeletedStaySoAfterReopening()
    {
        byte[] data;
        using (var document = Written("One", "Two", "Three"))
        {
            document.MovePages([2], 0);            // Three One Two
            // A turn of -1 is stored as rotation 3, and CopyPages carries it to the copy, so both
            // pages that remain show A4 sideways, 842 by 595.
            document.RotatePages([0], -1);
            document.CopyPages([0], 3);            // Three One Two Three
            document.DeletePages([1, 2]);          // Three Three
            data = document.Data();
        }
        using var reopened = new PdfDocument(data);
        Assert.Equal(2, reopened.PageCount);
        Assert.All(Enumerable.Range(0, 2), page => Assert.Single(reopened.Search("Three", page)));
        Assert.Equal([new PdfSize(842, 595), new PdfSize(842, 595)], reopened.DisplaySizes);
        Assert.Equal(3, reopened.Geometry(1)!.Value.Rotation);
    }

    [Fact]
    public void PageLabelsOutlineAndLinksAreRead()
    {
        using var document = new PdfDocument(File.ReadAllBytes(Sample("outline.pdf")));

        // Outline items give a zero-based page and nested Children; Link returns a target page or
        // an address at a point, and null where there is no link.
        Assert.Equal(["i", "ii", "A-5"], Enumerable.Range(0, 3).Select(document.PageLabel));
        var outline = document.Outline;
        Assert.Equal(["Preface", "Appendix"], outline.Select(item => item.Title));
        Assert.Equal([0, 2], outline.Select(item => item.Page));
        var child = Assert.Single(outline[1].Children);
        Assert.Equal(("Tables", (int?)1), (child.Title, child.Page));
        Assert.Equal(new PdfLink(2, null), document.Link(0, new PdfPoint(50, 50)));
        Assert.Equal(new PdfLink(null, "https://example.org/"), document.Link(0, new PdfPoint(150, 150)));
        Assert.Null(document.Link(0, new PdfPoint(150, 50)));
    }

    [Fact]
    public async Task ThumbnailsRenderOnASecondThreadWhileTheFirstWorks()
    {
        using var document = Written("Alpha", "Beta", "Gamma", "Delta");
        // Forty thumbnails are made on a pool thread while this thread searches and renders the
        // same document. A4 scaled so that its 842-point side becomes 120 pixels is 595 * 120 /
        // 842 ≈ 84.8, rounded to 85 wide.
        var thumbnails = Task.Run(() => Enumerable.Range(0, 40).Select(i => document.Thumbnail(i % 4, 120)).ToList());
        while (!thumbnails.IsCompleted)
        {
            for (int page = 0; page < 4; page++)
            {
                document.Search("a", page);
                document.Render(page, new PdfRect(0, 0, 300, 300), 0.5);
            }
        }
        Assert.All(await thumbnails, pixels => Assert.Equal((85, 120), (pixels!.Width, pixels.Height)));
    }

    [Fact]
    public void ColoursRoundTripThroughTheSettingsJson()
    {
        // Ink must come back from JSON as an equal Rgba, and Matches must accept the same colour
        // given as bytes.
        var colour = JsonSerializer.Deserialize<Rgba>(JsonSerializer.Serialize(Palette.Ink));
        Assert.Equal(Palette.Ink, colour);
        Assert.True(Palette.Matches(Rgba.FromBytes(0x1A, 0x2F, 0x7A, 255), colour));
    }
}
