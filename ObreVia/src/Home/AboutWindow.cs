using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObreVia.Document;
using ObreVia.Foundation;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Home;

/// <summary>Product info: icon, name, version and links; one at a time. </summary>
public sealed class AboutWindow : Window {
    /// <summary>
    /// Holds the open About window, or null once it has closed.
    /// </summary>
    static AboutWindow? s_shown;

    public static void ShowSingle(Window? owner) {
        if (s_shown is null) {
            s_shown = new AboutWindow();
            // Only a visible owner is attached and used for centring; otherwise the centre-screen
            // placement set by the constructor stays.
            if (owner is not null && owner.IsVisible) {
                s_shown.Owner = owner;
                s_shown.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // Clearing the field on close makes the next call build a new window, since a closed
            // WPF window cannot be shown again.
            s_shown.Closed += (_, _) => s_shown = null;
            s_shown.Show();
        }
        // Runs for new and existing windows alike, bringing the single instance to the front.
        s_shown.Activate();
    }

    /// <summary>Major.Minor, plus .Build when it is set. </summary>
    public static string Version {
        get {
            Version v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
        }
    }

    AboutWindow() {
        SetResourceReference(StyleProperty, typeof(Window));
        // Underscores mark access keys in menu text, so they are removed for the title.
        Title = Strings.Help_About.Replace("_", "");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = Panel(this, false);
    }

    /// <summary>
    /// Compact mode left-aligns everything, drops the outer margin and lets the subtitle wrap at
    /// 520 instead of 320; owner is used only as the owner of the acknowledgements window.
    /// </summary>
    public static StackPanel Panel(Window owner, bool compact) {
        HorizontalAlignment center = compact ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        StackPanel stack = new() { Margin = compact ? new Thickness(0) : new Thickness(40, 32, 40, 28), MinWidth = 320 };
        stack.Children.Add(new Image { Source = AppIcons.Logo, Width = 96, Height = 96, HorizontalAlignment = center });
        stack.Children.Add(new TextBlock { Text = Strings.App_Name, FontSize = 22, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = center, Margin = new Thickness(0, 14, 0, 0) });
        stack.Children.Add(new TextBlock { Text = string.Format(Strings.About_Version, Version),
            Opacity = 0.75, HorizontalAlignment = center, Margin = new Thickness(0, 4, 0, 0) });
        stack.Children.Add(new TextBlock { Text = Strings.Start_Subtitle, TextWrapping = TextWrapping.Wrap,
            TextAlignment = compact ? TextAlignment.Left : TextAlignment.Center,
            MaxWidth = compact ? 520 : 320, HorizontalAlignment = center, Margin = new Thickness(0, 14, 0, 0) });

        StackPanel links = new() { HorizontalAlignment = center, Margin = new Thickness(0, 18, 0, 0) };
        links.Children.Add(Link(Strings.About_Website, () => LinkOpener.Open(new Uri("https://docs-app.example/pdf")), center));
        links.Children.Add(Link(Strings.About_Privacy, () => LinkOpener.Open(new Uri("https://docs-app.example/pdf/privacy")), center));
        links.Children.Add(Link(Strings.Help_Support.Replace("_", ""), () => LinkOpener.Open(new Uri("mailto:support@docs-app.example?subject=BelsaRel%20PDF%20for%20Windows")), center));
        links.Children.Add(Link(Strings.About_Acknowledgements, () => ShowAcknowledgements(owner), center));
        stack.Children.Add(links);
        stack.Children.Add(new TextBlock { Text = Strings.About_Copyright, FontSize = 12, Opacity = 0.6,
            HorizontalAlignment = center, Margin = new Thickness(0, 18, 0, 0) });
        return stack;
    }

    static TextBlock Link(string text, Action action, HorizontalAlignment align) {
        Hyperlink link = new(new Run(text));
        // Each hyperlink runs its action on click; the TextBlock wrapper is needed because a
        // Hyperlink is inline content.
        link.Click += (_, _) => action();
        return new TextBlock(link) { HorizontalAlignment = align, Margin = new Thickness(0, 3, 0, 3) };
    }

    /// <summary>The bundled licence texts, shown in a read-only window. </summary>
    internal static void ShowAcknowledgements(Window owner) {
        string text = "";
        // Missing files are skipped silently, so with neither present the window shows an empty
        // text box.
        foreach (string file in new[] { "Acknowledgements-PDFium.txt", "Acknowledgements-Liberation.txt" }) {
            string path = Path.Combine(AppContext.BaseDirectory, file);
            if (File.Exists(path)) {
                // Only the second file gets a heading, separating it from the first.
                if (file.Contains("Liberation")) text += "\n\n==== Liberation Fonts (SIL Open Font License) ====\n\n";
                text += File.ReadAllText(path);
            }
        }
        Window window = new() { Title = Strings.About_Acknowledgements, Owner = owner, Width = 720, Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // The comma-separated font names act as a fallback list.
        window.Content = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12, BorderThickness = new Thickness(0),
            Padding = new Thickness(12) };
        // Uses the resource keyed by the Window type, as the About window does, so both windows
        // share the same style.
        window.SetResourceReference(StyleProperty, typeof(Window));
        window.Show();
    }
}
