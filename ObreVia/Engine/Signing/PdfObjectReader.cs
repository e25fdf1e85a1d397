/*
 * Reads objects out of a PDF for signing, with no rendering library involved. The constructor
 * finds the last startxref and follows the cross-reference sections from newest to oldest through
 * Prev. It fills _xref first-come, so each object number keeps its newest location, and the first
 * section read becomes Trailer. Get parses an object on first request and caches it in _objects,
 * either at its file offset or out of a decoded object stream. The Lexer does the parsing and
 * calls back into Resolve when a stream's Length is a reference, so lookups can nest.
 */
namespace ObreVia.Engine.Signing;

using System.Globalization;
using System.IO.Compression;
using System.Text;

/// <summary>Just enough of a PDF reader for signing: the cross-reference chain (tables and streams),
/// object streams and the plain object syntax. Dictionaries are keyed by name without the slash,
/// strings come as bytes, integers as long.</summary>
internal sealed class PdfObjectReader
{
    /// <summary>
    /// An indirect reference "n g R". Get finds objects by Number alone.
    /// </summary>
    public sealed record Ref(int Number, int Generation);

    /// <summary>
    /// Wraps a name so it can't be mistaken for text or a keyword; the slash is gone and #xx
    /// escapes are already decoded.
    /// </summary>
    public sealed record Name(string Value);

    /// <summary>A stream with its data as stored, still encoded.</summary>
    public sealed record Stream(Dictionary<string, object?> Dictionary, byte[] Data);

    readonly byte[] _data;
    // Kind 1: at Offset in the file; kind 2: entry Index of object stream number Offset.
    readonly Dictionary<int, (int Kind, long Offset, int Index)> _xref = [];
    /// <summary>
    /// Parsed objects by number, holding null for objects that could not be found or are still
    /// being read.
    /// </summary>
    readonly Dictionary<int, object?> _objects = [];

    public PdfObjectReader(byte[] data)
    {
        _data = data;
        // Latin-1 maps each byte to one char, so a string index into the tail is a byte offset
        // from the tail's start. The tail is at most the last 2048 bytes.
        var tail = Encoding.Latin1.GetString(data, Math.Max(0, data.Length - 2048), Math.Min(2048, data.Length));
        var at = tail.LastIndexOf("startxref", StringComparison.Ordinal);
        if (at < 0)
        {
            throw new FormatException("No startxref.");
        }

        // The tail starts at data.Length - tail.Length, and adding at plus the 9 letters of
        // startxref lands just after the keyword. E.g. in a 5000-byte file the tail starts at
        // 2952; with the keyword at 100, reading starts at 3061.
        var lexer = new Lexer(data, data.Length - tail.Length + at + 9, this);
        StartXref = long.Parse(lexer.Word(), CultureInfo.InvariantCulture);
        var seen = new HashSet<long>();
        // seen stops a Prev chain that points back to an offset already read.
        for (long offset = StartXref; offset >= 0 && seen.Add(offset);)
        {
            var section = ReadSection(offset);
            // Only the first section read, the newest, sets Trailer and UsesXrefStream.
            if (Trailer is null)
            {
                Trailer = section;
                // Only a cross-reference stream's dictionary has a W entry.
                UsesXrefStream = section.ContainsKey("W");
            }

            // A missing or non-integer Prev ends the chain.
            offset = section.GetValueOrDefault("Prev") is long prev ? prev : -1;
        }
    }

    /// <summary>The newest trailer (or cross-reference stream dictionary).</summary>
    public Dictionary<string, object?> Trailer { get; } = null!;

    /// <summary>Where the newest cross-reference section starts.</summary>
    public long StartXref { get; }

    /// <summary>Whether the newest section is a cross-reference stream; an update then writes one too.</summary>
    public bool UsesXrefStream { get; }

    /// <summary>
    /// This throws when the trailer has no Size.
    /// </summary>
    public int Size => (int)(long)Trailer["Size"]!;

    public Ref CatalogRef => (Ref)Trailer["Root"]!;

    public Dictionary<string, object?> Catalog => Dictionary(CatalogRef)!;

    /// <summary>The object a reference names, or the value itself when it is no reference.</summary>
    public object? Resolve(object? value) => value is Ref r ? Get(r.Number) : value;

