/*
 * Moves a window's caption into its own top row: the system title bar goes (WindowChrome with no
 * caption), the window's top band drags, double-click maximizes, and minimize, maximize and close
 * buttons sit at the band's right end. The width those buttons take is handed back, so the row
 * keeps that room free.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;

namespace ObreVia.Foundation;

public static class TitleBar
{
    // The caption buttons' size, as Windows draws its own.
    const double ButtonWidth = 46;
    const double ButtonHeight = 40;

    /// <summary>
    /// <paramref name="root"/> is the window's content, <paramref name="lead"/> the element at the
    /// start of the top row; the band as tall as the lead drags the window.
    /// </summary>
    public static void Attach(Window window, FrameworkElement root, FrameworkElement lead, Action<double> setCaptionWidth)
    {
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            // One pixel of frame keeps the system's shadow round the window.
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            UseAeroCaptionButtons = false,
        });

        void Toggle() => window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        Button maximize = Caption("\uE922", Toggle);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        buttons.Children.Add(Caption("\uE921", () => window.WindowState = WindowState.Minimized));
        buttons.Children.Add(maximize);
        buttons.Children.Add(Caption("\uE8BB", () => WindowClosing.CloseSafely(window)));

        // The buttons lie over the right end of the window's content.
        Grid host = new();
        window.Content = null;
        host.Children.Add(root);
        host.Children.Add(buttons);
        window.Content = host;
        setCaptionWidth(buttons.Children.Count * ButtonWidth);

        // A maximized window reaches past the screen by its resize border; the margin keeps the
        // content on the screen.
        window.StateChanged += (_, _) =>
        {
            host.Margin = window.WindowState == WindowState.Maximized ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
            maximize.Content = window.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        };

        // Controls in the band take their own clicks; a press that reaches the window landed on
        // the band's free space.
        window.MouseLeftButtonDown += (_, e) =>
        {
            Point at = e.GetPosition(lead);
            if (at.Y < 0 || at.Y > lead.ActualHeight)
                return;
            if (e.ClickCount == 2 && window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
                Toggle();
            else if (e.ClickCount == 1)
                window.DragMove();
        };
    }

    static Button Caption(string glyph, Action click)
    {
        Button button = new()
        {
            Content = glyph,
            Width = ButtonWidth,
            Height = ButtonHeight,
            FontSize = 10,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
        };
        button.SetResourceReference(Control.FontFamilyProperty, "IconFont");
        button.Click += (_, _) => click();
        return button;
    }
}
