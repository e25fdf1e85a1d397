namespace ObreVia.Sign;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObreVia.Engine.Signing;
using ObreVia.Resources;
using Strings = ObreVia.Resources.Strings;

/// <summary>Who a signature can be trusted to be: a certificate path and authority but no revocation check.</summary>
/// <param name="SignerIsTrusted">The signer certificate chains to a root Windows trusts.</param>
/// <param name="Why">In plain words what is wrong with it, where it is wrong.</param>
/// <param name="TimestampIsTrusted">The timestamp was given by an authority Windows trusts.</param>
public sealed record SignatureTrust(
  bool SignerIsTrusted,
  string Why,
  bool TimestampIsTrusted)
{
  /// <summary>Judges a signature by the certificate it was signed with and the time it carries.</summary>
  public static SignatureTrust Evaluate(SignatureInfo signature)
  {
    bool timestampTrusted = signature.Timestamp.HasValue && signature.TimestampMatches &&
      TrustsTimestampAuthority(signature.TimestampCertificates, at: signature.Timestamp);
    var (signerTrusted, why) = EvaluateSigner(signature, timestampTrusted ? signature.Timestamp : null);
    return new SignatureTrust(signerTrusted, why, timestampTrusted);
  }

  /// <summary>
  /// Whether the signer's certificate chains to a root this machine trusts, without a revocation check.
  /// </summary>
  /// <param name="time">The time the signature is judged at; without one the chain is judged at the moment it is checked.</param>
  public static (bool Trusted, string Why) EvaluateSigner(SignatureInfo signature, DateTimeOffset? time)
  {
    var certificate = signature.SignerCertificate;
    if (certificate == null)
    {
      return (false, Strings.Trust_NoCertificate);
    }
    using var chain = new X509Chain();
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    chain.ChainPolicy.DisableCertificateDownloads = true;
    chain.ChainPolicy.VerificationTime = (time ?? DateTimeOffset.Now).LocalDateTime;
    foreach (var certificateInTheChain in signature.Certificates)
    {
      if (!certificateInTheChain.RawData.AsSpan().SequenceEqual(certificate.RawData))
      {
        chain.ChainPolicy.ExtraStore.Add(certificateInTheChain);
      }
    }
    if (chain.Build(certificate))
    {
      return (true, "");
    }
    if (CertificateInfo.IssuedByItself(certificate))
    {
      return (false, Strings.Trust_SelfSigned);
    }
    var errors = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (all, status) => all | status.Status);
    if (errors.HasFlag(X509ChainStatusFlags.NotTimeValid))
    {
      return (false, time == null ? Strings.Trust_ExpiredNow : Strings.Trust_NotValidThen);
    }
    if (errors.HasFlag(X509ChainStatusFlags.UntrustedRoot) || errors.HasFlag(X509ChainStatusFlags.PartialChain))
    {
      return (false, Strings.Trust_UnknownAuthority);
    }
    return (false, Strings.Trust_NotTrusted);
  }

  /// <summary>
  /// Whether the certificates of a timestamp form a chain, valid for timestamping, to a root Windows trusts,
  /// without a revocation check. The first certificate is the authority's, the rest help build the chain.
  /// </summary>
  /// <param name="online">Whether missing certificates of the chain may be downloaded.</param>
  /// <param name="at">The time the timestamp was given; without one the chain is judged at the moment it is checked.</param>
  public static bool TrustsTimestampAuthority(IReadOnlyList<X509Certificate2> certificates, bool online = false, DateTimeOffset? at = null)
  {
    if (certificates.Count == 0)
    {
      return false;
    }
    using var chain = new X509Chain();
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    chain.ChainPolicy.DisableCertificateDownloads = !online;
    chain.ChainPolicy.VerificationTime = (at ?? DateTimeOffset.Now).LocalDateTime;
    chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.8")); // id-kp-timeStamping
    foreach (var certificate in certificates.Skip(1))
    {
      chain.ChainPolicy.ExtraStore.Add(certificate);
    }
    return chain.Build(certificates[0]);
  }
}
