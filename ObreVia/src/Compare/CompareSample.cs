/*
 * Builds two sample letter PDFs in memory from the paragraph arrays and loads them as the left and
 * right documents of a newly opened comparison window. Make draws a bold title and the greedily
 * wrapped paragraphs top-down on one A4 page, optionally adds a second page, and returns a
 * document rebuilt from the builder's bytes. Because both letters come from parallel arrays
 * sharing most strings, unchanged paragraphs produce identical text.
 */
using ObreVia.Engine;
using ObreVia.Engine.Compare;

namespace ObreVia.Compare;

/// <summary>
/// A comparison worth demonstrating — two letters with a real change between them — built here rather than
/// bundled.
/// </summary>
/// <remarks>
/// This is for a person who wants to see the feature work before pointing it at anything real. The text is
/// defined once, below, and both documents are drawn from it. Editing a paragraph therefore changes exactly
/// that paragraph.
/// </remarks>
internal static class CompareSample
{
    // The opening day changes, the parking paragraph is rewritten and moves below the lunch paragraph.
    private static readonly string[] First =
    [
        "Dear team,",
        "The new office opens on Monday, the third of March. Please bring your badge and your laptop.",
        "Parking is free for the first month. After that, a monthly ticket costs twenty francs.",
        "Lunch is served in the cafeteria on the second floor between noon and two.",
        "Kind regards, the facilities team",
    ];

    private static readonly string[] Second =
    [
        "Dear team,",
        "The new office opens on Tuesday, the third of March. Please bring your badge and your laptop.",
        "Lunch is served in the cafeteria on the second floor between noon and two.",
        "Parking is free for the first month. Bicycles can be left in the courtyard.",
        "Kind regards, the facilities team",
    ];

    /// <summary>Opens the viewer with the two sample letters loaded and the report built.</summary>
    public static CompareWindow Show()
    {
        // Both sides are filled before the window is returned. Only the right letter gets the
        // extra page.
        var window = CompareWindow.Open();
        window.Use(CompareSide.Original, new CompareWindow.ChosenDocument("Letter v1.pdf", null, Make(First, false)));
        window.Use(CompareSide.Revised, new CompareWindow.ChosenDocument("Letter v2.pdf", null, Make(Second, true)));
        return window;
    }

    // A second page on the right gives the comparison an insertion to show, not just substitutions.
    private static PdfDocument Make(string[] paragraphs, bool extraPage)
    {
        // The builder is disposed when Make returns. The caller receives a separate document
        // constructed from doc.Data().
        using var doc = new PdfDocument();
        doc.InsertBlankPage(0, PdfSize.A4);

        var lines = new List<PdfDocument.TextLine>
        {
            new("Moving to the new office", new PdfPoint(72, 770), 20, Bold: true),
        };

        // The body starts 40 points below the title baseline. Each wrapped line moves down 15 and
        // each paragraph adds 12 more. For example, "Dear team," sits at 730, leaving y at 703 for
        // the next paragraph.
        double y = 730;
        foreach (string paragraph in paragraphs)
        {
            // PdfDocument.Draw positions each line's left edge and baseline; it does not wrap.
            foreach (string line in Wrap(paragraph, 80))
            {
                lines.Add(new PdfDocument.TextLine(line, new PdfPoint(72, y), 11, false));
                y -= 15;
            }

            y -= 12;
        }

        // All title and body lines go to page 0 in one Draw call, after every position is
        // computed.
        doc.Draw(0, lines);

        if (extraPage)
        {
            // Page index 1 follows the first page, making the right letter two pages long.
            doc.InsertBlankPage(1, PdfSize.A4);
            doc.Draw(1,
            [
                new PdfDocument.TextLine("Map of the new office", new PdfPoint(72, 770), 20, Bold: true),
                new PdfDocument.TextLine("The entrance is on the east side of the building.", new PdfPoint(72, 730), 11, false),
            ]);
        }

        return new PdfDocument(doc.Data());
    }

    // Greedy, on spaces — enough for prose, and this is sample text rather than typography.
    private static IEnumerable<string> Wrap(string text, int width)
    {
        // A word longer than width is never split. It gets a line of its own, which then exceeds
        // width.
        string current = "";
        foreach (string word in text.Split(' '))
        {
            // With current at 75 characters, the five-letter word "team," needs 75 + 1 + 5 = 81,
            // so the line is emitted and "team," starts the next one.
            if (current.Length > 0 && current.Length + 1 + word.Length > width)
            {
                yield return current;
                current = word;
            }
            else
            {
                // Consecutive spaces split into empty words, and each one is appended as an extra
                // space.
                current = current.Length == 0 ? word : current + " " + word;
            }
        }

        // Empty text splits into a single empty word, so nothing is yielded.
        if (current.Length > 0)
        {
            yield return current;
        }
    }
}
