/*
 * Shows the settings as a single window whose pages are built lazily: the SettingsPanel calls
 * Build the first time a section is needed, and each built StackPanel is kept in _pages. Fill
 * rebuilds a page by clearing it and running that section's method, which adds headings, cards and
 * footers to the shared _page field. The signature store's Changed event and SettingsApplied call
 * Fill again, so data shown on a built page is refreshed in place. ShowSingle keeps at most one
 * instance in s_shown, and the static helpers wrap SettingsParts with this window's spacing rules.
 */
using System;
using System.Linq;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Sign;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Home;

/// <summary>
/// Settings as an ordinary window with one page per section.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Also used as the window's initial height in the constructor.
    /// </summary>
    public const double PageWidth = 640;
    public const double MinimumPageWidth = 580;

    public enum Section { General, Viewing, Signatures, About }

    /// <summary>
    /// The open settings window, or null; the Closed handler set in ShowSingle resets it so the
    /// next call creates a fresh window.
    /// </summary>
    static SettingsWindow s_shown;

    public static void ShowSingle(Section? section = default)
    {
        // When Defer returns true for the shown window, this call stops here and is passed to
        // Defer as a callback.
        if (WindowClosing.Defer(s_shown, () => ShowSingle(section))) return;
        if (s_shown is null)
        {
            s_shown = new SettingsWindow(section ?? Section.General);
            s_shown.Closed += (_, _) => s_shown = null;
            // Placed relative to the last visible document window.
            SettingsPlacement.Place(s_shown, AppWindows.Documents.LastOrDefault(d => d.IsVisible && !WindowClosing.IsClosingOrClosed(d)));
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        else if (section is { } shown) s_shown.Select(shown);
        AppWindows.Activate(s_shown);
    }

    internal static SettingsWindow Current => s_shown;

    /// <summary>
    /// Builds a window without registering it in s_shown, placing, tracking or showing it.
    /// </summary>
    internal static SettingsWindow ForTests(Section section = Section.General) => new(section);

    /// <summary>
    /// The default arm covers About and any value outside the named sections.
    /// </summary>
    internal static string SectionTitle(Section section) => section switch
    {
        Section.General => Strings.Settings_General,
        Section.Viewing => Strings.Settings_Viewing,
        Section.Signatures => Strings.Settings_Signatures,
        _ => Strings.Settings_About
    };

    // The Segoe symbols of the sections.
    private static string Glyph(Section section) => section switch
    {
        Section.General => "\uE713",
        Section.Viewing => "\uE8A1",
        Section.Signatures => "\uEE56",
        _ => "\uE946"
    };

    /// <summary>
    /// Holds only pages the panel has asked for; Refresh and SettingsApplied check it so that they
    /// never build a page that has not been opened.
    /// </summary>
    readonly Dictionary<Section, StackPanel> _pages = [];
    readonly SettingsPanel _panel;
    /// <summary>
    /// The page that Heading, Footer and the section methods add to; Fill points it at the right
    /// page before building, so building always goes through Fill.
    /// </summary>
    StackPanel _page = new();

    /// <summary>
    /// The section list follows the enum's order, and each page id is the enum name, which Selected
    /// parses back.
    /// </summary>
    SettingsWindow(Section first)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        WindowFit.Attach(this);
        Title = Strings.Settings_Title;
        Width = 840;
        Height = PageWidth;
        MinWidth = 780;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        // The synced settings are read before the pages are built.
        SettingsSyncService.Read();
        var sections = new List<SettingsPage>(
            Enum.GetValues<Section>().Select(section => new SettingsPage(
                section.ToString(), SectionTitle(section), Glyph(section), () => Build(section))));
        _panel = new SettingsPanel(sections, Strings.Common_Close, new CoffeeLink(),
            AppIcons.LogoImage(16).Source, "PDF", AboutWindow.Version);
        // The close button and Ctrl+W both close through WindowClosing.CloseSafely.
        _panel.CloseRequested += () => WindowClosing.CloseSafely(this);
        Content = _panel;
        Select(first);
        InputBindings.Add(new KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), Key.W, ModifierKeys.Control));
        // Unsubscribed on Closed, because the static event would otherwise keep calling Refresh on
        // a closed window and keep it reachable.
        SignatureStore.Changed += Refresh;
        Closed += (_, _) => SignatureStore.Changed -= Refresh;
    }

    internal void Select(Section section) => _panel.Select(section.ToString());

    /// <summary>
    /// An id that does not parse, such as a null one, reads as General.
    /// </summary>
    internal Section Selected => Enum.TryParse(_panel.SelectedId, out Section section) ? section : Section.General;

    internal SettingsPanel Panel => _panel;

    /// <summary>
    /// An unbuilt signatures page needs no refresh, because it reads the store when it is first
    /// built.
    /// </summary>
    void Refresh()
    {
        if (_pages.ContainsKey(Section.Signatures)) Fill(Section.Signatures);
    }

    /// <summary>After the sync service applied settings, the open General and Viewing pages are rebuilt on the dispatcher.</summary>
    internal static void SettingsApplied()
    {
        if (s_shown is not { } window) return;
        // Queued on the window's dispatcher, because WPF elements may only be changed on their own
        // thread.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var section in new[] { Section.General, Section.Viewing })
                if (window._pages.ContainsKey(section)) window.Fill(section);
        }));
    }

    /// <summary>
    /// The page is registered before Fill runs, since Fill looks it up in _pages; the same panel is
    /// returned, so later Fills update the displayed element.
    /// </summary>
    FrameworkElement Build(Section section)
    {
        var page = new StackPanel();
        _pages[section] = page;
        Fill(section);
        return page;
    }

    void Fill(Section section)
    {
        _page = _pages[section];
        // Clearing makes a rebuild replace the old rows instead of appending to them.
        _page.Children.Clear();
        switch (section)
        {
            case Section.General: General(); break;
            case Section.Viewing: Viewing(); break;
            case Section.Signatures: Signatures(); break;
            default: About(); break;
        }
        // A card without its own top margin gets a gap above it, unless it
        // directly follows a heading.
        for (var i = 1; i < _page.Children.Count; i++)
            if (_page.Children[i] is Border { Margin.Top: 0 } border
                && _page.Children[i - 1] is not TextBlock { FontSize: 13 })
                border.Margin = new Thickness(0, 18, 0, 0);
    }

    // Every row gets 8 points above and below, unless it sets its own
    // vertical margin; a grid keeps what it has.
    internal static Border Card(params UIElement[] rows)
    {
        // Example: a button with Margin (8,0,0,0) becomes (8,8,0,8); a row Grid from Row is left
        // as it is.
        foreach (var element in rows)
            if (element is FrameworkElement { Margin: { Top: 0, Bottom: 0 } } framework && framework is not Grid)
                framework.Margin = new Thickness(framework.Margin.Left, 8, framework.Margin.Right, 8);
        return SettingsParts.Card(rows);
    }

    internal static Grid Row(string name, UIElement control, string? detail = null)
    {
        // A CheckBox with no content gets the ToggleSwitch style.
        if (control is CheckBox box && box.Content is null)
            box.SetResourceReference(StyleProperty, "ToggleSwitch");
        var row = SettingsParts.Row(name, detail, control);
        var text = row.Children[0];
        // Only the order in Children changes: the first child is moved last, and its attached Grid
        // row and column stay as they were.
        row.Children.RemoveAt(0);
        row.Children.Add(text);
        return row;
    }

    internal static TextBlock Secondary(string text, double size = 13)
    {
        var block = SettingsParts.Sub(text);
        block.FontSize = size;
        return block;
    }

    internal static TextBlock HeadingText(string text) => SettingsParts.GroupTitle(text, first: false);

    internal static TextBlock FooterText(string text) => SettingsParts.Note(text);

    void Heading(string text) => _page.Children.Add(HeadingText(text));

    void Footer(string text) => _page.Children.Add(FooterText(text));

    static ComboBox Choice(string[] titles, int selected, Action<int> chosen)
    {
        // The initial index is set before the handler is attached, so building the box never calls
        // chosen; a selected value of -1 shows no selection.
        var box = new ComboBox { MinWidth = 220 };
        foreach (var title in titles) box.Items.Add(title);
        box.SelectedIndex = selected;
        // A cleared selection (-1) is ignored.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) chosen(box.SelectedIndex); };
        return box;
    }

    static CheckBox Check(bool value, Action<bool> changed)
    {
        var box = SettingsParts.Switch();
        box.IsChecked = value;
        // Click fires only on user toggles, not on the IsChecked set above; an indeterminate state
        // is passed as false.
        box.Click += (_, _) => changed(box.IsChecked ?? false);
        return box;
    }

    internal static Button Button(string text, Action action) => SettingsParts.Button(text, action);

    // General

    void General()
    {
        var preferences = Preferences.Shared;
        // The language at the time the page was built; "" stands for the system language. A
        // rebuild resets this baseline.
        var startedWith = preferences.Language ?? "";
        // One field per language – the first is that of the system.
        var cultures = new[] { "" }.Concat(AppLanguage.Languages.Select(l => l.Culture)).ToList();
        var restart = Row(Strings.Language_RestartNote, Button(Strings.Language_RestartNow, App.Restart));
        restart.Visibility = Visibility.Collapsed;
        var names = new[] { Strings.Language_System }.Concat(AppLanguage.Languages.Select(l => l.Name)).ToArray();
        // A saved culture that is not in the list gives -1, which Max turns into the system entry.
        var language = Choice(names, Math.Max(0, cultures.IndexOf(startedWith)), index =>
        {
            // Example: started with "" and "de" chosen stores "de" and shows the restart row;
            // choosing the system entry again stores null and hides it.
            preferences.Language = cultures[index].Length > 0 ? cultures[index] : null;
            restart.Visibility = cultures[index] == startedWith ? Visibility.Collapsed : Visibility.Visible;
        });
        _page.Children.Add(Card(
            Row(Strings.Settings_Appearance, Choice(
                [Strings.Settings_AppearanceSystem, Strings.Settings_AppearanceLight, Strings.Settings_AppearanceDark],
                (int)preferences.Appearance, index => { preferences.Appearance = (Appearance)index; App.ApplyAppearance(); })),
            Row(Strings.Settings_ShowStart, Check(preferences.ShowStartWindow, value => preferences.ShowStartWindow = value)),
            Row(Strings.Language_Label, language),
            restart));

        var engine = SettingsSyncService.Engine;
        // Sync cards appear only when both an engine and a state are available.
        if (engine is not null && SettingsSyncService.State is { } state)
            foreach (var card in SettingsSyncSection.Build(this, engine, state))
                _page.Children.Add(card);
        UIElement defaultArea = DefaultPdfApp.IsDefault
            ? Secondary(Strings.Settings_DefaultAppIs)
            : Button(Strings.Settings_DefaultAppChoose, DefaultPdfApp.OpenSettings);
        _page.Children.Add(Card(
            Row(Strings.Settings_DefaultApp, defaultArea)));
        Footer(Strings.Settings_DefaultAppDetail);
        Heading(Strings.Settings_Learning);
        _page.Children.Add(Card(
            Row(Strings.Help_WelcomeGuide, Button(Strings.Settings_Show, WelcomeWindow.ShowSingle)),
            Row(Strings.Help_Window, Button(Strings.Settings_OpenHelp, () => HelpWindow.ShowSingle()))));

        // The updates and the installation settings.
        if (Direct.DirectApp.Updates is { } updates)
            foreach (var element in updates.SettingsSection())
                _page.Children.Add(element);
        foreach (var element in Direct.DirectApp.InstallationSettings())
            _page.Children.Add(element);

        _page.Children.Add(Card(
            Direct.ReviewWindow.SettingsRow()));
    }

    // Viewing

    void Viewing()
    {
        var preferences = Preferences.Shared;
        _page.Children.Add(Card(
            Row(Strings.Settings_OpenDocuments, Choice(
                [Strings.Settings_OpenFitWidth, Strings.Settings_OpenFitPage, Strings.Settings_OpenActualSize],
                (int)preferences.OpenZoom, index => preferences.OpenZoom = (OpenZoom)index)),
            Row(Strings.Settings_ShowSidebar, Check(preferences.ShowSidebar, value => preferences.ShowSidebar = value))));
        Footer(Strings.Settings_ViewingFooter);
    }

    // Signatures and certificate

    void Signatures()
    {
        // The spread copies the store's lists, so the page iterates a snapshot.
        SavedSignatures(Strings.Sign_Signatures, [.. SignatureStore.Signatures],
            Strings.Settings_NoSignature, Strings.Sign_NewSignature, Signature.Kind.Signature, first: true);
        SavedSignatures(Strings.Sign_Initials, [.. SignatureStore.Initials],
            Strings.Settings_NoInitials, Strings.Sign_NewInitials, Signature.Kind.Initials);
        Footer(Strings.Settings_SignaturesFooter);

        Heading(Strings.Settings_CertificateHeader);
        // A null result shows a Create button instead of the certificate row; a successful create
        // rebuilds the page to show the new certificate.
        var own = OwnCertificate.Load();
        if (own is not null)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var export = Button(Strings.Settings_Export, () => Export(own));
            export.ToolTip = Strings.Settings_ExportTip;
            actions.Children.Add(export);
            var delete = Button(Strings.Settings_Delete, DeleteOwn);
            delete.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(delete);
            _page.Children.Add(Card(Row(Strings.Settings_MyCertificate, actions,
                own.Name + "\n" + string.Format(Strings.Settings_SelfSignedUntil, own.Info.ValidUntil.ToString("d")))));
        }
        else
            _page.Children.Add(Card(Row(Strings.Settings_MyCertificate,
                Button(Strings.Settings_Create, () => { if (CreateCertificateWindow.Ask(this) != null) Fill(Section.Signatures); }))));
        Footer(Strings.Settings_CertificateFooter);

        // Labels read "Name (host)". FindIndex gives -1 when the current URL is not in the list,
        // which leaves the box empty; a chosen index maps back to the same entry's URL.
        var server = Choice([.. Timestamps.Servers.Select(s => s.Name + " (" + new Uri(s.Url).Host + ")")],
            Array.FindIndex(Timestamps.Servers, s => s.Url == Timestamps.ServerUrl), index => Timestamps.ServerUrl = Timestamps.Servers[index].Url);
        // The server box is enabled only while timestamps are on, and the toggle below updates
        // both settings together.
        server.IsEnabled = Timestamps.IsEnabled;
        _page.Children.Add(Card(
            Row(Strings.Settings_AddTimestamp, Check(Timestamps.IsEnabled, value =>
            { Timestamps.IsEnabled = value; server.IsEnabled = value; })),
            Row(Strings.Settings_TimestampServer, server)));
        Footer(Strings.Settings_TimestampFooter);
    }

    /// <summary>
    /// Each saved item is one DockPanel: the remove button docked right, the thumbnail tile docked
    /// left, and the date filling the rest and aligned right. The empty text appears only when
    /// nothing is saved, and the add button always ends the card.
    /// </summary>
    void SavedSignatures(string heading, List<Signature> saved, string none, string newText, Signature.Kind kind, bool first = false)
    {
        _page.Children.Add(SettingsParts.GroupTitle(heading, first));
        var rows = new List<UIElement>();
        if (saved.Count == 0) rows.Add(Secondary(none));
        foreach (var signature in saved)
        {
            var line = new DockPanel();
            // The remove button goes at the trailing edge.
            var remove = Button(Strings.Settings_Remove, () => SignatureStore.Remove(signature));
            remove.VerticalAlignment = VerticalAlignment.Center;
            // The date in the accessible name tells the remove buttons apart for screen readers.
            AutomationProperties.SetName(remove, $"{Strings.Settings_Remove} {signature.Created:d}");
            DockPanel.SetDock(remove, Dock.Right);
            line.Children.Add(remove);
            // The 1-point border leaves 182 by 50 inside, so the 172 by 44 thumbnail has 5 points
            // of space left and right and 3 above and below.
            var tile = new Border
            {
                Width = 184, Height = 52,
                CornerRadius = new CornerRadius(6), Background = Brushes.White, BorderThickness = new Thickness(1),
                Child = new Image { Source = signature.Thumbnail(172, 44), Width = 172, Height = 44 }
            };
            tile.SetResourceReference(Border.BorderBrushProperty, "SetBorder");
            DockPanel.SetDock(tile, Dock.Left);
            line.Children.Add(tile);
            var date = Secondary(signature.Created.ToString("d"));
            date.Margin = new Thickness(16, 0, 12, 0);
            date.VerticalAlignment = VerticalAlignment.Center;
            date.HorizontalAlignment = HorizontalAlignment.Right;
            line.Children.Add(date);
            rows.Add(line);
        }
        // Unlike the certificate Create button, this does not call Fill; a new signature appears
        // through SignatureStore.Changed.
        var add = Button(newText, () => SignaturePadWindow.Ask(this, kind));
        add.HorizontalAlignment = HorizontalAlignment.Left;
        rows.Add(add);
        _page.Children.Add(Card(rows.ToArray()));
    }

    // About

    void About()
    {
        var links = new List<UIElement>
        {
            SettingsParts.LinkLine(Strings.About_Website, () => OpenLink("https://belsarel.com/pdf"), "https://belsarel.com/pdf", true, null, true),
            SettingsParts.LinkLine(Strings.Help_WelcomeGuide, WelcomeWindow.ShowSingle, null, true, null, false),
            SettingsParts.LinkLine(Strings.Update_WhatsNew, () => OpenLink("https://belsarel.com/pdf/whats-new"), "https://belsarel.com/pdf/whats-new", true, null, true),
            SettingsParts.LinkLine(Strings.About_SupportLink, () => OpenLink(CoffeeLink.SupportAddress), CoffeeLink.SupportAddress, true, null, true),
        };
        // The review link is offered only until a review has been sent.
        if (!Preferences.Shared.ReviewSent)
            links.Add(SettingsParts.LinkLine(Strings.Review_Write, Direct.ReviewWindow.ShowSingle, null, true, null, false));
        links.Add(SettingsParts.LinkLine(Strings.About_Acknowledgements, () => AboutWindow.ShowAcknowledgements(this), null, true, null, false));
        links.Add(SettingsParts.LinkLine(Strings.Settings_BuyCoffee, () => OpenLink(CoffeeLink.Address), CoffeeLink.Address, true, null, true));
        var privacyStack = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        privacyStack.Children.Add(new TextBlock { Text = Strings.Settings_PrivacyHeadline, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var privacyText = SettingsParts.Sub(Strings.Help_Privacy_P1);
        privacyText.Margin = new Thickness(0, 4, 0, 8);
        privacyStack.Children.Add(privacyText);
        privacyStack.Children.Add(SettingsParts.Link(Strings.About_Privacy, () => OpenLink("https://belsarel.com/pdf/privacy"), "https://belsarel.com/pdf/privacy"));

        var stack = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        // Each info line is set to 12 points, with a small left and vertical margin.
        foreach (var info in new[] { Strings.About_Copyright, Strings.About_MadeIn, Strings.About_PdfEngine })
        {
            var infoText = SettingsParts.Sub(info);
            infoText.FontSize = 12;
            infoText.Margin = new Thickness(2, 1, 0, 1);
            stack.Children.Add(infoText);
        }

        _page.Children.Add(SettingsParts.About(AppIcons.Logo, "PDF",
            string.Format(Strings.About_Version, AboutWindow.Version), Strings.Start_Subtitle,
            SettingsParts.Group(Strings.Settings_Links, [.. links]),
            SettingsParts.Group(Strings.Help_Privacy_Title, privacyStack),
            stack));
    }

    void Export(SigningIdentity identity)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = identity.Name + ".cer",
            Filter = Strings.Settings_ExportFilter + "|*.cer",
            DefaultExt = ".cer",
            AddExtension = true,
        };
        // A cancelled or closed dialog writes nothing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // X509ContentType.Cert exports only the public certificate, without the private key.
            File.WriteAllBytes(dialog.FileName, identity.Certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
        }
        catch (Exception error)
        {
            // A write error is shown with the file's name and the exception message, and does not
            // propagate.
            MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(dialog.FileName)), error.Message, MessageBoxImage.Error);
        }
    }

    void DeleteOwn()
    {
        // Ask returns the index of the chosen button, so only 0 (Delete) goes on; any other result
        // leaves the certificate in place.
        if (MessageDialog.Ask(this, Strings.Settings_DeleteCertificateTitle,
                Strings.Settings_DeleteCertificateDetail,
                new[] { Strings.Settings_Delete, Strings.Common_Cancel }, 1, 1, MessageBoxImage.Warning) != 0) return;
        OwnCertificate.Delete();
        // Rebuilding swaps the certificate row for the Create button.
        Fill(Section.Signatures);
    }

    /// <summary>Opens the address through the link opener.</summary>
    internal static void OpenLink(string address) => LinkOpener.Open(new Uri(address));

    /// <summary>
    /// Always executable, so the CanExecuteChanged accessors do nothing.
    /// </summary>
    sealed class Command(Action action) : ICommand
    {
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => action();
    }
}
