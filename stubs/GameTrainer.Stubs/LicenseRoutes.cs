// Stand-in (not the real service): the license routes of the local stand-in server.
namespace GameTrainer.Stubs;

public static class LicenseRoutes
{
    public static void MapLicense(this WebApplication app)
    {
    }
}
