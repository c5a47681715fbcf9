/*
 * Tests the app's global foundations: localization keys and switching, the startup language, the
 * home override and migration of old files, the single-instance payload, catalog deep links,
 * number parsing and game-name prettifying. Loc and AppPaths hold process-wide state, so the class
 * joins the "Process state" collection.
 */
using System.Text.RegularExpressions;
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

[Collection("Process state")]
public class FoundationTests
{
    /// <summary>
    /// Walks up from the test output folder to the folder that holds GameTrainer.slnx. If no such
    /// folder exists, dir ends as null and the `!` access throws.
    /// </summary>
    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "GameTrainer.slnx"))) dir = dir.Parent;
        return dir!.FullName;
    }

    [Fact]
    public void EveryKeyTheAppUsesHasBothLanguages()
    {
        // The regex captures the key from Loc.T("...") or Loc.F("...") calls and from XAML
        // "Binding [key]"; for example, Loc.F("Upd.Title", ...) yields "Upd.Title". Every
        // CommunityPreviewIssue name is also counted as used, under the key "Prev.Issue.<name>".
        var used = Directory.EnumerateFiles(Path.Combine(RepoRoot(), "src"), "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Loc\.[TF]\(""([\w.]+\w)""|Binding \[([\w.]+)\]").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value))
            .Concat(Enum.GetNames<CommunityPreviewIssue>().Select(n => "Prev.Issue." + n))
            .ToHashSet();
        // Every used key must exist in Loc.Texts, and every entry needs non-blank French and
        // English text. The key is passed as the failure message.
        Assert.Empty(used.Except(Loc.Texts.Keys));
        Assert.All(Loc.Texts, kv => Assert.False(string.IsNullOrWhiteSpace(kv.Value.Fr) || string.IsNullOrWhiteSpace(kv.Value.En), kv.Key));
    }

    [Fact]
    public void ToggleSwitchesLanguageRaisesChangedAndFormats()
    {
        // Starting from FR makes the direction of the toggle known. The handler is detached in
        // finally so it cannot outlive the test.
        Loc.Set(AppLang.FR);
        var seen = new List<AppLang>();
        void OnChanged(AppLang l) => seen.Add(l);
        Loc.Changed += OnChanged;
        try
        {
            Loc.Toggle();
            Assert.Equal(new[] { AppLang.EN }, seen);
            Assert.Equal("en", Loc.Code);
            Assert.Equal("Version 2.1.0 available", Loc.F("Upd.Title", "2.1.0"));
            // Pick returns its second argument while the language is EN.
            Assert.Equal("B", Loc.Pick("A", "B"));
            Loc.Toggle();
            Assert.Equal("Version 2.1.0 disponible", Loc.F("Upd.Title", "2.1.0"));
            // An unknown key returns the key itself.
            Assert.Equal("No.Such.Key", Loc.T("No.Such.Key"));
        }
        finally { Loc.Changed -= OnChanged; }
    }

    [Theory]
    [InlineData("en", AppLang.EN)]
    [InlineData("fr", AppLang.FR)]
    [InlineData("fr-CA", AppLang.FR)]
    public void StartupLanguageFollowsTheSavedCode(string saved, AppLang expected) => Assert.Equal(expected, Loc.ResolveStartup(saved));

    [Fact]
    public void HomeFollowsTheOverrideAndMigrationKeepsNewerFilesOnce()
    {
        using var home = new TempHome();
        // The license file lies directly in the overridden home.
        Assert.True(AppPaths.IsCustomHomeOverride);
        Assert.Equal(Path.Combine(home.Dir, "license.json"), AppPaths.License);

        // The legacy folder is a uniquely named sibling of the home, so tests cannot collide over
        // it.
        var legacy = Path.Combine(home.Dir, "..", "legacy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(legacy, "configs", "game"));
        try
        {
            File.WriteAllText(Path.Combine(legacy, "hotkeys.json"), "old");
            File.WriteAllText(Path.Combine(legacy, "configs", "game", "game.json"), "{}");
            File.WriteAllText(AppPaths.Hotkeys, "new");
            // The legacy hotkeys file is one day older than the current one, so migration keeps
            // "new". The legacy profile is copied because it has no current counterpart.
            File.SetLastWriteTimeUtc(Path.Combine(legacy, "hotkeys.json"), DateTime.UtcNow.AddDays(-1));
            AppPaths.MigrateFrom(legacy);
            Assert.Equal("new", File.ReadAllText(AppPaths.Hotkeys));
            var migrated = Path.Combine(AppPaths.Configs, "game", "game.json");
            Assert.True(File.Exists(migrated));
            // After the migrated profile is deleted, a second MigrateFrom does not restore it, so
            // each file migrates only once.
            File.Delete(migrated);
            AppPaths.MigrateFrom(legacy);
            Assert.False(File.Exists(migrated));
        }
        finally { Directory.Delete(legacy, true); }
    }

    [Fact]
    public void SingleInstancePayloadRoundTripsWithinItsBound()
    {
        const string id = "0123456789abcdefghjkmnpqrs";
        // A 26-character id round-trips. A 60-character id throws ArgumentException, and "hello"
        // does not decode. Name gives different results for two user ids that share a home path.
        var payload = SingleInstanceProtocol.Encode(id);
        Assert.True(SingleInstanceProtocol.TryDecode(payload, out var back));
        Assert.Equal(id, back);
        Assert.Throws<ArgumentException>(() => SingleInstanceProtocol.Encode(new string('a', 60)));
        Assert.False(SingleInstanceProtocol.TryDecode("hello", out _));
        Assert.NotEqual(SingleInstanceProtocol.Name("S-1-5-21-1", "/home/a"), SingleInstanceProtocol.Name("S-1-5-21-2", "/home/a"));
    }

    [Fact]
    public void CatalogDeepLinkRoundTrips()
    {
        const string id = "7zq0v3k9x1m2n4p5r6s8t0w2y4";
        // The id is found among unrelated arguments. A null id gives no link, and a path whose
        // last part is not a valid id gives no id.
        var link = CatalogProtocol.ImportLink(id);
        Assert.Equal(id, CatalogProtocol.FindImportId(new[] { "--verbose", link! }));
        Assert.Null(CatalogProtocol.ImportLink(null));
        Assert.Null(CatalogProtocol.FindImportId(new[] { "solotweak://import/not-an-id" }));
    }

    [Theory]
    [InlineData("1 234,5", 1234.5)]
    [InlineData("-3.25", -3.25)]
    public void NumbersParseInEitherLanguage(string text, double expected)
    {
        // "1 234,5" uses a space to group thousands and a comma as the decimal mark, and parses to
        // 1234.5. "-3.25" uses a dot as the decimal mark.
        Assert.True(Num.TryParse(text, out var v));
        Assert.Equal(expected, v);
    }

    [Theory]
    [InlineData("dark_souls-remastered.exe", "Dark Souls Remastered")]
    [InlineData("HollowKnight", "Hollow Knight")]
    [InlineData("ELDEN RING", "ELDEN RING")]
    [InlineData("BioShock Infinite", "BioShock Infinite")]
    public void GameNamesArePrettified(string raw, string expected) => Assert.Equal(expected, GameNaming.Prettify(raw));
}
