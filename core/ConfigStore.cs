using System.Diagnostics;

namespace GameTrainer.Core;

/// <summary>The saved profiles: one folder per profile under the home's configs folder.</summary>
public sealed partial class ConfigStore
{
    public sealed record Entry
    {
        public Entry(string path, GameConfig config, bool versionMatch = true, bool isLocal = false)
        {
            Path = path; Config = config; VersionMatch = versionMatch; IsLocal = isLocal;
        }
        public string Path { get; init; }
        public GameConfig Config { get; init; }
        public bool VersionMatch { get; init; }
        public bool IsLocal { get; init; }
    }

    public ConfigStore() { }
    public IReadOnlyList<Entry> ListAll() => throw new NotImplementedException();
    public IReadOnlyList<Entry> Find(LiveGame live) => throw new NotImplementedException();
    public static bool CanLoadOn(Entry entry, LiveGame live) => throw new NotImplementedException();
    public static Entry? PickForAutoWatch(IReadOnlyList<Entry> matches, Entry watched, LiveGame live) => throw new NotImplementedException();
    public static IReadOnlyList<Entry> FindOldBuilds(IReadOnlyList<Entry> entries) => throw new NotImplementedException();
    public static string VersionTag(GameTarget? target) => throw new NotImplementedException();
    public static bool IsSameFile(string? a, string? b) => throw new NotImplementedException();
    public static void ExportTo(GameConfig config, string path) => throw new NotImplementedException();
    public string CoverPath(Entry entry) => throw new NotImplementedException();
    /// <summary>Saves <paramref name="config"/> as a new profile in its own folder; returns the profile file's path.</summary>
    public string Add(GameConfig config) => throw new NotImplementedException();
    public (GameConfig Config, string Path) ImportFrom(string file) => throw new NotImplementedException();
    public (GameConfig? Config, string? Path) ReplaceLoaded(string? loadedPath, GameConfig? loaded, string writtenPath, GameConfig written) => throw new NotImplementedException();
    public void Rename(Entry entry, string newTitle) => throw new NotImplementedException();
    public void Delete(Entry entry) => throw new NotImplementedException();
}

/// <summary>A running game as the library sees it: its build, and the store's id where the store's files tell it.</summary>
public sealed class LiveGame
{
    public static LiveGame Capture(Process proc) => throw new NotImplementedException();
    public GameTarget? Target { get; private init; }
    public GameTarget? LibraryTarget { get; private init; }
    public string? VerifiedStoreGameId { get; private init; }
}

public static class GameDiscovery
{
    public sealed record DiscoveredGame
    {
        public string Name { get; init; } = "";
        public string Source { get; init; } = "";
        public int? AppId { get; init; }
        public string? ExePath { get; init; }
        public string? Arguments { get; init; }
        public string? WorkingDir { get; init; }
    }

    public static IReadOnlyList<DiscoveredGame> Discover() => throw new NotImplementedException();
    public static bool HasTrainer(DiscoveredGame game, IReadOnlyList<ConfigStore.Entry> entries) => throw new NotImplementedException();
    public static DiscoveredGame? MatchForTrainer(ConfigStore.Entry entry, IReadOnlyList<DiscoveredGame> games) => throw new NotImplementedException();
}

public static class CustomGamesStore
{
    public static GameDiscovery.DiscoveredGame Add(string exePath) => throw new NotImplementedException();
    public static void Remove(string exePath) => throw new NotImplementedException();
}

public static class FoundValue
{
    public static string FormatDisplay(double value, string? format = null) => throw new NotImplementedException();
}

public static class CheatDefaults
{
    public static string SuggestOperation(string cheatName) => throw new NotImplementedException();
    public static double SuggestValue(string operation, double current) => throw new NotImplementedException();
}
