using System.Diagnostics;

namespace ObreVia.Document;

/// <summary>
/// Opens link targets with the system handler, provided the scheme is safe.
/// </summary>
public static class LinkOpener
{
    /// <summary>Opens a web link or a mail link in the default application.</summary>
    public static void Open(Uri url)
    {
        if (url.Scheme is not ("http" or "https" or "mailto"))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // The system handler is optional, which is no reason to fail.
        }
    }
}
