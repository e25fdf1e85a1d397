using System.Globalization;
using System.Text;

namespace ObreVia.Direct;

/// <summary>What may be entered in a review — the form's counts, and the characters a
/// name must not carry.</summary>
public static class ReviewRules
{
    public const int NameMin = 2, NameMax = 60;
    public const int TextMin = 20, TextMax = 800;

    /// <summary>Turns every line break into one line feed and removes the spacing at
    /// either end of a note.</summary>
    public static string CleanText(string text) =>
        (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    public static string CleanName(string name) =>
        string.Join(' ', (name ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>How many characters a person wrote, counted as whole code points.</summary>
    public static int Length(string text) => text.EnumerateRunes().Count();

    /// <summary>False if the name carries a control, format or surrogate character, or an
    /// unassigned code point; a plain space is allowed.</summary>
    public static bool IsPrintable(string name)
    {
        foreach (var c in name.EnumerateRunes())
        {
            if (c.Value == ' ')
                continue;
            var category = Rune.GetUnicodeCategory(c);
            if (category is >= UnicodeCategory.Control and <= UnicodeCategory.Surrogate
                || category == UnicodeCategory.OtherNotAssigned)
                return false;
        }
        return true;
    }

    public static bool IsNameValid(string name)
    {
        var clean = CleanName(name);
        var length = Length(clean);
        return length >= NameMin && length <= NameMax && IsPrintable(clean);
    }

    /// <summary>At least <see cref="TextMin"/> characters and at most
    /// <see cref="TextMax"/>, once cleaned.</summary>
    public static bool IsTextValid(string text)
    {
        var length = Length(CleanText(text));
        return length >= TextMin && length <= TextMax;
    }

    /// <summary>The first part of the draft that is not valid — rating, name, then
    /// text — or null when all are.</summary>
    public static ReviewField? Problem(ReviewDraft draft)
    {
        if (draft.Rating < 1 || draft.Rating > 5)
            return ReviewField.Rating;
        if (!IsNameValid(draft.Name))
            return ReviewField.Name;
        if (!IsTextValid(draft.Text))
            return ReviewField.Text;
        return null;
    }
}
