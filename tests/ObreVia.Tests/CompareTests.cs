/*
 * Builds text documents with one list of lines per page, runs Comparer.Compare on an original and
 * a revised copy, and checks the change list, the page rows that pair pages side by side, the
 * layout built on those rows, visual changes on image-only pages, cancellation and the PDF report.
 * Written and Scan make the inputs. Compare passes a progress reporter with no handler and a token
 * that never cancels. OnLine checks that a change side holds one mark on one given line.
 */
using ObreVia.Engine;
using ObreVia.Engine.Compare;

namespace ObreVia.Tests;

/// <summary>Comparing two versions of a document through the engine, and the report of what changed.</summary>
public class CompareTests
{
    // Pages of lines 40 points apart from y = 700 down, each a list of lines.
    private static PdfDocument Written(params string[][] pages)
    {
        var document = new PdfDocument();
        for (int page = 0; page < pages.Length; page++)
        {
            document.InsertBlankPage(page, PdfSize.A4);
            document.Draw(page, pages[page].Select((line, i) => new PdfDocument.TextLine(line, new PdfPoint(72, 700 - 40 * i), 20)));
        }
        return document;
    }

    private static readonly PdfDocument Original = Written(
        ["One two three four", "The quick brown fox", "Parking is free here", "Lunch is at noon"],
        ["Thanks for reading", "Closing remarks follow now"]);

    private static readonly PdfDocument Revised = Written(
        ["One two three four five six", "The quick red fox", "Lunch is at noon"],
        ["Closing remarks follow now", "Parking is free here"]);

    private static Comparison Compare(PdfDocument left, PdfDocument right) =>
        Comparer.Compare(left, right, new Progress<double>(), CancellationToken.None);

    // A mark on the line drawn at baseline y (page space) covers that baseline's display height, 842 - y.
    private static void OnLine(ChangeSide side, int page, int line)
    {
        Assert.Equal(page, side.Page);
        var mark = Assert.Single(side.Marks);
        Assert.Equal(page, mark.Page);
        double baseline = 842 - (700 - 40 * line);
        Assert.InRange(baseline, mark.Rect.MinY, mark.Rect.MaxY + 6);
        Assert.True(mark.Rect.Height < 30);
    }

    [Fact]
    public void AddedRemovedChangedAndMovedPassagesAreFoundWithTheirPagesAndPlaces()
    {
        var changes = Compare(Original, Revised).Changes;
        Assert.Equal(4, changes.Count);

        var added = Assert.Single(changes, c => c.Kind == ChangeKind.Added);
        Assert.Equal("five six", added.Right.Text);
        OnLine(added.Right, 0, 0);
        Assert.True(added.Right.Marks[0].Rect.MinX > 200, "the mark starts after \"four\"");
        // An added passage has no page on the original side but still carries an anchor there.
        Assert.Null(added.Left.Page);
        Assert.NotNull(added.Left.Anchor);

        var changed = Assert.Single(changes, c => c.Kind == ChangeKind.Changed);
        Assert.Equal(("brown", "red"), (changed.Left.Text, changed.Right.Text));
        OnLine(changed.Left, 0, 1);
        OnLine(changed.Right, 0, 1);

        var removed = Assert.Single(changes, c => c.Kind == ChangeKind.Removed);
        Assert.Equal("Thanks for reading", removed.Left.Text);
        OnLine(removed.Left, 1, 0);

        var moved = Assert.Single(changes, c => c.Kind == ChangeKind.Moved);
        Assert.Equal("Parking is free here", moved.Left.Text);
        OnLine(moved.Left, 0, 2);
        OnLine(moved.Right, 1, 1);
        Assert.All(changes, c => Assert.False(c.IsVisual));
    }

    [Fact]
    public void IdenticalDocumentsHaveNoChanges()
    {
        var comparison = Compare(Original, Written(
            ["One two three four", "The quick brown fox", "Parking is free here", "Lunch is at noon"],
            ["Thanks for reading", "Closing remarks follow now"]));
        Assert.Empty(comparison.Changes);
        Assert.Equal([new PageRow(0, 0), new PageRow(1, 1)], comparison.Rows);
    }

