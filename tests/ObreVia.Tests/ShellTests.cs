using System.Globalization;
using ObreVia.Foundation;
using ObreVia.Home;

namespace ObreVia.Tests;

/// <summary>The shell's plain rules: the recent-documents list and the language shown.</summary>
public sealed class ShellTests : IDisposable
{
    // Each test keeps its list in preferences of its own, which are never saved. The list keeps
    // only paths, so no editor is needed to record one.
    public ShellTests() => RecentDocuments.Store = Preferences.InMemory();

    public void Dispose() => RecentDocuments.Store = null;

    static void Opened(string path) => RecentDocuments.Opened(path, null!);

    [Fact]
    public void RecentDocumentsAreNewestFirstWithoutRepeats()
    {
        Opened(@"C:\Docs\a.pdf");
        Opened(@"C:\Docs\b.pdf");
        Opened(@"C:\DOCS\A.pdf");

        Assert.Equal([@"C:\DOCS\A.pdf", @"C:\Docs\b.pdf"], RecentDocuments.Paths);
    }

    [Fact]
    public void RecentDocumentsDropTheOldestPastTheLimit()
    {
        for (int i = 0; i <= RecentDocuments.Limit; i++)
            Opened($@"C:\Docs\{i}.pdf");

        Assert.Equal(RecentDocuments.Limit, RecentDocuments.Paths.Count);
        Assert.Equal($@"C:\Docs\{RecentDocuments.Limit}.pdf", RecentDocuments.Paths[0]);
        Assert.DoesNotContain(@"C:\Docs\0.pdf", RecentDocuments.Paths);
    }

    [Fact]
    public void RemoveTakesOneFileOffAndClearEmptiesTheList()
    {
        Opened(@"C:\Docs\a.pdf");
        Opened(@"C:\Docs\b.pdf");

        RecentDocuments.Remove(@"C:\DOCS\B.PDF");
        Assert.Equal([@"C:\Docs\a.pdf"], RecentDocuments.Paths);

        RecentDocuments.Clear();
        Assert.Empty(RecentDocuments.Paths);
    }

    [Fact]
    public void TheLanguageShownIsTheNearestOneOffered()
    {
        Assert.Equal("de", AppLanguage.Shown(CultureInfo.GetCultureInfo("de-AT")));
        Assert.Equal("pt-BR", AppLanguage.Shown(CultureInfo.GetCultureInfo("pt-BR")));
        Assert.Equal("en", AppLanguage.Shown(CultureInfo.GetCultureInfo("sv-SE")));
    }
}
