namespace ObreVia.Engine.Compare;

/// <summary>
/// Compares two versions of a document: their words by a shortest edit script (Myers), and pages without text
/// (scans) by how they look.
/// </summary>
public static class Comparer
{
    // One word of a version's text: where its characters are on which page.
    private sealed record Word(int Page, int Start, int Length, string Text);

    // A run of words removed from the original and/or added in the revised version, between unchanged words.
    // At and To are where it sits in each version's word list (the first word it holds, or the next one).
    private sealed record Hunk(int At, int Removed, int To, int Added);

    // Past this many edits the versions count as rewritten (see Shortest).
    private const int MaxEdits = 6000;

    // Below this share of a cell's pixels changing, a scan is taken to be the same (noise, compression).
    private const double PixelTolerance = 0.02;

    /// <summary>
    /// Runs on the calling (pool) thread, reporting progress from 0 to 1; throws OperationCanceledException
    /// when <paramref name="token" /> is cancelled.
    /// </summary>
    public static Comparison Compare(PdfDocument left, PdfDocument right, IProgress<double> progress, CancellationToken token)
    {
        progress.Report(0);
        var (leftWords, leftPages) = Words(left, token);
        progress.Report(0.15);
        var (rightWords, rightPages) = Words(right, token);
        progress.Report(0.3);
        var script = Diff([.. leftWords.Select(w => w.Text)], [.. rightWords.Select(w => w.Text)], token);
        progress.Report(0.6);

        var hunks = Hunks(script);
        var changes = new List<(Change Change, int Order)>();
        var moved = Moves(hunks, leftWords, rightWords);
        foreach (var hunk in hunks)
        {
            token.ThrowIfCancellationRequested();
            if (moved.TryGetValue(hunk, out var move))
            {
                if (move is var (gone, come)) changes.Add((new Change(ChangeKind.Moved,
                    Side(left, leftWords, gone.At, gone.Removed), Side(right, rightWords, come.To, come.Added)), hunk.To));
                continue;
            }
            var kind = hunk.Removed == 0 ? ChangeKind.Added : hunk.Added == 0 ? ChangeKind.Removed : ChangeKind.Changed;
            var leftSide = hunk.Removed > 0 ? Side(left, leftWords, hunk.At, hunk.Removed) : Gap(left, leftWords, hunk.At);
            var rightSide = hunk.Added > 0 ? Side(right, rightWords, hunk.To, hunk.Added) : Gap(right, rightWords, hunk.To);
            changes.Add((new Change(kind, leftSide, rightSide), hunk.To));
        }
        progress.Report(0.8);

        var rows = Rows(script, leftWords, rightWords, leftPages, rightPages);
        HashSet<int> leftText = [.. leftWords.Select(w => w.Page)], rightText = [.. rightWords.Select(w => w.Page)];
        // Text changes keep their order; those of scans go in at the row of their pages.
        var ordered = changes.Select(c => (c.Change, Row: RowOf(rows, c.Change), c.Order)).ToList();
        for (int row = 0; row < rows.Count; row++)
        {
            token.ThrowIfCancellationRequested();
            if (Visual(left, right, rows[row], leftText, rightText) is { } change) ordered.Add((change, row, int.MaxValue));
            progress.Report(0.8 + 0.2 * (row + 1) / rows.Count);
        }
        progress.Report(1);
        return new Comparison([.. ordered.OrderBy(c => c.Row).ThenBy(c => c.Order).Select(c => c.Change)], rows);
    }

    /// <summary>Every word of the document in reading order, split at white space, and the page count.</summary>
    private static (List<Word> Words, int Pages) Words(PdfDocument document, CancellationToken token)
    {
        var words = new List<Word>();
        int pages = document.PageCount;
        for (int page = 0; page < pages; page++)
        {
            token.ThrowIfCancellationRequested();
            string text = document.Text(page, new CharRange(0, document.CharacterCount(page)));
            int start = -1;
            for (int i = 0; i <= text.Length; i++)
            {
                bool space = i == text.Length || char.IsWhiteSpace(text[i]) || text[i] == '\0';
                if (!space && start < 0) start = i;
                else if (space && start >= 0)
                {
                    words.Add(new Word(page, start, i - start, text[start..i]));
                    start = -1;
                }
            }
        }
        return (words, pages);
    }

