/*
 * Drives ScanSession through the scan page's calls. These are narrowing by a watched direction and
 * by an OCR value, probing a candidate with a visible test value and restoring it, keeping a
 * candidate, automatic isolation, and the points-hunt start. Game() places Int32 values in one
 * 0x400-byte region and Scanned() first-scans for a known value, so each test begins with exactly
 * those addresses as candidates.
 */
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

/// <summary>The scan page's rules, through the calls the page makes on <see cref="ScanSession"/>.</summary>
public class ScanPageRulesTests
{
    const long Base = 0x10000;
    const ScanValueType I32 = ScanValueType.Int32;

    /// <summary>A region holding <paramref name="values"/> at Base+0x10, +0x20…; returns the memory and their addresses.</summary>
    static (FakeMemory Mem, long[] At) Game(params double[] values)
    {
        var mem = new FakeMemory();
        mem.AddRegion(Base, 0x400);
        // Value i goes to Base + 0x10 * (i + 1), so three values sit at 0x10010, 0x10020 and
        // 0x10030.
        var at = values.Select((v, i) => Base + 0x10 * (i + 1)).ToArray();
        for (int i = 0; i < values.Length; i++) mem.Set(at[i], I32, values[i]);
        return (mem, at);
    }

    static ScanSession Scanned(FakeMemory mem, double value)
    {
        var s = new ScanSession(mem, "Health", I32);
        s.FirstScan(value);
        return s;
    }

    [Fact]
    public void WatchBoxSignalThenOcrValueIsolatesTheValueToKeep()
    {
        var (mem, at) = Game(100, 100, 100);
        var s = Scanned(mem, 100);
        mem.Set(at[0], I32, 80);
        mem.Set(at[2], I32, 90);
        // Two of the three values dropped, so Down keeps at[0] and at[2] and discards at[1], which
        // stayed at 100.
        s.RefineBy(Direction.Down);
        Assert.Equal(2, s.Count);
        Assert.Null(s.Pick(null));   // two left, none chosen
        mem.Set(at[0], I32, 75);
        // A second drop to 75, read as an exact value, leaves only at[0], and Pick returns it with
        // its current value.
        s.RefineExact(75);
        Assert.Equal((at[0], 75.0), s.Pick(null));
    }

    [Fact]
    public void ProbeRemembersTheOriginalAndRestoresOnlyOnTheSameMemory()
    {
        var (mem, at) = Game(100, 100);
        var s = Scanned(mem, 100);

        Assert.True(s.Probe(at[0]));
        // Probing writes TestValue(Int32, 100), which is 50.
        Assert.Equal(50, mem.Get(at[0], I32));
        Assert.True(s.Probe(at[1]));            // moving the probe restores the first candidate
        Assert.Equal(100, mem.Get(at[0], I32));
        Assert.Equal(at[1], s.ProbedAddress);

        Assert.False(s.RestoreProbe(new FakeMemory()));   // re-attached elsewhere: forgotten, not written
        Assert.Equal(50, mem.Get(at[1], I32));
        Assert.Null(s.ProbedAddress);

        // at[1] is reset to 100 so that the next checks only concern restoring at[0].
        mem.Set(at[1], I32, 100);
        s.Probe(at[0]);
        Assert.True(s.RestoreProbe(mem));
        Assert.False(s.RestoreProbe(mem));      // twice is harmless
        Assert.Equal(100, mem.Get(at[0], I32));
    }

    [Fact]
    public void KeepingTheProbedCandidateLeavesItsTestValueAnotherIsRestored()
    {
        var (mem, at) = Game(100, 100);
        var s = Scanned(mem, 100);

        s.Probe(at[0]);
        Assert.Equal((at[0], 100.0), s.Pick(null));   // the probed one, with its original value
        s.Keep(at[0]);
        Assert.Null(s.ProbedAddress);
        Assert.Equal(50, mem.Get(at[0], I32));

        // Here at[1] is probed while at[0] is selected, so keeping at[0] must put at[1] back to
        // 100.
        mem.Set(at[0], I32, 100);
        s.Probe(at[1]);
        Assert.Equal((at[0], 100.0), s.Pick(at[0]));  // the selection wins over the probe
        s.Keep(at[0]);
        Assert.Equal(100, mem.Get(at[1], I32));
    }

