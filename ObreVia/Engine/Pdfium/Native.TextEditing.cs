/*
 * Declares PDFium calls that read a text object's string and render mode, inspect and extract its
 * font, measure glyphs, and insert an object at a chosen place in the page's object list. The
 * Render constants are the values FPDFTextObj_GetTextRenderMode and FPDFTextObj_SetTextRenderMode
 * exchange.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

// fpdf_edit.h: text objects' text, render mode and fonts, for editing a page's text in place.
internal static partial class Native
{
    public const int RenderFill = 0, RenderStroke = 1, RenderFillStroke = 2, RenderInvisible = 3;

    [DllImport(Library)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr text);
    [DllImport(Library)] public static extern int FPDFTextObj_SetTextRenderMode(IntPtr text, int mode);
    /// <summary>
    /// Returns a byte count of UTF-16LE text that includes its terminating zero. A first call with
    /// a null buffer and zero length gets the size, and a second call fills a buffer that large;
    /// the font name and font data calls work the same two-step way.
    /// </summary>
    [DllImport(Library)] public static extern CULong FPDFTextObj_GetText(IntPtr text, IntPtr textPage, byte[]? buffer, CULong length);
    [DllImport(Library)] public static extern nuint FPDFFont_GetBaseFontName(IntPtr font, byte[]? buffer, nuint length);
    [DllImport(Library)] public static extern int FPDFFont_GetFlags(IntPtr font);
    [DllImport(Library)] public static extern int FPDFFont_GetWeight(IntPtr font);
    [DllImport(Library)] public static extern int FPDFFont_GetItalicAngle(IntPtr font, out int angle);
    [DllImport(Library)] public static extern int FPDFFont_GetIsEmbedded(IntPtr font);
    [DllImport(Library)] public static extern int FPDFFont_GetFontData(IntPtr font, byte[]? buffer, nuint length, out nuint needed);
    [DllImport(Library)] public static extern int FPDFFont_GetGlyphWidth(IntPtr font, uint glyph, float size, out float width);
    /// <summary>
    /// Unlike FPDFPage_InsertObject, which appends, this places the object at index in the stacking
    /// order, so an object put back at its old index draws at the depth it had.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPage_InsertObjectAtIndex(IntPtr page, IntPtr pageObject, nuint index);
}
