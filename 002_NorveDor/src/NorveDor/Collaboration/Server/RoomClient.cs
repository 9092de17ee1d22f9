/*
 * Wraps the server side of one participant's WebSocket. It serialises outbound frames behind a
 * single-slot semaphore, buffers ordinary traffic while the joining client is hydrated, and closes
 * the socket at most once with bounded waits. While _held is non-null, SendSequenceAsync queues
 * frame groups and the hydration methods write directly; CompleteHydrationAsync drains the queue
 * and sets it to null, after which ordinary sends write directly. Invalidation sets a flag that
 * both authorization properties read, so the client loses mutation rights before its close frame
 * is even sent.
 */
using System.Net.WebSockets;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// One joined participant's socket. Every send goes through one lock, so a multi-frame sequence
/// (an operation or snapshot transfer) is never interleaved with other frames. Until hydration
/// completes, ordinary sends are held and then flushed in order after the catch-up frames.
/// </summary>
internal sealed class RoomClient : IAsyncDisposable
{
    private readonly WebSocket _socket;
    private readonly CollaborationConnectionAuthorization _authorization;
    private readonly int _maximumMessageBytes;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Non-null, starting empty, means hydration is in progress; null means live, and closing also
    /// sets it to null, discarding anything still queued.
    /// </summary>
    private List<IReadOnlyList<byte[]>>? _held = [];
    /// <summary>
    /// Volatile, so the authorization properties see invalidation set on another thread without
    /// taking a lock.
    /// </summary>
    private volatile bool _invalidated;
    /// <summary>
    /// Stays 0 until the first close attempt; Interlocked.Exchange lets only that attempt proceed.
    /// </summary>
    private int _closed;

    public RoomClient(
        WebSocket socket,
        ParticipantDescriptor participant,
        CollaborationConnectionAuthorization authorization,
        int maximumMessageBytes,
        string transferEncoding)
    {
        _socket = socket;
        Participant = participant;
        _authorization = authorization;
        _maximumMessageBytes = maximumMessageBytes;
        TransferEncoding = transferEncoding;
    }

    public ParticipantDescriptor Participant { get; }

    public string TransferEncoding { get; }

    public string? HostedGrantId => _authorization.HostedGrantId;

    public long LastPresenceSequence { get; set; }

    public bool CanMutateBoard => !_invalidated && _authorization.CanMutateBoard(DateTimeOffset.UtcNow);

    public bool IsAuthorizationActive => !_invalidated && _authorization.IsActive(DateTimeOffset.UtcNow);

    public Task SendAsync<T>(T message, CancellationToken cancellationToken = default) =>
        SendSequenceAsync([CollaborationProtocolJson.Serialize(message)], cancellationToken);

    public Task SendSequenceAsync(IReadOnlyList<byte[]> frames, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // While sends are held, the returned task is already complete, so a caller does not
            // observe the outcome of a queued write.
            if (_held is not null)
            {
                _held.Add(frames);
                return Task.CompletedTask;
            }
        }
        return WriteAsync(frames, cancellationToken);
    }

    public Task SendHydrationAsync<T>(T message) =>
        WriteAsync([CollaborationProtocolJson.Serialize(message)], CancellationToken.None);

    public Task SendHydrationSequenceAsync(IReadOnlyList<byte[]> frames) =>
        WriteAsync(frames, CancellationToken.None);

    /// <summary>
    /// Flushes held sends in arrival order; sends that arrive while flushing are held too, so
    /// nothing overtakes them.
    /// </summary>
    public async Task CompleteHydrationAsync()
    {
        while (true)
        {
            IReadOnlyList<byte[]>[] batch;
            lock (_gate)
            {
                // Null here means a close happened during hydration and the rest of the queue was
                // already discarded.
                if (_held is null) return;
                if (_held.Count == 0)
                {
                    _held = null;
                    return;
                }
                // The batch is written outside the lock, so new sends keep queueing behind it.
                // Holding ends only when the queue is seen empty under the lock, which is why a
                // later send cannot overtake a queued one.
                batch = _held.ToArray();
                _held.Clear();
            }
            foreach (var frames in batch)
            {
                await WriteAsync(frames, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    public Task InvalidateAuthorizationAsync()
    {
        _invalidated = true;
        return CloseAsync(WebSocketCloseStatus.PolicyViolation, "Authorization is no longer active");
    }

    public async ValueTask DisposeAsync() =>
        await CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "Board room closed").ConfigureAwait(false);

    private async Task WriteAsync(IReadOnlyList<byte[]> frames, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var frame in frames)
            {
                // The limit is checked per frame, so in a multi-frame sequence the frames before
                // an oversized one have already been sent when this throws.
                if (frame.Length > _maximumMessageBytes)
                {
                    throw new InvalidDataException("A collaboration frame exceeds the negotiated message limit.");
                }
                await _socket.SendAsync(frame, WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Sends the close frame once, after any sequence in flight; a peer that does not answer
    /// within a few seconds is aborted so the receive loop ends.
    /// </summary>
    private async Task CloseAsync(WebSocketCloseStatus status, string description)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        lock (_gate) _held = null;
        // Two seconds bound both the wait for an in-flight sequence and the close frame send; a
        // timeout or failure in either leads to an abort instead.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await _sendLock.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await _socket.CloseOutputAsync(status, description, timeout.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch
        {
            _socket.Abort();
            return;
        }
        // The state is checked five seconds later rather than awaiting the peer's reply here, so
        // CloseAsync returns as soon as the close frame is out.
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(
            _ => { if (_socket.State != WebSocketState.Closed) _socket.Abort(); },
            TaskScheduler.Default);
    }
}
