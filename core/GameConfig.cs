using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameTrainer.Core;

/// <summary>A saved profile: the game it targets and its tweaks. Stored as JSON in its own folder of the config store.</summary>
public sealed class GameConfig
{
    public string Title { get; set; } = "";
    public string Game { get; set; } = "";
    public string ProcessName { get; set; } = "";
    /// <summary>The game build the tweaks were found on; null for a profile that isn't tied to a build.</summary>
    public GameTarget? Target { get; set; }
    public List<CheatSpec> Cheats { get; set; } = new();
    /// <summary>The catalog entry this profile was imported from, if any.</summary>
    public string? CatalogId { get; set; }
    /// <summary>Launch keys (pid + start time) of game launches on which the profile was seen working.</summary>
    public List<string> Launches { get; set; } = new();
    /// <summary>True once the profile was edited or saved by the app after an import.</summary>
    public bool Imported { get; set; }

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Warnings for the user when the running game isn't the build the profile was made on; empty when it is,
    /// when the profile has no target, or when the game's executable can't be read.</summary>
    public List<string> CheckTarget(Process proc)
    {
        if (Target is null) return new();
        GameTarget live;
        try { live = GameTarget.FromProcess(proc); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException)
        { return new(); }
        var diffs = Target.CompareTo(live);
        if (diffs.Count == 0) return new();
        var list = string.Join(", ", diffs);
        return new() { Loc.Pick($"Build du jeu différent de celui du profil ({list}) : certains réglages peuvent ne plus marcher.",
                                $"Game build differs from the profile's ({list}): some tweaks may not work.") };
    }

    /// <summary>Writes the profile to <paramref name="path"/> atomically; <paramref name="flagImported"/> marks it as
    /// edited by the app first.</summary>
    public void Save(string? path, bool flagImported = false)
    {
        // A loaded profile always has a file; without one there is nowhere sensible to write.
        if (path is null) throw new InvalidOperationException(Loc.Pick("ce profil n'a pas de fichier", "this profile has no file"));
        if (flagImported) Imported = true;
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}

/// <summary>One tweak of a profile: where its value lives and what to write there.</summary>
public sealed class CheatSpec
{
    public string Name { get; set; } = "";
    public WriteSpec Write { get; set; } = new();
    /// <summary>The tweak's own hotkey, as <see cref="HotkeyMap.Binding.ToString"/> text; empty for none.</summary>
    public string Hotkey { get; set; } = "";
    public bool Pinned { get; set; }
    public bool AutoEnable { get; set; }
    /// <summary>The value the scan found it holding.</summary>
    public double? ScanValue { get; set; }
    public ScanValueType Type { get; set; } = ScanValueType.Int32;
    /// <summary>The address the scan found; used only by a tweak without pointer chains.</summary>
    public long? Address { get; set; }
    /// <summary>Pointer chains to the value, tried in order.</summary>
    public List<PointerChain> Pointers { get; set; } = new();
    /// <summary>Chains to the HUD copies of the value, written together with it.</summary>
    public List<PointerChain> MirrorPointers { get; set; } = new();

    /// <summary>The first pointer chain that leads to readable memory; a tweak without chains uses its direct address if
    /// readable. A tweak whose chains all broke is unresolved (stale), never sent back to its old address.</summary>
    public long? Resolve(IMemorySource mem)
    {
        Span<byte> probe = stackalloc byte[MemoryValues.SizeOf(Type)];
        foreach (var chain in Pointers)
            if (chain.Resolve(mem) is { } a && mem.TryRead(a, probe)) return a;
        return Pointers.Count == 0 && Address is { } d && mem.TryRead(d, probe) ? d : null;
    }
}

/// <summary>What a tweak writes: the operation (set, freeze, floor, ratchet, add, subtract) and its parameters.</summary>
public sealed class WriteSpec
{
    public string Operation { get; set; } = "set";
    public double Value { get; set; }
    public double Delta { get; set; }
    public int PeriodMs { get; set; } = 100;
    public bool RestoreOnExit { get; set; }
}

public enum ScanValueType { Int32, Int64, Float, Double }

/// <summary>A module-relative pointer chain: start at <see cref="Module"/> + <see cref="BaseOffset"/>, then for each
/// offset read a pointer and add the offset. With no module the base offset is an absolute address.</summary>
public sealed class PointerChain
{
    public string? Module { get; set; }
    public long BaseOffset { get; set; }
    public List<long> Offsets { get; set; } = new();

