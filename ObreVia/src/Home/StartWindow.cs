/*
 * The start window, shown when no document is open: the app's logo and name, the ways to begin
 * (New, Open, Combine, From pictures), the recent files with a Clear link, and a hint that files
 * can be dropped on it. One at a time. With "Show start window" turned off in the settings, a new
 * blank document takes its place.
 */
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Foundation;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Home;

public sealed class StartWindow : Window
{
    static StartWindow? s_shown;

    readonly StackPanel _recent = new();

    public static void ShowSingle()
    {
        if (!Preferences.Shared.ShowStartWindow && s_shown is null)
        {
            DocumentOpener.NewBlank();
            return;
        }
        if (WindowClosing.Defer(s_shown, ShowSingle))
            return;
        if (s_shown is null)
        {
            s_shown = new StartWindow();
            s_shown.Closed += (_, _) => s_shown = null;
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        AppWindows.Activate(s_shown);
    }

    /// <summary>Closes the start window once a document has taken over.</summary>
    public static void CloseIfShown()
    {
        if (s_shown is not null)
            WindowClosing.CloseSafely(s_shown);
    }

    StartWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        WindowFit.Attach(this);
        Title = Strings.App_Name;
        Width = 820;
        Height = 540;
        MinWidth = 600;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AllowDrop = true;

        // The ways to begin, under the logo and name.
        StackPanel begin = new() { Width = 260, Margin = new Thickness(32, 32, 24, 24) };
        begin.Children.Add(AppIcons.LogoImage(64).Also(image => image.HorizontalAlignment = HorizontalAlignment.Left));
        begin.Children.Add(new TextBlock { Text = Strings.App_Name, FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        begin.Children.Add(new TextBlock { Text = Strings.Start_Subtitle, TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 4, 0, 20) });
        begin.Children.Add(Action(Strings.Start_New, DocumentOpener.NewBlank, accent: true));
        begin.Children.Add(Action(Strings.Start_Open, () => DocumentOpener.OpenWithDialog(this)));
        begin.Children.Add(Action(Strings.Start_Combine, () => DocumentOpener.CombineWithDialog(this)));
        begin.Children.Add(Action(Strings.Start_FromPictures, () => DocumentOpener.NewFromPicturesWithDialog(this)));

        // The recent files, with Clear beside their heading.
        DockPanel recentHead = new() { Margin = new Thickness(0, 0, 0, 8) };
        TextBlock clear = (TextBlock)SettingsParts.Link(Strings.Start_ClearRecents, () => { RecentDocuments.Clear(); FillRecent(); }, null);
        DockPanel.SetDock(clear, Dock.Right);
        recentHead.Children.Add(clear);
        recentHead.Children.Add(new TextBlock { Text = Strings.Start_Recent, FontSize = 16, FontWeight = FontWeights.SemiBold });
        DockPanel recent = new() { Margin = new Thickness(24, 32, 32, 16) };
        DockPanel.SetDock(recentHead, Dock.Top);
        recent.Children.Add(recentHead);
        recent.Children.Add(new ScrollViewer { Content = _recent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        FillRecent();

        TextBlock hint = SettingsParts.Note(Strings.Start_DropHint);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Margin = new Thickness(24, 0, 24, 16);

        DockPanel root = new();
        DockPanel.SetDock(hint, Dock.Bottom);
        root.Children.Add(hint);
        DockPanel.SetDock(begin, Dock.Left);
        root.Children.Add(begin);
        root.Children.Add(recent);
        Content = root;

        // Files dropped here open as they would from the command line.
        DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        // Opened once the drop is over, since opening a document closes this window.
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                Dispatcher.BeginInvoke(() => DocumentOpener.Open(files));
        };
        // The list may have changed while a document was open beside this window.
        Activated += (_, _) => FillRecent();
    }

    void FillRecent()
    {
        _recent.Children.Clear();
        if (RecentDocuments.Paths.Count == 0)
            _recent.Children.Add(SettingsParts.Sub(Strings.Start_NoRecents));
        foreach (string path in RecentDocuments.Paths)
        {
            StackPanel text = new();
            text.Children.Add(new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(SettingsParts.Sub(Path.GetDirectoryName(path) ?? "").Also(folder => folder.TextTrimming = TextTrimming.CharacterEllipsis));
            Button open = new()
            {
                Content = text, ToolTip = path,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 6, 8, 6),
            };
            open.Click += (_, _) =>
            {
                // A file that is gone is named in a note by the opener and leaves the list.
                if (!File.Exists(path))
                {
                    RecentDocuments.Remove(path);
                    FillRecent();
                }
                DocumentOpener.Open([path]);
            };
            Button remove = new()
            {
                Content = "\uE711", ToolTip = Strings.Start_RemoveTooltip,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            };
            remove.SetResourceReference(FontFamilyProperty, "IconFont");
            System.Windows.Automation.AutomationProperties.SetName(remove, Strings.Start_Remove);
            remove.Click += (_, _) => { RecentDocuments.Remove(path); FillRecent(); };
            DockPanel line = new() { Margin = new Thickness(0, 0, 0, 2) };
            DockPanel.SetDock(remove, Dock.Right);
            line.Children.Add(remove);
            line.Children.Add(open);
            _recent.Children.Add(line);
        }
    }

    static Button Action(string text, Action action, bool accent = false)
    {
        Button button = new() { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(12, 8, 12, 8) };
        if (accent && Application.Current?.TryFindResource("AccentButtonStyle") is Style style)
            button.Style = style;
        button.Click += (_, _) => action();
        return button;
    }
}
