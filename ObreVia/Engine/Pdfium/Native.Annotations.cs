/*
 * Declares PDFium's annotation calls, the path and font calls used to build annotation
 * appearances, and page flattening, with the constants and point layouts they take. A handle from
 * FPDFPage_CreateAnnot or FPDFPage_GetAnnot is released with FPDFPage_CloseAnnot once used, as
 * PdfForm.FocusedPage does with the annotation it gets. The getters that fill a buffer return the
 * length they need, so a first call with no buffer sizes it.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

// Annotations, the path and font calls their appearances are drawn with, and flattening.
internal static partial class Native
{
    // fpdf_annot.h
    public const int AnnotText = 1, AnnotLine = 4, AnnotSquare = 5, AnnotCircle = 6, AnnotHighlight = 9, AnnotUnderline = 10,
        AnnotStrikeOut = 12, AnnotStamp = 13, AnnotInk = 15, AnnotPopup = 16, AnnotWidget = 20, AnnotLink = 2;
    /// <summary>
    /// Flag bits to combine with | and test with &amp;: Print is 4, ReadOnly 64 and Locked 128, so
    /// a printable, locked annotation has flags 4 | 128 = 132.
    /// </summary>
    public const int AnnotFlagPrint = 1 << 2, AnnotFlagReadOnly = 1 << 6, AnnotFlagLocked = 1 << 7;
    /// <summary>
    /// Zero picks the stroke colour in FPDFAnnot_SetColor and FPDFAnnot_GetColor, and the normal
    /// appearance in FPDFAnnot_SetAP.
    /// </summary>
    public const int ColorStroke = 0, AppearanceNormal = 0;

    /// <summary>
    /// Two floats in sequence, so an array of these marshals as the x, y pairs PDFium reads for an
    /// ink stroke.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PointF { public float X, Y; }

    /// <summary>
    /// Eight floats, the four corners of one quadrilateral that a highlight, underline or
    /// strike-out covers; the field order is the order PDFium reads them in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct QuadPointsF { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }

    [DllImport(Library)] public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
    [DllImport(Library)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
    [DllImport(Library)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
    [DllImport(Library)] public static extern int FPDFPage_GetAnnotIndex(IntPtr page, IntPtr annot);
    /// <summary>
    /// Releases the handle only; the annotation itself stays on the page.
    /// </summary>
    [DllImport(Library)] public static extern void FPDFPage_CloseAnnot(IntPtr annot);
    /// <summary>
    /// Takes an index, not a handle; FPDFPage_GetAnnotIndex gives the index of a held handle.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);
    [DllImport(Library)] public static extern int FPDFAnnot_GetSubtype(IntPtr annot);
    [DllImport(Library)] public static extern int FPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
    [DllImport(Library)] public static extern int FPDFAnnot_GetColor(IntPtr annot, int type, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Library)] public static extern int FPDFAnnot_SetRect(IntPtr annot, in RectF rect);
    [DllImport(Library)] public static extern int FPDFAnnot_GetRect(IntPtr annot, out RectF rect);
    [DllImport(Library)] public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, in QuadPointsF quad);
    [DllImport(Library)] public static extern nuint FPDFAnnot_CountAttachmentPoints(IntPtr annot);
    [DllImport(Library)] public static extern int FPDFAnnot_GetAttachmentPoints(IntPtr annot, nuint index, out QuadPointsF quad);
    [DllImport(Library)] public static extern int FPDFAnnot_AddInkStroke(IntPtr annot, PointF[] points, nuint count);
    [DllImport(Library)] public static extern CULong FPDFAnnot_GetInkListCount(IntPtr annot);
    /// <summary>
    /// Returns the stroke's point count; a null buffer with length zero asks for the count alone,
    /// so the array can be sized before a second call.
    /// </summary>
    [DllImport(Library)] public static extern CULong FPDFAnnot_GetInkListPath(IntPtr annot, CULong index, [In, Out] PointF[]? buffer, CULong length);
    [DllImport(Library)] public static extern int FPDFAnnot_GetLine(IntPtr annot, out PointF start, out PointF end);
    [DllImport(Library)] public static extern int FPDFAnnot_SetBorder(IntPtr annot, float horizontalRadius, float verticalRadius, float width);
    [DllImport(Library)] public static extern int FPDFAnnot_GetBorder(IntPtr annot, out float horizontalRadius, out float verticalRadius, out float width);
    /// <summary>
    /// The key goes as a single-byte string, the value as UTF-16.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFAnnot_SetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    /// <summary>
    /// Returns the value's length in bytes, as UTF-16 with its terminating zero; a null buffer asks
    /// only for that length.
    /// </summary>
    [DllImport(Library)] public static extern CULong FPDFAnnot_GetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, byte[]? buffer, CULong length);
    /// <summary>
    /// A null value removes that appearance stream from the annotation.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFAnnot_SetAP(IntPtr annot, int mode, [MarshalAs(UnmanagedType.LPWStr)] string? value);
    [DllImport(Library)] public static extern int FPDFAnnot_GetFlags(IntPtr annot);
    [DllImport(Library)] public static extern int FPDFAnnot_SetFlags(IntPtr annot, int flags);
    [DllImport(Library)] public static extern int FPDFAnnot_AppendObject(IntPtr annot, IntPtr pageObject);
    [DllImport(Library)] public static extern int FPDFAnnot_GetObjectCount(IntPtr annot);
    [DllImport(Library)] public static extern IntPtr FPDFAnnot_GetObject(IntPtr annot, int index);
    [DllImport(Library)] public static extern int FPDFAnnot_UpdateObject(IntPtr annot, IntPtr pageObject);

    // fpdf_edit.h
    public const int FontTrueType = 2, LineCapRound = 1, LineJoinRound = 1, FillWinding = 2;

    /// <summary>
    /// Takes the bytes of a font file; a nonzero cid loads it as a CID font, for text outside a
    /// single-byte encoding.
    /// </summary>
    [DllImport(Library)] public static extern unsafe IntPtr FPDFText_LoadFont(IntPtr document, byte* data, uint size, int fontType, int cid);
    [DllImport(Library)] public static extern int FPDFPath_MoveTo(IntPtr path, float x, float y);
    [DllImport(Library)] public static extern int FPDFPath_BezierTo(IntPtr path, float x1, float y1, float x2, float y2, float x3, float y3);
    [DllImport(Library)] public static extern int FPDFPath_Close(IntPtr path);
    [DllImport(Library)] public static extern int FPDFPageObj_SetLineCap(IntPtr pageObject, int cap);
    [DllImport(Library)] public static extern int FPDFPageObj_SetLineJoin(IntPtr pageObject, int join);

    // fpdf_flatten.h
    public const int FlattenNormalDisplay = 0;

    /// <summary>
    /// Merges annotation and field appearances into the page content; FlattenNormalDisplay picks
    /// the ones meant for display rather than for print.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPage_Flatten(IntPtr page, int flags);
}