    /// <summary>The final address, or null when the module is missing or a pointer can't be read.</summary>
    public long? Resolve(IMemorySource mem) => Walk(mem, out var whole) is { } a && whole ? a : null;

    /// <summary>The address the chain reaches before its first unreadable or null pointer (its end when
    /// <paramref name="whole"/>); null when the module is missing.</summary>
    internal long? Walk(IMemorySource mem, out bool whole)
    {
        whole = false;
        long addr = BaseOffset;
        if (Module is not null)
        {
            if (mem.FindModule(Module) is not { } m) return null;
            addr += m.Base;
        }
        foreach (var off in Offsets)
        {
            if (mem.ReadPointer(addr) is not { } p || p == 0) return addr;
            addr = p + off;
        }
        whole = true;
        return addr;
    }
}

/// <summary>Identifies one build of a game from its executable.</summary>
public sealed class GameTarget
{
    public string ExeName { get; set; } = "";
    public string? FileVersion { get; set; }
    public long FileSize { get; set; }
    /// <summary>SHA-256 of the executable, hex.</summary>
    public string? Sha256 { get; set; }
    /// <summary>The store's id of the game (Steam app id), when the store's files tell it.</summary>
    public string? StoreGameId { get; set; }

    /// <summary>Reads the running game's executable (throws when the process can't be queried).</summary>
    public static GameTarget FromProcess(Process proc)
        => FromFile(proc.MainModule?.FileName ?? throw new InvalidOperationException(Loc.Pick("exécutable du jeu introuvable", "game executable not found")));

    internal static GameTarget FromFile(string exePath)
    {
        var info = new FileInfo(exePath);
        var v = FileVersionInfo.GetVersionInfo(info.FullName);
        var version = new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
        return new GameTarget
        {
            ExeName = info.Name,
            FileVersion = version == new Version(0, 0, 0, 0) ? null : version.ToString(),
            FileSize = info.Length,
            Sha256 = HashOf(info),
            StoreGameId = GameDiscovery.SteamAppIdFor(info.FullName)?.ToString(),
        };
    }

    // Hashing a game's executable takes a while; the run page checks the build on the UI thread.
    static readonly ConcurrentDictionary<(string, long, DateTime), string> Hashes = new();

    static string HashOf(FileInfo info) => Hashes.GetOrAdd((info.FullName, info.Length, info.LastWriteTimeUtc), _ =>
    {
        using var s = info.OpenRead();
        return Convert.ToHexStringLower(SHA256.HashData(s));
    });

    /// <summary>The differences from <paramref name="other"/>, for the user; empty when both are the same build. A field
    /// missing on either side is not compared; the store id is not part of the build.</summary>
    public IReadOnlyList<string> CompareTo(GameTarget other)
    {
        var diffs = new List<string>();
        if (ExeName.Length > 0 && other.ExeName.Length > 0 && !string.Equals(ExeName, other.ExeName, StringComparison.OrdinalIgnoreCase))
            diffs.Add($"exe {ExeName} ≠ {other.ExeName}");
        if (FileVersion is { Length: > 0 } a && other.FileVersion is { Length: > 0 } b && a != b)
            diffs.Add($"version {a} ≠ {b}");
        if (FileSize > 0 && other.FileSize > 0 && FileSize != other.FileSize)
            diffs.Add(Loc.Pick($"taille {FileSize} ≠ {other.FileSize} octets", $"size {FileSize} ≠ {other.FileSize} bytes"));
        if (diffs.Count == 0 && Sha256 is { Length: > 0 } h && other.Sha256 is { Length: > 0 } o && !string.Equals(h, o, StringComparison.OrdinalIgnoreCase))
            diffs.Add(Loc.Pick("empreinte SHA-256 différente", "different SHA-256"));
        return diffs;
    }
}
