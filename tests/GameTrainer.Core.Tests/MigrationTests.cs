/*
 * Tests migrating profiles to a new game build, finding mirrored values and deriving neighbouring
 * fields, all on FakeMemory layouts. VersionMigrator first tries a cheat's old pointer chain and
 * otherwise rebuilds it near the scanned value. MirrorFinder seeds and refines copies of a value
 * and resolves chains that survive a restart. StructureSpy reads the fields next to a cheat and
 * derives a sibling cheat from its chain.
 */
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

public class MigrationTests
{
    /// <summary>
    /// The heap base the old profile's addresses were recorded against.
    /// </summary>
    const long Heap = 0x10000000;

    /// <summary>
    /// The chain reads the pointer at game.exe+0x10 and adds 0x20. In the old layout that gives
    /// Heap+0x100+0x20 = Heap+0x120, where 87 was scanned.
    /// </summary>
    internal static CheatSpec Health() => new()
    {
        Name = "Health", ScanValue = 87, Address = Heap + 0x120,
        Pointers = { new PointerChain { Module = "game.exe", BaseOffset = 0x10, Offsets = { 0x20 } } },
    };

    /// <summary>The old build: game.exe at 0x400000, its static at +0x10 points to the player at Heap + 0x100.</summary>
    internal static GameConfig OldProfile(params CheatSpec[] cheats) => new()
    {
        Title = "Game", ProcessName = "game", Target = new GameTarget { ExeName = "game.exe", FileVersion = "1.0" },
        Cheats = cheats.ToList(), Launches = { "old-launch" },
    };

    [Fact]
    public void ChainStillHoldingInRelocatedModuleMigrates()
    {
        // The module and heap move, but the chain's offsets still resolve, to heap+0x120. The
        // cheat counts as Migrated even though the live value 55 differs from the scanned 87. The
        // live target replaces the profile's target, and the progress callback fires.
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x7FF600000000, 0x1000);
        var heap = mem.AddRegion(0x20000000, 0x1000);
        mem.SetPointer(game + 0x10, heap + 0x100);
        mem.Set(heap + 0x120, ScanValueType.Int32, 55);
        var live = new GameTarget { ExeName = "game.exe", FileVersion = "1.1" };
        var steps = new List<double>();

        var report = VersionMigrator.Migrate(mem, OldProfile(Health()), null, live, (_, f) => steps.Add(f), CancellationToken.None);

