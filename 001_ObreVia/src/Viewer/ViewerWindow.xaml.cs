/*
 * Chooses the mouse cursor for the page canvas from the active tool and whatever lies under the
 * pointer, builds the right-click menu for copying and marking selected text, and opens a popup
 * text box for writing or editing a note. The Drag records describe a mouse gesture in progress,
 * and each one keeps the page it started on. CaretAt has a side effect: while the pointer is over
 * a form field, it passes the movement on to the active form session. A note popup changes the
 * document through Editor only when it closes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.Foundation;
using ObreVia.MarkupTools;

namespace ObreVia.Viewer;

partial class PagesCanvas
{
    /// <summary>
    /// Closed set of in-progress gestures; the two redaction records outside this block derive from
    /// it as well.
    /// </summary>
    private abstract record Drag
    {
        /// <summary>Протягивание фигуры инструментом от начальной точки до текущей.</summary>
        public sealed record DrawingShape(int Page, Tool Tool, PdfPoint Start, PdfPoint Current) : Drag;
        /// <summary>
        /// Like DrawingShape, but with no tool attached.
        /// </summary>
        public sealed record PlacingBox(int Page, PdfPoint Start, PdfPoint Current) : Drag;
        public sealed record Form(int Page) : Drag;
    }

    /// <summary>Зачистка текста от символа-якоря до символа под курсором.</summary>
    private sealed record RedactingText(int Page, int Anchor) : Drag;

    /// <summary>Область зачистки, протянутая от начальной точки до текущей.</summary>
    private sealed record RedactingArea(int Page, PdfPoint Start, PdfPoint Current) : Drag;

    /// <summary>Поле ввода текста на странице.</summary>
    private sealed class PageTextBox : System.Windows.Controls.TextBox
    {
        /// <summary>
        /// PlaceNote sets Origin to the display point where the popup is anchored, and PointSize to
        /// 12 times the current scale, so the text follows the zoom.
        /// </summary>
        public required int Page { get; init; }
        public required PdfPoint Origin { get; init; }
        public required double PointSize { get; init; }
        public required Rgba Ink { get; init; }

        /// <summary>
        /// Заметка, которую поле правит и заменяет при закрытии.
        /// </summary>
        public PageAnnotation? Replacing { get; init; }
    }

}

partial class PagesCanvas
{
    /// <summary>
    /// The checks run in priority order: text tools, then resize handles, annotations, form fields,
    /// links and plain text. Returns null when the pointer is off every page.
    /// </summary>
    private System.Windows.Input.Cursor? CaretAt(System.Windows.Point view) {
        var index = PageAt(view);
        if (index < 0) return null;
        var point = DisplayPoint(view, index);
        var tool = Editor.Tool;

        // With a marking or redaction tool, the cursor only shows whether CharacterIndex finds a
        // character: I-beam if it does, cross if it doesn't.
        if (Tools.IsTextMark(tool) || tool == Tool.Redact)
        {
            var character = Editor.Pdf.CharacterIndex(index, point, 4);
            return character is null ? System.Windows.Input.Cursors.Cross : System.Windows.Input.Cursors.IBeam;
        }

        // Handles exist only for a resizable selected annotation on this page. The hit zone is its
        // display rectangle grown by 2 hairlines on every side, because the inset is negative.
        if (Editor.SelectedAnnotation is { } selected && selected.Page == index && selected.Annotation.CanResize)
        {
            var box = Geometry(index)?.ToDisplay(selected.Annotation.Rect).Inset(-2 * Hairline, -2 * Hairline);
            if (box is { } zone)
            {
                var at = DisplayPoint(view, index);
                foreach (var handle in Enum.GetValues<Handle>())
                    if (HandleRect(handle, zone, 14 * Hairline).Contains(at))
                        return handle == Handle.TopLeft || handle == Handle.BottomRight
                            ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW;
            }
        }

        // A fixed annotation shows the arrow, and the link and text checks below are skipped for
        // it.
        if (Editor.Annotation(index, point) is { } annotation)
            return annotation.CanMove ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Arrow;

        // Returning null here leaves the cursor choice to the form session, which has just been
        // given the move and the held modifiers.
        if (Form is { } session && session.FieldType(index, point) is not null)
        {
            session.MouseMoved(index, point, Modifiers());
            return null;
        }

        if (Editor.Pdf.Link(index, point) is not null)
            return System.Windows.Input.Cursors.Hand;

        return Editor.Pdf.CharacterIndex(index, point, 4) is null
            ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.IBeam;
    }

    /// <summary>
    /// Контекстное меню на правый клик: копирование, выделение всего текста и разметка выделенного.
    /// </summary>
    private void ShowAnnotationMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // Each item's enabled state is computed once, when the menu is built, so it does not
        // update while the menu is open.
        void Add(string header, string? gesture, bool enabled, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
            item.Click += (_, _) => { action(); };
            menu.Items.Add(item);
        }

        Add("Копировать", "Ctrl+C", Selection.HasSelection || SelectedImage is { }, CopySelection);
        Add("Выделить всё", "Ctrl+A", Editor.Pdf.Document is not null, () => { Editor.SelectAllText(Editor.CurrentPage); });
        // The three marking items are enabled only when the selection contains words, and each
        // passes its own markup kind.
        Add("Подчеркнуть", null, Selection.Words.Count > 0, () => { Editor.MarkSelectedText(Markup.Kind.Underline); });
        Add("Зачеркнуть", null, Selection.Words.Count > 0, () => { Editor.MarkSelectedText(Markup.Kind.Strikeout); });
        Add("Пометить", null, Selection.Words.Count > 0, () => { Editor.MarkSelectedText(Markup.Kind.Highlight); });
        menu.IsOpen = true;
    }

    /// <summary>Поле ввода заметки на месте клика или поверх существующей заметки; при закрытии текст кладётся новой
    /// заметкой или заменяет прежнюю (пустой текст прежнюю удаляет).</summary>
    /// <remarks>Enter - перенос строки; Ctrl+Enter и Escape закрывают поле, и текст при этом сохраняется.</remarks>
    private void PlaceNote(System.Windows.Point view, PageAnnotation? existing = null)
    {
        // An existing note fixes the page; otherwise the page under the click is used, and a click
        // off every page does nothing.
        var index = existing is not null ? existing.Page : PageAt(view);
        if (index < 0) return;
        var display = existing is not null ? Geometry(index)!.Value.ToDisplay(existing.Rect).Point() : DisplayPoint(view, index);
        var text = new PageTextBox
        {
            Page = index, Origin = display, PointSize = 12 * Scale, Ink = Editor.PopupNoteInk, Replacing = existing,
            MinWidth = 180, MinHeight = 26, Padding = new(4), AcceptsReturn = true, AcceptsTab = false,
            TextWrapping = TextWrapping.Wrap,
            Text = existing?.Contents ?? string.Empty,
        };
        // Resource references follow later theme changes, while the border brush is looked up only
        // once.
        text.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Panel");
        text.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Text");
        text.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Border");
        text.FontFamily = new System.Windows.Media.FontFamily(PointText.Family);
        text.FontSize = text.PointSize;
        // StaysOpen false means a click outside closes the popup, which also runs the saving
        // handler below.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            Child = text,
            PlacementTarget = this,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
            HorizontalOffset = display.X,
            VerticalOffset = display.Y, StaysOpen = false,
        };
        // && binds tighter than ||, so Escape closes with any modifiers, while Enter closes only
        // together with Ctrl alone; a plain Enter inserts a line break.
        text.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) { popup.IsOpen = false; e.Handled = true; } };
        popup.Closed += (_, _) =>
        {
            Focus();
            // If the page no longer has geometry, the typed text is dropped.
            if (Geometry(index) is not { } geometry)
                return;
            var value = text.Text;
            var trimmed = value.Trim();
            if (existing is not null)
            {
                // The comparison ignores surrounding whitespace, so editing "Hi" to "Hi " saves
                // nothing.
                if (trimmed == existing.Contents.Trim())
                    return;
                // The note keeps its markup, or a new Note in the note tool's color if it had
                // none. It also keeps its current rect and stores the untrimmed text; blank text
                // passes null instead.
                var updated = (existing.Markup ?? new Markup(Markup.Kind.Note, ToolStyles.Style(Tool.Note).Color)) with { Text = value, Rects = [existing.Rect] };
                Editor.ReplaceAnnotation(existing, index, trimmed.Length > 0 ? updated : null);
                return;
            }
            if (trimmed.Length > 0)
            {
                // A new note is a 22 by 22 display-unit square at the click, converted to page
                // coordinates. The tool then returns to Select, so each placement makes one note.
                var markup = new Markup(Markup.Kind.Note, ToolStyles.Style(Tool.Note).Color) { Text = value, Rects = [geometry.ToPage(new(display.X, display.Y, 22, 22))] };
                Editor.Add(markup, index);
                Editor.Tool = Tool.Select;
            }
        };
        // Opening is deferred through the dispatcher so the current input event finishes first;
        // selecting all lets typing replace existing text.
        Dispatcher.BeginInvoke(() => { popup.IsOpen = true; text.Focus(); text.SelectAll(); });
        Editor.SelectedAnnotation = null;
    }

    /// <summary>Зажатые клавиши-модификаторы прямо сейчас - передаются форме вместе с движением курсора.</summary>
    private static KeyModifiers Modifiers()
    {
        // Shift and Ctrl held together yield Shift | Control; other keys, such as Windows, are not
        // mapped.
        var state = System.Windows.Input.Keyboard.Modifiers;
        return (state.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? KeyModifiers.Shift : 0)
             | (state.HasFlag(System.Windows.Input.ModifierKeys.Control) ? KeyModifiers.Control : 0)
             | (state.HasFlag(System.Windows.Input.ModifierKeys.Alt) ? KeyModifiers.Alt : 0);
    }
}
