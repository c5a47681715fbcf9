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
    public string Name => Spec.Name;
    /// <summary>The operation's short name with the menu arrow.</summary>
    public string OpLabel => Spec.Write.Operation switch
    {
        "set" => Loc.Pick("Écrire", "Set"),
        "freeze" => Loc.Pick("Figer", "Freeze"),
        "floor" => Loc.Pick("Plancher", "Floor"),
        "ratchet" => Loc.Pick("Cliquet", "Ratchet"),
        "add" => Loc.Pick("Ajouter", "Add"),
        "subtract" => Loc.Pick("Soustraire", "Subtract"),
        var op => op,
    } + " ▾";
    public bool Pinned => Spec.Pinned;
    /// <summary>Group key: pinned rows form the first group, under the list's separator header.</summary>
    public string PinGroup => Pinned ? "pinned" : "rest";
    public bool AutoEnable => Spec.AutoEnable;
    /// <summary>Auto-enable applies to the lasting operations, not to the one-shot add / subtract.</summary>
    public bool HasAuto => Spec.Write.Operation is not ("add" or "subtract");
    /// <summary>The tweak's address resolves in the attached game.</summary>
    public bool IsLocked => ResolvedAddr is not null;
    public void Refresh() => PropertyChanged?.Invoke(this, new(null));
    /// <summary>Notifies the live value only, leaving the parameter box being edited alone.</summary>
    public void NotifyLive() => PropertyChanged?.Invoke(this, new(nameof(Value)));
}
