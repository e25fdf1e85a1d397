namespace ObreVia.Engine;

/// <summary>An engine failure; <see cref="Error" /> says which, the message is for logs and fallbacks.</summary>
public sealed class PdfException(PdfError error, string? message = null)
    : Exception(message ?? $"PDF error: {error}")
{
    public PdfError Error { get; } = error;
}
