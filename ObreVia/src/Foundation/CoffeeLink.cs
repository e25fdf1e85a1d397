/*
 * The "buy me a coffee" link at the foot of the settings panel, and the two addresses the About
 * page links to. Addresses come from the product site's one list of pages.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Documents;
using ObreVia.Direct;
using ObreVia.Document;

namespace ObreVia.Foundation;

public sealed class CoffeeLink : TextBlock
{
    /// <summary>Where a coffee can be bought for the maker.</summary>
    public static string Address => new Uri(BelsarelSite.Home, "coffee").AbsoluteUri;

    /// <summary>The support page, in the language shown.</summary>
    public static string SupportAddress => BelsarelSite.Page(BelsarelSite.Support, CultureInfo.CurrentUICulture).AbsoluteUri;

    public CoffeeLink()
    {
        Hyperlink link = new(new Run("\u2615 " + Strings.Settings_BuyCoffee)) { ToolTip = Address };
        link.Click += (_, _) => LinkOpener.Open(new Uri(Address));
        Inlines.Add(link);
        TextWrapping = TextWrapping.Wrap;
    }
}
