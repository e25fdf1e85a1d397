using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// The text of a range of a page's characters, for copying a selection.
public sealed partial class PdfDocument
{
    public unsafe string Text(int page, CharRange range)
    {
        if (range.IsEmpty) return "";
        lock (Pdfium.Pdfium.Gate)
        {
            // PDFium writes UTF-16 units and a terminating zero, and returns how many it wrote.
            var buffer = new char[range.Length + 1];
            int written;
            fixed (char* units = buffer) written = Native.FPDFText_GetText(TextPage(page), range.Start, range.Length, (ushort*)units);
            return new string(buffer, 0, Math.Max(written - 1, 0));
        }
    }
}
