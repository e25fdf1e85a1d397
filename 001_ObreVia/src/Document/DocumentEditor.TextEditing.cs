/*
 * The editor's Edit Text side: the paragraphs of a page as the engine recovers them, and replacing
 * one paragraph's text as one undoable step through Edit. Failures name their reason through
 * Describe, which ErrorText uses too.
 */
using ObreVia.Engine.Text;
using ObreVia.Resources;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    /// <summary>The sentence that tells the user why a text edit could not be made.</summary>
    public static string Describe(TextEditException error) => error.Problem switch
    {
        TextEditProblem.Angled => Strings.EditText_Angled,
        TextEditProblem.InGraphic => Strings.EditText_InGraphic,
        TextEditProblem.Invisible => Strings.EditText_Invisible,
        TextEditProblem.ClipsContent => Strings.EditText_ClipsContent,
        TextEditProblem.NoUnicode => Strings.EditText_NoUnicode,
        TextEditProblem.UnsupportedCharacters => Strings.EditText_UnsupportedCharacters,
        TextEditProblem.NotDrawn => Strings.EditText_NotDrawn,
        TextEditProblem.PageChanged => Strings.EditText_PageChanged,
        TextEditProblem.ReadBack => Strings.EditText_ReadBack,
        _ => Strings.EditText_Failed
    };
}
