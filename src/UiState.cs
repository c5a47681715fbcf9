using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Small cross-launch UI flags — hide the first-run tour, etc. Persisted as JSON.</summary>
public sealed class UiState
{
    public bool TourSeen { get; set; }

    /// <summary>Page-top explanations are shown until the user hides them.</summary>
    public bool HideRunCoach { get; set; }
    public bool HideScanCoach { get; set; }
    /// <summary>Keep the full scan workspace open.</summary>
    public bool ScanExpert { get; set; }

    /// <summary>The update version the user chose to skip.</summary>
    public string? SkippedUpdateVersion { get; set; }

    /// <summary>One-click attach preference.</summary>
    public bool AutoAttach { get; set; }

    /// <summary>UI language code (empty or unset = automatic).</summary>
    public string? Language { get; set; }

    /// <summary>
    /// A file saved before this property existed still loads as true, because the deserializer only
    /// sets properties present in the JSON.
    /// </summary>
    public bool SoundEnabled { get; set; } = true;

    public bool Topmost { get; set; } = true;

    /// <summary>Toast notifications on tweak changes. Default ON.</summary>
    public bool ToastEnabled { get; set; } = true;

    /// <summary>Check for app updates on launch. Default ON.</summary>
    public bool CheckUpdates { get; set; } = true;

    /// <summary>Anonymous telemetry, default OFF; it only counts together with <see cref="TelemetryChoiceMade"/>.</summary>
    public bool TelemetryEnabled { get; set; }
    /// <summary>True once the user made an explicit telemetry choice.</summary>
    public bool TelemetryChoiceMade { get; set; }
    /// <summary>The anonymous install id used by telemetry (only when <see cref="TelemetryEnabled"/>). A random id,
    /// never an account name or machine name.</summary>
    public string? AnonymousId { get; set; }

    /// <summary>Anonymous catalog access, default OFF; it only counts together with <see cref="CatalogChoiceMade"/>.</summary>
    public bool CatalogEnabled { get; set; }
    public bool CatalogChoiceMade { get; set; }

    /// <summary>Catalog ids published from this install.</summary>
    public List<string> PublishedCatalogIds { get; set; } = new();

    public static UiState Load(string path)
    {
        try
        {
            var f = new FileInfo(path);
            // A missing file or one over 1,000,000 bytes yields defaults without being read.
            if (!f.Exists || f.Length > 1_000_000) return new UiState();
            // A JSON "null" or unreadable content also yields defaults. Properties absent from the
            // file keep their initializer values.
            return JsonSerializer.Deserialize<UiState>(File.ReadAllText(path)) ?? new UiState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new UiState(); }
    }

    public void Save(string path)
    {
        // A failed write is swallowed. The in-memory prefs stay in effect for this run only.
        try { AtomicFile.WriteAllText(path, JsonSerializer.Serialize(this)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* cosmetic */ }
    }
}
