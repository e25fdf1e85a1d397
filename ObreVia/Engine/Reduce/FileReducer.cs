namespace ObreVia.Engine.Reduce;

/// <summary>Makes a smaller copy of a PDF: pictures finer than the preset's resolution are scaled down and
/// stored again as JPEG at its quality, and the file is written anew. Never gives back a larger file.</summary>
public static class FileReducer
{
    public static ReduceResult Reduce(byte[] data, string? password, ReducePreset preset, IProgress<ReduceProgress>? progress,
        CancellationToken cancel)
    {
        var (resolution, quality) = preset switch
        {
            ReducePreset.HighQuality => (200, 85),
            ReducePreset.Balanced => (144, 70),
            _ => (96, 50),
        };
        using var document = new PdfDocument(data, password);
        int pages = document.PageCount;
        for (int page = 0; page < pages; page++)
        {
            cancel.ThrowIfCancellationRequested();
            document.ReducePictures(page, resolution, quality);
            progress?.Report(new ReduceProgress(page + 1, pages));
        }
        var reduced = document.Data();
        return reduced.Length < data.Length
            ? new ReduceResult(reduced, data.Length - reduced.Length, true)
            : new ReduceResult(data, 0, false);
    }
}
