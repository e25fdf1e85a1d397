namespace ObreVia.Engine.Compare;

/// <summary>Which version a pane or a place belongs to: the original (left) or the revised (right).</summary>
public enum CompareSide
{
    Original,
    Revised,
}
