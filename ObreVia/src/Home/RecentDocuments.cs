/*
 * The files opened or saved lately, newest first, without repeats and no more than Limit of them.
 * The list lives in the preferences' RecentFiles, so it is saved with them; every change assigns a
 * new list, which is what makes the preferences save and notify.
 */
using ObreVia.Document;
using ObreVia.Foundation;

namespace ObreVia.Home;

public static class RecentDocuments
{
    /// <summary>How many files the list keeps.</summary>
    internal const int Limit = 20;

    /// <summary>
    /// The preferences the list is kept in, from the test seam when one is installed. ThreadStatic,
    /// so a seam installed on one thread does not affect another.
    /// </summary>
    [ThreadStatic]
    internal static Preferences? Store;

    static Preferences Preferences => Store ?? Preferences.Shared;

    /// <summary>The full paths, newest first.</summary>
    public static IReadOnlyList<string> Paths => Preferences.RecentFiles;

    /// <summary>Puts a file opened or saved at the top of the list.</summary>
    public static void Opened(string path, DocumentEditor editor)
    {
        // Windows paths do not tell case apart, so another spelling of the same file is a repeat.
        Preferences.RecentFiles =
        [
            path,
            .. Preferences.RecentFiles.Where(other => !string.Equals(other, path, StringComparison.OrdinalIgnoreCase)).Take(Limit - 1),
        ];
    }

    /// <summary>Takes one file off the list, as when it can no longer be found.</summary>
    internal static void Remove(string path)
        => Preferences.RecentFiles = [.. Preferences.RecentFiles.Where(other => !string.Equals(other, path, StringComparison.OrdinalIgnoreCase))];

    public static void Clear() => Preferences.RecentFiles = [];
}
