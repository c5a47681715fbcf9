/*
 * Tests PatchEngine against FakeMemory. Each test maps a region or module, describes one cheat
 * named "Vie" in a GameConfig, calls ResolveAll before Enable or Disable, and then checks the
 * bytes the engine wrote. Repeating operations (freeze, floor, ratchet) run on the engine's own
 * loop every PeriodMs, so those tests poll with WaitFor instead of asserting at once. The tests
 * cover pointer-chain resolution and staleness, restoring originals, one-shot writes with mirrors,
 * and background auto-resolve with its Status and CheatAutoEnabled events.
 */
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

public class PatchEngineTests
{
    const ScanValueType I32 = ScanValueType.Int32;

    /// <summary>Counts reads, so a test can wait for the engine's loop to have looked at memory.</summary>
    sealed class CountingMemory(FakeMemory m) : IMemorySource
    {
        /// <summary>
        /// Incremented atomically on every TryRead, from whichever thread reads. Tests read it with
        /// Volatile.Read to tell whether the engine's loop has read memory again; writes, regions
        /// and modules pass through uncounted.
        /// </summary>
        public int Reads;
        public int Bitness => m.Bitness;
        public bool TryRead(long address, Span<byte> buffer) { Interlocked.Increment(ref Reads); return m.TryRead(address, buffer); }
        public bool TryWrite(long address, ReadOnlySpan<byte> data) => m.TryWrite(address, data);
        public IReadOnlyList<MemoryRegion> Regions() => m.Regions();
        public IReadOnlyList<ModuleInfo> Modules() => m.Modules();
    }

    /// <summary>
    /// Maps one writable 0x1000-byte region at 0x10000 and aims the cheat at the fixed address
    /// 0x10100, which is heap + 0x100. There is no pointer chain, so resolution gives that address.
    /// A 10 ms period keeps repeated writes well inside WaitFor's 3 s limit.
    /// </summary>
    static (FakeMemory Mem, long Heap, CheatSpec Spec) Setup(string op, double value = 0)
    {
        var mem = new FakeMemory();
        mem.AddRegion(0x10000, 0x1000);
        var spec = new CheatSpec { Name = "Vie", Address = 0x10100, Write = { Operation = op, Value = value, PeriodMs = 10 } };
        return (mem, 0x10000, spec);
    }

    static GameConfig Config(params CheatSpec[] specs) => new() { Cheats = specs.ToList() };

