using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObreVia.Direct;
using ObreVia.MarkupTools;

namespace ObreVia.Foundation;

/// <summary>What ObreVia remembers between windows and between runs.</summary>
public sealed class Preferences : INotifyPropertyChanged
{
    public Preferences()
    {
    }

    /// <summary>Where the settings file lives.</summary>
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObreVia");

    /// <summary>The per-machine folder, which does not roam with the user.</summary>
    public static string LocalFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObreVia");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static Preferences Shared { get; } = Load();

    public event PropertyChangedEventHandler PropertyChanged;

    public OpenZoom OpenZoom { get => _openZoom; set => Set(ref _openZoom, value); }
    public bool ShowSidebar { get => _showSidebar; set => Set(ref _showSidebar, value); }

    public double SidebarWidth
    {
        get => _sidebarWidth;
        set => Set(ref _sidebarWidth, Math.Clamp(value, 120, 480));
    }

    public List<string> RecentFiles { get => _recentFiles; set => Set(ref _recentFiles, value ?? []); }
    public bool MatchCase { get => _matchCase; set => Set(ref _matchCase, value); }

    /// <summary>Whether the start window comes up when ObreVia starts with nothing to reopen.</summary>
    public bool ShowStartWindow { get => _showStartWindow; set => Set(ref _showStartWindow, value); }

    public Appearance Appearance { get => _appearance; set => Set(ref _appearance, value); }

    /// <summary>Whether the first-run window has been shown.</summary>
    public bool WelcomeSeen { get => _welcomeSeen; set => Set(ref _welcomeSeen, value); }

    /// <summary>What each tool last drew with, by tool.</summary>
    public Dictionary<string, ToolStyle> ToolStyles { get; set; } = [];

    public bool TimestampsEnabled { get => _timestampsEnabled; set => Set(ref _timestampsEnabled, value); }

    /// <summary>Which time stamp server to use; never null.</summary>
    public string TimestampServer { get => _timestampServer; set => Set(ref _timestampServer, value ?? ""); }

    /// <summary>Which language the application shows.</summary>
    public string Language { get => _language; set => Set(ref _language, value); }

    /// <summary>Whether ObreVia looks for a new version.</summary>
    public bool CheckForUpdates { get => _checkForUpdates; set => Set(ref _checkForUpdates, value); }

    /// <summary>When the last look for a release ended, whether or not one was found.</summary>
    public DateTimeOffset? LastUpdateCheck { get => _lastUpdateCheck; set => Set(ref _lastUpdateCheck, value); }

    /// <summary>The release that was found and has not been installed yet.</summary>
    public StoredUpdate AvailableUpdate { get => _availableUpdate; set => Set(ref _availableUpdate, value); }

    /// <summary>The release the user has already been told about.</summary>
    public string AnnouncedUpdate { get => _announcedUpdate; set => Set(ref _announcedUpdate, value); }

    public UpdateAlert CriticalUpdateAlert { get => _criticalUpdateAlert; set => Set(ref _criticalUpdateAlert, value); }

    /// <summary>What is to be reopened once an update has been installed.</summary>
    public ReopenAfterUpdate ReopenAfterUpdate { get => _reopenAfterUpdate; set => Set(ref _reopenAfterUpdate, value); }

    /// <summary>Whether the first start of this installation may be counted. On by default.</summary>
    public bool CountInstallation { get => _countInstallation; set => Set(ref _countInstallation, value); }

    /// <summary>The identity the installation was counted under; empty until it has been counted.</summary>
    public string InstallId { get => _installId; set => Set(ref _installId, value); }

    /// <summary>How many installations the server had counted when last asked.</summary>
    public string LastInstallCount { get => _lastInstallCount; set => Set(ref _lastInstallCount, value); }

    /// <summary>Whether the review question has been answered.</summary>
    public bool ReviewSent { get => _reviewSent; set => Set(ref _reviewSent, value); }

    /// <summary>What has been typed into the review, kept from one window to the next.</summary>
    public ReviewDraft ReviewDraft { get => _reviewDraft; set => Set(ref _reviewDraft, value); }

    private OpenZoom _openZoom;
    private bool _showSidebar = true;
    private double _sidebarWidth = 190;
    private bool _matchCase;
    private List<string> _recentFiles = [];
    private bool _showStartWindow = true;
    private Appearance _appearance;
    private bool _welcomeSeen;
    private bool _timestampsEnabled = true;
    private string _timestampServer = "";
    private string _language;
    private bool _checkForUpdates = true;
    private DateTimeOffset? _lastUpdateCheck;
    private StoredUpdate _availableUpdate;
    private string _announcedUpdate;
    private UpdateAlert _criticalUpdateAlert;
    private ReopenAfterUpdate _reopenAfterUpdate;
    private bool _countInstallation = true;
    private string _installId;
    private string _lastInstallCount;
    private bool _reviewSent;
    private ReviewDraft _reviewDraft;

    /// <summary>Set while the settings file is being read, so that setting the members does not write
    /// it back.</summary>
    private static bool s_loading;

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Writes the settings down after a member's contents have been changed in place.</summary>
    public void Changed(string name)
    {
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static Preferences Load()
    {
        s_loading = true;
        try
        {
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json) is { } loaded)
            {
                return loaded;
            }
        }
        catch
        {
            // Unreadable settings start from scratch; no dialog should open for that at start-up.
        }
        finally
        {
            s_loading = false;
        }

        return new();
    }

    private void Save()
    {
        if (s_loading)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Folder);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch
        {
            // A failed save only means the next run starts from the settings written before.
        }
    }
}
