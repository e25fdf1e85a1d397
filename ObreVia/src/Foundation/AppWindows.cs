/*
 * Keeps the app's own windows: document windows, the start, settings and compare windows register
 * through Track. It remembers them in opening order (Documents) and in order of activation
 * (Latest), raises LastWindowClosed when the last one closes, and closes them all for quitting.
 * In offscreen mode (render checks) every tracked window opens far off the screen, unactivated.
 */
using System.Windows;
using System.Windows.Threading;
using ObreVia.Document;

namespace ObreVia.Foundation;

public static class AppWindows
{
    // Opening order.
    static readonly List<Window> s_windows = [];
    // Activation order, the latest last.
    static readonly List<Window> s_activated = [];

    /// <summary>Set from --offscreen: windows open off the screen, for render checks.</summary>
    public static bool Offscreen { get; set; }

    /// <summary>Raised when the last tracked window has closed.</summary>
    public static event Action? LastWindowClosed;

    /// <summary>The open document windows, in the order they were opened.</summary>
    public static IEnumerable<DocumentWindow> Documents => s_windows.OfType<DocumentWindow>();

    public static bool HasDocuments => Documents.Any();

    /// <summary>The tracked window that was active last, or null when none is open.</summary>
    public static Window? Latest => s_activated.Count > 0 ? s_activated[^1] : null;

    public static void Track(Window window)
    {
        if (s_windows.Contains(window))
            return;
        s_windows.Add(window);
        s_activated.Add(window);
        WindowClosing.Watch(window);
        window.Activated += (_, _) =>
        {
            s_activated.Remove(window);
            s_activated.Add(window);
        };
        window.Closed += (_, _) =>
        {
            s_windows.Remove(window);
            s_activated.Remove(window);
            if (s_windows.Count == 0)
                LastWindowClosed?.Invoke();
        };
        if (Offscreen)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -20000;
            window.Top = 0;
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
        }
    }

    /// <summary>Brings a window forward, restoring it when minimized.</summary>
    public static void Activate(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        if (!Offscreen)
            window.Activate();
    }

    /// <summary>
    /// Closes the tracked windows, documents first; each may still ask about unsaved edits. With
    /// <paramref name="allowCancel"/> a close the user calls off stops the rest, and the windows
    /// left open say so through HasDocuments. With <paramref name="terminate"/> the app ends once
    /// no document is left.
    /// </summary>
    public static void CloseAll(bool allowCancel = false, bool terminate = false)
    {
        foreach (Window window in s_windows.OrderBy(window => window is DocumentWindow ? 0 : 1).ToList())
        {
            WindowClosing.CloseSafely(window);
            if (allowCancel && window is DocumentWindow && s_windows.Contains(window))
                return;
        }
        if (terminate && !HasDocuments)
            Application.Current?.Shutdown();
    }

    /// <summary>
    /// Quits the app: closes everything as CloseAll does and ends the app once no document is left.
    /// Yields first, so the menu that asked has closed before any question is shown.
    /// </summary>
    public static async Task QuitAsync(bool allowCancel)
    {
        await Dispatcher.Yield(DispatcherPriority.Background);
        CloseAll(allowCancel, terminate: true);
    }
}
