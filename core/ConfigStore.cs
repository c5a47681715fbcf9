using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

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

    const string ProfileFile = "profile.json";

    /// <summary>Every readable profile of the store (files that aren't profiles are skipped), by title.</summary>
    public IReadOnlyList<Entry> ListAll()
    {
        var dir = AppPaths.Configs;
        if (!Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories)
            .Select(f => Read(f) is { } c ? new Entry(f, c) : null)
            .OfType<Entry>()
            .OrderBy(e => e.Config.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    static GameConfig? Read(string file)
    {
        try
        {
            var c = JsonSerializer.Deserialize<GameConfig>(File.ReadAllText(file), GameConfig.Json);
            if (c is null || string.IsNullOrWhiteSpace(c.ProcessName)) return null;
            c.Cheats ??= new();
            c.Launches ??= new();
            return c;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The profiles of the live game, best first: same build, then build-specific, then newest.</summary>
    public IReadOnlyList<Entry> Find(LiveGame live)
        => ListAll().Where(e => SameGame(e.Config, live))
            .Select(e => e with { VersionMatch = SameBuild(e.Config.Target, live.Target) })
            .OrderByDescending(e => e.VersionMatch)
            .ThenByDescending(e => e.Config.Target is not null)
            .ThenByDescending(Newness)
            .ToList();

    /// <summary>True when the profile is for the live game (any build: a different build shows the migrate banner).</summary>
    public static bool CanLoadOn(Entry entry, LiveGame live) => SameGame(entry.Config, live);

    /// <summary>The profile auto-watch may load on its own: the watched one when it fits the live build, else the first
    /// match on that build; null for a build no profile was made on.</summary>
    public static Entry? PickForAutoWatch(IReadOnlyList<Entry> matches, Entry watched, LiveGame live)
    {
        var fitting = matches.Where(m => SameGame(m.Config, live) && SameBuild(m.Config.Target, live.Target)).ToList();
        return fitting.FirstOrDefault(m => IsSameFile(m.Path, watched.Path)) ?? fitting.FirstOrDefault();
    }

    /// <summary>Profiles made on another build than the newest profile of the same game.</summary>
    public static IReadOnlyList<Entry> FindOldBuilds(IReadOnlyList<Entry> entries)
    {
        var old = new HashSet<Entry>(ReferenceEqualityComparer.Instance);
        foreach (var game in entries.Where(e => e.Config.Target is not null).GroupBy(e => ExeKey(e.Config) + "|" + e.Config.Target!.StoreGameId, StringComparer.OrdinalIgnoreCase))
        {
            var newest = game.MaxBy(Newness)!.Config.Target!;
            foreach (var e in game)
                if (e.Config.Target!.CompareTo(newest).Count > 0) old.Add(e);
        }
        return entries.Where(old.Contains).ToList();
    }

    /// <summary>The build as the user sees it, e.g. "v1.2.0.0 #3fa2c1"; usable in a file name.</summary>
    public static string VersionTag(GameTarget? target)
    {
        if (target is null) return Loc.Pick("toute version", "any version");
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(target.FileVersion)) parts.Add("v" + target.FileVersion);
        if (target.Sha256 is { Length: >= 6 } h) parts.Add("#" + h[..6].ToLowerInvariant());
        return parts.Count > 0 ? string.Join(" ", parts) : Loc.Pick("build inconnu", "unknown build");
    }

    public static bool IsSameFile(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    public static void ExportTo(GameConfig config, string path)
        => AtomicFile.WriteAllText(path, JsonSerializer.Serialize(config, GameConfig.Json));

    public string CoverPath(Entry entry) => Path.Combine(Path.GetDirectoryName(entry.Path)!, "cover.png");

    /// <summary>Saves <paramref name="config"/> as a new profile in its own folder; returns the profile file's path.</summary>
    public string Add(GameConfig config)
    {
        var root = AppPaths.Configs;
        var name = FolderName(config.Title.Length > 0 ? config.Title : config.Game.Length > 0 ? config.Game : ExeKey(config));
        var dir = Path.Combine(root, name);
        for (var n = 2; Directory.Exists(dir); n++) dir = Path.Combine(root, $"{name} ({n})");
        var path = Path.Combine(dir, ProfileFile);
        config.Save(path);
        return path;
    }

    static string FolderName(string title)
    {
        var bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*");
        var chars = title.Select(c => char.IsControl(c) || bad.Contains(c) ? '_' : c).ToArray();
        var name = new string(chars).Trim().TrimEnd('.');
        if (name.Length > 60) name = name[..60].Trim();
        return name.Length > 0 ? name : "profile";
    }

    /// <summary>Copies a profile file into the store as a new profile.</summary>
    public (GameConfig Config, string Path) ImportFrom(string file)
    {
        var cfg = JsonSerializer.Deserialize<GameConfig>(File.ReadAllText(file), GameConfig.Json);
        if (cfg is null || string.IsNullOrWhiteSpace(cfg.ProcessName))
            throw new InvalidDataException(Loc.Pick("ce fichier n'est pas un profil SoloTweak", "this file is not a SoloTweak profile"));
        cfg.Cheats ??= new();
        cfg.Launches ??= new();
        return (cfg, Add(cfg));
    }

    /// <summary>After <paramref name="written"/> was saved to <paramref name="writtenPath"/>: the written profile when it
    /// is the loaded file, else the loaded profile unchanged.</summary>
    public (GameConfig? Config, string? Path) ReplaceLoaded(string? loadedPath, GameConfig? loaded, string writtenPath, GameConfig written)
        => IsSameFile(loadedPath, writtenPath) ? (written, writtenPath) : (loaded, loadedPath);

    /// <summary>Changes the profile's title (its folder and file keep their names).</summary>
    public void Rename(Entry entry, string newTitle)
    {
        entry.Config.Title = newTitle.Trim();
        entry.Config.Save(entry.Path);
    }

    /// <summary>Deletes the profile's folder with its cover; a profile that shares its folder or lies outside the store
    /// loses only its file.</summary>
    public void Delete(Entry entry)
    {
        var file = Path.GetFullPath(entry.Path);
        var dir = Path.GetDirectoryName(file)!;
        var root = Path.GetFullPath(AppPaths.Configs);
        var ownFolder = dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(dir)
            && !Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories).Any(f => !IsSameFile(f, file) && Read(f) is not null);
        if (ownFolder) Directory.Delete(dir, true);
        else File.Delete(file);
    }

    internal static string StripExe(string name) => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>The game a profile is for: its executable's name without ".exe".</summary>
    internal static string ExeKey(GameConfig c)
        => StripExe(c.Target is { ExeName.Length: > 0 } t ? t.ExeName : c.ProcessName);

    static bool SameGame(GameConfig c, LiveGame live)
    {
        var liveName = live.Target is { ExeName.Length: > 0 } t ? t.ExeName : live.ProcessName;
        if (liveName is null || !string.Equals(ExeKey(c), StripExe(liveName), StringComparison.OrdinalIgnoreCase)) return false;
        // Two games may share an executable name; their store ids tell them apart.
        return c.Target?.StoreGameId is not { Length: > 0 } id || live.VerifiedStoreGameId is not { Length: > 0 } liveId || id == liveId;
    }

    static bool SameBuild(GameTarget? profile, GameTarget? live)
        => profile is null || (live is not null && profile.CompareTo(live).Count == 0);

    /// <summary>Orders a game's profiles by the build's file version, then by when the profile was created (its folder:
    /// a save or a rename rewrites the file).</summary>
    static (Version, DateTime) Newness(Entry e)
        => (Version.TryParse(e.Config.Target?.FileVersion, out var v) ? v : new Version(0, 0),
            Path.GetDirectoryName(e.Path) is { } dir && Directory.Exists(dir) ? Directory.GetCreationTimeUtc(dir) : DateTime.MinValue);
}

/// <summary>A running game as the library sees it: its build, and the store's id where the store's files tell it.</summary>
public sealed class LiveGame
{
    /// <summary>Reads the game's executable; call it off the UI thread. A process whose executable can't be read gives
    /// a null target and is known by its process name only.</summary>
    public static LiveGame Capture(Process proc)
    {
        GameTarget? target = null;
        try { target = GameTarget.FromProcess(proc); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException) { }
        string? name = null;
        try { name = proc.ProcessName; }
        catch (InvalidOperationException) { }
        return From(target, name);
    }

    internal static LiveGame From(GameTarget? target, string? processName = null)
        => new() { Target = target, LibraryTarget = target, VerifiedStoreGameId = target?.StoreGameId, ProcessName = processName };

    public GameTarget? Target { get; private init; }
    public GameTarget? LibraryTarget { get; private init; }
    public string? VerifiedStoreGameId { get; private init; }
    internal string? ProcessName { get; private init; }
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

    /// <summary>Installed Steam games (Steam's folder from the registry) and the local games, by name.</summary>
    public static IReadOnlyList<DiscoveredGame> Discover() => Discover(OperatingSystem.IsWindows() ? SteamPathFromRegistry() : null);

    internal static IReadOnlyList<DiscoveredGame> Discover(string? steamPath)
    {
        var games = steamPath is null ? new List<DiscoveredGame>() : SteamGames(steamPath);
        games.AddRange(CustomGamesStore.Load());
        return games.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static string? SteamPathFromRegistry()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return key?.GetValue("SteamPath") as string;
    }

    static List<DiscoveredGame> SteamGames(string steamPath)
    {
        var libraries = new List<string> { steamPath };
        try
        {
            var folders = Vdf.Parse(File.ReadAllText(Path.Combine(steamPath, "steamapps", "libraryfolders.vdf")));
            if (folders.Values.FirstOrDefault() is Dictionary<string, object> list)
                foreach (var item in list.Values)
                    // Current files hold { "path" "..." }, older ones the path itself.
                    if (((item as Dictionary<string, object>)?.GetValueOrDefault("path") ?? item) is string p) libraries.Add(p);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException) { }

        var games = new List<DiscoveredGame>();
        foreach (var lib in libraries.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var file in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                if (ReadManifest(file) is not { } m || games.Any(g => g.AppId == m.AppId)) continue;
                games.Add(new DiscoveredGame { Name = m.Name, Source = "Steam", AppId = m.AppId, WorkingDir = Path.Combine(apps, "common", m.InstallDir) });
            }
        }
        return games;
    }

    /// <summary>An app manifest's id, name and install folder; null when the file is broken.</summary>
    static (int AppId, string Name, string InstallDir)? ReadManifest(string file)
    {
        try
        {
            if (Vdf.Parse(File.ReadAllText(file)).GetValueOrDefault("AppState") is Dictionary<string, object> app
                && app.GetValueOrDefault("appid") is string id && int.TryParse(id, out var appId) && appId > 0
                && app.GetValueOrDefault("name") is string { Length: > 0 } name
                && app.GetValueOrDefault("installdir") is string { Length: > 0 } dir)
                return (appId, name, dir);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>The Steam app id of an executable inside <c>steamapps/common/&lt;installdir&gt;</c> of a Steam library,
    /// from the manifest whose installdir matches.</summary>
    internal static int? SteamAppIdFor(string exePath)
    {
        for (var dir = Path.GetDirectoryName(exePath); dir is not null; dir = Path.GetDirectoryName(dir))
        {
            var common = Path.GetDirectoryName(dir);
            var apps = common is null ? null : Path.GetDirectoryName(common);
            if (apps is null) return null;
            if (!string.Equals(Path.GetFileName(common), "common", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(apps), "steamapps", StringComparison.OrdinalIgnoreCase)) continue;
            var installDir = Path.GetFileName(dir);
            foreach (var file in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
                if (ReadManifest(file) is { } m && string.Equals(m.InstallDir, installDir, StringComparison.OrdinalIgnoreCase))
                    return m.AppId;
            return null;
        }
        return null;
    }

    public static bool HasTrainer(DiscoveredGame game, IReadOnlyList<ConfigStore.Entry> entries)
        => entries.Any(e => Pairs(game, e.Config));

    /// <summary>The discovered game a profile is for, to launch it from the profile's card.</summary>
    public static DiscoveredGame? MatchForTrainer(ConfigStore.Entry entry, IReadOnlyList<DiscoveredGame> games)
        => games.FirstOrDefault(g => Pairs(g, entry.Config));

    /// <summary>Same Steam app, same executable, or the same game name.</summary>
    static bool Pairs(DiscoveredGame g, GameConfig c)
        => (g.AppId is > 0 && c.Target?.StoreGameId == g.AppId.Value.ToString())
           || (g.ExePath is not null && string.Equals(ConfigStore.StripExe(Path.GetFileName(g.ExePath)), ConfigStore.ExeKey(c), StringComparison.OrdinalIgnoreCase))
           || (NameKey(c.Game) is { Length: > 0 } n && n == NameKey(g.Name));

    static string NameKey(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

/// <summary>Reads Valve's KeyValues text (quoted keys and values, nested braces, // comments).</summary>
internal static class Vdf
{
    public static Dictionary<string, object> Parse(string text)
    {
        var i = 0;
        return ReadObject(text, ref i, top: true);
    }

    static Dictionary<string, object> ReadObject(string s, ref int i, bool top)
    {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (Token(s, ref i) is { } key)
        {
            if (!key.Quoted) return key.Text == "}" && !top ? d : throw new FormatException("VDF: unexpected " + key.Text);
            var value = Token(s, ref i) ?? throw new FormatException("VDF: missing value");
            d[key.Text] = value.Quoted ? value.Text
                : value.Text == "{" ? ReadObject(s, ref i, top: false) : throw new FormatException("VDF: unexpected }");
        }
        return top ? d : throw new FormatException("VDF: unclosed {");
    }

    static (string Text, bool Quoted)? Token(string s, ref int i)
    {
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) i++;
            else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/') while (i < s.Length && s[i] != '\n') i++;
            else break;
        }
        if (i >= s.Length) return null;
        if (s[i] is '{' or '}') return (s[i++].ToString(), false);
        if (s[i] != '"') throw new FormatException("VDF: unquoted text");
        var sb = new StringBuilder();
        for (i++; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '"') { i++; return (sb.ToString(), true); }
            if (c == '\\' && i + 1 < s.Length) { c = s[++i]; sb.Append(c switch { 'n' => '\n', 't' => '\t', _ => c }); }
            else sb.Append(c);
        }
        throw new FormatException("VDF: unclosed string");
    }
}

/// <summary>The games the user added by hand, kept as a list of executable paths in the home.</summary>
public static class CustomGamesStore
{
    static string FilePath => Path.Combine(AppPaths.Home, "local-games.json");

    public static GameDiscovery.DiscoveredGame Add(string exePath)
    {
        var path = Path.GetFullPath(exePath);
        if (!File.Exists(path)) throw new FileNotFoundException(Loc.Pick("exécutable introuvable : ", "executable not found: ") + path, path);
        var paths = Paths();
        if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase)) { paths.Add(path); Write(paths); }
        return ToGame(path);
    }

    public static void Remove(string exePath)
    {
        var paths = Paths();
        if (paths.RemoveAll(p => ConfigStore.IsSameFile(p, exePath)) > 0) Write(paths);
    }

    internal static IEnumerable<GameDiscovery.DiscoveredGame> Load() => Paths().Select(ToGame);

    static GameDiscovery.DiscoveredGame ToGame(string path) => new()
    {
        Name = Path.GetFileNameWithoutExtension(path), Source = "Local", ExePath = path, WorkingDir = Path.GetDirectoryName(path),
    };

    static List<string> Paths()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    static void Write(List<string> paths) => AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(paths, GameConfig.Json));
}

