namespace GameTrainer.Core;

public sealed class CommunityLookupSummary
{
    public static CommunityLookupSummary From(IReadOnlyList<CatalogListing>? listings) => throw new NotImplementedException();
    public CatalogListing? Best { get; private init; }
    public string Text { get; private init; } = "";
}

public static class CommunityImport
{
    public static CommunityImportDecision Decide(GameTarget? live, string? verifiedStoreGameId, CatalogEntry fetched, bool antiCheatActive) => throw new NotImplementedException();
}

public sealed class CommunityImportDecision
{
    public bool CanProceed { get; init; }
    public CommunityImportVerdict Verdict { get; init; }
    public string? Reason { get; init; }
    public GameConfig? Trainer { get; init; }
}

public enum CommunityImportVerdict { AddressCurrent, NeedsMigration, WrongGame, AntiCheatBlocked, Invalid }

public static class CommunityPreview
{
    public static CommunityPreviewResult Resolve(GameMemory mem, GameConfig trainer, bool antiCheatActive) => throw new NotImplementedException();
    public static CommunityPreviewResult MarkExisting(CommunityPreviewResult result, GameConfig? existing) => throw new NotImplementedException();
}

public sealed class CommunityPreviewResult
{
    public IReadOnlyList<CommunityPreviewCheat> Cheats { get; init; } = Array.Empty<CommunityPreviewCheat>();
    public int SelectableCount { get; init; }
    public bool IsBlocked { get; init; }
}

public sealed class CommunityPreviewCheat
{
    public string Name { get; init; } = "";
    public string Operation { get; init; } = "";
    public double? Value { get; init; }
    public CommunityPreviewIssue Issue { get; init; }
    public bool Selectable { get; init; }
}

public enum CommunityPreviewIssue { None, Unresolved, Blocked }

public sealed class CommunityImportResult
{
    public string Path { get; init; } = "";
    public GameConfig Config { get; init; } = new();
    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Skipped { get; init; } = Array.Empty<string>();
}

public static class CommunityProvenance
{
    public static string? VoteEntry(GameConfig? config, List<string> publishedCatalogIds) => throw new NotImplementedException();
    public static (bool Resolved, bool Plausible) Outcome(GameConfig config, string catalogId, Func<string, bool> isResolved, Func<string, bool> isLive) => throw new NotImplementedException();
    public static bool RememberPublished(List<string> publishedCatalogIds, string id) => throw new NotImplementedException();
}

public static class ShareEligibility
{
    public static string LaunchKey(int pid, DateTime startTime) => throw new NotImplementedException();
    public static ShareEligibilityResult Evaluate(GameConfig? config, bool antiCheatActive) => throw new NotImplementedException();
    public static bool IsLaunchPlausible(GameConfig config, Func<string, bool> isLive) => throw new NotImplementedException();
    public static bool RecordLaunch(GameConfig config, string launchKey, bool plausible) => throw new NotImplementedException();
}

public sealed class ShareEligibilityResult
{
    public bool CanShare { get; init; }
    public string? Reason { get; init; }
    public GameConfig? Preview { get; init; }
    public string? PreviewJson { get; init; }
}

public static class CommunityShareSummary
{
    public static IReadOnlyList<string> Describe(ShareEligibilityResult eligible) => throw new NotImplementedException();
}
