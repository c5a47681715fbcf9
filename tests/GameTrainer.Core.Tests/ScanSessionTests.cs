/*
 * Tests ScanSession on FakeMemory: first scans for a known value or an unknown start within
 * bounds, refinement filters with undo and a step count, alignment on each value type's size, and
 * how a float matches a whole number.
 */
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

public class ScanSessionTests
{
    [Fact]
    public void DecreasedLeavesOneCandidateAndUndoRestoresTheSet()
    {
        var mem = new FakeMemory();
        var heap = mem.AddRegion(0x10000, 0x20000);
        var code = mem.AddRegion(0x40000, 0x1000, writable: false);
        // heap + 0x1FFFC is the last aligned Int32 slot in the 0x20000-byte region, so the scan
        // must reach the very end.
        foreach (var a in new[] { heap + 0x10, heap + 0x1234, heap + 0x1FFFC }) mem.Set(a, ScanValueType.Int32, 100);
        mem.Set(code + 8, ScanValueType.Int32, 100);   // a value the game can't write isn't a candidate
        mem.Set(heap + 0x22, ScanValueType.Int32, 100);   // unaligned

        var scan = new ScanSession(mem, "Vie", ScanValueType.Int32);
        scan.FirstScan(100);
        Assert.Equal(3, scan.Count);

        mem.Set(heap + 0x1234, ScanValueType.Int32, 90);
        scan.Refine(ScanFilter.Decreased);
        Assert.Equal((heap + 0x1234, 90.0), Assert.Single(scan.Candidates(10)));
        Assert.True(scan.CanUndo);

        // Undo brings back the first-scan set in address order. A second Undo fails because no
        // earlier step is left.
        Assert.True(scan.Undo());
        Assert.Equal(3, scan.Count);
        Assert.Equal(new[] { heap + 0x10, heap + 0x1234, heap + 0x1FFFC }, scan.Candidates(10).Select(c => c.Address));
        Assert.False(scan.Undo());
    }

    [Fact]
    public void UnknownStartRefinesByChangeWithinBounds()
    {
        var mem = new FakeMemory();
        var heap = mem.AddRegion(0x10000, 0x20000);
        mem.Set(heap + 0x100, ScanValueType.Int32, 5);
        mem.Set(heap + 0x200, ScanValueType.Int32, 5000);   // outside the bounds
        var scan = new ScanSession(mem, "Or", ScanValueType.Int32, min: 0, max: 1000);
        scan.FirstScan(null);
        // Every aligned slot within 0..1000 is kept, including the zeroed ones: 0x20000 / 4 =
        // 32768 slots, minus the one holding 5000.
        Assert.Equal(0x20000 / 4 - 1, scan.Count);

        mem.Set(heap + 0x300, ScanValueType.Int32, 1);
        scan.Refine(ScanFilter.Unchanged);
        // The slot at 0x300 went from 0 to 1, so Unchanged drops it, one fewer.
        Assert.Equal(0x20000 / 4 - 2, scan.Count);

        mem.Set(heap + 0x100, ScanValueType.Int32, 7);
        mem.Set(heap + 0x104, ScanValueType.Int32, 2000);   // leaves the bounds
        scan.Refine(ScanFilter.Increased);
        // 0x100 rose from 5 to 7 and stays. 0x104 also rose but to 2000, above max, so it is
        // dropped; nothing else changed.
        Assert.Equal((heap + 0x100, 7.0), Assert.Single(scan.Candidates(10)));

        mem.Set(heap + 0x100, ScanValueType.Int32, 6);
        scan.Refine(ScanFilter.Changed);
        scan.Refine(ScanFilter.Exact, 6);
        Assert.Equal(1, scan.Count);
        // Four Refine calls give Steps = 4, so the first scan is not counted.
        Assert.Equal(4, scan.Steps);
    }

    [Theory]
    [InlineData(ScanValueType.Int32, 1234.0)]
    [InlineData(ScanValueType.Int64, 5_000_000_000.0)]
    [InlineData(ScanValueType.Float, 87.6)]
    [InlineData(ScanValueType.Double, 0.25)]
    public void KnownValueIsFoundAlignedOnItsSize(ScanValueType type, double value)
    {
        var mem = new FakeMemory();
        var heap = mem.AddRegion(0x10000, 0x1000);
        mem.Set(heap + 0x40, type, value);
        var scan = new ScanSession(mem, "x", type);
        scan.FirstScan(value);
        var hit = Assert.Single(scan.Candidates(10));
        Assert.Equal(heap + 0x40, hit.Address);
        // Compared to 5 decimal places, since a Float stores 87.6 only approximately.
        Assert.Equal(value, hit.Value, 5);
    }

    [Fact]
    public void FloatMatchesTheWholeNumberTheGamePrints()
    {
        var mem = new FakeMemory();
        var heap = mem.AddRegion(0x10000, 0x1000);
        mem.Set(heap + 0x40, ScanValueType.Float, 74.6);
        mem.Set(heap + 0x80, ScanValueType.Float, 76.2);
        var scan = new ScanSession(mem, "x", ScanValueType.Float);
        scan.FirstScan(75);
        // 74.6, 0.4 away from 75, is kept, while 76.2, 1.2 away, is not.
        Assert.Equal(heap + 0x40, Assert.Single(scan.Candidates(10)).Address);
    }
}
