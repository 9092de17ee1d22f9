/*
 * Bundles the invite link with an optional ProClaim string, an optional expected role and an
 * optional authorization identity for joining a session.
 */
using InRef.Collaboration.Infrastructure;

namespace InRef.ViewModels;

internal sealed record CollaborationSessionCredentials(
    CollaborationInviteLink Invitation,
    string? ProClaim,
    string? ExpectedRole = null,
    CollaborationAuthorizationIdentity? AuthorizationIdentity = null);
