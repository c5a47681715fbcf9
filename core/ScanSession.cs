namespace GameTrainer.Core;

/// <summary>How a refine step filters the candidates.</summary>
public enum ScanFilter { Increased, Decreased, Unchanged, Changed, Exact }

/// <summary>A scan for a value of one <see cref="ScanValueType"/> over the source's readable regions: a first scan with a
/// known value or unknown (snapshot), refine steps, undo, and the candidates with their live values.</summary>
public sealed partial class ScanSession
{
    /// <param name="min">With <paramref name="max"/>, bounds every candidate's value (inclusive); null = unbounded.</param>
    public ScanSession(IMemorySource memory, string name, ScanValueType type, double? min = null, double? max = null) => throw new NotImplementedException();

    public IMemorySource Memory => throw new NotImplementedException();
    public string Name => throw new NotImplementedException();
    public ScanValueType Type => throw new NotImplementedException();
    public double? Min => throw new NotImplementedException();
    public double? Max => throw new NotImplementedException();
    /// <summary>True once the first scan ran.</summary>
    public bool Started => throw new NotImplementedException();
    /// <summary>Candidates left.</summary>
    public int Count => throw new NotImplementedException();
    /// <summary>Refine steps done since the first scan (undo takes one back).</summary>
    public int Steps => throw new NotImplementedException();
    public bool CanUndo => throw new NotImplementedException();

    /// <summary>The first scan: every aligned address holding <paramref name="value"/>, or with null a snapshot of every value (unknown start).</summary>
    public void FirstScan(double? value, CancellationToken ct = default) => throw new NotImplementedException();
    /// <summary>Keeps the candidates whose live value passes <paramref name="filter"/> against their previous value
    /// (<see cref="ScanFilter.Exact"/> compares with <paramref name="value"/>).</summary>
    public void Refine(ScanFilter filter, double? value = null, CancellationToken ct = default) => throw new NotImplementedException();
    /// <summary>Restores the candidate set before the last refine step; false when there is none.</summary>
    public bool Undo() => throw new NotImplementedException();
    /// <summary>Up to <paramref name="max"/> candidates with their live values (the last known one when unreadable).</summary>
    public IReadOnlyList<(long Address, double Value)> Candidates(int max) => throw new NotImplementedException();
}
