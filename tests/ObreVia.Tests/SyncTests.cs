using System.Text.Json;
using System.Text.Json.Nodes;
using ObreVia.Engine.Sync;

namespace ObreVia.Tests;

/// <summary>Settings sync through a folder, two PCs sharing it.</summary>
public sealed class SyncTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("obrevia-sync-");

    public void Dispose() => _folder.Delete(recursive: true);

    private sealed class Settings : ISyncedSettings
    {
        public Dictionary<string, string> Values { get; } = [];

        public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export()
            => (Values.ToDictionary(p => p.Key, p => (JsonNode?)p.Value), new Dictionary<string, JsonNode?>());

        public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
        {
            foreach ((string key, JsonElement value) in shared)
                Values[key] = value.GetString()!;
        }
    }

    private sealed class State : ISettingsSyncState
    {
        public bool Enabled { get; set; }
        public string? Folder { get; set; }
        public string? SyncId { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? LastSynced { get; set; }
    }

    private (Settings Settings, SettingsSyncEngine Engine) Pc(string appearance)
    {
        Settings settings = new() { Values = { ["appearance"] = appearance } };
        return (settings, new SettingsSyncEngine("pdf", "1.0.0", settings, new State()));
    }

    [Fact]
    public void A_change_on_one_pc_reaches_the_other()
    {
        var (first, one) = Pc("light");
        var (second, other) = Pc("light");
        one.Enable(_folder.FullName, keepThis: true);
        other.Enable(_folder.FullName, keepThis: false);

        first.Values["appearance"] = "dark";
        one.LocalChanged();
        one.SyncNow();
        other.Read();

        Assert.Equal("dark", second.Values["appearance"]);
        Assert.Equal(SettingsSyncStatus.Synced, other.Status);
    }

    [Theory]
    [InlineData(true, "dark")]
    [InlineData(false, "light")]
    public void Enabling_on_a_folder_with_settings_ends_with_the_chosen_copy_on_both(bool keepThis, string chosen)
    {
        var (first, one) = Pc("light");
        var (second, other) = Pc("dark");
        one.Enable(_folder.FullName, keepThis: true);

        Assert.True(other.FolderHasSettings(_folder.FullName));
        other.Enable(_folder.FullName, keepThis);
        one.Read();

        Assert.Equal(chosen, first.Values["appearance"]);
        Assert.Equal(chosen, second.Values["appearance"]);
    }

    [Fact]
    public void An_unreadable_file_gives_CannotRead_and_is_left_as_it_is()
    {
        string file = Path.Combine(_folder.FullName, "pdf.settings.json");
        File.WriteAllText(file, "{ not json");
        var (_, one) = Pc("dark");

        one.Enable(_folder.FullName, keepThis: true);
        one.LocalChanged();
        one.Dispose();

        Assert.Equal(SettingsSyncStatus.CannotRead, one.Status);
        Assert.Equal("{ not json", File.ReadAllText(file));
    }
}
