/*
 * Signing and checking signatures. A certificate signature is appended to the file's bytes as an
 * incremental update off the UI thread; the signed bytes then become the file itself, so saving writes
 * them byte for byte. The signatures a file holds are read and checked off the UI thread too, the
 * first time anyone asks about them and again after each signing.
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
    private bool _signed;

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

    public SignatureTrust TrustOf(SignatureInfo signature) => SignatureTrust.Evaluate(signature);

    /// <summary>
    /// Signs the file as it is now with the job's certificate, on <paramref name="page"/>: in
    /// <paramref name="rect"/> (page space) unless the job asks for an invisible signature or there is no rectangle.
    /// </summary>
    public void SignWithCertificate(CertificateSignJob job, int page, PdfRect? rect)
    {
        if (!CanSignWithCertificate) return;
        CertificatePlacement = null;
        var now = DateTimeOffset.Now;
        PdfRect? box = job.Appearance == CertificateSignJob.Look.Invisible ? null : rect;
        var appearance = box is { } shown ? SignatureAppearanceBuilder.Make(job, shown.Size, now) : null;
        byte[] data = FileData(false);
        var chain = job.Identity.Chain();
        page = Math.Clamp(page, 0, PageCount - 1);
        IsSigning = true;
        SigningAs = job.Identity.Name;
        Raise(nameof(SigningAs));
        Raise(nameof(IsSigning));

        byte[] Sign(Func<byte[], byte[]>? timestamp) => PdfSigner.Sign(data, job.Identity.Certificate, chain,
            page, box, appearance, job.Reason, job.Location, now, timestamp);
        SigningFinished = Task.Run(() =>
        {
            if (!job.Timestamp) return (Signed: Sign(null), Stamped: false);
            // An authority that can't be reached leaves the signature without a timestamp, not unsigned.
            try { return (Signed: Sign(Timestamps.Answer), Stamped: true); }
            catch (Exception ex) when (ex is InvalidOperationException or CryptographicException)
            {
                return (Signed: Sign(null), Stamped: false);
            }
        }).ContinueWith(done =>
        {
            IsSigning = false;
            if (done.IsCompletedSuccessfully)
            {
                Signed(done.Result.Signed);
                if (job.Timestamp && !done.Result.Stamped) Caution(Strings.CertificateSign_SignedWithoutTimestamp);
                else Notice(job.Timestamp ? Strings.CertificateSign_SignedWithTimestamp : Strings.CertificateSign_Signed);
            }
            else
            {
                ErrorRaised?.Invoke(Strings.CertificateSign_Failed, done.Exception?.InnerException?.Message);
            }
            Raise(nameof(IsSigning));
        }, Scheduler());
    }

    /// <summary>The signed bytes are the file now: shown, saved as they are, and checked.</summary>
    private void Signed(byte[] data)
    {
        Replace(Open(data));
        _data = data;
        _changed = false;
        if (!IsEdited)
        {
            IsEdited = true;
            Raise(nameof(IsEdited));
            EditedChanged?.Invoke();
        }
        CheckSignatures(data);
    }

    private void CheckSignaturesOnce()
    {
        if (_signatures is null && !IsCheckingSignatures && State == EditorState.Ready && _data is not null)
            CheckSignatures(_data);
    }

    private void CheckSignatures(byte[] data)
    {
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
        Task.Run(() => SignatureInfo.Read(data)).ContinueWith(done =>
        {
            // A file whose structure the reader can't follow shows as holding no signature it could check.
            _signatures = done.IsCompletedSuccessfully ? done.Result : [];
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
