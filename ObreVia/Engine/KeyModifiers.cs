namespace ObreVia.Engine;

/// <summary>Keys held with a key or mouse event; the values are PDFium's form event flags.</summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Shift = 1 << 0,
    Control = 1 << 1,
    Alt = 1 << 2,
}
