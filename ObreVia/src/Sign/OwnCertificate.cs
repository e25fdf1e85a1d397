namespace ObreVia.Sign;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Resources;
using Strings = ObreVia.Resources.Strings;

/// <summary>The certificate ObreVia itself created, kept on this machine.</summary>
public static class OwnCertificate
{
  static string FilePath => Path.Combine(Preferences.Folder, "certificate.dat");
  sealed record Stored(byte[] Pkcs12, string Password);

  /// <summary>What distinguishes our own ciphering of the stored certificate from loose bytes.</summary>
  static readonly byte[] Entropy = "ObreVia certificate"u8.ToArray();
  // Windows protects the stored file for this account; the random password only serves the PKCS#12 export.

  public static SigningIdentity? Load()
  {
    try
    {
      if (!File.Exists(FilePath))
      {
        return null;
      }
      var stored = JsonSerializer.Deserialize<Stored>(
        ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser));
      if (stored == null)
      {
        return null;
      }
      var certificate = X509CertificateLoader.LoadPkcs12(stored.Pkcs12, stored.Password,
        X509KeyStorageFlags.EphemeralKeySet);
      return certificate.HasPrivateKey ? new SigningIdentity(certificate, SigningIdentity.Source.Own) : null;
    }
    catch
    {
      return null;
    }
  }

  public static void Delete()
  {
    try
    {
      File.Delete(FilePath);
    }
    catch (IOException)
    { }
  }

  /// <summary>Creates a certificate, keeps it, and hands it out as a signing identity.</summary>
  public static SigningIdentity Create(string name, string email, string organization,
    string department)
  {
    using var certificate = PdfSigner.MakeSelfSignedCertificate(name, email, organization, department, 5);
    var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    var pkcs12 = certificate.Export(X509ContentType.Pfx, password);
    Directory.CreateDirectory(Preferences.Folder);
    var protectedBytes = ProtectedData.Protect(
      JsonSerializer.SerializeToUtf8Bytes(new Stored(pkcs12, password)), Entropy, DataProtectionScope.CurrentUser);
    var temp = FilePath + ".tmp";
    File.WriteAllBytes(temp, protectedBytes);
    File.Move(temp, FilePath, overwrite: true);
    return Load() ?? throw new CryptographicException(Strings.Certificate_NotSaved);
  }
}
