/*
 * Tests the profile store and the profile helpers around it: import, export, listing, renaming and
 * deleting profiles in a temporary home, matching stored profiles against a running build,
 * comparing targets, formatting found values and suggesting cheat defaults. Build and Profile
 * create small targets and profiles that each test varies by version, hash, exe name or store id.
 * Every Profile carries one "freeze" Health cheat, so a round trip can be checked through that
 * cheat. The class belongs to the "Process state" collection, so xUnit does not run it in parallel
 * with the other classes that change shared process state.
 */
using System.Diagnostics;
using System.Globalization;

namespace GameTrainer.Core.Tests;

[Collection("Process state")]
public class ConfigStoreTests
{
    /// <summary>
    /// FileSize is fixed at 1000, so in the CompareTo theory only the size argument of the other
    /// target can differ in size.
    /// </summary>
    static GameTarget Build(string version, string sha, string exe = "Game.exe", string? store = null)
        => new() { ExeName = exe, FileVersion = version, FileSize = 1000, Sha256 = sha, StoreGameId = store };

    /// <summary>
    /// ProcessName defaults to "Game.exe", which matches Build's default exe, so a built target and
    /// its profile point at the same game unless a test overrides both.
    /// </summary>
    static GameConfig Profile(string title, GameTarget? target, string process = "Game.exe") => new()
    {
        Title = title, Game = "Game", ProcessName = process, Target = target,
        Cheats = { new CheatSpec { Name = "Health", Write = new WriteSpec { Operation = "freeze", Value = 100 } } },
    };

    [Fact]
    public void ImportListRenameDelete()
    {
        // The temporary home redirects AppPaths, so the store reads and writes under home.Dir and
        // the files are removed on dispose.
        using var home = new TempHome();
        var store = new ConfigStore();
        var file = Path.Combine(home.Dir, "shared.solotweak");
        ConfigStore.ExportTo(Profile("My game", Build("1.0.0.0", "aa")), file);

        var (cfg, path) = store.ImportFrom(file);
        Assert.StartsWith(AppPaths.Configs, path);
        // A cover written into the profile's folder must not be listed as a second profile, so
        // ListAll still returns a single entry.
        File.WriteAllText(store.CoverPath(new ConfigStore.Entry(path, cfg)), "png");
        var entry = Assert.Single(store.ListAll());
        // IsSameFile compares the two paths as files rather than as strings.
        Assert.True(ConfigStore.IsSameFile(path, entry.Path));
        Assert.Equal("Health", Assert.Single(entry.Config.Cheats).Name);

        // The title is trimmed, so "  Renamed " is stored as "Renamed".
        store.Rename(entry, "  Renamed ");
        Assert.Equal("Renamed", Assert.Single(store.ListAll()).Config.Title);

        // A second import of the same file is a profile of its own.
        var (_, second) = store.ImportFrom(file);
        // Each import gets its own folder, even when the source file is the same.
        Assert.NotEqual(Path.GetDirectoryName(path), Path.GetDirectoryName(second));

        // Delete removes the whole folder, including the cover, and leaves the second import as
        // the only profile.
        store.Delete(entry);
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
        Assert.True(ConfigStore.IsSameFile(second, Assert.Single(store.ListAll()).Path));
    }

