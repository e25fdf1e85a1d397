/*
 * Shows an original and a revised PDF in two panes and compares them on a background task once
 * both sides hold a document. Load or Use put a document on one side, drop any old result and
 * restart the comparison. ShowResult then rebuilds the shared CompareLayout, fills the change list
 * and marks both panes. Each comparison or export owns the CancellationTokenSource held in _work,
 * and its result is applied only while that source is still current. The _syncing flag keeps
 * programmatic scrolling and zooming from echoing back through PaneScrolled, and replaced
 * documents are disposed only after all tracked tasks end.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Compare;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Resources;
using Microsoft.Win32;
using MessageBox = ObreVia.Foundation.MessageDialog;

namespace ObreVia.Compare;

/// <summary>Comparison of two PDFs.</summary>
public partial class CompareWindow : System.Windows.Window
{
    /// <summary>Which chosen document one pane shows.</summary>
    internal sealed record ChosenDocument(string Name, string? Path, PdfDocument Document);

    /// <summary>
    /// Both panes are created once in the constructor, live as long as the window and are disposed
    /// in Finish.
    /// </summary>
    private readonly ComparePane _leftPane;
    private readonly ComparePane _rightPane;
    /// <summary>
    /// Every comparison and export task still in flight; each is added right after Task.Run and
    /// removed in its own finally block. WhenIdle waits on a snapshot of this list, so tasks
    /// started after that call are not waited for.
    /// </summary>
    private readonly List<System.Threading.Tasks.Task> _running = new();
    private ChosenDocument? _left;
    private ChosenDocument? _right;
    /// <summary>
    /// Null until a comparison finishes for the current pair; any change of document resets it,
    /// which also disables export and empties the summary.
    /// </summary>
    private Comparison? _comparison;
    /// <summary>
    /// Always replaced with a new list, never changed in place; its order and 1-based numbers
    /// follow Comparison.Changes.
    /// </summary>
    private List<ChangeItem> _items = new();
    /// <summary>
    /// Both panes receive the same layout instance, which is what lets Follow and Reveal map a
    /// position in one pane to the other. It starts empty so layout calls work before any document
    /// is loaded.
    /// </summary>
    private CompareLayout _layout;
    /// <summary>
    /// Non-null exactly while a comparison or export runs, and only one job is current:
    /// CompareAsync stops whatever is running, and ExportAsync refuses to start while this is set.
    /// </summary>
    private System.Threading.CancellationTokenSource? _work;
    /// <summary>
    /// While true, every pane resize and layout rebuild recomputes the zoom; any user zoom clears
    /// it until FitWidth runs again.
    /// </summary>
    private bool _fitWidth = true;
    /// <summary>
    /// Set while this window itself scrolls or zooms the panes, so PaneScrolled ignores the
    /// Scrolled events those calls cause instead of moving the other pane again.
    /// </summary>
    private bool _syncing;

    /// <summary>Shows an empty comparison or the given files at once.</summary>
    public static CompareWindow Open(string? first = null, string? second = null)
    {
        CompareWindow window = new();
        // Outside offscreen mode the window centres on its owner instead of the screen centre set
        // in the XAML.
        if (!AppWindows.Offscreen) window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        // Shown before loading so password prompts and error messages from Load have a visible
        // owner; the start window closes only after this one is up.
        window.Show();
        StartWindow.CloseIfShown();
        // Each file loads independently: a failed first load still lets the second side load, and
        // the second load starts the comparison when both sides are filled.
        if (first != null) window.Load(CompareSide.Original, first);
        if (second != null) window.Load(CompareSide.Revised, second);
        return window;
    }

    public CompareWindow()
    {
        InitializeComponent();
        WindowFit.Attach(this);
        IconHost.Child = AppIcons.TitleBarImage();
        TitleBar.Attach(this, Root, BarLead, width => TopBarRow.CaptionWidth = width);
        Title = string.Format(Strings.App_WindowTitle, Strings.Compare_Title);
        _leftPane = new ComparePane(CompareSide.Original, Dispatcher);
        _rightPane = new ComparePane(CompareSide.Revised, Dispatcher);
        LeftScroller.Content = _leftPane;
        RightScroller.Content = _rightPane;
        // An empty layout keeps _layout usable until ShowLayout runs at the end of the
        // constructor.
        _layout = new CompareLayout(Array.Empty<PageRow>(), Array.Empty<PdfSize>(), Array.Empty<PdfSize>());
        foreach (ComparePane pane in new[] { _leftPane, _rightPane })
        {
            pane.Scrolled += PaneScrolled;
            // Refits only while fit-width is on, so a zoom chosen by the user survives window
            // resizes.
            pane.Resized += _ => { if (_fitWidth) FitWidth(); };
            // A zoom request multiplies the asking pane's zoom, and that pane keeps the given
            // point as its anchor; both panes still end up with the same zoom through Apply.
            pane.ZoomRequested += (source, factor, at) => SetZoom(source.Zoom * factor, source, at);
            // Finds the list entry by reference; setting it raises SelectionChanged and so
            // ChangeChosen. A change not in the list yields null and clears the selection.
            pane.ChangeClicked += change => ChangesList.SelectedItem = _items.FirstOrDefault(item => ReferenceEquals(item.Change, change));
        }
        // Builds the legend once, one coloured swatch and name per kind in this fixed order, using
        // the non-visual names.
        foreach (ChangeKind kind in new[] { ChangeKind.Added, ChangeKind.Removed, ChangeKind.Changed, ChangeKind.Moved })
        {
            StackPanel item = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 14, 4) };
            item.Children.Add(new System.Windows.Controls.Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new System.Windows.CornerRadius(2),
                Background = CompareColors.Swatch(kind),
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            item.Children.Add(new System.Windows.Controls.TextBlock { Text = KindName(kind, false), FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            Legend.Children.Add(item);
        }
        ChangesList.SelectionChanged += (_, _) => ChangeChosen();
        // Preview handling sees shortcuts before a focused control such as the list box can
        // consume the keys.
        PreviewKeyDown += WindowKeyDown;
        // Only file drops are offered a copy effect; anything else shows as not droppable.
        DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None; e.Handled = true; };
        Drop += WindowDrop;
        // Closing cancels work and then disposes the panes and documents through Finish.
        Closed += (_, _) => Finish();
        AppWindows.Track(this);
        // Draws the empty layout and sets the initial button states before any file is chosen.
        ShowLayout();
        UpdateState();
    }

    /// <summary>The chosen original.</summary>
    internal ChosenDocument? LeftDocument => _left;

    /// <summary>The chosen revised version.</summary>
    internal ChosenDocument? RightDocument => _right;

    /// <summary>The result of the last comparison.</summary>
    internal Comparison? Result => _comparison;

    /// <summary>The changes in the order the status shows them.</summary>
    internal IReadOnlyList<ChangeItem> Items => _items;

    /// <summary>The left comparison pane, for checking the window in tests.</summary>
    internal ComparePane LeftPane => _leftPane;

    /// <summary>The right comparison pane, for checking the window in tests.</summary>
    internal ComparePane RightPane => _rightPane;

    /// <summary>Whether comparison or export work is running.</summary>
    internal bool IsWorking => _work != null;

    /// <summary>Waits until all background work has finished.</summary>
    internal System.Threading.Tasks.Task WhenIdle() => System.Threading.Tasks.Task.WhenAll(_running.ToArray());

    /// <summary>Makes the revised version follow the original at matching places.</summary>
    public bool ScrollTogether
    {
        // The toolbar toggle holds the state; the menu item is only kept in step by the setter.
        get => ScrollTogetherToggle.IsChecked == true;
        set
        {
            ScrollTogetherToggle.IsChecked = value;
            ScrollTogetherItem.IsChecked = value;
            // Turning it on at once aligns the revised pane to the original's current position.
            if (value) PaneScrolled(_leftPane);
        }
    }

    private void ChooseLeftClicked(object sender, System.Windows.RoutedEventArgs e) => Choose(CompareSide.Original);

    private void ChooseRightClicked(object sender, System.Windows.RoutedEventArgs e) => Choose(CompareSide.Revised);

    /// <summary>Shows the PDF open dialog for one side.</summary>
    internal void Choose(CompareSide side)
    {
        string? path;
        // When a hook is set it replaces the open dialog entirely.
        Func<CompareSide, string?>? choose = ChooseFile;
        if (choose != null)
        {
            path = choose(side);
        }
        else
        {
            OpenFileDialog dialog = new()
            {
                Filter = Strings.Dialog_PdfFilter + "|*.pdf|" + Strings.Dialog_AllFiles + "|*.*",
                Multiselect = false,
            };
            // The dialog starts in the folder of the document already on that side, when that
            // document came from a file.
            string? current = (side == CompareSide.Original ? _left : _right)?.Path;
            if (current != null) dialog.InitialDirectory = Path.GetDirectoryName(current);
            path = dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
        // A cancelled dialog leaves the side unchanged.
        if (path != null) Load(side, path);
    }

    /// <summary>
    /// Thread-static, so each thread carries its own hooks and a hook set on one thread does not
    /// affect windows on another.
    /// </summary>
    [ThreadStatic]
    private static Func<CompareSide, string?>? t_chooseFile;
    [ThreadStatic]
    private static Func<string, string?>? t_saveFile;

    /// <summary>
    /// Chooses a file in place of the dialog. Tests need it: they check the choice without a real window.
    /// In normal use it is null.
    /// </summary>
    internal static Func<CompareSide, string?>? ChooseFile
    {
        get => t_chooseFile;
        set => t_chooseFile = value;
    }

    /// <summary>
    /// Chooses the report file name in place of the dialog. Tests need a path without a real window;
    /// normal use leaves it null.
    /// Separate from the file dialog for the original and the revised version, which ChooseFile replaces.
    /// </summary>
    internal static Func<string, string?>? SaveFile
    {
        get => t_saveFile;
        set => t_saveFile = value;
    }

    /// <summary>Opens the chosen PDF on the given side of the comparison.</summary>
    internal bool Load(CompareSide side, string path)
    {
        // The full path is kept so the name tooltip and later dialogs use an absolute location.
        string full = Path.GetFullPath(path);
        string name = Path.GetFileName(full);
        PdfDocument? document = null;
        try
        {
            // The file is read into memory once, so the password loop retries on the same bytes
            // without reopening the file.
            byte[] bytes = File.ReadAllBytes(full);
            try
            {
                document = new PdfDocument(bytes);
            }
            catch (PdfException exception) when (exception.Error == PdfError.PasswordRequired)
            {
                // False for the first prompt and true after any failed attempt; the flag is passed
                // to the dialog on later prompts.
                bool missing = false;
                while (document == null)
                {
                    string? text = PasswordDialog.Ask(this, name, missing);
                    // A null answer means the user gave up: the loop ends and Load returns false
                    // without an error message.
                    if (text == null) break;
                    // Any PdfException on a retry, not only a password error, just asks again.
                    try { document = new PdfDocument(bytes, text); }
                    catch (PdfException) { missing = true; }
                }
                if (document == null) return false;
            }
        }
        catch (Exception exception)
        {
            // Read errors and non-password PDF errors end here with a message naming the file; the
            // side keeps its previous document.
            MessageBox.Show(this, string.Format(Strings.Error_CouldNotOpen, name), ErrorText.Describe(exception), System.Windows.MessageBoxImage.Error);
            return false;
        }
        Use(side, new ChosenDocument(name, full, document));
        return true;
    }

    /// <summary>Puts an already open document on a side of the comparison.</summary>
    internal void Use(CompareSide side, ChosenDocument loaded)
    {
        ChosenDocument? previous = side == CompareSide.Original ? _left : _right;
        if (side == CompareSide.Original) _left = loaded;
        else _right = loaded;
        // Any running comparison or export is cancelled, since its result would describe the old
        // pair.
        StopWork();
        _comparison = null;
        _items = new List<ChangeItem>();
        ChangesList.ItemsSource = null;
        ShowLayout();
        // The old document may still be read by running tasks, so Retire disposes it only after
        // they have finished.
        if (previous != null) Retire(previous.Document);
        UpdateState();
        // Compares automatically once both sides are set; the task is discarded because
        // CompareAsync reports its own errors.
        if (_left != null && _right != null) _ = CompareAsync();
    }

    /// <summary>Disposes a document only after the background work has finished.</summary>
    private async void Retire(PdfDocument document)
    {
        // Failures of the awaited tasks are ignored here because the job that ran each task
        // already caught and reported them.
        try { await WhenIdle(); }
        catch { }
        document.Dispose();
    }

    private void WindowDrop(object sender, System.Windows.DragEventArgs e)
    {
        // Drops that carry no file list are ignored and left unhandled.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] all) return;
        e.Handled = true;
        // Only existing files that ImportSource.IsPdf accepts count; other files are skipped
        // without a message, and after the first two the rest are ignored.
        List<string> paths = all.Where(File.Exists).Where(ImportSource.IsPdf).ToList();
        if (paths.Count >= 2)
        {
            // Two dropped files become the original and the revised version.
            Load(CompareSide.Original, paths[0]);
            Load(CompareSide.Revised, paths[1]);
            return;
        }
        if (paths.Count == 1)
        {
            // With one file the side comes from the drop point, testing only X: over the left pane
            // gives the original, over the right the revised. Elsewhere, such as on the change
            // list, it fills the original if empty and otherwise replaces the revised.
            System.Windows.Point point = e.GetPosition(LeftSide);
            bool left = point.X >= 0 && point.X <= LeftSide.ActualWidth;
            System.Windows.Point rightPoint = e.GetPosition(RightSide);
            bool right = rightPoint.X >= 0 && rightPoint.X <= RightSide.ActualWidth;
            CompareSide side = left ? CompareSide.Original : right ? CompareSide.Revised : _left == null ? CompareSide.Original : CompareSide.Revised;
            Load(side, paths[0]);
        }
    }

    private void CompareClicked(object sender, System.Windows.RoutedEventArgs e) => _ = CompareAsync();

    private void CancelClicked(object sender, System.Windows.RoutedEventArgs e) => StopWork();

    /// <summary>Cancels the running comparison; for tests.</summary>
    internal void Cancel() => StopWork();

    /// <summary>Compares the chosen PDFs; for tests.</summary>
    internal async System.Threading.Tasks.Task CompareAsync()
    {
        // Snapshots both sides so the background work keeps one consistent pair even if a side is
        // replaced during the await.
        ChosenDocument? left = _left;
        ChosenDocument? right = _right;
        if (left == null || right == null) return;
        // Cancels the previous job; its task runs until it notices the token, and its result is
        // then ignored.
        StopWork();
        System.Threading.CancellationTokenSource work = new();
        _work = work;
        _comparison = null;
        _items = new List<ChangeItem>();
        ChangesList.ItemsSource = null;
        Progress.Value = 0;
        WorkingText.Text = Strings.Compare_Comparing;
        UpdateState();
        // Progress posts reports to the UI thread it was created on; reports from a run that is no
        // longer current are dropped by the reference check.
        Progress<double> latest = new(value =>
        {
            if (ReferenceEquals(_work, work)) Progress.Value = value;
        });
        // The token also goes to Task.Run, so a cancel before the task starts skips the comparison
        // entirely.
        System.Threading.Tasks.Task<Comparison> task = System.Threading.Tasks.Task.Run(
            () => Engine.Compare.Comparer.Compare(left.Document, right.Document, latest, work.Token), work.Token);
        _running.Add(task);
        try
        {
            Comparison comparison = await task;
            // The result is shown only if this run is still current and the window is open;
            // otherwise it is discarded.
            if (ReferenceEquals(_work, work) && !WindowClosing.IsClosingOrClosed(this)) ShowResult(comparison);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            Log.Write(exception);
            if (ReferenceEquals(_work, work) && !WindowClosing.IsClosingOrClosed(this))
                MessageBox.Show(this, Strings.Compare_Failed, ErrorText.Describe(exception), System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            _running.Remove(task);
            // Only the current run clears _work, so a superseded run cannot wipe out the newer
            // job's source.
            if (ReferenceEquals(_work, work))
            {
                _work = null;
                UpdateState();
            }
            work.Dispose();
        }
    }

    /// <summary>Stops and forgets work that is still running. Its old result is no longer needed.</summary>
    private void StopWork()
    {
        // _work is cleared before Cancel, so code that runs on cancellation already sees no
        // current job.
        var work = _work;
        _work = null;
        // The try only absorbs an ObjectDisposedException from a source that has already been
        // disposed.
        try { work?.Cancel(); }
        catch (ObjectDisposedException) { }
        UpdateState();
    }

    /// <summary>Shows a finished result: the layout, the change list and the marks in both panes.</summary>
    private void ShowResult(Comparison comparison)
    {
        // Must be set before ShowLayout so the layout uses the comparison's aligned rows instead
        // of plain ones.
        _comparison = comparison;
        ShowLayout();
        // Items are numbered from 1 in the order of Comparison.Changes; the third change becomes
        // item 3.
        _items = comparison.Changes.Select((change, index) => new ChangeItem(change, index + 1)).ToList();
        ChangesList.ItemsSource = _items;
        _leftPane.SetChanges(comparison.Changes);
        _rightPane.SetChanges(comparison.Changes);
        UpdateState();
    }

    /// <summary>Builds the shared layout from the pages of both versions.</summary>
    private void ShowLayout()
    {
        // A side without a document contributes no pages.
        PdfSize[] leftSizes = _left?.Document.DisplaySizes ?? Array.Empty<PdfSize>();
        PdfSize[] rightSizes = _right?.Document.DisplaySizes ?? Array.Empty<PdfSize>();
        // Before a comparison exists, rows are built only from the two page counts; afterwards the
        // comparison's own rows are used.
        IReadOnlyList<PageRow> rows = _comparison?.Rows ?? Comparison.PlainRows(leftSizes.Length, rightSizes.Length);
        _layout = new CompareLayout(rows, leftSizes, rightSizes);
        _leftPane.Show(_left?.Document, _layout);
        _rightPane.Show(_right?.Document, _layout);
        // Without a result both panes' marks are cleared, so a reload never shows old marks over
        // new pages.
        if (_comparison == null) { _leftPane.SetChanges(Array.Empty<Change>()); _rightPane.SetChanges(Array.Empty<Change>()); }
        if (_fitWidth) FitWidth();
    }

    /// <summary>Brings the buttons and menus in line with the current comparison state.</summary>
    private void UpdateState()
    {
        bool working = _work != null;
        LeftEmpty.Visibility = _left == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RightEmpty.Visibility = _right == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LeftName.Text = _left?.Name ?? "";
        RightName.Text = _right?.Name ?? "";
        LeftName.ToolTip = _left?.Path;
        RightName.ToolTip = _right?.Path;
        ChooseLeftButton.Visibility = _left == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        ChooseRightButton.Visibility = _right == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        Working.Visibility = working ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Compare is shown only for a re-run: both sides set, no job running and no result, which
        // is the state after a cancel or a failure.
        CompareButton.Visibility = !working && _comparison == null && _left != null && _right != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        bool haveChanges = _items.Count > 0;
        PreviousButton.IsEnabled = NextButton.IsEnabled = haveChanges;
        PreviousItem.IsEnabled = NextItem.IsEnabled = haveChanges;
        // Export needs a result and no running job, since exports and comparisons share _work.
        ExportButton.IsEnabled = ExportItem.IsEnabled = _comparison != null && !working;
        ZoomInButton.IsEnabled = ZoomOutButton.IsEnabled = _left != null || _right != null;
        // Empty without a result, the no-differences text for zero items, the singular text for
        // exactly one and the plural text otherwise.
        Summary.Text = _comparison == null
            ? ""
            : _items.Count == 0
                ? Strings.Compare_NoDifferences
                : string.Format(CultureInfo.CurrentCulture, _items.Count == 1 ? Strings.Compare_CountOne : Strings.Compare_CountOther, _items.Count);
    }

    /// <summary>
    /// Opening a menu refreshes the enabled state of its items, which UpdateState sets together
    /// with the toolbar buttons.
    /// </summary>
    private void MenuOpened(object sender, System.Windows.RoutedEventArgs e) => UpdateState();

    private void PreviousClicked(object sender, System.Windows.RoutedEventArgs e) => Step(-1);

    private void NextClicked(object sender, System.Windows.RoutedEventArgs e) => Step(1);

    /// <summary>Goes to the previous or the next change.</summary>
    internal void Step(int direction)
    {
        if (_items.Count == 0) return;
        // With nothing selected, next starts at the first item and previous at the last; otherwise
        // the step is clamped and does not wrap. With 5 items and index 4 selected, next stays at
        // 4.
        int index = ChangesList.SelectedIndex < 0 ? (direction > 0 ? 0 : _items.Count - 1) : Math.Clamp(ChangesList.SelectedIndex + direction, 0, _items.Count - 1);
        // Setting the index raises SelectionChanged, which highlights and reveals the change
        // through ChangeChosen.
        ChangesList.SelectedIndex = index;
        ChangesList.ScrollIntoView(_items[index]);
    }

    /// <summary>Highlights the change chosen in the list in both panes and shows it in the centre.</summary>
    private void ChangeChosen()
    {
        // A cleared selection passes null to both panes, which removes the highlight without
        // scrolling.
        Change? change = (ChangesList.SelectedItem as ChangeItem)?.Change;
        _leftPane.Select(change);
        _rightPane.Select(change);
        if (change != null) Reveal(change);
    }

    /// <summary>Scrolls both panes to the change.</summary>
    internal void Reveal(Change change)
    {
        // Either area may be null when that side has neither a placeable mark nor an anchor.
        PdfRect? left = Area(_leftPane, change.Left);
        PdfRect? right = Area(_rightPane, change.Right);
        // A deletion is revealed relative to the original, every other kind relative to the
        // revised.
        CompareSide target = change.Kind == ChangeKind.Removed ? CompareSide.Original : CompareSide.Revised;
        double zoom = _leftPane.Scale;
        // Offsets and sizes are divided by the left pane's Scale into layout units and multiplied
        // back afterwards; the viewport is kept at least 1 unit high even when the pane has no
        // height.
        double viewportHeight = Math.Max(1, _leftPane.Viewport.Height / zoom);
        // Stays set for both scrolls, so neither pane's Scrolled event drags the other pane.
        _syncing = true;
        try
        {
            if (ScrollTogether)
            {
                // With scroll-together one shared top is computed for both areas, keeping the
                // panes aligned; the horizontal offset is still worked out per pane.
                double top = _layout.Reveal(left, right, viewportHeight, _leftPane.VerticalOffset / zoom, target);
                _leftPane.ScrollTo(Across(_leftPane, left), top * zoom, true);
                _rightPane.ScrollTo(Across(_rightPane, right), top * zoom, true);
                return;
            }
            // Otherwise each pane scrolls on its own with its own Scale and viewport, and a side
            // with no area stays where it is.
            foreach ((ComparePane pane, PdfRect? area) in new[] { (_leftPane, left), (_rightPane, right) })
            {
                if (area == null) continue;
                double top = _layout.Reveal(area, null, Math.Max(1, pane.Viewport.Height / pane.Scale), pane.VerticalOffset / pane.Scale, CompareSide.Revised);
                pane.ScrollTo(Across(pane, area), top * pane.Scale, true);
            }
        }
        finally { _syncing = false; }
    }

    private static PdfRect? Area(ComparePane pane, ChangeSide side)
    {
        // Union of all mark rectangles the pane can place; marks it cannot place give null and are
        // dropped. With no placeable marks the change's anchor is used, which may itself be null.
        List<PdfRect> rects = side.Marks.Select(mark => pane.LayoutRect(mark)).OfType<PdfRect>().ToList();
        return rects.Count > 0 ? rects.Aggregate((a, b) => a.Union(b)) : pane.LayoutRect(side.Anchor);
    }

    /// <summary>The pane's horizontal offset at which the chosen place is visible.</summary>
    private double Across(ComparePane pane, PdfRect? area)
        => _layout.RevealAcross(pane.Side, area, Math.Max(1, pane.Viewport.Width / pane.Scale), pane.HorizontalOffset / pane.Scale) * pane.Scale;

    /// <summary>
    /// Both controls go through the property, so the toggle and the menu item stay in step and
    /// turning it on realigns the panes.
    /// </summary>
    private void ScrollTogetherToggleClicked(object sender, System.Windows.RoutedEventArgs e) => ScrollTogether = ScrollTogetherToggle.IsChecked == true;

    private void ScrollTogetherItemClicked(object sender, System.Windows.RoutedEventArgs e) => ScrollTogether = ScrollTogetherItem.IsChecked;

    /// <summary>The original leads the revised version, or the other way round, while scrolling together.</summary>
    private void PaneScrolled(ComparePane source)
    {
        // Ignored while the window itself is moving the panes and while the panes scroll
        // independently.
        if (_syncing || !ScrollTogether) return;
        // Either pane can lead; the other follows.
        ComparePane target = ReferenceEquals(source, _leftPane) ? _rightPane : _leftPane;
        _syncing = true;
        try
        {
            double zoom = source.Scale;
            // The source's top is converted to layout units with the source's Scale, mapped by the
            // layout to the matching place in the other version, and scaled back with the same
            // factor; Apply gives both panes one zoom.
            double top = _layout.Follow(source.VerticalOffset / zoom, target.Viewport.Height / zoom) * zoom;
            // The horizontal offset is copied unchanged.
            target.ScrollTo(source.HorizontalOffset, top, true);
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Zoom steps multiply the left pane's zoom; 1.25 then 0.8 returns to the start, as 1.0 becomes
    /// 1.25 and then 1.0 again.
    /// </summary>
    private void ZoomInClicked(object sender, System.Windows.RoutedEventArgs e) => SetZoom(_leftPane.Zoom * 1.25);

    private void ZoomOutClicked(object sender, System.Windows.RoutedEventArgs e) => SetZoom(_leftPane.Zoom * 0.8);

    private void FitWidthClicked(object sender, System.Windows.RoutedEventArgs e) => FitWidth();

    /// <summary>On by default, until the user chooses another zoom.</summary>
    internal void FitWidth()
    {
        // Set even when the panes have no width yet, so the first Resized event applies the fit.
        _fitWidth = true;
        if (_leftPane.Viewport.Width <= 0 && _rightPane.Viewport.Width <= 0) return;
        // The smaller of the two fit zooms, capped at 4, lets pages fit in both panes; fits of 1.3
        // and 0.9 give 0.9.
        double zoom = Math.Min(4, Math.Min(_leftPane.FitWidthZoom, _rightPane.FitWidthZoom));
        Apply(zoom, null, null);
    }

    /// <summary>A new pane zoom asked for by the user turns fit-width off.</summary>
    private void SetZoom(double zoom, ComparePane? around = null, System.Windows.Point? at = null)
    {
        _fitWidth = false;
        Apply(zoom, around, at);
    }

    private void Apply(double zoom, ComparePane? around, System.Windows.Point? at)
    {
        // Every zoom is clamped to the range 0.1 to 16, so repeated zoom steps stop at the bounds.
        zoom = Math.Clamp(zoom, 0.1, 16);
        // Suppresses PaneScrolled for the scroll changes each pane's zoom causes.
        _syncing = true;
        try
        {
            foreach (ComparePane pane in new[] { _leftPane, _rightPane })
            {
                System.Windows.Point anchor = at ?? new System.Windows.Point(pane.Viewport.Width / 2, 0);
                // Only the pane that asked keeps the given X as its anchor, the other is anchored
                // at its centre; both use the given Y, or the top when no point is given.
                pane.SetZoom(zoom, new System.Windows.Point(ReferenceEquals(pane, around) ? anchor.X : pane.Viewport.Width / 2, anchor.Y));
            }
        }
        finally { _syncing = false; }
        // Afterwards the follower is aligned once to the pane that was zoomed around, or to the
        // original.
        if (ScrollTogether) PaneScrolled(around ?? _leftPane);
    }

    private void WindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Alt+arrow keys come through the system menu's key handling, so the key is not in e.Key.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Matches exact modifier sets, so Ctrl+Shift+W, for example, does nothing here.
        Action? action = (Keyboard.Modifiers, key) switch
        {
            (ModifierKeys.Control, Key.W) => () => WindowClosing.CloseSafely(this),
            (ModifierKeys.Alt, Key.Down) => () => Step(1),
            (ModifierKeys.Alt, Key.Up) => () => Step(-1),
            (ModifierKeys.Control, Key.OemPlus) or (ModifierKeys.Control, Key.Add) => () => SetZoom(_leftPane.Zoom * 1.25),
            (ModifierKeys.Control, Key.OemMinus) or (ModifierKeys.Control, Key.Subtract) => () => SetZoom(_leftPane.Zoom * 0.8),
            (ModifierKeys.Control, Key.D2) or (ModifierKeys.Control, Key.NumPad2) => FitWidth,
            (ModifierKeys.None, Key.Escape) when _work != null => StopWork,
            (ModifierKeys.None, Key.F1) => () => HelpWindow.ShowSingle(),
            _ => null
        };
        // Unmatched keys are left unhandled for the focused control.
        if (action == null) return;
        e.Handled = true;
        action();
    }

    private void CloseClicked(object sender, System.Windows.RoutedEventArgs e) => WindowClosing.CloseSafely(this);

    private void ExportClicked(object sender, System.Windows.RoutedEventArgs e) => _ = ExportAsync();

    /// <summary>Saves the comparison's PDF report; for tests.</summary>
    internal async System.Threading.Tasks.Task<bool> ExportAsync()
    {
        // Snapshot of the state the report is built from, so a side changed later does not affect
        // this export.
        Comparison? comparison = _comparison;
        ChosenDocument? left = _left;
        ChosenDocument? right = _right;
        // Refuses while any job runs, including a comparison, and returns false just as for a
        // cancelled dialog.
        if (comparison == null || left == null || right == null || _work != null) return false;
        string title = string.Format(Strings.Compare_ReportTitle, Path.GetFileNameWithoutExtension(left.Name), Path.GetFileNameWithoutExtension(right.Name));
        string defaultName = FileName(title) + ".pdf";
        string? path;
        if (SaveFile != null)
        {
            path = SaveFile(defaultName);
        }
        else
        {
            // The dialog defaults to the revised file's folder, or to Documents when that document
            // has no path.
            SaveFileDialog dialog = new()
            {
                Filter = Strings.Dialog_PdfFilter + "|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = defaultName,
                InitialDirectory = right.Path is not null ? Path.GetDirectoryName(right.Path) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true,
            };
            path = dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
        if (path == null) return false;
        // Report texts are gathered on the UI thread before the background work starts, including
        // the summary exactly as shown now.
        ReportTexts texts = new()
        {
            Title = title,
            LeftName = left.Name,
            RightName = right.Name,
            Changes = Strings.Compare_Changes,
            Summary = Summary.Text,
            Added = Strings.Compare_Added,
            Removed = Strings.Compare_Removed,
            Changed = Strings.Compare_Changed,
            Moved = Strings.Compare_Moved,
            ChangedArea = Strings.Compare_ChangedArea,
            ScannedPage = Strings.Compare_ScannedPage,
            Page = number => string.Format(CultureInfo.CurrentCulture, Strings.Page_Number, number),
        };
        // Export takes _work like a comparison, so the Cancel button and Escape stop it too.
        System.Threading.CancellationTokenSource work = new();
        _work = work;
        Progress.Value = 0;
        WorkingText.Text = "";
        UpdateState();
        Progress<double> latest = new(value =>
        {
            if (ReferenceEquals(_work, work)) Progress.Value = value;
        });
        PdfSize paper = PaperSize.Standard;
        // The report is written to a temporary file beside the target and put in place only when complete.
        string temporary = Path.Combine(Path.GetDirectoryName(path) ?? ".", "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Run(() =>
        {
            // The finished document is only in memory so far. A cancel before writing leaves no file,
            // and writing goes to a temporary file that is put in place only after the check.
            byte[] document = ComparisonReport.Write(comparison, left.Document, right.Document, texts, DocumentEditor.Fonts, paper, latest, work.Token);
            work.Token.ThrowIfCancellationRequested();
            File.WriteAllBytes(temporary, document);
            // The temporary file stays hidden while it is incomplete.
            File.SetAttributes(temporary, FileAttributes.Hidden);
            // Last cancellation point; past it the file is put in place.
            work.Token.ThrowIfCancellationRequested();
            // An existing target is replaced in one step without a backup copy; otherwise the
            // temporary file is moved into place.
            if (File.Exists(path)) File.Replace(temporary, path, null, true);
            else File.Move(temporary, path);
            // Clears the hidden attribute in case it was carried over from the temporary file.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
        }, work.Token);
        _running.Add(task);
        try
        {
            await task;
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception)
        {
            Log.Write(exception);
            if (!WindowClosing.IsClosingOrClosed(this))
                MessageBox.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(path)), ErrorText.Describe(exception), System.Windows.MessageBoxImage.Error);
            return false;
        }
        finally
        {
            try
            {
                // Removes the temporary file on every path that left it behind, such as a failed
                // write or a cancel after writing; errors here are ignored.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch { }
            _running.Remove(task);
            // As in CompareAsync, only a job that is still current resets _work and the buttons.
            if (ReferenceEquals(_work, work))
            {
                _work = null;
                UpdateState();
            }
            work.Dispose();
        }
    }

    /// <summary>File name from a title: outer spaces and characters not allowed in file names removed.</summary>
    internal static string FileName(string title)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // "A: B / C." loses ':' and '/' here, giving "A B  C." before trimming.
        string name = new(title.Where(c => !invalid.Contains(c)).ToArray());
        // Trims outer spaces and then trailing dots, so "A B  C." ends as "A B  C".
        name = name.Trim().TrimEnd('.');
        // An empty result falls back to the compare title, and longer names are cut to 180
        // characters.
        return name.Length == 0 ? Strings.Compare_Title : name.Length <= 180 ? name : name[..180];
    }

    private void Finish()
    {
        // Cancels work first so background tasks can end before Retire disposes their documents.
        StopWork();
        _leftPane.Dispose();
        _rightPane.Dispose();
        foreach (ChosenDocument? document in new[] { _left, _right })
            if (document != null) Retire(document.Document);
    }

    /// <summary>
    /// Name of a change kind; with visual a change is called a changed area.
    /// </summary>
    internal static string KindName(ChangeKind kind, bool visual)
        => visual && kind == ChangeKind.Changed ? Strings.Compare_ChangedArea : kind switch
        {
            ChangeKind.Added => Strings.Compare_Added,
            ChangeKind.Removed => Strings.Compare_Removed,
            ChangeKind.Moved => Strings.Compare_Moved,
            _ => Strings.Compare_Changed,
        };
}
