using System.Diagnostics;

namespace GameTrainer.App.Views;

public sealed record ProcItem(int Id, string Name, string Detail, Process Raw, bool HasWindow)
{
    /// <summary>
    /// Lists without an item template show just the process name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>Processes without a window are shown dimmed.</summary>
    public double Opacity => HasWindow ? 1.0 : 0.5;
}
