/*
 * What an update check comes back with: how it went and, when a newer version is out, what the
 * manifest says about it.
 */
namespace ObreVia.Direct;

public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update);

/// <param name="Download">The site's download page, for when there is no installer to run.</param>
/// <param name="Notes">The page that tells what is new.</param>
public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);
