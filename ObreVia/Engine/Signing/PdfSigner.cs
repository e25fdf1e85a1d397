/*
 * Signs a PDF by appending an incremental update after the untouched original bytes. The update
 * holds a signature dictionary with placeholder /ByteRange and /Contents, a merged
 * field-and-widget, an optional form XObject appearance, the rewritten page or annotations array,
 * the form or catalog, and a new cross-reference section chained through /Prev. Begin records each
 * new object's offset in a shared map that WriteCrossReference later turns into the xref, so every
 * object must be written before that call. Once the file is complete in memory, the byte range is
 * patched in place, and a detached CMS over everything except the hex contents is written into the
 * reserved room.
 */
namespace ObreVia.Engine.Signing;

using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ref = PdfObjectReader.Ref;
using Name = PdfObjectReader.Name;

/// <summary>Certificate signatures: a self-signed certificate to sign with, and signing a PDF as an
/// incremental update, so every earlier signature keeps covering the bytes it covered.</summary>
public static class PdfSigner
{
    /// <summary>
    /// Attribute type under which Cms attaches the timestamp authority's token to the signer info
    /// as an unsigned attribute.
    /// </summary>
    internal const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";

    /// <summary>A self-signed certificate for signing documents, its private key exportable as PKCS#12.</summary>
    public static X509Certificate2 MakeSelfSignedCertificate(string name, string email, string organization,
        string department, int years)
    {
        // The common name is always set; email, organization and department are added only when
        // non-empty, so an empty string leaves that attribute out of the subject.
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(name);
        if (email.Length > 0)
        {
            subject.AddEmailAddress(email);
        }

        if (organization.Length > 0)
        {
            subject.AddOrganizationName(organization);
        }

        if (department.Length > 0)
        {
            subject.AddOrganizationalUnitName(department);
        }

        // A 3072-bit RSA key, used with SHA-256 and PKCS#1 v1.5 padding; it is disposed when the
        // method returns, after the export below has carried it into the PKCS#12 blob.
        using var key = RSA.Create(3072);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Key usage is critical and limited to digital signature and non-repudiation.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.4"), new Oid("1.3.6.1.5.5.7.3.36")], critical: false));
        // The subject key identifier is derived from the request's public key.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // Validity starts five minutes in the past, so a verifier whose clock runs slightly behind
        // does not see a certificate that is not yet valid; it ends `years` years after now.
        using var made = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(years));
        // A round trip through PKCS#12 gives a key every platform lets export again.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The random password exists only inside this method; the returned certificate is loaded
        // from the exported bytes and does not depend on `made`, which is disposed here.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx, password), password,
            X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Signs the PDF with the certificate and returns the signed file: the original bytes followed by an
    /// update that adds a signature field on the page, visible in <paramref name="rect"/> with the
    /// appearance, or invisible when no rectangle is given.
    /// </summary>
    /// <param name="chain">Certificates to embed besides the signer's, to help build its path.</param>
    /// <param name="page">Zero-based index of the page the field belongs to.</param>
    /// <param name="rect">Where the field shows, in page space (PDF units, y up).</param>
    /// <param name="appearance">What the field shows, sized as the rectangle is shown (turned with the page).</param>
    /// <param name="timestamp">Given an RFC 3161 request, returns the authority's response; null for no timestamp.</param>
    public static byte[] Sign(byte[] pdf, X509Certificate2 certificate, IReadOnlyList<X509Certificate2> chain,
        int page, PdfRect? rect, SignatureAppearance? appearance, string reason, string location,
        DateTimeOffset time, Func<byte[], byte[]>? timestamp)
    {
        // The reader parses the existing file; its Size gives the first free object number and its
        // StartXref gives the previous section for /Prev.
        var reader = new PdfObjectReader(pdf);
        if (reader.Trailer.ContainsKey("Encrypt"))
        {
            // The update's strings would have to be encrypted with the file's key, which this writer can't.
            throw new PdfException(PdfError.UnsupportedSecurity, "An encrypted document can't be signed.");
        }

        var output = new MemoryStream();
        output.Write(pdf);
        // Makes the first appended object header start on a line of its own; an empty input gets
        // no newline.
        if (pdf.Length > 0 && pdf[^1] is not (10 or 13))
        {
            Ascii(output, "\n");
        }

        // Keyed by object number and sorted, so WriteCrossReference emits entries in ascending
        // order; writing the same object twice keeps only the later offset.
        var offsets = new SortedDictionary<int, (long Offset, int Generation)>();
        void Begin(Ref reference)
        {
            offsets[reference.Number] = (output.Position, reference.Generation);
            Ascii(output, $"{reference.Number} {reference.Generation} obj\n");
        }

        void Put(Ref reference, object value)
        {
            Begin(reference);
            Write(output, value);
            Ascii(output, "\nendobj\n");
        }

        // New objects take consecutive numbers from the old Size: the signature gets Size, the
        // field Size+1, and the appearance form Size+2 when one is drawn; `next` ends one past the
        // last number used.
        var next = reader.Size;
        var signature = new Ref(next++, 0);
        var field = new Ref(next++, 0);
        var pageRef = reader.PageRef(page);
        // A copy, so annotations can be added; the update rewrites it under the page's existing
        // number, replacing the page for readers of the new file.
        var pageDictionary = new Dictionary<string, object?>(reader.Dictionary(pageRef)!);
        // Without a non-null rectangle of positive width and height, the widget keeps a zero Rect
        // and any appearance is ignored.
        var visible = rect is { IsNull: false, Width: > 0, Height: > 0 };

        // The signature dictionary, its byte range and contents left open until the file is complete.
        var capacity = 8192 + chain.Sum(c => c.RawData.Length) + certificate.RawData.Length
            + (timestamp is null ? 0 : 12288);
        Begin(signature);
        Ascii(output, "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /Name ");
        Write(output, TextString(certificate.GetNameInfo(X509NameType.SimpleName, false)));
        if (reason.Length > 0)
        {
            Ascii(output, " /Reason ");
            Write(output, TextString(reason));
        }

        if (location.Length > 0)
        {
            Ascii(output, " /Location ");
            Write(output, TextString(location));
        }

        Ascii(output, " /M ");
        Write(output, TextString(DateText(time)));
        Ascii(output, " /ByteRange ");
        // Remembered so the 48 spaces can later be overwritten with the real array, padded to the
        // same width, so no later offset moves.
        var byteRangeAt = output.Position;
        Ascii(output, new string(' ', 48));
        Ascii(output, " /Contents ");
        // contentsAt is the position of '<' and contentsEnd is just past '>'; this span is the
        // only part of the file left out of the signed bytes.
        var contentsAt = output.Position;
        Ascii(output, "<" + new string('0', capacity * 2) + ">");
        var contentsEnd = output.Position;
        Ascii(output, " >>\nendobj\n");

        // The field and its widget in one dictionary.
        var widget = new Dictionary<string, object?>
        {
            ["Type"] = new Name("Annot"),
            ["Subtype"] = new Name("Widget"),
            ["FT"] = new Name("Sig"),
            ["T"] = TextString(FieldName(reader)),
            ["V"] = signature,
            ["P"] = pageRef,
            ["F"] = 132L, // print, locked
            ["Rect"] = new List<object?> { 0L, 0L, 0L, 0L },
        };
        if (visible)
        {
            var box = rect!.Value;
            // The rectangle goes into Rect in page space, exactly as given.
            widget["Rect"] = new List<object?> { box.MinX, box.MinY, box.MaxX, box.MaxY };
            if (appearance is not null)
            {
                // The form takes the next free number only when it is actually written.
                var form = new Ref(next++, 0);
                widget["AP"] = new Dictionary<string, object?> { ["N"] = form };
                // AppearanceContent escapes every non-ASCII byte, so this Latin-1 conversion
                // yields one byte per character and Length is the exact stream size.
                var content = Encoding.Latin1.GetBytes(AppearanceContent(appearance));
                Begin(form);
                Write(output, new Dictionary<string, object?>
                {
                    ["Type"] = new Name("XObject"),
                    ["Subtype"] = new Name("Form"),
                    ["BBox"] = new List<object?> { 0L, 0L, appearance.Size.Width, appearance.Size.Height },
                    // On a turned page the appearance turns back, so it reads upright as the page is shown.
                    ["Matrix"] = (Rotation(reader, pageRef) switch
                    {
                        1 => new long[] { 0, 1, -1, 0, 0, 0 },
                        2 => [-1, 0, 0, -1, 0, 0],
                        3 => [0, -1, 1, 0, 0, 0],
                        _ => [1, 0, 0, 1, 0, 0],
                    }).Cast<object?>().ToList(),
                    ["Resources"] = new Dictionary<string, object?>
                    {
                        ["Font"] = new Dictionary<string, object?>
                        {
                            ["Helv"] = new Dictionary<string, object?>
                            {
                                ["Type"] = new Name("Font"),
                                ["Subtype"] = new Name("Type1"),
                                ["BaseFont"] = new Name("Helvetica"),
                                ["Encoding"] = new Name("WinAnsiEncoding"),
                            },
                        },
                    },
                    ["Length"] = (long)content.Length,
                });
                // The newline before endstream is not counted in Length.
                Ascii(output, "\nstream\n");
                output.Write(content);
                Ascii(output, "\nendstream\nendobj\n");
            }
        }

        // The single dictionary is both the field (/FT, /T, /V pointing at the signature) and the
        // widget annotation placed on the page.
        Put(field, widget);

        // The page lists the widget among its annotations, the form among its fields.
        if (pageDictionary.GetValueOrDefault("Annots") is Ref annotations)
        {
            Put(annotations, Appended(reader.Resolve(annotations), field));
        }
        else
        {
            pageDictionary["Annots"] = Appended(pageDictionary.GetValueOrDefault("Annots"), field);
        }

        // The page is always rewritten, even when only its referenced annotations array changed.
        Put(pageRef, pageDictionary);

        var catalog = new Dictionary<string, object?>(reader.Catalog);
        // Null when /AcroForm is inline or absent; an absent form starts as an empty dictionary.
        var formRef = catalog.GetValueOrDefault("AcroForm") as Ref;
        var acroForm = new Dictionary<string, object?>(reader.Dictionary(catalog.GetValueOrDefault("AcroForm")) ?? []);
        // The same rule as for /Annots: an indirect /Fields array is rewritten in place, while an
        // inline or missing one is replaced inside the form copy.
        if (acroForm.GetValueOrDefault("Fields") is Ref fields)
        {
            Put(fields, Appended(reader.Resolve(fields), field));
        }
        else
        {
            acroForm["Fields"] = Appended(acroForm.GetValueOrDefault("Fields"), field);
        }

        // Overwrites any earlier SigFlags value.
        acroForm["SigFlags"] = 3L; // signatures exist; append only
        // An indirect form is rewritten under its own number; an inline or new form goes into the
        // catalog, which is then rewritten.
        if (formRef is not null)
        {
            Put(formRef, acroForm);
        }
        else
        {
            catalog["AcroForm"] = acroForm;
            Put(reader.CatalogRef, catalog);
        }

        // `next` becomes the trailer Size, one past the highest number used.
        WriteCrossReference(output, reader, offsets, next);

        // Fill in the byte range, then sign what it covers.
        var file = output.ToArray();
        // Example: with '<' at 1000, 18784 zeros and '>', contentsEnd is 19786; a 20500-byte file
        // gives "[0 1000 19786 714]".
        var ranges = $"[0 {contentsAt} {contentsEnd} {file.Length - contentsEnd}]";
        Encoding.ASCII.GetBytes(ranges.PadRight(48)).CopyTo(file, byteRangeAt);
        // The two ranges are concatenated exactly as a verifier hashes them; the ByteRange text
        // was patched first, so the signature covers its final value.
        var covered = new byte[contentsAt + file.Length - contentsEnd];
        Array.Copy(file, covered, contentsAt);
        Array.Copy(file, contentsEnd, covered, contentsAt, file.Length - contentsEnd);
        var cms = Cms(covered, certificate, chain, time, timestamp);
        // The capacity is in bytes, while the placeholder holds twice as many hex digits.
        if (cms.Length > capacity)
        {
            throw new CryptographicException("The signature does not fit the room kept for it.");
        }

        // Writing starts just after '<'; any unused tail stays as '0' digits, which is zero
        // padding after the DER.
        Encoding.ASCII.GetBytes(Convert.ToHexString(cms)).CopyTo(file, contentsAt + 1);
        return file;
    }

