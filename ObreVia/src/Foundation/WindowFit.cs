/*
 * Keeps a WPF window inside the work area of its monitor until it has been shown once, working in
 * device pixels through Win32 calls. Attach runs once per window and installs a message hook as
 * soon as the window has a handle. Before the hook is added, a window that is not yet visible has
 * its minimum lowered to the space its nearest monitor offers. If it sizes to its content, its
 * maximum is also capped and a body that is too tall gets a scroller. The hook then rewrites each
 * WM_WINDOWPOSCHANGING through Fit, up to and including the message that shows the window. Fit and
 * Span are pure arithmetic, and WorkAreaForChecks lets them be driven without a real monitor.
 */
namespace ObreVia.Foundation;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

/// <summary>
/// Fits a dialog into the work area of the display it opens on, keeping a margin,
/// until it is first shown. A window that is not in the normal state is left alone,
/// and an inset no larger than the invisible border counts as inside.
///
/// Before the first show, a window that sizes to its content also gets its maximum
/// capped by the work area and scrolls its body when that is too tall.
/// </summary>
public static class WindowFit
{
    /// <summary>
    /// In device-independent units. Fit and the hook scale it by the window's DPI, so at 144 DPI it
    /// becomes round(8 × 1.5) = 12 pixels.
    /// </summary>
    public const double Margin = 8;

    /// <summary>
    /// Marks a window that Attach has already handled, so a second call adds no second hook or
    /// handler.
    /// </summary>
    private static readonly DependencyProperty FittedProperty =
        DependencyProperty.RegisterAttached("Fitted", typeof(bool), typeof(WindowFit),
            new PropertyMetadata(false));

    /// <summary>
    /// In device-independent units. Hook subtracts it twice from each work-area dimension, and Fit
    /// lets a window overhang the area by this much without counting as outside.
    /// </summary>
    private const double InvisibleBorder = 8;

    /// <summary>
    /// Each thread sees its own value, so a value set on one thread leaves Fit unchanged on every
    /// other thread.
    /// </summary>
    [ThreadStatic]
    private static Int32Rect? s_workAreaForChecks;

    /// <summary>
    /// The work area Fit checks against, in device pixels. null asks Win32.
    /// Thread-static so the checks can drive Fit without touching any window.
    /// </summary>
    internal static Int32Rect? WorkAreaForChecks
    {
        get => s_workAreaForChecks;
        set => s_workAreaForChecks = value;
    }

    public static void Attach(Window window)
    {
        // A repeated Attach returns here.
        if ((bool)window.GetValue(FittedProperty))
            return;
        window.SetValue(FittedProperty, true); 

        // The hook needs an HWND. A window that already has one is hooked at once; otherwise
        // hooking waits until SourceInitialized creates it.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            Hook(window);
        else
            window.SourceInitialized += (_, _) => Hook(window);
    }

    /// <summary>
    /// Lowers a minimum the available size cannot hold; a size that is not positive
    /// leaves the minimum as it is.
    /// </summary>
    private static void LowerMinimum(Window window, double width, double height)
    {
        // Only lowers a minimum and never raises it. Example: MinWidth 1400 with width 1264 gives
        // 1264, and a width of 0 or less changes nothing.
        if (width > 0 && window.MinWidth > width)
            window.MinWidth = width;
        if (height > 0 && window.MinHeight > height)
            window.MinHeight = height;
    }

    /// <summary>
    /// A window much shorter than its natural height is arranged for scrolling instead:
    /// its body moves into a ScrollViewer. In a DockPanel with a child docked to the bottom,
    /// only the last, filling child moves, so the bottom row still pins to the bottom.
    /// The body is measured against the window width, or its maximum where none is set.
    /// </summary>
    private static void ScrollBodyWhenTooTall(Window window, double height)
    {
        if (window.Content is not FrameworkElement body || body is ScrollViewer)
            return;
        // An explicit Width wins; otherwise the measure uses MaxWidth, which is infinite unless
        // set.
        double width = !double.IsNaN(window.Width) ? window.Width
            : double.IsInfinity(window.MaxWidth) ? double.PositiveInfinity : window.MaxWidth;
        body.Measure(new Size(width, double.PositiveInfinity));
        // Returns when the measured height plus 40 fits. Example: desired 900 against 1064 gives
        // 940, so nothing changes, while desired 1100 gives 1140, which goes on to scroll.
        if (body.DesiredSize.Height + 40 <= height)
            return;
        // Wraps only the last child, and only when LastChildFill is set, an earlier child is
        // docked to the bottom and that last child is not already a ScrollViewer.
        if (window.Content is DockPanel panel && panel.LastChildFill
            && panel.Children.Count >= 2
            && panel.Children.Cast<UIElement>().Take(panel.Children.Count - 1)
                .Any(child => DockPanel.GetDock(child) == Dock.Bottom)
            && panel.Children[^1] is FrameworkElement rest and not ScrollViewer)
        {
            // The child is removed before it is wrapped, because a WPF element can have only one
            // logical parent.
            panel.Children.Remove(rest);
            panel.Children.Add(Scroller(rest));
        }
        else
        {
            // Clearing Content detaches the body from the window before it becomes the
            // ScrollViewer's content.
            window.Content = null;
            window.Content = Scroller(body);
        }
    }

