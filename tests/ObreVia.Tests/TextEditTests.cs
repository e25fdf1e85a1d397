using System.Text;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using ObreVia.Resources;

namespace ObreVia.Tests;

public class TextEditTests
{
    /// <summary>
    /// Joined with a single space, these two lines give the block's text.
    /// </summary>
    static readonly string[] Paragraph = ["The quick brown fox jumps over", "the lazy dog by the river bank."];

    /// <summary>A page with a heading and a two-line paragraph of 12 pt Helvetica below it.</summary>
    static PdfDocument Page()
    {
        using var builder = new PdfDocument();
        builder.InsertBlankPage(0, PdfSize.A4);
        builder.Draw(0,
        [
            new PdfDocument.TextLine("Heading", new PdfPoint(72, 760), 20, true),
            new PdfDocument.TextLine(Paragraph[0], new PdfPoint(72, 700), 12),
            new PdfDocument.TextLine(Paragraph[1], new PdfPoint(72, 686), 12),
        ]);
        // The builder is disposed on return, so its bytes are reopened as a new document that
        // reads the page from data.
        return new PdfDocument(builder.Data());
    }

    /// <summary>A hand-made page whose one line is stroked (render mode 1), not filled.</summary>
    static PdfDocument Outlined()
    {
        // 1 Tr sets the stroke rendering mode. Length uses content.Length, which equals the byte
        // count because the content is ASCII only.
        const string content = "BT /F1 12 Tf 1 Tr 72 700 Td (Outlined words) Tj ET";
        var pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
            + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>endobj\n"
            + "4 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\n"
            + $"5 0 obj<</Length {content.Length}>>stream\n{content}\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF";
        return new PdfDocument(Encoding.ASCII.GetBytes(pdf));
    }

    /// <summary>
    /// Single throws when no block, or more than one, holds the text, so every lookup also checks
    /// that the text sits in exactly one block.
    /// </summary>
    static TextBlock Find(PdfDocument document, string text) => document.TextBlocks(0).Single(block => block.Text.Contains(text));

    [Fact]
    public void AParagraphFoundByItsTextIsReplacedAndReadsBackInPlace()
    {
        using var document = Page();
        var block = Find(document, "quick brown");
        Assert.Equal(string.Join(" ", Paragraph), block.Text);
        // The two lines read as one block at 12 pt, with a line spacing of 14, which is 700 minus
        // 686.
        Assert.Equal((2, 12.0, 14.0), (block.Lines.Count, block.FontSize, block.LineSpacing));

        // The new text is far longer than one old line, so it has to wrap.
        document.ReplaceText(0, block, "A slow green turtle walks past the old mill, over the stone bridge and into the hills.");

        using var reopened = new PdfDocument(document.Data());
        var changed = Find(reopened, "turtle");
        Assert.Equal("A slow green turtle walks past the old mill, over the stone bridge and into the hills.", changed.Text);
        // The first line must start at the old origin to one decimal place.
        Assert.Equal(block.Lines[0].Origin.X, changed.Lines[0].Origin.X, 1);
        Assert.Equal(block.Lines[0].Origin.Y, changed.Lines[0].Origin.Y, 1);
        // Wrapped to the old width, at the old spacing; the heading stays as it was.
        Assert.True(changed.Lines.Count > 1 && changed.Lines.All(line => line.Width <= block.Lines.Max(l => l.Width) + 1));
        Assert.Equal(14, changed.LineSpacing, 1);
        Assert.Equal("Heading", Find(reopened, "Heading").Text);
        Assert.DoesNotContain(reopened.TextBlocks(0), b => b.Text.Contains("quick"));
    }

    [Fact]
    public void ACentredParagraphStaysCentred()
    {
        // The lines' widths come from a first drawing at the left edge; then each is centred on x = 300.
        string[] texts = ["A centred title", "over a much longer second line of text", "and a third"];
        using var measure = new PdfDocument();
        measure.InsertBlankPage(0, PdfSize.A4);
        // Texts drawn 100 points apart become separate blocks, so each first line's width can be
        // read alone.
        measure.Draw(0, texts.Select((text, i) => new PdfDocument.TextLine(text, new PdfPoint(0, 700 - 100 * i), 12)));
        var widths = measure.TextBlocks(0).Select(block => block.Lines[0].Width).ToList();
        using var document = new PdfDocument();
        document.InsertBlankPage(0, PdfSize.A4);
        // Drawn 14 points apart, each line starts at 300 minus half its width; for example, a
        // 120-point line starts at 240.
        document.Draw(0, texts.Select((text, i) => new PdfDocument.TextLine(text, new PdfPoint(300 - widths[i] / 2, 700 - 14 * i), 12)));
        var block = Find(document, "centred");
        Assert.Equal(TextBlock.TextAlignment.Center, block.Alignment);

        // The newline forces two lines, and each must again be centred on x = 300 to within half a
        // point.
        document.ReplaceText(0, block, "Short\nA somewhat longer middle line");

        var changed = Find(document, "Short");
        Assert.Equal(2, changed.Lines.Count);
        Assert.All(changed.Lines, line => Assert.Equal(300, line.Origin.X + line.Width / 2, 0.5));
    }

