/*
 * Lists the memory around a tweak's address, Span bytes on each side, as rows whose offsets are
 * fixed once at construction by StructureSpy.ReadNeighbors. A 500 ms DispatcherTimer then rereads
 * the anchor and every field, fills the existing rows and is stopped when the window closes. When
 * a guard target is given, each refresh compares every field with the gap between that target and
 * the live anchor value and tags close matches. Both create buttons first ask the unlock callback,
 * then hand the selected field to onCreate with a flag telling whether it is to be frozen at 0.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>The structure spy: the fields around a tweak's address, and siblings made from them.</summary>
public partial class NeighborsWindow : Window
{
    /// <summary>Bytes listed on each side of the anchor.</summary>
    const int Span = 0x40;

    readonly IMemorySource _mem;
    readonly CheatSpec _spec;
    readonly long _anchor;
    readonly double? _guard;
    readonly Action<NeighborField, bool> _onCreate;
    readonly Func<bool> _requestUnlock;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// The offsets read at construction; later reads only refill values for these offsets and never
    /// add or drop rows.
    /// </summary>
    readonly List<Row> _rows;
    /// <summary>
    /// Last value read at the anchor, starting at liveValue; a failed read keeps the previous one.
    /// </summary>
    double _live;

    /// <param name="guardValue">The freeze/floor target the game may be capping; offers to freeze a penalty field at 0.</param>
    public NeighborsWindow(IMemorySource mem, CheatSpec spec, long anchorAddr, double liveValue, double? guardValue,
        Action<NeighborField, bool> onCreate, Func<bool> requestUnlock)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _mem = mem; _spec = spec; _anchor = anchorAddr; _live = liveValue; _guard = guardValue;
        _onCreate = onCreate; _requestUnlock = requestUnlock;

        Title = Loc.Pick($"Valeurs voisines · {spec.Name}", $"Nearby values · {spec.Name}");
        OffsetCol.Header = Loc.Pick("Décalage", "Offset");
        ValueCol.Header = Loc.Pick("Valeur", "Value");
        CreateBtn.Content = ProTag.Content(Loc.Pick("Créer un réglage", "Create tweak"));
        ZeroBtn.Content = ProTag.Content(Loc.Pick("Figer à 0 (pénalité)", "Freeze at 0 (penalty)"));
        ZeroBtn.ToolTip = Loc.Pick("Fige ce champ à 0 : s'il plafonne la valeur, le plafond disparaît",
            "Freezes this field at 0: if it caps the value, the cap clears");
        // Without a guard value there is no cap to clear, so the zero-freeze button is hidden.
        ZeroBtn.Visibility = guardValue is null ? Visibility.Collapsed : Visibility.Visible;
        CloseBtn.Content = Loc.Pick("Fermer", "Close");

        // Rows carry only the offset here; Refresh right below fills their values.
        _rows = StructureSpy.ReadNeighbors(mem, anchorAddr, spec.Type, Span)
            .Select(f => new Row { Offset = f.Offset, OffsetHex = f.OffsetHex }).ToList();
        FieldList.ItemsSource = _rows;
        Refresh();
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Stopping the timer on close keeps Tick from reading memory for a window that is gone.
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>Re-reads the anchor and every field; a field that can't be read shows "?".</summary>
    private void Refresh()
    {
        if (_mem.TryReadValue(_anchor, _spec.Type, out var live)) _live = live;
        // The gap between the held target and the capped live value: a field holding it is likely the penalty.
        var gap = _guard is { } g ? g - _live : 0;
        // A field missing from this read gets no entry, so GetValueOrDefault below leaves the row
        // empty, shown as "?" and not selectable for creation.
        var fields = StructureSpy.ReadNeighbors(_mem, _anchor, _spec.Type, Span).ToDictionary(f => f.Offset);
        foreach (var r in _rows)
        {
            r.Field = fields.GetValueOrDefault(r.Offset);
            // Example: target 100 and live 75 give a gap of 25, so a field reading 25.3 gets the
            // hint; with no guard, or a gap of 0.5 or less, no row is tagged.
            r.Hint = gap > 0.5 && r.Field is { } f && Math.Abs(f.Value - gap) <= 0.5
                ? Loc.Pick("≈ écart du plafond", "≈ cap gap") : "";
            // Field and Hint have plain setters, so the row raises change events for both derived
            // properties by hand after each update.
            r.Changed();
        }
        HeaderTxt.Text = Loc.Pick(
            $"« {_spec.Name} » @ 0x{_anchor:X} = {FoundValue.FormatDisplay(_live)}" + (_guard is { } t ? $" (cible {FoundValue.FormatDisplay(t)})" : ""),
            $"'{_spec.Name}' @ 0x{_anchor:X} = {FoundValue.FormatDisplay(_live)}" + (_guard is { } u ? $" (target {FoundValue.FormatDisplay(u)})" : ""));
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Only a row whose field was read on the last refresh can be turned into a tweak.
        var ok = FieldList.SelectedItem is Row { Field: not null };
        CreateBtn.IsEnabled = ok;
        ZeroBtn.IsEnabled = ok;
    }

    private void OnSelectionChanged(object s, SelectionChangedEventArgs e) => UpdateButtons();

    private void OnCreate(object s, RoutedEventArgs e) => Create(false);

    private void OnZeroFreeze(object s, RoutedEventArgs e) => Create(true);

    private void Create(bool zeroFreeze)
    {
        if (FieldList.SelectedItem is not Row { Field: { } field }) return;
        // When the unlock callback returns false, nothing is created.
        if (!_requestUnlock()) return;
        _onCreate(field, zeroFreeze);
    }

    private void OnClose(object s, RoutedEventArgs e) => Close();

    /// <summary>
    /// Offset and OffsetHex stay fixed for the window's life; Field and Hint are replaced on every
    /// refresh.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        public long Offset { get; init; }
        public string OffsetHex { get; init; } = "";
        public NeighborField? Field { get; set; }
        public string ValueText => Field is { } f ? FoundValue.FormatDisplay(f.Value) : "?";
        public string Hint { get; set; } = "";
        public event PropertyChangedEventHandler? PropertyChanged;
        public void Changed()
        {
            PropertyChanged?.Invoke(this, new(nameof(ValueText)));
            PropertyChanged?.Invoke(this, new(nameof(Hint)));
        }
    }
}
