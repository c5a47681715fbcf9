/*
 * Drives a ScanSession stored on the shared TrainerContext: a first scan, refine steps, undo,
 * test-value probes, Auto isolation, and finally turning a candidate into a CheatSpec saved in the
 * game's profile. Buttons, hotkeys and the watch box all go through Refusal and RunAsync, which
 * runs the work on the thread pool, holds _busy so only one step runs at a time, and drops the
 * result when the attached memory or session was replaced meanwhile. Init must run before anything
 * reads Ctx, since Ctx comes from the MainWindow passed there. While the page is visible, a 500 ms
 * timer rereads the first ListMax candidates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>The scan page: name a value, scan, refine, and make the found address a tweak.</summary>
public partial class ScanPage : UserControl
{
    /// <summary>One candidate of the list, its value read live.</summary>
    public sealed class CandidateRow(long address) : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public long Address { get; } = address;
        public string AddressText => $"0x{Address:X}";
        private string _value = "";
        public string Value
        {
            get => _value;
            // Notifying only on a real change keeps the timer's rewrites of identical text from
            // rebinding the cell.
            set { if (_value == value) return; _value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); }
        }
    }

    /// <summary>Rows shown in the candidate list.</summary>
    private const int ListMax = 100;
    /// <summary>How long ✦ Auto lets the game run after each write.</summary>
    private const int SettleMs = 300;

    /// <summary>
    /// Started by OnEnter; RefreshValues stops it once the page is no longer visible.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private MainWindow _w = null!;
    /// <summary>
    /// _busy is true while RunAsync runs work; _wasPro is the tier last seen, used by SyncLicenseUi
    /// to act only on a change.
    /// </summary>
    private bool _busy, _wasPro;
    // _cts: the running step (cancelled by a reset); _autoCts: ✦ Auto (also cancelled when the page is left).
    private CancellationTokenSource? _cts, _autoCts;
    /// <summary>
    /// At most one watch box is open; its Closed handler clears this field.
    /// </summary>
    private WatchBoxWindow? _watch;
    /// <summary>
    /// Mirrors s.Candidates(ListMax) in the same order, so index i of the list and of _rows refer
    /// to the same address.
    /// </summary>
    private List<CandidateRow> _rows = new();

    public ScanPage() { InitializeComponent(); }

    private TrainerContext Ctx => _w.Ctx;

    /// <summary>
    /// True only after a first scan that left candidates; Enter in the value box then refines by
    /// exact value instead of starting over.
    /// </summary>
    public bool HasActiveSession => Ctx.Session is { Started: true, Count: > 0 };

    public void Init(MainWindow w)
    {
        _w = w;
        _wasPro = Ctx.License.IsPro;
        _timer.Tick += (_, _) => RefreshValues();
        ExpertBox.IsChecked = Ctx.Prefs.ScanExpert;
        SyncExpert();
        RefreshLocale();
    }

    /// <summary>Shows the page as it stands: a live session (back to candidates, points hunt) is kept.</summary>
    public void OnEnter()
    {
        _timer.Start();
        RefreshValues();
        SyncButtons();
        SyncCoach();
    }

    public void SyncLicenseUi()
    {
        bool pro = Ctx.License.IsPro;
        // Only a tier change with a watch box open matters: gaining Pro resets its trial
        // authorization, losing Pro revokes its Pro authorization.
        if (_watch is { } win && pro != _wasPro)
        {
            if (pro) win.ResetTrialAuthorization();
            else win.RevokeProAuthorization();
        }
        _wasPro = pro;
    }

    public void RefreshLocale()
    {
        Title.Text = Loc.Pick("Scanner une valeur", "Scan a value");
        NameLbl.Text = Loc.Pick("Nom (Vie, Or…)", "Name (Health, Gold…)");
        ValueLbl.Text = Loc.Pick("Valeur (vide = inconnue)", "Value (empty = unknown)");
        ScanBtn.Content = Loc.Pick("Scanner", "Scan");
        UpBtn.Content = Loc.Pick("↑ Augmentée", "↑ Increased");
        DownBtn.Content = Loc.Pick("↓ Diminuée", "↓ Decreased");
        SameBtn.Content = Loc.Pick("= Inchangée", "= Unchanged");
        ChangedBtn.Content = Loc.Pick("≠ Changée", "≠ Changed");
        ExactBtn.Content = Loc.Pick("Valeur exacte", "Exact value");
        UndoBtn.Content = Loc.Pick("↶ Annuler", "↶ Undo");
        ResetBtn.Content = Loc.Pick("↺ Recommencer", "↺ Reset");
        KeepBtn.Content = Loc.Pick("Garder le candidat", "Keep candidate");
        AutoBtn.Content = "✦ Auto";
        FinishBtn.Content = Loc.Pick("Terminer ✓", "Finish ✓");
        ExpertBox.Content = Loc.Pick("Expert", "Expert");
        WatchBtn.ToolTip = Loc.Pick("Boîte visuelle : cadre ta barre ou ton chiffre (123), elle affine toute seule", "Watch box: frame your bar or number (123), it refines on its own");
        HotkeysBtn.ToolTip = Loc.Pick("Raccourcis clavier", "Hotkeys");
        CoachToggleBtn.ToolTip = Loc.Pick("Guide", "Guide");
        UpBtn.ToolTip = Ctx.Map.Describe("up");
        DownBtn.ToolTip = Ctx.Map.Describe("down");
        SameBtn.ToolTip = Ctx.Map.Describe("same");
        ChangedBtn.ToolTip = Ctx.Map.Describe("changed");
        UndoBtn.ToolTip = Ctx.Map.Describe("undo");
        ResetBtn.ToolTip = Ctx.Map.Describe("reset");
        KeepBtn.ToolTip = Loc.Pick("Écrit une valeur test dans le candidat choisi : regarde en jeu si c'est le bon", "Writes a test value into the chosen candidate: check in game whether it's the one")
            + " · " + Ctx.Map.Describe("try_keep");
        AutoBtn.ToolTip = Loc.Pick($"Isole la vraie valeur en testant les candidats restants (≤ {ScanSession.AutoMax})", $"Isolates the real value by testing the remaining candidates (≤ {ScanSession.AutoMax})");
        FinishBtn.ToolTip = Loc.Pick("Ajoute le candidat au profil du jeu", "Adds the candidate to the game's profile") + " · " + Ctx.Map.Describe("finish");
        RefreshValues();
        SyncCoach();
    }

    public void HandleHotkey(HotkeyHook.Action action)
    {
        // Hotkeys are ignored when no game is attached or the page is hidden.
        if (Ctx.Memory is null || Visibility != Visibility.Visible) return;
        // Each handler returns the text of a refusal or null; an action not listed here maps to
        // null and does nothing.
        var refused = action switch
        {
            HotkeyHook.Action.Up or HotkeyHook.Action.Down or HotkeyHook.Action.Same or HotkeyHook.Action.Changed => Refine(action, true),
            HotkeyHook.Action.Undo => Undo(true),
            HotkeyHook.Action.Finish => Finish(true),
            HotkeyHook.Action.Reset => UserReset(true),
            HotkeyHook.Action.TryKeep => KeepCandidate(true),
            _ => null,
        };
        if (refused is null) return;
        _w.Status(refused);
        AudioCue.Play(AudioCue.Cue.Error);
        ToastOverlay.Show(refused, ToastOverlay.Kind.Warn);
    }

    /// <summary>Drops the session (after every attach, back to the library, a new tweak): a pending probe is restored
    /// first and the watch box starts from a fresh baseline.</summary>
    public void ResetScan()
    {
        // The running step and Auto are cancelled first; a cancelled step that still finishes then
        // fails the IsCurrent check, because the session below is replaced.
        _cts?.Cancel();
        _autoCts?.Cancel();
        Ctx.Session?.RestoreProbe(Ctx.Memory);
        Ctx.Session = null;
        _watch?.ResetBaseline();
        ClearRows();
        SyncButtons();
        SyncCoach();
    }

    public void ReopenCandidates()
    {
        // Clearing the selection makes the next Keep or Finish act on a freshly chosen row.
        CandList.SelectedItem = null;
        RefreshValues();
        _w.Status(Loc.Pick("Candidats du scan rouverts : choisis-en un autre, puis « Garder » ou « Terminer ».", "Scan candidates reopened: pick another one, then 'Keep' or 'Finish'."), true);
    }

    public void CloseWatchBox()
    {
        var win = _watch;
        _watch = null;
        // The field is cleared before Close, so the window's own Closed handler finds nothing left
        // to clear.
        try { win?.Close(); } catch (InvalidOperationException) { /* already closing */ }
    }

    /// <summary>Writes a probed candidate's original back (only on the same memory) and stops ✦ Auto; safe to repeat.</summary>
    public void RestorePendingProbe()
    {
        _autoCts?.Cancel();
        Ctx.Session?.RestoreProbe(Ctx.Memory);
    }

    /// <summary>A fresh scan for the real points behind a 0..1 HUD gauge: unknown start, bounded to 2..10000.</summary>
    public void StartPointsHunt(string valueName)
    {
        NameBox.Text = valueName;
        ValueBox.Text = "";
        // Null means an unknown start value; the discarded task reports its own errors through
        // RunAsync and the status line.
        _ = StartScanAsync(valueName, null, true);
    }

    // ---- scan and refine -----------------------------------------------------

    private void OnScan(object s, RoutedEventArgs e)
    {
        // Invalid text is refused, while empty text passes as an unknown value.
        if (!TryParseValue(out var value)) { _w.Status(Loc.Pick("✗ Valeur invalide", "✗ Invalid value")); return; }
        // An empty name falls back to the word "Value".
        _ = StartScanAsync(NameBox.Text.Trim() is { Length: > 0 } n ? n : Loc.Pick("Valeur", "Value"), value, false);
    }

    private void OnValueKey(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // ExactBtn is passed as sender so OnRefine reads its "Exact" tag.
        if (HasActiveSession) OnRefine(ExactBtn, e);
        else OnScan(s, e);
    }

    private async Task StartScanAsync(string name, double? value, bool hunt)
    {
        if (_busy) { _w.Status(Busy); return; }
        if (Ctx.Memory is not { } mem) { _w.Status(NotAttached); return; }
        // A test value still written from the previous session is put back, and Auto stopped,
        // before the session is replaced.
        RestorePendingProbe();
        // The combo index maps directly onto ScanValueType; -1 for no selection is clamped to the
        // first type.
        var type = (ScanValueType)Math.Max(0, TypeCombo.SelectedIndex);
        var session = hunt ? ScanSession.ForPointsHunt(mem, name, type) : new ScanSession(mem, name, type);
        Ctx.Session = session;
        _watch?.ResetBaseline();
        ClearRows();
        Interlocked.Increment(ref Ctx.ScansCount);
        _w.Status(hunt
            ? Loc.Pick($"Chasse aux vrais points de « {name} » (2..10000)…", $"Hunting the real points of '{name}' (2..10000)…")
            : Loc.Pick($"Scan de « {name} »…", $"Scanning '{name}'…"), true);
        // The new source is stored in _cts so ResetScan can cancel it; a false result means
        // RunAsync already reported any error, or the scan was cancelled or went stale.
        if (!await RunAsync(session, mem, ct => session.FirstScan(value, ct), "scan", _cts = new())) return;
        _w.Status(session.Count == 0
            ? Loc.Pick("Aucun résultat : vérifie la valeur et le type, puis rescanne.", "No match: check the value and the type, then scan again.")
            : Loc.Pick($"✓ {session.Count:N0} candidat(s). Fais varier « {name} » en jeu, puis ↑ / ↓ / =.", $"✓ {session.Count:N0} candidate(s). Change '{name}' in game, then ↑ / ↓ / =."),
            session.Count > 0);
    }

    private void OnRefine(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the action: "Exact", or a HotkeyHook.Action name such as "Up"; a
        // tag that parses to neither does nothing.
        var tag = (sender as FrameworkElement)?.Tag as string;
        string? refused;
        // An empty box parses to null, so it is refused like unparseable text.
        if (tag == "Exact")
            refused = !TryParseValue(out var v) || v is not { } exact
                ? Loc.Pick("Tape la valeur exacte d'abord", "Type the exact value first")
                : Step("= " + FoundValue.FormatDisplay(exact), (s, ct) => s.Apply(ScanFilter.Exact, exact, ct), false);
        else refused = Enum.TryParse<HotkeyHook.Action>(tag, out var a) ? Refine(a, false) : null;
        if (refused is not null) _w.Status(refused);
    }

    private string? Refine(HotkeyHook.Action action, bool toast)
    {
        // Every action other than Up, Down and Same maps to Changed.
        var (filter, label) = action switch
        {
            HotkeyHook.Action.Up => (ScanFilter.Increased, Loc.Pick("↑ Augmentée", "↑ Increased")),
            HotkeyHook.Action.Down => (ScanFilter.Decreased, Loc.Pick("↓ Diminuée", "↓ Decreased")),
            HotkeyHook.Action.Same => (ScanFilter.Unchanged, Loc.Pick("= Inchangée", "= Unchanged")),
            _ => (ScanFilter.Changed, Loc.Pick("≠ Changée", "≠ Changed")),
        };
        return Step(label, (s, ct) => s.Apply(filter, null, ct), toast);
    }

    /// <summary>Starts a refine step off the UI thread; returns why it was refused, or null.</summary>
    private string? Step(string label, Action<ScanSession, CancellationToken> work, bool toast)
    {
        // Refusal(true) has already ruled out a missing memory, a running step, an unstarted
        // session and zero candidates, so the null-forgiving reads below hold.
        if (Refusal(true) is { } refused) return refused;
        _ = StepAsync(Ctx.Session!, Ctx.Memory!, label, work, toast);
        return null;
    }

    private async Task StepAsync(ScanSession s, IMemorySource mem, string label, Action<ScanSession, CancellationToken> work, bool toast)
    {
        // A fresh source per step replaces _cts, so a reset cancels only the current step.
        if (!await RunAsync(s, mem, ct => work(s, ct), "scan_refine", _cts = new())) return;
        var msg = s.Count == 0
            ? Loc.Pick($"{label} → 0 candidat : annule l'étape ou recommence", $"{label} → 0 candidates: undo the step or start over")
            : Loc.Pick($"{label} → {s.Count:N0} candidat(s)", $"{label} → {s.Count:N0} candidate(s)");
        _w.Status(msg, s.Count > 0);
        // The sound and toast are added only for hotkey-driven steps; a button step stops at the
        // status line.
        if (!toast) return;
        AudioCue.Play(s.Count > 0 ? AudioCue.Cue.Tick : AudioCue.Cue.Warn);
        ToastOverlay.Show(msg, s.Count > 0 ? ToastOverlay.Kind.Info : ToastOverlay.Kind.Warn);
    }

    /// <summary>Runs <paramref name="work"/> off the UI thread; true when it completed and the attach and session are unchanged.</summary>
    private async Task<bool> RunAsync(ScanSession session, IMemorySource mem, Action<CancellationToken> work, string context, CancellationTokenSource cts)
    {
        // _busy is set before the work starts and cleared in finally, so SyncButtons disables
        // every step button for the whole run.
        _busy = true;
        SyncButtons();
        try
        {
            // Passing the token to Task.Run as well makes a cancel before start throw
            // OperationCanceledException without running the work.
            await Task.Run(() => work(cts.Token), cts.Token);
            // Example: re-attaching during a scan replaces Ctx.Memory, so this returns false and
            // the caller prints nothing about the old game.
            return IsCurrent(session, mem);
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            // A failure on a game that was left or re-attached meanwhile says nothing.
            if (!IsCurrent(session, mem)) return false;
            Ctx.Telemetry.TrackException(ex, context);
            _w.Status("✗ " + ex.Message, false);
            return false;
        }
        finally
        {
            // Only a field still holding this source is cleared; a newer source assigned by a
            // later step is left in place.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            if (ReferenceEquals(_autoCts, cts)) _autoCts = null;
            cts.Dispose();
            _busy = false;
            // Runs after _busy is cleared, because RefreshValues skips while busy.
            RefreshValues();
            SyncButtons();
            SyncCoach();
        }
    }

    /// <summary>
    /// Reference checks: an equal-looking but new memory source or session counts as a change.
    /// </summary>
    private bool IsCurrent(ScanSession session, IMemorySource mem)
        => ReferenceEquals(Ctx.Memory, mem) && ReferenceEquals(Ctx.Session, session);

    private static string Busy => Loc.Pick("⏳ Patiente : une étape est en cours", "⏳ Wait: a step is running");
    private static string NotAttached => Loc.Pick("Attache d'abord un jeu (page ①)", "Attach a game first (step ①)");

    /// <summary>Why the scan can't act now, or null.</summary>
    private string? Refusal(bool needCandidates)
        => Ctx.Memory is null ? NotAttached
            : _busy ? Busy
            : Ctx.Session is not { Started: true } s ? Loc.Pick("Lance d'abord un scan", "Run a scan first")
            : needCandidates && s.Count == 0 ? Loc.Pick("Plus aucun candidat : annule l'étape ou recommence", "No candidates left: undo the step or start over")
            : null;

    private void OnUndo(object s, RoutedEventArgs e) { if (Undo(false) is { } r) _w.Status(r); }

    private string? Undo(bool toast)
    {
        // Refusal(false) lets a step that left zero candidates still be undone.
        if (Refusal(false) is { } refused) return refused;
        var s = Ctx.Session!;
        // The probe's original value goes back before the candidate set changes.
        s.RestoreProbe(Ctx.Memory);
        if (!s.Undo()) return Loc.Pick("Rien à annuler", "Nothing to undo");
        RefreshValues();
        SyncButtons();
        SyncCoach();
        Done(Loc.Pick($"↶ Étape annulée : {s.Count:N0} candidat(s)", $"↶ Step undone: {s.Count:N0} candidate(s)"), toast, AudioCue.Cue.Off);
        return null;
    }

    private void OnReset(object s, RoutedEventArgs e) => UserReset(false);

    private string? UserReset(bool toast)
    {
        // A reset is never refused, so this always returns null.
        ResetScan();
        Done(Loc.Pick("↺ Scan remis à zéro", "↺ Scan reset"), toast, AudioCue.Cue.Off);
        return null;
    }

    private void Done(string msg, bool toast, AudioCue.Cue cue)
    {
        _w.Status(msg, true);
        if (!toast) return;
        AudioCue.Play(cue);
        ToastOverlay.Show(msg, ToastOverlay.Kind.Info);
    }

    // ---- probe, ✦ Auto, finish ---------------------------------------------

    private void OnKeep(object s, RoutedEventArgs e) { if (KeepCandidate(false) is { } r) _w.Status(r); }

    /// <summary>Writes a test value into the selected candidate (or the next one) so the user sees in game whether it's the one.</summary>
    private string? KeepCandidate(bool toast)
    {
        if (Refusal(true) is { } refused) return refused;
        var s = Ctx.Session!;
        var selected = SelectedAddress();
        // A selected address other than the current probe is probed directly, giving null if the
        // write fails; with no selection, or the probe itself selected, ProbeNext is called with
        // ListMax.
        var probed = selected is { } sel && sel != s.ProbedAddress ? (s.Probe(sel) ? sel : null) : s.ProbeNext(ListMax);
        if (probed is not { } a) return Loc.Pick("✗ Impossible d'écrire un test dans ce candidat", "✗ Could not write a test value into this candidate");
        RefreshValues();
        // Selecting the probed row makes a later Finish take this address.
        Select(a);
        Done(Loc.Pick($"🧪 Test écrit en 0x{a:X} : regarde « {s.Name} » en jeu. C'est elle ? « Terminer ». Sinon « Garder » à nouveau.",
            $"🧪 Test value written at 0x{a:X}: watch '{s.Name}' in game. Is it the one? 'Finish'. Otherwise 'Keep' again."), toast, AudioCue.Cue.Pulse);
        return null;
    }

    private async void OnAuto(object sender, RoutedEventArgs e)
    {
        if (Refusal(true) is { } refused) { _w.Status(refused); return; }
        var s = Ctx.Session!;
        var mem = Ctx.Memory!;
        // SyncButtons already disables Auto above AutoMax; this covers a click that still gets
        // through.
        if (s.Count > ScanSession.AutoMax)
        {
            _w.Status(Loc.Pick($"✦ Auto : affine d'abord jusqu'à {ScanSession.AutoMax} candidats au plus", $"✦ Auto: narrow down to {ScanSession.AutoMax} candidates or fewer first"));
            return;
        }
        _w.Status(Loc.Pick($"✦ Auto teste {s.Count} candidat(s)… ne touche pas au jeu", $"✦ Auto is testing {s.Count} candidate(s)… leave the game alone"), true);
        long? found = null;
        // Auto gets its own source in _autoCts, so RestorePendingProbe and ResetScan can stop it
        // without touching _cts.
        var cts = _autoCts = new CancellationTokenSource();
        // The settle callback waits SettleMs on the token's wait handle, returning early when
        // cancelled; found is set on the worker thread and read only after the await.
        if (!await RunAsync(s, mem, ct => found = s.AutoIsolate(() => ct.WaitHandle.WaitOne(SettleMs), ct), "scan_auto", cts)) return;
        if (found is { } a)
        {
            Select(a);
            _w.Status(Loc.Pick($"✦ Vraie valeur isolée : 0x{a:X}. Clique « Terminer ».", $"✦ Real value isolated: 0x{a:X}. Click 'Finish'."), true);
            AudioCue.Play(AudioCue.Cue.On);
        }
        else
        {
            _w.Status(Loc.Pick("✦ Auto n'a pas pu trancher : teste-les avec « Garder le candidat ».", "✦ Auto couldn't tell: check them with 'Keep candidate'."));
            AudioCue.Play(AudioCue.Cue.Warn);
        }
    }

    private void OnFinish(object s, RoutedEventArgs e) { if (Finish(false) is { } r) _w.Status(r); }

    /// <summary>Makes the chosen candidate a tweak of the attached game's profile (created when there is none) and goes to
    /// the run page; the session stays for "back to candidates".</summary>
    private string? Finish(bool toast)
    {
        if (Refusal(true) is { } refused) return refused;
        var s = Ctx.Session!;
        // The process is needed to name and target a new profile when none is loaded.
        if (Ctx.Process is not { } proc) return NotAttached;
        if (s.Pick(SelectedAddress()) is not { } pick)
            return Loc.Pick("Choisis un candidat dans la liste, ou affine jusqu'à un seul", "Pick a candidate in the list, or narrow down to one");

        var cfg = Ctx.Config;
        var baseName = NameBox.Text.Trim() is { Length: > 0 } n ? n : s.Name;
        var name = baseName;
        // Names are compared without case; with "Gold" and "Gold #2" taken, the tweak becomes
        // "Gold #3".
        for (int take = 2; cfg?.Cheats.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) == true; take++)
            name = $"{baseName} #{take}";
        var usedKeys = (cfg?.Cheats.Select(c => c.Hotkey) ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first hotkey not already used is taken, in the order F6 to F12 then F5; with all
        // eight used the hotkey is empty.
        var hotkey = new[] { "F6", "F7", "F8", "F9", "F10", "F11", "F12", "F5" }.FirstOrDefault(k => !usedKeys.Contains(k)) ?? "";
        var op = CheatDefaults.SuggestOperation(name);
        var val = CheatDefaults.SuggestValue(op, pick.Value);
        // Delta takes the suggested value for add or subtract and 100 otherwise; the write repeats
        // every 100 ms and is undone on exit.
        var spec = new CheatSpec
        {
            Name = name,
            Hotkey = hotkey,
            ScanValue = pick.Value,
            Type = s.Type,
            Address = pick.Address,
            Write = new WriteSpec { Operation = op, Value = val, Delta = op is "add" or "subtract" ? val : 100, PeriodMs = 100, RestoreOnExit = true },
        };
        // True when no profile was loaded and this tweak starts a new one.
        bool created = cfg is null;
        try
        {
            if (cfg is null)
            {
                var fresh = new GameConfig
                {
                    Title = GameNaming.Prettify(proc.ProcessName),
                    Game = proc.ProcessName,
                    ProcessName = proc.ProcessName + ".exe",
                    Target = GameTarget.FromProcess(proc),
                    Cheats = { spec },
                };
                // Store.Add returns the path the new profile is stored under, kept as the current
                // config path.
                Ctx.ConfigPath = Ctx.Store.Add(fresh);
                Ctx.Config = fresh;
                Ctx.ConfigChosenExplicitly = true;
                Interlocked.Increment(ref Ctx.ProfilesCreatedCount);
            }
            else
            {
                cfg.Cheats.Add(spec);
                cfg.Save(Ctx.ConfigPath, flagImported: true);
            }
        }
        catch (Exception ex)
        {
            // For an existing profile the spec is removed again so the loaded profile matches what
            // is on disk; a new profile was never assigned to Ctx.
            if (!created) cfg!.Cheats.Remove(spec);
            return Loc.Pick("✗ Profil non enregistré : " + ex.Message, "✗ Profile not saved: " + ex.Message);
        }
        // The candidate is the tweak now: its probe is forgotten, not restored.
        s.Keep(pick.Address);
        // The chain search is not awaited, so the page moves on at once and the spec is updated
        // later if a chain turns up.
        _ = AddChainAsync(spec, s.Memory, pick.Address);
        var msg = created
            ? Loc.Pick($"✓ Profil créé avec « {name} » {hotkey}", $"✓ Profile created with '{name}' {hotkey}")
            : Loc.Pick($"✓ « {name} » ajouté au profil {hotkey}", $"✓ '{name}' added to the profile {hotkey}");
        _w.Status(msg, true);
        AudioCue.Play(AudioCue.Cue.On);
        ToastOverlay.Show(msg, ToastOverlay.Kind.On);
        _w.GoTo(Pg.Overlay);
        return null;
    }

    /// <summary>Looks for a module-relative pointer chain to the new tweak off the UI thread, so the profile finds the
    /// value again after a restart; saved when the same profile is still loaded.</summary>
    private async Task AddChainAsync(CheatSpec spec, IMemorySource mem, long address)
    {
        try
        {
            // Only the chosen address is searched.
            var chains = await Task.Run(() => MirrorFinder.ResolveChains(mem, new[] { address }));
            // Chains are stored only if the same memory is still attached and the loaded profile
            // still holds this exact spec instance.
            if (chains.Count == 0 || !ReferenceEquals(Ctx.Memory, mem) || Ctx.Config is not { } cfg || !cfg.Cheats.Contains(spec)) return;
            spec.Pointers = chains;
            cfg.Save(Ctx.ConfigPath, flagImported: true);
        }
        catch (Exception ex) { Ctx.Telemetry.TrackException(ex, "scan_chain"); }
    }

    // ---- candidates list -----------------------------------------------------

    private void RefreshValues()
    {
        // The timer stops itself once the page is hidden; OnEnter restarts it.
        if (Visibility != Visibility.Visible) { _timer.Stop(); return; }
        // Skipped during a step, since the session is being changed on a worker thread.
        if (_busy) return;
        if (Ctx.Session is not { Started: true } s)
        {
            // Clears only when something is still shown, so idle ticks don't rebind the list.
            if (_rows.Count > 0 || CountText.Text.Length > 0) ClearRows();
            return;
        }
        var list = s.Candidates(ListMax);
        // Rows are rebuilt only when the addresses differ in count or order, so ordinary value
        // ticks keep the selection and scroll; after a rebuild the selection is restored by
        // address.
        bool same = list.Count == _rows.Count;
        for (int i = 0; same && i < list.Count; i++) same = list[i].Address == _rows[i].Address;
        if (!same)
        {
            var selected = SelectedAddress();
            _rows = list.Select(c => new CandidateRow(c.Address)).ToList();
            CandList.ItemsSource = _rows;
            if (selected is { } a) Select(a);
        }
        var probed = s.ProbedAddress;
        // The candidate holding a test value is marked with a test-tube prefix.
        for (int i = 0; i < list.Count; i++)
            _rows[i].Value = (list[i].Address == probed ? "🧪 " : "") + FoundValue.FormatDisplay(list[i].Value);
        // Example: 2,345 candidates show as "2,345 candidate(s) · 100 shown".
        CountText.Text = Loc.Pick($"{s.Count:N0} candidat(s)", $"{s.Count:N0} candidate(s)")
            + (s.Count > ListMax ? Loc.Pick($" · {ListMax} affichés", $" · {ListMax} shown") : "");
    }

    private void ClearRows()
    {
        _rows = new();
        CandList.ItemsSource = _rows;
        CountText.Text = "";
    }

    private long? SelectedAddress() => (CandList.SelectedItem as CandidateRow)?.Address;

    private void Select(long address)
    {
        var row = _rows.FirstOrDefault(r => r.Address == address);
        CandList.SelectedItem = row;
        if (row is not null) CandList.ScrollIntoView(row);
    }

    private bool TryParseValue(out double? value)
    {
        value = null;
        // Spaces and no-break spaces are dropped and a comma becomes the decimal point before an
        // invariant parse: "1 234,5" gives 1234.5, and "1,000" gives 1.
        var t = ValueBox.Text.Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        // Empty text is valid and means an unknown value.
        if (t.Length == 0) return true;
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
        value = v;
        return true;
    }

    private void SyncButtons()
    {
        var s = Ctx.Session is { Started: true } live ? live : null;
        int count = s?.Count ?? 0;
        bool idle = !_busy;
        ScanBtn.IsEnabled = idle && Ctx.Memory is not null;
        foreach (var b in new[] { UpBtn, DownBtn, SameBtn, ChangedBtn, ExactBtn, KeepBtn, FinishBtn })
            b.IsEnabled = idle && count > 0;
        // Auto needs between 1 and AutoMax candidates.
        AutoBtn.IsEnabled = idle && count is > 0 and <= ScanSession.AutoMax;
        UndoBtn.IsEnabled = idle && s is { CanUndo: true };
        // Reset stays available whenever a session exists, even while a step runs.
        ResetBtn.IsEnabled = Ctx.Session is not null;
        BusyBar.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncExpert()
    {
        var v = Ctx.Prefs.ScanExpert ? Visibility.Visible : Visibility.Collapsed;
        TypeCombo.Visibility = ChangedBtn.Visibility = ExactBtn.Visibility = v;
    }

    private void OnExpertChanged(object s, RoutedEventArgs e)
    {
        // Returns when Init has not run yet, since Ctx can't be read before then.
        if (_w is null) return;
        bool on = ExpertBox.IsChecked == true;
        // Prefs are saved only on a real change.
        if (on != Ctx.Prefs.ScanExpert) { Ctx.Prefs.ScanExpert = on; Ctx.SavePrefs(); }
        SyncExpert();
    }

    // ---- coach -------------------------------------------------------------

    private void OnToggleCoach(object s, RoutedEventArgs e)
    {
        Ctx.Prefs.HideScanCoach = !Ctx.Prefs.HideScanCoach;
        Ctx.SavePrefs();
        SyncCoach();
    }

    private void SyncCoach()
    {
        bool hidden = Ctx.Prefs.HideScanCoach;
        CoachCard.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        CoachToggleIcon.Foreground = (Brush)FindResource(hidden ? "Dim" : "Accent1");
        if (hidden) return;
        // -1 stands for no started session and shows step 1; 0 shows the no-candidate card; above
        // AutoMax shows step 2; 1 to AutoMax shows step 3.
        int n = Ctx.Session is { Started: true } s ? s.Count : -1;
        var map = Ctx.Map;
        (CoachBadge.Text, CoachBody.Text) = n switch
        {
            < 0 => (Loc.Pick("GUIDE SCAN · ÉTAPE 1/3", "SCAN GUIDE · STEP 1/3"),
                Loc.Pick("Nomme la valeur (Vie, Or…) et tape sa valeur actuelle (vide si tu ne la connais pas, une barre sans chiffre par exemple), puis « Scanner ».",
                    "Name the value (Health, Gold…) and type its current amount (empty if you don't know it, a bar without a number for instance), then 'Scan'.")),
            0 => (Loc.Pick("GUIDE SCAN · AUCUN CANDIDAT", "SCAN GUIDE · NO CANDIDATE"),
                Loc.Pick("Rien ne correspond : vérifie la valeur et le type (Expert), annule la dernière étape ou recommence.",
                    "Nothing matches: check the value and the type (Expert), undo the last step or start over.")),
            > ScanSession.AutoMax => (Loc.Pick("GUIDE SCAN · ÉTAPE 2/3", "SCAN GUIDE · STEP 2/3"),
                Loc.Pick($"Fais varier la valeur en jeu, puis dis comment elle a bougé : ↑ {map.Describe("up")} · ↓ {map.Describe("down")} · = {map.Describe("same")}. Ou cadre ta barre ou ton chiffre (123) avec la Boîte visuelle ▢ : elle affine toute seule.",
                    $"Change the value in game, then tell how it moved: ↑ {map.Describe("up")} · ↓ {map.Describe("down")} · = {map.Describe("same")}. Or frame your bar or number (123) with the Watch box ▢: it refines on its own.")),
            _ => (Loc.Pick("GUIDE SCAN · ÉTAPE 3/3", "SCAN GUIDE · STEP 3/3"),
                Loc.Pick($"Plus que {n} candidat(s) : « ✦ Auto » isole la vraie valeur, ou « Garder le candidat » ({map.Describe("try_keep")}) écrit un test à vérifier en jeu. Puis « Terminer » ({map.Describe("finish")}).",
                    $"Only {n} candidate(s) left: '✦ Auto' isolates the real value, or 'Keep candidate' ({map.Describe("try_keep")}) writes a test to check in game. Then 'Finish' ({map.Describe("finish")}).")),
        };
    }

    // ---- tools ---------------------------------------------------------------

    private void OnOpenWatchBox(object sender, RoutedEventArgs e)
    {
        // Only one watch box at a time.
        if (_watch is not null) return;
        // Each refine callback returns whether the request was accepted: false while a probe is
        // pending or when Step refuses it.
        var win = new WatchBoxWindow(
            dir => Ctx.Session?.ProbedAddress is null && Step(dir == Direction.Up ? "▢ ↑" : "▢ ↓", (s, ct) => s.RefineBy(dir, ct), false) is null,
            value => Ctx.Session?.ProbedAddress is null && Step("▢ = " + FoundValue.FormatDisplay(value), (s, ct) => s.RefineExact(value, ct), false) is null,
            () => Ctx.License.IsPro ? 2 : 1,
            (ev, detail, auth) => Ctx.Telemetry.Track("watchbox_" + ev, new Dictionary<string, object?> { ["detail"] = detail, ["auth"] = auth }));
        // Clears the field only if it still points to this window, so closing an older box leaves
        // a newer one in place.
        win.Closed += (_, _) => { if (ReferenceEquals(_watch, win)) _watch = null; };
        _watch = win;
        win.Show();
    }

    private void OnOpenHotkeys(object sender, RoutedEventArgs e)
    {
        // HotkeysWindow writes the map to TrainerContext.HotkeysPath (AppPaths.Hotkeys) before calling back.
        // The global hook is off while the editor captures, so a bound key reaches the editor, not its action.
        Ctx.Hook?.Dispose();
        Ctx.Hook = null;
        // finally rebuilds the global hook even when the editor throws.
        try
        {
            // ShowDialog blocks until the editor closes; the callback swaps the map and refreshes
            // the tooltips and guide that show its keys.
            new HotkeysWindow(Ctx.Map, map =>
            {
                Ctx.Map = map;
                RefreshLocale();
            }) { Owner = _w }.ShowDialog();
        }
        finally { _w.RebuildHook(); }
    }
}