    [Fact]
    public void ImportRefusesAFileThatIsNoProfile()
    {
        using var home = new TempHome();
        var file = Path.Combine(home.Dir, "x.json");
        File.WriteAllText(file, "{\"Title\":\"no process\"}");
        // Valid JSON without a process name is rejected with InvalidDataException. Text that is
        // not JSON fails with some JsonException type, which is why ThrowsAny is used. Neither
        // attempt leaves a profile behind.
        Assert.Throws<InvalidDataException>(() => new ConfigStore().ImportFrom(file));
        File.WriteAllText(file, "not json");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => new ConfigStore().ImportFrom(file));
        Assert.Empty(new ConfigStore().ListAll());
    }

    [Fact]
    public void FindsTheLiveGamesProfilesAndTellsOldBuilds()
    {
        using var home = new TempHome();
        var store = new ConfigStore();
        var oldPath = store.Add(Profile("Old", Build("1.0.0.0", "aa")));
        var newPath = store.Add(Profile("New", Build("1.1.0.0", "bb")));
        store.Add(Profile("Any", null));
        store.Add(Profile("Other", Build("1.0.0.0", "aa", "Other.exe"), "Other.exe"));

        var found = store.Find(LiveGame.From(Build("1.1.0.0", "bb")));
        Assert.Equal(["New", "Any", "Old"], found.Select(e => e.Config.Title));
        Assert.Equal([true, true, false], found.Select(e => e.VersionMatch));

        // Of the four profiles only Old is returned. Other has the same version but is the only
        // profile for its exe, and Any has no target.
        var old = Assert.Single(ConfigStore.FindOldBuilds(store.ListAll()));
        Assert.True(ConfigStore.IsSameFile(oldPath, old.Path));

        // Auto-watch loads only a profile made on the running build; an explicit choice may load on another build.
        var unknown = LiveGame.From(Build("1.2.0.0", "cc"));
        var onUnknown = store.Find(unknown).Where(e => e.Config.Target != null).ToList();
        Assert.Null(ConfigStore.PickForAutoWatch(onUnknown, onUnknown[0], unknown));
        var live = LiveGame.From(Build("1.1.0.0", "bb"));
        // Passing Old (found[2]) still yields New, the profile made on the running build.
        // CanLoadOn nonetheless allows Old to load on the unknown build.
        Assert.Equal("New", ConfigStore.PickForAutoWatch(found, found[2], live)!.Config.Title);
        Assert.True(ConfigStore.CanLoadOn(found[2], unknown));
        Assert.True(ConfigStore.IsSameFile(newPath, found[0].Path));
    }

    [Fact]
    public void StoreIdsTellApartGamesSharingAnExeName()
    {
        // The profile records store id "10".
        var entry = new ConfigStore.Entry("p.json", Profile("A", Build("1.0.0.0", "aa", store: "10")));
        // The same id loads. A live game with no target, known only by name, also loads. Store id
        // "20" or another exe name is refused.
        Assert.True(ConfigStore.CanLoadOn(entry, LiveGame.From(Build("1.0.0.0", "aa", store: "10"))));
        Assert.True(ConfigStore.CanLoadOn(entry, LiveGame.From(null, "game")));
        Assert.False(ConfigStore.CanLoadOn(entry, LiveGame.From(Build("1.0.0.0", "aa", store: "20"))));
        Assert.False(ConfigStore.CanLoadOn(entry, LiveGame.From(Build("1.0.0.0", "aa", "Else.exe"))));
    }

    [Theory]
    [InlineData("1.0.0.0", 1000, "aa", 0)]
    [InlineData("1.0.0.1", 1000, "bb", 1)]
    [InlineData("1.0.0.1", 2000, "bb", 2)]
    [InlineData("1.0.0.0", 1000, "bb", 1)]
    [InlineData(null, 0, null, 0)]
    public void CompareToListsTheDifferences(string? version, long size, string? sha, int count)
    {
        // "GAME.EXE" against "Game.exe" adds no difference, so the exe name is compared ignoring
        // case. Traced rows: only the hash differs gives 1; version and hash differ gives 1, not
        // 2; adding a size of 2000 gives 2; null version, size 0 and null hash give 0, so unknown
        // values are not counted.
        var other = new GameTarget { ExeName = "GAME.EXE", FileVersion = version, FileSize = size, Sha256 = sha };
        Assert.Equal(count, Build("1.0.0.0", "aa").CompareTo(other).Count);
    }

    [Fact]
    public void CheckTargetWarnsOnAnotherBuildOfTheRunningGame()
    {
        // The test host process serves as the game, so FromProcess reads a real executable. Any
        // other hash then produces exactly one warning, and a profile without a target produces
        // none.
        using var proc = Process.GetCurrentProcess();
        var cfg = Profile("Self", GameTarget.FromProcess(proc));
        Assert.Empty(cfg.CheckTarget(proc));
        cfg.Target!.Sha256 = "00";
        Assert.Single(cfg.CheckTarget(proc));
        cfg.Target = null;
        Assert.Empty(cfg.CheckTarget(proc));
    }

    [Fact]
    public void ReplaceLoadedKeepsAnUnrelatedFilesState()
    {
        var store = new ConfigStore();
        var loaded = Profile("Loaded", null);
        var written = Profile("Written", null);
        // When the written file is a different file, the loaded config and path come back
        // unchanged.
        var (cfg, path) = store.ReplaceLoaded("/c/a/profile.json", loaded, "/c/b/profile.json", written);
        Assert.Same(loaded, cfg);
        Assert.Equal("/c/a/profile.json", path);
        (cfg, path) = store.ReplaceLoaded("/c/a/../a/profile.json", loaded, "/c/a/profile.json", written);
        Assert.Same(written, cfg);
        Assert.Equal("/c/a/profile.json", path);
        Assert.Equal((null, null), store.ReplaceLoaded(null, null, "/c/b/profile.json", written));
    }

    [Fact]
    public void SaveFlagsAnEditedProfile()
    {
        using var home = new TempHome();
        var store = new ConfigStore();
        var cfg = Profile("P", null);
        // Add does not set Imported. Saving with flagImported: true persists the flag, and
        // Save(null) throws InvalidOperationException.
        var path = store.Add(cfg);
        Assert.False(cfg.Imported);
        cfg.Save(path, flagImported: true);
        Assert.True(Assert.Single(store.ListAll()).Config.Imported);
        Assert.Throws<InvalidOperationException>(() => cfg.Save(null));
    }

    [Theory]
    [InlineData(1234.0, "1234")]
    [InlineData(12.5, "12.5")]
    [InlineData(0.333333, "0.333")]
    [InlineData(-7.0, "-7")]
    public void FormatDisplay(double value, string expected)
    {
        // The invariant culture makes '.' the decimal separator for the expected strings. The
        // finally block restores the previous culture for later tests. Examples: 0.333333 shows as
        // "0.333" and 1234.0 as "1234".
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, FoundValue.FormatDisplay(value)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData("Health", "floor")]
    [InlineData("Vie du joueur", "floor")]
    [InlineData("Gold", "ratchet")]
    [InlineData("Ammo", "freeze")]
    public void SuggestsAnOperationFromTheName(string name, string operation)
        => Assert.Equal(operation, CheatDefaults.SuggestOperation(name));

    [Theory]
    [InlineData("freeze", 250, 250)]
    [InlineData("add", 250, 25)]
    [InlineData("subtract", 3, 1)]
    public void SuggestsAValue(string operation, double current, double expected)
        => Assert.Equal(expected, CheatDefaults.SuggestValue(operation, current));
}
