using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameTrainer.Core;

public enum ProFeature { AutoWatch, AutoEnable, PointerMirror, StructureSpy, TrainerMigration, GameUpdateDetection, SmartMigration }

/// <summary>The Pro licence: the user's key kept in <c>license.json</c>, and the tier the licence server gives for it.
/// The file only holds the key; the tier comes from the server's answer (checked in the background at start and on
/// activation), so nothing in the file alone makes Pro.</summary>
public sealed class LicenseStore
{
    const string EndpointVariable = "JALRITIA_LICENSE_ENDPOINT";
    const string DefaultEndpoint = "https://license.example/api/v1";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    readonly string _path;
    readonly string? _endpoint;
    LicenseStatus _status = new();

    public LicenseStore(string path)
    {
        _path = path;
        _endpoint = ResolveEndpoint(Environment.GetEnvironmentVariable(EndpointVariable), AppPaths.IsCustomHomeOverride);
        var key = ReadKey(path);
        var initial = _status;
        StartupCheck = key is null ? Task.CompletedTask : Task.Run(async () =>
        {
            // An activation in the dialog meanwhile is newer than this answer for the stored key.
            var answer = await CheckAsync(key).ConfigureAwait(false);
            if (Interlocked.CompareExchange(ref _status, answer, initial) == initial) Changed?.Invoke();
        });
    }

    /// <summary>Raised on a worker thread once the server answered for the stored or activated key.</summary>
    public event Action? Changed;

    /// <summary>The background check of the stored key started by the constructor.</summary>
    internal Task StartupCheck { get; }

    public bool IsPro => Volatile.Read(ref _status).IsPro;
    public LicenseStatus Status => Volatile.Read(ref _status);
    public bool HasAccess(ProFeature feature) => IsPro;

    /// <summary>Asks the licence server about <paramref name="key"/>; a key it accepts is kept in <c>license.json</c>.
    /// Returns true when the tier became Pro.</summary>
    public async Task<bool> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return false;
        var status = await CheckAsync(key).ConfigureAwait(false);
        if (!status.IsPro) return false;
        AtomicFile.WriteAllText(_path, new JsonObject { ["key"] = key }.ToJsonString());
        Volatile.Write(ref _status, status);
        Changed?.Invoke();
        return true;
    }

    /// <summary>The override wins; the built-in server applies only without a custom home.</summary>
    internal static string? ResolveEndpoint(string? overrideValue, bool customHome) =>
        !string.IsNullOrWhiteSpace(overrideValue) ? overrideValue.Trim().TrimEnd('/') : customHome ? null : DefaultEndpoint;

    static string? ReadKey(string path)
    {
        try
        {
            var key = JsonNode.Parse(File.ReadAllText(path))?["key"]?.GetValue<string>()?.Trim();
            return string.IsNullOrEmpty(key) ? null : key;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>POSTs the key to <c>{endpoint}/validate</c>; only a success answer with <c>"valid": true</c> from the
    /// built-in licence server gives Pro. No server, a refusal, any failure, or an overridden server (a local stand-in,
    /// a test: it can only refuse) gives the free tier.</summary>
    async Task<LicenseStatus> CheckAsync(string key)
    {
        if (_endpoint is null) return new LicenseStatus();
        bool canGrant = _endpoint == DefaultEndpoint;
        try
        {
            using var resp = await Http.PostAsJsonAsync(_endpoint + "/validate", new { key }).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new LicenseStatus();
            var answer = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!canGrant || answer?["valid"]?.GetValue<bool>() != true) return new LicenseStatus();
            var until = answer["updatesUntilUtc"]?.GetValue<DateTimeOffset>();
            return new LicenseStatus { IsPro = true, Payload = new LicensePayload { UpdatesUntilUtc = until } };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or FormatException)
        {
            return new LicenseStatus();
        }
    }
}

/// <summary>The tier as last answered by the licence server.</summary>
public sealed class LicenseStatus
{
    public bool IsPro { get; init; }
    public LicensePayload? Payload { get; init; }
}

/// <summary>What the licence server granted with the key.</summary>
public sealed class LicensePayload
{
    public DateTimeOffset? UpdatesUntilUtc { get; init; }
}
