namespace ObreVia.Direct;

/// <summary>
/// The settings the program reads and writes for its installation, its review and its install count.
/// </summary>
public interface IInstallationSettings
{
	string Install { get; set; }
}

public interface IReviewSettings : IInstallationSettings
{
	bool ReviewSent { get; set; }

	ReviewDraft? Draft { get; set; }
}

public interface IInstallCountSettings : IInstallationSettings
{
	bool Enabled { get; set; }

	string LastSentDay { get; set; }
}
