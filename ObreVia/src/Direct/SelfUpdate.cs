/*
 * Installs an update by itself: downloads and verifies the installer with UpdateDownloader into the
 * app's local folder, waits while a document is busy and asks each open one to save, records the
 * files to reopen, waits for other copies of the program to quit, then runs the installer and quits.
 * A progress window shows each step and can cancel until the installer runs; a failure is told in a
 * dialog that offers the download page instead.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;

namespace ObreVia.Direct;

public sealed class SelfUpdate
{
    public static SelfUpdate Shared { get; } = new();

    // No overall timeout: UpdateDownloader gives up on a transfer that stalls.
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private static string Folder => Path.Combine(Preferences.LocalFolder, "Updates");

    /// <summary>The newest offer handed in while this install runs; null when none runs.</summary>
    private UpdateInfo? _offer;
    private Window? _progress;

    public bool IsUnderway => _offer != null;

    /// <summary>Installs <paramref name="update"/>. While an install is under way, a newer offer
    /// is handed to it, and is the one installed if it comes before the download is done.</summary>
    public async void Install(UpdateInfo update)
    {
        if (_offer != null)
        {
            if (update.Installer != null && UpdateManifest.IsNewer(update.Version, _offer.Version))
                _offer = update;
            _progress?.Activate();
            return;
        }
        if (update.Installer == null)
            return;
        _offer = update;
        using var cancel = new CancellationTokenSource();
        try
        {
            await RunAsync(cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception e)
        {
            Log.Write(e);
            // Asked over the progress window, which keeps the app open until it closes.
            var failed = new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText,
                [Strings.Update_Download, Strings.Common_Close], 1, 0);
            if (await failed.Present(_progress ?? AppWindows.Latest) == 0)
                DirectApp.Open(_offer!.Download);
        }
        finally
        {
            _offer = null;
            _progress?.Close();
        }
    }

    /// <summary>The documents open when an update last restarted the app, handed out once.</summary>
    public static IEnumerable<string> TakeDocumentsToReopen()
    {
        if (Preferences.Shared.ReopenAfterUpdate is not { } reopen)
            return [];
        Preferences.Shared.ReopenAfterUpdate = null;
        return reopen.Files;
    }

    private async Task RunAsync(CancellationTokenSource cancel)
    {
        var (status, bar) = ShowProgress(cancel);
        UpdateInfo update;
        string installer;
        do
        {
            update = _offer!;
            status.Text = Strings.Update_Downloading;
            installer = await new UpdateDownloader(Http).DownloadAsync(update.Installer!, Folder,
                new Progress<double>(done => bar.Value = done), cancel.Token);
        }
        while (_offer != update);

        // Recognition running on a document would be lost; it is waited for, not stopped.
        bar.IsIndeterminate = true;
        List<IUpdateDocument> documents = [.. AppWindows.Documents];
        while (documents.Any(document => document.IsBusy))
        {
            status.Text = Strings.Update_WaitingForRecognition;
            await Task.Delay(TimeSpan.FromSeconds(1), cancel.Token);
        }
        // A document its user would not let go of keeps the program, and the update waits.
        foreach (var document in documents)
            if (!document.AskToSave())
                return;
        Preferences.Shared.ReopenAfterUpdate = new(
            documents.Select(document => document.FilePath).OfType<string>().ToList(), DateTimeOffset.UtcNow);

        status.Text = Strings.Update_WaitingToQuit;
        await Task.Run(() => RunningCopy.WaitUntilGone(() => false, RunningCopy.Others, RunningCopy.Asked), cancel.Token);

        status.Text = Strings.Update_Installing;
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    private (TextBlock Status, ProgressBar Bar) ShowProgress(CancellationTokenSource cancel)
    {
        var status = new TextBlock { Text = Strings.Update_Preparing, TextWrapping = TextWrapping.Wrap };
        var bar = new ProgressBar { Maximum = 1, Height = 4, Margin = new Thickness(0, 12, 0, 12) };
        var stop = new Button
        {
            Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right,
        };
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, Strings.Update_ProgressTitle, UpdateNotifier.Format(_offer!.Version)),
            FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
        });
        panel.Children.Add(status);
        panel.Children.Add(bar);
        panel.Children.Add(stop);
        var window = new Window
        {
            Title = Strings.Update_WindowTitle, Width = 440, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel,
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        WindowFit.Attach(window);
        // Closing the window, by Cancel or otherwise, cancels whatever step is running.
        stop.Click += (_, _) => window.Close();
        window.Closed += (_, _) =>
        {
            _progress = null;
            if (IsUnderway) cancel.Cancel();
        };
        _progress = window;
        AppWindows.Track(window);
        window.Show();
        return (status, bar);
    }
}
