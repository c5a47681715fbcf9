using System.ComponentModel;
using System.Windows.Data;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Source de liaison XAML des textes traduits. Rafraîchit seul toutes les liaisons quand la langue change.</summary>
public sealed class LocSource : INotifyPropertyChanged
{
    /// <summary>
    /// A single instance is shared by every XAML binding.
    /// </summary>
    public static LocSource Instance { get; } = new();

    private LocSource()
    {
        // The singleton lives as long as the app, so this subscription is never removed.
        Loc.Changed += lang =>
        {
            // Loc.Changed peut venir d'un thread secondaire : PropertyChanged sur une liaison WPF veut le thread UI.
            var d = System.Windows.Application.Current?.Dispatcher;
            // With no Application there is no dispatcher, and the event is raised on the current
            // thread.
            if (d is not null && !d.CheckAccess())
            {
                // IndexerName refreshes every this[key] binding at once.
                _ = d.BeginInvoke(() => PropertyChanged?.Invoke(this, new(Binding.IndexerName)));
                return;
            }
            PropertyChanged?.Invoke(this, new(Binding.IndexerName));
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Loc.T(key);
}
