/*
 * Builds a TrueType font file that a PDF can embed, from glyph outlines keyed by code point. Make
 * sorts the code points and numbers their glyphs from 1, with glyph 0 left empty. It turns each
 * outline into quadratic contours through Contours and Quadratics, then writes glyf, loca and the
 * metric tables. Cmap and Names build the character map and the name table, and Sfnt joins every
 * table behind a directory and sets the whole-file checksum. Each table is written with the
 * big-endian Table writer, and the code-to-glyph map is returned so callers can encode their text.
 */
using System.Buffers.Binary;
using System.Text;

namespace ObreVia.Engine.Fonts;

/// <summary>
/// Packs glyph outlines into a TrueType font program a PDF can embed, for text no standard font draws.
/// TrueType outlines are quadratic, so each cubic curve is split into quadratic pieces close to it.
/// </summary>
public static class OutlineFont
{
    /// <summary>One character's outline (y up from the baseline) and advance, in font units.</summary>
    public sealed record Glyph(VectorPath Outline, double Advance);

    /// <summary>
    /// The font file for the glyphs, keyed by code point, and the glyph number each code point got (glyph 0
    /// is the empty .notdef).
    /// </summary>
    public static (byte[] bytes, Dictionary<int, int> glyphIds) Make(string familyName, int ascent, int descent,
        Dictionary<int, Glyph> glyphs, int unitsPerEm)
    {
        // Sorting gives glyph ids in code order, so both cmap formats list their entries in
        // ascending code order; codes 0x41 and 0x1F600 get ids 1 and 2.
        var codes = glyphs.Keys.Order().ToList();
        var glyphIds = codes.Select((code, index) => (code, index)).ToDictionary(c => c.code, c => c.index + 1);
        // Slot 0 is the .notdef glyph, with no contours and an advance of half an em (500 for 1000
        // units).
        var outlines = new List<List<List<(short X, short Y, bool On)>>> { new() };
        var advances = new List<int> { unitsPerEm / 2 };
        foreach (var code in codes)
        {
            outlines.Add(Contours(glyphs[code].Outline));
            advances.Add((int)Math.Round(glyphs[code].Advance));
        }

        // glyf and loca (long offsets), with each glyph's box for head, hmtx and hhea.
        var glyf = new Table();
        var loca = new Table();
        var boxes = new List<(short XMin, short YMin, short XMax, short YMax)>();
        int maxPoints = 0, maxContours = 0;
        foreach (var contours in outlines)
        {
            // Each glyph's loca entry is its start in glyf. An empty glyph gets the same offset as
            // the next one, which gives it zero length.
            loca.U32((uint)glyf.Length);
            var points = contours.SelectMany(c => c).ToList();
            if (points.Count == 0)
            {
                boxes.Add(default);
                continue;
            }
            var box = ((short)points.Min(p => p.X), (short)points.Min(p => p.Y), (short)points.Max(p => p.X), (short)points.Max(p => p.Y));
            boxes.Add(box);
            maxPoints = Math.Max(maxPoints, points.Count);
            maxContours = Math.Max(maxContours, contours.Count);
            glyf.I16((short)contours.Count).I16(box.Item1).I16(box.Item2).I16(box.Item3).I16(box.Item4);
            int end = -1;
            // Each end point is the running index of a contour's last point: contours of 4 and 3
            // points give 3 and 6.
            foreach (var contour in contours) glyf.U16((ushort)(end += contour.Count));
            glyf.U16(0); // no instructions
            // Only the on-curve bit is set, so every coordinate below is a full signed 16-bit
            // value.
            foreach (var p in points) glyf.U8((byte)(p.On ? 1 : 0));
            short last = 0;
            // Coordinates are stored as deltas from the previous point, starting from 0: x values
            // 100, 150, 120 are written as 100, 50, -30.
            foreach (var p in points) { glyf.I16((short)(p.X - last)); last = p.X; }
            last = 0;
            foreach (var p in points) { glyf.I16((short)(p.Y - last)); last = p.Y; }
            glyf.Align();
        }
        // The closing loca entry marks where the last glyph ends, so each glyph's length is the
        // next entry minus its own.
        loca.U32((uint)glyf.Length);

        // Only glyphs with outlines count toward the font box. With none, DefaultIfEmpty gives one
        // zero box, so Min and Max have something to read.
        var inked = boxes.Where((b, i) => outlines[i].Count > 0).DefaultIfEmpty().ToList();
        short xMin = inked.Min(b => b.XMin), yMin = inked.Min(b => b.YMin), xMax = inked.Max(b => b.XMax), yMax = inked.Max(b => b.YMax);

        // The third 32-bit field, the checksum adjustment, starts at 0 so Sfnt can fill it in
        // later. The 1 near the end selects long loca offsets, matching the 32-bit loca entries.
        var head = new Table().U32(0x00010000).U32(0x00010000).U32(0).U32(0x5F0F3CF5).U16(0x000B).U16((ushort)unitsPerEm)
            .U32(0).U32(0).U32(0).U32(0).I16(xMin).I16(yMin).I16(xMax).I16(yMax)
            .U16(0).U16(8).I16(2).I16(1).I16(0);
        // The last field counts every glyph, so each glyph has its own advance and bearing pair in
        // hmtx.
        var hhea = new Table().U32(0x00010000).I16((short)ascent).I16((short)descent).I16(0)
            .U16((ushort)advances.Max()).I16(boxes.Min(b => b.XMin)).I16(0).I16(xMax)
            .I16(1).I16(0).I16(0).I16(0).I16(0).I16(0).I16(0).I16(0).U16((ushort)advances.Count);
        var maxp = new Table().U32(0x00010000).U16((ushort)advances.Count).U16((ushort)maxPoints).U16((ushort)maxContours)
            .U16(0).U16(0).U16(2).U16(0).U16(0).U16(0).U16(0).U16(0).U16(0).U16(0).U16(0);
        var hmtx = new Table();
        // Each glyph's left side bearing is its box's XMin; empty glyphs get 0.
        for (int i = 0; i < advances.Count; i++) hmtx.U16((ushort)advances[i]).I16(boxes[i].XMin);

        // Only codes below 0xFFFF go into format 4, since 0xFFFF closes its last segment.
        var bmp = codes.Where(c => c < 0xFFFF).ToList();
        // With no glyphs, the first and last characters default to the space; larger codes are
        // clamped to fit the 16-bit fields.
        int first = codes.Count > 0 ? codes[0] : 0x20, lastCode = codes.Count > 0 ? codes[^1] : 0x20;
        // The average width includes .notdef, so advances is never empty. The win descent is
        // written as -descent, which expects a descent at or below zero.
        var os2 = new Table().U16(4).I16((short)(advances.Sum() / advances.Count)).U16(400).U16(5).U16(0)
            .I16(650).I16(600).I16(0).I16(75).I16(650).I16(600).I16(0).I16(350).I16(50).I16(250).I16(0)
            .Bytes(new byte[10]).U32(0).U32(0).U32(0).U32(0).Bytes("NONE"u8.ToArray()).U16(0x40)
            .U16((ushort)Math.Min(first, 0xFFFF)).U16((ushort)Math.Min(lastCode, 0xFFFF))
            .I16((short)ascent).I16((short)descent).I16(0).U16((ushort)ascent).U16((ushort)-descent).U32(1).U32(0)
            .I16(0).I16(0).U16(0).U16(0x20).U16(1);
        // Version 3 of post stores no glyph names.
        var post = new Table().U32(0x00030000).U32(0).I16(-100).I16(50).U32(0).U32(0).U32(0).U32(0).U32(0);

        return (Sfnt(new()
        {
            ["OS/2"] = os2, ["cmap"] = Cmap(bmp, codes, glyphIds), ["glyf"] = glyf, ["head"] = head, ["hhea"] = hhea,
            ["hmtx"] = hmtx, ["loca"] = loca, ["maxp"] = maxp, ["name"] = Names(familyName), ["post"] = post,
        }), glyphIds);
    }

