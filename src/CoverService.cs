using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Profile covers: the saved cover.png, a Steam header image, or a plain title tile.</summary>
public static class CoverService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static ImageSource? For(ConfigStore.Entry entry, ConfigStore store) => LoadOrTile(store.CoverPath(entry), entry.Config.Title);

    /// <summary>Downloads the Steam header image of the profile's game into its cover; false when the game has no known
    /// Steam app id or the download fails.</summary>
    public static async Task<bool> FetchSteam(ConfigStore.Entry entry, ConfigStore store)
    {
        try
        {
            var appId = int.TryParse(entry.Config.Target?.StoreGameId, out var id) ? id
                : (await Task.Run(() => GameDiscovery.MatchForTrainer(entry, GameDiscovery.Discover().Where(g => g.Source == "Steam").ToList())))?.AppId;
            if (appId is not > 0) return false;
            var bytes = await Http.GetByteArrayAsync($"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/header.jpg");
            var path = store.CoverPath(entry);
            await Task.Run(() =>
            {
                // Stored as a real PNG, as its name says; a reply that isn't an image throws here.
                var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                var png = new PngBitmapEncoder();
                png.Frames.Add(frame);
                var tmp = path + ".tmp";
                using (var f = File.Create(tmp)) png.Save(f);
                File.Move(tmp, path, overwrite: true);
            });
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException
                                       or NotSupportedException or FileFormatException or InvalidOperationException
                                       or System.Security.SecurityException)
        { return false; }
    }

    /// <summary>A plain tile with the title, for a profile or game without a picture.</summary>
    public static ImageSource Tile(string title)
    {
        var text = new FormattedText(title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), 22, new SolidColorBrush(Color.FromRgb(0xE8, 0xE9, 0xEF)), 1.0)
        {
            MaxTextWidth = 420, MaxTextHeight = 200, TextAlignment = TextAlignment.Center, Trimming = TextTrimming.CharacterEllipsis,
        };
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x27, 0x2A, 0x36)), null, new Rect(0, 0, 460, 215));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x7C, 0x6C, 0xFF)), null, new Rect(0, 211, 460, 4));
            dc.DrawText(text, new Point(20, (215 - text.Height) / 2));
        }
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>The cover file, read fully so the file stays free to replace; a title tile when there is none.</summary>
    public static ImageSource LoadOrTile(string coverPath, string title)
    {
        if (File.Exists(coverPath))
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(coverPath);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or UnauthorizedAccessException) { }
        }
        return Tile(title);
    }
}
