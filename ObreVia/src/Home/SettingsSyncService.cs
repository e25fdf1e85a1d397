/*
 * Builds a preferences bridge, a state adapter and an engine over one preferences object. It wires
 * the bridge's events to the engine and keeps all three in static properties and a field, so a
 * later Stop can unwire them and flush a pending write. Start always stops the previous engine
 * first, so only one engine listens to the preferences at a time. When values from the folder are
 * folded in, Applied reapplies appearance if needed and refreshes the settings window.
 */
using ObreVia.Engine.Sync;
using System.Collections.Generic;

namespace ObreVia.Home;

/// <summary>
/// Keeps the preferences held in the settings folder in step with this PC: folding in what another PC
/// has written since, and filing this PC's own changes back.
/// </summary>
internal static class SettingsSyncService
{
    /// <summary>The application's id in the settings folder.</summary>
    public const string AppId = "pdf";

    /// <summary>Syncs the settings held by the preferences in <paramref name="preferences"/>.</summary>
    public static void Start(Preferences preferences)
    {
        // Stopping first unhooks the old engine from its bridge and writes anything it still held,
        // so a second Start does not leave two engines reacting to the same preference changes.
        Stop();
        SyncedPreferences settings = new(preferences);
        SyncState state = new(preferences);
        SettingsSyncEngine engine = new(AppId, Version, settings, state);
        // Handlers and statics are set before engine.Start, so anything raised during the start
        // reaches the engine and Applied, and Stop can find them afterwards.
        settings.Changed += engine.LocalChanged;
        settings.Applied += Applied;
        Engine = engine;
        State = state;
        s_settings = settings;
        engine.Start();
    }

    /// <summary>
    /// Puts the preferences another PC wrote into effect.
    /// </summary>
    private static void Applied(IReadOnlySet<string> changed)
    {
        // Appearance is reapplied only when it is among the changed names and a WPF application is
        // running; Application.Current is null otherwise.
        if (changed.Contains(nameof(Preferences.Appearance)) && Application.Current is not null)
            App.ApplyAppearance();
        // The settings window is refreshed for any applied change, not only appearance.
        SettingsWindow.SettingsApplied();
    }

    /// <summary>Folds in what another PC has written since this PC last read.</summary>
    public static void Read() => Engine?.Read();

    /// <summary>Stops syncing, writing out anything the debounce was still holding.</summary>
    /// <remarks>
    /// A preference changed a moment before syncing stops may not have been written yet, so the pending
    /// write is made here rather than left to be lost.
    /// </remarks>
    public static void Stop()
    {
        // Unhooking happens before the flush, so nothing raised afterwards reaches an engine that
        // is about to be disposed.
        if (Engine is { } engine && s_settings is { } settings)
        {
            settings.Changed -= engine.LocalChanged;
            settings.Applied -= Applied;
            WriteWaiting(engine, settings);
        }
        // Dispose still runs when the bridge is missing, and every static is cleared so Read
        // becomes a no-op.
        Engine?.Dispose();
        Engine = null;
        State = null;
        s_settings = null;
    }

    /// <summary>Writes the preferences out when a change is still waiting for its debounce.</summary>
    internal static void WriteWaiting(SettingsSyncEngine engine, SyncedPreferences settings)
    {
        // Unwritten is set by the bridge on a local change and cleared by Export and a finished
        // Import, so Write runs only for a change not yet written.
        if (settings.Unwritten)
            engine.Write();
    }

    /// <summary>
    /// The version written to the folder, in three parts, falling back to 1.0.0 when the assembly has none.
    /// </summary>
    public static string Version => (typeof(SettingsSyncService).Assembly.GetName().Version
        ?? new System.Version(1, 0, 0)).ToString(3);

    /// <summary>The running engine, or <c>null</c> before <see cref="Start"/> or after <see cref="Stop"/>.</summary>
    public static SettingsSyncEngine? Engine { get; private set; }

    /// <summary>The sync state the running engine reads and writes.</summary>
    public static ISettingsSyncState? State { get; private set; }

    /// <summary>The settings bridge, kept so <see cref="Stop"/> can unsubscribe it.</summary>
    private static SyncedPreferences? s_settings;
}
