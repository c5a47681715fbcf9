using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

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
    /// <summary>The built-in catalog service (a placeholder until the real service has an address).</summary>
    public const string Default = "https://catalog.example/api/v1";

    /// <summary>The override wins; the built-in default applies only to the default home; otherwise no catalog (null).</summary>
    public static string? Resolve(string? environmentOverride, bool isCustomHome)
        => !string.IsNullOrWhiteSpace(environmentOverride) ? environmentOverride.Trim() : isCustomHome ? null : Default;
}

/// <summary>User-facing text for catalog failures and share refusals, keyed by the reason codes of the client,
/// the server and <see cref="ShareEligibility"/>.</summary>
public static class CatalogMessages
{
    public static string Describe(CatalogStatus status, string? reason) => reason switch
    {
        "opt_in_required" => Loc.Pick("catalogue communautaire non activé", "community catalog not enabled"),
        "consent_missing" => Loc.Pick("consentement manquant", "consent missing"),
        "anti_cheat" => Loc.Pick("anti-triche actif : le catalogue est coupé", "anti-cheat active: the catalog is off"),
        "wrong_game" => Loc.Pick("ce profil est pour un autre jeu", "this profile is for another game"),
        "game_unknown" => Loc.Pick("jeu non identifié", "game not identified"),
        "timeout" => Loc.Pick("le serveur ne répond pas", "the server did not answer"),
        "unreachable" => Loc.Pick("serveur injoignable", "server unreachable"),
        "bad_response" => Loc.Pick("réponse du serveur illisible", "unreadable server answer"),
        "bad_signature" => Loc.Pick("signature refusée", "signature refused"),
        "trainer_invalid" => Loc.Pick("profil invalide", "invalid profile"),
        "own_trainer" => Loc.Pick("vous ne pouvez pas voter pour votre propre profil", "you can't vote on your own profile"),
        "outcome_invalid" => Loc.Pick("rapport invalide", "invalid report"),
        "reward_unavailable" => Loc.Pick("aucune récompense disponible", "no reward available"),
        _ => status switch
        {
            CatalogStatus.Ok => "OK",
            CatalogStatus.NotConfigured => Loc.Pick("catalogue non configuré", "catalog not configured"),
            CatalogStatus.NotFound => Loc.Pick("introuvable", "not found") + (reason is null ? "" : $" ({reason})"),
            _ => Loc.Pick("refusé par le serveur", "refused by the server") + (reason is null ? "" : $" ({reason})"),
        },
    };

    public static string ShareRefusal(string? reason) => reason switch
    {
        "no_trainer" => Loc.Pick("aucun profil chargé", "no profile loaded"),
        "anti_cheat" => Loc.Pick("anti-triche détecté : partage impossible", "anti-cheat detected: sharing is off"),
        "no_target" => Loc.Pick("le profil n'est lié à aucune version du jeu", "the profile isn't tied to a game build"),
        "no_tweaks" => Loc.Pick("le profil n'a aucun réglage", "the profile has no tweaks"),
        "no_pointer_chain" => Loc.Pick("aucun réglage n'a de chaîne de pointeurs (adresses fixes non partageables)", "no tweak has a pointer chain (fixed addresses can't be shared)"),
        "no_launch" => Loc.Pick("pas encore vu fonctionner sur un lancement du jeu", "not yet seen working on a game launch"),
        "trainer_invalid" => Loc.Pick("profil invalide", "invalid profile"),
        _ => Loc.Pick("partage impossible", "sharing not possible") + (reason is null ? "" : $" ({reason})"),
    };
}

/// <summary>One shared profile found for a game.</summary>
public sealed class CatalogListing
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public int Tweaks { get; init; }
    public int Works { get; init; }
    public int Broken { get; init; }
    /// <summary>True when it was shared from the same executable build as the one asked about.</summary>
    public bool ExactBuild { get; init; }
}

