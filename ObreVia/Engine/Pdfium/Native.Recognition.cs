using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

// fpdf_edit.h and fpdfview.h: invisible text, for the words text recognition lays onto scanned pages.
internal static partial class Native
{
    // FPDFTextObj_SetTextRenderMode is declared with the text-editing functions.
    public const int TextRenderInvisible = 3;
}