    /// <summary>
    /// Polls every 2 ms for up to 3000 ms, then asserts once more. A condition that turns true
    /// right at the deadline still passes, and one that never does fails as a plain assertion.
    /// </summary>
    static void WaitFor(Func<bool> cond)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < 3000) Thread.Sleep(2);
        Assert.True(cond());
    }

    [Fact]
    public void ResolvesTwoLevelChainAndReportsStaleWhenBroken()
    {
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x400000, 0x1000);
        var heap = mem.AddRegion(0x10000000, 0x1000);
        // The chain reads module base + 0x10 to get heap, then heap + 0x20 to get heap + 0x100.
        // Adding the last offset 0x8 gives heap + 0x108, where 77 is stored.
        mem.SetPointer(game + 0x10, heap);
        mem.SetPointer(heap + 0x20, heap + 0x100);
        mem.Set(heap + 0x108, I32, 77);
        // The scan also keeps the address it found: a broken chain must not fall back to it.
        var spec = new CheatSpec { Name = "Vie", Address = heap + 0x108, Pointers = { new PointerChain { Module = "game.exe", BaseOffset = 0x10, Offsets = { 0x20, 0x8 } } } };
        using var eng = new PatchEngine(mem);

        Assert.Equal(heap + 0x108, eng.ResolveAll(Config(spec))["Vie"]);
        Assert.True(eng.TryRead("Vie", out var v));
        Assert.Equal(77, v);
        Assert.False(eng.IsStale("Vie"));

        // No wait follows this write, so IsStale, TryRead and Enable must each notice the zeroed
        // pointer on the call itself rather than through the background loop.
        mem.SetPointer(heap + 0x20, 0);
        Assert.True(eng.IsStale("Vie"));
        Assert.False(eng.TryRead("Vie", out _));
        Assert.False(eng.Enable("Vie"));
    }

    [Fact]
    public void FreezeRewritesUntilDisabled()
    {
        var (mem, heap, spec) = Setup("freeze", 999);
        using var eng = new PatchEngine(mem);
        eng.ResolveAll(Config(spec));
        Assert.True(eng.Enable("Vie"));
        // Enable already wrote 999, so overwriting with 5 afterwards checks that the loop keeps
        // rewriting.
        mem.Set(heap + 0x100, I32, 5);
        WaitFor(() => mem.Get(heap + 0x100, I32) == 999);

        Assert.True(eng.Disable("Vie"));
        mem.Set(heap + 0x100, I32, 5);
        // 60 ms spans several 10 ms periods, so a loop still running would have rewritten 999 by
        // now.
        Thread.Sleep(60);
        Assert.Equal(5, mem.Get(heap + 0x100, I32));
    }

    [Theory]
    [InlineData("Disable")]
    [InlineData("DisableAll")]
    [InlineData("Dispose")]
    public void RestoreOnExitWritesTheOriginalBack(string how)
    {
        var (mem, heap, spec) = Setup("freeze", 999);
        spec.Write.RestoreOnExit = true;
        // 50 is in memory before Enable, so 50 is the original that RestoreOnExit must put back.
        mem.Set(heap + 0x100, I32, 50);
        var eng = new PatchEngine(mem);
        eng.ResolveAll(Config(spec));
        Assert.True(eng.Enable("Vie"));
        // The freeze value is written inside Enable itself, with no wait.
        Assert.Equal(999, mem.Get(heap + 0x100, I32));
        if (how == "Disable") eng.Disable("Vie");
        else if (how == "DisableAll") Assert.Equal(1, eng.DisableAll());
        else eng.Dispose();
        Assert.Equal(50, mem.Get(heap + 0x100, I32));
        // In the "Dispose" case this is a second Dispose, which must not throw or undo the
        // restore.
        eng.Dispose();
    }

    [Fact]
    public void FloorOnlyLiftsValuesBelowIt()
    {
        var (mem, heap, spec) = Setup("floor", 100);
        mem.Set(heap + 0x100, I32, 150);
        using var eng = new PatchEngine(mem);
        eng.ResolveAll(Config(spec));
        Assert.True(eng.Enable("Vie"));
        // 150 is above the floor of 100, so Enable leaves it alone.
        Assert.Equal(150, mem.Get(heap + 0x100, I32));
        mem.Set(heap + 0x100, I32, 20);
        WaitFor(() => mem.Get(heap + 0x100, I32) == 100);
    }

    [Fact]
    public void RatchetNeverDropsBelowTheHighestSeen()
    {
        var (fake, heap, spec) = Setup("ratchet");
        var mem = new CountingMemory(fake);
        fake.Set(heap + 0x100, I32, 70);
        using var eng = new PatchEngine(mem);
        eng.ResolveAll(Config(spec));
        Assert.True(eng.Enable("Vie"));
        // 70 was the highest value seen at Enable, so dropping to 60 is pushed back up to 70.
        fake.Set(heap + 0x100, I32, 60);
        WaitFor(() => fake.Get(heap + 0x100, I32) == 70);

        fake.Set(heap + 0x100, I32, 80);
        // The count is taken after 80 is written, so any read counted later saw 80 in memory.
        var reads = Volatile.Read(ref mem.Reads);
        WaitFor(() => Volatile.Read(ref mem.Reads) >= reads + 3);   // a loop pass has seen 80
        fake.Set(heap + 0x100, I32, 10);
        WaitFor(() => fake.Get(heap + 0x100, I32) == 80);
    }

    [Theory]
    [InlineData("add", 105)]
    [InlineData("subtract", 95)]
    [InlineData("set", 5)]
    public void OneShotOperationsWriteMainAndMirrors(string op, double expected)
    {
        // Value and Delta are both 5. Add gives 100 + 5 = 105, subtract gives 95, and set writes
        // Value, 5.
        var (mem, heap, spec) = Setup(op, 5);
        spec.Write.Delta = 5;
        mem.Set(heap + 0x100, I32, 100);
        using var eng = new PatchEngine(mem);
        eng.ResolveAll(Config(spec));
        // heap + 0x100 is the cheat's own address, so only heap + 0x200 is counted as a mirror,
        // which gives 1.
        Assert.Equal(1, eng.AttachMirrors("Vie", [heap + 0x200, heap + 0x100]));
        Assert.True(eng.Enable("Vie"));
        Assert.Equal(expected, mem.Get(heap + 0x100, I32));
        // The mirror held 0 and still ends at 105 for "add", so the result computed from the main
        // address is copied to the mirrors rather than applied to each one's own value.
        Assert.Equal(expected, mem.Get(heap + 0x200, I32));
    }

    [Fact]
    public void AutoResolveReportsLostAndRecoveredAndAutoEnablesOnlyWhenAllowed()
    {
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x400000, 0x1000);
        var heap = mem.AddRegion(0x10000000, 0x1000);
        var spec = new CheatSpec
        {
            Name = "Vie", AutoEnable = true, Write = { Operation = "freeze", Value = 500, PeriodMs = 10 },
            Pointers = { new PointerChain { Module = "game.exe", BaseOffset = 0x10, Offsets = { 0x8 } } },
        };
        var cfg = Config(spec);
        var status = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var autoOn = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var allowed = false;
        using var eng = new PatchEngine(mem);
        eng.Status += status.Enqueue;
        eng.CheatAutoEnabled += autoOn.Enqueue;
        // The module pointer is still 0, so nothing resolves and EnableAuto has nothing to enable.
        Assert.Empty(eng.ResolveAll(cfg));
        Assert.Empty(eng.EnableAuto(cfg));
        // Resolves again every 10 ms. The delegate gates auto-enabling and is read volatilely
        // because the test flips it from this thread.
        eng.StartAutoResolve(cfg, 10, () => Volatile.Read(ref allowed));

        mem.SetPointer(game + 0x10, heap);   // the player object appears
        // The message is matched in either language, since the wording follows the current UI
        // language.
        WaitFor(() => status.Any(m => m.Contains("retrouvé") || m.Contains("recovered")));
        Thread.Sleep(40);
        Assert.Empty(autoOn);
        // Recovery was reported while the gate returned false, and 40 ms later the cheat is still
        // not enabled and heap + 8 is untouched.
        Assert.Equal(0, mem.Get(heap + 8, I32));

        Volatile.Write(ref allowed, true);
        WaitFor(() => autoOn.Contains("Vie"));
        WaitFor(() => mem.Get(heap + 8, I32) == 500);

        mem.SetPointer(game + 0x10, 0);
        WaitFor(() => status.Any(m => m.Contains("chaîne perdue") || m.Contains("chain lost")));
        Assert.True(eng.IsStale("Vie"));
    }
}
