namespace ObreVia.Document;

/// <summary>
/// Progress of text recognition: how many items are done out of the total,
/// and whether the work was cancelled.
/// </summary>
public sealed record RecognitionProgress(int Done, int Total, bool IsCancelled = false);
