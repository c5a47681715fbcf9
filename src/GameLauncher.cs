using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Lance un jeu en arrière-plan pour s'y attacher, sans fenêtre de choix manuel.</summary>
public static class GameLauncher
{
    /// <summary>
    /// These two fields describe the single pending launch watch. CancelPending clears both, and a
    /// new launch replaces both.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static string? _pendingExe;

    /// <summary>Arrête une surveillance précédemment lancée (ex: choix d'un autre processus entre-temps).</summary>
    public static void CancelPending()
    {
        // Cancel comes before Dispose so the delays waiting on the token wake with
        // OperationCanceledException. Any exception here is swallowed, because the fields must
        // still be reset.
        try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
        _cts = null;
        _pendingExe = null;
    }

    /// <summary>Process dont le nom (sans extension) est déjà en cours — sans lever d'exception sur les processus système inaccessibles.</summary>
    public static Process? FindRunning(string exeOrProcessName)
    {
        var name = Path.GetFileNameWithoutExtension(exeOrProcessName);
        // A blank or extension-only name matches nothing. Unreadable names come back as null and
        // never match either.
        if (string.IsNullOrWhiteSpace(name)) return null;
        Process? match = null;
        // Every Process except the first match is disposed here. The caller owns the returned one.
        // If several processes share the name, the first one enumerated wins.
        foreach (var p in Process.GetProcesses())
        {
            if (match is null && string.Equals(SafeName(p), name, StringComparison.OrdinalIgnoreCase))
                match = p;
            else
                p.Dispose();
        }
        return match;
    }

    /// <summary>Libellé télémétrie d'un échec d'AttachAndRouteAsync : access_denied, exited ou other.</summary>
    internal static string ClassifyAttachFailure(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "access_denied",
        Win32Exception w when w.NativeErrorCode == 5 => "access_denied",
        ArgumentException => "exited",
        InvalidOperationException io when io.Message.Contains("exit", StringComparison.OrdinalIgnoreCase) => "exited",
        _ => "other",
    };

