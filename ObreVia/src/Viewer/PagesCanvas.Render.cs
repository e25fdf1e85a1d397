/*
 * Painting the pages: each page in view is drawn from rendered tiles (TileCache), which the shared
 * PageRenderer makes off the UI thread for the tiles missing or out of date; then the search hits,
 * the selected text and the redaction and tool overlays go over it.
 */
using System.Windows;
using System.Windows.Media;
using ObreVia.Document;
using ObreVia.Engine;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas
{
    /// <summary>A tile's side in device pixels.</summary>
    private const int TileSize = 512;

    private static readonly Pen PageEdge = FrozenPen(new Pen(new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)), 1));
    private static readonly Brush HitFill = Frozen(new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xC8, 0x00)));
    private static readonly Brush SelectionFill = Frozen(new SolidColorBrush(Color.FromArgb(0x50, 0, 0x78, 0xD4)));
    private static readonly Brush CurrentHitFill = Frozen(new SolidColorBrush(Color.FromArgb(0x90, 0xFF, 0x8C, 0x00)));

    protected override void OnRender(DrawingContext dc)
    {
        // A see-through background lets the whole view take the mouse, between the pages too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(_viewport));
        if (Editor.State != DocumentEditor.EditorState.Ready || _frames.Length == 0)
            return;
        _tiles.Tick();
        double pixels = Scale * VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var visible = new PdfRect((_offset.X - Shift) / Scale, _offset.Y / Scale, _viewport.Width / Scale, _viewport.Height / Scale);
        var jobs = new List<RenderJob>();
        for (int index = 0; index < _frames.Length; index++)
        {
            var frame = _frames[index];
            if (!frame.Intersects(visible) || Geometry(index) is not { } geometry)
                continue;
            dc.DrawRectangle(Brushes.White, PageEdge, ViewRect(frame));
            DrawTiles(dc, index, frame, visible, pixels, jobs);
            DrawHits(dc, index, frame, geometry);
            if (Editor.TextSelection is { } selection && selection.Page == index)
                foreach (var rect in selection.Rects)
                    dc.DrawRectangle(SelectionFill, null, ViewRect(geometry.ToDisplay(rect).Offset(frame.X, frame.Y)));
            DrawRedactionOverlay(dc, index, frame, geometry);
            DrawToolOverlay(dc, index, frame, geometry);
        }
        _renderer.SetForeground(jobs);
    }

    /// <summary>
    /// Draws the tiles of a page that are in view and asks for those missing or out of date. A tile
    /// out of date stays on screen until its new picture is in, so an edit doesn't blink.
    /// </summary>
    private void DrawTiles(DrawingContext dc, int index, PdfRect frame, PdfRect visible, double pixels, List<RenderJob> jobs)
    {
        double side = TileSize / pixels;
        // The part of the page in view, in the page's display space.
        double left = Math.Max(visible.MinX - frame.X, 0), right = Math.Min(visible.MaxX - frame.X, frame.Width);
        double top = Math.Max(visible.MinY - frame.Y, 0), bottom = Math.Min(visible.MaxY - frame.Y, frame.Height);
        var document = Editor.Pdf;
        int generation = Editor.Generation;
        for (int row = (int)(top / side); row * side < bottom; row++)
        {
            for (int column = (int)(left / side); column * side < right; column++)
            {
                var key = new TileCache.Key(index, (int)Math.Round(pixels * 1000), column, row);
                var area = new PdfRect(column * side, row * side,
                    Math.Min(side, frame.Width - column * side), Math.Min(side, frame.Height - row * side));
                var entry = _tiles.Get(key);
                if (entry is not null)
                    dc.DrawImage(entry.Bitmap, Snapped(ViewRect(entry.Area.Offset(frame.X, frame.Y)), entry.Bitmap, pixels / Scale));
                if (entry is { IsFresh: true })
                    continue;
                int drawnAt = _tiles.ChangeCount(index);
                var job = (document, key, drawnAt);
                if (_renderer.IsRunning(job))
                    continue;
                jobs.Add(new RenderJob(job, 1,
                    () => PageRenderer.Bitmap(document.Render(index, area, pixels, withForms: true)),
                    bitmap =>
                    {
                        // A picture of pages since replaced is dropped.
                        if (bitmap is null || !ReferenceEquals(document, Editor.Pdf) || generation != Editor.Generation)
                            return;
                        _tiles.Put(key, bitmap, area, pixels, drawnAt);
                        InvalidateVisual();
                    }));
            }
        }
    }

    /// <summary>A tile drawn pixel for pixel from a whole device pixel, so its text stays sharp.</summary>
    private static Rect Snapped(Rect view, System.Windows.Media.Imaging.BitmapSource bitmap, double perDip) =>
        new(Math.Round(view.X * perDip) / perDip, Math.Round(view.Y * perDip) / perDip,
            bitmap.PixelWidth / perDip, bitmap.PixelHeight / perDip);

    /// <summary>The search hits of a page, the current one stronger.</summary>
    private void DrawHits(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry)
    {
        var search = Editor.Search;
        var (first, end) = search.HitRange(index);
        for (int at = first; at < end; at++)
            foreach (var rect in search.Hits[at].Rects)
                dc.DrawRectangle(at == search.Current ? CurrentHitFill : HitFill, null,
                    ViewRect(geometry.ToDisplay(rect).Offset(frame.X, frame.Y)));
    }
}
