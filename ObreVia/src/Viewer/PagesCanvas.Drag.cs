/*
 * Describes the pointer gesture in progress on a page, with one record per kind of gesture. Each
 * record carries its page and the positions or annotation that the gesture needs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.MarkupTools;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas : FrameworkElement, IScrollInfo, IEditorCanvas
{
    private abstract partial record Drag
    {
        public sealed record SelectingText(int Page, int Anchor, Engine.Markup.Kind? Marking) : Drag;
        public sealed record MarkingArea(int Page, PdfPoint Start, PdfPoint Current, Engine.Markup.Kind Kind) : Drag;
        public sealed record Transforming(int Page, PageAnnotation Annotation, Handle? Handle, PdfPoint Start,
            PdfRect Current) : Drag;
        /// <summary>
        /// Points is a mutable list, so strokes can grow without replacing the record.
        /// </summary>
        public sealed record DrawingInk(int Page, List<PdfPoint> Points) : Drag;
        public sealed partial record DrawingShape(int Page, Tool Tool, PdfPoint Start, PdfPoint Current) : Drag;
    }
}
