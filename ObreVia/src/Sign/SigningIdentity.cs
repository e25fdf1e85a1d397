namespace ObreVia.Sign;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObreVia.Resources;
using Strings = ObreVia.Resources.Strings;

/// <summary>One signing certificate the user can pick.</summary>
public sealed class SigningIdentity(X509Certificate2 certificate, SigningIdentity.Source source,
  IReadOnlyList<X509Certificate2>? included = null)
{
  /// <summary>Where the private key for a certificate comes from.</summary>
  public enum Source
  {
    /// <summary>The Windows certificate store.</summary>
    Store,
    /// <summary>A smart card, recognised by its key provider.</summary>
    SmartCard,
    /// <summary>A PKCS#12 (.p12/.pfx) file the user opened.</summary>
    File,
    /// <summary>A certificate ObreVia itself issued.</summary>
    Own
  }

  public X509Certificate2 Certificate { get; } = certificate;

  public Source Origin { get; } = source;

  public CertificateInfo Info { get; } = CertificateInfo.Of(certificate);

  public string Id => Info.Fingerprint;

  public string Name => Info.Name.Length > 0 ? Info.Name : Strings.Certificate_Unnamed;
  // What to say where this certificate's key was kept.

  public string OriginText => Origin switch
  {
    Source.SmartCard => Strings.Certificate_SmartCard,
    Source.File => Strings.Certificate_File,
    Source.Own => Strings.Certificate_Own,
    _ => Strings.Certificate_Store
  };

  readonly IReadOnlyList<X509Certificate2> _included = included ?? [];
  // A file or an own certificate gives only the certificates that came with it, without self-issued roots;
  // anything else builds its chain with the machine's trust.

  public IReadOnlyList<X509Certificate2> Chain()
  {
    if (Origin is Source.File or Source.Own)
    {
      return [.. _included.Where(c => !CertificateInfo.IssuedByItself(c))];
    }
    using var chain = new X509Chain();
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    chain.ChainPolicy.DisableCertificateDownloads = true;
    chain.Build(Certificate);
    return [.. chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(e => e.Certificate)
      .Where(c => !CertificateInfo.IssuedByItself(c))];
  }
}

/// <summary>The certificates a user can sign with, from the store or from a file.</summary>
public static class CertificateStore
{
  [DllImport("crypt32.dll", SetLastError = true)]
  static extern bool CertGetCertificateContextProperty(nint certificate, uint propertyId, nint data, ref int size);

  /// <summary>
  /// The certificates of the current user that have a private key, can sign documents and are valid now,
  /// each once, ordered by name.
  /// </summary>
  public static List<SigningIdentity> StoreIdentities()
  {
    var identities = new List<SigningIdentity>();
    var seen = new HashSet<string>();
    try
    {
      using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.OpenExistingOnly);
      foreach (var certificate in store.Certificates)
      {
        if (!certificate.HasPrivateKey)
        {
          continue;
        }

        var identity = new SigningIdentity(certificate,
          IsOnSmartCard(certificate) ? SigningIdentity.Source.SmartCard : SigningIdentity.Source.Store);
        if (identity.Info.IsForSigningDocuments &&
            identity.Info.IsValidNow && seen.Add(identity.Id))
        {
          identities.Add(identity);
        }
      }
    }
    catch (CryptographicException) // not everywhere store is readable
    { }
    return identities.OrderBy(identity => identity.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
  }

  // The key provider of a certificate the store has, so as to know which of them is on a card.
  static bool IsOnSmartCard(X509Certificate2 certificate)
  {
    int size = 0;
    if (!CertGetCertificateContextProperty(certificate.Handle, 2, 0, ref size) || size <= 0) // 2 == CERT_KEY_PROV_INFO_PROP_ID
    {
      return false;
    }
    var data = Marshal.AllocHGlobal(size);
    try
    {
      if (!CertGetCertificateContextProperty(certificate.Handle, 2, data, ref size))
      {
        return false;
      }
      // The second field of the key provider info is the provider's name.
      var provider = Marshal.PtrToStringUni(Marshal.ReadIntPtr(data, nint.Size)) ?? "";
      return provider.Contains("Card", StringComparison.OrdinalIgnoreCase) ||
             provider.Contains("Token", StringComparison.OrdinalIgnoreCase);
    }
    finally
    {
      Marshal.FreeHGlobal(data);
    }
  }

  /// <summary>Opens a PKCS#12 file with its own chain, the key where there is one.</summary>
  public static SigningIdentity Open(string path, string password)
  {
    var collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password,
      X509KeyStorageFlags.EphemeralKeySet);
    var withKey = collection.FirstOrDefault(c => c.HasPrivateKey) ??
      throw new InvalidDataException(Strings.Certificate_NoKey);
    return new SigningIdentity(withKey, SigningIdentity.Source.File,
      [.. collection.Where(c => !ReferenceEquals(c, withKey))]);
  }
}
