using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ObreVia.Compare;
using ObreVia.Create;
using ObreVia.Direct;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia;

public partial class App : Application
{
    const string InstanceName = "ObreVia.SingleInstance";

    Mutex? _instance;
    CancellationTokenSource? _listening;
    static string[]? s_restartWith;

    // Options that consume the next argument as their value; the value must not be mistaken
    // for a file to open.
    static readonly string[] ValueOptions = ["--show", "--snapshot", "--language"];

    // Options that mark a checking run.
    static readonly string[] CheckOptions = ["--show", "--snapshot", "--language", "--sample", "--demo-markup"];

    static string PipeName => $"ObreVia-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string[] files = e.Args
            .Where((arg, i) => !arg.StartsWith("--", StringComparison.Ordinal)
                && (i == 0 || !ValueOptions.Contains(e.Args[i - 1], StringComparer.OrdinalIgnoreCase)))
            .Select(Path.GetFullPath)
            .ToArray();

        // "--quit" asks the running copy to close and waits until it is gone.
        if (e.Args.Contains("--quit", StringComparer.OrdinalIgnoreCase))
        {
            bool asked = SendToRunningCopy(["--quit"]);
            RunningCopy.WaitUntilGone(IsRunning, RunningCopy.Others,
                asked ? RunningCopy.Asked : RunningCopy.Quitting);
            Shutdown();
            return;
        }

