/*
 * What settings.json keeps of the update business: the offer last found, so it can be made again
 * before the network is asked, and the last alert shown for a critical update.
 */
namespace ObreVia.Direct;

/// <param name="Signature">The installer's signature, in base64.</param>
public sealed record StoredUpdate(string Version, string Download, string Notes, string? File, long Length,
    string? Sha256, string? Signature, bool Critical);

public sealed record UpdateAlert(string Version, DateTimeOffset Date);
