/*
 * Reads every signature in a PDF's form and checks each one against the bytes it covers. Read
 * walks the AcroForm field tree for signature fields that hold a value, and Of handles each value.
 * Of gathers the bytes named by ByteRange and decodes Contents as a detached CMS message over
 * them. It then checks the first signer and any RFC 3161 timestamp token in that signer's unsigned
 * attributes. A signature whose Contents can't be decoded still gives its name, time, reason and
 * location, with Intact false.
 */
namespace ObreVia.Engine.Signing;

using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>One signature a PDF holds, read and checked against the bytes it covers.</summary>
public sealed class SignatureInfo
{

    /// <summary>The common name of the signer's certificate, else the name the signature gives.</summary>
    public string SignerName { get; private init; } = "";

    /// <summary>
    /// The first signer's certificate; null when Contents couldn't be decoded or the message
    /// carries none for that signer.
    /// </summary>
    public X509Certificate2? SignerCertificate { get; private init; }

    /// <summary>Every certificate the signature carries.</summary>
    public IReadOnlyList<X509Certificate2> Certificates { get; private init; } = [];

    /// <summary>The time the signer's computer gave, not vouched for by anyone.</summary>
    public DateTimeOffset? SigningTime { get; private init; }

    public string Reason { get; private init; } = "";

    public string Location { get; private init; } = "";

    /// <summary>The signature is sound and the bytes it covers are unchanged.</summary>
    public bool Intact { get; private init; }

    /// <summary>Bytes were added after this signature (a later update, such as another signature).</summary>
    public bool ModifiedAfterSigning { get; private init; }

    /// <summary>The time an authority vouched for, when the signature carries a timestamp.</summary>
    public DateTimeOffset? Timestamp { get; private init; }

    /// <summary>The timestamp is sound and was made for this very signature.</summary>
    public bool TimestampMatches { get; private init; }

    /// <summary>The timestamp authority's certificate first, then the others the timestamp carries.</summary>
    public IReadOnlyList<X509Certificate2> TimestampCertificates { get; private init; } = [];

    /// <summary>Every signature field's signature, in the order of the form's fields.</summary>
    public static IReadOnlyList<SignatureInfo> Read(byte[] pdf)
    {
        var reader = new PdfObjectReader(pdf);
        var found = new List<SignatureInfo>();
        // References already visited, so a field tree whose kids point back at an ancestor ends
        // instead of recursing forever.
        var seen = new HashSet<PdfObjectReader.Ref>();

        void Walk(object? node, bool signatureField)
        {
            if (node is PdfObjectReader.Ref r && !seen.Add(r) || reader.Dictionary(node) is not { } field)
            {
                return;
            }

            // A field's FT passes down to its kids: a kid without its own FT keeps its parent's
            // answer, and one with FT decides for itself and its kids.
            signatureField = field.GetValueOrDefault("FT") is PdfObjectReader.Name type
                ? type.Value == "Sig" : signatureField;
            // Only a field with a V dictionary has been signed; empty signature fields add
            // nothing.
            if (signatureField && reader.Dictionary(field.GetValueOrDefault("V")) is { } value)
            {
                found.Add(Of(pdf, value));
            }

            if (reader.Resolve(field.GetValueOrDefault("Kids")) is List<object?> kids)
            {
                kids.ForEach(kid => Walk(kid, signatureField));
            }
        }

        // A document without a form or without Fields gives an empty list.
        var form = reader.Dictionary(reader.Catalog.GetValueOrDefault("AcroForm"));
        if (reader.Resolve(form?.GetValueOrDefault("Fields")) is List<object?> fields)
        {
            fields.ForEach(field => Walk(field, false));
        }

        return found;
    }

    static SignatureInfo Of(byte[] pdf, Dictionary<string, object?> signature)
    {
        // ByteRange is pairs of offset and length; entries that aren't integers are dropped, which
        // can leave an odd count that fails the check below.
        var ranges = (signature.GetValueOrDefault("ByteRange") as List<object?>)?.OfType<long>().ToArray() ?? [];
        var contents = signature.GetValueOrDefault("Contents") as byte[] ?? [];
        var covered = new MemoryStream();
        // For example, [0, 1000, 3000, 500] in a 3500-byte file covers bytes 0 to 999 and 3000 to
        // 3499, and the gap holds Contents. A pair running past the file stops the loop and leaves
        // rangesFit false.
        var rangesFit = ranges.Length % 2 == 0 && ranges.Length > 0;
        for (var i = 0; rangesFit && i < ranges.Length; i += 2)
        {
            rangesFit = ranges[i] >= 0 && ranges[i + 1] >= 0 && ranges[i] + ranges[i + 1] <= pdf.Length;
            if (rangesFit)
            {
                // The casts can't overflow, because the pair already fits within pdf.Length.
                covered.Write(pdf, (int)ranges[i], (int)ranges[i + 1]);
            }
        }

        var name = Text(signature.GetValueOrDefault("Name"));
        // For example, if the last pair ends at 3500 in a 4200-byte file, 700 bytes were appended
        // after signing.
        var info = new SignatureInfo
        {
            SignerName = name,
            SigningTime = Date(Text(signature.GetValueOrDefault("M"))),
            Reason = Text(signature.GetValueOrDefault("Reason")),
            Location = Text(signature.GetValueOrDefault("Location")),
            ModifiedAfterSigning = rangesFit && ranges[^2] + ranges[^1] < pdf.Length,
        };

        SignedCms cms;
        try
        {
            // The hex string is padded with zeros past the end of the encoded message.
            AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out var length);
            // Detached: the covered bytes are given as the content, and the message holds only the
            // signature over them.
            cms = new SignedCms(new ContentInfo(covered.ToArray()), detached: true);
            cms.Decode(contents.AsSpan(0, length));
        }
        catch (Exception e) when (e is CryptographicException or AsnContentException)
        {
            // Only the text fields are known here; Intact stays false and there are no
            // certificates.
            return info;
        }

