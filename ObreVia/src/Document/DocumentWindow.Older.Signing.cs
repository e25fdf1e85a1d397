/*
 * Connects the document window's scan bar, notice bar, signature bar, annotation toolbar, options
 * bar and the Sign and Tools menus to the editor. Handlers on Editor.PropertyChanged and
 * ToolStyles.Changed call the Update methods, which read editor state and rewrite the controls.
 * User clicks go the other way, through ChooseTool, Place or editor methods that change that
 * state. The _updatingTools and _updatingOptions flags mark writes made by the code itself, so the
 * controls' change events don't feed them back into the editor. Transient notes and state notices
 * share one notice bar, and _stateNotice with a single reused timer decides which of them may hide
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Sign;
using ObreVia.Viewer;

namespace ObreVia.Document;

public partial class DocumentWindow
{
    /// <summary>
    /// Made on the first transient note and reused after that. ShowNotice and HideNotice both stop
    /// it, so an older countdown can't hide a newer notice.
    /// </summary>
    private DispatcherTimer? _noticeTimer;
    /// <summary>
    /// True while the bar shows a state notice. The timer's tick won't hide it, and
    /// UpdateStateNotice hides the bar only when this is set, so a transient note survives the end
    /// of a state.
    /// </summary>
    private bool _stateNotice;
    /// <summary>
    /// Set while UpdateTools writes LineWidthBox and FontSizeBox selections, so their
    /// SelectionChanged handlers don't call ToolStyles.Update with the value that is only being
    /// shown.
    /// </summary>
    private bool _updatingOptions;
    /// <summary>
    /// Set while UpdateTools sets IsChecked on the tool buttons. Without it, unchecking the
    /// previous tool's button would fire Unchecked and call ChooseTool(Tool.Select), overriding the
    /// tool just chosen.
    /// </summary>
    private bool _updatingTools;

    /// <summary>
    /// An index into this array is also an index into LineWidthBox's items, because they are added
    /// in this order.
    /// </summary>
    private static readonly (string Label, double Width)[] Widths = [(Strings.Options_Thin, 1), (Strings.Options_Medium, 2), (Strings.Options_Thick, 4)];
    /// <summary>
    /// Paired by index with FontSizeBox. A style size of 11.6 rounds to 12 and is found, while 13
    /// gives -1 and leaves the box empty.
    /// </summary>
    private static readonly int[] FontSizes = [9, 10, 11, 12, 14, 16, 18, 24, 32, 48];

    /// <summary>The scan bar's button: starts recognition, or cancels it while it runs.</summary>
    private void SetUpRecognition()
    {
        // Recognition is read at click time, so the one button toggles between starting and
        // cancelling.
        ScanBarButton.Click += (_, _) =>
        {
            if (Editor.Recognition is null)
                Editor.RecognizeText();
            else
                Editor.CancelRecognition();
        };
        // The handler filters on property names. The call after it draws the bar once before any
        // change arrives.
        Editor.PropertyChanged += RecognitionChanged;
        UpdateScanBar();
    }

    private void RecognitionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other editor properties pass through here unused; SigningChanged listens on the same
        // event for its own names.
        if (e.PropertyName is nameof(DocumentEditor.Recognition) or nameof(DocumentEditor.IsScan)
            or nameof(DocumentEditor.State))
            UpdateScanBar();
    }

    /// <summary>Only ready documents show the bar: a hint for scans, the progress while recognition runs.</summary>
    private void UpdateScanBar()
    {
        // Read once, so the visibility test and both branches see the same progress object.
        var progress = Editor.Recognition;
        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        // Shown only when the editor is Ready and either recognition runs or the document is a
        // scan. A running recognition on a document that isn't Ready stays hidden.
        ScanBar.Visibility = ready && (progress is not null || Editor.IsScan)
            ? Visibility.Visible : Visibility.Collapsed;
        // With no recognition running, the bar shows the hint and a start button and returns
        // early.
        if (progress is null)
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
        // A Total of 0 makes the bar indeterminate with the looking text. Maximum is clamped to at
        // least 1 so it is never zero.
        ScanBarProgress.IsIndeterminate = progress.Total == 0;
        ScanBarProgress.Maximum = Math.Max(progress.Total, 1);
        ScanBarProgress.Value = progress.Done;
        // The page shown is Done + 1, capped at Total. With 3 of 5 done it passes 4 and 5; with 5
        // of 5 it passes 5 and 5, not 6.
        ScanBarText.Text = progress.Total == 0
            ? Strings.Recognize_Looking
            : string.Format(Strings.Recognize_Progress, Math.Min(progress.Done + 1, progress.Total), progress.Total);
        ScanBarButton.Content = Strings.Common_Cancel;
        // Once a cancel is requested, the button stays disabled for as long as this progress is
        // shown.
        ScanBarButton.IsEnabled = !progress.IsCancelled;
    }

    /// <summary>Wires the notice bar and the signature bar below the toolbar.</summary>
    private void SetUpSigning()
    {
        // Closing the notice while a certificate signature waits to be placed drops that
        // placement, then hides the bar whatever it showed.
        NoticeClose.Click += (_, _) =>
        {
            if (Editor.CertificatePlacement is not null)
                Editor.CertificatePlacement = null;
            HideNotice();
        };
        // The sidebar is opened first when needed, and that choice is saved to preferences, before
        // it switches to the signatures view.
        SignatureBarButton.Click += (_, _) =>
        {
            if (SidebarToggle.IsChecked != true)
            {
                SidebarToggle.IsChecked = true;
                Preferences.Shared.ShowSidebar = true;
                ApplySidebar();
            }
            Sidebar.ShowSignatures();
        };
        Editor.PropertyChanged += SigningChanged;
        // Notes and cautions pass false for stays, so they fade after the timer runs out unless a
        // later notice replaces them.
        Editor.NoticeRaised += message => ShowNotice(message, "\uE930", "SystemFillColorSuccessBrush", false);
        Editor.CautionRaised += message => ShowNotice(message, "\uE7BA", "SystemFillColorCautionBrush", false);
        UpdateSignatureBar();
    }

    private void SigningChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Signature list and checking state redraw the signature bar; signing, placement and text
        // editing decide the state notice.
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.Signatures):
            case nameof(DocumentEditor.IsCheckingSignatures):
                UpdateSignatureBar();
                break;
            case nameof(DocumentEditor.IsSigning):
            case nameof(DocumentEditor.CertificatePlacement):
            case nameof(DocumentEditor.IsEditingText):
                UpdateStateNotice();
                break;
        }
    }

    /// <summary>Opens the identity picker; an invisible signature is made at once, a visible one
    /// waits to be placed on the page.</summary>
    private void BeginCertificateSigning()
    {
        // Returning before the text box is ended or the tool reset means an unavailable command
        // changes nothing.
        if (!Editor.CanSignWithCertificate)
            return;
        // The open text box is ended and the tool set to Select before the picker opens.
        _canvas.EndTextBox(true);
        Editor.Tool = Tool.Select;
        // A null from Ask skips signing, but the canvas still gets focus back.
        if (CertificateSignWindow.Ask(this) is { } job)
        {
            // An invisible signature gets no rectangle and goes on the current page. Any other
            // look parks the job in CertificatePlacement, which UpdateStateNotice answers with the
            // placement hint.
            if (job.Appearance == CertificateSignJob.Look.Invisible)
                Editor.SignWithCertificate(job, Editor.CurrentPage, null);
            else
                Editor.CertificatePlacement = job;
        }
        _canvas.Focus();
    }

    /// <summary>Head-less checks sign with one fixed self-signed identity.</summary>
    public void SignForChecks()
    {
        // A new self-signed certificate is made on every call with fixed subject values and
        // wrapped as an own identity.
        var certificate = PdfSigner.MakeSelfSignedCertificate("Anna Muster", "", "BelsaRel", "Engineering", 1);
        var identity = new SigningIdentity(certificate, SigningIdentity.Source.Own);
        var job = new CertificateSignJob(identity, CertificateSignJob.Look.Details, null,
            "Engineering", "I approve this document", "Zurich");
        // A fixed page index of 0 and a fixed rectangle let a visible signature with details be
        // made without any user input.
        Editor.SignWithCertificate(job, 0, new PdfRect(330, 690, 220, 60));
        // ContinueWith may run on a pool thread, so the sidebar work goes back through the
        // Dispatcher. Unlike the bar button, this does not save the sidebar preference.
        Editor.SigningFinished.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            SidebarToggle.IsChecked = true;
            ApplySidebar();
            Sidebar.ShowSignatures();
        }));
    }

    /// <summary>Drives the text tool by code: switches to it and opens the editor on a word.</summary>
    public void EditTextForChecks(string needle)
    {
        // The tool is switched first, so the canvas is in text-editing mode before a paragraph
        // holding the needle is opened.
        ChooseTool(Tool.EditText);
        _canvas.OpenParagraphEditor(needle);
    }

    /// <summary>Signing, text editing and placing a certificate signature show a notice that stays while they last.</summary>
    private void UpdateStateNotice()
    {
        // The order sets priority: signing over text editing over placement. When none holds, the
        // bar is hidden only if a state notice is up, so a transient note is left alone.
        if (Editor.IsSigning)
            ShowNotice(string.Format(Strings.CertificateSign_Signing, Editor.SigningAs), "\uE8D7",
                "AccentFillColorDefaultBrush", true);
        else if (Editor.IsEditingText)
            ShowNotice(Strings.EditText_Changing, "\uE70F", "AccentFillColorDefaultBrush", true);
        else if (Editor.CertificatePlacement is not null)
            ShowNotice(Strings.CertificateSign_PlaceHint, "\uEB95", "AccentFillColorDefaultBrush", true);
        else if (_stateNotice)
            HideNotice();
    }

    /// <summary>A transient note fades away; a state notice stays until its state ends.</summary>
    private void ShowNotice(string message, string glyph, string brushKey, bool stays)
    {
        NoticeText.Text = message;
        NoticeGlyph.Text = glyph;
        // A resource reference, so the glyph's color follows the brush if the theme resources
        // change.
        NoticeGlyph.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        NoticeBar.Visibility = Visibility.Visible;
        _stateNotice = stays;
        // A running countdown is stopped before anything else. A state notice returns right after
        // with no timer, so it stays until hidden.
        _noticeTimer?.Stop();
        if (stays)
            return;
        // Created once on this window's dispatcher at background priority and restarted for each
        // note. Its tick stops the timer and hides the bar only if no state notice has taken over.
        _noticeTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background,
            (_, _) => { _noticeTimer!.Stop(); if (!_stateNotice) HideNotice(); }, Dispatcher);
        _noticeTimer.Start();
    }

    private void HideNotice()
    {
        _noticeTimer?.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
        // Clearing the flag keeps later UpdateStateNotice calls from hiding the bar again.
        _stateNotice = false;
    }

    /// <summary>The bar exists only while there are signatures; the worst status decides its colors.</summary>
    private void UpdateSignatureBar()
    {
        // Unsigned documents collapse the bar and touch nothing else.
        if (!Editor.IsSigned)
        {
            SignatureBar.Visibility = Visibility.Collapsed;
            return;
        }
        SignatureBar.Visibility = Visibility.Visible;
        // While checks run, the bar shows progress on a neutral background with an empty detail,
        // and no statuses are computed.
        if (Editor.IsCheckingSignatures)
        {
            SignatureBarProgress.Visibility = Visibility.Visible;
            SignatureBarGlyph.Visibility = Visibility.Collapsed;
            SignatureBarTitle.Text = Strings.Signatures_Checking;
            SignatureBarDetail.Text = "";
            SignatureBar.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
            return;
        }
        // Each signature's status comes from SignatureStatus.Of with the editor's trust for it.
        // The lowest Rank counts as worst.
        var statuses = Editor.Signatures.Select(signature => SignatureStatus.Of(signature, Editor.TrustOf(signature))).ToList();
        var worst = statuses.OrderBy(status => status.Rank).First();
        SignatureBarProgress.Visibility = Visibility.Collapsed;
        SignatureBarGlyph.Visibility = Visibility.Visible;
        SignatureBarGlyph.Text = worst.Glyph;
        SignatureBarGlyph.SetResourceReference(TextBlock.ForegroundProperty, worst.BrushKey);
        // With three signatures the title is the worst one's title formatted with a count of 2
        // more.
        SignatureBarTitle.Text = statuses.Count > 1 ? string.Format(Strings.Status_AndMore, worst.Title, statuses.Count - 1) : worst.Title;
        // Two leading spaces part the detail from the title. The same detail becomes the tooltip,
        // and an empty detail clears both.
        SignatureBarDetail.Text = worst.Detail.Length > 0 ? "  " + worst.Detail : "";
        SignatureBarText.ToolTip = worst.Detail.Length > 0 ? worst.Detail : null;
        // Valid maps to the success background and Caution to the caution one. Every other level
        // falls to critical.
        SignatureBar.SetResourceReference(Border.BackgroundProperty, worst.Severity switch
        {
            SignatureStatus.Level.Valid => "SystemFillColorSuccessBackgroundBrush",
            SignatureStatus.Level.Caution => "SystemFillColorCautionBackgroundBrush",
            _ => "SystemFillColorCriticalBackgroundBrush",
        });
    }

    /// <summary>The toolbar's corner buttons remember the variant last used, so they keep reopening
    /// the same tool and the main button always shows its glyph.</summary>
    private Tool _lastMark = Tool.Highlight;
    private Tool _lastShape = Tool.Rectangle;

    private void SetUpTools()
    {
        // Each toggle gets a getter rather than a value, so Mark and Shape open whichever variant
        // is remembered at click time.
        Wire(SelectTool, () => Tool.Select);
        Wire(MarkTool, () => _lastMark);
        Wire(PenTool, () => Tool.Pen);
        Wire(ShapeTool, () => _lastShape);
        Wire(TextTool, () => Tool.Text);
        Wire(NoteTool, () => Tool.Note);
        Wire(EditTextTool, () => Tool.EditText);
        void Wire(ToggleButton button, Func<Tool> tool)
        {
            button.Checked += (_, _) => { if (!_updatingTools) ChooseTool(tool()); };
            // Unchecking the active tool's button, by clicking it again, goes back to Select.
            button.Unchecked += (_, _) => { if (!_updatingTools) ChooseTool(Tool.Select); };
        }
        // The small buttons beside Mark and Shape build their variant menus fresh on each click.
        MarkMenuButton.Click += (_, _) => ShowVariants(MarkMenuButton, Tools.TextMarks);
        ShapeMenuButton.Click += (_, _) => ShowVariants(ShapeMenuButton, Tools.Shapes);

        // Mark and Shape get their tooltips in UpdateTools instead, because those follow the
        // remembered variant.
        SelectTool.ToolTip = Tools.Title(Tool.Select);
        PenTool.ToolTip = Tools.Title(Tool.Pen);
        TextTool.ToolTip = Tools.Title(Tool.Text);
        NoteTool.ToolTip = Tools.Title(Tool.Note);
        EditTextTool.ToolTip = Strings.Toolbar_EditText;

        // Rebuilt on every click, so saved signatures and readiness are current.
        SignButton.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = SignButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            FillSignMenu(menu.Items);
            menu.IsOpen = true;
        };

        OptionsDone.Click += (_, _) =>
        {
            // In a drawing tool, Done returns to Select. Only when already in Select does it clear
            // the selected annotation.
            if (Editor.Tool != Tool.Select) Editor.Tool = Tool.Select;
            else Editor.SelectedAnnotation = null;
            _canvas.Focus();
        };
        OptionsDelete.Click += (_, _) =>
        {
            Editor.RemoveSelectedAnnotation();
            _canvas.Focus();
        };

        foreach (var (label, _) in Widths)
            LineWidthBox.Items.Add(label);
        LineWidthBox.SelectionChanged += (_, _) =>
        {
            // Programmatic writes and a cleared selection (-1) are skipped. The chosen width goes
            // into the current tool's style as a modified copy.
            if (_updatingOptions || LineWidthBox.SelectedIndex < 0)
                return;
            var width = Widths[LineWidthBox.SelectedIndex].Width;
            ToolStyles.Update(Editor.Tool, style => style with { LineWidth = width });
        };
        foreach (var size in FontSizes)
            FontSizeBox.Items.Add($"{size} pt");
        FontSizeBox.SelectionChanged += (_, _) =>
        {
            if (_updatingOptions || FontSizeBox.SelectedIndex < 0)
                return;
            // The chosen point size is stored as a double in the current tool's style.
            double size = FontSizes[FontSizeBox.SelectedIndex];
            ToolStyles.Update(Editor.Tool, style => style with { FontSize = size });
        };

        ToolStyles.Changed += UpdateTools;
        // ToolStyles is shared beyond this window, so the handler is removed on Closed and a
        // closed window stops being updated.
        Closed += (_, _) => ToolStyles.Changed -= UpdateTools;
        UpdateTools();
    }

    /// <summary>The canvas takes focus so control shortcuts keep working.</summary>
    private void ChooseTool(Tool tool)
    {
        // Ends any open text box, sets the tool, then redraws the buttons and options at once and
        // gives the canvas focus.
        _canvas.EndTextBox(true);
        Editor.Tool = tool;
        UpdateTools();
        _canvas.Focus();
    }

    private void ShowVariants(Button button, Tool[] variants)
    {
        // The current tool is passed so its variant shows as checked.
        VariantsMenu(button, variants, Editor.Tool, ChooseTool).IsOpen = true;
    }

    /// <summary>
    /// Static, taking the state and callback as arguments, so a menu can be built without this
    /// window's fields.
    /// </summary>
    internal static ContextMenu VariantsMenu(UIElement button, Tool[] variants, Tool current, Action<Tool> choose)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var tool in variants)
        {
            var item = new MenuItem
            {
                Header = Tools.Title(tool),
                Icon = MenuIcon(Tools.Glyph(tool)),
                IsCheckable = true,
                IsChecked = current == tool,
            };
            // Each item's handler captures its own loop variable, so it passes its own variant to
            // choose.
            item.Click += (_, _) => choose(tool);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>The tool's own glyph at menu size, in the icon font.</summary>
    private static TextBlock MenuIcon(string glyph)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 14 };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return icon;
    }

    private void UpdateTools()
    {
        var tool = Editor.Tool;
        // Variants are remembered before the buttons are drawn, so the Mark or Shape button takes
        // the glyph and tooltip of the tool just chosen and keeps them until another variant is
        // used.
        if (Tools.IsTextMark(tool)) _lastMark = tool;
        if (Tools.IsShape(tool)) _lastShape = tool;

        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        // The whole tool strip is disabled unless the editor is Ready.
        ToolButtons.IsEnabled = ready;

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
        _updatingTools = false;

        _updatingOptions = true;
        try
        {
            // Three cases follow. Select with a selection shows options for the annotation; Select
            // alone hides the bar; any other tool shows its own style.
            if (tool == Tool.Select && Editor.SelectedAnnotation is { } selection)
            {
                var annotation = selection.Annotation;
                OptionsBar.Visibility = Visibility.Visible;
                OptionsGlyph.Text = "\uE73E";
                OptionsTitle.Text = DocumentEditor.Title(annotation);
                // Swatches show and mark the annotation's color only when it can be recolored; a
                // pick recolors the selected annotation.
                FillSwatches(DocumentEditor.CanRecolor(annotation) ? annotation.Markup?.Color : null,
                    Editor.RecolorSelectedAnnotation, DocumentEditor.CanRecolor(annotation));
                LineWidthBox.Visibility = FontSizeBox.Visibility = Visibility.Collapsed;
                OptionsHint.Text = annotation.Markup?.Type == Markup.Kind.Text ? Strings.Options_DoubleClickText
                    : annotation.IsNote ? Strings.Options_DoubleClickNote : "";
                OptionsDelete.Visibility = Visibility.Visible;
                // A locked annotation still shows the delete button, but disabled.
                OptionsDelete.IsEnabled = !annotation.IsLocked;
            }
            else if (tool == Tool.Select)
            {
                OptionsBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                var style = ToolStyles.Style(tool);
                OptionsBar.Visibility = Visibility.Visible;
                OptionsGlyph.Text = Tools.Glyph(tool);
                OptionsTitle.Text = Tools.Title(tool);
                // Here a pick writes the color into the tool's style rather than into any
                // annotation.
                FillSwatches(style.Color, color =>
                {
                    ToolStyles.Update(tool, current => current with { Color = color });
                }, Tools.HasColor(tool));
                LineWidthBox.Visibility = Tools.HasLineWidth(tool) ? Visibility.Visible : Visibility.Collapsed;
                // No match within 0.01 gives -1, which clears the selection; the flag keeps that
                // from reaching the handler.
                LineWidthBox.SelectedIndex = Array.FindIndex(Widths, width => Math.Abs(width.Width - style.LineWidth) < 0.01);
                FontSizeBox.Visibility = Tools.HasFontSize(tool) ? Visibility.Visible : Visibility.Collapsed;
                FontSizeBox.SelectedIndex = Array.IndexOf(FontSizes, (int)Math.Round(style.FontSize));
                OptionsHint.Text = Tools.Hint(tool);
                OptionsDelete.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            // Reset in finally, so an exception here can't leave the combo box handlers muted.
            _updatingOptions = false;
        }
    }

    private void FillSwatches(Rgba? selected, Action<Rgba> choose, bool enabled)
    {
        // Every swatch is rebuilt on each call. Alpha from Bytes is dropped, so swatches show
        // opaque colors.
        Swatches.Children.Clear();
        Swatches.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        foreach (var color in Palette.All)
        {
            var (red, green, blue, _) = color.Bytes;
            var marked = Palette.Matches(color, selected);
            var glyph = new Grid { Width = 22, Height = 22 };
            var ring = new Ellipse
            {
                StrokeThickness = marked ? 2 : 0,
            };
            ring.SetResourceReference(Shape.StrokeProperty, "AccentFillColorDefaultBrush");
            glyph.Children.Add(ring);
            glyph.Children.Add(new Ellipse
            {
                Width = 16, Height = 16,
                Fill = new SolidColorBrush(Color.FromRgb((byte)red, (byte)green, (byte)blue)),
                Stroke = new SolidColorBrush(Color.FromArgb(46, 128, 128, 128)),
                StrokeThickness = 1,
            });
            // Swatches aren't focusable, so keyboard focus stays on the canvas for shortcuts.
            var swatch = new Button
            {
                Content = glyph,
                Padding = new Thickness(0),
                Margin = new Thickness(1, 0, 1, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false,
                ToolTip = Tools.ColorName(color),
            };
            AutomationProperties.SetName(swatch, Tools.ColorName(color));
            // UpdateTools runs after the pick so the ring moves to the new color.
            swatch.Click += (_, _) => { choose(color); UpdateTools(); _canvas.Focus(); };
            Swatches.Children.Add(swatch);
        }
    }

    /// <summary>
    /// Binds the static builder to this window's store, readiness and actions.
    /// </summary>
    private void FillSignMenu(ItemCollection items)
        => FillSignMenu(items, SignatureStore.All, Editor.State == DocumentEditor.EditorState.Ready,
            Editor.CanSignWithCertificate, Place, NewSignature, BeginCertificateSigning, SignatureStore.Remove);

    /// <summary>Fills a Sign menu from the saved signatures and the given actions.</summary>
    internal static void FillSignMenu(ItemCollection items, IReadOnlyList<Signature> saved,
        bool ready, bool canSignWithCertificate, Action<Signature> place, Action<Signature.Kind> create,
        Action signWithCertificate, Action<Signature> remove)
    {
        // Cleared first, so refilling a reused collection doesn't duplicate items.
        items.Clear();
        // Each section adds a disabled header, one thumbnail row per saved signature of that kind,
        // and a separator. A kind with no saved signatures adds nothing.
        void Section(Signature.Kind kind, string title)
        {
            var ofKind = saved.Where(signature => signature.Type == kind).ToList();
            if (ofKind.Count == 0)
                return;
            items.Add(new MenuItem { Header = title, IsEnabled = false });
            foreach (var signature in ofKind)
            {
                var row = new MenuItem
                {
                    Header = new Image { Source = signature.Thumbnail(140, 38), Width = 140, Height = 38 },
                    IsEnabled = ready,
                    ToolTip = signature.Created.ToString("d"),
                };
                // Thumbnails carry no text, so the accessible name is built from the section title
                // and the short date.
                AutomationProperties.SetName(row, $"{title} {signature.Created:d}");
                row.Click += (_, _) => place(signature);
                items.Add(row);
            }
            items.Add(new Separator());
        }
        Section(Signature.Kind.Signature, Strings.Sign_Signatures);
        Section(Signature.Kind.Initials, Strings.Sign_Initials);
        var signatureItem = new MenuItem { Header = Strings.Sign_NewSignature, IsEnabled = ready };
        signatureItem.Click += (_, _) => create(Signature.Kind.Signature);
        items.Add(signatureItem);
        var initialsItem = new MenuItem { Header = Strings.Sign_NewInitials, IsEnabled = ready };
        initialsItem.Click += (_, _) => create(Signature.Kind.Initials);
        items.Add(initialsItem);
        items.Add(new Separator());
        var withCertificate = new MenuItem { Header = Strings.Sign_WithCertificate, Icon = MenuIcon("\uEB95"), IsEnabled = canSignWithCertificate };
        withCertificate.Click += (_, _) => signWithCertificate();
        items.Add(withCertificate);
        // The remove submenu appears only when something is saved, and it lists all kinds
        // together.
        if (saved.Count > 0)
        {
            var removeMenu = new MenuItem { Header = Strings.Sign_Remove };
            foreach (var signature in saved)
            {
                var entry = new MenuItem
                {
                    Header = new Image { Source = signature.Thumbnail(110, 30), Width = 110, Height = 30 },
                };
                AutomationProperties.SetName(entry, $"{Strings.Sign_Remove} {signature.Created:d}");
                entry.Click += (_, _) => remove(signature);
                removeMenu.Items.Add(entry);
            }
            items.Add(new Separator());
            items.Add(removeMenu);
        }
    }

    private void NewSignature(Signature.Kind kind)
    {
        // A dismissed pad places nothing.
        if (SignaturePadWindow.Ask(this, kind) is { } signature)
            Place(signature);
    }

    private void Place(Signature signature)
    {
        _canvas.EndTextBox(true);
        // Setting Placement starts placing the signature on the page.
        Editor.Placement = signature;
        _canvas.Focus();
    }

    /// <summary>Every tool in groups, then signing, text recognition and the selection commands.</summary>
    private void ToolsMenuOpened(object? sender, RoutedEventArgs e)
    {
        // Rebuilt each time the menu opens, so checks and enabled states are current.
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
                InputGestureText = tool == Tool.EditText ? "Ctrl+Shift+E" : null,
            };
            item.Click += (_, _) => ChooseTool(tool);
            ToolsMenu.Items.Add(item);
            // These tools end their groups, so a separator follows each.
            if (tool is Tool.Select or Tool.Strikeout or Tool.Pen or Tool.Arrow or Tool.Note)
                ToolsMenu.Items.Add(new Separator());
        }
        ToolsMenu.Items.Add(new Separator());
        var sign = new MenuItem { Header = Strings.Sign_Menu, IsEnabled = ready };
        FillSignMenu(sign.Items);
        ToolsMenu.Items.Add(sign);
        ToolsMenu.Items.Add(new Separator());
        var recognize = new MenuItem { Header = Strings.Tools_RecognizeText, IsEnabled = Editor.CanRecognizeText };
        recognize.Click += (_, _) => Editor.RecognizeText();
        ToolsMenu.Items.Add(recognize);
        ToolsMenu.Items.Add(new Separator());
        var highlight = new MenuItem
        {
            Header = Strings.Tools_HighlightSelection,
            InputGestureText = "Ctrl+Shift+H",
            IsEnabled = Editor.TextSelection != null,
        };
        highlight.Click += (_, _) => Editor.MarkSelectedText(Markup.Kind.Highlight);
        ToolsMenu.Items.Add(highlight);
        var delete = new MenuItem
        {
            Header = Strings.Tools_DeleteAnnotation,
            InputGestureText = "Delete",
            IsEnabled = Editor.SelectedAnnotation?.Annotation is { IsLocked: false },
        };
        delete.Click += (_, _) => Editor.RemoveSelectedAnnotation();
        ToolsMenu.Items.Add(delete);
    }
}
