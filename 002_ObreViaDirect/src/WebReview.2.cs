using System.Globalization;

namespace ObreVia.Direct;

/// <summary>
/// Where a review is read, and left, on the website.
///
/// <para>The install id rides in the fragment of the address, and a fragment is not sent to the
/// server.</para>
/// </summary>
public static class WebReview
{
	public static Uri Address(string page, string siteLanguage, string install)
	{
		// The site's home address comes from the one place that says what it is.
		string? folder = null;
		try { folder = BelsarelSite.Folder(CultureInfo.GetCultureInfo(siteLanguage)); }
		catch (CultureNotFoundException) { }

		var path = folder is null ? page + "/review" : folder + "/" + page + "/review";
		return new Uri(BelsarelSite.Home, path + "#install=" + Uri.EscapeDataString(install));
	}
}
