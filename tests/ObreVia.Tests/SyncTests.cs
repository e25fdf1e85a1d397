/*
 * Runs settings sync between two in-memory sets of preferences that share a temporary folder, the
 * way two PCs would. Pc connects the preferences to an engine through a SyncedPreferences bridge
 * whose Changed event feeds the engine. Tests then enable each engine on the folder, change a
 * setting, and call Read on the other side to pull the change in. They cover a change crossing
 * over, which copy wins when the folder already holds settings, an unreadable file, and values
 * outside the allowed choices.
 */
using System.Text.Json.Nodes;
using ObreVia.Engine.Sync;
using ObreVia.Foundation;
using ObreVia.Home;

namespace ObreVia.Tests;

/// <summary>Settings sync through a folder, two PCs sharing it, each joined as SettingsSyncService joins them.</summary>
public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own new folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("obrevia-sync-");

    /// <summary>
    /// The file the engines keep in the folder; tests read and alter it directly.
    /// </summary>
    private string SettingsFile => Path.Combine(_folder.FullName, "pdf.settings.json");

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>One PC: its preferences, bridge, state and engine, with the bridge's changes wired to the engine.</summary>
    private static (Preferences Preferences, SettingsSyncEngine Engine) Pc(Appearance appearance)
    {
        Preferences preferences = Preferences.InMemory();
        preferences.Appearance = appearance;
        SyncedPreferences settings = new(preferences);
        SettingsSyncEngine engine = new("pdf", "1.0.0", settings, new SyncState(preferences));
        // Without this subscription, local changes would never reach the engine and nothing would
        // be written for the other PC.
        settings.Changed += engine.LocalChanged;
        return (preferences, engine);
    }

    [Fact]
    public void A_change_on_one_pc_reaches_the_other()
    {
        var (first, one) = Pc(Appearance.Light);
        var (second, other) = Pc(Appearance.Light);
        // The first PC enables and keeps its own copy. The second joins with keepThis false and
        // takes the folder's copy.
        one.Enable(_folder.FullName, keepThis: true);
        other.Enable(_folder.FullName, keepThis: false);

        first.Appearance = Appearance.Dark;
        // The test relies on Dispose having written the pending Dark change before the other PC
        // reads.
        one.Dispose();
        other.Read();

        Assert.Equal(Appearance.Dark, second.Appearance);
        Assert.Equal(SettingsSyncStatus.Synced, other.Status);
    }

    [Theory]
    [InlineData(true, Appearance.Dark)]
    [InlineData(false, Appearance.Light)]
    public void Enabling_on_a_folder_with_settings_ends_with_the_chosen_copy_on_both(bool keepThis, Appearance chosen)
    {
        var (first, one) = Pc(Appearance.Light);
        var (second, other) = Pc(Appearance.Dark);
        one.Enable(_folder.FullName, keepThis: true);

        Assert.True(other.FolderHasSettings(_folder.FullName));
        // The first PC has written Light and the second holds Dark. With keepThis true the second
        // writes Dark over the folder's copy; with false it takes Light. one.Read then brings the
        // first PC in line either way.
        other.Enable(_folder.FullName, keepThis);
        one.Read();

        Assert.Equal(chosen, first.Appearance);
        Assert.Equal(chosen, second.Appearance);
    }

    [Fact]
    public void An_unreadable_file_gives_CannotRead_and_is_left_as_it_is()
    {
        // Broken JSON is written before any engine runs. Even with keepThis true, enabling must
        // report CannotRead and leave the file's text untouched.
        File.WriteAllText(SettingsFile, "{ not json");
        var (_, one) = Pc(Appearance.Dark);

        one.Enable(_folder.FullName, keepThis: true);

        Assert.Equal(SettingsSyncStatus.CannotRead, one.Status);
        Assert.Equal("{ not json", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void A_value_outside_the_offered_choices_is_not_imported()
    {
        var (_, one) = Pc(Appearance.Light);
        one.Enable(_folder.FullName, keepThis: true);
        JsonNode file = JsonNode.Parse(File.ReadAllText(SettingsFile))!;
        // The appearance gets a value that no choice offers, and the zoom key gets a valid one.
        // The second PC must keep its own Dark yet take FitPage, so only the bad value is dropped.
        file["shared"]!["appearance"] = "sepia";
        file["shared"]!["viewing.open_zoom"] = "fit_page";
        File.WriteAllText(SettingsFile, file.ToJsonString());
        var (second, other) = Pc(Appearance.Dark);

        other.Enable(_folder.FullName, keepThis: false);

        Assert.Equal(Appearance.Dark, second.Appearance);
        Assert.Equal(OpenZoom.FitPage, second.OpenZoom);
    }
}
