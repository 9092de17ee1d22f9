/*
 * Event payload records for state changes, errors and closed connections, and the options a client
 * transport is built from. Validate checks URI shapes and buffer and timing ranges before the
 * options are used.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

public sealed record CollaborationTransportStateChanged(
    CollaborationTransportState Previous,
    CollaborationTransportState Current);

public sealed record CollaborationTransportError(
    string Code,
    string Message,
    Exception? Exception = null,
    bool IsFatal = false);

public sealed record CollaborationConnectionClosed(
    WebSocketCloseStatus? Status,
    string? Description,
    bool WasExpected);

public sealed class CollaborationClientTransportOptions
{
    public Uri ServiceBaseUri { get; init; } = new("http://127.0.0.1:32190/");
    public Uri? WebSocketUri { get; init; }
    public Uri? BlobBaseUri { get; init; }
    public int MaximumWebSocketMessageBytes { get; init; } = 256 * 1024;
    public int ReceiveBufferBytes { get; init; } = 16 * 1024;
    public int BlobCopyBufferBytes { get; init; } = 80 * 1024;
    public TimeSpan KeepAliveInterval { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan CloseTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public Action<ClientWebSocketOptions>? ConfigureWebSocket { get; init; }
    public Action<HttpRequestMessage>? ConfigureBlobRequest { get; init; }

    /// <summary>
    /// Ranges: the message limit is 4 KiB to 4 MiB, the receive buffer 1 to 256 KiB, and the blob
    /// copy buffer 4 KiB to 1 MiB. A zero keep-alive interval passes, while the close timeout must
    /// be positive.
    /// </summary>
    internal void Validate()
    {
        if (!ServiceBaseUri.IsAbsoluteUri || ServiceBaseUri.Scheme is not "http" and not "https")
            throw new ArgumentException("ServiceBaseUri must be an absolute HTTP(S) URI.", nameof(ServiceBaseUri));
        // A relative socket URI fails the first test; an absolute one fails the second unless its
        // scheme is ws or wss. A null URI skips both tests.
        if (WebSocketUri is { IsAbsoluteUri: false }
            || (WebSocketUri is not null && WebSocketUri.Scheme is not "ws" and not "wss"))
            throw new ArgumentException("WebSocketUri must be an absolute ws:// or wss:// URI.", nameof(WebSocketUri));
        // The blob base is optional; when set, it must be an absolute HTTP or HTTPS URI, like the
        // service base.
        if (BlobBaseUri is not null && (!BlobBaseUri.IsAbsoluteUri || BlobBaseUri.Scheme is not "http" and not "https"))
            throw new ArgumentException("BlobBaseUri must be an absolute HTTP(S) URI.", nameof(BlobBaseUri));
        if (MaximumWebSocketMessageBytes is < 4 * 1024 or > 4 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(MaximumWebSocketMessageBytes));
        if (ReceiveBufferBytes is < 1024 or > 256 * 1024)
            throw new ArgumentOutOfRangeException(nameof(ReceiveBufferBytes));
        if (BlobCopyBufferBytes is < 4 * 1024 or > 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(BlobCopyBufferBytes));
        if (KeepAliveInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(KeepAliveInterval));
        if (CloseTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(CloseTimeout));
    }
}
