namespace ObreVia.Engine;

/// <summary>A point in PDF units: page space (y up) or display space (y down), as the caller says.</summary>
public readonly record struct PdfPoint(double X, double Y);
