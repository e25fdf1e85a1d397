using System.IO;
using ObreVia.Document;
using ObreVia.Engine;

namespace ObreVia.Create;

/// <summary>One file being put into a document: a PDF held open, or a picture waiting to become a page.</summary>
public sealed class ImportSource : IDisposable {
    readonly PdfDocument? _pdf;
    readonly ImagePage? _image;

    ImportSource(PdfDocument? pdf, ImagePage? image) { _pdf = pdf; _image = image; }

    public static bool IsPdf(string path) {
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) return true;
        try {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[5];
            return stream.Read(head) == 5 && head.SequenceEqual("%PDF-"u8);
        } catch { return false; }
    }

    /// <summary>
    /// Reads a file as something importable into another document — a PDF (asking for a password
    /// if it needs one), or a picture. Throws what the file said was wrong with it; null if they
    /// cancelled the password.
    /// </summary>
    public static ImportSource? Load(string path, Func<string, bool, string?> askPassword) {
        if (IsPdf(path)) {
            byte[] bytes = File.ReadAllBytes(path);
            try { return new ImportSource(new PdfDocument(bytes), null); }
            catch (PdfException required) when (required.Error == PdfError.PasswordRequired) {
                bool wrong = false;
                for (string? password; (password = askPassword(Path.GetFileName(path), wrong)) != null; wrong = true) {
                    try { return new ImportSource(new PdfDocument(bytes, password), null); }
                    catch (PdfException) { }
                }
                return null;
            }
        }
        return new ImportSource(null, ImagePage.Load(path));
    }

    /// <summary>
    /// Puts the pages in at the index given, copied or drawn; returns how many went in.
    /// </summary>
    public int Insert(PdfDocument document, int index) {
        if (_pdf != null) {
            int count = _pdf.PageCount;
            document.ImportPages(_pdf, null, index);
            return count;
        }
        document.InsertImagePage(index, _image!.PageSize, _image.Jpeg, _image.Pixels);
        return 1;
    }

    public void Dispose() => _pdf?.Dispose();
}
