using System.Windows;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>The Pro licence dialog.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow(LicenseStore license, ProFeature? trigger, string? contextMessage, bool telemetryEnabled, Action<bool> onTelemetryChanged,
        TelemetryClient telemetry, bool catalogEnabled, Action<bool> onCatalogChanged, Func<Task<CatalogResult<string>>>? claimReward)
    {
        InitializeComponent();
        throw new NotImplementedException();
    }

    public bool ActivatedInDialog { get; private set; }
}
