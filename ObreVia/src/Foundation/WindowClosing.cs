/*
 * Knows which windows are closing or closed, so code can close a window without calling Close
 * inside another close (which WPF refuses), and can wait for a closing window to be gone before
 * showing it again. Each window is watched from the first time it is met here or tracked by
 * AppWindows; its Closing handler records whether the close went ahead, its Closed handler that
 * it is gone, and work deferred on it runs once it has closed or the close was called off.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace ObreVia.Foundation;

public static class WindowClosing
{
    sealed class State
    {
        public bool Closing;
        public bool Closed;
        public List<Action> Deferred = [];
    }

    // Weak keys, so watching a window never keeps it alive.
    static readonly ConditionalWeakTable<Window, State> s_states = [];

    /// <summary>
    /// Closes the window through its Closing handlers, so questions about unsaved edits still run.
    /// A window already closing or closed is left to that close.
    /// </summary>
    public static void CloseSafely(Window window)
    {
        State state = StateOf(window);
        if (state.Closing || state.Closed)
            return;
        try { window.Close(); }
        catch (InvalidOperationException)
        {
            // WPF refuses Close while the window is inside its own Closing: that close decides.
        }
    }

    /// <summary>
    /// True when the window is closing; <paramref name="retry"/> then runs once it has closed (or
    /// stayed open after all).
    /// </summary>
    public static bool Defer(Window? window, Action retry)
    {
        if (window is null)
            return false;
        State state = StateOf(window);
        if (!state.Closing || state.Closed)
            return false;
        state.Deferred.Add(retry);
        return true;
    }

    public static bool IsClosingOrClosed(Window window)
    {
        State state = StateOf(window);
        return state.Closing || state.Closed;
    }

    /// <summary>Starts watching a window; AppWindows does so for every window it tracks.</summary>
    internal static void Watch(Window window) => StateOf(window);

    static State StateOf(Window window)
    {
        if (s_states.TryGetValue(window, out State? known))
            return known;
        State state = new();
        s_states.Add(window, state);
        window.Closing += (_, e) => Closing(window, state, e);
        window.Closed += (_, _) =>
        {
            state.Closed = true;
            state.Closing = false;
            RunDeferred(window, state);
        };
        return state;
    }

    static void Closing(Window window, State state, CancelEventArgs e)
    {
        // Handlers added before this one have already answered; a later one can still call the
        // close off, which the check queued below notices.
        state.Closing = !e.Cancel;
        if (!state.Closing)
            return;
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (state.Closed)
                return;
            state.Closing = false;
            RunDeferred(window, state);
        });
    }

    static void RunDeferred(Window window, State state)
    {
        Action[] deferred = [.. state.Deferred];
        state.Deferred.Clear();
        // Queued, so the retries run after every other Closed handler has let go of the window.
        foreach (Action retry in deferred)
            window.Dispatcher.BeginInvoke(retry);
    }
}
