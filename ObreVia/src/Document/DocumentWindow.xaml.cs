/*
 * Hosts one open PDF in a window. It puts a pages canvas and a page renderer over the given
 * DocumentEditor, and it attaches the sidebar to the same editor. Editor property changes are
 * routed to refresh methods for the page box, toolbar, options bar, notice bar, signature bar,
 * scan bar and redaction buttons. Menus are rebuilt from editor state each time they open, and the
 * toolbar's overflow menu is built from the same command descriptions as the bar. Static builders
 * (sign, page, redaction and variant menus and the close question) let other windows produce
 * identical menus and prompts. Saving writes a hidden temporary file beside the target and swaps
 * it in, and closing an edited document asks first unless the question was already asked.
 */
using ObreVia.Compare;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Sign;
using ObreVia.Viewer;
using Microsoft.Win32;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;

namespace ObreVia.Document;

/// <summary>The editing window for one document.</summary>
public partial class DocumentWindow : Window, ObreVia.Direct.IUpdateDocument
{
    // Search + redact controls live in code, like the Tools menu items.
    private Button _searchRedactButton = null!;
    /// <summary>
    /// Created in SetUpRedaction and inserted into the options bar. It is null until then, which is
    /// why UpdateRedaction checks it before use.
    /// </summary>
    private Button _applyRedactButton = null!;
    /// <summary>
    /// The single search-and-redact panel while it is shown, and null while it is hidden, so
    /// ShowSearchAndRedact can tell whether to build one.
    /// </summary>
    private SearchRedactPanel? _redactPanel;
    /// <summary>
    /// Cancellation source of the redaction apply now running, or null. The notice close button and
    /// closing the window cancel through it.
    /// </summary>
    private CancellationTokenSource? _redacting;
    /// <summary>
    /// Created on the first timed notice and reused for every later one, so only one countdown ever
    /// runs.
    /// </summary>
    private DispatcherTimer? _noticeTimer;
    /// <summary>
    /// True while the notice bar shows a notice that stays (signing, editing text, placing a
    /// certificate signature, applying redactions). The timer's tick and UpdateStateNotice leave
    /// such a notice alone or hide it only when it is this kind.
    /// </summary>
    private bool _stateNotice;
    /// <summary>
    /// The last overflow menu opened, kept so a change in what overflows can close it while it is
    /// open.
    /// </summary>
    private ContextMenu? _moreMenu;
    /// <summary>
    /// Raised while UpdateTools writes the width and font-size boxes. Their SelectionChanged
    /// handlers then return early, so showing a style never writes it back into ToolStyles.
    /// </summary>
    private bool _updatingOptions;
    /// <summary>
    /// Raised while UpdateTools sets the tool toggles' IsChecked. Without it, each programmatic
    /// check would run Wire's handlers and call ChooseTool again from inside UpdateTools.
    /// </summary>
    private bool _updatingTools;

    /// <summary>
    /// The current file is offered as one side of the comparison only when it exists on disk. A
    /// document that was never saved, or whose file is gone, passes null.
    /// </summary>
    private void CompareClicked(object sender, RoutedEventArgs e) =>
        CompareWindow.Open(FilePath is { } path && File.Exists(path) ? path : null, null);

    /// <summary>Wires the scan bar to text recognition: one control that offers,
    /// then reports, then cancels.</summary>
    private void SetUpRecognition()
    {
        // Whether a run is in progress decides what the same button does: with no Recognition
        // object it starts one, otherwise it asks the running one to stop.
        ScanBarButton.Click += (_, _) =>
        {
            if (Editor.Recognition is null) Editor.RecognizeText();
            else Editor.CancelRecognition();
        };
        // Recognition reports its progress as editor property changes, so the bar is redrawn from
        // those events instead of being polled.
        Editor.PropertyChanged += RecognitionChanged;
        // Draws the bar once for the state the document already has when the window opens.
        UpdateScanBar();
    }

