using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Direct;

/// <summary>Sends a review to the site and tells what the site made of it.</summary>
public sealed class ReviewSender(HttpClient http)
{
    private static Uri Address => BelsarelSite.Served("https://belsarel.example/api/v1/reviews");

    public static HttpClient CreateClient() => InstallCounter.CreateClient();

    /// <summary>Created is Sent; Conflict means this install has sent one already; the site
    /// names a field it refuses in <c>{"field": …}</c>; a busy site or no network is TryLater.</summary>
    public async Task<ReviewOutcome> SendAsync(ReviewDraft review, string install, string product,
        CancellationToken cancel = default)
    {
        var body = new JsonObject
        {
            ["rating"] = review.Rating,
            ["name"] = review.Name,
            ["text"] = review.Text,
            ["install"] = install,
            ["product"] = product
        }.ToJsonString();
        try
        {
            using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await http.PostAsync(Address, content, cancel).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK or HttpStatusCode.Created:
                    return new ReviewOutcome.Sent();
                case HttpStatusCode.Conflict:
                    return new ReviewOutcome.AlreadySent();
                case HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable:
                    return new ReviewOutcome.TryLater();
                case HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableContent:
                    var field = await Field(response, cancel).ConfigureAwait(false);
                    return field != null ? new ReviewOutcome.Invalid(field) : new ReviewOutcome.Failed((int)response.StatusCode);
                default:
                    return new ReviewOutcome.Failed((int)response.StatusCode);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return new ReviewOutcome.TryLater();
        }
    }

    private static async Task<string?> Field(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            return (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false))?["field"];
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

public sealed record ReviewDraft(int Rating, string Name, string Text)
{
    public static readonly ReviewDraft Empty = new(0, "", "");

    /// <summary>True while nothing has been entered — no rating, and a name and a note
    /// of blank characters only.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Rating == 0 && string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Text);
}

public abstract record ReviewOutcome
{
    private ReviewOutcome()
    {
    }

    /// <summary>True once the review is sent, now or before.</summary>
    public bool IsDone => this is Sent or AlreadySent;

    public sealed record Sent : ReviewOutcome;

    /// <summary>The review had already been sent.</summary>
    public sealed record AlreadySent : ReviewOutcome;

    /// <param name="Field">The server's own word for what it could not accept.</param>
    public sealed record Invalid(string Field) : ReviewOutcome
    {
        public ReviewField Part => Field switch
        {
            "rating" => ReviewField.Rating,
            "name" => ReviewField.Name,
            "text" => ReviewField.Text,
            _ => ReviewField.Other,
        };
    }

    public sealed record TryLater : ReviewOutcome;

    public sealed record Failed(int Status) : ReviewOutcome;
}
