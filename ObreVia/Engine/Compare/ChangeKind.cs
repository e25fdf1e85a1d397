namespace ObreVia.Engine.Compare;

/// <summary>What happened to a passage between the original and the revised version.</summary>
public enum ChangeKind
{
    Added,
    Removed,
    Changed,
    Moved,
}
