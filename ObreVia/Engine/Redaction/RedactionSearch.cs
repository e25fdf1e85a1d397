using System.Text.RegularExpressions;

namespace ObreVia.Engine.Redaction;

/// <summary>Finds typed words and sensitive data in a page's text. Matches come back as spans of
/// the text, which the caller turns into rectangles.</summary>
public static partial class RedactionSearch
{
    /// <summary>The kinds offered to the person, in the order they are shown.</summary>
    public static IReadOnlyList<SensitiveKind> Kinds { get; } =
        [SensitiveKind.Email, SensitiveKind.PhoneNumber, SensitiveKind.WebAddress, SensitiveKind.Iban, SensitiveKind.CardNumber];

    [GeneratedRegex(@"[\w.%+-]+@[\w-]+(\.[\w-]+)*\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    // An optional +country code, then digits in groups split by spaces, dots, dashes or
    // brackets: seven to fifteen digits in all.
    [GeneratedRegex(@"(?<![\w+])(\+\d{1,3}[ .-]?)?(\(\d{1,5}\)[ .-]?)?\d{2,5}([ .-]?\d{2,5}){1,4}(?!\w)")]
    private static partial Regex Phone();

    [GeneratedRegex(@"\b((https?://|www\.)[^\s<>""]+[^\s<>"".,;:!?)\]]|[a-z0-9-]+(\.[a-z0-9-]+)*\.(com|org|net|edu|gov|io|info|eu|de|fr|es|it|uk|nl|ch|at|be)(/[^\s<>""]*[^\s<>"".,;:!?)\]])?)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Web();

    [GeneratedRegex(@"\b[A-Z]{2}\d{2}( ?[A-Z0-9]{1,4}){3,8}\b")]
    private static partial Regex Iban();

    [GeneratedRegex(@"(?<!\d)\d{4}([ -]?\d{3,4}){2,3}([ -]?\d{1,4})?(?!\d)")]
    private static partial Regex Card();

    /// <summary>Every match in <paramref name="text"/>: each of the words (any case) as
    /// <see cref="SensitiveKind.Manual"/>, and each match of the kinds asked for.</summary>
    public static List<(int Start, int Length, SensitiveKind Kind)> Find(string text, string words, IReadOnlySet<SensitiveKind> kinds)
    {
        var found = new List<(int Start, int Length, SensitiveKind Kind)>();
        foreach (var word in words.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase))
            for (var at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
                found.Add((at, word.Length, SensitiveKind.Manual));
        foreach (var kind in kinds)
        {
            var (pattern, valid) = kind switch
            {
                SensitiveKind.Email => (Email(), (Func<string, bool>?)null),
                SensitiveKind.PhoneNumber => (Phone(), IsPhone),
                SensitiveKind.WebAddress => (Web(), null),
                SensitiveKind.Iban => (Iban(), IsIban),
                SensitiveKind.CardNumber => (Card(), IsCard),
                _ => (null, null),
            };
            if (pattern == null)
                continue;
            foreach (Match match in pattern.Matches(text))
                if (valid == null || valid(match.Value))
                    found.Add((match.Index, match.Length, kind));
        }
        // Runs of digits in an account or card number look like phone numbers too; they aren't, valid or not.
        var numbers = Iban().Matches(text).Concat(Card().Matches(text)).ToList();
        found.RemoveAll(f => f.Kind == SensitiveKind.PhoneNumber
            && numbers.Any(n => n.Index < f.Start + f.Length && f.Start < n.Index + n.Length));
        // The domain of an e-mail address is no web address of its own.
        var mails = Email().Matches(text);
        found.RemoveAll(f => f.Kind == SensitiveKind.WebAddress
            && mails.Any(m => m.Index < f.Start + f.Length && f.Start < m.Index + m.Length));
        return found.OrderBy(f => f.Start).ToList();
    }

    private static string Digits(string text) => new(text.Where(char.IsAsciiDigit).ToArray());

    private static bool IsPhone(string text)
    {
        var digits = Digits(text).Length;
        return digits is >= 7 and <= 15;
    }

    /// <summary>The ISO 13616 check: the country and check digits moved to the end, letters as
    /// numbers from 10, and the whole number modulo 97 is 1.</summary>
    private static bool IsIban(string text)
    {
        var iban = text.Replace(" ", "").ToUpperInvariant();
        if (iban.Length is < 15 or > 34)
            return false;
        var remainder = 0;
        foreach (var c in iban[4..] + iban[..4])
        {
            var value = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetterUpper(c) ? c - 'A' + 10 : -1;
            if (value < 0)
                return false;
            remainder = (value < 10 ? remainder * 10 + value : remainder * 100 + value) % 97;
        }
        return remainder == 1;
    }

    /// <summary>Thirteen to nineteen digits that pass the Luhn check.</summary>
    private static bool IsCard(string text)
    {
        var digits = Digits(text);
        if (digits.Length is < 13 or > 19)
            return false;
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1)
                d = d * 2 > 9 ? d * 2 - 9 : d * 2;
            sum += d;
        }
        return sum % 10 == 0;
    }
}
