namespace GameTrainer.Core;

public enum ProFeature { AutoWatch, AutoEnable, PointerMirror, StructureSpy, TrainerMigration, GameUpdateDetection, SmartMigration }

public sealed class LicenseStore
{
    public LicenseStore(string path) => throw new NotImplementedException();
    public event Action? Changed;
    public bool IsPro => throw new NotImplementedException();
    public LicenseStatus Status => throw new NotImplementedException();
    public bool HasAccess(ProFeature feature) => throw new NotImplementedException();
}

public sealed class LicenseStatus
{
    public LicensePayload? Payload { get; init; }
}

public sealed class LicensePayload
{
    public DateTimeOffset? UpdatesUntilUtc { get; init; }
}

public sealed class TelemetryClient : IDisposable
{
    public TelemetryClient(string? apiKey, string? distinctId, bool enabled, string appVersion, string language, string tier, bool elevated, string? endpoint) => throw new NotImplementedException();
    public void Track(string eventName, Dictionary<string, object?>? properties = null) => throw new NotImplementedException();
    public void TrackException(Exception ex, string context, bool fatal = false, bool backstageThread = false) => throw new NotImplementedException();
    public void TrackCatalogLookup(CatalogStatus status, int resultCount) => throw new NotImplementedException();
    public void TrackCatalogPreview(int selectableCount, int totalCount) => throw new NotImplementedException();
    public void TrackCatalogImport(bool exact) => throw new NotImplementedException();
    public void TrackCatalogShare() => throw new NotImplementedException();
    public void TrackCatalogShareRefused(string? reason) => throw new NotImplementedException();
    public void UpdateContext(string? language, string? tier) => throw new NotImplementedException();
    public void SetDistinctId(string? distinctId) => throw new NotImplementedException();
    public void SetEnabled(bool enabled) => throw new NotImplementedException();
    public void FlushBlocking(int timeoutMs) => throw new NotImplementedException();
    public static string BucketDurationSec(double seconds) => throw new NotImplementedException();
    public static string BucketStatus(CatalogStatus status) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

public sealed class ReleaseInfo
{
    public string Version { get; init; } = "";
    public string? NotesEn { get; init; }
    public string? NotesFr { get; init; }
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
}

public enum UpdateCoverage { Free, Covered, NeedsRenewal }

public static class AppUpdate
{
    public static Task<ReleaseInfo?> FetchLatestAsync(HttpClient http, string? manifestSource) => throw new NotImplementedException();
    public static bool IsNewer(string candidate, string current) => throw new NotImplementedException();
    public static UpdateCoverage Coverage(ReleaseInfo release, DateTimeOffset? updatesUntilUtc) => throw new NotImplementedException();
    public static bool VerifySha256(string path, string expectedSha256) => throw new NotImplementedException();
}

public static class AuthenticodeGuard
{
    public static bool VerifyFile(string path, string expectedPublisher) => throw new NotImplementedException();
}
