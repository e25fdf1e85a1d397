using ObreVia.Engine.Pdfium;
using StbImageWriteSharp;

namespace ObreVia.Engine;

// File reduction: a page's pictures brought down to a resolution and stored as JPEG. Pictures that let what lies
// under them show through stay as they are.
public sealed partial class PdfDocument
{
    /// <summary>Scales the pictures of a page that are finer than <paramref name="resolution"/> pixels an inch
    /// down to it and stores each as a JPEG of <paramref name="quality"/>.</summary>
    internal void ReducePictures(int page, int resolution, int quality)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            DropSignatures();
            var handle = Page(page);
            bool changed = false;
            for (int i = 0, n = Native.FPDFPage_CountObjects(handle); i < n; i++)
            {
                var image = Native.FPDFPage_GetObject(handle, i);
                if (Native.FPDFPageObj_GetType(image) != Native.ObjImage) continue;
                Native.FPDFPageObj_GetBounds(image, out float l, out float b, out float r, out float t);
                var bitmap = Native.FPDFImageObj_GetBitmap(image);
                if (bitmap == 0) continue;
                try
                {
                    int width = Native.FPDFBitmap_GetWidth(bitmap), height = Native.FPDFBitmap_GetHeight(bitmap);
                    // The size the picture is shown at, in inches, sets how many pixels it needs.
                    double scale = Math.Min(resolution * (r - l) / 72.0 / width, resolution * (t - b) / 72.0 / height);
                    if (scale >= 1) continue; // no finer than the preset asks
                    if (SeeThrough(handle, image)) continue; // a JPEG can't keep what shows through it
                    int w = Math.Max(1, (int)Math.Round(width * scale)), h = Math.Max(1, (int)Math.Round(height * scale));
                    var rgb = Sample(bitmap, width, height, w, h);
                    using var jpeg = new MemoryStream();
                    new ImageWriter().WriteJpg(rgb, w, h, ColorComponents.RedGreenBlue, jpeg, quality);
                    Native.FPDFPageObj_GetMatrix(image, out var matrix);
                    if (!SetJpeg(handle, image, jpeg.ToArray())) continue;
                    Native.FPDFPageObj_SetMatrix(image, matrix);
                    changed = true;
                }
                finally
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            if (changed) Native.FPDFPage_GenerateContent(handle);
            ForgetPages();
        }
    }

    /// <summary>Whether a picture, drawn with its mask, lets what lies under it show through anywhere inside its
    /// edges (which a picture drawn at a fraction of a point covers only in part).</summary>
    private unsafe bool SeeThrough(IntPtr page, IntPtr image)
    {
        var shown = Native.FPDFImageObj_GetRenderedBitmap(Handle, page, image);
        if (shown == 0) return true;
        try
        {
            if (Native.FPDFBitmap_GetFormat(shown) != Native.BitmapBgra) return false;
            var pixels = (byte*)Native.FPDFBitmap_GetBuffer(shown);
            int width = Native.FPDFBitmap_GetWidth(shown), height = Native.FPDFBitmap_GetHeight(shown);
            int stride = Native.FPDFBitmap_GetStride(shown);
            for (int y = 1; y < height - 1; y++)
                for (int x = 1; x < width - 1; x++)
                    if (pixels[y * stride + x * 4 + 3] < 255) return true;
            return false;
        }
        finally
        {
            Native.FPDFBitmap_Destroy(shown);
        }
    }

    /// <summary>The bitmap's pixels as RGB at another size, each target pixel the average of the pixels it covers.</summary>
    private static unsafe byte[] Sample(IntPtr bitmap, int width, int height, int w, int h)
    {
        var source = (byte*)Native.FPDFBitmap_GetBuffer(bitmap);
        int stride = Native.FPDFBitmap_GetStride(bitmap);
        int bytes = BytesPerPixel(bitmap);
        var rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int x0 = x * width / w, x1 = Math.Max(x0 + 1, (x + 1) * width / w);
                int y0 = y * height / h, y1 = Math.Max(y0 + 1, (y + 1) * height / h);
                long red = 0, green = 0, blue = 0;
                for (int sy = y0; sy < y1; sy++)
                    for (int sx = x0; sx < x1; sx++)
                    {
                        byte* p = source + sy * stride + sx * bytes;
                        // PDFium's bitmaps are BGR(A); a grey one has one byte a pixel.
                        if (bytes == 1) { red += p[0]; green += p[0]; blue += p[0]; }
                        else { blue += p[0]; green += p[1]; red += p[2]; }
                    }
                int count = (x1 - x0) * (y1 - y0), at = (y * w + x) * 3;
                rgb[at] = (byte)(red / count);
                rgb[at + 1] = (byte)(green / count);
                rgb[at + 2] = (byte)(blue / count);
            }
        return rgb;
    }
}
