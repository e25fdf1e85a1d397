using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObreVia.Document;
using ObreVia.Engine;

namespace ObreVia.Create;

/// <summary>A picture as a page: its size, and the image itself in the form PdfDocument will embed.</summary>
public sealed record ImagePage(byte[]? Jpeg, PixelBuffer? Pixels, PdfSize PageSize) {
    /// <summary>The picture file extensions that can be read.</summary>
    public static readonly string[] Extensions = {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".gif", ".bmp", ".tif", ".tiff",
        ".heic", ".heif", ".webp", ".ico", ".jxr", ".wdp",
    };

    public static bool IsImage(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Reads a picture file as a page sized to the picture: at its own resolution where the file
    /// records one, otherwise 72 per inch, and scaled down when it's very large. A JPEG that's
    /// already upright goes in as it is; other pictures are turned upright first, then go in as
    /// JPEG, or as pixels where they're transparent or small in a lossless format.
    /// </summary>
    public static ImagePage Load(string path) => Load(File.ReadAllBytes(path));

    public static ImagePage Load(byte[] data) {
        BitmapFrame frame;
        string codec;
        try {
            var decoder = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame = decoder.Frames[0];
            codec = decoder.CodecInfo?.FileExtensions?.ToLowerInvariant() ?? "";
        } catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or IOException)
        {
            throw new PdfException(PdfError.UnsupportedFeature);
        }
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0) throw new PdfException(PdfError.UnsupportedFeature);
        int orientation = Orientation(frame);
        bool rotated = orientation is >= 5 and <= 8;
        double dpi = frame.DpiX > 1 ? frame.DpiX : 72;
        var size = PageSizeFor(rotated ? frame.PixelHeight : frame.PixelWidth,
            rotated ? frame.PixelWidth : frame.PixelHeight, dpi);
        bool jpeg = codec.Contains(".jpg") || codec.Contains(".jpeg");
        if (jpeg && orientation == 1) return new ImagePage(data, null, size);
        var image = Upright(frame, orientation);
        // Formats with an alpha channel count as transparent, and so does an 8-bit palette
        // with a see-through entry.
        bool transparent = frame.Format.Masks.Count == 4 || frame.Format == PixelFormats.Bgra32
            || frame.Format == PixelFormats.Pbgra32 || frame.Format == PixelFormats.Prgba64
            || frame.Format == PixelFormats.Rgba64 || frame.Format == PixelFormats.Rgba128Float
            || frame.Format == PixelFormats.Prgba128Float
            || frame.Format == PixelFormats.Indexed8 && HasTransparentEntry(frame.Palette);
        bool preserveFormat = jpeg || codec.Contains(".heic") || codec.Contains(".heif")
            || codec.Contains(".tif") || codec.Contains(".jxr");
        if (!transparent && (preserveFormat || (long)image.PixelWidth * image.PixelHeight > 6_000_000L))
            return new ImagePage(JpegData(image), null, size);
        // Transparent pictures, and small ones in lossless formats, go in as pixels.
        return new ImagePage(null, PixelsOf(image, 10000), size);
    }

    /// <summary>An in-memory image (the clipboard's), at 96 per inch where it records no resolution.</summary>
    public static ImagePage From(BitmapSource image) {
        double dpi = image.DpiX > 1 ? image.DpiX : 96;
        return new ImagePage(null, PixelsOf(image, 10000), PageSizeFor(image.PixelWidth, image.PixelHeight, dpi));
    }

    /// <summary>
    /// The picture's size in points; one larger than an A3 page is scaled down to fit the standard
    /// paper size — never up.
    /// </summary>
    public static PdfSize PageSizeFor(int pixelWidth, int pixelHeight, double dpi) {
        double width = pixelWidth * 72 / (dpi >= 50 ? dpi : 72), height = pixelHeight * 72 / (dpi >= 50 ? dpi : 72);
        var a3 = new PdfSize(842, 1191);
        bool landscape = width > height;
        if (landscape ? width > a3.Height || height > a3.Width : width > a3.Width || height > a3.Height) {
            var page = PaperSize.Standard;
            var limit = landscape ? new PdfSize(page.Height, page.Width) : page;
            double scale = Math.Min(limit.Width / width, limit.Height / height);
            width *= scale;
            height *= scale;
        }
        return new PdfSize(Math.Max(width, 36), Math.Max(height, 36));  // always at least half an inch across
    }

    /// <summary>The EXIF orientation (1–8), or 1 where the picture carries none.</summary>
    static int Orientation(BitmapFrame frame) {
        try {
            if (frame.Metadata is BitmapMetadata metadata) {
                // JPEG IFD, TIFF IFD, the Windows photo property — whichever a camera or export wrote.
                foreach (string query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}", "System.Photo.Orientation" }) {
                    if (metadata.ContainsQuery(query) && metadata.GetQuery(query) is { } value)
                        return Math.Clamp(Convert.ToInt32(value), 1, 8);
                }
            }
        } catch { }
        return 1;
    }

    /// <summary>The picture as EXIF says to view it, identity where nothing's recorded.</summary>
    static BitmapSource Upright(BitmapSource image, int orientation) {
        if (orientation == 1) return image;
        var transform = new TransformGroup();
        if (orientation is 2 or 4 or 5 or 7) transform.Children.Add(new ScaleTransform(-1, 1));
        double angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
        if (angle != 0) transform.Children.Add(new RotateTransform(angle));
        var upright = new TransformedBitmap(image, transform);
        upright.Freeze();
        return upright;
    }

    /// <summary>Whether a colour table carries an entry that isn't fully opaque.</summary>
    static bool HasTransparentEntry(BitmapPalette? palette) =>
        palette != null && palette.Colors.Any(color => color.A < 255);

    static byte[] JpegData(BitmapSource image) {
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        // Whole-pixel formats copy straight in; the odd ones (CMYK, palettes, 10-bit) convert.
        var bgr = image.Format == PixelFormats.Bgr24 || image.Format == PixelFormats.Bgr32
            ? image : new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0);
        encoder.Frames.Add(BitmapFrame.Create(bgr));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>BGRA rows of an image, shrunk first if it's larger than <paramref name="maxSide"/>.</summary>
    public static PixelBuffer PixelsOf(BitmapSource image, int maxSide) {
        BitmapSource source = image;
        if (Math.Max(source.PixelWidth, source.PixelHeight) > maxSide) {
            double scale = (double)maxSide / Math.Max(source.PixelWidth, source.PixelHeight);
            source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        }
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixels = new PixelBuffer(converted.PixelWidth, converted.PixelHeight);
        converted.CopyPixels(pixels.Data, pixels.Stride, 0);
        return pixels;
    }
}
