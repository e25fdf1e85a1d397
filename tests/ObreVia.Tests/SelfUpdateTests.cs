/*
 * Checks that the documents saved in preferences for reopening after an update are handed out only
 * once. Loading the same preferences folder again proves that the first take was written back to
 * disk.
 */
using ObreVia.Direct;
using ObreVia.Foundation;

namespace ObreVia.Tests;

public sealed class SelfUpdateTests
{
    [Fact]
    public void DocumentsToReopenAreTakenOnce()
    {
        var folder = DirectTests.TempFolder();
        Preferences.UseFolder(folder);
        Preferences.Shared.ReopenAfterUpdate = new(["/docs/a.pdf", "/docs/b.pdf"], DateTimeOffset.UtcNow);

        Assert.Equal(["/docs/a.pdf", "/docs/b.pdf"], SelfUpdate.TakeDocumentsToReopen());
        // Read back from the file: taking them was saved.
        Preferences.UseFolder(folder);
        Assert.Empty(SelfUpdate.TakeDocumentsToReopen());
        Directory.Delete(folder, true);
    }
}
