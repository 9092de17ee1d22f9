/*
 * Serves real-time board collaboration over WebSockets. BoardRoomRegistry creates at most one live
 * BoardRoom per board id, shares it across connections, and stops every registered room once when
 * the host begins stopping. ConnectAsync checks the route, upgrade and origin, then requires a
 * hello message within ten seconds. After authenticating the hello, it joins the board's room and
 * loops, reading whole text messages and dispatching them to the room by their "type" field.
 * Failures map to WebSocket close statuses, and the finally block leaves the room and balances the
 * idle-shutdown count.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace NorveDor.Collaboration.Server;

internal sealed class BoardRoomRegistry : IHostedLifecycleService
{
    /// <summary>
    /// Holds the one shared stop task, set on the first StoppingAsync or StopAsync call and
    /// returned to every later caller.
    /// </summary>
    private Task? _stop;
    private readonly IBoardEventStore _store;
    private readonly CollaborationServerOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by board id with ordinal comparison; the Lazy wrapper makes concurrent GetAsync calls
    /// for the same id share one BoardRoom.CreateAsync call.
    /// </summary>
    private readonly Dictionary<string, Lazy<Task<BoardRoom>>> _rooms = new(StringComparer.Ordinal);

    public BoardRoomRegistry(
        IBoardEventStore store,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        _store = store;
        _options = options;
        _loggerFactory = loggerFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<BoardRoom> GetAsync(string boardId, CancellationToken cancellationToken)
    {
        Lazy<Task<BoardRoom>> roomTask;
        lock (_gate)
        {
            // A room is recreated only if none is registered or its creation already ended faulted
            // or canceled. IsValueCreated is checked first so this test never starts creation
            // while _gate is held; pending or successful rooms are reused.
            if (!_rooms.TryGetValue(boardId, out roomTask!) ||
                (roomTask.IsValueCreated && roomTask.Value.IsCompleted && !roomTask.Value.IsCompletedSuccessfully))
            {
                roomTask = new Lazy<Task<BoardRoom>>(() => BoardRoom.CreateAsync(
                    boardId,
                    _store,
                    _options.MaximumParticipantsPerBoard,
                    _options.MaximumWebSocketMessageBytes,
                    new CollaborationRoomCapacityLimits(
                        _options.MaximumEntitiesPerBoard,
                        _options.MaximumDurableOperationReceiptsPerBoard),
                    _loggerFactory.CreateLogger<BoardRoom>(),
                    CancellationToken.None));
                _rooms[boardId] = roomTask;
            }
        }

        // Reading Value outside the lock starts creation without holding _gate. The caller's token
        // only cancels this caller's wait, not the shared creation.
        return roomTask.Value.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Acts only on a room that is already registered and never creates one; with no room for the
    /// board this completes at once.
    /// </summary>
    public async Task InvalidateHostedGrantAsync(string boardId, string grantId, CancellationToken cancellationToken)
    {
        Lazy<Task<BoardRoom>>? roomTask;
        lock (_gate)
        {
            _rooms.TryGetValue(boardId, out roomTask);
        }

        if (roomTask is not null)
        {
            await (await roomTask.Value.WaitAsync(cancellationToken).ConfigureAwait(false))
                .InvalidateHostedGrantAsync(grantId, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Rooms stop (closing their sockets) when the host begins stopping, before the web server
    /// waits for open WebSocket requests to end; the later StopAsync reuses that one stop.
    /// </summary>
    public Task StoppingAsync(CancellationToken cancellationToken) => StopAsync(cancellationToken);

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The null-coalescing assignment under the lock makes StoppingAsync and the later
            // StopAsync return the same task. Only the first caller's token reaches
            // StopRoomsAsync.
            return _stop ??= StopRoomsAsync(cancellationToken);
        }
    }

    private async Task StopRoomsAsync(CancellationToken cancellationToken)
    {
        List<Lazy<Task<BoardRoom>>> rooms;
        lock (_gate)
        {
            // Rooms are copied under the lock so the awaits below run without holding _gate; rooms
            // registered after this point are not in the list.
            rooms = _rooms.Values.ToList();
        }

        foreach (var roomTask in rooms)
        {
            // Rooms stop one after another in list order, each after its creation task finishes.
            // An exception from a creation or a stop propagates out of the shared stop task.
            await (await roomTask.Value.ConfigureAwait(false)).StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Carries the per-board entity and receipt limits that the registry passes to each new room.
/// </summary>
internal readonly record struct CollaborationRoomCapacityLimits(int MaximumEntities, int MaximumDurableOperationReceipts)
{
    public static CollaborationRoomCapacityLimits Default { get; } = new(
        CollaborationServerOptions.DefaultMaximumEntitiesPerBoard,
        CollaborationServerOptions.DefaultMaximumDurableOperationReceiptsPerBoard);

    /// <summary>
    /// Returns the same value when both limits are positive so callers can validate inline; zero or
    /// negative limits throw.
    /// </summary>
    public CollaborationRoomCapacityLimits Validate()
    {
        if (MaximumEntities <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumEntities));
        }

        if (MaximumDurableOperationReceipts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumDurableOperationReceipts));
        }

        return this;
    }
}

internal static partial class CollaborationEndpoints
{
    private const string InviteHeader = "X-InRef-Invite-Token";
    private const string ProClaimHeader = "X-InRef-Pro-Claim";
    private const string ClientIdHeader = "X-InRef-Client-Id";

    /// <summary>
    /// Internal signals thrown by ReceiveTextAsync and turned into NormalClosure and MessageTooBig
    /// closes in ConnectAsync.
    /// </summary>
    private sealed class RemoteClosedException : Exception;
    private sealed class MessageTooLargeException : Exception;

    public static void Map(WebApplication app)
    {
        var options = app.Services.GetRequiredService<CollaborationServerOptions>();
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));
        AssetStoreEndpoints.Map(app, options);

        app.MapGet("/v1/boards/{boardId}/connect", ConnectAsync);
        // One handler serves HEAD, GET and PUT for a blob addressed by board id and hash.
        app.MapMethods(
            "/v1/boards/{boardId}/blobs/{sha256}",
            [HttpMethods.Head, HttpMethods.Get, HttpMethods.Put],
            BlobAsync);
        DesktopReleaseEndpoints.Map(app, options);
        HostedGrantAdministrationEndpoints.Map(app, options);
    }

    private static async Task ConnectAsync(
        HttpContext context,
        string boardId,
        BoardRoomRegistry rooms,
        CollaborationRequestAuthenticator authenticator,
        CollaborationServerOptions options,
        IdleShutdownCoordinator idle,
        ILoggerFactory loggerFactory)
    {
        // All three checks run before the socket is accepted, so a rejected request gets a plain
        // HTTP status: 404, then 426, then 403.
        if (!BoardIdRules.IsValid(boardId))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            return;
        }

        if (!authenticator.IsWebSocketOriginAllowed(
                context.Request.Headers.Origin.ToString(),
                context.Connection.RemoteIpAddress))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var logger = loggerFactory.CreateLogger("CollaborationWebSocket");
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        RoomClient? client = null;
        var entered = false;
        try
        {
            // The hello must arrive within ten seconds. A timeout cancels without RequestAborted
            // being set, so the cancel filter below does not match. The general catch then logs it
            // and closes with InternalServerError.
            using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            helloTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var firstBytes = await ReceiveTextAsync(
                socket,
                options.MaximumWebSocketMessageBytes,
                helloTimeout.Token).ConfigureAwait(false);
            var hello = DeserializeExpected<ClientHelloMessage>(firstBytes, "hello");
            // The hello must state protocol version 2 and name exactly the board in the route,
            // compared ordinally.
            if (hello.ProtocolVersion != 2 ||
                !string.Equals(hello.BoardId, boardId, StringComparison.Ordinal))
            {
                await CloseAsync(socket, WebSocketCloseStatus.ProtocolError, "Protocol or board mismatch").ConfigureAwait(false);
                return;
            }

            var authentication = await authenticator.AuthenticateAsync(
                boardId,
                hello.InviteToken,
                hello.ProClaim,
                hello.ClientInstanceId,
                hello.DisplayName,
                context.RequestAborted).ConfigureAwait(false);
            if (!authentication.Succeeded)
            {
                // The client gets a typed error before the close: "proRequired" when
                // authentication reported 403, otherwise "unauthorized". It is sent without a
                // token so an aborting request does not skip it.
                await socket.SendAsync(
                    CollaborationProtocolJson.Serialize(new ServerErrorMessage
                    {
                        Code = authentication.StatusCode == StatusCodes.Status403Forbidden ? "proRequired" : "unauthorized",
                        Message = authentication.Error!,
                    }),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    CancellationToken.None).ConfigureAwait(false);
                await CloseAsync(socket, WebSocketCloseStatus.PolicyViolation, authentication.Error!).ConfigureAwait(false);
                return;
            }

            // The room is fetched only after authentication succeeds, so rejected connections
            // never cause a room to be created.
            var room = await rooms.GetAsync(boardId, context.RequestAborted).ConfigureAwait(false);
            var authorization = authentication.Authorization
                ?? throw new InvalidOperationException("Successful collaboration authentication did not return authorization.");
            client = await room.JoinAsync(
                socket,
                hello,
                authorization,
                context.RequestAborted).ConfigureAwait(false);
            // Enter follows a successful join, and the entered flag ensures the finally block
            // calls Exit only when Enter ran.
            idle.Enter();
            entered = true;

            // Each iteration reads one complete message. Its type is parsed first, and
            // DeserializeExpected then parses the same bytes again into the typed message.
            while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
            {
                var messageBytes = await ReceiveTextAsync(
                    socket,
                    options.MaximumWebSocketMessageBytes,
                    context.RequestAborted).ConfigureAwait(false);
                var type = ReadType(messageBytes);
                switch (type)
                {
                    case "submitOperation":
                        var submit = DeserializeExpected<ClientSubmitOperationMessage>(messageBytes, type);
                        // The payload is replaced by its own Clone() before the message is handed
                        // to the room.
                        submit.Payload = submit.Payload.Clone();
                        await room.SubmitAsync(client, submit, context.RequestAborted).ConfigureAwait(false);
                        break;
                    case "submitOperationStart":
                        await room.BeginChunkedOperationAsync(
                            client,
                            DeserializeExpected<ClientSubmitOperationStartMessage>(messageBytes, type),
                            context.RequestAborted).ConfigureAwait(false);
                        break;
                    case "submitOperationChunk":
                        await room.AppendChunkedOperationAsync(
                            client,
                            DeserializeExpected<ClientSubmitOperationChunkMessage>(messageBytes, type),
                            context.RequestAborted).ConfigureAwait(false);
                        break;
                    case "submitOperationCommit":
                        await room.CommitChunkedOperationAsync(
                            client,
                            DeserializeExpected<ClientSubmitOperationCommitMessage>(messageBytes, type),
                            context.RequestAborted).ConfigureAwait(false);
                        break;
                    case "presence":
                        var presence = DeserializeExpected<ClientPresenceMessage>(messageBytes, type);
                        await room.PublishPresenceAsync(client, presence, context.RequestAborted).ConfigureAwait(false);
                        break;
                    // An unknown type is answered with an error message but keeps the connection
                    // open for further messages.
                    default:
                        await client.SendAsync(new ServerErrorMessage
                        {
                            Code = "unsupportedMessage",
                            Message = $"Client message type '{type}' is not supported.",
                        }, context.RequestAborted).ConfigureAwait(false);
                        break;
                }
            }
        }
        catch (RemoteClosedException)
        {
            // Reached when the client sends a Close frame; the server answers with a normal
            // closure.
            await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "Goodbye").ConfigureAwait(false);
        }
        catch (MessageTooLargeException)
        {
            await CloseAsync(socket, WebSocketCloseStatus.MessageTooBig, "Message exceeds server limit").ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // Closes with PolicyViolation. The empty catches around this one end quietly when the
            // request was aborted, or on socket errors after the client's authorization became
            // inactive.
            await CloseAsync(
                socket,
                WebSocketCloseStatus.PolicyViolation,
                "Authorization is no longer active").ConfigureAwait(false);
        }
        catch (WebSocketException) when (client is not null && !client.IsAuthorizationActive)
        {
        }
        catch (JsonException exception)
        {
            // Malformed JSON, a missing or wrong type, an empty body or a non-text frame all end
            // here.
            logger.LogDebug(exception, "Rejected invalid collaboration JSON for board {BoardId}.", boardId);
            await CloseAsync(socket, WebSocketCloseStatus.InvalidPayloadData, "Invalid JSON message").ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Catches everything not handled above, including hello timeouts and failed room
            // creation.
            logger.LogWarning(exception, "Collaboration connection failed for board {BoardId}.", boardId);
            await CloseAsync(socket, WebSocketCloseStatus.InternalServerError, "Connection failed").ConfigureAwait(false);
        }
        finally
        {
            // The room is fetched again with no token because RequestAborted may already be
            // canceled here. Any failure while leaving is swallowed so cleanup cannot throw out of
            // the handler.
            if (client is not null)
            {
                try
                {
                    var cleanupRoom = await rooms.GetAsync(boardId, CancellationToken.None).ConfigureAwait(false);
                    await cleanupRoom.LeaveAsync(client).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            if (entered)
            {
                idle.Exit();
            }
        }
    }

    /// <summary>
    /// Requires the message's own type field to equal the expected one; a mismatch or a null
    /// deserialization raises JsonException, which closes with InvalidPayloadData.
    /// </summary>
    private static T DeserializeExpected<T>(byte[] bytes, string expectedType)
        where T : class
    {
        var type = ReadType(bytes);
        if (!string.Equals(type, expectedType, StringComparison.Ordinal))
        {
            throw new JsonException($"Expected message type '{expectedType}'.");
        }

        return CollaborationProtocolJson.Deserialize<T>(bytes)
            ?? throw new JsonException("The message body was empty.");
    }

    /// <summary>
    /// The root must contain a string "type" property. A root that is not an object makes
    /// TryGetProperty throw InvalidOperationException, which ConnectAsync handles in its general
    /// catch.
    /// </summary>
    private static string ReadType(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        if (!document.RootElement.TryGetProperty("type", out var typeElement) ||
            typeElement.ValueKind != JsonValueKind.String)
        {
            throw new JsonException("A string message type is required.");
        }

        return typeElement.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Collects fragments through a 16 KiB buffer until EndOfMessage. The size check runs before
    /// each write, so an over-limit message throws before it is stored. With a limit of 65536, four
    /// full 16384-byte fragments reach exactly 65536; a fifth fragment with any bytes then throws
    /// MessageTooLargeException.
    /// </summary>
    private static async Task<byte[]> ReceiveTextAsync(
        WebSocket socket,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // Initial capacity is the smaller of the limit and 16 KiB, so small limits do not
        // over-allocate.
        using var message = new MemoryStream(Math.Min(maximumBytes, 16 * 1024));
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A Close frame at any fragment ends the read; binary frames are rejected as invalid
            // JSON input.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new RemoteClosedException();
            }
            if (result.MessageType != WebSocketMessageType.Text)
            {
                throw new JsonException("Only UTF-8 JSON text messages are supported.");
            }
            if (message.Length + result.Count > maximumBytes)
            {
                throw new MessageTooLargeException();
            }
            await message.WriteAsync(buffer.AsMemory(0, result.Count), cancellationToken).ConfigureAwait(false);
        }
        while (!result.EndOfMessage);

        return message.ToArray();
    }

    private static async Task CloseAsync(
        WebSocket socket,
        WebSocketCloseStatus status,
        string description)
    {
        // Closing is attempted only while the socket is Open or has received the peer's Close; in
        // any other state this returns without doing anything.
        if (socket.State is not WebSocketState.Open and not WebSocketState.CloseReceived)
        {
            return;
        }

        // The close handshake gets two seconds, and any exception is swallowed so closing never
        // replaces the error that led here.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await socket.CloseAsync(
                status,
                description[..Math.Min(100, description.Length)],
                timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