    [Fact]
    public void AnInsertedPageGetsARowOfItsOwnAndTheRestStayBesideTheirMatch()
    {
        using var original = Written(["First page words here"], ["Second page words here"]);
        using var revised = Written(["First page words here"], ["A page put in between"], ["Second page words here"]);
        var rows = Compare(original, revised).Rows;
        // PageRow(null, 1) is the inserted page with no original counterpart, and the original's
        // second page pairs with the revised third.
        Assert.Equal([new PageRow(0, 0), new PageRow(null, 1), new PageRow(1, 2)], rows);

        var layout = new CompareLayout(rows, original.DisplaySizes, revised.DisplaySizes);
        var left = layout.Pages(CompareSide.Original)[1];
        Assert.Equal(left.Y, layout.Pages(CompareSide.Revised)[2].Y);
        // A place out of view is centred; one in view leaves the view where it is.
        Assert.Equal(left.MidY - 200, layout.Reveal(left.Inset(0, 371), null, 400, 0, CompareSide.Original), 3);
        Assert.Equal(left.Y - 10, layout.Reveal(left.Inset(0, 371), null, 800, left.Y - 10, CompareSide.Original));
    }

    // A white page of 100 by 141 pixels with a black square where asked.
    private static PdfDocument Scan(int x, int y)
    {
        var pixels = new PixelBuffer(100, 141);
        // Each pixel takes four bytes, all set to 255 first. Clearing the first three bytes of
        // each pixel in the square turns it black and leaves the fourth byte at 255.
        Array.Fill(pixels.Data, (byte)255);
        for (int row = y; row < y + 20; row++)
            for (int column = x; column < x + 20; column++)
                pixels.Data.AsSpan(row * pixels.Stride + column * 4, 3).Clear();
        var document = new PdfDocument();
        document.InsertImagePage(0, PdfSize.A4, null, pixels);
        return document;
    }

    [Fact]
    public void ScannedPagesThatLookDifferentGiveAVisualChangeWhereTheyDiffer()
    {
        Assert.Empty(Compare(Scan(10, 10), Scan(10, 10)).Changes);

        var change = Assert.Single(Compare(Scan(10, 10), Scan(60, 100)).Changes);
        Assert.True(change.IsVisual);
        Assert.Equal(ChangeKind.Changed, change.Kind);
        var area = Assert.Single(change.Right.Marks).Rect;
        // The squares span pixels 10-30 and 60-80 across, 10-30 and 100-120 down; a pixel is 5.95 points.
        Assert.InRange(area.MinX, 40, 75);
        Assert.InRange(area.MaxX, 460, 500);
        Assert.InRange(area.MinY, 40, 75);
        Assert.InRange(area.MaxY, 700, 740);
    }

    [Fact]
    public void ACancelledComparisonStops()
    {
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // The token is cancelled before the call, so the comparison has to throw. ThrowsAny also
        // accepts derived types such as TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Comparer.Compare(Original, Revised, new Progress<double>(), cancel.Token));
    }

    [Fact]
    public void TheReportIsAPdfHoldingTheChangesText()
    {
        var comparison = Compare(Original, Revised);
        var texts = new ReportTexts { Title = "Letter v1 vs v2", Changed = "Changed", Page = n => "page " + n };
        byte[] bytes = ComparisonReport.Write(comparison, Original, Revised, texts, null, PdfSize.A4, new Progress<double>(), CancellationToken.None);

        using var report = new PdfDocument(bytes);
        string text = string.Join(" ", Enumerable.Range(0, report.PageCount)
            .Select(page => report.Text(page, new CharRange(0, report.CharacterCount(page)))));
        Assert.Contains("Letter v1 vs v2", text);
        // A change heading is the Changed label, then the original and revised page labels joined
        // by " -> ", with page 0 written as "page 1". Removed and added words follow after - and
        // +.
        Assert.Contains("Changed · page 1 -> page 1", text);
        Assert.Contains("- brown", text);
        Assert.Contains("+ red", text);
        Assert.Contains("Thanks for reading", text);
        Assert.Contains("five six", text);
    }
}
