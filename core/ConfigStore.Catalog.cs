namespace GameTrainer.Core;

public sealed partial class ConfigStore
{
    public GameConfig? ImportDestination(CommunityImportDecision decision, GameConfig trainer) => throw new NotImplementedException();
    public CommunityImportResult ImportPreviewed(CommunityImportDecision decision, GameConfig trainer, CommunityPreviewResult previewed) => throw new NotImplementedException();
}
