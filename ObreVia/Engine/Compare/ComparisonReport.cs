using ObreVia.Engine.Fonts;
namespace ObreVia.Engine.Compare;

/// <summary>The colours of each kind of change, and the PDF report listing a comparison's changes.</summary>
public static class ComparisonReport
{
    private const double Margin = 56;
    private const double TextSize = 10;
    private const double Leading = 14;

    /// <summary>The kind's translucent fill, laid over the text it marks.</summary>
    public static Rgba Fill(ChangeKind kind) => Ink(kind) with { Alpha = 0.4 };

    /// <summary>The kind's solid colour.</summary>
    public static Rgba Ink(ChangeKind kind) => kind switch
    {
        ChangeKind.Added => new Rgba(0.18, 0.62, 0.27, 1),
        ChangeKind.Removed => new Rgba(0.85, 0.2, 0.2, 1),
        ChangeKind.Moved => new Rgba(0.25, 0.42, 0.9, 1),
        _ => new Rgba(0.95, 0.6, 0.05, 1),
    };

    /// <summary>
    /// The report as PDF bytes: the title, both names and the summary, then each change with its kind, pages
    /// and text, on pages of <paramref name="paper" /> size, in the fonts <paramref name="fonts" /> gives (its sans serif,
    /// regular or bold), else in the standard Helvetica.
    /// </summary>
    public static byte[] Write(Comparison comparison, PdfDocument left, PdfDocument right, ReportTexts texts, Func<FontLibrary.Family, bool, bool, byte[]>? fonts,
        PdfSize paper, IProgress<double> progress, CancellationToken token)
    {
        using var report = new PdfDocument();
        var lines = new List<PdfDocument.TextLine>();
        double y = 0;
        void Line(string text, double size = TextSize, bool bold = false, double indent = 0)
        {
            // A column of Helvetica at this size holds about two characters a point of size.
            int width = Math.Max(20, (int)((paper.Width - 2 * Margin - indent) * 2 / size));
            foreach (string part in Wrap(text, width))
            {
                if (y < Margin) NewPage();
                lines.Add(new PdfDocument.TextLine(part, new PdfPoint(Margin + indent, y), size, bold));
                y -= size * Leading / TextSize;
            }
        }
        void NewPage()
        {
            Flush();
            report.InsertBlankPage(report.PageCount, paper);
            y = paper.Height - Margin;
        }
        void Flush()
        {
            if (lines.Count > 0) report.Draw(report.PageCount - 1, lines, null, fonts is null ? null : bold => fonts(FontLibrary.Family.Sans, bold, false));
            lines.Clear();
        }

        NewPage();
        Line(texts.Title, 16, bold: true);
        y -= 6;
        Line(texts.LeftName);
        Line("-> " + texts.RightName);
        y -= 6;
        Line(texts.Summary, bold: true);
        y -= 10;
        Line(texts.Changes, 13, bold: true);
        for (int i = 0; i < comparison.Changes.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var change = comparison.Changes[i];
            string kind = change.IsVisual && change.Kind == ChangeKind.Changed ? texts.ChangedArea : change.Kind switch
            {
                ChangeKind.Added => texts.Added,
                ChangeKind.Removed => texts.Removed,
                ChangeKind.Moved => texts.Moved,
                _ => texts.Changed,
            };
            // Report pages are named from one, the engine's pages from zero.
            string pages = string.Join(" -> ", new[] { change.Left.Page, change.Right.Page }.Select(p => p is { } n ? texts.Page(n + 1) : "–"));
            y -= 6;
            Line($"{i + 1}. {kind} · {pages}", bold: true);
            if (change.Left.Text.Length > 0) Line("- " + change.Left.Text, indent: 12);
            if (change.Right.Text.Length > 0) Line("+ " + change.Right.Text, indent: 12);
            if (change.IsVisual) Line(texts.ScannedPage, indent: 12);
            progress.Report((i + 1.0) / comparison.Changes.Count);
        }
        Flush();
        progress.Report(1);
        return report.Data();
    }

    // Greedy on spaces; a word longer than the width gets a line of its own.
    private static IEnumerable<string> Wrap(string text, int width)
    {
        string current = "";
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current.Length > 0 && current.Length + 1 + word.Length > width)
            {
                yield return current;
                current = word;
            }
            else current = current.Length == 0 ? word : current + " " + word;
        }
        if (current.Length > 0) yield return current;
    }
}
