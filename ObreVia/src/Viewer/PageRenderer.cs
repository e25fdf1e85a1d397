/*
 * Runs render jobs one at a time on a single below-normal-priority background thread and posts
 * each result back to the UI dispatcher. Callers replace a whole job list with SetForeground or
 * SetBackground, and either call wakes the loop. Jobs leave a list from its front, so list order
 * sets the order within each list. The job lists, the set of running keys and the stop flag are
 * shared with callers under one lock, while the rendering itself happens outside it. Dispose
 * empties both lists, and any job already in progress finishes but its result is dropped.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObreVia.Engine;

namespace ObreVia.Viewer;

// Renders pages off the UI thread.
//
// Finished bitmaps are posted to the Dispatcher and handed to whoever asked
// for them. Pages on screen are taken before the pages that merely sit near
// them.
public sealed record RenderJob(object Key, int Priority, Func<BitmapSource?> Work, Action<BitmapSource?> Done);

public sealed class PageRenderer : IDisposable
{
    private readonly Dispatcher _ui;
    private readonly Thread _thread;
    private readonly object _gate = new();
    private readonly AutoResetEvent _signal = new(false);

    private List<RenderJob> _foreground = [];
    private List<RenderJob> _background = [];
    private readonly HashSet<object> _running = [];
    private bool _stopped;

    public PageRenderer(Dispatcher ui)
    {
        _ui = ui;
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "ObreVia page renderer",
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    public void SetForeground(List<RenderJob> jobs)
    {
        // The passed list itself becomes the queue, and the loop removes jobs from its front under
        // the lock.
        lock (_gate) _foreground = jobs;
        _signal.Set();
    }

    public void SetBackground(List<RenderJob> jobs)
    {
        lock (_gate) _background = jobs;
        _signal.Set();
    }

    // True while the thread is turning a page into pixels.
    public bool IsRunning(object key)
    {
        lock (_gate) return _running.Contains(key);
    }

    private void Loop()
    {
        while (true)
        {
            RenderJob? job;
            lock (_gate)
            {
                if (_stopped) return;
                job = Take(_foreground) ?? Take(_background);
                // The key is recorded under the same lock as the take, so IsRunning cannot miss a
                // job between leaving its list and starting.
                if (job != null) _running.Add(job.Key);
            }

            if (job is null)
            {
                // AutoResetEvent keeps a Set that arrived while the lock was free, so a job handed
                // over just before this wait is still picked up.
                _signal.WaitOne();
                continue;
            }

            BitmapSource? result = null;
            // A job that throws still reaches Done, with null.
            try { result = job.Work(); }
            catch { /* a page that cannot render leaves nothing behind */ }

            lock (_gate) _running.Remove(job.Key);
            if (_stopped) return;

            _ui.BeginInvoke(DispatcherPriority.Background,
                new Action(() => job.Done(result)));
        }
    }

    private static RenderJob? Take(List<RenderJob> jobs)
    {
        if (jobs.Count == 0) return null;
        var job = jobs[0];
        jobs.RemoveAt(0);
        return job;
    }

    public void Dispose()
    {
        // Emptying the lists stops further jobs, and the Set wakes a waiting loop so it sees the
        // flag and returns.
        lock (_gate) { _stopped = true; _foreground = []; _background = []; }
        _signal.Set();
    }

    // ----- conversions ----------------------------------------------------

    public static BitmapSource? Bitmap(PixelBuffer? pixels)
    {
        if (pixels is null) return null;
        // Pixels are read as 32-bit BGR at 96 dpi using the buffer's own stride, and freezing lets
        // a bitmap built on the render thread be used on the UI thread.
        var bitmap = BitmapSource.Create(
            pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgr32, null,
            pixels.Data, pixels.Stride);
        bitmap.Freeze();
        return bitmap;
    }
}
