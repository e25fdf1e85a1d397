using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>
/// A PDF open in PDFium. Partial: each part of the engine adds its members in a file of its own. Every
/// member takes <see cref="Pdfium.Pdfium.Gate" />, so the page renderer's thread may use the document while
/// the UI thread does.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    private IntPtr _handle;
    // PDFium reads an opened file from this copy for as long as the document lives.
    private IntPtr _bytes;
    private bool _dropsSignatures;
    // Pages and their text stay loaded until an edit changes the page list or a page's content.
    private readonly Dictionary<int, IntPtr> _pages = [];
    private readonly Dictionary<int, IntPtr> _textPages = [];

    /// <summary>A new document without pages.</summary>
    public PdfDocument()
    {
        lock (Pdfium.Pdfium.Gate)
            _handle = Native.FPDF_CreateNewDocument();
        if (_handle == 0) throw new PdfException(PdfError.UnsupportedFeature, "PDFium made no document.");
    }

    /// <summary>
    /// Opens a file's bytes. Throws <see cref="PdfException" />: PasswordRequired when it is encrypted and the
    /// password (or none) doesn't open it, UnsupportedSecurity, or DamagedFile for bytes that are no PDF.
    /// </summary>
    public PdfDocument(byte[] data, string? password = null)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            _bytes = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, _bytes, data.Length);
            _handle = Native.FPDF_LoadMemDocument64(_bytes, (nuint)data.Length, password);
            if (_handle != 0) return;
            uint error = (uint)Native.FPDF_GetLastError().Value;
            Marshal.FreeHGlobal(_bytes);
            _bytes = 0;
            throw error switch
            {
                Native.ErrPassword => new PdfException(PdfError.PasswordRequired),
                Native.ErrSecurity => new PdfException(PdfError.UnsupportedSecurity),
                _ => new PdfException(PdfError.DamagedFile, $"PDFium could not read the file (error {error})."),
            };
        }
    }

    public int PageCount
    {
        get
        {
            lock (Pdfium.Pdfium.Gate) return Native.FPDF_GetPageCount(Handle);
        }
    }

    /// <summary>Whether the file's permissions allow printing (always, when it isn't encrypted).</summary>
    public bool AllowsPrinting
    {
        get
        {
            lock (Pdfium.Pdfium.Gate)
            {
                // A new document has no security handler and PDFium then reports no permissions.
                return Native.FPDF_GetSecurityHandlerRevision(Handle) < 0
                    || (Native.FPDF_GetDocPermissions(Handle).Value & 0x4) != 0;
            }
        }
    }

    /// <summary>
    /// The document as a complete PDF file. A signed file keeps its signed bytes, with the changes appended as an
    /// incremental update, unless an edit rewrote what its signatures cover (<see cref="DropSignatures" />).
    /// </summary>
    public unsafe byte[] Data()
    {
        lock (Pdfium.Pdfium.Gate)
        {
            int flags = !_dropsSignatures && _bytes != 0 && Native.FPDF_GetSignatureCount(Handle) > 0
                ? Native.SaveIncremental : Native.SaveNoIncremental;
            using var stream = new MemoryStream();
            var handle = GCHandle.Alloc(stream);
            try
            {
                var write = new Native.FileWrite { Version = 1, WriteBlock = &WriteBlock, Stream = GCHandle.ToIntPtr(handle) };
                if (Native.FPDF_SaveAsCopy(Handle, &write, (uint)flags) == 0)
                    throw new PdfException(PdfError.SaveFailed);
            }
            finally
            {
                handle.Free();
            }
            return stream.ToArray();
        }
    }

    /// <summary>Writes the whole file anew from now on: text, pictures or redactions were rewritten, so the
    /// signatures can't stay valid and the signed bytes must not stay in the file.</summary>
    internal void DropSignatures() => _dropsSignatures = true;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int WriteBlock(Native.FileWrite* self, byte* data, CULong size)
    {
        var stream = (MemoryStream)GCHandle.FromIntPtr(self->Stream).Target!;
        stream.Write(new ReadOnlySpan<byte>(data, checked((int)size.Value)));
        return 1;
    }

    public void Dispose()
    {
        lock (Pdfium.Pdfium.Gate)
        {
            if (_handle == 0) return;
            ForgetPages();
            CloseForm();
            Native.FPDF_CloseDocument(_handle);
            _handle = 0;
            if (_bytes != 0) Marshal.FreeHGlobal(_bytes);
            _bytes = 0;
        }
    }

    /// <summary>The native document; callers hold the gate.</summary>
    internal IntPtr Handle
    {
        get
        {
            ObjectDisposedException.ThrowIf(_handle == 0, this);
            return _handle;
        }
    }

    /// <summary>A loaded page, kept until the next <see cref="ForgetPages" />; callers hold the gate.</summary>
    internal IntPtr Page(int index)
    {
        if (_pages.TryGetValue(index, out var page)) return page;
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Native.FPDF_GetPageCount(Handle));
        page = Native.FPDF_LoadPage(Handle, index);
        if (page == 0) throw new PdfException(PdfError.DamagedFile, $"Page {index + 1} could not be read.");
        _pages[index] = page;
        PageLoaded(page);
        return page;
    }

    /// <summary>A page's text, kept like the page; callers hold the gate.</summary>
    internal IntPtr TextPage(int index)
    {
        if (_textPages.TryGetValue(index, out var text)) return text;
        text = Native.FPDFText_LoadPage(Page(index));
        if (text == 0) throw new PdfException(PdfError.DamagedFile, $"The text of page {index + 1} could not be read.");
        _textPages[index] = text;
        return text;
    }

    /// <summary>Closes the loaded pages, after an edit moved pages or changed what a page holds.</summary>
    internal void ForgetPages()
    {
        foreach (var text in _textPages.Values) Native.FPDFText_ClosePage(text);
        _textPages.Clear();
        foreach (var page in _pages.Values)
        {
            PageClosing(page);
            Native.FPDF_ClosePage(page);
        }
        _pages.Clear();
    }

    // For a form session kept in another part: told of each page loaded and before each is closed.
    partial void PageLoaded(IntPtr page);
    partial void PageClosing(IntPtr page);
}
