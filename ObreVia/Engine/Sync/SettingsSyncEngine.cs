/*
 * Keeps one plain JSON file for the app in a folder the user picks; a cloud client carries it
 * between PCs, so there is no server. The file holds the shared section, each PC's system section
 * under its sync id, and who wrote it (sync id, app version) and when. A PC takes the file in when
 * its time differs from the one it last wrote or read, and writes its own copy a moment after a
 * local change. The shared section goes to the newest writer as a whole; other PCs' system
 * sections are kept on every write. Writes go through a temporary file and a move, and a file
 * that can't be read is never written over.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Engine.Sync;

/// <summary>Syncs one app's settings through a file in a settings folder.</summary>
public sealed class SettingsSyncEngine : IDisposable
{
    /// <summary>How long a local change waits, so a run of changes is written once.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public SettingsSyncEngine(string appId, string appVersion, ISyncedSettings settings, ISettingsSyncState state)
    {
        _appId = appId;
        _appVersion = appVersion;
        _settings = settings;
        _state = state;
        _timer = new Timer(_ => Flush());
    }

    /// <summary>Where syncing stands.</summary>
    public SettingsSyncStatus Status { get; private set; }

    /// <summary>The status or the last-synced time changed; may be raised off the UI thread.</summary>
    public event Action? StatusChanged;

    /// <summary>Takes in what the folder holds when syncing is on.</summary>
    public void Start() => Read();

    /// <summary>Folds in what another PC has written since this PC last read or wrote the file.</summary>
    public void Read()
    {
        lock (_gate)
        {
            if (!_state.Enabled || _state.Folder is not { Length: > 0 } folder)
                return;
            // A cloud folder that is not there (yet) is waited for rather than reported broken.
            if (!Directory.Exists(folder))
            {
                Report(SettingsSyncStatus.Waiting);
                return;
            }
            string path = FilePath(folder);
            // The first PC in a folder gives it its copy.
            if (!File.Exists(path))
            {
                WriteTo(folder);
                return;
            }
            if (Load(path) is not { } file)
            {
                Report(SettingsSyncStatus.CannotRead);
                return;
            }
            DateTimeOffset written = Written(file);
            if (written != _state.LastModified)
            {
                // A local change made after the folder's copy was written is the newer one.
                if (_pending && _changedAt > written)
                    WriteTo(folder);
                else
                    Fold(file, written);
                return;
            }
            _state.LastSynced = DateTimeOffset.UtcNow;
            Report(_pending ? SettingsSyncStatus.Waiting : SettingsSyncStatus.Synced);
        }
    }

    /// <summary>Writes this PC's settings to the folder now.</summary>
    public void Write()
    {
        lock (_gate)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            if (!_state.Enabled || _state.Folder is not { Length: > 0 } folder)
                return;
            WriteTo(folder);
        }
    }

    /// <summary>A synced setting changed on this PC: it is written once changes have settled.</summary>
    public void LocalChanged()
    {
        lock (_gate)
        {
            if (!_state.Enabled)
                return;
            _pending = true;
            _changedAt = DateTimeOffset.UtcNow;
            _timer.Change(Debounce, Timeout.InfiniteTimeSpan);
            Report(SettingsSyncStatus.Waiting);
        }
    }

    /// <summary>Takes in what other PCs wrote, then writes a change still waiting.</summary>
    public void SyncNow()
    {
        lock (_gate)
        {
            Read();
            Flush();
        }
    }

    /// <summary>Whether the folder already holds this app's settings.</summary>
    public bool FolderHasSettings(string folder) => File.Exists(FilePath(folder));

    /// <summary>Switches syncing on in <paramref name="folder"/>.</summary>
    /// <param name="keepThis">
    /// Whether this PC's settings go to the folder (<c>true</c>) or the folder's settings are taken in
    /// (<c>false</c>) when the folder already holds some.
    /// </param>
    public void Enable(string folder, bool keepThis)
    {
        lock (_gate)
        {
            _state.Folder = folder;
            _state.Enabled = true;
            // What was read from another folder says nothing about this one.
            _state.LastModified = null;
            string path = FilePath(folder);
            if (keepThis || !File.Exists(path))
                WriteTo(folder);
            else if (Load(path) is { } file)
                Fold(file, Written(file));
            else
                Report(SettingsSyncStatus.CannotRead);
        }
    }

    /// <summary>Switches syncing off; a change still waiting stays on this PC.</summary>
    public void Disable()
    {
        lock (_gate)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _pending = false;
            _state.Enabled = false;
            Report(SettingsSyncStatus.Waiting);
        }
    }

    /// <summary>Writes a change still waiting, then stops the timer.</summary>
    public void Dispose()
    {
        Flush();
        _timer.Dispose();
    }

    private string FilePath(string folder) => Path.Combine(folder, _appId + ".settings.json");

    /// <summary>Writes when a local change is waiting; the timer's handler.</summary>
    private void Flush()
    {
        lock (_gate)
        {
            if (_pending)
                Write();
        }
    }

    private void WriteTo(string folder)
    {
        string path = FilePath(folder);
        // Other PCs' system sections are carried over; a file that can't be read is left alone
        // rather than replaced by one that lost them.
        JsonObject systems = [];
        if (File.Exists(path))
        {
            if (Load(path) is not { } existing)
            {
                Report(SettingsSyncStatus.CannotRead);
                return;
            }
            if (existing["systems"] is JsonObject kept)
            {
                existing.Remove("systems");
                systems = kept;
            }
        }
        string id = SyncId();
        (IDictionary<string, JsonNode?> shared, IDictionary<string, JsonNode?> system) = _settings.Export();
        systems[id] = new JsonObject(system);
        DateTimeOffset written = DateTimeOffset.UtcNow;
        JsonObject file = new()
        {
            ["app"] = _appId,
            ["version"] = _appVersion,
            ["written_by"] = id,
            ["written"] = written,
            ["shared"] = new JsonObject(shared),
            ["systems"] = systems,
        };
        string temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, file.ToJsonString(Indented));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The change stays waiting, so the next read, sync or stop tries again.
            _pending = true;
            Report(SettingsSyncStatus.Waiting);
            return;
        }
        _pending = false;
        _state.LastModified = written;
        _state.LastSynced = written;
        Report(SettingsSyncStatus.Synced);
    }

    /// <summary>Takes the folder's copy in, dropping a local change that was older.</summary>
    private void Fold(JsonObject file, DateTimeOffset written)
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        _pending = false;
        _settings.Import(Section(file["shared"]), Section((file["systems"] as JsonObject)?[SyncId()]));
        _state.LastModified = written;
        _state.LastSynced = DateTimeOffset.UtcNow;
        Report(SettingsSyncStatus.Synced);
    }

    /// <summary>The file, or <c>null</c> when it can't be read or is not a settings file.</summary>
    private static JsonObject? Load(string path)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject file && file["shared"] is JsonObject &&
                file["written"] is JsonValue written && written.TryGetValue(out DateTimeOffset _))
                return file;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return null;
    }

    private static DateTimeOffset Written(JsonObject file) => file["written"]!.GetValue<DateTimeOffset>();

    private static Dictionary<string, JsonElement> Section(JsonNode? node)
        => node is JsonObject values ? values.Deserialize<Dictionary<string, JsonElement>>()! : [];

    /// <summary>This PC's sync id, made on first use.</summary>
    private string SyncId() => _state.SyncId is { Length: > 0 } id ? id : (_state.SyncId = Guid.NewGuid().ToString("N"));

    private void Report(SettingsSyncStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    private readonly string _appId;
    private readonly string _appVersion;
    private readonly ISyncedSettings _settings;
    private readonly ISettingsSyncState _state;
    private readonly Timer _timer;
    private readonly Lock _gate = new();

    /// <summary>A local change is waiting for its write.</summary>
    private bool _pending;

    /// <summary>When the waiting change was made, to tell it from a newer copy in the folder.</summary>
    private DateTimeOffset _changedAt;
}