public static class FoundValue
{
    /// <summary>A value as the user reads it: whole numbers without decimals, others with up to three.</summary>
    public static string FormatDisplay(double value, string? format = null)
    {
        format ??= Math.Abs(value) is >= 1e15 or (> 0 and < 1e-3) ? "G6" : "0.###";
        return value.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
    }
}

/// <summary>First guesses for a new tweak, from its name.</summary>
public static class CheatDefaults
{
    static readonly Regex Floor = new(@"\b(health|hp|life|lives|vie|vies|santé|sante|pv|shield|bouclier|armor|armour|armure)\b", RegexOptions.IgnoreCase);
    static readonly Regex Ratchet = new(@"\b(money|gold|cash|coins?|credits?|crédits?|argent|or|pièces?|pieces?|xp|exp|score|points?)\b", RegexOptions.IgnoreCase);

    /// <summary>"floor" for what the game takes away (health, shield), "ratchet" for what the player earns (money,
    /// XP), "freeze" otherwise (ammo, stamina, timers...).</summary>
    public static string SuggestOperation(string cheatName)
        => Floor.IsMatch(cheatName) ? "floor" : Ratchet.IsMatch(cheatName) ? "ratchet" : "freeze";

    /// <summary>The value it holds now; for add/subtract a step of a tenth of it (at least 1).</summary>
    public static double SuggestValue(string operation, double current)
        => operation is "add" or "subtract" ? Math.Max(1, Math.Round(Math.Abs(current) / 10)) : current;
}
