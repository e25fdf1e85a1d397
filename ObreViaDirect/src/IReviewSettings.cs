namespace ObreVia.Direct;

/// <summary>
/// The settings the program reads and writes for its review.
/// </summary>
public interface IReviewSettings : IInstallationSettings
{
	bool ReviewSent { get; set; }

	ReviewDraft? Draft { get; set; }
}
