using System.Buffers.Binary;
using System.Text.Json;

namespace GameTrainer.Core;

/// <summary>Moves a profile to a new build of its game: each tweak is found again in the running process.</summary>
public static class VersionMigrator
{
    /// <summary>How far around a tweak's old address its value is looked for when its chains broke.</summary>
    internal const long SearchWindow = 0x10000;

    /// <param name="storeDir">Where the profile lives (its path or null); the migration itself only reads memory.</param>
    public static MigrationReport Migrate(GameMemory mem, GameConfig config, string? storeDir, GameTarget? target, Action<string, double>? onProgress, CancellationToken ct)
        => Migrate((IMemorySource)mem, config, storeDir, target, onProgress, ct);

    /// <summary>A tweak whose chains all resolve is Migrated; one found only through some of its chains or by its
    /// last known value near its old address is Partial (rebuilt there); otherwise Failed and kept unchanged.</summary>
    internal static MigrationReport Migrate(IMemorySource mem, GameConfig config, string? storeDir, GameTarget? target, Action<string, double>? onProgress, CancellationToken ct)
    {
        var copy = JsonSerializer.Deserialize<GameConfig>(JsonSerializer.Serialize(config, GameConfig.Json), GameConfig.Json)!;
        copy.Target = target ?? config.Target;
        copy.Launches = new();
        var n = copy.Cheats.Count;
        var status = new CheatMigrationStatus[n];
        var found = new Dictionary<int, long>();
        for (var i = 0; i < n; i++)
        {
            ct.ThrowIfCancellationRequested();
            var spec = copy.Cheats[i];
            onProgress?.Invoke(Loc.Pick($"Migration de « {spec.Name} » ({i + 1}/{n})…", $"Migrating '{spec.Name}' ({i + 1}/{n})…"), (double)i / Math.Max(1, n));
            spec.MirrorPointers = spec.MirrorPointers.Where(c => c.Resolve(mem) is not null).ToList();
            var held = spec.Pointers.Where(c => c.Resolve(mem) is { } a && mem.TryReadValue(a, spec.Type, out _)).ToList();
            if (held.Count > 0)
            {
                status[i] = held.Count == spec.Pointers.Count ? CheatMigrationStatus.Migrated : CheatMigrationStatus.Partial;
                spec.Pointers = held;
                spec.Address = held[0].Resolve(mem);
            }
            else if (FindNear(mem, spec, ct) is { } addr)
            {
                status[i] = CheatMigrationStatus.Partial;
                found[i] = addr;
            }
            else status[i] = CheatMigrationStatus.Failed;
        }
        if (found.Count > 0)
        {
            onProgress?.Invoke(Loc.Pick("Recherche de chaînes de pointeurs…", "Searching pointer chains…"), 1);
            var chains = MirrorFinder.ChainsFor(mem, found.Values.ToList(), ct);
            foreach (var (i, addr) in found)
            {
                copy.Cheats[i].Address = addr;
                copy.Cheats[i].Pointers = chains.TryGetValue(addr, out var c) ? new() { c } : new();
            }
        }
        var results = copy.Cheats.Select((c, i) => new CheatMigrationResult { CheatName = c.Name, Status = status[i] }).ToList();
        var migrated = results.Count(r => r.Status != CheatMigrationStatus.Failed);
        return new MigrationReport
        {
            AnyMigrated = migrated > 0,
            MigratedCount = migrated,
            TotalCheats = n,
            Results = results,
            MigratedConfig = copy,
        };
    }

