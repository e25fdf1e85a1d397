namespace ObreVia.Engine.Compare;

/// <summary>
/// One difference: Left in the original, Right in the revised version. IsVisual marks one found by the look
/// of a page without text (a scan) rather than by its words.
/// </summary>
public sealed record Change(ChangeKind Kind, ChangeSide Left, ChangeSide Right, bool IsVisual = false);
