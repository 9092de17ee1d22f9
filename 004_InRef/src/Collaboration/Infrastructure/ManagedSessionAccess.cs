/*
 * Plain mutable holders for a managed session's access grant and the runtime instance behind it.
 * String properties default to empty, and Runtime starts as a new descriptor, so it is non-null
 * unless reassigned.
 */
namespace InRef.Collaboration.Infrastructure;

public sealed class ManagedSessionAccess
{
    public DateTimeOffset ExpiresAt { get; set; }

    public string BoardId { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string ConnectionTicket { get; set; } = string.Empty;

    public string WebSocketUrl { get; set; } = string.Empty;

    public string BlobBaseUrl { get; set; } = string.Empty;

    public string BlobReadUrlEndpoint { get; set; } = string.Empty;

    public ManagedRuntimeDescriptor Runtime { get; set; } = new ManagedRuntimeDescriptor();
}

public sealed class ManagedRuntimeDescriptor
{
    public long WriterLeaseEpoch { get; set; }

    public DateTimeOffset DrainAfter { get; set; }

    public string InstanceId { get; set; } = string.Empty;
}
