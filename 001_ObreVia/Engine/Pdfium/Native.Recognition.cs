using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

// fpdf_edit.h and fpdfview.h: invisible text, for the words text recognition lays onto scanned pages.
internal static partial class Native
{
    public const int TextRenderInvisible = 3;

    [DllImport(Library)] public static extern int FPDFTextObj_SetTextRenderMode(IntPtr text, int renderMode);
}
