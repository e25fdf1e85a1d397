using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Text;

namespace ObreVia.Engine;

// Editing a page's own text in place: its paragraphs recovered from the page's text objects, and one
// paragraph's objects replaced by new ones holding the new text. Points and rects are in page space.
public sealed partial class PdfDocument
{
    /// <summary>One text object of a page as read: where it stands, what it says and how it is drawn.</summary>
    private sealed record Piece(int Index, string Text, double X, double Y, double Right, PdfRect Bounds,
        double Size, Native.Matrix Matrix, float RawSize, Rgba Color, int Mode, IntPtr Font, TextEditProblem? Problem);

    /// <summary>The paragraphs of a page's own text, top to bottom.</summary>
    public IReadOnlyList<TextBlock> TextBlocks(int page)
    {
        lock (Pdfium.Pdfium.Gate) return Blocks(Pieces(page));
    }

    /// <summary>The paragraph drawn at a point of the page, if any.</summary>
    public TextBlock? TextBlockAt(int page, PdfPoint point) =>
        TextBlocks(page).FirstOrDefault(block => block.Bounds.Inset(-2, -2).Contains(point));

    /// <summary>The font program the block's text is embedded with; null when its font isn't embedded.</summary>
    public byte[]? FontData(int page, TextBlock block)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var pieces = Pieces(page).Where(piece => block.Objects.Contains(piece.Index)).ToList();
            if (pieces.Count == 0) return null;
            var font = Main(pieces).Font;
            if (font == 0 || Native.FPDFFont_GetIsEmbedded(font) != 1) return null;
            if (Native.FPDFFont_GetFontData(font, null, 0, out nuint length) == 0 || length == 0) return null;
            var data = new byte[length];
            return Native.FPDFFont_GetFontData(font, data, length, out _) != 0 ? data : null;
        }
    }

    /// <summary>
    /// Rewrites the block with <paramref name="text" /> (\n starts a new line): wrapped to the block's width,
    /// aligned as it was, from its first baseline down at its line spacing, in its own font where that font has
    /// every character, else in the bundled font of the same family and style. Throws
    /// <see cref="TextEditException" /> when the block can't be edited or the page no longer holds it as read.
    /// </summary>
    public unsafe void ReplaceText(int page, TextBlock block, string text)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var pieces = Pieces(page);
            var current = Blocks(pieces).FirstOrDefault(b => b.Objects.SequenceEqual(block.Objects) && b.Text == block.Text)
                ?? throw new TextEditException(TextEditProblem.PageChanged);
            if (current.Problem is { } problem) throw new TextEditException(problem);
            var main = Main(pieces.Where(piece => block.Objects.Contains(piece.Index)));
            DropSignatures();
            var handle = Page(page);
            var old = block.Objects.Select(index => Native.FPDFPage_GetObject(handle, index)).ToList();
            IntPtr bundled = 0;
            try
            {
                if (Place(handle, current, main, main.Font, text) is null)
                {
                    bundled = LoadFont(FontLibrary.Font(current.Style.Family, current.Style.Bold, current.Style.Italic));
                    if (bundled == 0) throw new TextEditException(TextEditProblem.NotDrawn);
                    _ = Place(handle, current, main, bundled, text) ?? throw new TextEditException(TextEditProblem.UnsupportedCharacters);
                }
                foreach (var gone in old)
                {
                    Native.FPDFPage_RemoveObject(handle, gone);
                    Native.FPDFPageObj_Destroy(gone);
                }
                if (Native.FPDFPage_GenerateContent(handle) == 0) throw new TextEditException(TextEditProblem.NotDrawn);
            }
            finally
            {
                if (bundled != 0) Native.FPDFFont_Close(bundled);
                ForgetPages();
            }
        }
    }

    /// <summary>
    /// Puts the new text on the page in the font, just above the block's objects, and reads it back; when the
    /// page reads other text (the font lacks a character) the new objects are taken off again and null returned.
    /// </summary>
    private List<IntPtr>? Place(IntPtr handle, TextBlock block, Piece main, IntPtr font, string text)
    {
        double scale = main.Matrix.A;
        double Measure(string s) => s.Sum(c => Native.FPDFFont_GetGlyphWidth(font, c, main.RawSize, out float w) != 0 ? w : 0) * scale;
        double right = block.Lines.Max(line => line.Origin.X + line.Width);
        double left = Math.Min(block.LeftEdge, block.Lines[0].Origin.X);
        var (r, g, b, a) = block.Color.Bytes;
        var placed = new List<(IntPtr Object, string Text)>();
        int row = 0;
        foreach (var paragraph in text.Split('\n'))
        {
            var lines = new List<string>();
            string line = "";
            foreach (var word in paragraph.Split(' '))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                double start = row + lines.Count == 0 ? block.Lines[0].Origin.X : block.LeftEdge;
                if (line.Length > 0 && Measure(longer) > right - start + 0.5)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = longer;
            }
            lines.Add(line);
            for (int i = 0; i < lines.Count; i++, row++)
            {
                double y = block.Lines[0].Origin.Y - row * block.LineSpacing;
                double start = row == 0 ? block.Lines[0].Origin.X : block.LeftEdge;
                double width = Measure(lines[i]);
                // A justified line but the paragraph's last is set word by word across the width.
                var runs = block.Alignment switch
                {
                    TextBlock.TextAlignment.Right => [(lines[i], right - width)],
                    TextBlock.TextAlignment.Center => [(lines[i], (left + right - width) / 2)],
                    TextBlock.TextAlignment.Justify when i < lines.Count - 1 => Spread(lines[i], start, right, Measure),
                    _ => new List<(string Text, double X)> { (lines[i], start) }
                };
                foreach (var (run, x) in runs.Where(run => run.Text.Length > 0))
                {
                    var obj = Native.FPDFPageObj_CreateTextObj(Handle, font, main.RawSize);
                    Native.FPDFText_SetText(obj, run);
                    Native.FPDFPageObj_SetFillColor(obj, r, g, b, a);
                    Native.FPDFTextObj_SetTextRenderMode(obj, main.Mode);
                    Native.FPDFPageObj_Transform(obj, main.Matrix.A, 0, 0, main.Matrix.D, x, y);
                    Native.FPDFPage_InsertObjectAtIndex(handle, obj, (nuint)(block.Objects[^1] + 1 + placed.Count));
                    placed.Add((obj, run));
                }
            }
        }
        var textPage = Native.FPDFText_LoadPage(handle);
        bool same = textPage != 0 && placed.All(p => ObjectText(p.Object, textPage).Trim() == p.Text.Trim());
        if (textPage != 0) Native.FPDFText_ClosePage(textPage);
        if (same) return placed.Select(p => p.Object).ToList();
        foreach (var (obj, _) in placed)
        {
            Native.FPDFPage_RemoveObject(handle, obj);
            Native.FPDFPageObj_Destroy(obj);
        }
        return null;
    }

    /// <summary>A justified line's words, spread so the first starts at the left and the last ends at the right.</summary>
    private static List<(string Text, double X)> Spread(string line, double left, double right, Func<string, double> measure)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2) return [(line, left)];
        double gap = (right - left - words.Sum(measure)) / (words.Length - 1);
        var runs = new List<(string, double)>();
        double x = left;
        foreach (var word in words)
        {
            runs.Add((word, x));
            x += measure(word) + gap;
        }
        return runs;
    }

    /// <summary>The page's text objects that say something, with what the paragraphs need of them.</summary>
    private List<Piece> Pieces(int page)
    {
        var handle = Page(page);
        var textPage = TextPage(page);
        var pieces = new List<Piece>();
        int count = Native.FPDFPage_CountObjects(handle);
        for (int index = 0; index < count; index++)
        {
            var obj = Native.FPDFPage_GetObject(handle, index);
            if (Native.FPDFPageObj_GetType(obj) != Native.ObjText) continue;
            string text = ObjectText(obj, textPage);
            if (text.Trim().Length == 0) continue;
            Native.FPDFPageObj_GetMatrix(obj, out var m);
            Native.FPDFTextObj_GetFontSize(obj, out float raw);
            Native.FPDFPageObj_GetBounds(obj, out float l, out float bottom, out float r, out float top);
            Native.FPDFPageObj_GetFillColor(obj, out uint red, out uint green, out uint blue, out uint alpha);
            double scale = Math.Sqrt(m.A * m.A + m.B * m.B);
            int mode = Native.FPDFTextObj_GetTextRenderMode(obj);
            TextEditProblem? problem = mode switch
            {
                Native.RenderInvisible => TextEditProblem.Invisible,
                Native.RenderStroke => TextEditProblem.InGraphic,
                > Native.RenderInvisible => TextEditProblem.ClipsContent,
                _ when Math.Abs(m.B) > scale * 1e-3 || Math.Abs(m.C) > scale * 1e-3 || m.A <= 0 || m.D <= 0 => TextEditProblem.Angled,
                _ when text.Contains('\uFFFD') || text.Any(c => c < ' ' && c != '\t') => TextEditProblem.NoUnicode,
                _ => null
            };
            pieces.Add(new Piece(index, text, m.E, m.F, r, new PdfRect(l, bottom, r - l, top - bottom), raw * scale, m, raw,
                Rgba.FromBytes(red, green, blue, alpha), mode, Native.FPDFTextObj_GetFont(obj), problem));
        }
        return pieces;
    }

    /// <summary>
    /// Pieces on one baseline close together make a line; lines of one size below each other at an even
    /// spacing, overlapping sideways, make a paragraph; a bulleted line starts one.
    /// </summary>
    private static List<TextBlock> Blocks(List<Piece> pieces)
    {
        var lines = new List<List<Piece>>();
        foreach (var piece in pieces.OrderByDescending(p => Math.Round(p.Y, 1)).ThenBy(p => p.X))
        {
            var line = lines.LastOrDefault(l => Math.Abs(l[^1].Y - piece.Y) < 0.2 * piece.Size
                && piece.X - l[^1].Right < 1.5 * piece.Size && piece.X > l[^1].X);
            if (line is null) lines.Add([piece]);
            else line.Add(piece);
        }
        var paragraphs = new List<List<List<Piece>>>();
        foreach (var line in lines)
        {
            var head = line[0];
            var paragraph = paragraphs.FirstOrDefault(p =>
            {
                var above = p[^1];
                double size = Main(above).Size, dy = above[0].Y - head.Y;
                bool spaced = p.Count < 2 || Math.Abs(dy - (p[^2][0].Y - above[0].Y)) < 0.15 * size;
                return Math.Abs(Main(line).Size - size) < 0.1 * size && dy > 0.9 * size && dy < 1.6 * size && spaced
                    && !"•◦▪‣".Contains(head.Text.Trim()[0])
                    && head.X < above[^1].Right && line[^1].Right > above[0].X;
            });
            if (paragraph is null) paragraphs.Add([line]);
            else paragraph.Add(line);
        }
        return paragraphs.Select(Block).ToList();
    }

    /// <summary>The piece that says the most: its font, size and colour stand for the line or block (not a bullet's).</summary>
    private static Piece Main(IEnumerable<Piece> pieces) => pieces.MaxBy(piece => piece.Text.Trim().Length)!;

    private static TextBlock Block(List<List<Piece>> rows)
    {
        var all = rows.SelectMany(row => row).ToList();
        var main = Main(all);
        double size = main.Size, tolerance = 0.15 * size;
        var lines = rows.Select(row => new TextBlock.Line(LineText(row), new PdfPoint(row[0].X, row[0].Y), row[^1].Right - row[0].X)).ToList();
        bool Even(IEnumerable<double> values) => values.Max() - values.Min() < tolerance;
        var alignment = TextBlock.TextAlignment.Left;
        if (lines.Count > 1)
        {
            // The first line may be indented where two more lines show the left edge; justified lines but the
            // last end together, which takes two of them.
            bool lefts = Even(lines.Select(l => l.Origin.X))
                || lines.Count > 2 && Even(lines.Skip(1).Select(l => l.Origin.X)) && lines[0].Origin.X > lines[1].Origin.X;
            if (lefts && lines.Count > 2 && Even(lines.SkipLast(1).Select(l => l.Origin.X + l.Width)))
                alignment = TextBlock.TextAlignment.Justify;
            else if (!lefts && Even(lines.Select(l => l.Origin.X + l.Width))) alignment = TextBlock.TextAlignment.Right;
            else if (!lefts && Even(lines.Select(l => l.Origin.X + l.Width / 2))) alignment = TextBlock.TextAlignment.Center;
        }
        return new TextBlock(string.Join(" ", lines.Select(l => l.Text)), lines, main.Color, alignment, size,
            lines.Count > 1 ? lines.Skip(1).Min(l => l.Origin.X) : lines[0].Origin.X,
            lines.Count > 1 ? (lines[0].Origin.Y - lines[^1].Origin.Y) / (lines.Count - 1) : 1.2 * size,
            all.Select(p => p.Bounds).Aggregate((x, y) => x.Union(y)), Style(main.Font),
            all.Select(p => p.Problem).FirstOrDefault(p => p is not null))
        {
            Objects = all.Select(p => p.Index).Order().ToList()
        };
    }

    /// <summary>A line's pieces joined, with a space where the gap between two is wider than a narrow space.</summary>
    private static string LineText(List<Piece> row)
    {
        var text = new StringBuilder(row[0].Text.Trim());
        for (int i = 1; i < row.Count; i++)
        {
            if (row[i].X - row[i - 1].Right > 0.15 * row[i].Size) text.Append(' ');
            text.Append(row[i].Text.Trim());
        }
        return text.ToString();
    }

    /// <summary>The bundled face nearest the font: its family from the name and flags, bold and italic as it says.</summary>
    private static TextBlock.TextStyle Style(IntPtr font)
    {
        var name = "";
        nuint length = Native.FPDFFont_GetBaseFontName(font, null, 0);
        if (length > 1)
        {
            var buffer = new byte[length];
            Native.FPDFFont_GetBaseFontName(font, buffer, length);
            name = Encoding.UTF8.GetString(buffer, 0, (int)length - 1);
        }
        int flags = Native.FPDFFont_GetFlags(font);
        bool bold = Native.FPDFFont_GetWeight(font) >= 600 || name.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Black", StringComparison.OrdinalIgnoreCase);
        bool italic = Native.FPDFFont_GetItalicAngle(font, out int angle) != 0 && angle != 0
            || name.Contains("Ital", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        return new TextBlock.TextStyle(FontLibrary.Nearest(name, flags), bold, italic);
    }

    /// <summary>What a text object says, as the page's text reads it.</summary>
    private static string ObjectText(IntPtr obj, IntPtr textPage) =>
        Utf16((buffer, length) => Native.FPDFTextObj_GetText(obj, textPage, buffer, length)) ?? "";
}
