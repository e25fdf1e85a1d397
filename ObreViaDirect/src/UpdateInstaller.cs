/*
 * The installer an update file names: where it lies, how long it is, its SHA-256 (hex) and the
 * update key's signature of its bytes.
 */
namespace ObreVia.Direct;

public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature);