        _instance = new Mutex(true, @"Local\" + InstanceName, out bool first);
        if (!first
            && SendToRunningCopy(files.Length == 0 ? ["--show"] : files))
        {
            Shutdown();
            return;
        }

        // We own the mutex: open our own pipe so later launches can reach us.
        _listening = new CancellationTokenSource();
        _ = ListenAsync(_listening.Token);

        AppLanguage.Apply(Option(e.Args, "--language"));
        AppWindows.Offscreen = e.Args.Contains("--offscreen", StringComparer.OrdinalIgnoreCase);
        ApplyAppearance();
        SettingsSyncService.Start(Preferences.Shared);
        AppAccent.Install(this);
        MenuPlacement.UseStandardAlignment();
        // Every scroll viewer, template ones too, keeps its content clear of the bars drawn over it.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((viewer, _) => ScrollRoom.SetKeepsRoom((DependencyObject)viewer, true)));
        DispatcherUnhandledException += OnUnhandledException;
        AppIcons.Start();

        // A utility app: closing its last document window ends the process instead of leaving
        // a hidden shell running with no way back in.
        AppWindows.LastWindowClosed += () => Shutdown();

        // The OS signals logoff before our windows are closed, which is too late to ask: the
        // process can end before somebody answers, silently discarding unsaved edits.
        SessionEnding += OnSessionEnding;

        bool checking = AppWindows.Offscreen
            || CheckOptions.Any(option => e.Args.Contains(option, StringComparer.OrdinalIgnoreCase));

        // Checking runs never update themselves.
        DirectApp.Start(
            automated: checking,
            countInstallation: !checking,
            installUpdateNow: e.Args.Contains("--install-update-now", StringComparer.OrdinalIgnoreCase));

        // Reopen whichever documents were open when a self-update last restarted the app, so an
        // unattended update does not silently close the user's work.
        if (!checking)
        {
            string[] restore = SelfUpdate.TakeDocumentsToReopen()
                .Where(file => !files.Contains(file, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            files = files.Concat(restore).ToArray();
        }

        if (files.Length > 0)
            DocumentOpener.Open(files);

        if (e.Args.Contains("--sample", StringComparer.OrdinalIgnoreCase))
        {
            DocumentWindow sample = SampleDocument.Open();
            if (e.Args.Contains("--demo-markup", StringComparer.OrdinalIgnoreCase))
                SampleDocument.AddDemoMarkup(sample.Editor);
        }

        if (!AppWindows.HasDocuments)
            StartWindow.ShowSingle();

        // On first run, show the welcome once startup has settled.
        if (!Preferences.Shared.WelcomeSeen && !AppWindows.Offscreen)
            Dispatcher.BeginInvoke(new Action(WelcomeWindow.ShowSingle), DispatcherPriority.ApplicationIdle);

        // RENDER CHECKING: open a window of interest on its own. Never on a user's machine.
        string? window = Option(e.Args, "--show");
        if (window is not null)
            Dispatcher.BeginInvoke(new Action(() => ShowForChecks(window)), DispatcherPriority.ApplicationIdle);

        // Snapshots are taken once the windows have had time to render.
        string? folder = Option(e.Args, "--snapshot");
        if (folder is not null)
        {
            DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Snapshot(folder);
            };
            timer.Start();
        }
    }

    static string? Option(string[] args, string name)
    {
        int i = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    static void ShowForChecks(string window)
    {
        switch (window.ToLowerInvariant())
        {
            case "signature-pad": SignaturePadWindow.Ask(AppWindows.Latest!, Signature.Kind.Signature); break;
            case "certificate-sign":
                if (AppWindows.Latest is not null) CertificateSignWindow.Ask(AppWindows.Latest);
                break;
            case "certificate-create":
                if (AppWindows.Latest is not null) CreateCertificateWindow.Ask(AppWindows.Latest);
                break;
            case "signatures":
                if (AppWindows.Latest is DocumentWindow signed) signed.SignForChecks();
                break;
            case "edit-text":
                if (AppWindows.Latest is DocumentWindow edited) edited.EditTextForChecks("sample");
                break;
            case "scan": SampleDocument.OpenScan(); break;
            case "about": AboutWindow.ShowSingle(AppWindows.Latest); break;
            case "welcome": WelcomeWindow.ShowSingle(); break;
            case "help": HelpWindow.ShowSingle(); break;
            case "settings": SettingsWindow.ShowSingle(); break;
            case "settings-signatures": SettingsWindow.ShowSingle(SettingsWindow.Section.Signatures); break;
            case "review": ReviewWindow.ShowSingle(); break;
            case "start": StartWindow.ShowSingle(); break;
            case "compare": CompareSample.Show(); break;
        }
    }

    // Renders every visible window to a PNG so the rendering can be inspected afterwards.
    static void Snapshot(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            int index = 0;

            foreach (Window window in Application.Current.Windows)
            {
                if (!window.IsVisible || window.Content is not FrameworkElement root || root.ActualWidth < 1)
                    continue;

                DpiScale dpi = VisualTreeHelper.GetDpi(window);
                Rect bounds = new(0, 0,
                    root.ActualWidth + root.Margin.Left + root.Margin.Right,
                    root.ActualHeight + root.Margin.Top + root.Margin.Bottom);

                DrawingVisual background = new();
                using (DrawingContext context = background.RenderOpen())
                {
                    var solid = window.Background as SolidColorBrush;
                    Brush paint = solid?.Color.A == 255
                        ? solid
                        : window.TryFindResource("SolidBackgroundFillColorBaseBrush") as Brush
                            ?? Brushes.White;

                    context.DrawRectangle(paint, null, bounds);
                }

                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)(bounds.Width * dpi.DpiScaleX), (int)(bounds.Height * dpi.DpiScaleY),
                    96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                bitmap.Render(background);
                bitmap.Render(root);

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                string name = string.Concat(window.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                using var stream = File.Create(Path.Combine(folder, $"{index++}-{name}.png"));
                encoder.Save(stream);
            }
        }
        catch (Exception thrown) { Log.Write(thrown); }
    }

    public static void ApplyAppearance()
    {
        Application.Current.ThemeMode = Preferences.Shared.Appearance switch
        {
            Appearance.Light => ThemeMode.Light,
            Appearance.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _listening?.Cancel();
        _instance?.Dispose();
        DirectApp.Stop();
        SettingsSyncService.Stop();

        // A queued restart is carried out only after everything else has been released.
        if (s_restartWith is not null && Environment.ProcessPath is { } app)
        {
            try
            {
                var startInfo = new ProcessStartInfo(app) { UseShellExecute = false };
                foreach (string argument in s_restartWith)
                    startInfo.ArgumentList.Add(argument);
                Process.Start(startInfo);
            }
            catch (Exception thrown) { Log.Write(thrown); }
        }

        base.OnExit(e);
    }

    /// <summary>Closes every document window and, once none is left open, restarts the app
    /// with the same files.</summary>
    public static void Restart()
    {
        List<DocumentWindow> documents = AppWindows.Documents.ToList();
        string[] files = documents.Select(document => document.FilePath).OfType<string>().ToArray();
        foreach (DocumentWindow document in documents)
            document.Close();

        // A cancelled close keeps its window open; the restart is abandoned then.
        if (AppWindows.HasDocuments)
            return;

        s_restartWith = files;
        Application.Current.Shutdown();
    }

    static bool IsRunning()
    {
        if (!Mutex.TryOpenExisting(@"Local\" + InstanceName, out Mutex? existing))
            return false;
        existing.Dispose();
        return true;
    }

    // --- single instance -------------------------------------------------------

    static bool SendToRunningCopy(string[] arguments)
    {
        try
        {
            using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.Out);
            pipe.Connect(2000);
            using StreamWriter writer = new(pipe);
            foreach (string argument in arguments)
                writer.WriteLine(argument);
            writer.Flush();
            return true;
        }
        catch { return false; }
    }

    async Task ListenAsync(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                await using NamedPipeServerStream pipe = new(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancel);
                using StreamReader reader = new(pipe);

                List<string> lines = [];
                while (await reader.ReadLineAsync(cancel) is { } line)
                    lines.Add(line);

                await Dispatcher.InvokeAsync(() => Received(lines));
            }
            catch (OperationCanceledException) { return; }
            catch
            {
                // Undeliverable, or the pipe is still held by another copy: keep listening, a second
                // later, so a pipe that can't be made doesn't spin.
                await Task.Delay(1000);
            }
        }
    }

    void Received(List<string> lines)
    {
        if (lines.Contains("--quit"))
        {
            AppWindows.CloseAll(allowCancel: true);
            if (!AppWindows.HasDocuments)
                Shutdown();
            return;
        }

        string[] files = lines.Where(line => !line.StartsWith("--", StringComparison.Ordinal) && line.Length > 0).ToArray();
        if (files.Length > 0)
        {
            DocumentOpener.Open(files);
            StartWindow.CloseIfShown();
            return;
        }

        // "--show" lands here.
        if (AppWindows.Latest is Window latest)
            AppWindows.Activate(latest);
        else
            StartWindow.ShowSingle();
    }

    void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        bool edited = false;
        foreach (DocumentWindow document in AppWindows.Documents)
        {
            document.Editor.CommitFormInput();
            edited |= document.Editor.IsEdited;
        }
        if (!edited)
            return;

        // Showing a dialog now would be killed by the shutdown. Prompt afterwards; the
        // window's own check still holds shutdown until every item is settled.
        e.Cancel = true;
        Dispatcher.BeginInvoke(() =>
        {
            AppWindows.CloseAll(allowCancel: true);
            if (!AppWindows.HasDocuments)
                Shutdown();
        });
    }

    void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Write(e.Exception);
        MessageDialog.Show(AppWindows.Latest, Strings.Error_OperationFailed, e.Exception.Message, MessageBoxImage.Warning);
        e.Handled = true;
    }
}
