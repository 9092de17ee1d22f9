/*
 * Calls a control-plane HTTP API with bearer tokens to register boards, create and redeem
 * invitations, and activate a board session that returns runtime WebSocket and blob URLs plus a
 * connection ticket. The origin comes only from INREF_CONTROL_API_ORIGIN, must be https or
 * loopback http, and is cut down to scheme, host and port so request paths resolve against it.
 * Each call validates the access token, posts a JSON body serialized with the shared protocol
 * options, and turns a failing status into a ManagedControlRequestException built from the body's
 * error and message fields. Activation replies are checked further before use. The client owns its
 * HttpClient and disposes it.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// Bearer-token client for the control plane.
/// </summary>
public sealed class ManagedCollaborationControlClient : IDisposable
{
    private readonly HttpClient _http;

    private ManagedCollaborationControlClient(Uri origin)
    {
        Origin = origin;
        // Relative request paths resolve against BaseAddress; each request may take up to 45
        // seconds.
        _http = new HttpClient
        {
            BaseAddress = origin,
            Timeout = TimeSpan.FromSeconds(45),
        };
    }

    public Uri Origin { get; }

    public static bool TryCreateFromEnvironment(out ManagedCollaborationControlClient? client)
    {
        client = null;
        var value = Environment.GetEnvironmentVariable("INREF_CONTROL_API_ORIGIN")?.Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out var origin) || !IsPermittedOrigin(origin))
        {
            return false;
        }

        client = new ManagedCollaborationControlClient(new Uri(origin.GetLeftPart(UriPartial.Authority)));
        return true;
    }

    public async Task<ManagedBoardRegistration> RegisterBoardAsync(
        string accessToken,
        string boardId,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        ValidateAccessToken(accessToken);
        using var request = CreateRequest(HttpMethod.Post, "/v1/boards", accessToken, new
        {
            boardId,
            displayName,
        });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Both 201 and 200 count as success; the status alone decides WasCreated, which is ignored
        // in the JSON body.
        if (response.StatusCode is not (HttpStatusCode.Created or HttpStatusCode.OK))
        {
            throw await CreateFailureAsync(response, "The managed board could not be registered.")
                .ConfigureAwait(false);
        }

        var registration = await ReadAsync<ManagedBoardRegistration>(response, cancellationToken).ConfigureAwait(false);
        registration.WasCreated = response.StatusCode == HttpStatusCode.Created;
        return registration;
    }

    public async Task<ManagedInviteGrant> CreateInviteAsync(
        string accessToken,
        string boardId,
        string role = "editor",
        int maximumUses = 25,
        int lifetimeSeconds = 604800,
        CancellationToken cancellationToken = default)
    {
        ValidateAccessToken(accessToken);
        // Only editor or viewer may be granted, so owner cannot be handed out by invitation; the
        // defaults are 25 uses and 604800 seconds, seven days, and neither number is checked here.
        if (role is not ("editor" or "viewer"))
        {
            throw new ArgumentException("A managed invitation role must be editor or viewer.", nameof(role));
        }

        using var request = CreateRequest(
            HttpMethod.Post, "/v1/boards/" + Uri.EscapeDataString(boardId) + "/invites", accessToken, new
            {
                role,
                maximumUses,
                lifetimeSeconds,
            });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateFailureAsync(response, "The managed invitation could not be created.")
                .ConfigureAwait(false);
        }

        return await ReadAsync<ManagedInviteGrant>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task RedeemInviteAsync(
        string accessToken,
        string token,
        CancellationToken cancellationToken = default)
    {
        ValidateAccessToken(accessToken);
        using var request = CreateRequest(HttpMethod.Post, "/v1/invites/redeem", accessToken, new { token });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any 2xx status counts as redeemed and the body is not read.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateFailureAsync(response, "The managed invitation could not be redeemed.")
                .ConfigureAwait(false);
        }
    }

    public async Task<ManagedSessionAccess> ActivateSessionAsync(
        string accessToken,
        string boardId,
        string clientInstanceId,
        CancellationToken cancellationToken = default)
    {
        ValidateAccessToken(accessToken);
        using var request = CreateRequest(
            HttpMethod.Post, "/v1/boards/" + Uri.EscapeDataString(boardId) + "/sessions", accessToken, new
            {
                clientInstanceId,
            });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateFailureAsync(response, "The managed board server could not be activated.")
                .ConfigureAwait(false);
        }

        var access = await ReadAsync<ManagedSessionAccess>(response, cancellationToken).ConfigureAwait(false);
        // The socket URL must be wss or loopback ws, the blob URL https or loopback http, the
        // board id the one requested, the role one of three, the expiry later than the local
        // clock, and the ticket non-blank, at most 4096 characters and free of control characters.
        if (!Uri.TryCreate(access.WebSocketUrl, UriKind.Absolute, out var socketUri) ||
            !IsPermittedRuntimeUrl(socketUri, webSocket: true) ||
            !Uri.TryCreate(access.BlobBaseUrl, UriKind.Absolute, out var blobUri) ||
            !IsPermittedRuntimeUrl(blobUri, webSocket: false) ||
            !string.Equals(access.BoardId, boardId, StringComparison.Ordinal) ||
            access.Role is not ("owner" or "editor" or "viewer") ||
            access.ExpiresAt <= DateTimeOffset.UtcNow ||
            string.IsNullOrWhiteSpace(access.ConnectionTicket) ||
            access.ConnectionTicket.Length > 4096 ||
            access.ConnectionTicket.Any(char.IsControl))
        {
            throw new InvalidDataException("The managed activation response was invalid.");
        }

        return access;
    }

    public CollaborationInviteLink CreateShareInvitation(string boardId, string token)
    {
        // A share link points at the control-plane origin, not at a runtime URL.
        return new CollaborationInviteLink(Origin, boardId, token);
    }

    public static CollaborationInviteLink CreateRuntimeInvitation(ManagedSessionAccess access)
    {
        // The connection ticket becomes the invitation token; the WebSocket URL must parse as
        // absolute or the Uri constructor throws.
        return new CollaborationInviteLink(
            new Uri(access.WebSocketUrl, UriKind.Absolute),
            access.BoardId,
            access.ConnectionTicket);
    }

    public void Dispose() => _http.Dispose();

    private static HttpRequestMessage CreateRequest(
        HttpMethod method,
        string path,
        string accessToken,
        object body)
    {
        // Each request carries its own Authorization header rather than a default on the shared
        // client; callers dispose it with using.
        var request = new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken) },
            Content = new StringContent(
                JsonSerializer.Serialize(body, CollaborationProtocolJson.Options),
                Encoding.UTF8,
                "application/json"),
        };
        return request;
    }

    private static async Task<T> ReadAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
        where T : class
    {
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // A JSON body of null deserializes to null and becomes InvalidDataException instead of a
        // null result.
        return await JsonSerializer.DeserializeAsync<T>(
                   stream,
                   CollaborationProtocolJson.Options,
                   cancellationToken)
               .ConfigureAwait(false)
               ?? throw new InvalidDataException("The managed control response was empty.");
    }

    private static async Task<Exception> CreateFailureAsync(HttpResponseMessage response, string fallback)
    {
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // The message falls back from message to error code to the fixed text, so
            // {"error":"forbidden"} yields code and message "forbidden"; an empty or non-JSON body
            // raises JsonException and gets the generic code and text.
            var error = JsonSerializer.Deserialize<ManagedControlError>(bytes, CollaborationProtocolJson.Options);
            return new ManagedControlRequestException(
                response.StatusCode,
                error?.Error ?? "requestFailed",
                error?.Message ?? error?.Error ?? fallback);
        }
        catch (JsonException)
        {
            return new ManagedControlRequestException(
                response.StatusCode,
                "requestFailed",
                fallback);
        }
    }

    private static void ValidateAccessToken(string? value)
    {
        // Tokens must be 16 to 16384 characters, not blank, with no control characters.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length is < 16 or > 16384 ||
            value.Any(char.IsControl))
        {
            throw new ArgumentException("A valid managed identity access token is required.", nameof(value));
        }
    }

    private static bool IsPermittedOrigin(Uri value)
    {
        // && binds tighter than ||, so https is allowed for any host and http only for a loopback
        // host.
        return value.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
               value.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
               value.IsLoopback;
    }

    private static bool IsPermittedRuntimeUrl(Uri value, bool webSocket)
    {
        if (!webSocket)
        {
            return IsPermittedOrigin(value);
        }

        // Likewise wss is allowed for any host and ws only for loopback.
        return value.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase) ||
               value.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase) && value.IsLoopback;
    }

    private sealed class ManagedControlError
    {
        public string? Error { get; set; }

        public string? Message { get; set; }
    }
}

public sealed class ManagedControlRequestException : InvalidOperationException
{
    public ManagedControlRequestException(HttpStatusCode statusCode, string code, string message)
        : base(message)
    {
        StatusCode = statusCode;
        // A blank code is replaced by "requestFailed", so Code is never blank.
        Code = string.IsNullOrWhiteSpace(code) ? "requestFailed" : code;
    }

    public HttpStatusCode StatusCode { get; }

    public string Code { get; }
}

/// <summary>
/// Filled from the registration response body; WasCreated is set locally by RegisterBoardAsync.
/// </summary>
public sealed class ManagedBoardRegistration
{
    public string BoardId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string OwnerSubjectId { get; set; } = string.Empty;

    public long AclVersion { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool WasCreated { get; set; }
}

/// <summary>
/// Filled from the invitation-creation response body and returned unchanged.
/// </summary>
public sealed class ManagedInviteGrant
{
    public string InviteId { get; set; } = string.Empty;

    public string BoardId { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public DateTimeOffset ExpiresAt { get; set; }

    public int MaximumUses { get; set; }
}
