namespace NorveDor.Collaboration.Server;

/// <summary>A hosted grant as the administration API shows it; never carries the token.</summary>
internal sealed record HostedGrantSummary(
    string GrantId,
    CollaborationMemberRole Role,
    string Label,
    string Origin,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? RevokedAt);

/// <summary>A newly issued grant with its plain token, shown once.</summary>
internal sealed record HostedGrantIssue(HostedGrantSummary Grant, string Token);

/// <summary>
/// The grant an invite token resolved to; Invalidated is cancelled when the grant's role changes
/// or it is revoked.
/// </summary>
internal sealed record HostedGrantAuthorization(
    string GrantId,
    CollaborationMemberRole Role,
    CancellationToken Invalidated);

internal static class HostedCollaborationConfiguration
{
    public const string AdminTokenEnvironmentName = "NORVEDOR_COLLAB_ADMIN_TOKEN";
}
