/*
 * Hosts the main borderless window. It loads language and preferences from the shared
 * TrainerContext, starts the three pages (process, scan, run) and switches between them through a
 * stepper whose chips stay locked until a memory handle is attached and a profile is loaded. It
 * keeps the window pinned above other windows with a timer and Win32 calls, moves global hotkey
 * events onto the UI thread, and shows consent banners, a first-run tour and a license dialog that
 * opens only once at a time. In the background it looks for a newer release, and on request
 * downloads it, checks its SHA-256 and signature, starts the installer and closes. On close it
 * shuts down page workers, the hook, the engine and telemetry in a fixed order.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Security.Cryptography;
using GameTrainer.Core;
using GameTrainer.App.Views;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace GameTrainer.App;

public partial class MainWindow
{
    /// <summary>
    /// Shared state for the whole window: each page receives this window through Init and reads the
    /// same preferences, license, telemetry, memory handle and hook through it.
    /// </summary>
    public readonly TrainerContext Ctx = new();
    private LicenseWindow? _activeLicenseDialog;
    /// <summary>
    /// Makes sure a deep link passed on the command line is acted on only once, even if
    /// SyncConsentBanners runs again.
    /// </summary>
    private bool _startupLinkHandled;
    /// <summary>
    /// Drives ReassertTopmost every 1.5 seconds as well as on Deactivated, so the window gets
    /// pinned again even when it was never activated.
    /// </summary>
    private readonly DispatcherTimer _topmostTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Index of the tour step on screen, 0 to 2; OnTourNext raising it to 3 ends the tour.
    /// </summary>
    private int _tour;
    /// <summary>
    /// Release shown in the update banner; null until CheckForUpdateAsync finds a newer version.
    /// </summary>
    private ReleaseInfo? _update;
    /// <summary>
    /// True while a download or install runs; it blocks a second install and the Later button until
    /// the attempt fails.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Indexed by page number 0 to 2 and filled in the constructor before the first PaintSteps
    /// call.
    /// </summary>
    private Border[] _dots;
    private TextBlock[] _dotTexts;
    private TextBlock[] _lbls;
    /// <summary>
    /// Page that is visible: 0 process/library, 1 scan, 2 run/profile. GoTo, the tour help button
    /// and the stepper tooltips all read it.
    /// </summary>
    private int _page;

    /// <summary>
    /// Used only by ReassertTopmost, together with HWND_TOPMOST, to raise the window in z-order
    /// without moving, resizing or activating it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// A window is disabled while a modal dialog it owns is open, so ReassertTopmost checks this to
    /// avoid pinning over such a dialog.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hWnd);

    /// <summary>
    /// Order matters: the language is set before InitializeComponent and before anything builds
    /// text; the stepper arrays are filled after InitializeComponent because the named elements
    /// exist only from then on; the pages are started before SyncProBadge, which calls each page's
    /// SyncLicenseUi.
    /// </summary>
    public MainWindow()
    {
        Loc.Set(Loc.ResolveStartup(Ctx.Prefs.Language));
        Ctx.Telemetry.UpdateContext(Loc.Code, Ctx.License.IsPro ? "pro" : "free");
        InitializeComponent();
        SetupChrome();
        // Before layout ActualWidth is 0, so this first call uses the declared Width; the Loaded
        // handler places the window again with the real measured width.
        PositionFarRight();
        Loaded += (_, _) => PositionFarRight();
        WindowTheme.ApplyDarkTitleBar(this);

        _dots = new[] { Dot0, Dot1, Dot2 };
        _dotTexts = new[] { Dot0T, Dot1T, Dot2T };
        _lbls = new[] { Lbl0, Lbl1, Lbl2 };
        PaintSteps(0);

        // Each page gets this window so it can reach Ctx, Status, GoTo and OpenLicenseDialog.
        PageProcess.Init(this);
        PageScan.Init(this);
        PageRun.Init(this);
        // The context calls this hook before it disposes the memory handle, so page workers are
        // cancelled while the handle is still valid.
        Ctx.BeforeMemoryDispose = DrainBeforeMemoryDispose;
        // Deliveries run on a threadpool thread: hop before touching UI/menu state.
        Ctx.License.Changed += () => Dispatcher.BeginInvoke(new Action(SyncProBadge));

        AudioCue.Enabled = Ctx.Prefs.SoundEnabled;
        ToastOverlay.Enabled = Ctx.Prefs.ToastEnabled;
        // The toast overlay asks for the target game's main window each time; a process that has
        // exited or cannot be read makes the lookup throw, and that falls back to IntPtr.Zero.
        ToastOverlay.TargetWindowProvider = () =>
        {
            try { return Ctx.Process?.MainWindowHandle ?? IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        };
        Topmost = Ctx.Prefs.Topmost;
        SyncHeaderPrefs();
        SyncProBadge();
        SyncStepperTooltips();
        // The Admin button appears only when the process is not elevated; OnElevate relaunches it
        // with elevation.
        if (!ProcessFinder.IsElevated()) AdminBtn.Visibility = Visibility.Visible;
        RebuildHook();

        // A minimized window is never left topmost, and restoring it brings back the pinned state
        // the preferences ask for.
        StateChanged += (_, _) => Topmost = Ctx.Prefs.Topmost && WindowState != WindowState.Minimized;

        Deactivated += (_, _) => ReassertTopmost();
        _topmostTimer.Tick += (_, _) => ReassertTopmost();
        _topmostTimer.Start();
        Closed += (_, _) => _topmostTimer.Stop();

        // Escape is consumed only while the tour card is visible; at other times it passes on to
        // the focused control.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && TourCard.Visibility == Visibility.Visible)
            {
                OnTourSkip(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };

        // The tour starts by itself only until CloseTour has saved TourSeen.
        if (!Ctx.Prefs.TourSeen) StartTour(0);
        SyncConsentBanners();
        // Runs without being awaited; CheckForUpdateAsync catches its own exceptions, so a failure
        // never reaches the constructor.
        _ = CheckForUpdateAsync();
        App.RegisterTelemetry(Ctx.Telemetry);
        Ctx.Telemetry.Track("app_launched");
    }

    /// <summary>
    /// Docks the window to the right edge of the work area, 20 pixels below its top. Example: work
    /// area right 1920, width 420 gives Left 1500. Math.Max keeps the window on screen when it is
    /// wider than the work area.
    /// </summary>
    private void PositionFarRight()
    {
        var wa = SystemParameters.WorkArea;
        double width = ActualWidth > 0 ? ActualWidth : Width;
        Left = Math.Max(0, wa.Right - width);
        Top = Math.Max(0, wa.Top + 20);
    }

    // Re-force TOPMOST periodically. WindowStyle=None windows sometimes lose
    // their topmost rank when other apps grab foreground (after Alt+Tab, a game
    // going fullscreen, a notification focus steal). Cheap, idempotent, and
    // gated on Prefs.Topmost so users who unpinned actually get unpinned.
    private void ReassertTopmost()
    {
        // Skips when the user unpinned the window, or when it is minimized or hidden.
        if (!Ctx.Prefs.Topmost || WindowState == WindowState.Minimized || !IsVisible) return;
        // Never re-pin while an owned dialog is open, so it stays above this window.
        if (OwnedWindows.Count > 0) return;

        // The handle is zero until the HWND exists; the timer can tick before that.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero || !IsWindowEnabled(hwnd)) return;
        // NOSIZE and NOMOVE make SetWindowPos ignore the zero position and size passed below;
        // NOACTIVATE keeps focus on the game.
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Redraws the language, sound and pin buttons from the current preferences and language; call
    /// it after changing any of those preferences.
    /// </summary>
    private void SyncHeaderPrefs()
    {
        // Active toggles use the accent brush and inactive ones the dim brush, for both the icons
        // and the tooltips below.
        var accent = (Brush)FindResource("Accent1");
        var dim = (Brush)FindResource("Dim");

        LangBtn.Content = Loc.IsEn ? "EN" : "FR";

        SoundIcon.Text = Ctx.Prefs.SoundEnabled ? "\uE767" : "\uE74F";
        SoundIcon.Foreground = Ctx.Prefs.SoundEnabled ? accent : dim;
        SoundBtn.ToolTip = Ctx.Prefs.SoundEnabled
            ? Loc.Pick("Son des raccourcis activé (clique pour couper)", "Hotkey audio enabled (click to mute)")
            : Loc.Pick("Son des raccourcis coupé (clique pour réactiver)", "Hotkey audio muted (click to unmute)");

        PinWinIcon.Foreground = Ctx.Prefs.Topmost ? accent : dim;
        PinWinBtn.ToolTip = Ctx.Prefs.Topmost
            ? Loc.Pick("Fenêtre épinglée au premier plan (clique pour désépingler)", "Window pinned always-on-top (click to unpin)")
            : Loc.Pick("Fenêtre non épinglée (clique pour garder au-dessus du jeu)", "Window unpinned (click to keep above game)");
    }

    // Reflects the held tier on the header chip and in every page.
    private void SyncProBadge()
    {
        // Called at startup, after each language switch, after the license dialog closes and,
        // through the dispatcher, each time the license changes.
        bool pro = Ctx.License.IsPro;
        var color = (Brush)FindResource(pro ? "Accent2" : "Accent1");
        ProBtn.Content = Loc.T(pro ? "Header.ProActive" : "Header.ProFree");
        ProBtn.ToolTip = Loc.T(pro ? "Header.ProTipActive" : "Header.ProTipFree");
        ProBtn.Background = color;
        PageProcess.SyncLicenseUi();
        PageScan.SyncLicenseUi();
        PageRun.SyncLicenseUi();
        // Passes null for the language here, just as OnToggleLang passes null for the tier, so
        // each caller sends only the part it changed.
        Ctx.Telemetry.UpdateContext(null, pro ? "pro" : "free");
    }

    /// <summary>
    /// Switches language, saves it, then redraws every localized surface: header, badge, stepper
    /// tooltips, the tour if it is open, and each page.
    /// </summary>
    private void OnToggleLang(object s, RoutedEventArgs e)
    {
        Loc.Toggle();
        Ctx.Prefs.Language = Loc.Code;
        Ctx.SavePrefs();
        Ctx.Telemetry.UpdateContext(Loc.Code, null);
        SyncHeaderPrefs();
        SyncProBadge();
        SyncStepperTooltips();
        RefreshTourLocale();
        PageProcess.RefreshLibrary();
        PageScan.RefreshLocale();
        PageRun.RefreshLocale();
        Status(Loc.Pick("Langue : Français", "Language: English"), true);
    }

    private void OnOpenPro(object s, RoutedEventArgs e) => OpenLicenseDialog();

    private void OnToggleSound(object s, RoutedEventArgs e)
    {
        Ctx.Prefs.SoundEnabled = !Ctx.Prefs.SoundEnabled;
        AudioCue.Enabled = Ctx.Prefs.SoundEnabled;
        Ctx.SavePrefs();
        SyncHeaderPrefs();
        // The tick plays only when sound is turned back on, so muting makes no sound.
        if (Ctx.Prefs.SoundEnabled) AudioCue.Play(AudioCue.Cue.Tick);
        Status(Ctx.Prefs.SoundEnabled
            ? Loc.Pick("Feedback sonore activé", "Audio feedback enabled")
            : Loc.Pick("Feedback sonore coupé", "Audio feedback muted"));
    }

    private void OnToggleTopmost(object s, RoutedEventArgs e)
    {
        Ctx.Prefs.Topmost = !Ctx.Prefs.Topmost;
        // Follows the same rule as the StateChanged handler: a minimized window stays non-topmost
        // whatever the preference says.
        Topmost = Ctx.Prefs.Topmost && WindowState != WindowState.Minimized;
        Ctx.SavePrefs();
        SyncHeaderPrefs();
        Status(Ctx.Prefs.Topmost
            ? Loc.Pick("Fenêtre épinglée au premier plan", "Window pinned always-on-top")
            : Loc.Pick("Fenêtre libre (Alt+Tab normal)", "Window unpinned (normal Alt+Tab)"));
    }

    // (Re)creates the global hotkey hook; handlers hop to the UI thread.
    public void RebuildHook()
    {
        // The old hook is disposed before a new one is made, so only one global hook is active.
        // Call this again after the key map changes.
        Ctx.Hook?.Dispose();
        Ctx.Hook = new HotkeyHook(Ctx.Map) { ExtraMatch = (vk, c, a, s) => Ctx.CheatMatch(vk, c, a, s) };
        // Built-in actions: the overlay toggle and disable-all are handled here, and every other
        // action goes to the scan page.
        Ctx.Hook.Triggered += action => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (action == HotkeyHook.Action.ToggleOverlay) ToggleOverlay();
            else if (action == HotkeyHook.Action.DisableAll) PageRun.DisableAllCheats();
            else PageScan.HandleHotkey(action);
        }));
        // Extra matches come back as names. Only names with the "cheat:" prefix act: "cheat:Speed"
        // toggles the entry named "Speed", and other names are ignored.
        Ctx.Hook.ExtraTriggered += name => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (name.StartsWith("cheat:", StringComparison.Ordinal))
                PageRun.ToggleByName(name.Substring("cheat:".Length));
        }));
    }

    /// <summary>
    /// Acts as a show/hide hotkey. Restoring brings back the pinned preference and activates the
    /// window; hiding turns Topmost off first, then minimizes.
    /// </summary>
    private void ToggleOverlay()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
            Topmost = Ctx.Prefs.Topmost;
            Activate();
            return;
        }
        Topmost = false;
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Returns true when the dialog closes with a true result or reports that activation happened
    /// inside it. It returns false at once when a dialog is already open. The dialog is owned by
    /// the given owner if that window is loaded, otherwise by this window if loaded, otherwise by
    /// no window.
    /// </summary>
    public bool OpenLicenseDialog(ProFeature? trigger = null, string? contextMessage = null, Window? owner = null)
    {
        // Single instance: a second open request focuses the dialog already showing.
        if (_activeLicenseDialog is { } open)
        {
            if (open.IsLoaded) open.Activate();
            return false;
        }

        // A minimized main window is restored first, so the modal dialog it owns does not open out
        // of sight.
        if (owner == null && WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
            Topmost = Ctx.Prefs.Topmost;
            Activate();
        }

        Window? target = owner != null && owner.IsLoaded ? owner : (IsLoaded ? this : null);

        // The paywall event is recorded only for free-tier users, tagged with the feature that
        // asked for it, or "manual" from the header button.
        if (!Ctx.License.IsPro)
        {
            Ctx.Telemetry.Track("paywall_shown", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["feature"] = trigger?.ToString() ?? "manual"
            });
        }

        // The consent callbacks refresh the matching banner here, so a choice made inside the
        // dialog also hides the banner on the main window.
        var win = new LicenseWindow(
            Ctx.License, trigger, contextMessage,
            Ctx.Prefs.TelemetryEnabled,
            enabled =>
            {
                Ctx.SetTelemetryConsent(enabled);
                SyncTelemetryConsentBanner();
            },
            Ctx.Telemetry,
            Ctx.CatalogOptIn,
            enabled =>
            {
                Ctx.SetCatalogConsent(enabled);
                SyncCatalogConsentBanner();
            },
            // Reward claiming is only offered when catalog ids were published and a catalog client exists.
            Ctx.Prefs.PublishedCatalogIds is { Count: > 0 } && Ctx.Catalog != null
                ? ClaimRewardAsync
                : null)
        { Owner = target };
        // Set before ShowDialog blocks, so a request made during the modal loop (for example from
        // a hotkey) hits the guard above.
        _activeLicenseDialog = win;
        try
        {
            bool ok = win.ShowDialog() == true;
            // The badge is redrawn whatever the result, because the license may have changed while
            // the dialog was open.
            SyncProBadge();
            return ok || win.ActivatedInDialog;
        }
        finally
        {
            // Cleared only if the field still points to this dialog, so it never wipes out a newer
            // one.
            if (ReferenceEquals(_activeLicenseDialog, win)) _activeLicenseDialog = null;
        }
    }

    /// <summary>
    /// The banner shows until the user makes a choice, and never when a custom home directory
    /// override is active.
    /// </summary>
    private void SyncTelemetryConsentBanner()
    {
        if (TelemetryConsentCard == null) return;
        bool show = !Ctx.Prefs.TelemetryChoiceMade && !AppPaths.IsCustomHomeOverride;
        TelemetryConsentCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnTelemetryAccept(object s, RoutedEventArgs e)
    {
        Ctx.SetTelemetryConsent(true);
        SyncTelemetryConsentBanner();
        Status(Loc.Pick("Statistiques anonymes activées (modifiables dans ✦ Pro).", "Anonymous usage stats enabled (changeable in ✦ Pro)."), true);
    }

    private void OnTelemetryDecline(object s, RoutedEventArgs e)
    {
        Ctx.SetTelemetryConsent(false);
        SyncTelemetryConsentBanner();
        Status(Loc.Pick("Statistiques anonymes désactivées (modifiables dans ✦ Pro).", "Anonymous usage stats disabled (changeable in ✦ Pro)."));
    }

    /// <summary>
    /// Converts milliseconds since session start into seconds, e.g. 93500 ms gives 93.5 s before
    /// bucketing; Math.Max guards against a negative value. The counters are read with
    /// Volatile.Read because other threads may update them.
    /// </summary>
    private void TrackSessionSummaryAndFlush()
    {
        double seconds = Math.Max(0, (Environment.TickCount64 - Ctx.SessionStartTicks) / 1000.0);
        Ctx.Telemetry.Track("session_summary", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["duration_bucket"] = TelemetryClient.BucketDurationSec(seconds),
            ["attaches_count"] = Volatile.Read(ref Ctx.AttachesCount),
            ["scans_count"] = Volatile.Read(ref Ctx.ScansCount),
            ["created_count"] = Volatile.Read(ref Ctx.ProfilesCreatedCount),
            ["tweaks_toggled_count"] = Volatile.Read(ref Ctx.TweaksToggledCount)
        });
        // Small blocking window so the final offline-queue write isn't lost when
        // the process exits immediately after. Capped to avoid hanging close.
        Ctx.Telemetry.FlushBlocking(800);
    }

    // Borderless chrome: keep the Maximize glyph synced with state.
    private void SetupChrome()
    {
        // Subscribes before the first sync so that every later state change keeps the glyph
        // correct.
        StateChanged += (_, _) => SyncMaxIcon();
        SyncMaxIcon();
    }

    // Segoe MDL2 glyphs: E922 = "Maximize window", E923 = "Restore window".
    private void SyncMaxIcon() => MaxIcon.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

    /// <summary>
    /// A double-click on the title bar toggles maximize; a single press starts a window drag.
    /// </summary>
    private void OnTitleMouseDown(object s, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { ToggleMaxRestore(); return; }
        try { DragMove(); } catch { /* drag aborted (released mid-drag) */ }
    }

    private void OnMinClick(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaxRestoreClick(object s, RoutedEventArgs e) => ToggleMaxRestore();

    private void ToggleMaxRestore() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnCloseClick(object s, RoutedEventArgs e) => Close();

    // Win11 Snap Layouts: returning HTMAXBUTTON (9) over the maximize button
    // makes Windows show the snap menu on hover.
    private const int WM_NCHITTEST = 0x0084, HTMAXBUTTON = 9;
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(ChromeWndProc);
    }

    /// <summary>
    /// Answers hit tests for the custom maximize button and leaves every other message to default
    /// handling by returning zero with handled left false.
    /// </summary>
    private nint ChromeWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_NCHITTEST || MaxBtn == null || !MaxBtn.IsVisible) return nint.Zero;
        try
        {
            // lParam packs screen coordinates as two signed 16-bit words, low word x and high word
            // y. The cast to short keeps negative values on monitors left of or above the primary
            // one: a high word of 0xFFF6 gives y = -10.
            int x = (short)((long)lParam & 0xFFFF), y = (short)(((long)lParam >> 16) & 0xFFFF);
            // PointFromScreen throws when the visual is not connected to a presentation source,
            // which the empty catch absorbs.
            Point local = MaxBtn.PointFromScreen(new Point(x, y));
            if (local.X >= 0 && local.Y >= 0 && local.X < MaxBtn.ActualWidth && local.Y < MaxBtn.ActualHeight)
            {
                handled = true;
                return new nint(HTMAXBUTTON);
            }
        }
        catch { }
        return nint.Zero;
    }

    /// <summary>
    /// Passed to the license dialog only when catalog ids exist. It signs a claim stamped with the
    /// current UTC time and sends it through the catalog client.
    /// </summary>
    private async Task<CatalogResult<string>> ClaimRewardAsync()
    {
        // A missing identity or catalog client degrades to a failed claim.
        InstallIdentity? id = await Task.Run(() => Ctx.Identity);
        CatalogClient? client = Ctx.Catalog;
        if (id == null || client == null)
            return CatalogResult<string>.Fail(CatalogStatus.NotFound, "consent_missing");

        var claim = id.SignClaim(DateTimeOffset.UtcNow);
        return await client.ClaimRewardAsync(claim);
    }

    /// <summary>
    /// Runs once from the constructor after the consent state is known; then it acts on any import
    /// link from the command line.
    /// </summary>
    private void SyncConsentBanners()
    {
        SyncTelemetryConsentBanner();
        SyncCatalogConsentBanner();
        // A catalog deep link passed on the command line is handled once only.
        if (!_startupLinkHandled)
        {
            _startupLinkHandled = true;
            // Skip(1) drops the executable path, which GetCommandLineArgs returns as its first
            // entry.
            HandleImportLink(CatalogProtocol.FindImportId(Environment.GetCommandLineArgs().Skip(1)));
        }
    }

    private void SyncCatalogConsentBanner()
    {
        if (CatalogConsentCard == null) return;
        // Unlike the telemetry banner, this one also needs a catalog client, since consent means
        // nothing without an endpoint.
        bool show = !Ctx.Prefs.CatalogChoiceMade && !AppPaths.IsCustomHomeOverride && Ctx.Catalog != null;
        CatalogConsentCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCatalogAccept(object s, RoutedEventArgs e)
    {
        Ctx.SetCatalogConsent(true);
        SyncCatalogConsentBanner();
        Status(Loc.T("Cat.ConsentOn"), true);
    }

    private void OnCatalogDecline(object s, RoutedEventArgs e)
    {
        Ctx.SetCatalogConsent(false);
        SyncCatalogConsentBanner();
        Status(Loc.T("Cat.ConsentOff"), false);
    }

    // Stops pending page workers before the memory handle is disposed.
    private void DrainBeforeMemoryDispose()
    {
        PageProcess.CancelMigration(500);
        PageProcess.CancelPreview(500);
        PageRun.CancelMigration(500);
    }

    /// <summary>
    /// Relaunches the executable with the runas verb, which raises the elevation prompt. A pending
    /// import link is passed on as an argument so it survives the restart. This window closes only
    /// once the new process has started; a refused prompt lands in the catch.
    /// </summary>
    private void OnElevate(object s, RoutedEventArgs e)
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        Ctx.Telemetry.Track("elevation_requested");
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
            string? link = CatalogProtocol.ImportLink(PageProcess.PendingImportId);
            if (link != null) psi.ArgumentList.Add(link);
            using (Process.Start(psi))
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            Ctx.Telemetry.Track("elevation_cancelled");
            Status(Loc.Pick("Relance Admin annulée : " + ex.Message, "Admin restart cancelled: " + ex.Message));
        }
    }

    // Acts on a catalog id handed in by a deep link.
    internal void HandleImportLink(string? id)
    {
        if (id == null || !CatalogKeys.IsCatalogId(id)) return;
        PageProcess.SetPendingImport(id);
        if (Ctx.Catalog == null)
        {
            Status(Loc.T("Cat.NoEndpoint"));
            return;
        }
        Status(Loc.T("Cat.PendingLink"));
    }

    // ---- header-integrated tour (3 steps around the stepper) ----

    // Titles and bodies picked from the active language.
    private static (string title, string text) GetTourStep(int idx) => idx switch
    {
        0 => (Loc.Pick("1/3 · Bibliothèque & Veille auto", "1/3 · Library & Auto-watch"),
               Loc.Pick("Clique une carte de jeu pour le lancer et l'attacher, ou coche « Veille auto » pour charger automatiquement un profil dès qu'un jeu démarre.", "Click a game card to launch and attach, or enable 'Auto-watch' to load your saved profile automatically as soon as a game starts.")),
        1 => (Loc.Pick("2/3 · Scan guidé", "2/3 · Guided Scan"),
               Loc.Pick("Nomme une valeur (Vie, Or…), clique « Scanner », puis affine avec Ctrl + / Ctrl − / « = » ou la Boîte visuelle ▢ (Barre et OCR 123). Clique « ✦ Auto » pour isoler la vraie valeur.", "Name a value (Health, Gold…), click 'Scan', then refine with Ctrl + / Ctrl − / '=' or the visual Watch Box ▢ (Bar & OCR 123). Click '✦ Auto' to isolate the real value.")),
        _ => (Loc.Pick("3/3 · Profil en jeu", "3/3 · In-game Profile"),
               Loc.Pick("Active un réglage par clic ou touche (F5…). Le menu « ⋯ » gère l'auto-activation, les miroirs HUD et les valeurs voisines. Ctrl+F9 affiche/masque · Ctrl+F10 coupe tout.", "Toggle a tweak by click or hotkey (F5…). The '⋯' menu manages auto-enable, HUD mirrors and nearby values. Ctrl+F9 shows/hides · Ctrl+F10 disables all.")),
    };

    /// <summary>
    /// Clamps the start step into range, e.g. StartTour(5) shows step index 2; OnTourHelp passes
    /// the current page, so help opens on the step that describes it.
    /// </summary>
    public void StartTour(int startStep = 0)
    {
        _tour = Math.Clamp(startStep, 0, 2);
        ShowTourStep();
        TourCard.Visibility = Visibility.Visible;
        Ctx.Telemetry.Track("tour_started", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["step"] = _tour
        });
    }

    private void ShowTourStep()
    {
        var (title, text) = GetTourStep(_tour);
        TourStep.Text = title;
        TourText.Text = text;
        TourSkipBtn.Content = Loc.T("Tour.Skip");
        // The last step labels the forward button as done, since OnTourNext closes the tour from
        // there.
        TourNextBtn.Content = _tour == 2 ? Loc.T("Tour.Done") : Loc.T("Tour.Next");
    }

    // Re-render a visible tour after a language switch.
    private void RefreshTourLocale()
    {
        // The null check covers calls made before the XAML elements exist.
        if (TourCard != null && TourCard.Visibility == Visibility.Visible) ShowTourStep();
    }

    private void OnTourNext(object s, RoutedEventArgs e)
    {
        // The pre-increment means that pressing Next on step index 2 moves to 3, records
        // completion and closes.
        if (++_tour >= 3) { Ctx.Telemetry.Track("tour_completed"); CloseTour(); }
        else ShowTourStep();
    }

    private void OnTourSkip(object s, RoutedEventArgs e)
    {
        Ctx.Telemetry.Track("tour_skipped", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["step"] = _tour
        });
        CloseTour();
    }

    /// <summary>
    /// Saving TourSeen stops the constructor from starting the tour by itself on later launches.
    /// </summary>
    private void CloseTour() { TourCard.Visibility = Visibility.Collapsed; Ctx.Prefs.TourSeen = true; Ctx.SavePrefs(); }
    private void OnTourHelp(object s, RoutedEventArgs e) => StartTour(_page);

    // ---- stepper / navigation ----------------------------------------------

    private void OnChip(object s, RoutedEventArgs e)
    {
        // The target page comes from the chip's Tag string; a missing or non-numeric tag is
        // ignored.
        if ((s as FrameworkElement)?.Tag is not string tag || !int.TryParse(tag, out int target)) return;
        if (target == _page) return;
        // The scan page needs an attached memory handle and the run page needs a loaded profile;
        // otherwise the status line explains why.
        if (target == 1 && Ctx.Memory == null)
        {
            Status(Loc.Pick("Attache d'abord un processus (page ①)", "Attach a game process first (step ①)"));
            return;
        }
        if (target == 2 && Ctx.Config == null)
        {
            Status(Loc.Pick("Crée ou charge un profil d'abord", "Create or load a profile first"));
            return;
        }
        // Going back to the library drops the scan in progress; going back from run to scan with a
        // live session reopens its candidates instead of starting over.
        if (target == 0) PageScan.ResetScan();
        if (target == 1 && _page == 2 && PageScan.HasActiveSession) PageScan.ReopenCandidates();
        GoTo(target);
    }

    /// <summary>
    /// Leave handlers run before the visibility switch and enter handlers after it. Leaving the run
    /// page also disposes the engine, and the next visit must recreate it. That check reads
    /// PageRun's visibility before it is changed below.
    /// </summary>
    public void GoTo(int page)
    {
        _page = page;
        if (page != 0)
        {
            // Pending launches and process-page work stop whenever another page is chosen,
            // including a repeat GoTo to the same non-library page.
            GameLauncher.CancelPending();
            PageProcess.OnLeave();
        }
        if (page != 1)
        {
            PageScan.CloseWatchBox();
            PageScan.RestorePendingProbe();
        }
        if (PageRun.Visibility == Visibility.Visible && page != 2)
        {
            PageRun.OnLeave();
            Ctx.Engine?.Dispose();
            Ctx.Engine = null;
        }
        PageProcess.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageScan.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        PageRun.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        PaintSteps(page);
        if (page == 0) PageProcess.OnEnter();
        if (page == 1) PageScan.OnEnter();
        if (page == 2) PageRun.OnEnter();
        SyncStepperTooltips();
    }

    /// <summary>
    /// Colors the three dots, their labels and the two joining lines. Example: page 1 gives dot 0
    /// mint with a check mark, dot 1 yellow showing "2", dot 2 idle showing "3", Line1 yellow and
    /// Line2 idle.
    /// </summary>
    private void PaintSteps(int page)
    {
        var ink = (Brush)FindResource("Ink");
        var yellow = (Brush)FindResource("Yellow");
        var mint = (Brush)FindResource("Mint");
        var dim = (Brush)FindResource("Dim");
        var fg = (Brush)FindResource("Fg");
        var idle = new SolidColorBrush(Color.FromRgb(44, 26, 99));
        for (int i = 0; i < 3; i++)
        {
            bool current = i == page, done = i < page;
            _dots[i].Background = current ? yellow : done ? mint : idle;
            // A fresh hard-edged shadow, 3 pixels straight down, is given to each dot on every
            // repaint.
            _dots[i].Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(18, 6, 43), BlurRadius = 0, Opacity = 1, ShadowDepth = 3, Direction = 270
            };
            _dotTexts[i].Text = done ? "✓" : (i + 1).ToString();
            _dotTexts[i].Foreground = current || done ? ink : dim;
            _lbls[i].Foreground = current ? yellow : done ? fg : dim;
        }
        Line1.Background = page >= 1 ? yellow : idle;
        Line2.Background = page >= 2 ? yellow : idle;
    }

    /// <summary>
    /// ok chooses the accent brush for success messages; every other message uses the dim brush.
    /// </summary>
    public void Status(string msg, bool ok = false)
    {
        StatusText.Text = msg;
        StatusText.Foreground = (Brush)FindResource(ok ? "Accent1" : "Dim");
    }

    /// <summary>
    /// Shutdown order: cancel page workers while memory is valid, let pages leave and send their
    /// outcome, stop the hook and engine, then record and flush the session summary before
    /// telemetry is unregistered and the context disposed; the single-instance lock is released
    /// last.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        DrainBeforeMemoryDispose();
        PageProcess.OnLeave();
        PageRun.SendOutcomeOnClose(2000);
        PageRun.OnLeave();
        PageScan.CloseWatchBox();
        PageScan.RestorePendingProbe();
        ToastOverlay.Shutdown();
        Ctx.Hook?.Dispose();
        Ctx.Hook = null;
        Ctx.Engine?.Dispose();
        Ctx.Engine = null;
        TrackSessionSummaryAndFlush();
        App.RegisterTelemetry(null);
        Ctx.Dispose();
        App.ReleaseSingleInstance();
        base.OnClosed(e);
    }

    // ---- update banner ----------------------------------------------------

    // Dedicated clients with their own timeouts for the manifest and the download.
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Separate from UpdateHttp because an installer download can take far longer than the manifest
    /// request.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// The -1 handle tells SetWindowPos to place the window in the topmost band.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    public void SetSubTitle(string s) => SubTitle.Text = s;

    /// <summary>
    /// Builds each chip's tooltip from the current page and the memory and profile state. Example:
    /// on page 2 with memory attached and an active scan session, step 1 offers to return to the
    /// previous candidates.
    /// </summary>
    public void SyncStepperTooltips()
    {
        string step0Tip = _page switch
        {
            0 => Loc.Pick("Étape actuelle : choisis ou lance un jeu pour attacher SoloTweak", "Current step: pick or launch a game to attach SoloTweak"),
            1 => Loc.Pick("Revenir à la bibliothèque (réinitialise le scan en cours)", "Return to library (resets the current scan)"),
            _ => Loc.Pick("Revenir à la bibliothèque (coupe les réglages actifs et restaure les valeurs)", "Return to library (disables active tweaks and restores values)"),
        };
        string step1Tip = _page == 1
            ? Loc.Pick("Étape actuelle : scanne et affine une valeur en mémoire", "Current step: scan and refine a value in memory")
            : Ctx.Memory == null
                ? Loc.Pick("Verrouillé : attache d'abord un jeu sur la page 1 (Bibliothèque)", "Locked: attach a game first on step 1 (Library)")
                : _page == 2 && PageScan.HasActiveSession
                    ? Loc.Pick("Revenir aux candidats du scan précédent (coupe les réglages actifs)", "Return to previous scan candidates (disables active tweaks)")
                    : _page == 2
                        ? Loc.Pick("Aller à l'écran de scan pour chercher une nouvelle valeur (coupe les réglages actifs)", "Go to Scan screen to find a new value (disables active tweaks)")
                        : Loc.Pick("Aller à l'écran de scan pour le jeu attaché", "Go to Scan screen for the attached game");
        string step2Tip = _page == 2
            ? Loc.Pick("Étape actuelle : active, ajuste ou coupe tes réglages en jeu", "Current step: toggle, tune or disable your in-game tweaks")
            : Ctx.Config == null
                ? Loc.Pick("Verrouillé : crée ou charge d'abord un profil", "Locked: create or load a profile first")
                : Loc.Pick("Aller à l'écran Profil pour activer tes réglages", "Go to Profile screen to toggle your tweaks");
        SetStepTip(Step0, step0Tip);
        SetStepTip(Step1, step1Tip);
        SetStepTip(Step2, step2Tip);
    }
    private static void SetStepTip(Button btn, string tip)
    {
        btn.ToolTip = tip;
        // Also sets the text as automation help, so screen readers announce the same guidance.
        AutomationProperties.SetHelpText(btn, tip);
    }
    /// <summary>
    /// Rebuilds the tooltips just before one opens, since attach or profile state may have changed
    /// since the last sync.
    /// </summary>
    private void OnStepperToolTipOpening(object sender, ToolTipEventArgs e) => SyncStepperTooltips();

    /// <summary>
    /// ToString(3) gives major.minor.build, e.g. "2.4.1"; a missing version falls back to "0.0.0",
    /// so any published release compares as newer.
    /// </summary>
    private static string CurrentVersion =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Runs once per launch, four seconds after start, and only when update checks are enabled. A
    /// release is shown only if it is newer than the running version and is not the one the user
    /// skipped. Network and parsing errors are swallowed.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            if (!Ctx.Prefs.CheckUpdates) return;
            await Task.Delay(TimeSpan.FromSeconds(4));
            // Undocumented test hook, zero behavior change while unset.
            string? env = Environment.GetEnvironmentVariable("SOLOTWEAK_UPDATE_MANIFEST");
            // The value "off" turns the check off; any other non-blank value is passed as the
            // manifest source, and a blank value passes null.
            if (string.Equals(env, "off", StringComparison.OrdinalIgnoreCase)) return;
            var r = await AppUpdate.FetchLatestAsync(UpdateHttp, string.IsNullOrWhiteSpace(env) ? null : env);
            if (r == null || !AppUpdate.IsNewer(r.Version, CurrentVersion)) return;
            if (r.Version == Ctx.Prefs.SkippedUpdateVersion) return;
            ShowUpdate(r);
        }
        catch { /* offline / malformed manifest: stay silent */ }
    }

    /// <summary>
    /// Coverage of the shown release, worked out from the license's updates-until date; it picks
    /// the banner's tag and buttons and goes into telemetry.
    /// </summary>
    private UpdateCoverage _updateCoverage;

    /// <summary>
    /// Fills the banner for a release. The until date is shown as a local short date, or empty when
    /// the license has no such date. Release notes, when present, go above the coverage text.
    /// </summary>
    private void ShowUpdate(ReleaseInfo r)
    {
        _update = r;
        DateTimeOffset? until = Ctx.License.Status.Payload?.UpdatesUntilUtc;
        _updateCoverage = AppUpdate.Coverage(r, until);
        string until_s = until is { } t ? t.ToLocalTime().ToString("d") : "";
        UpdateTitle.Text = Loc.F("Upd.Title", r.Version);
        string notes = (Loc.Current == AppLang.EN ? r.NotesEn : r.NotesFr) ?? "";

        (string label, Style tagStyle, string body) = _updateCoverage switch
        {
            UpdateCoverage.Covered => (Loc.T("Upd.Included"), (Style)FindResource("TagMint"), Loc.F("Upd.BodyIncluded", until_s)),
            UpdateCoverage.NeedsRenewal => (Loc.T("Upd.Renewal"), (Style)FindResource("TagWarn"), Loc.F("Upd.BodyRenewal", until_s)),
            _ => (Loc.T("Upd.Free"), (Style)FindResource("TagBlue"), Loc.T("Upd.BodyFree")),
        };
        UpdateCoverageText.Text = label;
        UpdateCoverageTag.Style = tagStyle;
        UpdateBody.Text = body;
        if (notes.Length > 0) UpdateBody.Text = notes + "\n" + UpdateBody.Text;
        // Only a release that needs renewal shows the renew button and relabels install as install
        // anyway.
        bool paid = _updateCoverage == UpdateCoverage.NeedsRenewal;
        UpdateRenewBtn.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        UpdateInstallBtn.Content = Loc.T(paid ? "Upd.InstallAnyway" : "Upd.Install");

        UpdateBanner.Visibility = Visibility.Visible;
        Ctx.Telemetry.Track("update_available", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["to_version"] = r.Version,
            ["coverage"] = Coverage()
        });
    }

    /// <summary>
    /// Lower-cased enum name for telemetry, e.g. NeedsRenewal becomes "needsrenewal".
    /// </summary>
    private string Coverage() => _updateCoverage.ToString().ToLowerInvariant();

    /// <summary>
    /// Records the version as skipped, so CheckForUpdateAsync will not offer it again; a later
    /// version is still offered. It is ignored while an install runs.
    /// </summary>
    private void OnUpdateLater(object s, RoutedEventArgs e)
    {
        if (_update == null || _updating) return;
        Ctx.Prefs.SkippedUpdateVersion = _update.Version;
        Ctx.SavePrefs();
        UpdateBanner.Visibility = Visibility.Collapsed;
        Ctx.Telemetry.Track("update_skipped", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["to_version"] = _update.Version,
            ["coverage"] = Coverage()
        });
    }

    private void OnUpdateNotes(object s, RoutedEventArgs e) => OpenSite("versions", "notes");
    private void OnUpdateRenew(object s, RoutedEventArgs e)
    {
        Ctx.Telemetry.Track("update_clicked", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["action"] = "renew",
            ["coverage"] = Coverage()
        });
        OpenSite("renew", "renewal");
    }

    /// <summary>
    /// Opens a page of the product site in the default browser, with the language and the campaign
    /// name as query parameters; a failure to launch is ignored.
    /// </summary>
    private void OpenSite(string page, string campaign)
    {
        try
        {
            string lang = Loc.Current == AppLang.EN ? "en" : "fr";
            var psi = new ProcessStartInfo(
                $"https://product-site.example/{page}?lang={lang}&utm_source=app&utm_medium=update_banner&utm_campaign={campaign}")
                { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Downloads, verifies, launches the installer silently, then closes this window. Both buttons
    /// stay disabled for the whole attempt, and a failure turns them back on and clears _updating
    /// so the user can retry.
    /// </summary>
    private async void OnUpdateInstall(object s, RoutedEventArgs e)
    {
        var r = _update;
        if (r == null || _updating) return;
        _updating = true;
        UpdateLaterBtn.IsEnabled = UpdateInstallBtn.IsEnabled = false;
        Ctx.Telemetry.Track("update_clicked", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["action"] = "install",
            ["coverage"] = Coverage(),
            ["to_version"] = r.Version
        });

        try
        {
            string file = await DownloadUpdateAsync(r);

            // Both checks run off the UI thread: SHA-256 first, then the
            // signature check on bytes already authenticated.
            UpdateBody.Text = Loc.T("Upd.Verifying");
            var shaOk = await Task.Run(() => AppUpdate.VerifySha256(file, r.Sha256));
            // The signature check runs only when the hash matched; after either failure the file
            // is deleted, and the exception message says which check failed.
            if (!shaOk || !await Task.Run(() => AuthenticodeGuard.VerifyFile(file, "LanlaTia France")))
            {
                TryDelete(file);
                throw new System.IO.InvalidDataException(shaOk ? "signature" : "sha256");
            }

            UpdateBody.Text = Loc.T("Upd.Starting");
            Ctx.Telemetry.Track("update_install_started", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["to_version"] = r.Version,
                ["coverage"] = Coverage()
            });
            // Silent install; the app closes so its files can be replaced.
            var psi = new ProcessStartInfo(file, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
            { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
            // Closing runs OnClosed, which flushes telemetry and releases the single-instance lock
            // before the installer replaces files.
            Close();
        }
        catch (Exception ex)
        {
            // Maps the failure to a short reason: the InvalidDataException message ("size",
            // "sha256" or "signature"), "network" for HTTP errors, "timeout" for a cancelled
            // request, otherwise the exception type name.
            string reason = ex is System.IO.InvalidDataException id ? id.Message
                : ex is HttpRequestException ? "network" : ex is TaskCanceledException ? "timeout" : ex.GetType().Name;
            Ctx.Telemetry.Track("update_failed", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["reason"] = reason,
                ["to_version"] = r.Version
            });
            UpdateBody.Text = Loc.F("Upd.Failed", reason);
            UpdateLaterBtn.IsEnabled = UpdateInstallBtn.IsEnabled = true;
            _updating = false;
        }
    }

    /// <summary>Download to %TEMP% with a progress readout. Caller verifies.</summary>
    private async Task<string> DownloadUpdateAsync(ReleaseInfo r)
    {
        // The file name includes the version, and File.Create overwrites a partial file left by an
        // earlier attempt at the same version.
        string dir = Path.Combine(Path.GetTempPath(), "SoloTweak-update");
        System.IO.Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "SoloTweak_x64-setup-" + r.Version + ".exe");
        using var resp = await DownloadHttp.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Trusts Content-Length when present, otherwise the size from the manifest; zero, negative
        // or over 500 MiB (524,288,000 bytes) is rejected before anything is written.
        long total = resp.Content.Headers.ContentLength ?? r.Size;
        if (total <= 0 || total > 500L * 1024 * 1024) throw new System.IO.InvalidDataException("size");
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = System.IO.File.Create(file);
        var buf = new byte[80 * 1024];
        long done = 0; int lastPct = -1;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            done += n;
            // The running count enforces the same cap even when the server sends more than it
            // declared.
            if (done > 500L * 1024 * 1024) throw new System.IO.InvalidDataException("size");
            await dst.WriteAsync(buf.AsMemory(0, n));
            // Example: 3 MiB received of 12 MiB total gives 25. The text changes only when the
            // whole percent changes, and Math.Min holds it at 100 if the body outgrows the
            // declared length. The awaits come back on the UI thread, so the text can be set here.
            int pct = (int)(done * 100 / total);
            if (pct != lastPct)
            {
                lastPct = pct;
                UpdateBody.Text = Loc.F("Upd.Downloading", Math.Min(pct, 100));
            }
        }
        return file;
    }

    /// <summary>
    /// Best-effort cleanup: a file that is locked or already gone is left as it is.
    /// </summary>
    private static void TryDelete(string f) { try { System.IO.File.Delete(f); } catch { } }
}
