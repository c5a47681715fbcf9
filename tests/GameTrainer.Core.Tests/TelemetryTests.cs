/*
 * Tests TelemetryClient against a StandInServer that appends each received request body as one
 * line of telemetry.jsonl. Every test also uses a TempHome, which redirects where the client keeps
 * telemetry-queue.json. That changes an environment variable, so these tests run in the "Process
 * state" collection, one at a time. Opt-out, batch contents, queueing while the endpoint is down,
 * and the coarse buckets are covered.
 */
using System.Text.Json.Nodes;

namespace GameTrainer.Core.Tests;

[Collection("Process state")]
public class TelemetryTests
{
    /// <summary>
    /// Only the id, the enabled flag and the endpoint vary. Version "1.2.3", language "en" and tier
    /// "free" are fixed, and later assertions rely on them.
    /// </summary>
    static TelemetryClient Client(string? id, bool enabled, string endpoint) =>
        new(null, id, enabled, "1.2.3", "en", "free", false, endpoint);

    static string[] Received(StandInServer server)
    {
        var file = Path.Combine(server.DataDir, "telemetry.jsonl");
        // A missing file means nothing arrived and gives an empty array.
        return File.Exists(file) ? File.ReadAllLines(file) : [];
    }

    [Theory]
    [InlineData(false, "install-id")]
    [InlineData(true, null)]
    public async Task OptedOutOrWithoutIdSendsNothing(bool enabled, string? id)
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        using var client = Client(id, enabled, server.Url + "/telemetry");
        client.Track("app_launched");
        client.FlushBlocking(2000);
        Assert.Empty(Received(server));
        // Neither a request nor a queue file on disk is allowed.
        Assert.False(File.Exists(Path.Combine(home.Dir, "telemetry-queue.json")));
    }

    [Fact]
    public async Task OptedInEventReachesEndpointWithContextAndProperties()
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        using var client = Client(null, false, server.Url + "/telemetry");
        // The client was built disabled and without an id, so these setters alone must turn
        // sending on.
        client.SetDistinctId("install-id");
        client.SetEnabled(true);
        client.UpdateContext(null, "pro");
        client.Track("scan_done", new() { ["hits"] = 3 });
        // The message carries a user path; the later DoesNotContain("bob") check requires it to be
        // scrubbed before sending.
        client.TrackException(new IOException(@"C:\Users\bob\secret.txt not found"), "catalog_share");
        client.FlushBlocking(5000);

        // Both events go in one request, so a single line holds a two-element batch in the order
        // they were tracked.
        var line = Assert.Single(Received(server));
        Assert.DoesNotContain("bob", line);
        var batch = JsonNode.Parse(line)!["batch"]!.AsArray();
        Assert.Equal(2, batch.Count);
        var e = batch[0]!;
        Assert.Equal("scan_done", (string?)e["event"]);
        Assert.Equal("install-id", (string?)e["distinct_id"]);
        Assert.Equal(3, (int?)e["properties"]!["hits"]);
        Assert.Equal("1.2.3", (string?)e["properties"]!["app_version"]);
        Assert.Equal("en", (string?)e["properties"]!["language"]);
        Assert.Equal("pro", (string?)e["properties"]!["tier"]);
        Assert.Equal("System.IO.IOException", (string?)batch[1]!["properties"]!["type"]);
        Assert.Equal("catalog_share", (string?)batch[1]!["properties"]!["context"]);
    }

    [Fact]
    public async Task EventQueuedWhileEndpointDownGoesWithNextFlush()
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        // Nothing is expected to listen on loopback port 1, so the flush fails and the event must
        // be saved to the queue file by the time the client is disposed.
        using (var offline = Client("install-id", true, "http://127.0.0.1:1/telemetry"))
        {
            offline.Track("app_launched");
            offline.FlushBlocking(3000);
        }
        Assert.True(File.Exists(Path.Combine(home.Dir, "telemetry-queue.json")));

        using var online = Client("install-id", true, server.Url + "/telemetry");
        online.Track("session_summary");
        online.FlushBlocking(5000);
        var batch = JsonNode.Parse(Assert.Single(Received(server)))!["batch"]!.AsArray();
        // The queued event is sent first, together with the new one, in a single request, and the
        // queue file is then deleted.
        Assert.Equal(["app_launched", "session_summary"], batch.Select(e => (string?)e!["event"]));
        Assert.False(File.Exists(Path.Combine(home.Dir, "telemetry-queue.json")));
    }

    [Theory]
    [InlineData(4, "lt_10s")]
    [InlineData(90.5, "1m_5m")]
    [InlineData(20000, "gt_3h")]
    public void DurationBucketsAreCoarse(double seconds, string label) => Assert.Equal(label, TelemetryClient.BucketDurationSec(seconds));

    [Fact]
    public void StatusBucketIsSnakeCase() => Assert.Equal("not_found", TelemetryClient.BucketStatus(CatalogStatus.NotFound));
}
