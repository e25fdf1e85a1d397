/*
 * Maps the pointer position to a cursor for the active tool and routes keys, typed text and
 * clipboard actions either to a focused form field or to scrolling, page changes and selection. It
 * also builds the right-click menu and drives redaction strokes. A stroke is held in `_drag`:
 * `RedactDown` starts it in text or area mode, `RedactMove` extends it, `RedactUp` hands it to the
 * editor, and `DrawRedactionOverlay` paints pending marks and the live area. Before the menu is
 * built, the click point is stored in `_contextPoint` so the redaction entries can find a mark
 * under it. Calls into the PDF engine from the cursor code run through `Pdfium.TryRun`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using ObreVia.Document;
using ObreVia.MarkupTools;
using ObreVia.Engine;
using ObreVia.Engine.Pdfium;
using ObreVia.Resources;
using ObreVia.Engine.Text;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas : FrameworkElement, IScrollInfo, IEditorCanvas
{
    /// <summary>
    /// Moves the two edges that meet at the dragged handle by `delta`, then rebuilds the rectangle
    /// from min/max so that dragging past the opposite edge flips it instead of giving a negative
    /// size. Each side is at least 6. Example: rect X 10–50, Y 20–40, `BottomRight` with delta (5,
    /// -30) gives right 55 and bottom 10, which becomes rect (10, 10, 45 wide, 10 high).
    /// </summary>
    private static PdfRect Resize(Handle handle, PdfRect rect, PdfPoint delta, bool keepAspect)
    {
        double left = rect.MinX, right = rect.MaxX, top = rect.MinY, bottom = rect.MaxY;
        switch (handle)
        {
            case Handle.TopLeft: left += delta.X; top += delta.Y; break;
            case Handle.TopRight: right += delta.X; top += delta.Y; break;
            case Handle.BottomLeft: left += delta.X; bottom += delta.Y; break;
            default: right += delta.X; bottom += delta.Y; break;
        }
        var moved = new PdfRect(
            Math.Min(left, right), Math.Min(bottom, top),
            Math.Max(Math.Abs(right - left), 6), Math.Max(Math.Abs(top - bottom), 6));
        // A zero-sized original has no ratio, so aspect keeping is skipped there rather than
        // dividing by zero.
        if (keepAspect && rect.Width > 0 && rect.Height > 0)
        {
            double ratio = rect.Width / rect.Height;
            // The wider of the dragged width and the width implied by the dragged height wins.
            // Example: ratio 2 (40×20), dragged to 45×10, gives width max(45, 20) = 45 and height
            // 22.5.
            double width = Math.Max(moved.Width, moved.Height * ratio), height = width / ratio;
            // The corner opposite the handle stays fixed, and the new size grows away from it.
            var anchor = handle switch
            {
                Handle.TopLeft => new PdfPoint(rect.MaxX, rect.MaxY),
                Handle.TopRight => new PdfPoint(rect.MinX, rect.MaxY),
                Handle.BottomLeft => new PdfPoint(rect.MaxX, rect.MinY),
                _ => new PdfPoint(rect.MinX, rect.MinY),
            };
            bool leftEdge = handle is Handle.TopLeft or Handle.BottomLeft;
            bool topEdge = handle is Handle.TopLeft or Handle.TopRight;
            moved = new PdfRect(leftEdge ? anchor.X - width : anchor.X,
                topEdge ? anchor.Y - height : anchor.Y, width, height);
        }
        return moved;
    }

    /// <summary>
    /// Checks run in priority order, and the first match sets the cursor. Edit-text hover comes
    /// first, then off-page or non-Ready states, then the drawing tools, and only then the engine
    /// hit tests.
    /// </summary>
    private void UpdateCursor(Point view)
    {
        if (Editor.Tool == Tool.EditText && _paragraph == null)
        {
            EditTextHover(PageAt(view).HasValue ? view : default(Point?));
            // The I-beam is shown only when the hovered block has no `Problem`, so blocks that
            // cannot be edited show an arrow.
            Cursor = _hoverBlock?.Block is { Problem: null } ? Cursors.IBeam : Cursors.Arrow;
            return;
        }
        if (Editor.State != DocumentEditor.EditorState.Ready
            || PageAt(view) is not { } index || PagePoint(view, index) is not { } point)
        {
            Cursor = Cursors.Arrow;
            return;
        }
        var tool = Editor.Tool;
        if (tool == Tool.Pen)
        {
            Cursor = Cursors.Pen;
            return;
        }
        if (Tools.IsShape(tool) || tool == Tool.Note)
        {
            Cursor = Cursors.Cross;
            return;
        }
        if (tool == Tool.Text)
        {
            Cursor = Cursors.IBeam;
            return;
        }
        // If the engine call fails, `TryRun` returns false and the current cursor is left as it
        // was.
        if (!Pdfium.TryRun<Cursor>(() =>
        {
            if (Tools.IsTextMark(tool) || tool == Tool.Redact)
                return Editor.Pdf.CharacterIndex(index, point, 4) is null ? Cursors.Cross : Cursors.IBeam;
            if (Editor.SelectedAnnotation is { } selected && selected.Page == index
                && selected.Annotation.CanResize && Geometry(index) is { } geometry)
            {
                // The hit box is the annotation rect grown by two hairlines on each side, and each
                // handle's square is 14 hairlines. Because of this, grabbing a corner does not
                // depend on zoom.
                var box = geometry.ToDisplay(selected.Annotation.Rect).Inset(-2 * Hairline, -2 * Hairline);
                var at = DisplayPoint(view, index);
                foreach (var handle in Enum.GetValues<Handle>())
                {
                    if (HandleRect(handle, box, 14 * Hairline).Contains(at))
                        return handle is Handle.TopLeft or Handle.BottomRight ? Cursors.SizeNWSE : Cursors.SizeNESW;
                }
            }
            if (Editor.Annotation(index, point) is { } annotation)
                return annotation.CanMove ? Cursors.SizeAll : Cursors.Arrow;
            // Over a form field, the move is passed to the form and null is returned, so the
            // cursor is not replaced here.
            if (Form is { } form && form.FieldType(index, point).HasValue)
            {
                form.MouseMoved(index, point, Modifiers());
                return null;
            }
            if (Editor.Pdf.Link(index, point) != null)
                return Cursors.Hand;
            return Editor.Pdf.CharacterIndex(index, point, 4) is null ? Cursors.Arrow : Cursors.IBeam;
        }, out var cursor))
            return;
        if (cursor != null)
            Cursor = cursor;
    }

    /// <summary>
    /// While a form field has focus, every key goes to the form path and returns early, even keys
    /// it does not handle. Otherwise keys scroll, change pages or step back through editor states.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled)
            return;
        // With Alt held, WPF reports `Key.System` and puts the real key in `SystemKey`.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (Form is { } form && form.FocusedPage is { } page)
        {
            // Exact equality means only Ctrl alone matches, so Ctrl+Shift+C is not treated as
            // copy.
            if (modifiers == ModifierKeys.Control)
            {
                switch (key)
                {
                    case Key.A:
                        form.SelectAll(page);
                        e.Handled = true;
                        return;
                    case Key.C:
                    case Key.X:
                        var selected = form.SelectedText(page);
                        if (selected.Length > 0)
                        {
                            TrySetClipboard(selected);
                            if (key == Key.X)
                                form.Key(KeyInterop.VirtualKeyFromKey(Key.Delete), page, 0);
                        }
                        e.Handled = true;
                        return;
                    case Key.V:
                        if (TryGetClipboardText() is { Length: > 0 } pasted)
                            form.Insert(pasted, page);
                        e.Handled = true;
                        return;
                }
            }
            if (key == Key.Escape)
            {
                form.EndEditing();
                e.Handled = true;
                return;
            }
            if (key is Key.Back or Key.Tab or Key.Enter or Key.End or Key.Home
                or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete)
            {
                form.Key(KeyInterop.VirtualKeyFromKey(key), page, Modifiers());
                e.Handled = true;
            }
            return;
        }
        // When the whole document width fits in the viewport (with 1 unit of slack), or Ctrl is
        // held, Left and Right turn pages instead of scrolling sideways.
        bool byPage = _docWidth * Scale <= _viewport.Width + 1 || modifiers == ModifierKeys.Control;
        switch (key)
        {
            // Each Escape clears only the outermost active state: placement, then certificate
            // placement, then the tool, the selected annotation and the text selection. When
            // nothing is active, the key is left unhandled.
            case Key.Escape:
                if (Editor.Placement != null)
                    Editor.Placement = null;
                else if (Editor.CertificatePlacement != null)
                {
                    // An in-progress box drag is ended before its placement is cleared, so no drag
                    // is left pointing at a cleared placement.
                    if (_drag is Drag.PlacingBox)
                        EndDrag();
                    Editor.CertificatePlacement = null;
                }
                else if (Editor.Tool != Tool.Select)
                    Editor.Tool = Tool.Select;
                else if (Editor.SelectedAnnotation != null)
                    Editor.SelectedAnnotation = null;
                else if (Editor.TextSelection != null)
                    Editor.TextSelection = null;
                else
                    return;
                break;
            case Key.Back:
            case Key.Delete:
                if (Editor.SelectedAnnotation == null)
                    return;
                Editor.RemoveSelectedAnnotation();
                break;
            case Key.Up:
                LineUp();
                break;
            case Key.Down:
                LineDown();
                break;
            case Key.Left:
                if (byPage)
                    Editor.ShowPage(Editor.CurrentPage - 1);
                else
                    LineLeft();
                break;
            case Key.Right:
                if (byPage)
                    Editor.ShowPage(Editor.CurrentPage + 1);
                else
                    LineRight();
                break;
            case Key.PageUp:
                PageUp();
                break;
            case Key.PageDown:
                PageDown();
                break;
            case Key.Space:
                ScrollPage(!modifiers.HasFlag(ModifierKeys.Shift));
                break;
            case Key.Home:
                ScrollTo(_offset.X, 0);
                break;
            case Key.End:
                // Passes the largest double as the vertical offset and keeps the horizontal
                // offset.
                ScrollTo(_offset.X, double.MaxValue);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Typed text reaches a form field only when one has focus.
    /// </summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (Form is not { } form || form.FocusedPage is not { } page)
            return;
        // Control characters are dropped because Back, Tab and Enter are already sent as keys from
        // `OnKeyDown`. Inserting them here too would apply them twice.
        var text = new string(e.Text.Where(c => !char.IsControl(c)).ToArray());
        if (text.Length == 0)
            return;
        form.Insert(text, page);
        e.Handled = true;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Moving focus into a context menu or one of its items keeps the field editing, so menu
        // actions can still act on it.
        if (e.NewFocus is not (System.Windows.Controls.ContextMenu or MenuItem) && !IsKeyboardFocusWithin)
            Form?.EndEditing();
    }

    /// <summary>
    /// Clipboard calls can throw when another process holds the clipboard. Failures are ignored, so
    /// copying is best effort.
    /// </summary>
    public static void TrySetClipboard(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
        }
    }

    private static string? TryGetClipboardText()
    {
        try
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns whether anything was copied. A focused form field takes precedence: an empty field
    /// selection returns false without falling back to the document's selected text.
    /// </summary>
    public bool CopySelection()
    {
        if (Form is { } form && form.FocusedPage is { } page)
        {
            var selected = form.SelectedText(page);
            if (selected.Length > 0)
                TrySetClipboard(selected);
            return selected.Length > 0;
        }
        if (Editor.SelectedText is { Length: > 0 } text)
        {
            TrySetClipboard(text);
            return true;
        }
        return false;
    }

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        base.OnContextMenuOpening(e);
        // Negative cursor coordinates mean the menu was not opened at a pointer position, so no
        // point is passed.
        ContextMenu = BuildContextMenu(e.CursorLeft >= 0 && e.CursorTop >= 0
            ? new Point(e.CursorLeft, e.CursorTop)
            : default(Point?));
    }

    /// <summary>
    /// Reads `_contextPoint` for the redaction entries, so it relies on the overload that takes a
    /// point having stored it first.
    /// </summary>
    internal ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        void Add(string header, string? gesture, bool enabled, Action action)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        // With an annotation selected, the menu offers only Delete, and it is disabled when the
        // annotation is locked.
        if (Editor.SelectedAnnotation is { } selected)
        {
            Add(Strings.Options_Delete, "Delete", !selected.Annotation.IsLocked, Editor.RemoveSelectedAnnotation);
        }
        else
        {
            // Copy and the markup entries are enabled only when text is selected; Select All is
            // always enabled.
            bool hasSelection = Editor.TextSelection != null;
            Add(Strings.Edit_Copy, "Ctrl+C", hasSelection, CopyFromMenu);
            Add(Strings.Edit_SelectAll, "Ctrl+A", true, SelectAllFromMenu);
            menu.Items.Add(new Separator());
            Add(Strings.Tools_HighlightSelection, "Ctrl+Shift+H", hasSelection, HighlightSelection);
            Add(Strings.Tools_UnderlineSelection, null, hasSelection, UnderlineSelection);
            Add(Strings.Tools_StrikeSelection, null, hasSelection, StrikeSelection);
        }
        AddRedactionItems(menu);
        return menu;
    }

    /// <summary>
    /// Freezing makes the pen immutable, which lets WPF share it across renders without tracking
    /// changes.
    /// </summary>
    private static Pen FrozenPen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>Starts a redaction stroke, over a line of text or over free space.</summary>
    private void RedactDown(int index, PdfPoint display, PdfPoint point)
    {
        Editor.SelectedAnnotation = null;
        // Uses the same tolerance of 4 as the redact cursor, so a stroke starts in text mode
        // exactly where the I-beam was shown.
        int? character = Editor.Pdf.CharacterIndex(index, point, 4);
        if (character is { } i)
        {
            // The first character is kept as the anchor, and the selection starts as that single
            // character.
            _drag = new RedactingText(index, i);
            Select(index, i, i);
        }
        else
        {
            // An area stroke starts with start and current at the same display point and clears
            // any text selection.
            Editor.TextSelection = null;
            _drag = new RedactingArea(index, display, display);
        }
    }

    /// <summary>
    /// Returns true when a redaction stroke consumed the move, so the caller can skip other
    /// handling.
    /// </summary>
    private bool RedactMove(Point view)
    {
        switch (_drag)
        {
            case RedactingText text:
                // If the pointer is off the page or no character is near it, the selection stays
                // as it was, but the move still counts as handled.
                if (PagePoint(view, text.Page) is { } at
                    && Editor.Pdf.NearestCharacterIndex(text.Page, at) is { } index)
                    Select(text.Page, text.Anchor, index);
                return true;
            case RedactingArea area:
                // The record is replaced with a new `Current`, and the redraw shows the updated
                // area outline.
                _drag = area with { Current = DisplayPoint(view, area.Page) };
                InvalidateVisual();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Ends a redaction stroke.</summary>
    private bool RedactUp(Drag drag)
    {
        switch (drag)
        {
            case RedactingText:
                Editor.MarkSelectedTextForRedaction();
                return true;
            case RedactingArea area:
                // Start and current are in display space. Bounds orders them, so dragging in any
                // direction gives the same rectangle.
                var rect = PdfRect.Bounds([area.Start, area.Current]);
                // Areas of 3 or less in either dimension are treated as clicks and dropped. Kept
                // areas are converted to page space before being stored.
                if (rect.Width > 3 && rect.Height > 3 && Geometry(area.Page) is { } geometry)
                    Editor.AddRedactionMark(area.Page, geometry.ToPage(rect));
                return true;
            default:
                return false;
        }
    }

    /// <summary>Outlines each pending mark on a page, and the area being dragged.</summary>
    private void DrawRedactionOverlay(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry)
    {
        foreach (var candidate in Editor.RedactionCandidates)
        {
            if (candidate.Page != index)
                continue;
            // Candidate rects are in page space, so each is mapped to display, grown by 1, shifted
            // to the page frame and then mapped to the view.
            foreach (var rect in candidate.Rects)
                dc.DrawRectangle(null, CandidateEdge,
                    ViewRect(geometry.ToDisplay(rect).Inset(-1, -1).Offset(frame.X, frame.Y)));
        }
        // The live area is already in display space, so it only needs the frame offset.
        if (_drag is RedactingArea area && area.Page == index)
            dc.DrawRectangle(null, CandidateEdge,
                ViewRect(PdfRect.Bounds([area.Start, area.Current]).Offset(frame.X, frame.Y)));
    }

    /// <summary>The pending redaction mark under a point, in view space, if there is one.</summary>
    internal (int Page, PageAnnotation Annotation)? RedactionMarkAt(Point view)
    {
        // Returns null when the point is off every page or cannot be mapped onto the page found.
        if (PageAt(view) is not { } index || PagePoint(view, index) is not { } point)
            return null;
        return Editor.RedactionMarkAt(index, point) is { } annotation ? (index, annotation) : null;
    }

    /// <summary>Adds the redaction entries to a menu.</summary>
    private void AddRedactionItems(ContextMenu menu)
    {
        // Entries are collected first so that the separator is added only when there is something
        // to separate.
        var items = new List<MenuItem>();
        if (Editor.TextSelection != null)
        {
            var mark = new MenuItem
            {
                Header = Strings.Redact_MarkSelection,
            };
            mark.Click += (_, _) => Editor.MarkSelectedTextForRedaction();
            items.Add(mark);
        }
        // Remove Mark is offered only when no annotation is selected and the menu was opened at a
        // pointer position over a pending mark.
        if (Editor.SelectedAnnotation == null
            && _contextPoint is { } at && RedactionMarkAt(at) is { } under)
        {
            var remove = new MenuItem
            {
                Header = Strings.Redact_RemoveMark,
            };
            // The page and annotation are captured when the menu is built, so the click removes
            // the mark that was under the pointer then.
            remove.Click += (_, _) => Editor.RemoveRedactionMark(under.Page, under.Annotation);
            items.Add(remove);
        }
        if (items.Count == 0)
            return;
        // The separator is added only when earlier entries exist, so the menu never starts with
        // one.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        foreach (var item in items)
            menu.Items.Add(item);
    }

    internal ContextMenu BuildContextMenu(Point? at)
    {
        // The point is stored before building because `AddRedactionItems` reads it from the field.
        _contextPoint = at;
        return BuildContextMenu();
    }

    /// <summary>
    /// Built once and cached: it uses the system highlight color when the window glass color has
    /// any alpha, and a fixed RGB color otherwise.
    /// </summary>
    private Brush AccentBrush => _accentBrush ??= Frozen(new SolidColorBrush(
        SystemParameters.WindowGlassColor.A > 0 ? SystemColors.HighlightColor
        : Color.FromRgb(0, 120, 212)));

    private static SolidColorBrush BrushOf(Rgba color, double alpha = 1)
    {
        var (red, green, blue, opacity) = color.Bytes;
        // `alpha` scales the color's own opacity byte, and the cast truncates it. Example: opacity
        // 200 with alpha 0.5 gives 100.
        var brush = new SolidColorBrush(Color.FromArgb((byte)(opacity * alpha), (byte)red, (byte)green, (byte)blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Display points are relative to a page frame, so the frame origin is added before mapping to
    /// the view.
    /// </summary>
    private Point View(PdfPoint display, PdfRect frame) => ViewPoint(new(frame.X + display.X, frame.Y + display.Y));
}
