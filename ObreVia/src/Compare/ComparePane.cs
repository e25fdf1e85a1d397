using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Compare;
using ObreVia.Viewer;

namespace ObreVia.Compare;

/// <summary>
/// One side of the comparison: its document's pages drawn where the shared layout puts them, with the changes
/// marked over them. It sits in a ScrollViewer that scrolls it physically; the offsets and the viewport are
/// that viewer's, in pixels, while the layout is in points.
/// </summary>
public sealed class ComparePane : FrameworkElement, IDisposable
{
    // The layout is in points; at zoom 1 a point is drawn its real size.
    private const double PixelsPerPoint = 96.0 / 72;
    // Pages are drawn no larger than this many pixels on their longer side, however far the zoom goes.
    private const double MaxPixels = 4000;

    private static readonly Pen PageBorder = CompareColors.Frozen(new Pen(CompareColors.Frozen(new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0))), 1));

    private readonly PageRenderer _renderer;
    // Each page's latest bitmap with the scale it was drawn at.
    private readonly Dictionary<int, (BitmapSource Bitmap, double Scale)> _bitmaps = [];
    private PdfDocument? _document;
    private CompareLayout _layout = new([], [], []);
    private IReadOnlyList<Change> _changes = [];
    private Change? _selected;
    private double _zoom = 1;
    private ScrollViewer? _scroller;

    public ComparePane(CompareSide side, Dispatcher dispatcher)
    {
        Side = side;
        _renderer = new PageRenderer(dispatcher);
        ClipToBounds = true;
    }

    /// <summary>The pane scrolled, by the user or by code.</summary>
    public event Action<ComparePane>? Scrolled;

    /// <summary>The viewport changed size.</summary>
    public event Action<ComparePane>? Resized;

    /// <summary>Ctrl+wheel: a zoom factor and the viewport point to keep still.</summary>
    public event Action<ComparePane, double, Point>? ZoomRequested;

    /// <summary>A change's mark on this side was clicked.</summary>
    public event Action<Change>? ChangeClicked;

    public CompareSide Side { get; }

    public double Zoom => _zoom;

    /// <summary>Pixels a layout point.</summary>
    public double Scale => _zoom * PixelsPerPoint;

    public Size Viewport => Scroller is { } scroller ? new Size(scroller.ViewportWidth, scroller.ViewportHeight) : default;

    public double VerticalOffset => Scroller?.VerticalOffset ?? 0;

    public double HorizontalOffset => Scroller?.HorizontalOffset ?? 0;

    /// <summary>The zoom at which the layout's width fills the viewport.</summary>
    public double FitWidthZoom => _layout.Size.Width > 0 && Viewport.Width > 0 ? Viewport.Width / (_layout.Size.Width * PixelsPerPoint) : 1;

    // The viewer this pane is the content of, hooked the first time it is asked for.
    private ScrollViewer? Scroller
    {
        get
        {
            if (_scroller == null && Parent is ScrollViewer scroller)
            {
                _scroller = scroller;
                scroller.ScrollChanged += (_, e) =>
                {
                    if (e.VerticalChange != 0 || e.HorizontalChange != 0)
                    {
                        InvalidateVisual();
                        Scrolled?.Invoke(this);
                    }
                    if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0)
                    {
                        InvalidateVisual();
                        Resized?.Invoke(this);
                    }
                };
            }
            return _scroller;
        }
    }

    /// <summary>Shows a document (none leaves the pane empty) along a new layout.</summary>
    public void Show(PdfDocument? document, CompareLayout layout)
    {
        if (!ReferenceEquals(document, _document)) _bitmaps.Clear();
        _document = document;
        _layout = layout;
        _ = Scroller;
        InvalidateMeasure();
        InvalidateVisual();
    }

    public void SetChanges(IReadOnlyList<Change> changes)
    {
        _changes = changes;
        if (_selected != null && !changes.Contains(_selected)) _selected = null;
        InvalidateVisual();
    }

    /// <summary>Outlines one change; null outlines none.</summary>
    public void Select(Change? change)
    {
        _selected = change;
        InvalidateVisual();
    }

    /// <summary>
    /// Scrolls to pixel offsets; <paramref name="measureFirst" /> brings the pane's size up to date first, so
    /// offsets past a size that just grew (after a zoom) aren't cut back to the old one.
    /// </summary>
    public void ScrollTo(double horizontalOffset, double verticalOffset, bool measureFirst)
    {
        if (Scroller is not { } scroller) return;
        if (measureFirst) scroller.UpdateLayout();
        scroller.ScrollToHorizontalOffset(horizontalOffset);
        scroller.ScrollToVerticalOffset(verticalOffset);
    }

    /// <summary>Where a mark on this side's pages is in the layout; null when its page isn't shown.</summary>
    public PdfRect? LayoutRect(ChangeMark? mark)
    {
        if (mark == null || !_layout.Pages(Side).TryGetValue(mark.Page, out var page)) return null;
        return mark.Rect.Offset(page.X, page.Y);
    }

    /// <summary>Sets the zoom keeping the layout point under <paramref name="anchor" /> (a viewport point) still.</summary>
    public void SetZoom(double zoom, Point anchor)
    {
        double x = (HorizontalOffset + anchor.X) / Scale, y = (VerticalOffset + anchor.Y) / Scale;
        _zoom = zoom;
        InvalidateMeasure();
        InvalidateVisual();
        ScrollTo(x * Scale - anchor.X, y * Scale - anchor.Y, true);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(_layout.Size.Width * Scale, _layout.Size.Height * Scale);

    protected override void OnRender(DrawingContext dc)
    {
        // A clear background, so clicks and the wheel reach the pane between pages too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        double scale = Scale;
        // What is in view, a screen more above and below, in layout points.
        var view = new PdfRect(HorizontalOffset / scale, (VerticalOffset - Viewport.Height) / scale,
            Math.Max(Viewport.Width, 1) / scale, Math.Max(3 * Viewport.Height, 1) / scale);
        var jobs = new List<RenderJob>();
        foreach (var (page, place) in _layout.Pages(Side))
        {
            // Bitmaps of pages out of reach are let go, so a long document doesn't pile them up.
            if (_document == null || !place.Intersects(view))
            {
                _bitmaps.Remove(page);
                continue;
            }
            var rect = Pixels(place);
            dc.DrawRectangle(Brushes.White, PageBorder, rect);
            double wanted = Math.Min(scale, MaxPixels / Math.Max(place.Width, place.Height));
            if (_bitmaps.TryGetValue(page, out var drawn)) dc.DrawImage(drawn.Bitmap, rect);
            if ((drawn.Bitmap == null || drawn.Scale != wanted) && !_renderer.IsRunning((Side, page, wanted)))
                jobs.Add(Job(page, place.Size, wanted));
        }
        // The pages in view now replace those asked for before.
        _renderer.SetForeground(jobs);

        foreach (var change in _changes)
        {
            var side = Side == CompareSide.Original ? change.Left : change.Right;
            bool selected = ReferenceEquals(change, _selected);
            foreach (var mark in side.Marks)
            {
                if (LayoutRect(mark) is { } area && area.Intersects(view))
                    dc.DrawRectangle(CompareColors.Fill(change.Kind), selected ? CompareColors.Outline(change.Kind) : null, Pixels(area.Inset(-1, -1)));
            }
            // A side without marks shows where the text would be only while the change is chosen.
            if (selected && side.Marks.Count == 0 && LayoutRect(side.Anchor) is { } anchor)
                dc.DrawRectangle(null, CompareColors.Outline(change.Kind), Pixels(anchor.Inset(-2, -2)));
        }
    }

    // Draws a page on the renderer's thread; the bitmap is kept only while the same document is shown.
    private RenderJob Job(int page, PdfSize size, double scale)
    {
        var document = _document!;
        return new RenderJob((Side, page, scale), 0,
            () => PageRenderer.Bitmap(document.Render(page, new PdfRect(0, 0, size.Width, size.Height), scale)),
            bitmap =>
            {
                if (bitmap == null || !ReferenceEquals(document, _document)) return;
                _bitmaps[page] = (bitmap, scale);
                InvalidateVisual();
            });
    }

    private Rect Pixels(PdfRect area) => new(area.X * Scale, area.Y * Scale, area.Width * Scale, area.Height * Scale);

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control || Scroller is not { } scroller) return;
        e.Handled = true;
        ZoomRequested?.Invoke(this, e.Delta > 0 ? 1.25 : 0.8, e.GetPosition(scroller));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var point = e.GetPosition(this);
        var at = new PdfPoint(point.X / Scale, point.Y / Scale);
        var change = _changes.FirstOrDefault(c => (Side == CompareSide.Original ? c.Left : c.Right).Marks
            .Any(mark => LayoutRect(mark) is { } area && area.Inset(-2, -2).Contains(at)));
        if (change == null) return;
        e.Handled = true;
        ChangeClicked?.Invoke(change);
    }

    public void Dispose()
    {
        _renderer.Dispose();
        _bitmaps.Clear();
        _document = null;
    }
}
