namespace ObreVia.Engine;

/// <summary>An entry of a document's outline (bookmarks): its title, the page it goes to (if any), and its entries.</summary>
public sealed record OutlineItem(string Title, int? Page, IReadOnlyList<OutlineItem> Children)
{
    public override string ToString() => Title;
}
