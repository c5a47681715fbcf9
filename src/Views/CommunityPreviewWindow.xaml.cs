using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>Dry-run preview of a catalog answer, with an optional migrate-then-import step (D36 P4/P5).</summary>
public partial class CommunityPreviewWindow : Window
{
    private readonly MainWindow _w;
    private readonly string _id;
    private readonly CancellationTokenSource _cts = new();

    private GameMemory? _mem;
    private System.Diagnostics.Process? _proc;
    private GameTarget? _live;
    private CommunityImportDecision? _decision;
    private GameConfig? _shown;
    private CommunityPreviewResult? _shownResult;
    private bool _needsMigration;
    private bool _busy;
    private Task _work = Task.CompletedTask;

    /// <summary>The import to hand back to the caller, null when nothing was imported.</summary>
    public CommunityImportResult? Imported { get; private set; }

    /// <param name="id">The catalog entry id requested back by the bridge.</param>
    public CommunityPreviewWindow(MainWindow w, string id)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _w = w;
        _id = id;
        Loaded += OnLoadedAsync;
        // Closing for any reason cancels the in-flight fetch and preview, so neither keeps its worker
        // alive against a window and game the user has already left.
        Closed += (_, _) => { try { _cts.Cancel(); } catch (ObjectDisposedException) { } };
    }

    /// <summary>Cancels the fetch and preview and waits a bounded time for them to stop.</summary>
    internal void CancelAndDrain(int waitMs)
    {
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        // A canceled or faulted task surfaces as AggregateException from Wait. It is dropped,
        // since the caller only wants the work stopped or the wait expired.
        try { _work.Wait(waitMs); }
        catch (AggregateException) { }
        catch (ObjectDisposedException) { }
    }

    // A result only lands while the window is open and the game it was resolved for is still the
    // active one; either failing means the user has moved on and the result is dropped unshown.
    private bool IsCurrent(GameMemory mem)
        => IsLoaded && !_cts.IsCancellationRequested && ReferenceEquals(_w.Ctx.Memory, mem);

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var client = _w.Ctx.Catalog;
            if (client is null)
            {
                SetStatus(Loc.T("Cat.NoEndpoint"));
                return;
            }
            if (_w.Ctx.Memory is not { } mem || _w.Ctx.Process is not { } proc)
            {
                SetStatus(Loc.T("Prev.NoGame"));
                return;
            }
            _mem = mem;
            _proc = proc;

            // The live target drives both the fetch's wrong-game guard and, after the user confirms,
            // the import decision itself.
            var (live, storeId) = await Task.Run(() => CommunityLive.Capture(proc), _cts.Token);
            // Each await can outlive the window or a game switch, so the result is checked as
            // current before it is used.
            if (!IsCurrent(mem)) return;
            _live = live;

            var fetch = await client.GetForGameAsync(_id, live, storeId, _cts.Token);
            if (!IsCurrent(mem)) return;
            if (!fetch.IsOk)
            {
                SetStatus(fetch.Reason == "wrong_game" ? Loc.T("Prev.WrongGame") : Loc.F("Cat.LookupFailed", CatalogMessages.Describe(fetch.Status, fetch.Reason)));
                return;
            }
            // Anti-cheat is sampled once here and fed to both the decision and the preview.
            bool antiCheat = _w.Ctx.AntiCheatActiveNow();
            var decision = CommunityImport.Decide(live, storeId, fetch.Value!, antiCheat);
            if (!decision.CanProceed)
            {
                SetStatus(decision.Verdict == CommunityImportVerdict.WrongGame ? Loc.T("Prev.WrongGame")
                    : decision.Verdict == CommunityImportVerdict.AntiCheatBlocked ? Loc.T("Cat.AntiCheatBlocked")
                    : Loc.F("Prev.Invalid", decision.Reason ?? "trainer_invalid"));
                return;
            }
            var trainer = decision.Trainer!;

            // The task is kept in _work so CancelAndDrain can wait on it. The token only stops the
            // task from starting, so Preview runs to completion once begun.
            var work = Task.Run(() => Preview(mem, decision, trainer, antiCheat), _cts.Token);
            _work = work;
            var preview = await work;
            if (!IsCurrent(mem)) return;
            // _decision is set only once a preview lands, so CanAct and OnImport stay inert until
            // then.
            _decision = decision;
            // Every proceeding verdict other than AddressCurrent is treated as needing migration.
            bool exact = decision.Verdict == CommunityImportVerdict.AddressCurrent;
            Show(trainer, preview, needsMigration: !exact);
            SetStatus(Loc.T(exact ? "Prev.Exact" : "Prev.Near"));
            _w.Ctx.Telemetry.TrackCatalogPreview(preview.SelectableCount, preview.Cheats.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "catalog_preview", fatal: true);
            if (IsLoaded) SetStatus(Loc.F("Prev.ImportFailed", ex.Message));
        }
    }

    // Runs on a background thread.
    private CommunityPreviewResult Preview(GameMemory mem, CommunityImportDecision decision, GameConfig config, bool antiCheat)
        => CommunityPreview.MarkExisting(CommunityPreview.Resolve(mem, config, antiCheat), _w.Ctx.Store.ImportDestination(decision, config));

    private void ShowRows(CommunityPreviewResult result)
    {
        // Unselectable rows stay listed but are dimmed.
        PreviewList.ItemsSource = result.Cheats.Select(c => new PreviewRow(
            c.Name,
            c.Operation,
            c.Value is { } v ? Core.FoundValue.FormatDisplay(v, null) : "?",
            Loc.T("Prev.Issue." + c.Issue),
            c.Selectable ? 1.0 : 0.45)).ToList();
        PreviewSummary.Text = Loc.F("Prev.Summary", result.SelectableCount, result.Cheats.Count);
    }

    private void SetStatus(string text) => PreviewStatus.Text = text;

    private void Show(GameConfig config, CommunityPreviewResult result, bool needsMigration)
    {
        _shown = config;
        _shownResult = result;
        _needsMigration = needsMigration;
        ShowRows(result);
        // The migrate-then-import step is Pro, disclosed before it runs (W5); an exact fit needs none.
        PreviewImportBtn.Content = Loc.T(needsMigration ? "Prev.MigrateImport" : "Prev.Import");
        PreviewImportBtn.IsEnabled = CanAct();
    }

    /// <summary>
    /// A migration offer needs any cheats at all, since unselectable ones may resolve after
    /// migrating. A direct import needs at least one selectable cheat.
    /// </summary>
    private bool CanAct()
        => _decision is not null && _shownResult is { IsBlocked: false } r
           && (_needsMigration ? r.Cheats.Count > 0 : r.SelectableCount > 0);

    // Import the previewed load exactly as shown, or, when the game moved, migrate then show the
    // preview of the migrated trainer so the user reviews it before importing; nothing is started.
    private async void OnImport(object sender, RoutedEventArgs e)
    {
        // This handler is async void and the button can be clicked again while it awaits, so _busy
        // rejects re-entry until finally runs.
        if (_busy || _decision is not { CanProceed: true } decision || _mem is not { } mem || _live is not { } live) return;
        _busy = true;
        PreviewImportBtn.IsEnabled = false;
        try
        {
            // Anti-cheat is checked again at click time because the state sampled at load may be
            // stale.
            if (!IsCurrent(mem) || AntiCheatBlocks()) return;
            if (_needsMigration)
            {
                var migrated = await MigrateAsync(mem, decision.Trainer!, live);
                // Migration and the license dialog can take a while, so anti-cheat is checked
                // again before the migrated trainer is previewed.
                if (migrated is null || AntiCheatBlocks()) return;
                var work = Task.Run(() => Preview(mem, decision, migrated, _w.Ctx.AntiCheatActiveNow()), _cts.Token);
                _work = work;
                var preview = await work;
                if (!IsCurrent(mem)) return;
                // Clearing needsMigration makes the next click import the migrated trainer as
                // shown, with no second migration.
                Show(migrated, preview, needsMigration: false);
                SetStatus(Loc.T("Prev.Migrated"));
                return;
            }
            if (_shown is not { } config || _shownResult is not { } result) return;
            _w.PageScan.RestorePendingProbe();
            var done = _w.Ctx.Store.ImportPreviewed(decision, config, result);
            _w.Ctx.Telemetry.TrackCatalogImport(decision.Verdict == CommunityImportVerdict.AddressCurrent);
            // Imported is set before DialogResult so the finally block leaves the button disabled
            // while the window closes.
            Imported = done;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            if (IsLoaded) SetStatus(Loc.F("Prev.ImportFailed", ex.Message));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "catalog_import", fatal: true);
            if (IsLoaded) SetStatus(Loc.F("Prev.ImportFailed", ex.Message));
        }
        finally
        {
            _busy = false;
            if (IsLoaded && Imported is null) PreviewImportBtn.IsEnabled = CanAct();
        }
    }

    // Migrate in memory only. A user without the migration feature is shown what would migrate and
    // offered the license dialog; the migrated trainer is used only once access is granted and the
    // game is still running.
    private async Task<GameConfig?> MigrateAsync(GameMemory mem, GameConfig trainer, GameTarget live)
    {
        SetStatus(Loc.T("Prev.Migrating"));
        var work = Task.Run(() => Core.VersionMigrator.Migrate(mem, trainer, storeDir: null, target: live, onProgress: null, ct: _cts.Token), _cts.Token);
        _work = work;
        var report = await work;
        if (!IsCurrent(mem)) return null;
        if (!report.AnyMigrated)
        {
            SetStatus(Loc.T("Prev.MigrateEmpty"));
            return null;
        }
        if (!_w.Ctx.License.HasAccess(ProFeature.TrainerMigration))
        {
            // Partially migrated cheats are listed too; only Failed ones are left out.
            string names = string.Join(", ", report.Results.Where(r => r.Status != CheatMigrationStatus.Failed).Select(r => r.CheatName));
            string message = Loc.F("Wall.MigrationPreview", report.MigratedCount, report.TotalCheats, names);
            SetStatus(message);
            // The dialog's answer alone is not taken as proof of access. Access is checked again,
            // and so is whether the game changed while the modal was open.
            if (!_w.OpenLicenseDialog(ProFeature.TrainerMigration, message, this)
                || !_w.Ctx.License.HasAccess(ProFeature.TrainerMigration) || !IsCurrent(mem))
                return null;
            // The game may have exited while the dialog was up.
            if (_proc is not null && SafeExited(_proc)) return null;
        }
        return report.MigratedConfig;
    }

    private bool AntiCheatBlocks()
    {
        if (_w.Ctx.AntiCheatActiveNow()) { SetStatus(Loc.T("Cat.AntiCheatBlocked")); return true; }
        return false;
    }

    private static bool SafeExited(System.Diagnostics.Process p)
    {
        // HasExited throws InvalidOperationException when no process is associated.
        try { return p.HasExited; }
        catch (InvalidOperationException) { return true; }   // never started: nothing left to migrate
    }

    private void OnTitleDrag(object sender, MouseButtonEventArgs e)
    {
        // Closing this window mid-drag leaves the button released but the drag loop still waiting, so
        // DragMove throws rather than return. The window is going either way, and swallowing the fault
        // here spares the global handler reporting an expected end to a drag as a crash.
        try { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
        catch (InvalidOperationException) { }
    }
    private void OnClose(object sender, RoutedEventArgs e)
    {
        // The same close-mid-drag state reaches this handler, where the button release then makes
        // DialogResult throw because no dialog is awaiting it.
        try { DialogResult = Imported is not null; }
        catch (InvalidOperationException) { Close(); }
    }
}

