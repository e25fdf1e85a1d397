using ObreVia.Engine;

namespace ObreVia.MarkupTools;

/// <summary>The drawing tools.</summary>
public enum Tool {
    Select, Highlight, Underline, Strikeout,
    Pen, Rectangle, Oval, Line, Arrow, Text, Note,
    EditText,
}
