// Stand-in (not the real service): the update file host of the local stand-in.
namespace GameTrainer.Stubs;

public static class UpdatesRoutes
{
    /// <summary>GET /updates/{file} serves the files placed in <c>{dataDir}/updates</c> (a manifest, an installer).</summary>
    public static void MapUpdates(this WebApplication app, string dataDir)
    {
        var folder = Path.Combine(dataDir, "updates");
        app.MapGet("/updates/{file}", (string file) =>
        {
            var path = Path.Combine(folder, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
    }
}