    /// <summary>A detached CMS signature over the bytes, with the timestamp token as an unsigned attribute.</summary>
    static byte[] Cms(byte[] covered, X509Certificate2 certificate, IReadOnlyList<X509Certificate2> chain,
        DateTimeOffset time, Func<byte[], byte[]>? timestamp)
    {
        // Detached: only the digest of `covered` is signed, and the PDF bytes are not embedded in
        // the CMS.
        var cms = new SignedCms(new ContentInfo(covered), detached: true);
        // The signer is identified by issuer and serial number; only its own certificate is
        // included automatically, so the chain is added explicitly below.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        signer.Certificates.AddRange(chain.ToArray());
        // The signing time is a signed attribute carrying the same instant as /M.
        signer.SignedAttributes.Add(new Pkcs9SigningTime(time.UtcDateTime));
        // With silent set, no interactive prompt is raised for the private key.
        cms.ComputeSignature(signer, silent: true);
        if (timestamp is not null)
        {
            // The timestamp must come after ComputeSignature, because the request hashes this
            // signer's signature value.
            var signerInfo = cms.SignerInfos[0];
            var request = Rfc3161TimestampRequest.CreateFromSignerInfo(signerInfo, HashAlgorithmName.SHA256,
                nonce: RandomNumberGenerator.GetBytes(8), requestSignerCertificates: true);
            // ProcessResponse checks the response against the request, including the random nonce,
            // and throws when it does not match.
            var token = request.ProcessResponse(timestamp(request.Encode()), out _);
            // Unsigned, so adding the token after signing leaves the signature valid.
            signerInfo.AddUnsignedAttribute(new AsnEncodedData(TimestampTokenOid, token.AsSignedCms().Encode()));
        }

        return cms.Encode();
    }

