using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Vector art and pictures drawn into a page's own content, such as a handwritten signature put on a page.
public sealed partial class PdfDocument
{
    /// <summary>Draws paths given in page space in one colour: filled paths filled, the others stroked with round ends.</summary>
    public void DrawPaths(int page, IEnumerable<VectorPath> paths, Rgba color)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            try
            {
                foreach (var path in paths.Where(p => p.Elements.Count > 0))
                {
                    var drawn = PathObject(path);
                    Paint(drawn, path.Filled, path.LineWidth, color);
                    Native.FPDFPage_InsertObject(handle, drawn);
                }
                Native.FPDFPage_GenerateContent(handle);
            }
            finally
            {
                ForgetPages();
            }
        }
    }

    /// <summary>Draws the BGRA pixels, transparency kept, stretched over <paramref name="rect" /> in page space.</summary>
    public void DrawImage(int page, PdfRect rect, PixelBuffer pixels)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            try
            {
                var image = Native.FPDFPageObj_NewImageObj(Handle);
                if (!SetPixels(handle, image, pixels))
                {
                    Native.FPDFPageObj_Destroy(image);
                    throw new PdfException(PdfError.PictureNotRead);
                }
                // An image is drawn into the unit square; the matrix stretches it over the rectangle.
                Native.FPDFImageObj_SetMatrix(image, rect.Width, 0, 0, rect.Height, rect.MinX, rect.MinY);
                Native.FPDFPage_InsertObject(handle, image);
                Native.FPDFPage_GenerateContent(handle);
            }
            finally
            {
                ForgetPages();
            }
        }
    }
}
