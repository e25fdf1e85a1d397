/*
 * Builds a modeless message window in code and turns the user's answer into a task. Each button
 * writes its index and closes the window, and the Closed handler completes the task with the last
 * index written. Present either hands the question to a host-supplied answer function or shows the
 * window beside an owner, on top, or offscreen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObreVia.Direct;

/// <summary>
/// Standalone application message box: titled header with the question next to
/// the application logo, one button per answer.
/// </summary>
public sealed class AlertDialog : Window
{
    private readonly string _heading;
    private readonly IReadOnlyList<string> _buttons;
    private int _result;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Choice does not run inside this window's
    /// Closed handler.
    /// </summary>
    private readonly TaskCompletionSource<int> _choice =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="buttons">Answer texts in order; <paramref name="cancel"/> is the index Escape maps to.</param>
    public AlertDialog(string heading, string text, IReadOnlyList<string> buttons,
        int cancel, int defaultButton = 0)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        WindowFit.Attach(this);
        Title = "PDF";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _heading = heading;
        _buttons = buttons;
        // Starting at the cancel index makes closing by the title bar or Escape report the cancel
        // answer.
        _result = cancel;

        var grid = new Grid { Margin = new Thickness(24, 22, 24, 22) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var image = new Image
        {
            Source = AppIcons.Logo,
            Width = 52, Height = 52,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 18, 0)
        };
        grid.Children.Add(image);

        // Bounded width makes long text wrap instead of widening a window that sizes to its
        // content.
        var textPanel = new StackPanel { MaxWidth = 420, MinWidth = 280 };
        textPanel.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        for (int i = 0; i < buttons.Count; i++)
        {
            // Each handler captures its own copy; capturing i would make every button report
            // buttons.Count.
            int index = i;
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultButton,
                IsCancel = i == cancel
            };
            // The accent style applies only when the resource exists and the default button is not
            // also the cancel button.
            if (i == defaultButton && i != cancel
                && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
                button.Style = accent;
            button.Click += (_, _) =>
            {
                _result = index;
                WindowClosing.CloseSafely(this);
            };
            buttonRow.Children.Add(button);
        }

        var footer = new Border
        {
            Child = buttonRow,
            Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80))
        };
        // The footer is added first so it docks at the bottom, and the grid, as last child, fills
        // the rest.
        var outer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(footer, Dock.Bottom);
        outer.Children.Add(footer);
        outer.Children.Add(grid);
        Content = outer;

        // Completes once, with whatever index was last written before closing.
        Closed += (_, _) => _choice.TrySetResult(_result);
    }

    /// <summary>The answer index; completes when the window closes (X counts as Cancel).</summary>
    public Task<int> Choice => _choice.Task;

    /// <summary>
    /// Shows the window without blocking and returns Choice, so callers await the task rather than
    /// a modal loop.
    /// </summary>
    public Task<int> Present(Window? owner = null)
    {
        // A host that owns the presentation decides on its own surface.
        if (MessageDialog.Answer is { } answer)
            return Task.FromResult(answer(_heading, _buttons));

        // With no visible owner the window stays topmost and gets a taskbar entry so it cannot be
        // lost behind others.
        if (owner != null && owner.IsVisible)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            Topmost = true;
            ShowInTaskbar = true;
        }

        // Offscreen mode overrides the placement: the window still opens, far left of the screen,
        // unactivated and without a taskbar entry.
        if (AppWindows.Offscreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -20000; Top = 0;
            ShowActivated = false;
            ShowInTaskbar = false;
        }

        Show();
        if (!AppWindows.Offscreen) Activate();
        return Choice;
    }

    /// <summary>
    /// A minimized window is restored first, since showing and activating alone leave it minimized.
    /// </summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        if (!AppWindows.Offscreen) Activate();
    }
}
