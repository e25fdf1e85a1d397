using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Rendering pages to BGRA pixels.
public sealed partial class PdfDocument
{
    /// <summary>
    /// Draws an area of a page, given in display space, at <paramref name="scale" /> pixels a point, on white
    /// paper; <paramref name="withForms" /> adds the form fields' values.
    /// </summary>
    public unsafe PixelBuffer Render(int page, PdfRect area, double scale, bool withForms = false)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            var size = DisplaySize(page);
            var pixels = new PixelBuffer(Math.Max(1, (int)Math.Ceiling(area.Width * scale)),
                Math.Max(1, (int)Math.Ceiling(area.Height * scale)));
            fixed (byte* data = pixels.Data)
            {
                var bitmap = Native.FPDFBitmap_CreateEx(pixels.Width, pixels.Height, Native.BitmapBgra, (IntPtr)data, pixels.Stride);
                if (bitmap == 0) throw new OutOfMemoryException("PDFium made no bitmap.");
                try
                {
                    Native.FPDFBitmap_FillRect(bitmap, 0, 0, pixels.Width, pixels.Height, 0xFFFFFFFF);
                    // The whole page is laid out at this scale and shifted so the area's corner is the bitmap's.
                    int x = -(int)Math.Round(area.X * scale), y = -(int)Math.Round(area.Y * scale);
                    int width = (int)Math.Round(size.Width * scale), height = (int)Math.Round(size.Height * scale);
                    Native.FPDF_RenderPageBitmap(bitmap, handle, x, y, width, height, 0, Native.RenderAnnotations);
                    if (withForms) DrawForms(bitmap, handle, x, y, width, height);
                }
                finally
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            return pixels;
        }
    }

    /// <summary>The whole page with its longer side <paramref name="maxPixels" /> long; null for a page that isn't there.</summary>
    public PixelBuffer? Thumbnail(int page, double maxPixels)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            if (page < 0 || page >= PageCount) return null;
            var size = DisplaySize(page);
            double longer = Math.Max(size.Width, size.Height);
            if (longer <= 0) return null;
            return Render(page, new PdfRect(0, 0, size.Width, size.Height), maxPixels / longer);
        }
    }

    // For the form session kept in another part: draws the fields onto a rendered bitmap.
    partial void DrawForms(IntPtr bitmap, IntPtr page, int x, int y, int width, int height);
}
