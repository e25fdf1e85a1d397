using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

internal static unsafe partial class Native
{
    // fpdf_text.h
    [DllImport(Library)] public static extern int FPDFText_GetText(IntPtr textPage, int startIndex, int count, ushort* result);
}