    /// <summary>
    /// The edit script from a to b, as pairs of indices: (i, j) both set for a word kept, (i, -1) for one
    /// removed, (-1, j) for one added, in order.
    /// </summary>
    private static List<(int A, int B)> Diff(string[] a, string[] b, CancellationToken token)
    {
        // The words both ends keep need no search: most revisions change little.
        int head = 0, tail = 0;
        while (head < a.Length && head < b.Length && a[head] == b[head]) head++;
        while (tail < a.Length - head && tail < b.Length - head && a[^(tail + 1)] == b[^(tail + 1)]) tail++;
        var script = new List<(int A, int B)>();
        for (int i = 0; i < head; i++) script.Add((i, i));
        foreach (var (i, j) in Shortest(a[head..^tail], b[head..^tail], token))
            script.Add((i < 0 ? -1 : i + head, j < 0 ? -1 : j + head));
        for (int i = tail; i > 0; i--) script.Add((a.Length - i, b.Length - i));
        return script;
    }

    /// <summary>
    /// The shortest edit script (Myers' greedy algorithm). Past <see cref="MaxEdits" /> the versions are taken
    /// as rewritten, all of a removed and all of b added, as the search's memory grows with the square of the
    /// edits.
    /// </summary>
    private static List<(int A, int B)> Shortest(string[] a, string[] b, CancellationToken token)
    {
        int n = a.Length, m = b.Length, max = n + m;
        // v[k + offset] is the furthest x reached on diagonal k; trace keeps v as it was before each step d.
        int offset = max + 1;
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();
        for (int d = 0; d <= max; d++)
        {
            token.ThrowIfCancellationRequested();
            if (d > MaxEdits) return [.. Enumerable.Range(0, n).Select(i => (i, -1)), .. Enumerable.Range(0, m).Select(j => (-1, j))];
            trace.Add(v[(offset - d - 1)..(offset + d + 2)]);
            bool done = false;
            for (int k = -d; k <= d && !done; k += 2)
            {
                int x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[offset + k] = x;
                done = x >= n && y >= m;
            }
            if (done) break;
        }

        var script = new List<(int, int)>();
        int px = n, py = m;
        for (int d = trace.Count - 1; d >= 0; d--)
        {
            // trace[d] covers diagonals -d-1 .. d+1.
            int[] before = trace[d];
            int At(int k) => before[k + d + 1];
            int k = px - py;
            int prevK = k == -d || (k != d && At(k - 1) < At(k + 1)) ? k + 1 : k - 1;
            int prevX = At(prevK), prevY = prevX - prevK;
            while (px > prevX && py > prevY) script.Add((--px, --py));
            if (d > 0)
            {
                if (px == prevX) script.Add((-1, --py));
                else script.Add((--px, -1));
            }
        }
        script.Reverse();
        return script;
    }

    /// <summary>The runs of removed and added words between kept ones.</summary>
    private static List<Hunk> Hunks(List<(int A, int B)> script)
    {
        var hunks = new List<Hunk>();
        int a = 0, b = 0, removed = 0, added = 0;
        foreach (var (i, j) in script)
        {
            if (i >= 0 && j >= 0)
            {
                if (removed + added > 0) hunks.Add(new Hunk(a - removed, removed, b - added, added));
                removed = added = 0;
                a++;
                b++;
            }
            else if (i >= 0) { removed++; a++; }
            else { added++; b++; }
        }
        if (removed + added > 0) hunks.Add(new Hunk(a - removed, removed, b - added, added));
        return hunks;
    }

