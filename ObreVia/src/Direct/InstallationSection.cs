/*
 * Builds the installation settings block as WPF elements and wires them to the settings store and
 * to the injected copy and open callbacks. The constructor works out the ID once, creates the
 * controls and assembles Elements in display order. Callers place Elements and can read the public
 * controls. Toggling the switch writes Enabled and rewrites the footer through NoteText. Copy
 * passes the ID to the copy callback and swaps the label for CopiedFor, and Web Review opens an
 * address built from the ID and the language. When there is no ID, both buttons are disabled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace ObreVia.Direct;

/// <summary>
/// The Installation settings section: the counting switch card, the card with the Installation
/// ID and the Web Review button, and the status footer.
/// </summary>
public sealed class InstallationSection
{
    /// <summary>
    /// The counting flag is read at construction and written on every toggle of the switch.
    /// </summary>
    private readonly IInstallCountSettings _settings;
    private readonly Action<Uri> _open;
    /// <summary>
    /// The callback's bool result decides whether the Copied label appears.
    /// </summary>
    private readonly Func<string, bool> _copy;
    private readonly string _language;
    /// <summary>
    /// Both labels share one grid cell. Hidden, unlike Collapsed, keeps each label in layout, so
    /// the button is as wide as the longer label.
    /// </summary>
    private readonly TextBlock _copyText = new()
    {
        Text = Strings.Settings_Copy, HorizontalAlignment = HorizontalAlignment.Center,
    };
    private readonly TextBlock _copiedText = new()
    {
        Text = Strings.Settings_Copied, HorizontalAlignment = HorizontalAlignment.Center,
        Visibility = Visibility.Hidden,
    };
    /// <summary>
    /// Each successful copy restarts this timer and its first tick stops it, so Copied stays for
    /// CopiedFor after the latest copy.
    /// </summary>
    private readonly DispatcherTimer _copied;

    public InstallationSection(IInstallCountSettings settings, Func<string> machine,
        Func<string, bool> copy, Action<Uri> open, string language)
    {
        _settings = settings;
        _copy = copy;
        _open = open;
        _language = language;
        // The ID is computed once. A null result leaves the box empty and disables Copy and Web
        // Review below.
        Id = Installation.IdFor("pdf", machine, settings);
        CountSwitch = new CheckBox { IsChecked = settings.Enabled, MinWidth = 0 };
        // The handlers are attached after IsChecked is set, so the initial value fires no Count
        // and writes nothing back. Count reads Note, which is assigned later in this constructor
        // but before any user toggle.
        CountSwitch.Checked += (_, _) => Count(true);
        CountSwitch.Unchecked += (_, _) => Count(false);
        IdBox = new TextBox
        {
            Text = Id ?? "", IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 14, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            MinWidth = 0, MinHeight = 0, Margin = new Thickness(0, 4, 0, 0),
        };
        // The shared PlainTextBox style is applied only when the application defines it. Otherwise
        // the inline settings above stand.
        if (Application.Current?.TryFindResource("PlainTextBox") is Style plain) IdBox.Style = plain;
        // Resource references, rather than fixed brushes, let the text and caret colours follow
        // theme changes.
        IdBox.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        IdBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextFillColorPrimaryBrush");
        AutomationProperties.SetName(IdBox, Strings.Settings_InstallationId);
        // Copy docked to the ID row's right; "Copy" and "Copied" share one cell so the button
        // keeps its size when the label changes.
        var copyContent = new Grid();
        copyContent.Children.Add(_copyText);
        copyContent.Children.Add(_copiedText);
        CopyButton = Home.SettingsWindow.Button("", CopyId);
        CopyButton.Content = copyContent;
        CopyButton.IsEnabled = Id is not null;
        AutomationProperties.SetName(CopyButton, Strings.Settings_Copy);
        _copied = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = CopiedFor,
        };
        // Stopping first makes the timer fire once per copy, and then the Copy label returns.
        _copied.Tick += (_, _) => { _copied.Stop(); ShowCopied(false); };
        var idRow = new DockPanel { LastChildFill = true, MinHeight = 32 };
        CopyButton.VerticalAlignment = VerticalAlignment.Center;
        CopyButton.Margin = new Thickness(16, 0, 0, 0);
        // The button is added before the column because, with LastChildFill, the last child takes
        // the remaining width.
        DockPanel.SetDock(CopyButton, Dock.Right);
        idRow.Children.Add(CopyButton);
        var idColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        idColumn.Children.Add(new TextBlock
        {
            Text = Strings.Settings_InstallationId, TextWrapping = TextWrapping.Wrap,
        });
        idColumn.Children.Add(IdBox);
        idRow.Children.Add(idColumn);
        WebReviewButton = Home.SettingsWindow.Button(Strings.Settings_WebReview, OpenReviewPage);
        WebReviewButton.HorizontalAlignment = HorizontalAlignment.Left;
        WebReviewButton.IsEnabled = Id is not null;
        Note = Home.SettingsWindow.FooterText(NoteText(settings.Enabled));
        // The polite live setting lets screen readers announce the footer when a toggle changes
        // its text.
        AutomationProperties.SetLiveSetting(Note, AutomationLiveSetting.Polite);
        // Display order: the switch card, the fixed counting note, the ID card with Web Review,
        // then the status footer.
        Elements =
        [
            Home.SettingsWindow.Card(Home.SettingsWindow.Row(Strings.Settings_CountInstallation,
                CountSwitch, null))
                .Also(e => e.Margin = new Thickness(0, 12, 0, 6)),
            Home.SettingsWindow.FooterText(Strings
                .Settings_CountInstallationNote),
            Home.SettingsWindow.Card(idRow, WebReviewButton),
            Note,
        ];
    }
    /// <summary>
    /// This is how long the Copied label stays visible.
    /// </summary>
    public static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);

    /// <summary>The installation identifier (Installation.IdFor), or null when there is none.</summary>
    public string? Id { get; }
    public CheckBox CountSwitch { get; }
    public TextBox IdBox { get; }
    public Button CopyButton { get; }
    /// <summary>The visible label of the Copy button.</summary>
    public string CopyButtonText => _copiedText.Visibility == Visibility.Visible ? _copiedText.Text : _copyText.Text;
    public Button WebReviewButton { get; }
    /// <summary>The status footer under the controls.</summary>
    public TextBlock Note { get; }
    /// <summary>The blocks that make up the section.</summary>
    public UIElement[] Elements { get; }

    /// <summary>The footer text: the ID note, followed by the note that Web Review needs
    /// counting when counting is off.</summary>
    public static string NoteText(bool counting, System.Globalization.CultureInfo? culture = null)
    {
        // Defaults to the culture Strings uses. A missing resource becomes an empty string rather
        // than null.
        culture ??= Strings.Culture;
        string on = Strings.ResourceManager
            .GetString("Settings_InstallationIdNote", culture) ?? "";
        // With counting on, the sentence saying Web Review needs counting is left out.
        if (counting) return on;
        string need = Strings.ResourceManager
            .GetString("Settings_InstallationIdNeedsCount", culture) ?? "";
        // When the ID note ends with '。', the two sentences join with no space. Otherwise one
        // space separates them.
        return on.EndsWith('。') ? on + need : on + " " + need;
    }

    private void Count(bool on)
    {
        _settings.Enabled = on;
        Note.Text = NoteText(on);
    }

    /// <summary>Copies the ID and shows the acknowledgement for <see cref="CopiedFor"/>.</summary>
    private void CopyId()
    {
        // Nothing happens when there is no ID or the callback reports failure, so the label stays
        // Copy.
        if (Id is not null && _copy(Id))
        {
            ShowCopied(true);
            // Stopping before starting restarts the interval. Clicking again while Copied shows
            // keeps it visible for CopiedFor from the latest click.
            _copied.Stop();
            _copied.Start();
        }
    }

    private void ShowCopied(bool copied)
    {
        _copyText.Visibility = copied ? Visibility.Hidden : Visibility.Visible;
        _copiedText.Visibility = copied ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>Opens the Web Review page for this installation.</summary>
    private void OpenReviewPage()
    {
        // The pattern binds a non-null ID. With none, no address is built and nothing opens.
        if (Id is { } id) _open(WebReview.Address("pdf", _language, id));
    }
}