/// <summary>Derives a 2.34:1 banner height from the cover's width. A missing or zero width yields
/// no height rather than dividing by it.</summary>
public sealed class CoverHeightConverter : IValueConverter
{
    private const double Aspect = 2.34;
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is double w && w > 0 ? w / Aspect : 0d;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A wrap panel whose column count stays fixed for a given width while the cells stretch to
/// fill the row. It derives the columns from the width alone and measures every child against that
/// fixed cell width.</summary>
public sealed class FluidWrapPanel : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(FluidWrapPanel),
            new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(FluidWrapPanel),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    // The column count comes only from the available width, so every field with a stable minimum fits
    // the same number of cells per row at this width: a residual that still wraps is a real width
    // shortfall, never a side effect of the column count itself changing between candidate heights.
    private int Columns(double width)
    {
        // An unbounded width, such as one inside a horizontal scroller, falls back to one column.
        // This avoids an infinite column count.
        if (double.IsInfinity(width) || width <= 0) return 1;
        // n cells need only n-1 gaps, so one Spacing is added to the width before dividing by
        // cell-plus-gap. For example, width 640, minimum 200 and spacing 12 gives floor(652 / 212)
        // = 3 columns, and CellWidth then gives (640 - 24) / 3 ≈ 205.3 per cell.
        return Math.Max(1, (int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)));
    }

    // The cells share the width left after the gaps, never narrower than the minimum.
    private double CellWidth(double width, int cols)
        => Math.Max(MinItemWidth, (width - (cols - 1) * Spacing) / cols);

    protected override Size MeasureOverride(Size constraint)
    {
        int cols = Columns(constraint.Width);
        double cellWidth = CellWidth(constraint.Width, cols);
        int inRow = 0;
        double totalHeight = 0;
        double rowHeight = 0;
        double widest = MinItemWidth;
        foreach (UIElement child in InternalChildren)
        {
            // Height is left unbounded so each child reports its natural height for the row to
            // take.
            child.Measure(new Size(cellWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            widest = Math.Max(widest, child.DesiredSize.Width);
            if (++inRow == cols)
            {
                totalHeight += rowHeight + Spacing;
                inRow = 0;
                rowHeight = 0;
            }
        }
        // Every completed row added a trailing Spacing. A partial last row adds its height with no
        // gap, while a full last row takes back the surplus gap. With no children, 0 - Spacing
        // would be negative, so the result is clamped to 0. An unbounded width asks for the one
        // column's width, as layout refuses an infinite desired size.
        return new Size(double.IsInfinity(constraint.Width) ? widest : constraint.Width, Math.Max(0, inRow > 0
            ? totalHeight + rowHeight
            : totalHeight - Spacing));
    }

    // Each row is as tall as its tallest child, and every cell in the row is arranged at that height.
    protected override Size ArrangeOverride(Size finalSize)
    {
        int cols = Columns(finalSize.Width);
        double cellWidth = CellWidth(finalSize.Width, cols);
        double y = 0;
        int i = 0;
        while (i < InternalChildren.Count)
        {
            int count = Math.Min(cols, InternalChildren.Count - i);
            double rowHeight = 0;
            for (int j = i; j < i + count; j++)
                rowHeight = Math.Max(rowHeight, InternalChildren[j].DesiredSize.Height);
            for (int j = i; j < i + count; j++)
                InternalChildren[j].Arrange(new Rect((j - i) * (cellWidth + Spacing), y, cellWidth, rowHeight));
            y += rowHeight + Spacing;
            // Steps a whole row even when the last row is short; count already limits that row,
            // and the loop ends past Count.
            i += cols;
        }
        return finalSize;
    }
}