    [Fact]
    public void ACharacterTheFontLacksFallsBackToTheBundledFont()
    {
        using var document = Page();
        // Helvetica's encoding has no Omega: the block's own font can't write it.
        document.ReplaceText(0, Find(document, "quick"), "Resistance in Ω");

        using var reopened = new PdfDocument(document.Data());
        var changed = Find(reopened, "Resistance");
        Assert.Equal("Resistance in Ω", changed.Text);
        // The new text is expected in the bundled plain sans family, with its font data stored in
        // the file.
        Assert.Equal(new TextBlock.TextStyle(FontLibrary.Family.Sans, false, false), changed.Style);
        Assert.NotNull(reopened.FontData(0, changed));
    }

    [Fact]
    public void TextDrawnAsOutlinesReportsItsProblemAndStays()
    {
        using var document = Outlined();
        var block = Find(document, "Outlined");
        // The reader flags the block before any edit is tried.
        Assert.Equal(TextEditProblem.InGraphic, block.Problem);

        var error = Assert.Throws<TextEditException>(() => document.ReplaceText(0, block, "Changed"));

        Assert.Equal(TextEditProblem.InGraphic, error.Problem);
        // The refusal must leave the document unchanged: the reopened bytes still show the old
        // text with the same problem.
        using var reopened = new PdfDocument(document.Data());
        Assert.Equal(("Outlined words", TextEditProblem.InGraphic), (Find(reopened, "Outlined").Text, Find(reopened, "Outlined").Problem));
        // ErrorText turns the exception into the localised InGraphic message.
        Assert.Equal(Strings.EditText_InGraphic, ErrorText.Describe(error));
    }

    [Fact]
    public void ABlockReadBeforeThePageChangedIsRefused()
    {
        using var document = Page();
        var block = Find(document, "quick");
        document.ReplaceText(0, block, "First change");

        // The first replacement changed the page, so the block read before it is stale. The second
        // call must throw PageChanged and keep the first change.
        var error = Assert.Throws<TextEditException>(() => document.ReplaceText(0, block, "Second change"));

        Assert.Equal(TextEditProblem.PageChanged, error.Problem);
        Assert.Equal("First change", Find(document, "change").Text);
    }

    [Fact]
    public void UndoRestoresTheOldText()
    {
        using var editor = new DocumentEditor(Page());
        var block = editor.TextBlocks(0).Single(b => b.Text.Contains("quick"));

        // Through the editor, a successful change returns true and becomes an undo step named by
        // Action_EditText.
        Assert.True(editor.ReplaceText(0, block, "Something else entirely"));
        Assert.Equal(Strings.Action_EditText, editor.UndoName);
        Assert.Contains(editor.TextBlocks(0), b => b.Text == "Something else entirely");
        editor.Undo();

        Assert.Contains(editor.TextBlocks(0), b => b.Text == string.Join(" ", Paragraph));
        Assert.DoesNotContain(editor.TextBlocks(0), b => b.Text.Contains("Something"));
    }

    [Fact]
    public void TheEditorSaysWhyABlockCantBeEdited()
    {
        using var editor = new DocumentEditor(Outlined());
        (string Message, string? Detail)? raised = null;
        editor.ErrorRaised += (message, detail) => raised = (message, detail);

        // Instead of throwing, the editor returns false and raises ErrorRaised with the general
        // failure text and the reason as detail. It records no undo step.
        Assert.False(editor.ReplaceText(0, editor.TextBlocks(0).Single(), "Changed"));

        Assert.Equal((Strings.EditText_Failed, Strings.EditText_InGraphic), raised);
        Assert.False(editor.CanUndo);
        Assert.Equal("Outlined words", editor.TextBlocks(0).Single().Text);
    }
}
