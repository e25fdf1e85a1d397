namespace ObreVia.Engine;

/// <summary>A word read off a page by text recognition, with the rectangle it covers in page space.</summary>
public readonly record struct RecognizedWord(string Text, PdfRect Rect);
