/*
 * Binds managed collaboration to the account that is signed in through AuthSessionCoordinator.
 * Authorization identities are built from the current session plus an origin, and a fresh access
 * token is fetched. The identity is then checked again against the session before use. Invitations
 * whose token begins with "iv1." are treated as account-bound managed shares; any other token gets
 * a direct-invite identity. FindMismatchedTabs scans the open tab sessions for account-bound ones
 * whose scope no longer matches the current account.
 */
using System.Collections.Generic;
using InRef.Collaboration.Infrastructure;
using InRef.Services.Auth;
using static System.StringComparison;

namespace InRef.ViewModels;

internal static class ManagedCollaborationIdentityBinding
{
    internal sealed record AccessContext(
        string AccessToken,
        CollaborationAuthorizationIdentity AuthorizationIdentity);

    /// <summary>
    /// If the control client can't be created from the environment, this throws rather than handing
    /// back null.
    /// </summary>
    internal static ManagedCollaborationControlClient CreateControlClient() =>
        ManagedCollaborationControlClient.TryCreateFromEnvironment(out var client)
            ? client
            : throw new InvalidOperationException(
                "InRef managed hosting is unavailable because its control service is not configured.");

    internal static AccessContext RequireAccessContext(Uri controlOrigin)
    {
        var session = AuthSessionCoordinator.CurrentSession
            ?? throw new InvalidOperationException(
                "Managed collaboration requires a signed-in account identity.");

        // The identity is built before the token fetch. EnsureCurrent then rebuilds it from the
        // session as it stands after the fetch and validates it against this one.
        var authorizationIdentity = CollaborationAuthorizationIdentity.ForManagedAccount(
            controlOrigin,
            session.UserId,
            session.AccountId);
        if (!AuthSessionCoordinator.TryGetFreshExternalAccessToken(
                out var accessToken,
                out var error))
        {
            // The coordinator's error text becomes the exception message.
            throw new InvalidOperationException(error);
        }

        EnsureCurrent(authorizationIdentity, controlOrigin);
        return new AccessContext(accessToken, authorizationIdentity);
    }

    internal static void EnsureCurrent(
        CollaborationAuthorizationIdentity expected,
        Uri controlOrigin)
    {
        var session = AuthSessionCoordinator.CurrentSession;
        // A null session and an unauthenticated session both fail here, whereas
        // RequireAccessContext only rejects null.
        if (session?.IsAuthenticated != true)
        {
            throw new InvalidOperationException(
                "The signed-in collaboration account changed. Reconnect explicitly.");
        }

        var current = CollaborationAuthorizationIdentity.ForManagedAccount(
            controlOrigin,
            session.UserId,
            session.AccountId);
        CollaborationTabSession.ValidateRefreshedAuthorizationIdentity(expected, current);
    }

    internal static CollaborationAuthorizationIdentity CreateAuthorizationIdentity(
        CollaborationInviteLink invitation)
    {
        // The prefix check is ordinal and case-sensitive, so a token starting with "IV1." takes
        // the direct-invite path.
        if (!invitation.Token.StartsWith("iv1.", StringComparison.Ordinal))
            return CollaborationAuthorizationIdentity.ForDirectInvite(invitation);

        var session = AuthSessionCoordinator.CurrentSession
            ?? throw new InvalidOperationException(
                "Managed collaboration requires a signed-in account identity.");
        // The invitation's endpoint serves as the origin of the managed identity.
        return CollaborationAuthorizationIdentity.ForManagedAccount(
            invitation.Endpoint,
            session.UserId,
            session.AccountId);
    }

    internal static bool IsManagedShareInvitation(CollaborationInviteLink? invitation) =>
        invitation?.Token.StartsWith("iv1.", StringComparison.Ordinal) == true;

    internal static IReadOnlyList<BoardTabViewModel> FindMismatchedTabs(
        IReadOnlyDictionary<BoardTabViewModel, CollaborationTabSession> sessions)
    {
        var mismatched = new List<BoardTabViewModel>();
        foreach (var item in sessions)
        {
            var session = item.Value;
            // Tabs that aren't bound to a managed account are never reported.
            if (!session.IsManagedAccountBound) continue;

            try
            {
                var currentSession = AuthSessionCoordinator.CurrentSession;
                // A tab is kept only when someone is signed in and the rebuilt scope id matches
                // ordinally. A signed-out user or a different account leads to the tab being
                // added.
                if (currentSession?.IsAuthenticated == true)
                {
                    var current = CollaborationAuthorizationIdentity.ForManagedAccount(
                        session.AuthorizationIdentityOrigin,
                        currentSession.UserId,
                        currentSession.AccountId);
                    if (string.Equals(session.AuthorizationIdentityScopeId, current.ScopeId, Ordinal))
                        continue;
                }
            }
            catch (ArgumentException)
            {
                // A corrupt retained identity must close the room rather than keep a live reconnect target.
            }

            // This is reached on a scope mismatch, on sign-out, or when building the identity
            // threw ArgumentException.
            mismatched.Add(item.Key);
        }
        return mismatched;
    }

    internal static bool SameOrigin(Uri left, Uri right) =>
        string.Equals(
            left.GetLeftPart(UriPartial.Authority).TrimEnd('/'),
            right.GetLeftPart(UriPartial.Authority).TrimEnd('/'),
            OrdinalIgnoreCase);

    internal static bool DisposeAndReturnTrue(ManagedCollaborationControlClient client)
    {
        // Disposes the client if one is given, then reports whether it was.
        client?.Dispose();
        return client is not null;
    }

    internal static string DisposeAndDescribe(ManagedCollaborationControlClient client)
    {
        // Disposes the client if one is given, then returns a fixed description of on-demand
        // hosting.
        client?.Dispose();
        return "InRef starts the board server on demand and stops it when the room is idle.";
    }
}