/// <summary>
/// The community catalog over JSON/HTTP, relative to the endpoint:
/// <c>POST trainers</c> (signed trainer → <c>{id}</c>), <c>GET trainers?exe&amp;store&amp;sha256</c> (→ <c>{listings}</c>),
/// <c>GET trainers/{id}?exe&amp;store&amp;sha256</c> (→ entry, or 422 <c>wrong_game</c>), <c>POST trainers/{id}/outcomes</c>
/// (signed outcome → <c>{ok}</c>), <c>POST rewards/claim</c> (signed claim → <c>{reward}</c>). Errors answer <c>{reason}</c>.
/// Every request first checks the consent gates and sends nothing when they refuse; failures come back as results.
/// </summary>
public sealed class CatalogClient : IDisposable
{
    internal static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    readonly ICatalogEnvironment _env;
    readonly HttpClient _http;

    public CatalogClient(ICatalogEnvironment environment, string endpoint)
    {
        // https only, except a loopback http endpoint (the local stand-in).
        if (!Uri.TryCreate((endpoint ?? "").Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            || uri.Query.Length > 0 || uri.UserInfo.Length > 0)
            throw new ArgumentException("Invalid catalog endpoint.", nameof(endpoint));
        _env = environment;
        _http = new HttpClient { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(10) };
    }

    public Task<CatalogResult<string>> ClaimRewardAsync(RewardClaim claim)
        => SendAsync(HttpMethod.Post, "rewards/claim", claim, CatalogTrigger.Manual,
            r => r.TryGetProperty("reward", out var v) ? v.GetString() : null, CancellationToken.None);

    public Task<CatalogResult<CatalogEntry>> GetForGameAsync(string id, GameTarget? live, string? verifiedStoreGameId, CancellationToken ct)
        => SendAsync(HttpMethod.Get, "trainers/" + Uri.EscapeDataString(id) + GameQuery(live, verifiedStoreGameId), null, CatalogTrigger.Manual,
            r => r.Deserialize<CatalogEntry>(Wire) is { Trainer: not null } e && e.Id == id ? e : null, ct);

    public Task<CatalogResult<IReadOnlyList<CatalogListing>>> LookupAsync(GameTarget? target, string? verifiedStoreGameId, CatalogTrigger trigger, CancellationToken ct)
    {
        if (target is null && verifiedStoreGameId is null)
            return Task.FromResult(Gate<IReadOnlyList<CatalogListing>>(trigger) ?? CatalogResult<IReadOnlyList<CatalogListing>>.Fail(CatalogStatus.NotFound, "game_unknown"));
        return SendAsync<IReadOnlyList<CatalogListing>>(HttpMethod.Get, "trainers" + GameQuery(target, verifiedStoreGameId), null, trigger,
            r => r.TryGetProperty("listings", out var l) && l.Deserialize<List<CatalogListing>>(Wire) is { } list
                ? list.Where(x => CatalogKeys.IsCatalogId(x.Id)).ToList() : null, ct);
    }

    public async Task<CatalogResult<bool>> SendActionAsync(SignedCatalogAction action, CatalogTrigger trigger)
    {
        var r = await SendAsync(HttpMethod.Post, "trainers/" + Uri.EscapeDataString(action.CatalogId) + "/outcomes", action, trigger,
            e => e.TryGetProperty("ok", out var v) && v.ValueKind == JsonValueKind.True ? "ok" : null, CancellationToken.None).ConfigureAwait(false);
        return r.IsOk ? new CatalogResult<bool> { IsOk = true, Value = true, Status = CatalogStatus.Ok }
            : CatalogResult<bool>.Fail(r.Status, r.Reason ?? "");
    }

    public Task<CatalogResult<string>> PublishAsync(SharedTrainer trainer)
        => SendAsync(HttpMethod.Post, "trainers", trainer, CatalogTrigger.Manual,
            r => r.TryGetProperty("id", out var v) && v.GetString() is { } id && CatalogKeys.IsCatalogId(id) ? id : null, CancellationToken.None);

    public void Dispose() => _http.Dispose();

    /// <summary>The consent refusal for a request, or null when it may be sent. Background reports also need telemetry consent.</summary>
    CatalogResult<T>? Gate<T>(CatalogTrigger trigger)
    {
        if (!_env.CatalogOptIn) return CatalogResult<T>.Fail(CatalogStatus.NotConfigured, "opt_in_required");
        if (trigger == CatalogTrigger.Background && !_env.TelemetryConsent) return CatalogResult<T>.Fail(CatalogStatus.NotConfigured, "consent_missing");
        if (_env.AntiCheatActive) return CatalogResult<T>.Fail(CatalogStatus.ValidationFailed, "anti_cheat");
        return null;
    }

    static string GameQuery(GameTarget? target, string? store)
    {
        var q = new List<string>();
        if (target is not null)
        {
            q.Add("exe=" + Uri.EscapeDataString(target.ExeName));
            if (target.Sha256 is { } sha) q.Add("sha256=" + Uri.EscapeDataString(sha));
        }
        if (store is not null) q.Add("store=" + Uri.EscapeDataString(store));
        return q.Count == 0 ? "" : "?" + string.Join('&', q);
    }

    async Task<CatalogResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CatalogTrigger trigger,
        Func<JsonElement, T?> read, CancellationToken ct) where T : class
    {
        if (Gate<T>(trigger) is { } refused) return refused;
        try
        {
            using var req = new HttpRequestMessage(method, path);
            if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Wire);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var code = (int)resp.StatusCode;
                var reason = ServerReason(text) ?? (resp.StatusCode == HttpStatusCode.NotFound ? "not_found" : "http_" + code);
                return CatalogResult<T>.Fail(code is 400 or 401 or 403 or 409 or 422 ? CatalogStatus.ValidationFailed : CatalogStatus.NotFound, reason);
            }
            using var doc = JsonDocument.Parse(text);
            return read(doc.RootElement) is { } value
                ? new CatalogResult<T> { IsOk = true, Value = value, Status = CatalogStatus.Ok }
                : CatalogResult<T>.Fail(CatalogStatus.ValidationFailed, "bad_response");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return CatalogResult<T>.Fail(CatalogStatus.NotFound, "timeout"); }
        catch (Exception ex) when (ex is HttpRequestException or ObjectDisposedException) { return CatalogResult<T>.Fail(CatalogStatus.NotFound, "unreachable"); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            return CatalogResult<T>.Fail(CatalogStatus.ValidationFailed, "bad_response");
        }
    }

    static string? ServerReason(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("reason", out var r)
                && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>A shared profile as the catalog returns it by id.</summary>
public sealed class CatalogEntry
{
    public string Id { get; init; } = "";
    public GameConfig? Trainer { get; init; }
    public int Works { get; init; }
    public int Broken { get; init; }
}

/// <summary>A payload signed by the install's key: the canonical JSON text, the public key (SubjectPublicKeyInfo,
/// base64) and the ECDSA P-256/SHA-256 signature of the payload's UTF-8 bytes (base64).</summary>
public abstract class SignedPayload
{
    public string Payload { get; init; } = "";
    public string PublicKey { get; init; } = "";
    public string Signature { get; init; } = "";
}

public sealed class RewardClaim : SignedPayload { }

public sealed class SignedCatalogAction : SignedPayload
{
    /// <summary>The entry the action is about (also inside the signed payload); picks the route.</summary>
    [JsonIgnore] public string CatalogId { get; init; } = "";
}

public sealed class SharedTrainer : SignedPayload { }

public sealed record CatalogOutcomeReport(bool Resolved, bool Plausible, string DurationBucket, bool ExplicitVote);

/// <summary>This install's anonymous ECDSA P-256 key pair, kept as a PKCS#8 PEM file in the home and created on
/// first use. It signs what the install sends to the catalog; it identifies the install only.</summary>
public sealed class InstallIdentity : IDisposable
{
    internal const string FileName = "install-key.pem";

    readonly ECDsa _key;
    readonly string _publicKey;
    bool _disposed;

    InstallIdentity(ECDsa key)
    {
        _key = key;
        _publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Loads the key from <paramref name="directory"/> (the home when null), or creates and saves one when
    /// there is none or it is unreadable. False when the file can't be read or written.</summary>
    public static bool TryLoadOrCreate(string? directory, [NotNullWhen(true)] out InstallIdentity? identity)
    {
        identity = null;
        ECDsa? key = null;
        try
        {
            var path = Path.Combine(directory ?? AppPaths.Home, FileName);
            if (File.Exists(path))
            {
                key = ECDsa.Create();
                try
                {
                    key.ImportFromPem(File.ReadAllText(path));
                    if (key.KeySize != 256) throw new CryptographicException("not a P-256 key");
                }
                catch (Exception ex) when (ex is ArgumentException or CryptographicException)
                {
                    key.Dispose();
                    key = null;
                }
            }
            if (key is null)
            {
                key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                AtomicFile.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
            }
            identity = new InstallIdentity(key);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            key?.Dispose();
            return false;
        }
    }

    public RewardClaim SignClaim(DateTimeOffset now)
    {
        var (payload, signature) = Sign(new ClaimPayload("claim", now));
        return new RewardClaim { Payload = payload, PublicKey = _publicKey, Signature = signature };
    }

    /// <summary>Throws ArgumentException for an id that isn't a catalog id, FormatException for an empty duration bucket.</summary>
    public SignedCatalogAction SignOutcome(string catalogId, CatalogOutcomeReport report, DateTimeOffset now)
    {
        if (!CatalogKeys.IsCatalogId(catalogId)) throw new ArgumentException("Not a catalog id.", nameof(catalogId));
        if (string.IsNullOrWhiteSpace(report.DurationBucket)) throw new FormatException("outcome_invalid");
        var (payload, signature) = Sign(new OutcomePayload("outcome", now, catalogId, report.Resolved, report.Plausible, report.DurationBucket, report.ExplicitVote));
        return new SignedCatalogAction { Payload = payload, PublicKey = _publicKey, Signature = signature, CatalogId = catalogId };
    }

    /// <summary>Signs a sanitized profile; FormatException when it isn't one (it would change by sanitizing, or has no
    /// target or tweaks).</summary>
    public SharedTrainer SignTrainer(GameConfig sanitized, DateTimeOffset now)
    {
        var clean = ShareEligibility.Sanitize(sanitized);
        if (clean.Target is null || clean.Cheats.Count == 0
            || JsonSerializer.Serialize(clean, CatalogClient.Wire) != JsonSerializer.Serialize(sanitized, CatalogClient.Wire))
            throw new FormatException("trainer_invalid");
        var (payload, signature) = Sign(new TrainerPayload("trainer", now, clean));
        return new SharedTrainer { Payload = payload, PublicKey = _publicKey, Signature = signature };
    }

    public void Dispose()
    {
        lock (_key)
        {
            _disposed = true;
            _key.Dispose();
        }
    }

    /// <summary>The payload's canonical JSON (compact, fixed member order) and its signature, base64.</summary>
    (string Payload, string Signature) Sign(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, payload.GetType(), CatalogClient.Wire);
        byte[] signature;
        lock (_key)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            signature = _key.SignData(bytes, HashAlgorithmName.SHA256);
        }
        return (Encoding.UTF8.GetString(bytes), Convert.ToBase64String(signature));
    }

    sealed record ClaimPayload(string Kind, DateTimeOffset SignedAt);
    sealed record TrainerPayload(string Kind, DateTimeOffset SignedAt, GameConfig Trainer);
    sealed record OutcomePayload(string Kind, DateTimeOffset SignedAt, string CatalogId, bool Resolved, bool Plausible, string DurationBucket, bool ExplicitVote);
}
