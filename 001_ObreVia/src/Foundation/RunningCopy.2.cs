using System.Diagnostics;

namespace ObreVia.Foundation;

/// <summary>Who has to be done with in order to put a new ObreVia on.</summary>
internal static class RunningCopy
{
    public static readonly TimeSpan Asked = TimeSpan.FromMinutes(2);

    /// <summary>For how long the other copy has to go away once it has been asked to.</summary>
    public static readonly TimeSpan Quitting = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Waits while <paramref name="locked"/> holds, then for each copy to exit, all within
    /// <paramref name="longest"/>; gives up silently once the time has run out.
    /// </summary>
    /// <param name="locked">Whether the file is still in use.</param>
    /// <param name="copies">The copies to wait for; each is disposed.</param>
    public static void WaitUntilGone(Func<bool> locked, Func<IReadOnlyList<Process>> copies, TimeSpan longest)
    {
        var until = DateTime.UtcNow + longest;
        while (locked())
        {
            if (DateTime.UtcNow >= until)
            {
                return;
            }

            Thread.Sleep(100);
        }

        foreach (var copy in copies())
        {
            using (copy)
            {
                try
                {
                    var left = until - DateTime.UtcNow;
                    if (left > TimeSpan.Zero)
                    {
                        copy.WaitForExit(left);
                    }
                }
                catch (Exception)
                {
                    // The copy was already gone, or it never was running.
                }
            }
        }
    }

    /// <summary>Every other copy of ObreVia running in this session from the same executable.</summary>
    public static IReadOnlyList<Process> Others()
    {
        var current = Process.GetCurrentProcess();
        var copies = new List<Process>();

        foreach (var candidate in Process.GetProcessesByName(current.ProcessName))
        {
            var belongs = false;
            try
            {
                belongs = candidate.Id != current.Id
                    && candidate.SessionId == current.SessionId
                    && string.Equals(candidate.MainModule?.FileName, Environment.ProcessPath,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // No rights to that process, or it exited while being looked at; it is left out.
            }

            if (belongs)
            {
                copies.Add(candidate);
            }
            else
            {
                candidate.Dispose();
            }
        }

        return copies;
    }
}
