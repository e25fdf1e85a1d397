/*
 * Finds the other copies of this program and waits for them to exit. Others keeps the processes in
 * this session that have the same name and executable path, and passes them to the caller
 * undisposed. WaitUntilGone first polls until a lock check clears and then waits on each listed
 * process, all under one deadline. The two durations are for callers to pass as that deadline.
 */
using System.Diagnostics;

namespace ObreVia.Foundation;

/// <summary>
/// The other running copies of this program, asked so an update can wait for them instead of
/// replacing them out from under their users. Found by executable path and session rather than by
/// window, so a copy still starting up or started without a window counts too, and by exact path
/// so a copy running out of some other folder does not. Only this session's copies.
/// </summary>
internal static class RunningCopy
{
    /// <summary>How long somebody gets to say their work can wait.</summary>
    public static readonly TimeSpan Asked = TimeSpan.FromMinutes(2);

    /// <summary>How long a copy that said yes is given to finish leaving on its own.</summary>
    public static readonly TimeSpan Quitting = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Waits for the file to be free and then for the copies found to go, up to a deadline.
    /// </summary>
    public static void WaitUntilGone(
        Func<bool> locked, Func<IReadOnlyList<Process>> copies, TimeSpan longest)
    {
        // One deadline covers both phases. With longest at 10 s and the lock held for 4 s, the
        // copies share the remaining 6 s.
        DateTime deadline = DateTime.UtcNow + longest;
        while (locked())
        {
            if (DateTime.UtcNow >= deadline)
                return;
            // Polls every 100 ms. If the deadline passes while the lock is still held, it returns
            // without ever calling copies.
            Thread.Sleep(100);
        }
        // Called only after the lock clears, so copies started during the wait are counted too.
        foreach (Process other in copies())
        {
            // Every process from copies is disposed here, whether or not it exited, so the caller
            // must not keep using them.
            using (other)
            {
                try
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    // Once the deadline has passed, any remaining processes are disposed without
                    // waiting. Errors such as a process already gone are ignored.
                    if (left > TimeSpan.Zero)
                        other.WaitForExit(left);
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>This process's own siblings: same session, same file on disk.</summary>
    public static IReadOnlyList<Process> Others()
    {
        using Process self = Process.GetCurrentProcess();
        List<Process> found = [];
        foreach (Process process in Process.GetProcessesByName(self.ProcessName))
        {
            bool mine = false;
            try
            {
                // The path is compared without regard to case because Windows file paths are
                // case-insensitive.
                mine = process.Id != self.Id
                    && process.SessionId == self.SessionId
                    && string.Equals(process.MainModule?.FileName, Environment.ProcessPath,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Another user's, or one already on its way out.
            }
            // Rejected processes are disposed here. Kept ones belong to the caller, who must
            // dispose them, as WaitUntilGone does.
            if (mine)
                found.Add(process);
            else
                process.Dispose();
        }
        return found;
    }
}
