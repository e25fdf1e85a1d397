/*
 * Checks a downloaded installer against the update file: its SHA-256 must be the one named there,
 * and its signature an ECDSA P-256 / SHA-256 signature of the bytes by the update key.
 */
using System.Security.Cryptography;

namespace ObreVia.Direct;

public static class UpdateSignature
{
    // The public half of the update key, as SubjectPublicKeyInfo. The private half never ships.
    private static readonly byte[] UpdateKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAED7JaqmZjPC8Q1gN4bK7dPzB2fxULNkZatzrR3EU+EW3+AFGgj9dCWNV7TBiR3ye08VWBzxaSJr3Tc8ALEbEhrQ==");

    /// <param name="publicKey">SubjectPublicKeyInfo bytes; null is the built-in update key.</param>
    public static bool Verify(byte[] data, UpdateInstaller installer, byte[]? publicKey)
    {
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), installer.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey ?? UpdateKey, out _);
            return key.KeySize == 256 && key.VerifyData(data, installer.Signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
