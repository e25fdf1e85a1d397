/*
 * Downloads an update installer into memory and writes it to disk only after checking the HTTP
 * status, the declared length, the actual byte count and the signature. A linked cancellation
 * source combines the caller's token with a stall timer that is rearmed after every chunk read.
 * The target folder is created and the file written only after UpdateSignature.Verify accepts the
 * bytes, and the saved path is returned.
 */
using System.Net;
using System.Net.Http;

namespace ObreVia.Direct;

// Fetches the installer named by the update file and checks it before use.
// The bytes go to disk only once their length and signature match the
// update file.
public sealed class UpdateDownloader(HttpClient http, byte[]? publicKey = null)
{
    private readonly HttpClient _http = http;
    private readonly byte[]? _publicKey = publicKey;

    // How long the transfer may sit with nothing arriving before it is
    // abandoned, so a stalled mirror cannot leave the downloader waiting.
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Throws HttpRequestException for any status but 200 and InvalidDataException when the length
    /// or signature does not match. A caller cancellation or a stall ends it with a cancellation
    /// exception.
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateInstaller installer,
        string folder,
        IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        // Progress resets the window, so a slow link keeps going while a
        // dead one stops.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The first window also covers the wait for the response headers.
        stalled.CancelAfter(Stall);

        // ResponseHeadersRead returns as soon as the headers arrive, so the length check below
        // runs before any of the body is read.
        using var response = await _http
            .GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token)
            .ConfigureAwait(false);

        if (response.StatusCode is not HttpStatusCode.OK)
            throw new HttpRequestException($"{installer.File} answered {(int)response.StatusCode}.");

        // Check the length before the download rather than after: a mirror
        // that sends the wrong installer should not cost the whole transfer,
        // least of all on a metered connection.
        if (response.Content.Headers.ContentLength is { } length && length != installer.Length)
            throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");

        // The buffer is sized from the update file, not the server. For a length of 1000 read as
        // 400, 400 and 200 bytes, progress reports 0.4, 0.8 and 1.0.
        var data = new byte[installer.Length];
        await using (var stream = await response.Content
            .ReadAsStreamAsync(stalled.Token)
            .ConfigureAwait(false))
        {
            var received = 0;
            while (received < data.Length)
            {
                var read = await stream.ReadAsync(data.AsMemory(received), stalled.Token).ConfigureAwait(false);
                // A read of zero means the stream has ended; a short total is caught after the
                // loop.
                if (read is 0)
                    break;

                received += read;
                stalled.CancelAfter(Stall);
                progress?.Report((double)received / data.Length);
            }

            // An answer that is too short, or one with anything after the expected
            // length, is not the installer the update file describes.
            if (received != data.Length || await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false) is not 0)
                throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
        }

        // The whole buffer is verified before anything touches the disk.
        if (!UpdateSignature.Verify(data, installer, _publicKey))
            throw new InvalidDataException("The installer is not signed with the BelsaRel update key.");

        Directory.CreateDirectory(folder);

        // A path ending in "/Setup.exe" keeps that name, while an empty name or one without
        // ".exe", such as "/download", falls back to the fixed name.
        var name = Path.GetFileName(installer.File.AbsolutePath);
        var path = Path.Combine(folder,
            name is { Length: >0 } && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? name : "ObreVia-Setup.exe");

        // Only the caller's token applies here, so the stall timer no longer limits the write; an
        // existing file at the path is overwritten.
        await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
        return path;
    }
}
