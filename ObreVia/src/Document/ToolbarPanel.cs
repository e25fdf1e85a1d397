/*
 * Fits one toolbar row by giving each child a role and splitting the width in three escalating
 * steps. Measure first sizes every child at unbounded width to learn its natural width, and Plan
 * turns those widths into a search width and a count of commands that fit. Arrange runs the same
 * plan again, packs fixed parts and fitting commands from the left, and pins the end block and the
 * search box to the right edge. Commands that do not fit are hidden, tracked in a private set, and
 * published through Overflow and a deferred change event.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObreVia.Document;

/// <summary>How one child of a <see cref="ToolbarPanel"/> takes part in fitting a row.</summary>
public enum ToolbarRole
{
    /// <summary>Kept at every width, negotiated before anything else.</summary>
    Fixed,
    /// <summary>One of the toolbar commands; hidden once it no longer fits.</summary>
    Command,
    /// <summary>The overflow marker; shown only when commands were hidden.</summary>
    More,
    /// <summary>The search box, which takes whatever the other parts leave.</summary>
    Search,
    /// <summary>A trailing block pinned to the toolbar's right edge.</summary>
    End
}

/// <summary>
/// A single row of commands.
///
/// The buttons are measured with their natural width. When the row is too
/// narrow, the search box gives way down to its minimum first; then the
/// buttons that will not fit are hidden, listed in <see cref="Overflow"/> and
/// replaced by the overflow marker.
/// </summary>
public sealed class ToolbarPanel : Panel
{
    /// <summary>
    /// Defaults to Command, so an untagged child is treated as a command; changing a child's role
    /// re-measures this panel.
    /// </summary>
    public static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached("Role", typeof(ToolbarRole), typeof(ToolbarPanel),
            new FrameworkPropertyMetadata(ToolbarRole.Command, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static ToolbarRole GetRole(UIElement element) => (ToolbarRole)element.GetValue(RoleProperty);
    public static void SetRole(UIElement element, ToolbarRole value) => element.SetValue(RoleProperty, value);

    /// <summary>
    /// What a separator is.
    ///
    /// It is a <see cref="Border"/> with no child: a piece of the toolbar's own
    /// chrome, not a control.
    /// </summary>
    public static bool IsSeparator(UIElement element) => element is Border border && border.Child == null;

    // Children this panel hid itself, so a child hidden by something else is
    // never mistaken for one to restore.
    private readonly HashSet<UIElement> _hidden = [];

    /// <summary>Children that did not fit, in their original order.</summary>
    public IReadOnlyList<UIElement> Overflow => _overflow;
    /// <summary>
    /// Replaced, never mutated, by an arrange that changes the hidden set, so a list already handed
    /// out through Overflow stays as it was.
    /// </summary>
    private List<UIElement> _overflow = [];

    /// <summary>Extra width reserved in the row on top of its parts.</summary>
    public double MinGap { get; set; }

    /// <summary>
    /// The width the row takes when nothing is truncated: every command at its
    /// natural width and the search box at its minimum.
    /// </summary>
    public double WidthForAll
    {
        // Reads the children's DesiredSize, so it means something only after they have been
        // measured; MinGap is already inside fixedWidth, and the overflow marker is left out
        // because nothing overflows at this width.
        get
        {
            (double fixedWidth, List<(double Width, bool Separator)> commands, double _, double searchMin,
                double _, double endWidth) = Widths();
            return fixedWidth + commands.Sum(command => command.Width)
                + searchMin + endWidth;
        }
    }

    /// <summary>The width the search box received in the last arrange.</summary>
    public double SearchWidth { get; private set; }

    /// <summary>Raised once the set of hidden commands has changed.</summary>
    public event EventHandler? OverflowChanged;

    /// <summary>How a row of a given width is divided among its parts.</summary>
    public readonly record struct Layout(double SearchWidth, int Fitting, bool ShowsMore, double Width);

    /// <summary>
    /// Decides how a row of a given width is divided among its parts. The one
    /// rule, applied to every row: take the whole width; otherwise let the
    /// search box give way down to its minimum; otherwise cut commands from
    /// the right, dropping any separator left at the end.
    /// </summary>
    public static Layout Plan(double width, double fixedWidth,
        IReadOnlyList<(double Width, bool Separator)> commands, double moreWidth,
        double searchMin, double searchMax, double endWidth)
    {
        // The maximum never falls below the minimum.
        searchMax = Math.Max(searchMin, searchMax);
        double all = commands.Sum(command => command.Width);
        double fullWidth = fixedWidth + all + searchMax + endWidth;
        // Step one, everything at full size. With fixed 40, commands 100+100+8+100, search 120 to
        // 200 and end 60, the row needs 608. An unbounded or NaN width always lands here and
        // reports 608 as the width; the 0.01 slack keeps rounding in the summed doubles from
        // turning an exact fit into a miss.
        if (double.IsInfinity(width) || double.IsNaN(width) || fullWidth <= width + 0.01)
            return new Layout(searchMax, commands.Count, false, fullWidth);

        // Step two, only the search box shrinks: with the same parts at width 540, room is 440,
        // the commands take 308 and search gets 132, which stays below its maximum because step
        // one failed.
        double room = width - fixedWidth - endWidth;
        if (all + searchMin <= room + 0.01)
            return new Layout(Math.Max(searchMin, room - all), commands.Count, false, width);

        // Step three: the marker's width is reserved and search drops to its minimum, or lower
        // when even that leaves no room. At width 500, room 400 gives search 120 and 250 for
        // commands; 100, 100 and the separator fit (208), the last 100 does not.
        double searchWidth = Math.Max(0, Math.Min(searchMin, room - moreWidth));
        double commandRoom = room - searchWidth - moreWidth;
        int fitting = 0;
        double cut = 0;
        // Greedy from the left, stopping at the first command that misses, so the kept commands
        // are always a prefix and Overflow keeps the original order.
        while (fitting < commands.Count && cut + commands[fitting].Width <= commandRoom + 0.01)
            cut += commands[fitting++].Width;
        // A separator left at the end would sit alone beside the marker; in the example, fitting
        // drops from 3 to 2.
        while (fitting > 0 && commands[fitting - 1].Separator)
            fitting--;
        return new Layout(searchWidth, fitting, true, width);
    }

    /// <summary>
    /// Two passes: every child first gets unbounded width so its DesiredSize holds its natural
    /// width, which Widths and Plan then read; only the search box is measured again, at its
    /// planned width.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        double height = 0;
        Size infinite = new(double.PositiveInfinity, available.Height);
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(infinite);
            height = Math.Max(height, child.DesiredSize.Height);
        }

        // The search box takes what the other parts leave, down to its minimum.
        Layout layout = PlanFor(available.Width);
        foreach (UIElement child in InternalChildren)
        {
            if (GetRole(child) == ToolbarRole.Search && child.Visibility != Visibility.Collapsed)
                child.Measure(new Size(layout.SearchWidth, available.Height));
        }

        // The measure never reports more than the available width.
        double width = double.IsInfinity(available.Width)
            ? layout.Width : Math.Min(layout.Width, available.Width);
        return new Size(width, height);
    }

    /// <summary>
    /// The plan is recomputed from the final width, because the parent may arrange at a width other
    /// than the one offered in measure.
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        Layout layout = PlanFor(final.Width);
        SearchWidth = layout.SearchWidth;

        double height = final.Height;
        double x = 0;
        int commands = 0;
        var overflow = new List<UIElement>();
        UIElement? more = null;
        UIElement? search = null;
        var endRow = new List<UIElement>();

        foreach (UIElement child in InternalChildren)
        {
            // Collapsed children are skipped exactly as Widths skips them, so the running command
            // count here lines up with the commands Plan counted.
            if (child.Visibility == Visibility.Collapsed) continue;
            double width = child.DesiredSize.Width;
            switch (GetRole(child))
            {
                // Show only restores a child this panel hid, which matters once a hidden command's
                // role has become Fixed, Search or End.
                case ToolbarRole.Fixed:
                    Show(child);
                    child.Arrange(new Rect(x, 0, width, height));
                    x += width;
                    break;
                case ToolbarRole.Command:
                    // Arranged either way, so a hidden command keeps no stale bounds.
                    child.Arrange(new Rect(x, 0, width, height));
                    // Post-increment: commands 0 to Fitting-1 stay visible and advance x; every
                    // later one is hidden and collected in order.
                    if (commands++ < layout.Fitting)
                    {
                        Show(child);
                        x += width;
                    }
                    else
                    {
                        Hide(child);
                        overflow.Add(child);
                    }
                    break;
                case ToolbarRole.More:
                    more = child;
                    break;
                case ToolbarRole.Search:
                    Show(child);
                    search = child;
                    break;
                case ToolbarRole.End:
                    Show(child);
                    endRow.Add(child);
                    break;
            }
        }

        if (more != null)
        {
            if (layout.ShowsMore) Show(more); else Hide(more);
            more.Arrange(new Rect(x, 0, more.DesiredSize.Width, height));
        }

        // The trailing block is pinned to the right edge, not packed after the
        // commands; the search box sits directly before it.
        double endWidth = endRow.Sum(child => child.DesiredSize.Width);
        double endX = final.Width - endWidth;
        double cursor = endX;
        foreach (UIElement child in endRow)
        {
            child.Arrange(new Rect(cursor, 0, child.DesiredSize.Width, height));
            cursor += child.DesiredSize.Width;
        }
        search?.Arrange(new Rect(endX - layout.SearchWidth, 0, layout.SearchWidth, height));

        // Compares by reference and order, so an arrange that hides the same commands again raises
        // no event.
        if (!overflow.SequenceEqual(_overflow))
        {
            _overflow = overflow;
            // Deferred to Loaded priority and coalesced by the pending flag, so several arranges
            // in one layout pass raise a single event after layout, and a handler that changes the
            // toolbar does not run inside this arrange.
            if (!_overflowChangedPending)
            {
                _overflowChangedPending = true;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    _overflowChangedPending = false;
                    OverflowChanged?.Invoke(this, EventArgs.Empty);
                });
            }
        }

        return final;
    }

    private bool _overflowChangedPending;

    private Layout PlanFor(double rowWidth)
    {
        (double fixedWidth, List<(double Width, bool Separator)> commands, double moreWidth,
            double searchMin, double searchMax, double endWidth) = Widths();
        return Plan(rowWidth, fixedWidth, commands, moreWidth, searchMin, searchMax, endWidth);
    }

    /// <summary>
    /// Sums the parts from each child's last DesiredSize, with MinGap seeding the fixed total. Only
    /// Collapsed children are left out, so a command this panel set to Hidden still counts and can
    /// come back when the row widens.
    /// </summary>
    private (double Fixed, List<(double Width, bool Separator)> Commands, double More,
        double SearchMin, double SearchMax, double End) Widths()
    {
        double fixedWidth = MinGap;
        double moreWidth = 0;
        double endWidth = 0;
        double searchMin = 0;
        double searchMax = 0;
        var commands = new List<(double, bool)>();
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            double desired = child.DesiredSize.Width;
            switch (GetRole(child))
            {
                case ToolbarRole.Fixed:
                    fixedWidth += desired;
                    break;
                case ToolbarRole.Command:
                    commands.Add((desired, IsSeparator(child)));
                    break;
                case ToolbarRole.More:
                    moreWidth = desired;
                    break;
                case ToolbarRole.End:
                    endWidth += desired;
                    break;
                case ToolbarRole.Search:
                    {
                        // Margins are added because DesiredSize includes them while MinWidth and
                        // MaxWidth do not; without a finite MaxWidth, the natural width serves as
                        // the maximum. A search box that is not a FrameworkElement is held at its
                        // natural width.
                        double outside = child is FrameworkElement edged
                            ? edged.Margin.Left + edged.Margin.Right : 0;
                        searchMin = child is FrameworkElement shrinkable
                            ? shrinkable.MinWidth + outside : desired;
                        searchMax = child is FrameworkElement limited && limited.MaxWidth < double.PositiveInfinity
                            ? limited.MaxWidth + outside : Math.Max(searchMin, desired);
                        break;
                    }
            }
        }
        return (fixedWidth, commands, moreWidth, searchMin, searchMax, endWidth);
    }

    /// <summary>
    /// Acts only on a Visible child, so a child hidden by other code is never recorded here; Hidden
    /// rather than Collapsed keeps it measured and counted in Widths.
    /// </summary>
    private void Hide(UIElement child)
    {
        if (child.Visibility != Visibility.Visible) return;
        child.Visibility = Visibility.Hidden;
        _hidden.Add(child);
    }

    /// <summary>
    /// Restores only children recorded by Hide, and only while they are still Hidden, so a child
    /// collapsed in the meantime stays collapsed.
    /// </summary>
    private void Show(UIElement child)
    {
        if (!_hidden.Remove(child)) return;
        if (child.Visibility == Visibility.Hidden) child.Visibility = Visibility.Visible;
    }
}
