using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Viewer;

/// <summary>
/// A find hit: where it is and what to highlight. Rects are in logical page points,
/// so the highlight survives any zoom current by the time it's drawn.
/// </summary>
public sealed record SearchHit(int Page, CharRange Range, IReadOnlyList<PdfRect> Rects);

/// <summary>
/// The search panel's engine (viewer). Holds the query, scans pages
/// incrementally off the UI thread so a large document never stalls typing, and feeds
/// the hits to the page view, which draws the highlights in the paint overlay.
/// </summary>
public sealed class SearchState : INotifyPropertyChanged
{
    private DocumentEditor _editor;
    private CancellationTokenSource? _scanCancel; // the scan in flight

    public SearchState(DocumentEditor editor)
    {
        _editor = editor;
        Query = "";
        Hits = [];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Query { get; private set; }
    public List<SearchHit> Hits { get; private set; }
    public int? Current { get; private set; }
    public bool IsSearching { get; private set; }

    /// <summary>Starts a (re)scan, dropping the previous hits and cancelling a scan in flight.</summary>
    public async void Run(string query, bool matchCase)
    {
        Query = query;
        _scanCancel?.Cancel();
        Hits = [];
        Current = null;
        string text = query.Trim();
        if (text.Length == 0 || _editor.State != DocumentEditor.EditorState.Ready)
        {
            IsSearching = false;
            Changed();
            return;
        }

        CancellationTokenSource cancel = new();
        _scanCancel = cancel;
        IsSearching = true;
        Changed();
        PdfDocument document = _editor.Pdf;
        int pageCount = _editor.PageCount;
        int startPage = _editor.CurrentPage;
        try
        {
            for (int page = 0; page < pageCount; page++)
            {
                int index = page;
                List<SearchHit> hits = await Task.Run(() =>
                    document.Search(text, index, matchCase, wholeWords: false)
                            .Select(range => new SearchHit(index, range, document.TextRects(index, range))).ToList(),
                    cancel.Token);
                if (cancel.IsCancellationRequested) return;
                if (hits.Count != 0)
                {
                    Hits.AddRange(hits);
                    if (Current is null && (page >= startPage || page == pageCount - 1))
                    {
                        int nearest = Hits.FindIndex(hit => hit.Page >= startPage);
                        Current = nearest >= 0 ? nearest : 0;
                        ShowCurrent(); // first hit at/after the current page
                    }
                    Changed(); // repaint the highlights as pages complete
                }
            }
            if (cancel.IsCancellationRequested) return;
            if (Current is null && Hits.Count > 0)
            {
                Current = 0;
                ShowCurrent();
            }
        }
        // A scan the document changed under is cancelled, and whatever its page threw (a page
        // gone, the document replaced) goes with it.
        catch (Exception) when (cancel.IsCancellationRequested)
        {
            return;
        }
        IsSearching = false;
        Changed();
    }

    /// <summary>The hits of a page as a [first index, end) range into <see cref="Hits"/> —
    /// scanned in page order, so they're contiguous.</summary>
    public (int First, int End) HitRange(int page)
    {
        List<SearchHit> hits = Hits;
        int FirstOnOrAfter(int p)
        {
            int lo = 0, hi = hits.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (hits[mid].Page < p)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }
        return (FirstOnOrAfter(page), FirstOnOrAfter(page + 1));
    }

    public void Next() => Step(1);
    public void Previous() => Step(-1);

    private void Step(int delta)
    {
        if (Hits.Count == 0) return;
        Current = ((Current ?? -delta) + delta + Hits.Count) % Hits.Count;
        ShowCurrent();
        Changed();
    }

    /// <summary>Goes to the current hit and focuses the rect spanning it.</summary>
    private void ShowCurrent()
    {
        if (Current is not { } at || at >= Hits.Count) return;
        SearchHit hit = Hits[at];
        PdfRect focus = hit.Rects.Aggregate(PdfRect.Null, (union, rect) => union.Union(rect));
        if (_editor.Canvas is { } canvas)
            canvas.EditorShow(hit.Page, focus.IsNull ? null : focus);
    }

    /// <summary>Clears the query and the scan.</summary>
    public void Clear()
    {
        _scanCancel?.Cancel();
        Query = "";
        Hits = [];
        Current = null;
        IsSearching = false;
        Changed();
    }

    /// <summary>The document changed under the search — the hits' character ranges point
    /// into text that's gone, so rescan. A no-op while nothing is being searched.</summary>
    public void DocumentChanged()
    {
        if (Query.Length > 0)
            Run(Query, Preferences.Shared.MatchCase);
    }

    /// <summary>The count line the panel shows: the position and count, a not-found or
    /// searching note, or null (nothing asked).</summary>
    public string? Summary =>
        Query.Length == 0 ? null
        : Hits.Count == 0 ? (IsSearching ? Strings.Search_Searching : Strings.Search_NotFound)
        : string.Format(Strings.Search_Count, (Current ?? 0) + 1, Hits.Count);

    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        _editor.Canvas?.EditorOverlayChanged();
        PropertyChanged?.Invoke(this, new(nameof(Summary)));
        PropertyChanged?.Invoke(this, new(nameof(Hits)));
    }
}
