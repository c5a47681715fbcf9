/*
 * Starts the StandIn web app inside the test process on port 0, reads back the address the server
 * actually bound, and exposes it with the app's data folder. Disposing stops the app, then deletes
 * that folder.
 */
using GameTrainer.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace GameTrainer.Core.Tests;

/// <summary>The stand-in server started in-process on a free loopback port, with its data in a temporary folder.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    readonly WebApplication _app;
    public string DataDir { get; private init; } = "";
    public string Url { get; }

    StandInServer(WebApplication app, string url) { _app = app; Url = url; }

    public static async Task<StandInServer> StartAsync()
    {
        // A new GUID per server keeps the folders of concurrent tests apart.
        var dir = Path.Combine(Path.GetTempPath(), "solotweak-standin-" + Guid.NewGuid().ToString("N"));
        var app = StandIn.Build("http://127.0.0.1:0", dir);
        await app.StartAsync();
        // Port 0 lets the OS pick a free port, and the bound address comes from the server's
        // address feature. The trailing slash is trimmed so callers can append paths such as
        // "/telemetry".
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
        return new StandInServer(app, url) { DataDir = dir };
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Only IOException is swallowed, so a folder still in use does not fail the test.
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
