/*
 * Lists every match for the typed words and the ticked data kinds as a checkbox row, and turns the
 * ticked rows into redaction marks in the editor. Typing and editor document changes wait for a
 * 300 ms timer, while Enter, a kind checkbox or a change to the editor's marks search at once.
 * SearchNow cancels any earlier search, and Run asks the editor for matches and drops those
 * already inside marks. Show then rebuilds the rows, all ticked, and Update recounts them and
 * hands the ticked candidates to the editor on every change. Detach must be called when the panel
 * goes away, so the editor's events no longer reach it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Redaction;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Document;

/// <summary>
/// Searches the words and data kinds to manually hide, shows every match
/// at once as a separate row, and marks the checked ones on a single click.
/// All matches are checked when they appear.
/// </summary>
public sealed class SearchRedactPanel : Border
{
    /// <summary>
    /// Both the source of matches and the target of candidates and marks; the constructor
    /// subscribes to two of its events and Detach removes them.
    /// </summary>
    private readonly DocumentEditor _editor;
    /// <summary>
    /// Delay timer; restarting it pushes the search back, so only the last of quick changes runs
    /// one.
    /// </summary>
    private readonly DispatcherTimer _wait;
    /// <summary>
    /// Belongs to the newest search only; each new search cancels the one before, so older results
    /// are never shown over newer ones.
    /// </summary>
    private CancellationTokenSource? _search;
    /// <summary>
    /// While true, Update returns early, so rebuilding the rows or ticking all of them does one
    /// recount at the end instead of one per checkbox.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Same order as the checkboxes in _list; Show always clears and refills both together.
    /// </summary>
    private readonly List<(RedactionCandidate Candidate, CheckBox Check)> _rows = [];
    private readonly StackPanel _list;

    internal TextBox WordsBox { get; }
    internal IReadOnlyDictionary<SensitiveKind, CheckBox> KindBoxes { get; }
    internal TextBlock CountText { get; }
    internal TextBlock EmptyText { get; }
    internal Button MarkButton { get; }
    internal Button SelectAllButton { get; }
    internal Button DeselectAllButton { get; }
    internal Button CloseButton { get; }
    internal IReadOnlyList<(RedactionCandidate, CheckBox)> Rows => _rows;
    /// <summary>
    /// The search in flight, settled once its results were shown (auto-search
    /// has no other code path to wait on).
    /// </summary>
    internal Task Searching { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Raised only by the close button; the panel neither hides nor detaches itself on it.
    /// </summary>
    public event Action? CloseRequested;

    public SearchRedactPanel(DocumentEditor editor)
    {
        _editor = editor;
        Width = 300;
        BorderThickness = new Thickness(1, 0, 0, 0);
        SetResourceReference(BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        SetResourceReference(BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
        // Title is the search menu text with its trailing dots, ellipsis and spaces cut off.
        AutomationProperties.SetName(this, Title);

        var outer = new DockPanel { Margin = new Thickness(14, 10, 14, 12) };
        Child = outer;

        // The close button opposite the title.
        CloseButton = new Button { Content = "\uE711", FontSize = 11, ToolTip = Strings.Common_Close };
        // The style is applied only when the application defines it, otherwise the button keeps
        // its default look.
        if (Application.Current?.TryFindResource("GlyphButton") is Style closeStyle)
            CloseButton.Style = closeStyle;
        AutomationProperties.SetName(CloseButton, Strings.Common_Close);
        CloseButton.Click += (_, _) => CloseRequested?.Invoke();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The dock is set before adding, so the close button takes the right edge and the title,
        // added last, fills the rest.
        DockPanel.SetDock(CloseButton, Dock.Right);
        header.Children.Add(CloseButton);
        header.Children.Add(new TextBlock
        {
            Text = Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);

        WordsBox = new TextBox
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
            MinHeight = 30
        };
        AutomationProperties.SetName(WordsBox, Strings.Redact_WordsPlaceholder);
        // The placeholder lies over the text box in the same grid cell and ignores hit tests, so
        // clicks still reach the box.
        var hint = new TextBlock
        {
            Text = Strings.Redact_WordsPlaceholder,
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
        WordsBox.TextChanged += (_, _) =>
        {
            hint.Visibility = WordsBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SearchSoon();
        };
        // Enter skips the delay and searches at once; marking it handled stops further handling of
        // the key.
        WordsBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            SearchNow();
        };
        var field = new Grid();
        field.Children.Add(WordsBox);
        field.Children.Add(hint);
        DockPanel.SetDock(field, Dock.Top);
        outer.Children.Add(field);

        var kinds = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        kinds.Children.Add(new TextBlock
        {
            Text = Strings.Redact_Kinds,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        var boxes = new Dictionary<SensitiveKind, CheckBox>();
        // One checkbox per kind, in the order of RedactionSearch.Kinds; all start unticked, so
        // nothing is found until words or a kind are given.
        foreach (var kind in RedactionSearch.Kinds)
        {
            var box = new CheckBox
            {
                Content = KindName(kind),
                IsChecked = false,
                Margin = new Thickness(0, 2, 0, 2)
            };
            box.Checked += (_, _) => SearchNow();
            box.Unchecked += (_, _) => SearchNow();
            boxes[kind] = box;
            kinds.Children.Add(box);
        }
        KindBoxes = boxes;
        DockPanel.SetDock(kinds, Dock.Top);
        outer.Children.Add(kinds);

        CountText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CountText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        SelectAllButton = LinkButton(Strings.Redact_SelectAll, () => CheckAll(true));
        DeselectAllButton = LinkButton(Strings.Redact_DeselectAll, () => CheckAll(false));
        var count = new DockPanel { Margin = new Thickness(0, 12, 0, 6) };
        // DeselectAll is added first, so it takes the far right, SelectAll sits left of it, and
        // the count text fills what is left.
        DockPanel.SetDock(DeselectAllButton, Dock.Right);
        DockPanel.SetDock(SelectAllButton, Dock.Right);
        count.Children.Add(DeselectAllButton);
        count.Children.Add(SelectAllButton);
        count.Children.Add(CountText);
        DockPanel.SetDock(count, Dock.Top);
        outer.Children.Add(count);

        MarkButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0),
            MinHeight = 32,
            IsEnabled = false
        };
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style style)
            MarkButton.Style = style;
        MarkButton.Click += (_, _) => MarkChecked();
        // Docked to the bottom before the list is added, so the scroll viewer, added last, fills
        // the space between.
        DockPanel.SetDock(MarkButton, Dock.Bottom);
        outer.Children.Add(MarkButton);

        EmptyText = new TextBlock
        {
            Text = Strings.Redact_NoMatches,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 0)
        };
        EmptyText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _list = new StackPanel();
        // The inner margin of 4 and the outer margin of -4 cancel out, keeping rows in line with
        // the controls above while leaving room around them inside the scroll area.
        var rowsScroll = new ScrollViewer
        {
            Content = new StackPanel { Children = { EmptyText, _list }, Margin = new Thickness(4) },
            Margin = new Thickness(-4),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        outer.Children.Add(rowsScroll);

        // Runs on the panel's dispatcher; the tick stops the timer first, so each start leads to
        // at most one search.
        _wait = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            (_, _) => { _wait.Stop(); SearchNow(); }, Dispatcher);

        // Document changes wait for the delay, while a change to the marks searches at once, so
        // matches just marked drop out of the list.
        _editor.PropertyChanged += EditorChanged;
        _editor.RedactionMarksChanged += SearchNow;
        // Sets the mark button text for zero matches and clears the editor's candidates before any
        // search.
        Update();
    }

    /// <summary>
    /// Docks the panel on the right, beside the pages, in the pages' own
    /// dock panel.
    /// </summary>
    public static void PlaceBeside(SearchRedactPanel panel, FrameworkElement pages)
    {
        // The pages may sit in a grid of their own (with the password panel over them): the panel
        // goes beside the child of the dock panel that holds them. Inserting just before it keeps
        // it later in child order, so if it is the filling last child it stays so.
        var beside = pages;
        while (beside.Parent is not DockPanel) beside = (FrameworkElement)beside.Parent;
        var host = (DockPanel)beside.Parent;
        DockPanel.SetDock(panel, Dock.Right);
        host.Children.Insert(host.Children.IndexOf(beside), panel);
    }

    public static string Title => Strings.Redact_Search.TrimEnd('.', '…', ' ');

    /// <summary>
    /// Kinds not listed here, such as Manual, get an empty name; Show adds a name only for kinds
    /// other than Manual.
    /// </summary>
    public static string KindName(SensitiveKind kind) => kind switch
    {
        SensitiveKind.Email => Strings.Redact_EmailAddresses,
        SensitiveKind.PhoneNumber => Strings.Redact_PhoneNumbers,
        SensitiveKind.WebAddress => Strings.Redact_WebAddresses,
        SensitiveKind.Iban => Strings.Redact_Ibans,
        SensitiveKind.CardNumber => Strings.Redact_CardNumbers,
        _ => ""
    };

    private static Button LinkButton(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(6, 2, 6, 2)
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Only these two editor properties start a new search; others are ignored.
    /// </summary>
    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentEditor.Generation) ||
            e.PropertyName == nameof(DocumentEditor.PageStamp))
            SearchSoon();
    }

    /// <summary>
    /// Cancelling the search in flight keeps its results from being shown, and clearing the
    /// candidates removes what the editor was given.
    /// </summary>
    public void Detach()
    {
        _wait.Stop();
        _search?.Cancel();
        _editor.PropertyChanged -= EditorChanged;
        _editor.RedactionMarksChanged -= SearchNow;
        _editor.RedactionCandidates = [];
    }

    /// <summary>
    /// Typing pauses a beat before its search, so it does not run one per
    /// keystroke.
    /// </summary>
    private void SearchSoon()
    {
        // Stopping before starting restarts the full 300 ms, so every keystroke pushes the search
        // back again.
        _wait.Stop();
        _wait.Start();
    }

    /// <summary>
    /// Every match of the words and the checked kinds appears as a row —
    /// checked — or none does when nothing asked for any.
    /// </summary>
    public void SearchNow()
    {
        // Stops a pending delay, so a search already queued does not run a second time.
        _wait.Stop();
        _search?.Cancel();
        // Run keeps its own source, so its cancellation check still works after _search is
        // replaced.
        var cancel = _search = new CancellationTokenSource();
        var kinds = KindBoxes.Where(pair => pair.Value.IsChecked == true)
            .Select(pair => pair.Key).ToHashSet();
        var words = WordsBox.Text;
        // With no kinds and only whitespace typed, the list is emptied without the no-matches
        // text, because nothing was asked for.
        if (kinds.Count == 0 && words.Trim().Length == 0)
        {
            Show([], false);
            Searching = Task.CompletedTask;
            return;
        }
        Searching = Run(words, kinds, cancel);
    }

    private async Task Run(string words, HashSet<SensitiveKind> kinds, CancellationTokenSource cancel)
    {
        List<RedactionCandidate> found;
        try
        {
            // A cancelled search returns and leaves the old rows in place; any other failure
            // counts as no matches and shows the no-matches text.
            found = await _editor.FindForRedactionAsync(words, kinds, cancel.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { found = []; }
        // A search cancelled after finishing is still dropped, because a newer one now owns the
        // list.
        if (cancel.IsCancellationRequested) return;
        // A match already covered by marks is left out, and appears again
        // once the marks are lifted.
        var marks = _editor.RedactionMarks;
        // A match is dropped only when each of its rects lies within some mark on the same page,
        // each mark taken with Inset(-0.5, -0.5). A match with one rect covered and one not stays
        // listed.
        found = found.Where(candidate => !candidate.Rects.All(rect =>
            marks.Any(mark => mark.Page == candidate.Page && mark.Rect.Inset(-0.5, -0.5).Contains(rect))))
            .ToList();
        Show(found, true);
    }

    private void Show(List<RedactionCandidate> found, bool searched)
    {
        _updating = true;
        _list.Children.Clear();
        _rows.Clear();
        foreach (var candidate in found)
        {
            var text = new TextBlock { Text = candidate.Text, TextTrimming = TextTrimming.CharacterEllipsis };
            // Candidate pages count from zero, so page index 2 shows as number 3; kinds other than
            // Manual add their kind name.
            var page = new TextBlock
            {
                Text = candidate.Kind is SensitiveKind.Manual
                    ? string.Format(Strings.Page_Number, candidate.Page + 1)
                    : string.Format(Strings.Page_Number, candidate.Page + 1) + ", " + KindName(candidate.Kind),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            page.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            // Rows start ticked and get their handlers afterwards, so building them raises no
            // Update.
            var row = new CheckBox
            {
                IsChecked = true,
                Margin = new Thickness(0, 3, 0, 3),
                Content = new StackPanel { Children = { text, page } }
            };
            AutomationProperties.SetName(row, candidate.Text + ", " + page.Text);
            row.Checked += (_, _) => Update();
            row.Unchecked += (_, _) => Update();
            // A click on the row also shows its match in the pages.
            row.Click += (_, _) =>
                _editor.Canvas?.EditorShow(candidate.Page,
                    candidate.Rects.Aggregate(PdfRect.Null, (a, b) => a.Union(b)));
            _rows.Add((candidate, row));
            _list.Children.Add(row);
        }
        // The no-matches text shows only after a real search that found nothing.
        EmptyText.Visibility = searched && found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _updating = false;
        Update();
    }

    private void CheckAll(bool check)
    {
        _updating = true;
        // Each change raises Checked or Unchecked, but Update returns early until the flag is
        // cleared.
        foreach (var (_, box) in _rows) box.IsChecked = check;
        _updating = false;
        Update();
    }

    private void Update()
    {
        if (_updating) return;
        var total = _rows.Count;
        var checkedCount = _rows.Count(row => row.Check.IsChecked == true);
        // No text for zero rows; one row uses the singular string, more use the plural.
        CountText.Text = total switch
        {
            0 => "",
            1 => string.Format(Strings.Redact_MatchesOne, total),
            _ => string.Format(Strings.Redact_MatchesOther, total)
        };
        // Zero ticked rows uses the plural text with the button disabled, exactly one uses the
        // singular.
        MarkButton.Content = string.Format(checkedCount == 1
            ? Strings.Redact_MarkMatchesOne : Strings.Redact_MarkMatchesOther, checkedCount);
        MarkButton.IsEnabled = checkedCount > 0;
        // Select all stays usable while any row is unticked; with no rows both buttons are
        // disabled.
        SelectAllButton.IsEnabled = checkedCount < total;
        DeselectAllButton.IsEnabled = checkedCount > 0;
        // The editor always holds exactly the ticked candidates, in row order.
        _editor.RedactionCandidates =
            [.. _rows.Where(row => row.Check.IsChecked == true).Select(row => row.Candidate)];
    }

    /// <summary>
    /// Marks the checked matches.
    /// </summary>
    public void MarkChecked()
    {
        // Does nothing when no row is ticked; the candidates are cleared before marks are added,
        // and the rows stay until the next search removes covered matches.
        var checkedCandidates = _rows.Where(row => row.Check.IsChecked == true).Select(row => row.Candidate).ToList();
        if (checkedCandidates.Count == 0) return;
        _editor.RedactionCandidates = Array.Empty<RedactionCandidate>();
        _editor.AddRedactionMarks(checkedCandidates.Select(candidate => (candidate.Page, candidate.Rects)));
    }
}
