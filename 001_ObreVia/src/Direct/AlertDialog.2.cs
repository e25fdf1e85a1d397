using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Direct;

/// <summary>
/// The standalone branch's message dialog: a heading, a text and a row of buttons.
/// <see cref="Choice"/> completes with the clicked button's index, or the cancel index
/// when the window is closed otherwise.
/// </summary>
public sealed class AlertDialog : Window
{
    private readonly TaskCompletionSource<int> _choice = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _heading;
    private readonly IReadOnlyList<string> _buttons;
    private int _result;

    public AlertDialog(string heading, string text, IReadOnlyList<string> buttons, int cancel,
        int defaultButton = 0)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.App_Name;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _heading = heading;
        _buttons = buttons;
        _result = cancel;

        var body = new Grid { Margin = new Thickness(24, 22, 24, 22) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(new Image
        {
            Source = AppIcons.Logo, Width = 52, Height = 52,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 18, 0),
        });
        var column = new StackPanel { MaxWidth = 420, MinWidth = 280 };
        column.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 18, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        column.Children.Add(new TextBlock
        {
            Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });
        Grid.SetColumn(column, 1);
        body.Children.Add(column);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        };
        for (int i = 0; i < buttons.Count; i++)
        {
            int index = i;
            var button = new Button
            {
                Content = buttons[i], MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultButton, IsCancel = i == cancel,
            };
            if (i == defaultButton && i != cancel
                && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
                button.Style = accent;
            button.Click += (_, _) => { _result = index; Close(); };
            row.Children.Add(button);
        }

        Content = new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                new Border
                {
                    Padding = new Thickness(24, 16, 24, 16),
                    Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
                    Child = row,
                }.Also(e => DockPanel.SetDock(e, Dock.Bottom)),
                body,
            },
        };
        Closed += (_, _) => _choice.TrySetResult(_result);
    }

    public Task<int> Choice => _choice.Task;

    public Task<int> Present(Window? owner = null)
    {
        if (MessageDialog.Answer is { } scripted)
            return Task.FromResult(scripted(_heading, _buttons));
        if (owner is { IsVisible: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            Topmost = true;
            ShowInTaskbar = true;
        }
        if (AppWindows.Offscreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -20000;
            Top = 0;
            ShowActivated = false;
            ShowInTaskbar = false;
        }
        Show();
        if (!AppWindows.Offscreen) Activate();
        return Choice;
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        if (!AppWindows.Offscreen) Activate();
    }
}
