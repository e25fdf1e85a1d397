namespace ObreVia.Engine.Compare;

/// <summary>What a comparison found: the changes in reading order, and the pages of both versions lined up.</summary>
public sealed class Comparison(IReadOnlyList<Change> changes, IReadOnlyList<PageRow> rows)
{
    public IReadOnlyList<Change> Changes { get; } = changes;

    public IReadOnlyList<PageRow> Rows { get; } = rows;

    /// <summary>Rows pairing pages by number, shown before any comparison has lined them up.</summary>
    public static IReadOnlyList<PageRow> PlainRows(int leftPageCount, int rightPageCount) =>
        [.. Enumerable.Range(0, Math.Max(leftPageCount, rightPageCount))
            .Select(i => new PageRow(i < leftPageCount ? i : null, i < rightPageCount ? i : null))];
}
