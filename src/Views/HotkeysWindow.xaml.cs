using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GameTrainer.Core;

namespace GameTrainer.App.Views
{
    public partial class HotkeysWindow : Window
    {
        // libellés FR/EN résolus au chargement de la fenêtre (la langue peut changer).
        private static (string Action, string Title)[] GetEntries() => new[]
        {
            ("up", Loc.Pick("Valeur ↑ (augmentée)", "Value ↑ (increased)")),
            ("down", Loc.Pick("Valeur ↓ (diminuée)", "Value ↓ (decreased)")),
            ("same", Loc.Pick("Inchangée", "Unchanged")),
            ("changed", Loc.Pick("Changée", "Changed")),
            ("undo", Loc.Pick("Annuler l'étape", "Undo step")),
            ("finish", Loc.Pick("Terminer le scan", "Finish scan")),
            ("reset", Loc.Pick("Recommencer le scan à zéro", "Reset scan")),
            ("try_keep", Loc.Pick("Garder le candidat", "Keep candidate")),
            ("overlay", Loc.Pick("Afficher / masquer l'overlay", "Show / hide overlay")),
            ("disable_all", Loc.Pick("Tout désactiver (Panic OFF)", "Disable all (Panic OFF)")),
        };

        private sealed class Row
        {
            public required string Action { get; set; }
            public required string Title { get; set; }
            public string Keys { get; set; } = "—";
            public string CaptureText { get; set; } = Loc.T("Hk.ColEdit");
        }

        private readonly HotkeyMap _map;
        private readonly System.Action<HotkeyMap> _onSaved;
        private Row? _capturing;

        public HotkeysWindow(HotkeyMap map, System.Action<HotkeyMap> onSaved)
        {
            InitializeComponent();
            WindowTheme.ApplyDarkTitleBar(this);
            // Work on a copy so Cancel or ✕ leaves the caller's map untouched; edits reach the
            // caller only through _onSaved.
            _map = map.Clone();
            _onSaved = onSaved;
            SuppressBox.IsChecked = map.SuppressAll;
            // Preview (tunnelling) event sees the key before the focused button does; setting
            // Handled keeps a captured key from also pressing that button.
            PreviewKeyDown += OnKey;
            Load();
        }

        private void Load()
        {
            List.ItemsSource = GetEntries().Select(e => new Row
            {
                Action = e.Action,
                Title = e.Title,
                Keys = _map.Describe(e.Action),
            }).ToList();
        }

        // Active le mode capture pour la ligne (le suivant pressé remplace)
        private void OnCapture(object s, RoutedEventArgs e)
        {
            if ((s as FrameworkElement)?.Tag is not Row row) return;
            // Only one row may show the capture prompt at a time.
            foreach (Row r in (List.ItemsSource as List<Row>)!) r.CaptureText = Loc.T("Hk.ColEdit");
            row.CaptureText = Loc.Pick("…appuie sur la touche", "…press key");
            _capturing = row;
            // Row raises no change notifications, so the list must be refreshed for edits to show.
            List.Items.Refresh();
        }

        private void OnKey(object s, KeyEventArgs e)
        {
            if (_capturing == null) return;
            // Alt combinations arrive as Key.System, with the real key in SystemKey.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.Escape)
            {
                _capturing.CaptureText = Loc.T("Hk.ColEdit");
                _capturing = null; List.Items.Refresh(); e.Handled = true; return;
            }
            int vk = KeyInterop.VirtualKeyFromKey(k);
            // A lone Shift/Ctrl/Alt is left unhandled, so capture stays armed until a main key
            // comes with it.
            if (vk == 0 || vk is >= 0xA0 and <= 0xA5) return; // modificateurs seuls
            var b = new HotkeyMap.Binding(vk,
                Keyboard.Modifiers.HasFlag(ModifierKeys.Control),
                Keyboard.Modifiers.HasFlag(ModifierKeys.Alt),
                Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            // Capture replaces every binding of the action with this single one.
            _map.Map[_capturing.Action] = new List<HotkeyMap.Binding> { b };
            _capturing.Keys = b.ToString();
            _capturing.CaptureText = Loc.T("Hk.ColEdit");
            _capturing = null; List.Items.Refresh(); e.Handled = true;
        }

        // Efface les raccourcis d'une action
        private void OnClear(object s, RoutedEventArgs e)
        {
            if ((s as FrameworkElement)?.Tag is not Row row) return;
            _map.Map[row.Action] = new List<HotkeyMap.Binding>();
            row.Keys = "—"; List.Items.Refresh();
        }

        private void OnReset(object s, RoutedEventArgs e) => ApplyPreset(HotkeyMap.Default());

        // Applique le preset laptop AZERTY
        private void OnPresetAzerty(object s, RoutedEventArgs e) => ApplyPreset(HotkeyMap.LaptopAzerty());

        private void ApplyPreset(HotkeyMap preset)
        {
            // Load builds new rows, so a pending capture would point at a row no longer listed.
            _capturing = null;
            foreach (var e in GetEntries())
            {
                // Actions absent from the preset keep their current bindings; ToList gives _map
                // its own list.
                if (preset.Map.TryGetValue(e.Action, out var bs)) _map.Map[e.Action] = bs.ToList();
            }
            Load();
        }

        private void OnSave(object s, RoutedEventArgs e)
        {
            _map.SuppressAll = SuppressBox.IsChecked == true;
            // A failed write still applies the map for this session; other exceptions skip
            // _onSaved and Close.
            try { _map.Save(TrainerContext.HotkeysPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this,
                    Loc.Pick("Raccourcis appliqués pour cette session, mais non sauvegardés :\n" + ex.Message,
                             "Hotkeys applied for this session, but could not be saved:\n" + ex.Message),
                    Loc.T("Hk.WindowTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            _onSaved(_map);
            Close();
        }
        /// <summary>
        /// DragMove throws if the left button is already released.
        /// </summary>
        private void OnTitleDrag(object s, MouseButtonEventArgs e) { try { DragMove(); } catch { } }
        private void OnClose(object s, RoutedEventArgs e) => Close();
    }
}
