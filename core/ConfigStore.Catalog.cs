namespace GameTrainer.Core;

public sealed partial class ConfigStore
{
    /// <summary>The stored profile a catalog import goes into: one imported earlier from the same entry for the same
    /// build; null when the import makes a new profile.</summary>
    public GameConfig? ImportDestination(CommunityImportDecision decision, GameConfig trainer) => FindDestination(decision, trainer)?.Config;

    /// <summary>Imports the tweaks the preview marked selectable, exactly as previewed: into the earlier import of the
    /// same entry, or as a new profile (<see cref="Add"/>). The others are reported as skipped.</summary>
    public CommunityImportResult ImportPreviewed(CommunityImportDecision decision, GameConfig trainer, CommunityPreviewResult previewed)
    {
        if (!decision.CanProceed || previewed.IsBlocked)
            throw new InvalidOperationException(Loc.Pick("import refusé", "import refused"));
        if (previewed.Cheats.Count != trainer.Cheats.Count)
            throw new InvalidOperationException(Loc.Pick("l'aperçu ne correspond pas au profil", "the preview doesn't match the profile"));
        var picked = new List<CheatSpec>();
        var skipped = new List<string>();
        for (int i = 0; i < trainer.Cheats.Count; i++)
        {
            var spec = trainer.Cheats[i];
            if (previewed.Cheats[i].Name != spec.Name)
                throw new InvalidOperationException(Loc.Pick("l'aperçu ne correspond pas au profil", "the preview doesn't match the profile"));
            if (previewed.Cheats[i].Selectable) picked.Add(spec);
            else skipped.Add(spec.Name);
        }
        if (picked.Count == 0)
            throw new InvalidOperationException(Loc.Pick("aucun réglage à importer", "no tweak to import"));
        var added = picked.Select(c => c.Name).ToList();

        if (FindDestination(decision, trainer) is { } dest)
        {
            dest.Config.Cheats.AddRange(picked);
            dest.Config.Save(dest.Path);
            return new() { Path = dest.Path, Config = dest.Config, Added = added, Skipped = skipped };
        }
        var config = new GameConfig
        {
            Title = trainer.Title,
            Game = trainer.Game,
            ProcessName = trainer.ProcessName,
            Target = trainer.Target,
            Cheats = picked,
            CatalogId = EntryId(decision, trainer),
        };
        return new() { Path = Add(config), Config = config, Added = added, Skipped = skipped };
    }

    Entry? FindDestination(CommunityImportDecision decision, GameConfig trainer)
    {
        if (!decision.CanProceed || EntryId(decision, trainer) is not { } id) return null;
        return ListAll().FirstOrDefault(e => e.Config.CatalogId == id && (e.Config.Target, trainer.Target) switch
        {
            (null, null) => true,
            ({ } a, { } b) => a.CompareTo(b).Count == 0,
            _ => false,
        });
    }

    /// <summary>The catalog entry imported from: the decision's, which a migrated trainer may not carry.</summary>
    static string? EntryId(CommunityImportDecision decision, GameConfig trainer) => decision.Trainer?.CatalogId ?? trainer.CatalogId;
}
