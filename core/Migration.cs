namespace GameTrainer.Core;

public static class VersionMigrator
{
    public static MigrationReport Migrate(GameMemory mem, GameConfig config, string? storeDir, GameTarget? target, Action<string, double>? onProgress, CancellationToken ct) => throw new NotImplementedException();
    public static (GameConfig Config, string Path) PersistMigration(ConfigStore store, MigrationReport report, string? oldPath) => throw new NotImplementedException();
}

public sealed class MigrationReport
{
    public bool AnyMigrated { get; init; }
    public int MigratedCount { get; init; }
    public int TotalCheats { get; init; }
    public IReadOnlyList<CheatMigrationResult> Results { get; init; } = Array.Empty<CheatMigrationResult>();
    public GameConfig? MigratedConfig { get; init; }
}

public sealed class CheatMigrationResult
{
    public string CheatName { get; init; } = "";
    public CheatMigrationStatus Status { get; init; }
}

public enum CheatMigrationStatus { Migrated, Partial, Failed }

public sealed class NeighborField
{
    public string OffsetHex { get; init; } = "";
    public double Value { get; init; }
}

public static class StructureSpy
{
    public static bool DetectGameClamp(string operation, double target, double live) => throw new NotImplementedException();
    public static CheatSpec DeriveSiblingCheat(CheatSpec parent, long parentAddress, NeighborField field, string name, WriteSpec write, string hotkey, IMemorySource? memory) => throw new NotImplementedException();
}

public static class MirrorFinder
{
    public static IReadOnlyList<MirrorHit> Seed(IMemorySource mem, ScanValueType type, double value, long anchorAddress, int maxCandidates) => throw new NotImplementedException();
    public static IReadOnlyList<MirrorHit> Refine(IMemorySource mem, IReadOnlyList<MirrorHit> prior, double value, long anchorAddress) => throw new NotImplementedException();
    public static List<PointerChain> ResolveChains(IMemorySource mem, IReadOnlyList<long> addresses) => throw new NotImplementedException();
}

public sealed class MirrorHit
{
    public long Address { get; init; }
}
