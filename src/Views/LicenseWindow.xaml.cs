/*
 * Shows the current tier and update window, activates a typed key through
 * LicenseStore.ActivateAsync, and hands each consent checkbox change straight to a callback from
 * the caller instead of saving it here. The reward section appears only when a claim delegate is
 * passed in. Both async handlers disable their button while waiting, record the outcome through
 * TelemetryClient, and skip every UI update if the window unloaded meanwhile. A successful
 * activation sets ActivatedInDialog and closes the dialog with DialogResult true.
 */
using System.Windows;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>The Pro licence dialog: the tier, key activation against the licence server, the telemetry and catalog
/// consent switches, and the reward claim when the install has published.</summary>
public partial class LicenseWindow : Window
{
    readonly LicenseStore _license;
    readonly TelemetryClient _telemetry;
    readonly ProFeature? _trigger;
    readonly Action<bool> _onTelemetryChanged;
    readonly Action<bool> _onCatalogChanged;
    readonly Func<Task<CatalogResult<string>>>? _claimReward;

    public LicenseWindow(LicenseStore license, ProFeature? trigger, string? contextMessage, bool telemetryEnabled, Action<bool> onTelemetryChanged,
        TelemetryClient telemetry, bool catalogEnabled, Action<bool> onCatalogChanged, Func<Task<CatalogResult<string>>>? claimReward)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _license = license;
        _telemetry = telemetry;
        _trigger = trigger;
        _onTelemetryChanged = onTelemetryChanged;
        _onCatalogChanged = onCatalogChanged;
        _claimReward = claimReward;

        // An explicit context message wins; otherwise a triggering feature yields "X is a Pro
        // feature"; with neither, the context card stays hidden.
        string? context = contextMessage ?? (trigger is { } f
            ? Loc.Pick($"« {FeatureName(f)} » est une fonction Pro.", $"\"{FeatureName(f)}\" is a Pro feature.")
            : null);
        if (context != null)
        {
            ContextText.Text = context;
            ContextCard.Visibility = Visibility.Visible;
        }

