/*
 * The pieces settings pages are built from: cards of rows, a row with its name, detail and
 * control, headings, notes, switches, buttons, links and the About block. Colours come from the
 * Fluent theme by resource key, so the pieces follow light and dark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObreVia.Foundation;

public static class SettingsParts
{
    /// <summary>A rounded card holding the rows one under another; it sets no top margin.</summary>
    public static Border Card(params UIElement[] rows)
    {
        StackPanel stack = new();
        foreach (UIElement row in rows)
            stack.Children.Add(row);
        Border card = new()
        {
            Child = stack,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 4, 16, 4),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return card;
    }

    /// <summary>
    /// A row: first child a StackPanel with the name and, when given, the detail under it; the
    /// control at the right.
    /// </summary>
    public static Grid Row(string name, string? detail, UIElement control)
    {
        Grid row = new() { MinHeight = 48, Margin = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel texts = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        texts.Children.Add(new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap });
        if (detail is not null)
            texts.Children.Add(Sub(detail));
        row.Children.Add(texts);
        if (control is FrameworkElement element)
            element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>Secondary text.</summary>
    public static TextBlock Sub(string text)
    {
        TextBlock block = new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>A heading over a group of cards; the first on a page sits at the top.</summary>
    public static TextBlock GroupTitle(string text, bool first)
        => new()
        {
            Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, first ? 0 : 28, 0, 8),
        };

    /// <summary>A note under a card.</summary>
    public static TextBlock Note(string text)
    {
        TextBlock block = Sub(text);
        block.Margin = new Thickness(2, 8, 0, 0);
        return block;
    }

    /// <summary>An on/off switch, without content.</summary>
    public static CheckBox Switch() => new() { MinWidth = 0 };

    public static Button Button(string text, Action action)
    {
        Button button = new() { Content = text, MinWidth = 96 };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// One line of a link list. An <paramref name="address"/> shows as the tooltip, a
    /// <paramref name="detail"/> under the text, and <paramref name="external"/> marks a link that
    /// leaves the app for the browser.
    /// </summary>
    public static UIElement LinkLine(string text, Action open, string? address, bool enabled, string? detail, bool external)
    {
        StackPanel line = new() { Margin = new Thickness(0, 6, 0, 6), IsEnabled = enabled };
        TextBlock link = (TextBlock)Link(external ? text + " \u2197" : text, open, address);
        line.Children.Add(link);
        if (detail is not null)
            line.Children.Add(Sub(detail));
        return line;
    }

    /// <summary>A link in running text.</summary>
    public static UIElement Link(string text, Action open, string? address)
    {
        Hyperlink link = new(new Run(text)) { ToolTip = address };
        link.Click += (_, _) => open();
        return new TextBlock(link) { TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>A titled card holding the items.</summary>
    public static UIElement Group(string title, params UIElement[] items)
    {
        StackPanel group = new() { Margin = new Thickness(0, 18, 0, 0) };
        group.Children.Add(GroupTitle(title, first: true));
        group.Children.Add(Card(items));
        return group;
    }

    /// <summary>The About block: logo, product, version and subtitle, then the sections.</summary>
    public static UIElement About(ImageSource logo, string product, string version, string subtitle, params UIElement[] sections)
    {
        StackPanel about = new();
        StackPanel head = new() { Orientation = Orientation.Horizontal };
        head.Children.Add(new Image { Source = logo, Width = 64, Height = 64, Margin = new Thickness(0, 0, 16, 0) });
        StackPanel names = new() { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Text = product, FontSize = 22, FontWeight = FontWeights.SemiBold });
        names.Children.Add(Sub(version));
        head.Children.Add(names);
        about.Children.Add(head);
        TextBlock line = Sub(subtitle);
        line.Margin = new Thickness(0, 12, 0, 0);
        about.Children.Add(line);
        foreach (UIElement section in sections)
            about.Children.Add(section);
        return about;
    }
}
