/*
 * Sends one install count per UTC day to the site's installs endpoint, and only when the user's
 * setting allows it. IsDue checks the setting, the last day stored in settings and the day this
 * instance last tried. SendIfDueAsync marks the try, gets an ID from Installation.IdFor, posts the
 * JSON from Body and stores the day only on a success status. Failures return false instead of
 * throwing, except a cancellation the caller asked for.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace ObreVia.Direct;

/// <summary>Reports this program's install to the site's count, at most once a day,
/// and only when the user has allowed it.</summary>
public sealed class InstallCounter
{
    public static Uri Address => BelsarelSite.Served("https://belsarel.example/api/v1/installs");

    public const string Product = "pdf";

    public const string Platform = "windows";

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly IInstallCountSettings _settings;
    private readonly Uri _address;
    private readonly Func<string> _machine;
    /// <summary>
    /// Day of this instance's last attempt, so a failed send is not retried the same day while the
    /// program runs; unlike LastSentDay it is not stored in settings.
    /// </summary>
    private string _triedDay;

    /// <param name="address">Where the count is sent; null is <see cref="Address"/>.</param>
    public InstallCounter(HttpClient http, IInstallCountSettings settings, Func<string> machine,
        TimeProvider time = null, Uri address = null)
    {
        _http = http;
        _settings = settings;
        _machine = machine;
        _time = time ?? TimeProvider.System;
        _address = address ?? Address;
    }

    public static HttpClient CreateClient() =>
        new(CreateHandler()) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 64L * 1024 };

    public static SocketsHttpHandler CreateHandler() => new() { UseCookies = false, AllowAutoRedirect = false };

    public static string Day(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing build number (-1) becomes 0, so Version 10.0 gives "10.0.0"; any revision is
    /// dropped.
    /// </summary>
    public static string ThreeParts(Version version) =>
        string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");

    public static string Body(string install, Version app, Version windows) =>
        new JsonObject
        {
            ["install"] = install,
            ["product"] = Product,
            ["platform"] = Platform,
            ["version"] = ThreeParts(app),
            ["os"] = ThreeParts(windows)
        }.ToJsonString();

    public bool IsDue()
    {
        // A throwing clock or settings store makes the count not due, so the caller never sees the
        // exception.
        try
        {
            var today = Day(_time.GetUtcNow());
            return _settings.Enabled && _triedDay != today && _settings.LastSentDay != today;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> SendIfDueAsync(Version app, Version windows, CancellationToken cancel = default)
    {
        if (!IsDue())
            return false;
        var today = Day(_time.GetUtcNow());
        // Marked before sending, so a failure or a missing ID still blocks another try today.
        _triedDay = today;
        try
        {
            var install = Installation.IdFor(Product, _machine, _settings);
            if (install == null)
                return false;
            using var request = new HttpRequestMessage(HttpMethod.Post, _address)
            {
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Body(install, app, windows)))
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Only the status matters, so reading stops once the headers arrive.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!response.IsSuccessStatusCode)
                return false;
            _settings.LastSentDay = today;
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // Timeouts and network or settings errors end here; an OperationCanceledException
            // passes through only when the caller's own token was cancelled.
            return false;
        }
    }
}