        // Only the first signer is read.
        var signer = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
        var certificate = signer?.Certificate;
        var intact = rangesFit && signer is not null;
        try
        {
            // Checks the signature over the covered bytes only, without building or validating a
            // certificate chain.
            signer?.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException)
        {
            intact = false;
        }

        var timestamp = signer is null ? null : Token(signer);
        X509Certificate2? authority = null;
        // True only when the token verifies as a timestamp of this signer's signature; on success,
        // verification also supplies the authority's certificate.
        var matches = timestamp is not null && timestamp.VerifySignatureForSignerInfo(signer!, out authority);
        // When verification gives no certificate, the certificate of the token's first signer
        // stands in as the authority.
        authority ??= timestamp?.AsSignedCms().SignerInfos[0].Certificate;
        var timestampCertificates = timestamp?.AsSignedCms().Certificates
            .Where(c => c.Thumbprint != authority?.Thumbprint) ?? [];

        // A new instance is built because the properties are init-only; info supplies the fields
        // read before decoding.
        return new SignatureInfo
        {
            SignerName = certificate?.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } common
                ? common : name,
            SignerCertificate = certificate,
            Certificates = [.. cms.Certificates],
            SigningTime = info.SigningTime,
            Reason = info.Reason,
            Location = info.Location,
            Intact = intact,
            ModifiedAfterSigning = info.ModifiedAfterSigning,
            Timestamp = timestamp?.TokenInfo.Timestamp,
            TimestampMatches = matches,
            TimestampCertificates = authority is null ? [] : [authority, .. timestampCertificates],
        };
    }

    static Rfc3161TimestampToken? Token(SignerInfo signer)
    {
        // The first attribute with the timestamp OID that decodes as a token wins.
        foreach (var attribute in signer.UnsignedAttributes)
        {
            if (attribute.Oid.Value == PdfSigner.TimestampTokenOid && attribute.Values.Count > 0
                && Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _))
            {
                return token;
            }
        }

        return null;
    }

    /// <summary>A PDF text string: UTF-16 behind a byte order mark, else PDFDocEncoding (taken as Latin-1).</summary>
    static string Text(object? value) => value switch
    {
        byte[] { Length: >= 2 } bytes when bytes[0] == 0xFE && bytes[1] == 0xFF => Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2),
        byte[] bytes => Encoding.Latin1.GetString(bytes),
        _ => ""
    };

    /// <summary>A PDF date, "D:YYYYMMDDHHmmSS+HH'mm'", with every part after the year optional.</summary>
    static DateTimeOffset? Date(string text)
    {
        text = text.StartsWith("D:", StringComparison.Ordinal) ? text[2..] : text;
        var digits = new string(text.TakeWhile(char.IsAsciiDigit).ToArray());
        if (digits.Length < 4)
        {
            return null;
        }

        // Reads two digits at a position, else the fallback: a year alone gives January 1 at
        // midnight.
        int Part(int at, int fallback) => digits.Length >= at + 2
            ? int.Parse(digits.AsSpan(at, 2), CultureInfo.InvariantCulture) : fallback;
        // Whatever follows the digits; "Z" or nothing leaves the offset at zero.
        var zone = text[digits.Length..];
        var offset = TimeSpan.Zero;
        if (zone.Length >= 3 && zone[0] is '+' or '-')
        {
            var hours = int.Parse(zone.AsSpan(1, 2), CultureInfo.InvariantCulture);
            // The minutes start at index 4 to skip the apostrophe after the hours, so "+05'30'"
            // gives 5 hours 30 minutes.
            var minutes = zone.Length >= 6 && int.TryParse(zone.AsSpan(4, 2), CultureInfo.InvariantCulture, out var m)
                ? m : 0;
            offset = new TimeSpan(hours, minutes, 0) * (zone[0] == '-' ? -1 : 1);
        }

        try
        {
            return new DateTimeOffset(int.Parse(digits[..4], CultureInfo.InvariantCulture), Part(4, 1), Part(6, 1),
                Part(8, 0), Part(10, 0), Part(12, 0), offset);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Parts out of range, such as month 13 or an offset past 14 hours, give null instead
            // of throwing.
            return null;
        }
    }
}
