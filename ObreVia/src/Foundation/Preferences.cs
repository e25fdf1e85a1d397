/*
 * Holds the user's preferences as one shared object, read from a JSON file in the roaming
 * application data folder on first use and written back after every change. Each property setter
 * goes through Set, which ignores an unchanged value, saves and then raises PropertyChanged.
 * Values changed in place go through Changed instead. While Load runs, a static flag stops the
 * setters the deserializer calls from writing the file back, and any failure to read gives
 * defaults. UseFolder moves both reading and saving to another folder and drops the shared
 * instance, so the next read of Shared loads from there.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObreVia.Direct;
using ObreVia.MarkupTools;

namespace ObreVia.Foundation;

public sealed class Preferences : INotifyPropertyChanged
{
    // The one shared instance.
    static Preferences? s_shared;
    /// <summary>
    /// Not readonly because UseFolder replaces it, and FilePath is rebuilt from it on every access.
    /// </summary>
    static string s_folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObreVia");

    /// <summary>
    /// A machine-local folder, kept apart from Folder and never moved by UseFolder.
    /// </summary>
    public static string LocalFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObreVia");

    public static string Folder => s_folder;
    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Enum values are written as their names rather than as numbers, and the file is indented.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// A plain auto-property that bypasses Set, so adding or editing a style saves only when
    /// Changed is called.
    /// </summary>
    public Dictionary<string, ToolStyle> ToolStyles { get; set; } = [];

    /// <summary>
    /// The first read runs Load. If two threads race, Load may run twice, but only one result is
    /// kept and returned to both.
    /// </summary>
    public static Preferences Shared => LazyInitializer.EnsureInitialized(ref s_shared, Load)!;

    internal static void UseFolder(string folder)
    {
        // Instances already handed out keep their values, and because Save reads Folder each time,
        // they now save into the new folder.
        s_folder = folder;
        // Clearing the cache makes the next read of Shared load again from the new folder.
        s_shared = null;
    }

    // A settings object that forgets on purpose: it is never saved.
    internal static Preferences InMemory() => new() { _inMemory = true };
    /// <summary>
    /// Compares with the current cached instance, so an object stops counting as shared after
    /// UseFolder.
    /// </summary>
    internal bool IsShared => ReferenceEquals(this, s_shared);

    public event PropertyChangedEventHandler? PropertyChanged;

    bool _inMemory;

    OpenZoom _openZoom;
    bool _showSidebar = true;
    double _sidebarWidth = 190;
    bool _matchCase;
    List<string> _recentFiles = [];
    Appearance _appearance;
    bool _showStartWindow = true;
    bool _welcomeSeen;
    bool _timestampsEnabled = true;
    string _timestampServer = "";
    string _language;
    bool _checkForUpdates = true;
    DateTimeOffset? _lastUpdateCheck;
    StoredUpdate _availableUpdate;
    string _announcedUpdate;
    UpdateAlert _criticalUpdateAlert;
    ReopenAfterUpdate _reopenAfterUpdate;
    bool _countInstallation = true;
    string _installId;
    string _lastInstallCount;
    bool _reviewSent;
    ReviewDraft _reviewDraft;
    bool _settingsSyncEnabled;
    string _settingsSyncFolder;
    string _settingsSyncId;
    DateTimeOffset? _settingsSyncLastModified;
    DateTimeOffset? _settingsSyncLastSynced;

    public OpenZoom OpenZoom { get => _openZoom; set => Set(ref _openZoom, value); }
    public bool ShowSidebar { get => _showSidebar; set => Set(ref _showSidebar, value); }
    public double SidebarWidth
    {
        get => _sidebarWidth;
        // The value is clamped before Set compares it, and this also applies to values read from
        // the file. For example, 600 is stored as 480 and 50 as 120, and setting 600 when the
        // width is already 480 does nothing.
        set => Set(ref _sidebarWidth, Math.Clamp(value, 120, 480));
    }

    public bool MatchCase { get => _matchCase; set => Set(ref _matchCase, value); }

    public bool ShowStartWindow { get => _showStartWindow; set => Set(ref _showStartWindow, value); }
    public Appearance Appearance { get => _appearance; set => Set(ref _appearance, value); }

    /// <summary>
    /// Set after the Welcome tour is first shown, so the tour opens once.
    /// </summary>
    public bool WelcomeSeen { get => _welcomeSeen; set => Set(ref _welcomeSeen, value); }

    /// <summary>
    /// Stamp every signature with a trusted time?
    /// </summary>
    public bool TimestampsEnabled { get => _timestampsEnabled; set => Set(ref _timestampsEnabled, value); }

    /// <summary>Where to get those stamps.</summary>
    public string TimestampServer { get => _timestampServer; set => Set(ref _timestampServer, value ?? ""); }

    /// <summary>
    /// The display language.
    /// </summary>
    public string Language { get => _language; set => Set(ref _language, value); }

    public bool CheckForUpdates { get => _checkForUpdates; set => Set(ref _checkForUpdates, value); }

    /// <summary>
    /// When <see cref="AvailableUpdate"/> was last asked for.
    /// </summary>
    public DateTimeOffset? LastUpdateCheck
    {
        get => _lastUpdateCheck;
        set => Set(ref _lastUpdateCheck, value);
    }

    /// <summary>
    /// An update already found, kept so it can be offered before the network is asked again.
    /// </summary>
    public StoredUpdate AvailableUpdate
    {
        get => _availableUpdate;
        set => Set(ref _availableUpdate, value);
    }

    /// <summary>
    /// The version already mentioned.
    /// </summary>
    public string AnnouncedUpdate
    {
        get => _announcedUpdate;
        set => Set(ref _announcedUpdate, value);
    }

    /// <summary>
    /// The advisory already shown.
    /// </summary>
    public UpdateAlert CriticalUpdateAlert
    {
        get => _criticalUpdateAlert;
        set => Set(ref _criticalUpdateAlert, value);
    }

    /// <summary>
    /// The document Restart should bring back.
    /// </summary>
    public ReopenAfterUpdate ReopenAfterUpdate
    {
        get => _reopenAfterUpdate;
        set => Set(ref _reopenAfterUpdate, value);
    }

    /// <summary>
    /// May this installation be counted?
    /// </summary>
    public bool CountInstallation { get => _countInstallation; set => Set(ref _countInstallation, value); }
    public string InstallId { get => _installId; set => Set(ref _installId, value); }

    /// <summary>
    /// The UTC day (yyyy-MM-dd) the install count was last sent.
    /// </summary>
    public string LastInstallCount { get => _lastInstallCount; set => Set(ref _lastInstallCount, value); }

    public bool ReviewSent { get => _reviewSent; set => Set(ref _reviewSent, value); }
    public ReviewDraft ReviewDraft { get => _reviewDraft; set => Set(ref _reviewDraft, value); }

    public bool SettingsSyncEnabled { get => _settingsSyncEnabled; set => Set(ref _settingsSyncEnabled, value); }
    public string SettingsSyncFolder { get => _settingsSyncFolder; set => Set(ref _settingsSyncFolder, value); }
    public string SettingsSyncId { get => _settingsSyncId; set => Set(ref _settingsSyncId, value); }
    public DateTimeOffset? SettingsSyncLastModified { get => _settingsSyncLastModified; set => Set(ref _settingsSyncLastModified, value); }
    public DateTimeOffset? SettingsSyncLastSynced { get => _settingsSyncLastSynced; set => Set(ref _settingsSyncLastSynced, value); }

    /// <summary>
    /// Null becomes an empty list. Adding to the list in place is not seen by Set and needs
    /// Changed("RecentFiles").
    /// </summary>
    public List<string> RecentFiles { get => _recentFiles; set => Set(ref _recentFiles, value ?? []); }

    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The default comparer compares lists and other reference types by reference, so assigning
        // back the same list after changing it neither saves nor notifies.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        // The file is written before handlers run, so a handler already finds the new value on
        // disk.
        Save();
        PropertyChanged?.Invoke(this, new(name));
    }

    // For values mutated in place, where Set(ref field) cannot see a change.
    public void Changed(string name)
    {
        Save();
        PropertyChanged?.Invoke(this, new(name));
    }

    static Preferences Load()
    {
        // The flag is static because the deserializer builds a separate object, whose setters must
        // see it too.
        s_loading = true;
        try
        {
            // If the file holds JSON null, Deserialize returns null and defaults are used.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json) ?? new();
        }
        // A file another process holds stays as it is: this run keeps its settings in memory.
        catch (IOException) { return InMemory(); }
        catch { /* a damaged file must not stop the app from starting */ }
        finally { s_loading = false; }
        // Reached when the file is missing or reading it threw another exception.
        return new();
    }

    // True while Load runs, so the setters the deserializer calls do not save.
    static bool s_loading;

    void Save()
    {
        // In-memory objects and objects being deserialized never touch the disk.
        if (s_loading || _inMemory)
            return;
        try
        {
            Directory.CreateDirectory(Folder);
            string path = FilePath;
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            // The JSON is written to a temporary file first and then moved over the real one, so
            // an interrupted write leaves the previous settings file whole.
            File.Move(temp, path, overwrite: true);
        }
        catch { /* a lost setting is not worth a dialog every time one is moved */ }
    }
}
