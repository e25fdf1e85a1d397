namespace ObreVia.Foundation;

/// <summary>How to appear: the system's own, or the light or dark theme outright.</summary>
public enum Appearance { System, Light, Dark }

/// <summary>What to do with a document when it opens.</summary>
public enum OpenZoom { FitWidth, FitPage, ActualSize }
