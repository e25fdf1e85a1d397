/*
 * Declares PDFium's form-fill calls and the callback table they need: the table's memory must stay
 * in place for the whole session, and each input call takes the form handle from
 * FPDFDOC_InitFormFillEnvironment together with a loaded page. PdfForm fills the table, and
 * PdfForm.Of finds its session again through the Session field of the pointer PDFium passes back
 * to each callback.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

// The form-fill environment: fields typed into and drawn with their live values (fpdf_formfill.h).
internal static partial class Native
{
    /// <summary>
    /// FPDF_GetFormType returns this for a document without a form.
    /// </summary>
    public const int FormTypeNone = 0;

    /// <summary>
    /// FPDF_FORMFILLINFO in its version 1 form, followed by a handle of our own that the callbacks find their
    /// session by. The callbacks left null are ones PDFium does without.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FormFillInfo
    {
        /// <summary>
        /// Set to 1, so PDFium reads the fields only up to JsPlatform and Session stays for
        /// PdfForm.Of alone.
        /// </summary>
        public int Version;
        /// <summary>
        /// Fields kept as IntPtr stay zero, as NativeMemory.AllocZeroed leaves them; each still
        /// takes its slot so the later fields keep the offsets PDFium reads.
        /// </summary>
        public IntPtr Release, Invalidate, OutputSelectedRect;
        public delegate* unmanaged[Cdecl]<FormFillInfo*, int, void> SetCursor;
        public IntPtr SetTimer, KillTimer, GetLocalTime;
        public delegate* unmanaged[Cdecl]<FormFillInfo*, void> OnChange;
        /// <summary>
        /// Answers with the loaded page for an index of the given document, or zero when PdfForm
        /// can't load it.
        /// </summary>
        public delegate* unmanaged[Cdecl]<FormFillInfo*, IntPtr, int, IntPtr> GetPage;
        public delegate* unmanaged[Cdecl]<FormFillInfo*, IntPtr, IntPtr> GetCurrentPage;
        public IntPtr GetRotation, ExecuteNamedAction, SetTextFieldFocus, DoUriAction, DoGoToAction, JsPlatform;
        public IntPtr Session;
    }

    [DllImport(Library)] public static extern int FPDF_GetFormType(IntPtr document);
    [DllImport(Library)] public static extern unsafe IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, FormFillInfo* info);
    [DllImport(Library)] public static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);
    /// <summary>
    /// The page comes first and the form second here, the reverse of the FORM_On input calls.
    /// </summary>
    [DllImport(Library)] public static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);
    [DllImport(Library)] public static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);
    /// <summary>
    /// Draws the fields with their current values onto a bitmap, in the device rectangle at startX,
    /// startY of sizeX by sizeY, turned by rotate.
    /// </summary>
    [DllImport(Library)] public static extern void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    /// <summary>
    /// Returns a field type in the order of PdfForm.FieldKind, or a negative number where no field
    /// is.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPage_HasFormFieldAtPoint(IntPtr form, IntPtr page, double x, double y);
    [DllImport(Library)] public static extern int FORM_OnMouseMove(IntPtr form, IntPtr page, int modifiers, double x, double y);
    [DllImport(Library)] public static extern int FORM_OnLButtonDown(IntPtr form, IntPtr page, int modifiers, double x, double y);
    [DllImport(Library)] public static extern int FORM_OnLButtonUp(IntPtr form, IntPtr page, int modifiers, double x, double y);
    [DllImport(Library)] public static extern int FORM_OnKeyDown(IntPtr form, IntPtr page, int keyCode, int modifiers);
    [DllImport(Library)] public static extern int FORM_OnKeyUp(IntPtr form, IntPtr page, int keyCode, int modifiers);
    [DllImport(Library)] public static extern int FORM_OnChar(IntPtr form, IntPtr page, int character, int modifiers);
    /// <summary>
    /// Returns the selection's length in bytes as UTF-16; a null buffer asks only for that length.
    /// </summary>
    [DllImport(Library)] public static extern CULong FORM_GetSelectedText(IntPtr form, IntPtr page, byte[]? buffer, CULong length);
    [DllImport(Library)] public static extern void FORM_ReplaceSelection(IntPtr form, IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Library)] public static extern int FORM_SelectAllText(IntPtr form, IntPtr page);
    [DllImport(Library)] public static extern int FORM_ForceToKillFocus(IntPtr form);
    /// <summary>
    /// A nonzero annot must be released with FPDFPage_CloseAnnot, as PdfForm.FocusedPage does.
    /// </summary>
    [DllImport(Library)] public static extern int FORM_GetFocusedAnnot(IntPtr form, out int pageIndex, out IntPtr annot);
}
