namespace ObreVia.Engine.Pdfium;

/// <summary>
/// The one gate into PDFium. The library is not thread-safe and the page renderer calls the engine from
/// its own thread, so every native call runs while holding <see cref="Gate" />; touching the gate
/// initialises the library, once.
/// </summary>
public static class Pdfium
{
    internal static readonly Lock Gate = new();

    static Pdfium() => Native.FPDF_InitLibrary();

    /// <summary>
    /// Runs an engine call from the UI thread without waiting: false when another thread holds the library
    /// (a render in progress) or the call fails with a <see cref="PdfException" />, so the caller keeps
    /// what it had.
    /// </summary>
    public static bool TryRun<T>(Func<T?> action, out T? result)
    {
        result = default;
        if (!Gate.TryEnter()) return false;
        try
        {
            result = action();
            return true;
        }
        catch (PdfException)
        {
            return false;
        }
        finally
        {
            Gate.Exit();
        }
    }
}