    /// <summary>The outline as TrueType contours in whole font units: points on the curve and quadratic controls.</summary>
    private static List<List<(short X, short Y, bool On)>> Contours(VectorPath path)
    {
        var contours = new List<List<(short X, short Y, bool On)>>();
        List<(short X, short Y, bool On)>? contour = null;
        PdfPoint start = default, at = default;
        (short, short, bool) Point(PdfPoint p, bool on) => ((short)Math.Round(p.X), (short)Math.Round(p.Y), on);
        // Contours of one point or none are dropped.
        void Close()
        {
            // A contour closes by itself; a last point back on the first one would be a zero-length edge.
            if (contour is { Count: > 1 } && contour[^1] == contour[0]) contour.RemoveAt(contour.Count - 1);
            if (contour is { Count: > 1 }) contours.Add(contour);
            contour = null;
        }
        foreach (var element in path.Elements)
        {
            switch (element.Type)
            {
            case PathElement.Kind.MoveTo:
                Close();
                contour = [Point(element.P1, true)];
                start = at = element.P1;
                break;
            // Lines and curves before any MoveTo, or after a ClosePath with no new MoveTo, are
            // skipped because no contour is open.
            case PathElement.Kind.LineTo when contour is not null:
                contour.Add(Point(element.P1, true));
                at = element.P1;
                break;
            case PathElement.Kind.CurveTo when contour is not null:
                // Each quadratic piece adds an off-curve control followed by its on-curve end.
                foreach (var (control, end) in Quadratics(at, element.P1, element.P2, element.P3, 0))
                {
                    contour.Add(Point(control, false));
                    contour.Add(Point(end, true));
                }
                at = element.P3;
                break;
            case PathElement.Kind.ClosePath:
                Close();
                at = start;
                break;
            }
        }
        // This closes a path that ends without a ClosePath.
        Close();
        return contours;
    }

