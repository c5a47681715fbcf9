using System.Globalization;
using System.Text.Json;

namespace GameTrainer.Core;

/// <summary>What the library says about a lookup's answer, and the listing it offers to preview.</summary>
public sealed class CommunityLookupSummary
{
    /// <summary>The best listing is one of the same build first, then the best works-minus-broken votes.</summary>
    public static CommunityLookupSummary From(IReadOnlyList<CatalogListing>? listings)
    {
        var usable = listings?.Where(l => l.Tweaks > 0).ToList() ?? new();
        var best = usable.OrderByDescending(l => l.ExactBuild).ThenByDescending(l => l.Works - l.Broken).FirstOrDefault();
        if (best is null)
            return new() { Text = Loc.Pick("Aucun profil partagé pour ce jeu.", "No shared profile for this game.") };
        var build = best.ExactBuild ? Loc.Pick("même version du jeu", "same game build") : Loc.Pick("autre version du jeu", "other game build");
        return new()
        {
            Best = best,
            Text = Loc.Pick(
                $"{usable.Count} profil(s) partagé(s) pour ce jeu. Le meilleur : « {best.Title} », {best.Tweaks} réglage(s), {best.Works} ✓ / {best.Broken} ✗, {build}.",
                $"{usable.Count} shared profile(s) for this game. Best: \"{best.Title}\", {best.Tweaks} tweak(s), {best.Works} ✓ / {best.Broken} ✗, {build}."),
        };
    }
    public CatalogListing? Best { get; private init; }
    public string Text { get; private init; } = "";
}

public static class CommunityImport
{
    /// <summary>Checks a fetched entry against the live game. The trainer handed on is sanitized again (nothing
    /// machine-bound from the server is kept) and carries the entry id as its provenance.</summary>
    public static CommunityImportDecision Decide(GameTarget? live, string? verifiedStoreGameId, CatalogEntry fetched, bool antiCheatActive)
    {
        var trainer = fetched.Trainer is { } shared ? ShareEligibility.Sanitize(shared) : null;
        if (trainer is not { Target: { } target, Cheats.Count: > 0 } || !CatalogKeys.IsCatalogId(fetched.Id))
            return new() { Verdict = CommunityImportVerdict.Invalid, Reason = "trainer_invalid" };
        if (antiCheatActive)
            return new() { Verdict = CommunityImportVerdict.AntiCheatBlocked, Reason = "anti_cheat" };
        if (live is null)
            return new() { Verdict = CommunityImportVerdict.Invalid, Reason = "game_unknown" };
        if (!SameGame(target, live, verifiedStoreGameId))
            return new() { Verdict = CommunityImportVerdict.WrongGame, Reason = "wrong_game" };
        trainer.CatalogId = fetched.Id;
        return new()
        {
            CanProceed = true,
            Verdict = target.CompareTo(live).Count == 0 ? CommunityImportVerdict.AddressCurrent : CommunityImportVerdict.NeedsMigration,
            Trainer = trainer,
        };
    }

    /// <summary>Same game: the store ids agree when both are known, else the executable names do.</summary>
    static bool SameGame(GameTarget shared, GameTarget live, string? verifiedStoreGameId)
        => !string.IsNullOrEmpty(verifiedStoreGameId) && !string.IsNullOrEmpty(shared.StoreGameId)
            ? shared.StoreGameId == verifiedStoreGameId
            : string.Equals(shared.ExeName, live.ExeName, StringComparison.OrdinalIgnoreCase);
}

public sealed class CommunityImportDecision
{
    public bool CanProceed { get; init; }
    public CommunityImportVerdict Verdict { get; init; }
    public string? Reason { get; init; }
    public GameConfig? Trainer { get; init; }
}

public enum CommunityImportVerdict { AddressCurrent, NeedsMigration, WrongGame, AntiCheatBlocked, Invalid }

/// <summary>The dry run of a trainer against live memory: each tweak resolved and read, nothing written.</summary>
public static class CommunityPreview
{
    public static CommunityPreviewResult Resolve(GameMemory mem, GameConfig trainer, bool antiCheatActive)
        => Resolve((IMemorySource)mem, trainer, antiCheatActive);

    internal static CommunityPreviewResult Resolve(IMemorySource mem, GameConfig trainer, bool antiCheatActive)
    {
        var cheats = trainer.Cheats.Select(c =>
        {
            if (antiCheatActive) return Row(c, null, CommunityPreviewIssue.Blocked);
            var value = Read(mem, c);
            return Row(c, value, value is null ? CommunityPreviewIssue.Unresolved : CommunityPreviewIssue.None);
        }).ToList();
        return new() { Cheats = cheats, SelectableCount = cheats.Count(c => c.Selectable), IsBlocked = antiCheatActive };
    }

