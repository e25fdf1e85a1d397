/*
 * Runs FileReducer on a file with a large picture, on one with only text, and on a transparent
 * image over text. Each preset must make the file smaller than the preset before it, a file with
 * nothing left to take out must come back as the same array, and the transparency must survive.
 */
using ObreVia.Engine;
using ObreVia.Engine.Reduce;

namespace ObreVia.Tests;

public class ReduceTests
{
    [Fact]
    public void EachPresetMakesAPictureFileSmallerThatStillOpens()
    {
        var pixels = new PixelBuffer(1200, 1600);
        var random = new Random(7);
        for (int i = 0; i < pixels.Data.Length; i += 4)
        {
            // i / 4 % 1200 is the pixel's column, so shade rises by one every five columns, plus
            // up to 39 of seeded noise.
            int shade = i / 4 % 1200 / 5 + random.Next(40);
            pixels.Data[i] = (byte)shade; pixels.Data[i + 1] = (byte)(255 - shade); pixels.Data[i + 2] = 128; pixels.Data[i + 3] = 255;
        }
        using var document = new PdfDocument();
        document.InsertImagePage(0, PdfSize.A4, null, pixels);
        document.InsertBlankPage(1, PdfSize.A4);
        var data = document.Data();
        long last = data.Length;
        var steps = new List<ReduceProgress>();
        foreach (var preset in Enum.GetValues<ReducePreset>())
        {
            // Presets run in their declared order, each beating the last size, starting from the
            // original; Saved is the number of bytes removed.
            var result = FileReducer.Reduce(data, null, preset, new Inline(steps), CancellationToken.None);
            Assert.True(result.IsSmaller);
            Assert.True(result.Data.Length < last, $"{preset} is not smaller than the preset before it");
            Assert.Equal(data.Length - result.Data.Length, result.Saved);
            using var reopened = new PdfDocument(result.Data);
            Assert.Equal(2, reopened.PageCount);
            last = result.Data.Length;
        }
        // The last progress report equals ReduceProgress(2, 2) for this two-page file.
        Assert.Equal(new ReduceProgress(2, 2), steps[^1]);
    }

    [Fact]
    public void AnAlreadySmallFileIsNotSmaller()
    {
        using var document = new PdfDocument();
        document.InsertBlankPage(0, PdfSize.A4);
        document.Draw(0, [new PdfDocument.TextLine("Only words", new PdfPoint(72, 700), 12)]);
        // Once rewritten, there is nothing left to take out.
        var data = FileReducer.Reduce(document.Data(), null, ReducePreset.Smallest, null, CancellationToken.None).Data;
        var result = FileReducer.Reduce(data, null, ReducePreset.Smallest, null, CancellationToken.None);
        Assert.False(result.IsSmaller);
        // A result that is not smaller hands back the input array itself.
        Assert.Same(data, result.Data);
    }

    [Fact]
    public void ATransparentPictureStillShowsTheTextUnderIt()
    {
        // Clear (over colours that don't compress, so a JPEG would be smaller), with an opaque stroke across the middle.
        var pixels = new PixelBuffer(600, 200);
        new Random(7).NextBytes(pixels.Data);
        // Random bytes fill every channel, then alpha is 0 except in rows 95 to 104, which are
        // opaque.
        for (int i = 3; i < pixels.Data.Length; i += 4) pixels.Data[i] = (byte)(i / pixels.Stride is >= 95 and < 105 ? 255 : 0);
        using var document = new PdfDocument();
        document.InsertBlankPage(0, PdfSize.A4);
        document.Draw(0, [new PdfDocument.TextLine("Signed here", new PdfPoint(72, 700), 14)]);
        document.DrawImage(0, new PdfRect(60, 690, 150, 50), pixels);

        var result = FileReducer.Reduce(document.Data(), null, ReducePreset.Balanced, null, CancellationToken.None);

        using var reduced = new PdfDocument(result.Data);
        var geometry = reduced.Geometry(0)!.Value;
        byte Darkest(PdfRect area) => reduced.Render(0, geometry.ToDisplay(area), 1).Data.Min();
        // The text at x 72, y 700 lies under the clear part of the image and must still render
        // dark, while an area above it must stay light.
        Assert.True(Darkest(new PdfRect(72, 700, 60, 8)) < 100, "the text under the clear part is hidden");
        Assert.True(Darkest(new PdfRect(150, 725, 50, 10)) > 200, "the clear part is not clear");
    }

    /// <summary>Reports at once, on the reducing thread.</summary>
    sealed class Inline(List<ReduceProgress> steps) : IProgress<ReduceProgress>
    {
        /// <summary>
        /// No synchronization context is involved, unlike Progress&lt;T&gt;, so every report is
        /// already in steps when Reduce returns.
        /// </summary>
        public void Report(ReduceProgress value) => steps.Add(value);
    }
}
