using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObreVia.Sign;

/// <summary>
/// A display summary of an X.509 certificate — who it identifies, who issued it,
/// and whether it's fit to sign a document. The app's model owns what the user
/// sees: the platform certificate types aren't something a UI should reach for.
/// </summary>
public sealed record CertificateInfo
{
    public required string Name { get; init; } = "";
    public required string Email { get; init; } = "";
    public required string Organization { get; init; } = "";
    public required string Department { get; init; } = "";
    public required string Issuer { get; init; } = "";
    public required DateTime ValidFrom { get; init; }
    public required DateTime ValidUntil { get; init; }

    /// <summary>Issued by itself: subject == issuer, and the certificate forms a chain
    /// on its own (see <see cref="IssuedByItself"/>).</summary>
    public required bool IsSelfSigned { get; init; }

    /// <summary>Fit to sign documents: no key-usage extension or one allowing
    /// nonRepudiation or digitalSignature, and no extended key usage or one that lists
    /// a usage from <see cref="DocumentUsages"/>.</summary>
    public required bool IsForSigningDocuments { get; init; }

    /// <summary>SHA-256 of the certificate's encoded form, as lowercase hex.</summary>
    public required string Fingerprint { get; init; } = "";

    public bool IsValidNow => ValidFrom <= DateTime.Now && DateTime.Now <= ValidUntil;

    /// <summary>The extended key usages accepted for signing a document.</summary>
    private static readonly HashSet<string> DocumentUsages =
    [
        "1.3.6.1.5.5.7.3.4",    // emailProtection — OpenSSL/S/MIME certificates
        "1.3.6.1.5.5.7.3.36",   // documentSigning
        "1.3.6.1.4.1.311.10.3.12", // Microsoft document signing
        "1.2.840.113583.1.1.5", // Adobe PDF certified documents
        "2.5.29.37.0",          // any extended key usage
        "1.3.6.1.5.5.7.3.2",    // clientAuth — institutional certificates commonly carry only this
    ];

    /// <summary>Reads the parts people actually recognise about a certificate out
    /// of its distinguished names.</summary>
    public static CertificateInfo Of(X509Certificate2 certificate)
    {
        static string Part(X500DistinguishedName name, string oid)
        {
            foreach (X500RelativeDistinguishedName rdn in name.EnumerateRelativeDistinguishedNames())
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
                    return rdn.GetSingleElementValue() ?? "";
            return "";
        }

        X500DistinguishedName subject = certificate.SubjectName;
        X500DistinguishedName issuer = certificate.IssuerName;

        // The issuer's common name, or its organisation when it names none.
        string issuerName = Part(issuer, "2.5.4.3");
        if (issuerName.Length == 0)
            issuerName = Part(issuer, "2.5.4.10");

        X509KeyUsageExtension? keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        bool usage = keyUsage is null ||
                     (keyUsage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;

        X509EnhancedKeyUsageExtension? eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        bool documentUsage = eku is null || eku.EnhancedKeyUsages.Cast<Oid>()
            .Any(oid => oid.Value is { } value && DocumentUsages.Contains(value));

        // The emailAddress attribute of the subject, or else the email name the platform
        // reports for the certificate.
        string email = Part(subject, "1.2.840.113549.1.9.1");
        if (email.Length == 0)
            email = certificate.GetNameInfo(X509NameType.EmailName, false) ?? "";

        return new CertificateInfo
        {
            Name = Part(subject, "2.5.4.3") is { Length: > 0 } cn
                ? cn
                : certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "",
            Email = email,
            Organization = Part(subject, "2.5.4.10"),
            Department = Part(subject, "2.5.4.11"),
            Issuer = issuerName,
            ValidFrom = certificate.NotBefore,
            ValidUntil = certificate.NotAfter,
            IsSelfSigned = IssuedByItself(certificate),
            IsForSigningDocuments = usage && documentUsage,
            Fingerprint = certificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant(),
        };
    }

    /// <summary>Whether the certificate is self-issued: subject equals issuer, and a chain
    /// built without revocation checks or downloads holds the certificate alone, with no
    /// status beyond an untrusted root, an unsupported critical extension or being outside
    /// its validity period.</summary>
    public static bool IssuedByItself(X509Certificate2 certificate)
    {
        if (!certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData))
            return false;
        using X509Chain chain = new();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        chain.Build(certificate);
        return chain.ChainElements.Count == 1 &&
               chain.ChainStatus.All(static status => status.Status is
                   X509ChainStatusFlags.NoError or
                   X509ChainStatusFlags.NotTimeValid or
                   X509ChainStatusFlags.UntrustedRoot or
                   X509ChainStatusFlags.HasNotSupportedCriticalExtension);
    }
}
