namespace ObreVia.Direct;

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
