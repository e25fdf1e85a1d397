/*
 * More of the page canvas: the Drag records describe a mouse gesture in progress, and each one
 * keeps the page it started on; the text box typed on a page; the modifier keys handed to a form.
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
    private abstract partial record Drag
    {
        /// <summary>
        /// Like DrawingShape, but with no tool attached.
        /// </summary>
        public sealed record PlacingBox(int Page, PdfPoint Start, PdfPoint Current) : Drag;
        public sealed record Form(int Page) : Drag;
    }

    /// <summary>Redacting text from the anchor character to the character under the cursor.</summary>
    private sealed record RedactingText(int Page, int Anchor) : Drag;

    /// <summary>A redaction area dragged from the start point to the current one.</summary>
    private sealed record RedactingArea(int Page, PdfPoint Start, PdfPoint Current) : Drag;

    /// <summary>A text input box on a page.</summary>
    private sealed class PageTextBox : System.Windows.Controls.TextBox
    {
        /// <summary>
        /// Origin is the box's top-left in canvas display space and PointSize is in unscaled points;
        /// MeasureOverride scales the font, so the text follows the zoom.
        /// </summary>
        public required int Page { get; init; }
        public required PdfPoint Origin { get; init; }
        public required double PointSize { get; init; }
        public required Rgba Ink { get; init; }

        /// <summary>
        /// The annotation the box edits and replaces when it closes.
        /// </summary>
        public PageAnnotation? Replacing { get; init; }
    }

}

partial class PagesCanvas
{
    /// <summary>The modifier keys held right now; passed to a form along with the cursor movement.</summary>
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
