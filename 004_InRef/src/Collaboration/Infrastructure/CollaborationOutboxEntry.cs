using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// One durable outbox operation as CollaborationOutboxStore hands it out: its per-key sequence,
/// when it was queued (UTC), and the submit message to replay.
/// </summary>
public sealed record CollaborationOutboxEntry(
    long Sequence,
    DateTimeOffset EnqueuedAtUtc,
    ClientSubmitOperationMessage Operation);
