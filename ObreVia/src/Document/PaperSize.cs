using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>
/// Derives sensible default page sizes from the user's regional settings.
/// </summary>
public static class PaperSize
{
    /// <summary>
    /// Letter sized pages in countries that normally use it, A4 everywhere
    /// else.
    /// </summary>
    public static PdfSize Standard => System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName switch
    {
        "US" or "CA" or "MX" or "PH" or "CL" or "CO" or "VE" or "PR" => PdfSize.Letter,
        _ => PdfSize.A4
    };
}
