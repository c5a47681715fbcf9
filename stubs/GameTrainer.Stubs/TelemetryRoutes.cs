// Stand-in (not the real service): the telemetry routes of the local stand-in server.
namespace GameTrainer.Stubs;

public static class TelemetryRoutes
{
    public static void MapTelemetry(this WebApplication app, string dataDir)
    {
    }
}
