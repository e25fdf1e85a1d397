/*
 * Builds a page that holds only a picture, and when asked a typed text page. The tests check which
 * pages count as scans, that invisible words added over the picture are found at their rectangles
 * without changing the rendering, and that on a turned page they follow the display.
 */
using ObreVia.Document;
using ObreVia.Engine;

namespace ObreVia.Tests;

public class RecognitionTests
{
    /// <summary>A picture-only page (grey with a dark bar, like a scanned line) and, when asked, a page of text.</summary>
    static PdfDocument Document(bool withText)
    {
        using var builder = new PdfDocument();
        var pixels = new PixelBuffer(40, 40);
        // Alpha bytes are 255; rows 11 to 13 (byte index over Stride between 10 and 14) are 20 and
        // the rest 220, a dark bar on grey.
        for (int i = 0; i < pixels.Data.Length; i++)
            pixels.Data[i] = i % 4 == 3 ? (byte)255 : i / pixels.Stride is > 10 and < 14 ? (byte)20 : (byte)220;
        builder.InsertImagePage(0, PdfSize.A4, null, pixels);
        if (withText)
        {
            builder.InsertBlankPage(1, PdfSize.A4);
            builder.Draw(1, [new PdfDocument.TextLine("Typed text", new PdfPoint(72, 700), 12)]);
        }
        return new PdfDocument(builder.Data());
    }

    [Fact]
    public async Task PictureOnlyPageIsAScanAndATextPageIsNot()
    {
        using var editor = new DocumentEditor(Document(withText: true));
        Assert.True(editor.Pdf.IsScan(0));
        Assert.False(editor.Pdf.IsScan(1));
        var known = new TaskCompletionSource();
        editor.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DocumentEditor.IsScan)) known.TrySetResult(); };
        // The handler goes on before IsScan is read, because the background pass may finish at
        // once; TrySetResult tolerates repeated events, and the wait fails after ten seconds.
        _ = editor.IsScan; // starts the look through the pages, which may be done before this line ends
        await known.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(editor.IsScan);
    }

    [Fact]
    public void InvisibleWordsAreFoundAtTheirRectanglesAndDrawNothing()
    {
        using var document = Document(withText: false);
        var page = new PdfRect(0, 0, 595, 842);
        byte[] before = document.Render(0, page, 0.5).Data;
        var invoice = new PdfRect(100, 500, 80, 14);
        document.AddInvisibleText(0, [new("Invoice", invoice), new("2026-117", new PdfRect(186, 500, 70, 14))]);

        // The rendering must stay byte for byte the same, yet the page stops being a scan, and the
        // two words are found as one phrase with case ignored.
        Assert.Equal(before, document.Render(0, page, 0.5).Data);
        Assert.False(document.IsScan(0));
        var found = document.Search("invoice 2026-117").Single();
        var rect = document.TextRects(0, new CharRange(found.Start, 7)).Single();
        Assert.Equal(invoice.MinX, rect.MinX, 1);
        Assert.Equal(invoice.MaxX, rect.MaxX, 1);
        Assert.InRange(rect.MinY, invoice.MinY - 1, invoice.MidY);
        Assert.InRange(rect.MaxY, invoice.MidY, invoice.MaxY + 1);
    }

    [Fact]
    public void WordsOnATurnedPageRunAsItIsShown()
    {
        using var document = Document(withText: false);
        document.RotatePages([0], 1);
        var geometry = document.Geometry(0)!.Value;
        // Rectangles are given in display space and mapped to page space; after a quarter turn a
        // word running across the display runs along page y, so its y extent is checked.
        var invoice = geometry.ToPage(new PdfRect(100, 300, 80, 14));
        document.AddInvisibleText(0, [new("Invoice", invoice), new("2026-117", geometry.ToPage(new PdfRect(186, 300, 70, 14)))]);

        var found = document.Search("invoice 2026-117").Single();
        var rect = document.TextRects(0, new CharRange(found.Start, 7)).Single();
        Assert.Equal(invoice.MinY, rect.MinY, 1);
        Assert.Equal(invoice.MaxY, rect.MaxY, 1);
    }
}
