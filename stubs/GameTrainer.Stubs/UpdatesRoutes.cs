// Stand-in (not the real service): the updates routes of the local stand-in server.
namespace GameTrainer.Stubs;

public static class UpdatesRoutes
{
    public static void MapUpdates(this WebApplication app, string dataDir)
    {
    }
}
