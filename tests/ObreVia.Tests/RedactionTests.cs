/*
 * Puts a one-page text document behind a DocumentEditor and checks how sensitive text is found and
 * how redaction marks are added and removed with their change events. Applying the marks must take
 * the chosen words out of the text, the annotations and the compressed streams, while their
 * neighbours stay.
 */
using System.IO.Compression;
using System.Text;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Redaction;

namespace ObreVia.Tests;

public class RedactionTests
{
    static DocumentEditor Editor(params string[] lines)
    {
        using var builder = new PdfDocument();
        builder.InsertBlankPage(0, PdfSize.A4);
        // Line i is drawn at y 700 - 20i, so lines stack downwards; the editor gets a copy
        // reopened from the saved bytes.
        builder.Draw(0, lines.Select((line, i) => new PdfDocument.TextLine(line, new PdfPoint(72, 700 - 20 * i), 12)).ToList());
        return new DocumentEditor(new PdfDocument(builder.Data()));
    }

    static async Task<List<RedactionCandidate>> Find(DocumentEditor editor, string words, params SensitiveKind[] kinds) =>
        await editor.FindForRedactionAsync(words, kinds.ToHashSet(), CancellationToken.None);

    [Fact]
    public async Task SearchFindsEachKindAndRejectsBadChecksums()
    {
        // Each kind appears once in a valid form; the second IBAN and the second card number
        // differ only in check digits and must be left out.
        using var editor = Editor("Mail ann@example.org or call +44 20 7946 0958",
            "See www.example.com today", "IBAN GB82 WEST 1234 5698 7654 32 and GB00 WEST 1234 5698 7654 32",
            "Card 4111 1111 1111 1111 not 4111 1111 1111 1112");
        var found = await Find(editor, "", [.. RedactionSearch.Kinds]);
        string Of(SensitiveKind kind) => string.Join("|", found.Where(f => f.Kind == kind).Select(f => f.Text));
        Assert.Equal("ann@example.org", Of(SensitiveKind.Email));
        Assert.Equal("+44 20 7946 0958", Of(SensitiveKind.PhoneNumber));
        Assert.Equal("www.example.com", Of(SensitiveKind.WebAddress));
        Assert.Equal("GB82 WEST 1234 5698 7654 32", Of(SensitiveKind.Iban));
        Assert.Equal("4111 1111 1111 1111", Of(SensitiveKind.CardNumber));
        Assert.All(found, f => Assert.NotEmpty(f.Rects));
        // With no kinds the words are searched as plain text with case ignored, and the hit keeps
        // the page's own spelling.
        Assert.Equal(["Mail"], (await Find(editor, "mail")).Select(f => f.Text));
    }

    [Fact]
    public async Task MarksAddAndRemoveThroughTheEditor()
    {
        using var editor = Editor("one secret here");
        int changes = 0;
        editor.RedactionMarksChanged += () => changes++;
        var match = (await Find(editor, "secret")).Single();
        editor.AddRedactionMarks([(match.Page, match.Rects)]);
        editor.AddRedactionMark(0, new PdfRect(300, 300, 50, 50));
        Assert.Equal(2, editor.RedactionMarks.Count);
        var mark = editor.RedactionMarkAt(0, new PdfPoint(320, 320));
        Assert.NotNull(mark);
        editor.RemoveRedactionMark(0, mark);
        Assert.Single(editor.RedactionMarks);
        editor.RemoveAllRedactionMarks();
        Assert.Empty(editor.RedactionMarks);
        // Each of the four calls that add or remove marks raises RedactionMarksChanged once, the
        // batch add included.
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task AppliedWordIsGoneWhileTheLineStays()
    {
        using var editor = Editor("Name: Alice Secret Smith");
        var match = (await Find(editor, "Secret")).Single();
        editor.AddRedactionMarks([(match.Page, match.Rects)]);
        using var copy = new PdfDocument(editor.FileData(false));
        // Redactions are applied to a copy of the editor's file; the call returns 1 for the one
        // mark.
        Assert.Equal(1, copy.ApplyRedactions());
        var data = copy.Data();
        using var reopened = new PdfDocument(data);
        string text = reopened.Text(0, new CharRange(0, reopened.CharacterCount(0)));
        Assert.DoesNotContain("Secret", text);
        Assert.Contains("Alice", text);
        Assert.Contains("Smith", text);
        Assert.Empty(reopened.Annotations(0));
        // The raw file, with its Flate streams inflated, must not hold the word either, so it was
        // removed and not merely covered.
        Assert.DoesNotContain("Secret", Inflated(data));
    }

    [Fact]
    public async Task AppliedWordInAFlattenedTextBoxIsGoneWhileTheOthersStay()
    {
        using var editor = Editor();
        editor.Add(new Markup(Markup.Kind.Text, Palette.Black) { Text = "Call Bob tonight", FontSize = 14, Rects = [new PdfRect(72, 600, 300, 40)] }, 0);
        // Flattening first turns the text box into page content, which search and redaction then
        // reach.
        editor.Flatten();
        var match = (await Find(editor, "Bob")).Single();
        editor.AddRedactionMarks([(match.Page, match.Rects)]);

        using var copy = new PdfDocument(editor.FileData(false));
        copy.ApplyRedactions();

        using var reopened = new PdfDocument(copy.Data());
        string text = reopened.Text(0, new CharRange(0, reopened.CharacterCount(0)));
        Assert.DoesNotContain("Bob", text);
        Assert.Contains("Call", text);
        Assert.Contains("tonight", text);
    }

    /// <summary>The file's text with every Flate stream inflated.</summary>
    static string Inflated(byte[] data)
    {
        // Latin-1 maps each byte to one character, so an index in the string is the same offset in
        // data, and at + 7 is the byte after "stream\n". Each match is tried as zlib; data that is
        // not zlib throws InvalidDataException and is skipped.
        var text = new StringBuilder(Encoding.Latin1.GetString(data));
        string raw = text.ToString();
        for (int at = raw.IndexOf("stream\n", StringComparison.Ordinal); at >= 0; at = raw.IndexOf("stream\n", at + 7, StringComparison.Ordinal))
        {
            try
            {
                using var inflate = new ZLibStream(new MemoryStream(data, at + 7, data.Length - at - 7), CompressionMode.Decompress);
                using var output = new MemoryStream();
                inflate.CopyTo(output);
                text.Append(Encoding.Latin1.GetString(output.ToArray()));
            }
            catch (InvalidDataException) { }
        }
        return text.ToString();
    }
}
