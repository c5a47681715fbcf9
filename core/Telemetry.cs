using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameTrainer.Core;

/// <summary>Opt-in anonymous usage events. Nothing is sent unless enabled with a distinct id and an endpoint. Events
/// carry the context (version, language, tier, elevated) and go in JSON batches; a batch that fails stays in a small
/// queue file in the home and goes with the next one.</summary>
public sealed class TelemetryClient : IDisposable
{
    const int MaxQueued = 200;
    const int MaxLabel = 64;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    readonly string? _apiKey;
    readonly string? _endpoint;
    readonly string _appVersion;
    readonly bool _elevated;
    readonly Lock _gate = new();
    readonly SemaphoreSlim _sending = new(1, 1);
    readonly Timer _timer;
    readonly List<JsonObject> _pending = new();
    string? _distinctId;
    bool _enabled;
    string _language;
    string _tier;

    public TelemetryClient(string? apiKey, string? distinctId, bool enabled, string appVersion, string language, string tier, bool elevated, string? endpoint)
    {
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey;
        _distinctId = string.IsNullOrWhiteSpace(distinctId) ? null : distinctId;
        _enabled = enabled;
        _appVersion = appVersion;
        _language = language;
        _tier = tier;
        _elevated = elevated;
        _endpoint = string.IsNullOrWhiteSpace(endpoint) ? null : endpoint;
        // Periodic background send, so a long session doesn't wait for the exit flush.
        _timer = new Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    static string QueuePath => Path.Combine(AppPaths.Home, "telemetry-queue.json");

    public void Track(string eventName, Dictionary<string, object?>? properties = null)
    {
        lock (_gate)
        {
            if (!_enabled || _distinctId is null || _endpoint is null) return;
            var props = new JsonObject
            {
                ["app_version"] = _appVersion,
                ["language"] = _language,
                ["tier"] = _tier,
                ["elevated"] = _elevated,
            };
            if (properties != null)
                foreach (var (k, v) in properties)
                    props[k] = v is null ? null : JsonSerializer.SerializeToNode(v, v.GetType());
            _pending.Add(new JsonObject
            {
                ["event"] = eventName,
                ["distinct_id"] = _distinctId,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
                ["properties"] = props,
            });
        }
    }

    /// <summary>Reports the exception's type and the caller's short context only: never its message, stack or paths.</summary>
    public void TrackException(Exception ex, string context, bool fatal = false, bool backstageThread = false) =>
        Track("exception", new()
        {
            ["type"] = ex.GetType().FullName,
            ["context"] = Short(context),
            ["fatal"] = fatal,
            ["background_thread"] = backstageThread,
        });

    public void TrackCatalogLookup(CatalogStatus status, int resultCount) =>
        Track("catalog_lookup", new() { ["status"] = BucketStatus(status), ["result_count"] = resultCount });

    public void TrackCatalogPreview(int selectableCount, int totalCount) =>
        Track("catalog_preview", new() { ["selectable_count"] = selectableCount, ["total_count"] = totalCount });

    public void TrackCatalogImport(bool exact) => Track("catalog_import", new() { ["exact"] = exact });

    public void TrackCatalogShare() => Track("catalog_share");

    public void TrackCatalogShareRefused(string? reason) =>
        Track("catalog_share_refused", new() { ["reason"] = Short(reason ?? "unknown") });

    /// <summary>A null argument keeps the current value.</summary>
    public void UpdateContext(string? language, string? tier)
    {
        lock (_gate)
        {
            if (language != null) _language = language;
            if (tier != null) _tier = tier;
        }
    }

    public void SetDistinctId(string? distinctId)
    {
        lock (_gate) _distinctId = string.IsNullOrWhiteSpace(distinctId) ? null : distinctId;
    }

    /// <summary>Opting out drops what is waiting, in memory and in the queue file.</summary>
    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            _enabled = enabled;
            if (enabled) return;
            _pending.Clear();
            try { File.Delete(QueuePath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Queues what is waiting to the file, then tries to send it, waiting at most <paramref name="timeoutMs"/>.</summary>
    public void FlushBlocking(int timeoutMs)
    {
        Persist();
        try { Task.Run(FlushAsync).Wait(Math.Max(0, timeoutMs)); }
        catch (AggregateException) { /* the batch stays queued */ }
    }

    internal async Task FlushAsync()
    {
        Persist();
        await _sending.WaitAsync().ConfigureAwait(false);
        try
        {
            JsonArray batch;
            lock (_gate)
            {
                if (!_enabled || _endpoint is null) return;
                batch = ReadQueue();
            }
            if (batch.Count == 0) return;
            var body = new JsonObject { ["batch"] = batch };
            if (_apiKey != null) body["api_key"] = _apiKey;
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(_endpoint, content).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return;
            lock (_gate)
            {
                // Only Persist appends, at the end: drop the sent head.
                var queue = ReadQueue();
                var rest = new JsonArray(queue.Skip(batch.Count).Select(n => n?.DeepClone()).ToArray());
                WriteQueue(rest);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { /* stays queued */ }
        finally { _sending.Release(); }
    }

    /// <summary>Moves the pending events to the end of the queue file, keeping the newest <see cref="MaxQueued"/>.</summary>
    void Persist()
    {
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            try
            {
                var queue = ReadQueue();
                foreach (var e in _pending) queue.Add(e.DeepClone());
                while (queue.Count > MaxQueued) queue.RemoveAt(0);
                WriteQueue(queue);
                _pending.Clear();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* kept in memory */ }
        }
    }

    static JsonArray ReadQueue()
    {
        try { return JsonNode.Parse(File.ReadAllText(QueuePath)) as JsonArray ?? new JsonArray(); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException) { return new JsonArray(); }
    }

    static void WriteQueue(JsonArray queue)
    {
        if (queue.Count == 0) File.Delete(QueuePath);
        else AtomicFile.WriteAllText(QueuePath, queue.ToJsonString());
    }

    static string Short(string text) => text.Length <= MaxLabel ? text : text[..MaxLabel];

    /// <summary>A coarse duration label.</summary>
    public static string BucketDurationSec(double seconds) => seconds switch
    {
        < 10 => "lt_10s",
        < 60 => "10s_1m",
        < 300 => "1m_5m",
        < 900 => "5m_15m",
        < 3600 => "15m_1h",
        < 10800 => "1h_3h",
        _ when double.IsNaN(seconds) => "lt_10s",
        _ => "gt_3h",
    };

    /// <summary>The status as a snake_case label, e.g. <c>not_found</c>.</summary>
    public static string BucketStatus(CatalogStatus status)
    {
        var name = status.ToString();
        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    /// <summary>Stops the periodic send and keeps what is still waiting in the queue file.</summary>
    public void Dispose()
    {
        _timer.Dispose();
        Persist();
    }
}
