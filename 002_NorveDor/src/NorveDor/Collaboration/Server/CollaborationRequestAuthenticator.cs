/*
 * Turns the credentials a client sends into a CollaborationAuthenticationResult. The result holds
 * the status code to answer with and, on success, a CollaborationConnectionAuthorization. The path
 * is fixed at construction. A non-null ManagedRuntimeTicketValidator selects the ticket path, and
 * then the grant registry and Pro claim validator are never consulted. Otherwise the grant
 * registry and the Pro claim validator run in that order.
 */
using System.Net;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// Succeed always pairs true with a non-null Authorization and 200. Fail always pairs false with a
/// null Authorization plus the status and message.
/// </summary>
internal sealed record CollaborationAuthenticationResult(
    bool Succeeded,
    int StatusCode,
    string? Error,
    CollaborationConnectionAuthorization? Authorization);

/// <summary>
/// Decides who a WebSocket or blob request acts as. Standalone: the invite must match a hosted
/// grant (401 otherwise) and the Pro claim must validate (403 otherwise). Managed: the invite is a
/// signed connection ticket fenced to this runtime and bound to the hello's client instance.
/// </summary>
internal sealed class CollaborationRequestAuthenticator
{
    private readonly BoardInviteTokenRegistry _registry;
    private readonly IProClaimValidator _proClaimValidator;
    private readonly CollaborationServerOptions _options;
    private readonly ManagedRuntimeTicketValidator? _managedValidator;

    public CollaborationRequestAuthenticator(
        BoardInviteTokenRegistry registry,
        IProClaimValidator proClaimValidator,
        CollaborationServerOptions options,
        ManagedRuntimeTicketValidator? managedValidator)
    {
        _registry = registry;
        _proClaimValidator = proClaimValidator;
        _options = options;
        _managedValidator = managedValidator;
    }

    /// <summary>
    /// With no managed validator, every origin and remote address is accepted.
    /// </summary>
    public bool IsWebSocketOriginAllowed(string? origin, IPAddress? remoteAddress) =>
        _managedValidator?.IsWebSocketOriginAllowed(origin, remoteAddress) ?? true;

    public async Task<CollaborationAuthenticationResult> AuthenticateAsync(
        string boardId,
        string? inviteToken,
        string? proClaim,
        string? clientInstanceId,
        string? displayName,
        CancellationToken cancellationToken)
    {
        if (_managedValidator is not null)
        {
            try
            {
                // The ticket is checked against this runtime's instance id and writer lease epoch
                // from the options, at the current time. Any rejection arrives as a
                // ManagedRuntimeTicketException carrying its own status code.
                var ticket = _managedValidator.AuthorizeConnection(
                    inviteToken,
                    boardId,
                    _options.ManagedRuntimeInstanceId,
                    _options.ManagedWriterLeaseEpoch,
                    DateTimeOffset.UtcNow);
                // An ordinal, case-sensitive comparison binds the ticket to the exact client
                // instance named in the request.
                if (!string.Equals(ticket.ClientInstanceId, clientInstanceId, StringComparison.Ordinal))
                {
                    return Fail(StatusCodes.Status401Unauthorized, "The connection ticket belongs to another client instance.");
                }
                return Succeed(new CollaborationConnectionAuthorization(ticket.SubjectId, ticket.Role, ticket.ExpiresAt));
            }
            catch (ManagedRuntimeTicketException exception)
            {
                return Fail(exception.StatusCode, exception.Message);
            }
        }

        if (!_registry.TryAuthorizeGrant(boardId, inviteToken, out var grant))
        {
            return Fail(StatusCodes.Status401Unauthorized, "The collaboration invitation is not valid for this board.");
        }

        // The grant is checked before the Pro claim, so a bad invite answers 401 even when the
        // claim is also bad. Null inputs are sent as empty strings.
        var validation = await _proClaimValidator.ValidateAsync(
            new ProClaimValidationRequest(
                boardId,
                proClaim ?? string.Empty,
                clientInstanceId ?? string.Empty,
                displayName ?? string.Empty),
            cancellationToken).ConfigureAwait(false);
        if (!validation.Succeeded)
        {
            return Fail(StatusCodes.Status403Forbidden, validation.ErrorMessage);
        }

        // The role comes from the grant and the user id from claim validation. The grant's
        // Invalidated token is passed along so a later revocation can reach this authorization.
        return Succeed(new CollaborationConnectionAuthorization(validation.UserId, grant!.Role)
        {
            HostedBoardId = boardId,
            HostedGrantId = grant.GrantId,
            HostedGrantRegistry = _registry,
            AuthorizationInvalidated = grant.Invalidated,
        });
    }

    private static CollaborationAuthenticationResult Succeed(CollaborationConnectionAuthorization authorization) =>
        new(true, StatusCodes.Status200OK, null, authorization);

    private static CollaborationAuthenticationResult Fail(int statusCode, string error) =>
        new(false, statusCode, error, null);
}
