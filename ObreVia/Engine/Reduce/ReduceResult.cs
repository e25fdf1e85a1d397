namespace ObreVia.Engine.Reduce;

/// <summary>The reduced file, the bytes it saves, and whether it is smaller at all; when it isn't, Data is
/// the file as it was.</summary>
public sealed record ReduceResult(byte[] Data, long Saved, bool IsSmaller);
