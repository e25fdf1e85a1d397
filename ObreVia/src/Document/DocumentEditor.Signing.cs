/*
 * Signing and checking signatures. A certificate signature is appended to the file's bytes as an
 * incremental update off the UI thread; the signed bytes then become the file itself, so saving writes
 * them byte for byte. The signatures a file holds are read and checked off the UI thread too, the
 * first time anyone asks about them and again after each signing and each save. A drawn signature or
 * initials go into the page's own content.
 */
using System.Security.Cryptography;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    private Signature? _placement;
    private CertificateSignJob? _certificatePlacement;
    private IReadOnlyList<SignatureInfo>? _signatures;
    // Each signature's trust, judged once with the check, off the window's thread: a chain is built for each.
    private Dictionary<SignatureInfo, SignatureTrust> _trust = [];
    private bool _signed;
    // The bytes whose signatures are being checked.
    private byte[]? _checking;

    /// <summary>A drawn signature or initials waiting to be put on a page.</summary>
    public Signature? Placement
    {
        get => _placement;
        set { _placement = value; Raise(); }
    }

    /// <summary>A visible certificate signature waiting for its box on a page.</summary>
    public CertificateSignJob? CertificatePlacement
    {
        get => _certificatePlacement;
        set { _certificatePlacement = value; Raise(); }
    }

    public bool CanSignWithCertificate => State == EditorState.Ready && PageCount > 0 && !IsSigning;

    public bool IsSigning { get; private set; }

    /// <summary>The name of whom a running signing signs as.</summary>
    public string SigningAs { get; private set; } = "";

    /// <summary>The latest signing, finished once its result is in the document.</summary>
    public Task SigningFinished { get; private set; } = Task.CompletedTask;

    /// <summary>The file holds signatures; known before they are checked.</summary>
    public bool IsSigned
    {
        get
        {
            CheckSignaturesOnce();
            return _signed;
        }
    }

    public bool IsCheckingSignatures { get; private set; }

    /// <summary>The file's signatures, checked; empty until the check is done.</summary>
    public IReadOnlyList<SignatureInfo> Signatures
    {
        get
        {
            CheckSignaturesOnce();
            return _signatures ?? [];
        }
    }

    public SignatureTrust TrustOf(SignatureInfo signature) =>
        _trust.TryGetValue(signature, out var trust) ? trust : SignatureTrust.Evaluate(signature);

    /// <summary>
    /// Signs the file as it is now with the job's certificate, on <paramref name="page"/>: in
    /// <paramref name="rect"/> (page space) unless the job asks for an invisible signature or there is no rectangle.
    /// </summary>
    public void SignWithCertificate(CertificateSignJob job, int page, PdfRect? rect)
    {
        if (!CanSignWithCertificate) return;
        CertificatePlacement = null;
        page = Math.Clamp(page, 0, PageCount - 1);
        var now = DateTimeOffset.Now;
        PdfRect? box = job.Appearance == CertificateSignJob.Look.Invisible ? null : rect;
        // The appearance is laid out as the box is shown, the page's turn applied.
        var appearance = box is { } shown
            ? SignatureAppearanceBuilder.Make(job, (Pdf.Geometry(page)?.ToDisplay(shown) ?? shown).Size, now) : null;
        byte[] data = FileData(false);
        var chain = job.Identity.Chain();
        IsSigning = true;
        SigningAs = job.Identity.Name;
        Raise(nameof(SigningAs));
        Raise(nameof(IsSigning));

        byte[] Sign(Func<byte[], byte[]>? timestamp) => PdfSigner.Sign(data, job.Identity.Certificate, chain,
            page, box, appearance, job.Reason, job.Location, now, timestamp);
        SigningFinished = Task.Run(() =>
        {
            if (!job.Timestamp) return (Signed: Sign(null), LeftOut: (string?)null);
            // An authority that can't be reached, or isn't trusted, leaves the signature without a timestamp, not
            // unsigned; the reason goes into the caution.
            try { return (Signed: Sign(Timestamps.Answer), LeftOut: null); }
            catch (Exception ex) when (ex is InvalidOperationException or CryptographicException)
            {
                return (Signed: Sign(null), LeftOut: ex is InvalidOperationException
                    ? ex.Message : string.Format(Strings.Timestamp_NoAnswer, Timestamps.ServerHost));
            }
        }).ContinueWith(done =>
        {
            IsSigning = false;
            if (done.IsCompletedSuccessfully)
            {
                Signed(done.Result.Signed);
                if (done.Result.LeftOut is { } reason) Caution(string.Format(Strings.CertificateSign_SignedWithoutTimestamp, reason));
                else Notice(job.Timestamp ? Strings.CertificateSign_SignedWithTimestamp : Strings.CertificateSign_Signed);
            }
            else
            {
                ErrorRaised?.Invoke(Strings.CertificateSign_Failed, done.Exception?.InnerException?.Message);
            }
            Raise(nameof(IsSigning));
        }, Scheduler());
    }

    /// <summary>
    /// Puts the signature waiting in <see cref="Placement"/> on the page as part of its content, as large
    /// as fits in <paramref name="rect"/> (page space) and centred there.
    /// </summary>
    public void PlaceSignature(int page, PdfRect rect)
    {
        if (Placement is not { } signature || page < 0 || page >= PageCount) return;
        Placement = null;
        if (signature.Art is { IsEmpty: false } art)
        {
            // The art is y down from its box's top; the page is y up.
            var paths = art.Fitted(new PdfRect(rect.MinX, 0, rect.Width, rect.Height))
                .Select(path => path.Mapped(p => new PdfPoint(p.X, rect.MaxY - p.Y))).ToList();
            Edit(Strings.Action_Sign, document => document.DrawPaths(page, paths, signature.Color), [page]);
        }
        else if (signature.ImagePng is { } png)
        {
            var pixels = Pixels(png);
            var scale = Math.Min(rect.Width / pixels.Width, rect.Height / pixels.Height);
            double width = pixels.Width * scale, height = pixels.Height * scale;
            var box = new PdfRect(rect.MidX - width / 2, rect.MidY - height / 2, width, height);
            Edit(Strings.Action_Sign, document => document.DrawImage(page, box, pixels), [page]);
        }
    }

    /// <summary>A picture signature's PNG as BGRA pixels, at its own size. A method of its own, so drawn
    /// signatures never load the imaging types.</summary>
    private static PixelBuffer Pixels(byte[] png) =>
        Create.ImagePage.PixelsOf(System.Windows.Media.Imaging.BitmapDecoder.Create(new MemoryStream(png),
            System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0], int.MaxValue);

    /// <summary>The signed bytes are the file now: shown, saved as they are, and checked.</summary>
    private void Signed(byte[] data)
    {
        Replace(Open(data));
        _data = data;
        Edited();
        _changed = false;
        CheckSignatures(data);
    }

    private void CheckSignaturesOnce()
    {
        if (_signatures is null && !IsCheckingSignatures && State == EditorState.Ready && _data is not null)
            CheckSignatures(_data);
    }

    private void CheckSignatures(byte[] data)
    {
        _checking = data;
        // Signature dictionaries stand in the file's plain bytes, so this tells signed files apart at once.
        _signed = data.AsSpan().IndexOf("/ByteRange"u8) >= 0;
        IsCheckingSignatures = _signed;
        _signatures = [];
        if (!_signed)
        {
            Raise(nameof(Signatures));
            return;
        }
        Raise(nameof(IsCheckingSignatures));
        Task.Run(() =>
        {
            var found = SignatureInfo.Read(data);
            return (found, found.ToDictionary(signature => signature, SignatureTrust.Evaluate));
        }).ContinueWith(done =>
        {
            // A later check, of the bytes saved since, speaks instead.
            if (_checking != data) return;
            // A file whose structure the reader can't follow shows as holding no signature it could check.
            (_signatures, _trust) = done.IsCompletedSuccessfully ? done.Result : ([], []);
            _signed = _signatures.Count > 0;
            IsCheckingSignatures = false;
            Raise(nameof(Signatures));
            Raise(nameof(IsCheckingSignatures));
        }, Scheduler());
    }

    /// <summary>Results come back on the thread that asked (the window's), where there is one to come back to.</summary>
    private static TaskScheduler Scheduler() => SynchronizationContext.Current is null
        ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext();
}
