/*
 * Text recognition. The pages without text are rendered and read by Windows' own recogniser (WindowsOcr)
 * off the UI thread, from a copy of the document, so undo or edits meanwhile don't pull pages from under
 * it; the words found go onto their pages as invisible text in one undoable step, so search, selection
 * and copy find them.
 */
using ObreVia.Engine;
using ObreVia.Resources;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    // Pages are read at print resolution, as scanners scan them.
    private const double RecognitionDpi = 300;

    private RecognitionProgress? _recognition;
    private volatile bool _recognitionCancelled;
    // The state of the pages IsScan was last worked out for, and what it came to.
    private (int Generation, long Stamp)? _scanChecked;
    private bool _isScan;

    /// <summary>The run under way: pages read out of those to read (0 while they're being found); null when none is.</summary>
    public RecognitionProgress? Recognition
    {
        get => _recognition;
        private set { _recognition = value; Raise(); }
    }

    /// <summary>Some page looks like a scan: pictures and no text. False until the pages have been looked through.</summary>
    public bool IsScan
    {
        get
        {
            if (State != EditorState.Ready) return false;
            if (_scanChecked != (Generation, _lastStamp)) CheckScan();
            return _isScan;
        }
    }

    /// <summary>Looks through the pages off the UI thread, as a long document takes a while; IsScan is raised when it changes.</summary>
    private void CheckScan()
    {
        var state = (Generation, _lastStamp);
        _scanChecked = state;
        var pdf = Pdf;
        Task.Run(() => Enumerable.Range(0, pdf.PageCount).Any(pdf.IsScan)).ContinueWith(done =>
        {
            // A look overtaken by a change to the pages is dropped: the newer one tells.
            if (_scanChecked != state || !done.IsCompletedSuccessfully || done.Result == _isScan) return;
            _isScan = done.Result;
            Raise(nameof(IsScan));
        }, Scheduler());
    }

    public bool CanRecognizeText => State == EditorState.Ready && PageCount > 0 && Recognition is null;

    /// <summary>Reads the text of every page that has none, page by page, until done or cancelled.</summary>
    public void RecognizeText()
    {
        if (!CanRecognizeText) return;
        if (WindowsOcr.Create() is not { } ocr)
        {
            Caution(Strings.Recognize_NoLanguage);
            return;
        }
        CommitFormInput();
        var copy = Open(Pdf.Data());
        int generation = Generation;
        _recognitionCancelled = false;
        Recognition = new RecognitionProgress(0, 0);
        // Progress comes back on this thread; a report still on its way when the run has ended is dropped.
        var progress = new Progress<RecognitionProgress>(now =>
        {
            if (Recognition is not null) Recognition = now with { IsCancelled = _recognitionCancelled };
        });
        Task.Run(() => Recognize(copy, ocr, progress)).ContinueWith(done =>
        {
            copy.Dispose();
            Recognition = null;
            Recognized(done, generation);
        }, Scheduler());
    }

    /// <summary>Stops the run once the page being read is done; what was read by then still goes in.</summary>
    public void CancelRecognition()
    {
        if (Recognition is not { IsCancelled: false } running) return;
        _recognitionCancelled = true;
        Recognition = running with { IsCancelled = true };
    }

    /// <summary>How many pages had no text, and the words found on each page that gave some.</summary>
    private async Task<(int Pages, Dictionary<int, List<RecognizedWord>> Words)> Recognize(PdfDocument document,
        WindowsOcr ocr, IProgress<RecognitionProgress> progress)
    {
        var pages = Enumerable.Range(0, document.PageCount).Where(page => document.CharacterCount(page) == 0).ToList();
        var found = new Dictionary<int, List<RecognizedWord>>();
        for (int i = 0; i < pages.Count && !_recognitionCancelled; i++)
        {
            progress.Report(new RecognitionProgress(i, pages.Count));
            int page = pages[i];
            var size = document.DisplaySize(page);
            if (document.Geometry(page) is not { } geometry) continue;
            // The recogniser takes pictures up to a size (a pixel is kept spare for rounding up); a larger page
            // is read at less than print resolution.
            double scale = Math.Min(RecognitionDpi / 72, (WindowsOcr.MaxPixels - 1) / Math.Max(size.Width, size.Height));
            var pixels = document.Render(page, new PdfRect(0, 0, size.Width, size.Height), scale);
            var words = (await ocr.ReadAsync(pixels)).Select(word => new RecognizedWord(word.Text, geometry.ToPage(
                new PdfRect(word.Rect.X / scale, word.Rect.Y / scale, word.Rect.Width / scale, word.Rect.Height / scale)))).ToList();
            if (words.Count > 0) found[page] = words;
        }
        return (pages.Count, found);
    }

    /// <summary>Puts what the run found into the document and says how it went.</summary>
    private void Recognized(Task<(int Pages, Dictionary<int, List<RecognizedWord>> Words)> done, int generation)
    {
        if (!done.IsCompletedSuccessfully)
        {
            ErrorRaised?.Invoke(Strings.Error_OperationFailed, done.Exception?.InnerException?.Message);
            return;
        }
        var (pages, found) = done.Result;
        if (pages == 0)
        {
            Notice(Strings.Recognize_AllHaveText);
            return;
        }
        if (found.Count == 0)
        {
            if (!_recognitionCancelled) Caution(Strings.Recognize_NoneFound);
            return;
        }
        // The words belong to the pages as they were numbered when the run began.
        if (generation != Generation)
        {
            ErrorRaised?.Invoke(Strings.Error_OperationFailed, null);
            return;
        }
        if (!Edit(Strings.Action_RecognizeText, document =>
            {
                foreach (var (page, words) in found) document.AddInvisibleText(page, words);
            }, found.Keys))
            return;
        Search.DocumentChanged();
        Raise(nameof(IsScan));
        Notice(found.Count == 1 ? Strings.Recognize_DoneOne : string.Format(Strings.Recognize_DoneMany, found.Count));
    }
}
