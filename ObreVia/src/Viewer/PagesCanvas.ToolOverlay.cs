/*
 * Paints live tool feedback on each page and hosts the inline text editors that sit over the
 * pages. DrawToolOverlay runs once per page with that page's frame and geometry, and reads
 * `_drag`, `_hover` and `Editor` state. BeginTextBox adds a PageTextBox as a visual and logical
 * child. MeasureOverride then sizes the box to the current Scale, ArrangeTextBox places it, and
 * EndTextBox removes it and commits. Before the box is detached, LaidOutLines reads its on-screen
 * layout. EditNote builds a popup in code, and closing that popup is what commits the note through
 * Editor.Add or ReplaceAnnotation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.MarkupTools;
using ObreVia.Sign;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas : FrameworkElement, IScrollInfo, IEditorCanvas
{
    /// <summary>
    /// Paints the active tool's live feedback on one page: the stroke, shape or area being
    /// dragged, the signature ghost under the pointer, the certificate box and the selection outline.
    /// </summary>
    private void DrawToolOverlay(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry)
    {
        // The text edit overlay is painted first, so the drag feedback, ghosts and selection
        // outline below all paint over it.
        DrawEditTextOverlay(dc, index, frame, geometry);
        // Scale turns page-unit line widths into view pixels, so a line width of 2 at a scale of
        // 1.5 gives a 3-pixel pen.
        double scale = Scale;
        switch (_drag)
        {
            // Every drag case also checks that its page equals index, so a drag on another page
            // draws nothing on this one.
            case Drag.DrawingInk ink when ink.Page == index:
            {
                ToolStyle style = ToolStyles.Style(Tool.Pen);
                Pen pen = new(BrushOf(style.Color, 1), style.LineWidth * scale)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round,
                };
                // Ink points are mapped to display space before smoothing, and GeometryOf then
                // adds the frame offset and converts the path to view coordinates.
                dc.DrawGeometry(null, pen, GeometryOf(VectorPath.Smooth([.. ink.Points.Select(geometry.ToDisplay)]), frame));
                break;
            }
            case Drag.DrawingShape shape when shape.Page == index:
            {
                ToolStyle style = ToolStyles.Style(shape.Tool);
                SolidColorBrush brush = BrushOf(style.Color, 1);
                Pen pen = new(brush, style.LineWidth * scale)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                // A negative inset widens the selection outline further down, so this positive
                // inset shrinks the dragged box by half the line width on each side and keeps the
                // stroke inside the dragged corners.
                PdfRect bounds = PdfRect.Bounds([shape.Start, shape.Current]).Inset(style.LineWidth / 2, style.LineWidth / 2);
                switch (shape.Tool)
                {
                    // Rectangles and ovals are skipped while their bounds report IsNull, but lines
                    // and arrows are drawn from the raw start and current points even then.
                    case Tool.Rectangle when !bounds.IsNull:
                        dc.DrawRectangle(null, pen, ViewRect(bounds.Offset(frame.X, frame.Y)));
                        break;
                    case Tool.Oval when !bounds.IsNull:
                        Rect oval = ViewRect(bounds.Offset(frame.X, frame.Y));
                        // The ellipse is centred in the view rectangle and uses half its width and
                        // half its height as the two radii.
                        dc.DrawEllipse(null, pen, new Point(oval.X + oval.Width / 2, oval.Y + oval.Height / 2), oval.Width / 2, oval.Height / 2);
                        break;
                    case Tool.Line:
                        dc.DrawLine(pen, View(shape.Start, frame), View(shape.Current, frame));
                        break;
                    case Tool.Arrow:
                        // The shaft stops at head.Base, so the round line cap does not show
                        // through the filled tip.
                        ArrowHead head = new(shape.Start, shape.Current, style.LineWidth);
                        dc.DrawLine(pen, View(shape.Start, frame), View(head.Base, frame));
                        StreamGeometry tip = new();
                        using (StreamGeometryContext context = tip.Open())
                        {
                            // The tip is a closed, filled triangle from the pointer to head.Left
                            // and head.Right. Its edges are not stroked, and the fill uses the
                            // stroke brush.
                            context.BeginFigure(View(shape.Current, frame), true, true);
                            context.LineTo(View(head.Left, frame), false, false);
                            context.LineTo(View(head.Right, frame), false, false);
                        }
                        tip.Freeze();
                        dc.DrawGeometry(brush, null, tip);
                        break;
                }
                break;
            }
            case Drag.MarkingArea area when area.Page == index:
                // The marked area is filled at 0.4 opacity in the colour of the editor's current
                // tool, with no outline.
                dc.DrawRectangle(BrushOf(ToolStyles.Style(Editor.Tool).Color, 0.4), null,
                    ViewRect(PdfRect.Bounds([area.Start, area.Current]).Offset(frame.X, frame.Y)));
                break;
        }

        Signature? signature = Editor.Placement;
        // The signature ghost appears only on the page that lies under the hover point. It is
        // placed around that point after conversion to page display coordinates.
        if (signature is not null && _hover is { } hover && PageAt(hover) == index)
        {
            Rect ghost = ViewRect(PlacementRect(signature, DisplayPoint(hover, index)).Offset(frame.X, frame.Y));
            // PushOpacity must be matched by the Pop that follows, so that the dashed outline
            // drawn afterwards stays fully opaque.
            dc.PushOpacity(0.7);
            signature.Draw(dc, ghost);
            dc.Pop();
            dc.DrawRectangle(null, new Pen(AccentBrush, 1) { DashStyle = new DashStyle([3, 3], 0) }, ghost);
        }

        // A PlacingBox drag on this page shows the dragged box. When no drag is active, a standard
        // box follows the pointer. Any other drag shows no box.
        if (Editor.CertificatePlacement is not null)
        {
            PdfRect? certificateBox = null;
            if (_drag is Drag.PlacingBox placing && placing.Page == index)
            {
                certificateBox = PdfRect.Bounds([placing.Start, placing.Current]);
            }
            else if (_drag is null && _hover is { } pointer && PageAt(pointer) == index)
            {
                certificateBox = StandardSignatureBox(DisplayPoint(pointer, index));
            }
            if (certificateBox is { } placed)
            {
                Rect placedRect = ViewRect(placed.Offset(frame.X, frame.Y));
                // Opacity is set on a clone, so AccentBrush keeps full opacity for the pens that
                // share it.
                Brush fill = AccentBrush.Clone();
                fill.Opacity = 0.08;
                dc.DrawRectangle(fill, new Pen(AccentBrush, 1.5), placedRect);
            }
        }

        AnnotationSelection? selection = Editor.SelectedAnnotation;
        if (selection is not null && selection.Page == index)
        {
            // While a transform drag runs on this page, the outline follows the live rectangle
            // instead of the annotation's stored one.
            PdfRect selected = _drag is Drag.Transforming transforming && transforming.Page == index
                ? transforming.Current
                : selection.Annotation.Rect;
            // The outline grows by two hairlines on every side, and the resize handles sit on its
            // corners.
            PdfRect outline = geometry.ToDisplay(selected).Inset(-2 * Hairline, -2 * Hairline);
            dc.DrawRectangle(null, new Pen(AccentBrush, 1.5) { DashStyle = new DashStyle([3, 2], 0) }, ViewRect(outline.Offset(frame.X, frame.Y)));
            if (selection.Annotation.CanResize)
            {
                Pen handlePen = new(AccentBrush, 1.5);
                // One handle is drawn for each value of Handle, each positioned by Corner on the
                // expanded outline with a radius of 4.5 view pixels.
                foreach (Handle handle in Enum.GetValues<Handle>())
                {
                    dc.DrawEllipse(Brushes.White, handlePen, View(Corner(handle, outline), frame), 4.5, 4.5);
                }
            }
        }
    }

    /// <summary>Turns a page-space vector path into a frozen WPF geometry in view coordinates.</summary>
    private StreamGeometry GeometryOf(VectorPath path, PdfRect frame)
    {
        StreamGeometry result = new();
        using (StreamGeometryContext context = result.Open())
        {
            // The `started` flag drops any LineTo or CurveTo that arrives before the first MoveTo,
            // because a StreamGeometryContext needs BeginFigure before segments. Element kinds not
            // listed here are ignored.
            bool started = false;
            foreach (PathElement element in path.Elements)
            {
                switch (element.Type)
                {
                    case PathElement.Kind.MoveTo:
                        // Each figure is filled only when path.Filled is set, and figures are
                        // never closed.
                        context.BeginFigure(View(element.P1, frame), path.Filled, false);
                        started = true;
                        break;
                    case PathElement.Kind.LineTo when started:
                        context.LineTo(View(element.P1, frame), true, true);
                        break;
                    case PathElement.Kind.CurveTo when started:
                        context.BezierTo(View(element.P1, frame), View(element.P2, frame), View(element.P3, frame), true, true);
                        break;
                }
            }
        }
        result.Freeze();
        return result;
    }

    /// <summary>
    /// One <see cref="ControlTemplate"/> instance serves every page session. The template
    /// is a constant, but building one costs a <c>XamlReader</c> tree parse, so it is
    /// deliberately deferred until a text box first opens: opening the editor never pays for it.
    /// </summary>
    private static ControlTemplate TextBoxTemplate => s_textBoxTemplate ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        """
        <ControlTemplate TargetType="TextBox" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"><Border BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" Background="{TemplateBinding Background}" CornerRadius="2"><ScrollViewer x:Name="PART_ContentHost" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" HorizontalScrollBarVisibility="Hidden" VerticalScrollBarVisibility="Hidden" Focusable="False" /></Border></ControlTemplate>
        """);

    /// <summary>
    /// The count has to match GetVisualChild, and it is 0, 1 or 2 depending on which of the text
    /// box and `_paragraph` exist.
    /// </summary>
    protected override int VisualChildrenCount => (_textBox is null ? 0 : 1) + (_paragraph is null ? 0 : 1);

    protected override Visual GetVisualChild(int index)
    {
        // The text box always takes index 0 when present and `_paragraph` follows it. When only
        // `_paragraph` exists, it is index 0.
        return index switch
        {
            0 when _textBox is not null => _textBox,
            0 when _paragraph is not null => _paragraph,
            1 when _textBox is not null && _paragraph is not null => _paragraph,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    /// <summary>
    /// Opens the text edit surface on a page: a box laid on the page in the stamp font,
    /// its text selected and the caret in place.
    /// </summary>
    private void BeginTextBox(int index, PdfPoint display, PageAnnotation? existing)
    {
        // Committing an open box here means at most one PageTextBox ever exists at a time.
        EndTextBox(commit: true);  // leftovers from another page's unfinished typing
        ToolStyle style = ToolStyles.Style(Tool.Text);
        Markup? originalMarkup = existing?.Markup;
        // When an existing annotation is being edited, its own font size and colour override the
        // tool defaults.
        double pointSize = originalMarkup?.FontSize ?? style.FontSize;
        Rgba ink = originalMarkup?.Color ?? style.Color;

        // The line height is in page units, because pointSize is not yet scaled to the view.
        double lineHeight = TextStamp.Family.LineSpacing * pointSize;
        // Both origins add the page frame and move 3 left and 2 up. A new box is also raised by
        // half a line, so the click lands mid-line. An existing annotation is opened at the
        // display point itself.
        PdfPoint origin = existing is null
            ? new PdfPoint(_frames[index].X + display.X - 3, _frames[index].Y + display.Y - lineHeight / 2 - 2)
            : new PdfPoint(_frames[index].X + display.X - 3, _frames[index].Y + display.Y - 2);
        PageTextBox box = new()
        {
            Page = index,
            Origin = origin,
            PointSize = pointSize,
            Ink = ink,
            Replacing = existing,
            Template = TextBoxTemplate,
            FontFamily = TextStamp.Family,
            Foreground = BrushOf(ink),
            CaretBrush = BrushOf(ink),
            Background = Brushes.Transparent,
            BorderBrush = AccentBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = TextWrapping.NoWrap,
            MinWidth = PageMargin,
            Text = originalMarkup?.Text ?? "",
        };
        // PreviewKeyDown sees keys before the TextBox does. Escape discards, and Ctrl+Return
        // commits. Plain Return inserts a newline because AcceptsReturn is set. Because Modifiers
        // must equal Control exactly, Ctrl+Shift+Return does not commit.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                EndTextBox(commit: false);
                e.Handled = true;
            }
            else if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
            {
                EndTextBox(commit: true);
                e.Handled = true;
            }
        };
        box.TextChanged += (_, _) => InvalidateMeasure();   // the box grows with the text
        _textBox = box;
        // The box is registered as both a visual and a logical child, and EndTextBox undoes both.
        AddVisualChild(box);
        AddLogicalChild(box);
        if (existing is not null)
        {
            Editor.SelectedAnnotation = null;   // editing in place: no second copy while typing
        }
        InvalidateMeasure();
        // Focus and SelectAll are queued at Input priority, so they run after the box has joined
        // the tree and been measured.
        Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Closes the text surface and, when committing, adds the typed text as one annotation -
    /// or removes the annotation it replaced if the text was emptied.
    /// </summary>
    public void EndTextBox(bool commit)
    {
        // With no open box this returns at once, so repeated calls do nothing.
        PageTextBox? box = _textBox;
        if (box is null)
        {
            return;
        }
        // CRLF becomes LF and trailing whitespace is trimmed, while leading spaces are kept.
        string text = box.Text.Replace("\r\n", "\n").TrimEnd();
        (List<StampContent.Line> lines, PdfRect glyphBounds)? wrapped =
            commit && text.Trim().Length > 0 && box.Page < _frames.Length
                ? LaidOutLines(box)
                : null;
        // The box is detached only after LaidOutLines has run above, because that call reads the
        // box's live layout.
        _textBox = null;
        RemoveVisualChild(box);
        RemoveLogicalChild(box);
        InvalidateMeasure();
        InvalidateVisual();
        Focus();

        // Nothing is recorded on discard, on a page index past the frames, or when the page has no
        // geometry.
        if (!commit || box.Page >= _frames.Length || Geometry(box.Page) is not { } geometry)
        {
            return;
        }
        // Committing text that is only whitespace deletes the annotation being replaced, and does
        // nothing for a new box.
        if (text.Trim().Length == 0)
        {
            if (box.Replacing is { } original)
            {
                Editor.ReplaceAnnotation(original, box.Page, null, null);
            }
            return;
        }
        (List<StampContent.Line> lines, PdfRect glyphBounds) = wrapped!.Value;
        // Rects holds the glyph bounds converted from display space to page space through
        // geometry.ToPage.
        Markup markup = new(Markup.Kind.Text, box.Ink)
        {
            Text = text,
            FontSize = box.PointSize,
            Rects = [geometry.ToPage(glyphBounds)],
        };
        StampContent content = TextStamp.Content(text, lines);
        if (box.Replacing is { } earlier)
        {
            Editor.ReplaceAnnotation(earlier, box.Page, markup, content);
        }
        else
        {
            Editor.Add(markup, box.Page, content);
        }
    }

    /// <summary>
    /// Breaks one finished text box into its lines. Line positions are read from WPF's own
    /// TextBox layout, so nothing here can drift from what's on screen; line text is cut from
    /// the literal box text. Every coordinate is top-down, relative to the page frame.
    /// </summary>
    (List<StampContent.Line> lines, PdfRect glyphBounds) LaidOutLines(PageTextBox box)
    {
        // The page's frame is subtracted from every position, so the lines are page-relative.
        PdfRect frame = _frames[box.Page];
        double scale = Scale;
        var typeface = new Typeface(TextStamp.Family, FontStyles.Normal, FontWeights.Normal,
            FontStretches.Normal);
        double baselineOffset = TextStamp.Family.Baseline * box.PointSize;
        double lineHeight = TextStamp.Family.LineSpacing * box.PointSize;

        var lines = new List<StampContent.Line>();
        double maxWidth = 0;
        double? top = null, left = null;
        // UpdateLayout brings LineCount and the character rectangles up to date before they are
        // read.
        box.UpdateLayout();
        int lineCount = box.LineCount;
        // When the box reports no lines, the text is split on LF and the lines are stacked one
        // lineHeight apart, below the border and padding converted to page units. For example, at
        // a scale of 2 with a 1-pixel border and 2-pixel padding, the text sits 1.5 units down.
        if (lineCount <= 0)
        {
            string[] hardLines = box.Text.Replace("\r\n", "\n").Split('\n');
            double textLeft = (box.BorderThickness.Left + box.Padding.Left + 2) / scale;
            for (int index = 0; index < hardLines.Length; index++)
            {
                double lineTop = box.Origin.Y + (box.BorderThickness.Top + box.Padding.Top) / scale + index * lineHeight - frame.Y;
                double lineLeft = box.Origin.X + textLeft - frame.X;
                top ??= lineTop;
                left ??= lineLeft;
                // Blank lines add height but no Line entry, and the first line sets top and left
                // even when it is blank.
                if (hardLines[index].Length > 0)
                {
                    lines.Add(new StampContent.Line(hardLines[index], new PdfPoint(lineLeft, lineTop + baselineOffset)));
                    maxWidth = Math.Max(maxWidth, new FormattedText(hardLines[index], CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        typeface, box.PointSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace);
                }
            }
            // Width and height are at least 1, and the height counts every hard line, blank ones
            // included.
            return (lines, new PdfRect(left.GetValueOrDefault(), top.GetValueOrDefault(), Math.Max(maxWidth, 1), Math.Max(hardLines.Length, 1) * lineHeight));
        }
        for (int index = 0; index < lineCount; index++)
        {
            // The caret rectangle at a line's first character gives that line's top-left in box
            // pixels, and dividing by scale gives page units.
            int start = box.GetCharacterIndexFromLineIndex(index);
            string lineText = box.GetLineText(index).TrimEnd('\r', '\n');
            Rect characters = box.GetRectFromCharacterIndex(start);   // caret at the line's start
            // A line without a caret rectangle is skipped entirely and cannot set top or left.
            if (characters.IsEmpty)
            {
                continue;
            }
            double lineTop = box.Origin.Y + characters.Top / scale - frame.Y;
            double lineLeft = box.Origin.X + characters.Left / scale - frame.X;
            top ??= lineTop;
            left ??= lineLeft;
            if (lineText.Length > 0)
            {
                // The baseline sits Family.Baseline times the point size below the top of the
                // line.
                lines.Add(new StampContent.Line(lineText, new PdfPoint(lineLeft, lineTop + baselineOffset)));
                var measured = new FormattedText(lineText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, box.PointSize, Brushes.Black, 1);
                maxWidth = Math.Max(maxWidth, measured.WidthIncludingTrailingWhitespace);
            }
        }
        // The height comes from lineCount times lineHeight, not from the measured rectangles, and
        // the width is the widest measured line.
        return (lines, new PdfRect(left.GetValueOrDefault(), top.GetValueOrDefault(), Math.Max(maxWidth, 1), Math.Max(lineCount, 1) * lineHeight));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_textBox is { } box)
        {
            // Font size follows zoom, so 12 points at a scale of 2 gives a 24-pixel font.
            // Measuring with unbounded space lets the box take its content size.
            box.FontSize = box.PointSize * Scale;
            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }
        MeasureParagraphEditor();
        // When the available size is infinite, the canvas falls back to 800 by 600.
        return new Size(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 600 : availableSize.Height);
    }

    private void ArrangeTextBox()
    {
        ArrangeParagraphEditor();
        if (_textBox is not { } box)
        {
            return;
        }
        // Origin is in canvas page space and is converted to a view point, and the box gets
        // exactly its desired size.
        Point origin = ViewPoint(box.Origin);
        box.Arrange(new Rect(origin, box.DesiredSize));
    }

    /// <summary>The note editor: a text box in a popup beside the note's icon, built in code.</summary>
    private void EditNote(int index, PdfPoint display, PageAnnotation? existing)
    {
        // The anchor is an 18-unit square at the note's display point, and the popup opens to its
        // right.
        Rect anchor = ViewRect(new PdfRect(_frames[index].X + display.X, _frames[index].Y + display.Y, 18, 18));
        var text = new TextBox
        {
            Text = existing?.Contents ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 260,
            Height = 140,
        };
        var border = new Border
        {
            Child = text,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        // Resource references keep the popup's background and border in step with the current
        // theme brushes.
        border.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        var popup = new Popup
        {
            Child = border,
            PlacementTarget = this,
            Placement = PlacementMode.Right,
            PlacementRectangle = anchor,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
            }
        };
        // Every way of closing commits, including Escape and a click outside, since StaysOpen is
        // false. An empty reply deletes the existing note.
        popup.Closed += (_, _) =>
        {
            string reply = text.Text.Trim();
            // The page may have gone while the note was open.
            if (Geometry(index) is not { } geometry)
            {
                return;
            }
            if (reply.Length == 0)
            {
                if (existing is not null)
                {
                    Editor.ReplaceAnnotation(existing, index, null, null);
                }
                return;
            }
            // An existing Note keeps its colour and rectangle and only its text changes. Anything
            // else becomes a new Note with an 18-unit square offset by 1 from the display point,
            // stored in page space like every markup.
            Markup markup = existing?.Markup is { Type: Markup.Kind.Note } old
                ? old with { Text = reply }
                : new Markup(Markup.Kind.Note, ToolStyles.Style(Tool.Note).Color) { Text = reply, Rects = [geometry.ToPage(new PdfRect(display.X - 1, display.Y - 1, 18, 18))] };
            if (existing is not null)
            {
                Editor.ReplaceAnnotation(existing, index, markup, StampContent.Empty);
            }
            else
            {
                Editor.Add(markup, index, StampContent.Empty);
            }
        };
        // If the left button is still down, opening is stored in `_pendingNote` and the mouse is
        // captured, leaving the popup for whatever later runs that action.
        if (Mouse.LeftButton != MouseButtonState.Pressed)
        {
            popup.IsOpen = true;
            return;
        }
        _pendingNote = () => popup.IsOpen = true;
        CaptureMouse();
    }

    private sealed partial class ParagraphEditor : Decorator
    {
        private readonly PdfPoint _anchor;
        private readonly double _wrapWidth;
        private readonly bool _keepsWidth;
        private readonly Paragraph _paragraph;
        private readonly FontFamily _family;
        private readonly Typeface _typeface;
        private const double Inset = 2;
        private bool _busy;

        public int Page { get; }

        public ObreVia.Engine.Text.TextBlock Block { get; }

        public RichTextBox Box { get; }

        public Brush Cover { get; }

        public PdfRect Covered { get; }

        public string OriginalText { get; }

        public event Action<bool>? CommitRequested;

        public bool IsBusy
        {
            get => _busy;
            set
            {
                // Busy makes the RichTextBox read-only and dims it to 0.6 opacity, and clearing
                // the flag restores editing and full opacity.
                _busy = value;
                Box.IsReadOnly = value;
                Box.Opacity = value ? 0.6 : 1;
            }
        }
    }
}
