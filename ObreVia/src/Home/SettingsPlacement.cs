/*
 * Places the settings window over the document window it was opened from, so it appears where
 * the person is working; with no such window it stays centred on the screen. WindowFit keeps the
 * result inside the monitor's work area.
 */
using ObreVia.Document;

namespace ObreVia.Home;

public static class SettingsPlacement
{
    public static void Place(Window settings, DocumentWindow? near)
    {
        // A maximized or minimized window has no useful bounds to centre on.
        if (near is null || near.WindowState != WindowState.Normal)
            return;
        settings.WindowStartupLocation = WindowStartupLocation.Manual;
        settings.Left = near.Left + (near.ActualWidth - settings.Width) / 2;
        settings.Top = near.Top + Math.Max(0, (near.ActualHeight - settings.Height) / 2);
    }
}
