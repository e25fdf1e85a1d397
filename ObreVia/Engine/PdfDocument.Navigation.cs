using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// What a document offers to find one's way: page labels, the outline and links.
public sealed partial class PdfDocument
{
    /// <summary>The page's label as the file gives it ("iv", "A-3"), or null when it gives none.</summary>
    public string? PageLabel(int page)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var label = Utf16((buffer, length) => Native.FPDF_GetPageLabel(Handle, page, buffer, length));
            return string.IsNullOrEmpty(label) ? null : label;
        }
    }

    /// <summary>The document's outline (bookmarks), empty when it has none.</summary>
    public IReadOnlyList<OutlineItem> Outline
    {
        get
        {
            lock (Pdfium.Pdfium.Gate) return Entries(0, [], 0);
        }
    }

    private List<OutlineItem> Entries(IntPtr parent, HashSet<IntPtr> seen, int depth)
    {
        var entries = new List<OutlineItem>();
        // A damaged outline may loop back on itself or nest without end.
        if (depth > 64) return entries;
        for (var item = Native.FPDFBookmark_GetFirstChild(Handle, parent); item != 0 && seen.Add(item);
             item = Native.FPDFBookmark_GetNextSibling(Handle, item))
        {
            string title = Utf16((buffer, length) => Native.FPDFBookmark_GetTitle(item, buffer, length)) ?? "";
            var dest = Native.FPDFBookmark_GetDest(Handle, item);
            if (dest == 0 && Native.FPDFBookmark_GetAction(item) is var action and not 0
                && (uint)Native.FPDFAction_GetType(action).Value == Native.ActionGoTo)
                dest = Native.FPDFAction_GetDest(Handle, action);
            entries.Add(new OutlineItem(title, PageOf(dest), Entries(item, seen, depth + 1)));
        }
        return entries;
    }

    /// <summary>The link at a point in page space, or null.</summary>
    public PdfLink? Link(int page, PdfPoint point)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var link = Native.FPDFLink_GetLinkAtPoint(Page(page), point.X, point.Y);
            if (link == 0) return null;
            var dest = Native.FPDFLink_GetDest(Handle, link);
            if (dest != 0) return new PdfLink(PageOf(dest), null);
            var action = Native.FPDFLink_GetAction(link);
            if (action == 0) return new PdfLink(null, null);
            switch ((uint)Native.FPDFAction_GetType(action).Value)
            {
                case Native.ActionGoTo:
                    return new PdfLink(PageOf(Native.FPDFAction_GetDest(Handle, action)), null);
                case Native.ActionUri:
                    int length = (int)Native.FPDFAction_GetURIPath(Handle, action, null, default).Value;
                    var bytes = new byte[Math.Max(length, 1)];
                    Native.FPDFAction_GetURIPath(Handle, action, bytes, new CULong((uint)bytes.Length));
                    return new PdfLink(null, Encoding.UTF8.GetString(bytes).TrimEnd('\0'));
                default:
                    return new PdfLink(null, null);
            }
        }
    }

    private int? PageOf(IntPtr dest) =>
        dest != 0 && Native.FPDFDest_GetDestPageIndex(Handle, dest) is var index and >= 0 ? index : null;

    /// <summary>A UTF-16LE string from a PDFium getter that reports the byte length it needs.</summary>
    internal static string? Utf16(Func<byte[]?, CULong, CULong> get)
    {
        int length = (int)get(null, default).Value;
        if (length <= 2) return length == 0 ? null : "";
        var buffer = new byte[length];
        get(buffer, new CULong((uint)length));
        return Encoding.Unicode.GetString(buffer, 0, length - 2);
    }
}