    /// <summary>The address nearest to where the tweak was (its old address, then where each broken chain stopped)
    /// that holds its last known value: ScanValue, else the value now at the old address.</summary>
    static long? FindNear(IMemorySource mem, CheatSpec spec, CancellationToken ct)
    {
        double? want = spec.ScanValue;
        if (want is null && spec.Address is { } old && mem.TryReadValue(old, spec.Type, out var v)) want = v;
        if (want is not { } value || value == 0) return null;   // a zero matches any blank memory
        var pattern = MirrorFinder.Pattern(spec.Type, value);
        var centres = new List<long>();
        if (spec.Address is { } a) centres.Add(a);
        centres.AddRange(spec.Pointers.Select(c => c.Walk(mem, out _)).OfType<long>());
        foreach (var c in centres)
        {
            long? best = null;
            MirrorFinder.ScanSlots(mem, c - SearchWindow, c + SearchWindow, 4, pattern.Length, ct, (addr, slot) =>
            {
                if (slot.SequenceEqual(pattern) && (best is null || Math.Abs(addr - c) < Math.Abs(best.Value - c))) best = addr;
                return true;
            });
            if (best is not null) return best;
        }
        return null;
    }


    /// <summary>Saves the migrated profile as a new profile beside the old build's one (which stays), copying the
    /// old profile's cover; returns the new profile and its path.</summary>
    public static (GameConfig Config, string Path) PersistMigration(ConfigStore store, MigrationReport report, string? oldPath)
    {
        var cfg = report.MigratedConfig ?? throw new InvalidOperationException(Loc.Pick("Aucun profil migré", "No migrated profile"));
        var path = store.Add(cfg);
        if (Path.GetDirectoryName(oldPath) is { Length: > 0 } oldDir && Path.GetDirectoryName(path) is { } newDir)
        {
            string from = Path.Combine(oldDir, "cover.png"), to = Path.Combine(newDir, "cover.png");
            if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
        }
        return (cfg, path);
    }
}

public sealed class MigrationReport
{
    /// <summary>True when at least one tweak was found again (Migrated or Partial).</summary>
    public bool AnyMigrated { get; init; }
    /// <summary>Tweaks that didn't fail (Migrated or Partial).</summary>
    public int MigratedCount { get; init; }
    public int TotalCheats { get; init; }
    public IReadOnlyList<CheatMigrationResult> Results { get; init; } = Array.Empty<CheatMigrationResult>();
    /// <summary>The profile retargeted to the running build; failed tweaks are kept as they were.</summary>
    public GameConfig? MigratedConfig { get; init; }
}

public sealed class CheatMigrationResult
{
    public string CheatName { get; init; } = "";
    public CheatMigrationStatus Status { get; init; }
}

public enum CheatMigrationStatus { Migrated, Partial, Failed }

/// <summary>A field near a tweak's address: its offset from it and its value.</summary>
public sealed class NeighborField
{
    public long Offset { get; init; }
    public string OffsetHex { get; init; } = "";
    public double Value { get; init; }
}

public static class StructureSpy
{
    /// <summary>True when a freeze or floor isn't holding its target: the live value sits elsewhere (freeze) or below
    /// (floor) by more than an integer rounding. One tick; the caller counts how long it lasts.</summary>
    public static bool DetectGameClamp(string operation, double target, double live)
    {
        var tol = 0.5 + Math.Abs(target) * 1e-6;
        return operation switch
        {
            "freeze" => Math.Abs(live - target) > tol,
            "floor" => live < target - tol,
            _ => false,
        };
    }

    /// <summary>The fields of <paramref name="type"/> within <paramref name="span"/> bytes around <paramref name="anchor"/>
    /// (the anchor itself left out) that can be read now.</summary>
    public static IReadOnlyList<NeighborField> ReadNeighbors(IMemorySource mem, long anchor, ScanValueType type, int span)
    {
        var size = MemoryValues.SizeOf(type);
        var list = new List<NeighborField>();
        for (long off = -(span / size) * size; off <= span; off += size)
            if (off != 0 && mem.TryReadValue(anchor + off, type, out var v))
                list.Add(new NeighborField { Offset = off, OffsetHex = (off < 0 ? "-0x" : "+0x") + Math.Abs(off).ToString("X"), Value = v });
        return list;
    }

