/*
 * Builds the review-form address relative to the site's home, adding the language folder when the
 * language code names a culture, and carries the install in the fragment.
 */
using System.Globalization;

namespace ObreVia.Direct;

// Puts a customer into the review form. A fragment carries the install.
public static class WebReview
{
    public static Uri Address(string page, string siteLanguage, string install)
    {
        var folder = Folder(siteLanguage);
        var relative = folder is null ? $"{page}/review" : $"{folder}/{page}/review";

        // For page "pdf" and folder "de" this gives "de/pdf/review#install=…"; without a folder it
        // gives "pdf/review#install=…".
        return new Uri(BelsarelSite.Home, $"{relative}#install={Uri.EscapeDataString(install)}");
    }

    // A language code no culture answers to gives null.
    internal static string? Folder(string siteLanguage)
    {
        try
        {
            // Only CultureNotFoundException is caught; anything else thrown here reaches the
            // caller.
            return BelsarelSite.Folder(CultureInfo.GetCultureInfo(siteLanguage));
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
