namespace InRef.Services.Bridges;

/// <summary>
/// The limits BlenderBridgeQueueLifecycle.Prune applies to the bridge folder: how long unfinished
/// staging folders and payloads without a job document are kept, and how many handled job
/// documents (processed/ and failed/) are kept, by age, count and total size.
/// </summary>
internal sealed record BlenderBridgeQueueRetentionPolicy(
    TimeSpan StagingLifetime,
    TimeSpan OrphanLifetime,
    TimeSpan ArchiveLifetime,
    int MaximumArchiveManifests,
    long MaximumArchiveBytes)
{
    internal static BlenderBridgeQueueRetentionPolicy Default { get; } = new(
        StagingLifetime: TimeSpan.FromHours(1),
        OrphanLifetime: TimeSpan.FromDays(1),
        ArchiveLifetime: TimeSpan.FromDays(14),
        MaximumArchiveManifests: 200,
        MaximumArchiveBytes: 16L * 1024 * 1024);
}
