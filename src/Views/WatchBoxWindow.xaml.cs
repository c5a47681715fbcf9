using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using GameTrainer.Core;

namespace GameTrainer.App.Views
{
    /// <summary>
    /// Fenêtre overlay transparente, compacte et click-through.  Elle SURVOLE le jeu
    /// (toujours au-dessus) mais ne capte JAMAIS le focus : le jeu reste jouable.
    /// Le cadre sert de ZONE DE CAPTURE que l'app lit à l'écran ; seule l'étiquette
    /// du haut permet de déplacer la fenêtre.
    /// </summary>
    public partial class WatchBoxWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;

        /// <summary>
        /// This is the bar-mode rate. OCR mode slows it to 250 ms when a scan starts.
        /// </summary>
        private readonly DispatcherTimer _timer = new()
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };

        private readonly RegionChangeTracker _tracker = new();
        private byte[] _buf = Array.Empty<byte>();

        private BarCalibration? _cal;
        private readonly Func<Direction, bool> _onSignal;
        private readonly Func<double, bool> _onExact;
        private readonly Func<int>? _onBeforeStart;
        private readonly Action<string, string, string>? _onMetric;

        private readonly OcrNumberTracker _ocrTracker = new();
        private byte[] _prevOcrBuf = Array.Empty<byte>();
        private int _prevOcrLen;

        /// <summary>
        /// _starting stays true while the host pre-start check runs. It makes the toggle and mode
        /// buttons ignore clicks during that call.
        /// </summary>
        private bool _watching, _starting;
        // Mode OCR de la valeur numérique affichée.
        private bool _ocrMode, _ocrBusy, _ocrForceNext;
        // Autorisation mémorisée : 1 = essai, 2 = Pro, 0 = aucune.
        private int _authKind;
        private int _topmostTick;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(nint hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
        private static readonly nint HWND_TOPMOST = new(-1);
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

        public WatchBoxWindow(Func<Direction, bool> onSignal, Func<double, bool> onExact,
            Func<int>? onBeforeStart = null, Action<string, string, string>? onMetric = null)
        {
            InitializeComponent();
            _onSignal = onSignal;
            _onExact = onExact;
            _onBeforeStart = onBeforeStart;
            _onMetric = onMetric;
            _timer.Tick += (_, _) => OnTick();
            // Live locale: labels & idle status re-render on an in-app language swap (an
            // active scan keeps its own status line until it stops).
            Loc.Changed += OnLocaleChanged;
        }

        /// <summary>
        /// The handler is queued on the window's dispatcher, so it can run after the window has
        /// closed. Hence the IsLoaded check.
        /// </summary>
        private void OnLocaleChanged(AppLang _) => Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return;
            ModeBtn.Content = _ocrMode ? "123" : Loc.T("Watch.ModeBar");
            if (!_watching) InfoTxt.Text = Loc.T(_ocrMode ? "Watch.FrameNum" : "Watch.FrameBar");
        });

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != nint.Zero)
            {
                // With WS_EX_NOACTIVATE the overlay never becomes the foreground window, so the
                // game keeps keyboard focus.
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
                // Un clic SUR la fenêtre ne doit PAS l'activer (sinon vol du focus au jeu).
                HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
            }
        }

        private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // MA_NOACTIVATE lets the click reach the window without activating it. Setting handled
            // stops WPF from processing the message further.
            if (msg == WM_MOUSEACTIVATE) { handled = true; return (nint)MA_NOACTIVATE; }
            return nint.Zero;
        }

        /// <summary>Bascule le mode : barre ou valeur numérique lue par OCR (123). Le scan
        /// en cours s'arrête : un OCR sur la barre n'a pas de sens, ni l'inverse.</summary>
        private void OnToggleMode(object s, RoutedEventArgs e)
        {
            if (_starting) return;
            if (_watching) StopWatching();
            _ocrMode = !_ocrMode;
            ModeBtn.Content = _ocrMode ? "123" : Loc.Pick("Barre", "Bar");
            Swatch.Visibility = _ocrMode ? Visibility.Collapsed : Visibility.Visible;
            InfoTxt.Text = _ocrMode ? Loc.Pick("Cadre le chiffre puis ▶", "Frame the number then ▶")
                                    : Loc.Pick("Cadre ta barre puis ▶", "Frame your bar then ▶");
        }

        private void OnDragBar(object s, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void OnCloseBtn(object s, RoutedEventArgs e) => Close();

        /// <summary>Appelé par l'hôte pour repartir de zéro : efface la référence OCR, la
        /// calibration de la barre et l'autorisation mémorisée, et arrête le scan en cours.</summary>
        public void ResetBaseline()
        {
            _ocrTracker.Reset();
            _prevOcrLen = 0;
            // This forces an unconditional read on the next OCR tick, whatever the frame
            // difference.
            _ocrForceNext = true;
            _cal = null;
            _authKind = 0;
            if (_watching)
                StopWatching(Loc.Pick("Scan réinitialisé (▶)", "Scan reset (▶)"));
        }


        /// <summary>Retire une autorisation Pro mémorisée : le prochain démarrage repasse par
        /// la vérification ; un scan en cours s'arrête.</summary>
        public void RevokeProAuthorization()
        {
            // Only a Pro authorization is revoked here. A trial authorization stays in place.
            if (_authKind != 2) return;
            _authKind = 0;
            if (_watching) StopWatching(Loc.Pick("Pro désactivé (▶)", "Pro deactivated (▶)"));
        }

        /// <summary>Efface une autorisation d'essai mémorisée sans arrêter le scan en cours :
        /// le prochain démarrage repasse par la vérification.</summary>
        public void ResetTrialAuthorization()
        {
            if (_authKind == 1) _authKind = 0;
        }

        public void StopWatching(string? message = null)
        {
            _watching = false;
            _timer.Stop();
            ToggleBtn.Content = "▶";
            FrameBorder.BorderBrush = (Brush)FindResource("Accent1");
            if (message is not null) InfoTxt.Text = message;
        }

        private void OnToggleWatch(object s, RoutedEventArgs e)
        {
            if (_starting) return;
            if (_watching)
            {
                StopWatching(Loc.Pick("En pause (replace ou ▶)", "Paused (move or ▶)"));
                return;
            }
            // The frame is checked before calling the host, so no authorization is asked for a
            // frame that cannot be captured.
            if (!CaptureInner(out int w, out int h)) { InfoTxt.Text = Loc.Pick("Cadre trop petit", "Frame too small"); return; }
            if (_ocrMode && !OcrReader.IsAvailable)
            {
                _onMetric?.Invoke("ocr_failed", "unavailable", "");
                InfoTxt.Text = Loc.Pick("OCR Windows indisponible", "Windows OCR unavailable");
                return;
            }
            if (_authKind == 0 && _onBeforeStart is not null)
            {
                _starting = true;
                int authKind;
                // The finally resets _starting even if the host callback throws. Without it the
                // buttons would keep ignoring clicks.
                try { authKind = _onBeforeStart(); }
                finally { _starting = false; }
                // A value of zero or less means refused. A window closed during the callback also
                // aborts. Only a positive value is remembered, and later starts skip the host
                // check until it is reset.
                if (authKind <= 0 || !IsLoaded) return;
                _authKind = authKind;
                // The frame may have moved or been resized while the callback ran. It is captured
                // again so _buf holds the current pixels for calibration.
                if (!CaptureInner(out w, out h))
                {
                    InfoTxt.Text = Loc.Pick("Cadre trop petit", "Frame too small");
                    return;
                }
                if (_ocrMode && !OcrReader.IsAvailable)
                {
                    InfoTxt.Text = Loc.Pick("OCR Windows indisponible", "Windows OCR unavailable");
                    return;
                }
            }
            if (_ocrMode)
            {
                _ocrTracker.Reset();
                _prevOcrLen = 0;
                _ocrForceNext = true; // premier tick : lecture inconditionnelle
                _timer.Interval = TimeSpan.FromMilliseconds(250);
                InfoTxt.Text = Loc.Pick("OCR actif…", "OCR active…");
            }
            else
            {
                _cal = BarAnalyzer.Calibrate(_buf, w, h);
                _tracker.Reset(_cal.InitialRatio, _cal.MeanLuma, Environment.TickCount64);
                Swatch.Background = new SolidColorBrush(Color.FromRgb(_cal.FillColor.R, _cal.FillColor.G, _cal.FillColor.B));
                _timer.Interval = TimeSpan.FromMilliseconds(150);
                // A fill below 8 % of the frame counts as no bar yet, the same threshold the tick
                // uses.
                InfoTxt.Text = BarAnalyzer.IsUsableBarColor(_cal.FillColor) && _cal.InitialRatio >= 0.08
                    ? Loc.Pick($"Actif · {_cal.InitialRatio * 100:0}%", $"Active · {_cal.InitialRatio * 100:0}%")
                    : Loc.Pick("Attente barre…", "Waiting for bar…");
            }
            _watching = true;
            // Observational telemetry only. The raw capture rectangle, OCR text and
            // debug strings are never reported; no scan-time network I/O here.
            _onMetric?.Invoke("started", _ocrMode ? "ocr" : "bar", _authKind == 1 ? "trial" : "pro");
            ToggleBtn.Content = "⏸";
            FrameBorder.BorderBrush = (Brush)FindResource("Mint");
            _timer.Start();
        }

        private async void OnTick()
        {
            if (!_watching) return;
            // Réaffirme périodiquement le topmost.
            if ((++_topmostTick & 7) == 0)
            {
                var h = new WindowInteropHelper(this).Handle;
                if (h != nint.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            try
            {
                if (!CaptureInner(out int w, out int h)) return;
                if (_ocrMode) { await OnOcrTickAsync(w, h); return; }
                // If the calibration was cleared, it is rebuilt from the current frame.
                if (_cal is null)
                {
                    _cal = BarAnalyzer.Calibrate(_buf, w, h);
                    _tracker.Reset(_cal.InitialRatio, _cal.MeanLuma, Environment.TickCount64);
                }
                long now = Environment.TickCount64;

                // Sans barre utilisable (couleur inutilisable ou remplissage < 8 % du cadre), on
                // re-calibre ; si ça échoue encore, on reste en attente sans aucun signal.
                if (!BarAnalyzer.IsUsableBarColor(_cal.FillColor) || _cal.InitialRatio < 0.08)
                {
                    var rebased = BarAnalyzer.Calibrate(_buf, w, h);
                    if (BarAnalyzer.IsUsableBarColor(rebased.FillColor)
                        && rebased.InitialRatio >= 0.08)
                    {
                        _cal = rebased;
                        _tracker.Reset(_cal.InitialRatio, _cal.MeanLuma, now);
                        Swatch.Background = new SolidColorBrush(Color.FromRgb(_cal.FillColor.R, _cal.FillColor.G, _cal.FillColor.B));
                    }
                    else
                    {
                        InfoTxt.Text = Loc.Pick("Attente barre…", "Waiting for bar…");
                        return;
                    }
                }

                double ratio = BarAnalyzer.MeasureFillRatio(_buf, w, h, _cal.FillColor);
                int luma = BarAnalyzer.ComputeMeanLuma(_buf, w, h);
                var effect = _tracker.Feed(ratio, luma, now);
                InfoTxt.Text = effect.Status switch
                {
                    WatchStatus.Measuring => $"{ratio * 100:0}% …",
                    WatchStatus.Paused => Loc.Pick("Pause (menu/flash)", "Paused (menu/flash)"),
                    _ => Loc.Pick($"Actif · {ratio * 100:0}%", $"Active · {ratio * 100:0}%"),
                };
                // The tracker is acknowledged only when the host accepts the signal, so a refused
                // signal is never marked as handled.
                if (effect.Signal is { } dir && _onSignal(dir))
                    _tracker.AcknowledgeSignal(dir, now);
            }
            catch { /* ignoré silencieusement (le prochain tick réessaiera) */ }
        }

        /// <summary>
        /// Tick OCR (mode chiffre) : le chiffre cadré est lu par OCR et la valeur exacte
        /// est transmise à l'hôte.
        /// </summary>
        /// <remarks>
        /// Ne relance un OCR QUE si le cadre a réellement changé : une valeur figée
        /// ne coûte aucun OCR, et un seul OCR tourne à la fois.
        /// </remarks>
        private async Task OnOcrTickAsync(int w, int h)
        {
            // Ticks keep firing during the await. While a read is running they are skipped rather
            // than queued.
            if (_ocrBusy) return;
            // BGRA uses 4 bytes per pixel, so a 120×30 frame is 14 400 bytes.
            int len = w * h * 4;
            // A size change forces a read because a byte diff between frames of different lengths
            // means nothing. Otherwise the frame must differ by at least 2.0.
            bool changed = _ocrForceNext || _prevOcrLen != len
                || OcrPreprocess.ComputeFrameDiff(_buf, _prevOcrBuf, len) >= 2.0;
            if (!changed) return;
            // The buffer only grows. _prevOcrLen marks how much of it is valid.
            if (_prevOcrBuf.Length < len) _prevOcrBuf = new byte[len];
            Buffer.BlockCopy(_buf, 0, _prevOcrBuf, 0, len);
            _prevOcrLen = len;
            // Snapshot : le tick re-capture le même tampon pendant l'OCR.
            var snap = new byte[len];
            Buffer.BlockCopy(_buf, 0, snap, 0, len);
            _ocrBusy = true;
            try
            {
                var (value, debug) = await OcrReader.ReadNumberAsync(snap, w, h);
                // The scan may have been stopped during the await. Its result is then dropped.
                if (!_watching) return;
                var tick = _ocrTracker.Feed(value);
                // Reads keep being forced while the value is still measuring, so a value can
                // settle without any visible change in the frame.
                _ocrForceNext = tick.Status == WatchStatus.Measuring;
                InfoTxt.Text = tick.Status == WatchStatus.Measuring ? $"OCR {tick.Value:0.##} …"
                    : tick.Status == WatchStatus.Paused
                        ? (string.IsNullOrEmpty(debug) ? Loc.Pick("OCR: rien lu", "OCR: nothing read") : $"OCR « {debug} » ?")
                        : $"OCR = {tick.Value:0.##}";
                if (tick.ExactTarget is { } target)
                {
                    // A refused target forces the next read, so it is offered again even if the
                    // frame stays the same.
                    if (_onExact(target))
                        _ocrTracker.Acknowledge(target);
                    else
                        _ocrForceNext = true;
                }
            }
            catch (Exception ex)
            {
                _onMetric?.Invoke("ocr_failed", "error", "");
                InfoTxt.Text = "Err OCR: " + ex.GetType().Name;
            }
            finally { _ocrBusy = false; }
        }

        private bool CaptureInner(out int w, out int h)
        {
            w = 0; h = 0;
            // The minimum is 8×4 in layout units. It is checked again in screen pixels below.
            if (!IsLoaded || CaptureHole.ActualWidth < 8 || CaptureHole.ActualHeight < 4) return false;
            var p = CaptureHole.PointToScreen(new Point(0, 0));
            var q = CaptureHole.PointToScreen(new Point(CaptureHole.ActualWidth, CaptureHole.ActualHeight));
            int x = (int)Math.Round(p.X), y = (int)Math.Round(p.Y);
            // PointToScreen returns device pixels, so at 150 % scaling a 100×20 hole captures
            // 150×30. Math.Max keeps a flipped transform from producing a negative size.
            w = Math.Max(0, (int)Math.Round(q.X - p.X));
            h = Math.Max(0, (int)Math.Round(q.Y - p.Y));
            return w >= 8 && h >= 4 && ScreenCapture.CaptureBgra(x, y, w, h, ref _buf);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The handler is removed from the static event so the closed window is no longer kept
            // alive or called.
            Loc.Changed -= OnLocaleChanged;
            // Clearing _watching makes an OCR read still in flight discard its result.
            _watching = false;
            _timer.Stop();
            base.OnClosed(e);
        }
    }
}
