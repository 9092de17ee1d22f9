/*
 * Acts as a test client for a running collaboration host over one WebSocket. JoinAsync connects to
 * the board's connect path, sends a hello and reads until the catch-up is final. After that,
 * SendAsync, ReceiveAsync and ReceiveTypeAsync exchange JSON text messages, and CloseAsync ends
 * the session. Each receive times out after 10 seconds, and a server close shows up as null.
 */
using System.Net.WebSockets;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

/// <summary>A minimal protocol client that the built-in self-tests drive a running host with.</summary>
internal sealed class CollaborationSelfTestClient : IDisposable
{
    private readonly ClientWebSocket _socket = new();

    /// <summary>
    /// Private so that instances only come from JoinAsync, which returns them already joined.
    /// </summary>
    private CollaborationSelfTestClient()
    {
    }

    public ServerWelcomeMessage Welcome { get; private set; } = new();

    /// <summary>Connects, says hello and reads until the final catch-up operations message.</summary>
    public static async Task<CollaborationSelfTestClient> JoinAsync(
        Uri endpoint, string boardId, string inviteToken, string proClaim, string clientInstanceId)
    {
        var client = new CollaborationSelfTestClient();
        try
        {
            // An https endpoint maps to wss and anything else to ws. The path is replaced, so any
            // base path on the endpoint is dropped.
            var uri = new UriBuilder(endpoint)
            {
                Scheme = endpoint.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Path = $"/v1/boards/{boardId}/connect",
            }.Uri;
            await client._socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
            // The client instance id doubles as the display name, and only the identity transfer
            // encoding is offered.
            await client.SendAsync(new ClientHelloMessage
            {
                BoardId = boardId,
                InviteToken = inviteToken,
                ProClaim = proClaim,
                DisplayName = clientInstanceId,
                ClientInstanceId = clientInstanceId,
                SupportedTransferEncodings = [CollaborationTransferEncodings.Identity],
            }).ConfigureAwait(false);
            while (true)
            {
                using var message = await client.ReceiveAsync().ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The server closed the socket during the join.");
                // Messages of other types are skipped. An error message aborts the join, with its
                // code as the exception message.
                switch (message.RootElement.GetProperty("type").GetString())
                {
                    case CollaborationProtocol.Welcome:
                        client.Welcome = message.RootElement.Deserialize<ServerWelcomeMessage>(CollaborationProtocolJson.Options)!;
                        break;
                    case CollaborationProtocol.Operations when message.RootElement.GetProperty("isFinal").GetBoolean():
                        return client;
                    case CollaborationProtocol.Error:
                        throw new UnauthorizedAccessException(message.RootElement.GetProperty("code").GetString());
                }
            }
        }
        catch
        {
            // A failed join disposes the socket before rethrowing, so the caller never receives a
            // half-joined client.
            client.Dispose();
            throw;
        }
    }

    public Task SendAsync<T>(T message) =>
        _socket.SendAsync(CollaborationProtocolJson.Serialize(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Returns the next JSON message, or null when the server closed the socket.</summary>
    public async Task<JsonDocument?> ReceiveAsync()
    {
        // One 10-second limit covers every fragment of a message. Frames are appended to the
        // stream until EndOfMessage.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var stream = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(buffer, timeout.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return JsonDocument.Parse(stream.ToArray());
    }

    /// <summary>Skips other messages until one of the given type arrives.</summary>
    public async Task<JsonElement> ReceiveTypeAsync(string type)
    {
        while (true)
        {
            // Each skipped message is disposed. The matching root is cloned so it outlives its
            // document.
            using var message = await ReceiveAsync().ConfigureAwait(false)
                ?? throw new InvalidOperationException($"The server closed the socket before '{type}'.");
            if (message.RootElement.GetProperty("type").GetString() == type)
            {
                return message.RootElement.Clone();
            }
        }
    }

    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    public async Task CloseAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The close handshake gets five seconds before the token cancels it.
        await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", timeout.Token).ConfigureAwait(false);
    }

    public void Dispose() => _socket.Dispose();
}