        Assert.Equal(CheatMigrationStatus.Migrated, Assert.Single(report.Results).Status);
        Assert.True(report.AnyMigrated);
        var cfg = report.MigratedConfig!;
        Assert.Same(live, cfg.Target);
        Assert.Empty(cfg.Launches);
        Assert.Equal(heap + 0x120, cfg.Cheats[0].Address);
        Assert.NotEmpty(steps);
    }

    [Fact]
    public void BrokenChainIsRebuiltAtTheValueNearbyAndMissingTweakFails()
    {
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x400000, 0x1000);
        var heap = mem.AddRegion(Heap, 0x1000);
        // The rebuild moved the static to +0x18 and the field from +0x20 to +0x60 of the player.
        mem.SetPointer(game + 0x18, heap + 0x100);
        mem.Set(heap + 0x160, ScanValueType.Int32, 87);
        var mana = new CheatSpec { Name = "Mana", ScanValue = 4242, Address = Heap + 0x200 };
        var old = OldProfile(Health(), mana);

        // Null live target and null progress are accepted. A token that is already cancelled
        // throws OperationCanceledException.
        var report = VersionMigrator.Migrate(mem, old, null, null, null, CancellationToken.None);

        Assert.Equal(new[] { CheatMigrationStatus.Partial, CheatMigrationStatus.Failed }, report.Results.Select(r => r.Status));
        Assert.Equal(1, report.MigratedCount);
        Assert.Equal(2, report.TotalCheats);
        var health = report.MigratedConfig!.Cheats[0];
        Assert.Equal(heap + 0x160, health.Address);
        var chain = Assert.Single(health.Pointers);
        Assert.Equal(heap + 0x160, chain.Resolve(mem));
        Assert.Equal(0x18, chain.BaseOffset);
        Assert.Equal(0x10, old.Cheats[0].Pointers[0].BaseOffset);   // the old profile is left untouched
        Assert.Throws<OperationCanceledException>(() =>
            VersionMigrator.Migrate(mem, old, null, null, null, new CancellationToken(true)));
    }

    [Fact]
    public void MirrorsRefineToTheFollowerAndGetAChainThatSurvivesARestart()
    {
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x400000, 0x1000);
        var heap = mem.AddRegion(Heap, 0x2000);
        // Three addresses hold 75. The anchor is the value being mirrored and is left out of the
        // seeds, which come back in address order: other (+0x400) before hud (+0x1808).
        long anchor = heap + 0x10, hud = heap + 0x1808, other = heap + 0x400;
        foreach (var a in new[] { anchor, hud, other }) mem.Set(a, ScanValueType.Float, 75);
        // game.exe+0x40 -> ui object at heap+0x100, whose +0x8 points to the HUD block at heap+0x1800.
        mem.SetPointer(game + 0x40, heap + 0x100);
        mem.SetPointer(heap + 0x108, heap + 0x1800);

        var seeds = MirrorFinder.Seed(mem, ScanValueType.Float, 75, anchor, maxCandidates: 100);
        Assert.Equal(new[] { other, hud }, seeds.Select(h => h.Address));
        Assert.Single(MirrorFinder.Seed(mem, ScanValueType.Float, 75, anchor, maxCandidates: 1));

        // Only anchor and hud change to 60, so refining against the anchor keeps hud alone.
        mem.Set(anchor, ScanValueType.Float, 60);
        mem.Set(hud, ScanValueType.Float, 60);
        var kept = MirrorFinder.Refine(mem, seeds, 60, anchor);
        Assert.Equal(hud, Assert.Single(kept).Address);

        // The chain is game.exe+0x40, then +0x8, then +0x8. In the restarted layout, game2+0x40
        // points to heap2+0x500, heap2+0x508 points to heap2+0x900, and the final +0x8 gives
        // heap2+0x908.
        var chain = Assert.Single(MirrorFinder.ResolveChains(mem, new List<long> { hud }));
        var restarted = new FakeMemory();
        var game2 = restarted.AddModule("game.exe", 0x500000, 0x1000);
        var heap2 = restarted.AddRegion(0x30000000, 0x2000);
        restarted.SetPointer(game2 + 0x40, heap2 + 0x500);
        restarted.SetPointer(heap2 + 0x508, heap2 + 0x900);
        Assert.Equal(heap2 + 0x908, chain.Resolve(restarted));
    }

    /// <summary>
    /// A freeze counts as clamped when the live value stays off its target, and a floor when the
    /// live value sits under it. A plain set is never clamped.
    /// </summary>
    [Theory]
    [InlineData("freeze", 9999, 100, true)]   // pinned below the target
    [InlineData("freeze", 100, 100, false)]   // held
    [InlineData("freeze", 87.6, 88, false)]   // int rounding of the written target
    [InlineData("floor", 500, 120, true)]
    [InlineData("floor", 100, 250, false)]    // above a floor is free
    [InlineData("set", 100, 3, false)]        // a one-shot write isn't held
    public void ClampDetector(string op, double target, double live, bool clamped)
        => Assert.Equal(clamped, StructureSpy.DetectGameClamp(op, target, live));

    [Fact]
    public void SiblingAtANeighbourOffsetReadsThatField()
    {
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x400000, 0x1000);
        var heap = mem.AddRegion(Heap, 0x1000);
        mem.SetPointer(game + 0x10, heap + 0x100);
        mem.Set(heap + 0x120, ScanValueType.Int32, 87);
        mem.Set(heap + 0x118, ScanValueType.Int32, 13);
        var parent = Health();

        // Int32 neighbours within ±0x8 are read in 4-byte steps, skipping the field itself.
        // fields[0] is -0x8, that is heap+0x118, which holds 13.
        var fields = StructureSpy.ReadNeighbors(mem, heap + 0x120, ScanValueType.Int32, 0x8);
        Assert.Equal(new[] { "-0x8", "-0x4", "+0x4", "+0x8" }, fields.Select(f => f.OffsetHex));
        var field = fields[0];
        Assert.Equal(13, field.Value);

        // The sibling reuses the parent's chain with the last offset moved by -0x8, so 0x20
        // becomes 0x18 and resolves to heap+0x118. The parent's offset stays 0x20.
        var sib = StructureSpy.DeriveSiblingCheat(parent, heap + 0x120, field, "Penalty", new WriteSpec { Operation = "freeze" }, "F6", mem);

        Assert.Equal(heap + 0x118, sib.Pointers[0].Resolve(mem));
        Assert.Equal(0x20, parent.Pointers[0].Offsets[0]);
        Assert.Equal(heap + 0x118, sib.Address);
        Assert.Equal(13, sib.ScanValue);
        Assert.Equal(("Penalty", "F6", "freeze"), (sib.Name, sib.Hotkey, sib.Write.Operation));
    }
}

/// <summary>
/// This class uses a temporary home, so it joins the "Process state" collection, unlike
/// MigrationTests.
/// </summary>
[Collection("Process state")]
public class MigrationPersistTests
{
    [Fact]
    public void PersistMigrationSavesTheNewBuildsProfileWithTheCover()
    {
        using var home = new TempHome();
        var store = new ConfigStore();
        var oldPath = store.Add(MigrationTests.OldProfile(MigrationTests.Health()));
        // The old profile's cover is written into its folder so the test can check that it is
        // copied.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(oldPath)!, "cover.png"), new byte[] { 1, 2, 3 });
        var migrated = MigrationTests.OldProfile(MigrationTests.Health());
        migrated.Target = new GameTarget { ExeName = "game.exe", FileVersion = "1.1" };
        var report = new MigrationReport { AnyMigrated = true, MigratedCount = 1, TotalCheats = 1, MigratedConfig = migrated };

        // The migrated config is stored as a new profile next to the old one, which stays on disk.
        // The cover bytes 1, 2, 3 are copied into the new folder.
        var (cfg, path) = VersionMigrator.PersistMigration(store, report, oldPath);

        Assert.Same(migrated, cfg);
        Assert.NotEqual(oldPath, path);
        Assert.True(File.Exists(oldPath));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path)!, "cover.png")));
        Assert.Contains(store.ListAll(), e => ConfigStore.IsSameFile(e.Path, path) && e.Config.Target?.FileVersion == "1.1");
    }
}
