/*
 * Builds the idea-form address the same way, sharing WebReview's language folder. The application
 * code goes in the query and the install in the fragment.
 */
namespace ObreVia.Direct;

// Puts a customer into the idea form, with the install and the
// application already filled in.
public static class WebIdea
{
    // The code of this application.
    public const string App = "pdf";

    // Returns the address for the page answering as siteLanguage.
    public static Uri Address(string app, string siteLanguage, string install)
    {
        var folder = WebReview.Folder(siteLanguage);
        var relative = folder is null ? "ideas/new" : $"{folder}/ideas/new";

        return new Uri(BelsarelSite.Home,
            $"{relative}?app={Uri.EscapeDataString(app)}#install={Uri.EscapeDataString(install)}");
    }
}