    /// <summary>S'attache à un processus trouvé, puis route : profil obligatoire le cas échéant, ou exploration libre.</summary>
    public static async Task AttachAndRouteAsync(MainWindow w, Process proc, ConfigStore.Entry? explicitTrainer = null)
    {
        // Attaching always ends any launch watch, including the one that called this.
        // LaunchOrAttachAsync relies on that.
        CancelPending();
        try
        {
            ProcessFinder.TryEnableDebugPrivilege();
            var antiCheat = ProcessFinder.DetectAntiCheat(proc);
            w.Ctx.Attach(proc);
            w.Ctx.AntiCheatWarnings = antiCheat;
            if (antiCheat.Count > 0)
                w.Ctx.Telemetry.Track("anticheat_detected", new Dictionary<string, object?> { ["count"] = antiCheat.Count });
            w.PageScan.ResetScan();
            // Bitness is multiplied to give bits, so a Bitness of 8 shows "64 bits".
            w.SetSubTitle($"· {proc.ProcessName} (pid {proc.Id} · {w.Ctx.Memory!.Bitness * 8} bits)");

            // LiveGame.Capture lit le .exe du jeu : fait hors du thread UI. Si l'attach change
            // entre-temps, le résultat est abandonné.
            var mem = w.Ctx.Memory;
            var store = w.Ctx.Store;   // capturé au même instant que mem: un changement de game root
                                     // en cours de tâche ne doit pas mélanger un exe/root avec l'autre.
            var (live, matches) = await Task.Run(() =>
            {
                var l = LiveGame.Capture(proc);
                return (l, store.Find(l));
            });
            if (!ReferenceEquals(w.Ctx.Memory, mem) || !w.IsLoaded) return;   // attach a changé ou fenêtre fermée : résultat obsolète

            ConfigStore.Entry? chosen = null;
            // The explicit trainer wins only if it can load on the captured game. Otherwise the
            // first store match is used, or null when there is none.
            if (explicitTrainer != null && ConfigStore.CanLoadOn(explicitTrainer, live))
                chosen = explicitTrainer;
            else
                chosen = matches.FirstOrDefault();

            // A true result from the headless pass ends routing before any profile is applied.
            if (chosen != null && w.PageProcess.AfterAttach(trainerFound: true)) return;

            if (chosen != null)
            {
                var e = chosen;
                w.Ctx.Config = e.Config;
                w.Ctx.ConfigPath = e.Path;
                // This is also true when a store match is the very same object as explicitTrainer.
                w.Ctx.ConfigChosenExplicitly = ReferenceEquals(e, explicitTrainer);
                w.Ctx.Telemetry.Track("profile_loaded", new Dictionary<string, object?>
                {
                    ["origin"] = "card",
                    ["version_match"] = e.VersionMatch,
                    ["tweak_count"] = e.Config.Cheats.Count,
                });
                // The second argument is true only when no anti-cheat was found.
                w.Status(antiCheat.Count > 0
                    ? Loc.Pick($"⚠ Anti-cheat ({string.Join(", ", antiCheat)}) : profil « {e.Config.Title} » chargé",
                               $"⚠ Anti-cheat ({string.Join(", ", antiCheat)}): profile \"{e.Config.Title}\" loaded")
                    : Loc.Pick($"Attaché : profil « {e.Config.Title} » prêt",
                               $"Attached: profile \"{e.Config.Title}\" ready"), antiCheat.Count == 0);
                w.GoTo(2);
            }
            else
            {
                w.Status(antiCheat.Count > 0
                    ? Loc.Pick("⚠ Anti-cheat détecté : " + string.Join(", ", antiCheat), "⚠ Anti-cheat detected: " + string.Join(", ", antiCheat))
                    : Loc.Pick("Attaché à " + proc.ProcessName, "Attached to " + proc.ProcessName), antiCheat.Count == 0);
                w.PageProcess.AfterAttach(trainerFound: false);
            }
        }
        catch (Exception ex)
        {
            // If the context already holds this process, it keeps ownership. Otherwise it is
            // disposed here.
            if (!ReferenceEquals(w.Ctx.Process, proc)) { try { proc.Dispose(); } catch { } }
            w.Ctx.Telemetry.Track("attach_failed", new Dictionary<string, object?>
            {
                ["reason"] = ClassifyAttachFailure(ex),
                ["method"] = "card",
            });
            w.Status("✗ " + ex.Message, false);
        }
    }

