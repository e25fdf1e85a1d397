namespace ObreVia.Engine;

/// <summary>
/// An annotation as read from a page: the markup it stands for (null for a kind no tool makes), its text and
/// its rectangle in page space. It stays valid until the page's annotations change.
/// </summary>
public sealed class PageAnnotation
{
    internal PageAnnotation(int index, int subtype, Markup? markup, string contents, PdfRect rect, bool isNote, bool isLocked)
    {
        Index = index;
        Subtype = subtype;
        Markup = markup;
        Contents = contents;
        Rect = rect;
        IsNote = isNote;
        IsLocked = isLocked;
    }

    /// <summary>Where it stood among the page's annotations, and its PDF subtype, to find it again.</summary>
    internal int Index { get; }
    internal int Subtype { get; }

    public Markup? Markup { get; }

    public string Contents { get; }

    public PdfRect Rect { get; }

    public bool IsNote { get; }

    public bool IsLocked { get; }

    /// <summary>Whether it can be dragged: a markup of ours, unlocked, that isn't tied to the text it marks.</summary>
    public bool CanMove => Markup is { Type: not (Markup.Kind.Highlight or Markup.Kind.Underline or Markup.Kind.Strikeout) } && !IsLocked;

    /// <summary>Whether its corners can be dragged: the shapes drawn in a box.</summary>
    public bool CanResize => CanMove && Markup!.Type is Markup.Kind.Rectangle or Markup.Kind.Oval;
}
