using System;
using System.Linq;
using Markup = ObreVia.Engine.Markup;
using Palette = ObreVia.Engine.Palette;
using Rgba = ObreVia.Engine.Rgba;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.MarkupTools;

public static class Tools {
    public static readonly Tool[] All = Enum.GetValues<Tool>();

    public static readonly Tool[] Shapes = [Tool.Rectangle, Tool.Oval, Tool.Line, Tool.Arrow];

    public static readonly Tool[] TextMarks = [Tool.Highlight, Tool.Underline, Tool.Strikeout];

    public static bool IsShape(this Tool tool) => Array.IndexOf(Shapes, tool) >= 0;

    public static bool IsTextMark(this Tool tool) => Array.IndexOf(TextMarks, tool) >= 0;

    public static string Title(this Tool tool) => tool switch {
        Tool.Select => Strings.Tool_Select,
        Tool.Highlight => Strings.Tool_Highlight,
        Tool.Underline => Strings.Tool_Underline,
        Tool.Strikeout => Strings.Tool_Strikeout,
        Tool.Pen => Strings.Tool_Pen,
        Tool.Rectangle => Strings.Tool_Rectangle,
        Tool.Oval => Strings.Tool_Oval,
        Tool.Line => Strings.Tool_Line,
        Tool.Arrow => Strings.Tool_Arrow,
        Tool.Text => Strings.Tool_Text,
        Tool.EditText => Strings.Tool_EditText,
        _ => Strings.Tool_Note // Note
    };

    public static string Glyph(this Tool tool) => tool switch {
        Tool.Select => "\uE8B0",
        Tool.Highlight => "\uE7E6",
        Tool.Underline => "\uE8DC",
        Tool.Strikeout => "\uEDE0",
        Tool.Pen => "\uEE56",
        Tool.Rectangle => "\uE739",
        Tool.Oval => "\uEA3A",
        Tool.Line => "\uF7AF",
        Tool.Arrow => "\uE8AD",
        Tool.Text => "\uE8D2",
        Tool.EditText => "\uE70F",
        _ => "\uE70B" // Note
    };

    public static string Hint(this Tool tool) => tool switch {
        Tool.Highlight or Tool.Underline or Tool.Strikeout => Strings.ToolHint_Text,
        Tool.Pen => Strings.ToolHint_Pen,
        Tool.Rectangle or Tool.Oval => Strings.ToolHint_Shape,
        Tool.Line or Tool.Arrow => Strings.ToolHint_Line,
        Tool.Text => Strings.ToolHint_TextBox,
        Tool.Note => Strings.ToolHint_Note,
        Tool.EditText => Strings.ToolHint_EditText,
        _ => ""
    };

    public static Markup.Kind? MarkupKind(this Tool tool) => tool switch {
        Tool.Highlight => Markup.Kind.Highlight,
        Tool.Underline => Markup.Kind.Underline,
        Tool.Strikeout => Markup.Kind.Strikeout,
        Tool.Pen => Markup.Kind.Ink,
        Tool.Rectangle => Markup.Kind.Square,
        Tool.Oval => Markup.Kind.Circle,
        Tool.Line => Markup.Kind.Line,
        Tool.Arrow => Markup.Kind.Arrow,
        Tool.Text => Markup.Kind.FreeText,
        Tool.Note => Markup.Kind.Note,
        _ => null
    };

    public static Tool ForMarkup(Markup.Kind kind) =>
        All.FirstOrDefault(tool => tool.MarkupKind() == kind);

    public static bool HasLineWidth(this Tool tool) => tool == Tool.Pen || tool.IsShape();

    public static bool HasFontSize(this Tool tool) => tool == Tool.Text;

    public static bool HasColor(this Tool tool) => tool is not Tool.Select and not Tool.EditText;

    public static string ActionName(Markup.Kind kind) => kind switch {
        Markup.Kind.Highlight => Strings.Tool_Highlight,
        Markup.Kind.Underline => Strings.Tool_Underline,
        Markup.Kind.Strikeout => Strings.Tool_Strikeout,
        Markup.Kind.Ink => Strings.Tool_Pen,
        Markup.Kind.Square => Strings.Tool_Rectangle,
        Markup.Kind.Circle => Strings.Tool_Oval,
        Markup.Kind.Line => Strings.Tool_Line,
        Markup.Kind.Arrow => Strings.Tool_Arrow,
        Markup.Kind.FreeText => Strings.Action_AddText,
        Markup.Kind.Note => Strings.Action_AddNote,
        _ => Strings.Action_Sign
    };

    public static string ColorName(Rgba color) =>
        Palette.Matches(color, Palette.Yellow) ? Strings.Color_Yellow
        : Palette.Matches(color, Palette.Green) ? Strings.Color_Green
        : Palette.Matches(color, Palette.Blue) ? Strings.Color_Blue
        : Palette.Matches(color, Palette.Pink) ? Strings.Color_Pink
        : Palette.Matches(color, Palette.Red) ? Strings.Color_Red
        : Palette.Matches(color, Palette.Ink) ? Strings.Color_DarkBlue
        : Strings.Color_Black;
}