    private void RecognitionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties change what the scan bar shows. Every other editor change is
        // ignored here to avoid needless redraws.
        if (e.PropertyName is "Recognition" or "IsScan" or "State")
            UpdateScanBar();
    }

    /// <summary>What the status row shows: a scan to read, the read itself
    /// page by page with a way out, or nothing — the most common case, which
    /// must look exactly as the document did before there was a scan to read.</summary>
    private void UpdateScanBar()
    {
        var recognition = Editor.Recognition;
        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        // The bar appears only on a ready document, and only while a run is going or the editor
        // marks the document as a scan. A locked or loading document never shows it.
        ScanBar.Visibility = ready && (recognition is not null || Editor.IsScan)
            ? Visibility.Visible : Visibility.Collapsed;
        // With no run, the bar offers recognition. The button is enabled from CanRecognizeText, so
        // it can be visible yet disabled.
        if (recognition is null)
        {
            ScanBarProgress.Visibility = Visibility.Collapsed;
            ScanBarGlyph.Visibility = Visibility.Visible;
            ScanBarText.Text = Strings.Recognize_ScanHint;
            ScanBarButton.Content = Strings.Tools_RecognizeText;
            ScanBarButton.IsEnabled = Editor.CanRecognizeText;
            return;
        }

        ScanBarGlyph.Visibility = Visibility.Collapsed;
        ScanBarProgress.Visibility = Visibility.Visible;
        // A Total of zero means the pages to read are not known yet, so the bar spins instead of
        // filling. Maximum stays at least 1 so the bar always has a valid range.
        ScanBarProgress.IsIndeterminate = recognition.Total == 0;
        ScanBarProgress.Maximum = Math.Max(recognition.Total, 1);
        ScanBarProgress.Value = recognition.Done;
        // The text names the page being read, one past Done, capped at Total. For example, Done 3
        // with Total 10 shows page 4 of 10, and Done 10 of 10 shows 10 rather than 11.
        ScanBarText.Text = recognition.Total == 0
            ? Strings.Recognize_Looking
            : string.Format(Strings.Recognize_Progress,
                Math.Min(recognition.Done + 1, recognition.Total), recognition.Total);
        ScanBarButton.Content = Strings.Common_Cancel;
        // Once cancellation is requested the button is disabled, so a second Cancel cannot be sent
        // while the run winds down.
        ScanBarButton.IsEnabled = !recognition.IsCancelled;
    }

    private void SetUpRedaction()
    {
        // The redaction toggle is wired like the other tools. Its tooltip and screen-reader name
        // come from the tool title because its XAML carries only a glyph.
        Wire(RedactTool, () => Tool.Redact);
        RedactTool.ToolTip = Tools.Title(Tool.Redact);
        AutomationProperties.SetName(RedactTool, Tools.Title(Tool.Redact));
        // The options bar's child is the DockPanel declared in XAML, and the two redaction buttons
        // are added to it in code.
        var panel = (DockPanel)OptionsBar.Child;
        _applyRedactButton = new Button
        {
            Content = Strings.Redact_Apply,
            MinWidth = 72,
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // The accent style is applied only when the theme defines it; otherwise Apply keeps the
        // default button look.
        if (TryFindResource("AccentButtonStyle") is Style accent)
            _applyRedactButton.Style = accent;
        _searchRedactButton = new Button
        {
            Content = Strings.Redact_Search,
            MinWidth = 72,
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // Right-docked children of a DockPanel take their places from the right edge in child
        // order. Inserting both after Delete therefore puts Apply just left of Delete and Search
        // just left of Apply, with Done still rightmost.
        DockPanel.SetDock(_applyRedactButton, Dock.Right);
        DockPanel.SetDock(_searchRedactButton, Dock.Right);
        // Inserting right after OptionsDelete, rather than appending, keeps both buttons inside
        // the right-docked group and ahead of the left-flowing title and swatches.
        var insertAt = panel.Children.IndexOf(OptionsDelete) + 1;
        panel.Children.Insert(insertAt, _applyRedactButton);
        panel.Children.Insert(insertAt + 1, _searchRedactButton);
        // The returned task is dropped. ApplyRedactionsAsync shows its own notices and opens the
        // result itself.
        _applyRedactButton.Click += (_, _) => ApplyRedactionsAsync();
        _searchRedactButton.Click += (_, _) => ShowSearchAndRedact();
        // The notice close button also gets a handler in SetUpSigning; both run on a click, so
        // closing the notice cancels a running apply as well as dismissing the notice.
        NoticeClose.Click += (_, _) => _redacting?.Cancel();
        // Adding or removing marks changes whether Apply can run, so the buttons are refreshed on
        // every mark change.
        Editor.RedactionMarksChanged += UpdateRedaction;
        Editor.PropertyChanged += RedactionStateChanged;
        // Closing the window cancels an apply in flight and detaches the panel so it stops
        // following an editor that is about to be disposed.
        Closed += (_, _) =>
        {
            _redacting?.Cancel();
            _redactPanel?.Detach();
        };
        UpdateRedaction();
    }

    private void RedactionStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsRedacting and State are the editor properties CanApply reads, so a change to either
        // can flip Apply's enabled state.
        if (e.PropertyName is "IsRedacting" or "State")
            UpdateRedaction();
    }

    /// <summary>Apply and search belong to the redaction tool and show only
    /// while it is in use.</summary>
    private void UpdateRedaction()
    {
        // The constructor calls SetUpTools before SetUpRedaction, and SetUpTools ends with
        // UpdateTools, which calls this method before the buttons exist.
        if (_applyRedactButton is null)
            return;
        var visible = Editor.Tool == Tool.Redact ? Visibility.Visible : Visibility.Collapsed;
        _applyRedactButton.Visibility = _searchRedactButton.Visibility = visible;
        // Apply needs the redaction tool in use as well as CanApply: a ready document, at least
        // one mark, and no apply already running.
        _applyRedactButton.IsEnabled = Editor.Tool == Tool.Redact && CanApply(Editor);
        // Search only needs a ready document; marks are what it produces, so it does not wait for
        // any.
        _searchRedactButton.IsEnabled = Editor.State == DocumentEditor.EditorState.Ready;
    }

    private static bool CanApply(DocumentEditor editor)
    {
        // Shared by the button, the menu item and the guard at the top of ApplyRedactionsAsync, so
        // all three agree on when applying is possible.
        return editor.State == DocumentEditor.EditorState.Ready
            && editor.RedactionMarks.Count > 0
            && !editor.IsRedacting;
    }

    /// <summary>The redaction actions at the end of a menu, under a separator.</summary>
    private void AddRedactionMenuItems(ItemCollection items)
    {
        // The lambdas adapt the two instance methods to the plain Actions the shared builder
        // takes. The apply task is dropped, as it is for the button.
        FillRedactionMenu(items, Editor, () => ShowSearchAndRedact(), () => ApplyRedactionsAsync());
    }

    /// <summary>Search and redact for every menu that offers them alike — one
    /// place to add or reword an action.</summary>
    internal static void FillRedactionMenu(
        ItemCollection items, DocumentEditor editor, Action search, Action apply)
    {
        // Items are appended, never cleared, so the redaction group can end a menu that already
        // holds other entries. The leading separator sets it apart from them.
        var ready = editor.State == DocumentEditor.EditorState.Ready;
        items.Add(new Separator());
        var searchItem = new MenuItem { Header = Strings.Redact_Search, IsEnabled = ready };
        searchItem.Click += (_, _) => search();
        items.Add(searchItem);
        // Apply uses the same CanApply test as the toolbar button, but without the redaction-tool
        // condition, so a menu can apply marks from any tool.
        var applyItem = new MenuItem { Header = Strings.Redact_Apply, IsEnabled = CanApply(editor) };
        applyItem.Click += (_, _) => apply();
        items.Add(applyItem);
        // Removing marks is offered whenever marks exist and no apply is running, without checking
        // the editor state.
        var removeItem = new MenuItem
        {
            Header = Strings.Redact_RemoveAllMarks,
            IsEnabled = editor.RedactionMarks.Count > 0 && !editor.IsRedacting
        };
        removeItem.Click += (_, _) => editor.RemoveAllRedactionMarks();
        items.Add(removeItem);
    }

    /// <summary>The search that feeds redaction. Opening it again only focuses
    /// the panel that is already there.</summary>
    internal SearchRedactPanel ShowSearchAndRedact()
    {
        // The panel is built only once per showing. PlaceBeside puts it next to the scroller,
        // CloseRequested routes its close back here, and SearchNow runs the first search at once
        // instead of waiting for typing.
        if (_redactPanel is null)
        {
            _redactPanel = new SearchRedactPanel(Editor);
            _redactPanel.CloseRequested += HideSearchAndRedact;
            SearchRedactPanel.PlaceBeside(_redactPanel, Scroller);
            _redactPanel.SearchNow();
        }
        // This focus runs on every call, so asking again for a panel that is already open just
        // returns focus to its words box.
        _redactPanel.WordsBox.Focus();
        return _redactPanel;
    }

    private void HideSearchAndRedact()
    {
        if (_redactPanel is null)
            return;
        // The panel is detached before it leaves the tree, so it stops listening to the editor.
        // Its parent is the panel that PlaceBeside put it into.
        _redactPanel.Detach();
        ((Panel)_redactPanel.Parent).Children.Remove(_redactPanel);
        // Clearing the field lets the next ShowSearchAndRedact build a fresh panel, and focus goes
        // back to the pages.
        _redactPanel = null;
        _canvas.Focus();
    }

    /// <summary>Apply confirms, rebuilds and opens the result as its own
    /// window. Returns the new file, or null when nothing happened, so it can be
    /// called (and properly awaited) from anywhere.</summary>
    internal async Task<string?> ApplyRedactionsAsync()
    {
        // The guard comes first, so calls from menus or scripts while applying is impossible
        // return null with no notice and no side effects.
        if (!CanApply(Editor))
            return null;
        // Any open text box on the canvas is ended before the document is rebuilt, so its text is
        // not left behind in an open editor.
        _canvas.EndTextBox(true);
        // Each apply gets its own source, stored in the field so the notice close button and
        // window closing can cancel exactly this run.
        var cancel = new CancellationTokenSource();
        _redacting = cancel;
        RedactionFlow.Outcome? outcome;
        try
        {
            // The applying notice is handed to the flow as a callback rather than shown here, so
            // RedactionFlow decides when it appears. ConfigureAwait(true) resumes on the UI
            // thread, which the finally block and the notice code after it need.
            outcome = await RedactionFlow.ApplyAsync(Editor, this, FilePath, DisplayName,
                () => ShowNotice(Strings.Redact_Applying,
                    Tools.Glyph(Tool.Redact), "AccentFillColorDefaultBrush", stays: true),
                cancel.Token).ConfigureAwait(true);
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, so it never drops the
            // source of a later apply.
            if (_redacting == cancel) _redacting = null;
            // The applying notice is hidden only if it is still the one on screen as a staying
            // notice. A notice that replaced it in the meantime is left alone.
            if (_stateNotice && NoticeText.Text == Strings.Redact_Applying) HideNotice();
        }
        // A null outcome means nothing was produced, for example after a cancel, so no success
        // notice is shown and nothing is opened.
        if (outcome is null)
            return null;
        // The redacted result is a separate file, opened in its own window. This window keeps the
        // marked document, and the new path is returned to the caller.
        ShowNotice(outcome.Message, "\uE930", "SystemFillColorSuccessBrush");
        DocumentOpener.OpenFile(outcome.Path);
        return outcome.Path;
    }

    // ---------------------------------------------------------------------
    // Reduce file size: one window, then a notice of what was saved.

    private void ReduceClicked(object sender, RoutedEventArgs e)
    {
        // Reducing works from the loaded document, so a locked or loading one is ignored.
        if (Editor.State != DocumentEditor.EditorState.Ready)
            return;
        try
        {
            // Ask returns a size only when something was saved; that size is formatted by
            // ReduceWindow.Size into a timed success notice. A null result shows nothing.
            if (ReduceWindow.Ask(this, Editor, DisplayName, FilePath) is { } size)
                ShowNotice(string.Format(CultureInfo.CurrentCulture,
                    Strings.Reduce_Saved, ReduceWindow.Size(size)),
                    "\uE930", "SystemFillColorSuccessBrush");
        }
        catch (PdfException ex)
        {
            // Only PdfException is caught here; it becomes an error dialog with the described
            // cause, and any other exception propagates.
            MessageDialog.Show(this, Strings.Reduce_Failed,
                ErrorText.Describe(ex), MessageBoxImage.Error);
        }
    }

    private void SetUpSigning()
    {
        // Dismissing the notice also abandons a certificate signature that is waiting to be
        // placed. Clearing CertificatePlacement raises a change that UpdateStateNotice handles,
        // and the bar is then hidden directly.
        NoticeClose.Click += (_, _) =>
        {
            if (Editor.CertificatePlacement != null)
                Editor.CertificatePlacement = null;
            HideNotice();
        };
        SignatureBarButton.Click += (_, _) =>
        {
            // The sidebar is shown and the choice saved to preferences first, so the signatures
            // list appears even if the sidebar was hidden, and it stays shown in later windows.
            if (SidebarToggle.IsChecked != true)
            {
                SidebarToggle.IsChecked = true;
                Preferences.Shared.ShowSidebar = true;
                ApplySidebar();
            }
            Sidebar.ShowSignatures();
        };
        Editor.PropertyChanged += SigningChanged;
        // Editor notices are timed (stays defaults to false), so they clear themselves after the
        // timer runs unless a staying notice takes over.
        Editor.NoticeRaised += message => ShowNotice(message, "\uE930", "SystemFillColorSuccessBrush");
        Editor.CautionRaised += message => ShowNotice(message, "\uE7BA", "SystemFillColorCautionBrush");
        // Draws the signature bar for signatures the document already had when it opened.
        UpdateSignatureBar();
    }

    private void SigningChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Changes to the list of signatures or to checking progress affect only the signature
            // bar; the other three properties decide the staying notice.
            case nameof(DocumentEditor.Signatures) or nameof(DocumentEditor.IsCheckingSignatures):
                UpdateSignatureBar();
                break;
            case nameof(DocumentEditor.IsSigning)
                or nameof(DocumentEditor.CertificatePlacement)
                or nameof(DocumentEditor.IsEditingText):
                UpdateStateNotice();
                break;
        }
    }

    private void BeginCertificateSigning()
    {
        // Returns quietly when certificate signing is not possible; the menu item is disabled in
        // that case too.
        if (!Editor.CanSignWithCertificate)
            return;
        _canvas.EndTextBox(true);
        // Any open text box is ended and the select tool chosen before the signing dialog opens.
        Editor.Tool = Tool.Select;
        var job = CertificateSignWindow.Ask(this);
        if (job is not null)
        {
            // An invisible signature needs no spot on a page, so it is signed at once on the
            // current page with a null rectangle. A visible one is stored as CertificatePlacement,
            // which raises the placement hint through SigningChanged until it is placed or
            // dismissed.
            if (job.Appearance == CertificateSignJob.Look.Invisible)
                Editor.SignWithCertificate(job, Editor.CurrentPage, null);
            else
                Editor.CertificatePlacement = job;
        }
        _canvas.Focus();
    }

    // ---------------------------------------------------------------------
    // Screenshot targets: the script drives the actual controls.

    /// <summary>Signs with a throwaway identity so the signatures bar has
    /// something true to show. Used by the screenshot script and never by a
    /// person, which is why the certificate is self-signed and why it goes
    /// through the same <see cref="DocumentEditor.SignWithCertificate"/> a real
    /// signing uses.</summary>
    public void SignForChecks()
    {
        // A fresh self-signed certificate is made on every call and wrapped as the window's own
        // signing identity.
        var identity = new SigningIdentity(
            PdfSigner.MakeSelfSignedCertificate("Anna Muster", "", "BelsaRel", "Engineering", 1),
            SigningIdentity.Source.Own, null);
        var job = new CertificateSignJob(identity, CertificateSignJob.Look.Details,
            null, "Engineering", "I approve this document", "Zurich", false);
        // Signs page 0 at a fixed rectangle given in PDF coordinates, with the detailed visible
        // appearance.
        Editor.SignWithCertificate(job, 0,
            new PdfRect(330, 690, 220, 60));
        // The continuation of SigningFinished may run on a pool thread, so the sidebar work is
        // posted back to this window's dispatcher before any control is touched.
        Editor.SigningFinished.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            SidebarToggle.IsChecked = true;
            ApplySidebar();
            Sidebar.ShowSignatures();
        }));
    }

    /// <summary>
    /// Enters the paragraph view on the paragraph that says <paramref name="needle"/>,
    /// so the screenshot shows the editing surface itself — the same one a person
    /// gets by clicking paragraph editing, not a picture of one.
    /// </summary>
    public void EditTextForChecks(string needle)
    {
        // Goes through ChooseTool like a toolbar click, so the text box is ended and the toolbar
        // updated before the canvas opens the paragraph editor.
        ChooseTool(Tool.EditText);
        _canvas.OpenParagraphEditor(needle);
    }

    private void UpdateStateNotice()
    {
        // Only one staying notice shows at a time, in this order: signing, then text editing, then
        // certificate placement. When none applies, the bar is hidden only if it holds a staying
        // notice, so a timed notice runs out its own time.
        if (Editor.IsSigning)
            ShowNotice(string.Format(CultureInfo.CurrentCulture,
                    Strings.CertificateSign_Signing, Editor.SigningAs),
                "\uE8D7", "AccentFillColorDefaultBrush", stays: true);
        else if (Editor.IsEditingText)
            ShowNotice(Strings.EditText_Changing,
                "\uE70F", "AccentFillColorDefaultBrush", stays: true);
        else if (Editor.CertificatePlacement != null)
            ShowNotice(Strings.CertificateSign_PlaceHint,
                "\uEB95", "AccentFillColorDefaultBrush", stays: true);
        else if (_stateNotice)
            HideNotice();
    }

    private void ShowNotice(string message, string glyph, string brushKey, bool stays = false)
    {
        // The glyph colour is bound by resource key rather than copied, so it follows theme
        // changes while the notice is up.
        NoticeText.Text = message;
        NoticeGlyph.Text = glyph;
        NoticeGlyph.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        NoticeBar.Visibility = Visibility.Visible;
        _stateNotice = stays;
        // Any countdown from an earlier notice is stopped first, so it cannot hide this notice
        // early. A staying notice then returns with no timer at all.
        _noticeTimer?.Stop();
        if (stays)
            return;
        // Several notices can follow each other; the last one decides how long
        // it stays. One timer is enough.
        _noticeTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background,
            (_, _) =>
            {
                // The tick stops the timer so it fires only once per notice. It also rechecks
                // _stateNotice and leaves a staying notice in place.
                _noticeTimer!.Stop();
                if (!_stateNotice) HideNotice();
            }, Dispatcher);
        // Restarting gives the latest notice the full eight seconds. For example, a notice at 0 s
        // followed by another at 5 s disappears at 13 s.
        _noticeTimer.Start();
    }

    private void HideNotice()
    {
        // Hiding stops any countdown and clears the stays flag, so the next UpdateStateNotice
        // starts from a clean bar.
        _noticeTimer?.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
        _stateNotice = false;
    }

    private void UpdateSignatureBar()
    {
        // An unsigned document never shows the bar, whatever the checking flag says.
        if (!Editor.IsSigned)
        {
            SignatureBar.Visibility = Visibility.Collapsed;
            return;
        }
        SignatureBar.Visibility = Visibility.Visible;
        // While signatures are being checked, the bar shows a progress ring, a checking title and
        // no detail on a neutral background, and no verdict yet.
        if (Editor.IsCheckingSignatures)
        {
            SignatureBarProgress.Visibility = Visibility.Visible;
            SignatureBarGlyph.Visibility = Visibility.Collapsed;
            SignatureBarTitle.Text = Strings.Signatures_Checking;
            SignatureBarDetail.Text = "";
            SignatureBar.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
            return;
        }
        // Each signature gets a status from the signature itself and the trust the editor assigns
        // it, so the bar, the glyph and the colour all derive from these statuses.
        var statuses = Editor.Signatures
            .Select(signature => SignatureStatus.Of(signature, Editor.TrustOf(signature))).ToList();
        // The worst one speaks for the set: two good signatures and one broken
        // is a broken document, however many of the others were careful.
        var worst = statuses.OrderBy(status => status.Rank).First();
        SignatureBarProgress.Visibility = Visibility.Collapsed;
        SignatureBarGlyph.Visibility = Visibility.Visible;
        SignatureBarGlyph.Text = worst.Glyph;
        SignatureBarGlyph.SetResourceReference(TextBlock.ForegroundProperty, worst.BrushKey);
        // With several signatures, the title names the worst and counts the rest. Three signatures
        // show the worst one's title with 2 more.
        SignatureBarTitle.Text = statuses.Count > 1
            ? string.Format(Strings.Status_AndMore, worst.Title, statuses.Count - 1)
            : worst.Title;
        // Two spaces separate the plain detail run from the bold title run. Because the text is
        // trimmed with an ellipsis, the tooltip carries the full detail.
        SignatureBarDetail.Text = worst.Detail.Length > 0 ? "  " + worst.Detail : "";
        SignatureBarText.ToolTip = worst.Detail.Length > 0 ? worst.Detail : null;
        // The background follows the worst severity. Anything that is neither Valid nor Caution
        // falls to the critical brush.
        SignatureBar.SetResourceReference(Border.BackgroundProperty, worst.Severity switch
        {
            SignatureStatus.Level.Valid => "SystemFillColorSuccessBackgroundBrush",
            SignatureStatus.Level.Caution => "SystemFillColorCautionBackgroundBrush",
            _ => "SystemFillColorCriticalBackgroundBrush"
        });
    }

    // ---------------------------------------------------------------------
    // The toolbar's overflow: what no longer fits on the bar opens as a menu.

    private void SetUpToolbar()
    {
        // The overflow menu is built on each click, so it always reflects what is hidden at that
        // moment.
        MoreButton.Click += (_, _) => ShowMoreMenu();
        Toolbar.OverflowChanged += (_, _) =>
        {
            // Widening again makes the menu's entries dead; it reopens fresh.
            if (_moreMenu is { IsOpen: true } open)
                open.IsOpen = false;
        };
    }

    /// <summary>Opens what the bar cannot show, built from the same items that are on it.</summary>
    private void ShowMoreMenu()
    {
        // The menu is assembled from Toolbar.Overflow, each hidden element mapped by
        // OverflowCommands. It is stored in _moreMenu so a later overflow change can close it.
        var menu = new ContextMenu { PlacementTarget = MoreButton, Placement = PlacementMode.Bottom };
        FillMoreMenu(menu.Items,
            Toolbar.Overflow.SelectMany(OverflowCommands));
        _moreMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>One toolbar item as a menu entry; null stands for a separator.</summary>
    internal sealed record ToolbarCommand(
        string Header,
        string Glyph,
        string? Gesture = null,
        Action? Run = null,
        bool IsEnabled = true,
        bool? IsChecked = null,
        bool Mirrored = false,
        Action<ItemCollection>? Fill = null);

    /// <summary>What a clicked-away toolbar item means as a menu entry.</summary>
    internal IEnumerable<ToolbarCommand?> OverflowCommands(UIElement element)
    {
        // A toolbar separator becomes a null entry, which FillMoreMenu turns into at most one
        // separator. Each command copies the bar element's current IsEnabled, so the menu is
        // disabled exactly where the bar is.
        if (ToolbarPanel.IsSeparator(element))
            return new ToolbarCommand?[] { null };
        if (ReferenceEquals(element, ZoomOutButton))
        {
            return new ToolbarCommand?[] { new(Strings.View_ZoomOut, "\uE71F", "Ctrl+Minus",
                _canvas.ZoomOut, ZoomOutButton.IsEnabled) };
        }

        // The zoom box becomes a submenu filled with the same fit and step choices the box offers.
        if (ReferenceEquals(element, ZoomBox))
            return new ToolbarCommand?[] { new(Strings.Toolbar_Zoom, "\uE71E",
                IsEnabled: ZoomBox.IsEnabled, Fill: FillZoomMenu) };
        if (ReferenceEquals(element, ZoomInButton))
        {
            return new ToolbarCommand?[] { new(Strings.View_ZoomIn, "\uE8A3", "Ctrl+Plus",
                _canvas.ZoomIn, ZoomInButton.IsEnabled) };
        }

        if (ReferenceEquals(element, RotateLeftButton))
        {
            // Rotate left shares the rotate-right glyph and is marked Mirrored, matching the
            // ScaleX -1 flip on the toolbar button.
            return new ToolbarCommand?[] { new(Strings.Pages_RotateLeft, "\uE7AD", "Ctrl+L",
                () => Editor.Rotate(Editor.TargetPages, -1), RotateLeftButton.IsEnabled, Mirrored: true) };
        }

        if (ReferenceEquals(element, RotateRightButton))
        {
            return new ToolbarCommand?[] { new(Strings.Pages_RotateRight, "\uE7AD", "Ctrl+R",
                () => Editor.Rotate(Editor.TargetPages, 1), RotateRightButton.IsEnabled) };
        }

        if (ReferenceEquals(element, SelectTool))
            return new ToolbarCommand?[] { ToolCommand(Tool.Select, element) };
        // The mark and shape groups stand for several tools, so each expands to one entry per
        // variant rather than only the last one used.
        if (ReferenceEquals(element, MarkGroup))
            return Tools.TextMarks.Select(tool => ToolCommand(tool, element));
        if (ReferenceEquals(element, PenTool))
            return new ToolbarCommand?[] { ToolCommand(Tool.Pen, element) };
        if (ReferenceEquals(element, ShapeGroup))
            return Tools.Shapes.Select(tool => ToolCommand(tool, element));
        if (ReferenceEquals(element, TextTool))
            return new ToolbarCommand?[] { ToolCommand(Tool.Text, element) };
        if (ReferenceEquals(element, NoteTool))
            return new ToolbarCommand?[] { ToolCommand(Tool.Note, element) };
        if (ReferenceEquals(element, EditTextTool))
            return new ToolbarCommand?[] { ToolCommand(Tool.EditText, element) };
        if (ReferenceEquals(element, RedactTool))
            return new ToolbarCommand?[] { ToolCommand(Tool.Redact, element) };
        if (ReferenceEquals(element, SignButton))
        {
            return new ToolbarCommand?[] { new(Strings.Sign_Menu, "\uEC87",
                IsEnabled: SignButton.IsEnabled, Fill: FillSignMenu) };
        }

        if (ReferenceEquals(element, PrintButton))
        {
            return new ToolbarCommand?[] { new(Strings.File_Print, "\uE749", "Ctrl+P",
                Print, PrintButton.IsEnabled) };
        }

        // Elements not matched here, such as the page box, search field, match-case toggle and
        // More button itself, add nothing to the menu.
        return Array.Empty<ToolbarCommand?>();
    }

    private ToolbarCommand ToolCommand(Tool tool, UIElement button)
    {
        // Only text editing has a shortcut to show. An entry is checked while its tool is the
        // editor's current tool, and choosing it goes through ChooseTool like a toolbar click.
        return new(Tools.Title(tool), Tools.Glyph(tool),
            tool == Tool.EditText ? "Ctrl+Shift+E" : null,
            () => ChooseTool(tool), button.IsEnabled, IsChecked: Editor.Tool == tool);
    }

    private void FillZoomMenu(ItemCollection items)
    {
        // Each zoom entry is checkable and returns focus to the pages after acting, so keyboard
        // shortcuts keep working.
        void Zoom(string header, string? gesture, bool chosen, Action zoom)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture, IsCheckable = true, IsChecked = chosen };
            item.Click += (_, _) => { zoom(); _canvas.Focus(); };
            items.Add(item);
        }

        Zoom(Strings.Zoom_FitWidth, "Ctrl+2", false, _canvas.FitWidth);
        Zoom(Strings.Zoom_FitPage, "Ctrl+0", false, _canvas.FitPage);
        items.Add(new Separator());
        // A step is checked when the current zoom is within 0.005 of it. For example, 0.752 checks
        // 75%, while a fitted zoom of 0.81 checks nothing.
        foreach (var step in ZoomSteps)
            Zoom(Percent(step), step == 1 ? "Ctrl+1" : null,
                Math.Abs(_canvas.Zoom - step) < 0.005, () => _canvas.SetZoomFactor(step));
    }

    /// <summary>Replaces the More menu from the items that no longer fit on the bar.</summary>
    internal static void FillMoreMenu(ItemCollection items, IEnumerable<ToolbarCommand?> commands)
    {
        // The items are cleared first, so the same collection can be refilled on every opening.
        items.Clear();
        foreach (var command in commands)
        {
            if (command is null)
            {
                // A separator is added only after a real entry that is not itself a separator.
                // Together with the trailing trim, this turns commands null, A, null, null, B,
                // null into A, separator, B.
                if (items.Count > 0 && items[^1] is not Separator)
                    items.Add(new Separator());
                continue;
            }

            var item = new MenuItem { Header = command.Header, InputGestureText = command.Gesture, IsEnabled = command.IsEnabled };
            // A null IsChecked counts as inactive for the icon and the screen-reader status.
            var active = command.IsChecked ?? false;
            if (command.Glyph is { } glyph)
                item.Icon = MenuIcon(glyph, command.Mirrored, active);
            if (command.IsChecked is { } isChecked)
                item.IsChecked = isChecked;
            // The in-use state is also given as an item status, so a screen reader announces it
            // alongside the check mark.
            if (active)
                AutomationProperties.SetItemStatus(item, Strings.Toolbar_InUse);
            // An entry with Fill becomes a submenu and gets no Click handler; otherwise Run, if
            // any, is attached to Click.
            if (command.Fill is { } fill)
                fill(item.Items);
            else if (command.Run is { } run)
                item.Click += (_, _) => run();
            items.Add(item);
        }
        // Separators left at the end, for example when the last hidden element is a separator, are
        // removed so the menu never ends on a line.
        while (items.Count > 0 && items[^1] is Separator)
            items.RemoveAt(items.Count - 1);
    }

    /// <summary>The command's glyph, plus the line under it while the tool is
    /// active — the same sign the bar puts there, for people who only read menus.</summary>
    private static FrameworkElement MenuIcon(string glyph, bool mirrored, bool inUse)
    {
        var icon = MenuIcon(glyph);
        if (mirrored)
        {
            // The flip is about the glyph's centre, so the mirrored icon stays in place instead of
            // moving left by its own width.
            icon.RenderTransformOrigin = new Point(0.5, 0.5);
            icon.RenderTransform = new ScaleTransform(-1, 1);
        }

        if (!inUse)
            return icon;
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentFillColorDefaultBrush");
        // The accent bar is 10 by 3 with rounded ends. Its negative bottom margin pushes it just
        // below the glyph, like the mark under an active toolbar tool.
        var line = new Border
        {
            Width = 10,
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, -5)
        };
        line.SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
        return new Grid { Children = { icon, line } };
    }

    private void SetUpTools()
    {
        Wire(SelectTool, () => Tool.Select);
        // The mark and shape toggles read _lastMark and _lastShape when they are clicked, so
        // pressing them brings back the variant used most recently.
        Wire(MarkTool, () => _lastMark);
        Wire(PenTool, () => Tool.Pen);
        Wire(ShapeTool, () => _lastShape);
        Wire(TextTool, () => Tool.Text);
        Wire(NoteTool, () => Tool.Note);
        Wire(EditTextTool, () => Tool.EditText);
        // The small arrow buttons beside each group open the variant picker instead of toggling a
        // tool.
        MarkMenuButton.Click += (_, _) => ShowVariants(MarkMenuButton, Tools.TextMarks);
        ShapeMenuButton.Click += (_, _) => ShowVariants(ShapeMenuButton, Tools.Shapes);
        SelectTool.ToolTip = Tools.Title(Tool.Select);
        PenTool.ToolTip = Tools.Title(Tool.Pen);
        TextTool.ToolTip = Tools.Title(Tool.Text);
        NoteTool.ToolTip = Tools.Title(Tool.Note);
        // Text editing takes its tooltip from a toolbar string rather than from the tool title the
        // other tools use.
        EditTextTool.ToolTip = Strings.Toolbar_EditText;
        SignButton.Click += (_, _) =>
        {
            // The sign menu is rebuilt on every press, so newly saved or removed signatures appear
            // at once.
            var menu = new ContextMenu { PlacementTarget = SignButton, Placement = PlacementMode.Bottom };
            FillSignMenu(menu.Items);
            menu.IsOpen = true;
        };
        OptionsDone.Click += (_, _) =>
        {
            // Done first leaves a drawing tool for Select. When Select is already in use, it
            // clears the selected annotation instead. Either change reaches UpdateTools through
            // EditorChanged, which hides or refreshes the bar.
            if (Editor.Tool != Tool.Select)
            {
                Editor.Tool = Tool.Select;
            }
            else
            {
                Editor.SelectedAnnotation = null;
            }
            _canvas.Focus();
        };
        OptionsDelete.Click += (_, _) =>
        {
            Editor.RemoveSelectedAnnotation();
            _canvas.Focus();
        };

        // Labels are added in the same order as Widths, so the box's SelectedIndex indexes Widths
        // directly.
        foreach (var (label, _) in Widths)
            LineWidthBox.Items.Add(label);
        LineWidthBox.SelectionChanged += (_, _) =>
        {
            // Programmatic updates and a cleared selection (index -1) are ignored. Only a person's
            // choice writes a new line width into the current tool's style.
            if (_updatingOptions || LineWidthBox.SelectedIndex < 0)
                return;
            var width = Widths[LineWidthBox.SelectedIndex].Width;
            ToolStyles.Update(Editor.Tool, style => style with { LineWidth = width });
        };
        // The box shows sizes as points, in the same order as FontSizes, and its index is mapped
        // straight back to that array.
        foreach (var size in FontSizes)
            FontSizeBox.Items.Add($"{size} pt");
        FontSizeBox.SelectionChanged += (_, _) =>
        {
            if (_updatingOptions || FontSizeBox.SelectedIndex < 0)
                return;
            var size = (double)FontSizes[FontSizeBox.SelectedIndex];
            ToolStyles.Update(Editor.Tool, style => style with { FontSize = size });
        };

        // ToolStyles is static, so its event holds this window. The handler is removed on close so
        // a closed window is not kept alive or refreshed.
        ToolStyles.Changed += UpdateTools;
        Closed += (_, _) => ToolStyles.Changed -= UpdateTools;
        UpdateTools();
    }

    private void Wire(ToggleButton button, Func<Tool> tool)
    {
        // Checking a toggle chooses its tool, and unchecking the active one falls back to Select.
        // Both are skipped while UpdateTools sets the toggles itself.
        button.Checked += (_, _) =>
        {
            if (_updatingTools)
                return;
            ChooseTool(tool());
        };
        button.Unchecked += (_, _) =>
        {
            if (!_updatingTools)
                ChooseTool(Tool.Select);
        };
    }

    private void ChooseTool(Tool tool)
    {
        // Any open text box is ended before the tool changes. Then the bar is refreshed and focus
        // returns to the pages, so tool shortcuts and typing go to the canvas.
        _canvas.EndTextBox(true);
        Editor.Tool = tool;
        UpdateTools();
        _canvas.Focus();
    }

    /// <summary>Lets one toolbar button stand for several tools: press it for
    /// the one in use, or open the menu to choose among them.</summary>
    private void ShowVariants(Button button, Tool[] variants)
    {
        // The picker marks the tool now in use, and picking an entry goes through ChooseTool like
        // any other tool change.
        var menu = VariantsMenu(button, variants, Editor.Tool, ChooseTool);
        menu.IsOpen = true;
    }

    /// <summary>The shared picker, so the toolbar and other menus list the same
    /// tools in the same order.</summary>
    internal static ContextMenu VariantsMenu(UIElement button, Tool[] variants, Tool current, Action<Tool> choose)
    {
        // The menu opens below the button it belongs to. Each entry is checkable, and only the
        // current tool's entry starts checked.
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        foreach (var tool in variants)
        {
            var item = new MenuItem
            {
                Header = Tools.Title(tool),
                Icon = MenuIcon(Tools.Glyph(tool)),
                IsCheckable = true,
                IsChecked = current == tool
            };
            item.Click += (_, _) => choose(tool);
            menu.Items.Add(item);
        }

        return menu;
    }

    private static TextBlock MenuIcon(string glyph)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 14 };
        // The font is bound by resource key, so the glyph uses whatever IconFont the theme
        // provides.
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return icon;
    }

    /// <summary>
    /// The three labels take the first three of ToolStyles.LineWidths by position. UpdateTools
    /// matches a style's width back to one of them within 0.01.
    /// </summary>
    private static readonly (string Label, double Width)[] Widths =
    {
        (Strings.Options_Thin, ToolStyles.LineWidths[0]),
        (Strings.Options_Medium, ToolStyles.LineWidths[1]),
        (Strings.Options_Thick, ToolStyles.LineWidths[2])
    };

    private static readonly int[] FontSizes = ToolStyles.FontSizes;

    /// <summary>
    /// These start as Highlight and Rectangle, so the group buttons have a tool to show before any
    /// variant is used. UpdateTools replaces them whenever a mark or shape tool is chosen.
    /// </summary>
    private Tool _lastMark = Tool.Highlight;
    private Tool _lastShape = Tool.Rectangle;
    /// <summary>
    /// Holds exactly the entries HelpMenuOpened last added, so the next opening can remove them and
    /// leave the XAML entries untouched.
    /// </summary>
    private readonly List<Control> _helpExtras = new();

    /// <summary>
    /// These tool controls are enabled and disabled together, according to whether the document is
    /// ready.
    /// </summary>
    private UIElement[] ToolElements =>
        new UIElement[] { SelectTool, MarkGroup, PenTool, ShapeGroup, TextTool, NoteTool, EditTextTool, RedactTool, SignButton };

    private void UpdateTools()
    {
        var tool = Editor.Tool;
        // Remembering the last mark and shape here means every way of choosing a tool, including
        // menus and shortcuts, updates what the group buttons show.
        if (Tools.IsTextMark(tool))
            _lastMark = tool;
        if (Tools.IsShape(tool))
            _lastShape = tool;

        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        foreach (var element in ToolElements)
            element.IsEnabled = ready;

        // While the flag is up, the toggles' Checked and Unchecked handlers do nothing, so writing
        // IsChecked here never chooses a tool.
        _updatingTools = true;
        SelectTool.IsChecked = tool == Tool.Select;
        MarkTool.IsChecked = Tools.IsTextMark(tool);
        MarkTool.Content = Tools.Glyph(_lastMark);
        MarkTool.ToolTip = Tools.Title(_lastMark);
        PenTool.IsChecked = tool == Tool.Pen;
        ShapeTool.IsChecked = Tools.IsShape(tool);
        ShapeTool.Content = Tools.Glyph(_lastShape);
        ShapeTool.ToolTip = Tools.Title(_lastShape);
        TextTool.IsChecked = tool == Tool.Text;
        NoteTool.IsChecked = tool == Tool.Note;
        EditTextTool.IsChecked = tool == Tool.EditText;
        RedactTool.IsChecked = tool == Tool.Redact;
        _updatingTools = false;

        // The bar shows whatever is in effect: the selected annotation itself
        // (so its size and colour can be changed), otherwise the tool.
        _updatingOptions = true;
        try
        {
            // In Select mode with an annotation selected, the bar edits that annotation instead of
            // a tool style.
            if (tool == Tool.Select && Editor.SelectedAnnotation is { } selection)
            {
                OptionsBar.Visibility = Visibility.Visible;
                var annotation = selection.Annotation;
                OptionsGlyph.Text = "\uE73E";
                OptionsTitle.Text = DocumentEditor.Title(annotation);
                // Swatches appear only for annotations that can be recoloured. The ring marks the
                // annotation's markup colour, or black when it has none.
                FillSwatches(DocumentEditor.CanRecolor(annotation) ? annotation.Markup?.Color ?? Rgba.Black : null,
                    color => Editor.RecolorSelectedAnnotation(color), DocumentEditor.CanRecolor(annotation));
                LineWidthBox.Visibility = FontSizeBox.Visibility = Visibility.Collapsed;
                // The hint tells how to edit further: double-click for editable text or for a
                // note, and nothing for any other annotation.
                OptionsHint.Text = annotation.Markup?.Type == Markup.Kind.Text
                    ? Strings.Options_DoubleClickText
                    : annotation.IsNote ? Strings.Options_DoubleClickNote : "";
                OptionsDelete.Visibility = Visibility.Visible;
                // A locked annotation still shows the Delete button, but it is disabled.
                OptionsDelete.IsEnabled = !annotation.IsLocked;
            }
            else if (tool != Tool.Select)
            {
                // With a drawing tool, the bar shows that tool's saved style, and colour, width
                // and font size appear only where the tool uses them.
                var style = ToolStyles.Style(tool);
                OptionsBar.Visibility = Visibility.Visible;
                OptionsGlyph.Text = Tools.Glyph(tool);
                OptionsTitle.Text = Tools.Title(tool);
                FillSwatches(style.Color, color =>
                    ToolStyles.Update(tool, s => s with { Color = color }), Tools.HasColor(tool));
                LineWidthBox.Visibility = Tools.HasLineWidth(tool) ? Visibility.Visible : Visibility.Collapsed;
                // If the style's width is not one of the three listed, FindIndex gives -1 and the
                // box shows no choice.
                LineWidthBox.SelectedIndex = Array.FindIndex(Widths,
                    w => Math.Abs(w.Width - style.LineWidth) < 0.01);
                FontSizeBox.Visibility = Tools.HasFontSize(tool) ? Visibility.Visible : Visibility.Collapsed;
                // The font size is rounded before lookup, so 11.6 selects 12 pt if 12 is listed. A
                // size not in FontSizes gives -1 and an empty box.
                FontSizeBox.SelectedIndex = Array.IndexOf(FontSizes, (int)Math.Round(style.FontSize));
                OptionsHint.Text = Tools.Hint(tool);
                OptionsDelete.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Select with nothing selected has no options to show, so the bar collapses.
                OptionsBar.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            // The flag is lowered even if filling the bar throws, otherwise the width and size
            // boxes would ignore every later choice.
            _updatingOptions = false;
        }

        // The redaction buttons depend on the tool, so they are refreshed whenever the tool state
        // is.
        UpdateRedaction();
    }

    private void FillSwatches(Rgba? selected, Action<Rgba> choose, bool enabled)
    {
        // The swatches are rebuilt on every refresh, so the ring always marks the colour now in
        // effect.
        Swatches.Children.Clear();
        Swatches.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        foreach (var color in Palette.All)
        {
            // Only the red, green and blue bytes are drawn; the colour's fourth component is
            // ignored for the dot.
            var (red, green, blue, _) = color.Bytes;
            var chosen = Palette.Matches(color, selected);
            var grid = new Grid { Width = 22, Height = 22 };
            // The outer ring spans the full 22 pixels and gets a 2-pixel accent stroke only for
            // the chosen colour, drawn around the 16-pixel dot.
            var ring = new Ellipse
            {
                StrokeThickness = chosen ? 2 : 0
            };
            ring.SetResourceReference(Shape.StrokeProperty, "AccentFillColorDefaultBrush");
            grid.Children.Add(ring);
            // The faint grey outline keeps a dot visible even when its colour is close to the
            // background.
            grid.Children.Add(new Ellipse
            {
                Width = 16,
                Height = 16,
                Fill = new SolidColorBrush(Color.FromRgb((byte)red, (byte)green, (byte)blue)),
                Stroke = new SolidColorBrush(Color.FromArgb(46, 128, 128, 128)),
                StrokeThickness = 1
            });
            // The swatch is not focusable, so clicking it leaves keyboard focus where it was.
            var swatch = new Button
            {
                Content = grid,
                Padding = new Thickness(0),
                Margin = new Thickness(1, 0, 1, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false,
                ToolTip = Tools.ColorName(color)
            };
            // The colour is only drawn, so a screen reader needs its name.
            AutomationProperties.SetName(swatch, Tools.ColorName(color));
            // After the colour is applied, the bar is refreshed so the ring moves to the new
            // colour, and focus returns to the pages.
            swatch.Click += (_, _) =>
            {
                choose(color);
                UpdateTools();
                _canvas.Focus();
            };
            Swatches.Children.Add(swatch);
        }
    }

    /// <summary>
    /// Uses the signatures saved so far and this window's actions. Removal goes straight to the
    /// store, and Manage opens the signatures section of the settings.
    /// </summary>
    private void FillSignMenu(ItemCollection items) =>
        FillSignMenu(items, SignatureStore.All, Editor.State == DocumentEditor.EditorState.Ready,
            Editor.CanSignWithCertificate, Place, NewSignature, BeginCertificateSigning,
            SignatureStore.Remove,
            manage: () => SettingsWindow.ShowSingle(SettingsWindow.Section.Signatures));

    /// <summary>
    /// The sign button's menu, shared by the toolbar button and the Tools menu
    /// so the two cannot drift apart: drawing or typing a signature or
    /// initials (each offered once there is one to use again), using one that is
    /// saved, signing with a certificate — and removing a saved one, which
    /// belongs next to the rest rather than somewhere only the settings know.
    /// </summary>
    internal static void FillSignMenu(
        ItemCollection items,
        IReadOnlyList<Signature> saved,
        bool ready,
        bool canSignWithCertificate,
        Action<Signature> place,
        Action<Signature.Kind> create,
        Action signWithCertificate,
        Action<Signature> remove,
        Action? manage = null)
    {
        // The collection is cleared first, so a reused menu is rebuilt rather than appended to.
        items.Clear();

        void Section(Signature.Kind kind, string title)
        {
            // A section appears only when saved signatures of its kind exist. It gets a disabled
            // header, one thumbnail item per signature and a closing separator.
            var kept = saved.Where(signature => signature.Type == kind).ToList();
            if (kept.Count == 0)
                return;
            items.Add(new MenuItem { Header = title, IsEnabled = false });
            foreach (var signature in kept)
            {
                var item = new MenuItem
                {
                    Header = new Image
                    {
                        Source = signature.Thumbnail(140, 38),
                        Width = 140,
                        Height = 38
                    },
                    IsEnabled = ready,
                    ToolTip = signature.Created.ToString("d")
                };
                // The picture is the whole item, so name it for a screen reader.
                AutomationProperties.SetName(item, $"{title} {signature.Created:d}");
                item.Click += (_, _) => place(signature);
                items.Add(item);
            }

            items.Add(new Separator());
        }

        Section(Signature.Kind.Signature, Strings.Sign_Signatures);
        Section(Signature.Kind.Initials, Strings.Sign_Initials);
        // New signature and new initials are always listed and enabled on a ready document,
        // whether or not any are saved.
        var newSignature = new MenuItem { Header = Strings.Sign_NewSignature, IsEnabled = ready };
        newSignature.Click += (_, _) => create(Signature.Kind.Signature);
        items.Add(newSignature);
        var newInitials = new MenuItem { Header = Strings.Sign_NewInitials, IsEnabled = ready };
        newInitials.Click += (_, _) => create(Signature.Kind.Initials);
        items.Add(newInitials);
        items.Add(new Separator());
        var certificate = new MenuItem
        {
            Header = Strings.Sign_WithCertificate,
            Icon = MenuIcon("\uEB95"),
            IsEnabled = canSignWithCertificate
        };
        certificate.Click += (_, _) => signWithCertificate();
        items.Add(certificate);

        // The remove submenu lists every saved signature of both kinds, and these items stay
        // enabled even when the document is not ready.
        if (saved.Count > 0)
        {
            var removeMenu = new MenuItem { Header = Strings.Sign_Remove };
            foreach (var signature in saved)
            {
                var image = new Image { Source = signature.Thumbnail(110, 30), Width = 110, Height = 30 };
                var item = new MenuItem { Header = image };
                // The picture names nothing for a reader, so say what it is and
                // when it dates from.
                AutomationProperties.SetName(item,
                    $"{Strings.Sign_Remove} {signature.Created:d}");
                item.Click += (_, _) => remove(signature);
                removeMenu.Items.Add(item);
            }

            items.Add(new Separator());
            items.Add(removeMenu);
        }

        // The manage entry is optional, so callers that have no settings to open can leave it out.
        if (manage is not null)
        {
            var open = new MenuItem { Header = Strings.Sign_Manage };
            open.Click += (_, _) => manage();
            items.Add(new Separator());
            items.Add(open);
        }
    }

    private void NewSignature(Signature.Kind kind)
    {
        // A signature just drawn or typed is placed at once. A cancelled pad returns null and
        // nothing happens.
        var made = SignaturePadWindow.Ask(this, kind);
        if (made is not null)
            Place(made);
    }

    private void Place(Signature signature)
    {
        _canvas.EndTextBox(true);
        // Setting Placement hands the signature to the editor for placing; any open text box is
        // ended first and focus goes to the pages.
        Editor.Placement = signature;
        _canvas.Focus();
    }

    /// <summary>The Tools menu mirrors the bar, so the menu and the shortcuts
    /// are enough to use the editor without scanning the toolbar.</summary>
    private void ToolsMenuOpened(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt only when it opens itself, so hovering a submenu does not tear it
        // down.
        if (!OpenedItself(sender, e)) return;
        ToolsMenu.Items.Clear();
        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        foreach (var tool in Tools.All)
        {
            var item = new MenuItem
            {
                Header = Tools.Title(tool),
                IsCheckable = true,
                IsChecked = Editor.Tool == tool,
                IsEnabled = ready,
                InputGestureText = tool == Tool.EditText ? "Ctrl+Shift+E" : null
            };
            item.Click += (_, _) => ChooseTool(tool);
            ToolsMenu.Items.Add(item);
            // A separator follows each of these tools, splitting the list from Tools.All into
            // groups.
            switch (tool)
            {
                case Tool.Select or Tool.Strikeout or Tool.Pen or Tool.Arrow or Tool.Note:
                    ToolsMenu.Items.Add(new Separator());
                    break;
            }
        }
        ToolsMenu.Items.Add(new Separator());
        var signMenu = new MenuItem { Header = Strings.Sign_Menu, IsEnabled = ready };
        // The sign submenu is filled now, when the Tools menu opens, with the same builder as the
        // toolbar's sign button.
        FillSignMenu(signMenu.Items);
        ToolsMenu.Items.Add(signMenu);
        ToolsMenu.Items.Add(new Separator());
        // Recognition is offered only when the editor allows it, as for the scan bar's button.
        var recognize = new MenuItem { Header = Strings.Tools_RecognizeText, IsEnabled = Editor.CanRecognizeText };
        recognize.Click += (_, _) => Editor.RecognizeText();
        ToolsMenu.Items.Add(recognize);
        ToolsMenu.Items.Add(new Separator());
        var highlightSelection = new MenuItem
        {
            Header = Strings.Tools_HighlightSelection,
            InputGestureText = "Ctrl+Shift+H",
            IsEnabled = Editor.TextSelection != null
        };
        highlightSelection.Click += (_, _) => Editor.MarkSelectedText(Markup.Kind.Highlight);
        ToolsMenu.Items.Add(highlightSelection);
        var deleteAnnotation = new MenuItem
        {
            Header = Strings.Tools_DeleteAnnotation,
            InputGestureText = "Delete",
            IsEnabled = Editor.SelectedAnnotation?.Annotation is { } annotation && !annotation.IsLocked
        };
        deleteAnnotation.Click += (_, _) => Editor.RemoveSelectedAnnotation();
        ToolsMenu.Items.Add(deleteAnnotation);
        // The redaction actions end the menu with their own separator.
        AddRedactionMenuItems(ToolsMenu.Items);
    }

    // ---------------------------------------------------------------------

    public DocumentEditor Editor { get; }
    /// <summary>
    /// FilePath is null for a document that was never saved. SaveAs sets it and also changes
    /// DisplayName, which the title, dialogs and extract names use.
    /// </summary>
    public string? FilePath { get; private set; }
    public string DisplayName { get; private set; }

    /// <summary>
    /// One renderer serves both the canvas and the sidebar. It is disposed when the window closes.
    /// </summary>
    private readonly PageRenderer _renderer;
    private readonly PagesCanvas _canvas;

    public DocumentWindow(DocumentEditor editor, string? path, string displayName)
    {
        // InitializeComponent must run first, because everything below uses the named XAML
        // elements. The title bar reports its caption width so the top bar row can leave room for
        // it.
        InitializeComponent();
        WindowFit.Attach(this);
        IconHost.Child = AppIcons.TitleBarImage();
        TitleBar.Attach(this, Root, BarLead, width => TopBarRow.CaptionWidth = width);
        Editor = editor;
        FilePath = path;
        DisplayName = displayName;

        // The renderer is tied to this window's dispatcher, and the canvas opens at the zoom
        // chosen in preferences.
        _renderer = new PageRenderer(Dispatcher);
        _canvas = new PagesCanvas(editor, _renderer, Preferences.Shared.OpenZoom);
        Scroller.Content = _canvas;

        // Sidebar events are routed: activating a page scrolls the canvas to it, moves go to the
        // editor, and dropped files are inserted at the drop position.
        Sidebar.Attach(editor, _renderer);
        Sidebar.PageActivated += page => _canvas.ShowPage(page);
        Sidebar.PagesMoved += (pages, index) => Editor.Move(pages, index);
        Sidebar.FilesDropped += (files, index) => InsertFiles(files, index);
        Sidebar.ContextMenu = PageContextMenu();
        Sidebar.PreviewKeyDown += SidebarKeyDown;
        // Sidebar visibility and width are restored from preferences. The width is saved again
        // when a splitter drag ends, not on every move.
        SidebarToggle.IsChecked = Preferences.Shared.ShowSidebar;
        SidebarColumn.Width = new GridLength(Preferences.Shared.SidebarWidth);
        ApplySidebar();
        Splitter.DragCompleted += (_, _) => Preferences.Shared.SidebarWidth = SidebarColumn.ActualWidth;

        // Match case is restored, and RunSearch reads the preference when a search runs.
        MatchCase.IsChecked = Preferences.Shared.MatchCase;

        editor.PropertyChanged += EditorChanged;
        editor.Search.PropertyChanged += (_, _) => UpdateSearch();
        editor.EditedChanged += UpdateTitle;
        editor.ErrorRaised += (message, detail) => MessageDialog.Show(this, message, detail, MessageBoxImage.Warning);
        _canvas.ZoomChanged += UpdateZoomBox;
        SetUpZoomBox();
        // SetUpTools must run before SetUpRedaction: its UpdateTools call reaches UpdateRedaction
        // while the redaction buttons are still null, which that method tolerates.
        SetUpTools();
        SetUpToolbar();
        SetUpSigning();
        SetUpRecognition();
        SetUpRedaction();

        PageBox.KeyDown += PageBoxKeyDown;
        PageBox.GotKeyboardFocus += (_, _) => PageBox.SelectAll();
        SearchBox.KeyDown += SearchBoxKeyDown;
        // The Search hint overlays the box only while it is empty. Every change restarts the
        // search delay rather than searching at once.
        SearchBox.TextChanged += (_, _) =>
        {
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SearchTextChanged();
        };

        // The preview event sees keys before the focused control does, so window shortcuts work
        // from anywhere in the window.
        PreviewKeyDown += WindowPreviewKeyDown;
        Drop += WindowDrop;
        // The copy cursor is offered only for files, and only when no inner element such as the
        // sidebar already handled the drag.
        DragOver += (_, e) => { if (!e.Handled) e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };

        Loaded += (_, _) =>
        {
            _canvas.Focus();
            // Only the canvas knows where a page sits, so a sideways wheel has to
            // come through here and be handed down.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessage);
        };
        // Closing can be cancelled by the save question. Closed then disposes the renderer and the
        // editor, because the window owns both.
        Closing += AskBeforeClosing;
        Closed += (_, _) =>
        {
            _renderer.Dispose();
            Editor.Dispose();
        };
        AppWindows.Track(this);

        // The first refresh draws the title, page box, lock state and search state before any
        // editor event has fired.
        UpdateTitle();
        UpdatePageBox();
        UpdateState();
        UpdateSearch();
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // State and WrongPassword change what is enabled, so both the lock view and the tool
            // controls are refreshed.
            case nameof(DocumentEditor.CurrentPage) or nameof(DocumentEditor.PageCount):
                UpdatePageBox();
                break;
            case nameof(DocumentEditor.State) or nameof(DocumentEditor.WrongPassword):
                UpdateState();
                UpdateTools();
                break;
            case nameof(DocumentEditor.Tool) or nameof(DocumentEditor.SelectedAnnotation):
                UpdateTools();
                break;
        }
    }

    private void UpdateTitle()
    {
        // The title format depends on whether there are unsaved edits, and both formats take the
        // display name.
        Title = string.Format(Editor.IsEdited ? Strings.App_WindowTitleEdited : Strings.App_WindowTitle, DisplayName);
    }

    private void UpdatePageBox()
    {
        // While the box has focus it is not overwritten, so typing a page number is not disturbed.
        // It shows a 1-based number, for example 1 for CurrentPage 0, and is empty when there are
        // no pages.
        if (!PageBox.IsKeyboardFocused)
            PageBox.Text = Editor.PageCount == 0 ? "" : (Editor.CurrentPage + 1).ToString(CultureInfo.CurrentCulture);
        PageOf.Text = string.Format(Strings.Toolbar_PageOf, Editor.PageCount);
    }

    private void UpdateState()
    {
        // A locked document shows the password panel and disables the page, zoom, search, rotate,
        // print and sidebar controls until it is unlocked.
        var locked = Editor.State == DocumentEditor.EditorState.Locked;
        PasswordPanel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        PasswordPrompt.Text = string.Format(Strings.Password_Prompt, DisplayName);
        PasswordWrong.Visibility = Editor.WrongPassword ? Visibility.Visible : Visibility.Collapsed;
        PagesMenu.IsEnabled = !locked;
        foreach (UIElement element in new UIElement[] { PageBox, ZoomBox, SearchBox, RotateLeftButton, RotateRightButton, PrintButton, SidebarToggle })
            element.IsEnabled = !locked;

        // Focus is posted at Input priority because the password panel has only just been made
        // visible. An unlocked document sends focus to the pages instead.
        if (locked)
            Dispatcher.BeginInvoke(() => PasswordInput.Focus(), DispatcherPriority.Input);
        else
            _canvas.Focus();
        UpdatePageBox();
    }

    private void PasswordOpenClicked(object sender, RoutedEventArgs e)
    {
        // After a successful unlock the sidebar is attached again, so it picks up the pages of the
        // now-open document.
        if (Editor.Unlock(PasswordInput.Password))
        {
            PasswordInput.Clear();
            Sidebar.Attach(Editor, _renderer);
        }
        else
        {
            // A wrong password stays selected for retyping. UpdateState then shows the
            // wrong-password line from the editor's flag.
            PasswordInput.SelectAll();
            PasswordInput.Focus();
        }
        UpdateState();
    }

    private void WindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations and F10 arrive as Key.System; the real key is SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // typing is true when a text box, password box or combo box has focus. Undo, redo,
        // text-editing toggle and first or last page are then left to that control.
        var typing = Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox;
        var ready = Editor.State == DocumentEditor.EditorState.Ready;

        // Arms are tried in order. Commands without a ready guard, such as new, open, save, close,
        // settings and help, also work on a locked document. Ctrl+Shift+Z is a second redo.
        Action? command = (modifiers, key) switch
        {
            (ModifierKeys.Control, Key.N) => DocumentOpener.NewBlank,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.N) => () => DocumentOpener.NewFromClipboard(this),
            (ModifierKeys.Control, Key.O) => () => DocumentOpener.OpenWithDialog(this),
            (ModifierKeys.Control, Key.S) => () => Save(),
            (ModifierKeys.Control | ModifierKeys.Shift, Key.S) => () => SaveAs(),
            (ModifierKeys.Control, Key.P) when ready => Print,
            (ModifierKeys.Control, Key.W) => Close,
            (ModifierKeys.Control, Key.OemComma) => () =>
                SettingsWindow.ShowSingle(),
            (ModifierKeys.None, Key.F1) => () => HelpWindow.ShowSingle(),
            (ModifierKeys.Control, Key.F) when ready => FocusSearch,
            (ModifierKeys.None, Key.F3) when ready => Editor.Search.Next,
            (ModifierKeys.Shift, Key.F3) when ready => Editor.Search.Previous,
            (ModifierKeys.Control, Key.G) when ready => FocusPageBox,
            (ModifierKeys.Control, Key.D1 or Key.NumPad1) when ready => _canvas.ActualSize,
            (ModifierKeys.Control, Key.D2 or Key.NumPad2) when ready => _canvas.FitWidth,
            (ModifierKeys.Control, Key.D0 or Key.NumPad0) when ready => _canvas.FitPage,
            (ModifierKeys.Control, Key.OemPlus or Key.Add) when ready => _canvas.ZoomIn,
            (ModifierKeys.Control, Key.OemMinus or Key.Subtract) when ready => _canvas.ZoomOut,
            (ModifierKeys.Control, Key.L) when ready => () => Editor.Rotate(Editor.TargetPages, -1),
            (ModifierKeys.Control, Key.R) when ready => () => Editor.Rotate(Editor.TargetPages, 1),
            (ModifierKeys.Control | ModifierKeys.Shift, Key.H) when ready && Editor.TextSelection is not null
                => () => Editor.MarkSelectedText(Markup.Kind.Highlight),
            (ModifierKeys.Control | ModifierKeys.Shift, Key.E) when ready && !typing
                => () => ChooseTool(Editor.Tool == Tool.EditText ? Tool.Select : Tool.EditText),
            (ModifierKeys.Control, Key.Z) when ready && !typing => Editor.Undo,
            (ModifierKeys.Control, Key.Y) when ready && !typing => Editor.Redo,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.Z) when ready && !typing => Editor.Redo,
            (ModifierKeys.Control, Key.Home) when ready && !typing => () => Editor.ShowPage(0),
            (ModifierKeys.Control, Key.End) when ready && !typing => () => Editor.ShowPage(Editor.PageCount - 1),
            _ => null
        };

        // Ctrl+A / Ctrl+C go to the page unless a form field or the sidebar
        // has the keys.
        if (command == null && !typing && ready && modifiers == ModifierKeys.Control
            && !Sidebar.IsKeyboardFocusWithin)
        {
            // Copy and select-all act on the page only when no form field holds keyboard focus
            // (the form has no focused page), and the sidebar does not have focus.
            if (key == Key.C && Editor.Pdf.Form?.FocusedPage is null)
                command = () => _canvas.CopySelection();
            else if (key == Key.A && Editor.Pdf.Form?.FocusedPage is null)
                command = () => Editor.SelectAllText(Editor.CurrentPage);
        }

        // Keys with no command are not handled, so they reach the focused control as usual.
        if (command == null) return;
        e.Handled = true;
        command();
    }

    private void SidebarKeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Delete on a ready document deletes pages from the sidebar, and it acts on
        // the editor's target pages.
        if (e.Key == Key.Delete
            && Keyboard.Modifiers == ModifierKeys.None
            && Editor.State == DocumentEditor.EditorState.Ready)
        {
            Editor.Delete(Editor.TargetPages);
            e.Handled = true;
        }
    }

    // Sideways wheel input arrives only as a window message, never as WPF mouse
    // input, so it is taken here and handed to the canvas when the pointer is over it.
    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int MOUSEHWHEEL = 0x020E;
        // The message is taken only while the pointer is over the canvas; elsewhere it goes on to
        // normal handling.
        if (message == MOUSEHWHEEL && _canvas.IsMouseOver)
        {
            // The high word of wParam is the signed wheel delta, so the short cast keeps the sign.
            // A high word of 0x0078 gives 120, and 0xFF88 gives -120.
            var high = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
            _canvas.HorizontalWheel(high);
            handled = true;
        }

        // Returning 0 with handled set tells WPF the message was consumed.
        return 0;
    }

    // ------------------------------------------------------------------ toolbar

    private void FocusPageBox()
    {
        // Selecting all lets a typed number replace the current one.
        PageBox.Focus();
        PageBox.SelectAll();
    }

    private void PageBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The text is parsed with the current culture and clamped to 1 through PageCount
            // before conversion to a 0-based index. In a 12-page file, 999 opens index 11 and 0
            // opens index 0. The Max keeps the clamp range valid when there are no pages.
            if (int.TryParse(PageBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var page))
                Editor.ShowPage(Math.Clamp(page, 1, Math.Max(Editor.PageCount, 1)) - 1);
            // Focus leaves the box before UpdatePageBox runs, because that method skips a focused
            // box. Text that did not parse is therefore replaced by the real page number.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape abandons the typed number the same way, restoring the current page once focus
            // has left.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
    }

    // ------------------------------------------------------------------ zoom

    private static readonly double[] ZoomSteps = { 0.50, 0.75, 1.00, 1.25, 1.50, 2.00, 3.00, 4.00 };
    /// <summary>
    /// Raised while UpdateZoomBox writes the box, so the SelectionChanged handler does not act on a
    /// programmatic change.
    /// </summary>
    private bool _updatingZoomBox;

    private void SetUpZoomBox()
    {
        ZoomBox.Items.Add(Strings.Zoom_FitWidth);
        ZoomBox.Items.Add(Strings.Zoom_FitPage);
        foreach (var step in ZoomSteps)
            ZoomBox.Items.Add(Percent(step));
        ZoomBox.SelectionChanged += (_, _) =>
        {
            if (_updatingZoomBox || ZoomBox.SelectedIndex < 0)
                return;
            switch (ZoomBox.SelectedIndex)
            {
                case 0: _canvas.FitWidth(); break;
                case 1: _canvas.FitPage(); break;
                // Indexes 0 and 1 are the fit entries, and any other maps to ZoomSteps[index - 2];
                // for example, index 4 gives 1.00.
                default: _canvas.SetZoomFactor(ZoomSteps[ZoomBox.SelectedIndex - 2]); break;
            }
            _canvas.Focus();
        };
        ZoomBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            // Typed input has the percent sign removed and is parsed in the current culture. Only
            // positive values are used: "150%" becomes 1.5, while "0" and text that does not parse
            // are ignored.
            if (double.TryParse(ZoomBox.Text.Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var percent) && percent > 0)
                _canvas.SetZoomFactor(percent / 100);
            // The box is then rewritten from the canvas zoom, so rejected input is replaced by the
            // zoom actually in effect.
            UpdateZoomBox();
            _canvas.Focus();
            e.Handled = true;
        };
        UpdateZoomBox();
    }

    /// <summary>
    /// Converts a factor to a whole percentage in the current culture; 0.75 gives 75% and 1.234
    /// gives 123%.
    /// </summary>
    private static string Percent(double factor) => (factor * 100).ToString("0", CultureInfo.CurrentCulture) + "%";

    private void UpdateZoomBox()
    {
        _updatingZoomBox = true;
        // No item stays selected, so the text can show the exact zoom, including values between
        // the listed steps.
        ZoomBox.SelectedIndex = -1;
        ZoomBox.Text = Percent(_canvas.Zoom);
        _updatingZoomBox = false;
    }

    // ------------------------------------------------------------------ search

    private void FocusSearch()
    {
        // Selecting the whole query lets a new search replace it with one keystroke.
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    // Without a pause, searching a long document means starting one every
    // keystroke.
    private DispatcherTimer? _searchDelay;

    private void SearchTextChanged()
    {
        // The timer is created once and restarted on each keystroke. Typing "abc" quickly runs one
        // search 250 ms after the c.
        _searchDelay ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Input, (_, _) =>
        {
            _searchDelay!.Stop();
            RunSearch();
        }, Dispatcher);
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    // Also called directly (Return) so nothing is waited for when the answer
    // is now.
    private void RunSearch()
    {
        // The pending delay is stopped so a direct call does not search a second time. An
        // unchanged query returns early, and an empty box clears the results instead of searching.
        _searchDelay?.Stop();
        if (SearchBox.Text == Editor.Search.Query)
            return;
        if (SearchBox.Text.Length == 0)
            Editor.Search.Clear();
        else
            Editor.Search.Run(SearchBox.Text, Preferences.Shared.MatchCase);
    }

    private void SearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter on new text searches at once. On the query already searched, it moves to the
            // next hit, or to the previous one with Shift.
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
            // Escape empties both the box and the results and returns focus to the pages.
            SearchBox.Clear();
            Editor.Search.Clear();
            _canvas.Focus();
            e.Handled = true;
        }
    }

    private void UpdateSearch()
    {
        SearchSummary.Text = Editor.Search.Summary ?? "";
        // The field is icon | text at left with the summary at right; the text
        // must not run under either.
        SearchSummary.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The right padding is the summary's measured width plus its 10-pixel margin plus 30. A
        // summary 60 wide gives 100, and no summary leaves 8. The left 30 clears the search icon.
        SearchBox.Padding = new Thickness(30, 0, SearchSummary.Text.Length == 0 ? 8 : SearchSummary.DesiredSize.Width + 10 + 30, 0);
        // Previous and next are enabled only when the last search found something.
        var any = Editor.Search.Hits.Count > 0;
        SearchPrevious.IsEnabled = any;
        SearchNext.IsEnabled = any;
    }

    private void MatchCaseClicked(object sender, RoutedEventArgs e)
    {
        // The choice is saved, and a search already run is repeated at once with the new case
        // rule.
        Preferences.Shared.MatchCase = MatchCase.IsChecked == true;
        if (Editor.Search.Query.Length > 0)
            Editor.Search.Run(Editor.Search.Query, Preferences.Shared.MatchCase);
    }

    // ------------------------------------------------------------------ sidebar

    private void ApplySidebar()
    {
        var visible = SidebarToggle.IsChecked == true;
        Sidebar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Splitter.Visibility = Sidebar.Visibility;
        // A hidden sidebar gets a zero-width column, so the pages take the space. Showing it again
        // restores the width saved in preferences, and the View menu check mirrors the toggle.
        SidebarColumn.Width = visible ? new GridLength(Preferences.Shared.SidebarWidth) : new GridLength(0);
        SidebarItem.IsChecked = visible;
    }

    private void SidebarToggleClicked(object sender, RoutedEventArgs e)
    {
        Preferences.Shared.ShowSidebar = SidebarToggle.IsChecked == true;
        ApplySidebar();
    }

    private void SidebarItemClicked(object sender, RoutedEventArgs e)
    {
        // The menu item copies its check to the toolbar toggle, then shares the toggle's handler,
        // so both stay in step and the preference is saved once.
        SidebarToggle.IsChecked = SidebarItem.IsChecked;
        SidebarToggleClicked(sender, e);
    }

    /// <summary>
    /// Submenus forward their own Opened event, which would rebuild the parent
    /// menu on every hover — fine before there was something in it to keep,
    /// fatal once there is. A parent is opening when the event came from it.
    /// </summary>
    internal static bool OpenedItself(object sender, RoutedEventArgs e) => ReferenceEquals(e.OriginalSource, sender);

    private void FileMenuOpened(object sender, RoutedEventArgs e)
    {
        if (!OpenedItself(sender, e)) return;
        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        // Print, flatten and reduce need a ready document, and Show in Explorer needs a saved
        // path.
        PrintItem.IsEnabled = FlattenItem.IsEnabled = ReduceItem.IsEnabled = ready;
        ShowInExplorerItem.IsEnabled = FilePath != null;
        RecentMenu.Items.Clear();
        // The recent list is rebuilt on each opening with at most 12 entries. Each shows the file
        // name without its extension and has the full path as tooltip.
        foreach (var path in RecentDocuments.Paths.Take(12))
        {
            var item = new MenuItem { Header = Path.GetFileNameWithoutExtension(path), ToolTip = path };
            item.Click += (_, _) => DocumentOpener.Open(new[] { path });
            RecentMenu.Items.Add(item);
        }
        if (RecentMenu.Items.Count > 0)
            RecentMenu.Items.Add(new Separator());
        // Clear is always listed but disabled when there is nothing to clear.
        var clear = new MenuItem { Header = Strings.File_ClearRecent, IsEnabled = RecentDocuments.Paths.Count > 0 };
        clear.Click += (_, _) => RecentDocuments.Clear();
        RecentMenu.Items.Add(clear);
    }

    private void EditMenuOpened(object sender, RoutedEventArgs e)
    {
        if (!OpenedItself(sender, e)) return;
        // Undo and Redo name the action when the editor supplies a name, and fall back to the
        // plain word otherwise.
        UndoItem.Header = Editor.UndoName is { } undo ? string.Format(Strings.Edit_UndoAction, undo) : Strings.Edit_Undo;
        UndoItem.IsEnabled = Editor.CanUndo;
        RedoItem.Header = Editor.RedoName is { } redo ? string.Format(Strings.Edit_RedoAction, redo) : Strings.Edit_Redo;
        RedoItem.IsEnabled = Editor.CanRedo;
        CopyItem.IsEnabled = Editor.TextSelection != null;
        // Find next and previous depend on hits from the last search, like the toolbar's arrows.
        FindNextItem.IsEnabled = FindPreviousItem.IsEnabled = Editor.Search.Hits.Count > 0;
    }

    private void PagesMenuOpened(object sender, RoutedEventArgs e)
    {
        if (!OpenedItself(sender, e)) return;
        FillPageCommands(PagesMenu.Items, withShortcuts: true);
    }

    /// <summary>
    /// The page commands shared by the Pages menu and the sidebar's context
    /// menu: rotation, insert, duplicate, extract, delete.
    /// </summary>
    private void FillPageCommands(ItemCollection items, bool withShortcuts)
    {
        FillPageCommands(items, withShortcuts, Editor,
            insertBefore => InsertFromFile(insertBefore), ExtractPages);
    }

    internal static void FillPageCommands(ItemCollection items, bool withShortcuts,
        DocumentEditor editor, Action<int> insertFromFile, Action<int[]> extractPages)
    {
        items.Clear();
        var target = editor.TargetPages;
        // Every command needs at least one target page on a ready document.
        var ready = target.Length > 0 && editor.State == DocumentEditor.EditorState.Ready;
        // Inserts go one past the highest target page, or one past the current page when there is
        // no target. For targets 2 and 5 the insert index is 6.
        var after = (target.Length > 0 ? target.Max() : editor.CurrentPage) + 1;

        void Command(string header, string? gesture, bool enabled, Action action)
        {
            var item = new MenuItem { Header = header, InputGestureText = withShortcuts ? gesture : null, IsEnabled = enabled };
            item.Click += (_, _) => action();
            items.Add(item);
        }

        // The actions read editor.TargetPages again when clicked, rather than using the snapshot
        // taken when the menu opened.
        Command(Strings.Pages_RotateLeft, "Ctrl+L", ready, () => editor.Rotate(editor.TargetPages, -1));
        Command(Strings.Pages_RotateRight, "Ctrl+R", ready, () => editor.Rotate(editor.TargetPages, 1));
        items.Add(new Separator());
        Command(Strings.Pages_InsertBlank, null, ready, () => editor.InsertBlankPage(after));
        Command(Strings.Pages_InsertFromFile, null, ready, () => insertFromFile(after));
        Command(Strings.Pages_Duplicate, null, ready, () => editor.Duplicate(editor.TargetPages));
        Command(Strings.Pages_Extract, null, ready, () => extractPages(editor.TargetPages));
        items.Add(new Separator());
        // Delete is disabled when the targets cover every page, so a document always keeps at
        // least one page. With 4 pages all targeted, it is greyed out.
        Command(Strings.Pages_Delete, "Delete", ready && target.Length < editor.PageCount, () => editor.Delete(editor.TargetPages));
    }

    private ContextMenu PageContextMenu()
    {
        var menu = new ContextMenu();
        // The sidebar's context menu is refilled each time it opens, so its enabled states follow
        // the current selection.
        menu.Opened += (_, _) => FillPageCommands(menu.Items, withShortcuts: true);
        return menu;
    }

    private void NewClicked(object sender, RoutedEventArgs e) => DocumentOpener.NewBlank();
    private void NewFromClipboardClicked(object sender, RoutedEventArgs e) => DocumentOpener.NewFromClipboard(this);
    private void NewFromPicturesClicked(object sender, RoutedEventArgs e) => DocumentOpener.NewFromPicturesWithDialog(this);
    private void CombineClicked(object sender, RoutedEventArgs e) => DocumentOpener.CombineWithDialog(this);
    private void OpenClicked(object sender, RoutedEventArgs e) => DocumentOpener.OpenWithDialog(this);
    private void SaveClicked(object sender, RoutedEventArgs e) => Save();
    private void SaveAsClicked(object sender, RoutedEventArgs e) => SaveAs();
    private void PrintClicked(object sender, RoutedEventArgs e) => Print();
    /// <summary>
    /// Close goes through CloseSafely, so the Closing handler still asks about unsaved edits.
    /// </summary>
    private void CloseClicked(object sender, RoutedEventArgs e) => WindowClosing.CloseSafely(this);
    private void ExitClicked(object sender, RoutedEventArgs e) => AppWindows.QuitAsync(true);
    private void UndoClicked(object sender, RoutedEventArgs e) => Editor.Undo();
    private void RedoClicked(object sender, RoutedEventArgs e) => Editor.Redo();
    private void CopyClicked(object sender, RoutedEventArgs e) => _canvas.CopySelection();
    private void SelectAllClicked(object sender, RoutedEventArgs e) => Editor.SelectAllText(Editor.CurrentPage);
    private void FindClicked(object sender, RoutedEventArgs e) => FocusSearch();
    private void FindNextClicked(object sender, RoutedEventArgs e) => Editor.Search.Next();
    private void FindPreviousClicked(object sender, RoutedEventArgs e) => Editor.Search.Previous();
    private void ActualSizeClicked(object sender, RoutedEventArgs e) => _canvas.ActualSize();
    private void FitWidthClicked(object sender, RoutedEventArgs e) => _canvas.FitWidth();
    private void FitPageClicked(object sender, RoutedEventArgs e) => _canvas.FitPage();
    private void ZoomInClicked(object sender, RoutedEventArgs e) => _canvas.ZoomIn();
    private void ZoomOutClicked(object sender, RoutedEventArgs e) => _canvas.ZoomOut();
    private void PreviousPageClicked(object sender, RoutedEventArgs e) => Editor.ShowPage(Editor.CurrentPage - 1);
    private void NextPageClicked(object sender, RoutedEventArgs e) => Editor.ShowPage(Editor.CurrentPage + 1);
    private void FirstPageClicked(object sender, RoutedEventArgs e) => Editor.ShowPage(0);
    private void LastPageClicked(object sender, RoutedEventArgs e) => Editor.ShowPage(Editor.PageCount - 1);
    private void GoToPageClicked(object sender, RoutedEventArgs e) => FocusPageBox();
    private void RotateLeftClicked(object sender, RoutedEventArgs e) => Editor.Rotate(Editor.TargetPages, -1);
    private void RotateRightClicked(object sender, RoutedEventArgs e) => Editor.Rotate(Editor.TargetPages, 1);
    private void SampleClicked(object sender, RoutedEventArgs e) => SampleDocument.Open();
    private void SupportClicked(object sender, RoutedEventArgs e) => LinkOpener.Open(new Uri("mailto:support@pdf-editor.example?subject=BelsaRel%20PDF%20for%20Windows"));
    private void AboutClicked(object sender, RoutedEventArgs e) => AboutWindow.ShowSingle(this);

    private void HelpMenuOpened(object sender, RoutedEventArgs e)
    {
        if (!OpenedItself(sender, e)) return;
        // Only the entries added last time are removed; the XAML entries stay in place and the
        // extras are appended after them.
        foreach (var added in _helpExtras)
            HelpMenu.Items.Remove(added);
        _helpExtras.Clear();
        _helpExtras.AddRange(HelpExtras(Preferences.Shared.ReviewSent, () => ObreVia.Direct.DirectApp.CheckForUpdates(this),
            () => ObreVia.Direct.ReviewWindow.ShowSingle(), ObreVia.Direct.DirectApp.SuggestFeature,
            ObreVia.Direct.DirectApp.MenuItems()));
        foreach (var added in _helpExtras)
            HelpMenu.Items.Add(added);
    }

    /// <summary>The Help menu's extra entries: the update check, the review
    /// (disabled and reworded once sent), a feature idea and any reminders.</summary>
    internal static List<Control> HelpExtras(bool reviewSent,
        Action checkForUpdates, Action showReview, Action suggestFeature,
        IEnumerable<(string Header, Action Open)> reminders)
    {
        // The update check, review and idea entries are always present. The review entry is
        // disabled, with a different wording, once a review was sent.
        var items = new List<Control>();
        var check = new MenuItem { Header = Strings.Update_CheckForUpdates };
        check.Click += (_, _) => checkForUpdates();
        items.Add(check);
        var review = new MenuItem
        {
            Header = reviewSent ? Strings.Review_Sent : Strings.Review_Write,
            IsEnabled = !reviewSent
        };
        review.Click += (_, _) => showReview();
        items.Add(review);
        var idea = new MenuItem { Header = Strings.Idea_Suggest };
        idea.Click += (_, _) => suggestFeature();
        items.Add(idea);
        var any = false;
        foreach (var (header, open) in reminders)
        {
            // Reminders get a single separator before the first one, and none when there are no
            // reminders.
            if (!any) items.Add(new Separator());
            any = true;
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => open();
            items.Add(item);
        }
        return items;
    }

    private void HelpClicked(object sender, RoutedEventArgs e) => HelpWindow.ShowSingle();
    private void WelcomeClicked(object sender, RoutedEventArgs e) => WelcomeWindow.ShowSingle();
    private void SettingsClicked(object sender, RoutedEventArgs e) => SettingsWindow.ShowSingle();

    private void ShowInExplorerClicked(object sender, RoutedEventArgs e)
    {
        // Explorer is asked only for a file that exists. Its /select, switch opens the folder with
        // that file selected, and the path is quoted so spaces survive.
        if (FilePath is null || !File.Exists(FilePath))
            return;
        Process.Start("explorer.exe", "/select,\"" + FilePath + "\"");
    }

    private void FlattenClicked(object sender, RoutedEventArgs e)
    {
        // Only answer 0, the confirm button, flattens. Index 1 is the cancel answer, so Escape
        // also leaves the document unchanged.
        if (MessageDialog.Ask(this, Strings.Flatten_Title, Strings.Flatten_Detail,
            new[] { Strings.Flatten_Confirm, Strings.Common_Cancel }, defaultButton: 0, cancel: 1,
            image: MessageBoxImage.Question) == 0)
            Editor.Flatten();
    }

    private void InsertFromFile(int index)
    {
        var files = DocumentOpener.AskForFiles(this, Strings.Dialog_InsertTitle, true, true);
        // A cancelled file dialog returns null, and nothing is inserted.
        if (files != null)
            InsertFiles(files, index);
    }

    private void InsertFiles(string[] files, int index)
    {
        // Both inserting from file and dropping on the sidebar end here. Only PDFs and images are
        // kept, and the password callback lets each encrypted file ask for its password.
        if (Editor.State == DocumentEditor.EditorState.Ready)
            Editor.InsertFiles(files.Where(file =>
                ImportSource.IsPdf(file) || ImagePage.IsImage(file)).ToList(), index,
                (name, wrong) => PasswordDialog.Ask(this, name, wrong));
    }

    private void ExtractPages(int[] pages)
    {
        var extracted = Editor.Extract(pages);
        // A null result from the editor means nothing was extracted, and no window opens.
        if (extracted is null)
            return;
        // Page numbers in the name are 1-based. One page at index 2 gives 3; several pages use the
        // first and last entries of the array as given, so indexes 1, 4 and 7 give 2 and 8.
        var name = pages.Length == 1
            ? string.Format(Strings.Name_ExtractedPage, Path.GetFileNameWithoutExtension(DisplayName), pages[0] + 1)
            : string.Format(Strings.Name_ExtractedPages, Path.GetFileNameWithoutExtension(DisplayName), pages[0] + 1, pages[^1] + 1);
        // The extracted pages open as a new, unsaved document.
        DocumentOpener.OpenNew(extracted, name, true);
    }

    private void WindowDrop(object sender, DragEventArgs e)
    {
        // A drop already handled inside, for example by the sidebar, is left alone. Files dropped
        // anywhere else open as documents of their own.
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return;
        DocumentOpener.Open(paths);
        e.Handled = true;
    }

    // ------------------------------------------------------------------ saving

    /// <returns>True if the document was saved.</returns>
    public bool Save()
    {
        // A document that was never saved has no path yet, so Save falls through to Save As.
        if (FilePath == null)
            return SaveAs();
        return WriteTo(FilePath);
    }

    public bool SaveAs()
    {
        var dialog = new SaveFileDialog
        {
            Filter = Strings.Dialog_PdfFilter + "|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = Path.GetFileNameWithoutExtension(DisplayName) + ".pdf",
            InitialDirectory = FilePath != null
                ? Path.GetDirectoryName(FilePath)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true
        };
        // Path, name, title and recent list are updated only after the write succeeds, so a
        // cancelled dialog or failed write leaves the window as it was.
        if (dialog.ShowDialog(this) != true || !WriteTo(dialog.FileName))
            return false;
        FilePath = dialog.FileName;
        DisplayName = Path.GetFileName(dialog.FileName);
        UpdateTitle();
        // UpdateState refreshes the password prompt, which shows the display name that has just
        // changed.
        UpdateState();
        RecentDocuments.Opened(FilePath, Editor);
        return true;
    }

    private bool WriteTo(string path)
    {
        // The temporary file sits beside the target, so the final replace or move stays on the
        // same volume. Its name is the target's name with a dot in front and eight random hex
        // characters plus .tmp at the end.
        var temp = Path.Combine(Path.GetDirectoryName(path) ?? ".",
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            var bytes = Editor.FileData(true);
            // The target is not touched until the full data has been written to the hidden
            // temporary file.
            File.WriteAllBytes(temp, bytes);
            File.SetAttributes(temp, FileAttributes.Hidden);
            // An existing file is replaced without a backup, ignoring metadata errors; a new path
            // is reached by a move.
            if (File.Exists(path))
                File.Replace(temp, path, null, true);
            else
                File.Move(temp, path);
            // The Hidden flag is cleared from the final file, so the saved document is never left
            // hidden.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
            // The editor is marked saved only once the file is in place, so a failure keeps the
            // edits counted as unsaved.
            Editor.MarkSaved(bytes);
            return true;
        }
        catch (Exception ex)
        {
            // On any failure the temporary file is removed if possible. The error names the target
            // file, and false tells callers such as MayClose that nothing was saved.
            try { File.Delete(temp); } catch { /* best effort */ }
            MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(path)), ErrorText.Describe(ex), MessageBoxImage.Error);
            return false;
        }
    }

    private void Print()
    {
        // Print from the toolbar, menus and shortcut all go through this guard, so a locked or
        // loading document is never printed.
        if (Editor.State != DocumentEditor.EditorState.Ready)
            return;
        PrintJob.Run(this, Editor, DisplayName);
    }

    /// <summary>Set by <see cref="CloseWithoutAsking"/> once the person has
    /// already been asked.</summary>
    private bool _closeWithoutAsking;

    public void CloseWithoutAsking()
    {
        // The flag makes AskBeforeClosing return early, so someone who was already asked is not
        // asked again.
        _closeWithoutAsking = true;
        WindowClosing.CloseSafely(this);
    }

    private void AskBeforeClosing(object? sender, CancelEventArgs e)
    {
        if (_closeWithoutAsking)
            return;
        // Cancelling the Closing event keeps the window open when the answer was Cancel or the
        // save failed.
        if (!MayClose(Editor, DisplayName, this, Save))
            e.Cancel = true;
    }

    /// <summary>Whether a document may close: pending edits are committed first,
    /// then the person decides whether they are to be kept. The same question
    /// (Save / Don't Save / Cancel defaulting to Save) guards every window
    /// that holds an edited document.</summary>
    internal static bool MayClose(DocumentEditor editor, string name, Window owner, Func<bool> save)
    {
        // Form input still being typed is committed first, so an unfinished field counts as an
        // edit.
        editor.CommitFormInput();
        if (!editor.IsEdited)
            return true;
        var answer = MessageDialog.Ask(owner, string.Format(Strings.Close_SaveChanges, name),
            buttons: new[] { Strings.Close_Save, Strings.Close_DontSave, Strings.Common_Cancel },
            defaultButton: 0, cancel: 2, image: MessageBoxImage.Question);
        // Answer 1 (Don't Save) closes, and answer 0 closes only if saving succeeded. Cancel, 2,
        // or a save whose dialog was dismissed keeps the document open.
        return answer == 1 || (answer == 0 && save());
    }

    /// <summary>True while text recognition is running on the document.</summary>
    public bool IsBusy => Editor.Recognition is not null;

    /// <summary>Used by the recovery flow, where the document is about to be replaced.</summary>
    public bool AskToSave()
    {
        // An unedited document returns true right away without bringing the window forward.
        Editor.CommitFormInput();
        if (!Editor.IsEdited)
            return true;
        // The window is activated first, so the save question appears over the document it
        // concerns.
        AppWindows.Activate(this);
        return MayClose(Editor, DisplayName, this, Save);
    }
}
