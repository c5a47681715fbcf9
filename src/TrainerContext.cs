using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Shared runtime state across the trainer windows: the attached game, its config, the open scan session, the PatchEngine that owns
/// any enabled patches/freezes, and the global hotkey hook.</summary>
public sealed class TrainerContext : IDisposable
{
    /// <summary>
    /// The static constructor runs before any instance field initializer, so files are migrated
    /// before Map, Prefs and License load from the new locations.
    /// </summary>
    static TrainerContext()
    {
        // Only migrate the legacy profile when no custom home override is set.
        if (!AppPaths.IsCustomHomeOverride)
            AppPaths.MigrateFrom(AppPaths.LegacyGameTrainerHome);
        // The configs folder next to the executable is migrated even when a custom home is set.
        AppPaths.MigrateFrom(Path.Combine(AppContext.BaseDirectory, "configs"));
    }

    /// <summary>The user's hotkey bindings file (<see cref="AppPaths.Hotkeys"/>).</summary>
    public static string HotkeysPath => AppPaths.Hotkeys;

    /// <summary>The cross-launch UI prefs file (<see cref="AppPaths.UiState"/>).</summary>
    public static string UiStatePath => AppPaths.UiState;

    /// <summary>The <c>license.json</c> path (<see cref="AppPaths.License"/>).</summary>
    public static string LicensePath => AppPaths.License;

    /// <summary>
    /// A single gate for the catalog and the identity lets DisposeCatalog exclude creation of
    /// either while disposal runs.
    /// </summary>
    readonly Lock _catalogGate = new();

    /// <summary>The user's hotkey map.</summary>
    public HotkeyMap Map = HotkeyMap.Load(HotkeysPath);
    public ConfigStore Store = new();

    /// <summary>Cross-launch UI preferences (hide the first-run tour, etc.).</summary>
    public UiState Prefs = UiState.Load(UiStatePath);

    /// <summary>The Pro licence — single source of truth for whether any Pro feature is usable.</summary>
    public LicenseStore License = new(LicensePath);

    public GameMemory? Memory;
    public ScanSession? Session;
    public PatchEngine? Engine;
    public HotkeyHook? Hook;
    public GameConfig? Config;
    public bool ConfigChosenExplicitly;   // "this is the config for the attached game" (chosen / opened / restored)
    /// <summary>Best-effort anonymous-telemetry client, off until opted in. Configured from ui-state at construction, then
    /// <see cref="SetTelemetryConsent"/> on the in-app toggle.</summary>
    public TelemetryClient Telemetry;
    /// <summary>The running process, kept alongside the memory handle so we can tell "re-attached to the SAME running process" (keep the loaded config)
    /// from "attached to a NEW one" (clear stale per-process state). Null when unattached.</summary>
    public Process? Process;
    public bool HookDirty;
    public int AttachesCount;
    public int ScansCount;
    public int ProfilesCreatedCount;
    public int TweaksToggledCount;
    public List<string> AntiCheatWarnings = new();
    public Dictionary<string, long> LastResolved = new();
    /// <summary>
    /// A concurrent map, so CheatMatch lookups need no lock against Clear during attach.
    /// </summary>
    public readonly ConcurrentDictionary<string, string> CheatKeys = new();
    /// <summary>
    /// Monotonic milliseconds since boot, unaffected by wall-clock changes.
    /// </summary>
    public readonly long SessionStartTicks = Environment.TickCount64;
    /// <summary>The resolved path of the loaded config.</summary>
    public string? ConfigPath;
    /// <summary>Invoked before the engine and memory handle are released (attach and dispose).</summary>
    public Action? BeforeMemoryDispose;

    CatalogClient? _catalog;
    bool _catalogResolved;
    /// <summary>True after <see cref="DisposeCatalog"/> ran (exit): later catalog and identity requests no longer create anything.</summary>
    bool _catalogDisposed;

    /// <summary>Catalog access needs an explicit, recorded opt-in.</summary>
    public bool CatalogOptIn => Prefs.CatalogChoiceMade && Prefs.CatalogEnabled;

    /// <summary>Telemetry counts only with an explicit, recorded opt-in.</summary>
    public bool TelemetryOptIn => Prefs.TelemetryChoiceMade && Prefs.TelemetryEnabled;

