namespace ObreVia.Direct;

// Settings for the review form.
public interface IReviewSettings : IInstallationSettings
{
    // The review has been sent.
    bool ReviewSent { get; set; }

    // What the user had typed in so far.
    ReviewDraft Draft { get; set; }
}

// Which input a failed submission turned out to be about.
public enum ReviewField { Rating, Name, Text, Other }
