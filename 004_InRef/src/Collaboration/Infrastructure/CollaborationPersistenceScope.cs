/*
 * Pairs a validated authorization scope id with a trimmed, supported member role, and Key joins
 * the two with a colon, e.g. "auth-v1-…:editor", as the partition key.
 */
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// Persistence partition for one verified identity plus role.
/// </summary>
public sealed record CollaborationPersistenceScope
{
    public CollaborationPersistenceScope(string authorizationScopeId, string memberRole)
    {
        // Reuses the identity validator, so a scope id passed in as a raw string gets the same
        // 72-character check and lowercasing.
        AuthorizationScopeId = CollaborationAuthorizationIdentity.ValidateScopeId(
            authorizationScopeId,
            nameof(authorizationScopeId));
        // A null role becomes empty and surrounding whitespace is removed before the
        // supported-role check.
        var normalizedRole = (memberRole ?? string.Empty).Trim();
        if (!CollaborationMemberRoles.IsSupported(normalizedRole))
        {
            throw new ArgumentException("The collaboration persistence role is invalid.", nameof(memberRole));
        }

        MemberRole = normalizedRole;
    }

    public string AuthorizationScopeId { get; }

    public string MemberRole { get; }

    public string Key => AuthorizationScopeId + ":" + MemberRole;
}