    /// <summary>A tweak on <paramref name="field"/>: the parent's chains with their last offset shifted by the field's
    /// offset, its type, and the value read there now (else the field's value).</summary>
    public static CheatSpec DeriveSiblingCheat(CheatSpec parent, long parentAddress, NeighborField field, string name, WriteSpec write, string hotkey, IMemorySource? memory)
    {
        var addr = parentAddress + field.Offset;
        var chains = parent.Pointers.Select(c =>
        {
            var offsets = c.Offsets.ToList();
            var baseOffset = c.BaseOffset;
            if (offsets.Count > 0) offsets[^1] += field.Offset; else baseOffset += field.Offset;
            return new PointerChain { Module = c.Module, BaseOffset = baseOffset, Offsets = offsets };
        }).ToList();
        double? value = field.Value;
        if (memory is not null && memory.TryReadValue(addr, parent.Type, out var v)) value = v;
        return new CheatSpec
        {
            Name = name, Write = write, Hotkey = hotkey, Type = parent.Type,
            Address = addr, Pointers = chains, ScanValue = value,
        };
    }
}

public static class MirrorFinder
{
    /// <summary>Largest offset a pointer step may add when chains are searched.</summary>
    const long MaxOffset = 0x1000;
    /// <summary>Intermediate pointers kept per address for depth-2 chains.</summary>
    const int MaxLevel1 = 256;

    /// <summary>Every other 4-aligned address of the readable memory holding <paramref name="value"/>, at most
    /// <paramref name="maxCandidates"/>.</summary>
    public static IReadOnlyList<MirrorHit> Seed(IMemorySource mem, ScanValueType type, double value, long anchorAddress, int maxCandidates)
    {
        var pattern = Pattern(type, value);
        var hits = new List<MirrorHit>();
        ScanSlots(mem, long.MinValue, long.MaxValue, 4, pattern.Length, CancellationToken.None, (addr, slot) =>
        {
            if (addr != anchorAddress && slot.SequenceEqual(pattern)) hits.Add(new MirrorHit { Address = addr, Type = type });
            return hits.Count < maxCandidates;
        });
        return hits;
    }

    /// <summary>The hits of <paramref name="prior"/> that now hold <paramref name="value"/>.</summary>
    public static IReadOnlyList<MirrorHit> Refine(IMemorySource mem, IReadOnlyList<MirrorHit> prior, double value, long anchorAddress)
    {
        var hits = new List<MirrorHit>();
        Span<byte> b = stackalloc byte[8];
        foreach (var h in prior)
        {
            var pattern = Pattern(h.Type, value);
            var slot = b[..pattern.Length];
            if (h.Address != anchorAddress && mem.TryRead(h.Address, slot) && slot.SequenceEqual(pattern)) hits.Add(h);
        }
        return hits;
    }

    /// <summary>A module-relative chain (static address, or a static pointer, or a static pointer to a pointer) for
    /// each address that has one; addresses without a chain are left out.</summary>
    public static List<PointerChain> ResolveChains(IMemorySource mem, IReadOnlyList<long> addresses)
    {
        var map = ChainsFor(mem, addresses, CancellationToken.None);
        return addresses.Distinct().Where(map.ContainsKey).Select(a => map[a]).ToList();
    }