    /// <summary>
    /// A stream yields its dictionary; any value that is neither a dictionary nor a stream gives
    /// null.
    /// </summary>
    public Dictionary<string, object?>? Dictionary(object? value) => Resolve(value) switch
    {
        Dictionary<string, object?> dictionary => dictionary,
        Stream stream => stream.Dictionary,
        _ => null
    };

    public object? Get(int number)
    {
        if (_objects.TryGetValue(number, out var known))
        {
            return known;
        }

        // Storing null first means a nested Get for the same number returns null instead of
        // recursing forever. An example is a stream whose Length points back into an object being
        // read.
        _objects[number] = null; // a reference loop reads as null
        object? value = null;
        // An unknown number leaves entry at its default, Kind 0, so neither branch runs and the
        // object reads as null.
        if (_xref.TryGetValue(number, out var entry) && entry.Kind == 1)
        {
            var lexer = new Lexer(_data, (int)entry.Offset, this);
            lexer.Word();
            lexer.Word();
            lexer.Word(); // "n g obj"
            value = lexer.Object();
        }
        else if (entry.Kind == 2 && Get((int)entry.Offset) is Stream objects)
        {
            // An object stream begins with N pairs of object number and offset; the offsets count
            // from First in the decoded data.
            var data = Decode(objects);
            var lexer = new Lexer(data, 0, this);
            var first = (long)objects.Dictionary["First"]!;
            var offsets = new Dictionary<long, long>();
            for (var i = 0L; i < (long)objects.Dictionary["N"]!; i++)
            {
                offsets[(long)lexer.Object()!] = (long)lexer.Object()!;
            }

            // E.g. with First 20 and a pair "9 15", object 9 is parsed at byte 35. A number the
            // header doesn't list throws KeyNotFoundException.
            value = new Lexer(data, (int)(first + offsets[number]), this).Object();
        }

        // The object stream itself is cached through its own Get, but its data is decoded again
        // for every object taken from it.
        return _objects[number] = value;
    }

    /// <summary>The page object of a zero-based page index, found through the page tree.</summary>
    public Ref PageRef(int index)
    {
        // Starts at the catalog's Pages root and descends, taking away from index the pages in
        // each kid it passes.
        var node = (Ref)Catalog["Pages"]!;
        var seen = new HashSet<Ref>();
        // seen stops the walk if Kids loop back to a node already visited.
        while (seen.Add(node))
        {
            var dictionary = Dictionary(node)!;
            if (dictionary.GetValueOrDefault("Kids") is not List<object?> kids)
            {
                // A node without Kids is a page, and it is the answer only when index has come
                // down to 0.
                if (index == 0)
                {
                    return node;
                }

                break;
            }

            Ref? next = null;
            // Kids that are not references are passed over without being counted.
            foreach (var kid in kids.OfType<Ref>())
            {
                // A kid without Kids counts as one page, and an inner node counts as its Count.
                // E.g. with kids [page, node with Count 3] and index 2: the page brings index to
                // 1, then 1 < 3 picks the node with index 1.
                var count = Dictionary(kid)?.GetValueOrDefault("Kids") is null ? 1
                    : (long)Resolve(Dictionary(kid)!["Count"])!;
                if (index < count)
                {
                    next = kid;
                    break;
                }

                index -= (int)count;
            }

            if (next is null)
            {
                break;
            }

            node = next;
        }

        // Reached when index is past the last page or the walk finds no kid to go into.
        throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>A stream's data with its Flate filter and PNG predictor undone.</summary>
    public static byte[] Decode(Stream stream)
    {
        var filter = stream.Dictionary.GetValueOrDefault("Filter");
        // A one-element filter array is treated as that single filter; longer arrays fail the
        // check below and throw.
        if (filter is List<object?> { Count: 1 } one)
        {
            filter = one[0];
        }

        if (filter is null)
        {
            // With no filter, the stored array itself is returned.
            return stream.Data;
        }

        if (filter is not Name { Value: "FlateDecode" })
        {
            throw new NotSupportedException("Filter " + filter);
        }

        using var inflated = new MemoryStream();
        // ZLibStream reads the zlib header that FlateDecode data begins with.
        using (var zlib = new ZLibStream(new MemoryStream(stream.Data), CompressionMode.Decompress))
        {
            zlib.CopyTo(inflated);
        }

        var data = inflated.ToArray();
        var parameters = stream.Dictionary.GetValueOrDefault("DecodeParms") switch
        {
            List<object?> list => list.FirstOrDefault() as Dictionary<string, object?>,
            var single => single as Dictionary<string, object?>
        };
        // Predictors below 10, or none at all, leave the inflated bytes as they are.
        if (parameters?.GetValueOrDefault("Predictor") is not long predictor || predictor < 10)
        {
            return data;
        }

        // PNG rows: a filter byte, then the row; xref and object streams use one byte a sample.
        var columns = (int)(parameters.GetValueOrDefault("Columns") as long? ?? 1);
        // Each row is one filter byte plus Columns bytes, and a partial row at the end is dropped.
        // E.g. Columns 5 over 24 bytes gives 4 rows of 5.
        var rows = data.Length / (columns + 1);
        var output = new byte[rows * columns];
        for (var row = 0; row < rows; row++)
        {
            var type = data[row * (columns + 1)];
            for (var i = 0; i < columns; i++)
            {
                int raw = data[row * (columns + 1) + 1 + i];
                int left = i > 0 ? output[row * columns + i - 1] : 0;
                int up = row > 0 ? output[(row - 1) * columns + i] : 0;
                int corner = i > 0 && row > 0 ? output[(row - 1) * columns + i - 1] : 0;
                // These are the PNG filters: 1 Sub, 2 Up, 3 Average, 4 Paeth. Type 0 or any other
                // type adds nothing.
                var estimate = type switch
                {
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, corner),
                    _ => 0
                };
                // The byte cast keeps the sum modulo 256, as the PNG filters expect.
                output[row * columns + i] = (byte)(raw + estimate);
            }
        }

        return output;
    }

