/*
 * Lists the modes a click on a page can take, from selecting to redacting.
 */
using System.Windows;

namespace ObreVia.MarkupTools;

/// <summary>
/// What a click does.
/// </summary>
public enum Tool
{
    Select,
    Highlight,
    Underline,
    Strikeout,
    Pen,
    Rectangle,
    Oval,
    Line,
    Arrow,
    Text,
    Note,
    EditText,
    Redact,
}
