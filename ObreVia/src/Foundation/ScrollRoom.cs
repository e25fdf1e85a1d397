/*
 * Keeps scrolled content clear of scroll bars drawn over it. Setting KeepsRoom on a ScrollViewer
 * makes Update run on load and on every change of extent or viewport size. Update sets the content
 * presenter's right and bottom margins to the bar size plus Gap, less whatever room padding and
 * the content's margin already give. Update also hooks the presenter's bring-into-view requests.
 * The handler widens each target by FocusRoom and adds a tree item's header, then issues the
 * request again. Edge and FitZoom use the same bar measurement to work out a zoom that fits the
 * page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Point = System.Windows.Point;
namespace ObreVia.Foundation;

public static class ScrollRoom
{
    // The gap between the content and the bar.
    public const double Gap = 8;

    // Room kept around an element that is brought into view.
    public const double FocusRoom = 4;

    /// <summary>
    /// The flag is per thread because each UI thread has its own elements. It stops the request
    /// raised by BringIntoView from being handled a second time.
    /// </summary>
    [ThreadStatic]
    static bool s_bringing;

    // The bar width assumed when none can be measured.
    public const double BarWidth = 12;

    /// <summary>
    /// Off by default. Turning it on or off runs KeepsRoomChanged, which only acts on a
    /// ScrollViewer.
    /// </summary>
    public static readonly DependencyProperty KeepsRoomProperty =
        DependencyProperty.RegisterAttached(
            "KeepsRoom",
            typeof(bool),
            typeof(ScrollRoom),
            new PropertyMetadata(false, KeepsRoomChanged));

    public static bool GetKeepsRoom(DependencyObject element)
        => (bool)element.GetValue(KeepsRoomProperty);

    public static void SetKeepsRoom(DependencyObject element, bool value)
        => element.SetValue(KeepsRoomProperty, value);

    /// <summary>
    /// What the bar and its gap take from the edge of this viewer, measured on its own chrome.
    /// </summary>
    public static double Edge(ScrollViewer? scroller)
        => Width(scroller?.Template?.FindName("PART_VerticalScrollBar", scroller) as ScrollBar) + Gap;

    /// <summary>
    /// The largest zoom at which the pages still leave bar-and-gap free on the right, read from the
    /// same numbers layout will draw with.
    /// </summary>
    public static double FitZoom(double viewportWidth, double pagesWidth, double margin, double dipsPerPoint, ScrollViewer scroller)
    {
        // fillsFrame is the zoom at which the pages plus both margins fill the viewport less 2.
        // Example: viewport 802, pages 600, margin 20, dipsPerPoint 1 gives 800/640 = 1.25. The
        // margin then draws 25, at least Edge's 20 with a 12 wide bar, so 1.25 is returned. With
        // margin 5 the zoom is 800/610 ≈ 1.31 and the margin draws only 6.6. The result is then
        // (800 - 40) / 600 ≈ 1.27, with no less than 0.01.
        double fillsFrame = (viewportWidth - 2) / ((pagesWidth + 2 * margin) * dipsPerPoint);
        double edge = Edge(scroller);
        // A page width of zero or less returns fillsFrame, which keeps the second formula from
        // dividing by zero.
        return margin * dipsPerPoint * fillsFrame >= edge || pagesWidth <= 0
            ? fillsFrame
            : Math.Max(0.01, (viewportWidth - 2 - 2 * edge) / (pagesWidth * dipsPerPoint));
    }

    static void KeepsRoomChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ScrollViewer scroller)
            return;

        // Handlers are removed before they are added, so setting true twice does not subscribe
        // twice.
        scroller.ScrollChanged -= ScrollChanged;
        scroller.Loaded -= Loaded;
        if ((bool)e.NewValue)
        {
            scroller.ScrollChanged += ScrollChanged;
            scroller.Loaded += Loaded;
            // Loaded does not fire for a viewer that is already loaded, so the margins are applied
            // at once.
            if (scroller.IsLoaded)
                Update(scroller);
        }
        else if (Presenter(scroller) is { } presenter)
        {
            // Turning the property off also resets the presenter margin and stops the
            // bring-into-view handling. The ScrollChanged and Loaded handlers were already removed
            // above.
            presenter.ClearValue(FrameworkElement.MarginProperty);
            presenter.RequestBringIntoView -= BringingIntoView;
        }
    }

    static void Loaded(object sender, RoutedEventArgs e) => Update((ScrollViewer)sender);

    static void ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A pure scroll offset change leaves the bars and their sizes alone, so it is skipped.
        if (e.ExtentHeightChange != 0
            || e.ExtentWidthChange != 0
            || e.ViewportHeightChange != 0
            || e.ViewportWidthChange != 0)
        {
            Update((ScrollViewer)sender);
        }
    }

    static FrameworkElement? Presenter(ScrollViewer scroller)
        => scroller.Template?.FindName("PART_ScrollContentPresenter", scroller)
            as FrameworkElement;

    internal static void Update(ScrollViewer scroller)
    {
        if (Presenter(scroller) is not { } presenter)
            return;

        // A TextBox viewer does its own caret following and has no children to bring into view.
        if (scroller.TemplatedParent is not TextBoxBase)
        {
            // Update runs many times, so the handler is removed first to keep exactly one
            // subscription.
            presenter.RequestBringIntoView -= BringingIntoView;
            presenter.RequestBringIntoView += BringingIntoView;
        }

        // A bar laid over the content, rather than in a column of its own, takes its room from
        // the content, less what padding and the content's own margin already leave free.
        FrameworkElement? content = scroller.Content as FrameworkElement;

        double right = 0;
        if (scroller.ComputedVerticalScrollBarVisibility == Visibility.Visible
            && Overlaid(presenter, scroller, Grid.ColumnSpanProperty))
        {
            // Example: a bar 12 wide plus Gap 8 needs 20. Padding 4 and content margin 6 already
            // leave 10, so the presenter gets a right margin of 10. With padding of 25 it gets 0.
            double taken = scroller.Padding.Right + (content?.Margin.Right ?? 0);
            right = Math.Max(0, Width(scroller.Template.FindName("PART_VerticalScrollBar", scroller) as ScrollBar, true) + Gap - taken);
        }

        double reserve = 0;
        if (scroller.ComputedHorizontalScrollBarVisibility == Visibility.Visible
            && Overlaid(presenter, scroller, Grid.RowSpanProperty))
        {
            double taken = scroller.Padding.Bottom + (content?.Margin.Bottom ?? 0);
            // The horizontal bar's room is its height, measured the same way as the vertical bar's
            // width.
            reserve = Math.Max(0, Width(scroller.Template.FindName("PART_HorizontalScrollBar", scroller) as ScrollBar, false) + Gap - taken);
        }

        // Items presenters keep at least one unit of margin on every edge.
        if (content is ItemsPresenter itemsPresenter
            && scroller.TemplatedParent is ItemsControl)
        {
            Thickness margin = new(
                Math.Max(1, itemsPresenter.Margin.Left),
                Math.Max(1, itemsPresenter.Margin.Top),
                Math.Max(1, itemsPresenter.Margin.Right),
                Math.Max(1, itemsPresenter.Margin.Bottom));

            // Each margin is assigned only when it differs. An assignment invalidates layout,
            // which can raise ScrollChanged and run Update again.
            if (itemsPresenter.Margin != margin)
                itemsPresenter.Margin = margin;
        }

        Thickness room = new(0, 0, right, reserve);
        if (presenter.Margin != room)
            presenter.Margin = room;
    }

    static void BringingIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // The handler skips a request raised while it is already bringing an element into view, a
        // target that is not a FrameworkElement, and a request from the presenter itself.
        if (s_bringing || e.TargetObject is not FrameworkElement element || ReferenceEquals(element, sender))
            return;

        // An empty TargetRect means the whole element.
        Rect target = e.TargetRect.IsEmpty
            ? new Rect(element.RenderSize)
            : e.TargetRect;
        if (target.IsEmpty || target.Width <= 0 || target.Height <= 0)
            return;

        if (element.TemplatedParent is TreeViewItem item
            && item.IsAncestorOf(element))
        {
            // The header height is the top of the items host when the item is expanded and its
            // children are visible. Otherwise it is the item's full height.
            double headerHeight = item.IsExpanded
                && item.Template.FindName("ItemsHost", item) is FrameworkElement { IsVisible: true } itemsHost
                    ? itemsHost.TranslatePoint(new Point(0, 0), item).Y
                    : item.ActualHeight;

            // The header rectangle is converted into the element's coordinates so it can be joined
            // with the target.
            Rect header = item.TransformToDescendant(element).TransformBounds(new(0, 0,
                item.ActualWidth,
                headerHeight));
            target.Union(header);
        }

        target.Inflate(FocusRoom, FocusRoom);
        // The original request is marked handled and replaced below by the enlarged one.
        e.Handled = true;

        s_bringing = true;
        try
        {
            element.BringIntoView(target);
        }
        finally
        {
            s_bringing = false;
        }
    }

    static bool Overlaid(FrameworkElement presenter, ScrollViewer scroller, DependencyProperty span)
    {
        // Walks from the presenter up to the viewer and reports an overlaid bar when any element
        // on the way spans more than one column or row.
        for (DependencyObject? node = presenter; node is not null && node != scroller; node = VisualTreeHelper.GetParent(node))
            if ((int)node.GetValue(span) > 1)
                return true;
        return false;
    }

    /// <summary>
    /// Uses the bar's measured size first and its declared Width or Height next. It falls back to
    /// BarWidth when there is no bar, or when the bar has not been laid out and has no size set.
    /// </summary>
    static double Width(ScrollBar? bar, bool vertical = true)
        => bar is null
            ? BarWidth
            : (vertical ? bar.ActualWidth : bar.ActualHeight) is > 0 and var measured
              ? measured
              : (vertical ? bar.Width : bar.Height) is var written && !double.IsNaN(written) && written > 0
                ? written
              : BarWidth;
}
