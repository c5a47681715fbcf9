// Stand-in (not the real service): the licence server of the local stand-in; it refuses every key.
namespace GameTrainer.Stubs;

public static class LicenseRoutes
{
    /// <summary>POST /license/validate answers <c>{"valid": false}</c> for any key: the stand-in grants nothing.</summary>
    public static void MapLicense(this WebApplication app)
    {
        app.MapPost("/license/validate", () => Results.Json(new { valid = false, reason = "unknown_key" }));
    }
}
