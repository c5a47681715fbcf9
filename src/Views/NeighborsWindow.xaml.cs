using System.Windows;
using GameTrainer.Core;

namespace GameTrainer.App.Views;

/// <summary>The structure spy: the fields around a tweak's address, and siblings made from them.</summary>
public partial class NeighborsWindow : Window
{
    public NeighborsWindow(IMemorySource mem, CheatSpec spec, long anchorAddr, double liveValue, double? guardValue,
        Action<NeighborField, bool> onCreate, Func<bool> requestUnlock)
    {
        InitializeComponent();
        throw new NotImplementedException();
    }
}
