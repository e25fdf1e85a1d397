namespace ObreVia.Engine.Compare;

/// <summary>One row of the side-by-side view: an original page and/or the revised page matching it.</summary>
public readonly record struct PageRow(int? Left, int? Right);
