/*
 * Sorts toolbar items by how they behave on the strip: draggable to the overflow menu, pinned, the
 * menu itself, the stretching search box, or the end drop target.
 */
using System.Windows;
using System.Windows.Controls;
using ObreVia.Resources;

namespace ObreVia.Document;

public enum ToolbarRole
{
    /// <summary>Acts on the document; may be dragged onto the overflow menu.</summary>
    Command,

    /// <summary>Opens a window and always stays on the strip.</summary>
    Fixed,

    /// <summary>The overflow menu itself; cannot be dragged.</summary>
    More,

    /// <summary>The search box, which stretches to whatever space is left.</summary>
    Search,

    /// <summary>Drop target that puts a dragged command back at the end.</summary>
    End,
}
