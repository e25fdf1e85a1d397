using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// Applying redaction marks: what lies under a mark leaves the page content for good, and the area is painted
// black. Text is taken out character by character (the rest of its line is written again where it stood),
// pictures lose the pixels under the mark, and drawings inside it are removed. Form objects under a mark are
// opened first, so what they hold is treated the same.
public sealed partial class PdfDocument
{
    /// <summary>Applies every redaction mark of the document and removes the marks; the number of areas.</summary>
    public int ApplyRedactions()
    {
        lock (Pdfium.Pdfium.Gate)
        {
            DropSignatures();
            int applied = 0;
            for (int page = 0, count = PageCount; page < count; page++)
            {
                var marks = Annotations(page).Where(annotation => annotation.Markup?.Type == Markup.Kind.Redact).ToList();
                if (marks.Count == 0) continue;
                var rects = marks.Select(mark => mark.Rect).ToList();
                foreach (var mark in Enumerable.Reverse(marks)) RemoveAnnotation(page, mark);
                Redact(page, rects);
                applied += rects.Count;
            }
            return applied;
        }
    }

    private void Redact(int page, List<PdfRect> rects)
    {
        var handle = Page(page);
        bool Covered(PdfRect box) => rects.Any(rect => rect.Intersects(box));
        if (OpenForms(handle, Covered))
        {
            // The page is read again, so its text knows the objects in their new place.
            Native.FPDFPage_GenerateContent(handle);
            ForgetPages();
            handle = Page(page);
        }

        // Characters under a mark, by the text object they belong to.
        var text = TextPage(page);
        var hit = new Dictionary<IntPtr, List<int>>();
        for (int i = 0, n = Native.FPDFText_CountChars(text); i < n; i++)
        {
            Native.FPDFText_GetCharBox(text, i, out double left, out double right, out double bottom, out double top);
            var middle = new PdfPoint((left + right) / 2, (bottom + top) / 2);
            var owner = Native.FPDFText_GetTextObject(text, i);
            if (owner == 0) continue;
            if (!hit.TryGetValue(owner, out var chars)) hit[owner] = chars = [];
            chars.Add(rects.Any(rect => rect.Contains(middle)) ? -1 - i : i);
        }

        var remove = new List<IntPtr>();
        var add = new List<IntPtr>();
        for (int i = 0, n = Native.FPDFPage_CountObjects(handle); i < n; i++)
        {
            var item = Native.FPDFPage_GetObject(handle, i);
            Native.FPDFPageObj_GetBounds(item, out float l, out float b, out float r, out float t);
            var bounds = new PdfRect(l, b, r - l, t - b);
            switch (Native.FPDFPageObj_GetType(item))
            {
            case Native.ObjText when hit.TryGetValue(item, out var chars) && chars.Any(c => c < 0):
                remove.Add(item);
                add.AddRange(Rewrite(text, item, chars));
                break;
            case Native.ObjImage when Covered(bounds):
                Blacken(handle, item, rects);
                break;
            case Native.ObjPath or Native.ObjForm when rects.Any(rect => rect.Inset(-1, -1).Contains(bounds)):
                remove.Add(item);
                break;
            }
        }
        foreach (var item in remove)
        {
            Native.FPDFPage_RemoveObject(handle, item);
            Native.FPDFPageObj_Destroy(item);
        }
        foreach (var item in add) Native.FPDFPage_InsertObject(handle, item);
        foreach (var rect in rects)
        {
            var box = Native.FPDFPageObj_CreateNewPath((float)rect.MinX, (float)rect.MinY);
            Native.FPDFPath_LineTo(box, (float)rect.MaxX, (float)rect.MinY);
            Native.FPDFPath_LineTo(box, (float)rect.MaxX, (float)rect.MaxY);
            Native.FPDFPath_LineTo(box, (float)rect.MinX, (float)rect.MaxY);
            Native.FPDFPath_Close(box);
            Native.FPDFPageObj_SetFillColor(box, 0, 0, 0, 255);
            Native.FPDFPath_SetDrawMode(box, 1, 0);
            Native.FPDFPage_InsertObject(handle, box);
        }
        Native.FPDFPage_GenerateContent(handle);
        ForgetPages();
    }

