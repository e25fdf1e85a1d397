/*
 * Lists the toolbar's tools and, through extension methods on the enum, gives each one its
 * localized title, icon character, hint and created markup kind, plus the style controls it shows.
 * The switches are independent of each other, so a new tool must be added to each one. Where a
 * switch has a default arm, a tool left out silently takes that arm's value: Note's title and
 * icon, an empty hint, or no markup kind. ActionName and ColorName work the other way, turning a
 * stored markup kind or colour into words for the auto-save card, and ColorName returns the first
 * palette entry that matches.
 */
using ObreVia.Engine;

namespace ObreVia.MarkupTools;

/// <summary>Tools the toolbar offers.</summary>
public enum Tool
{
    /// <summary>
    /// Declaration order is the order All holds and ForMarkup searches. Select comes first, so it
    /// is the enum's default value, and ForMarkup returns it for a kind no tool produces.
    /// </summary>
    Select, Highlight, Underline, Strikeout, Pen, Rectangle, Oval, Line, Arrow, Text, Note, EditText, Redact
}

/// <summary>The descriptions shared by the status bar and the tool buttons.</summary>
public static class Tools
{
    /// <summary>
    /// Enum.GetValues returns the members in value order, which here is declaration order.
    /// </summary>
    public static readonly Tool[] All = Enum.GetValues<Tool>();
    /// <summary>
    /// IsShape tests membership in this array, and HasLineWidth builds on it, so adding a tool here
    /// also gives it a stroke-width control.
    /// </summary>
    public static readonly Tool[] Shapes = [Tool.Rectangle, Tool.Oval, Tool.Line, Tool.Arrow];
    /// <summary>
    /// These are the three tools Hint gives one shared text-selection hint.
    /// </summary>
    public static readonly Tool[] TextMarks = [Tool.Highlight, Tool.Underline, Tool.Strikeout];

    /// <summary>Whether the tool draws one of the four shapes.</summary>
    public static bool IsShape(this Tool tool) => Shapes.Contains(tool);

    /// <summary>Whether the tool colours a run of text.</summary>
    public static bool IsTextMark(this Tool tool) => TextMarks.Contains(tool);

    /// <summary>
    /// Note has no arm of its own and gets its title through the default arm.
    /// </summary>
    public static string Title(this Tool tool) => tool switch
    {
        Tool.Select => Resources.Strings.Tool_Select,
        Tool.Highlight => Resources.Strings.Tool_Highlight,
        Tool.Underline => Resources.Strings.Tool_Underline,
        Tool.Strikeout => Resources.Strings.Tool_Strikeout,
        Tool.Pen => Resources.Strings.Tool_Pen,
        Tool.Rectangle => Resources.Strings.Tool_Rectangle,
        Tool.Oval => Resources.Strings.Tool_Oval,
        Tool.Line => Resources.Strings.Tool_Line,
        Tool.Arrow => Resources.Strings.Tool_Arrow,
        Tool.Text => Resources.Strings.Tool_Text,
        Tool.EditText => Resources.Strings.Tool_EditText,
        Tool.Redact => Resources.Strings.Tool_Redact,
        _ => Resources.Strings.Tool_Note,
    };

    /// <summary>The Segoe Fluent Icons glyph characters the toolbar shows — scalable, colourable, free of image assets.</summary>
    public static string Glyph(this Tool tool) => tool switch
    {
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
        Tool.Redact => "\uED1A",
        _ => "\uE70B",
    };

    /// <summary>
    /// Select, and any tool without an arm, gets an empty hint, so nothing is shown for it.
    /// </summary>
    public static string Hint(this Tool tool) => tool switch
    {
        Tool.Highlight or Tool.Underline or Tool.Strikeout => Resources.Strings.ToolHint_Text,
        Tool.Pen => Resources.Strings.ToolHint_Pen,
        Tool.Rectangle or Tool.Oval => Resources.Strings.ToolHint_Shape,
        Tool.Line or Tool.Arrow => Resources.Strings.ToolHint_Line,
        Tool.Text => Resources.Strings.ToolHint_TextBox,
        Tool.Note => Resources.Strings.ToolHint_Note,
        Tool.EditText => Resources.Strings.ToolHint_EditText,
        Tool.Redact => Resources.Strings.ToolHint_Redact,
        _ => "",
    };

