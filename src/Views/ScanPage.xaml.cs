using System.Windows.Controls;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>The scan page: name a value, scan, refine, and make the found address a tweak.</summary>
public partial class ScanPage : UserControl
{
    public ScanPage() { InitializeComponent(); }
    public bool HasActiveSession => throw new NotImplementedException();
    public void Init(MainWindow w) => throw new NotImplementedException();
    public void OnEnter() => throw new NotImplementedException();
    public void SyncLicenseUi() => throw new NotImplementedException();
    public void RefreshLocale() => throw new NotImplementedException();
    public void HandleHotkey(HotkeyHook.Action action) => throw new NotImplementedException();
    public void ResetScan() => throw new NotImplementedException();
    public void ReopenCandidates() => throw new NotImplementedException();
    public void CloseWatchBox() => throw new NotImplementedException();
    public void RestorePendingProbe() => throw new NotImplementedException();
    public void StartPointsHunt(string valueName) => throw new NotImplementedException();
}
