using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Scanned pages: telling them apart, and laying recognised words onto them as invisible text.
public sealed partial class PdfDocument
{
    /// <summary>Whether a page looks like a scan: it holds pictures and no text.</summary>
    public bool IsScan(int page)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            bool picture = false;
            int count = Native.FPDFPage_CountObjects(handle);
            for (int i = 0; i < count; i++)
            {
                switch (Native.FPDFPageObj_GetType(Native.FPDFPage_GetObject(handle, i)))
                {
                    case Native.ObjText: return false;
                    case Native.ObjImage: picture = true; break;
                }
            }
            return picture;
        }
    }

    /// <summary>
    /// Lays the words onto the page as invisible Helvetica text, each stretched over its rectangle and running
    /// the way the page is shown, so search, selection and copy find them while the page looks the same.
    /// </summary>
    public void AddInvisibleText(int page, IEnumerable<RecognizedWord> words)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            // A page shown turned by quarter turns clockwise has its lines running that many turns anticlockwise.
            int turns = Native.FPDFPage_GetRotation(handle);
            double cos = turns switch { 0 => 1, 2 => -1, _ => 0 }, sin = turns switch { 1 => 1, 3 => -1, _ => 0 };
            var font = Native.FPDFText_LoadStandardFont(Handle, "Helvetica");
            try
            {
                foreach (var word in words)
                {
                    if (string.IsNullOrWhiteSpace(word.Text) || word.Rect.Width <= 0 || word.Rect.Height <= 0) continue;
                    var text = Native.FPDFPageObj_CreateTextObj(Handle, font, 1);
                    Native.FPDFText_SetText(text, word.Text);
                    Native.FPDFTextObj_SetTextRenderMode(text, Native.TextRenderInvisible);
                    // Scaled from its own size to the word's length and height as shown, turned with the page,
                    // then moved onto the rectangle.
                    Native.FPDFPageObj_GetBounds(text, out float left, out float bottom, out float right, out float top);
                    (double along, double across) = turns % 2 == 0 ? (word.Rect.Width, word.Rect.Height) : (word.Rect.Height, word.Rect.Width);
                    double sx = along / (right - left), sy = across / (top - bottom);
                    Native.FPDFPageObj_Transform(text, sx * cos, sx * sin, -sy * sin, sy * cos, 0, 0);
                    Native.FPDFPageObj_GetBounds(text, out left, out bottom, out _, out _);
                    Native.FPDFPageObj_Transform(text, 1, 0, 0, 1, word.Rect.MinX - left, word.Rect.MinY - bottom);
                    Native.FPDFPage_InsertObject(handle, text);
                }
                Native.FPDFPage_GenerateContent(handle);
            }
            finally
            {
                Native.FPDFFont_Close(font);
                ForgetPages();
            }
        }
    }
}
