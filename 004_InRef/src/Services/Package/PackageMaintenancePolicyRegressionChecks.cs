/*
 * Pins InRefPackageSaveKind's persisted numeric values through System.Text.Json and probes
 * ShouldRecommendCompaction with metadata that Create builds in memory. The probes bracket a
 * checkpoint threshold: an append chain of 15 is not flagged, but 16 is. An autosave chain of 16
 * is not flagged, and a validator finding forces a recommendation even for a single full
 * checkpoint. The first failed check throws and stops Run.
 */
using System.Text.Json;

namespace InRef.Services.Package;

/// <summary>
/// Regression checks for the pure package maintenance policy.
///
/// These checks intentionally avoid file IO and UI dependencies. They cover the
/// deterministic decision paths needed by the package status surface and
/// background recommendation behavior.
/// </summary>
internal static class PackageMaintenancePolicyRegressionChecks
{
    internal static void Run()
    {
        // The JSON holds a bare integer, so this requires that the number 2 still maps to
        // AppendCheckpoint. The "?." keeps a null deserialization result from throwing and makes
        // the check fail instead.
        Require(
            JsonSerializer.Deserialize<InRefPackageMetadata>(
                "{\"SaveKind\":2}")?.SaveKind == InRefPackageSaveKind.AppendCheckpoint,
            "Legacy numeric save kind 2 no longer deserializes as an append checkpoint.");
        // Compact must keep the number 3, so that metadata saved with this value reads back as the
        // same kind.
        Require(
            (int)InRefPackageSaveKind.Compact == 3,
            "The compact save-kind value changed its persisted wire assignment.");

        // A single appended checkpoint is far below the chain threshold, so it must not be
        // flagged.
        Require(
            !InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.AppendCheckpoint, 1),
                validatorRecommendsMaintenance: false),
            "A fresh package incorrectly recommends compaction.");

        Require(
            !InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.Full, 1),
                validatorRecommendsMaintenance: false),
            "A freshly compacted package incorrectly recommends compaction.");

        Require(
            !InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.Compact, 1),
                validatorRecommendsMaintenance: false),
            "A package marked as freshly compacted incorrectly recommends compaction.");

        // Fifteen appended checkpoints is the longest chain that must not be flagged; the next
        // check makes 16 the first flagged length.
        Require(
            !InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.AppendCheckpoint, 15),
                validatorRecommendsMaintenance: false),
            "A short healthy checkpoint chain incorrectly recommends compaction.");

        Require(
            InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.AppendCheckpoint, 16),
                validatorRecommendsMaintenance: false),
            "A long checkpoint chain did not recommend compaction.");

        // An autosave kind is exempt even at 16 checkpoints, the length that flags an append
        // chain.
        Require(
            !InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.AutosaveCheckpoint, 16),
                validatorRecommendsMaintenance: false),
            "An autosave snapshot incorrectly recommends in-place compaction.");

        // A validator finding overrides the metadata: even one Full checkpoint, which passes alone
        // above, must be flagged.
        Require(
            InRefPackageMaintenancePolicy.ShouldRecommendCompaction(
                Create(InRefPackageSaveKind.Full, 1),
                validatorRecommendsMaintenance: true),
            "A validator maintenance finding was ignored.");
    }

    /// <summary>
    /// Sets only SaveKind and CheckpointCount; every other metadata field keeps its default.
    /// </summary>
    private static InRefPackageMetadata Create(
        InRefPackageSaveKind saveKind,
        int checkpointCount)
    {
        return new InRefPackageMetadata
        {
            SaveKind = saveKind,
            CheckpointCount = checkpointCount,
        };
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
