/*
 * Drives DocumentEditor through page edits, undo and redo, markup annotations, text selection,
 * password unlocking, background search and saved state. Each result is checked by searching the
 * editor's PDF for the words drawn on its pages. Pages builds documents with one line of text per
 * page, Shows tells whether a page contains a word, Settled waits for the background search, and
 * Recorder logs the calls the editor makes to its canvas.
 */
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Resources;

namespace ObreVia.Tests;

public class EditorTests
{
    /// <summary>A document with one A4 page per text, each page carrying its text.</summary>
    static PdfDocument Pages(params string[] texts)
    {
        using var builder = new PdfDocument();
        for (int page = 0; page < texts.Length; page++)
        {
            builder.InsertBlankPage(page, PdfSize.A4);
            builder.Draw(page, [new PdfDocument.TextLine(texts[page], new PdfPoint(72, 700), 14, false)]);
        }
        // The document under test is reopened from the builder's serialized bytes, so tests see a
        // parsed file and the builder can be disposed.
        return new PdfDocument(builder.Data());
    }

    static bool Shows(PdfDocument document, int page, string text) => document.Search(text, page, true, false).Any();

    [Fact]
    public void RotateUndoRedo()
    {
        using var editor = new DocumentEditor(Pages("one", "two"));
        // One right turn of page 0 swaps its A4 sides of 595 by 842 points, so its width becomes
        // 842 while page 1 keeps 595.
        editor.Rotate([0], 1);
        Assert.Equal(842, editor.PageSizes[0].Width, 0);
        Assert.Equal(Strings.Action_RotateRight, editor.UndoName);
        editor.Undo();
        Assert.Equal(595, editor.PageSizes[0].Width, 0);
        Assert.Equal(Strings.Action_RotateRight, editor.RedoName);
        // The rotation was the only action, so undoing it leaves nothing to undo and its name
        // moves to redo.
        Assert.False(editor.CanUndo);
        editor.Redo();
        Assert.Equal(842, editor.PageSizes[0].Width, 0);
        Assert.Equal(595, editor.PageSizes[1].Width, 0);
    }

    [Fact]
    public void ShowPageClamps()
    {
        using var editor = new DocumentEditor(Pages("first", "second"));
        editor.ShowPage(5);
        Assert.Equal(1, editor.CurrentPage);
        editor.ShowPage(-1);
        Assert.Equal(0, editor.CurrentPage);
        Assert.Equal([0], editor.TargetPages);
    }

    [Fact]
    public void MovePages()
    {
        using var editor = new DocumentEditor(Pages("first", "second", "third"));
        editor.Move([2], 0);
        Assert.True(Shows(editor.Pdf, 0, "third"));
        Assert.True(Shows(editor.Pdf, 1, "first"));
        // After the move the targets follow the moved page to its new index.
        Assert.Equal([0], editor.TargetPages);
    }

    [Fact]
    public void DeleteKeepsOnePage()
    {
        using var editor = new DocumentEditor(Pages("first", "second"));
        string? error = null;
        editor.ErrorRaised += (message, _) => error = message ?? "";
        // Deleting every page is refused: the count stays 2 and ErrorRaised fires. The ?? "" keeps
        // a null message from looking like no error.
        editor.Delete([0, 1]);
        Assert.Equal(2, editor.PageCount);
        Assert.NotNull(error);
        editor.Delete([0]);
        Assert.Equal(1, editor.PageCount);
        Assert.True(Shows(editor.Pdf, 0, "second"));
    }

