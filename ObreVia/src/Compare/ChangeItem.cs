/*
 * Turns one compare result into a ready-to-display list row, computing its kind name, colors, page
 * location and old and new text once in the constructor. The visibility properties collapse any
 * empty field, and Description joins the non-empty fields, which ToString also returns.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ObreVia.Engine.Compare;
using ObreVia.Resources;

namespace ObreVia.Compare;

public sealed class ChangeItem
{
    public ChangeItem(Change change, int number)
    {
        Change = change;
        Number = number;
        Kind = CompareWindow.KindName(change.Kind, change.IsVisual);
        Swatch = CompareColors.Swatch(change.Kind);
        Ink = CompareColors.Ink(change.Kind);

        // Removed and moved text is located by its page in the old document, everything else by
        // the new one; if that side has no page, the other side's page is used.
        bool showLeft = change.Kind is ChangeKind.Removed or ChangeKind.Moved;
        var page = showLeft ? change.Left.Page : change.Right.Page;
        page ??= showLeft ? change.Right.Page : change.Left.Page;
        Location = page is { } index ? PageName(index) : "";
        OldText = change.Kind is ChangeKind.Removed or ChangeKind.Changed ? change.Left.Text : "";
        NewText = change.Kind switch
        {
            ChangeKind.Moved => MovedTo(change),
            ChangeKind.Added or ChangeKind.Changed => change.Right.Text,
            _ => "",
        };
        Note = change.IsVisual ? Strings.Compare_ScannedPage : "";
    }

    /// <summary>
    /// Page indexes are zero-based, so index 0 is shown as page 1.
    /// </summary>
    private static string PageName(int page) => string.Format(CultureInfo.CurrentCulture, Strings.Page_Number, page + 1);

    internal static string MovedTo(Change change)
    {
        string where = change.Right.Page is { } dest ? PageName(dest) : "";
        // With no old text, only the arrow and destination remain; with no destination page, the
        // arrow has nothing after it.
        return change.Left.Text.Length == 0 ? "→ " + where : change.Left.Text + " → " + where;
    }

    public Change Change { get; }
    public int Number { get; }
    public string Kind { get; }
    public Brush Swatch { get; }
    public Brush Ink { get; }
    public string Location { get; }
    public string OldText { get; }
    public string NewText { get; }
    public string Note { get; }

    public Visibility OldVisibility => OldText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NewVisibility => NewText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string Description => string.Join(", ", new[] { Kind, Location, OldText, NewText, Note }
        .Where(part => part.Length > 0));

    public override string ToString() => Description;
}