    /// <summary>
    /// With horizontal scrolling disabled, the content is laid out to the viewer's width and only
    /// scrolls vertically. Focusable false keeps the viewer itself from taking keyboard focus.
    /// </summary>
    private static ScrollViewer Scroller(UIElement body) =>
        new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };

    private static void Hook(Window window)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        var source = HwndSource.FromHwnd(hwnd);
        if (source is null)
            return;

        // A window already visible is left alone; otherwise the hook fits it up to and
        // including the message that shows it.
        bool shown = Native.IsWindowVisible(hwnd);
        // This runs once, before the hook is added, and is skipped for a window that is already
        // visible.
        if (!shown)
        {
            Native.GetWindowRect(hwnd, out Native.RECT first);
            double dpi = Native.GetDpiForWindow(hwnd); // maps a dip into device px
            // A DPI of 0 falls back to scale 1. At 144 DPI the scale is 1.5.
            double scale = dpi > 0 ? dpi / 96 : 1;
            // Each side is at least 1 so MonitorFromRect gets a non-empty rectangle even before
            // the window has a size.
            var firstRect = new Int32Rect(first.Left, first.Top,
                Math.Max(1, first.Right - first.Left), Math.Max(1, first.Bottom - first.Top));
            // Takes the nearest monitor, so a window not yet on any monitor still gets an area.
            // Example: a 1920-pixel-wide area at scale 1.5 gives 1280 − 16 = 1264 units.
            if ((WorkAreaForChecks ?? WorkArea(firstRect, nearest: true)) is { } workArea)
            {
                double availWidth = workArea.Width / scale - 2 * InvisibleBorder;
                double availHeight = workArea.Height / scale - 2 * InvisibleBorder;
                LowerMinimum(window, availWidth, availHeight);
                // A window sized to its content is capped by the work area as well.
                if (window.SizeToContent != SizeToContent.Manual)
                {
                    // MaxWidth and MaxHeight are infinite by default, so any finite available size
                    // caps them.
                    if (availWidth < window.MaxWidth)
                        window.MaxWidth = availWidth;
                    if (availHeight < window.MaxHeight)
                        window.MaxHeight = availHeight;
                    ScrollBodyWhenTooTall(window, availHeight);
                }
            }
        }
        source.AddHook((IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            // WM_WINDOWPOSCHANGING, not WM_WINDOWPOSCHANGED: the position is still negotiable.
            if (message != Native.WM_WINDOWPOSCHANGING || shown || lParam == IntPtr.Zero)
                return IntPtr.Zero;
            var wp = Marshal.PtrToStructure<Native.WINDOWPOS>(lParam);
            // The message that shows the window sets shown and is still fitted below.
            if ((wp.flags & Native.SWP_SHOWWINDOW) != 0)
                shown = true;

            // Minimized and maximized windows are never adjusted.
            if (window.WindowState != WindowState.Normal)
                return IntPtr.Zero;

            Native.GetWindowRect(hwnd, out Native.RECT current); // device pixels

            // Fields the flags leave alone are taken from the current rect.
            var bounds = new Int32Rect(
                (wp.flags & Native.SWP_NOMOVE) != 0 ? current.Left : wp.x,
                (wp.flags & Native.SWP_NOMOVE) != 0 ? current.Top : wp.y,
                (wp.flags & Native.SWP_NOSIZE) != 0 ? current.Right - current.Left : wp.cx,
                (wp.flags & Native.SWP_NOSIZE) != 0 ? current.Bottom - current.Top : wp.cy);
            // An empty or negative size is passed through unchanged.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return IntPtr.Zero;

            uint dpi = Native.GetDpiForWindow(hwnd);
            double scale = dpi > 0 ? dpi / 96d : 1;
            // The hook uses the monitor the rectangle overlaps most. A rectangle that overlaps no
            // monitor gets null, and the message passes unchanged.
            if ((WorkAreaForChecks ?? WorkArea(bounds)) is not { } area)
                return IntPtr.Zero;
            int margin = (int)double.Round(Margin * scale);
            // Converts the minimum to device pixels and caps it at the room inside the margins, so
            // Fit never asks for more than the area can hold.
            var minimum = new Size(
                Math.Min(Math.Max(0, window.MinWidth) * scale, area.Width - 2 * margin),
                Math.Min(Math.Max(0, window.MinHeight) * scale, area.Height - 2 * margin));

            // Where the work area cannot hold the minimum, the window's minimum is lowered too.
            if (minimum.Width < window.MinWidth * scale - 0.5
                || minimum.Height < window.MinHeight * scale - 0.5)
            {
                window.Dispatcher.BeginInvoke(() =>
                    LowerMinimum(window, minimum.Width / scale, minimum.Height / scale));
            }

            Int32Rect fitted = Fit(bounds, area, minimum, scale);
            // If nothing changed, the message is left untouched.
            if (fitted.Equals(bounds))
                return IntPtr.Zero;

            wp.x = fitted.X;
            wp.y = fitted.Y;
            wp.cx = fitted.Width;
            wp.cy = fitted.Height;
            // SWP_NOMOVE or SWP_NOSIZE would make Windows ignore the new values, so both are
            // cleared.
            wp.flags &= ~(Native.SWP_NOMOVE | Native.SWP_NOSIZE); // let Windows apply it
            Marshal.StructureToPtr(wp, lParam, false);
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Axis by axis, keep what already fits and otherwise place the wanted size into the
    /// area inside the margin. An invisible inset of a few device pixels counts as inside.
    /// </summary>
    public static Int32Rect Fit(Int32Rect window, Int32Rect area, Size min, double scale)
    {
        // Both values are rounded to whole device pixels.
        int inset = (int)double.Round(InvisibleBorder * scale);
        int margin = (int)double.Round(Margin * scale);

        (int x, int width) = Span(window.X, window.Width, area.X, area.Width,
            before: inset, after: inset, margin, min.Width);
        (int y, int height) = Span(window.Y, window.Height, area.Y, area.Height,
            before: 0, after: inset, margin, min.Height);
        return new(x, y, width, height);
    }

    /// <summary>
    /// One axis. <paramref name="before"/> is the inset allowed at the window's start,
    /// <paramref name="after"/> at its end.
    /// </summary>
    private static (int Start, int Length) Span(int start, int length,
        int areaStart, int areaLength, int before, int after, int margin, double min)
    {
        // A window that already fits is kept where it is. The top edge has no allowance (before is
        // 0 for Y), while left, right and bottom may overhang by the inset.
        if (start >= areaStart - before && start + length <= areaStart + areaLength + after)
            return (start, length);

        // A size the area no longer permits is cut back to what it does, but not below the minimum.
        int room = Math.Max(1, areaLength - 2 * margin);
        // Example with scale 1, area 0–1920 and start 1900: length 400 gives room 1904 and fitted
        // 400. If the minimum were 2000, fitted would be 2000, which exceeds the room.
        int fitted = Math.Max(Math.Min(length, room), (int)Math.Ceiling(min));

        // Clamped inside the margin while the window fits there; otherwise placed at its start.
        int low = areaStart + margin;
        // Continuing the example, low is 8 and the clamp range is 8 to 1512, so the window moves
        // to 1512 and ends 8 pixels before the edge. A window larger than the room starts at 8.
        return (fitted <= room ? Math.Clamp(start, low, low + room - fitted) : low, fitted);
    }

    /// <summary>
    /// The work area of the monitor <paramref name="window"/> overlaps most, or null where it
    /// overlaps none; with <paramref name="nearest"/> the nearest monitor is taken instead.
    /// </summary>
    private static Int32Rect? WorkArea(Int32Rect window, bool nearest = false)
    {
        var rect = new Native.RECT
        {
            Left = window.X, Top = window.Y,
            Right = window.X + window.Width, Bottom = window.Y + window.Height,
        };
        // MONITOR_DEFAULTTONULL returns a zero handle when the rectangle overlaps no monitor, and
        // the method returns null in that case.
        nint monitorHandle = Native.MonitorFromRect(ref rect, nearest ? Native.MONITOR_DEFAULTTONEAREST : Native.MONITOR_DEFAULTTONULL);
        // GetMonitorInfo needs cbSize set to the structure's size before the call.
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        if (monitorHandle == IntPtr.Zero || !Native.GetMonitorInfo(monitorHandle, ref info))
            return null;
        // rcWork excludes the taskbar and docked toolbars, unlike rcMonitor.
        Native.RECT area = info.rcWork;
        return new(area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top);
    }

    private static class Native
    {
        public const int WM_WINDOWPOSCHANGING = 0x0046;

        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_SHOWWINDOW = 0x0040;

        public const uint MONITOR_DEFAULTTONULL = 0;
        public const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(nint hwnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint hwnd);

        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(nint hwnd);

        [DllImport("user32.dll")]
        public static extern nint MonitorFromRect(ref RECT rect, uint flags);

        [DllImport("user32.dll")]
        public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

        /// <summary>
        /// The field order matches the Win32 WINDOWPOS structure, since the hook reads and writes
        /// it in place through lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS
        {
            public nint hwnd, hwndInsertAfter;
            public int x, y, cx, cy;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }
    }
}
