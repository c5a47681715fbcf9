namespace GameTrainer.Core;

/// <summary>How a refine step filters the candidates.</summary>
public enum ScanFilter { Increased, Decreased, Unchanged, Changed, Exact }

/// <summary>A scan for a value of one <see cref="ScanValueType"/> over the source's readable regions: a first scan with a
/// known value or unknown (snapshot), refine steps, undo, and the candidates with their live values.
/// Only writable regions are scanned (a value the game can't change is no tweak); addresses are aligned on the value size.</summary>
public sealed partial class ScanSession
{
    const int ChunkBytes = 64 * 1024;
    const int PageBytes = 4096;

    /// <summary>A dense stretch of candidates: the memory copy and a bit per aligned slot from the first aligned address.</summary>
    sealed record CandBlock(long Base, byte[] Bytes, ulong[] Mask);

    /// <summary>One step's candidates: dense blocks, plus the sparse ones as address/value arrays in address order. A stretch
    /// stays a block only while that costs at most the 16 bytes of a pair per candidate, so memory stays near the scanned size.</summary>
    sealed record StepState(List<CandBlock> Blocks, long[] Addr, double[] Prev, long Count);

    sealed class StepBuilder
    {
        public readonly List<CandBlock> Blocks = new();
        public readonly List<long> Addr = new();
        public readonly List<double> Prev = new();
        public long Count;

        public StepState Build()
        {
            var addr = Addr.ToArray();
            var prev = Prev.ToArray();
            Array.Sort(addr, prev);
            return new StepState(Blocks, addr, prev, Count);
        }
    }

    delegate void ReadFn(long address, ReadOnlySpan<byte> bytes);

    readonly int _valueSize;
    readonly object _stepGate = new();
    readonly Stack<StepState> _history = new();
    StepState? _current;

    /// <param name="min">With <paramref name="max"/>, bounds every candidate's value (inclusive); null = unbounded.</param>
    public ScanSession(IMemorySource memory, string name, ScanValueType type, double? min = null, double? max = null)
    {
        Memory = memory;
        Name = name;
        Type = type;
        Min = min;
        Max = max;
        _valueSize = MemoryValues.SizeOf(type);
    }

    public IMemorySource Memory { get; }
    public string Name { get; }
    public ScanValueType Type { get; }
    public double? Min { get; }
    public double? Max { get; }
    /// <summary>True once the first scan ran.</summary>
    public bool Started => _current is not null;
    /// <summary>Candidates left.</summary>
    public int Count => (int)Math.Min(int.MaxValue, _current?.Count ?? 0);
    /// <summary>Refine steps done since the first scan (undo takes one back).</summary>
    public int Steps { get { lock (_stepGate) return _history.Count; } }
    public bool CanUndo => Steps > 0;

    /// <summary>The first scan: every aligned address holding <paramref name="value"/>, or with null a snapshot of every value (unknown start).</summary>
    public void FirstScan(double? value, CancellationToken ct = default)
    {
        var o = new StepBuilder();
        var buf = new byte[ChunkBytes];
        foreach (var r in Memory.Regions())
        {
            if (!r.Writable) continue;
            for (long start = r.Base; start < r.Base + r.Size; start += ChunkBytes)
            {
                ct.ThrowIfCancellationRequested();
                ReadStretches(start, (int)Math.Min(ChunkBytes, r.Base + r.Size - start), buf,
                    (a, live) => CollectSlots(a, live, (_, v) => value is null || MatchesValue(v, value.Value), o));
            }
        }
        var state = o.Build();
        lock (_stepGate)
        {
            _history.Clear();
            _current = state;
        }
    }

    /// <summary>Keeps the candidates whose live value passes <paramref name="filter"/> against their previous value
    /// (<see cref="ScanFilter.Exact"/> compares with <paramref name="value"/>).</summary>
    public void Refine(ScanFilter filter, double? value = null, CancellationToken ct = default)
    {
        var cur = _current ?? throw new InvalidOperationException(Loc.Pick("Aucun premier scan", "No first scan yet"));
        if (filter == ScanFilter.Exact && value is null) throw new ArgumentNullException(nameof(value));
        var target = value ?? 0;
        var o = new StepBuilder();
        var buf = new byte[ChunkBytes];
        foreach (var blk in cur.Blocks)
        {
            ct.ThrowIfCancellationRequested();
            ReadStretches(blk.Base, blk.Bytes.Length, buf, (a, live) => CollectSlots(a, live,
                (s, v) => HeldValue(blk, s) is { } old && PassesFilter(filter, old, v, target), o));
        }
        var regions = Memory.Regions();
        var ri = 0;
        for (var i = 0; i < cur.Addr.Length;)
        {
            ct.ThrowIfCancellationRequested();
            var start = cur.Addr[i];
            while (ri < regions.Count && regions[ri].Base + regions[ri].Size <= start) ri++;
            // one read for the candidates in the next window of their region
            var end = ri < regions.Count && regions[ri].Base <= start ? Math.Min(start + ChunkBytes, regions[ri].Base + regions[ri].Size) : start + _valueSize;
            var j = i + 1;
            while (j < cur.Addr.Length && cur.Addr[j] + _valueSize <= end) j++;
            var from = i;
            ReadStretches(start, (int)(cur.Addr[j - 1] + _valueSize - start), buf, (a, live) =>
            {
                for (var k = from; k < j; k++)
                {
                    var s = cur.Addr[k];
                    if (s < a || s + _valueSize > a + live.Length) continue;
                    var v = MemoryValues.Decode(live[(int)(s - a)..], Type);
                    if (!WithinBounds(v) || !PassesFilter(filter, cur.Prev[k], v, target)) continue;
                    o.Addr.Add(s);
                    o.Prev.Add(v);
                    o.Count++;
                }
            });
            i = j;
        }
        var next = o.Build();
        lock (_stepGate)
        {
            _history.Push(cur);
            _current = next;
        }
    }

