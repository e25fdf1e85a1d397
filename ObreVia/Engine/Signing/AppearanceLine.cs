namespace ObreVia.Engine.Signing;

/// <summary>One line of text in a signature's appearance; the baseline starts at its left end.</summary>
public sealed record AppearanceLine(string Text, PdfPoint Baseline, double Size);
