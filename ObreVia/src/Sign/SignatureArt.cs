namespace ObreVia.Sign;

using System.IO;
using System.Windows.Media.Imaging;
using Engine;
using MarkupTools;

/// <summary>A drawing made with the mouse, or words written with one of the handwriting fonts,
/// turned into vector art.</summary>
public static class SignatureArt
{
  /// <summary>The handwriting fonts offered for typed signatures, limited to those installed on
  /// this machine.</summary>
  public static readonly string[] Fonts = new[] { "Segoe Script", "Ink Free", "Lucida Handwriting", "Segoe Print", "Gabriola" }
    .Where(name => System.Windows.Media.Fonts.SystemFontFamilies.Any(f => string.Equals(f.Source, name, StringComparison.OrdinalIgnoreCase)))
    .ToArray();

  /// <summary>Crop to the strokes, so the drawing moves and resizes as one object.</summary>
  public static VectorArt FromStrokes(IEnumerable<List<PdfPoint>> strokes, double lineWidth)
  {
    var all = strokes.Where(s => s.Count >= 2).ToList();
    var box = PdfRect.Bounds(all.SelectMany(s => s)).Inset(-lineWidth, -lineWidth);
    if (box.IsNull) return new VectorArt(PdfSize.Zero, []);
    var paths = all.Select(stroke =>
    {
      var offset = new List<PdfPoint>();
      offset.AddRange(stroke.Select(p => new PdfPoint(p.X - box.MinX, p.Y - box.MinY)));
      return VectorPath.Smooth(offset) with { LineWidth = lineWidth };
    }).ToList();
    return new VectorArt(box.Size, paths);
  }

  /// <summary>Outlines the text as geometry. A typed name then costs no font on the recipient's
  /// machine and cannot look different there.</summary>
  public static VectorArt FromText(string text, string fontName, double size = 64)
  {
    var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
      new Typeface(new FontFamily(fontName), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, Brushes.Black, 1.0);
    var art = TextStamp.PathOf(formatted.BuildGeometry(new Point(0, 0)));
    var box = art.Bounds.Inset(-2, -2);
    if (box.IsNull) return new VectorArt(PdfSize.Zero, []);
    return new VectorArt(box.Size, [art.Mapped(p => new PdfPoint(p.X - box.MinX, p.Y - box.MinY))]);
  }

  /// <summary>The picture recoloured to the ink, its paper made transparent, and cropped to the
  /// strokes. Null when no ink is found.</summary>
  public static BitmapSource? Clean(BitmapSource image, Rgba ink)
  {
    // Larger pictures are scaled down to 1600 pixels on their longer side.
    var scale = Math.Min(1, 1600.0 / Math.Max(image.PixelWidth, image.PixelHeight));
    var source = scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image;
    var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
    int width = bgra.PixelWidth, height = bgra.PixelHeight;
    int stride = width * 4;
    var pixels = new byte[stride * height];
    bgra.CopyPixels(pixels, stride, 0);
    var (r, g, b, _) = ink.Bytes;

    int left = width, right = -1, top = height, bottom = -1;
    for (int y = 0; y < height; y++)
      for (int x = 0; x < width; x++)
      {
        int k = y * stride + x * 4;
        double a = pixels[k + 3] / 255.0;
        double luminance = (0.299 * pixels[k + 2] + 0.587 * pixels[k + 1] + 0.114 * pixels[k]) / 255;
        double lightness = a * luminance + (1 - a); // over white
        // Lighter than 0.72 is paper or scanner noise. Full ink from 0.3 down, so a faint pencil
        // stroke is kept visible rather than half-erased.
        byte alpha = (byte)(Math.Clamp((0.72 - lightness) / 0.42, 0, 1) * 255);
        pixels[k] = (byte)b; pixels[k + 1] = (byte)g; pixels[k + 2] = (byte)r; pixels[k + 3] = alpha;
        if (alpha > 30) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
      }
    if (right < left || bottom < top) return null;

    // A little air around the strokes, so resampling never shaves a hairline off the edge.
    const int pad = 6;
    int cleanLeft = Math.Max(left - pad, 0), cleanTop = Math.Max(top - pad, 0);
    int cleanW = Math.Min(right - left + 2 * pad, width - cleanLeft), cleanH = Math.Min(bottom - top + 2 * pad, height - cleanTop);
    var full = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
    var result = new CroppedBitmap(full, new Int32Rect(cleanLeft, cleanTop, cleanW, cleanH));
    result.Freeze();
    return result;
  }

  public static byte[] Png(BitmapSource image)
  {
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(image));
    using var memory = new MemoryStream();
    encoder.Save(memory);
    return memory.ToArray();
  }
}