    /// <summary>
    /// Quadratic pieces for a cubic curve. A cubic raised from a quadratic (what TrueType glyphs give) comes
    /// back as that one quadratic; any other is halved until each half is within a quarter unit.
    /// </summary>
    private static IEnumerable<(PdfPoint Control, PdfPoint End)> Quadratics(PdfPoint p0, PdfPoint c1, PdfPoint c2, PdfPoint p3, int depth)
    {
        // The control averages the points each end's control extends to, (3c1 − p0)/2 and (3c2 −
        // p3)/2. For a cubic raised from a quadratic with control q, both of these equal q.
        var control = new PdfPoint((3 * (c1.X + c2.X) - p0.X - p3.X) / 4, (3 * (c1.Y + c2.Y) - p0.Y - p3.Y) / 4);
        // The distance between the cubic and its best quadratic is at most √3/36 times this.
        double error = Math.Sqrt(Square(p3.X - 3 * c2.X + 3 * c1.X - p0.X) + Square(p3.Y - 3 * c2.Y + 3 * c1.Y - p0.Y)) * Math.Sqrt(3) / 36;
        // For a raised quadratic the error term is zero, so it returns as one piece. The depth
        // limit caps any cubic at 16 pieces.
        if (error <= 0.25 || depth >= 4)
        {
            yield return (control, p3);
            yield break;
        }
        // de Casteljau at t = ½.
        PdfPoint Mid(PdfPoint a, PdfPoint b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        PdfPoint a1 = Mid(p0, c1), m = Mid(c1, c2), b2 = Mid(c2, p3), a2 = Mid(a1, m), b1 = Mid(m, b2), middle = Mid(a2, b1);
        foreach (var piece in Quadratics(p0, a1, a2, middle, depth + 1)) yield return piece;
        foreach (var piece in Quadratics(middle, b1, b2, p3, depth + 1)) yield return piece;
    }

    private static double Square(double value) => value * value;

    /// <summary>Unicode maps: format 4 for the basic plane and format 12 for every code point, one entry each.</summary>
    private static Table Cmap(List<int> bmp, List<int> codes, Dictionary<int, int> glyphIds)
    {
        // One segment per code, plus the closing 0xFFFF segment. The length is a 16-byte header
        // plus four 2-byte arrays per segment.
        int segments = bmp.Count + 1;
        var format4 = new Table().U16(4).U16((ushort)(16 + segments * 8)).U16(0).U16((ushort)(segments * 2));
        int power = 1, log = 0;
        // Power becomes the largest power of two not above the segment count: 4 segments give 4,
        // so searchRange is 8, entrySelector 2 and rangeShift 0.
        while (power * 2 <= segments) { power *= 2; log++; }
        format4.U16((ushort)(power * 2)).U16((ushort)log).U16((ushort)(segments * 2 - power * 2));
        foreach (var code in bmp) format4.U16((ushort)code);
        format4.U16(0xFFFF).U16(0);
        foreach (var code in bmp) format4.U16((ushort)code);
        format4.U16(0xFFFF);
        // Each delta is glyph minus code; readers add it modulo 65536. For code 0xE000 and glyph
        // 2, the short cast wraps to 8194, and 57344 + 8194 wraps back to 2.
        foreach (var code in bmp) format4.I16((short)(glyphIds[code] - code));
        // A delta of 1 maps the closing 0xFFFF to glyph 0.
        format4.U16(1);
        for (int i = 0; i < segments; i++) format4.U16(0); // no idRangeOffset: the deltas map every code

        var format12 = new Table().U16(12).U16(0).U32((uint)(16 + codes.Count * 12)).U32(0).U32((uint)codes.Count);
        foreach (var code in codes) format12.U32((uint)code).U32((uint)code).U32((uint)glyphIds[code]);

        // Version 0 with two Windows records: Unicode BMP (3,1) at offset 20, which follows the
        // 4-byte header and two 8-byte records, and full Unicode (3,10) right after format 4.
        var cmap = new Table().U16(0).U16(2).U16(3).U16(1).U32(20).U16(3).U16(10).U32((uint)(20 + format4.Length));
        return cmap.Bytes(format4.ToArray()).Bytes(format12.ToArray());
    }

    /// <summary>Family, style, full and PostScript names, in the Windows Unicode records.</summary>
    private static Table Names(string familyName)
    {
        // The PostScript name keeps printable ASCII without spaces or the listed delimiters: "My
        // Font (x)" becomes "MyFontx".
        string postScript = new string(familyName.Where(c => c is > ' ' and < '\x7F' and not ('[' or ']' or '(' or ')' or '{' or '}' or '<' or '>' or '/' or '%')).ToArray());
        (int Id, string Text)[] names = [(1, familyName), (2, "Regular"), (4, familyName), (6, postScript.Length > 0 ? postScript : "Outlines")];
        var strings = new Table();
        // String storage begins after the 6-byte header and 12 bytes per record.
        var name = new Table().U16(0).U16((ushort)names.Length).U16((ushort)(6 + names.Length * 12));
        foreach (var (id, text) in names)
        {
            var bytes = Encoding.BigEndianUnicode.GetBytes(text);
            // Each record's offset is where its text starts in the string storage built up
            // alongside it.
            name.U16(3).U16(1).U16(0x409).U16((ushort)id).U16((ushort)bytes.Length).U16((ushort)strings.Length);
            strings.Bytes(bytes);
        }
        return name.Bytes(strings.ToArray());
    }

    /// <summary>The table directory and the tables, each four-byte aligned, with head's whole-file checksum set.</summary>
    private static byte[] Sfnt(SortedDictionary<string, Table> tables)
    {
        // With 10 tables, power is 8, so searchRange is 128, entrySelector 3 and rangeShift 32.
        int count = tables.Count, power = 1, log = 0;
        while (power * 2 <= count) { power *= 2; log++; }
        var file = new Table().U32(0x00010000).U16((ushort)count).U16((ushort)(power * 16)).U16((ushort)log).U16((ushort)(count * 16 - power * 16));
        // Table data starts after the 12-byte header and a 16-byte record per table.
        int offset = 12 + count * 16, headAt = 0;
        // The directory and data loops use the same ordinal order, with "OS/2" before the
        // lowercase tags, so each recorded offset matches where Align puts its table.
        foreach (var (tag, table) in tables.OrderBy(t => t.Key, StringComparer.Ordinal))
        {
            var data = table.ToArray();
            if (tag == "head") headAt = offset;
            file.Bytes(Encoding.ASCII.GetBytes(tag)).U32(Checksum(data)).U32((uint)offset).U32((uint)data.Length);
            // The offset moves on by the length padded to four bytes, as Align pads in the next
            // loop.
            offset += (data.Length + 3) & ~3;
        }
        foreach (var (_, table) in tables.OrderBy(t => t.Key, StringComparer.Ordinal)) file.Bytes(table.ToArray()).Align();
        var bytes = file.ToArray();
        // The head table's checksum adjustment, 8 bytes in, was still 0 when the directory
        // checksum and the file sum were taken.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(headAt + 8), 0xB1B0AFBA - Checksum(bytes));
        return bytes;
    }

    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint word = 0;
            // Bytes are read as big-endian 32-bit words, with a short tail padded with zeros.
            for (int j = 0; j < 4; j++) word = word << 8 | (i + j < data.Length ? data[i + j] : 0u);
            sum += word;
        }
        return sum;
    }

    /// <summary>A big-endian byte writer for the tables.</summary>
    private sealed class Table
    {
        private readonly MemoryStream _stream = new();

        /// <summary>
        /// Callers read Length as the next write's offset, for loca entries and the cmap and name
        /// offsets.
        /// </summary>
        public int Length => (int)_stream.Length;

        public Table U8(byte value)
        {
            _stream.WriteByte(value);
            return this;
        }

        public Table U16(ushort value) => Bytes([(byte)(value >> 8), (byte)value]);

        public Table I16(short value) => U16((ushort)value);

        public Table U32(uint value) => Bytes([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);

        public Table Bytes(byte[] bytes)
        {
            _stream.Write(bytes);
            return this;
        }

        public Table Align()
        {
            while (_stream.Length % 4 != 0) _stream.WriteByte(0);
            return this;
        }

        public byte[] ToArray() => _stream.ToArray();
    }
}
