using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

/// <summary>An in-memory <see cref="IMemorySource"/>: byte-array regions and named modules, for the scan, engine and Pro-tool tests.</summary>
internal sealed class FakeMemory : IMemorySource
{
    /// <summary>
    /// The Writable flag is reported through Regions(); TryWrite does not consult it.
    /// </summary>
    readonly List<(long Base, byte[] Bytes, bool Writable)> _regions = new();
    readonly List<ModuleInfo> _modules = new();

    /// <summary>
    /// Bitness is the pointer width in bytes. The default 8 makes SetPointer write Int64 values,
    /// and any other value makes it write Int32.
    /// </summary>
    public FakeMemory(int bitness = 8) => Bitness = bitness;

    public int Bitness { get; }

    /// <summary>Adds a zeroed region; returns its base.</summary>
    public long AddRegion(long baseAddress, int size, bool writable = true)
    {
        _regions.Add((baseAddress, new byte[size], writable));
        // Sorting keeps both lookups and Regions() in ascending address order.
        _regions.Sort((a, b) => a.Base.CompareTo(b.Base));
        return baseAddress;
    }

    /// <summary>Adds a module that covers a new region.</summary>
    public long AddModule(string name, long baseAddress, int size)
    {
        AddRegion(baseAddress, size);
        _modules.Add(new ModuleInfo(name, baseAddress, size));
        return baseAddress;
    }

    /// <summary>
    /// Set asserts that the write landed, so a test that writes outside every region fails at that
    /// line. Get returns NaN when the read misses.
    /// </summary>
    public void Set(long address, ScanValueType type, double value) => Assert.True(this.TryWriteValue(address, type, value));
    public double Get(long address, ScanValueType type) => this.TryReadValue(address, type, out var v) ? v : double.NaN;
    public void SetPointer(long address, long target) => Set(address, Bitness == 8 ? ScanValueType.Int64 : ScanValueType.Int32, target);

    public bool TryRead(long address, Span<byte> buffer)
    {
        // The first region that wholly contains the span is used. A span reaching past a region's
        // end is refused, even if the next region starts right there.
        foreach (var r in _regions)
            if (address >= r.Base && address + buffer.Length <= r.Base + r.Bytes.Length)
            {
                r.Bytes.AsSpan((int)(address - r.Base), buffer.Length).CopyTo(buffer);
                return true;
            }
        return false;
    }

    public bool TryWrite(long address, ReadOnlySpan<byte> data)
    {
        foreach (var r in _regions)
            if (address >= r.Base && address + data.Length <= r.Base + r.Bytes.Length)
            {
                data.CopyTo(r.Bytes.AsSpan((int)(address - r.Base)));
                return true;
            }
        return false;
    }

    public IReadOnlyList<MemoryRegion> Regions() => _regions.Select(r => new MemoryRegion(r.Base, r.Bytes.Length, r.Writable)).ToList();
    public IReadOnlyList<ModuleInfo> Modules() => _modules;
}
