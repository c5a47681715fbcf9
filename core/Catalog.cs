using System.Diagnostics.CodeAnalysis;

namespace GameTrainer.Core;

public enum CatalogStatus { Ok, NotConfigured, NotFound, ValidationFailed }

public enum CatalogTrigger { Auto, Manual, Vote, Background }

public sealed class CatalogResult<T>
{
    public bool IsOk { get; init; }
    public T? Value { get; init; }
    public CatalogStatus Status { get; init; }
    public string? Reason { get; init; }
    public static CatalogResult<T> Fail(CatalogStatus status, string reason) => new() { Status = status, Reason = reason };
}

/// <summary>The consent gates every catalog request checks first.</summary>
public interface ICatalogEnvironment
{
    bool CatalogOptIn { get; }
    bool TelemetryConsent { get; }
    bool AntiCheatActive { get; }
}

public static class CatalogEndpoint
{
    public static string? Resolve(string? environmentOverride, bool isCustomHome) => throw new NotImplementedException();
}

public static class CatalogMessages
{
    public static string Describe(CatalogStatus status, string? reason) => throw new NotImplementedException();
    public static string ShareRefusal(string? reason) => throw new NotImplementedException();
}

public sealed class CatalogListing
{
    public string Id { get; init; } = "";
}

public sealed class CatalogClient : IDisposable
{
    public CatalogClient(ICatalogEnvironment environment, string endpoint) => throw new NotImplementedException();
    public Task<CatalogResult<string>> ClaimRewardAsync(RewardClaim claim) => throw new NotImplementedException();
    public Task<CatalogResult<CatalogEntry>> GetForGameAsync(string id, GameTarget? live, string? verifiedStoreGameId, CancellationToken ct) => throw new NotImplementedException();
    public Task<CatalogResult<IReadOnlyList<CatalogListing>>> LookupAsync(GameTarget? target, string? verifiedStoreGameId, CatalogTrigger trigger, CancellationToken ct) => throw new NotImplementedException();
    public Task<CatalogResult<bool>> SendActionAsync(SignedCatalogAction action, CatalogTrigger trigger) => throw new NotImplementedException();
    public Task<CatalogResult<string>> PublishAsync(SharedTrainer trainer) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

public sealed class CatalogEntry { }
public sealed class RewardClaim { }
public sealed class SignedCatalogAction { }
public sealed class SharedTrainer { }

public sealed record CatalogOutcomeReport(bool Resolved, bool Plausible, string DurationBucket, bool ExplicitVote);

public sealed class InstallIdentity : IDisposable
{
    public static bool TryLoadOrCreate(string? directory, [NotNullWhen(true)] out InstallIdentity? identity) => throw new NotImplementedException();
    public RewardClaim SignClaim(DateTimeOffset now) => throw new NotImplementedException();
    public SignedCatalogAction SignOutcome(string catalogId, CatalogOutcomeReport report, DateTimeOffset now) => throw new NotImplementedException();
    public SharedTrainer SignTrainer(GameConfig sanitized, DateTimeOffset now) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
