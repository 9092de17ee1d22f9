/*
 * Checks hosted-administration requests against one configured bearer token. The constructor
 * hashes that token once. Authenticate then stops at the first failing check, in this order:
 * feature disabled, plain HTTP from a non-loopback peer, malformed Authorization header, and
 * finally a constant-time comparison of SHA-256 hashes.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;

namespace NorveDor.Collaboration.Server;

/// <summary>Authenticates static hosted-administration bearer credentials.</summary>
internal sealed class HostedAdminAuthenticator
{
    private readonly byte[] _expectedHash;

    public HostedAdminAuthenticator(string configuredToken)
    {
        Enabled = !string.IsNullOrWhiteSpace(configuredToken);
        // Both tokens are hashed to 32 bytes, so FixedTimeEquals always compares inputs of equal
        // length whatever the token lengths.
        _expectedHash = Enabled
            ? SHA256.HashData(Encoding.UTF8.GetBytes(configuredToken))
            : Array.Empty<byte>();
    }

    public bool Enabled { get; }

    public HostedAdminAuthenticationResult Authenticate(HttpContext context)
    {
        if (!Enabled) {
            return HostedAdminAuthenticationResult.Disabled;
        }
        // Plain HTTP is accepted only from a loopback peer. A null remote address counts as
        // non-loopback and is refused.
        if (!context.Request.IsHttps
            && !(context.Connection.RemoteIpAddress is not null
                && IPAddress.IsLoopback(context.Connection.RemoteIpAddress))) {
            return HostedAdminAuthenticationResult.InsecureTransport;
        }
        // Exactly one Authorization header value must be present. For example, a 513-character
        // token, or one holding a control character, returns Unauthorized before any hashing.
        if (context.Request.Headers.Authorization.Count != 1
            || !System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(
                context.Request.Headers.Authorization.ToString(),
                out var header)
            || !string.Equals(header.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(header.Parameter)
            || header.Parameter.Length > 512
            || header.Parameter.Any(char.IsControl)) {
            return HostedAdminAuthenticationResult.Unauthorized;
        }

        byte[] actualHash = SHA256.HashData(Encoding.UTF8.GetBytes(header.Parameter));
        return CryptographicOperations.FixedTimeEquals(_expectedHash, actualHash)
            ? HostedAdminAuthenticationResult.Accepted
            : HostedAdminAuthenticationResult.Unauthorized;
    }
}
