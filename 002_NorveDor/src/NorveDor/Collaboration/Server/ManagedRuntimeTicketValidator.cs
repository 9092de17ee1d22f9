/*
 * Checks signed connection tickets for a managed board runtime and checks where WebSocket
 * connections come from. The validator loads or receives an HMAC key, an allow-list of origins,
 * and the expected issuer and audience, and keeps them as read-only state. AuthorizeConnection
 * runs ValidateTicket in stages: size and shape, then the header, then the signature, then the
 * claims. It then ties the ticket to one board, one runtime instance and one writer lease epoch.
 * Every rejection is raised as ManagedRuntimeTicketException with a 401 status, and lower-level
 * decoding or crypto errors are wrapped into that type.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// The result handed back to callers once a ticket has passed every check, with the role already
/// parsed into the protocol enum.
/// </summary>
internal sealed record ManagedRuntimeAuthorization(
    string SubjectId,
    CollaborationMemberRole Role,
    string ClientInstanceId,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Carries the HTTP status to send back; every throw site here uses 401.
/// </summary>
internal sealed class ManagedRuntimeTicketException : Exception
{
    public ManagedRuntimeTicketException(string message, int statusCode = StatusCodes.Status401Unauthorized)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

internal sealed class ManagedRuntimeTicketValidator
{
    /// <summary>
    /// Limits checked before any decoding or parsing, so oversized input is cheap to reject.
    /// </summary>
    private const int MaximumTicketCharacters = 8_192;
    private const int MaximumDecodedHeaderBytes = 1_024;
    private const int MaximumDecodedClaimsBytes = 8_192;
    private readonly string _keyId;
    private readonly byte[] _keyMaterial;
    private readonly HashSet<string> _allowedOrigins;
    private readonly bool _allowLoopbackWithoutOrigin;
    private readonly string _expectedIssuer;
    private readonly string _expectedAudience;
    /// <summary>
    /// Web defaults make property matching case-insensitive and camelCase, so JSON "boardId" binds
    /// to BoardId.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the signing key from managed-signing-key-v1.json ({"keyId","base64"}) in the managed
    /// signing data directory.
    /// </summary>
    public ManagedRuntimeTicketValidator(
        string signingDataPath,
        IEnumerable<string> allowedOrigins,
        bool allowLoopbackWithoutOrigin,
        string issuer,
        string audience)
        : this(LoadSigningKey(signingDataPath), allowedOrigins, allowLoopbackWithoutOrigin, issuer, audience)
    {
    }

    /// <summary>
    /// Unpacks the key record read from disk into the public constructor that takes a key id and
    /// key material.
    /// </summary>
    private ManagedRuntimeTicketValidator(
        StoredSigningKey key,
        IEnumerable<string> allowedOrigins,
        bool allowLoopbackWithoutOrigin,
        string issuer,
        string audience)
        : this(key.KeyId, key.KeyMaterial, allowedOrigins, allowLoopbackWithoutOrigin, issuer, audience)
    {
    }

    public ManagedRuntimeTicketValidator(
        string keyId,
        string keyMaterial,
        IEnumerable<string> allowedOrigins,
        bool allowLoopbackWithoutOrigin,
        string expectedIssuer,
        string expectedAudience)
    {
        if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(keyMaterial))
            throw Invalid("The managed connection-ticket signing key is invalid.");

        byte[] keyBytes;
        try
        {
            // The key material is base64url text that must decode to between 32 and 512 bytes. A
            // format error becomes an empty array so it fails the same length check and gives the
            // same message.
            keyBytes = DecodeBounded(keyMaterial, maximumBytes: 512);
        }
        catch (FormatException)
        {
            keyBytes = [];
        }

        if (keyBytes.Length < 32)
            throw Invalid("The managed connection-ticket signing key is invalid.");

        _keyId = keyId;
        _keyMaterial = keyBytes;
        _allowedOrigins = new HashSet<string>(StringComparer.Ordinal);
        // Origins that do not normalize are dropped without an error, so a bad entry only narrows
        // the allow-list.
        foreach (var rawOrigin in allowedOrigins)
        {
            if (TryNormalizeOrigin(rawOrigin, out var normalized))
                _allowedOrigins.Add(normalized);
        }

        _allowLoopbackWithoutOrigin = allowLoopbackWithoutOrigin;
        _expectedIssuer = expectedIssuer;
        _expectedAudience = expectedAudience;
    }

    /// <summary>
    /// An origin that parses is judged only by the allow-list, even from loopback. The loopback
    /// exemption needs the flag, a blank or missing origin, and a loopback remote address. An
    /// origin that is present but malformed is always refused.
    /// </summary>
    public bool IsWebSocketOriginAllowed(string? origin, IPAddress? remoteAddress)
    {
        if (TryNormalizeOrigin(origin, out var normalized))
            return _allowedOrigins.Contains(normalized);

        return _allowLoopbackWithoutOrigin
            && string.IsNullOrWhiteSpace(origin)
            && remoteAddress is not null
            && IPAddress.IsLoopback(remoteAddress);
    }

    public ManagedRuntimeAuthorization AuthorizeConnection(
        string? token,
        string expectedBoardId,
        string expectedRuntimeInstanceId,
        long expectedWriterLeaseEpoch,
        DateTimeOffset now)
    {
        // ValidateTicket proves the ticket is authentic and current. The checks below tie it to
        // this particular runtime, so a valid ticket for another board or an older lease epoch is
        // refused.
        var result = ValidateTicket(token, now);
        if (!string.Equals(result.BoardId, expectedBoardId, StringComparison.Ordinal)
            || !string.Equals(result.RuntimeInstanceId, expectedRuntimeInstanceId, StringComparison.Ordinal)
            || result.WriterLeaseEpoch != expectedWriterLeaseEpoch)
        {
            throw Invalid("The connection ticket is not valid for this fenced board runtime.");
        }

        return new ManagedRuntimeAuthorization(
            result.SubjectId,
            ParseRole(result.Role),
            result.ClientInstanceId,
            result.ExpiresAt);
    }

    private ManagedTicketClaims ValidateTicket(string? token, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > MaximumTicketCharacters)
            throw Invalid("The managed connection ticket length is invalid.");

        // Expects header.payload.signature. Any extra or missing dot gives a count other than
        // three.
        var parts = token.Split('.');
        if (parts.Length != 3)
            throw Invalid("The managed connection ticket format is invalid.");

        try
        {
            var headerBytes = DecodeBounded(parts[0], MaximumDecodedHeaderBytes);
            var payloadBytes = DecodeBounded(parts[1], MaximumDecodedClaimsBytes);
            // A base64url HMAC-SHA256 signature is 43 characters. It decodes to 32 bytes, within
            // the 64-byte cap.
            var signatureBytes = DecodeBounded(parts[2], 64);
            var header = JsonSerializer.Deserialize<TicketHeader>(headerBytes, _json)
                ?? throw Invalid("The managed connection ticket header is invalid.");
            if (!string.Equals(header.Algorithm, "HS256", StringComparison.Ordinal)
                || !string.Equals(header.Type, "ICT", StringComparison.Ordinal)
                || !string.Equals(header.KeyId, _keyId, StringComparison.Ordinal))
            {
                throw Invalid("The managed connection ticket algorithm, type, or key is invalid.");
            }

            using var hmac = new HMACSHA256(_keyMaterial);
            // The MAC covers the raw base64url text of the header and payload, not their decoded
            // bytes. The payload is only deserialized after the signature matches.
            var expectedSignature = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            // The length check comes first so that only equal-length arrays reach the
            // constant-time comparison.
            if (signatureBytes.Length != expectedSignature.Length
                || !CryptographicOperations.FixedTimeEquals(signatureBytes, expectedSignature))
            {
                throw Invalid("The managed connection ticket signature is invalid.");
            }

            var claims = JsonSerializer.Deserialize<ManagedTicketClaims>(payloadBytes, _json)
                ?? throw Invalid("The managed connection ticket claims are invalid.");
            // Issue times up to 30 seconds in the future are tolerated. Lifetime must be positive
            // and at most 10 minutes. For example, issued at 12:00:00 and expiring at 12:10:01 is
            // rejected. Missing string claims fail SafeText because it rejects null.
            if (!string.Equals(claims.Issuer, _expectedIssuer, StringComparison.Ordinal)
                || !string.Equals(claims.Audience, _expectedAudience, StringComparison.Ordinal)
                || claims.IssuedAt > now + TimeSpan.FromSeconds(30)
                || claims.ExpiresAt <= now
                || claims.ExpiresAt <= claims.IssuedAt
                || claims.ExpiresAt - claims.IssuedAt > TimeSpan.FromMinutes(10)
                || !claims.IsPro
                || claims.WriterLeaseEpoch <= 0
                || !SafeText(claims.TicketId, 128)
                || !SafeText(claims.SubjectId, 256)
                || !SafeText(claims.BoardId, 128)
                || !SafeText(claims.ClientInstanceId, 128)
                || !SafeText(claims.RuntimeInstanceId, 160))
            {
                throw Invalid("The managed connection ticket claims are invalid or expired.");
            }

            // Rejects an unknown role here, so a ticket that validates always has a role
            // AuthorizeConnection can parse.
            _ = ParseRole(claims.Role);
            return claims;
        }
        catch (ManagedRuntimeTicketException)
        {
            throw;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or DecoderFallbackException or CryptographicException or OverflowException)
        {
            // Only the listed decoding, JSON and crypto exception types are converted into a 401.
            // Any other exception propagates as is.
            throw Invalid("The managed connection ticket encoding is invalid.", ex);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Owner" or a null role throws.
    /// </summary>
    private static CollaborationMemberRole ParseRole(string role) => role switch
    {
        "owner" => CollaborationMemberRole.Owner,
        "editor" => CollaborationMemberRole.Editor,
        "viewer" => CollaborationMemberRole.Viewer,
        _ => throw Invalid("The managed connection ticket role is invalid.")
    };

    private static byte[] DecodeBounded(string value, int maximumBytes)
    {
        // Twice the byte limit is a rough upper bound on the encoded length, checked before any
        // allocation. Base64url uses about 4 characters per 3 bytes; the exact size is rechecked
        // after decoding.
        if (value.Length == 0 || value.Length > checked(maximumBytes * 2))
            throw new FormatException("A managed ticket section is outside its size limit.");
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding that base64url omits. A remainder of 1 can never be valid base64, so it
        // is rejected. For example, 43 characters get "=" to reach 44.
        normalized += (normalized.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException("A managed ticket section is not base64url.")
        };
        var bytes = Convert.FromBase64String(normalized);
        if (bytes.Length > maximumBytes)
            throw new FormatException("A managed ticket section is outside its size limit.");
        return bytes;
    }

    private static bool TryNormalizeOrigin(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.AbsolutePath != "/")
        {
            return false;
        }

        // Keeps only the scheme, host and any non-default port, so the trailing slash disappears.
        // This gives the form compared ordinally against the allow-list.
        normalized = uri.GetLeftPart(UriPartial.Authority);
        return true;
    }

    /// <summary>
    /// Requires non-blank text within the length limit with no control characters, such as
    /// newlines.
    /// </summary>
    private static bool SafeText(string? value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= maximumLength
        && !value.Any(char.IsControl);

    /// <summary>
    /// When there is an inner exception, only its type name is added to the message, and the
    /// exception object is not attached.
    /// </summary>
    private static ManagedRuntimeTicketException Invalid(string message, Exception? inner = null) =>
        inner is null
            ? new ManagedRuntimeTicketException(message, StatusCodes.Status401Unauthorized)
            : new ManagedRuntimeTicketException(
                message + " " + inner.GetType().Name,
                StatusCodes.Status401Unauthorized);

    private sealed record StoredSigningKey(
        string KeyId,
        [property: JsonPropertyName("base64")] string KeyMaterial);

    private static StoredSigningKey LoadSigningKey(string signingDataPath)
    {
        try
        {
            // The file name is fixed and resolved under the full path of the given directory.
            var path = Path.Combine(Path.GetFullPath(signingDataPath), "managed-signing-key-v1.json");
            return JsonSerializer.Deserialize<StoredSigningKey>(File.ReadAllBytes(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw Invalid("The managed connection-ticket signing key is invalid.");
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            throw Invalid("The managed connection-ticket signing key could not be read.", exception);
        }
    }
    private sealed record TicketHeader(
        [property: JsonPropertyName("alg")] string Algorithm,
        [property: JsonPropertyName("kid")] string KeyId,
        [property: JsonPropertyName("typ")] string Type);

    /// <summary>
    /// Only ticket id, subject and "writer" use explicit JSON names. The rest bind by their
    /// camelCase names through the Web serializer defaults.
    /// </summary>
    private sealed record ManagedTicketClaims(
        [property: JsonPropertyName("jti")] string TicketId,
        [property: JsonPropertyName("sub")] string SubjectId,
        string BoardId,
        string Role,
        [property: JsonPropertyName("writer")] bool IsPro,
        string ClientInstanceId,
        string RuntimeInstanceId,
        long WriterLeaseEpoch,
        string Issuer,
        string Audience,
        DateTimeOffset IssuedAt,
        DateTimeOffset ExpiresAt);
}