    /// <summary>The catalog client, created on first use from the resolved endpoint; null when no endpoint applies or the endpoint is invalid.</summary>
    public CatalogClient? Catalog
    {
        get
        {
            lock (_catalogGate)
            {
                // Resolution happens once. A null endpoint or an ArgumentException result is
                // cached, and later reads return null without retrying. After disposal this
                // returns the cleared null.
                if (_catalogResolved || _catalogDisposed) return _catalog;
                _catalogResolved = true;
                var endpoint = CatalogEndpoint.Resolve(Environment.GetEnvironmentVariable("JALRITIA_CATALOG_ENDPOINT"), AppPaths.IsCustomHomeOverride);
                if (endpoint is null) return null;
                try { _catalog = new CatalogClient(new AppCatalogEnvironment(this), endpoint); }
                catch (ArgumentException) { _catalog = null; }
                return _catalog;
            }
        }
    }

    public TrainerContext()
    {
        // An opt-in without a recorded choice doesn't count: reset it together with its id.
        if (!Prefs.TelemetryChoiceMade && (Prefs.TelemetryEnabled || !string.IsNullOrEmpty(Prefs.AnonymousId)))
        {
            Prefs.TelemetryEnabled = false;
            Prefs.AnonymousId = null;
            SavePrefs();
        }
        // After the reset, enabled implies a recorded choice, so the id is only generated for a
        // real opt-in.
        if (Prefs.TelemetryEnabled && string.IsNullOrWhiteSpace(Prefs.AnonymousId))
        {
            Prefs.AnonymousId = Guid.NewGuid().ToString("N");
            SavePrefs();
        }
        var key = Environment.GetEnvironmentVariable("JALRITIA_POSTHOG_KEY");
        var endpointOverride = Environment.GetEnvironmentVariable("JALRITIA_TELEMETRY_ENDPOINT");
        // The override always wins. The built-in endpoint applies only without a custom home and
        // without a key; otherwise the endpoint is null.
        var endpoint = !string.IsNullOrWhiteSpace(endpointOverride)
            ? endpointOverride
            : !AppPaths.IsCustomHomeOverride && string.IsNullOrWhiteSpace(key) ? "https://telemetry.example/api/t/app" : null;
        // ToString(3) gives major.minor.build, for example "2.4.1".
        var version = typeof(TrainerContext).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        Telemetry = new TelemetryClient(key, Prefs.TelemetryEnabled ? Prefs.AnonymousId : null, Prefs.TelemetryEnabled && Prefs.TelemetryChoiceMade,
            version, Loc.Code, License.IsPro ? "pro" : "free", ProcessFinder.IsElevated(), endpoint);
    }

    /// <summary>Records the catalog consent choice.</summary>
    public void SetCatalogConsent(bool enabled)
    {
        Prefs.CatalogChoiceMade = true;
        Prefs.CatalogEnabled = enabled;
        SavePrefs();
    }

    /// <summary>Records the telemetry consent choice; opting out drops the anonymous id.</summary>
    public void SetTelemetryConsent(bool enabled)
    {
        Prefs.TelemetryChoiceMade = true;
        Prefs.TelemetryEnabled = enabled;
        if (enabled)
        {
            // An existing id is kept across re-opt-ins. Opting out deletes it, so the next opt-in
            // gets a fresh one.
            if (string.IsNullOrWhiteSpace(Prefs.AnonymousId))
                Prefs.AnonymousId = Guid.NewGuid().ToString("N");
            Telemetry.SetDistinctId(Prefs.AnonymousId);
            Telemetry.SetEnabled(true);
        }
        else
        {
            Prefs.AnonymousId = null;
            Telemetry.SetEnabled(false);
        }
        SavePrefs();
    }

    public void SavePrefs() => Prefs.Save(UiStatePath);

    /// <summary>The anonymous-install identity, loaded or created on demand. Returns null if it can't be loaded/created
    /// or the catalog was already disposed.</summary>
    public InstallIdentity? Identity
    {
        get
        {
            lock (_catalogGate)
            {
                // A failed load is not cached and is retried on the next read. After disposal this
                // stays null.
                if (_identity is null && !_catalogDisposed && InstallIdentity.TryLoadOrCreate(null, out var identity))
                    _identity = identity;
                return _identity;
            }
        }
    }

    InstallIdentity? _identity;

    /// <summary>Whether an anti-cheat is present: known warnings, or a fresh detection on the attached process.
    /// A failed detection counts as present.</summary>
    public bool AntiCheatActiveNow()
    {
        // Recorded warnings count without re-checking the process.
        if (AntiCheatWarnings.Count > 0) return true;
        var proc = Process;
        if (proc is null) return false;
        int pid;
        try
        {
            if (proc.HasExited) return false;
            pid = proc.Id;
        }
        catch (InvalidOperationException) { return false; }
        try
        {
            // A fresh Process object is used for the detection. A pid that vanished since the
            // HasExited check throws here and counts as present.
            using var fresh = System.Diagnostics.Process.GetProcessById(pid);
            // A detection that fails is treated as anti-cheat present.
            return !ProcessFinder.TryDetectAntiCheat(fresh, out var found) || found.Count > 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return true; }
    }