    /// <summary>The classic table, or a cross-reference stream when the file already uses those.</summary>
    static void WriteCrossReference(MemoryStream output, PdfObjectReader reader,
        SortedDictionary<int, (long Offset, int Generation)> offsets, int next)
    {
        // /Prev chains this section to the file's previous one; /Info and /ID are carried over
        // when present.
        var trailer = new Dictionary<string, object?>
        {
            ["Size"] = (long)next,
            ["Root"] = reader.CatalogRef,
            ["Prev"] = reader.StartXref,
        };
        foreach (var key in new[] { "Info", "ID" })
        {
            if (reader.Trailer.GetValueOrDefault(key) is { } value)
            {
                trailer[key] = value;
            }
        }

        var start = output.Position;
        // A cross-reference stream is itself an object: it takes number `next`, raises Size by
        // one, and lists its own offset.
        if (reader.UsesXrefStream)
        {
            var self = new Ref(next, 0);
            trailer["Size"] = (long)next + 1;
            offsets[self.Number] = (start, 0);
            var entries = new MemoryStream();
            foreach (var (_, (offset, generation)) in offsets)
            {
                // Each entry is 7 bytes under W [1 4 2]: type 1, a big-endian 4-byte offset and a
                // 2-byte generation; offset 0x12345 with generation 0 gives 01 00 01 23 45 00 00.
                entries.Write([1, (byte)(offset >> 24), (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset,
                    (byte)(generation >> 8), (byte)generation]);
            }

            trailer["Type"] = new Name("XRef");
            trailer["W"] = new List<object?> { 1L, 4L, 2L };
            // One single-entry subsection per object; for example, objects 5 and 40 give [5 1 40
            // 1].
            trailer["Index"] = offsets.Keys.SelectMany(n => new object?[] { (long)n, 1L }).ToList();
            // The entries are written unfiltered, so Length is their raw size.
            trailer["Length"] = entries.Length;
            Ascii(output, $"{self.Number} 0 obj\n");
            Write(output, trailer);
            Ascii(output, "\nstream\n");
            output.Write(entries.ToArray());
            Ascii(output, "\nendstream\nendobj\n");
        }
        else
        {
            Ascii(output, "xref\n");
            foreach (var (number, (offset, generation)) in offsets)
            {
                // Each object gets its own one-entry subsection with a 20-byte line; offset 1234
                // and generation 0 give "0000001234 00000 n" followed by CR LF.
                Ascii(output, $"{number} 1\n{offset:D10} {generation:D5} n\r\n");
            }

            Ascii(output, "trailer\n");
            Write(output, trailer);
            Ascii(output, "\n");
        }

        // startxref points at the xref keyword or the xref stream's object header, whichever was
        // written.
        Ascii(output, $"startxref\n{start}\n%%EOF\n");
    }

    /// <summary>A field name no field of the form has yet: Signature1, Signature2, …</summary>
    static string FieldName(PdfObjectReader reader)
    {
        // Only the top-level /Fields array is checked, and each /T is read as Latin-1 bytes; with
        // Signature1 and Signature3 taken, the result is Signature2.
        var form = reader.Dictionary(reader.Catalog.GetValueOrDefault("AcroForm"));
        var taken = (reader.Resolve(form?.GetValueOrDefault("Fields")) as List<object?> ?? [])
            .Select(f => reader.Dictionary(f)?.GetValueOrDefault("T") is byte[] t ? Encoding.Latin1.GetString(t) : "")
            .ToHashSet();
        var number = 1;
        while (taken.Contains("Signature" + number))
        {
            number++;
        }

        return "Signature" + number;
    }

    /// <summary>The page's quarter turns clockwise as shown, inherited from the page tree where the page has none.</summary>
    static int Rotation(PdfObjectReader reader, Ref page)
    {
        // Walks up the /Parent chain, and the first /Rotate found wins.
        for (var node = reader.Dictionary(page); node is not null; node = reader.Dictionary(node.GetValueOrDefault("Parent")))
        {
            if (reader.Resolve(node.GetValueOrDefault("Rotate")) is long degrees)
            {
                // Normalizes to 0–3: -90 gives 3, 450 gives 1, and a value under 90 such as 45
                // gives 0.
                return (int)(degrees / 90 % 4 + 4) % 4;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns a new list; anything that is not a list, including null, counts as empty.
    /// </summary>
    static List<object?> Appended(object? array, Ref item) => [.. array as List<object?> ?? [], item];

    /// <summary>The appearance's drawing, then its lines in Helvetica or its outlined text; the
    /// appearance is y-down, the form y-up.</summary>
    static string AppearanceContent(SignatureAppearance appearance)
    {
        // Every y is flipped as height − y, turning the appearance's y-down coordinates into the
        // form's y-up ones.
        var height = appearance.Size.Height;
        var content = new StringBuilder();
        // Each path is wrapped in q/Q, so its color and line settings do not leak; filled paths
        // set the fill color, stroked ones the stroke color, width, and round caps and joins.
        void Paths(IEnumerable<VectorPath> paths, Rgba color)
        {
            foreach (var path in paths)
            {
                content.Append("q ");
                content.Append(path.Filled
                    ? $"{N(color.Red)} {N(color.Green)} {N(color.Blue)} rg\n"
                    : $"{N(color.Red)} {N(color.Green)} {N(color.Blue)} RG {N(path.LineWidth)} w 1 J 1 j\n");
                foreach (var element in path.Elements)
                {
                    string P(PdfPoint p) => $"{N(p.X)} {N(height - p.Y)}";
                    content.Append(element.Type switch
                    {
                        PathElement.Kind.MoveTo => $"{P(element.P1)} m\n",
                        PathElement.Kind.LineTo => $"{P(element.P1)} l\n",
                        PathElement.Kind.CurveTo => $"{P(element.P1)} {P(element.P2)} {P(element.P3)} c\n",
                        _ => "h\n"
                    });
                }

                content.Append(path.Filled ? "f Q\n" : "S Q\n");
            }
        }

        // The drawing is painted first, so the text lines and the outlined text land on top of it.
        Paths(appearance.Drawing, appearance.DrawingColor);
        var winAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
        foreach (var line in appearance.Lines)
        {
            var text = new StringBuilder();
            foreach (var b in winAnsi.GetBytes(line.Text))
            {
                // Parentheses and backslashes are escaped, and bytes outside 32–126 become
                // three-digit octal escapes; byte 233 becomes \351.
                text.Append(b is (byte)'(' or (byte)')' or (byte)'\\' ? "\\" + (char)b
                    : b is < 32 or > 126 ? $"\\{Convert.ToString(b, 8).PadLeft(3, '0')}" : ((char)b).ToString());
            }

            var color = appearance.TextColor;
            // Each line is its own BT block, so Td moves from the origin rather than from the
            // previous line.
            content.Append($"BT /Helv {N(line.Size)} Tf {N(color.Red)} {N(color.Green)} {N(color.Blue)} rg "
                + $"{N(line.Baseline.X)} {N(height - line.Baseline.Y)} Td ({text}) Tj ET\n");
        }

        Paths(appearance.OutlinedText, appearance.TextColor);
        return content.ToString();
    }

    /// <summary>
    /// Rounds to three decimals with invariant digits and no trailing zeros: 1.23456 gives "1.235",
    /// and 2.0 gives "2".
    /// </summary>
    static string N(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>"D:YYYYMMDDHHmmSS+HH'mm'".</summary>
    static string DateText(DateTimeOffset time)
    {
        // The digits are the offset's local time; the sign is chosen separately because hh and mm
        // format the offset without a sign, so -05:30 gives "-05'30'" and UTC gives "+00'00'".
        var zone = time.Offset;
        return "D:" + time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            + (zone < TimeSpan.Zero ? "-" : "+") + zone.ToString("hh\\'mm\\'", CultureInfo.InvariantCulture);
    }

    /// <summary>A PDF text string: plain bytes when ASCII, else UTF-16 behind a byte order mark.</summary>
    static byte[] TextString(string text) => text.All(char.IsAscii)
        ? Encoding.ASCII.GetBytes(text)
        : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)];

    /// <summary>
    /// Latin-1 maps each character to exactly one byte, so stream positions match character counts.
    /// </summary>
    static void Ascii(Stream output, string text) => output.Write(Encoding.Latin1.GetBytes(text));

    /// <summary>Writes an object as PDF syntax; strings go out as hex.</summary>
    static void Write(Stream output, object? value)
    {
        // Only these types can be written, so any value placed in a dictionary must be one of
        // them; a long[] such as the Matrix has to be turned into a List<object?> first.
        switch (value)
        {
            case null:
                Ascii(output, "null");
                break;
            case bool flag:
                Ascii(output, flag ? "true" : "false");
                break;
            case long or int:
                Ascii(output, Convert.ToString(value, CultureInfo.InvariantCulture)!);
                break;
            case double number:
                // Numbers copied from the file keep their precision.
                Ascii(output, number.ToString("0.##########", CultureInfo.InvariantCulture));
                break;
            case Name name:
                // Delimiters, '#', spaces and non-printable characters become #XX hex escapes; for
                // example, "A B" is written as /A#20B.
                Ascii(output, "/" + string.Concat(name.Value.Select(c =>
                    c is > ' ' and < '\x7f' and not ('#' or '/' or '%' or '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}')
                        ? c.ToString() : "#" + ((int)c).ToString("X2"))));
                break;
            case byte[] bytes:
                // Every string goes out as a hex string, so text strings with a byte order mark
                // need no escaping.
                Ascii(output, "<" + Convert.ToHexString(bytes) + ">");
                break;
            case Ref reference:
                Ascii(output, $"{reference.Number} {reference.Generation} R");
                break;
            case List<object?> list:
                Ascii(output, "[");
                foreach (var item in list)
                {
                    Write(output, item);
                    Ascii(output, " ");
                }

                Ascii(output, "]");
                break;
            case Dictionary<string, object?> dictionary:
                Ascii(output, "<<");
                // Each entry is written on its own line, in the dictionary's enumeration order.
                foreach (var (key, item) in dictionary)
                {
                    Write(output, new Name(key));
                    Ascii(output, " ");
                    Write(output, item);
                    Ascii(output, "\n");
                }

                Ascii(output, ">>");
                break;
            default:
                throw new NotSupportedException(value.GetType().Name);
        }
    }
}
