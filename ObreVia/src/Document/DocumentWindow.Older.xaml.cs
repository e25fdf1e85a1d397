/*
 * Builds one document window. The constructor connects the editor, page renderer, canvas, sidebar
 * and toolbar, and subscribes to editor events that refresh the page box, lock panel, tools, title
 * and search summary. Keyboard shortcuts are taken in a window-level preview handler before the
 * focused control sees them. The zoom box and search box turn typed text into canvas zoom factors
 * and delayed searches, and page numbers move between the box's one-based text and the editor's
 * zero-based index. On Closed, the renderer and editor are disposed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Sign;
using ObreVia.Direct;
using ObreVia.Viewer;
using Microsoft.Win32;

namespace ObreVia.Document;

/// <summary>One open PDF window: toolbar, pages, search, document menu.</summary>
public partial class DocumentWindow : Window, IUpdateDocument
{
    /// <summary>
    /// The editor belongs to this window and is disposed when the window closes.
    /// </summary>
    public DocumentEditor Editor { get; }

    /// <summary>Full path of the file behind the window, or null for an unsaved document.</summary>
    public string? FilePath { get; private set; }
    /// <summary>
    /// Used in the title, the password prompt, suggested save names and extracted page names.
    /// </summary>
    public string DisplayName { get; private set; }

    /// <summary>
    /// Created on this window's dispatcher, shared by the canvas and the sidebar, and disposed on
    /// Closed.
    /// </summary>
    private readonly PageRenderer _renderer;
    private readonly PagesCanvas _canvas;
    private bool _closeWithoutAsking;
    /// <summary>
    /// Set while code writes the zoom box, so its SelectionChanged handler does not treat the write
    /// as a user choice.
    /// </summary>
    private bool _updatingZoomBox;
    /// <summary>
    /// Created on the first keystroke in the search box, then reused.
    /// </summary>
    private DispatcherTimer? _searchDelay;

    /// <summary>
    /// The order matches the zoom box items that follow its two fit entries, so item i maps to
    /// ZoomSteps[i - 2].
    /// </summary>
    private static readonly double[] ZoomSteps = [0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4];

    public DocumentWindow(DocumentEditor editor, string? path, string displayName)
    {
        InitializeComponent();
        Editor = editor;
        FilePath = path;
        DisplayName = displayName;

        _renderer = new PageRenderer(Dispatcher);
        _canvas = new PagesCanvas(editor, _renderer, Preferences.Shared.OpenZoom);
        Scroller.Content = _canvas;

        Sidebar.Attach(editor, _renderer);
        // Sidebar events are routed to the canvas for showing pages and to the editor for moves
        // and inserts.
        Sidebar.PageActivated += page => _canvas.ShowPage(page);
        Sidebar.PagesMoved += (pages, index) => Editor.Move(pages, index);
        Sidebar.FilesDropped += (files, index) => InsertFiles(files, index);
        // The sidebar's right-click menu is built by the same page command builder as the Pages
        // menu.
        Sidebar.ContextMenu = PageContextMenu();
        Sidebar.PreviewKeyDown += SidebarKeyDown;

        SidebarToggle.IsChecked = Preferences.Shared.ShowSidebar;
        // The saved width is applied here, and ApplySidebar then keeps it or collapses the column
        // to zero.
        SidebarColumn.Width = new GridLength(Preferences.Shared.SidebarWidth);
        ApplySidebar();
        // After a splitter drag, the column's actual width is saved to preferences.
        Splitter.DragCompleted += (_, _) => Preferences.Shared.SidebarWidth = SidebarColumn.ActualWidth;
        MatchCase.IsChecked = Preferences.Shared.MatchCase;

        editor.PropertyChanged += EditorChanged;
        editor.Search.PropertyChanged += (_, _) => UpdateSearch();
        editor.EditedChanged += UpdateTitle;
        // Editor errors are shown to the user as warning dialogs owned by this window.
        editor.ErrorRaised += (message, detail) =>
            MessageDialog.Show(this, message, detail, MessageBoxImage.Warning);
        _canvas.ZoomChanged += UpdateZoomBox;

        // These setup calls run after the editor events are wired, so their first updates see a
        // connected window.
        SetUpZoomBox();
        SetUpTools();
        SetUpSigning();
        SetUpRecognition();

        PageBox.KeyDown += PageBoxKeyDown;
        // All text is selected on focus, so a typed number replaces the current one.
        PageBox.GotKeyboardFocus += (_, _) => PageBox.SelectAll();

        SearchBox.KeyDown += SearchBoxKeyDown;
        SearchBox.TextChanged += (_, _) =>
        {
            // The hint is visible only while the box is empty.
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SearchTextChanged();
        };

        PreviewKeyDown += WindowPreviewKeyDown;
        Drop += WindowDrop;
        // The Copy effect is offered only for file drops, and only when no child has handled the
        // event.
        DragOver += (_, e) =>
        {
            if (!e.Handled)
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        };

        Loaded += (_, _) =>
        {
            _canvas.Focus();
            // The message hook needs the window handle, which exists only once the window is
            // loaded.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessage);
        };
        Closing += WindowClosing;
        // Disposal happens on Closed rather than Closing, because Closing can still be cancelled.
        Closed += (_, _) =>
        {
            _renderer.Dispose();
            Editor.Dispose();
        };

        // The window is registered with AppWindows, then every display part is filled once.
        AppWindows.Track(this);
        UpdateTitle();
        UpdatePageBox();
        UpdateState();
        UpdateSearch();
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these editor properties affect this window; other property changes are ignored.
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.CurrentPage):
            case nameof(DocumentEditor.PageCount):
                UpdatePageBox();
                break;
            case nameof(DocumentEditor.State):
            case nameof(DocumentEditor.WrongPassword):
                UpdateState();
                UpdateTools();
                break;
            case nameof(DocumentEditor.Tool):
            case nameof(DocumentEditor.SelectedAnnotation):
                UpdateTools();
                break;
        }
    }

    private void UpdateTitle()
    {
        // The edited title variant is used while the document has unsaved changes.
        Title = string.Format(Editor.IsEdited ? Strings.App_WindowTitleEdited : Strings.App_WindowTitle, DisplayName);
    }

    private void UpdatePageBox()
    {
        // The text is not overwritten while the user is typing. The page is shown one-based, and
        // the box is empty when there are no pages.
        if (!PageBox.IsKeyboardFocused)
            PageBox.Text = Editor.PageCount == 0
                ? "" : (Editor.CurrentPage + 1).ToString(CultureInfo.CurrentCulture);
        PageOf.Text = string.Format(Strings.Toolbar_PageOf, Editor.PageCount);
    }

    private void UpdateState()
    {
        // A locked document shows the password panel and disables the toolbar controls and the
        // Pages menu.
        var locked = Editor.State == DocumentEditor.EditorState.Locked;
        PasswordPanel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        PasswordPrompt.Text = string.Format(Strings.Password_Prompt, DisplayName);
        PasswordWrong.Visibility = Editor.WrongPassword ? Visibility.Visible : Visibility.Collapsed;
        PagesMenu.IsEnabled = !locked;
        foreach (var control in new UIElement[] { PageBox, ZoomBox, SearchBox, RotateLeftButton, RotateRightButton, PrintButton, SidebarToggle })
            control.IsEnabled = !locked;
        // Focus on the password box is queued rather than set at once, since the panel has only
        // just been made visible.
        if (locked)
            Dispatcher.BeginInvoke(() => PasswordInput.Focus(), DispatcherPriority.Input);
        else
            _canvas.Focus();
        UpdatePageBox();
    }

    private void PasswordOpenClicked(object? sender, RoutedEventArgs e)
    {
        // On success, the sidebar is attached again with the now unlocked document. On failure,
        // the password is selected so retyping replaces it.
        if (Editor.Unlock(PasswordInput.Password))
        {
            PasswordInput.Clear();
            Sidebar.Attach(Editor, _renderer);
        }
        else
        {
            PasswordInput.SelectAll();
            PasswordInput.Focus();
        }
        UpdateState();
    }

    // ------------------------------------------------------------------ shortcuts

    private void WindowPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // While a text entry control has focus, editing shortcuts such as undo are left to that
        // control.
        var inTextBox = Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox;
        // Modifiers are compared exactly, and the first matching arm wins, so Ctrl+Shift+Z reaches
        // only its own arm and Ctrl+Alt+S matches nothing. Most arms require the Ready state.
        var ready = Editor.State == DocumentEditor.EditorState.Ready;

        // Ctrl+F must reach the search box even while the sidebar has the keyboard.
        Action? action = (modifiers, key) switch
        {
            (ModifierKeys.Control, Key.N) => DocumentOpener.NewBlank,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.N) => () => DocumentOpener.NewFromClipboard(this),
            (ModifierKeys.Control, Key.O) => () => DocumentOpener.OpenWithDialog(this),
            (ModifierKeys.Control, Key.S) => () => Save(),
            (ModifierKeys.Control | ModifierKeys.Shift, Key.S) => () => SaveAs(),
            (ModifierKeys.Control, Key.P) when ready => Print,
            (ModifierKeys.Control, Key.W) => Close,
            (ModifierKeys.Control, Key.OemComma) => () => SettingsWindow.ShowSingle(),
            (ModifierKeys.None, Key.F1) => () => HelpWindow.ShowSingle(),

            (ModifierKeys.Control, Key.F) when ready => FocusSearch,
            (ModifierKeys.None, Key.F3) when ready => Editor.Search.Next,
            (ModifierKeys.Shift, Key.F3) when ready => Editor.Search.Previous,
            (ModifierKeys.Control, Key.G) when ready => FocusPageBox,
            (ModifierKeys.Control, Key.D1 or Key.NumPad1) when ready => _canvas.ActualSize,
            (ModifierKeys.Control, Key.D2 or Key.NumPad2) when ready => _canvas.FitWidth,
            (ModifierKeys.Control, Key.D0 or Key.NumPad0) when ready => _canvas.FitPage,
            (ModifierKeys.Control, Key.Add or Key.OemPlus) when ready => _canvas.ZoomIn,
            (ModifierKeys.Control, Key.Subtract or Key.OemMinus) when ready => _canvas.ZoomOut,
            (ModifierKeys.Control, Key.L) when ready => () => Editor.Rotate(Editor.TargetPages, -1),
            (ModifierKeys.Control, Key.R) when ready => () => Editor.Rotate(Editor.TargetPages, 1),
            (ModifierKeys.Control | ModifierKeys.Shift, Key.H) when ready && Editor.TextSelection != null
                => () => Editor.MarkSelectedText(Markup.Kind.Highlight),

            (ModifierKeys.Control | ModifierKeys.Shift, Key.E) when ready && !inTextBox
                => () => ChooseTool(Editor.Tool == Tool.EditText ? Tool.Select : Tool.EditText),
            (ModifierKeys.Control, Key.Z) when ready && !inTextBox => Editor.Undo,
            (ModifierKeys.Control, Key.Y) when ready && !inTextBox => Editor.Redo,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.Z) when ready && !inTextBox => Editor.Redo,
            (ModifierKeys.Control, Key.Home) when ready && !inTextBox => () => Editor.ShowPage(0),
            (ModifierKeys.Control, Key.End) when ready && !inTextBox => () => Editor.ShowPage(Editor.PageCount - 1),
            _ => null,
        };

        // Ctrl+C and Ctrl+A on a page act on the page's text — but while a form field holds
        // the cursor, they keep their normal meaning in the field.
        if (action is null && !inTextBox && ready && modifiers == ModifierKeys.Control &&
            !Sidebar.IsKeyboardFocusWithin)
        {
            // These apply only when no form field on a page holds the focus.
            if (key == Key.C && Editor.Pdf.Form?.FocusedPage is null)
                action = () => _canvas.CopySelection();
            else if (key == Key.A && Editor.Pdf.Form?.FocusedPage is null)
                action = () => Editor.SelectAllText(Editor.CurrentPage);
        }

        // Unmatched keys continue on to the focused control.
        if (action is null)
            return;
        // The key is marked handled before the action runs, so it never also reaches the focused
        // control.
        e.Handled = true;
        action();
    }

    private void SidebarKeyDown(object sender, KeyEventArgs e)
    {
        // Only an unmodified Delete removes the sidebar's target pages.
        if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None)
            return;
        if (Editor.State != DocumentEditor.EditorState.Ready)
            return;
        Editor.Delete(Editor.TargetPages);
        e.Handled = true;
    }

    /// <summary>Horizontal wheel messages, which WPF doesn't route, go to the canvas while the mouse is over it.</summary>
    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The high word of wParam holds the signed wheel delta, and the short cast keeps its sign;
        // for example, 0xFF88 becomes -120.
        if (message == 0x020E /* WM_MOUSEHWHEEL */ && _canvas.IsMouseOver)
        {
            _canvas.HorizontalWheel((short)((long)wParam >> 16 & 0xFFFF));
            handled = true;
        }
        // Setting handled stops WPF's default processing of the message.
        return IntPtr.Zero;
    }

    // ------------------------------------------------------------------ page box and zoom

    private void FocusPageBox()
    {
        PageBox.Focus();
        PageBox.SelectAll();
    }

    private void PageBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The entry is clamped and then made zero-based: 0 becomes page 1, and 999 in a
            // 10-page document becomes 10. Max(PageCount, 1) keeps the clamp range valid for an
            // empty document. Unparsable text causes no navigation.
            if (int.TryParse(PageBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var page))
                Editor.ShowPage(Math.Clamp(page, 1, Math.Max(Editor.PageCount, 1)) - 1);
            // Focus leaves the box first, because UpdatePageBox skips the text while the box is
            // focused.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape discards the typing and restores the current page number.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
    }

    private void SetUpZoomBox()
    {
        // The two fit entries come first, followed by the fixed steps.
        ZoomBox.Items.Add(Strings.Zoom_FitWidth);
        ZoomBox.Items.Add(Strings.Zoom_FitPage);
        foreach (var step in ZoomSteps)
            ZoomBox.Items.Add(Percent(step));
        ZoomBox.SelectionChanged += (_, _) =>
        {
            // Selections made by code, and clearing the selection to -1, are ignored.
            if (_updatingZoomBox || ZoomBox.SelectedIndex < 0)
                return;
            switch (ZoomBox.SelectedIndex)
            {
                case 0:
                    _canvas.FitWidth();
                    break;
                case 1:
                    _canvas.FitPage();
                    break;
                default:
                    // The two fit entries are skipped to reach the step.
                    _canvas.SetZoomFactor(ZoomSteps[ZoomBox.SelectedIndex - 2]);
                    break;
            }
            _canvas.Focus();
        };
        ZoomBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            // Accepts "150%" or "150" in the current culture. Zero, negative or unparsable values
            // leave the zoom unchanged.
            if (double.TryParse(ZoomBox.Text.Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var percent)
                && percent > 0)
                _canvas.SetZoomFactor(percent / 100);
            // The box is rewritten from the canvas's real zoom, which corrects any typed value.
            UpdateZoomBox();
            _canvas.Focus();
            e.Handled = true;
        };
        UpdateZoomBox();
    }

    /// <summary>
    /// Rounds to a whole percent; for example, 1.25 becomes "125%".
    /// </summary>
    private static string Percent(double factor) => (factor * 100).ToString("0", CultureInfo.CurrentCulture) + "%";

    private void UpdateZoomBox()
    {
        // Clearing the selection lets the box show free text; the flag keeps SelectionChanged from
        // acting on it.
        _updatingZoomBox = true;
        ZoomBox.SelectedIndex = -1;
        ZoomBox.Text = Percent(_canvas.Zoom);
        _updatingZoomBox = false;
    }

    // ------------------------------------------------------------------ search

    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>Typing searches after a short pause.</summary>
    private void SearchTextChanged()
    {
        // The timer is created once; it stops itself when it fires, so each pause runs a single
        // search.
        _searchDelay ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Input,
            (_, _) => { _searchDelay!.Stop(); RunSearch(); }, Dispatcher);
        // Each keystroke restarts the 250 ms wait.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void RunSearch()
    {
        _searchDelay?.Stop();
        // A query that has not changed is not run again.
        if (SearchBox.Text == Editor.Search.Query)
            return;
        if (SearchBox.Text.Length == 0)
        {
            Editor.Search.Clear();
            return;
        }
        Editor.Search.Run(SearchBox.Text, Preferences.Shared.MatchCase);
    }

    private void SearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter runs a pending changed query at once; otherwise it steps through the hits,
            // backwards with Shift held.
            if (SearchBox.Text != Editor.Search.Query)
                RunSearch();
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                Editor.Search.Previous();
            else
                Editor.Search.Next();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape empties the box, drops the hits, and returns focus to the pages.
            SearchBox.Clear();
            Editor.Search.Clear();
            _canvas.Focus();
            e.Handled = true;
        }
    }

    private void UpdateSearch()
    {
        // The summary is measured at infinite size to find its natural width, and the box's right
        // padding grows to leave room for it; the padding is 8 when there is no summary.
        SearchSummary.Text = Editor.Search.Summary ?? "";
        SearchSummary.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        SearchBox.Padding = new Thickness(30, 0,
            SearchSummary.Text.Length == 0 ? 8 : SearchSummary.DesiredSize.Width + 40, 0);
        var hasHits = Editor.Search.Hits.Count > 0;
        SearchPrevious.IsEnabled = hasHits;
        SearchNext.IsEnabled = hasHits;
    }

    private void MatchCaseClicked(object? sender, RoutedEventArgs e)
    {
        Preferences.Shared.MatchCase = MatchCase.IsChecked == true;
        // A search already showing results is run again with the new case setting.
        if (Editor.Search.Query.Length > 0)
            Editor.Search.Run(Editor.Search.Query, Preferences.Shared.MatchCase);
    }

    // ------------------------------------------------------------------ sidebar

    private void ApplySidebar()
    {
        var show = SidebarToggle.IsChecked == true;
        Sidebar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        Splitter.Visibility = Sidebar.Visibility;
        // When shown, the width comes back from preferences; when hidden, the column shrinks to
        // zero.
        SidebarColumn.Width = show ? new GridLength(Preferences.Shared.SidebarWidth) : new GridLength(0);
        SidebarItem.IsChecked = show;
    }

    private void SidebarToggleClicked(object? sender, RoutedEventArgs e)
    {
        Preferences.Shared.ShowSidebar = SidebarToggle.IsChecked == true;
        ApplySidebar();
    }

    private void SidebarItemClicked(object? sender, RoutedEventArgs e)
    {
        // The menu item copies its state to the toggle, then reuses the toggle's handler so the
        // preference is also saved.
        SidebarToggle.IsChecked = SidebarItem.IsChecked;
        SidebarToggleClicked(sender, e);
    }
}