    /// <summary>Tweaks already in the profile the import goes into are listed but not selectable.</summary>
    public static CommunityPreviewResult MarkExisting(CommunityPreviewResult result, GameConfig? existing)
    {
        if (existing is null) return result;
        var names = existing.Cheats.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cheats = result.Cheats.Select(c => c.Selectable && names.Contains(c.Name)
            ? new CommunityPreviewCheat { Name = c.Name, Operation = c.Operation, Value = c.Value, Issue = CommunityPreviewIssue.Existing }
            : c).ToList();
        return new() { Cheats = cheats, SelectableCount = cheats.Count(c => c.Selectable), IsBlocked = result.IsBlocked };
    }

    /// <summary>The current value where the tweak resolves.</summary>
    static double? Read(IMemorySource mem, CheatSpec c)
        => c.Resolve(mem) is { } a && mem.TryReadValue(a, c.Type, out var v) ? v : null;

    static CommunityPreviewCheat Row(CheatSpec c, double? value, CommunityPreviewIssue issue) => new()
    {
        Name = c.Name, Operation = c.Write.Operation, Value = value, Issue = issue, Selectable = issue == CommunityPreviewIssue.None,
    };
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

/// <summary>Why a previewed tweak can't be imported (each value has a <c>Prev.Issue.*</c> text).</summary>
public enum CommunityPreviewIssue { None, Unresolved, Blocked, Existing }

public sealed class CommunityImportResult
{
    public string Path { get; init; } = "";
    public GameConfig Config { get; init; } = new();
    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Skipped { get; init; } = Array.Empty<string>();
}

/// <summary>Where a profile came from in the catalog, and what its votes and outcome reports say.</summary>
public static class CommunityProvenance
{
    /// <summary>The catalog entry to vote on: the one the profile was imported from, unless this install published it.</summary>
    public static string? VoteEntry(GameConfig? config, List<string> publishedCatalogIds)
        => config?.CatalogId is { Length: > 0 } id && (publishedCatalogIds is null || !publishedCatalogIds.Contains(id)) ? id : null;

    /// <summary>For a profile imported from <paramref name="catalogId"/>: resolved when any tweak counts as resolved,
    /// plausible when the launch is (<see cref="ShareEligibility.IsLaunchPlausible"/>). Both false for another entry.</summary>
    public static (bool Resolved, bool Plausible) Outcome(GameConfig config, string catalogId, Func<string, bool> isResolved, Func<string, bool> isLive)
        => config.CatalogId != catalogId ? (false, false)
            : (config.Cheats.Any(c => isResolved(c.Name)), ShareEligibility.IsLaunchPlausible(config, isLive));

    /// <summary>Adds a published id; true when the list changed.</summary>
    public static bool RememberPublished(List<string> publishedCatalogIds, string id)
    {
        if (!CatalogKeys.IsCatalogId(id) || publishedCatalogIds.Contains(id)) return false;
        publishedCatalogIds.Add(id);
        return true;
    }
}

/// <summary>Whether a profile may be shared, and the sanitized copy that is: no paths, no absolute addresses, no
/// personal settings (hotkeys, pins, auto-enable), no launch proof or provenance.</summary>
public static class ShareEligibility
{
    /// <summary>How many launch keys a profile keeps.</summary>
    const int MaxLaunches = 10;

    static readonly JsonSerializerOptions PreviewOptions = new(CatalogClient.Wire) { WriteIndented = true };

    public static string LaunchKey(int pid, DateTime startTime)
        => string.Create(CultureInfo.InvariantCulture, $"{pid}:{startTime.ToUniversalTime().Ticks}");

    public static ShareEligibilityResult Evaluate(GameConfig? config, bool antiCheatActive)
    {
        string? reason = config is null ? "no_trainer"
            : antiCheatActive ? "anti_cheat"
            : config.Target is null ? "no_target"
            : config.Cheats.Count == 0 ? "no_tweaks"
            : null;
        if (reason is not null) return new() { Reason = reason };
        var preview = Sanitize(config!);
        if (preview.Cheats.Count == 0) return new() { Reason = "no_pointer_chain" };
        if (config!.Launches is not { Count: > 0 }) return new() { Reason = "no_launch" };
        return new() { CanShare = true, Preview = preview, PreviewJson = JsonSerializer.Serialize(preview, PreviewOptions) };
    }

