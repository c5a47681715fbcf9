using System.ComponentModel;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>A row of the run page's tweak list.</summary>
public sealed class CheatRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public CheatSpec Spec { get; set; } = new();
    public bool Enabled { get; set; }
    public long? ResolvedAddr { get; set; }
    public int MirrorCount { get; set; }
    public IReadOnlyList<MirrorHit>? MirrorSeeds { get; set; }
    public string ButtonText { get; set; } = "";
    public string Value { get; set; } = "";
    public double LastLiveValue { get; set; }
    public int ClampTicks { get; set; }
    public bool EditingParam { get; set; }
    public bool IsEditing { get; set; }
    public string EditName { get; set; } = "";
    public string Name => throw new NotImplementedException();
    public string OpLabel => throw new NotImplementedException();
    public bool Pinned => throw new NotImplementedException();
    public string PinGroup => throw new NotImplementedException();
    public bool AutoEnable => throw new NotImplementedException();
    public bool HasAuto => throw new NotImplementedException();
    public bool IsLocked => throw new NotImplementedException();
    public void Refresh() => PropertyChanged?.Invoke(this, new(null));
    public void NotifyLive() => throw new NotImplementedException();
}
