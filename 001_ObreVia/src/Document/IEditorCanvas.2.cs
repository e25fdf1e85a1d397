using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>What the document window expects of the canvas showing its pages.</summary>
public interface IEditorCanvas {
    void EditorWillChange();
    void EditorReloaded();
    void EditorNeedsDisplay(IReadOnlyCollection<int> pages);
    void EditorNeedsDisplay(int page, PdfRect rect);
    void EditorShow(int page, PdfRect? rect);
    void EditorOverlayChanged();
    void EditorCursorChanged(int kind);
}