    /// <summary>A launch is plausible when at least one tweak, and at least half of them, are live.</summary>
    public static bool IsLaunchPlausible(GameConfig config, Func<string, bool> isLive)
    {
        int live = config.Cheats.Count(c => isLive(c.Name));
        return live > 0 && live * 2 >= config.Cheats.Count;
    }

    /// <summary>Keeps a plausible launch as proof the profile works (the newest few); true when the profile changed.</summary>
    public static bool RecordLaunch(GameConfig config, string launchKey, bool plausible)
    {
        config.Launches ??= new();
        if (!plausible || string.IsNullOrEmpty(launchKey) || config.Launches.Contains(launchKey)) return false;
        config.Launches.Add(launchKey);
        if (config.Launches.Count > MaxLaunches) config.Launches.RemoveRange(0, config.Launches.Count - MaxLaunches);
        return true;
    }

    /// <summary>The shareable copy: tweaks keep name, write, scan value, type and module-relative chains; tweaks without
    /// such a chain are left out. Idempotent.</summary>
    internal static GameConfig Sanitize(GameConfig c) => new()
    {
        Title = LastSegment(c.Title),
        Game = LastSegment(c.Game),
        ProcessName = LastSegment(c.ProcessName),
        Target = c.Target is { } t
            ? new GameTarget { ExeName = LastSegment(t.ExeName), FileVersion = t.FileVersion, FileSize = t.FileSize, Sha256 = t.Sha256, StoreGameId = t.StoreGameId }
            : null,
        // A fetched trainer is untrusted JSON: absent lists and objects are taken as empty.
        Cheats = (c.Cheats ?? new()).OfType<CheatSpec>().Select(s => new CheatSpec
        {
            Name = LastSegment(s.Name),
            Write = s.Write is { } w
                ? new WriteSpec { Operation = w.Operation ?? "set", Value = w.Value, Delta = w.Delta, PeriodMs = w.PeriodMs, RestoreOnExit = w.RestoreOnExit }
                : new WriteSpec(),
            ScanValue = s.ScanValue,
            Type = s.Type,
            Pointers = Chains(s.Pointers),
            MirrorPointers = Chains(s.MirrorPointers),
        }).Where(s => s.Pointers.Count > 0).ToList(),
    };

    static List<PointerChain> Chains(List<PointerChain>? chains) => (chains ?? new())
        .Where(p => !string.IsNullOrEmpty(p?.Module))
        .Select(p => new PointerChain { Module = LastSegment(p.Module), BaseOffset = p.BaseOffset, Offsets = new(p.Offsets ?? new()) })
        .ToList();

    /// <summary>The last segment of path-like text (a backslash, a leading slash, a drive); other text as is.</summary>
    static string LastSegment(string? text)
    {
        text ??= "";
        bool pathLike = text.Contains('\\') || text.StartsWith('/') || text.Length > 2 && text[1] == ':' && text[2] == '/';
        return pathLike ? text[(text.LastIndexOfAny(['\\', '/']) + 1)..] : text;
    }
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
    /// <summary>The lines the share dialog shows above the JSON: what is sent and what never is.</summary>
    public static IReadOnlyList<string> Describe(ShareEligibilityResult eligible)
    {
        if (!eligible.CanShare || eligible.Preview is not { } p)
            return new[] { CatalogMessages.ShareRefusal(eligible.Reason) };
        var build = p.Target is { } t ? (t.ExeName + " " + t.FileVersion).Trim() : "";
        var names = string.Join(", ", p.Cheats.Select(c => c.Name));
        return new[]
        {
            Loc.Pick($"Profil : {p.Title} ({build})", $"Profile: {p.Title} ({build})"),
            Loc.Pick($"{p.Cheats.Count} réglage(s) partagé(s) : {names}", $"{p.Cheats.Count} tweak(s) shared: {names}"),
            Loc.Pick("Envoyé : noms, opérations, valeurs, chaînes de pointeurs relatives aux modules, version du jeu.",
                "Sent: names, operations, values, module-relative pointer chains, game build."),
            Loc.Pick("Jamais envoyé : chemins, adresses fixes, raccourcis, réglages personnels, lancements.",
                "Never sent: paths, fixed addresses, hotkeys, personal settings, launches."),
            Loc.Pick("Signé par la clé anonyme de cette installation.", "Signed with this install's anonymous key."),
        };
    }
}