    /// <summary>
    /// Text removed in one place and added, word for word, in another has moved: the hunk where it now is maps
    /// to the pair (the move is listed there, in the revised version's order), the one where it was to null.
    /// </summary>
    private static Dictionary<Hunk, (Hunk Gone, Hunk Come)?> Moves(List<Hunk> hunks, List<Word> leftWords, List<Word> rightWords)
    {
        var moves = new Dictionary<Hunk, (Hunk, Hunk)?>();
        string Text(List<Word> words, int at, int count) => string.Join(" ", words.GetRange(at, count).Select(w => w.Text));
        // A single word coming and going is too common to call a move.
        foreach (var gone in hunks.Where(h => h.Added == 0 && h.Removed > 1))
        {
            string text = Text(leftWords, gone.At, gone.Removed);
            var come = hunks.FirstOrDefault(h => h.Removed == 0 && h.Added == gone.Removed && !moves.ContainsKey(h)
                && Text(rightWords, h.To, h.Added) == text);
            if (come == null) continue;
            moves[come] = (gone, come);
            moves[gone] = null;
        }
        return moves;
    }

    /// <summary>One version's side of a change: the words from <paramref name="at" />, marked line by line on their pages.</summary>
    private static ChangeSide Side(PdfDocument document, List<Word> words, int at, int count)
    {
        var run = words.GetRange(at, count);
        var marks = new List<ChangeMark>();
        foreach (var page in run.GroupBy(w => w.Page))
        {
            var geometry = document.Geometry(page.Key);
            int start = page.First().Start, end = page.Last().Start + page.Last().Length;
            foreach (var rect in document.TextRects(page.Key, new CharRange(start, end - start)))
                marks.Add(new ChangeMark(page.Key, geometry?.ToDisplay(rect) ?? rect));
        }
        return new ChangeSide(run[0].Page, string.Join(" ", run.Select(w => w.Text)), marks, marks.FirstOrDefault());
    }

    /// <summary>The side where nothing is: no page of its own, anchored at the word before the gap (or after it).</summary>
    private static ChangeSide Gap(PdfDocument document, List<Word> words, int at)
    {
        if (words.Count == 0) return new ChangeSide(null, "", [], null);
        var word = words[Math.Clamp(at - 1, 0, words.Count - 1)];
        var rect = document.TextRects(word.Page, new CharRange(word.Start, word.Length)).Aggregate(PdfRect.Null, (u, r) => u.Union(r));
        var anchor = rect.IsNull ? null : new ChangeMark(word.Page, document.Geometry(word.Page)?.ToDisplay(rect) ?? rect);
        return new ChangeSide(null, "", [], anchor);
    }

    /// <summary>
    /// The pages of both versions lined up: each original page beside the revised page it keeps the most words
    /// with, in order; the pages left over between two such pairs share rows in turn.
    /// </summary>
    private static List<PageRow> Rows(List<(int A, int B)> script, List<Word> leftWords, List<Word> rightWords, int leftPages, int rightPages)
    {
        var shared = new int[leftPages, rightPages];
        foreach (var (i, j) in script)
            if (i >= 0 && j >= 0) shared[leftWords[i].Page, rightWords[j].Page]++;

        // Best total of shared words over ordered pairings of the first l and r pages.
        var best = new int[leftPages + 1, rightPages + 1];
        for (int l = 1; l <= leftPages; l++)
            for (int r = 1; r <= rightPages; r++)
                best[l, r] = Math.Max(Math.Max(best[l - 1, r], best[l, r - 1]),
                    shared[l - 1, r - 1] > 0 ? best[l - 1, r - 1] + shared[l - 1, r - 1] : 0);

        var pairs = new List<(int L, int R)>();
        for (int l = leftPages, r = rightPages; l > 0 && r > 0;)
        {
            if (shared[l - 1, r - 1] > 0 && best[l, r] == best[l - 1, r - 1] + shared[l - 1, r - 1]) pairs.Add((--l, --r));
            else if (best[l, r] == best[l - 1, r]) l--;
            else r--;
        }
        pairs.Reverse();
        pairs.Add((leftPages, rightPages));

        var rows = new List<PageRow>();
        int nextLeft = 0, nextRight = 0;
        foreach (var (l, r) in pairs)
        {
            while (nextLeft < l || nextRight < r)
                rows.Add(new PageRow(nextLeft < l ? nextLeft++ : null, nextRight < r ? nextRight++ : null));
            if (l < leftPages && r < rightPages) rows.Add(new PageRow(nextLeft++, nextRight++));
        }
        return rows;
    }