        TierLabel.Text = Loc.Pick("Formule :", "Tier:");
        KeyLabel.Text = Loc.Pick("Clé de licence", "Licence key");
        ActivateBtn.Content = Loc.Pick("Activer", "Activate");
        TelemetryBox.Content = Loc.Pick("Statistiques d'usage anonymes", "Anonymous usage stats");
        TelemetryBox.IsChecked = telemetryEnabled;
        CatalogBox.Content = Loc.Pick("Catalogue communautaire (profils partagés)", "Community catalog (shared profiles)");
        CatalogBox.IsChecked = catalogEnabled;
        ClaimBtn.Content = Loc.Pick("Réclamer ma récompense de partage", "Claim my sharing reward");
        RewardPanel.Visibility = claimReward != null ? Visibility.Visible : Visibility.Collapsed;
        CloseBtn.Content = Loc.Pick("Fermer", "Close");
        // Enter runs the same path as the button, and the IsEnabled check in OnActivate stops a
        // second Enter while a check is pending.
        KeyBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) OnActivate(this, new RoutedEventArgs()); };
        SyncTier();
    }

    /// <summary>True once a key was activated here, even if the dialog then closed another way.</summary>
    public bool ActivatedInDialog { get; private set; }

    /// <summary>
    /// Any ProFeature value not listed here falls to the default arm and is labelled smart
    /// migration.
    /// </summary>
    static string FeatureName(ProFeature f) => f switch
    {
        ProFeature.AutoWatch => Loc.Pick("Surveillance auto", "Auto-watch"),
        ProFeature.AutoEnable => Loc.Pick("Activation auto", "Auto-enable"),
        ProFeature.PointerMirror => Loc.Pick("Miroir de pointeurs", "Pointer mirror"),
        ProFeature.StructureSpy => Loc.Pick("Espion de structure", "Structure spy"),
        ProFeature.TrainerMigration => Loc.Pick("Migration de trainer", "Trainer migration"),
        ProFeature.GameUpdateDetection => Loc.Pick("Détection des mises à jour du jeu", "Game update detection"),
        _ => Loc.Pick("Migration intelligente", "Smart migration"),
    };

    void SyncTier()
    {
        bool pro = _license.IsPro;
        TierText.Text = pro ? "Pro" : Loc.Pick("Gratuite", "Free");
        TierTag.Style = (Style)FindResource(pro ? "TagMint" : "TagBlue");
        // The updates line is shown only when the payload carries a date, and this method never
        // hides it again once shown.
        if (_license.Status.Payload?.UpdatesUntilUtc is { } until)
        {
            // The UTC date is converted to local time and printed with the "d" short-date pattern
            // of the current culture.
            UntilText.Text = Loc.Pick("Mises à jour incluses jusqu'au ", "Updates included until ") + until.ToLocalTime().ToString("d");
            UntilText.Visibility = Visibility.Visible;
        }
    }

    async void OnActivate(object s, RoutedEventArgs e)
    {
        string key = KeyBox.Text.Trim();
        // An empty key does nothing, and a disabled button means an activation is already in
        // flight.
        if (key.Length == 0 || !ActivateBtn.IsEnabled) return;
        ActivateBtn.IsEnabled = false;
        ShowKeyStatus(Loc.Pick("Vérification…", "Checking…"), "Dim");
        bool ok;
        // A thrown exception counts as a refused key and is reported under "license_activate".
        try { ok = await _license.ActivateAsync(key); }
        catch (Exception ex)
        {
            _telemetry.TrackException(ex, "license_activate");
            ok = false;
        }
        // The event is tagged with the feature that opened the dialog, or "manual" when the dialog
        // was opened without one.
        _telemetry.Track(ok ? "license_activated" : "license_activation_failed", new()
        {
            ["feature"] = _trigger?.ToString() ?? "manual"
        });
        // If the window closed during the await, this returns before the button, the tier or
        // ActivatedInDialog are touched.
        if (!IsLoaded) return;
        ActivateBtn.IsEnabled = true;
        if (ok)
        {
            ActivatedInDialog = true;
            SyncTier();
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
            return;
        }
        ShowKeyStatus(Loc.Pick("Clé refusée par le serveur de licences (ou serveur injoignable).",
            "Key refused by the licence server (or server unreachable)."), "Danger");
    }

    void ShowKeyStatus(string text, string brush)
    {
        KeyStatus.Text = text;
        // A resource reference, not a fixed brush, so the colour follows the named theme key such
        // as "Dim" or "Danger".
        KeyStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brush);
        KeyStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// An unchecked or indeterminate box both pass false.
    /// </summary>
    void OnTelemetryClick(object s, RoutedEventArgs e) => _onTelemetryChanged(TelemetryBox.IsChecked == true);

    void OnCatalogClick(object s, RoutedEventArgs e) => _onCatalogChanged(CatalogBox.IsChecked == true);

    async void OnClaim(object s, RoutedEventArgs e)
    {
        if (_claimReward is null) return;
        ClaimBtn.IsEnabled = false;
        string text;
        try
        {
            var result = await _claimReward();
            // The status is bucketed through BucketStatus before it is sent, alongside the success
            // flag.
            _telemetry.Track("reward_claimed", new() { ["status"] = TelemetryClient.BucketStatus(result.Status), ["ok"] = result.IsOk });
            // On success the text returned by the claim is appended; on failure CatalogMessages
            // builds the text from the status and reason.
            text = result.IsOk
                ? Loc.Pick("Récompense accordée. ", "Reward granted. ") + result.Value
                : CatalogMessages.Describe(result.Status, result.Reason);
        }
        catch (Exception ex)
        {
            _telemetry.TrackException(ex, "reward_claim");
            text = Loc.Pick("La réclamation a échoué.", "The claim failed.");
        }
        // As with activation, nothing is touched once the window has unloaded.
        if (!IsLoaded) return;
        ClaimBtn.IsEnabled = true;
        RewardText.Text = text;
        RewardText.Visibility = Visibility.Visible;
    }
}
