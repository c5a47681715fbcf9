using System;
using System.ComponentModel;
using System.Diagnostics;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>App-only bridge from the trainer layer to the shared <see cref="LiveGame"/>, which owns the capture
/// pipeline. Identity reads go through <see cref="Capture"/>, and the launch key through <see cref="LaunchKey"/>.</summary>
internal static class CommunityLive
{
    /// <summary>The trainer layer's capture point: shared <see cref="LiveGame.Capture"/> identity plus the
    /// verified storefront game ID.</summary>
    public static (GameTarget? Target, string? VerifiedStoreGameId) Capture(Process proc)
    {
        var live = LiveGame.Capture(proc);
        return (live.Target, live.VerifiedStoreGameId);
    }

    /// <summary>The shared launch key of the process, or null if there is no process or it is already gone.</summary>
    public static string? LaunchKey(Process? proc)
    {
        // StartTime throws once the process is gone or can't be queried, and that yields null.
        // Pairing it with the pid separates a reused pid from the original launch.
        try { return proc is null ? null : ShareEligibility.LaunchKey(proc.Id, proc.StartTime); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { return null; }
    }
}