    /// <summary>
    /// Picks whichever of left, up and corner lies nearest to left + up - corner, preferring left
    /// and then up on ties. E.g. for left 10, up 20, corner 15, p is 15, so corner wins at distance
    /// 0.
    /// </summary>
    static int Paeth(int left, int up, int corner)
    {
        var p = left + up - corner;
        int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - corner);
        return pa <= pb && pa <= pc ? left : pb <= pc ? up : corner;
    }

    Dictionary<string, object?> ReadSection(long offset)
    {
        var lexer = new Lexer(_data, (int)offset, this);
        // A classic table begins with the keyword xref; anything else is read as a cross-reference
        // stream object.
        if (lexer.Word() == "xref")
        {
            for (var word = lexer.Word(); word != "trailer"; word = lexer.Word())
            {
                // Each subsection is a first number and a count, followed by count entries of
                // offset, generation and n or f.
                var first = int.Parse(word, CultureInfo.InvariantCulture);
                var count = int.Parse(lexer.Word(), CultureInfo.InvariantCulture);
                for (var i = 0; i < count; i++)
                {
                    var at = long.Parse(lexer.Word(), CultureInfo.InvariantCulture);
                    lexer.Word();
                    // Free (f) entries are skipped, and TryAdd keeps any entry already filled by a
                    // newer section.
                    if (lexer.Word() == "n")
                    {
                        _xref.TryAdd(first + i, (1, at, 0));
                    }
                }
            }

            var trailer = (Dictionary<string, object?>)lexer.Object()!;
            // A trailer may also point to a cross-reference stream; reading that stream after the
            // table lets the table's entries win, and its dictionary is not used.
            if (trailer.GetValueOrDefault("XRefStm") is long hidden)
            {
                ReadSection(hidden);
            }

            return trailer;
        }

        // A cross-reference stream: "n g obj << /Type /XRef ... >> stream".
        lexer = new Lexer(_data, (int)offset, this);
        lexer.Word();
        lexer.Word();
        lexer.Word();
        var stream = (Stream)lexer.Object()!;
        var dictionary = stream.Dictionary;
        // W gives the byte width of each entry's three fields. Index lists pairs of first number
        // and count, and by default it is one run from 0 to Size.
        var widths = ((List<object?>)dictionary["W"]!).Select(w => (int)(long)w!).ToArray();
        var index = (dictionary.GetValueOrDefault("Index") as List<object?>)?.Select(n => (long)n!).ToArray()
            ?? [0, (long)dictionary["Size"]!];
        var data = Decode(stream);
        var position = 0;
        // Reads width bytes big-endian from data. A width of 0 means the field is absent and its
        // default applies: 1 for the type, 0 for the others. E.g. W [1 2 1] and bytes 01 00 2A 00
        // give type 1 at offset 42, generation 0.
        long Field(int width, long fallback)
        {
            if (width == 0)
            {
                return fallback;
            }

            long value = 0;
            for (var i = 0; i < width; i++)
            {
                value = value << 8 | data[position++];
            }

            return value;
        }

        for (var pair = 0; pair + 1 < index.Length; pair += 2)
        {
            // The position check stops at the end of the decoded data even if Index promises more
            // entries.
            for (var i = 0; i < index[pair + 1] && position < data.Length; i++)
            {
                var type = Field(widths[0], 1);
                var second = Field(widths[1], 0);
                var third = Field(widths[2], 0);
                // For type 1, second is a file offset; for type 2, second is the object stream's
                // number and third the index within it. Free entries (type 0) are skipped.
                if (type is 1 or 2)
                {
                    _xref.TryAdd((int)(index[pair] + i), ((int)type, second, (int)third));
                }
            }
        }

        return dictionary;
    }

    /// <summary>Reads tokens and objects from a buffer.</summary>
    sealed class Lexer(byte[] data, int position, PdfObjectReader reader)
    {
        /// <summary>
        /// The index of the next unread byte, which every read advances.
        /// </summary>
        int _position = position;

        /// <summary>
        /// These are PDF's six whitespace bytes: NUL, tab, LF, FF, CR and space.
        /// </summary>
        static bool IsSpace(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;

        static bool IsDelimiter(byte c) => c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'['
            or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

        void SkipSpace()
        {
            while (_position < data.Length)
            {
                // A % comment runs to the end of the line and counts as space.
                if (data[_position] == '%')
                {
                    while (_position < data.Length && data[_position] is not (10 or 13))
                    {
                        _position++;
                    }
                }
                else if (IsSpace(data[_position]))
                {
                    _position++;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads one run of regular bytes. It throws when the next byte is a delimiter, so it
        /// returns keywords and numbers only.
        /// </summary>
        public string Word()
        {
            SkipSpace();
            var start = _position;
            while (_position < data.Length && !IsSpace(data[_position]) && !IsDelimiter(data[_position]))
            {
                _position++;
            }

            if (start == _position)
            {
                throw new FormatException("Unexpected byte at " + start);
            }

            return Encoding.Latin1.GetString(data, start, _position - start);
        }

        public object? Object()
        {
            SkipSpace();
            // Indexing past the end throws, so truncated input ends in an
            // IndexOutOfRangeException.
            switch (data[_position])
            {
                case (byte)'/':
                    _position++;
                    return new Name(NameText());
                case (byte)'(':
                    return Literal();
                case (byte)'[':
                    _position++;
                    var list = new List<object?>();
                    for (SkipSpace(); data[_position] != ']'; SkipSpace())
                    {
                        list.Add(Object());
                    }

                    _position++;
                    return list;
                case (byte)'<' when data[_position + 1] == '<':
                    _position += 2;
                    var dictionary = new Dictionary<string, object?>();
                    for (SkipSpace(); data[_position] != '>'; SkipSpace())
                    {
                        // The slash is skipped without a check, so every key is taken to be a
                        // name.
                        _position++; // the key's slash
                        var key = NameText();
                        dictionary[key] = Object();
                    }

                    // Skips the closing >>; a stream keyword after it turns the dictionary into a
                    // Stream.
                    _position += 2;
                    return StreamAfter(dictionary) ?? (object)dictionary;
                case (byte)'<':
                    return Hex();
            }

            var word = Word();
            switch (word)
            {
                case "true":
                    return true;
                case "false":
                    return false;
                case "null":
                    return null;
            }

            // An integer may start a reference, so the next two tokens are checked. "12 0 R" gives
            // Ref(12, 0), while in "[1 2]" the byte after 2 is ] and position goes back, leaving 1
            // and 2 as numbers.
            if (long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
            {
                // "n g R" is a reference.
                var back = _position;
                SkipSpace();
                if (_position < data.Length && char.IsAsciiDigit((char)data[_position])
                    && int.TryParse(Word(), CultureInfo.InvariantCulture, out var generation))
                {
                    SkipSpace();
                    if (_position < data.Length && data[_position] == 'R')
                    {
                        _position++;
                        return new Ref((int)number, generation);
                    }
                }

                _position = back;
                return number;
            }

            // Anything else must be a real number, and an unknown word throws FormatException
            // here.
            return double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        Stream? StreamAfter(Dictionary<string, object?> dictionary)
        {
            var back = _position;
            SkipSpace();
            // Compares the next six bytes with the keyword; without it the dictionary stands alone
            // and position is restored.
            if (_position + 6 > data.Length || Encoding.Latin1.GetString(data, _position, 6) != "stream")
            {
                _position = back;
                return null;
            }

            _position += 6;
            // The keyword is followed by CRLF or LF, and a lone CR is skipped as well.
            if (data[_position] == '\r')
            {
                _position++;
            }

            if (data[_position] == '\n')
            {
                _position++;
            }

            // Length may be an indirect reference, resolved through the reader; this is the nested
            // Get the placeholder in Get guards against. The data is cut by Length, not found by
            // searching for endstream.
            var length = (int)(long)reader.Resolve(dictionary["Length"])!;
            var bytes = data.AsSpan(_position, length).ToArray();
            _position += length;
            return new Stream(dictionary, bytes);
        }

        string NameText()
        {
            var bytes = new List<byte>();
            while (_position < data.Length && !IsSpace(data[_position]) && !IsDelimiter(data[_position]))
            {
                // #xx is a hex escape, so /A#20B reads as "A B".
                if (data[_position] == '#' && _position + 2 < data.Length)
                {
                    bytes.Add(Convert.ToByte(Encoding.Latin1.GetString(data, _position + 1, 2), 16));
                    _position += 3;
                }
                else
                {
                    bytes.Add(data[_position++]);
                }
            }

            return Encoding.Latin1.GetString(bytes.ToArray());
        }

        byte[] Hex()
        {
            // Non-hex bytes such as spaces are dropped, and an odd count gets a trailing 0, so
            // <901FA> reads as 90 1F A0.
            var end = Array.IndexOf(data, (byte)'>', _position);
            var digits = new StringBuilder();
            foreach (var c in data.AsSpan(_position + 1, end - _position - 1))
            {
                if (Uri.IsHexDigit((char)c))
                {
                    digits.Append((char)c);
                }
            }

            if (digits.Length % 2 == 1)
            {
                digits.Append('0');
            }

            _position = end + 1;
            return Convert.FromHexString(digits.ToString());
        }

        byte[] Literal()
        {
            var bytes = new List<byte>();
            var depth = 0;
            for (_position++; ; _position++)
            {
                var c = data[_position];
                // Unescaped parentheses must balance: a ) closes the string only at depth 0;
                // otherwise depth drops by one and the ) is kept as a byte.
                if (c == ')' && depth-- == 0)
                {
                    _position++;
                    return bytes.ToArray();
                }

                if (c == '(')
                {
                    depth++;
                }

                if (c != '\\')
                {
                    bytes.Add(c);
                    continue;
                }

                // Known escapes become their control bytes, and a backslash before a line end
                // joins the lines and adds nothing. Up to three octal digits give one byte, and
                // any other character stands for itself, as with \( or \\.
                c = data[++_position];
                switch (c)
                {
                    case (byte)'n': bytes.Add(10); break;
                    case (byte)'r': bytes.Add(13); break;
                    case (byte)'t': bytes.Add(9); break;
                    case (byte)'b': bytes.Add(8); break;
                    case (byte)'f': bytes.Add(12); break;
                    // A CR or CRLF after a backslash is a line continuation.
                    case 13:
                        if (data[_position + 1] == 10)
                        {
                            _position++;
                        }

                        break;
                    case 10:
                        break;
                    case >= (byte)'0' and <= (byte)'7':
                        var value = 0;
                        for (var n = 0; n < 3 && data[_position] is >= (byte)'0' and <= (byte)'7'; n++)
                        {
                            value = value * 8 + data[_position++] - '0';
                        }

                        // The digit loop leaves position after the last digit, so stepping back
                        // one lets the for loop's increment land there. E.g. \101 gives byte 65.
                        _position--;
                        bytes.Add((byte)value);
                        break;
                    default:
                        bytes.Add(c);
                        break;
                }
            }
        }
    }
}
