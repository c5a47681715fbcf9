/*
 * Shows a modal preview of what will be shared and, on request, signs and publishes it through the
 * catalog client. The constructor fills the preview lines and JSON from the eligibility result.
 * OnPublish guards against a second run, reads the identity off the UI thread and signs the
 * sanitized preview. It then publishes, keeps the returned id in preferences, and touches the UI
 * only while the window is still loaded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>
/// Fenetre modale « Partager » : affiche l'apercu de ce qui sera publie, puis publie
/// via <see cref="MainWindow.Ctx"/>.Catalog (signe par l'identite).
/// </summary>
public partial class ShareWindow : Window
{
    private readonly MainWindow _w;
    private readonly ShareEligibilityResult _eligible;
    /// <summary>
    /// True while a publish is awaiting, so a second click cannot start another; cleared in
    /// finally.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set only after a successful publish; once non-null, the publish button stays hidden and
    /// closing reports DialogResult true.
    /// </summary>
    public string? PublishedId { get; private set; }

    public ShareWindow(MainWindow w, ShareEligibilityResult eligible)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _w = w;
        _eligible = eligible;

        ShareLines.ItemsSource = CommunityShareSummary.Describe(eligible);
        ShareJson.Text = eligible.PreviewJson ?? "";
        // OnPublish returns early without a Preview, so the button is enabled only when both
        // eligibility and a preview are present.
        SharePublishBtn.IsEnabled = eligible.CanShare && eligible.Preview is not null;
    }

    private async void OnPublish(object s, RoutedEventArgs e)
    {
        if (_busy || PublishedId is not null) return;
        if (_eligible.Preview is not { } sanitized) return;
        _busy = true;
        SharePublishBtn.IsEnabled = false;
        SetStatus(Loc.T("Share.Sending"), ok: true);
        try
        {
            var client = _w.Ctx.Catalog;
            if (client is null)
            {
                SetStatus(Loc.T("Cat.NoEndpoint"), ok: false);
                return;
            }
            // Acces a l'identite hors UI thread.
            var identity = await Task.Run(() => _w.Ctx.Identity);
            // The window may have closed during the await, so no UI work follows.
            if (!IsLoaded) return;
            if (identity is null)
            {
                _w.Ctx.Telemetry.TrackCatalogShareRefused("identity");
                SetStatus(Loc.T("Share.NoIdentity"), ok: false);
                return;
            }
            SharedTrainer signed;
            try
            {
                // A FormatException means the preview cannot be signed; the share is refused and
                // nothing is sent.
                signed = identity.SignTrainer(sanitized, DateTimeOffset.UtcNow);
            }
            catch (FormatException)
            {
                // Invariant preview casse (defensif) : jamais d'envoi.
                _w.Ctx.Telemetry.TrackCatalogShareRefused("trainer_invalid");
                SetStatus(Loc.F("Share.Refused", CatalogMessages.ShareRefusal("trainer_invalid")), ok: false);
                return;
            }

            var result = await client.PublishAsync(signed);
            if (result.IsOk)
            {
                // Provenance : id retenu localement, jamais envoye.
                var prefs = _w.Ctx.Prefs;
                // The id is recorded before the IsLoaded check, so it is kept even if the window
                // closed meanwhile. The list is created if missing, and preferences are saved only
                // when RememberPublished returns true.
                if (CommunityProvenance.RememberPublished(prefs.PublishedCatalogIds ??= new(), result.Value!))
                    _w.Ctx.SavePrefs();
            }
            if (!IsLoaded) return;
            if (result.IsOk)
            {
                PublishedId = result.Value;
                _w.Ctx.Telemetry.TrackCatalogShare();
                SetStatus(Loc.F("Share.Ok", result.Value), ok: true);
                SharePublishBtn.Visibility = Visibility.Collapsed;
                ShareCancelBtn.Content = Loc.T("Prev.Close");
            }
            else
            {
                // When the server gives no reason, the status is bucketed instead for telemetry.
                _w.Ctx.Telemetry.TrackCatalogShareRefused(result.Reason ?? TelemetryClient.BucketStatus(result.Status));
                SetStatus(Loc.F("Share.Refused", CatalogMessages.Describe(result.Status, result.Reason)), ok: false);
            }
        }
        catch (Exception ex)
        {
            _w.Ctx.Telemetry.TrackException(ex, "catalog_share", backstageThread: true);
            if (IsLoaded)
                SetStatus(Loc.F("Share.Refused", ex.Message), ok: false);
        }
        finally
        {
            _busy = false;
            // After a success the button stays disabled and collapsed; otherwise the user can
            // retry.
            if (IsLoaded && PublishedId is null) SharePublishBtn.IsEnabled = true;
        }
    }

    private void SetStatus(string text, bool ok)
    {
        ShareStatus.Text = text;
        ShareStatus.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Accent2" : "Danger");
    }

    private void OnTitleDrag(object s, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException if the button is released first; that case is
        // ignored.
        try { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); } catch (InvalidOperationException) { }
    }

    private void OnCancel(object s, RoutedEventArgs e)
    {
        // Setting DialogResult throws when the window was not opened with ShowDialog, so it falls
        // back to Close.
        try { DialogResult = PublishedId is not null; } catch (InvalidOperationException) { Close(); }
    }
}
