using System.Text.Json.Serialization;

namespace ObreVia.Engine;

/// <summary>
/// A colour with alpha, each part a fraction from 0 to 1. Stored in settings by System.Text.Json as its
/// four fractions.
/// </summary>
public readonly record struct Rgba(double Red, double Green, double Blue, double Alpha)
{
    public static Rgba Black => new(0, 0, 0, 1);

    /// <summary>The parts as 0–255 values, rounded.</summary>
    [JsonIgnore]
    public (uint R, uint G, uint B, uint A) Bytes => (ToByte(Red), ToByte(Green), ToByte(Blue), ToByte(Alpha));

    public static Rgba FromBytes(uint r, uint g, uint b, uint a) => new(r / 255.0, g / 255.0, b / 255.0, a / 255.0);

    private static uint ToByte(double part) => (uint)Math.Round(Math.Clamp(part, 0, 1) * 255);
}
