/*
 * Reduces the document's bytes with one preset at a time on a background task, keeps each
 * successful result by preset, and shows its size, all on the window's thread. Choose either shows
 * a kept result or cancels the running work and starts Run, which stores the result and shows it
 * only if that preset is still the current one. SaveClicked refuses the open document's own path,
 * then writes at once if the current result exists, or parks the path in _target and locks the
 * choices until Show or a failure releases them. Writing goes through a hidden temporary file that
 * then takes the target's place.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObreVia.Engine;
using ObreVia.Engine.Reduce;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// "Reduce file size": the comparison behind the command.  The editor receives the document's bytes
/// and reports how small each preset gets them; this window shows the size and saves the copy that
/// was shown - never over the open file.
/// </summary>
/// <remarks>
/// Each preset is run once when it is chosen and the result is kept beside its choice, so comparing
/// them costs nothing and saving is immediate.
/// The work runs off the window's thread (reducing a long document takes a while) and shows a bar in
/// the meantime - the window has to stay usable.  It is cancelled when the window closes midway; a
/// worker that finishes afterwards has nowhere to show its result.
/// </remarks>
public sealed partial class ReduceWindow : Window
{
    /// <summary>
    /// Taken once when the window opens; every preset reduces this same array.
    /// </summary>
    private readonly byte[] _data;
    private readonly string? _password;
    /// <summary>Whether the open document is signed: saving a copy would leave that signature dead, so the window says so and does not help.</summary>
    internal UIElement SignedWarning { get; }
    /// <summary>
    /// The size line.  Internal: the test that checks a preset's absence times it after the choice
    /// has had time to run, and has no other way to see the text.
    /// </summary>
    internal TextBlock AfterText => _after;
    internal Button SaveButton => _save;
    /// <summary>The button a preset's choice is made with.  Internal: the test checks each one is a radio button with its guidance, and that there is exactly one per preset.</summary>
    internal RadioButton Choice(ReducePreset preset) => _choices[preset];
    /// <remarks>Only because the tests wait on the work they started instead of sleeping.</remarks>
    internal Task? Work { get; private set; }
    private readonly Dictionary<ReducePreset, RadioButton> _choices = new();
    /// <summary>
    /// Only successful reductions are stored, so choosing a preset that failed runs it again.
    /// </summary>
    private readonly Dictionary<ReducePreset, ReduceResult> _results = new();
    private readonly TextBlock _after;
    private readonly ProgressBar _progress;
    private readonly Button _save;
    /// <summary>
    /// The token of the most recently started reduction; starting another one cancels it.
    /// </summary>
    private CancellationTokenSource? _running;
    private ReducePreset _preset;
    /// <summary>The name the open file has, so saving offers it instead of suggesting a name that is taken.</summary>
    private readonly string _name;
    private readonly string? _folder;
    /// <summary>What the window would write over: saving on top of the still-open document is refused, not overwritten.</summary>
    private readonly string? _documentPath;
    /// <summary>A save that was asked for before the chosen preset had been reduced; done when it is.</summary>
    private string? _target;
    /// <summary>
    /// Each thread has its own hook, so a test that sets it affects only windows on its own thread.
    /// </summary>
    [ThreadStatic]
    private static Func<string, string?>? t_chooseFile;
    /// <summary>Only so a test can choose the file without a place to open.</summary>
    internal static Func<string, string?>? ChooseFile
    {
        get => t_chooseFile;
        set => t_chooseFile = value;
    }
    /// <summary>Where the copy was saved - null when it was not, which is what the caller reads to know.</summary>
    public string? SavedPath { get; private set; }
    /// <summary>How much smaller the saved copy is.</summary>
    public long Saved { get; private set; }

    public static long? Ask(Window? owner, DocumentEditor editor, string displayName, string? filePath)
    {
        // Ask returns null when nothing was saved and the bytes saved otherwise; an owner that is
        // not shown leaves the window unowned with the default placement.
        var window = new ReduceWindow(editor.FileData(true), editor.DocumentPassword, editor.IsSigned, displayName, filePath);
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        window.ShowDialog();
        return window.SavedPath is null ? null : window.Saved;
    }

    private void Choose(ReducePreset preset)
    {
        _preset = preset;
        // A preset that was already reduced is shown straight from the stored result, with no new
        // work.
        if (_results.TryGetValue(preset, out var done))
        {
            Show(done);
            return;
        }
        // The superseded Run sees its own token cancelled and returns without touching the window.
        _running?.Cancel();
        var cancel = new CancellationTokenSource();
        _running = cancel;
        _after.Text = string.Format(CultureInfo.CurrentCulture, Strings.Reduce_After, Strings.Reduce_Calculating);
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = true;
        // Save stays enabled while calculating, so a click parks its target until the result
        // arrives.
        _save.IsEnabled = true;
        Work = Run(preset, cancel);
    }

    private async Task Run(ReducePreset preset, CancellationTokenSource cancel)
    {
        // The progress callback runs on the window's thread, since that is where it is created.
        // Steps after a cancel are ignored, and a Total of zero or less keeps the bar
        // indeterminate; 3 done of 12 sets the value to 0.25.
        var progress = new Progress<ReduceProgress>(step =>
        {
            if (cancel.IsCancellationRequested || step.Total <= 0) return;
            _progress.IsIndeterminate = false;
            _progress.Value = (double)step.Done / step.Total;
        });
        // The worker lambda reads only these locals and the preset, not the window's fields.
        var data = _data;
        var password = _password;
        ReduceResult? result = null;
        var failed = false;
        try
        {
            // The token also goes to Task.Run, so a cancel before the work starts ends it with
            // OperationCanceledException.
            result = await Task.Run(() => FileReducer.Reduce(data, password, preset, progress, cancel.Token), cancel.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is PdfException or IOException or InvalidDataException or FormatException
            or IndexOutOfRangeException or ArgumentException or OutOfMemoryException)
        {
            failed = true;
        }
        // A result that arrives after a newer choice cancelled this run is dropped, not stored.
        if (cancel.IsCancellationRequested) return;
        // A failure drops any parked save and unlocks the choices that SaveClicked locked; one of a
        // preset the user has moved away from leaves the shown result as it is.
        if (failed || result is null)
        {
            if (preset != _preset) return;
            _progress.Visibility = Visibility.Collapsed;
            _after.Text = Strings.Reduce_Failed;
            _save.IsEnabled = false;
            _target = null;
            EnableChoices(true);
            return;
        }
        _results[preset] = result;
        // If the user moved on to an already stored preset, this run was not cancelled: its result
        // is kept but not shown.
        if (preset == _preset) Show(result);
    }

    /// <summary>Shows a preset's result: its size, and the save that was waiting for it.</summary>
    private void Show(ReduceResult result)
    {
        _progress.Visibility = Visibility.Collapsed;
        _after.Text = result.IsSmaller
            ? string.Format(CultureInfo.CurrentCulture, Strings.Reduce_After, Size(result.Data.Length))
            : Strings.Reduce_AlreadySmall;
        _save.IsEnabled = result.IsSmaller;
        // A parked save is written only when the copy is smaller; otherwise it is dropped and the
        // choices come back.
        if (_target is not { } target) return;
        _target = null;
        EnableChoices(true);
        if (result.IsSmaller) Write(target, result);
    }

    /// <summary>Asks where to save and, once a preset's copy exists, writes it; otherwise the save waits for the choice.</summary>
    private void SaveClicked()
    {
        // The suggestion is the resource pattern filled with the open file's name, plus ".pdf".
        var suggested = string.Format(CultureInfo.CurrentCulture, Strings.Reduce_FileName, _name) + ".pdf";
        var path = ChooseFile is { } choose ? choose(Path.Combine(_folder!, suggested)) : AskWhere(suggested);
        if (path is null) return;
        // The open document's path is checked before anything is written.
        if (IsDocument(path))
        {
            MessageDialog.Show(this, Strings.Reduce_ChooseAnotherName, Strings.Redact_OriginalStays,
                MessageBoxImage.Warning);
            return;
        }
        // If the result exists but is not smaller, nothing happens.
        if (_results.TryGetValue(_preset, out var result))
        {
            if (result.IsSmaller) Write(path, result);
            return;
        }
        _target = path;
        _after.Text = Strings.Reduce_Reducing;
        _save.IsEnabled = false;
        EnableChoices(false);
    }

    /// <summary>The save dialog the window opens; internal because not showing it is what makes the no-overwrite tests runnable.</summary>
    internal Microsoft.Win32.SaveFileDialog SaveDialog(string suggested) => new()
    {
        Filter = Strings.Dialog_PdfFilter + "|*.pdf", DefaultExt = ".pdf", AddExtension = true,
        FileName = suggested, InitialDirectory = _folder, OverwritePrompt = true
    };

    private bool IsDocument(string path)
    {
        if (_documentPath is null) return false;
        try
        {
            // Both paths are resolved to full form and compared ignoring case, so "c:\docs\a.pdf"
            // and "C:\Docs\A.PDF" match. Relative paths resolve against the current directory.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(_documentPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved counts as not being the document.
            return false;
        }
    }

    private string? AskWhere(string suggested)
    {
        var dialog = SaveDialog(suggested);
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void EnableChoices(bool enabled)
    {
        foreach (var button in _choices.Values) button.IsEnabled = enabled;
    }

    private void Write(string path, ReduceResult result)
    {
        try
        {
            // On failure the window stays open and SavedPath stays null, so another save can still
            // be tried.
            WriteFile(path, result.Data);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            MessageDialog.Show(this, Strings.Reduce_ChooseAnotherName,
                Strings.Redact_OriginalStays + Environment.NewLine + Environment.NewLine + ErrorText.Describe(exception),
                MessageBoxImage.Error);
            return;
        }
        SavedPath = path;
        Saved = result.Saved;
        // Closes only when shown, because tests may call this on a window that never appeared.
        if (IsVisible) WindowClosing.CloseSafely(this);
    }

    /// <summary>The copy is written under another name first and only put in place once it is complete, so a failure never leaves a half file where the real one was.</summary>
    internal static void WriteFile(string path, byte[] data)
    {
        // The temporary file sits in the target's directory so the swap stays on one volume;
        // "a.pdf" becomes ".a.pdf." plus eight hex digits plus ".tmp".
        var temporary = Path.Combine(Path.GetDirectoryName(path) ?? ".",
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, data);
            File.SetAttributes(temporary, FileAttributes.Hidden);
            // File.Replace needs an existing destination, so a new name is moved into place
            // instead; no backup is kept.
            if (File.Exists(path))
                File.Replace(temporary, path, null, true);
            else
                File.Move(temporary, path);
            // The hidden attribute set on the temporary file is cleared on the final file.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
        }
        catch
        {
            // Removing the temporary file is best effort, and the original exception is rethrown.
            try { File.Delete(temporary); } catch { }
            throw;
        }
    }

    /// <summary>
    /// A size the way the language writes it.  In English an object is "25 KB", not "25 Ko": the French word
    /// for kilobyte is abbreviated differently and the abbreviation means nothing in the other language.
    /// </summary>
    public static string Size(long bytes) => Size(bytes, CultureInfo.CurrentUICulture);

    internal static string Size(long bytes, CultureInfo culture)
    {
        // French takes Ko, Mo and Go; every other language takes KB, MB and GB.
        var units = culture.TwoLetterISOLanguageName == "fr" ? new[] { "Ko", "Mo", "Go" } : new[] { "KB", "MB", "GB" };
        // Counting starts in kilobytes, so 5 bytes is about 0.005 KB; negative sizes count as
        // zero.
        double size = Math.Max(bytes, 0) / 1024.0;
        int unit = 0;
        // The unit steps up from 1000, not 1024, so four digits never show. For example, 1,572,864
        // bytes is 1536 KB, which becomes 1.5 MB. Nothing goes above GB.
        while (size >= 1000 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // Below 10 shows up to two decimals, below 100 shows one, and larger sizes show none.
        var format = size < 10 ? "0.##" : size < 100 ? "0.#" : "0";
        // A non-zero size never prints as zero: 5 bytes shows as 0.01 KB.
        if (bytes > 0 && size < 0.01) size = 0.01;
        // The culture picks the decimal mark, and a non-breaking space keeps the number and its
        // unit on one line.
        return size.ToString(format, culture) + "\u00A0" + units[unit];
    }
}