    /// <summary>The markup a drawing tool creates — none for Select and Edit Text.</summary>
    public static Markup.Kind? MarkupKind(this Tool tool) => tool switch
    {
        Tool.Highlight => Markup.Kind.Highlight,
        Tool.Underline => Markup.Kind.Underline,
        Tool.Strikeout => Markup.Kind.Strikeout,
        Tool.Pen => Markup.Kind.Ink,
        Tool.Rectangle => Markup.Kind.Rectangle,
        Tool.Oval => Markup.Kind.Oval,
        Tool.Line => Markup.Kind.Line,
        Tool.Arrow => Markup.Kind.Arrow,
        Tool.Text => Markup.Kind.Text,
        Tool.Note => Markup.Kind.Note,
        Tool.Redact => Markup.Kind.Redact,
        _ => null,
    };

    /// <summary>The tool that most clearly produces a markup — what the find panel shows under each one.</summary>
    public static Tool ForMarkup(Markup.Kind kind) => All.FirstOrDefault(tool => tool.MarkupKind() == kind);

    /// <summary>Whether the tool's drawn shape or stroke has a width worth adjusting.</summary>
    public static bool HasLineWidth(this Tool tool) => tool == Tool.Pen || tool.IsShape();

    /// <summary>Whether the tool draws type whose size the author can pick.</summary>
    public static bool HasFontSize(this Tool tool) => tool == Tool.Text;

    /// <summary>Whether the tool's mark takes a colour — Select and Edit Text act on what exists, Redact always blacks out.</summary>
    public static bool HasColor(this Tool tool) => tool is not (Tool.Select or Tool.EditText or Tool.Redact);

    /// <summary>How a markup the auto-save card shows amid a sentence is named.</summary>
    public static string ActionName(Markup.Kind kind) => kind switch
    {
        Markup.Kind.Highlight => Resources.Strings.Tool_Highlight,
        Markup.Kind.Underline => Resources.Strings.Tool_Underline,
        Markup.Kind.Strikeout => Resources.Strings.Tool_Strikeout,
        Markup.Kind.Ink => Resources.Strings.Tool_Pen,
        Markup.Kind.Rectangle => Resources.Strings.Tool_Rectangle,
        Markup.Kind.Oval => Resources.Strings.Tool_Oval,
        Markup.Kind.Line => Resources.Strings.Tool_Line,
        Markup.Kind.Arrow => Resources.Strings.Tool_Arrow,
        Markup.Kind.Text => Resources.Strings.Action_AddText,
        Markup.Kind.Note => Resources.Strings.Action_AddNote,
        Markup.Kind.Redact => Resources.Strings.Tool_Redact,
        _ => Resources.Strings.Action_Sign,
    };

    /// <summary>The palette name for a colour the auto-save card shows — black for any colour off the palette.</summary>
    public static string ColorName(Rgba color) =>
        Palette.Matches(color, Palette.Yellow) ? Resources.Strings.Color_Yellow
        : Palette.Matches(color, Palette.Green) ? Resources.Strings.Color_Green
        : Palette.Matches(color, Palette.Blue) ? Resources.Strings.Color_Blue
        : Palette.Matches(color, Palette.Pink) ? Resources.Strings.Color_Pink
        : Palette.Matches(color, Palette.Red) ? Resources.Strings.Color_Red
        : Palette.Matches(color, Palette.Ink) ? Resources.Strings.Color_DarkBlue
        : Resources.Strings.Color_Black;
}
