namespace ObreVia.Engine;

/// <summary>A run of character indices in a page's text; the default value is empty.</summary>
public readonly record struct CharRange(int Start, int Length)
{
    public bool IsEmpty => Length <= 0;
}
