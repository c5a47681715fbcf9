namespace GameTrainer.Core;

/// <summary>Where the app keeps its files: a home folder under the user's application data, or <c>SOLOTWEAK_HOME</c>.</summary>
public static class AppPaths
{
    const string HomeVariable = "SOLOTWEAK_HOME";

    /// <summary>True when <c>SOLOTWEAK_HOME</c> names the home.</summary>
    public static bool IsCustomHomeOverride => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(HomeVariable));

    public static string Home
    {
        get
        {
            var dir = IsCustomHomeOverride
                ? Path.GetFullPath(Environment.GetEnvironmentVariable(HomeVariable)!)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoloTweak");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The home of the app's earlier name, migrated once into <see cref="Home"/>.</summary>
    public static string LegacyGameTrainerHome => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GameTrainer");

    public static string Configs => Path.Combine(Home, "configs");
    public static string Hotkeys => Path.Combine(Home, "hotkeys.json");
    public static string UiState => Path.Combine(Home, "ui-state.json");
    public static string License => Path.Combine(Home, "license.json");

    /// <summary>Copies a legacy folder's files into the home once, keeping their relative paths; a file already in the home
    /// that is as new or newer stays. Migrated files are listed in the home, so one the user deleted since stays deleted.</summary>
    public static void MigrateFrom(string legacyDir)
    {
        try
        {
            if (!Directory.Exists(legacyDir)) return;
            var home = Home;
            var source = Path.GetFullPath(legacyDir);
            if (string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), home.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
            // A folder named "configs" holds profiles: they go into the home's configs folder.
            var target = string.Equals(Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar)), "configs", StringComparison.OrdinalIgnoreCase)
                ? Configs : home;
            var ledger = Path.Combine(home, "migrated.txt");
            var done = File.Exists(ledger) ? File.ReadAllLines(ledger).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                if (done.Contains(file)) continue;
                var dest = Path.Combine(target, Path.GetRelativePath(source, file));
                if (!File.Exists(dest) || File.GetLastWriteTimeUtc(dest) < File.GetLastWriteTimeUtc(file))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(file, dest, overwrite: true);
                }
                File.AppendAllLines(ledger, [file]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* the legacy files stay where they are */ }
    }
}

/// <summary>Writes a file through a temporary file and a rename, so a crash never leaves it half written.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(tmp, contents);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}
