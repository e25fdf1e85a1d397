/*
 * A modal dialog that lets someone rewrite a piece of text in a multi-line box and hands the new
 * text back. Ask builds the window and centres it on the owner when that owner is visible. It
 * blocks in ShowDialog and then returns _result. Only the Change button sets that field, storing
 * the edited text with CRLF line breaks reduced to LF, so any other way of closing returns null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ObreVia.Resources;

namespace ObreVia.Viewer;

/// <summary>Edits the whole text of one text element.</summary>
public sealed class EditTextWindow : Window
{
    readonly TextBox _text;
    /// <summary>
    /// Stays null unless Change is clicked, which is how Ask reports a cancel, Escape or a closed
    /// window.
    /// </summary>
    string? _result;

    /// <summary>Shows the editor; the new text, or null when cancelled.</summary>
    public static string? Ask(Window? owner, string text)
    {
        var window = new EditTextWindow(text);
        // A hidden owner is not used, so the dialog keeps the screen-centred placement set in the
        // constructor.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        window.ShowDialog();
        return window._result;
    }

    EditTextWindow(string text)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Tool_EditText;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        StackPanel body = new()
        {
            Margin = new Thickness(24, 20, 24, 20),
        };
        body.Children.Add(new TextBlock
        {
            Text = Strings.EditText_WindowPrompt,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            MaxWidth = 420,
        });

        _text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 420,
            Height = 150,
            Margin = new Thickness(0, 12, 0, 0),
        };
        _text.Text = text;
        AutomationProperties.SetName(_text, Strings.Tool_EditText);
        body.Children.Add(_text);

        var change = new Button { Content = Strings.EditText_Change, MinWidth = 96 };
        if (Application.Current.TryFindResource("AccentButtonStyle") is Style accent)
            change.Style = accent;
        change.Click += (_, _) =>
        {
            // With AcceptsReturn the box stores Enter as "\r\n"; for example "a\r\nb" is returned
            // as "a\nb". Setting DialogResult also closes the modal window.
            _result = _text.Text.Replace("\r\n", "\n");
            DialogResult = true;
        };

        // IsCancel lets Escape close the dialog without touching _result.
        var cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(change);
        actions.Children.Add(cancel);

        // The bottom strip: a divider above the buttons, which sit on the right.
        var border = new Border
        {
            Child = actions,
            Padding = new Thickness(24, 16, 24, 16),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        border.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");

        var root = new DockPanel();
        // The strip is added first and docked to the bottom, so the body fills the space left
        // above it.
        DockPanel.SetDock(border, Dock.Bottom);
        root.Children.Add(border);
        root.Children.Add(body);
        Content = root;

        Loaded += (_, _) =>
        {
            // The caret goes after the last character, so typing continues the existing text.
            _text.Focus();
            _text.CaretIndex = _text.Text.Length;
        };
    }
}
