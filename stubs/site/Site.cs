/*
 * Stand-in for the product's site (belsarel.example), for tests and runs on this machine. It serves
 * the update manifest (pdf/update.json) and an installer it makes and signs at start with the
 * update key's private half (update-key.pem: ECDSA P-256, SHA-256, DER), takes reviews (each field
 * checked against the form's limits; one review per install) and install counts (one per install
 * and UTC day). Everything is kept in memory.
 *
 *     dotnet run --project stubs/site -- [port] [published version]
 *
 * then point the program at it with OBREVIA_SITE=http://127.0.0.1:<port>/.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Stubs;

public sealed class Site : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _installer;
    private readonly byte[] _signature;
    private readonly HashSet<string> _counted = [];
    private readonly HashSet<string> _reviewed = [];

    /// <param name="port">0 takes a free one.</param>
    public Site(int port = 0, string version = "1.1.0")
    {
        Version = version;
        _installer = Encoding.UTF8.GetBytes($"Stand-in installer of ObreVia {version}\n")
            .Concat(RandomNumberGenerator.GetBytes(4096)).ToArray();
        using (var key = ECDsa.Create())
        {
            using var pem = typeof(Site).Assembly.GetManifestResourceStream("update-key.pem")!;
            key.ImportFromPem(new StreamReader(pem).ReadToEnd());
            _signature = key.SignData(_installer, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        if (port == 0)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Address { get; }

    /// <summary>The version the manifest offers.</summary>
    public string Version { get; }

    /// <summary>How many install-days have been counted.</summary>
    public int Installs { get { lock (_counted) return _counted.Count; } }

    private string InstallerName => $"ObreVia-{Version}-Setup.exe";

    public static void Main(string[] args)
    {
        using var site = new Site(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0,
            args.Length > 1 ? args[1] : "1.1.0");
        Console.WriteLine($"Stand-in site at {site.Address} offering {site.Version}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }   // closed
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            var (status, body) = (request.HttpMethod, path) switch
            {
                ("GET", "/pdf/update.json") => (200, Manifest(new Uri(request.Url, "/")).ToJsonString()),
                ("GET", _) when path == "/pdf/" + InstallerName => (200, null),
                ("POST", "/api/v1/installs") => Count(Read(request)),
                ("POST", "/api/v1/reviews") => Review(Read(request)),
                _ => (404, """{"error":"not_found"}"""),
            };
            response.StatusCode = status;
            var bytes = body == null ? _installer : Encoding.UTF8.GetBytes(body);
            response.ContentType = body == null ? "application/octet-stream" : "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            response.StatusCode = 400;
        }
        catch (HttpListenerException) { }   // the client went away
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    private static JsonObject Read(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadToEnd())!.AsObject();
    }

    private JsonObject Manifest(Uri home) => new()
    {
        ["version"] = Version,
        ["critical"] = false,
        ["download"] = new Uri(home, "pdf/download").AbsoluteUri,
        ["notes"] = new Uri(home, "pdf/whats-new").AbsoluteUri,
        ["installer"] = new JsonObject
        {
            ["file"] = new Uri(home, "pdf/" + InstallerName).AbsoluteUri,
            ["length"] = _installer.Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(_installer)),
            ["signature"] = Convert.ToBase64String(_signature),
        },
    };

    // One count per install, product and UTC day; a repeat that day is answered but not counted.
    private (int, string) Count(JsonObject count)
    {
        var install = (string?)count["install"];
        if (!Guid.TryParseExact(install, "D", out _))
            return (422, """{"error":"invalid","field":"install"}""");
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_counted)
            return _counted.Add($"{(string?)count["product"]} {install} {day}")
                ? (201, """{"status":"counted"}""") : (200, """{"status":"already_counted"}""");
    }

    private (int, string) Review(JsonObject review)
    {
        var install = (string?)review["install"];
        var name = review["name"]?.GetValueKind() == JsonValueKind.String ? (string?)review["name"] : null;
        var text = review["text"]?.GetValueKind() == JsonValueKind.String ? (string?)review["text"] : null;
        var field =
            review["rating"] is not JsonValue value || !value.TryGetValue<int>(out var rating) || rating is < 1 or > 5 ? "rating"
            : name == null || Runes(name) is < 2 or > 60 || !Printable(name) ? "name"
            : text == null || Runes(text) is < 20 or > 800 ? "text"
            : !Guid.TryParseExact(install, "D", out _) ? "install"
            : null;
        if (field != null)
            return (422, $$"""{"error":"invalid","field":"{{field}}"}""");
        lock (_reviewed)
            return _reviewed.Add($"{(string?)review["product"]} {install}")
                ? (201, """{"status":"received"}""") : (409, """{"error":"already_sent"}""");
    }

    private static int Runes(string text) => text.EnumerateRunes().Count();

    // No control, format or surrogate character and no unassigned code point; spaces are fine.
    private static bool Printable(string name) =>
        name.EnumerateRunes().All(c => c.Value == ' '
            || Rune.GetUnicodeCategory(c) is not (>= UnicodeCategory.Control and <= UnicodeCategory.Surrogate
                or UnicodeCategory.OtherNotAssigned));
}
