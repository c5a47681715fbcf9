using System.Windows.Media;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Profile covers: the saved cover.png, a Steam header image, or a plain title tile.</summary>
public static class CoverService
{
    public static ImageSource? For(ConfigStore.Entry entry, ConfigStore store) => throw new NotImplementedException();
    public static Task<bool> FetchSteam(ConfigStore.Entry entry, ConfigStore store) => throw new NotImplementedException();
    public static ImageSource Tile(string title) => throw new NotImplementedException();
    public static ImageSource LoadOrTile(string coverPath, string title) => throw new NotImplementedException();
}
