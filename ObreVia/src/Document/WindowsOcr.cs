/*
 * Windows' own text recogniser (Windows.Media.Ocr), in the languages of the user's profile. Windows only:
 * the editor calls it for each page it reads, and nothing else touches the Windows Runtime.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using ObreVia.Engine;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ObreVia.Document;

internal sealed class WindowsOcr
{
    private readonly OcrEngine _engine;

    private WindowsOcr(OcrEngine engine) => _engine = engine;

    /// <summary>The recogniser for the user's languages; null when Windows has no recognition language installed.</summary>
    public static WindowsOcr? Create() =>
        OcrEngine.TryCreateFromUserProfileLanguages() is { } engine ? new WindowsOcr(engine) : null;

    /// <summary>The longest side, in pixels, of a picture the recogniser takes.</summary>
    public static double MaxPixels => OcrEngine.MaxImageDimension;

    /// <summary>The words on a picture, each with its rectangle in the picture's pixels, y down.</summary>
    public async Task<List<(string Text, PdfRect Rect)>> ReadAsync(PixelBuffer pixels)
    {
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.Data.AsBuffer(), BitmapPixelFormat.Bgra8,
            pixels.Width, pixels.Height, BitmapAlphaMode.Premultiplied);
        var result = await _engine.RecognizeAsync(bitmap);
        return result.Lines.SelectMany(line => line.Words)
            .Select(word => (word.Text, new PdfRect(word.BoundingRect.X, word.BoundingRect.Y, word.BoundingRect.Width, word.BoundingRect.Height)))
            .ToList();
    }
}
