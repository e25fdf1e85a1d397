/*
 * The review as the app handles it: the draft lives in the settings until it is sent, is checked
 * with ReviewRules before anything goes out, and is sent cleaned, once per install.
 */
namespace ObreVia.Direct;

public sealed class Reviewer(ReviewSender sender, IReviewSettings settings, string product, Func<string> machine)
{
    /// <summary>What has been entered so far, kept between openings of the form; a form
    /// left empty keeps nothing.</summary>
    public ReviewDraft Draft
    {
        get => settings.Draft ?? ReviewDraft.Empty;
        set => settings.Draft = value.IsEmpty ? null : value;
    }

    public bool IsSent => settings.ReviewSent;

    /// <summary>Sends the draft. A draft ReviewRules refuses is not sent but answered as
    /// Invalid with the field's name, as the site would.</summary>
    public async Task<ReviewOutcome> SendAsync(CancellationToken cancel = default)
    {
        if (settings.ReviewSent)
            return new ReviewOutcome.AlreadySent();
        var draft = Draft;
        if (ReviewRules.Problem(draft) is { } problem)
            return new ReviewOutcome.Invalid(problem.ToString().ToLowerInvariant());
        if (Installation.IdFor(product, machine, settings) is not { } install)
            return new ReviewOutcome.Failed(0);
        var outcome = await sender.SendAsync(
            draft with { Name = ReviewRules.CleanName(draft.Name), Text = ReviewRules.CleanText(draft.Text) },
            install, product, cancel).ConfigureAwait(false);
        if (outcome.IsDone)
        {
            settings.ReviewSent = true;
            settings.Draft = null;
        }
        return outcome;
    }
}
