/*
 * Declares PDFium's C entry points as P/Invoke externs, together with the structs and flag
 * constants they take, grouped by the header each comes from. Structs are sequential, so their
 * field order must match the C layout. Callbacks are unmanaged Cdecl function pointers, which
 * means the methods behind them must be static and marked UnmanagedCallersOnly. Handles come back
 * as IntPtr, with IntPtr.Zero when a call fails.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>
/// PDFium's C functions, declared from its headers. Partial, so each part of the engine declares the
/// functions it uses in a file of its own. Every call must be made while holding <see cref="Pdfium.Gate" />.
/// </summary>
internal static partial class Native
{
    /// <summary>
    /// DllImport tries the platform's own file names for this, such as pdfium.dll, libpdfium.so or
    /// libpdfium.dylib.
    /// </summary>
    private const string Library = "pdfium";

    // fpdfview.h
    public const int ErrFile = 2, ErrFormat = 3, ErrPassword = 4, ErrSecurity = 5;
    /// <summary>
    /// These are flags for FPDF_RenderPageBitmap and are combined with bitwise or.
    /// </summary>
    public const int RenderAnnotations = 0x01, RenderPrinting = 0x800;
    /// <summary>
    /// This is PDFium's BGRA bitmap format, four bytes a pixel, the same layout PixelBuffer holds.
    /// </summary>
    public const int BitmapBgra = 4;

    /// <summary>
    /// The field order Left, Top, Right, Bottom matches FS_RECTF. In page space Top is the larger
    /// y, because PDF's y axis points up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RectF { public float Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SizeF { public float Width, Height; }

    [DllImport(Library)] public static extern void FPDF_InitLibrary();
    /// <summary>
    /// PDFium reads the buffer in place, so the memory at data must stay pinned and alive until
    /// FPDF_CloseDocument. A null password means none.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    /// <summary>
    /// This is only meaningful right after a load fails; compare its Value with ErrFile, ErrFormat,
    /// ErrPassword or ErrSecurity.
    /// </summary>
    [DllImport(Library)] public static extern CULong FPDF_GetLastError();
    [DllImport(Library)] public static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport(Library)] public static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport(Library)] public static extern CULong FPDF_GetDocPermissions(IntPtr document);
    [DllImport(Library)] public static extern int FPDF_GetSecurityHandlerRevision(IntPtr document);
    [DllImport(Library)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport(Library)] public static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Library)] public static extern int FPDF_GetPageBoundingBox(IntPtr page, out RectF rect);
    [DllImport(Library)] public static extern int FPDF_GetPageSizeByIndexF(IntPtr document, int index, out SizeF size);
    /// <summary>
    /// With firstScan set to IntPtr.Zero, PDFium allocates the pixels itself. Given a buffer, it
    /// draws straight into that memory, stride bytes a row, and the buffer must outlive the bitmap.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
    /// <summary>
    /// The colour is one 32-bit 0xAARRGGBB value, so opaque white is 0xFFFFFFFF.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Library)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    /// <summary>
    /// rotate counts clockwise quarter turns from 0 to 3. The page is scaled to fill sizeX by sizeY
    /// pixels from startX, startY.
    /// </summary>
    [DllImport(Library)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    // fpdf_edit.h
    [DllImport(Library)] public static extern IntPtr FPDF_CreateNewDocument();
    /// <summary>
    /// The new page goes in at index, and its width and height are in points of 1/72 inch.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFPage_New(IntPtr document, int index, double width, double height);
    [DllImport(Library)] public static extern void FPDFPage_Delete(IntPtr document, int index);
    /// <summary>
    /// Moves the pages listed in indices, in that order, so they start at destination. The indices
    /// must be distinct, and count must equal their number.
    /// </summary>
    [DllImport(Library)] public static extern int FPDF_MovePages(IntPtr document, int[] indices, CULong count, int destination);
    [DllImport(Library)] public static extern int FPDFPage_GetRotation(IntPtr page);
    [DllImport(Library)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
    [DllImport(Library)] public static extern void FPDFPage_InsertObject(IntPtr page, IntPtr pageObject);
    /// <summary>
    /// Edits to a page's objects reach the saved file only after this rewrites the page's content
    /// stream.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPage_GenerateContent(IntPtr page);
    /// <summary>
    /// Use this only for objects that were never inserted or were removed again, because a page
    /// owns the objects inserted into it.
    /// </summary>
    [DllImport(Library)] public static extern void FPDFPageObj_Destroy(IntPtr pageObject);
    [DllImport(Library)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
    /// <summary>
    /// pages and count list the pages whose cached copy of the image should be dropped; they may be
    /// null and 0. Being the inline variant, it reads the JPEG through access during the call.
    /// </summary>
    [DllImport(Library)] public static extern unsafe int FPDFImageObj_LoadJpegFileInline(IntPtr* pages, int count, IntPtr image, FileAccess* access);
    [DllImport(Library)] public static extern unsafe int FPDFImageObj_SetBitmap(IntPtr* pages, int count, IntPtr image, IntPtr bitmap);
    [DllImport(Library)] public static extern int FPDFImageObj_GetImagePixelSize(IntPtr image, out uint width, out uint height);
    [DllImport(Library)] public static extern int FPDFImageObj_SetMatrix(IntPtr image, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// Takes one of the standard 14 font names, which are plain ASCII, hence LPStr; the handle is
    /// released with FPDFFont_Close.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFText_LoadStandardFont(IntPtr document, [MarshalAs(UnmanagedType.LPStr)] string font);
    [DllImport(Library)] public static extern void FPDFFont_Close(IntPtr font);
    [DllImport(Library)] public static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr document, IntPtr font, float size);
    /// <summary>
    /// LPWStr passes UTF-16, which is the FPDF_WIDESTRING the library takes.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFText_SetText(IntPtr textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);
    /// <summary>
    /// Multiplies the object's current matrix by (a, b, c, d, e, f), so repeated calls add up,
    /// whereas FPDFImageObj_SetMatrix replaces the matrix outright.
    /// </summary>
    [DllImport(Library)] public static extern void FPDFPageObj_Transform(IntPtr pageObject, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// Colour parts run from 0 to 255, the form Rgba.Bytes gives them in.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPageObj_SetFillColor(IntPtr pageObject, uint r, uint g, uint b, uint a);
    [DllImport(Library)] public static extern int FPDFPageObj_SetStrokeColor(IntPtr pageObject, uint r, uint g, uint b, uint a);
    [DllImport(Library)] public static extern int FPDFPageObj_SetStrokeWidth(IntPtr pageObject, float width);
    [DllImport(Library)] public static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(Library)] public static extern int FPDFPath_LineTo(IntPtr path, float x, float y);
    /// <summary>
    /// fillMode 0 leaves the path unfilled, 1 fills it by the even-odd rule and 2 by nonzero
    /// winding; stroke is 0 or 1.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);

    /// <summary>FPDF_FILEACCESS: the length, a block reader, and its parameter.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FileAccess
    {
        /// <summary>
        /// A C unsigned long, matching the width of FPDF_FILEACCESS's length on each platform.
        /// </summary>
        public CULong Length;
        /// <summary>
        /// Called as (Param, position, buffer, size), it returns nonzero once size bytes from
        /// position are in buffer.
        /// </summary>
        public delegate* unmanaged[Cdecl]<IntPtr, CULong, byte*, CULong, int> GetBlock;
        public IntPtr Param;
    }

    // fpdf_ppo.h
    [DllImport(Library)] public static extern int FPDF_ImportPagesByIndex(IntPtr destination, IntPtr source, int[]? indices, CULong count, int index);

    // fpdf_save.h
    public const int SaveIncremental = 1, SaveNoIncremental = 1 << 1;

    /// <summary>FPDF_FILEWRITE, followed by a handle of our own that the writer finds its stream by.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FileWrite
    {
        /// <summary>
        /// PDFium requires 1 here.
        /// </summary>
        public int Version;
        /// <summary>
        /// PDFium calls back with the address of this struct, so the struct must stay at a fixed
        /// address for the whole save. The callback returns nonzero on success.
        /// </summary>
        public delegate* unmanaged[Cdecl]<FileWrite*, byte*, CULong, int> WriteBlock;
        public IntPtr Stream;
    }

    /// <summary>
    /// flags takes SaveIncremental or SaveNoIncremental, and every written block goes through
    /// write's WriteBlock before this returns.
    /// </summary>
    [DllImport(Library)] public static extern unsafe int FPDF_SaveAsCopy(IntPtr document, FileWrite* write, uint flags);

    // fpdf_signature.h
    [DllImport(Library)] public static extern int FPDF_GetSignatureCount(IntPtr document);

    // fpdf_text.h
    public const uint FindMatchCase = 0x1, FindWholeWord = 0x2;

    /// <summary>
    /// The handle from here feeds the FPDFText calls. Close it with FPDFText_ClosePage before
    /// closing the page itself.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport(Library)] public static extern void FPDFText_ClosePage(IntPtr textPage);
    [DllImport(Library)] public static extern int FPDFText_CountChars(IntPtr textPage);
    /// <summary>
    /// Returns a character index: -1 when nothing lies within the tolerances around (x, y), or -3
    /// on error.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFText_GetCharIndexAtPos(IntPtr textPage, double x, double y, double xTolerance, double yTolerance);
    /// <summary>
    /// Computes the rectangles of a character range and returns how many there are.
    /// FPDFText_GetRect reads them by index, so a CountRects call for the same range must come
    /// first.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFText_CountRects(IntPtr textPage, int start, int count);
    [DllImport(Library)] public static extern int FPDFText_GetRect(IntPtr textPage, int index, out double left, out double top, out double right, out double bottom);
    [DllImport(Library)] public static extern IntPtr FPDFText_FindStart(IntPtr textPage, [MarshalAs(UnmanagedType.LPWStr)] string what, CULong flags, int start);
    /// <summary>
    /// Returns nonzero while another match is found. GetSchResultIndex and GetSchCount then give
    /// the match's first character and length, and FindClose frees the search.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFText_FindNext(IntPtr search);
    [DllImport(Library)] public static extern int FPDFText_GetSchResultIndex(IntPtr search);
    [DllImport(Library)] public static extern int FPDFText_GetSchCount(IntPtr search);
    [DllImport(Library)] public static extern void FPDFText_FindClose(IntPtr search);

    // fpdf_doc.h
    public const uint ActionGoTo = 1, ActionUri = 3;

    /// <summary>
    /// (x, y) is in page space, and IntPtr.Zero means there is no link at that point.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFLink_GetLinkAtPoint(IntPtr page, double x, double y);
    [DllImport(Library)] public static extern IntPtr FPDFLink_GetDest(IntPtr document, IntPtr link);
    [DllImport(Library)] public static extern IntPtr FPDFLink_GetAction(IntPtr link);
    [DllImport(Library)] public static extern CULong FPDFAction_GetType(IntPtr action);
    [DllImport(Library)] public static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);
    /// <summary>
    /// Fills buffer with the URI as bytes ending in a zero and returns that length; a call with a
    /// null buffer asks for the length first.
    /// </summary>
    [DllImport(Library)] public static extern CULong FPDFAction_GetURIPath(IntPtr document, IntPtr action, byte[]? buffer, CULong length);
    [DllImport(Library)] public static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);
    /// <summary>
    /// With bookmark set to IntPtr.Zero, this gives the first top-level bookmark.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);
    [DllImport(Library)] public static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);
    /// <summary>
    /// Bookmark titles and page labels come back as UTF-16LE bytes with a two-byte terminator, and
    /// the return value is that byte count.
    /// </summary>
    [DllImport(Library)] public static extern CULong FPDFBookmark_GetTitle(IntPtr bookmark, byte[]? buffer, CULong length);
    [DllImport(Library)] public static extern IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);
    [DllImport(Library)] public static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);
    [DllImport(Library)] public static extern CULong FPDF_GetPageLabel(IntPtr document, int index, byte[]? buffer, CULong length);
}
