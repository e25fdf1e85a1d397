using System.Collections.Generic;
using System.Windows.Media.Imaging;
using ObreVia.Engine;

namespace ObreVia.Viewer;

// Rendered tiles, and what can happen to them once they are on the screen.
//
// A tile is a key - page, zoom step, column, row - rather than a finished
// image, because the pages are re-rendered tile by tile and only the ones
// that came out wrong are thrown away: editing a drawing disturbs the
// pixels next to it, not the page it sits on.
public sealed class TileCache
{
    private const long Budget = 320L * 1024 * 1024;

    public readonly record struct Key(int Page, int Scale, int X, int Y);

    public sealed class Entry
    {
        public required BitmapSource Bitmap;
        public required PdfRect Area;          // page points
        public required double Scale;          // the zoom it was drawn at

        // Which edit number the pixels belong to. An edit needing a higher
        // number makes the whole entry out of date.
        public int DrawnAt;
        public int NeedsAt;

        public long LastUsed;

        public long Bytes => (long)Bitmap.PixelWidth * Bitmap.PixelHeight * 4;
        public bool IsFresh => DrawnAt >= NeedsAt;
    }

    private readonly Dictionary<Key, Entry> _entries = [];
    private readonly Dictionary<int, int> _changes = [];                  // per page
    private readonly Dictionary<int, List<(int Id, PdfRect? Area)>> _recentChanges = [];
    private long _bytes;
    private long _clock;

    public int ChangeCount(int page) => _changes.GetValueOrDefault(page);

    public Entry? Get(Key key)
    {
        if (!_entries.TryGetValue(key, out var entry)) return null;
        entry.LastUsed = _clock;
        return entry;
    }

    public void Tick() => _clock++;

    // Keeps whatever is already there when it is newer than the picture
    // being offered - a slower render must never replace a better one.
    public void Put(Key key, BitmapSource bitmap, PdfRect area, double scale, int drawnAt)
    {
        if (_entries.TryGetValue(key, out var old))
        {
            if (drawnAt < old.DrawnAt) return;
            _bytes -= old.Bytes;
            old.Bitmap = bitmap; old.Area = area; old.Scale = scale; old.DrawnAt = drawnAt; old.LastUsed = _clock;
            _bytes += old.Bytes;
        }
        else
        {
            var entry = new Entry { Bitmap = bitmap, Area = area, Scale = scale, DrawnAt = drawnAt, LastUsed = _clock };
            // A tile can finish after an edit over it has already landed -
            // in which case what came back is already out of date.
            if (_recentChanges.TryGetValue(key.Page, out var changes))
                foreach (var (id, changed) in changes)
                    if (id > drawnAt && (changed is null || changed.Value.Intersects(area)))
                        entry.NeedsAt = Math.Max(entry.NeedsAt, id);
            _entries[key] = entry;
            _bytes += entry.Bytes;
        }
        Trim();
    }

    // Invalidating marks entries as out of date but keeps the picture already
    // on screen until a new one arrives, so a busy stretch of pages does not
    // blink while it is being redrawn.
    //
    // The area is where the edit happened; only the entries over it (or, for
    // a change that is not tied to one place, the whole page) are marked.
    public void Invalidate(int page, PdfRect? area)
    {
        var id = ChangeCount(page) + 1;
        _changes[page] = id;

        if (!_recentChanges.TryGetValue(page, out var recent))
            _recentChanges[page] = recent = [];
        recent.Add((id, area));
        if (recent.Count > 64) recent.RemoveAt(0);

        foreach (var (key, entry) in _entries)
            if (key.Page == page && (area is null || area.Value.Intersects(entry.Area)))
                entry.NeedsAt = id;
    }

    public void Clear()
    {
        _entries.Clear(); _changes.Clear(); _recentChanges.Clear(); _bytes = 0;
    }

    // ----- housekeeping ---------------------------------------------------

    private void Trim()
    {
        if (_bytes <= Budget) return;
        // Whatever has gone longest without being used goes first. Never
        // anything that has been used since the last tick.
        foreach (var (key, entry) in _entries.OrderBy(pair => pair.Value.LastUsed).ToList())
        {
            if (_bytes <= Budget * 3 / 4) break;
            if (entry.LastUsed >= _clock) break;
            _entries.Remove(key);
            _bytes -= entry.Bytes;
        }
    }
}
