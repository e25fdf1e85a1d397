/*
 * The text-editing part of the canvas: the paragraph under the pointer outlined, the paragraph
 * editor opened over the paragraph at a place (a click, or where a text occurs), and its commit
 * handed to the editor as one undoable replacement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.MarkupTools;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas
{
    partial void EditTextHover(Point? view)
    {
        (int Page, TextBlock Block)? hover = null;
        if (view is { } at && PageAt(at) is { } index && PagePoint(at, index) is { } point
            && Editor.TextBlockAt(index, point) is { } block)
            hover = (index, block);
        // The editor hands out the same blocks while the page stays, so a move within one block repaints nothing.
        if (hover?.Page == _hoverBlock?.Page && ReferenceEquals(hover?.Block, _hoverBlock?.Block))
            return;
        _hoverBlock = hover;
        InvalidateVisual();
    }

    partial void DrawEditTextOverlay(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry)
    {
        if (_paragraph is { } paragraph && paragraph.Page == index)
        {
            // The old text stays hidden under the editor, also where the new text is shorter.
            dc.DrawRectangle(paragraph.Cover, null, ViewRect(paragraph.Covered.Offset(frame.X, frame.Y)));
            return;
        }
        if (Editor.Tool != Tool.EditText || _paragraph is not null || _hoverBlock is not { } hover || hover.Page != index)
            return;
        // Text that can be edited is outlined in the accent colour; text that can't, dashed in grey.
        var pen = hover.Block.Problem is null
            ? new Pen(AccentBrush, 1)
            : new Pen(Brushes.Gray, 1) { DashStyle = new DashStyle([3, 2], 0) };
        dc.DrawRectangle(null, pen, ViewRect(geometry.ToDisplay(hover.Block.Bounds.Inset(-2, -2)).Offset(frame.X, frame.Y)));
    }

    partial void OpenParagraphEditorAt(int page, PdfRect area)
    {
        var middle = area.IsNull ? default(PdfPoint?) : new PdfPoint(area.MidX, area.MidY);
        if (middle is { } point && Editor.TextBlockAt(page, point) is { } block && Geometry(page) is { } geometry)
        {
            var display = geometry.ToDisplay(point);
            OpenParagraphEditor(page, block, ViewPoint(new PdfPoint(_frames[page].X + display.X, _frames[page].Y + display.Y)));
        }
        else
            EndParagraphEditor(commit: true);
    }

    /// <summary>
    /// Lays the paragraph editor over the block, in the block's own face where the file embeds it, with the
    /// caret at the click; a block that can't be edited says why instead.
    /// </summary>
    private void OpenParagraphEditor(int page, TextBlock block, Point click)
    {
        EndParagraphEditor(commit: true);
        if (Geometry(page) is not { } geometry)
            return;
        if (block.Problem is { } problem)
        {
            // Said by the pointer, and gone at the next click or move away.
            _ = new ToolTip
            {
                Content = DocumentEditor.Describe(new TextEditException(problem)), PlacementTarget = this,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse, StaysOpen = false, IsOpen = true
            };
            return;
        }
        var (family, weight, style) = EditTextFonts.For(block, Editor.Pdf.FontData(page, block));
        double left = Math.Min(block.LeftEdge, block.Lines[0].Origin.X);
        double wrapWidth = block.Lines.Max(line => line.Origin.X + line.Width) - left;
        var editor = new ParagraphEditor(page, block, family, weight, style, Brushes.White, AccentBrush,
            geometry.ToDisplay(block.Lines[0].Origin), geometry.ToDisplay(block.Bounds.Inset(-2, -2)), wrapWidth);
        editor.CommitRequested += commit => EndParagraphEditor(commit);
        _hoverBlock = null;
        _paragraph = editor;
        AddVisualChild(editor);
        AddLogicalChild(editor);
        InvalidateMeasure();
        InvalidateVisual();
        // Focus and the caret wait until the editor has joined the tree and been laid out.
        Dispatcher.BeginInvoke(() =>
        {
            editor.Box.Focus();
            editor.PlaceCaret(TranslatePoint(click, editor.Box));
        }, DispatcherPriority.Input);
    }

    /// <summary>Closes the paragraph editor; committing replaces the block's text when it changed.</summary>
    private void EndParagraphEditor(bool commit)
    {
        if (_paragraph is not { } editor)
            return;
        string text = editor.Text;
        _paragraph = null;
        RemoveVisualChild(editor);
        RemoveLogicalChild(editor);
        InvalidateMeasure();
        InvalidateVisual();
        if (commit && text != editor.OriginalText)
            Editor.ReplaceText(editor.Page, editor.Block, text);
        Focus();
    }
}