    private static int RowOf(List<PageRow> rows, Change change)
    {
        var mark = change.Right.Marks.FirstOrDefault() ?? change.Left.Marks.FirstOrDefault();
        if (mark == null) return change.Right.Anchor is { } anchor ? rows.FindIndex(r => r.Right == anchor.Page) : 0;
        bool right = change.Right.Marks.Count > 0;
        return rows.FindIndex(r => (right ? r.Right : r.Left) == mark.Page);
    }

    /// <summary>
    /// A row's pages compared by look when one has no text: two scans that differ give a changed area over
    /// where they differ; a scan with no scan beside it was added or removed as a whole.
    /// </summary>
    private static Change? Visual(PdfDocument left, PdfDocument right, PageRow row, HashSet<int> leftText, HashSet<int> rightText)
    {
        bool leftScan = row.Left is { } l && !leftText.Contains(l);
        bool rightScan = row.Right is { } r && !rightText.Contains(r);
        ChangeSide Whole(PdfDocument document, int page)
        {
            var size = document.DisplaySize(page);
            var mark = new ChangeMark(page, new PdfRect(0, 0, size.Width, size.Height));
            return new ChangeSide(page, "", [mark], mark);
        }
        var none = new ChangeSide(null, "", [], null);
        if (leftScan && rightScan)
        {
            var area = Difference(left, row.Left!.Value, right, row.Right!.Value);
            if (area.IsNull) return null;
            return new Change(ChangeKind.Changed, new ChangeSide(row.Left, "", [new ChangeMark(row.Left.Value, area)], new ChangeMark(row.Left.Value, area)),
                new ChangeSide(row.Right, "", [new ChangeMark(row.Right.Value, area)], new ChangeMark(row.Right.Value, area)), true);
        }
        if (leftScan) return new Change(ChangeKind.Removed, Whole(left, row.Left!.Value), none, true);
        if (rightScan) return new Change(ChangeKind.Added, none, Whole(right, row.Right!.Value), true);
        return null;
    }

    /// <summary>
    /// Where two pages look different, in display space: both drawn at the same small scale and compared in
    /// cells of 8 pixels; Null when no cell differs. Pages of other sizes differ as a whole.
    /// </summary>
    private static PdfRect Difference(PdfDocument left, int leftPage, PdfDocument right, int rightPage)
    {
        var size = left.DisplaySize(leftPage);
        var other = right.DisplaySize(rightPage);
        if (Math.Abs(size.Width - other.Width) > 1 || Math.Abs(size.Height - other.Height) > 1)
            return new PdfRect(0, 0, Math.Max(size.Width, other.Width), Math.Max(size.Height, other.Height));
        const int cell = 8;
        double scale = 400 / Math.Max(size.Width, size.Height);
        var area = new PdfRect(0, 0, size.Width, size.Height);
        var a = left.Render(leftPage, area, scale);
        var b = right.Render(rightPage, area, scale);
        var found = PdfRect.Null;
        for (int top = 0; top < a.Height; top += cell)
            for (int x0 = 0; x0 < a.Width; x0 += cell)
            {
                int differing = 0, count = 0;
                for (int y = top; y < Math.Min(top + cell, a.Height); y++)
                    for (int x = x0; x < Math.Min(x0 + cell, a.Width); x++)
                    {
                        int at = y * a.Stride + x * 4;
                        count++;
                        if (Math.Abs(a.Data[at] - b.Data[at]) + Math.Abs(a.Data[at + 1] - b.Data[at + 1]) + Math.Abs(a.Data[at + 2] - b.Data[at + 2]) > 96)
                            differing++;
                    }
                if (differing > count * PixelTolerance)
                    found = found.Union(new PdfRect(x0 / scale, top / scale, cell / scale, cell / scale));
            }
        return found;
    }
}
