// Stand-in (not the real service): the telemetry collector of the local stand-in.
namespace GameTrainer.Stubs;

public static class TelemetryRoutes
{
    static readonly Lock Gate = new();

    /// <summary>POST /telemetry appends each received batch, one JSON body per line, to <c>{dataDir}/telemetry.jsonl</c>.</summary>
    public static void MapTelemetry(this WebApplication app, string dataDir)
    {
        app.MapPost("/telemetry", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            var body = (await reader.ReadToEndAsync()).ReplaceLineEndings(" ");
            lock (Gate) File.AppendAllText(Path.Combine(dataDir, "telemetry.jsonl"), body + "\n");
            return Results.Ok();
        });
    }
}
