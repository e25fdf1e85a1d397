// Stand-in: an RFC 3161 timestamp authority for this machine, in place of the public ones the app names
// (Timestamps.Servers). It answers each timestamp request with a token signed by its own test certificate,
// made afresh at every start. Usage: dotnet run --project stubs/tsa -- [port]; it prints its address once
// it listens. Point the app at it with OBREVIA_TSA=http://127.0.0.1:<port>/.
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

var port = args.Length > 0 ? int.Parse(args[0]) : 8318;
using var certificate = Authority();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = listener.GetContext();
    try
    {
        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        if (context.Request.HttpMethod != "POST"
            || !Rfc3161TimestampRequest.TryDecode(body.ToArray(), out var request, out _))
        {
            context.Response.StatusCode = 400;
        }
        else
        {
            var answer = Answer(request, certificate);
            context.Response.ContentType = "application/timestamp-reply";
            context.Response.OutputStream.Write(answer);
        }
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e);
        context.Response.StatusCode = 500;
    }

    context.Response.Close();
}

// A self-signed certificate for timestamping alone, as RFC 3161 asks (the usage critical).
static X509Certificate2 Authority()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=ObreVia test timestamp authority", key, HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
    var now = DateTimeOffset.UtcNow;
    using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx, ""), "");
}

// TimeStampResp { status PKIStatusInfo (granted), timeStampToken }.
static byte[] Answer(Rfc3161TimestampRequest request, X509Certificate2 certificate)
{
    var serial = RandomNumberGenerator.GetBytes(8);
    serial[0] = (byte)(serial[0] & 0x7F | 0x01); // positive, as the serial number must be
    var info = new Rfc3161TimestampTokenInfo(
        request.RequestedPolicyId ?? new Oid("2.999.3161"), // a test policy
        request.HashAlgorithmId,
        request.GetMessageHash(),
        serial,
        DateTimeOffset.UtcNow,
        accuracyInMicroseconds: 1_000_000,
        nonce: request.GetNonce());
    var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
    var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
    {
        DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
        IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
    };
    // signingCertificateV2 { certs { ESSCertIDv2 { certHash } } }, SHA-256 being its default hash.
    var essCertId = new AsnWriter(AsnEncodingRules.DER);
    using (essCertId.PushSequence())
    using (essCertId.PushSequence())
    using (essCertId.PushSequence())
    {
        essCertId.WriteOctetString(SHA256.HashData(certificate.RawData));
    }

    signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", essCertId.Encode()));
    token.ComputeSignature(signer);

    var response = new AsnWriter(AsnEncodingRules.DER);
    using (response.PushSequence())
    {
        using (response.PushSequence())
        {
            response.WriteInteger(0);
        }

        response.WriteEncodedValue(token.Encode());
    }

    return response.Encode();
}
