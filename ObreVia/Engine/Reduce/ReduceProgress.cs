namespace ObreVia.Engine.Reduce;

/// <summary>Pages done out of all of them.</summary>
public sealed record ReduceProgress(int Done, int Total);
