/*
 * Declares the PDFium calls that walk, measure, move and remove a page's objects, read its text
 * one character at a time, and pull out image pixels. Object handles from FPDFPage_GetObject or
 * FPDFFormObj_GetObject belong to their page or form. The per-character calls take a text-page
 * handle from FPDFText_LoadPage rather than a page. A form object holds its own list of objects,
 * so reaching everything on a page means going down into forms with the FPDFFormObj calls.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

// fpdf_edit.h and fpdf_text.h: the objects a page's content is made of, for redaction and file reduction.
internal static partial class Native
{
    /// <summary>
    /// These are the values FPDFPageObj_GetType returns, as PDFium numbers them; any other result,
    /// such as 0 or 4, has no name here.
    /// </summary>
    public const int ObjText = 1, ObjPath = 2, ObjImage = 3, ObjForm = 5;

    /// <summary>
    /// Six sequential floats match PDFium's FS_MATRIX. A point (x, y) maps to (A·x + C·y + E, B·x +
    /// D·y + F), so E and F are the translation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix { public float A, B, C, D, E, F; }

    [DllImport(Library)] public static extern int FPDFPage_CountObjects(IntPtr page);
    [DllImport(Library)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
    [DllImport(Library)] public static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr pageObject);
    [DllImport(Library)] public static extern int FPDFPageObj_GetType(IntPtr pageObject);
    [DllImport(Library)] public static extern int FPDFPageObj_GetBounds(IntPtr pageObject, out float left, out float bottom, out float right, out float top);
    [DllImport(Library)] public static extern int FPDFPageObj_GetMatrix(IntPtr pageObject, out Matrix matrix);
    [DllImport(Library)] public static extern int FPDFPageObj_SetMatrix(IntPtr pageObject, in Matrix matrix);
    [DllImport(Library)] public static extern int FPDFPageObj_GetFillColor(IntPtr pageObject, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Library)] public static extern IntPtr FPDFTextObj_GetFont(IntPtr text);
    [DllImport(Library)] public static extern int FPDFTextObj_GetFontSize(IntPtr text, out float size);
    [DllImport(Library)] public static extern IntPtr FPDFText_GetTextObject(IntPtr textPage, int index);
    [DllImport(Library)] public static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);
    /// <summary>
    /// The out order here is left, right, bottom, top, unlike FPDFText_GetRect's left, top, right,
    /// bottom; swapping the arguments silently mixes up the box.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFText_GetCharBox(IntPtr textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport(Library)] public static extern int FPDFText_GetCharOrigin(IntPtr textPage, int index, out double x, out double y);
    [DllImport(Library)] public static extern int FPDFPageObj_TransformF(IntPtr pageObject, in Matrix matrix);
    [DllImport(Library)] public static extern int FPDFFormObj_CountObjects(IntPtr form);
    /// <summary>
    /// The index is a C unsigned long, so a loop over the int from FPDFFormObj_CountObjects must
    /// wrap it, e.g. new CULong((uint)i). CULong is 32 bits on Windows and 64 on most Unix targets.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFFormObj_GetObject(IntPtr form, CULong index);
    [DllImport(Library)] public static extern int FPDFFormObj_RemoveObject(IntPtr form, IntPtr pageObject);
    [DllImport(Library)] public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr image);
    [DllImport(Library)] public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr document, IntPtr page, IntPtr image);
    [DllImport(Library)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport(Library)] public static extern int FPDFBitmap_GetWidth(IntPtr bitmap);
    [DllImport(Library)] public static extern int FPDFBitmap_GetHeight(IntPtr bitmap);
    /// <summary>
    /// The stride may be wider than width times four, unlike PixelBuffer's, so rows must be copied
    /// one at a time by stride rather than as one block.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Library)] public static extern int FPDFBitmap_GetFormat(IntPtr bitmap);
}
