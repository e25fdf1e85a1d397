/*
 * Asks the product's site for its update manifest, a small JSON file:
 *   {"version": "1.3.0", "critical": false, "download": "<site page>", "notes": "<site page>",
 *    "installer": {"file": "<site address>", "length": 123, "sha256": "<hex>", "signature": "<base64>"}}
 * and tells from it whether a newer version is out. No network is Offline; a refusal or an answer
 * that is not such a manifest is Failed. An installer entry that is not whole, or lies off the site,
 * is dropped, and the update is then offered through the download page.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Direct;

public sealed class UpdateChecker(HttpClient http)
{
    private static Uri Address => new(BelsarelSite.Home, "pdf/update.json");

    /// <param name="windows">Sent along, so the site can answer for this Windows.</param>
    public async Task<UpdateCheck> CheckAsync(Version current, Version windows, CancellationToken cancel)
    {
        string text;
        try
        {
            using var response = await http.GetAsync(
                new Uri(Address, $"?os={InstallCounter.ThreeParts(windows)}"), cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new(UpdateStatus.Failed, null);
            text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (!cancel.IsCancellationRequested && IsOffline(e))
        {
            return new(UpdateStatus.Offline, null);
        }

        try
        {
            if (JsonNode.Parse(text) is not JsonObject manifest
                || UpdateManifest.ParseVersion((string?)manifest["version"]) is not { } version)
                return new(UpdateStatus.Failed, null);
            if (!UpdateManifest.IsNewer(version, current))
                return new(UpdateStatus.UpToDate, null);
            return new(UpdateStatus.Available, new UpdateInfo(version,
                UpdateManifest.Link((string?)manifest["download"], UpdateManifest.DefaultDownload),
                UpdateManifest.Link((string?)manifest["notes"], UpdateManifest.DefaultNotes),
                Installer(manifest["installer"] as JsonObject), (bool?)manifest["critical"] ?? false));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return new(UpdateStatus.Failed, null);
        }
    }

    // No answer at all: no connection, a socket error, or the client's timeout.
    private static bool IsOffline(Exception e) =>
        e is HttpRequestException { StatusCode: null } or SocketException or TaskCanceledException;

    private static UpdateInstaller? Installer(JsonObject? entry)
    {
        var file = (string?)entry?["file"];
        var length = (long?)entry?["length"] ?? 0;
        var sha256 = (string?)entry?["sha256"];
        var signature = (string?)entry?["signature"];
        if (!Uri.TryCreate(file, UriKind.Absolute, out var address)
            || UpdateManifest.Link(file, UpdateManifest.DefaultDownload) != address
            || length <= 0 || sha256 is not { Length: 64 } || signature == null)
            return null;
        return new UpdateInstaller(address, length, sha256, Convert.FromBase64String(signature));
    }
}
