namespace ObreVia.Engine.Text;

/// <summary>Why a text block can't be edited, or why an edit of it failed.</summary>
public enum TextEditProblem
{
    /// <summary>The text is set at an angle.</summary>
    Angled,
    /// <summary>The text is drawn as glyph outlines, not filled.</summary>
    InGraphic,
    /// <summary>The text is not drawn at all (recognised text behind a scan).</summary>
    Invisible,
    /// <summary>The text is used as a clipping path for what follows it.</summary>
    ClipsContent,
    /// <summary>The document doesn't say which characters the text holds.</summary>
    NoUnicode,
    /// <summary>Neither the block's own font nor the bundled one has every character typed.</summary>
    UnsupportedCharacters,
    /// <summary>The new text could not be set into the page.</summary>
    NotDrawn,
    /// <summary>The page no longer holds the block as it was read.</summary>
    PageChanged
}
