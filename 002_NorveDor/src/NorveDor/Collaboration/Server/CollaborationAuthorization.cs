/*
 * Decides whether a collaboration connection may still act and write, by combining a cancellation
 * signal, an optional expiry and, for hosted grants, a registry check. Write permission depends on
 * the role: only Owner and Editor may write. Board changes go through TryCommitMutation. For
 * hosted grants, the commit itself is handed to the registry's TryExecuteIfActive instead of being
 * checked first and run afterwards.
 */
namespace NorveDor.Collaboration.Server;

internal sealed record CollaborationConnectionAuthorization(
    string UserId,
    CollaborationMemberRole Role,
    DateTimeOffset? ExpiresAt = null
)
{
    public string? HostedBoardId { get; init; }

    public string? HostedGrantId { get; init; }

    public BoardInviteTokenRegistry? HostedGrantRegistry { get; init; }

    public CancellationToken AuthorizationInvalidated { get; init; }

    /// <summary>
    /// The three hosted fields must be all null or all set. A partial set, such as a board id with
    /// no registry, always makes the connection inactive.
    /// </summary>
    public bool IsActive(DateTimeOffset now) =>
        !AuthorizationInvalidated.IsCancellationRequested
        && (!ExpiresAt.HasValue || ExpiresAt.Value > now)
        && (
            (HostedGrantId is null && HostedGrantRegistry is null && HostedBoardId is null)
            || (
                HostedGrantId is not null
                && HostedGrantRegistry is not null
                && HostedBoardId is not null
                && HostedGrantRegistry.IsActive(HostedBoardId, HostedGrantId, Role)
            )
        );

    public bool CanMutateBoard(DateTimeOffset now) =>
        IsActive(now) && CollaborationAuthorizationPolicy.CanMutateBoard(Role);

    /// <summary>
    /// Blob writes follow the same rules as board mutations.
    /// </summary>
    public bool CanWriteBlobs(DateTimeOffset now) => CanMutateBoard(now);

    public bool TryCommitMutation(Action commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        // For a hosted grant, the cancellation, role and expiry checks run here first. The
        // registry then decides whether the grant is active and runs the commit.
        if (
            HostedGrantId is not null
            && HostedGrantRegistry is not null
            && HostedBoardId is not null
        )
        {
            if (
                AuthorizationInvalidated.IsCancellationRequested
                || !CollaborationAuthorizationPolicy.CanMutateBoard(Role)
            )
                return false;
            if (ExpiresAt.HasValue)
            {
                if (ExpiresAt.Value <= DateTimeOffset.UtcNow)
                    return false;
            }
            return HostedGrantRegistry.TryExecuteIfActive(
                HostedBoardId,
                HostedGrantId,
                Role,
                commit
            );
        }
        // Without a hosted grant, the commit runs only if mutation is allowed at the current UTC
        // time.
        if (!CanMutateBoard(DateTimeOffset.UtcNow))
            return false;
        commit();
        return true;
    }
}

internal static class CollaborationAuthorizationPolicy
{
    public const string WriteForbiddenCode = "writeForbidden";
    public const string WriteForbiddenMessage = "This collaboration membership is read-only.";

    public static bool CanMutateBoard(CollaborationMemberRole role) =>
        role is CollaborationMemberRole.Owner or CollaborationMemberRole.Editor;

    public static bool CanWriteBlobs(CollaborationMemberRole role) => CanMutateBoard(role);
}
