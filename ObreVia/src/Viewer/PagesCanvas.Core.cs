/*
 * The page canvas's core: the pages stacked top to bottom in canvas display space (points, y down,
 * one frame a page in `_frames`), the zoom that maps them to view pixels, scrolling through
 * IScrollInfo, and the editor's calls through IEditorCanvas. Canvas display space times Scale,
 * less the scroll offset, is the view; a page's own display space is its frame's, less the frame
 * origin.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas
{
    /// <summary>The gap around and between pages, in points; also the least width of a text box.</summary>
    private const double PageMargin = 16;
    /// <summary>One line of scrolling, in view pixels.</summary>
    private const double LineSize = 16;
    private static readonly double[] ZoomSteps = [0.1, 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4, 6, 8];

    private static readonly Pen CandidateEdge = FrozenPen(new Pen(new SolidColorBrush(Color.FromRgb(0xE0, 0x24, 0x24)), 1.5));

    private static ControlTemplate? s_textBoxTemplate;

    private readonly PageRenderer _renderer;
    private readonly TileCache _tiles = new();
    private PdfRect[] _frames = [];
    private PageGeometry?[] _geometries = [];
    private double _docWidth, _docHeight;
    private Size _viewport;
    private Vector _offset;
    private double _zoom = 1;
    private ZoomMode _mode;
    private Drag? _drag;
    private Point? _hover;
    private Point? _contextPoint;
    private Brush? _accentBrush;
    private PageTextBox? _textBox;
    private Action? _pendingNote;
    // Set while the canvas itself tells the editor which page is in view, so the editor's call back
    // to show that page doesn't scroll.
    private bool _reportingPage;

    public PagesCanvas(DocumentEditor editor, PageRenderer renderer, OpenZoom openZoom)
    {
        Editor = editor;
        _renderer = renderer;
        (_mode, _zoom) = openZoom switch
        {
            OpenZoom.FitPage => (ZoomMode.FitPage, 1.0),
            OpenZoom.ActualSize => (ZoomMode.Custom, 1.0),
            _ => (ZoomMode.FitWidth, 1.0),
        };
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        // The right-click menu opens only on an element that has one; OnContextMenuOpening builds
        // the real one each time.
        ContextMenu = new ContextMenu();
        editor.Canvas = this;
        // Placement, the tool and the like change the overlay; they tell the window, not the canvas.
        editor.PropertyChanged += (_, _) => InvalidateVisual();
        // Leaving the Edit Text tool keeps what was typed in an open paragraph editor.
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DocumentEditor.IsEditingText) && !editor.IsEditingText)
                EndParagraphEditor(commit: true);
        };
        Layout();
    }

    public DocumentEditor Editor { get; }

    private PdfForm? Form => Editor.State == DocumentEditor.EditorState.Ready ? Editor.Pdf.Form : null;

    /// <summary>View pixels a point of the page.</summary>
    private double Scale => _zoom * 96.0 / 72.0;

    /// <summary>One view pixel in points, for sizes that stay the same at every zoom.</summary>
    private double Hairline => 1 / Scale;

    /// <summary>The zoom: 1 shows a page at its printed size.</summary>
    public double Zoom => _zoom;

    public event Action? ZoomChanged;

    private static T Frozen<T>(T value) where T : Freezable
    {
        value.Freeze();
        return value;
    }

    // ------------------------------------------------------------------ layout

    /// <summary>Lays the pages out one under another, each centred on the widest.</summary>
    private void Layout()
    {
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        PdfSize[] sizes = ready ? Editor.Pdf.DisplaySizes : [];
        _geometries = new PageGeometry?[sizes.Length];
        double widest = sizes.Length == 0 ? 0 : sizes.Max(size => size.Width);
        double y = PageMargin;
        _frames = new PdfRect[sizes.Length];
        for (int index = 0; index < sizes.Length; index++)
        {
            _frames[index] = new PdfRect(PageMargin + (widest - sizes[index].Width) / 2, y, sizes[index].Width, sizes[index].Height);
            y += sizes[index].Height + PageMargin;
        }
        _docWidth = widest + 2 * PageMargin;
        _docHeight = y;
    }

    /// <summary>How far the pages sit from the view's left edge when they are narrower than the view.</summary>
    private double Shift => Math.Max(0, (_viewport.Width - _docWidth * Scale) / 2);

    /// <summary>A page's geometry, read once a page set (reading it loads the page).</summary>
    private PageGeometry? Geometry(int page) =>
        page >= 0 && page < _geometries.Length ? _geometries[page] ??= Editor.Pdf.Geometry(page) : null;

    private Rect ViewRect(PdfRect canvas) =>
        new(canvas.X * Scale - _offset.X + Shift, canvas.Y * Scale - _offset.Y, canvas.Width * Scale, canvas.Height * Scale);

    private Point ViewPoint(PdfPoint canvas) => new(canvas.X * Scale - _offset.X + Shift, canvas.Y * Scale - _offset.Y);

    private PdfPoint CanvasPoint(Point view) => new((view.X + _offset.X - Shift) / Scale, (view.Y + _offset.Y) / Scale);

    /// <summary>The page under a view point; null between and beside the pages.</summary>
    private int? PageAt(Point view)
    {
        var at = CanvasPoint(view);
        for (int index = 0; index < _frames.Length; index++)
            if (_frames[index].Contains(at))
                return index;
        return null;
    }

    /// <summary>A view point in a page's display space, whether or not it lies on the page.</summary>
    private PdfPoint DisplayPoint(Point view, int page)
    {
        var at = CanvasPoint(view);
        return new(at.X - _frames[page].X, at.Y - _frames[page].Y);
    }

    /// <summary>A view point in a page's own space (PDF units, y up); null off the page.</summary>
    private PdfPoint? PagePoint(Point view, int page)
    {
        if (page < 0 || page >= _frames.Length || Geometry(page) is not { } geometry)
            return null;
        var display = DisplayPoint(view, page);
        if (display.X < 0 || display.Y < 0 || display.X > _frames[page].Width || display.Y > _frames[page].Height)
            return null;
        return ToPage(geometry, display);
    }

    /// <summary>A display point in page space (PageGeometry maps rectangles; a point is an empty one).</summary>
    private static PdfPoint ToPage(PageGeometry geometry, PdfPoint display) =>
        geometry.ToPage(new PdfRect(display.X, display.Y, 0, 0)).Point();

    /// <summary>The corner of a display-space rectangle a handle sits on.</summary>
    private static PdfPoint Corner(Handle handle, PdfRect rect) => handle switch
    {
        Handle.TopLeft => new(rect.MinX, rect.MinY),
        Handle.TopRight => new(rect.MaxX, rect.MinY),
        Handle.BottomLeft => new(rect.MinX, rect.MaxY),
        _ => new(rect.MaxX, rect.MaxY),
    };

    /// <summary>The square of side <paramref name="size"/> centred on a handle's corner.</summary>
    private static PdfRect HandleRect(Handle handle, PdfRect box, double size)
    {
        var corner = Corner(handle, box);
        return new PdfRect(corner.X - size / 2, corner.Y - size / 2, size, size);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (_viewport != finalSize)
        {
            _viewport = finalSize;
            if (_mode != ZoomMode.Custom)
                ApplyFit();
            ScrollTo(_offset.X, _offset.Y);
            ScrollOwner?.InvalidateScrollInfo();
        }
        ArrangeTextBox();
        return finalSize;
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        // The scroll viewer hands its scrolling to the canvas only when it may scroll its content.
        if (VisualParent is ScrollContentPresenter { TemplatedParent: ScrollViewer viewer })
            viewer.CanContentScroll = true;
    }

    // ------------------------------------------------------------------ scrolling

    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth => _docWidth * Scale;
    public double ExtentHeight => _docHeight * Scale;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => _offset.X;
    public double VerticalOffset => _offset.Y;
    public ScrollViewer? ScrollOwner { get; set; }

    public void SetHorizontalOffset(double offset) => ScrollTo(offset, _offset.Y);
    public void SetVerticalOffset(double offset) => ScrollTo(_offset.X, offset);
    public void LineUp() => ScrollTo(_offset.X, _offset.Y - LineSize);
    public void LineDown() => ScrollTo(_offset.X, _offset.Y + LineSize);
    public void LineLeft() => ScrollTo(_offset.X - LineSize, _offset.Y);
    public void LineRight() => ScrollTo(_offset.X + LineSize, _offset.Y);
    public void PageUp() => ScrollPage(false);
    public void PageDown() => ScrollPage(true);
    public void PageLeft() => ScrollTo(_offset.X - _viewport.Width, _offset.Y);
    public void PageRight() => ScrollTo(_offset.X + _viewport.Width, _offset.Y);
    public void MouseWheelUp() => ScrollTo(_offset.X, _offset.Y - SystemParameters.WheelScrollLines * LineSize);
    public void MouseWheelDown() => ScrollTo(_offset.X, _offset.Y + SystemParameters.WheelScrollLines * LineSize);
    public void MouseWheelLeft() => ScrollTo(_offset.X - SystemParameters.WheelScrollLines * LineSize, _offset.Y);
    public void MouseWheelRight() => ScrollTo(_offset.X + SystemParameters.WheelScrollLines * LineSize, _offset.Y);
    public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;

    /// <summary>A screenful down or up, keeping one line of the last one in sight.</summary>
    private void ScrollPage(bool forward)
    {
        double step = Math.Max(_viewport.Height - LineSize, LineSize);
        ScrollTo(_offset.X, _offset.Y + (forward ? step : -step));
    }

    /// <summary>Scrolls to an offset in view pixels, kept within the pages.</summary>
    private void ScrollTo(double x, double y)
    {
        x = Math.Clamp(x, 0, Math.Max(0, ExtentWidth - _viewport.Width));
        y = Math.Clamp(y, 0, Math.Max(0, ExtentHeight - _viewport.Height));
        var offset = new Vector(x, y);
        if (offset == _offset)
            return;
        _offset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateArrange();
        InvalidateVisual();
        ReportPage();
    }

    /// <summary>The sideways wheel: a notch (120) is a line's worth, as for the upright wheel.</summary>
    public void HorizontalWheel(int delta) =>
        ScrollTo(_offset.X + delta / 120.0 * SystemParameters.WheelScrollLines * LineSize, _offset.Y);

    /// <summary>Tells the editor which page the middle of the view is on.</summary>
    private void ReportPage()
    {
        if (_reportingPage)
            return;
        double middle = (_offset.Y + _viewport.Height / 2) / Scale;
        int page = Array.FindIndex(_frames, frame => frame.MaxY + PageMargin > middle);
        if (page < 0 || page == Editor.CurrentPage)
            return;
        _reportingPage = true;
        Editor.ShowPage(page);
        _reportingPage = false;
    }

    /// <summary>Scrolls a page's top into view (the sidebar and the page box go through the editor).</summary>
    public void ShowPage(int page) => Editor.ShowPage(page);

    // ------------------------------------------------------------------ zoom

    public void ZoomIn() => SetZoomFactor(ZoomSteps.FirstOrDefault(step => step > _zoom + 0.001, ZoomSteps[^1]));

    public void ZoomOut() => SetZoomFactor(ZoomSteps.LastOrDefault(step => step < _zoom - 0.001, ZoomSteps[0]));

    public void ActualSize() => SetZoomFactor(1);

    public void FitWidth()
    {
        _mode = ZoomMode.FitWidth;
        ApplyFit();
    }

    public void FitPage()
    {
        _mode = ZoomMode.FitPage;
        ApplyFit();
    }

    public void SetZoomFactor(double factor)
    {
        _mode = ZoomMode.Custom;
        SetZoom(factor);
    }

    /// <summary>The zoom that fits the widest page's width, or the whole current page, in the view.</summary>
    private void ApplyFit()
    {
        if (_frames.Length == 0 || _viewport.Width <= 0 || _viewport.Height <= 0)
            return;
        if (_mode == ZoomMode.FitWidth)
        {
            SetZoom(_viewport.Width / _docWidth * 72 / 96);
            return;
        }
        var frame = _frames[Math.Clamp(Editor.CurrentPage, 0, _frames.Length - 1)];
        double scale = Math.Min(_viewport.Width / (frame.Width + 2 * PageMargin), _viewport.Height / (frame.Height + 2 * PageMargin));
        SetZoom(scale * 72 / 96);
        ScrollTo(_offset.X, (frame.Y - PageMargin) * Scale);
    }

    /// <summary>Zooms about the middle of the view, which stays where it is.</summary>
    private void SetZoom(double factor)
    {
        factor = Math.Clamp(factor, ZoomSteps[0], ZoomSteps[^1]);
        if (Math.Abs(factor - _zoom) < 1e-6)
            return;
        var middle = CanvasPoint(new Point(_viewport.Width / 2, _viewport.Height / 2));
        _zoom = factor;
        _offset = new Vector(middle.X * Scale - _viewport.Width / 2, middle.Y * Scale - _viewport.Height / 2);
        var wanted = _offset;
        _offset = default;
        ScrollTo(wanted.X, wanted.Y);
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    // ------------------------------------------------------------------ the editor's calls

    public void EditorWillChange()
    {
        // The pages are about to go: nothing may hold one by index, and no render may start on them.
        EndDrag();
        EndTextBox(commit: false);
        EndParagraphEditor(commit: false);
        _hoverBlock = null;
        _renderer.SetForeground([]);
    }

    public void EditorReloaded()
    {
        _tiles.Clear();
        Layout();
        if (_mode != ZoomMode.Custom)
            ApplyFit();
        ScrollTo(_offset.X, _offset.Y);
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
        InvalidateVisual();
    }

    public void EditorNeedsDisplay(IReadOnlyCollection<int> pages)
    {
        foreach (int page in pages)
            _tiles.Invalidate(page, null);
        InvalidateVisual();
    }

    /// <summary>Redraws an area of a page, given in page space.</summary>
    public void EditorNeedsDisplay(int page, PdfRect rect)
    {
        _tiles.Invalidate(page, Geometry(page)?.ToDisplay(rect));
        InvalidateVisual();
    }

    /// <summary>Scrolls a page's top into view, or an area of it (page space) into the middle of the view.</summary>
    public void EditorShow(int page, PdfRect? rect)
    {
        if (_reportingPage || page < 0 || page >= _frames.Length)
            return;
        var frame = _frames[page];
        // The page shown is the current page, whatever page the middle of the view falls on.
        _reportingPage = true;
        if (rect is { } area && Geometry(page) is { } geometry)
        {
            var shown = geometry.ToDisplay(area).Offset(frame.X, frame.Y);
            var view = ViewRect(shown);
            if (view.Left < 0 || view.Top < 0 || view.Right > _viewport.Width || view.Bottom > _viewport.Height)
                ScrollTo(shown.MidX * Scale - _viewport.Width / 2, shown.MidY * Scale - _viewport.Height / 2);
        }
        else
            ScrollTo(_offset.X, (frame.Y - PageMargin) * Scale);
        if (page != Editor.CurrentPage)
            Editor.ShowPage(page);
        _reportingPage = false;
        InvalidateVisual();
    }

    public void EditorOverlayChanged() => InvalidateVisual();

    /// <summary>A form field asks for a cursor, by PDFium's cursor kinds.</summary>
    public void EditorCursorChanged(int kind) => Cursor = kind switch
    {
        1 => Cursors.SizeNESW,
        2 => Cursors.SizeNWSE,
        3 or 4 => Cursors.IBeam,
        5 => Cursors.Hand,
        _ => Cursors.Arrow,
    };
}
