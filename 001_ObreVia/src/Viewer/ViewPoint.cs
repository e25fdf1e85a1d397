namespace ObreVia.Viewer;

/// <summary>How the pages are fitted to the window.</summary>
public enum ZoomMode { FitWidth, FitPage, Custom }

/// <summary>Which corner of the crop box a drag is moving.</summary>
public enum Handle { TopLeft, TopRight, BottomLeft, BottomRight }
