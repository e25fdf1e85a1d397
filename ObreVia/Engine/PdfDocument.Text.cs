using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Page text: drawing lines of it, finding it, and where its characters are. Points and rects are in page space.
public sealed partial class PdfDocument
{
    /// <summary>A line of text with its left edge and baseline at <paramref name="Origin" />, in page space.</summary>
    public sealed record TextLine(string Text, PdfPoint Origin, double Size, bool Bold = false);

    /// <summary>
    /// Draws the lines in black Helvetica (bold where asked), without wrapping, and straight black rules. With
    /// <paramref name="fonts" /> (a TrueType program, regular or bold) the text is drawn in that font, embedded,
    /// so it may hold any character the font has.
    /// </summary>
    public void Draw(int page, IEnumerable<TextLine> lines, (PdfPoint Start, PdfPoint End)[]? rules = null,
        Func<bool, byte[]>? fonts = null)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = Page(page);
            var regular = fonts is null ? Native.FPDFText_LoadStandardFont(Handle, "Helvetica") : LoadFont(fonts(false));
            var bold = fonts is null ? Native.FPDFText_LoadStandardFont(Handle, "Helvetica-Bold") : LoadFont(fonts(true));
            try
            {
                foreach (var line in lines)
                {
                    if (line.Text.Length == 0) continue;
                    var text = Native.FPDFPageObj_CreateTextObj(Handle, line.Bold ? bold : regular, (float)line.Size);
                    Native.FPDFText_SetText(text, line.Text);
                    Native.FPDFPageObj_SetFillColor(text, 0, 0, 0, 255);
                    Native.FPDFPageObj_Transform(text, 1, 0, 0, 1, line.Origin.X, line.Origin.Y);
                    Native.FPDFPage_InsertObject(handle, text);
                }
                foreach (var (start, end) in rules ?? [])
                {
                    var path = Native.FPDFPageObj_CreateNewPath((float)start.X, (float)start.Y);
                    Native.FPDFPath_LineTo(path, (float)end.X, (float)end.Y);
                    Native.FPDFPageObj_SetStrokeColor(path, 0, 0, 0, 255);
                    Native.FPDFPageObj_SetStrokeWidth(path, 0.75f);
                    Native.FPDFPath_SetDrawMode(path, 0, 1);
                    Native.FPDFPage_InsertObject(handle, path);
                }
                Native.FPDFPage_GenerateContent(handle);
            }
            finally
            {
                Native.FPDFFont_Close(regular);
                Native.FPDFFont_Close(bold);
                ForgetPages();
            }
        }
    }

    private unsafe IntPtr LoadFont(byte[] program)
    {
        fixed (byte* data = program) return Native.FPDFText_LoadFont(Handle, data, (uint)program.Length, Native.FontTrueType, 1);
    }

    public int CharacterCount(int page)
    {
        lock (Pdfium.Pdfium.Gate) return Native.FPDFText_CountChars(TextPage(page));
    }

    /// <summary>Where the text occurs in a page's text, in order.</summary>
    public IReadOnlyList<CharRange> Search(string text, int page = 0, bool matchCase = false, bool wholeWords = false)
    {
        var found = new List<CharRange>();
        if (text.Length == 0) return found;
        lock (Pdfium.Pdfium.Gate)
        {
            uint flags = (matchCase ? Native.FindMatchCase : 0) | (wholeWords ? Native.FindWholeWord : 0);
            var search = Native.FPDFText_FindStart(TextPage(page), text, new CULong(flags), 0);
            if (search == 0) return found;
            try
            {
                while (Native.FPDFText_FindNext(search) != 0)
                    found.Add(new CharRange(Native.FPDFText_GetSchResultIndex(search), Native.FPDFText_GetSchCount(search)));
            }
            finally
            {
                Native.FPDFText_FindClose(search);
            }
        }
        return found;
    }

    /// <summary>The rectangles the characters of a range cover, one a run of a line.</summary>
    public List<PdfRect> TextRects(int page, CharRange range)
    {
        var rects = new List<PdfRect>();
        if (range.IsEmpty) return rects;
        lock (Pdfium.Pdfium.Gate)
        {
            var text = TextPage(page);
            int count = Native.FPDFText_CountRects(text, range.Start, range.Length);
            for (int i = 0; i < count; i++)
            {
                if (Native.FPDFText_GetRect(text, i, out double left, out double top, out double right, out double bottom) != 0)
                    rects.Add(new PdfRect(left, bottom, right - left, top - bottom));
            }
        }
        return rects;
    }

    /// <summary>The character at a point, within <paramref name="tolerance" /> points; null when none is.</summary>
    public int? CharacterIndex(int page, PdfPoint point, double tolerance)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            int index = Native.FPDFText_GetCharIndexAtPos(TextPage(page), point.X, point.Y, tolerance, tolerance);
            return index >= 0 ? index : null;
        }
    }

    /// <summary>The character nearest a point anywhere on the page; null when the page has no text.</summary>
    public int? NearestCharacterIndex(int page, PdfPoint point)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var box = Geometry(page)?.Box ?? PdfRect.Null;
            if (box.IsNull) return null;
            // A tolerance as wide as the page takes in every character, and PDFium picks the closest.
            double reach = box.Width + box.Height + Math.Abs(point.X - box.MidX) + Math.Abs(point.Y - box.MidY);
            return CharacterIndex(page, point, reach);
        }
    }
}
