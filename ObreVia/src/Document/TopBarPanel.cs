/*
 * Decides on each measure between one header row (lead, gap, toolbar, caption space) and a stacked
 * layout with the toolbar below the lead, and keeps that choice in IsOneRow for arrange to follow.
 * The first child is the lead and the second the toolbar; any later children are neither measured
 * nor arranged. A ToolbarPanel toolbar gets its drag reserve through MinGap, and its WidthForAll
 * drives the decision, so it is measured once unbounded before it is measured at its real width.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObreVia.Document;

/// <summary>
/// The window header: the status area ("lead") and the toolbar, on one row
/// when both fit with room left to drag the window, otherwise stacked — the
/// bar below the lead. The window caption rides that row, its width handed
/// in by the owner as <see cref="CaptionWidth"/>.
/// </summary>
/// <remarks>
/// <para>
/// The decision is made in <b>measure</b>: a panel's children are measured
/// before it arranges any of them, so the toolbar always reports the width of
/// the row it will actually be given.
/// </para>
/// <para>
/// The decision uses <see cref="ToolbarPanel.WidthForAll"/>: every command at
/// its natural width, the search box at its minimum.
/// </para>
/// </remarks>
public sealed class TopBarPanel : Panel
{
    /// <summary>
    /// The width the window caption takes at the line's end, handed in by the
    /// owner. Measure-affecting — showing or hiding the caption re-decides
    /// the one/two-row line.
    /// </summary>
    public double CaptionWidth
    {
        get => (double)GetValue(CaptionWidthProperty);
        set => SetValue(CaptionWidthProperty, value);
    }

    public static readonly DependencyProperty CaptionWidthProperty =
        DependencyProperty.Register(nameof(CaptionWidth), typeof(double), typeof(TopBarPanel),
            new FrameworkPropertyMetadata(146.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Minimum clear drag width kept between the lead and the toolbar.</summary>
    public const double Gap = 12;

    /// <summary>
    /// Clear drag space that must remain on the header row itself for the
    /// one-row layout to count as a fit — even when the toolbar has nothing to
    /// fit.
    /// </summary>
    public const double MinDrag = 48;

    public FrameworkElement? Lead => InternalChildren.Count > 0
        ? InternalChildren[0] as FrameworkElement : null;

    public FrameworkElement? Toolbar => InternalChildren.Count > 1
        ? InternalChildren[1] as FrameworkElement : null;

    /// <summary>True when the last measure decided the one-row layout.</summary>
    public bool IsOneRow { get; private set; }

    /// <summary>
    /// The decision rule, kept pure for testing: the whole toolbar (at its
    /// minimum, in one row) plus the lead, the gap and the caption must fit.
    /// </summary>
    public static bool FitsInOneRow(double width, double lead,
        double toolbarForAll, double caption) =>
        lead + Gap + toolbarForAll + caption <= width + 0.01;

    /// <summary>Inset of the toolbar in the two-row layout.</summary>
    public static readonly Thickness RowPadding = new(6, 4, 8, 6);

    protected override Size MeasureOverride(Size available)
    {
        FrameworkElement? lead = Lead;
        FrameworkElement? toolbar = Toolbar;
        // An unbounded offer falls back to 4000, so the fit test and the returned size stay
        // finite.
        double width = double.IsInfinity(available.Width) ? 4000 : available.Width;
        double captionWidth = CaptionWidth;
        lead?.Measure(new Size(Math.Max(0, width - captionWidth), double.PositiveInfinity));
        double leadWidth = lead?.DesiredSize.Width ?? 0;
        // The lead is never shorter than 40; a lead taller than that rules out one row below.
        double leadHeight = Math.Max(40, lead?.DesiredSize.Height ?? 0);

        if (toolbar == null)
        {
            IsOneRow = true;
            return new Size(Math.Min(width, leadWidth + captionWidth), leadHeight);
        }

        // For the fit test the toolbar reserves MinDrag inside its own row, so WidthForAll already
        // includes the drag space; any other toolbar gets it added here.
        SetGap(toolbar, MinDrag);
        toolbar.Measure(new Size(double.PositiveInfinity, 40));
        double toolbarForAll = toolbar is ToolbarPanel row
            ? row.WidthForAll : toolbar.DesiredSize.Width + MinDrag;
        // With width 900, lead 300, toolbar 400 and caption 146, the sum 858 fits, and the toolbar
        // is then measured at 900 - 300 - 12 - 146 = 442.
        IsOneRow = leadHeight <= 40
            && FitsInOneRow(width, leadWidth, toolbarForAll, captionWidth);

        if (IsOneRow)
        {
            // MinGap stays at MinDrag in this branch, so the toolbar keeps that drag space free
            // within the width it is given.
            toolbar.Measure(new Size(width - leadWidth - Gap - captionWidth,
                40));
            return new Size(width, leadHeight);
        }

        // Stacked: no drag space is kept in the toolbar row, which gets the full width minus
        // padding and unbounded height.
        SetGap(toolbar, 0);
        toolbar.Measure(new Size(Math.Max(0,
            width - RowPadding.Left - RowPadding.Right), double.PositiveInfinity));
        return new Size(width, leadHeight
            + RowPadding.Top + toolbar.DesiredSize.Height + RowPadding.Bottom);
    }

    /// <summary>
    /// Follows IsOneRow from the last measure instead of deciding again, so the two passes agree.
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        FrameworkElement? lead = Lead;
        FrameworkElement? toolbar = Toolbar;
        double captionWidth = CaptionWidth;
        // The lead is clipped so it never runs into the caption space.
        double leadWidth = Math.Min(lead?.DesiredSize.Width ?? 0,
            Math.Max(0, final.Width - captionWidth));
        double leadHeight = Math.Max(40,
            lead?.DesiredSize.Height ?? 0);
        lead?.Arrange(new Rect(0, 0, leadWidth, leadHeight));

        if (toolbar == null) return final;
        double toolbarHeight = toolbar.DesiredSize.Height;
        if (IsOneRow)
        {
            // Centred vertically in the lead's height, from after the gap to just before the
            // caption.
            toolbar.Arrange(new Rect(leadWidth + Gap, (leadHeight - toolbarHeight) / 2,
                Math.Max(0, final.Width - leadWidth - Gap - captionWidth), toolbarHeight));
        }
        else
        {
            toolbar.Arrange(new Rect(RowPadding.Left, leadHeight + RowPadding.Top,
                Math.Max(0, final.Width - RowPadding.Left - RowPadding.Right), toolbarHeight));
        }
        return final;
    }

    /// <summary>Sets a toolbar's gap, invalidating the measure only on a real change.</summary>
    private static void SetGap(FrameworkElement element, double gap)
    {
        // Only a real change invalidates, so setting the same gap on every measure schedules no
        // further layout pass.
        if (element is ToolbarPanel toolbar && toolbar.MinGap != gap)
        {
            toolbar.MinGap = gap;
            toolbar.InvalidateMeasure();
        }
    }
}