    /// <summary>Restores the candidate set before the last refine step; false when there is none.</summary>
    public bool Undo()
    {
        lock (_stepGate)
        {
            if (_history.Count == 0) return false;
            _current = _history.Pop();
            return true;
        }
    }

    /// <summary>Up to <paramref name="max"/> candidates with their live values (the last known one when unreadable).</summary>
    public IReadOnlyList<(long Address, double Value)> Candidates(int max)
    {
        var list = new List<(long, double)>();
        if (_current is not { } st) return list;
        foreach (var blk in st.Blocks)
            for (var i = 0; i < blk.Mask.Length * 64 && list.Count < max; i++)
                if ((blk.Mask[i >> 6] & (1UL << i)) != 0)
                {
                    var s = AlignSlot(blk.Base) + (long)i * _valueSize;
                    list.Add((s, Memory.TryReadValue(s, Type, out var v) ? v : HeldValue(blk, s)!.Value));
                }
        for (var i = 0; i < st.Addr.Length && list.Count < max; i++)
            list.Add((st.Addr[i], Memory.TryReadValue(st.Addr[i], Type, out var v) ? v : st.Prev[i]));
        return list;
    }

    /// <summary>Tests each aligned slot of a readable stretch; the passing ones go to <paramref name="o"/> as a dense block or,
    /// when few, as address/value pairs.</summary>
    void CollectSlots(long a, ReadOnlySpan<byte> live, Func<long, double, bool> keep, StepBuilder o)
    {
        var first = AlignSlot(a);
        var slots = (int)Math.Max(0, (a + live.Length - first) / _valueSize);
        var mask = new ulong[(slots + 63) >> 6];
        var kept = 0;
        for (var i = 0; i < slots; i++)
        {
            var s = first + (long)i * _valueSize;
            var v = MemoryValues.Decode(live[(int)(s - a)..], Type);
            if (!WithinBounds(v) || !keep(s, v)) continue;
            mask[i >> 6] |= 1UL << i;
            kept++;
        }
        if (kept == 0) return;
        o.Count += kept;
        if (kept * 16L >= live.Length) { o.Blocks.Add(new CandBlock(a, live.ToArray(), mask)); return; }
        for (var i = 0; i < slots; i++)
            if ((mask[i >> 6] & (1UL << i)) != 0)
            {
                var s = first + (long)i * _valueSize;
                o.Addr.Add(s);
                o.Prev.Add(MemoryValues.Decode(live[(int)(s - a)..], Type));
            }
    }

    /// <summary>The value a block holds for candidate <paramref name="s"/>; null when it isn't one.</summary>
    double? HeldValue(CandBlock blk, long s)
    {
        var i = (s - AlignSlot(blk.Base)) / _valueSize;
        if (s < blk.Base || i >= blk.Mask.Length * 64L || (blk.Mask[i >> 6] & (1UL << (int)i)) == 0) return null;
        return MemoryValues.Decode(blk.Bytes.AsSpan((int)(s - blk.Base)), Type);
    }

    long AlignSlot(long a) => (a + _valueSize - 1) / _valueSize * _valueSize;

    bool WithinBounds(double v) => double.IsFinite(v) && !(v < Min) && !(v > Max);

    /// <summary>Integers match the rounded target; a float matches a whole target within 1 (games print it rounded or
    /// truncated), else within a relative 1e-6.</summary>
    bool MatchesValue(double v, double target) => Type is ScanValueType.Int32 or ScanValueType.Int64
        ? v == Math.Round(target)
        : target == Math.Floor(target) ? Math.Abs(v - target) < 1 : Math.Abs(v - target) <= Math.Abs(target) * 1e-6;

    bool PassesFilter(ScanFilter f, double old, double live, double target) => f switch
    {
        ScanFilter.Increased => live > old,
        ScanFilter.Decreased => live < old,
        ScanFilter.Unchanged => live == old,
        ScanFilter.Changed => live != old,
        _ => MatchesValue(live, target),
    };

    /// <summary>Reads [start, start + len) in one go, or page by page when that fails; hands each readable stretch to <paramref name="fn"/>.</summary>
    void ReadStretches(long start, int len, byte[] buf, ReadFn fn)
    {
        var span = buf.AsSpan(0, len);
        if (Memory.TryRead(start, span)) { fn(start, span); return; }
        for (var p = start; p < start + len;)
        {
            var next = Math.Min(start + len, (p / PageBytes + 1) * PageBytes);
            var part = buf.AsSpan((int)(p - start), (int)(next - p));
            if (Memory.TryRead(p, part)) fn(p, part);
            p = next;
        }
    }
}
