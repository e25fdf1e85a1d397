namespace ObreVia.Engine.Redaction;

/// <summary>What a redaction match is: words the person typed, or one of the kinds of data
/// the search finds by itself.</summary>
public enum SensitiveKind
{
    Manual,
    Email,
    PhoneNumber,
    WebAddress,
    Iban,
    CardNumber,
}
