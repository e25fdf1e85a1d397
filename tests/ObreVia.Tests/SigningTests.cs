/*
 * Signs a small one-page PDF in several ways and checks what SignatureInfo and SignatureTrust
 * report about it: whether it is intact, the signer's name, whether bytes were added after
 * signing, the timestamp, and trust. Helpers build the PDF and sign it, either directly through
 * PdfSigner or through a DocumentEditor job. Checked waits for the editor's background signature
 * check before results are read. A class fixture starts a local timestamp authority process once
 * for all tests here and kills it at the end. Two tests reach that authority: one through the
 * fixture's Answer, the other through the OBREVIA_TSA environment variable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ObreVia.Engine;
using ObreVia.Document;
using ObreVia.Engine.Signing;
using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Tests;

/// <summary>
/// xUnit creates one Authority for the whole class and passes it to the primary constructor of each
/// test instance.
/// </summary>
public class SigningTests(SigningTests.Authority authority) : IClassFixture<SigningTests.Authority>
{
    /// <summary>
    /// Made once for the class, and used by every test that passes no signer.
    /// SelfSignedSignerIsNotTrusted depends on it being self-signed.
    /// </summary>
    static readonly X509Certificate2 Anna = PdfSigner.MakeSelfSignedCertificate("Anna Muster", "", "BelsaRel", "Engineering", 1);

    /// <summary>A one-page PDF with a classic cross-reference table.</summary>
    static byte[] OnePage() => MarkupTests.Written(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 /MediaBox [0 0 595 842] >>",
        "<< /Type /Page /Parent 2 0 R /Contents 4 0 R >>",
        "<< /Length 33 >>\nstream\nBT /F1 12 Tf 72 720 Td (Hi) Tj ET\nendstream");

    /// <summary>The stand-in timestamp authority (stubs/tsa), started on a free port for these tests.</summary>
    public sealed class Authority : IDisposable
    {
        /// <summary>
        /// The dotnet run process that hosts the authority. Dispose kills its entire tree, which
        /// also ends any process it started.
        /// </summary>
        readonly Process _process;

        public Authority()
        {
            // Walks up from the test output folder to the folder holding ObreVia.sln, so the
            // project path below resolves at any build output depth. If no ancestor holds it,
            // GetDirectoryName eventually returns null and an exception follows instead of an
            // endless loop.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ObreVia.sln")))
            {
                root = Path.GetDirectoryName(root)!;
            }

            // Binding to port 0 lets the operating system choose a free port. The listener is
            // stopped at once so the authority can bind that same port, which is passed after --
            // as its argument.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _process = Process.Start(new ProcessStartInfo("dotnet",
                ["run", "--project", Path.Combine(root, "stubs", "tsa"), "--", port.ToString()])
            {
                RedirectStandardOutput = true,
            })!;
            // Reads the child's output until it announces its address, and keeps the rest of that
            // line after the prefix as Url. If the output ends first, ReadLine returns null and
            // the constructor throws.
            while (_process.StandardOutput.ReadLine() is { } line)
            {
                if (line.StartsWith("listening on ", StringComparison.Ordinal))
                {
                    Url = line["listening on ".Length..];
                    return;
                }
            }

            throw new InvalidOperationException("The stand-in timestamp authority did not start.");
        }

        /// <summary>
        /// Starts empty and is set only once the process reports where it listens.
        /// </summary>
        public string Url { get; } = "";

        /// <summary>
        /// Posts a timestamp request body with the RFC 3161 timestamp-query media type and returns
        /// the reply bytes, throwing on a non-success status. It blocks on Result, so it fits the
        /// synchronous Func&lt;byte[], byte[]&gt; that Sign takes as its timestamp callback.
        /// </summary>
        public byte[] Answer(byte[] request)
        {
            using var client = new HttpClient();
            var content = new ByteArrayContent(request);
            content.Headers.ContentType = new("application/timestamp-query");
            using var response = client.PostAsync(Url, content).Result.EnsureSuccessStatusCode();
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        public void Dispose() => _process.Kill(entireProcessTree: true);
    }

    /// <summary>
    /// Signs page 0 with a 220 by 60 box at (330, 690), the reason and location texts, and the
    /// current time. When no callback is passed the document gets no timestamp, and when no signer
    /// is passed the shared certificate signs.
    /// </summary>
    static byte[] Sign(byte[] pdf, Func<byte[], byte[]>? timestamp = null, X509Certificate2? signer = null) =>
        PdfSigner.Sign(pdf, signer ?? Anna, [], 0, new PdfRect(330, 690, 220, 60), null, "Approved", "Zurich",
            DateTimeOffset.Now, timestamp);

    /// <summary>
    /// An editor job that signs with the shared certificate as the user's own identity and no
    /// visible appearance. The flag asks for a timestamp.
    /// </summary>
    static CertificateSignJob Invisible(bool timestamp = false) => new(new SigningIdentity(Anna, SigningIdentity.Source.Own),
        CertificateSignJob.Look.Invisible, null, "", "Approved", "Zurich", timestamp);

    /// <summary>
    /// The editor checks signatures apart from the caller. This spins for up to 10 seconds until
    /// IsCheckingSignatures clears, so Signatures holds finished results.
    /// </summary>
    static IReadOnlyList<SignatureInfo> Checked(DocumentEditor editor)
    {
        Assert.True(editor.IsSigned);
        Assert.True(SpinWait.SpinUntil(() => !editor.IsCheckingSignatures, 10_000));
        return editor.Signatures;
    }

    [Fact]
    public void SignedDocumentReopensVerifiedWithTheSignersName()
    {
        var pdf = OnePage();
        using var editor = new DocumentEditor(new PdfDocument(pdf), pdf);
        editor.SignWithCertificate(Invisible(), 0, null);
        // Signing completes separately from the call, so the test waits on SigningFinished before
        // taking the file bytes.
        editor.SigningFinished.Wait();

        var saved = editor.FileData(false);
        // A fresh editor on the saved bytes reads the signature from the file, not from the
        // signing editor's state.
        using var reopened = new DocumentEditor(new PdfDocument(saved), saved);
        var signature = Assert.Single(Checked(reopened));
        Assert.True(signature.Intact);
        Assert.Equal("Anna Muster", signature.SignerName);
        Assert.False(signature.ModifiedAfterSigning);
    }

    [Fact]
    public void SavingAfterMarkupKeepsTheSignatureAndTellsOfTheAddition()
    {
        var pdf = OnePage();
        using var editor = new DocumentEditor(new PdfDocument(pdf), pdf);
        editor.SignWithCertificate(Invisible(), 0, null);
        editor.SigningFinished.Wait();
        Assert.False(Assert.Single(Checked(editor)).ModifiedAfterSigning);
        // A rectangle added after signing. Saving must append it so the signed bytes stay as they
        // were.
        var box = new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [new PdfRect(100, 100, 80, 40)] };

        editor.Add(box, 0);
        var saved = editor.FileData(true);
        // After MarkSaved the first editor treats these bytes as its file, so its own check must
        // also report the addition.
        editor.MarkSaved(saved);

        using var reopened = new DocumentEditor(new PdfDocument(saved), saved);
        foreach (var signature in new[] { Assert.Single(Checked(reopened)), Assert.Single(Checked(editor)) })
        {
            Assert.True(signature.Intact);
            Assert.True(signature.ModifiedAfterSigning);
        }

        // The rectangle is undone and a yellow copy is added. A second save must still keep the
        // signature intact while telling that bytes follow it.
        editor.Undo();
        editor.Add(box with { Color = Palette.Yellow }, 0);
        var again = Assert.Single(SignatureInfo.Read(editor.FileData(true)));
        Assert.True(again.Intact);
        Assert.True(again.ModifiedAfterSigning);
    }

    [Fact]
    public void VisibleSignatureShowsItsAppearance()
    {
        var box = new PdfRect(330, 690, 220, 60);
        // The appearance is sized to the box and holds one text line at (10, 35), size 14.
        var look = new SignatureAppearance(box.Size, [], Palette.Ink,
            [new AppearanceLine("Signed by Anna Muster", new PdfPoint(10, 35), 14)], Rgba.Black, []);

        using var signed = new PdfDocument(PdfSigner.Sign(OnePage(), Anna, [], 0, box, look, "", "", DateTimeOffset.Now, null));

        // Renders only the box region at scale 1 with forms drawn. A value under 100 shows dark
        // ink there; the blank page has none in that area, since its only text sits at x 72.
        var pixels = signed.Render(0, signed.Geometry(0)!.Value.ToDisplay(box), 1, withForms: true);
        Assert.Contains(pixels.Data, value => value < 100);
    }

    [Fact]
    public void ChangedByteBreaksTheSignature()
    {
        var signed = Sign(OnePage());
        // The content stream is unfiltered, so the page text appears as plain bytes. Changing (Hi)
        // to (hi) alters a byte inside the signed range, and the digest no longer matches.
        var at = Encoding.ASCII.GetString(signed).IndexOf("(Hi)", StringComparison.Ordinal);
        signed[at + 1] = (byte)'h';

        Assert.False(Assert.Single(SignatureInfo.Read(signed)).Intact);
    }

    [Fact]
    public void SecondSignatureLeavesTheFirstValid()
    {
        // Signing the signed bytes again appends a second signature. The first stays intact but
        // now has bytes after it, while the second covers the whole file.
        var twice = Sign(Sign(OnePage()));

        var signatures = SignatureInfo.Read(twice);
        Assert.Equal(2, signatures.Count);
        Assert.All(signatures, signature => Assert.True(signature.Intact));
        Assert.True(signatures[0].ModifiedAfterSigning);
        Assert.False(signatures[1].ModifiedAfterSigning);
    }

    [Fact]
    public void TimestampFromTheAuthorityMatches()
    {
        // Answer is passed as the timestamp callback, so the signer's request goes over HTTP to
        // the local authority.
        var signature = Assert.Single(SignatureInfo.Read(Sign(OnePage(), authority.Answer)));

        Assert.True(signature.Intact);
        Assert.True(signature.TimestampMatches);
        // The stamped time must fall within five minutes of now, and the first timestamp
        // certificate must carry the test authority's name. The test expects that timestamp not to
        // be trusted.
        Assert.InRange(signature.Timestamp!.Value, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddMinutes(5));
        Assert.Equal("ObreVia test timestamp authority",
            signature.TimestampCertificates[0].GetNameInfo(X509NameType.SimpleName, false));
        Assert.False(SignatureTrust.Evaluate(signature).TimestampIsTrusted);
    }

    [Fact]
    public void SelfSignedSignerIsNotTrusted()
    {
        var trust = SignatureTrust.Evaluate(SignatureInfo.Read(Sign(OnePage())).Single());

        Assert.False(trust.SignerIsTrusted);
        Assert.Equal(Strings.Trust_SelfSigned, trust.Why);
    }

    [Fact]
    public void SignerFromAnUnknownAuthorityIsNotTrusted()
    {
        // Builds a CA certificate, marked as an authority by its basic constraints, that is
        // self-signed but never installed. It then issues a leaf for the signer with serial bytes
        // 1, 2, 3, 4.
        using var authorityKey = RSA.Create(2048);
        var authorityRequest = new CertificateRequest("CN=Unknown Authority", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var unknown = authorityRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using var key = RSA.Create(2048);
        using var issued = new CertificateRequest("CN=Bob", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(unknown, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddMonths(1), [1, 2, 3, 4]);

        // Create returns the leaf without its key, so CopyWithPrivateKey attaches it for signing.
        // The leaf is not self-signed and its issuer is unknown, so the unknown-authority reason
        // is expected instead of the self-signed one.
        var trust = SignatureTrust.Evaluate(SignatureInfo.Read(Sign(OnePage(), signer: issued.CopyWithPrivateKey(key))).Single());

        Assert.False(trust.SignerIsTrusted);
        Assert.Equal(Strings.Trust_UnknownAuthority, trust.Why);
    }

    [Fact]
    public void MangledSignatureHasNoCertificateToTrust()
    {
        var signed = Sign(OnePage());
        // The page's own /Contents 4 0 R has no angle bracket, so the first match is the
        // signature's hex value. Adding 11, the length of "/Contents <", lands on its first hex
        // digit, and four zeros overwrite the start of the signature data.
        var contents = Encoding.ASCII.GetString(signed).IndexOf("/Contents <", StringComparison.Ordinal) + 11;
        Encoding.ASCII.GetBytes("0000").CopyTo(signed, contents);

        var signature = SignatureInfo.Read(signed).Single();

        Assert.False(signature.Intact);
        Assert.Equal(Strings.Trust_NoCertificate, SignatureTrust.Evaluate(signature).Why);
    }

    [Fact]
    public void UntrustedAnswerOverPlainHttpLeavesTheSignatureWithoutTimestamp()
    {
        // The editor reads the authority address from this process-wide variable. Here it points
        // at the local plain-http authority, and finally clears it for later tests.
        Environment.SetEnvironmentVariable("OBREVIA_TSA", authority.Url);
        try
        {
            var pdf = OnePage();
            using var editor = new DocumentEditor(new PdfDocument(pdf), pdf);
            string? caution = null;
            editor.CautionRaised += message => caution = message;
            editor.SignWithCertificate(Invisible(timestamp: true), 0, null);
            editor.SigningFinished.Wait();

            // The expected caution nests the not-trusted text, filled with the authority's host,
            // inside the signed-without-timestamp text. The signature itself must carry no
            // timestamp.
            Assert.Equal(string.Format(Strings.CertificateSign_SignedWithoutTimestamp,
                string.Format(Strings.Timestamp_NotTrusted, new Uri(authority.Url).Host)), caution);
            Assert.Null(Assert.Single(Checked(editor)).Timestamp);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBREVIA_TSA", null);
        }
    }

    [Fact]
    public void PlacedDrawnSignatureLeavesInkOnThePage()
    {
        // A blank A4 document built in memory. The pending Placement is a 40 by 10 smooth stroke
        // with line width 3.
        var document = new PdfDocument();
        document.InsertBlankPage(0, PdfSize.A4);
        using var editor = new DocumentEditor(document);
        var box = new PdfRect(100, 100, 200, 50);
        editor.Placement = new Signature
        {
            Art = new VectorArt(new PdfSize(40, 10), [VectorPath.Smooth([new(0, 5), new(20, 2), new(40, 5)]) with { LineWidth = 3 }]),
            Color = Palette.Black,
        };

        // Placing the signature on page 0 within the box is expected to draw the art into the page
        // and clear Placement.
        editor.PlaceSignature(0, box);

        // Finding a dark value in the rendered box shows the stroke became page content.
        var pixels = editor.Pdf.Render(0, editor.Pdf.Geometry(0)!.Value.ToDisplay(box), 1);
        Assert.Contains(pixels.Data, value => value < 100);
        Assert.Null(editor.Placement);
    }
}
