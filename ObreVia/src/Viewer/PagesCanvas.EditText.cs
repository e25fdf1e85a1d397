/*
 * The canvas's side of the Edit Text tool: the block under the pointer, the paragraph editor laid
 * over the page at the zoom, and its template. Finding a page's blocks and painting them belong to
 * the text-editing part, which fills in EditTextHover, DrawEditTextOverlay and OpenParagraphEditorAt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObreVia.Document;
using ObreVia.Engine;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas
{
    private static ControlTemplate? s_richTextTemplate;

    /// <summary>The block the pointer is over with the Edit Text tool, and its page.</summary>
    private (int Page, TextBlock Block)? _hoverBlock;

    /// <summary>The open paragraph editor; null while none is open.</summary>
    private ParagraphEditor? _paragraph;

    /// <summary>Follows the pointer with the Edit Text tool (null: off the pages).</summary>
    partial void EditTextHover(Point? view);

    /// <summary>Paints the Edit Text tool's marks on one page.</summary>
    partial void DrawEditTextOverlay(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry);

    /// <summary>
    /// Brings the first place a text occurs into view and opens the paragraph editor there; the
    /// caller has chosen the Edit Text tool.
    /// </summary>
    public void OpenParagraphEditor(string needle)
    {
        if (Editor.State != DocumentEditor.EditorState.Ready || needle.Length == 0)
            return;
        for (int page = 0; page < Editor.PageCount; page++)
        {
            if (Editor.Pdf.Search(needle, page) is not [var found, ..])
                continue;
            var area = Editor.Pdf.TextRects(page, found).Aggregate(PdfRect.Null, (union, rect) => union.Union(rect));
            EditorShow(page, area.IsNull ? null : area);
            OpenParagraphEditorAt(page, area);
            return;
        }
    }

    /// <summary>Opens the paragraph editor on the block at an area of a page (page space; a click gives an empty one).</summary>
    partial void OpenParagraphEditorAt(int page, PdfRect area);

    /// <summary>The paragraph editor's box: a plain border around the document, like the text box's.</summary>
    private static ControlTemplate RichTextTemplate => s_richTextTemplate ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        """
        <ControlTemplate TargetType="RichTextBox" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"><Border BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" Background="{TemplateBinding Background}"><ScrollViewer x:Name="PART_ContentHost" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" HorizontalScrollBarVisibility="Hidden" VerticalScrollBarVisibility="Hidden" Focusable="False" /></Border></ControlTemplate>
        """);

    /// <summary>Sizes the paragraph editor to the zoom.</summary>
    private void MeasureParagraphEditor()
    {
        if (_paragraph is not { } paragraph)
            return;
        paragraph.ApplyScale(Scale);
        paragraph.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    }

    /// <summary>Lays the paragraph editor over the area it covers (display space of its page).</summary>
    private void ArrangeParagraphEditor()
    {
        if (_paragraph is not { } paragraph || paragraph.Page >= _frames.Length)
            return;
        var frame = _frames[paragraph.Page];
        paragraph.Arrange(new Rect(ViewPoint(new PdfPoint(frame.X + paragraph.Covered.X, frame.Y + paragraph.Covered.Y)), paragraph.DesiredSize));
    }
}
