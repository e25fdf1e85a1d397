namespace ObreVia.Engine.Reduce;

/// <summary>How far pictures are brought down: each preset has its resolution and JPEG quality.</summary>
public enum ReducePreset
{
    HighQuality,
    Balanced,
    Smallest,
}
