namespace InRef.Services.Package;

/// <summary>
/// Whether the package status surface should recommend a clean compact/rewrite: always when the
/// validator found maintenance work, never for an autosave snapshot, and otherwise once an append
/// chain reaches 16 checkpoints.
/// </summary>
internal static class InRefPackageMaintenancePolicy
{
    private const int AppendChainCompactionThreshold = 16;

    public static bool ShouldRecommendCompaction(InRefPackageMetadata metadata, bool validatorRecommendsMaintenance)
    {
        if (validatorRecommendsMaintenance)
            return true;
        if (metadata == null || metadata.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint)
            return false;
        return metadata.SaveKind == InRefPackageSaveKind.AppendCheckpoint
               && metadata.CheckpointCount >= AppendChainCompactionThreshold;
    }
}
