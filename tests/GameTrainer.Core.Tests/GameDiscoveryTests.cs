/*
 * Builds a fake Steam install inside a temporary home, with app manifests, a libraryfolders.vdf
 * that names a second library, and locally added executables. It then checks what GameDiscovery
 * returns and how profiles pair with the discovered games. The app id of a game under a Steam
 * library is traced from its path through to profile matching.
 */
namespace GameTrainer.Core.Tests;

[Collection("Process state")]
public class GameDiscoveryTests
{
    static void Manifest(string steamapps, int id, string text)
    {
        Directory.CreateDirectory(steamapps);
        File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{id}.acf"), text);
    }

    /// <summary>
    /// The ACF text uses tabs and ends the installdir line with a "// comment", so the parser has
    /// to skip comments.
    /// </summary>
    static string App(int id, string name, string dir)
        => $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"{dir}\" // comment\n}}\n";

    [Fact]
    public void DiscoversSteamLibrariesAndLocalGames()
    {
        using var home = new TempHome();
        var steam = Path.Combine(home.Dir, "Steam");
        var lib2 = Path.Combine(home.Dir, "Library 2");
        Manifest(Path.Combine(steam, "steamapps"), 10, App(10, "Alpha Quest", "Alpha"));
        // This manifest is truncated mid-string, and app 30 does not appear among the results.
        Manifest(Path.Combine(steam, "steamapps"), 30, "\"AppState\" { \"appid\" \"30\" \"name\" \"Broken");
        // The escaped quotes come back unescaped, as Beta "Run".
        Manifest(Path.Combine(lib2, "steamapps"), 20, App(20, "Beta \\\"Run\\\"", "Beta"));
        // Backslashes are doubled because VDF strings escape them. The second library entry also
        // carries an "apps" block.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam.Replace("\\", "\\\\")}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{lib2.Replace("\\", "\\\\")}\"\n\t\t\"apps\" {{ \"20\" \"123\" }}\n\t}}\n}}\n");
        var exe = Path.Combine(home.Dir, "Local", "hero.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "MZ");
        Assert.Equal("hero", CustomGamesStore.Add(exe).Name);
        // Adding the same exe twice still yields a single local game, which is why only three
        // games are expected.
        CustomGamesStore.Add(exe);

        var games = GameDiscovery.Discover(steam);
        // Steam games come first, then local ones.
        Assert.Equal(["Alpha Quest", "Beta \"Run\"", "hero"], games.Select(g => g.Name));
        Assert.Equal(["Steam", "Steam", "Local"], games.Select(g => g.Source));
        Assert.Equal(20, games[1].AppId);
        // WorkingDir is the library's steamapps/common folder plus the manifest's installdir.
        Assert.Equal(Path.Combine(lib2, "steamapps", "common", "Beta"), games[1].WorkingDir);
        Assert.Equal(exe, games[2].ExePath);

        CustomGamesStore.Remove(exe);
        Assert.DoesNotContain(GameDiscovery.Discover(steam), g => g.Source == "Local");
    }

    [Fact]
    public void AGameInASteamLibraryGetsItsAppIdAndPairsWithItsProfile()
    {
        using var home = new TempHome();
        var apps = Path.Combine(home.Dir, "Steam", "steamapps");
        Manifest(apps, 10, App(10, "Alpha Quest", "Alpha"));
        var exe = Path.Combine(apps, "common", "Alpha", "bin", "alpha.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "MZ");

        var live = LiveGame.From(GameTarget.FromFile(exe));
        // An exe under steamapps/common/Alpha gets store id "10" from appmanifest_10, whose
        // installdir is "Alpha". The manifest file itself, which lies outside common, gets no
        // store id.
        Assert.Equal("10", live.VerifiedStoreGameId);
        Assert.Equal("alpha.exe", live.Target!.ExeName);
        Assert.Null(GameTarget.FromFile(Path.Combine(apps, "appmanifest_10.acf")).StoreGameId);

        var store = new ConfigStore();
        // The profile's Game is "whatever", so pairing must come from the target built from the
        // library rather than from the name.
        store.Add(new GameConfig { Title = "A", Game = "whatever", ProcessName = "alpha.exe", Target = live.LibraryTarget });
        store.Add(new GameConfig { Title = "H", Game = "Hero", ProcessName = "hero.exe" });
        var entries = store.ListAll();
        var games = GameDiscovery.Discover(Path.Combine(home.Dir, "Steam"));
        Assert.True(GameDiscovery.HasTrainer(games[0], entries));
        Assert.Equal(10, GameDiscovery.MatchForTrainer(entries[0], games)!.AppId);

        // A local game pairs by its executable, whatever its name.
        var local = new GameDiscovery.DiscoveredGame { Name = "Something", Source = "Local", ExePath = Path.Combine(home.Dir, "HERO.exe") };
        // "HERO.exe" pairs with a profile for "hero.exe", so the exe name is compared ignoring
        // case. Without a local game the profile pairs with nothing.
        Assert.Same(local, GameDiscovery.MatchForTrainer(entries[1], [games[0], local]));
        Assert.Null(GameDiscovery.MatchForTrainer(entries[1], games));
    }
}