    /// <summary>The shortest chain found for each address, by a bounded pointer scan.</summary>
    internal static Dictionary<long, PointerChain> ChainsFor(IMemorySource mem, IReadOnlyList<long> addresses, CancellationToken ct)
    {
        var modules = mem.Modules();
        ModuleInfo? ModuleOf(long a) => modules.Where(m => a >= m.Base && a < m.Base + m.Size).Select(m => (ModuleInfo?)m).FirstOrDefault();
        var result = new Dictionary<long, PointerChain>();
        foreach (var t in addresses)
            if (ModuleOf(t) is { } m) result[t] = new PointerChain { Module = m.Name, BaseOffset = t - m.Base };

        var targets = addresses.Distinct().Where(t => !result.ContainsKey(t)).Order().ToArray();
        if (targets.Length == 0) return result;
        // Depth 1: pointers near each target; a static one gives the chain, the others are kept for depth 2.
        var level1 = new Dictionary<long, List<(long Slot, long Off)>>();
        FindPointers(mem, targets, long.MinValue, long.MaxValue, ct, (slot, t, off) =>
        {
            if (ModuleOf(slot) is { } m)
            {
                if (!result.TryGetValue(t, out var c) || c.Offsets[0] > off)
                    result[t] = new PointerChain { Module = m.Name, BaseOffset = slot - m.Base, Offsets = { off } };
            }
            else
            {
                if (!level1.TryGetValue(t, out var l)) level1[t] = l = new();
                if (l.Count < MaxLevel1) l.Add((slot, off));
            }
        });
        // Depth 2: static pointers to those intermediate pointers.
        var inner = level1.Where(kv => !result.ContainsKey(kv.Key))
            .SelectMany(kv => kv.Value.Select(s => (Target: kv.Key, s.Slot, s.Off))).ToLookup(x => x.Slot);
        if (inner.Count == 0) return result;
        var slots = inner.Select(g => g.Key).Order().ToArray();
        foreach (var mod in modules)
            FindPointers(mem, slots, mod.Base, mod.Base + mod.Size, ct, (slot, s, off) =>
            {
                foreach (var (t, _, off2) in inner[s])
                    if (!result.TryGetValue(t, out var c) || c.Offsets.Sum() > off + off2)
                        result[t] = new PointerChain { Module = mod.Name, BaseOffset = slot - mod.Base, Offsets = { off, off2 } };
            });
        return result;
    }

    /// <summary>Calls <paramref name="hit"/>(slot, target, offset) for each pointer-aligned slot in [from, to) whose
    /// pointer p has target - p in [0, MaxOffset] for one of the sorted <paramref name="targets"/>.</summary>
    static void FindPointers(IMemorySource mem, long[] targets, long from, long to, CancellationToken ct, Action<long, long, long> hit)
    {
        var size = mem.Bitness;
        ScanSlots(mem, from, to, size, size, ct, (slot, bytes) =>
        {
            long p = size == 8 ? BinaryPrimitives.ReadInt64LittleEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            if (p == 0) return true;
            var i = Array.BinarySearch(targets, p);
            for (i = i < 0 ? ~i : i; i < targets.Length && targets[i] - p <= MaxOffset; i++) hit(slot, targets[i], targets[i] - p);
            return true;
        });
    }

    internal static byte[] Pattern(ScanValueType type, double value)
    {
        var b = new byte[MemoryValues.SizeOf(type)];
        MemoryValues.Encode(b, type, value);
        return b;
    }

    internal delegate bool SlotVisitor(long address, ReadOnlySpan<byte> slot);

    /// <summary>Visits each <paramref name="step"/>-aligned slot of <paramref name="width"/> bytes in the readable memory
    /// within [from, to), region by region; stops when <paramref name="visit"/> returns false.</summary>
    internal static void ScanSlots(IMemorySource mem, long from, long to, int step, int width, CancellationToken ct, SlotVisitor visit)
    {
        const int Chunk = 1 << 20;
        var buf = new byte[Chunk + width];
        foreach (var r in mem.Regions())
        {
            long start = Math.Max(r.Base, from), end = Math.Min(r.Base + r.Size, to);
            start += (step - start % step) % step;
            for (var a = start; a + width <= end; a += Chunk)
            {
                ct.ThrowIfCancellationRequested();
                var span = buf.AsSpan(0, (int)Math.Min(Chunk + width - step, end - a));
                if (!mem.TryRead(a, span)) continue;
                for (var i = 0; i < Chunk && i + width <= span.Length; i += step)
                    if (!visit(a + i, span.Slice(i, width))) return;
            }
        }
    }
}

public sealed class MirrorHit
{
    public long Address { get; init; }
    /// <summary>The value type the hit was found as, so <see cref="MirrorFinder.Refine"/> reads it the same way.</summary>
    public ScanValueType Type { get; init; }
}