    [Fact]
    public void InsertPdfAtIndex()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        using (var inserted = Pages("inserted"))
            File.WriteAllBytes(file, inserted.Data());
        try
        {
            using var editor = new DocumentEditor(Pages("first", "second"));
            var asked = new List<string>();
            // Only the locked file triggers the callback, which gets its name and answers with the
            // password. The pages go in at index 1 in list order, and the new pages become the
            // targets.
            editor.InsertFiles([file, Path.Combine(AppContext.BaseDirectory, "Files", "secret.pdf")], 1,
                (name, _) => { asked.Add(name); return "open"; });
            Assert.Equal(["secret.pdf"], asked);
            Assert.Equal(4, editor.PageCount);
            Assert.True(Shows(editor.Pdf, 1, "inserted"));
            Assert.True(Shows(editor.Pdf, 2, "Secret"));
            Assert.True(Shows(editor.Pdf, 3, "second"));
            Assert.Equal([1, 2], editor.TargetPages);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ExtractPages()
    {
        using var editor = new DocumentEditor(Pages("first", "second", "third"));
        // Extracting builds a separate document of the chosen pages and leaves the editor's three
        // pages in place.
        using var extracted = editor.Extract([1, 2]);
        Assert.NotNull(extracted);
        Assert.Equal(2, extracted.PageCount);
        Assert.True(Shows(extracted, 0, "second"));
        Assert.Equal(3, editor.PageCount);
    }

    [Fact]
    public void DuplicatePages()
    {
        using var editor = new DocumentEditor(Pages("first", "second", "third"));
        // The copies go after the last chosen page, giving first, second, first, second, third.
        editor.Duplicate([0, 1]);
        Assert.Equal(5, editor.PageCount);
        Assert.True(Shows(editor.Pdf, 2, "first"));
        Assert.True(Shows(editor.Pdf, 3, "second"));
        Assert.True(Shows(editor.Pdf, 4, "third"));
    }

    [Fact]
    public void FlattenUndoes()
    {
        using var editor = new DocumentEditor(Pages("first"));
        editor.Add(new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [new PdfRect(100, 100, 80, 40)] }, 0);
        // Flattening leaves no annotation on the page, and undo brings the rectangle back as one.
        editor.Flatten();
        Assert.Empty(editor.Pdf.Annotations(0));
        editor.Undo();
        Assert.Single(editor.Pdf.Annotations(0));
    }

    [Fact]
    public void LockedUntilTheRightPassword()
    {
        using var editor = new DocumentEditor(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Files", "secret.pdf")));
        Assert.Equal(DocumentEditor.EditorState.Locked, editor.State);
        // A wrong password keeps the editor Locked and sets WrongPassword. The right one moves it
        // to Ready and clears the flag.
        Assert.False(editor.Unlock("guess"));
        Assert.True(editor.WrongPassword);
        Assert.Equal(DocumentEditor.EditorState.Locked, editor.State);
        Assert.True(editor.Unlock("open"));
        Assert.Equal(DocumentEditor.EditorState.Ready, editor.State);
        Assert.False(editor.WrongPassword);
        Assert.True(Shows(editor.Pdf, 0, "Secret"));
    }

    [Fact]
    public void MarkupAddRecolorReplaceRemove()
    {
        using var editor = new DocumentEditor(Pages("first"));
        var rect = new PdfRect(100, 100, 80, 40);
        editor.Add(new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [rect] }, 0);
        // Hit-testing just inside the rectangle's corner at (100, 100) returns the annotation that
        // was added.
        var added = editor.Annotation(0, new PdfPoint(101, 101));
        Assert.NotNull(added);

        editor.SelectedAnnotation = new AnnotationSelection(0, added);
        editor.RecolorSelectedAnnotation(Palette.Blue);
        Assert.True(Palette.Matches(editor.SelectedAnnotation!.Annotation.Markup!.Color, Palette.Blue));

        var moved = new PdfRect(300, 300, 80, 40);
        editor.ReplaceAnnotation(editor.SelectedAnnotation.Annotation, 0,
            editor.SelectedAnnotation.Annotation.Markup! with { Rects = [moved] });
        Assert.Null(editor.Annotation(0, new PdfPoint(101, 101)));
        Assert.NotNull(editor.Annotation(0, new PdfPoint(301, 301)));

        editor.Add(new Markup(Markup.Kind.Note, Palette.Yellow) { Text = "note", Rects = [new PdfRect(50, 50, 18, 18)] }, 0);
        editor.SelectedAnnotation = new AnnotationSelection(0, editor.Annotation(0, new PdfPoint(55, 55))!);
        editor.RemoveSelectedAnnotation();

        // Reopening the saved bytes shows that the note's removal and the rectangle's new colour
        // were written to the file.
        using var reopened = new PdfDocument(editor.FileData(true));
        var markup = Assert.Single(reopened.Annotations(0)).Markup!;
        Assert.Equal(Markup.Kind.Rectangle, markup.Type);
        Assert.True(Palette.Matches(markup.Color, Palette.Blue));
    }

    [Fact]
    public void HighlightTextSelection()
    {
        using var editor = new DocumentEditor(Pages("highlight me"));
        editor.SelectAllText(0);
        // Trim drops whatever whitespace the selection carries around the line's text.
        Assert.Equal("highlight me", editor.SelectedText?.Trim());
        editor.MarkSelectedText(Markup.Kind.Highlight);
        Assert.Null(editor.TextSelection);
        var highlight = Assert.Single(editor.Pdf.Annotations(0)).Markup!;
        Assert.Equal(Markup.Kind.Highlight, highlight.Type);
        Assert.True(editor.CanUndo);
    }