    [Fact]
    public void RefineRestoresAPendingProbeFirst()
    {
        var (mem, at) = Game(100, 100);
        var s = Scanned(mem, 100);
        s.Probe(at[0]);
        // The probe is undone before comparing. Had at[0] still held 50 it would count as changed,
        // but it reads 100 again and both candidates survive.
        s.Apply(ScanFilter.Unchanged);
        Assert.Equal(2, s.Count);
        Assert.Null(s.ProbedAddress);
    }

    [Fact]
    public void TryKeepCyclesThroughTheCandidates()
    {
        var (mem, at) = Game(100, 100);
        var s = Scanned(mem, 100);
        // ProbeNext walks the candidates in address order, restores the previous one and wraps
        // from the last back to the first.
        Assert.Equal(at[0], s.ProbeNext());
        Assert.Equal(at[1], s.ProbeNext());
        Assert.Equal(100, mem.Get(at[0], I32));
        Assert.Equal(at[0], s.ProbeNext());
    }

    /// <summary>
    /// Halving gives 100 to 50 and 7 to 3. Where halving would give 0 the result moves away from it
    /// instead, so 1 becomes 2 and 0 becomes 1; a float gauge of 1 becomes 0.5.
    /// </summary>
    [Theory]
    [InlineData(ScanValueType.Int32, 100, 50)]
    [InlineData(ScanValueType.Int32, 7, 3)]
    [InlineData(ScanValueType.Int32, 1, 2)]      // never 0 health
    [InlineData(ScanValueType.Int64, 0, 1)]
    [InlineData(ScanValueType.Float, 1, 0.5)]    // a 0..1 gauge
    [InlineData(ScanValueType.Double, 0, 1)]
    public void TestValueIsVisibleInGame(ScanValueType type, double original, double expected)
        => Assert.Equal(expected, ScanSession.TestValue(type, original));

    [Fact]
    public void AutoFindsTheValueItsCopiesFollowAndGivesUpOnATie()
    {
        // The game copies the real value into a HUD copy every frame; an unrelated 100 stays put.
        var (mem, at) = Game(100, 100, 100);
        long real = at[0], hud = at[1], other = at[2];
        var s = Scanned(mem, 100);
        // The callback acts as a game frame that copies real into hud. Only probing real also
        // changes another candidate, so AutoIsolate returns real and afterwards restores every
        // value.
        Assert.Equal(real, s.AutoIsolate(() => mem.Set(hud, I32, mem.Get(real, I32))));
        Assert.Equal(new double[] { 100, 100, 100 }, at.Select(a => mem.Get(a, I32)));
        Assert.Null(s.ProbedAddress);

        // Without the copy, the real value and the unrelated one both keep their test value.
        var (mem2, _) = Game(100, 100);
        // With no copying, probing either candidate affects nothing else, so the tie gives null.
        Assert.Null(Scanned(mem2, 100).AutoIsolate(() => { }));

        // Too many candidates: nothing is written.
        var (mem3, at3) = Game(Enumerable.Repeat(100.0, ScanSession.AutoMax + 1).ToArray());
        // With AutoMax + 1 candidates AutoIsolate gives up before probing, and Assert.Fail inside
        // the callback proves the callback never ran.
        Assert.Null(Scanned(mem3, 100).AutoIsolate(() => Assert.Fail("probed")));
        Assert.All(at3, a => Assert.Equal(100, mem3.Get(a, I32)));
    }

    [Fact]
    public void AutoStoppedMidwayLeavesTheOriginals()
    {
        var (mem, at) = Game(100, 100);
        var s = Scanned(mem, 100);
        using var cts = new CancellationTokenSource();
        // Cancelling inside the first callback makes AutoIsolate throw, yet the probed value is
        // back to 100 and no probe is left pending.
        Assert.Throws<OperationCanceledException>(() => s.AutoIsolate(cts.Cancel, cts.Token));
        Assert.All(at, a => Assert.Equal(100, mem.Get(a, I32)));
        Assert.Null(s.ProbedAddress);
    }

    [Fact]
    public void PointsHuntKeepsOnlyRealPointsFromAnUnknownStart()
    {
        var (mem, at) = Game(1, 2, 5000, 10000, 20000);
        var s = ScanSession.ForPointsHunt(mem, "Health", I32);
        s.FirstScan(null);
        Assert.Equal("Health", s.Name);
        // Of 1, 2, 5000, 10000 and 20000, only the middle three remain. The range ForPointsHunt
        // applies drops 1, 20000 and the zeroed rest of the region.
        Assert.Equal(new[] { at[1], at[2], at[3] }, s.Candidates(10).Select(c => c.Address));
    }
}
