/*
 * Implements the client side of a collaborative board connection. It opens a WebSocket, sends a
 * hello, and then runs a receive loop that joins frames into JSON messages and raises one event
 * per server message type. It also reads, writes and probes content-addressed blobs over HTTP,
 * using the credentials in the last hello that was sent. Connect, disconnect, option swaps,
 * receive-loop completion and disposal are serialized by one semaphore, each socket write by a
 * second, and each outgoing operation (including a whole chunked one) by a third. Payloads too
 * large for one message travel as a start, numbered chunks and an end (or commit), encoded with
 * the transfer encoding the server chose in its welcome. ConnectAsync must succeed once before
 * blob calls or the parameterless ReconnectAsync can work.
 */
namespace InRef.Collaboration.Infrastructure;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using InRef.Collaboration.Protocol;

/// <summary>
/// Holds at most one live socket at a time, in _socket, and never reuses it after cleanup. The same
/// instance can connect again after a disconnect, but not after disposal.
/// </summary>
public sealed class CollaborationClientTransport
    : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The three header names below carry the invite token, pro claim and client instance id from
    /// the stored hello on every blob request.
    /// </summary>
    private const string InviteHeader = "X-InRef-Invite-Token";
    private const string ProClaimHeader = "X-InRef-Pro-Claim";
    private const string ClientIdHeader = "X-InRef-Client-Id";

    /// <summary>
    /// Not readonly because the ReconnectAsync overload that takes options replaces it under
    /// _lifecycleGate, between its disconnect and its connect.
    /// </summary>
    private CollaborationClientTransportOptions _options;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself; DisposeAsync disposes the
    /// client only in that case.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Guards _socket, _connectionCancellation, _receiveLoop and _expectedCloseSocket. It is held
    /// by ConnectAsync, each phase of DisconnectAsync, the options swap, CompleteReceiveLoopAsync
    /// and DisposeAsync.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// ClientWebSocket permits only one send in flight at a time, and every outgoing frame goes
    /// through SendJsonOnSocketAsync, which holds this gate around SendAsync.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// A plain lock guards only _state, so State can be read and ChangeState run from any thread
    /// without awaiting.
    /// </summary>
    private readonly object _stateGate = new();

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _connectionCancellation;
    private Task? _receiveLoop;
    /// <summary>
    /// DisconnectAsync sets this to the socket whose close the client itself started.
    /// CompleteReceiveLoopAsync compares it by reference to report whether the close was expected.
    /// </summary>
    private ClientWebSocket? _expectedCloseSocket;
    /// <summary>
    /// Holds a copy of the most recent hello that was sent successfully. It is used by the
    /// parameterless ReconnectAsync, by blob requests for credentials, and by HandleWelcome to
    /// check the offered encodings. Disconnect does not clear it.
    /// </summary>
    private ClientHelloMessage? _lastHello;
    /// <summary>
    /// Written by the receive loop when the welcome arrives and read by callers sending operations,
    /// so it is accessed through Volatile. It is false from each connect until that connection's
    /// welcome.
    /// </summary>
    private bool _transferEncodingNegotiated;
    /// <summary>
    /// Reset to "br" on each connect. It is only consulted once _transferEncodingNegotiated is
    /// true.
    /// </summary>
    private string _selectedTransferEncoding = "br";
    private CollaborationTransportState _state;
    private bool _disposed;
    /// <summary>
    /// At most one incoming transfer of each kind exists. Both fields are set and cleared by the
    /// dispatch handlers on the receive loop and reset by CleanupConnection.
    /// </summary>
    private IncomingSnapshotTransfer? _incomingSnapshotTransfer;
    private IncomingOperationTransfer? _incomingOperationTransfer;
    /// <summary>
    /// Held for a whole start/chunk/commit sequence so the frames of two large operations never
    /// interleave. Small operations also take it, which keeps operations in submission order.
    /// </summary>
    private readonly SemaphoreSlim _operationTransferSendGate = new(1, 1);
    /// <summary>
    /// Measured from the moment a transfer start is accepted. It is checked only when a chunk or
    /// the end for that transfer is handled.
    /// </summary>
    private static readonly TimeSpan IncomingTransferTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Validates the options eagerly so bad configuration fails at construction. A client created
    /// here has an infinite timeout, so long blob streams are bounded only by cancellation tokens.
    /// A supplied client keeps its own settings and is never disposed here.
    /// </summary>
    public CollaborationClientTransport(
        CollaborationClientTransportOptions options,
        HttpClient? httpClient = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _options.Validate();
        if (httpClient is null)
        {
            _httpClient = new HttpClient
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
            _ownsHttpClient = true;
        }
        else
        {
            _httpClient = httpClient;
        }
    }

    /// <summary>
    /// Read under _stateGate so callers on any thread see the latest value written by ChangeState.
    /// </summary>
    public CollaborationTransportState State
    {
        get
        {
            lock (_stateGate)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// False in Connecting, Closing, Disconnected and Disposed as well as before the first connect.
    /// </summary>
    public bool IsConnected => State == CollaborationTransportState.Connected;

    /// <summary>
    /// Events are raised synchronously on the thread that causes them, mostly the receive loop. A
    /// handler that throws is reported through TransportError, and the remaining handlers still
    /// run.
    /// </summary>
    public event Action<CollaborationTransportStateChanged>? StateChanged;
    public event Action<ServerWelcomeMessage>? WelcomeReceived;
    /// <summary>
    /// Raised both for inline "snapshot" messages and for snapshots reassembled from a chunked
    /// transfer. The reassembled ones carry IsFinal false.
    /// </summary>
    public event Action<ServerSnapshotMessage>? SnapshotReceived;
    public event Action<ServerOperationsMessage>? OperationsReceived;
    /// <summary>
    /// Raised both for single "operation" messages, with the inner operation unwrapped, and for
    /// operations reassembled from chunks.
    /// </summary>
    public event Action<AcceptedBoardOperation>? OperationReceived;
    public event Action<ServerOperationAckMessage>? OperationAcknowledged;
    public event Action<ServerOperationRejectMessage>? OperationRejected;
    public event Action<ServerPresenceMessage>? PresenceReceived;
    public event Action<ParticipantChangedMessage>? ParticipantJoined;
    public event Action<ParticipantChangedMessage>? ParticipantLeft;
    public event Action<ServerErrorMessage>? ServerErrorReceived;
    public event Action<CollaborationTransportError>? TransportError;
    public event Action<CollaborationConnectionClosed>? ConnectionClosed;

    /// <summary>
    /// Validation and copying happen before the gate is taken, so bad input fails fast and later
    /// changes to the caller's object cannot alter the stored hello. The hello is sent before the
    /// socket is stored, and the receive loop starts only after the state becomes Connected.
    /// </summary>
    public async Task ConnectAsync(
        ClientHelloMessage hello,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hello);
        ValidateHello(hello);
        // The copy forces Type to "hello" and takes its own list of transfer encodings.
        ClientHelloMessage helloCopy = CloneHello(hello);

        await _lifecycleGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // A second connect is refused until DisconnectAsync or the end of the receive loop
            // clears _socket. This includes a connection that dropped while its loop was still
            // finishing.
            if (_socket is not null)
            {
                throw new InvalidOperationException(
                    "The collaboration transport already has an active connection.");
            }

            // State is Connecting during the handshake, so SendJsonAsync refuses callers until the
            // hello has gone out.
            ChangeState(CollaborationTransportState.Connecting);
            var socket = new ClientWebSocket();
            var connectionCancellation = new CancellationTokenSource();
            try
            {
                // The keep-alive interval is set before the ConfigureWebSocket callback runs, so
                // the callback can override it along with any other socket option.
                socket.Options.KeepAliveInterval = _options.KeepAliveInterval;
                _options.ConfigureWebSocket?.Invoke(socket.Options);

                await socket.ConnectAsync(
                        BuildWebSocketUri(helloCopy.BoardId),
                        cancellationToken)
                    .ConfigureAwait(false);
                // The hello goes directly onto the new socket, bypassing SendJsonAsync, whose
                // Connected check would refuse it while the state is still Connecting.
                await SendJsonOnSocketAsync(socket, helloCopy, cancellationToken)
                    .ConfigureAwait(false);

                // The fields are published only after the handshake and the hello succeed, so a
                // failed attempt leaves _lastHello and the other fields as they were.
                _socket = socket;
                _connectionCancellation = connectionCancellation;
                _lastHello = helloCopy;
                // Encoding negotiation starts over for each connection. The welcome on this
                // connection's receive loop sets both values again.
                _selectedTransferEncoding = "br";
                Volatile.Write(ref _transferEncodingNegotiated, false);
                _expectedCloseSocket = null;
                ChangeState(CollaborationTransportState.Connected);
                // The loop task is kept rather than awaited, so DisconnectAsync can wait for it to
                // finish and report the close.
                _receiveLoop = ReceiveLoopAsync(socket, connectionCancellation.Token);
            }
            catch (Exception exception)
            {
                // Everything this attempt created is torn down, the state returns to Disconnected
                // and a non-fatal connectFailed error is published. The original exception then
                // reaches the caller.
                connectionCancellation.Cancel();
                connectionCancellation.Dispose();
                socket.Dispose();
                ChangeState(CollaborationTransportState.Disconnected);
                PublishTransportError(new CollaborationTransportError(
                    "connectFailed",
                    "The collaboration connection could not be established.",
                    exception,
                    IsFatal: false));
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Replays a copy of the stored hello, taken before the disconnect, including its original
    /// LastRevision. Nothing in this class advances that revision.
    /// </summary>
    public async Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_lastHello is null)
        {
            throw new InvalidOperationException(
                "No previous collaboration connection is available to reconnect.");
        }

        ClientHelloMessage hello = CloneHello(_lastHello);
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        await ConnectAsync(hello, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets the caller reconnect with a different hello, for example a newer LastRevision or
    /// another token.
    /// </summary>
    public async Task ReconnectAsync(
        ClientHelloMessage hello,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hello);
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        await ConnectAsync(hello, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The new options are validated before the current connection is torn down, so invalid options
    /// leave it untouched. They replace _options under the gate, so the following ConnectAsync uses
    /// their URIs, keep-alive and limits.
    /// </summary>
    public async Task ReconnectAsync(
        ClientHelloMessage hello,
        CollaborationClientTransportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hello);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        await DisconnectAsync(cancellationToken).ConfigureAwait(false);

        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            _options = options;
        }
        finally
        {
            _lifecycleGate.Release();
        }

        await ConnectAsync(hello, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works in three phases. Under the gate it captures the socket and loop, marks the close as
    /// expected and enters Closing. Outside the gate it sends the close and waits for the loop,
    /// which must itself take the gate in CompleteReceiveLoopAsync. Finally it retakes the gate to
    /// clean up. It returns at once when the transport is disposed and only sets Disconnected when
    /// there is no socket.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        ClientWebSocket? closingSocket;
        Task? receiveLoop;
        CancellationTokenSource? connectionCancellation;

        await _lifecycleGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            closingSocket = _socket;
            if (closingSocket is null)
            {
                ChangeState(CollaborationTransportState.Disconnected);
                return;
            }

            receiveLoop = _receiveLoop;
            // Marks this exact socket so that the loop's completion reports ExpectedClose as true.
            _expectedCloseSocket = _socket;
            // The receive loop keeps reading so it can take the server's reply to the close
            // handshake driven below.
            connectionCancellation = _connectionCancellation;
            ChangeState(CollaborationTransportState.Closing);
        }
        finally
        {
            _lifecycleGate.Release();
        }

        // One linked source bounds both the close send and the wait for the receive loop, so a
        // single CloseTimeout budget covers the two steps together.
        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_options.CloseTimeout);
        try
        {
            // A close frame can only be sent from Open or CloseReceived. In CloseReceived the
            // server has already closed, and this send completes the handshake.
            if (closingSocket.State == WebSocketState.Open ||
                closingSocket.State == WebSocketState.CloseReceived)
            {
                await closingSocket.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "Client disconnecting.",
                        timeout.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout, not the caller's token, cancelled the send. Aborting
            // ends any pending receive so the loop can finish.
            closingSocket.Abort();
        }
        catch (WebSocketException)
        {
            // The socket is already faulted, so it is aborted and the loop's pending receive fails
            // instead of waiting.
            closingSocket.Abort();
        }

        try
        {
            if (receiveLoop is not null)
            {
                // WaitAsync bounds only this wait; it does not stop the loop itself.
                await receiveLoop.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The loop did not finish within the budget, so its token is cancelled and the socket
            // aborted to force it out. If the caller cancelled, the exception propagates instead.
            connectionCancellation?.Cancel();
            closingSocket.Abort();
        }
        finally
        {
            // Cleanup compares sockets by reference. It does nothing when the loop's completion
            // already cleaned up this socket, and it leaves untouched any newer connection made in
            // the meantime.
            await _lifecycleGate.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                CleanupConnection(closingSocket);
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }
    }

    /// <summary>
    /// Rebuilds the message so Type is always "submitOperation" whatever the caller set. Payload is
    /// the caller's JsonElement itself, so its JsonDocument must stay alive until the returned task
    /// completes.
    /// </summary>
    public Task SendOperationAsync(
        ClientSubmitOperationMessage operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        var message = new ClientSubmitOperationMessage
        {
            Type = "submitOperation",
            OperationId = operation.OperationId,
            BaseRevision = operation.BaseRevision,
            EntityKind = operation.EntityKind,
            EntityId = operation.EntityId,
            Action = operation.Action,
            ExpectedEntityVersion = operation.ExpectedEntityVersion,
            Payload = operation.Payload,
        };
        return SendOperationCoreAsync(message, cancellationToken);
    }

    /// <summary>
    /// Rebuilds the message with Type "presence". It skips the operation gate, so presence frames
    /// can go out between the chunks of a large operation.
    /// </summary>
    public Task SendPresenceAsync(
        ClientPresenceMessage presence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(presence);
        var message = new ClientPresenceMessage
        {
            Type = "presence",
            Sequence = presence.Sequence,
            HasCursor = presence.HasCursor,
            CursorWorldX = presence.CursorWorldX,
            CursorWorldY = presence.CursorWorldY,
            CameraCenterX = presence.CameraCenterX,
            CameraCenterY = presence.CameraCenterY,
            Zoom = presence.Zoom,
        };
        return SendJsonAsync(message, cancellationToken);
    }

    /// <summary>
    /// A 404 yields Exists false instead of an exception, while any other non-success status throws
    /// from EnsureSuccessStatusCode. Length is null when the server sends no Content-Length.
    /// </summary>
    public async Task<CollaborationBlobHeadResult> HeadBlobAsync(
        string sha256,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = CreateBlobRequest(HttpMethod.Head, sha256);
        using HttpResponseMessage response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new CollaborationBlobHeadResult(
                Exists: false,
                Length: null,
                ContentType: null,
                EntityTag: null);
        }

        // Only a success status reaches the line below, so Exists is true there.
        response.EnsureSuccessStatusCode();
        return new CollaborationBlobHeadResult(
            Exists: true,
            response.Content.Headers.ContentLength,
            response.Content.Headers.ContentType?.MediaType,
            response.Headers.ETag);
    }

    /// <summary>
    /// Streams the source instead of buffering it. For a seekable source with no explicit length,
    /// the length is the remaining bytes: Length 1000 at Position 200 gives 800. A non-seekable
    /// source with no length passes null to the content.
    /// </summary>
    public async Task<CollaborationBlobPutResult> PutBlobAsync(
        string sha256,
        Stream source,
        long? contentLength = null,
        string? contentType = null,
        bool leaveOpen = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead)
        {
            throw new ArgumentException(
                "The blob source stream must be readable.",
                nameof(source));
        }
        // The pattern matches only a non-null negative value, so null passes through.
        if (contentLength is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contentLength));
        }
        if (contentLength is null && source.CanSeek)
        {
            contentLength = source.Length - source.Position;
        }

        using HttpRequestMessage request = CreateBlobRequest(HttpMethod.Put, sha256);
        request.Content = new CollaborationStreamingHttpContent(
            source,
            contentLength,
            leaveOpen,
            _options.BlobCopyBufferBytes);
        // A null or whitespace content type leaves the header unset. Otherwise
        // MediaTypeHeaderValue.Parse throws on a malformed value before anything is sent.
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            request.Content.Headers.ContentType =
                System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
        }

        using HttpResponseMessage response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        // Created is true only for a 201 response. Other success codes such as 200 or 204 report
        // false.
        response.EnsureSuccessStatusCode();
        return new CollaborationBlobPutResult(
            response.StatusCode,
            response.StatusCode == HttpStatusCode.Created,
            response.Headers.ETag);
    }

    /// <summary>
    /// The body is not buffered because only headers are awaited. On success the response and its
    /// stream pass to the returned handle, which must be disposed. On any failure, including a 404
    /// turned into FileNotFoundException, the response is disposed here. The request is disposed on
    /// every path.
    /// </summary>
    public async Task<CollaborationBlobReadHandle> OpenBlobReadAsync(
        string sha256,
        CancellationToken cancellationToken = default)
    {
        HttpRequestMessage? request = CreateBlobRequest(HttpMethod.Get, sha256);
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new FileNotFoundException(
                    $"Collaboration blob '{NormalizeHash(sha256)}' was not found.");
            }

            response.EnsureSuccessStatusCode();
            Stream content = await response.Content
                .ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new CollaborationBlobReadHandle(response, content);
        }
        catch
        {
            response?.Dispose();
            throw;
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Missing blobs surface as FileNotFoundException from OpenBlobReadAsync. The handle is
    /// disposed after the copy, and the destination is neither flushed nor closed here.
    /// </summary>
    public async Task CopyBlobToAsync(
        string sha256,
        Stream destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
        {
            throw new ArgumentException(
                "The blob destination stream must be writable.",
                nameof(destination));
        }

        // await using disposes the response whether or not the copy succeeds.
        await using CollaborationBlobReadHandle blob = await OpenBlobReadAsync(
                sha256,
                cancellationToken)
            .ConfigureAwait(false);
        await blob.Content.CopyToAsync(
                destination,
                _options.BlobCopyBufferBytes,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous teardown finishes.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// First attempts a graceful disconnect, ignoring its errors. Then, under the gate, it marks
    /// the transport disposed and aborts any socket still attached. Only after the gate is released
    /// are the owned HttpClient and the semaphores disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            await DisconnectAsync().ConfigureAwait(false);
        }
        catch
        {
            // Disposal remains best-effort and idempotent.
        }

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the gate so that, when several callers get past the first check,
            // only one performs the final teardown.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // A socket still attached after the graceful attempt is cancelled and aborted rather
            // than closed with a handshake.
            if (_socket is not null)
            {
                _connectionCancellation?.Cancel();
                _socket.Abort();
                CleanupConnection(_socket);
            }
            // Set last, so the loop's completion, which skips Disconnected once _disposed is true,
            // leaves the state at Disposed.
            ChangeState(CollaborationTransportState.Disposed);
        }
        finally
        {
            _lifecycleGate.Release();
        }

        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
        _operationTransferSendGate.Dispose();

        _sendGate.Dispose();
        _lifecycleGate.Dispose();
    }

    /// <summary>
    /// Every caller-driven send goes through here. Failures other than cancellation are published
    /// as non-fatal sendFailed errors and then rethrown, including the size-limit error from the
    /// method below.
    /// </summary>
    private async Task SendJsonAsync<T>(
        T message,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ClientWebSocket? socket = _socket;
        // A socket that is still Connecting or already Closing is refused, so messages are
        // never sent before the hello or during a close.
        if (socket is null || State != CollaborationTransportState.Connected)
        {
            throw new InvalidOperationException(
                "The collaboration transport is not connected.");
        }

        try
        {
            await SendJsonOnSocketAsync(socket, message, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            PublishTransportError(new CollaborationTransportError(
                "sendFailed",
                "A collaboration message could not be sent.",
                exception,
                IsFatal: false));
            throw;
        }
    }

    /// <summary>
    /// Serializes first and enforces the size limit before waiting on the gate, so an oversized
    /// message fails without queuing. Each message is sent as one complete text frame.
    /// </summary>
    private async Task SendJsonOnSocketAsync<T>(
        ClientWebSocket socket,
        T message,
        CancellationToken cancellationToken)
    {
        byte[] payload = CollaborationProtocolJson.Serialize(message);
        if (payload.Length > _options.MaximumWebSocketMessageBytes)
        {
            throw new InvalidDataException(
                $"The collaboration message is {payload.Length} bytes; the configured limit is {_options.MaximumWebSocketMessageBytes} bytes.");
        }

        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate because the socket may have started closing while this call
            // was waiting for an earlier send.
            if (socket.State != WebSocketState.Open)
            {
                throw new WebSocketException(
                    "The collaboration WebSocket is not open.");
            }

            await socket.SendAsync(
                    new ArraySegment<byte>(payload),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Assembles the frames of each message into one buffer and dispatches complete messages one at
    /// a time on this loop, so handlers run in arrival order and a slow handler delays further
    /// reads. It ends on a close frame, a requested cancellation, a protocol or JSON error, or any
    /// other failure. In every case the finally block returns the buffer and runs
    /// CompleteReceiveLoopAsync.
    /// </summary>
    private async Task ReceiveLoopAsync(
        ClientWebSocket socket,
        CancellationToken cancellationToken)
    {
        WebSocketCloseStatus? closeStatus = null;
        string? closeDescription = null;
        // ArrayPool may hand back a larger array than requested, which is why each receive is
        // sliced to exactly ReceiveBufferBytes.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(_options.ReceiveBufferBytes);
        try
        {
            // The initial capacity is the smaller of the two limits. The writer grows as needed
            // and is reused for every message through Clear.
            var message = new ArrayBufferWriter<byte>(
                Math.Min(_options.ReceiveBufferBytes, _options.MaximumWebSocketMessageBytes));
            while (!cancellationToken.IsCancellationRequested)
            {
                message.Clear();
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(
                            buffer.AsMemory(0, _options.ReceiveBufferBytes),
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A close frame ends the loop normally. The server's status and description
                    // are kept for ConnectionClosed, and the close is echoed when the server
                    // started it.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        closeStatus = socket.CloseStatus;
                        closeDescription = socket.CloseStatusDescription;
                        await AcknowledgeRemoteCloseAsync(
                                socket,
                                closeStatus,
                                closeDescription)
                            .ConfigureAwait(false);
                        return;
                    }

                    // Binary frames are rejected with InvalidMessageType, which closes the
                    // connection.
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        throw new ProtocolFrameException(
                            "Only UTF-8 JSON text messages are supported.",
                            WebSocketCloseStatus.InvalidMessageType);
                    }
                    // The limit is checked before copying. With a 65536-byte limit, 60000 bytes
                    // already written and an 8192-byte frame, 68192 exceeds the limit and the
                    // message is refused with MessageTooBig.
                    if (message.WrittenCount + result.Count >
                        _options.MaximumWebSocketMessageBytes)
                    {
                        throw new ProtocolFrameException(
                            "The server message exceeds the configured transport limit.",
                            WebSocketCloseStatus.MessageTooBig);
                    }

                    // GetSpan(count) guarantees at least count writable bytes, and Advance then
                    // commits exactly the bytes copied.
                    buffer.AsSpan(0, result.Count)
                        .CopyTo(message.GetSpan(result.Count));
                    message.Advance(result.Count);
                }
                while (!result.EndOfMessage);

                // Runs synchronously before the next Clear, so WrittenMemory stays valid
                // throughout. Publish catches subscriber exceptions, so the exceptions caught
                // below come from parsing and validation rather than from handlers.
                DispatchServerMessage(message.WrittenMemory);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // A requested disconnect owns the close handshake.
        }
        catch (ProtocolFrameException exception)
        {
            // Protocol and transfer validation errors are fatal. The error is published and the
            // client starts the close with the status carried by the exception.
            closeStatus = exception.CloseStatus;
            closeDescription = exception.Message;
            PublishTransportError(new CollaborationTransportError(
                "protocolError",
                exception.Message,
                exception,
                IsFatal: true));
            await TryCloseForProtocolErrorAsync(
                    socket,
                    exception.CloseStatus,
                    exception.Message)
                .ConfigureAwait(false);
            return;
        }
        catch (JsonException exception)
        {
            // Covers unparsable JSON, a missing or non-string type, and null bodies, all closed
            // with InvalidPayloadData.
            closeStatus = WebSocketCloseStatus.InvalidPayloadData;
            closeDescription = "The server sent invalid collaboration JSON.";
            PublishTransportError(new CollaborationTransportError(
                "invalidJson",
                closeDescription,
                exception,
                IsFatal: true));
            await TryCloseForProtocolErrorAsync(
                    socket,
                    closeStatus.Value,
                    closeDescription)
                .ConfigureAwait(false);
            return;
        }
        catch (Exception exception)
        {
            // Covers failures such as WebSocketException when the connection drops, and
            // cancellation that was not requested. closeStatus stays null because no close frame
            // was exchanged.
            closeDescription = exception.Message;
            PublishTransportError(new CollaborationTransportError(
                "receiveFailed",
                "The collaboration receive loop stopped unexpectedly.",
                exception,
                IsFatal: false));
        }
        finally
        {
            // The buffer is returned before awaiting completion. CompleteReceiveLoopAsync runs on
            // every exit path, including a requested disconnect.
            ArrayPool<byte>.Shared.Return(buffer);
            await CompleteReceiveLoopAsync(socket, closeStatus, closeDescription)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Parses once only to read the "type" string, then deserializes the whole payload again into
    /// the typed message. An unknown type is a protocol error that closes the connection.
    /// </summary>
    private void DispatchServerMessage(ReadOnlyMemory<byte> payload)
    {
        using var document = JsonDocument.Parse(payload);
        if (!document.RootElement.TryGetProperty("type", out JsonElement typeProperty) ||
            typeProperty.ValueKind != JsonValueKind.String)
        {
            throw new JsonException(
                "A string collaboration message type is required.");
        }

        string? type = typeProperty.GetString();
        switch (type)
        {
            case "welcome":
                HandleWelcome(DeserializeExpected<ServerWelcomeMessage>(payload.Span));
                break;
            case "snapshot":
                Publish(SnapshotReceived,
                    DeserializeExpected<ServerSnapshotMessage>(payload.Span));
                break;
            case "snapshotStart":
                HandleSnapshotTransferStart(
                    DeserializeExpected<ServerSnapshotStartMessage>(payload.Span));
                break;
            case "snapshotChunk":
                HandleSnapshotTransferChunk(
                    DeserializeExpected<ServerSnapshotChunkMessage>(payload.Span));
                break;
            case "snapshotEnd":
                HandleSnapshotTransferEnd(
                    DeserializeExpected<ServerSnapshotEndMessage>(payload.Span));
                break;
            case "operations":
                Publish(OperationsReceived,
                    DeserializeExpected<ServerOperationsMessage>(payload.Span));
                break;
            case "operation":
                // The "operation" wrapper is unwrapped so subscribers receive the same
                // AcceptedBoardOperation type as from a reassembled transfer.
                Publish(OperationReceived,
                    DeserializeExpected<ServerOperationMessage>(payload.Span).Operation);
                break;
            case "operationStart":
                HandleOperationTransferStart(
                    DeserializeExpected<ServerOperationStartMessage>(payload.Span));
                break;
            case "operationChunk":
                HandleOperationTransferChunk(
                    DeserializeExpected<ServerOperationChunkMessage>(payload.Span));
                break;
            case "operationEnd":
                HandleOperationTransferEnd(
                    DeserializeExpected<ServerOperationEndMessage>(payload.Span));
                break;
            case "operationAck":
                Publish(OperationAcknowledged,
                    DeserializeExpected<ServerOperationAckMessage>(payload.Span));
                break;
            case "operationReject":
                Publish(OperationRejected,
                    DeserializeExpected<ServerOperationRejectMessage>(payload.Span));
                break;
            case "presence":
                Publish(PresenceReceived,
                    DeserializeExpected<ServerPresenceMessage>(payload.Span));
                break;
            case "participantJoined":
                Publish(ParticipantJoined,
                    DeserializeExpected<ParticipantChangedMessage>(payload.Span));
                break;
            case "participantLeft":
                Publish(ParticipantLeft,
                    DeserializeExpected<ParticipantChangedMessage>(payload.Span));
                break;
            case "error":
                Publish(ServerErrorReceived,
                    DeserializeExpected<ServerErrorMessage>(payload.Span));
                break;
            default:
                throw new ProtocolFrameException(
                    $"Server message type '{type}' is not supported by protocol version 2.",
                    WebSocketCloseStatus.ProtocolError);
        }
    }

    /// <summary>
    /// A body that deserializes to null, such as the JSON literal null, becomes a JsonException and
    /// is reported as invalidJson.
    /// </summary>
    private static T DeserializeExpected<T>(ReadOnlySpan<byte> payload)
        where T : class
    {
        return CollaborationProtocolJson.Deserialize<T>(payload)
            ?? throw new JsonException(
                "The collaboration message body was empty.");
    }

    /// <summary>
    /// The role must be recognized, and the selected encoding must be supported by the client and,
    /// when the hello offered any encodings, be one of them. An empty or absent offer accepts any
    /// supported encoding.
    /// </summary>
    private void HandleWelcome(ServerWelcomeMessage message)
    {
        if (!CollaborationMemberRoles.IsSupported(message.Role))
        {
            throw new ProtocolFrameException(
                "The server returned an unsupported collaboration member role.",
                WebSocketCloseStatus.ProtocolError);
        }
        if (!CollaborationTransferEncodings.IsSupported(
                message.SelectedTransferEncoding))
        {
            throw new ProtocolFrameException(
                "The server selected an unsupported collaboration transfer encoding.",
                WebSocketCloseStatus.ProtocolError);
        }

        IReadOnlyList<string>? offered = _lastHello?.SupportedTransferEncodings;
        if (offered is { Count: > 0 } &&
            !offered.Contains(message.SelectedTransferEncoding, StringComparer.Ordinal))
        {
            throw new ProtocolFrameException(
                "The server selected a collaboration transfer encoding the client did not offer.",
                WebSocketCloseStatus.ProtocolError);
        }

        // The encoding is written before the flag. The volatile write's release ordering makes a
        // reader that sees the flag as true also see this encoding.
        _selectedTransferEncoding = message.SelectedTransferEncoding;
        Volatile.Write(ref _transferEncodingNegotiated, true);
        Publish(WelcomeReceived, message);
    }

    /// <summary>
    /// Waits with CancellationToken.None so cleanup always runs. The close counts as expected when
    /// DisconnectAsync marked this socket or the transport is disposed. After disposal the state is
    /// left at Disposed instead of moving to Disconnected.
    /// </summary>
    private async Task CompleteReceiveLoopAsync(
        ClientWebSocket socket,
        WebSocketCloseStatus? closeStatus,
        string? closeDescription)
    {
        bool expectedClose;
        await _lifecycleGate.WaitAsync(CancellationToken.None)
            .ConfigureAwait(false);
        try
        {
            expectedClose = ReferenceEquals(_expectedCloseSocket, socket) || _disposed;
            CleanupConnection(socket);
            if (!_disposed)
            {
                ChangeState(CollaborationTransportState.Disconnected);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }

        // Published after the gate is released, so a handler can call ConnectAsync or
        // ReconnectAsync without waiting on a gate this method still holds.
        Publish(ConnectionClosed, new CollaborationConnectionClosed(
            closeStatus,
            closeDescription,
            expectedClose));
    }

    /// <summary>
    /// Echoes a close only when the server started it, reusing its status (NormalClosure when none
    /// was given) and a trimmed description. Sending errors are ignored because the connection is
    /// ending anyway.
    /// </summary>
    private async Task AcknowledgeRemoteCloseAsync(
        ClientWebSocket socket,
        WebSocketCloseStatus? closeStatus,
        string? closeDescription)
    {
        if (socket.State != WebSocketState.CloseReceived)
        {
            return;
        }

        using var timeout = new CancellationTokenSource(_options.CloseTimeout);
        try
        {
            await socket.CloseOutputAsync(
                    closeStatus ?? WebSocketCloseStatus.NormalClosure,
                    TrimCloseDescription(closeDescription),
                    timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The peer initiated closure; failing to echo is not actionable.
        }
    }

    /// <summary>
    /// Starts the close handshake after a protocol error when the socket can still send, bounded by
    /// CloseTimeout.
    /// </summary>
    private async Task TryCloseForProtocolErrorAsync(
        ClientWebSocket socket,
        WebSocketCloseStatus status,
        string description)
    {
        if (socket.State != WebSocketState.Open &&
            socket.State != WebSocketState.CloseReceived)
        {
            return;
        }

        using var timeout = new CancellationTokenSource(_options.CloseTimeout);
        try
        {
            await socket.CloseOutputAsync(
                    status,
                    TrimCloseDescription(description),
                    timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The receive loop already has authoritative close diagnostics.
        }
    }

    /// <summary>
    /// Cuts the description to at most 100 UTF-16 characters: a 150-character message keeps its
    /// first 100. Null and empty values pass through unchanged.
    /// </summary>
    private static string? TrimCloseDescription(string? description)
    {
        if (string.IsNullOrEmpty(description))
        {
            return description;
        }

        return description[..Math.Min(description.Length, 100)];
    }
    /// <summary>
    /// Every caller holds _lifecycleGate. The reference check makes a second cleanup of the same
    /// socket harmless and stops a call for an older socket from tearing down a newer connection.
    /// State changes are left to the callers.
    /// </summary>
    private void CleanupConnection(ClientWebSocket socket)
    {
        if (!ReferenceEquals(_socket, socket))
        {
            return;
        }

        _connectionCancellation?.Cancel();
        _connectionCancellation?.Dispose();
        _connectionCancellation = null;
        _receiveLoop = null;
        _socket = null;
        _expectedCloseSocket = null;
        // Clearing the flag means chunked sends and incoming transfers are refused until the next
        // welcome.
        Volatile.Write(ref _transferEncodingNegotiated, false);
        ResetIncomingTransfers();
        socket.Dispose();
    }

    /// <summary>
    /// Assigning the same state again does nothing, so subscribers never see a transition from a
    /// state to itself. The event is raised after the lock is released, so handlers do not run
    /// while _stateGate is held.
    /// </summary>
    private void ChangeState(CollaborationTransportState next)
    {
        CollaborationTransportState previous;
        lock (_stateGate)
        {
            previous = _state;
            if (previous == next)
            {
                return;
            }

            _state = next;
        }

        Publish(StateChanged, new CollaborationTransportStateChanged(
            previous,
            next));
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(CollaborationClientTransport));
        }
    }

    /// <summary>
    /// Invokes handlers one by one so a failing subscriber does not stop the rest. Each failure
    /// becomes a non-fatal subscriberFailed error. The delegate was read when the call began, so
    /// subscriptions made during publishing apply from the next event.
    /// </summary>
    private void Publish<T>(Action<T>? handlers, T value)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Action<T> handler in handlers.GetInvocationList().Cast<Action<T>>())
        {
            try
            {
                handler(value);
            }
            catch (Exception exception)
            {
                PublishTransportError(new CollaborationTransportError(
                    "subscriberFailed",
                    "A collaboration transport event subscriber threw an exception.",
                    exception,
                    IsFatal: false));
            }
        }
    }

    /// <summary>
    /// Handler failures are swallowed here, since reporting them through this same event could
    /// recurse.
    /// </summary>
    private void PublishTransportError(CollaborationTransportError error)
    {
        Action<CollaborationTransportError>? handlers = TransportError;
        if (handlers is null)
        {
            return;
        }

        foreach (Action<CollaborationTransportError> handler
            in handlers.GetInvocationList().Cast<Action<CollaborationTransportError>>())
        {
            try
            {
                handler(error);
            }
            catch
            {
                // Error subscribers cannot bootstrap another recovery path.
            }
        }
    }

    /// <summary>
    /// Sends an operation that fits the message limit as one frame. A larger one is split: only its
    /// payload is encoded and chunked, while its metadata travels in the start message. The start,
    /// chunks 0 to n-1 and commit are sent in order while _operationTransferSendGate is held.
    /// </summary>
    private async Task SendOperationCoreAsync(
        ClientSubmitOperationMessage operation,
        CancellationToken cancellationToken)
    {
        await _operationTransferSendGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // The whole message is serialized once to measure it, using the same limit that
            // SendJsonOnSocketAsync enforces, and is serialized again when sent.
            if (CollaborationProtocolJson.Serialize(operation).Length <=
                _options.MaximumWebSocketMessageBytes)
            {
                await SendJsonAsync(operation, cancellationToken).ConfigureAwait(false);
                return;
            }

            // Chunked transport carries only JSON-object payloads, so delete operations and scalar
            // or array payloads that are too large are refused.
            if (operation.Action == "delete" ||
                operation.Payload.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    "Only object-payload collaboration operations can use chunked transport.");
            }
            // Refused until this connection's welcome has fixed the encoding that both sides will
            // use.
            if (!Volatile.Read(ref _transferEncodingNegotiated))
            {
                throw new InvalidOperationException(
                    "The server has not negotiated a collaboration transfer encoding yet.");
            }

            // The encoding is captured once so the start message and the codec are guaranteed to
            // use the same value.
            string encoding = _selectedTransferEncoding;
            byte[] payload = Encoding.UTF8.GetBytes(operation.Payload.GetRawText());
            // The encoded payload is capped at 16 * 1024 * 1024 = 16,777,216 bytes. The codec also
            // supplies the original length and SHA-256 sent in the start message.
            CollaborationEncodedPayload encoded = CollaborationTransferCodec.Encode(
                payload,
                16 * 1024 * 1024,
                encoding);
            // The chunk size is derived from the message limit so each chunk message stays within
            // it.
            int chunkBytes = CollaborationTransferCodec.GetChunkByteCount(
                _options.MaximumWebSocketMessageBytes);
            int chunkCount = CollaborationTransferCodec.GetChunkCount(
                encoded.Bytes.Length,
                chunkBytes);

            var start = new ClientSubmitOperationStartMessage
            {
                OperationId = operation.OperationId,
                BaseRevision = operation.BaseRevision,
                EntityKind = operation.EntityKind,
                EntityId = operation.EntityId,
                Action = operation.Action,
                ExpectedEntityVersion = operation.ExpectedEntityVersion,
                Encoding = encoding,
                PayloadLength = encoded.PayloadLength,
                EncodedLength = encoded.Bytes.Length,
                PayloadSha256 = encoded.PayloadSha256,
                ChunkCount = chunkCount,
            };
            await SendJsonAsync(start, cancellationToken).ConfigureAwait(false);

            for (int index = 0; index < chunkCount; index++)
            {
                var chunk = new ClientSubmitOperationChunkMessage
                {
                    OperationId = operation.OperationId,
                    Index = index,
                    Data = CollaborationTransferCodec.EncodeChunk(
                        encoded.Bytes,
                        index,
                        chunkBytes),
                };
                await SendJsonAsync(chunk, cancellationToken).ConfigureAwait(false);
            }

            await SendJsonAsync(new ClientSubmitOperationCommitMessage
            {
                OperationId = operation.OperationId,
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operationTransferSendGate.Release();
        }
    }

    /// <summary>
    /// Only one snapshot transfer may be active. The transfer id, the board id and a revision of at
    /// least 0, the negotiated encoding and the descriptor, with a 64 MiB (67,108,864-byte) payload
    /// cap, are all checked. Failures become InvalidPayloadData protocol errors that close the
    /// connection.
    /// </summary>
    private void HandleSnapshotTransferStart(ServerSnapshotStartMessage message)
    {
        try
        {
            if (_incomingSnapshotTransfer is not null)
            {
                throw new InvalidDataException(
                    "A snapshot transfer is already active.");
            }
            ValidateTransferIdentity(message.TransferId, nameof(message.TransferId));
            if (string.IsNullOrWhiteSpace(message.BoardId) || message.Revision < 0)
            {
                throw new InvalidDataException(
                    "The snapshot transfer identity is invalid.");
            }
            ValidateNegotiatedEncoding(message.Encoding);
            ValidateTransferDescriptor(
                message.Encoding,
                message.EncodedLength,
                message.PayloadLength,
                message.PayloadSha256,
                message.ChunkCount,
                64 * 1024 * 1024);

            _incomingSnapshotTransfer = new IncomingSnapshotTransfer(message);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException)
        {
            throw TransferProtocolException(exception);
        }
    }

    /// <summary>
    /// The chunk must carry the active transfer's id, and Append enforces order and length. After a
    /// failure the transfer stays in place, but the resulting close reaches CleanupConnection,
    /// which resets it.
    /// </summary>
    private void HandleSnapshotTransferChunk(ServerSnapshotChunkMessage message)
    {
        try
        {
            IncomingSnapshotTransfer incoming = _incomingSnapshotTransfer
                ?? throw new InvalidDataException(
                    "A snapshot chunk arrived without a transfer start.");
            if (!string.Equals(
                    message.TransferId,
                    incoming.Start.TransferId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The snapshot chunk belongs to another transfer.");
            }
            incoming.Append(message.Index, message.Data);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException
                or OverflowException)
        {
            throw TransferProtocolException(exception);
        }
    }

    /// <summary>
    /// The field is cleared before completion, so a failure while decoding cannot leave a
    /// half-finished transfer active. The using statement then releases its buffer.
    /// </summary>
    private void HandleSnapshotTransferEnd(ServerSnapshotEndMessage message)
    {
        try
        {
            IncomingSnapshotTransfer incoming = _incomingSnapshotTransfer
                ?? throw new InvalidDataException(
                    "A snapshot end arrived without a transfer start.");
            if (!string.Equals(
                    message.TransferId,
                    incoming.Start.TransferId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The snapshot end belongs to another transfer.");
            }

            _incomingSnapshotTransfer = null;
            using IncomingSnapshotTransfer completed = incoming;
            byte[] bytes = completed.Complete(64 * 1024 * 1024);
            BoardStateSnapshot snapshot = CollaborationTransferCodec
                .DeserializePayload<BoardStateSnapshot>(bytes);
            // The decoded snapshot must name the same board and revision as its start header, or
            // the transfer is rejected.
            if (!string.Equals(
                    snapshot.BoardId,
                    completed.Start.BoardId,
                    StringComparison.Ordinal) ||
                snapshot.Revision != completed.Start.Revision)
            {
                throw new InvalidDataException(
                    "The snapshot payload identity does not match its transfer header.");
            }

            Publish(SnapshotReceived, new ServerSnapshotMessage
            {
                Snapshot = snapshot,
                IsFinal = false,
            });
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException
                or JsonException or OverflowException)
        {
            // By this point the field is usually already null. It is still set only when the end
            // was rejected before detaching, for example when its id did not match, and in that
            // case the active transfer is dropped here.
            _incomingSnapshotTransfer?.Dispose();
            _incomingSnapshotTransfer = null;
            throw TransferProtocolException(exception);
        }
    }

    /// <summary>
    /// Unlike snapshots, accepted operations need a revision and entity version of at least 1, a
    /// recognized entity kind and action, and a 16 MiB payload cap.
    /// </summary>
    private void HandleOperationTransferStart(ServerOperationStartMessage message)
    {
        try
        {
            if (_incomingOperationTransfer is not null)
            {
                throw new InvalidDataException(
                    "An accepted-operation transfer is already active.");
            }
            ValidateTransferIdentity(message.OperationId, nameof(message.OperationId));
            if (message.Revision <= 0 ||
                message.EntityVersion <= 0 ||
                !CollaborationEntityKinds.IsSupported(message.EntityKind) ||
                !CollaborationOperationActions.IsSupported(message.Action))
            {
                throw new InvalidDataException(
                    "The accepted-operation transfer metadata is invalid.");
            }
            ValidateNegotiatedEncoding(message.Encoding);
            ValidateTransferDescriptor(
                message.Encoding,
                message.EncodedLength,
                message.PayloadLength,
                message.PayloadSha256,
                message.ChunkCount,
                16 * 1024 * 1024);
            _incomingOperationTransfer = new IncomingOperationTransfer(message);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException)
        {
            throw TransferProtocolException(exception);
        }
    }

    /// <summary>
    /// Same order, length and id rules as snapshot chunks, matched on OperationId.
    /// </summary>
    private void HandleOperationTransferChunk(ServerOperationChunkMessage message)
    {
        try
        {
            IncomingOperationTransfer incoming = _incomingOperationTransfer
                ?? throw new InvalidDataException(
                    "An operation chunk arrived without a transfer start.");
            if (!string.Equals(
                    message.OperationId,
                    incoming.Start.OperationId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The operation chunk belongs to another transfer.");
            }
            incoming.Append(message.Index, message.Data);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException
                or OverflowException)
        {
            throw TransferProtocolException(exception);
        }
    }

    /// <summary>
    /// The reassembled payload must be a JSON object. The metadata of the published operation comes
    /// from the start header and only Payload from the body.
    /// </summary>
    private void HandleOperationTransferEnd(ServerOperationEndMessage message)
    {
        try
        {
            IncomingOperationTransfer incoming = _incomingOperationTransfer
                ?? throw new InvalidDataException(
                    "An operation end arrived without a transfer start.");
            if (!string.Equals(
                    message.OperationId,
                    incoming.Start.OperationId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The operation end belongs to another transfer.");
            }

            _incomingOperationTransfer = null;
            using IncomingOperationTransfer completed = incoming;
            byte[] payload = completed.Complete(16 * 1024 * 1024);
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    "A transferred operation payload must be a JSON object.");
            }

            ServerOperationStartMessage header = completed.Start;
            // Clone detaches the payload element from the document, which is disposed when this
            // method returns.
            Publish(OperationReceived, new AcceptedBoardOperation
            {
                OperationId = header.OperationId,
                BoardId = header.BoardId,
                ActorParticipantId = header.ActorParticipantId,
                ActorUserId = header.ActorUserId,
                BaseRevision = header.BaseRevision,
                Revision = header.Revision,
                EntityKind = header.EntityKind,
                EntityId = header.EntityId,
                Action = header.Action,
                ExpectedEntityVersion = header.ExpectedEntityVersion,
                EntityVersion = header.EntityVersion,
                Payload = document.RootElement.Clone(),
                AcceptedAt = header.AcceptedAt,
            });
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException
                or JsonException or OverflowException)
        {
            // Still set only when the end was rejected before detaching, for example when its id
            // did not match.
            _incomingOperationTransfer?.Dispose();
            _incomingOperationTransfer = null;
            throw TransferProtocolException(exception);
        }
    }

    /// <summary>
    /// After the codec's own checks, the chunk count must be between 1 and 4096 and must not exceed
    /// the encoded length, so every chunk can hold at least one byte. An encoded length of 3 with 5
    /// chunks is rejected.
    /// </summary>
    private static void ValidateTransferDescriptor(
        string encoding,
        int encodedLength,
        int payloadLength,
        string payloadSha256,
        int chunkCount,
        int maximumPayloadBytes)
    {
        CollaborationTransferCodec.ValidateDescriptor(
            encoding,
            encodedLength,
            payloadLength,
            payloadSha256,
            maximumPayloadBytes);
        if (chunkCount <= 0 || chunkCount > 4096)
        {
            throw new InvalidDataException(
                "The collaboration transfer chunk count is outside the allowed range.");
        }
        if (chunkCount > encodedLength)
        {
            throw new InvalidDataException(
                "The collaboration transfer declares more chunks than encoded bytes.");
        }
    }

    /// <summary>
    /// Rejects any transfer before the welcome, and any transfer whose encoding differs from the
    /// selected one under ordinal comparison.
    /// </summary>
    private void ValidateNegotiatedEncoding(string encoding)
    {
        if (!Volatile.Read(ref _transferEncodingNegotiated) ||
            !string.Equals(encoding, _selectedTransferEncoding, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The collaboration transfer encoding does not match the negotiated encoding.");
        }
    }

    /// <summary>
    /// Allows 1 to 128 characters made of letters or digits (Unicode, unlike board ids) plus '-',
    /// '_', '.' and ':'. The ArgumentException is mapped to a protocol error by the transfer
    /// handlers.
    /// </summary>
    private static void ValidateTransferIdentity(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            value.Any(character =>
                !char.IsLetterOrDigit(character) &&
                character is not '-' and not '_' and not '.' and not ':'))
        {
            throw new ArgumentException(
                "The collaboration transfer id is invalid.",
                parameterName);
        }
    }

    /// <summary>
    /// Every transfer validation failure closes the connection with InvalidPayloadData and keeps
    /// the original message as the reason.
    /// </summary>
    private static ProtocolFrameException TransferProtocolException(Exception exception)
    {
        return new ProtocolFrameException(
            exception.Message,
            WebSocketCloseStatus.InvalidPayloadData);
    }

    /// <summary>
    /// Disposes the buffers of partial transfers so a reconnect starts with no incoming transfer
    /// active.
    /// </summary>
    private void ResetIncomingTransfers()
    {
        _incomingSnapshotTransfer?.Dispose();
        _incomingOperationTransfer?.Dispose();
        _incomingSnapshotTransfer = null;
        _incomingOperationTransfer = null;
    }

    /// <summary>
    /// Requires a hello stored by an earlier successful ConnectAsync, even if that connection has
    /// since ended. ConfigureBlobRequest runs first. The credential headers are then set afterward,
    /// replacing any the callback added, and a null token or claim is sent as an empty value. The
    /// request is disposed if any of this throws.
    /// </summary>
    private HttpRequestMessage CreateBlobRequest(
        HttpMethod method,
        string sha256)
    {
        ThrowIfDisposed();
        if (_lastHello is null)
        {
            throw new InvalidOperationException(
                "ConnectAsync must establish collaboration credentials before blob transfer.");
        }
        ClientHelloMessage hello = CloneHello(_lastHello);

        var request = new HttpRequestMessage(
            method,
            BuildBlobUri(hello.BoardId, sha256));
        try
        {
            _options.ConfigureBlobRequest?.Invoke(request);
            SetHeader(request, InviteHeader, hello.InviteToken);
            SetHeader(request, ProClaimHeader, hello.ProClaim);
            // The client id header is sent only when the id is not blank.
            if (!string.IsNullOrWhiteSpace(hello.ClientInstanceId))
            {
                SetHeader(request, ClientIdHeader, hello.ClientInstanceId);
            }
            return request;
        }
        catch
        {
            request.Dispose();
            throw;
        }
    }

    /// <summary>
    /// An explicit WebSocketUri is used as given, without adding the board id. Otherwise a base
    /// path "/api" becomes "/api/v1/boards/{escaped id}/connect", with scheme wss for https and ws
    /// for anything else.
    /// </summary>
    private Uri BuildWebSocketUri(string boardId)
    {
        if (_options.WebSocketUri is not null)
        {
            return _options.WebSocketUri;
        }

        Uri httpUri = new(
            EnsureTrailingSlash(_options.ServiceBaseUri),
            "v1/boards/" + Uri.EscapeDataString(boardId) + "/connect");
        var builder = new UriBuilder(httpUri)
        {
            Scheme = httpUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Port = httpUri.IsDefaultPort ? -1 : httpUri.Port,
        };
        return builder.Uri;
    }

    /// <summary>
    /// Uses BlobBaseUri when set, otherwise ServiceBaseUri plus "v1/boards/". It then appends
    /// "{escaped board id}/blobs/{lower-case hash}".
    /// </summary>
    private Uri BuildBlobUri(string boardId, string sha256)
    {
        return new Uri(
            EnsureTrailingSlash(_options.BlobBaseUri ?? new Uri(
                EnsureTrailingSlash(_options.ServiceBaseUri),
                "v1/boards/")),
            Uri.EscapeDataString(boardId) + "/blobs/" + NormalizeHash(sha256));
    }

    /// <summary>
    /// Relative resolution replaces the last path segment when the base has no trailing slash. A
    /// base "/api" with "v1" would give "/v1", while "/api/" gives "/api/v1".
    /// </summary>
    private static Uri EnsureTrailingSlash(Uri uri)
    {
        string value = uri.AbsoluteUri;
        return value.EndsWith("/", StringComparison.Ordinal)
            ? uri
            : new Uri(value + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Requires exactly 64 hex digits and lower-cases them, so digests written with "A" to "F" and
    /// with "a" to "f" map to the same blob URL.
    /// </summary>
    private static string NormalizeHash(string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256) || sha256.Length != 64)
        {
            throw new ArgumentException(
                "A 64-character SHA-256 hex digest is required.",
                nameof(sha256));
        }
        foreach (char character in sha256)
        {
            if (!Uri.IsHexDigit(character))
            {
                throw new ArgumentException(
                    "The SHA-256 digest contains a non-hex character.",
                    nameof(sha256));
            }
        }
        return sha256.ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only protocol version 2, matching the message types the dispatcher handles. Also
    /// required are a valid board id, a non-blank client instance id and a revision of at least 0.
    /// At most 8 encodings are allowed, each 1 to 32 non-blank characters, and at least one of them
    /// must be supported by the client. A null or empty encoding list passes.
    /// </summary>
    private static void ValidateHello(ClientHelloMessage hello)
    {
        if (hello.ProtocolVersion != 2)
        {
            throw new ArgumentException(
                "The hello protocol version is not supported.",
                nameof(hello));
        }
        if (!IsValidBoardId(hello.BoardId))
        {
            throw new ArgumentException(
                "The hello board id is invalid.",
                nameof(hello));
        }
        if (string.IsNullOrWhiteSpace(hello.ClientInstanceId))
        {
            throw new ArgumentException(
                "The hello client instance id is required.",
                nameof(hello));
        }
        if (hello.LastRevision < 0)
        {
            throw new ArgumentException(
                "The hello revision cannot be negative.",
                nameof(hello));
        }
        IReadOnlyList<string>? supportedTransferEncodings =
            hello.SupportedTransferEncodings;
        if (supportedTransferEncodings is { Count: > 8 } ||
            supportedTransferEncodings?.Any(encoding =>
                string.IsNullOrWhiteSpace(encoding) || encoding.Length > 32) == true)
        {
            throw new ArgumentException(
                "The hello transfer-encoding list is invalid.",
                nameof(hello));
        }
        if (supportedTransferEncodings is { Count: > 0 } &&
            !supportedTransferEncodings.Any(CollaborationTransferEncodings.IsSupported))
        {
            throw new ArgumentException(
                "The hello does not offer a supported transfer encoding.",
                nameof(hello));
        }
    }

    /// <summary>
    /// Stricter than transfer ids: only ASCII letters and digits, '-' and '_', and at most 128
    /// characters.
    /// </summary>
    private static bool IsValidBoardId(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
        {
            return false;
        }
        foreach (char character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Takes a new list for the encodings, with null becoming an empty list, so later changes to
    /// the caller's hello cannot affect the stored one.
    /// </summary>
    private static ClientHelloMessage CloneHello(ClientHelloMessage hello)
    {
        return new ClientHelloMessage
        {
            Type = "hello",
            ProtocolVersion = hello.ProtocolVersion,
            BoardId = hello.BoardId,
            InviteToken = hello.InviteToken,
            ProClaim = hello.ProClaim,
            DisplayName = hello.DisplayName,
            ClientInstanceId = hello.ClientInstanceId,
            LastRevision = hello.LastRevision,
            SupportedTransferEncodings =
                hello.SupportedTransferEncodings?.ToList() ?? new(),
        };
    }

    /// <summary>
    /// Removing the header first makes this replace any value ConfigureBlobRequest set. A false
    /// return from TryAddWithoutValidation becomes InvalidOperationException, which makes
    /// CreateBlobRequest dispose the request.
    /// </summary>
    private static void SetHeader(
        HttpRequestMessage request,
        string name,
        string? value)
    {
        request.Headers.Remove(name);
        if (!request.Headers.TryAddWithoutValidation(name, value ?? string.Empty))
        {
            throw new InvalidOperationException(
                $"The HTTP header '{name}' could not be set.");
        }
    }

    /// <summary>
    /// Carries the WebSocket close status that the receive loop uses when it closes after a
    /// protocol violation.
    /// </summary>
    private sealed class ProtocolFrameException : Exception
    {
        public ProtocolFrameException(
            string message,
            WebSocketCloseStatus closeStatus)
            : base(message)
        {
            CloseStatus = closeStatus;
        }

        public WebSocketCloseStatus CloseStatus { get; }
    }

    /// <summary>
    /// Collects decoded chunk bytes in memory in strict index order. Once every chunk has arrived
    /// and the total length matches, Complete passes them to the codec with the declared lengths,
    /// hash and payload cap.
    /// </summary>
    private abstract class IncomingTransfer : IDisposable
    {
        private readonly MemoryStream _encoded;
        private readonly int _expectedEncodedLength;
        private readonly int _expectedPayloadLength;
        private readonly string _encoding;
        private readonly string _payloadSha256;
        private readonly int _chunkCount;
        private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
        private int _nextIndex;

        protected IncomingTransfer(
            string encoding,
            int expectedEncodedLength,
            int expectedPayloadLength,
            string payloadSha256,
            int chunkCount)
        {
            _encoding = encoding;
            _expectedEncodedLength = expectedEncodedLength;
            _expectedPayloadLength = expectedPayloadLength;
            _payloadSha256 = payloadSha256;
            _chunkCount = chunkCount;
            // The initial capacity is capped at 1 MiB: a declared 10 MiB transfer starts with 1
            // MiB and grows as chunks arrive.
            _encoded = new MemoryStream(Math.Min(expectedEncodedLength, 1024 * 1024));
        }

        public void Append(int index, string data)
        {
            EnsureNotExpired();
            // With chunkCount 3, only indexes 0, 1 and 2 are accepted, in that order. A repeated
            // 1, a jump from 0 to 2 or an index of 3 is rejected.
            if (index != _nextIndex || index >= _chunkCount)
            {
                throw new InvalidDataException(
                    "Collaboration transfer chunks must be contiguous and ordered.");
            }
            byte[] chunk = CollaborationTransferCodec.DecodeChunk(data);
            // The check runs before writing, so the buffer never holds more than the declared
            // encoded length.
            if (_encoded.Length + chunk.Length > _expectedEncodedLength)
            {
                throw new InvalidDataException(
                    "The collaboration transfer exceeds its declared encoded length.");
            }
            _encoded.Write(chunk, 0, chunk.Length);
            _nextIndex++;
        }

        public byte[] Complete(int maximumPayloadBytes)
        {
            EnsureNotExpired();
            // Both conditions must hold: declaring 1000 encoded bytes over 3 chunks that total 990
            // leaves the transfer incomplete.
            if (_nextIndex != _chunkCount || _encoded.Length != _expectedEncodedLength)
            {
                throw new InvalidDataException(
                    "The collaboration transfer is incomplete.");
            }
            return CollaborationTransferCodec.Decode(
                _encoded.ToArray(),
                _encoding,
                _expectedEncodedLength,
                _expectedPayloadLength,
                _payloadSha256,
                maximumPayloadBytes);
        }

        private void EnsureNotExpired()
        {
            // Compares wall-clock time since the start against IncomingTransferTimeout on each
            // call, with no timer of its own.
            if (DateTimeOffset.UtcNow - _startedUtc > IncomingTransferTimeout)
            {
                throw new InvalidDataException("The collaboration transfer timed out.");
            }
        }

        public void Dispose()
        {
            _encoded.Dispose();
        }
    }

    /// <summary>
    /// Keeps the start header for matching chunk and end ids and for checking the decoded
    /// snapshot's board and revision.
    /// </summary>
    private sealed class IncomingSnapshotTransfer : IncomingTransfer
    {
        public IncomingSnapshotTransfer(ServerSnapshotStartMessage start)
            : base(
                start.Encoding,
                start.EncodedLength,
                start.PayloadLength,
                start.PayloadSha256,
                start.ChunkCount)
        {
            Start = start;
        }

        public ServerSnapshotStartMessage Start { get; }
    }

    /// <summary>
    /// Keeps the start header for matching ids and for filling the metadata of the published
    /// operation.
    /// </summary>
    private sealed class IncomingOperationTransfer : IncomingTransfer
    {
        public IncomingOperationTransfer(ServerOperationStartMessage start)
            : base(
                start.Encoding,
                start.EncodedLength,
                start.PayloadLength,
                start.PayloadSha256,
                start.ChunkCount)
        {
            Start = start;
        }

        public ServerOperationStartMessage Start { get; }
    }
}
