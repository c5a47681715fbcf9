using System.Buffers.Binary;

namespace GameTrainer.Core;

/// <summary>A readable region of the target's address space.</summary>
public readonly record struct MemoryRegion(long Base, long Size, bool Writable);

/// <summary>A module (executable or DLL) loaded in the target.</summary>
public readonly record struct ModuleInfo(string Name, long Base, long Size);

/// <summary>What the scan, the patch engine and the Pro tools read and write through, so they run on any source.</summary>
public interface IMemorySource
{
    /// <summary>Pointer size in bytes (4 or 8).</summary>
    int Bitness { get; }
    bool TryRead(long address, Span<byte> buffer);
    bool TryWrite(long address, ReadOnlySpan<byte> data);
    /// <summary>The committed, readable regions, in address order.</summary>
    IReadOnlyList<MemoryRegion> Regions();
    IReadOnlyList<ModuleInfo> Modules();
}

/// <summary>Typed reads and writes over an <see cref="IMemorySource"/>.</summary>
public static class MemoryValues
{
    public static int SizeOf(ScanValueType type) => type is ScanValueType.Int32 or ScanValueType.Float ? 4 : 8;

    public static ModuleInfo? FindModule(this IMemorySource mem, string name)
    {
        foreach (var m in mem.Modules())
            if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    public static long? ReadPointer(this IMemorySource mem, long address)
    {
        Span<byte> b = stackalloc byte[8];
        var span = b[..mem.Bitness];
        if (!mem.TryRead(address, span)) return null;
        return mem.Bitness == 8 ? BinaryPrimitives.ReadInt64LittleEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);
    }

    public static bool TryReadValue(this IMemorySource mem, long address, ScanValueType type, out double value)
    {
        Span<byte> b = stackalloc byte[8];
        var span = b[..SizeOf(type)];
        value = 0;
        if (!mem.TryRead(address, span)) return false;
        value = Decode(span, type);
        return true;
    }

    public static bool TryWriteValue(this IMemorySource mem, long address, ScanValueType type, double value)
    {
        Span<byte> b = stackalloc byte[8];
        var span = b[..SizeOf(type)];
        Encode(span, type, value);
        return mem.TryWrite(address, span);
    }

    /// <summary>Reads a value of <paramref name="type"/> from the start of <paramref name="bytes"/>.</summary>
    public static double Decode(ReadOnlySpan<byte> bytes, ScanValueType type) => type switch
    {
        ScanValueType.Int32 => BinaryPrimitives.ReadInt32LittleEndian(bytes),
        ScanValueType.Int64 => BinaryPrimitives.ReadInt64LittleEndian(bytes),
        ScanValueType.Float => BinaryPrimitives.ReadSingleLittleEndian(bytes),
        _ => BinaryPrimitives.ReadDoubleLittleEndian(bytes),
    };

    public static void Encode(Span<byte> bytes, ScanValueType type, double value)
    {
        switch (type)
        {
            case ScanValueType.Int32: BinaryPrimitives.WriteInt32LittleEndian(bytes, (int)Math.Round(Math.Clamp(value, int.MinValue, int.MaxValue))); break;
            case ScanValueType.Int64: BinaryPrimitives.WriteInt64LittleEndian(bytes, (long)Math.Round(value)); break;
            case ScanValueType.Float: BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)value); break;
            default: BinaryPrimitives.WriteDoubleLittleEndian(bytes, value); break;
        }
    }
}
