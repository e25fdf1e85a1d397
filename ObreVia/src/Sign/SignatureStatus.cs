namespace ObreVia.Sign;

using ObreVia.Engine.Signing;
using Strings = ObreVia.Resources.Strings;

/// <summary>What a signature comes to, for the signature bar and the Signatures list: a verdict with its glyph,
/// colour, title and detail. The lowest rank is the worst.</summary>
public sealed record SignatureStatus(int Rank, string Glyph, string BrushKey, string Title, string Detail, SignatureStatus.Level Severity)
{
  public enum Level { Valid, Caution, Invalid }

  public static SignatureStatus Of(SignatureInfo signature, SignatureTrust trust)
  {
    if (!signature.Intact)
    {
      return new(0, "\uEA39", "SystemFillColorCriticalBrush", Strings.Status_InvalidTitle, Strings.Status_InvalidDetail, Level.Invalid);
    }
    var signer = string.Format(Strings.Status_SignedBy, signature.SignerName.Length > 0 ? signature.SignerName : Strings.Status_UnknownSigner);
    if (!trust.SignerIsTrusted)
    {
      var detail = signature.ModifiedAfterSigning ? Strings.Status_UntrustedAdded : Strings.Status_UntrustedUnchanged;
      return new(1, "\uE7BA", "SystemFillColorCautionBrush", Strings.Status_NotTrustedTitle,
        trust.Why.Length > 0 ? detail + " " + trust.Why : detail, Level.Caution);
    }
    return new(2, "\uE930", "SystemFillColorSuccessBrush", signer,
      signature.ModifiedAfterSigning ? Strings.Status_ValidAdded : Strings.Status_ValidUnchanged, Level.Valid);
  }
}
