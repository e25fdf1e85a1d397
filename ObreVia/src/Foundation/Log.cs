/*
 * Appends unexpected errors to a text file in the app's local folder, so a failure the user only
 * saw as a short message can still be looked at afterwards. Writing never throws.
 */
namespace ObreVia.Foundation;

public static class Log
{
    // In the machine-local folder: a log belongs to this PC and is not synced with the settings.
    static readonly string FilePath = Path.Combine(Preferences.LocalFolder, "ObreVia.log");

    // Once the log is this long it starts again, so it cannot grow without end.
    const long MaxLength = 1024 * 1024;

    static readonly object s_lock = new();

    public static void Write(Exception exception)
    {
        try
        {
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxLength)
                    File.Delete(FilePath);
                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written must not turn one failure into two.
        }
    }
}
