/*
 * Runs the page shown while a saved profile is attached to a running game. OnEnter creates a
 * PatchEngine over the attached memory, resolves every tweak, may auto-enable some, and fills the
 * CheatRow list that CheatList binds to. A 500 ms DispatcherTimer then calls RefreshValues. Each
 * tick reads live values, detects when the game exits or restarts, drives the clamp banner and
 * coach card, and records a plausible launch for the community catalog. User actions (toggle, mode
 * change, rename, hotkey capture, delete, mirror hunt, nearby-value siblings, migration) update
 * the row, the engine and the shared context, then save the profile. OnLeave must run before the
 * engine is disposed or replaced. Async paths check again after each await that the engine, config
 * or visibility is still current, and drop stale results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

public partial class RunPage : UserControl
{
    /// <summary>
    /// Each tick calls RefreshValues; the handler is attached in Init. OnEnter starts the timer,
    /// and OnLeave and the start of a migration stop it, so live values refresh twice a second only
    /// while a session is active.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Holds one row per cheat of the current config, in config order, and is the ItemsSource of
    /// CheatList. Rows must be added or removed here, then the default collection view refreshed,
    /// for pinned grouping and sorting to follow.
    /// </summary>
    private readonly List<CheatRow> _rows = [];
    /// <summary>
    /// Assigned once by Init. Only RefreshAlertBanner, RefreshLocale and SyncLicenseUi check it for
    /// null; every other member assumes Init has already run.
    /// </summary>
    private MainWindow _w = null!;
    /// <summary>
    /// RefreshValues sets it the first time the attached process reports exit, and OnEnter clears
    /// it. While it is true, a tick only polls for a restarted game. Migration, re-attach and
    /// sibling creation all consult it before acting.
    /// </summary>
    private bool _processExited;
    private bool _reattaching;                  // anti double-clic « Re-attacher »
    /// <summary>
    /// Only UpdateClampBanner assigns it, on every tick. The banner's Align and Neighbors buttons
    /// act on whichever row it holds at the moment of the click.
    /// </summary>
    private CheatRow? _clampedRow;              // R5 : dernier réglage signalé « jeu-clampé » (bannière)
    /// <summary>
    /// Stores a name rather than a row, so the dismissal survives the row rebuild in OnEnter.
    /// Nothing here resets it, so that tweak's banner stays hidden for the lifetime of this page
    /// instance.
    /// </summary>
    private string? _dismissedClampName;        // R5 : réglage que l'utilisateur a masqué via « Ignorer »
    /// <summary>
    /// RecordLaunchIfSettled gives up after this many milliseconds since SyncCommunityCard stamped
    /// _communityEnterTicks. At the 500 ms tick rate, 60 000 ms is about 120 refreshes.
    /// </summary>
    private const long LaunchProofWindowMs = 60_000;
    /// <summary>
    /// Becomes true once the launch check has either succeeded or timed out, so
    /// RecordLaunchIfSettled stops doing work for this page entry.
    /// </summary>
    private bool _launchChecked;
    /// <summary>
    /// Latches to true the first time CommunityProvenance reports the entry plausible. It is later
    /// sent as the plausible flag of the automatic outcome report.
    /// </summary>
    private bool _entryPlausible;
    /// <summary>
    /// The catalog entry this profile came from, or null when there is nothing to vote on. Null
    /// hides the vote bar and suppresses both explicit votes and automatic outcome reports.
    /// </summary>
    private string? _voteEntry;
    /// <summary>
    /// Set after a successful explicit vote. It blocks further votes and the automatic outcome
    /// normally sent when the page is left.
    /// </summary>
    private bool _communityVoted;
    /// <summary>
    /// Environment.TickCount64 at the last SyncCommunityCard. It is the base for both the 60 s
    /// launch window and the usage duration reported to the catalog.
    /// </summary>
    private long _communityEnterTicks;
    /// <summary>
    /// Kept so RefreshCommunityLocale can re-translate whichever vote text is showing, either the
    /// prompt or the thanks.
    /// </summary>
    private string _voteTextKey = "Run.VoteText";
    /// <summary>
    /// Keys have the form "launch|entry". Once a key is present, SendAutomaticOutcome will not
    /// report that entry again for the same game launch, however many times the page is re-entered.
    /// </summary>
    private readonly HashSet<string> _outcomeSentFor = new(StringComparer.Ordinal);

    public RunPage() => InitializeComponent();

    /// <summary>
    /// Must run once, before any OnEnter. The tick handler is subscribed here rather than in
    /// OnEnter so that repeated entries never stack several subscriptions.
    /// </summary>
    public void Init(MainWindow w)
    {
        _w = w;
        _timer.Tick += (_, _) => RefreshValues();
    }

    /// <summary>
    /// Rebuilds the whole session for the current config: header texts, banners, community card, a
    /// fresh engine with resolution and auto-enable, rows, list grouping and the hotkey table, then
    /// starts the timer. It requires Ctx.Config, Ctx.ConfigPath and Ctx.Memory to be set. Re-attach
    /// and every migration outcome call it again to recreate the engine.
    /// </summary>
    public void OnEnter()
    {
        var cfg = _w.Ctx.Config!;
        // Reset before the banner refresh below, so that re-entering after a re-attach shows build
        // or anti-cheat warnings instead of the exit banner.
        _processExited = false;
        Title.Text = cfg.Title;
        VerTxt.Text = ConfigStore.VersionTag(cfg.Target);
        Sub.Text = $"{cfg.Cheats.Count} {Loc.Pick("réglage(s)", "tweak(s)")}"; ExeTxt.Text = cfg.ProcessName;
        // The cover is looked up as cover.png beside the profile file, so ConfigPath must be
        // non-null by the time OnEnter runs.
        var coverPath = Path.Combine(Path.GetDirectoryName(_w.Ctx.ConfigPath!)!, "cover.png");
        CoverImg.Source = CoverService.LoadOrTile(coverPath, cfg.Title);

        // R11 : bannière d'alerte anti-cheat / build ≠
        RefreshAlertBanner();

        if (AlertMigrateBtn is not null)
        {
            // The label depends on the licence: full smart migration or a preview only.
            // SyncLicenseUi applies the same choice when the licence or locale changes.
            AlertMigrateBtn.Content = _w.Ctx.License.HasAccess(ProFeature.SmartMigration)
                ? Loc.T("Proc.MigrateBtn")
                : Loc.T("Proc.MigratePreviewBtn");
        }

        SyncCoachVisibility();
        SyncCommunityCard();

        // The previous engine is disposed before its replacement is created. Each handler below
        // captures its own engine instance and compares it with Ctx.Engine, so late events from a
        // disposed or replaced engine are ignored.
        _w.Ctx.Engine?.Dispose();
        var eng = new PatchEngine(_w.Ctx.Memory!);
        _w.Ctx.Engine = eng;
        // Engine events are marshalled to the dispatcher with BeginInvoke before touching UI or
        // rows. Messages are matched on French and English keywords, ignoring case. A message
        // containing "recovered" gets an On toast, one containing "chain lost" a Warn toast, and
        // anything else goes only to the status bar.
        eng.Status += m => Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(_w.Ctx.Engine, eng)) return;   // sessions périmées : ignoré
            _w.Status(m);
            // D9 : toasts en jeu pour les événements discrets (chaîne retrouvée, chaîne perdue)
            if (m.Contains("retrouvé", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("recovered", StringComparison.OrdinalIgnoreCase))
                ToastOverlay.Show(m, ToastOverlay.Kind.On);
            else if (m.Contains("chaîne perdue", StringComparison.OrdinalIgnoreCase) ||
                     m.Contains("chain lost", StringComparison.OrdinalIgnoreCase))
                ToastOverlay.Show(m, ToastOverlay.Kind.Warn);
        });
        // R1 : feedback visuel/sonore d'une auto-activation par le moteur
        eng.CheatAutoEnabled += name => Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(_w.Ctx.Engine, eng)) return;
            // The row is matched by exact name. An auto-enabled name with no row, for example one
            // just deleted, is ignored without a cue.
            var row = _rows.FirstOrDefault(x => x.Spec.Name == name);
            if (row is null) return;
            row.Enabled = true;
            row.ButtonText = "ON";
            row.Refresh();
            AudioCue.Play(AudioCue.Cue.On);
            ToastOverlay.Show(name + " : ON (auto)", ToastOverlay.Kind.On);
        });
        // Auto-résolution au lancement : pas besoin de (ré)activer un réglage.
        var resolved = eng.ResolveAll(cfg);
        // Without the AutoEnable licence nothing is auto-enabled and the set stays empty. The set
        // ignores case, so a row named "Health" matches an engine name "health".
        var autoNames = _w.Ctx.License.HasAccess(ProFeature.AutoEnable)
            ? eng.EnableAuto(cfg).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Copied into a new dictionary, so the context keeps this launch-time snapshot
        // independently of the map the engine returned.
        _w.Ctx.LastResolved = new Dictionary<string, long>(resolved);
        // Filet de ré-attachement : relit les adresses toutes les secondes sur le process courant.
        eng.StartAutoResolve(cfg, 1000, () => _w.Ctx.License.HasAccess(ProFeature.AutoEnable));
        // For example, with 5 tweaks, 4 resolved and 2 auto-enabled, the status reads "4/5
        // tweak(s) resolved · 2 auto-enabled".
        _w.Status(autoNames.Count > 0
            ? Loc.Pick($"{resolved.Count}/{cfg.Cheats.Count} réglage(s) résolus · {autoNames.Count} auto-activé(s)", $"{resolved.Count}/{cfg.Cheats.Count} tweak(s) resolved · {autoNames.Count} auto-enabled")
            : Loc.Pick($"{resolved.Count}/{cfg.Cheats.Count} réglage(s) résolus (active au besoin)", $"{resolved.Count}/{cfg.Cheats.Count} tweak(s) resolved (toggle as needed)"), false);
        if (autoNames.Count > 0) { AudioCue.Play(AudioCue.Cue.On); ToastOverlay.Show(Loc.Pick($"{autoNames.Count} réglage(s) auto-activé(s)", $"{autoNames.Count} tweak(s) auto-enabled"), ToastOverlay.Kind.On); }

        // Rows are rebuilt from scratch. Row objects from a previous entry are dropped, along with
        // their mirror seeds, edit state and clamp counters.
        _rows.Clear();
        foreach (var s in cfg.Cheats)
        {
            var autoOn = autoNames.Contains(s.Name);
            // Add and subtract rows show their delta instead of ON/OFF. The format has
            // positive;negative;zero sections, so a Delta of 5 shows "+5", -2.5 shows "-2.5",
            // 1.234 shows "+1.23" and 0 shows "0".
            _rows.Add(new CheatRow
            {
                Spec = s, Enabled = autoOn,
                ResolvedAddr = resolved.TryGetValue(s.Name, out var a) ? a : null,   // NIL vs 0 (!= 0 : 0 EST valide)
                MirrorCount = eng.MirrorCount(s.Name),
                ButtonText = s.Write.Operation is "add" or "subtract"
                    ? $"{s.Write.Delta:+0.##;-0.##;0}"
                    : (autoOn ? "ON" : "OFF"),
            });
        }
        CheatList.ItemsSource = _rows;
        // The default view of this same list carries the grouping by PinGroup and the
        // Pinned-descending sort. Later edits call Refresh on this view instead of rebuilding it.
        var cv = CollectionViewSource.GetDefaultView(_rows);
        cv.GroupDescriptions.Clear();
        cv.GroupDescriptions.Add(new PropertyGroupDescription("PinGroup"));
        cv.SortDescriptions.Clear();
        cv.SortDescriptions.Add(new SortDescription("Pinned", ListSortDirection.Descending));

        // Raccourcis + modificateurs : table pour le hook clavier global
        _w.Ctx.CheatKeys.Clear();
        // The key format is "Vk|Ctrl|Alt|Shift" using .NET bool text, so a Ctrl binding looks like
        // "<vk>|True|False|False". OnCaptureKey and sibling creation must build the same string.
        // Hotkeys that fail to parse are skipped, and a later cheat with the same binding
        // overwrites an earlier owner.
        foreach (var s in cfg.Cheats)
            if (HotkeyMap.Binding.TryParse(s.Hotkey) is { } b) _w.Ctx.CheatKeys[$"{b.Vk}|{b.Ctrl}|{b.Alt}|{b.Shift}"] = s.Name;

        // The back-to-candidates button is only useful while the scan page still holds a scan
        // session to reopen.
        if (BackToCandsFromRunBtn is not null)
            BackToCandsFromRunBtn.Visibility = _w.PageScan.HasActiveSession ? Visibility.Visible : Visibility.Collapsed;

        // The immediate refresh fills in values at once instead of after the first 500 ms tick.
        _timer.Start();
        RefreshValues();
    }

    /// <summary>
    /// Opens Explorer on the profile's folder. It returns silently when ConfigPath has no directory
    /// part or that folder no longer exists; a launch failure only reaches the status bar.
    /// </summary>
    private void OnOpenFolder(object s, RoutedEventArgs e)
    {
        var dir = Path.GetDirectoryName(_w.Ctx.ConfigPath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        try
        {
            // With UseShellExecute off and the folder passed through ArgumentList, the path
            // reaches explorer.exe as a single argument, so spaces need no manual quoting. The
            // returned Process is disposed at once because nothing waits on it.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(dir);
            using (Process.Start(psi)) { }
        }
        catch (Exception ex)
        {
            _w.Status(Loc.Pick("Impossible d'ouvrir le dossier : " + ex.Message, "Could not open folder: " + ex.Message), false);
        }
    }

    /// <summary>
    /// Suggests "&lt;Game&gt;-&lt;version tag&gt;.solotweak" as the file name. Cancelling the
    /// dialog returns before anything is written, and an export exception is only reported in the
    /// status bar.
    /// </summary>
    private void OnExportTrainer(object s, RoutedEventArgs e)
    {
        if (_w.Ctx.Config is not { } cfg) return;
        var dlg = new SaveFileDialog
        {
            Title = Loc.Pick("Exporter le profil SoloTweak", "Export SoloTweak profile"),
            Filter = Loc.Pick("Profil SoloTweak (*.solotweak)|*.solotweak|JSON (*.json)|*.json", "SoloTweak profile (*.solotweak)|*.solotweak|JSON (*.json)|*.json"),
            FileName = cfg.Game + "-" + ConfigStore.VersionTag(cfg.Target) + ".solotweak",
        };
        if (dlg.ShowDialog(_w) != true) return;
        try
        {
            ConfigStore.ExportTo(cfg, dlg.FileName);
            // Telemetry is sent only after the export succeeded, and it carries only the tweak
            // count.
            _w.Ctx.Telemetry.Track("profile_exported", new Dictionary<string, object?>
            {
                ["tweak_count"] = cfg.Cheats.Count
            });
            var file = Path.GetFileName(dlg.FileName);
            _w.Status(Loc.Pick("✓ Profil exporté : " + file, "✓ Profile exported: " + file), true);
        }
        catch (Exception ex)
        {
            _w.Status("✗ " + ex.Message, false);
        }
    }

    /// <summary>
    /// Stops page work, then snapshots the engine's resolved addresses into LastResolved before
    /// disposing the engine, so the scan page receives what this engine had found. Unlike OnBack,
    /// it reopens the previous candidate list instead of resetting the scan.
    /// </summary>
    private void OnBackToCandidates(object s, RoutedEventArgs e)
    {
        OnLeave();
        // With no engine, LastResolved becomes an empty dictionary rather than null.
        _w.Ctx.LastResolved = _w.Ctx.Engine?.ResolvedAddresses()
            .ToDictionary(kv => kv.Key, kv => kv.Value) ?? new();
        _w.Ctx.Engine?.Dispose(); _w.Ctx.Engine = null;
        _w.PageScan.ReopenCandidates();
        _w.GoTo(1);
    }

    /// <summary>
    /// Same teardown as OnBackToCandidates (leave, snapshot addresses, dispose engine), except that
    /// the scan page is reset before navigating to it.
    /// </summary>
    private void OnBack(object s, RoutedEventArgs e)
    {
        OnLeave();
        _w.Ctx.LastResolved = _w.Ctx.Engine?.ResolvedAddresses()
            .ToDictionary(kv => kv.Key, kv => kv.Value) ?? new();
        _w.Ctx.Engine?.Dispose(); _w.Ctx.Engine = null;
        _w.PageScan.ResetScan();
        _w.GoTo(1);
    }

    /// <summary>
    /// A null, empty or whitespace message hides the banner and leaves its other parts untouched.
    /// Otherwise, danger selects the red brush resources over the warning ones, and showBack and
    /// showMigrate toggle the two buttons. The migrate button stays disabled while a migration
    /// runs.
    /// </summary>
    private void ShowAlert(string? message, bool danger, bool showBack, bool showMigrate = false)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            AlertBanner.Visibility = Visibility.Collapsed;
            return;
        }
        AlertText.Text = message;
        AlertBanner.Background = (Brush)FindResource(danger ? "DangerSoft" : "WarningSoft");
        AlertBanner.BorderBrush = (Brush)FindResource(danger ? "Danger" : "Warning");
        AlertActionBtn.Visibility = showBack ? Visibility.Visible : Visibility.Collapsed;
        if (AlertMigrateBtn is not null)
        {
            AlertMigrateBtn.Visibility = showMigrate ? Visibility.Visible : Visibility.Collapsed;
            AlertMigrateBtn.IsEnabled = !IsMigrating;
        }
        AlertBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Searches for a process with the profile's executable name, extension stripped ("game.exe"
    /// becomes "game"). The handles found are only counted, then disposed. If one is running, the
    /// banner button and text switch to a re-attach offer; otherwise the exit banner stays as it
    /// is.
    /// </summary>
    private void CheckGameRestarted()
    {
        if (_w.Ctx.Config is not { } cfg) return;
        var found = ProcessFinder.Find(Path.GetFileNameWithoutExtension(cfg.ProcessName));
        var running = found.Count > 0;
        foreach (var p in found) p.Dispose();
        if (running)
        {
            AlertActionBtn.Content = Loc.Pick("⚡ Ré-attacher", "⚡ Re-attach");
            AlertText.Text = Loc.Pick("« " + cfg.Title + " » a redémarré. Clique « ⚡ Ré-attacher » pour reprendre ton profil en 1 clic !", "\"" + cfg.Title + "\" restarted. Click '⚡ Re-attach' to resume your profile in 1 click!");
        }
    }

    /// <summary>
    /// This is an async void handler, so every exception from ReattachAsync must be caught here.
    /// The flag and the disabled button last until finally, so a second click during the awaited
    /// search cannot start a second re-attach.
    /// </summary>
    private async void OnAlertBack(object s, RoutedEventArgs e)
    {
        if (_reattaching) return;
        _reattaching = true;
        AlertActionBtn.IsEnabled = false;
        try
        {
            await ReattachAsync();
        }
        catch (Exception ex)
        {
            _w.Status(Loc.Pick("✗ ré-attachement impossible : " + ex.Message, "✗ re-attach failed: " + ex.Message), false);
        }
        finally
        {
            _reattaching = false;
            AlertActionBtn.IsEnabled = true;
        }
    }

    // Ré-attache le profil courant au jeu relancé ; sinon retour à la bibliothèque.
    private async Task ReattachAsync()
    {
        // Re-attach is attempted only after the game has exited and while a config and path are
        // still set. Every other case, including finding no compatible process, falls through to
        // GoTo(0), the library.
        if (_processExited && _w.Ctx.Config is { } savedCfg && _w.Ctx.ConfigPath is { } savedPath)
        {
            var live = ProcessFinder.Find(Path.GetFileNameWithoutExtension(savedCfg.ProcessName));
            var entry = new ConfigStore.Entry(savedPath, savedCfg, isLocal: true);
            // Each live process is captured and checked on a thread-pool thread. A capture or
            // compatibility exception counts as incompatible. FindIndex yields the first
            // compatible index, or -1.
            var index = await Task.Run(() => live.FindIndex(p =>
            {
                try { return ConfigStore.CanLoadOn(entry, LiveGame.Capture(p)); }
                catch (Exception) { return false; }
            }));
            // The page may have changed during the await. If the exit state, config or visibility
            // no longer match, every handle is disposed and the method returns without navigating
            // anywhere.
            if (!_processExited || !ReferenceEquals(_w.Ctx.Config, savedCfg) || !IsVisible)
            {
                foreach (var p in live) p.Dispose();
                return;
            }
            // Only the chosen process survives. Every other handle is disposed, and when the index
            // is -1 all of them are.
            for (var i = 0; i < live.Count; i++)
                if (i != index) live[i].Dispose();
            if (index >= 0)
            {
                var proc = live[index];
                try
                {
                    // The order matters. OnLeave stops the old session, Attach swaps in the new
                    // process and memory, config and path are restored, and the scan is reset.
                    // OnEnter then builds a fresh engine on the new memory.
                    OnLeave();
                    _w.Ctx.Attach(proc);
                    _w.Ctx.Config = savedCfg;
                    _w.Ctx.ConfigPath = savedPath;
                    _w.PageScan.ResetScan();
                    _w.Ctx.AntiCheatWarnings = ProcessFinder.DetectAntiCheat(proc);
                    // Bitness is multiplied by 8 for display, so a Bitness of 8 shows "64 bits".
                    _w.SetSubTitle($"· {proc.ProcessName} (pid {proc.Id} · {_w.Ctx.Memory!.Bitness * 8} bits)");
                    OnEnter();
                    _w.SyncStepperTooltips();
                    AudioCue.Play(AudioCue.Cue.On);
                    ToastOverlay.Show(Loc.Pick("Ré-attaché à " + savedCfg.Title, "Re-attached to " + savedCfg.Title), ToastOverlay.Kind.On);
                    return;
                }
                catch (Exception ex)
                {
                    // If Attach already adopted this process, the context owns it and it must not
                    // be disposed here; otherwise the handle is released. The method then
                    // continues to the library.
                    if (!ReferenceEquals(_w.Ctx.Process, proc)) proc.Dispose();
                    _w.Status(Loc.Pick("✗ ré-attachement impossible : " + ex.Message, "✗ re-attach failed: " + ex.Message), false);
                }
            }
        }
        _w.GoTo(0);
    }

    /// <summary>
    /// Applies the saved HideRunCoach preference both to the coach card and to the tint of its
    /// toggle icon.
    /// </summary>
    private void SyncCoachVisibility()
    {
        var hidden = _w.Ctx.Prefs.HideRunCoach;
        RunCoachCard.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        CoachToggleIcon.Foreground = (Brush)FindResource(hidden ? "Dim" : "Accent1");
    }

    /// <summary>
    /// Flips the preference and saves it before updating the UI, so the choice persists across
    /// sessions; OnHideRunCoach below always hides.
    /// </summary>
    private void OnToggleRunCoach(object s, RoutedEventArgs e)
    {
        _w.Ctx.Prefs.HideRunCoach = !_w.Ctx.Prefs.HideRunCoach;
        _w.Ctx.SavePrefs();
        SyncCoachVisibility();
    }

    private void OnHideRunCoach(object s, RoutedEventArgs e)
    {
        _w.Ctx.Prefs.HideRunCoach = true;
        _w.Ctx.SavePrefs();
        SyncCoachVisibility();
    }

    /// <summary>
    /// An exited game takes priority: it shows the red exit banner, which CheckGameRestarted may
    /// then turn into a re-attach offer. Otherwise the anti-cheat notice and any build mismatch
    /// issues are joined with " · ", and an empty list hides the banner. Migrate is offered only
    /// when there are build issues.
    /// </summary>
    internal void RefreshAlertBanner()
    {
        if (_w is null) return;
        if (_processExited)
        {
            AlertActionBtn.Content = Loc.T("Run.AlertBack");
            ShowAlert(Loc.Pick("Le jeu s'est fermé. Relance-le pour te ré-attacher en 1 clic, ou retourne à la bibliothèque.", "The game exited. Relaunch it to re-attach in 1 click, or return to Library."),
                danger: true, showBack: true, showMigrate: false);
            CheckGameRestarted();
            return;
        }
        if (_w.Ctx.Config is not { } cfg) return;
        var parts = new List<string>();
        if (_w.Ctx.AntiCheatWarnings.Count > 0)
        {
            var list = string.Join(", ", _w.Ctx.AntiCheatWarnings);
            parts.Add(Loc.Pick("Anti-cheat détecté (" + list + ") : usage solo hors-ligne uniquement.", "Anti-cheat detected (" + list + "): offline single-player use only."));
        }
        // CheckTarget runs only while a process is attached. For example, one anti-cheat name plus
        // one build issue gives "Anti-cheat detected (X): offline single-player use only. ·
        // <issue>".
        var buildIssues = _w.Ctx.Process is { } proc ? cfg.CheckTarget(proc) : new List<string>();
        parts.AddRange(buildIssues);
        ShowAlert(parts.Count > 0 ? string.Join(" · ", parts) : null,
            danger: false, showBack: false, showMigrate: buildIssues.Count > 0);
    }

    /// <summary>
    /// Re-renders every language-dependent text after a locale change: licence button, header,
    /// banners, vote text, rows, grouping headers, clamp banner and coach card.
    /// </summary>
    internal void RefreshLocale()
    {
        if (_w is null) return;
        SyncLicenseUi();
        if (_w.Ctx.Config is { } cfg)
        {
            Sub.Text = Loc.Pick($"{cfg.Cheats.Count} réglage(s)", $"{cfg.Cheats.Count} tweak(s)");
            ExeTxt.Text = cfg.ProcessName;
        }
        RefreshAlertBanner();
        RefreshCommunityLocale();
        foreach (var r in _rows) r.Refresh();
        CollectionViewSource.GetDefaultView(_rows)?.Refresh();
        UpdateClampBanner();
        UpdateRunCoach();
    }

    // Re-résoudre toutes les chaînes depuis zéro
    private void OnReResolve(object s, RoutedEventArgs e)
    {
        // Needs both an engine and a config. The neighbors window is closed because its anchor
        // address comes from the old resolution. Every row is shown OFF and loses its mirror
        // seeds, so the next mirror hunt starts from a fresh scan.
        var eng = _w.Ctx.Engine; var cfg = _w.Ctx.Config; if (eng is null || cfg is null) return;
        CloseNeighborsWindow();
        var resolved = eng.ResolveAll(cfg);
        _w.Ctx.LastResolved = new Dictionary<string, long>(resolved);
        foreach (var r in _rows)
        {
            r.Enabled = false; r.MirrorSeeds = null;
            r.MirrorCount = eng.MirrorCount(r.Spec.Name);
            r.ResolvedAddr = resolved.TryGetValue(r.Spec.Name, out var a) ? a : null;   // NIL vs 0
            r.ButtonText = r.Spec.Write.Operation is "add" or "subtract" ? $"{r.Spec.Write.Delta:+0.##;-0.##;0}" : "OFF";
            r.Refresh();
        }
        _w.Status(Loc.Pick($"{resolved.Count}/{cfg.Cheats.Count} réglage(s) re-résolus (réactive au besoin)", $"{resolved.Count}/{cfg.Cheats.Count} tweak(s) re-resolved (re-enable as needed)"), false);
    }

    private void OnDisableAll(object s, RoutedEventArgs e)
    {
        DisableAllCheats();
    }

    // ⑥ : coupe tout en masse (bouton + raccourci global Ctrl+F10).
    public void DisableAllCheats()
    {
        // Ignored during a migration, when the engine is null anyway and the list is disabled.
        if (IsMigrating) return;
        if (_w.Ctx.Engine is not { } eng) return;
        // n is the count the engine reports as disabled. With n = 0 there is a warning cue, no
        // toast, and the status says there was nothing to disable.
        var n = eng.DisableAll();
        foreach (var r in _rows) { r.Enabled = false; r.ButtonText = r.Spec.Write.Operation is "add" or "subtract" ? $"{r.Spec.Write.Delta:+0.##;-0.##;0}" : "OFF"; r.Refresh(); }
        AudioCue.Play(n > 0 ? AudioCue.Cue.Off : AudioCue.Cue.Warn);
        if (n > 0) ToastOverlay.Show(Loc.Pick($"Tous les réglages OFF ({n})", $"All tweaks OFF ({n})"), ToastOverlay.Kind.Off);
        _w.Status(n > 0 ? Loc.Pick($"Tous les réglages coupés ({n})", $"All tweaks disabled ({n})") : Loc.Pick("Aucun réglage actif à couper", "No active tweak to disable"), false);
    }

    private void OnToggle(object s, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the row. Going through ToggleByName keeps the button
        // and the global hotkey on one code path.
        if ((s as FrameworkElement)?.Tag is CheatRow r) ToggleByName(r.Spec.Name);
    }

    // ④ : point d'entrée unique pour le bouton ET le raccourci global
    public void ToggleByName(string cheatName)
    {
        if (IsMigrating) return;
        var row = _rows.FirstOrDefault(r => r.Spec.Name == cheatName);
        if (row is null || _w.Ctx.Engine is null) return;
        // Add and subtract are one-shot: each press applies the delta through Enable. Enabled
        // stays false and the button keeps showing the delta. Success gives a pulse cue and counts
        // as a toggle; failure gives an error cue and an "unavailable" toast.
        if (row.Spec.Write.Operation is "add" or "subtract")
        {
            if (_w.Ctx.Engine.Enable(row.Spec.Name))
            {
                Interlocked.Increment(ref _w.Ctx.TweaksToggledCount);
                _w.Ctx.Telemetry.Track("tweak_toggled", new Dictionary<string, object?>
                {
                    ["op"] = row.Spec.Write.Operation,
                    ["enabled"] = true
                });
                AudioCue.Play(AudioCue.Cue.Pulse);
                ToastOverlay.Show($"{cheatName} {row.Spec.Write.Delta:+0.##;-0.##;0}", ToastOverlay.Kind.Info);
                _w.Status(Loc.Pick($"[{cheatName}] {row.Spec.Write.Delta:+0.##;-0.##;0} appliqué", $"[{cheatName}] {row.Spec.Write.Delta:+0.##;-0.##;0} applied"), false);
            }
            else
            {
                _w.Ctx.Telemetry.Track("tweak_toggle_failed", new Dictionary<string, object?>
                {
                    ["op"] = row.Spec.Write.Operation,
                    ["reason"] = "unavailable"
                });
                AudioCue.Play(AudioCue.Cue.Error);
                ToastOverlay.Show(Loc.Pick(cheatName + " : indisponible", cheatName + ": unavailable"), ToastOverlay.Kind.Warn);
            }
            return;
        }
        var was = row.Enabled;
        // ok is the new on-state. From ON, a successful Disable gives ok = false, while a failed
        // Disable keeps the row ON. From OFF, ok is simply Enable's result. For example, OFF with
        // Enable returning false gives an error cue, a "chain lost" toast and no toggle count.
        var ok = was ? !_w.Ctx.Engine.Disable(row.Spec.Name) : _w.Ctx.Engine.Enable(row.Spec.Name);
        row.Enabled = ok; row.ButtonText = ok ? "ON" : "OFF"; row.Refresh();
        AudioCue.Play(!was && !ok ? AudioCue.Cue.Error : ok ? AudioCue.Cue.On : AudioCue.Cue.Off);
        if (!was && !ok)
        {
            _w.Ctx.Telemetry.Track("tweak_toggle_failed", new Dictionary<string, object?>
            {
                ["op"] = row.Spec.Write.Operation,
                ["reason"] = "chain_lost"
            });
            ToastOverlay.Show(Loc.Pick(cheatName + " : chaîne perdue", cheatName + ": chain lost"), ToastOverlay.Kind.Warn);
        }
        else
            ToastOverlay.Show(cheatName + " : " + (ok ? "ON" : "OFF"), ok ? ToastOverlay.Kind.On : ToastOverlay.Kind.Off);
        // A change is counted whenever the row was ON or ends ON, so only a failed enable from OFF
        // is left out of the count and the status line.
        if (ok || was)
        {
            Interlocked.Increment(ref _w.Ctx.TweaksToggledCount);
            _w.Ctx.Telemetry.Track("tweak_toggled", new Dictionary<string, object?>
            {
                ["op"] = row.Spec.Write.Operation,
                ["enabled"] = ok
            });
            _w.Status("[" + cheatName + "] " + (ok ? "ON" : "OFF"), false);
        }
    }

    private void OnPin(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not CheatRow row) return;
        // The pin state lives in the spec, so it is saved with the profile. Refreshing the view
        // re-sorts and regroups the pinned rows to the top.
        row.Spec.Pinned = !row.Spec.Pinned;
        SaveCfg();
        CollectionViewSource.GetDefaultView(_rows).Refresh();   // épinglés en tête + séparateur de groupe
    }

    private void OnAutoEnable(object s, RoutedEventArgs e)
    {
        // Only rows that offer auto-enable react. Turning it on without the licence opens the
        // licence dialog and proceeds only if access is then granted; turning it off is always
        // allowed. The flag takes effect at the next OnEnter, where EnableAuto reads it.
        if ((s as FrameworkElement)?.Tag is not CheatRow row || !row.HasAuto) return;
        if (!row.Spec.AutoEnable && !_w.Ctx.License.HasAccess(ProFeature.AutoEnable))
        {
            if (!_w.OpenLicenseDialog(ProFeature.AutoEnable) ||
                !_w.Ctx.License.HasAccess(ProFeature.AutoEnable))
                return;
        }
        row.Spec.AutoEnable = !row.Spec.AutoEnable;
        _w.Ctx.Telemetry.Track("auto_enable_toggled", new Dictionary<string, object?>
        {
            ["enabled"] = row.Spec.AutoEnable
        });
        SaveCfg();
        row.Refresh();
        _w.Status(row.Spec.AutoEnable
            ? Loc.Pick($"[{row.Spec.Name}] s'activera automatiquement au chargement du profil", $"[{row.Spec.Name}] will auto-enable when loading this profile")
            : Loc.Pick($"[{row.Spec.Name}] auto-activation désactivée", $"[{row.Spec.Name}] auto-enable disabled"), false);
    }

    // Supprimer un réglage seul (menu ⋯).
    private void OnDeleteCheat(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not CheatRow row || _w.Ctx.Config is not { } cfg) return;
        // Asks for confirmation first. An enabled row is then disabled in the engine, and the
        // neighbors window is closed, before the tweak is removed.
        if (MessageBox.Show(_w, Loc.Pick($"Retirer le réglage « {row.Spec.Name} » de ce profil ?", $"Remove tweak \"{row.Spec.Name}\" from this profile?"),
            Loc.Pick("Profil", "Profile"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (row.Enabled) _w.Ctx.Engine?.Disable(row.Spec.Name);
        CloseNeighborsWindow();
        // The matching keys are copied with ToList before removal, so the hotkey map is not
        // modified while its query is still being enumerated.
        foreach (var k in _w.Ctx.CheatKeys.Where(kv => kv.Value == row.Spec.Name).Select(kv => kv.Key).ToList())
            _w.Ctx.CheatKeys.TryRemove(k, out _);
        cfg.Cheats.Remove(row.Spec);
        _rows.Remove(row);
        // Removing the last tweak with a known path deletes the profile and returns to the scan
        // page. A missing directory counts as already deleted. IO or access errors keep the
        // profile on disk, saved empty. With no path, the empty config is simply saved below.
        if (cfg.Cheats.Count == 0)
        {
            // Dernier réglage → le profil vide est supprimé du disque, retour au scan.
            if (_w.Ctx.ConfigPath is { } p)
            {
                try { _w.Ctx.Store.Delete(new ConfigStore.Entry(p, cfg, isLocal: true)); }
                catch (DirectoryNotFoundException) { /* déjà absent */ }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The file stays on disk: the profile is kept, saved empty, and the user is told.
                    SaveCfg(); Sub.Text = $"0 {Loc.Pick("réglage(s)", "tweak(s)")}";
                    _w.Status(Loc.Pick($"✗ profil vide non supprimé : {ex.Message}", $"✗ empty profile not deleted: {ex.Message}"), false);
                    return;
                }
                // Config and path are cleared before navigating, so no later save targets the
                // deleted profile.
                _w.Ctx.Config = null;
                _w.Ctx.ConfigPath = null;
                _w.Status(Loc.Pick($"Dernier réglage « {row.Spec.Name} » retiré : profil vide supprimé, prêt à rescanner.", $"Last tweak \"{row.Spec.Name}\" removed: empty profile deleted, ready to scan."), false);
                _w.GoTo(1);
                return;
            }
        }
        SaveCfg(); CollectionViewSource.GetDefaultView(_rows).Refresh();
        Sub.Text = $"{cfg.Cheats.Count} {Loc.Pick("réglage(s)", "tweak(s)")}"; ExeTxt.Text = cfg.ProcessName;
        _w.Status(Loc.Pick($"Réglage « {row.Spec.Name} » retiré du profil.", $"Tweak \"{row.Spec.Name}\" removed from profile."), false);
    }

    private void SaveCfg()
    {
        // Every edit on this page saves through here. A save failure only shows a status warning,
        // and the in-memory change stays applied. Config is assumed non-null, and flagImported is
        // always passed as true.
        try { _w.Ctx.Config!.Save(_w.Ctx.ConfigPath, flagImported: true); }
        catch (Exception ex) { _w.Status(Loc.Pick("⚠ sauvegarde : " + ex.Message, "⚠ save error: " + ex.Message), false); }
    }

    private void RefreshValues()
    {
        // Timer body. With no engine, for example during a migration or after leaving, a tick does
        // nothing.
        var eng = _w.Ctx.Engine; if (eng is null) return;
        // On the first tick that sees the process gone, the flag is set, the neighbors window
        // closed and the exit banner shown, then the tick returns. Rows are not touched, so their
        // last values stay visible. Later ticks only look for a restart.
        if (!_processExited && SafeHasExited(_w.Ctx.Process))
        {
            _processExited = true;
            CloseNeighborsWindow();
            AlertActionBtn.Content = Loc.T("Run.AlertBack");
            ShowAlert(Loc.Pick("Le jeu s'est fermé. Relance-le pour te ré-attacher en 1 clic, ou retourne à la bibliothèque.", "The game exited. Relaunch it to re-attach in 1 click, or return to Library."),
                danger: true, showBack: true, showMigrate: false);
            _w.Status(Loc.Pick("Jeu fermé", "Game exited"), false);
            return;
        }
        if (_processExited) { CheckGameRestarted(); return; }

        foreach (var r in _rows)
        {
            // A missing address becomes null, not 0, because 0 is a valid address in the row
            // model.
            r.ResolvedAddr = eng.TryAddress(r.Spec.Name, out var a) ? a : null;   // NIL quand absent
            r.MirrorCount = eng.MirrorCount(r.Spec.Name);
            if (eng.TryRead(r.Spec.Name, out var v))
            {
                r.Value = FoundValue.FormatDisplay(v);
                // ClampTicks counts consecutive ticks on which an enabled row, not being edited,
                // reads a value StructureSpy judges clamped against its target. Any other tick
                // resets it to 0. UpdateClampBanner needs 3, so three clamped ticks in a row,
                // about 1.5 s.
                r.LastLiveValue = v;
                // R5 : détecteur de clamp partagé (StructureSpy)
                r.ClampTicks = r.Enabled && !r.EditingParam && StructureSpy.DetectGameClamp(r.Spec.Write.Operation, r.Spec.Write.Value, v)
                    ? r.ClampTicks + 1 : 0;
            }
            else
            {
                // A failed read shows the localized "lost…" when the engine marks the tweak stale,
                // and "?" otherwise. UpdateRunCoach looks for exactly these strings.
                r.Value = eng.IsStale(r.Spec.Name) ? Loc.Pick("perdu…", "lost…") : "?";
                r.LastLiveValue = 0;
                r.ClampTicks = 0;
            }
            // While a parameter box has focus, only live fields are notified, so the user's typing
            // is not overwritten every 500 ms.
            if (r.EditingParam) r.NotifyLive(); else r.Refresh();   // ne réécrit pas le champ en cours d'édition
        }
        // The banners and the launch check run after every row has its fresh value.
        UpdateClampBanner();
        UpdateRunCoach();
        RecordLaunchIfSettled(eng);
    }

    /// <summary>
    /// A null process counts as not exited. Any exception from HasExited, for example access
    /// denied, is read as still running.
    /// </summary>
    private static bool SafeHasExited(Process? p)
    {
        try { return p is not null && p.HasExited; }
        catch { return false; }
    }

    private void UpdateRunCoach()
    {
        // Does nothing with no card, no rows, or the coach hidden. Otherwise the priority is: a
        // lost chain, then nothing enabled (step 1/2), then active (step 2/2).
        if (RunCoachCard is null || _rows.Count == 0 || _w.Ctx.Prefs.HideRunCoach)
            return;

        var chainLost = _rows.Any(r => r.Value is "perdu…" or "lost…");
        var anyEnabled = _rows.Any(r => r.Enabled);

        if (chainLost)
        {
            RunCoachBadge.Text = Loc.Pick("GUIDE PROFIL · RESPAWN DÉTECTÉ", "PROFILE GUIDE · RESPAWN DETECTED");
            RunCoachTitle.Text = Loc.Pick("Objet du joueur réalloué après mort/chargement", "Player object reallocated after death/load");
            RunCoachBody.Text = Loc.Pick("L'auto-résolution cherche le nouvel objet chaque seconde, ou clique « ⟳ Résoudre à nouveau ».", "Auto-resolve looks for the new object every second, or click '⟳ Re-resolve'.");
            return;
        }

        if (!anyEnabled)
        {
            RunCoachBadge.Text = Loc.Pick("GUIDE PROFIL · ÉTAPE 1/2", "PROFILE GUIDE · STEP 1/2");
            RunCoachTitle.Text = Loc.Pick("Clique sur l'interrupteur (ou sa touche F5…) pour activer, ou « ⋯ → Auto-activer » dès le lancement", "Click the switch (or press its F5… hotkey) to enable, or '⋯ → Auto-enable' on launch");
            RunCoachBody.Text = Loc.Pick("Dès qu'un réglage passe ON, un toast discret s'affiche en jeu sans voler le focus. Utilise « ⋯ → Valeurs voisines » pour dériver Endurance/Mana. Ctrl+F9 affiche/masque · Ctrl+F10 coupe tout.", "When toggled ON, a quiet in-game toast appears without stealing focus. Use '⋯ → Nearby values' to derive Stamina/Mana. Ctrl+F9 shows/hides · Ctrl+F10 disables all.");
            return;
        }

        RunCoachBadge.Text = Loc.Pick("GUIDE PROFIL · ÉTAPE 2/2 (ACTIF)", "PROFILE GUIDE · STEP 2/2 (ACTIVE)");
        RunCoachTitle.Text = Loc.Pick("Teste en jeu : prends un coup pour vérifier que ta vraie vie est protégée", "Test in-game: take a hit to verify your real health is protected");
        RunCoachBody.Text = Loc.Pick("Si la barre reste figée MAIS que tu perds quand même de la vie : tu as figé la jauge d'affichage (0..1). Désactive l'interrupteur puis « ⋯ → Chasser les miroirs » ou le bouton ci-dessous pour chercher les vrais points (2..10000).", "If the bar stays frozen BUT you still lose health: you froze a 0..1 HUD gauge. Switch it off then use '⋯ → Hunt HUD mirrors' or click below to search real points (2..10000).");
    }

    // R5 : bannière signalant un réglage que le jeu plafonne (valeur qui clignote).
    private void UpdateClampBanner()
    {
        if (ClampBanner is null) return;   // défensif avant InitializeComponent

        // Picks the first row in list order with at least 3 clamp ticks whose name was not
        // dismissed. When several rows qualify, only that first one is shown.
        var hit = _rows.FirstOrDefault(r => r.ClampTicks >= 3 && r.Spec.Name != _dismissedClampName);

        if (hit is null) { _clampedRow = null; ClampBanner.Visibility = Visibility.Collapsed; return; }

        _clampedRow = hit;
        // The suggested cap is the live value rounded down, never below 1. For example, 99.7 gives
        // 99, while 0.4 gives 0, which is raised to 1.
        var plafond = Math.Max(1, Math.Floor(hit.LastLiveValue));
        ClampText.Text = Loc.Pick($"⚠ Le jeu plafonne « {hit.Spec.Name} » autour de {FoundValue.FormatDisplay(hit.LastLiveValue)} (au lieu de {FoundValue.FormatDisplay(hit.Spec.Write.Value)}), d'où le clignotement.", $"⚠ The game clamps '{hit.Spec.Name}' around {FoundValue.FormatDisplay(hit.LastLiveValue)} (instead of {FoundValue.FormatDisplay(hit.Spec.Write.Value)}), causing flicker.");
        ClampAlignBtn.Content = Loc.Pick("Aligner la cible à " + FoundValue.FormatDisplay(plafond), "Align target to " + FoundValue.FormatDisplay(plafond));
        ClampBanner.Visibility = Visibility.Visible;
    }

    private void OnOpenClampNeighbors(object s, RoutedEventArgs e)
    {
        // F1 : on lit _clampedRow une seule fois — le timer peut le reprogrammer
        // entre deux dispatches ; capturer la valeur évite que la fenêtre ouvre sur
        // un autre objet que celui sélectionné au clic.
        var hit = _clampedRow;
        // Opening requires the captured row to have a resolved address and memory to be attached;
        // otherwise the click does nothing.
        if (hit is not null && hit.ResolvedAddr is not null &&
            _w.Ctx.Memory is { } mem)
            OpenNeighborsWindow(mem, hit, hit.ResolvedAddr.Value);
    }

    private void OnAlignToClamp(object s, RoutedEventArgs e)
    {
        if (_clampedRow is not { } hit) return;

        // Uses the same formula as the banner, so the value written matches the number on the
        // button text.
        var plafond = Math.Max(1, Math.Floor(hit.LastLiveValue));
        hit.Spec.Write.Value = plafond;
        // Réinitialise le compteur pour que la bannière ne se rouvre pas au tick suivant
        hit.ClampTicks = 0;
        SaveCfg();
        // Disabling then enabling restarts the engine's write with the new target; a row that is
        // OFF only gets its saved value changed.
        if (hit.Enabled)
        {
            // relance la boucle avec la nouvelle cible alignée sur le plafond
            _w.Ctx.Engine?.Disable(hit.Spec.Name);
            _w.Ctx.Engine?.Enable(hit.Spec.Name);
        }
        hit.Refresh();
        ClampBanner.Visibility = Visibility.Collapsed;   // masque dès maintenant, sans attendre le prochain tick
        _w.Status(Loc.Pick($"✓ Cible de « {hit.Spec.Name} » alignée sur le plafond actuel ({FoundValue.FormatDisplay(plafond)}).", $"✓ Target for '{hit.Spec.Name}' aligned to current cap ({FoundValue.FormatDisplay(plafond)})."), true);
    }

    private void OnDismissClamp(object s, RoutedEventArgs e)
    {
        // Remembers the row by name, so the banner stays hidden for that tweak even as ticks keep
        // counting.
        _dismissedClampName = _clampedRow?.Spec.Name;
        ClampBanner.Visibility = Visibility.Collapsed;
    }

    private void OnHuntRealScale(object s, RoutedEventArgs e)
    {
        // Hunts for the first row's name in list order, falling back to a localized "Health" when
        // the list is empty. The page is torn down like OnBack, the app switches to the scan page,
        // and then the points hunt starts there.
        var name = _rows.FirstOrDefault()?.Spec.Name ?? Loc.Pick("Vie", "Health");
        OnLeave();
        _w.Ctx.LastResolved = _w.Ctx.Engine?.ResolvedAddresses()
            .ToDictionary(kv => kv.Key, kv => kv.Value) ?? new();
        _w.Ctx.Engine?.Dispose(); _w.Ctx.Engine = null;
        _w.GoTo(1);                         // page scan
        _w.PageScan.StartPointsHunt(name);
    }

    private void SyncCommunityCard()
    {
        // Resets all per-entry community state and restarts the 60 s launch window. The vote bar
        // needs a vote entry and a catalog client, and shows only when no anti-cheat was detected.
        _launchChecked = false;
        _entryPlausible = false;
        _voteEntry = CommunityProvenance.VoteEntry(_w.Ctx.Config, _w.Ctx.Prefs.PublishedCatalogIds);
        _communityVoted = false;
        _communityEnterTicks = Environment.TickCount64;
        SetVoteText("Run.VoteText");
        VoteButtons.IsEnabled = true;
        CommunityVoteBar.Visibility = _voteEntry is not null && _w.Ctx.Catalog is not null &&
            _w.Ctx.AntiCheatWarnings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SyncShareButton();
    }

    private void SetVoteText(string key)
    {
        // The key is remembered before translating, so a later locale change re-renders the same
        // message.
        _voteTextKey = key;
        VoteText.Text = Loc.T(key);
    }

    private void RefreshCommunityLocale() => VoteText.Text = Loc.T(_voteTextKey);

    private void SyncShareButton()
    {
        // The share button needs both share eligibility, which takes anti-cheat detection into
        // account, and a catalog client.
        var result = ShareEligibility.Evaluate(_w.Ctx.Config, _w.Ctx.AntiCheatWarnings.Count > 0);
        ShareBtn.Visibility = result.CanShare && _w.Ctx.Catalog is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RecordLaunchIfSettled(PatchEngine eng)
    {
        // Runs on every tick until _launchChecked is set; a tick from an engine other than the
        // current one is ignored. After the 60 s window it gives up. Until then, each tick tries
        // to latch entry plausibility, then tests launch plausibility. Once plausible, it records
        // the launch key once, saving and re-syncing sharing when RecordLaunch reports true.
        if (_launchChecked || _w.Ctx.Config is not { } cfg || _w.Ctx.Engine != eng) return;
        if (Environment.TickCount64 - _communityEnterTicks > LaunchProofWindowMs)
        {
            _launchChecked = true;
            return;
        }
        if (!_entryPlausible && _voteEntry is { } entry)
            _entryPlausible = CommunityProvenance.Outcome(cfg, entry, IsLive, IsLive).Item2;
        if (!ShareEligibility.IsLaunchPlausible(cfg, IsLive)) return;
        _launchChecked = true;
        if (CommunityLive.LaunchKey(_w.Ctx.Process) is { } launch &&
            ShareEligibility.RecordLaunch(cfg, launch, true))
        {
            SaveCfg();   // déjà sur le thread du dispatcher
            SyncShareButton();
        }

        // A tweak counts as live when the engine both has an address for it and can read a value
        // there.
        bool IsLive(string name) => eng.TryAddress(name, out _) && eng.TryRead(name, out _);
    }

    private void OnShareTrainer(object s, RoutedEventArgs e)
    {
        try
        {
            // Eligibility is re-evaluated using AntiCheatActiveNow instead of the cached warnings
            // used for the button's visibility. A refusal is tracked, shown in the status bar and
            // re-syncs the button.
            var result = ShareEligibility.Evaluate(_w.Ctx.Config, _w.Ctx.AntiCheatActiveNow());
            if (!result.CanShare)
            {
                _w.Ctx.Telemetry.TrackCatalogShareRefused(result.Reason);
                _w.Status(Loc.F("Share.Refused", CatalogMessages.ShareRefusal(result.Reason)), false);
                SyncShareButton();
                return;
            }
            var dialog = new ShareWindow(_w, result) { Owner = _w };
            dialog.ShowDialog();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _w.Status(Loc.F("Share.Refused", ex.Message), false);
        }
    }

    /// <summary>
    /// These async void wrappers rely on VoteAsync catching every exception itself.
    /// </summary>
    private async void OnVoteWorks(object s, RoutedEventArgs e) => await VoteAsync(true);
    private async void OnVoteBroken(object s, RoutedEventArgs e) => await VoteAsync(false);

    private async Task VoteAsync(bool works)
    {
        try
        {
            // Votes once per entry, and only with a config and a vote entry. The buttons are
            // disabled during the send and re-enabled on any failure.
            if (_communityVoted || _w.Ctx.Config is not { } cfg || _voteEntry is not { } entry)
                return;
            VoteButtons.IsEnabled = false;
            // A "works" vote always reports resolved. A "broken" vote reports whether the entry's
            // locked rows resolve. The plausible flag equals the vote.
            var result = await SendOutcomeAsync(entry, works || EntryResolved(cfg, entry), works, true);
            // After the await, the result is ignored if the profile changed or the page was hidden
            // meanwhile.
            if (!ReferenceEquals(_w.Ctx.Config, cfg) || !IsVisible) return;
            if (result is { IsOk: true })
            {
                _communityVoted = true;
                SetVoteText("Run.VoteThanks");
                _w.Status(Loc.T("Run.VoteThanks"), true);
            }
            else
            {
                VoteButtons.IsEnabled = true;
                // A null result means no catalog client, a non-catalog id or no identity, all of
                // which SendOutcomeAsync reports as null.
                var reason = result is null ? Loc.T("Share.NoIdentity")
                    : CatalogMessages.Describe(result.Status, result.Reason);
                _w.Status(Loc.F("Run.VoteFailed", reason), false);
            }
        }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "catalog_vote", true);
            VoteButtons.IsEnabled = true;
        }
    }

    private Task? SendAutomaticOutcome()
    {
        try
        {
            // Automatic reports need no prior explicit vote, a config, a vote entry, both catalog
            // and telemetry opt-ins, and a launch key for the attached process.
            if (_communityVoted ||
                _w?.Ctx.Config is not { } cfg || _voteEntry is not { } entry ||
                _w.Ctx is not { CatalogOptIn: true, TelemetryOptIn: true } ||
                CommunityLive.LaunchKey(_w.Ctx.Process) is not { } launch)
                return null;
            var key = launch + "|" + entry;
            if (_outcomeSentFor.Contains(key)) return null;
            // Flags and the enter time are captured on this thread before Task.Run, so the
            // background send is not affected by the next OnEnter resetting these fields.
            var plausible = _entryPlausible;
            var resolved = plausible || EntryResolved(cfg, entry);
            var enterTicks = _communityEnterTicks;
            var tracked = Task.Run(() => SendOutcomeAsync(entry, resolved, plausible, false, enterTicks));
            // The key is recorded only after the task is created, so a throwing Task.Run leaves
            // the entry reportable. The task is returned for SendOutcomeOnClose to wait on.
            _outcomeSentFor.Add(key);
            return tracked;
        }
        catch (Exception ex)
        {
            _w?.Ctx.Telemetry.TrackException(ex, "catalog_outcome", true);
            return null;
        }
    }

    internal void SendOutcomeOnClose(int waitMs)
    {
        // Waits at most waitMs. A timeout returns silently while the send continues in the
        // background, and AggregateException and ObjectDisposedException are swallowed.
        try { SendAutomaticOutcome()?.Wait(waitMs); }
        catch (Exception ex) when (ex is AggregateException or ObjectDisposedException) { }
    }

    private bool EntryResolved(GameConfig cfg, string entry)
    {
        // Locked rows are collected by name, ignoring case. CommunityProvenance receives them as
        // the set of resolved names, and every name counts as not live.
        var locked = _rows.Where(r => r.IsLocked).Select(r => r.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = CommunityProvenance.Outcome(cfg, entry, locked.Contains, _ => false);
        return result.Item1;
    }

    private async Task<CatalogResult<bool>?> SendOutcomeAsync(
        string id, bool resolved, bool plausible, bool explicitVote, long? enterTicks = null)
    {
        try
        {
            // Returns null, with nothing sent, when there is no catalog client, the id is not a
            // catalog id, or no identity is available.
            if (_w.Ctx.Catalog is not { } client || !CatalogKeys.IsCatalogId(id)) return null;
            // Identité chargée hors du thread UI.
            var identity = await Task.Run(() => _w.Ctx.Identity);
            if (identity is null) return null;
            // The outcome duration describes consumption of the specific snapshot,
            // not the age of whichever process is currently attached.
            var consumed = Math.Max(
                0, (Environment.TickCount64 - (enterTicks ?? _communityEnterTicks)) / 1000.0);
            // The duration comes from the enter time captured by the caller, or the current one
            // for explicit votes. Entering 90 500 ms earlier gives 90.5 s, which is then bucketed;
            // Max keeps it at or above 0.
            var report = new CatalogOutcomeReport(resolved, plausible,
                TelemetryClient.BucketDurationSec(consumed), explicitVote);
            // The outcome is signed with the entry id and the current UTC time before being sent,
            // with a Vote or Background trigger.
            var action = identity.SignOutcome(id, report, DateTimeOffset.UtcNow);
            return await client.SendActionAsync(action,
                explicitVote ? CatalogTrigger.Vote : CatalogTrigger.Background);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or
            ObjectDisposedException or System.Security.Cryptography.CryptographicException)
        {
            // Only the listed exceptions become a ValidationFailed result named "outcome_invalid";
            // any other exception propagates to the caller.
            return CatalogResult<bool>.Fail(CatalogStatus.ValidationFailed, "outcome_invalid");
        }
    }

    // Ops disponibles pour le menu d'action d'une ligne.
    private static (string Op, string Title, string Tip)[] GetOps() =>
    [
        ("set",    Loc.Pick("Écrire : valeur unique", "Set: write once"), Loc.Pick("Écrit le chiffre choisi une seule fois à l'activation.", "Writes the value once when triggered.")),
        ("freeze", Loc.Pick("Figer : valeur bloquée", "Freeze: lock value"), Loc.Pick("Maintient exactement la valeur choisie (~10×/s).", "Holds the exact value in a loop (~10×/s).")),
        ("floor",  Loc.Pick("Plancher : seuil fixe (ex. ≥ 100)", "Floor: fixed minimum (e.g. ≥ 100)"), Loc.Pick("Empêche la valeur de descendre sous ce seuil.", "Prevents the value from dropping below this floor.")),
        ("ratchet",Loc.Pick("Cliquet : suit ton record (sans baisse)", "Ratchet: track highest (never drops)"), Loc.Pick("Retient automatiquement le maximum atteint.", "Automatically tracks the peak and prevents drops.")),
        ("add",    Loc.Pick("Ajouter : +N ou -N à chaque appui", "Add: +N or -N each trigger"), Loc.Pick("Ajoute ou soustrait le montant à chaque appui.", "Adds or subtracts the delta on each trigger.")),
    ];

    private void AddOpItems(ItemCollection target, CheatRow row)
    {
        // Each item captures its own op in a local for its click handler. The current op gets a
        // check mark. "subtract" is not in the list, so a row using it has no checked item.
        foreach (var (op, title, tip) in GetOps())
        {
            var chosen = op;
            var item = new MenuItem
            {
                Header = op == row.Spec.Write.Operation ? "✓ " + title : title,
                ToolTip = tip,
            };
            item.Click += (_, _) => ChangeOperation(row, chosen);
            target.Add(item);
        }
    }

    private void OnOpClick(object s, RoutedEventArgs e)
    {
        // Le menu est construit au clic.
        if (s is not Button b || b.Tag is not CheatRow row) return;
        // The menu is rebuilt on every click, so the check mark reflects the row's current op.
        var menu = new ContextMenu { PlacementTarget = b };
        AddOpItems(menu.Items, row);
        menu.IsOpen = true;
    }

    private static MenuItem MakeItem(string header, string tip, object tag, RoutedEventHandler onClick)
    {
        var mi = new MenuItem { Header = header, ToolTip = tip, Tag = tag };
        mi.Click += onClick;
        return mi;
    }

    private void OnRowMenu(object s, RoutedEventArgs e)
    {
        if (s is not Button b || b.Tag is not CheatRow row) return;
        var menu = new ContextMenu { PlacementTarget = b };

        // Menu items depend on state: auto-enable only for rows that support it, a "· PRO" suffix
        // when unlicensed (those handlers then offer the licence dialog), nearby values only when
        // the engine has an address for this row, and back-to-candidates only with a scan session.
        menu.Items.Add(MakeItem(
            row.Pinned ? Loc.Pick("✓ Épinglé en haut", "✓ Pinned to top") : Loc.Pick("Épingler en haut", "Pin to top"),
            Loc.Pick("Place ce réglage en tête de liste.", "Pins this tweak to the top of the list."), row, OnPin));

        // OpLabel is trimmed of trailing spaces and ▾ marks, so "Freeze ▾" shows as "Freeze".
        var op = new MenuItem
        {
            Header = Loc.Pick("Mode d'action (" + row.OpLabel.TrimEnd(' ', '▾') + ")", "Action mode (" + row.OpLabel.TrimEnd(' ', '▾') + ")"),
            ToolTip = Loc.Pick("Change le mode d'action sans rescanner.", "Change action mode without rescanning."),
        };
        AddOpItems(op.Items, row);
        menu.Items.Add(op);

        var canAuto    = _w.Ctx.License.HasAccess(ProFeature.AutoEnable);
        var canPointer = _w.Ctx.License.HasAccess(ProFeature.PointerMirror);

        if (row.HasAuto)
            menu.Items.Add(MakeItem(
                (row.AutoEnable ? "✓ " : "") + Loc.Pick("Auto-activer au lancement", "Auto-enable on launch") + (canAuto ? "" : " · PRO"),
                Loc.Pick("Active automatiquement ce réglage dès que ce profil s'attache au jeu.", "Automatically turns this tweak ON when the profile attaches to the game."), row, OnAutoEnable));

        menu.Items.Add(MakeItem(
            (row.MirrorCount > 0 ? Loc.Pick($"Chasser les miroirs ({row.MirrorCount} actif(s))", $"Hunt HUD mirrors ({row.MirrorCount} active)") : Loc.Pick("Chasser les miroirs (HUD)", "Hunt HUD mirrors")) + (canPointer ? "" : " · PRO"),
            Loc.Pick("Repère les copies jumelles (barre HUD vs vraie stat) qui affichent la même valeur pour les synchroniser ensemble.", "Finds twin copies (HUD bar vs gameplay stat) holding the same value so they stay in sync."), row, OnMirrors));

        if (_w.Ctx.Memory is { } mem &&
            _w.Ctx.Engine is { } eng &&
            eng.TryAddress(row.Spec.Name, out var anchorAddr))
        {
            menu.Items.Add(BuildNeighborSpyMenu(mem, row, anchorAddr));
        }

        if (_w.PageScan.HasActiveSession)
            menu.Items.Add(MakeItem(Loc.Pick("← Choisir une autre adresse du scan", "← Pick another scan candidate"), Loc.Pick("Revient à la liste des candidats du dernier scan.", "Return to the last scan's candidate list."), row, OnBackToCandidates));

        // Renommer sans attendre un double-clic (discoverabilité) — CommitRename valide les doublons.
        menu.Items.Add(MakeItem(Loc.Pick("Renommer", "Rename"), Loc.Pick("Modifie le nom affiché (double-clic fonctionne aussi).", "Rename this tweak (double-click works too)."), row,
            (_, _) => { row.EditName = row.Spec.Name; row.IsEditing = true; row.Refresh(); }));

        menu.Items.Add(new Separator());
        menu.Items.Add(MakeItem(Loc.Pick("Supprimer ce réglage", "Delete this tweak"), Loc.Pick("Retire définitivement ce réglage du profil (avec confirmation).", "Permanently remove this tweak from the profile."), row, OnDeleteCheat));

        menu.IsOpen = true;
    }

    // Change le mode d'action d'un réglage déjà sélectionné, sans rescanner.
    private void ChangeOperation(CheatRow row, string newOp)
    {
        // Choosing the current op does nothing. Otherwise a running row is disabled first, so no
        // engine loop keeps writing under the old op while the spec changes.
        if (row.Spec.Write.Operation == newOp) return;

        var wasOn = row.Enabled;
        if (wasOn) _w.Ctx.Engine?.Disable(row.Spec.Name);
        row.Enabled = false;

        row.Spec.Write.Operation = newOp;

        // A new add op with no delta gets a default. A scan value in (0, 1.5] such as 0.8 gives
        // 0.25, suited to fractional gauges; 150, 0 or no scan value gives 100.
        if (newOp == "add" && row.Spec.Write.Delta == 0)
        {
            var sv = row.Spec.ScanValue;
            row.Spec.Write.Delta = sv is > 0 and <= 1.5 ? 0.25 : 100;
        }
        else if (newOp is "freeze" or "floor" or "set")
        {
            // A value of 0 is treated as unset and replaced by the live value, else the scan
            // value, else 100.
            if (row.Spec.Write.Value == 0)
            {
                var cur = _w.Ctx.Engine is { } e && e.TryRead(row.Spec.Name, out var v) ? v : (row.Spec.ScanValue ?? 100);
                row.Spec.Write.Value = cur;
            }
        }

        // Only continuous modes are re-enabled after the switch. A running row switched to add or
        // subtract stays OFF, since those ops fire per press.
        if (wasOn && newOp is not "add" and not "subtract")
        {
            if (_w.Ctx.Engine is { } eng) row.Enabled = eng.Enable(row.Spec.Name);
        }

        row.ButtonText = newOp is "add" or "subtract"
            ? $"{row.Spec.Write.Delta:+0.##;-0.##;0}"
            : (row.Enabled ? "ON" : "OFF");

        SaveCfg();
        row.Refresh();
        _w.Status(Loc.Pick("[" + row.Spec.Name + "] mode changé → " + row.OpLabel.TrimEnd(' ', '▾'), "[" + row.Spec.Name + "] mode changed → " + row.OpLabel.TrimEnd(' ', '▾')), false);
    }

    // ⑨ : capture de raccourci clavier (écoute window-locale, pas de hook global extra)
    private CheatRow? _captureRow;

    private void OnHotkeyEdit(object s, RoutedEventArgs e)
    {
        // Any earlier capture is ended first, so at most one handler is attached. Listening on the
        // window's PreviewKeyDown means the next key reaches this page before any focused control.
        if ((s as FrameworkElement)?.Tag is not CheatRow row) return;
        EndCapture();
        _captureRow = row;
        ((Button)s).SetCurrentValue(ContentControl.ContentProperty, "…");
        _w.PreviewKeyDown += OnCaptureKey;
        _w.Status(Loc.Pick("Appuie la nouvelle touche pour [" + row.Spec.Name + "] (Suppr = effacer, Échap = annuler)", "Press new key for [" + row.Spec.Name + "] (Delete = clear, Esc = cancel)"), false);
    }

    private void OnCaptureKey(object s, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modificateurs seuls : on attend la touche principale
        if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
            return;
        // Escape cancels without touching the binding, and marks the key handled so it does
        // nothing else in the window.
        if (key == Key.Escape)
        {
            EndCapture();
            e.Handled = true;
            return;
        }
        if (_captureRow is not { } row)
        {
            EndCapture();
            return;
        }
        // Backspace or Delete clears this row's hotkey, both in the map and in the saved spec.
        if (key is Key.Back or Key.Delete)
        {
            foreach (var k in _w.Ctx.CheatKeys.Where(kv => kv.Value == row.Spec.Name).Select(kv => kv.Key).ToList())
                _w.Ctx.CheatKeys.TryRemove(k, out _);
            row.Spec.Hotkey = "";
            SaveCfg();
            EndCapture();
            _w.Status(Loc.Pick("[" + row.Spec.Name + "] raccourci effacé", "[" + row.Spec.Name + "] hotkey cleared"), false);
            e.Handled = true;
            return;
        }
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key code end the capture silently and leave the binding unchanged.
        if (vk == 0)
        {
            EndCapture();
            return;
        }
        // Modifiers are read at key-down time. Only Ctrl, Alt and Shift are recorded; the Windows
        // key is ignored.
        var mods = Keyboard.Modifiers;
        var binding = new HotkeyMap.Binding(vk,
            mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Alt), mods.HasFlag(ModifierKeys.Shift));
        var mapKey = $"{binding.Vk}|{binding.Ctrl}|{binding.Alt}|{binding.Shift}";
        string? takenFrom = null;
        // A binding owned by another row is taken from it. That row's spec loses its hotkey, and
        // the SaveCfg below persists both changes because they share one config. The map entry
        // itself is overwritten further down.
        if (_w.Ctx.CheatKeys.TryGetValue(mapKey, out var owner) && owner != row.Spec.Name)
        {
            // Le raccourci appartenait à un autre réglage : on le lui retire
            takenFrom = owner;
            var other = _rows.FirstOrDefault(r => r.Spec.Name == owner);
            if (other is not null)
            {
                other.Spec.Hotkey = "";
                other.Refresh();
            }
        }
        // This row's old bindings are removed before the new one is added, so each row keeps at
        // most one map entry.
        foreach (var k in _w.Ctx.CheatKeys.Where(kv => kv.Value == row.Spec.Name).Select(kv => kv.Key).ToList())
            _w.Ctx.CheatKeys.TryRemove(k, out _);
        _w.Ctx.CheatKeys[mapKey] = row.Spec.Name;
        row.Spec.Hotkey = binding.ToString();
        SaveCfg();
        EndCapture();
        _w.Status(takenFrom is not null
            ? Loc.Pick($"[{row.Spec.Name}] raccourci = {row.Spec.Hotkey} (retiré de [{takenFrom}] pour éviter un conflit)", $"[{row.Spec.Name}] hotkey = {row.Spec.Hotkey} (removed from [{takenFrom}] to avoid conflict)")
            : Loc.Pick("[" + row.Spec.Name + "] raccourci = " + row.Spec.Hotkey, "[" + row.Spec.Name + "] hotkey = " + row.Spec.Hotkey), false);
        e.Handled = true;
    }

    private void EndCapture()
    {
        // Refreshing the row restores its hotkey text over the "…" placeholder. Removing a handler
        // that is not attached is harmless, so EndCapture is safe to call at any time.
        _captureRow?.Refresh();
        _captureRow = null;
        _w.PreviewKeyDown -= OnCaptureKey;
    }

    private void OnParamFocus(object s, RoutedEventArgs e)
    {
        // Setting this flag makes RefreshValues notify only live fields, leaving the text box
        // alone.
        if ((s as FrameworkElement)?.Tag is CheatRow row) row.EditingParam = true;
    }

    private void OnParamKey(object s, KeyEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not CheatRow row) return;
        // Enter commits while the box keeps focus, so EditingParam stays true until blur. Escape
        // re-renders the stored value over the typed text.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitParam(row, ((TextBox)s).Text);
            return;
        }
        if (e.Key == Key.Escape)
        {
            row.Refresh();
            e.Handled = true;
        }
    }

    private void OnParamBlur(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not CheatRow row) return;
        // Losing focus ends editing and commits; text left unchanged is parsed and written again
        // with the same value.
        row.EditingParam = false;
        CommitParam(row, ((TextBox)s).Text);
    }

    private void CommitParam(CheatRow row, string text)
    {
        // Text that does not parse restores the displayed value. Add and subtract rows store the
        // delta and relabel their button; every other op stores the target value. The profile is
        // saved before the engine is touched.
        if (!Num.TryParse(text, out var v))
        {
            row.Refresh();
            return;
        }
        if (row.Spec.Write.Operation is "add" or "subtract")
        {
            row.Spec.Write.Delta = v;
            row.ButtonText = $"{v:+0.##;-0.##;0}";
        }
        else
        {
            row.Spec.Write.Value = v;
        }
        SaveCfg();
        row.Refresh();
        if (_w.Ctx.Engine is not { } eng) return;
        // For "set", each commit writes the new value straight away and can flip the row ON. An
        // enabled continuous mode is restarted with the new target instead.
        if (row.Spec.Write.Operation == "set")
        {
            // « set » : la nouvelle valeur est écrite tout de suite en jeu
            row.Enabled = eng.Enable(row.Spec.Name);
            row.ButtonText = row.Enabled ? "ON" : "OFF";
            row.Refresh();
            if (row.Enabled)
            {
                AudioCue.Play(AudioCue.Cue.Pulse);
                ToastOverlay.Show($"{row.Spec.Name} = {v:0.##}", ToastOverlay.Kind.On);
                _w.Status(Loc.Pick($"[{row.Spec.Name}] valeur {v:0.##} écrite en jeu", $"[{row.Spec.Name}] value {v:0.##} written in-game"), false);
            }
        }
        else if (row.Enabled && row.Spec.Write.Operation is not ("add" or "subtract"))
        {
            // relance la boucle active avec la nouvelle cible
            eng.Disable(row.Spec.Name);
            row.Enabled = eng.Enable(row.Spec.Name);
            row.Refresh();
        }
    }

    private void OnNameDbl(object s, MouseButtonEventArgs e)
    {
        // Only a double-click starts editing. Focus moves at Background priority, after the row
        // has switched to its edit template; the box is the first TextBox in the sender's parent
        // Grid.
        if (e.ClickCount < 2 || (s as FrameworkElement)?.Tag is not CheatRow row) return;
        row.EditName = row.Spec.Name;
        row.IsEditing = true;
        row.Refresh();
        Dispatcher.BeginInvoke(() =>
        {
            if ((s as FrameworkElement)?.Parent is Grid grid &&
                grid.Children.OfType<TextBox>().FirstOrDefault() is { } box)
            {
                box.Focus();
                box.SelectAll();
            }
        }, DispatcherPriority.Background);
    }

    private void OnNameKey(object s, KeyEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not CheatRow row) return;
        if (e.Key == Key.Escape)
        {
            // Escape clears IsEditing, so the blur that follows does not commit.
            row.IsEditing = false;
            row.Refresh();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitRename(row);
        }
    }

    private void OnNameBlur(object s, RoutedEventArgs e)
    {
        // Committing only while IsEditing avoids a second commit after Enter or Escape has already
        // ended the edit.
        if ((s as FrameworkElement)?.Tag is CheatRow row && row.IsEditing) CommitRename(row);
    }

    private void CommitRename(CheatRow row)
    {
        // The name is trimmed; an empty or unchanged name cancels. The duplicate check compares
        // exactly, case included, against other specs. On success the engine entry and every
        // hotkey pointing at the old name are moved to the new one.
        var newName = row.EditName.Trim();
        var old = row.Spec.Name;
        row.IsEditing = false;
        if (newName.Length == 0 || newName == old)
        {
            row.Refresh();
            return;
        }
        if (_w.Ctx.Config!.Cheats.Any(c => !ReferenceEquals(c, row.Spec) && c.Name == newName))
        {
            _w.Status(Loc.Pick("« " + newName + " » est déjà pris par un autre réglage", "\"" + newName + "\" is already used by another tweak"), false);
            row.Refresh();
            return;
        }
        row.Spec.Name = newName;
        _w.Ctx.Engine?.Rename(old, newName);
        foreach (var k in _w.Ctx.CheatKeys.Where(kv => kv.Value == old).Select(kv => kv.Key).ToList())
            _w.Ctx.CheatKeys[k] = newName;
        SaveCfg();
        row.Refresh();
        _w.Status(Loc.Pick("Renommé : " + old + " → " + newName, "Renamed: " + old + " → " + newName), false);
    }

    // Migration des chaînes vers un nouveau build (bannière d'alerte)
    private CancellationTokenSource? _migrateCts;
    /// <summary>
    /// Holds the running migration task. CancelMigration keeps it here if it is still running after
    /// the wait.
    /// </summary>
    private Task? _migrateTask;

    // Menu ⋯ → Chasser les miroirs
    private bool _mirrorBusy;

    // R8 : fenêtre « Valeurs voisines » — inspection en direct autour de la cible
    private NeighborsWindow? _neighborsWin;

    /// <summary>
    /// Keyed on the token source: CancelMigration and ClearMigrationState clear it first, so
    /// IsMigrating turns false at once even if the task is still finishing.
    /// </summary>
    internal bool IsMigrating => _migrateCts is not null;

    internal void SyncLicenseUi()
    {
        if (AlertMigrateBtn is not null && _w is not null)
        {
            AlertMigrateBtn.Content = _w.Ctx.License.HasAccess(ProFeature.SmartMigration)
                ? Loc.T("Proc.MigrateBtn")
                : Loc.T("Proc.MigratePreviewBtn");
        }
    }

    internal void CancelMigration(int waitMs = 0)
    {
        // The field is cleared before cancelling, so IsCurrentRunMigration fails for that run.
        // Cancel on an already-disposed source is ignored.
        var cts = _migrateCts;
        _migrateCts = null;
        if (cts is not null)
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
            cts.Dispose();
        }

        var task = _migrateTask;
        if (task is not null)
        {
            // Waits up to waitMs for the task to finish; a cancelled or faulted task is ignored.
            // The reference is dropped only once the task has completed. The UI is always
            // re-enabled.
            if (waitMs > 0 && !task.IsCompleted)
            {
                try { task.Wait(waitMs); }
                catch { /* task cancelled / faulted */ }
            }
            if (task.IsCompleted)
                _migrateTask = null;
        }

        SetRunMigrationUiBusy(false);
    }

    /// <summary>
    /// Disables every control that would touch the engine or rows while busy; each control is
    /// null-checked before use.
    /// </summary>
    private void SetRunMigrationUiBusy(bool busy)
    {
        var idle = !busy;
        if (AlertMigrateBtn is not null) AlertMigrateBtn.IsEnabled = idle;
        if (ClampBanner is not null) ClampBanner.IsEnabled = idle;
        if (CheatList is not null) CheatList.IsEnabled = idle;
        if (ReResolveBtn is not null) ReResolveBtn.IsEnabled = idle;
        if (PanicOffBtn is not null) PanicOffBtn.IsEnabled = idle;
        if (AddCheatBtn is not null) AddCheatBtn.IsEnabled = idle;
        if (BackToCandsFromRunBtn is not null) BackToCandsFromRunBtn.IsEnabled = idle;
    }

    private async void OnMigrateFromRun(object s, RoutedEventArgs e)
    {
        // A migration starts only when none is running and the game is still attached, with
        // config, memory and process all set.
        if (IsMigrating || _processExited) return;
        if (_w.Ctx.Config is not { } oldCfg || _w.Ctx.Memory is not { } mem ||
            _w.Ctx.Process is not { } proc) return;

        var oldPath = _w.Ctx.ConfigPath;
        var cts = new CancellationTokenSource();
        _migrateCts = cts;
        SetRunMigrationUiBusy(true);

        // From here on the page has no engine until engineRestored is set. Every exit path either
        // calls OnEnter itself or leaves it to finally.
        _timer.Stop();
        CloseNeighborsWindow();
        EndCapture();
        ClampBanner?.Visibility = Visibility.Collapsed;
        _w.Ctx.Engine?.Dispose();
        _w.Ctx.Engine = null;

        _w.Status(Loc.Pick(
            "Migration des chaînes vers ce build en cours…",
            "Migrating pointer chains to this build…"), false);

        bool engineRestored = false;
        try
        {
            // The process capture and the migration both run on the thread pool. Progress messages
            // are marshalled to the dispatcher and dropped once this run is no longer current.
            var scanTask = Task.Run(() => VersionMigrator.Migrate(mem, oldCfg, oldPath,
                LiveGame.Capture(proc).LibraryTarget,
                (msg, _) => Dispatcher.BeginInvoke(() =>
                {
                    if (IsCurrentRunMigration(cts, mem, oldCfg))
                        _w.Status(msg, false);
                }), cts.Token), cts.Token);
            _migrateTask = scanTask;
            var report = await scanTask;
            // Checked after every await. A stale run returns, and finally decides whether to
            // restore the engine.
            if (!IsCurrentRunMigration(cts, mem, oldCfg)) return;

            // When nothing migrated, the old profile is kept and the engine rebuilt, with a hint
            // to rescan.
            if (!report.AnyMigrated)
            {
                _w.Ctx.Telemetry.Track("migration_empty", new Dictionary<string, object?>
                {
                    ["total"] = report.TotalCheats,
                    ["origin"] = "run"
                });
                ClearMigrationState(cts);
                engineRestored = true;
                OnEnter();
                _w.Status(Loc.Pick(
                    "Aucun réglage n'a pu être migré automatiquement. Clique « + Ajouter un réglage » pour rescanner.",
                    "No tweaks could be migrated automatically. Click '+ Add tweak' to rescan."), false);
                ToastOverlay.Show(Loc.Pick("Migration : aucun réglage retrouvé", "Migration: no tweak recovered"), ToastOverlay.Kind.Warn);
                return;
            }

            // Without the licence, the migration is only a preview: the names of non-failed
            // results go into the licence dialog's header. Unlocking during the dialog continues
            // to persist; declining restores the old session.
            if (!_w.Ctx.License.HasAccess(ProFeature.SmartMigration))
            {
                _w.Ctx.Telemetry.Track("migration_previewed", new Dictionary<string, object?>
                {
                    ["migrated"] = report.MigratedCount,
                    ["total"] = report.TotalCheats,
                    ["origin"] = "run"
                });
                var names = string.Join(", ",
                    report.Results.Where(r => r.Status != CheatMigrationStatus.Failed).Select(r => r.CheatName));
                var header = Loc.F("Wall.MigrationPreview", report.MigratedCount, report.TotalCheats, names);
                var unlocked = _w.OpenLicenseDialog(ProFeature.SmartMigration, header)
                    && _w.Ctx.License.HasAccess(ProFeature.SmartMigration);
                if (!IsCurrentRunMigration(cts, mem, oldCfg)) return;
                if (!unlocked)
                {
                    ClearMigrationState(cts);
                    engineRestored = true;
                    OnEnter();
                    _w.Status(header, true);
                    return;
                }
            }

            // PersistMigration writes the migrated profile. Config and path are swapped in, the
            // library and stepper are refreshed, and then OnLeave and OnEnter rebuild the session
            // on the new profile.
            var (newCfg, newPath) = VersionMigrator.PersistMigration(_w.Ctx.Store, report, oldPath);
            _w.Ctx.Telemetry.Track("migration_applied", new Dictionary<string, object?>
            {
                ["migrated"] = report.MigratedCount,
                ["total"] = report.TotalCheats,
                ["origin"] = "run"
            });
            ClearMigrationState(cts);
            engineRestored = true;

            _w.Ctx.Config = newCfg;
            _w.Ctx.ConfigPath = newPath;
            _w.PageProcess.RefreshLibrary();
            _w.SyncStepperTooltips();
            OnLeave(); OnEnter();

            var summary = ProcessPage.FormatMigrationSummary(report);
            // Success is flagged only when every tweak migrated; 7 of 8, for example, gives a
            // warning toast.
            _w.Status(summary, report.MigratedCount == report.TotalCheats);
            ToastOverlay.Show(summary, report.MigratedCount == report.TotalCheats
                ? ToastOverlay.Kind.On : ToastOverlay.Kind.Warn);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns quietly; finally still runs.
            return;
        }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "migration_run", true);
            if (IsCurrentRunMigration(cts, mem, oldCfg))
            {
                ClearMigrationState(cts);
                engineRestored = true;
                OnEnter();
                _w.Status(Loc.Pick("✗ Migration impossible : " + ex.Message, "✗ Migration failed: " + ex.Message), false);
            }
        }
        finally
        {
            // Acts only if this run still owns _migrateCts. It rebuilds the engine when no path
            // did so, the page is visible, the game is alive, memory and config are unchanged and
            // present, and no engine exists.
            if (ReferenceEquals(_migrateCts, cts))
            {
                ClearMigrationState(cts);
                if (!engineRestored &&
                    Visibility == Visibility.Visible && !_processExited &&
                    ReferenceEquals(_w.Ctx.Memory, mem) && _w.Ctx.Config is not null &&
                    _w.Ctx.Engine is null)
                    OnEnter();
            }
        }
    }

    private void ClearMigrationState(CancellationTokenSource cts)
    {
        // Only the owning run may clear the state, so an older run cannot clear a newer run's
        // token source or re-enable its UI.
        if (!ReferenceEquals(_migrateCts, cts)) return;
        _migrateCts = null; _migrateTask = null;
        cts.Dispose();
        SetRunMigrationUiBusy(false);
    }

    private bool IsCurrentRunMigration(
        CancellationTokenSource cts, GameMemory mem, GameConfig cfg)
        => ReferenceEquals(_migrateCts, cts) && !cts.IsCancellationRequested &&
           Visibility == Visibility.Visible && !_processExited &&
           !SafeHasExited(_w.Ctx.Process) && ReferenceEquals(_w.Ctx.Memory, mem) &&
           ReferenceEquals(_w.Ctx.Config, cfg);

    // Chasse les miroirs (HUD) de la ligne
    private async void OnMirrors(object s, RoutedEventArgs e)
    {
        // Only one hunt runs at a time, and a locked feature is offered for unlock first. The row
        // must be OFF, because a frozen value would only match copies of itself. The live value
        // comes from the engine and a failed read stops the hunt.
        if (_mirrorBusy) return;
        if ((s as FrameworkElement)?.Tag is not CheatRow row) return;
        if (!_w.Ctx.License.HasAccess(ProFeature.PointerMirror))
        {
            if (!_w.OpenLicenseDialog(ProFeature.PointerMirror) ||
                !_w.Ctx.License.HasAccess(ProFeature.PointerMirror))
                return;
        }
        if (_w.Ctx.Engine is not { } eng || _w.Ctx.Memory is not { } mem ||
            row.ResolvedAddr is not { } addr) return;
        if (row.Enabled)
        {
            _w.Status(Loc.Pick("Mets le réglage sur OFF d'abord, sinon on ne cherche que des copies de la valeur figée", "Turn the tweak OFF first, otherwise we only match copies of the frozen value"), false);
            return;
        }
        if (!eng.TryRead(row.Spec.Name, out var live)) { _w.Status(Loc.Pick("Lecture impossible (adresse perdue ?)", "Cannot read value (address lost?)"), false); return; }

        // The first pass seeds candidates from memory; later passes refine the stored seeds
        // against the new live value.
        var firstPass = row.MirrorSeeds is null;
        var prog = MirrorProgress;

        _mirrorBusy = true; prog.Visibility = Visibility.Visible;
        _w.Status(firstPass
            ? Loc.Pick($"Recherche des adresses à {live:0.##}…", $"Searching addresses matching {live:0.##}…")
            : Loc.Pick($"Filtrage des {row.MirrorSeeds!.Count:N0} candidats à {live:0.##}…", $"Filtering {row.MirrorSeeds!.Count:N0} candidates at {live:0.##}…"), false);
        try
        {
            var type = row.Spec.Type;                       // type de la ligne
            var prior = row.MirrorSeeds;
            // Seeding is capped at 500 000 candidates; both scans run off the UI thread.
            var hits = await Task.Run(() => firstPass
                ? MirrorFinder.Seed(mem, type, live, addr, maxCandidates: 500_000)
                : MirrorFinder.Refine(mem, prior!, live, addr));

            // Results are dropped when the engine was replaced or the row deleted during the scan.
            if (!StillCurrent(eng, row)) return;
            if (hits.Count == 0)
            {
                _w.Ctx.Telemetry.Track("mirror_hunt_run", new Dictionary<string, object?>
                {
                    ["outcome"] = "none",
                    ["mirrors_count"] = 0
                });
                row.MirrorSeeds = null;
                // With no hits the seeds are cleared and an empty list is attached, which also
                // drops any mirrors already attached.
                row.MirrorCount = eng.AttachMirrors(row.Spec.Name, Array.Empty<long>());
                row.Refresh();
                _w.Status(firstPass
                    ? Loc.Pick("Aucun miroir : cette adresse est probablement déjà la vraie valeur", "No mirrors found: this address is likely already the true value")
                    : Loc.Pick("Plus aucun miroir ne suit : relance « ⋯ → Chasser les miroirs » pour repartir d'un scan neuf", "No mirrors remain: run '⋯ → Hunt HUD mirrors' again to start fresh"), false);
                return;
            }
            row.MirrorSeeds = hits;
            // Thresholds: more than 64 hits keeps seeds only, asking for another pass; 9 to 64
            // attaches mirrors for this session only; 8 or fewer also tries to save static chains.
            if (hits.Count > 64)
            {
                _w.Ctx.Telemetry.Track("mirror_hunt_run", new Dictionary<string, object?>
                {
                    ["outcome"] = "too_many",
                    ["mirrors_count"] = hits.Count
                });
                row.Refresh();
                _w.Status(Loc.Pick($"{hits.Count:N0} adresses à {live:0.##} : fais bouger la valeur en jeu puis relance « ⋯ → Chasser les miroirs » pour filtrer", $"{hits.Count:N0} addresses at {live:0.##}: change the value in-game then run '⋯ → Hunt HUD mirrors' again"), false);
                return;
            }

            var addrs = hits.Select(h => h.Address).ToList();
            row.MirrorCount = eng.AttachMirrors(row.Spec.Name, addrs);   // actifs dès la session
            row.Refresh();
            if (hits.Count > 8)
            {
                _w.Ctx.Telemetry.Track("mirror_hunt_run", new Dictionary<string, object?>
                {
                    ["outcome"] = "session_only",
                    ["mirrors_count"] = row.MirrorCount
                });
                _w.Status(Loc.Pick(
                    $"✓ {row.MirrorCount} miroirs actifs (session) : refais bouger la valeur puis relance « ⋯ → Chasser les miroirs » (≤ {8}) pour les sauvegarder",
                    $"✓ {row.MirrorCount} active mirrors (session): change value again and re-run '⋯ → Hunt HUD mirrors' (≤ {8}) to persist"), false);
                return;
            }

            // Peu de survivants : cherche des chaînes statiques pour les REJOUER au prochain lancement
            _w.Status(Loc.Pick($"✓ {row.MirrorCount} miroir(s) trouvé(s) : sauvegarde des chaînes dans le profil…", $"✓ {row.MirrorCount} mirror(s) found: saving chains to profile…"), false);
            try
            {
                // Chain resolution runs off the UI thread. Only non-empty results are stored in
                // the spec and saved, so they apply on later launches.
                var persisted = await Task.Run(() => MirrorFinder.ResolveChains(mem, addrs));
                if (!StillCurrent(eng, row)) return;
                if (persisted.Count > 0)
                {
                    row.Spec.MirrorPointers = persisted;
                    SaveCfg();
                    row.Refresh();
                    _w.Ctx.Telemetry.Track("mirror_hunt_run", new Dictionary<string, object?>
                    {
                        ["outcome"] = "persisted",
                        ["mirrors_count"] = row.MirrorCount
                    });
                    _w.Status(Loc.Pick($"✓ {row.MirrorCount} miroir(s) sauvegardé(s) dans le profil ({persisted.Count} chaîne(s)) : actif automatiquement aux prochains lancements !", $"✓ {row.MirrorCount} mirror(s) saved to profile ({persisted.Count} chain(s)): active automatically on future launches!"), false);
                }
                else
                {
                    _w.Ctx.Telemetry.Track("mirror_hunt_run", new Dictionary<string, object?>
                    {
                        ["outcome"] = "session_only",
                        ["mirrors_count"] = row.MirrorCount
                    });
                    _w.Status(Loc.Pick($"✓ {row.MirrorCount} miroir(s) épinglé(s) pour cette session (aucune chaîne statique trouvée)", $"✓ {row.MirrorCount} mirror(s) pinned for this session (no static chain found)"), false);
                }
            }
            catch (Exception perr)
            {
                _w.Ctx.Telemetry.TrackException(perr, "mirror_hunt", true);
                if (StillCurrent(eng, row))
                    _w.Status(Loc.Pick("⚠ sauvegarde chaînes miroirs : " + perr.Message, "⚠ save mirror chains: " + perr.Message), false);
            }
        }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "mirror_hunt", true);
            if (StillCurrent(eng, row))
                _w.Status(Loc.Pick("⚠ scan miroirs : " + ex.Message, "⚠ mirror scan: " + ex.Message), false);
        }
        finally
        {
            // Always releases the busy flag and hides the progress bar, even after an early
            // return.
            _mirrorBusy = false;
            prog.Visibility = Visibility.Collapsed;
        }
    }

    // R1 : garde anti-résultat périmé — ignore le calcul si le moteur a été remplacé (ré-attachement) ou si la ligne a été supprimée pendant Task.Run.
    private bool StillCurrent(PatchEngine eng, CheatRow row)
        => ReferenceEquals(_w.Ctx.Engine, eng) && _rows.Contains(row);

    /// <summary>Ferme la fenêtre « Valeurs voisines » si elle est ouverte.</summary>
    private void CloseNeighborsWindow()
    {
        // The field is cleared even if Close throws, so the next open starts a fresh window.
        try { _neighborsWin?.Close(); } catch { /* fenêtre déjà fermée entre-temps */ }
        _neighborsWin = null;
    }

    private MenuItem BuildNeighborSpyMenu(IMemorySource mem, CheatRow row, long anchorAddr)
    {
        var item = new MenuItem
        {
            Header = Loc.Pick("🔍 Valeurs voisines (en direct)…", "🔍 Nearby values (live)…"),
            ToolTip = Loc.Pick(
                "Ouvre la fenêtre temps réel des champs voisins du même objet pour les ajouter en 1 clic sans rescanner",
                "Opens the live nearby-fields inspector on the same object to derive sibling tweaks in 1 click"),
        };
        item.Click += (_, _) => OpenNeighborsWindow(mem, row, anchorAddr);
        return item;
    }

    private void OpenNeighborsWindow(IMemorySource mem, CheatRow row, long anchorAddr)
    {
        // At most one window is open at a time. The shown value is the last live reading if above
        // 0, else the scan value, else 0. A guard value is passed only for floor and freeze.
        CloseNeighborsWindow();
        var liveValue = row.LastLiveValue > 0 ? row.LastLiveValue : (row.Spec.ScanValue ?? 0);
        double? guardValue = row.Spec.Write.Operation is "floor" or "freeze"
            ? row.Spec.Write.Value
            : (double?)null;
        // The licence dialog for StructureSpy is owned by the neighbors window, so it appears
        // above it.
        _neighborsWin = new NeighborsWindow(mem, row.Spec, anchorAddr, liveValue, guardValue,
            onCreate: (nf, zeroFreeze) => CreateSiblingCheatFromNeighbor(row, anchorAddr, nf, zeroFreeze),
            requestUnlock: () => _w.Ctx.License.HasAccess(ProFeature.StructureSpy)
                || (_w.OpenLicenseDialog(ProFeature.StructureSpy, owner: _neighborsWin)
                    && _w.Ctx.License.HasAccess(ProFeature.StructureSpy)))
        {
            Owner = _w
        };
        // Clearing the field on close stops later calls from acting on a closed window.
        _neighborsWin.Closed += (_, _) => _neighborsWin = null;
        _neighborsWin.Show();
    }

    private void CreateSiblingCheatFromNeighbor(
        CheatRow parentRow, long parentAddr, NeighborField nf, bool zeroFreeze = false)
    {
        // R1 : garde anti-relance périmée — le jeu peut se fermer ou le profil changer pendant la fenêtre
        if (_processExited || _w.Ctx.Config is not { } cfg || _w.Ctx.Memory is null ||
            !_rows.Contains(parentRow)) return;
        // A zero-freeze sibling is named automatically and frozen at 0 right away. Otherwise the
        // user names it in a dialog, and the guards are checked again after that modal wait.
        string name;
        if (zeroFreeze)
        {
            var baseName = Loc.Pick("Pénalité " + parentRow.Spec.Name, "Penalty " + parentRow.Spec.Name);
            name = baseName;
            // Numbering starts at 2 and the comparison ignores case: "Penalty Health", then
            // "Penalty Health #2", "#3", and so on.
            var take = 2;
            while (cfg.Cheats.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                name = $"{baseName} #{take}";
                take++;
            }
        }
        else
        {
            // R9 : le dialogue de nom s'ouvre au-dessus de la fenêtre des voisins si elle est chargée
            var defaultName = parentRow.Spec.Name + " (" + nf.OffsetHex + ")";
            // The name dialog is owned by the neighbors window when it is loaded and copies its
            // Topmost, so it is not hidden behind it.
            var owner = _neighborsWin is { IsLoaded: true } ? (Window)_neighborsWin : _w;
            var ren = new RenameWindow(defaultName,
                Loc.Pick("Nom du nouveau réglage", "New tweak name"), Loc.Pick("Créer", "Create")) { Owner = owner, Topmost = owner.Topmost };
            ren.Title = Loc.Pick($"Nouveau réglage voisin ({nf.OffsetHex} = {FoundValue.FormatDisplay(nf.Value)})", $"New nearby tweak ({nf.OffsetHex} = {FoundValue.FormatDisplay(nf.Value)})");
            if (ren.ShowDialog() != true) return;
            // R1 : re-garde après le dialogue modal
            if (_processExited || !ReferenceEquals(_w.Ctx.Config, cfg) || _w.Ctx.Memory is null ||
                !_rows.Contains(parentRow)) return;
            name = ren.Result.Trim();

            // Here duplicates are checked ignoring case; an empty or taken name aborts with a
            // status message.
            if (name.Length == 0 || cfg.Cheats.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                _w.Status(Loc.Pick($"✗ Le nom « {name} » est vide ou déjà utilisé.", $"✗ Name \"{name}\" is empty or already used."), false); return;
            }
        }

        // The first hotkey from F6–F12, then F5, that no tweak uses yet, ignoring case; when all
        // are taken, the sibling gets no hotkey.
        var usedKeys = cfg.Cheats.Select(c => c.Hotkey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hotkey = new[] { "F6", "F7", "F8", "F9", "F10", "F11", "F12", "F5" }
            .FirstOrDefault(k => !usedKeys.Contains(k)) ?? "";
        // Zero-freeze uses freeze at 0; otherwise the op and value are suggested from the name and
        // the field's value. Delta mirrors the value for add and subtract, else 100. Writes repeat
        // every 100 ms and are restored on exit.
        var op = zeroFreeze ? "freeze" : CheatDefaults.SuggestOperation(name);
        var val = zeroFreeze ? 0.0 : CheatDefaults.SuggestValue(op, nf.Value);
        var write = new WriteSpec
        {
            Operation = op,
            Value = val,
            Delta = op is "add" or "subtract" ? val : 100,
            PeriodMs = 100,
            RestoreOnExit = true,
        };
        var spec = StructureSpy.DeriveSiblingCheat(
            parentRow.Spec, parentAddr, nf, name, write, hotkey, _w.Ctx.Memory);

        // The spec is saved before resolution, so the profile keeps it even if it does not resolve
        // now.
        cfg.Cheats.Add(spec);
        SaveCfg();

        long? addr = null;
        var activated = false;
        if (_w.Ctx.Engine is { } eng)
        {
            // An unresolved sibling keeps a null address, and auto-resolve takes over; only a
            // resolved zero-freeze sibling is enabled immediately.
            if (eng.ResolveCheat(spec, out var a))
            {
                addr = a;
                if (zeroFreeze)
                {
                    // zeroFreeze : la pénalité est figée à 0 tout de suite
                    activated = eng.Enable(spec.Name);
                }
            }
        }

        var row = new CheatRow
        {
            Spec = spec,
            Enabled = activated,
            ResolvedAddr = addr,
            MirrorCount = _w.Ctx.Engine?.MirrorCount(spec.Name) ?? 0,
            ButtonText = spec.Write.Operation is "add" or "subtract"
                ? $"{spec.Write.Delta:+0.##;-0.##;0}"
                : (activated ? "ON" : "OFF"),
            Value = (_w.Ctx.Engine?.TryRead(spec.Name, out var v) == true)
                ? FoundValue.FormatDisplay(v)
                : "—"
        };

        // Zero-freeze also resets the parent's clamp counter and hides the banner, so it does not
        // reopen on the next tick.
        _rows.Add(row);
        if (zeroFreeze)
        {
            // pénalité neutralisée : remet le compteur de clamp du parent à 0 et masque la bannière
            parentRow.ClampTicks = 0;
            ClampBanner.Visibility = Visibility.Collapsed;
        }
        CollectionViewSource.GetDefaultView(_rows).Refresh();
        Sub.Text = $"{cfg.Cheats.Count} {Loc.Pick("réglage(s)", "tweak(s)")}";
        ExeTxt.Text = cfg.ProcessName;

        // TryAdd leaves any existing binding with its current owner.
        if (!string.IsNullOrEmpty(spec.Hotkey) && HotkeyMap.Binding.TryParse(spec.Hotkey) is { } hb)
            _w.Ctx.CheatKeys.TryAdd($"{hb.Vk}|{hb.Ctrl}|{hb.Alt}|{hb.Shift}", spec.Name);

        AudioCue.Play(AudioCue.Cue.On);
        _w.Ctx.Telemetry.Track("sibling_derived", new Dictionary<string, object?>
        {
            ["resolved"] = addr.HasValue,
            ["zero_freeze"] = zeroFreeze
        });
        ToastOverlay.Show(activated ? Loc.Pick($"✓ « {name} » mis à 0 (ON) !", $"✓ \"{name}\" set to 0 (ON)!") : Loc.Pick($"✓ Réglage voisin « {name} » ajouté ({nf.OffsetHex}) !", $"✓ Sibling tweak \"{name}\" added ({nf.OffsetHex})!"), ToastOverlay.Kind.On);
        _w.Status(activated
            ? Loc.Pick($"✓ « {name} » créé et activé à 0 ({spec.Pointers.Count} chaîne(s) héritée(s)) : le plafond bloqué devrait disparaître !", $"✓ \"{name}\" created and frozen at 0 ({spec.Pointers.Count} inherited chain(s)): the cap should now clear!")
            : (addr.HasValue
                ? Loc.Pick($"✓ Réglage « {name} » créé instantanément ({spec.Pointers.Count} chaîne(s) héritée(s)) !", $"✓ Tweak \"{name}\" created instantly ({spec.Pointers.Count} inherited chain(s))!")
                : Loc.Pick("✓ Réglage « " + name + " » créé : non résolu pour l'instant, l'auto-résolution le suivra", "✓ Tweak \"" + name + "\" created: not resolved yet, auto-resolve will track it")), addr.HasValue);
    }

    public void OnLeave()
    {
        // Order matters: the automatic outcome is sent while the community state is still intact,
        // then the migration is cancelled without waiting, the timer stopped, the neighbors window
        // closed and any hotkey capture ended. The engine is not disposed here; callers do that.
        SendAutomaticOutcome();
        CancelMigration(0);   // page quittée : ne laisse pas tourner la migration en arrière-plan
        _timer.Stop();
        CloseNeighborsWindow();
        EndCapture();
    }
}