    [Fact]
    public async Task SearchFollowsEdit()
    {
        using var editor = new DocumentEditor(Pages("first", "second", "needle"));
        editor.Search.Run("needle", false);
        // Search runs in the background, so each step waits for it before reading the hits.
        await Settled(editor);
        Assert.Equal(2, Assert.Single(editor.Search.Hits).Page);
        editor.Move([2], 0);
        await Settled(editor);
        // The move updates the hit to page 0 without a new Run, and replacing the only text block
        // there removes the hit.
        Assert.Equal(0, Assert.Single(editor.Search.Hits).Page);
        Assert.True(editor.ReplaceText(0, editor.TextBlocks(0).Single(), "haystack"));
        await Settled(editor);
        Assert.Empty(editor.Search.Hits);
    }

    static async Task Settled(DocumentEditor editor)
    {
        // Polls every 25 ms, up to 200 times or about five seconds, then fails if a search is
        // still running.
        for (int wait = 0; wait < 200 && editor.Search.IsSearching; wait++) await Task.Delay(25);
        Assert.False(editor.Search.IsSearching);
    }

    [Fact]
    public void EditedUntilSaved()
    {
        var document = Pages("first");
        byte[] data = document.Data();
        using var editor = new DocumentEditor(document, data);
        int flips = 0;
        editor.EditedChanged += () => flips++;
        Assert.False(editor.IsEdited);
        // While unedited, FileData hands back the same array the editor was given rather than
        // saving anew.
        Assert.Same(data, editor.FileData(true));
        editor.InsertBlankPage(1);
        Assert.True(editor.IsEdited);
        editor.MarkSaved(editor.FileData(true));
        Assert.False(editor.IsEdited);
        // EditedChanged fired once when the insert set IsEdited and once when MarkSaved cleared
        // it.
        Assert.Equal(2, flips);
        Assert.Equal(2, new PdfDocument(editor.FileData(true)).PageCount);
    }

    /// <summary>Writes down what the editor tells the page view.</summary>
    sealed class Recorder : IEditorCanvas
    {
        /// <summary>
        /// Calls are logged in order. Both EditorNeedsDisplay overloads write "redraw" with the
        /// page, and overlay changes are not logged.
        /// </summary>
        public List<string> Calls { get; } = [];
        public void EditorWillChange() => Calls.Add("will change");
        public void EditorReloaded() => Calls.Add("reloaded");
        public void EditorNeedsDisplay(IReadOnlyCollection<int> pages) => Calls.Add("redraw " + string.Join(",", pages));
        public void EditorNeedsDisplay(int page, PdfRect rect) => Calls.Add("redraw " + page);
        public void EditorShow(int page, PdfRect? rect) => Calls.Add("show " + page);
        public void EditorOverlayChanged() { }
        public void EditorCursorChanged(int kind) => Calls.Add("cursor " + kind);
    }

    [Fact]
    public void CanvasHearsOfChanges()
    {
        var canvas = new Recorder();
        using var editor = new DocumentEditor(Pages("first", "second")) { Canvas = canvas };
        editor.Delete([0]);
        // Deleting a page is announced before and after as a full reload, while adding markup only
        // asks for page 0 to be redrawn.
        Assert.Equal(["will change", "reloaded"], canvas.Calls);
        canvas.Calls.Clear();
        editor.Add(new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [new PdfRect(100, 100, 80, 40)] }, 0);
        Assert.Equal(["redraw 0"], canvas.Calls);

        // A text field in focus asks for the text cursor under the pointer.
        using var form = new DocumentEditor(new PdfDocument(MarkupTests.FormPdf())) { Canvas = canvas };
        var field = new PdfPoint(150, 710);
        // Pressing and releasing at (150, 710) puts the field in focus, and the pointer move that
        // follows decides the cursor reported last.
        form.Pdf.Form!.MouseDown(0, field, KeyModifiers.None);
        form.Pdf.Form.MouseUp(0, field, KeyModifiers.None);
        form.Pdf.Form.MouseMoved(0, field, KeyModifiers.None);
        Assert.Equal("cursor 3", canvas.Calls[^1]);
    }
}