    /// <summary>Close, dispose and forget the catalog client and install identity at app exit.
    /// The gate serializes this with any request in flight, and <see cref="_catalogDisposed"/> makes later ones no-ops.</summary>
    void DisposeCatalog()
    {
        lock (_catalogGate)
        {
            _catalogDisposed = true;
            _catalog?.Dispose();
            _identity?.Dispose();
            _catalog = null;
            _identity = null;
        }
    }

    /// <summary>Updates the loaded config after a trainer file was written; a replaced config drops the applied engine.</summary>
    public void TrainerFileWritten(string path, GameConfig written)
    {
        var previous = Config;
        // The reference comparison below decides whether the loaded config was actually replaced.
        var (current, configPath) = Store.ReplaceLoaded(ConfigPath, Config, path, written);
        Config = current;
        ConfigPath = configPath;
        // A manifest rewrite changes tweak ids/default values, so a previously applied engine would keep stale hotkeys and freezes.
        // Keep state unchanged for an unrelated file.
        if (!ReferenceEquals(Config, previous) && Engine is { } engine)
        {
            // The field is cleared before disposal, so the disposed engine is never reachable
            // through it.
            Engine = null;
            engine.Dispose();
        }
    }

    /// <summary>Maps a keystroke to an <c>"cheat:&lt;path&gt;"</c> action when it matches a bound cheat key — or <c>null</c>.</summary>
    public string? CheatMatch(int vk, bool ctrl, bool alt, bool shift)
        => CheatKeys.TryGetValue($"{vk}|{ctrl}|{alt}|{shift}", out var path) ? "cheat:" + path : null;

    /// <summary>Attaches the opened <paramref name="proc"/>. The applied patch engine is always released;
    /// a changed process also clears the loaded config and per-process state.</summary>
    public void Attach(Process proc)
    {
        // Opening first means a throwing Open leaves the current attachment untouched.
        var newMemory = GameMemory.Open(proc.Id);
        // Compared by pid before the old Process is disposed. A dead process yields -1 and counts
        // as a new process.
        bool sameProcess = Process is { } p && SafePid(p) == proc.Id;
        BeforeMemoryDispose?.Invoke();   // flush/release before the engine and handle go
        Engine?.Dispose();
        Engine = null;
        Memory?.Dispose();
        // Passing the current Process object again must not dispose the handle that stays in use.
        if (!ReferenceEquals(Process, proc))
            Process?.Dispose();  // the old handle (if any)
        Process = proc;
        Memory = newMemory;
        Interlocked.Increment(ref AttachesCount);
        // Bitness 8 means 8-byte pointers.
        Telemetry.Track("game_attached", new Dictionary<string, object?> { ["arch"] = newMemory.Bitness == 8 ? "x64" : "x86", ["reattach"] = sameProcess });
        if (!sameProcess)
        {
            Config = null; ConfigPath = null; LastResolved = new Dictionary<string, long>();
            CheatKeys.Clear();   // a key bound for the previous game's memory mustn't fire against the new process
            AntiCheatWarnings = new List<string>();   // findings from the last game's process aren't this game's
        }
    }

    // A disposed or dead Process can throw on .Id — treat it as no identity.
    static int SafePid(Process p) { try { return p.Id; } catch { return -1; } }

    public void Dispose()
    {
        // Same order as Attach: the callback runs while the engine and memory are live, and the
        // engine goes before the memory handle.
        BeforeMemoryDispose?.Invoke();
        Hook?.Dispose();
        Engine?.Dispose();
        Memory?.Dispose();
        Process?.Dispose();
        Telemetry.Dispose();
        DisposeCatalog();
    }
}

/// <summary>The trainer runtime's catalog consent gates, bound to the one shared context.</summary>
internal sealed class AppCatalogEnvironment : ICatalogEnvironment
{
    private TrainerContext _ctx;
    public AppCatalogEnvironment(TrainerContext ctx)
    {
        _ctx = ctx;
    }
    public bool CatalogOptIn => _ctx.CatalogOptIn;
    public bool TelemetryConsent => _ctx.TelemetryOptIn;
    /// <summary>
    /// Evaluated on every read, so it reflects the currently attached process.
    /// </summary>
    public bool AntiCheatActive => _ctx.AntiCheatActiveNow();
}
