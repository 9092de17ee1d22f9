/*
 * Derives an opaque authorization scope id by hashing a kind-specific domain tag plus
 * length-prefixed identity fields with SHA-256, giving "auth-v1-" followed by 64 lowercase hex
 * digits. The direct-invite, managed-account, owned-local-host and diagnostics factories each pass
 * their own domain string, so identical field values under different kinds hash differently.
 * Service origins are normalized first, so ws/wss and http/https forms of one host yield the same
 * id. ValidateScopeId is shared with CollaborationPersistenceScope, and ForRole pairs the id with
 * a member role to build that scope.
 */
using System.Security.Cryptography;
using System.Text;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// Stable authority boundary independent of the ordinary mutable board identity.
/// </summary>
public sealed record CollaborationAuthorizationIdentity
{
    private CollaborationAuthorizationIdentity(string scopeId)
    {
        // Validation runs even on this private path, so every instance holds a well-formed
        // lowercase id.
        ScopeId = ValidateScopeId(scopeId, nameof(scopeId));
    }

    public string ScopeId { get; }

    public CollaborationPersistenceScope ForRole(string memberRole)
    {
        return new CollaborationPersistenceScope(ScopeId, memberRole);
    }

    public static CollaborationAuthorizationIdentity ForDirectInvite(CollaborationInviteLink invitation)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // The token is part of the hashed material, so two invitations to the same board on the
        // same origin give different scopes.
        return FromMaterial(
            "direct-invite-v1",
            NormalizeOrigin(invitation.Endpoint),
            invitation.BoardId,
            invitation.Token);
    }

    public static CollaborationAuthorizationIdentity ForManagedAccount(Uri controlOrigin, string subjectId, string accountId)
    {
        return FromMaterial(
            "managed-account-v1",
            NormalizeOrigin(controlOrigin),
            RequireIdentityPart(subjectId, nameof(subjectId)),
            RequireIdentityPart(accountId, nameof(accountId)));
    }

    public static CollaborationAuthorizationIdentity ForOwnedLocalHost(Guid localDocumentId, string clientInstanceId)
    {
        // The "N" format writes the Guid as 32 hex digits with no hyphens.
        return FromMaterial(
            "owned-local-host-v1",
            localDocumentId.ToString("N"),
            RequireIdentityPart(clientInstanceId, nameof(clientInstanceId)));
    }

    internal static CollaborationAuthorizationIdentity ForDiagnostics(params string[] material)
    {
        return FromMaterial("diagnostics-v1", material);
    }

    private static CollaborationAuthorizationIdentity FromMaterial(string domain, params string[] material)
    {
        // Length-prefixing makes distinct field tuples impossible to concatenate
        // into the same digest input.
        var builder = new StringBuilder(domain);
        foreach (var value in material)
        {
            // Example: domain "d" with values "ab" and "c" gives "d\02:ab\01:c".
            builder.Append('\0').Append(value.Length).Append(':').Append(value);
        }

        // SHA-256 yields 32 bytes, which become 64 hex digits; with the 8-character prefix the id
        // is 72 characters, the exact length ValidateScopeId demands.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return new CollaborationAuthorizationIdentity("auth-v1-" + Convert.ToHexString(bytes).ToLowerInvariant());
    }

    private static string NormalizeOrigin(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!endpoint.IsAbsoluteUri ||
            endpoint.Scheme is not ("http" or "https" or "ws" or "wss"))
        {
            throw new ArgumentException("A collaboration service origin is required.", nameof(endpoint));
        }

        var scheme = endpoint.Scheme switch
        {
            "ws" => "http",
            "wss" => "https",
            _ => endpoint.Scheme,
        };
        // IdnHost gives the ASCII (punycode) host form, lowercased here; path, query and fragment
        // are cleared so only the origin feeds the hash.
        var builder = new UriBuilder(endpoint)
        {
            Scheme = scheme,
            Host = endpoint.IdnHost.ToLowerInvariant(),
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty,
        };
        return builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    private static string RequireIdentityPart(string? value, string parameterName)
    {
        // Null counts as empty; after trimming the value must be 1 to 512 characters with no
        // control characters.
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length is 0 or > 512 || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("A stable account identity is required.", parameterName);
        }

        return normalized;
    }

    internal static string ValidateScopeId(string? value, string parameterName)
    {
        // Requires exactly 72 characters, the lowercase prefix matched ordinally, then 64 hex
        // digits of either case; uppercase hex is lowercased on return.
        if (value is null ||
            value.Length != 72 ||
            !value.StartsWith("auth-v1-", StringComparison.Ordinal) ||
            !value.AsSpan(8).ToString().All(Uri.IsHexDigit))
        {
            throw new ArgumentException("The collaboration authorization scope is invalid.", parameterName);
        }

        return value.ToLowerInvariant();
    }
}
