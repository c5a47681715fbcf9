namespace GameTrainer.Core;

/// <summary>The scan page's rules: refine by a watch-box signal or an OCR value, the probe (a test value written into a
/// candidate, its original kept until restored or the candidate kept), ✦ Auto and the points hunt.</summary>
public sealed partial class ScanSession
{
    /// <summary>The most candidates ✦ Auto probes; more must be narrowed down first.</summary>
    public const int AutoMax = 10;
    /// <summary>The points hunt's bounds: real points, not a 0..1 HUD gauge.</summary>
    public const double HuntMin = 2, HuntMax = 10000;

    readonly Lock _probeGate = new();
    (long Address, double Original, double Test)? _probe;

    /// <summary>A scan for real points named <paramref name="name"/>, bounded to <see cref="HuntMin"/>..<see cref="HuntMax"/>;
    /// the caller runs <c>FirstScan(null)</c> (unknown start).</summary>
    public static ScanSession ForPointsHunt(IMemorySource memory, string name, ScanValueType type)
        => new(memory, name, type, HuntMin, HuntMax);

    /// <summary>The candidate holding a test value, if any.</summary>
    public long? ProbedAddress { get { lock (_probeGate) return _probe?.Address; } }

    /// <summary>A refine step; a pending probe is restored first so the step sees the game's own value.</summary>
    public void Apply(ScanFilter filter, double? value = null, CancellationToken ct = default)
    {
        RestoreProbe(Memory);
        Refine(filter, value, ct);
    }

    /// <summary>The watch box's bar moved: the value went up or down.</summary>
    public void RefineBy(Direction direction, CancellationToken ct = default)
        => Apply(direction == Direction.Up ? ScanFilter.Increased : ScanFilter.Decreased, null, ct);

    /// <summary>The watch box read the value on screen.</summary>
    public void RefineExact(double value, CancellationToken ct = default) => Apply(ScanFilter.Exact, value, ct);

    /// <summary>The value a probe writes, visible in game: half the original (rounded down for integers; never 0 for
    /// an integer), or original + 1 when halving wouldn't change it.</summary>
    public static double TestValue(ScanValueType type, double original)
    {
        bool integral = type is ScanValueType.Int32 or ScanValueType.Int64;
        if (integral ? Math.Abs(original) < 2 : original == 0) return original + 1;
        return integral ? Math.Floor(original / 2) : original / 2;
    }

    /// <summary>Writes a test value into <paramref name="address"/>, remembering the original; a pending probe on another
    /// candidate is restored first. False when the address can't be read or written, or <paramref name="ct"/> is cancelled.</summary>
    public bool Probe(long address, CancellationToken ct = default)
    {
        lock (_probeGate)
        {
            if (_probe?.Address == address) return true;
            RestoreLocked(true);
            if (ct.IsCancellationRequested || !Memory.TryReadValue(address, Type, out var original)) return false;
            var test = TestValue(Type, original);
            if (!Memory.TryWriteValue(address, Type, test)) return false;
            _probe = (address, original, test);
            return true;
        }
    }

    /// <summary>try_keep: probes the candidate after the probed one (the first when none), among the first <paramref name="max"/>.</summary>
    public long? ProbeNext(int max = 100)
    {
        var list = Candidates(max);
        int at = ProbedAddress is { } p ? IndexOf(list, p) : -1;
        for (int k = 1; k <= list.Count; k++)
        {
            var a = list[(at + k) % list.Count].Address;
            if (Probe(a)) return a;
        }
        return null;
    }

    /// <summary>Writes the probed candidate's original back when <paramref name="current"/> is still this session's memory,
    /// and forgets the probe either way. True when it wrote.</summary>
    public bool RestoreProbe(IMemorySource? current)
    {
        lock (_probeGate) return RestoreLocked(ReferenceEquals(current, Memory));
    }

    bool RestoreLocked(bool write)
    {
        if (_probe is not { } p) return false;
        _probe = null;
        return write && Memory.TryWriteValue(p.Address, Type, p.Original);
    }

    /// <summary>The candidate to make a tweak of: <paramref name="selected"/>, else the probed one, else the only one left;
    /// with the value it holds (a probed candidate's original). Null when none is chosen or it can't be read.</summary>
    public (long Address, double Value)? Pick(long? selected)
    {
        lock (_probeGate)
        {
            var address = selected ?? _probe?.Address;
            if (address is null && Count == 1 && Candidates(1) is [var only]) address = only.Address;
            if (address is not { } a) return null;
            if (_probe is { } p && p.Address == a) return (a, p.Original);
            return Memory.TryReadValue(a, Type, out var v) ? (a, v) : null;
        }
    }

    /// <summary>Keeps <paramref name="address"/> for the tweak: its probe is forgotten without restoring; a probe on
    /// another candidate is restored.</summary>
    public void Keep(long address)
    {
        lock (_probeGate) RestoreLocked(_probe?.Address != address);
    }

    /// <summary>✦ Auto: probes each candidate (at most <see cref="AutoMax"/>) in turn, <paramref name="settle"/> letting the
    /// game run after each write. The real value keeps its test value and its copies follow it; a copy the game rewrites
    /// loses it. Returns the one that kept it with the most followers; null when none did or several tie.</summary>
    public long? AutoIsolate(Action settle, CancellationToken ct = default)
    {
        if (!Started || Count is 0 or > AutoMax) return null;
        var addresses = Candidates(AutoMax).Select(c => c.Address).ToList();
        long? best = null;
        int bestFollowers = -1;
        bool tie = false;
        try
        {
            foreach (var a in addresses)
            {
                if (!Probe(a, ct)) { ct.ThrowIfCancellationRequested(); continue; }
                double test;
                lock (_probeGate) test = _probe!.Value.Test;
                settle();
                ct.ThrowIfCancellationRequested();
                int followers = Holds(a, test) ? addresses.Count(o => o != a && Holds(o, test)) : -1;
                RestoreProbe(Memory);
                settle();
                if (followers < 0 || followers < bestFollowers) continue;
                tie = followers == bestFollowers;
                if (!tie) { best = a; bestFollowers = followers; }
            }
        }
        finally { RestoreProbe(Memory); }
        ct.ThrowIfCancellationRequested();
        return tie ? null : best;
    }

    bool Holds(long address, double value)
        => Memory.TryReadValue(address, Type, out var v) && Math.Abs(v - value) <= 1e-4 * Math.Max(1, Math.Abs(value));

    static int IndexOf(IReadOnlyList<(long Address, double Value)> list, long address)
    {
        for (int i = 0; i < list.Count; i++) if (list[i].Address == address) return i;
        return -1;
    }
}