    /// <summary>Puts what each form object under a mark holds onto the page in its place, at any depth, so that
    /// its text, pictures and drawings are redacted like the page's own; true when any was opened.</summary>
    private static bool OpenForms(IntPtr page, Func<PdfRect, bool> covered)
    {
        bool opened = false;
        for (int i = 0; i < Native.FPDFPage_CountObjects(page); i++)
        {
            var form = Native.FPDFPage_GetObject(page, i);
            Native.FPDFPageObj_GetBounds(form, out float l, out float b, out float r, out float t);
            if (Native.FPDFPageObj_GetType(form) != Native.ObjForm || !covered(new PdfRect(l, b, r - l, t - b))) continue;
            Native.FPDFPageObj_GetMatrix(form, out var matrix);
            int at = i;
            while (Native.FPDFFormObj_CountObjects(form) > 0)
            {
                var item = Native.FPDFFormObj_GetObject(form, new CULong(0));
                Native.FPDFFormObj_RemoveObject(form, item);
                Native.FPDFPageObj_TransformF(item, matrix);
                Native.FPDFPage_InsertObjectAtIndex(page, item, (nuint)at++);
            }
            Native.FPDFPage_RemoveObject(page, form);
            Native.FPDFPageObj_Destroy(form);
            i--; // what it held is looked at next: a form inside it opens too
            opened = true;
        }
        return opened;
    }

    /// <summary>The characters of a text object that stay, as new text objects in its font, one a run, each
    /// starting where its first character stood.</summary>
    private List<IntPtr> Rewrite(IntPtr textPage, IntPtr item, List<int> chars)
    {
        var made = new List<IntPtr>();
        var font = Native.FPDFTextObj_GetFont(item);
        Native.FPDFTextObj_GetFontSize(item, out float size);
        Native.FPDFPageObj_GetMatrix(item, out var matrix);
        Native.FPDFPageObj_GetFillColor(item, out uint r, out uint g, out uint b, out uint a);
        // The matrix scales the font size; the run's own origin replaces its offset.
        var run = new List<int>();
        void Flush()
        {
            var kept = new string(run.SelectMany(i => char.ConvertFromUtf32((int)Native.FPDFText_GetUnicode(textPage, i))).ToArray());
            if (kept.Trim().Length > 0)
            {
                Native.FPDFText_GetCharOrigin(textPage, run[0], out double x, out double y);
                var piece = Native.FPDFPageObj_CreateTextObj(Handle, font, size);
                Native.FPDFText_SetText(piece, kept);
                Native.FPDFPageObj_SetFillColor(piece, r, g, b, a);
                Native.FPDFPageObj_SetMatrix(piece, matrix with { E = (float)x, F = (float)y });
                made.Add(piece);
            }
            run.Clear();
        }
        foreach (int c in chars)
        {
            if (c < 0) Flush();
            else run.Add(c);
        }
        Flush();
        return made;
    }

    /// <summary>Paints black the pixels of a picture that lie under the marks, in the picture itself.</summary>
    private unsafe void Blacken(IntPtr page, IntPtr image, List<PdfRect> rects)
    {
        var bitmap = Native.FPDFImageObj_GetBitmap(image);
        if (bitmap == 0) return;
        try
        {
            int width = Native.FPDFBitmap_GetWidth(bitmap), height = Native.FPDFBitmap_GetHeight(bitmap);
            int stride = Native.FPDFBitmap_GetStride(bitmap), bytes = BytesPerPixel(bitmap);
            Native.FPDFPageObj_GetMatrix(image, out var m);
            // The picture fills the unit square that its matrix maps onto the page; its first row is at the top.
            double det = m.A * m.D - m.B * m.C;
            if (Math.Abs(det) < 1e-9) return;
            var row = (byte*)Native.FPDFBitmap_GetBuffer(bitmap);
            for (int y = 0; y < height; y++, row += stride)
                for (int x = 0; x < width; x++)
                {
                    double u = (x + 0.5) / width, v = 1 - (y + 0.5) / height;
                    var point = new PdfPoint(m.A * u + m.C * v + m.E, m.B * u + m.D * v + m.F);
                    if (rects.Any(rect => rect.Contains(point)))
                        new Span<byte>(row + x * bytes, bytes).Clear();
                }
            var pages = stackalloc IntPtr[1];
            pages[0] = page;
            Native.FPDFImageObj_SetBitmap(pages, 1, image, bitmap);
        }
        finally
        {
            Native.FPDFBitmap_Destroy(bitmap);
        }
    }

    /// <summary>The bytes a pixel of a PDFium bitmap takes: grey, BGR, or BGR with a fourth byte.</summary>
    private static int BytesPerPixel(IntPtr bitmap) => Native.FPDFBitmap_GetFormat(bitmap) switch { 1 => 1, 2 => 3, _ => 4 };
}
