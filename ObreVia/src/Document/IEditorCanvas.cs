/*
 * Calls from the editor into the page view: redraw requests, bringing a place into view, and
 * overlay and cursor changes.
 */
using System.Collections.Generic;
using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>
/// What the editor needs to tell the page currently on screen.
/// </summary>
public interface IEditorCanvas
{
    /// <summary>The document is about to remove its pages. Tools must let go of them.</summary>
    void EditorWillChange();

    /// <summary>The pages changed. Draw from the document from now on.</summary>
    void EditorReloaded();

    /// <summary>
    /// Redraws whole pages by index; the overload below redraws one area of one page.
    /// </summary>
    void EditorNeedsDisplay(IReadOnlyCollection<int> pages);
    void EditorNeedsDisplay(int page, PdfRect rect);
    void EditorShow(int page, PdfRect? rect);
    void EditorOverlayChanged();
    void EditorCursorChanged(int kind);
}
