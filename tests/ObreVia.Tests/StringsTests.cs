/*
 * Checks the Strings resources: no text is blank, every text filled with string.Format has a slot
 * for each value its callers pass, and every offered language other than en has each neutral text
 * with the same placeholders. The format check reads Strings.Culture, and the last test sets that
 * static to German and back. That shared state is why the collection turns off parallel runs.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Tests;

// One test sets Strings.Culture, which every test reads: these run alone.
[CollectionDefinition(nameof(StringsTests), DisableParallelization = true)]
public class StringsCollection;

[Collection(nameof(StringsTests))]
public class StringsTests
{
    // The texts the app fills with string.Format, and how many values its callers pass.
    public static TheoryData<string, int> FormattedTexts => new()
    {
        { nameof(Strings.About_Version), 1 },
        { nameof(Strings.App_WindowTitle), 1 },
        { nameof(Strings.App_WindowTitleEdited), 1 },
        { nameof(Strings.Appearance_Date), 1 },
        { nameof(Strings.Appearance_Department), 1 },
        { nameof(Strings.Appearance_Location), 1 },
        { nameof(Strings.Appearance_Reason), 1 },
        { nameof(Strings.CertificateSign_RowIssued), 3 },
        { nameof(Strings.CertificateSign_RowSelfSigned), 2 },
        { nameof(Strings.CertificateSign_SavedSignature), 1 },
        { nameof(Strings.CertificateSign_Signing), 1 },
        { nameof(Strings.CertificateSign_SignedWithoutTimestamp), 1 },
        { nameof(Strings.CertificateSign_TimestampDetail), 1 },
        { nameof(Strings.Close_SaveChanges), 1 },
        { nameof(Strings.Compare_CountOne), 1 },
        { nameof(Strings.Compare_CountOther), 1 },
        { nameof(Strings.Compare_ReportTitle), 2 },
        { nameof(Strings.Edit_RedoAction), 1 },
        { nameof(Strings.Edit_UndoAction), 1 },
        { nameof(Strings.Error_CouldNotOpen), 1 },
        { nameof(Strings.Error_CouldNotSave), 1 },
        { nameof(Strings.Error_FileNotAdded), 2 },
        { nameof(Strings.Name_ExtractedPage), 2 },
        { nameof(Strings.Name_ExtractedPages), 3 },
        { nameof(Strings.Page_Number), 1 },
        { nameof(Strings.Password_Prompt), 1 },
        { nameof(Strings.Recognize_DoneMany), 1 },
        { nameof(Strings.Recognize_Progress), 2 },
        { nameof(Strings.Redact_DoneOne), 1 },
        { nameof(Strings.Redact_DoneOther), 1 },
        { nameof(Strings.Redact_FileName), 1 },
        { nameof(Strings.Redact_MarkMatchesOne), 1 },
        { nameof(Strings.Redact_MarkMatchesOther), 1 },
        { nameof(Strings.Redact_MatchesOne), 1 },
        { nameof(Strings.Redact_MatchesOther), 1 },
        { nameof(Strings.Reduce_After), 1 },
        { nameof(Strings.Reduce_FileName), 1 },
        { nameof(Strings.Reduce_Now), 1 },
        { nameof(Strings.Reduce_Saved), 1 },
        { nameof(Strings.Review_ErrorField), 1 },
        { nameof(Strings.Review_ErrorName), 2 },
        { nameof(Strings.Review_ErrorText), 2 },
        { nameof(Strings.Review_TextLimits), 2 },
        { nameof(Strings.Search_Count), 2 },
        { nameof(Strings.Settings_SelfSignedUntil), 1 },
        { nameof(Strings.SettingsSync_AskTitle), 1 },
        { nameof(Strings.SettingsSync_LastSyncedOn), 2 },
        { nameof(Strings.SettingsSync_LastSyncedToday), 1 },
        { nameof(Strings.Signatures_Reason), 1 },
        { nameof(Strings.Signatures_Timestamp), 1 },
        { nameof(Strings.Start_Missing), 1 },
        { nameof(Strings.Status_AndMore), 2 },
        { nameof(Strings.Status_SignedBy), 1 },
        { nameof(Strings.Timestamp_NoAnswer), 1 },
        { nameof(Strings.Timestamp_NotTrusted), 1 },
        { nameof(Strings.Timestamp_Unreachable), 2 },
        { nameof(Strings.Toolbar_PageOf), 1 },
        { nameof(Strings.Update_Available), 1 },
        { nameof(Strings.Update_CriticalText), 1 },
        { nameof(Strings.Update_CriticalTitle), 1 },
        { nameof(Strings.Update_InstallText), 1 },
        { nameof(Strings.Update_ProgressTitle), 1 },
        { nameof(Strings.Update_Text), 1 },
        { nameof(Strings.Update_Title), 1 },
        { nameof(Strings.Update_UpToDate), 1 },
        { nameof(Strings.Update_UpToDateText), 1 },
    };

    [Fact]
    public void EveryStringHasText()
    {
        // Every public static string property of the generated Strings class is a resource lookup
        // in the current culture. Any that comes back null, empty or whitespace is listed by name,
        // so one failure reports every gap.
        var empty = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string))
            .Where(p => string.IsNullOrWhiteSpace((string?)p.GetValue(null)))
            .Select(p => p.Name)
            .ToList();

        Assert.Empty(empty);
    }

    [Theory]
    [MemberData(nameof(FormattedTexts))]
    public void FormattedTextTakesEachValueItsCallersPass(string key, int count)
    {
        // With Strings.Culture null, ResourceManager looks the key up in the current UI culture.
        string text = Strings.ResourceManager.GetString(key, Strings.Culture)!;
        // Each value is a distinct marker such as <0> or <1>. With count 2, a text holding only
        // {0} formats without <1> and fails. A text that uses {2} makes string.Format throw a
        // FormatException.
        var values = Enumerable.Range(0, count).Select(i => (object)$"<{i}>").ToArray();

        string formatted = string.Format(text, values);

        Assert.All(values, value => Assert.Contains((string)value, formatted));
    }

    [Fact]
    public void EveryOfferedLanguageHasEveryTextWithItsPlaceholders()
    {
        // Collects the brace groups of a text, such as {0} or {1:N0}, sorted and joined. Two texts
        // match when they hold the same placeholders in any order, and because repeats stay in the
        // list, their counts must match too.
        static string Placeholders(string text) => string.Join(" ", Regex.Matches(text, @"\{[^}]*\}").Select(m => m.Value).Order());
        // The invariant set holds the neutral texts that every translation is compared against.
        // tryParents false keeps each set limited to its own culture's resources.
        var neutral = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;

        // Each language offered except the one with culture code en is compared, and only its
        // culture code is kept.
        foreach (var (code, _) in AppLanguage.Languages.Where(language => language.Culture != "en"))
        {
            var set = Strings.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false);
            Assert.NotNull(set);
            foreach (DictionaryEntry entry in neutral)
            {
                // Without parent fallback, a text missing from the translation returns null here.
                // The failure message names the language and the key.
                var text = set.GetString((string)entry.Key);
                Assert.False(string.IsNullOrWhiteSpace(text), $"{code}: {entry.Key}");
                Assert.Equal(Placeholders((string)entry.Value!), Placeholders(text));
            }
        }

        // Setting the culture must switch the generated properties to German text. finally resets
        // it to null so later tests go back to the UI culture.
        Strings.Culture = CultureInfo.GetCultureInfo("de");
        try
        {
            Assert.Equal("Abbrechen", Strings.Common_Cancel);
        }
        finally
        {
            Strings.Culture = null;
        }
    }
}
