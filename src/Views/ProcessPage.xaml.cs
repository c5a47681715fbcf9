/*
 * Runs the page where the user picks a game process to attach to, browses saved profiles and
 * discovered installed games, and optionally lets a three-second timer attach on its own to a
 * running game that matches a library profile. After any attach, a matching saved profile is
 * offered in a banner; otherwise a community catalog lookup may offer a shared profile preview or
 * send the user to the Scan page. Process capture, profile matching, catalog lookups and version
 * migration run off the UI thread. After each await, a generation counter, token or memory
 * reference is checked, so late results for a changed game or hidden page are dropped. Attached
 * process, memory, active config and preferences live in the main window's context, and Init must
 * run before the page is used.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

public partial class ProcessPage : UserControl
{
    public ProcessPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Main window handed in by Init; null until then, and almost every member dereferences it with
    /// the null-forgiving operator, so they must not run before Init.
    /// </summary>
    private MainWindow? _w;
    /// <summary>
    /// Raised while this code itself sets AutoWatchBox.IsChecked or ProcCombo.Text, so
    /// OnAutoWatchChanged and OnComboText ignore those programmatic changes instead of treating
    /// them as user input.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Pid of the last process attached, by auto-watch, a manual attach or OnEnter; auto-watch
    /// skips a process with this id so the same running instance is not re-attached on every tick.
    /// Reset to null when auto-watch is switched on.
    /// </summary>
    private int? _lastAutoAttachedPid;
    /// <summary>
    /// Per-process-name retry deadlines in Environment.TickCount64 milliseconds, compared
    /// case-insensitively; set after an unrecognized capture or a failed attach, and cleared on
    /// page entry, manual refresh and when auto-watch is enabled.
    /// </summary>
    private readonly Dictionary<string, long> _attachBackoff = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One minute of back-off: a failure at tick 5,000,000 blocks that process name until tick
    /// 5,060,000.
    /// </summary>
    private const long AttachBackoffMs = 60_000;
    /// <summary>
    /// Re-entrancy guard: the timer fires every three seconds, but one check can outlast that while
    /// it awaits a capture.
    /// </summary>
    private bool _autoWatchBusy;
    /// <summary>
    /// Bumped by ResetCommunity; each lookup remembers the value it started with and drops its
    /// result once the value has moved on.
    /// </summary>
    private int _communityGen;
    /// <summary>
    /// Token source of the lookup in flight; RunLookupAsync creates it, and ResetCommunity cancels
    /// and disposes it.
    /// </summary>
    private CancellationTokenSource? _communityCts;
    /// <summary>
    /// Best listing from the last successful lookup; the banner's preview button opens its Id.
    /// </summary>
    private CatalogListing? _communityBest;
    /// <summary>
    /// Shared-profile id waiting for its game to be attached; only OpenPendingImport clears it,
    /// right before it opens the preview.
    /// </summary>
    private string? _pendingImportId;
    /// <summary>
    /// Kept as a function rather than a string so RefreshCommunityLocale can re-evaluate the banner
    /// text in the current language.
    /// </summary>
    private Func<string>? _communityText;
    private CommunityPreviewWindow? _preview;
    private List<LibItem> _libItems = [];
    private List<GameItem> _gameItems = [];
    /// <summary>
    /// Stops a second AutoCovers pass from starting while one is still awaiting downloads.
    /// </summary>
    private bool _autoCoversRunning;
    private enum LibTab { Trainers, Games }
    private LibTab _activeTab = LibTab.Trainers;
    /// <summary>
    /// Set once the user clicks a tab; after that, RefreshLibrary and ApplyTabAndFilter stop
    /// choosing the tab themselves.
    /// </summary>
    private bool _userPickedTab;
    /// <summary>
    /// Cached discovery result; setting it to null makes the next RefreshGames scan the installed
    /// games again.
    /// </summary>
    private IReadOnlyList<GameDiscovery.DiscoveredGame>? _discovered;
    /// <summary>
    /// Counts of items actually shown after any search-driven tab switch; UpdateCountBadge uses
    /// both to decide whether to show the empty-state card.
    /// </summary>
    private int _shownLib;
    private int _shownGames;
    /// <summary>
    /// Non-null exactly while a migration is running (see IsMigrating); cleared before disposal so
    /// late callbacks fail IsCurrentMigration.
    /// </summary>
    private CancellationTokenSource? _migrateCts;
    /// <summary>
    /// Migration task kept so CancelMigration can wait a short time for it to finish.
    /// </summary>
    private Task? _migrateTask;
    /// <summary>
    /// Ensures at most one license prompt is queued on the dispatcher at a time.
    /// </summary>
    private bool _autoWatchPromptPending;

    /// <summary>
    /// The same three conditions SyncWatcher uses to start the timer, plus a null check on the
    /// window; CheckAutoWatchAsync re-tests them after its await, because any of them can change
    /// meanwhile.
    /// </summary>
    private bool AutoWatchAllowed() =>
        _w != null && _w.Ctx.Prefs.AutoAttach
        && _w.Ctx.License.HasAccess(ProFeature.AutoWatch)
        && Visibility == Visibility.Visible;

    /// <summary>
    /// Timer entry point. As async void, it catches every exception and sends it to telemetry so
    /// none reaches the dispatcher, and the busy flag drops ticks that arrive while a previous
    /// check is still awaiting.
    /// </summary>
    private async void CheckAutoWatch()
    {
        if (_autoWatchBusy) return;
        _autoWatchBusy = true;
        try { await CheckAutoWatchAsync(); }
        catch (Exception ex) { _w?.Ctx.Telemetry.TrackException(ex, "auto_watch"); }
        finally { _autoWatchBusy = false; }
    }

    private async Task CheckAutoWatchAsync()
    {
        // Conditions no longer hold, so the timer is stopped here; it only restarts through
        // SyncWatcher.
        if (!AutoWatchAllowed())
        {
            _watcher.Stop();
            return;
        }
        // No watched profiles yet, a migration in progress or an open preview dialog: this tick
        // does nothing, but the timer keeps running.
        if (_watchEntries.Count == 0 || IsMigrating || IsPreviewOpen) return;
        // Running process names are gathered once per tick, so entries whose process is absent are
        // skipped cheaply before the more expensive ProcessFinder lookup.
        var runningNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            // ProcessName can throw for a process that exited during enumeration; such a process
            // is just left out.
            try { runningNames.Add(p.ProcessName); } catch { }
            p.Dispose();
        }
        var now = Environment.TickCount64;
        // Plusieurs configs peuvent partager ce processus (variantes) : on les essaie
        // dans l'ordre pour trouver la première dont la signature mémoire matche.
        foreach (var entry in _watchEntries.ToArray())
        {
            var procName = entry.Config.ProcessName;
            // Only names ending in .exe are prechecked: "game.exe" loses its last four characters
            // to become "game", matching ProcessName, which has no extension. Other names go
            // straight to ProcessFinder.
            if (procName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && !runningNames.Contains(procName[..^4])) continue;
            // Skips a process name still inside its one-minute back-off window.
            if (_attachBackoff.TryGetValue(procName, out var retryAt) && now < retryAt) continue;
            var found = ProcessFinder.Find(procName);
            if (found.Count == 0) continue;
            // Only the first match is used; the other Process objects are disposed at once,
            // through Safe so a disposal error cannot stop the loop.
            var proc = found[0];
            foreach (var extra in found.Skip(1)) Safe(() => { extra.Dispose(); return 0; });
            // Already attached to this very instance, so move on to the next entry rather than
            // re-attaching.
            if (_lastAutoAttachedPid == proc.Id) { Safe(() => { proc.Dispose(); return 0; }); continue; }
            try
            {
                // Memory and store are captured before the await; the later reference check on
                // Memory tells whether another attach replaced the context during the capture.
                var mem = _w!.Ctx.Memory;
                var store = _w.Ctx.Store;
                // Capture + recherche config/carte sur un thread de travail : ne
                // doit JAMAIS bloquer l'UI.
                var (live, entries) = await Task.Run(() =>
                {
                    // Captures the live game and finds candidate profiles on a worker thread.
                    var l = LiveGame.Capture(proc);
                    return (l, store.Find(l));
                });
                // Relâche l'observateur uniquement si quelqu'un a changé de contexte
                // pendant la capture ; jeu fermé pendant l'attente = normal, silencieux.
                if (!AutoWatchAllowed() || IsMigrating || IsPreviewOpen || !ReferenceEquals(_w!.Ctx.Memory, mem) || !_w.IsLoaded)
                {
                    // Context changed or page hidden: give up for this tick without a back-off,
                    // since nothing failed for this game.
                    Safe(() => { proc.Dispose(); return 0; });
                    break;
                }
                // Chooses which of the candidate profiles, if any, fits both this watched entry
                // and the live capture; null starts a one-minute back-off for the process name.
                var recognized = ConfigStore.PickForAutoWatch(entries, entry, live);
                if (recognized == null)
                {
                    Safe(() => { proc.Dispose(); return 0; });
                    _attachBackoff[procName] = now + AttachBackoffMs;
                    continue;
                }
                // Anti-cheat modules are detected on the process before it is handed to the
                // context, and the warnings are stored right after the attach so later catalog
                // decisions can read them.
                ProcessFinder.TryEnableDebugPrivilege();
                var acWarnings = ProcessFinder.DetectAntiCheat(proc);
                _w.Ctx.Attach(proc);
                _w.Ctx.AntiCheatWarnings = acWarnings;
                if (acWarnings.Count > 0) _w.Ctx.Telemetry.Track("anticheat_detected", new() { ["count"] = acWarnings.Count });
                _w.Ctx.Config = recognized.Config;
                _w.Ctx.ConfigPath = recognized.Path;
                // Marks the config as chosen by auto-watch rather than by the user; OnLoadTrainer
                // sets the same flag to true.
                _w.Ctx.ConfigChosenExplicitly = false;
                _w.Ctx.Telemetry.Track("auto_watch_attached", new() { ["tweak_count"] = recognized.Config.Cheats.Count });
                _w.Ctx.Telemetry.Track("profile_loaded", new() { ["origin"] = "autowatch", ["version_match"] = recognized.VersionMatch, ["tweak_count"] = recognized.Config.Cheats.Count });
                // Remembered so the next ticks skip this instance.
                _lastAutoAttachedPid = proc.Id;
                _w.PageScan.ResetScan();
                // Bitness times eight gives the bit width shown in the subtitle, e.g. a Bitness of
                // 4 reads "32 bits".
                _w.SetSubTitle($"· {proc.ProcessName} (pid {proc.Id} · {_w.Ctx.Memory.Bitness * 8} bits)");
                AudioCue.Play(AudioCue.Cue.On);
                ToastOverlay.Show(Loc.Pick("Profil chargé : " + recognized.Config.Title, "Profile loaded: " + recognized.Config.Title), ToastOverlay.Kind.On);
                // Stopped after a successful attach; only SyncWatcher starts it again, for example
                // on page entry or a settings change.
                _watcher.Stop();
                // AfterAttach(true) returns true only when a pending profile link takes over, in
                // which case the Overlay page is not opened.
                if (AfterAttach(true)) break;
                _w.GoTo(Pg.Overlay);
            }
            catch (Exception ex)
            {
                // If Attach already stored this process in the context, the context holds it and
                // it must not be disposed here; otherwise it is released.
                if (!ReferenceEquals(_w!.Ctx.Process, proc))
                    Safe(() => { proc.Dispose(); return 0; });
                _w.Ctx.Telemetry.Track("attach_failed", new() { ["reason"] = GameLauncher.ClassifyAttachFailure(ex), ["method"] = "autowatch" });
                // Any failure starts the back-off, so a failing process is retried once a minute
                // rather than every three seconds.
                _attachBackoff[procName] = now + AttachBackoffMs;
                continue;
            }
            // Reached only after a successful attach: at most one attach per tick.
            break;
        }
    }

    /// <summary>
    /// Adds a chosen executable to the custom games store and clears the discovery cache, so
    /// RefreshGames rescans and the new card appears.
    /// </summary>
    private void OnAddLocalGame(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.Pick("Ajouter un jeu local à la bibliothèque", "Add a local game to the library"),
            Filter = Loc.Pick("Exécutable de jeu (*.exe)|*.exe", "Game executable (*.exe)|*.exe"),
        };
        if (dlg.ShowDialog(_w) != true) return;
        try
        {
            var g = CustomGamesStore.Add(dlg.FileName);
            _discovered = null;
            RefreshGames();
            _w!.Status(Loc.Pick($"✓ « {g.Name} » ajouté à ta bibliothèque. Clique sa carte pour lancer et attacher.", $"✓ \"{g.Name}\" added to your library. Click its card to launch and attach."), true);
        }
        catch (Exception ex) { _w!.Status(Loc.Pick("✗ Ajout impossible : " + ex.Message, "✗ Could not add: " + ex.Message), false); }
    }

    private void OnRemoveLocalGame(object s, RoutedEventArgs e)
    {
        e.Handled = true;   // ne doit pas remonter jusqu'à la carte (lancement du jeu)
        // Only cards that carry a GameItem with an executable path can be removed.
        if ((s as FrameworkElement)?.Tag is not GameItem gi || gi.D.ExePath == null) return;
        try
        {
            CustomGamesStore.Remove(gi.D.ExePath);
            _discovered = null;
            RefreshGames();
            _w!.Status(Loc.Pick($"« {gi.Name} » retiré de ta bibliothèque locale.", $"\"{gi.Name}\" removed from your local library."), false);
        }
        catch (Exception ex) { _w!.Status(Loc.Pick($"✗ Retrait impossible : {ex.Message}", $"✗ Could not remove: {ex.Message}"), false); }
    }

    /// <summary>
    /// Imports a profile file through the store, which returns the parsed config and its stored
    /// path; the context is told the file was written, then the library list is rebuilt.
    /// </summary>
    private void OnImportTrainer(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.Pick("Importer un profil SoloTweak", "Import SoloTweak profile"),
            Filter = Loc.Pick("Profil SoloTweak (*.solotweak;*.json)|*.solotweak;*.json|Tous les fichiers (*.*)|*.*", "SoloTweak profile (*.solotweak;*.json)|*.solotweak;*.json|All files (*.*)|*.*"),
        };
        if (dlg.ShowDialog(_w) != true) return;
        try
        {
            var (cfg, path) = _w!.Ctx.Store.ImportFrom(dlg.FileName);
            _w.Ctx.TrainerFileWritten(path, cfg);
            _w.Ctx.Telemetry.Track("profile_imported", new() { ["tweak_count"] = cfg.Cheats.Count });
            RefreshLibrary();
            _w.Status(Loc.Pick($"✓ Profil « {cfg.Title} » importé ({cfg.Cheats.Count} réglage(s))", $"✓ Profile \"{cfg.Title}\" imported ({cfg.Cheats.Count} tweak(s))"), true);
        }
        catch (Exception ex) { _w!.Status("✗ " + ex.Message, false); }
    }

    /// <summary>
    /// Downloads missing Steam covers one library item at a time. The list is snapshotted because
    /// RefreshLibrary can replace _libItems during an await; a failed or unsuccessful fetch just
    /// moves on to the next item.
    /// </summary>
    private async Task AutoCovers()
    {
        if (_autoCoversRunning) return;
        _autoCoversRunning = true;
        try
        {
            foreach (var item in _libItems.ToList())
            {
                // Items whose cover file already exists are skipped, so repeated calls only fetch
                // what is missing.
                if (File.Exists(_w!.Ctx.Store.CoverPath(item.Entry))) continue;
                bool ok;
                try { ok = await CoverService.FetchSteam(item.Entry, _w.Ctx.Store); }
                catch { continue; }
                if (!ok) continue;
                var img = CoverService.For(item.Entry, _w.Ctx.Store);
                await Dispatcher.InvokeAsync(() =>
                {
                    // The item is found again by path in the current list, because the list may
                    // have been rebuilt while downloading; if the profile is gone, nothing
                    // changes.
                    var i = _libItems.FindIndex(x => x.Entry.Path == item.Entry.Path);
                    // Records are immutable, so a copy with the new cover replaces the old item,
                    // and the filter is reapplied to rebind the list.
                    if (i >= 0) { _libItems[i] = _libItems[i] with { Cover = img }; ApplyLibFilter(); }
                });
            }
        }
        finally { _autoCoversRunning = false; }
    }

    /// <summary>
    /// Row model for a library card; the badge properties turn the two flags into WPF Visibility
    /// values for binding.
    /// </summary>
    private sealed record LibItem(ConfigStore.Entry Entry, string Title, string Version, string Cheats, ImageSource? Cover, bool IsRunning, bool IsOldBuild)
    {
        public Visibility RunningBadge => IsRunning ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OldBuildBadge => IsOldBuild ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A profile whose process is running offers attach; otherwise it offers load, which
        /// OnLibLoad may turn into a launch.
        /// </summary>
        public string LoadLabel => IsRunning
            ? Loc.Pick("⚡ Attacher", "⚡ Attach")
            : Loc.Pick("▶ Charger", "▶ Load");
    }

    /// <summary>
    /// Card model for a discovered game; Img is settable because it is filled in after
    /// construction.
    /// </summary>
    private sealed record GameItem(GameDiscovery.DiscoveredGame D, string Name, string Source, Visibility TrainerBadge)
    {
        public ImageSource? Img { get; set; }
        /// <summary>
        /// The remove button appears only for games whose Source is "Local", i.e. added through
        /// OnAddLocalGame.
        /// </summary>
        public Visibility LocalRemoveVis => Source == "Local" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the installed-games cards. Discovery runs on a worker only when the cache is empty,
    /// and any error is swallowed, so the list keeps its previous items.
    /// </summary>
    private async void RefreshGames()
    {
        try
        {
            var entries = _w!.Ctx.Store.ListAll();
            if (_discovered == null)
                _discovered = await Task.Run(GameDiscovery.Discover);
            _gameItems = _discovered.Select(g =>
            {
                var name = GameNaming.Prettify(g.Name);
                var gi = new GameItem(g, name, g.Source,
                    GameDiscovery.HasTrainer(g, entries) ? Visibility.Visible : Visibility.Collapsed);
                // Steam games with a positive AppId get their header image from the Steam CDN by
                // app id; all others get a tile generated from the prettified name.
                gi.Img = g.Source == "Steam" && g.AppId is > 0
                    ? new BitmapImage(new Uri($"https://cdn.akamai.steamstatic.com/steam/apps/{g.AppId}/header.jpg"))
                    : CoverService.Tile(name);
                return gi;
            }).ToList();
            ApplyGameFilter();
        }
        catch { }
    }

    internal bool IsPreviewOpen { get; private set; }
    internal string? PendingImportId => _pendingImportId;

    /// <summary>
    /// Lets the window cancel an open preview and wait up to waitMs for it to drain.
    /// </summary>
    internal void CancelPreview(int waitMs) => _preview?.CancelAndDrain(waitMs);

    // Lien profil : jeu attaché + catalogue dispo → on propose directement
    // l'aperçu du partage ; sinon (autre jeu / page Scan visible) on liste et on
    // l'ouvrira à l'attachement.
    internal void SetPendingImport(string id)
    {
        // The id is stored first, so it survives even when the preview cannot open right now.
        _pendingImportId = id;
        // A preview is already open: bring it forward. The new id stays pending and is replayed by
        // OpenCommunityPreview once that dialog closes.
        if (IsPreviewOpen)
        {
            _preview?.Activate();
            return;
        }
        // Queued with BeginInvoke so the preview opens after the current handler returns, not
        // inside it.
        if (IsAttachedForCatalog() && Visibility == Visibility.Visible)
            Dispatcher.BeginInvoke(OpenPendingImport);
        else
            ShowCommunityIdle();
    }

    private void ResetCommunity()
    {
        // Bumping the generation invalidates every lookup in flight before its token is even
        // cancelled.
        _communityGen++;
        var old = _communityCts;
        _communityCts = null;
        if (old != null)
        {
            // A token source can already be disposed by the time it is cancelled here; that case
            // is ignored.
            try { old.Cancel(); }
            catch (ObjectDisposedException) { }
            old.Dispose();
        }
        _communityBest = null;
        if (CommunityBanner != null) CommunityBanner.Visibility = Visibility.Collapsed;
    }

    private bool IsAttachedForCatalog()
    {
        // Attached means the context has memory and a process that has not exited. If reading
        // HasExited throws, Safe yields false and the process counts as still running.
        if (_w?.Ctx.Memory == null) return false;
        var p = _w.Ctx.Process;
        return p != null && !Safe(() => p.HasExited);
    }

    /// <summary>
    /// Picks the idle banner state in a fixed order: no catalog client shows nothing; a pending
    /// link with no attached game invites the user to attach; no attached game shows nothing; a
    /// pending link opens the preview; anti-cheat warnings show a blocked message; otherwise a
    /// search prompt.
    /// </summary>
    private void ShowCommunityIdle()
    {
        if (_w == null || _w.Ctx.Catalog == null) return;
        // Lien profil avec le mauvais jeu attaché : inviter à attacher celui du lien.
        if (_pendingImportId != null && !IsAttachedForCatalog())
        {
            ShowCommunity(() => Loc.T("Cat.PendingLink"));
            return;
        }
        if (!IsAttachedForCatalog()) return;   // respecte l'ordre vert (Idle) : jamais d'offre sans attache
        if (_pendingImportId != null)
        {
            Dispatcher.BeginInvoke(OpenPendingImport);
            return;
        }
        if (_w.Ctx.AntiCheatWarnings.Count > 0)
        {
            ShowCommunity(() => Loc.T("Cat.AntiCheatBlocked"));
            return;
        }
        ShowCommunity(() => Loc.T("Cat.SearchPrompt"), search: true);
    }

    // Retourne true si un lien profil prend le pas sur l'appelant (celui-ci s'arrête).
    internal bool AfterAttach(bool trainerFound)
    {
        // A pending profile link wins over everything: open it if this page is visible, otherwise
        // navigate to this page so it can be opened from here. Returns true so the caller stops.
        if (_w!.Ctx.Catalog != null && _pendingImportId != null)
        {
            if (Visibility == Visibility.Visible)
                Dispatcher.BeginInvoke(OpenPendingImport);
            else
                _w.GoTo(Pg.Process);
            return true;
        }
        // A local profile was found and no link is pending, so the caller carries on with its own
        // flow.
        if (trainerFound) return false;
        if (Visibility != Visibility.Visible) _w.GoTo(Pg.Process);
        // No local profile: run a community lookup that falls back to the Scan page. Returns true
        // because the lookup now owns navigation.
        BeginCommunityLookup(goToScanIfNone: true);
        return true;
    }

    // goToScanIfNone : depuis le chemin auto (pas d'interaction), si l'utilisateur est
    // sur cette page avec un jeu attaché, on bascule vers la page Scan quand la
    // communauté n'a rien. Depuis Process, on reste : le bouton local du scanner suffit.
    private void BeginCommunityLookup(bool goToScanIfNone)
    {
        if (_pendingImportId != null && _w!.Ctx.Catalog != null)
        {
            Dispatcher.BeginInvoke(OpenPendingImport);
            return;
        }
        // No catalog client, no opt-in or anti-cheat warnings: no network lookup. The auto path
        // goes straight to Scan, and the manual path shows the idle banner.
        if (_w!.Ctx.Catalog == null || !_w.Ctx.CatalogOptIn || _w.Ctx.AntiCheatWarnings.Count > 0)
        {
            if (goToScanIfNone)
                _w.GoTo(Pg.Scan);
            else
                ShowCommunityIdle();
            return;
        }
        // The task is discarded; exceptions inside RunLookupAsync's try block are handled there.
        _ = RunLookupAsync(CatalogTrigger.Auto, goToScanIfNone);
    }

    /// <summary>
    /// Manual search from the banner button; stays on this page when nothing is found.
    /// </summary>
    private async void OnCommunitySearch(object s, RoutedEventArgs e)
    {
        try { await RunLookupAsync(CatalogTrigger.Manual, goToScanIfNone: false); }
        catch (Exception ex) { _w!.Ctx.Telemetry.TrackException(ex, "catalog_search"); }
    }

    private async Task RunLookupAsync(CatalogTrigger trigger, bool goToScanIfNone)
    {
        // Resetting first cancels any earlier lookup and hides the banner; the generation read
        // right after belongs to this lookup only.
        ResetCommunity();
        var gen = _communityGen;
        var client = _w!.Ctx.Catalog;
        var mem = _w.Ctx.Memory;
        var proc = _w.Ctx.Process;
        // Nothing attached: stop, leaving the banner hidden by the reset.
        if (client == null || mem == null || proc == null) return;
        // The new token source belongs to this call, and its finally block disposes it.
        var cts = new CancellationTokenSource();
        _communityCts = cts;
        ShowCommunity(() => Loc.T("Cat.Searching"), scan: goToScanIfNone);
        try
        {
            // Identification (lecture mémoire du module) hors UI.
            var (target, sha) = await Task.Run(() => CommunityLive.Capture(proc), cts.Token);
            // Re-checked after every await: a reset, a different attached memory, a hidden page or
            // an unloaded window all discard the result.
            if (!IsCurrentCommunity(gen, mem)) return;
            var r = await client.LookupAsync(target, sha, trigger, cts.Token);
            if (!IsCurrentCommunity(gen, mem)) return;
            // Telemetry gets the status and the number of listings, with 0 when there is no value.
            _w.Ctx.Telemetry.TrackCatalogLookup(r.Status, r.Value?.Count ?? 0);
            // Only successful results are summarized; a failed status gives a null list, so Best
            // is null.
            IReadOnlyList<CatalogListing>? listings = r.IsOk ? r.Value : null;
            var best = CommunityLookupSummary.From(listings).Best;
            if (best != null)
            {
                _communityBest = best;
                // The text provider rebuilds the summary from the listings each time, so a
                // language change re-renders it correctly.
                ShowCommunity(() => CommunityLookupSummary.From(listings).Text, preview: true, scan: goToScanIfNone);
                return;
            }
            // Auto path with no usable listing: hide the banner and move to the Scan page.
            if (goToScanIfNone)
            {
                ResetCommunity();
                _w.GoTo(Pg.Scan);
                return;
            }
            var status = r.Status;
            var reason = r.Reason;  // capturé une fois pour le texte rejoué au changement de langue
            // A successful empty result and NotConfigured both read as "none found"; any other
            // status shows a failure message built from the captured status and reason.
            ShowCommunity(r.IsOk || status == CatalogStatus.NotConfigured
                    ? () => Loc.T("Cat.NoneFound")
                    : () => Loc.F("Cat.LookupFailed", CatalogMessages.Describe(status, reason)),
                search: true);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "catalog_lookup");
            if (IsCurrentCommunity(gen, mem))
            {
                // The auto path falls back to Scan on an error too, but only if this lookup is
                // still current.
                if (goToScanIfNone) { ResetCommunity(); _w.GoTo(Pg.Scan); return; }
                ShowCommunity(() => Loc.T("Cat.NoneFound"), search: true);
            }
        }
        finally
        {
            // A newer lookup may already have replaced the field, so it is cleared only if it
            // still holds this token source; disposal always happens.
            if (ReferenceEquals(_communityCts, cts)) _communityCts = null;
            cts.Dispose();
        }
    }

    // La bannière appartient au processus : un résultat tardif pour un jeu déjà
    // quitté/changé est jeté (pas d'« aperçu fantôme » pour un mauvais jeu).
    private bool IsCurrentCommunity(int gen, GameMemory mem)
        => gen == _communityGen && ReferenceEquals(_w!.Ctx.Memory, mem)
            && Visibility == Visibility.Visible && _w.IsLoaded;

    /// <summary>
    /// Stores the text provider and renders it now. Each of the three buttons is shown only when
    /// its flag is set, and the banner is made visible.
    /// </summary>
    private void ShowCommunity(Func<string> text, bool preview = false, bool search = false, bool scan = false)
    {
        _communityText = text;
        CommunityText.Text = text();
        CommunityPreviewBtn.Visibility = preview ? Visibility.Visible : Visibility.Collapsed;
        CommunitySearchBtn.Visibility = search ? Visibility.Visible : Visibility.Collapsed;
        CommunityScanBtn.Visibility = scan ? Visibility.Visible : Visibility.Collapsed;
        CommunityBanner.Visibility = Visibility.Visible;
    }

    private void RefreshCommunityLocale()
    {
        // Re-evaluates the stored text in the current language, only while the banner is showing.
        if (_communityText != null && CommunityBanner?.Visibility == Visibility.Visible)
            CommunityText.Text = _communityText();
    }

    private void OnCommunityPreview(object s, RoutedEventArgs e)
    {
        // Does nothing until a lookup has produced a best listing.
        var id = _communityBest?.Id;
        if (id != null) OpenCommunityPreview(id);
    }

    private void OnCommunityScan(object s, RoutedEventArgs e)
    {
        ResetCommunity();
        _w!.GoTo(Pg.Scan);
    }

    private void OnCommunityHide(object s, RoutedEventArgs e) => ResetCommunity();

    /// <summary>
    /// The pending id is consumed only once no preview is open, a game is attached and the page is
    /// visible; otherwise it stays pending for a later attempt.
    /// </summary>
    private void OpenPendingImport()
    {
        if (IsPreviewOpen) return;
        var id = _pendingImportId;
        if (id == null || !IsAttachedForCatalog() || Visibility != Visibility.Visible) return;
        _pendingImportId = null;
        OpenCommunityPreview(id);
    }

    /// <summary>
    /// Guarded against a second window; the finally block replays a link that arrived, or stayed
    /// pending, while no preview ended up open.
    /// </summary>
    private void OpenCommunityPreview(string id)
    {
        if (IsPreviewOpen) return;
        try { ShowCommunityPreview(id); }
        finally
        {
            // Publication ratée (jeu fermé/changé) ou seconde fenêtre bloquée :
            // le lien profil n'est jamais perdu → on rejouera.
            if (_pendingImportId != null && !IsPreviewOpen)
                Dispatcher.BeginInvoke(OpenPendingImport);
        }
    }

    /// <summary>
    /// Opens the shared-profile preview as a modal dialog. IsPreviewOpen stays true for its whole
    /// lifetime, which also pauses auto-watch, and a successful import becomes the found profile
    /// shown in the trainer banner.
    /// </summary>
    private void ShowCommunityPreview(string id)
    {
        // Memory and process are captured before the dialog, so the reference check after it can
        // tell whether the game changed meanwhile.
        if (!IsAttachedForCatalog() || _w!.Ctx.Memory is not { } mem || _w.Ctx.Process is not { } proc)
        {
            _w!.Status(Loc.T("Prev.NoGame"), false);
            return;
        }
        try
        {
            var window = new CommunityPreviewWindow(_w, id) { Owner = _w };
            _preview = window;
            IsPreviewOpen = true;
            try { window.ShowDialog(); }
            finally
            {
                // Cleared only if this window is still the tracked one, so a newer preview's state
                // is not wiped.
                if (ReferenceEquals(_preview, window)) { _preview = null; IsPreviewOpen = false; }
            }
            // An imported file is reported to the context even if the game changed during the
            // dialog, since the file has been written.
            if (window.Imported is { } result)
                _w.Ctx.TrainerFileWritten(result.Path, result.Config);
            // Le jeu peut s’être fermé pendant l’aperçu : pas de bannière pour un autre jeu.
            if (!ReferenceEquals(_w.Ctx.Memory, mem) || !_w.IsLoaded) return;
            if (window.Imported is not { } r)
            {
                // Closed without importing: restore a search prompt, unless the banner is already
                // showing something.
                if (CommunityBanner.Visibility != Visibility.Visible)
                    ShowCommunity(() => Loc.T("Cat.SearchPrompt"), search: true, scan: true);
                return;
            }
            ResetCommunity();
            // A profile with no target counts as matching; otherwise it matches when CompareTo
            // against the attached process returns an empty list.
            var match = r.Config.Target == null || r.Config.Target.CompareTo(GameTarget.FromProcess(proc)).Count == 0;
            _found = new ConfigStore.Entry(r.Path, r.Config, match);
            RefreshLibrary();
            FormatFoundBanner(_found);
            ShowTrainerBanner(_found);
            _w.SyncStepperTooltips();
            var msg = Loc.F("Prev.Imported", r.Added.Count);
            // Names of skipped items are appended to the status, comma-separated.
            if (r.Skipped.Count > 0) msg += " " + Loc.F("Prev.Skipped", string.Join(", ", r.Skipped));
            _w.Status(msg, true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _w!.Status(Loc.F("Prev.ImportFailed", ex.Message), false);
        }
    }

    /// <summary>
    /// Renames a library profile. When it is the active config file, the in-memory config is passed
    /// instead of the listed copy, so the rename works on what is currently loaded.
    /// </summary>
    private void OnLibRename(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not LibItem it) return;
        var win = new RenameWindow(it.Title) { Owner = _w };
        if (win.ShowDialog() != true) return;
        var entry = ConfigStore.IsSameFile(_w!.Ctx.ConfigPath, it.Entry.Path) && _w.Ctx.Config != null
            ? it.Entry with { Config = _w.Ctx.Config } : it.Entry;
        // Only IO and access errors are caught and reported; any other exception propagates.
        try { _w.Ctx.Store.Rename(entry, win.Result); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _w.Status(Loc.Pick($"✗ renommage impossible : {ex.Message}", $"✗ rename failed: {ex.Message}"), false); return;
        }
        RefreshLibrary();
    }

    /// <summary>
    /// Manual Steam cover fetch for one card; the library is rebuilt afterwards so a downloaded
    /// cover appears.
    /// </summary>
    private async void OnLibSteam(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not LibItem it) return;
        _w!.Status(Loc.Pick("Recherche de la jaquette Steam…", "Searching Steam cover art…"), false);
        try
        {
            var ok = await CoverService.FetchSteam(it.Entry, _w.Ctx.Store);
            _w.Status(ok ? Loc.Pick("✓ Jaquette Steam téléchargée", "✓ Steam cover downloaded") : Loc.Pick("✗ introuvable sur Steam", "✗ not found on Steam"), false);
            RefreshLibrary();
        }
        catch (Exception ex) { _w.Status(Loc.Pick($"✗ Jaquette Steam : {ex.Message}", $"✗ Steam cover: {ex.Message}"), false); }
    }

    /// <summary>
    /// Tries three routes in order: attach to the profile's running process; launch or attach
    /// through a discovered game matching the profile; otherwise tell the user to start the game.
    /// Until discovery has run, the launch route is skipped.
    /// </summary>
    private async void OnLibLoad(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not LibItem it) return;
        // Cancels any migration, waiting up to 300 ms, and hides stale banners before the attach.
        ClearTrainerBanner(300);
        try
        {
            var procName = it.Entry.Config.ProcessName;
            var running = GameLauncher.FindRunning(procName);
            if (running != null)
            {
                await GameLauncher.AttachAndRouteAsync(_w!, running, it.Entry);
                return;
            }
            if (_discovered != null
                && GameDiscovery.MatchForTrainer(it.Entry, _discovered) is { } g)
            {
                await GameLauncher.LaunchOrAttachAsync(_w!, g, it.Entry);
                return;
            }
            _w!.Status(Loc.Pick($"✗ {procName} n'est pas lancé. Démarre le jeu puis réessaie.", $"✗ {procName} is not running. Launch the game then try again."), false);
        }
        catch (Exception ex) { _w!.Status(Loc.Pick($"✗ Chargement impossible : {ex.Message}", $"✗ Load failed: {ex.Message}"), false); }
    }

    /// <summary>
    /// Launches the clicked game or attaches to it if it is already running, after clearing banners
    /// and cancelling any migration.
    /// </summary>
    private async void OnGameCardClick(object s, MouseButtonEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not GameItem gi) return;
        ClearTrainerBanner(300);
        try { await GameLauncher.LaunchOrAttachAsync(_w!, gi.D); }
        catch (Exception ex) { _w!.Status(Loc.Pick($"✗ Lancement impossible : {ex.Message}", $"✗ Launch failed: {ex.Message}"), false); }
    }

    private void OnLibDelete(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not LibItem it) return;
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show(_w!, Loc.Pick($"Supprimer le profil « {it.Title} » ?\n{it.Entry.Path}", $"Delete profile \"{it.Title}\"?\n{it.Entry.Path}"), Loc.Pick("Bibliothèque", "Library"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { _w.Ctx.Store.Delete(it.Entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _w.Status(Loc.Pick($"✗ suppression impossible : {ex.Message}", $"✗ delete failed: {ex.Message}"), false); return; }
        // Clears the active config and the banner if they refer to the deleted profile.
        ClearDeletedActiveConfig(it.Entry);
        RefreshLibrary();
        _w.SyncStepperTooltips();
        _w.Status(Loc.Pick($"Profil « {it.Title} » supprimé de la bibliothèque.", $"Profile \"{it.Title}\" deleted from library."), false);
    }

    /// <summary>
    /// Deletes superseded builds, keeping the newest per game. The confirmation lists at most six:
    /// with 9 old builds it shows 6 lines and "… and 3 more". Files that fail with IO or access
    /// errors are skipped silently, and the final count covers only successful deletions.
    /// </summary>
    private void OnCleanOldBuilds(object s, RoutedEventArgs e)
    {
        var old = ConfigStore.FindOldBuilds(_w!.Ctx.Store.ListAll());
        // Nothing to clean: the button was stale, so the library is rebuilt to hide it.
        if (old.Count == 0) { RefreshLibrary(); return; }
        var names = string.Join("\n", old.Take(6).Select(o =>
            $"• {o.Config.Title} ({ConfigStore.VersionTag(o.Config.Target)})"));
        if (old.Count > 6) names += Loc.Pick($"\n… et {old.Count - 6} autre(s)", $"\n… and {old.Count - 6} more");
        var ok = MessageBox.Show(_w,
            Loc.Pick($"Supprimer {old.Count} ancien(s) build(s) obsolète(s) ?\n(La version la plus récente de chaque jeu est conservée.)\n\n{names}",
            $"Delete {old.Count} obsolete old build(s)?\n(The newest version of each game is kept.)\n\n{names}"),
            Loc.Pick("Nettoyer anciens builds", "Clean old builds"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ok != MessageBoxResult.Yes) return;
        int deleted = 0;
        foreach (var entry in old)
        {
            try
            {
                _w.Ctx.Store.Delete(entry);
                ClearDeletedActiveConfig(entry);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        RefreshLibrary();
        _w.SyncStepperTooltips();
        _w.Status(Loc.Pick($"✓ {deleted} ancien(s) build(s) supprimé(s).", $"✓ {deleted} old build(s) deleted."), true);
    }

    private void OnTabTrainers(object s, RoutedEventArgs e)
    {
        _userPickedTab = true;
        _activeTab = LibTab.Trainers;
        ApplyTabAndFilter();
    }

    private void OnTabGames(object s, RoutedEventArgs e)
    {
        _userPickedTab = true;
        _activeTab = LibTab.Games;
        ApplyTabAndFilter();
    }

    /// <summary>
    /// Rebuilds the library from the store. Running badges come from process names in _all, so
    /// Refresh must run before this to keep them current. This also refreshes the auto-watch list,
    /// old-build flags, the found-profile banner text, tab choice, game cards and missing covers.
    /// </summary>
    internal void RefreshLibrary()
    {
        RefreshCommunityLocale();
        // Quels processus de profil tournent en ce moment ? (_all est déjà à jour.)
        var running = _all.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = _w!.Ctx.Store.ListAll();
        // Auto-watch reads this list, so every library refresh also updates what is being watched.
        _watchEntries = entries;
        var oldPaths = ConfigStore.FindOldBuilds(entries).Select(x => x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _libItems = entries
            .Select(e => {
                // The stored name may carry an extension: "game.exe" becomes "game" to match a
                // process name.
                var procName = Path.GetFileNameWithoutExtension(e.Config.ProcessName);
                var isRunning = running.Contains(procName);
                // Running profiles sort first, then current builds before old ones; OrderBy is
                // stable, so store order is kept within each group.
                return new LibItem(e, e.Config.Title, ConfigStore.VersionTag(e.Config.Target),
                    $"⚡ {e.Config.Cheats.Count} {Loc.Pick("réglage(s)", "tweak(s)")}", CoverService.For(e, _w.Ctx.Store), isRunning, oldPaths.Contains(e.Path));
            })
            .OrderByDescending(i => i.IsRunning)
            .ThenBy(i => i.IsOldBuild ? 1 : 0)
            .ToList();
        if (CleanOldBuildsBtn != null)
        {
            CleanOldBuildsBtn.Visibility = oldPaths.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CleanOldBuildsText.Text = Loc.Pick($"Nettoyer anciens builds ({oldPaths.Count})", $"Clean old builds ({oldPaths.Count})");
        }
        if (_found is { } fb && TrainerBanner?.Visibility == Visibility.Visible)
            FormatFoundBanner(fb);
        // Until the user picks a tab, an empty library opens on the games tab.
        if (!_userPickedTab) _activeTab = _libItems.Count > 0 ? LibTab.Trainers : LibTab.Games;
        ApplyTabAndFilter();
        // Both calls return before their work finishes: RefreshGames and AutoCovers continue
        // asynchronously and rebind when done.
        RefreshGames();
        _ = AutoCovers();
    }

    private void OnLibSearch(object s, TextChangedEventArgs e)
    {
        // The placeholder hint shows only while the search box is empty.
        SearchHint.Visibility = LibSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyTabAndFilter();
    }

    private void ApplyLibFilter() => ApplyTabAndFilter();
    private void ApplyGameFilter() => ApplyTabAndFilter();

    /// <summary>
    /// Applies the search text to both lists, decides which list to show and rebinds them. Returns
    /// early until the list controls exist.
    /// </summary>
    private void ApplyTabAndFilter()
    {
        if (LibList == null || GamesList == null) return;
        var q = LibSearch.Text.Trim();
        var libMatches = q.Length == 0
            ? _libItems
            : _libItems.Where(i => i.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        var gameMatches = q.Length == 0
            ? _gameItems
            : _gameItems.Where(i => i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Quand la recherche est active, si l'onglet actif est vide mais l'autre a des
        // résultats, on bascule automatiquement (sans toucher la sélection utilisateur
        // hors de ce cas).
        if (!_userPickedTab && _libItems.Count == 0 && _gameItems.Count > 0)
            _activeTab = LibTab.Games;

        bool trainersActive = _activeTab == LibTab.Trainers;
        bool gamesActive = _activeTab == LibTab.Games;
        bool titleHiddenForMatch = false;
        bool gamesHiddenForMatch = false;
        // A search-driven switch changes only what is displayed; _activeTab is untouched, so
        // clearing the search restores the chosen tab. Example: Trainers active, "doom" matches 0
        // profiles and 2 games, so the games list shows with a title noting 0 profiles.
        if (q.Length > 0)
        {
            if (trainersActive && libMatches.Count == 0 && gameMatches.Count > 0)
            {
                trainersActive = false;
                gamesActive = true;
                titleHiddenForMatch = true;   // « 0 dans Jeux installés » + vrais résultats = titre mensonger
            }
            else if (gamesActive && gameMatches.Count == 0 && libMatches.Count > 0)
            {
                gamesActive = false;
                trainersActive = true;
                gamesHiddenForMatch = true;
            }
        }

        // Counts of what is actually on screen after the switch; UpdateCountBadge reads them.
        _shownLib = trainersActive ? libMatches.Count : 0;
        _shownGames = gamesActive ? gameMatches.Count : 0;

        // Setting ItemsSource to null first forces a rebind even when the same list instance is
        // assigned again, e.g. _libItems after a cover update.
        LibList.ItemsSource = null;
        LibList.ItemsSource = trainersActive ? libMatches : null;
        LibTitle.Text = gamesHiddenForMatch
            ? Loc.Pick($"⚡ PROFILS CORRESPONDANT À « {q} » (0 dans Jeux installés)", $"⚡ PROFILES MATCHING \"{q}\" (0 in Installed games)")
            : Loc.Pick("⚡ MES PROFILS SAUVEGARDÉS", "⚡ MY SAVED PROFILES");
        // Title and list collapse together when there is nothing to show in that section.
        LibTitle.Visibility = LibList.Visibility = trainersActive && libMatches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        GamesList.ItemsSource = null;
        GamesList.ItemsSource = gamesActive ? gameMatches : null;
        GamesTitle.Text = titleHiddenForMatch
                ? Loc.Pick($"🎮 JEUX INSTALLÉS CORRESPONDANT À « {q} » (0 dans Mes profils)", $"🎮 INSTALLED GAMES MATCHING \"{q}\" (0 in My profiles)")
                : Loc.Pick("JEUX INSTALLÉS · CLIQUE POUR LANCER ET ATTACHER", "INSTALLED GAMES · CLICK TO LAUNCH AND ATTACH");
        GamesTitle.Visibility = GamesList.Visibility = gamesActive && gameMatches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateTabVisuals(q, libMatches.Count, gameMatches.Count);
        UpdateCountBadge(q, libMatches.Count, gameMatches.Count);
    }

    /// <summary>
    /// Tab labels show totals, or matches over totals while searching, e.g. "My profiles (2/5)".
    /// Highlighting follows _activeTab, not the temporary switch made for search results.
    /// </summary>
    private void UpdateTabVisuals(string q, int libMatchCount, int gameMatchCount)
    {
        if (TabTrainersBtn == null || TabGamesBtn == null) return;
        var libLabel = Loc.Pick("Mes profils", "My profiles");
        var gamesLabel = Loc.Pick("Jeux installés", "Installed games");
        TabTrainersText.Text = q.Length == 0 ? $"{libLabel} ({_libItems.Count})" : $"{libLabel} ({libMatchCount}/{_libItems.Count})";
        TabGamesText.Text = q.Length == 0 ? $"{gamesLabel} ({_gameItems.Count})" : $"{gamesLabel} ({gameMatchCount}/{_gameItems.Count})";

        var trainersActive = _activeTab == LibTab.Trainers;
        // If these resources are not found, the brushes are null and the controls fall back to
        // their defaults.
        var activeBg = TryFindResource("Yellow") as Brush;
        var activeFg = TryFindResource("Ink") as Brush;
        var inactiveFg = new SolidColorBrush(Color.FromRgb(0xCF, 0xC4, 0xF2));
        TabTrainersBtn.Background = trainersActive ? activeBg : Brushes.Transparent;
        TabTrainersText.Foreground = trainersActive ? activeFg : inactiveFg;
        TabGamesBtn.Background = !trainersActive ? activeBg : Brushes.Transparent;
        TabGamesText.Foreground = !trainersActive ? activeFg : inactiveFg;
    }

    private void UpdateCountBadge(string q, int libMatchCount, int gameMatchCount)
    {
        var profileLabel = Loc.Pick("profil(s)", "profile(s)");
        var gameLabel = Loc.Pick("jeu(x)", "game(s)");
        // Badge shows totals, or matched over total for each list while a search is active.
        CountBadge.Text = q.Length == 0
            ? $"{_libItems.Count} {profileLabel} · {_gameItems.Count} {gameLabel}"
            : $"{libMatchCount}/{_libItems.Count} {profileLabel} · {gameMatchCount}/{_gameItems.Count} {gameLabel}";

        // The empty card appears only when both shown counts are zero; its text then depends on
        // whether a search is active and whether installed games exist.
        var empty = _shownLib == 0 && _shownGames == 0;
        EmptyStateCard.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (!empty) return;

        if (q.Length > 0)
        {
            EmptyStateTitle.Text = Loc.Pick($"Aucun résultat pour « {q} »", $"No results for \"{q}\"");
            EmptyStateBody.Text = Loc.Pick("Vérifie l'orthographe ou efface le filtre pour revoir tous tes jeux et profils.",
                "Check spelling or clear the search filter to see all games and profiles.");
            ClearSearchBtn.Visibility = Visibility.Visible;
        }
        else if (_activeTab == LibTab.Trainers && _gameItems.Count > 0)
        {
            EmptyStateTitle.Text = Loc.Pick("Aucun profil sauvegardé pour l'instant", "No saved profiles yet");
            EmptyStateBody.Text = Loc.Pick("Passe sur l'onglet « Jeux installés » ou choisis un processus en cours en haut à droite.",
                "Switch to '🎮 Installed games' or pick a running process in the top right.");
            ClearSearchBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyStateTitle.Text = Loc.Pick("Prêt à créer ton premier profil", "Ready to create your first profile");
            EmptyStateBody.Text = Loc.Pick("Lance ton jeu solo puis choisis-le dans « Autre processus en cours… » en haut à droite.",
                "Launch your single-player game then pick it in 'Other running process…' at the top right.");
            ClearSearchBtn.Visibility = Visibility.Collapsed;
        }
    }

    private void OnClearSearch(object s, RoutedEventArgs e)
    {
        // Clearing the text raises TextChanged, which reapplies the filter through OnLibSearch.
        LibSearch.Text = "";
        LibSearch.Focus();
    }

    internal bool IsMigrating => _migrateCts != null;

    /// <summary>
    /// Nulls the field before cancelling, so IsCurrentMigration fails for the running migration.
    /// Optionally waits up to waitMs for the task, and keeps the task reference only while it is
    /// still running.
    /// </summary>
    internal void CancelMigration(int waitMs = 0)
    {
        var oldCts = _migrateCts;
        _migrateCts = null;
        if (oldCts != null)
        {
            try { oldCts.Cancel(); }
            catch (ObjectDisposedException) { }
            oldCts.Dispose();
        }

        var oldTask = _migrateTask;
        if (oldTask != null)
        {
            if (waitMs > 0 && !oldTask.IsCompleted)
            {
                try { oldTask.Wait(waitMs); }
                catch { /* OperationCanceledException ou scan lourd : on accepte une fuite courte */ }
            }
            if (oldTask.IsCompleted) _migrateTask = null;
        }
        // Re-enables the banner actions and the attach button, whether or not anything was
        // running.
        SetMigrationUiBusy(false);
    }

    /// <summary>
    /// Cancels migration and clears the found profile, trainer banner and community banner
    /// together; used on page entry and exit and before every attach or launch.
    /// </summary>
    private void ClearTrainerBanner(int waitMs = 0)
    {
        CancelMigration(waitMs);
        _found = null;
        if (TrainerBanner != null) TrainerBanner.Visibility = Visibility.Collapsed;
        ResetCommunity();
    }

    private void SetMigrationUiBusy(bool busy)
    {
        if (TrainerBannerActions != null) TrainerBannerActions.IsEnabled = !busy;
        // Attach stays disabled during a migration or when no process can be resolved from the
        // combo box.
        if (AttachBtn != null) AttachBtn.IsEnabled = !busy && CurrentProcItem() != null;
    }

    /// <summary>
    /// Defers the license dialog with BeginInvoke so the checkbox handler returns first. If the
    /// license is granted and the window is still loaded, the preference is enabled, watch state is
    /// reset and SyncLicenseUi restarts the timer.
    /// </summary>
    private void PromptAutoWatchPro()
    {
        if (_autoWatchPromptPending) return;
        _autoWatchPromptPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // The prompt is dropped if the window or page went away before it ran.
                if (!_w!.IsLoaded || Visibility != Visibility.Visible) return;
                if (!_w.OpenLicenseDialog(ProFeature.AutoWatch) || !_w.Ctx.License.HasAccess(ProFeature.AutoWatch)) return;
                if (!_w.IsLoaded) return;   // fenêtre fermée pendant la boîte : ne pas ré-armer
                _w.Ctx.Prefs.AutoAttach = true;
                _w.Ctx.SavePrefs();
                _lastAutoAttachedPid = null;
                _watchEntries = _w.Ctx.Store.ListAll();   // licence acceptée pendant la boîte : rescan tout de suite
                _attachBackoff.Clear();
                SyncLicenseUi();
                // Utilisateur déjà parti pendant la boîte : changer l'en-tête serait
                // trompeur — l'état sera rappelé à l'entrée.
                if (Visibility == Visibility.Visible)
                    _w.Status(Loc.Pick("Veille auto activée : attachement auto au lancement", "Auto-watch enabled: auto-attach on launch"), false);
            }
            finally { _autoWatchPromptPending = false; }
        });
    }

    /// <summary>
    /// The box shows checked only when both the preference and the license allow it; the stored
    /// preference itself is not changed here. Labels and accessible name get a PRO marker without
    /// the license, and SyncWatcher then starts or stops the timer.
    /// </summary>
    internal void SyncLicenseUi()
    {
        if (_w == null) return;
        var hasWatch = _w.Ctx.License.HasAccess(ProFeature.AutoWatch);
        if (AutoWatchBox != null)
        {
            _syncing = true;
            AutoWatchBox.IsChecked = _w.Ctx.Prefs.AutoAttach && hasWatch;
            _syncing = false;
            AutoWatchBox.Content = hasWatch
                ? Loc.T("Proc.AutoWatch")
                : ProTag.Content(Loc.T("Proc.AutoWatch"));
            AutomationProperties.SetName(AutoWatchBox,
                hasWatch ? Loc.T("Proc.AutoWatch") : Loc.T("Proc.AutoWatch") + " · PRO");
            AutoWatchBox.ToolTip = Loc.T("Proc.AutoWatchTip");
        }
        SyncWatcher();
        if (MigrateTrainerBtn != null)
            MigrateTrainerBtn.Content = _w.Ctx.License.HasAccess(ProFeature.GameUpdateDetection)
                ? Loc.T("Proc.MigrateBtn")
                : Loc.T("Proc.MigratePreviewBtn");
    }

    /// <summary>
    /// Banner text is title, version tag and tweak count, with a warning suffix when the profile's
    /// version does not match the running game.
    /// </summary>
    private void FormatFoundBanner(ConfigStore.Entry f)
    {
        var version = ConfigStore.VersionTag(f.Config.Target);
        TrainerInfo.Text =
            $"{f.Config.Title} · {version} · {f.Config.Cheats.Count} {Loc.Pick("réglage(s)", "tweak(s)")}"
            + (f.VersionMatch
                ? ""
                : Loc.Pick("  ⚠ version différente du jeu en cours", "  ⚠ different version from running game"));
    }

    private void ShowTrainerBanner(ConfigStore.Entry entry)
    {
        if (MigrateTrainerBtn != null)
        {
            // The migrate button appears only for a version mismatch; its label depends on the
            // update-detection license.
            MigrateTrainerBtn.Visibility = entry.VersionMatch ? Visibility.Collapsed : Visibility.Visible;
            MigrateTrainerBtn.Content = _w!.Ctx.License.HasAccess(ProFeature.GameUpdateDetection)
                ? Loc.T("Proc.MigrateBtn")
                : Loc.T("Proc.MigratePreviewBtn");
        }
        SetMigrationUiBusy(false);
        TrainerBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Migrates the found profile's pointer chains to the attached build. Requires no migration in
    /// progress, a found profile, memory and a process. Without the license it shows a preview and
    /// writes only if the license is granted during the dialog and the migration is still current.
    /// </summary>
    private async void OnMigrateTrainer(object s, RoutedEventArgs e)
    {
        if (IsMigrating || _found is not { } oldEntry || _w?.Ctx.Memory is not { } mem || _w.Ctx.Process is not { } proc) return;
        var cts = new CancellationTokenSource();
        _migrateCts = cts;
        SetMigrationUiBusy(true);
        _w.Status(Loc.Pick("Migration des chaînes vers ce build en cours…", "Migrating pointer chains to this build…"), false);
        try
        {
            // Both the live capture and the migration run on a worker; progress messages return
            // through the dispatcher and are shown only while this migration is current.
            var migrateTask = Task.Run(() => VersionMigrator.Migrate(mem, oldEntry.Config, oldEntry.Path,
                LiveGame.Capture(proc).LibraryTarget,
                (msg, _) => Dispatcher.BeginInvoke(() => { if (IsCurrentMigration(cts, mem, oldEntry)) _w.Status(msg, false); }),
                cts.Token), cts.Token);
            // Stored so CancelMigration can wait briefly for it.
            _migrateTask = migrateTask;
            var report = await migrateTask;
            // Cancelled, page hidden, game changed or banner replaced: the report is dropped.
            if (!IsCurrentMigration(cts, mem, oldEntry)) return;

            if (!report.AnyMigrated)
            {
                _w.Ctx.Telemetry.Track("migration_empty", new() { ["total"] = report.TotalCheats, ["origin"] = "process" });
                _w.Status(Loc.Pick("Aucun réglage n'a pu être migré automatiquement. Clique « Scanner à nouveau » pour ce build.", "No tweaks could be migrated automatically. Click 'Scan again' for this build."), false);
                ToastOverlay.Show(Loc.Pick("Migration : aucun réglage retrouvé", "Migration: no tweak recovered"), ToastOverlay.Kind.Warn);
                return;
            }

            if (!_w.Ctx.License.HasAccess(ProFeature.GameUpdateDetection))
            {
                _w.Ctx.Telemetry.Track("migration_previewed", new() { ["migrated"] = report.MigratedCount, ["total"] = report.TotalCheats, ["origin"] = "process" });
                // The preview lists every tweak whose status is not Failed.
                var preview = string.Join(", ", report.Results
                    .Where(r => r.Status != CheatMigrationStatus.Failed)
                    .Select(r => r.CheatName));
                var teaser = Loc.F("Wall.MigrationPreview", report.MigratedCount, report.TotalCheats, preview);
                _w.Status(teaser, true);
                if (!(_w.OpenLicenseDialog(ProFeature.GameUpdateDetection, teaser)
                      && _w.Ctx.License.HasAccess(ProFeature.GameUpdateDetection))
                    || !IsCurrentMigration(cts, mem, oldEntry))
                    return;
                if (Safe(() => proc.HasExited)) return;  // jeu fermé pendant la boîte : ne pas écrire
            }

            // Persistence happens only past both gates; then the migration state is released
            // before the config is swapped and the Overlay page opens.
            var (cfg, path) = VersionMigrator.PersistMigration(_w.Ctx.Store, report, oldEntry.Path);
            _w.Ctx.Telemetry.Track("migration_applied", new() { ["migrated"] = report.MigratedCount, ["total"] = report.TotalCheats, ["origin"] = "process" });
            _migrateCts = null;
            _migrateTask = null;
            cts.Dispose();
            SetMigrationUiBusy(false);
            _w.Ctx.Config = cfg;
            _w.Ctx.ConfigPath = path;
            _found = null;
            TrainerBanner.Visibility = Visibility.Collapsed;
            RefreshLibrary();
            _w.SyncStepperTooltips();
            var summary = FormatMigrationSummary(report);
            _w.GoTo(Pg.Overlay);
            // Marked as success only when every tweak migrated: 5/5 is success, 4/5 a warning.
            _w.Status(summary, report.MigratedCount == report.TotalCheats);
            ToastOverlay.Show(summary, report.MigratedCount == report.TotalCheats ? ToastOverlay.Kind.On : ToastOverlay.Kind.Warn);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "migration_process");
            if (IsCurrentMigration(cts, mem, oldEntry))
                _w.Status(Loc.Pick($"✗ Migration impossible : {ex.Message}", $"✗ Migration failed: {ex.Message}"), false);
        }
        finally
        {
            // Cleans up only if the field still holds this token source; the success path has
            // already cleared it, and CancelMigration disposes it on cancellation.
            if (ReferenceEquals(_migrateCts, cts))
            {
                _migrateCts = null;
                _migrateTask = null;
                cts.Dispose();
                SetMigrationUiBusy(false);
            }
        }
    }

    // Jeton courant + page encore à l'écran + même mémoire + même config :
    // écarte un résultat tardif quand la bannière a déjà disparu ou a changé.
    private bool IsCurrentMigration(CancellationTokenSource cts, GameMemory mem, ConfigStore.Entry oldEntry)
        => ReferenceEquals(_migrateCts, cts) && !cts.IsCancellationRequested
            && Visibility == Visibility.Visible && ReferenceEquals(_w!.Ctx.Memory, mem)
            && ReferenceEquals(_found, oldEntry);

    /// <summary>
    /// Lists the names of failed tweaks when there are any, e.g. "4/5 … (rescan needed: Ammo)";
    /// otherwise a plain success line with the same counts.
    /// </summary>
    internal static string FormatMigrationSummary(MigrationReport report)
    {
        var failed = report.Results.Where(r => r.Status == CheatMigrationStatus.Failed).Select(r => r.CheatName).ToList();
        if (failed.Count > 0)
            return Loc.Pick($"⚠ {report.MigratedCount}/{report.TotalCheats} réglage(s) migrés (à rescanner : {string.Join(", ", failed)})", $"⚠ {report.MigratedCount}/{report.TotalCheats} tweak(s) migrated (rescan needed: {string.Join(", ", failed)})");
        return Loc.Pick($"✓ {report.MigratedCount}/{report.TotalCheats} réglage(s) migrés vers ce build", $"✓ {report.MigratedCount}/{report.TotalCheats} tweak(s) migrated to this build");
    }

    /// <summary>
    /// Configs de bibliothèque surveillées par l'auto-attachement (veille).
    /// Vide = bibliothèque non encore chargée : ne surveille rien.
    /// </summary>
    private IReadOnlyList<ConfigStore.Entry> _watchEntries = [];
    /// <summary>
    /// Dispatcher timer, so CheckAutoWatch runs on the UI thread every three seconds while started.
    /// </summary>
    private readonly DispatcherTimer _watcher = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Profile shown in the trainer banner; IsCurrentMigration compares against this exact
    /// reference.
    /// </summary>
    private ConfigStore.Entry? _found;
    /// <summary>
    /// Process items from the last Refresh; this list owns their Process objects, except the one
    /// attached in the context.
    /// </summary>
    private List<ProcItem> _all = [];

    /// <summary>
    /// Subscribes the timer tick and runs OnEnter every time the control is loaded.
    /// </summary>
    public void Init(MainWindow w)
    {
        _w = w;
        _watcher.Tick += (_, _) => CheckAutoWatch();
        Loaded += (_, _) => OnEnter();   // entrée « native » : pastille, en-tête et veille à jour
    }

    /// <summary>
    /// Resets banners and back-off, then refreshes processes before the library, because
    /// RefreshLibrary reads _all for running badges. Records the attached pid so auto-watch does
    /// not re-attach it, syncs the checkbox quietly, and finally starts or stops the timer.
    /// </summary>
    public void OnEnter()
    {
        ClearTrainerBanner();
        _attachBackoff.Clear();
        ShowCommunityIdle();
        Refresh();
        RefreshLibrary();
        var cur = _w!.Ctx.Process;
        // Id is read through Safe, since it can throw for a process that is gone.
        if (cur != null && Safe<int?>(() => cur.Id) is { } curPid)
            _lastAutoAttachedPid = curPid;
        _syncing = true;
        AutoWatchBox.IsChecked = _w.Ctx.Prefs.AutoAttach && _w.Ctx.License.HasAccess(ProFeature.AutoWatch);
        _syncing = false;
        SyncLicenseUi();
        SyncWatcher();
    }

    /// <summary>Quitter la page : plus de surveillance de fond, bannières périmées coupées net.</summary>
    public void OnLeave()
    {
        _watcher.Stop();
        ClearTrainerBanner();
    }

    private void OnAutoWatchChanged(object s, RoutedEventArgs e)
    {
        // Ignores changes made by code, and changes arriving before Init.
        if (_syncing || _w == null) return;
        var want = AutoWatchBox.IsChecked == true;
        // Ticked without a license: untick quietly and offer the license instead; nothing is
        // saved.
        if (want && !_w.Ctx.License.HasAccess(ProFeature.AutoWatch))
        {
            _syncing = true;
            AutoWatchBox.IsChecked = false;
            _syncing = false;
            PromptAutoWatchPro();
            return;
        }
        _w.Ctx.Prefs.AutoAttach = want;
        _w.Ctx.SavePrefs();
        // Enabling resets watch state, so an already running game is rescanned immediately, even
        // if it was attached before.
        if (want) { _lastAutoAttachedPid = null; _watchEntries = _w.Ctx.Store.ListAll(); _attachBackoff.Clear(); }
        SyncWatcher();
        _w.Status(want ? Loc.Pick("Veille auto activée : attachement auto au lancement", "Auto-watch enabled: auto-attach on launch") : Loc.Pick("Veille auto désactivée", "Auto-watch disabled"), false);
    }

    // La veille ne tourne que si elle sert : réglage activé ET page visible.
    // Un changement de réglage ou de page suffit à la (re)démarrer / couper.
    private void SyncWatcher()
    {
        if (_w!.Ctx.Prefs.AutoAttach && _w.Ctx.License.HasAccess(ProFeature.AutoWatch)
            && Visibility == Visibility.Visible)
            _watcher.Start();
        else
            _watcher.Stop();
    }

    /// <summary>
    /// Manual refresh forces new game discovery and clears every back-off, then rebuilds processes
    /// and library in the order RefreshLibrary needs.
    /// </summary>
    private void OnRefresh(object s, RoutedEventArgs e)
    {
        _discovered = null;   // force un nouveau scan physique des jeux
        _attachBackoff.Clear();
        Refresh();
        RefreshLibrary();
    }

    /// <summary>
    /// Disposes the previous Process objects, except the one the context holds, then lists all
    /// processes with windowed ones first and by name after that. The previous selection is
    /// restored by pid if that process still exists.
    /// </summary>
    private void Refresh()
    {
        var selPid = (ProcCombo.SelectedItem as ProcItem)?.Id;
        var current = _w!.Ctx.Process;
        foreach (var old in _all)
            if (!ReferenceEquals(old.Raw, current))
                Safe(() => { old.Raw.Dispose(); return 0; });
        _all = Process.GetProcesses()
            .Select(p =>
            {
                var t = Safe(() => p.MainWindowTitle) ?? "";
                // Detail shows the pid and the window title, or "(console)" when there is none; a
                // name that cannot be read shows as "?".
                return new ProcItem(p.Id, Safe(() => p.ProcessName) ?? "?", t.Length > 0 ? $"{p.Id} · {t}" : $"{p.Id} · (console)", p, t.Length > 0);
            })
            .OrderByDescending(p => p.HasWindow)
            .ThenBy(p => p.Name)
            .ToList();
        ApplyFilter();
        if (selPid is { } pid)
            ProcCombo.SelectedItem = _all.FirstOrDefault(p => p.Id == pid);
    }

    /// <summary>
    /// Filters on name or detail, so typing a pid or part of a window title also matches.
    /// </summary>
    private void ApplyFilter()
    {
        var f = ProcCombo.Text.Trim();
        var items = f.Length == 0
            ? _all
            : _all.Where(p => p.Name.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                              p.Detail.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        ProcCombo.ItemsSource = items;
        AttachBtn.IsEnabled = !IsMigrating && CurrentProcItem() != null;
    }

    /// <summary>
    /// Resolves the target in order: selected item; then an exact case-insensitive name match; then
    /// the only item left by the filter; otherwise null.
    /// </summary>
    private ProcItem? CurrentProcItem()
    {
        if (ProcCombo.SelectedItem is ProcItem sel) return sel;
        var text = ProcCombo.Text.Trim();
        if (text.Length == 0) return null;
        var exact = _all.FirstOrDefault(p =>
            p.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // SelectedItem peut rester null alors qu'un seul processus est filtré :
        // on prend ce seul item s'il est sans ambiguïté.
        if (ProcCombo.ItemsSource is IList<ProcItem> { Count: 1 } filtered)
            return filtered[0];
        return null;
    }

    private void OnComboText(object s, TextChangedEventArgs e)
    {
        if (ProcHint != null) ProcHint.Visibility = string.IsNullOrEmpty(ProcCombo.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (_syncing) return;
        // Text equal to the selected item's name comes from that selection, so the selection is
        // kept.
        if (ProcCombo.SelectedItem is ProcItem it && it.Name == ProcCombo.Text) return;
        ProcCombo.SelectedItem = null; ApplyFilter();
        // The dropdown opens only while the combo box has keyboard focus, so programmatic text
        // changes do not pop it open.
        ProcCombo.IsDropDownOpen = ProcCombo.IsKeyboardFocusWithin;
    }

    private void OnComboKey(object s, KeyEventArgs e)
    {
        // Enter attaches only with the dropdown closed, so Enter inside the list still selects
        // normally.
        if (!IsMigrating && e.Key == Key.Enter && !ProcCombo.IsDropDownOpen && CurrentProcItem() != null)
        {
            e.Handled = true;
            OnAttach(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Manual attach: clears banners, detects anti-cheat, attaches and updates header and status.
    /// It then looks up a matching profile on a worker, taking only the first match, and shows the
    /// banner or a community offer.
    /// </summary>
    private async void OnAttach(object s, RoutedEventArgs e)
    {
        var it = CurrentProcItem();
        if (it == null) return;
        GameLauncher.CancelPending();   // pas de « Lancement annulé » en retard sur ce jeu
        try
        {
            ClearTrainerBanner(300);
            ProcessFinder.TryEnableDebugPrivilege();
            var acWarnings = ProcessFinder.DetectAntiCheat(it.Raw);
            _w!.Ctx.Attach(it.Raw);
            _lastAutoAttachedPid = it.Id;
            _w.Ctx.AntiCheatWarnings = acWarnings;
            if (acWarnings.Count > 0) _w.Ctx.Telemetry.Track("anticheat_detected", new() { ["count"] = acWarnings.Count });
            _w.PageScan.ResetScan();
            _w.SyncStepperTooltips();
            _w.SetSubTitle($"· {it.Name} (pid {it.Id} · {_w.Ctx.Memory!.Bitness * 8} bits)");
            _w.Status(acWarnings.Count > 0
                ? Loc.Pick("⚠ Anti-cheat détecté : " + string.Join(", ", acWarnings), "⚠ Anti-cheat detected: " + string.Join(", ", acWarnings))
                : Loc.Pick("Attaché à " + it.Name, "Attached to " + it.Name), acWarnings.Count == 0);
            var mem = _w.Ctx.Memory;
            var proc = it.Raw;
            var store = _w.Ctx.Store;
            // Only the first matching profile is used for the banner.
            var found = await Task.Run(() => store.Find(LiveGame.Capture(proc)).FirstOrDefault());
            // Jeu fermé / autre cible pendant le scan en arrière-plan, ou page quittée :
            // l'attachement est déjà fait, mais pas de bannière qui surgit plus tard.
            if (!ReferenceEquals(_w.Ctx.Memory, mem) || Visibility != Visibility.Visible || !_w.IsLoaded)
                return;
            _found = found;
            if (_found != null)
            {
                FormatFoundBanner(_found);
                ShowTrainerBanner(_found);
            }
            // AfterAttach returns false only when a profile was found and no link is pending; the
            // idle community banner is shown in that case.
            if (!AfterAttach(_found != null)) ShowCommunityIdle();
        }
        catch (Exception ex)
        {
            _w!.Ctx.Telemetry.Track("attach_failed", new() { ["reason"] = GameLauncher.ClassifyAttachFailure(ex), ["method"] = "manual" });
            _w!.Status("✗ " + ex.Message, false);
        }
    }

    /// <summary>
    /// Loads the banner's profile as an explicit user choice, then opens the Overlay page.
    /// </summary>
    private void OnLoadTrainer(object s, RoutedEventArgs e)
    {
        if (_found == null) return;
        _w!.Ctx.Config = _found.Config;
        _w.Ctx.ConfigPath = _found.Path;
        _w.Ctx.ConfigChosenExplicitly = true;
        _w.Ctx.Telemetry.Track("profile_loaded", new() { ["origin"] = "banner", ["version_match"] = _found.VersionMatch, ["tweak_count"] = _found.Config.Cheats.Count });
        TrainerBanner.Visibility = Visibility.Collapsed;
        _w.GoTo(Pg.Overlay);
    }

    private void OnScanAnyway(object s, RoutedEventArgs e)
    {
        TrainerBanner.Visibility = Visibility.Collapsed;
        _w!.GoTo(Pg.Scan);
    }

    /// <summary>
    /// Deletes the banner's profile after confirmation, then clears it from the context if active
    /// and resets the banner and library.
    /// </summary>
    private void OnDeleteTrainer(object s, RoutedEventArgs e)
    {
        if (_found == null) return;
        if (MessageBox.Show(_w!, Loc.Pick($"Supprimer le profil « {_found.Config.Title} » ?\n{_found.Path}", $"Delete profile \"{_found.Config.Title}\"?\n{_found.Path}"), Loc.Pick("Bibliothèque", "Library"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { _w.Ctx.Store.Delete(_found); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _w.Status(Loc.Pick("✗ suppression impossible : " + ex.Message, "✗ could not delete: " + ex.Message), false); return; }
        ClearDeletedActiveConfig(_found);
        _found = null;
        TrainerBanner.Visibility = Visibility.Collapsed;
        RefreshLibrary();
        _w.SyncStepperTooltips();
        _w.Status(Loc.Pick("Profil supprimé de la bibliothèque. Tu peux rescanner.", "Profile deleted from library. You can scan again."), false);
    }

    /// <summary>
    /// The active config is cleared when it matches by file path or is the same config object; the
    /// banner is cleared when its profile's path matches, ignoring case.
    /// </summary>
    private void ClearDeletedActiveConfig(ConfigStore.Entry deleted)
    {
        if (ConfigStore.IsSameFile(_w!.Ctx.ConfigPath, deleted.Path) || ReferenceEquals(_w.Ctx.Config, deleted.Config))
        {
            _w.Ctx.Config = null;
            _w.Ctx.ConfigPath = null;
        }
        var found = _found;
        if (found != null
            && string.Equals(found.Path, deleted.Path, StringComparison.OrdinalIgnoreCase))
            ClearTrainerBanner();
    }

    private void OnSelect(object s, SelectionChangedEventArgs e)
    {
        AttachBtn.IsEnabled = !IsMigrating && CurrentProcItem() != null;
        // Copies the chosen name into the text box under _syncing, so OnComboText does not clear
        // the selection it just set.
        if (ProcCombo.SelectedItem is ProcItem it) { _syncing = true; ProcCombo.Text = it.Name; _syncing = false; }
    }

    /// <summary>
    /// Returns default(T) on any exception: null for reference and nullable types, false for bool.
    /// </summary>
    private static T? Safe<T>(Func<T> f) { try { return f(); } catch { return default; } }
}
