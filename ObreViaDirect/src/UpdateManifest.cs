/*
 * The rules for what the update manifest says: how a version is written and compared, and which
 * links from it are taken. Only links on the product's own site are; anything else falls back to
 * the site's download or what's-new page.
 */
namespace ObreVia.Direct;

public static class UpdateManifest
{
    public static Uri DefaultDownload => new(BelsarelSite.Home, BelsarelSite.Download);

    public static Uri DefaultNotes => new(BelsarelSite.Home, BelsarelSite.WhatsNew);

    /// <summary>Three parts, and a fourth only when it is above zero — so 1.2.0.0, 1.2 and
    /// 1.2.0 are all the same version, as the manifest writes it.</summary>
    public static Version Normalize(Version version) =>
        version.Revision > 0
            ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), version.Revision)
            : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));

    /// <summary>Null for anything that is not a version.</summary>
    public static Version? ParseVersion(string? text) =>
        Version.TryParse(text, out var version) ? Normalize(version) : null;

    public static bool IsNewer(Version candidate, Version current) =>
        Normalize(candidate) > Normalize(current);

    /// <summary>The link when it is an address on the product's site, else
    /// <paramref name="fallback"/>: a manifest must not send anybody elsewhere.</summary>
    public static Uri Link(string? text, Uri fallback) =>
        Uri.TryCreate(text, UriKind.Absolute, out var link) && BelsarelSite.Home.IsBaseOf(link) ? link : fallback;
}