    /// <summary>
    /// Lit Exe / ProcessName / Arguments / WorkingDir depuis le DiscoveredGame, lance le jeu s'il ne tourne pas
    /// encore, puis s'y attache dès que son processus apparaît (120 s max).
    /// <paramref name="explicitTrainer"/> a priorité : son ProcessName sert quand le jeu n'a pas d'exécutable connu,
    /// et il est chargé s'il convient au jeu détecté.
    /// </summary>
    public static async Task LaunchOrAttachAsync(MainWindow w, GameDiscovery.DiscoveredGame game, ConfigStore.Entry? explicitTrainer = null)
    {
        // The name comes from the game's exe, else from the trainer's ProcessName. Null means the
        // game can be launched but not polled for.
        var exeName = game.ExePath != null ? Path.GetFileNameWithoutExtension(game.ExePath) : explicitTrainer is { } t ? Path.GetFileNameWithoutExtension(t.Config.ProcessName) : null;

        // déjà en cours d'exécution → attache directe
        if (exeName != null)
        {
            var running = FindRunning(exeName);
            if (running != null) { await AttachAndRouteAsync(w, running, explicitTrainer); return; }
        }

        // En cours pour cet exe ⇒ ne pas empiler : changer d'avis entre-temps annule d'abord via CancelPending.
        if (exeName != null && _cts != null && string.Equals(_pendingExe, exeName, StringComparison.OrdinalIgnoreCase))
        { w.Status(Loc.Pick($"Lancement de {exeName} déjà en cours…", $"Launching {exeName} already in progress…"), false); return; }
        // Any watch for another exe is stopped before this one is registered.
        CancelPending();
        var cts = _cts = new CancellationTokenSource();
        _pendingExe = exeName;
        var ct = cts.Token;
        // The handle returned by Process.Start is released at once. Detection always goes by
        // process name, never by this handle.
        try
        {
            // 1) Lancer le jeu
            if (game.Source == "Steam" && game.AppId is int appId && appId > 0)
                using (Process.Start(new ProcessStartInfo($"steam://rungameid/{appId}") { UseShellExecute = true })) { }
            else if (game.ExePath is string exe1 && IsSafeExecutable(exe1))
                using (Process.Start(new ProcessStartInfo(exe1)
                {
                    Arguments = game.Arguments ?? "",
                    UseShellExecute = true,
                    WorkingDirectory = !string.IsNullOrWhiteSpace(game.WorkingDir) && Directory.Exists(game.WorkingDir)
                        ? game.WorkingDir!
                        : Path.GetDirectoryName(exe1) ?? "",
                })) { }
            else { w.Status(Loc.Pick($"✗ « {game.Name} » : exécutable introuvable. Lance le jeu puis choisis son processus.", $"✗ \"{game.Name}\": executable not found. Launch the game then select its process."), false); CancelPending(); return; }
        }
        catch (Exception ex)
        {
            w.Status(Loc.Pick("✗ lancement : " + ex.Message, "✗ launch failed: " + ex.Message), false);
            CancelPending();
            return;
        }

        // There is no name to poll for, so the user must pick the process.
        if (exeName == null)
        {
            w.Status(Loc.Pick($"« {game.Name} » lancé : sélectionne son processus dès qu'il apparaît", $"\"{game.Name}\" launched: select its process as soon as it appears"), false);
            CancelPending();
            return;
        }

        // 2) Attente auto (120s max)
        w.Status(Loc.Pick($"Lancement de « {GameNaming.Prettify(game.Name)} » : attache automatique dès détection de {exeName}…", $"Launching \"{GameNaming.Prettify(game.Name)}\": auto-attaching once {exeName} starts…"), false);
        // UTC keeps the 120 s window unaffected by local clock changes.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        try
        {
            // Each round waits 1 s, plus 600 ms when a match is found but has already exited.
            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                var proc = FindRunning(exeName);
                if (proc != null)
                {
                    // stabilisation : le jeu charge encore ses fichiers d'abord
                    try { await Task.Delay(600, ct); }
                    catch { try { proc.Dispose(); } catch { } throw; }   // pas d'attache sur une cible périmée
                    // Access denied on HasExited counts as still running. A failed attach then
                    // ends in AttachAndRouteAsync's catch.
                    if (!SafeHasExited(proc))
                    {
                        await AttachAndRouteAsync(w, proc, explicitTrainer); // annule déjà la surveillance avant de router
                        return;
                    }
                    // The process exited during the pause, so polling resumes.
                    proc.Dispose();
                }
                await Task.Delay(1000, ct);
            }
        }
        catch (OperationCanceledException) { return; } // annulé : changement d'avis / navigation, ne pas écraser le statut suivant
        finally { if (ReferenceEquals(_cts, cts)) _pendingExe = null; }
        // Timeout réel (hors annulation).
        if (!ct.IsCancellationRequested)
            w.Status(Loc.Pick($"✗ « {game.Name} » : {exeName} non détecté après 120 s (utilise le sélecteur en haut à droite)", $"✗ \"{game.Name}\": {exeName} not detected after 120 s (use the dropdown in the top right)"), false);
    }

    /// <summary>
    /// Only a fully qualified path ending in .exe that exists is started. Relative paths fall
    /// through to the "not found" status.
    /// </summary>
    private static bool IsSafeExecutable(string path) =>
        Path.IsPathFullyQualified(path) && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    // Un process système peut très bien lever Access Denied sur ProcessName/HasExited (PID 4,
    // AggregatorHost…) : ces lectures sont donc protégées.
    private static string? SafeName(Process p)
    {
        try { return p.ProcessName; }
        catch { return null; }
    }

    private static bool SafeHasExited(Process p)
    {
        try { return p.HasExited; }
        catch { return false; }   // accès refusé : traiter comme "pas encore exité"
    }
}
