using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Pages: adding, importing, moving, turning, copying and deleting them, and their sizes.
public sealed partial class PdfDocument
{
    public void InsertBlankPage(int index, PdfSize size)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            ForgetPages();
            var page = Native.FPDFPage_New(Handle, index, size.Width, size.Height);
            if (page == 0) throw new PdfException(PdfError.PageNotAdded);
            Native.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// A page of <paramref name="size" /> points showing a picture in its own shape: JPEG bytes go in as they are,
    /// otherwise the BGRA pixels become the image.
    /// </summary>
    public void InsertImagePage(int index, PdfSize size, byte[]? jpeg, PixelBuffer? pixels)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            ForgetPages();
            var page = Native.FPDFPage_New(Handle, index, size.Width, size.Height);
            if (page == 0) throw new PdfException(PdfError.PageNotAdded);
            var image = Native.FPDFPageObj_NewImageObj(Handle);
            bool loaded = false;
            if (jpeg != null)
            {
                loaded = SetJpeg(page, image, jpeg);
            }
            else if (pixels != null)
            {
                loaded = SetPixels(page, image, pixels);
            }
            if (!loaded)
            {
                Native.FPDFPageObj_Destroy(image);
                Native.FPDF_ClosePage(page);
                Native.FPDFPage_Delete(Handle, index);
                throw new PdfException(PdfError.PictureNotRead);
            }
            // An image is drawn into the unit square; the matrix makes it as large as the page holds in its own
            // shape, centred (a page at least half an inch across is wider than a thin picture).
            Native.FPDFImageObj_GetImagePixelSize(image, out uint pixelWidth, out uint pixelHeight);
            double scale = Math.Min(size.Width / pixelWidth, size.Height / pixelHeight);
            double width = pixelWidth * scale, height = pixelHeight * scale;
            Native.FPDFImageObj_SetMatrix(image, width, 0, 0, height, (size.Width - width) / 2, (size.Height - height) / 2);
            Native.FPDFPage_InsertObject(page, image);
            Native.FPDFPage_GenerateContent(page);
            Native.FPDF_ClosePage(page);
        }
    }

    /// <summary>Makes the JPEG bytes, as they are, the picture of an image object on a page; false when PDFium refuses them.</summary>
    private static unsafe bool SetJpeg(IntPtr page, IntPtr image, byte[] jpeg)
    {
        fixed (byte* bytes = jpeg)
        {
            var access = new Native.FileAccess { Length = new CULong((nuint)jpeg.Length), GetBlock = &ReadBlock, Param = (IntPtr)bytes };
            return Native.FPDFImageObj_LoadJpegFileInline(&page, 1, image, &access) != 0;
        }
    }

    /// <summary>Makes the BGRA pixels the picture of an image object on a page; false when PDFium refuses them.</summary>
    private static unsafe bool SetPixels(IntPtr page, IntPtr image, PixelBuffer pixels)
    {
        fixed (byte* data = pixels.Data)
        {
            var bitmap = Native.FPDFBitmap_CreateEx(pixels.Width, pixels.Height, Native.BitmapBgra, (IntPtr)data, pixels.Stride);
            bool loaded = bitmap != 0 && Native.FPDFImageObj_SetBitmap(&page, 1, image, bitmap) != 0;
            if (bitmap != 0) Native.FPDFBitmap_Destroy(bitmap);
            return loaded;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int ReadBlock(IntPtr param, CULong position, byte* buffer, CULong size)
    {
        Buffer.MemoryCopy((byte*)param + position.Value, buffer, size.Value, size.Value);
        return 1;
    }

    /// <summary>Copies pages of another document (all when <paramref name="pages" /> is null) in at an index.</summary>
    public void ImportPages(PdfDocument source, IReadOnlyList<int>? pages, int index)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            ForgetPages();
            int[]? indices = pages?.ToArray();
            if (Native.FPDF_ImportPagesByIndex(Handle, source.Handle, indices, new CULong((uint)(indices?.Length ?? 0)), index) == 0)
                throw new PdfException(PdfError.PagesNotCopied);
        }
    }

    /// <summary>A new document holding copies of these pages, in this order.</summary>
    public PdfDocument Extract(IReadOnlyList<int> pages)
    {
        var extract = new PdfDocument();
        try
        {
            extract.ImportPages(this, pages, 0);
        }
        catch
        {
            extract.Dispose();
            throw;
        }
        return extract;
    }

    /// <summary>Puts copies of the pages, in order, at <paramref name="index" />.</summary>
    public void CopyPages(IReadOnlyList<int> pages, int index) => ImportPages(this, pages, index);

    /// <summary>
    /// Moves the pages, in the order given, to stand before the page now at <paramref name="index" />
    /// (<see cref="PageCount" /> for the end).
    /// </summary>
    public void MovePages(IReadOnlyList<int> pages, int index)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            ForgetPages();
            // PDFium counts the destination as if the moved pages were already gone.
            int destination = index - pages.Count(page => page < index);
            if (Native.FPDF_MovePages(Handle, [.. pages], new CULong((uint)pages.Count), destination) == 0)
                throw new PdfException(PdfError.PagesNotMoved);
        }
    }

    public void DeletePages(IReadOnlyList<int> pages)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            ForgetPages();
            foreach (int page in pages.Distinct().OrderDescending())
                Native.FPDFPage_Delete(Handle, page);
        }
    }

    /// <summary>Turns the pages by quarter turns, clockwise for positive numbers.</summary>
    public void RotatePages(IReadOnlyList<int> pages, int quarterTurns)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            foreach (int index in pages)
            {
                var page = Page(index);
                Native.FPDFPage_SetRotation(page, ((Native.FPDFPage_GetRotation(page) + quarterTurns) % 4 + 4) % 4);
            }
            ForgetPages();
        }
    }

    /// <summary>A page's size in points as shown, its rotation applied.</summary>
    public PdfSize DisplaySize(int page)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            if (Native.FPDF_GetPageSizeByIndexF(Handle, page, out var size) == 0)
                throw new ArgumentOutOfRangeException(nameof(page));
            return new(size.Width, size.Height);
        }
    }

    /// <summary>Every page's size as shown.</summary>
    public PdfSize[] DisplaySizes
    {
        get
        {
            lock (Pdfium.Pdfium.Gate)
                return [.. Enumerable.Range(0, PageCount).Select(DisplaySize)];
        }
    }

    /// <summary>How the page maps to display space; null for a page that isn't there.</summary>
    public PageGeometry? Geometry(int page)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            if (page < 0 || page >= PageCount) return null;
            var handle = Page(page);
            if (Native.FPDF_GetPageBoundingBox(handle, out var box) == 0) return null;
            return new PageGeometry(new PdfRect(box.Left, box.Bottom, box.Right - box.Left, box.Top - box.Bottom),
                Native.FPDFPage_GetRotation(handle));
        }
    }
}
