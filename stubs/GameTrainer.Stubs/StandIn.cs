// Stand-in server (not the real services): builds the loopback web app that serves the catalog,
// licence, telemetry and update routes. Tests start it in-process on a free port.
namespace GameTrainer.Stubs;

public static class StandIn
{
    /// <summary>Builds the stand-in listening on <paramref name="url"/>, keeping its files under <paramref name="dataDir"/>.</summary>
    public static WebApplication Build(string url, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapCatalog(dataDir);
        app.MapLicense();
        app.MapTelemetry(dataDir);
        app.MapUpdates(dataDir);
        return app;
    }
}
