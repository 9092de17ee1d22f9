/*
 * Runs one live collaborative board as a command queue with a single consumer. Each public method
 * wraps its request in a command carrying a completion source, writes it to an unbounded channel
 * and awaits the result. ProcessCommandsAsync handles the commands one at a time, so joins,
 * submissions, chunked transfers, presence, leaves and stop change the client, entity, receipt and
 * operation collections in queue order. An accepted operation is validated against entity and
 * per-field versions, appended to the event store, applied to the in-memory projection,
 * acknowledged to its sender and broadcast to the others, as chunked frames if it is too large. A
 * joining client gets a welcome, possibly a snapshot checkpoint, then batches of retained
 * operations ending in a final marker. Every 128 revisions, and on stop, the room checkpoints a
 * snapshot with all receipts and drops the retained operations it covers.
 */
namespace NorveDor.Collaboration.Server;

using System.Buffers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using InRef.Collaboration.Protocol;
using Microsoft.Extensions.Logging;

/// <summary>Authoritative durable state and command pipeline for one live board.</summary>
internal sealed partial class BoardRoom
{
    /// <summary>
    /// Palette of ten colours. Each joining participant gets one chosen uniformly at random, so two
    /// participants can end up with the same colour.
    /// </summary>
    private static readonly string[] ParticipantColors = [
        "#EF4444", "#F97316", "#EAB308", "#22C55E", "#14B8A6",
        "#06B6D4", "#3B82F6", "#6366F1", "#A855F7", "#EC4899",
    ];
    /// <summary>
    /// How long an incoming chunked operation may stay incomplete. After this the expiry command
    /// discards it and rejects the transfer with operationAssemblyTimedOut.
    /// </summary>
    private static readonly TimeSpan OperationAssemblyTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Queues a command that disconnects every participant whose HostedGrantId equals grantId by
    /// ordinal comparison. The task completes once those clients have been removed, announced and
    /// had their authorization invalidated.
    /// </summary>
    public Task InvalidateHostedGrantAsync(string grantId, CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new InvalidateHostedGrantCommand(grantId, completion), completion.Task, cancellationToken);
    }

    private async Task HandleHostedGrantInvalidationAsync(InvalidateHostedGrantCommand command)
    {
        // Copied into an array first, because the loop below removes the same clients from the
        // dictionary it is enumerating.
        var affected = _clients.Values.Where(client => string.Equals(client.HostedGrantId, command.GrantId, StringComparison.Ordinal)).ToArray();
        foreach (var client in affected)
        {
            RemoveOperationTransfer(client);
            _clients.Remove(client.Participant.ParticipantId);
        }
        // All affected clients are removed before any departure is broadcast. So the
        // participantLeft messages go only to clients that remain, never to another client being
        // dropped by the same grant.
        foreach (var client in affected)
        {
            var participantId = client.Participant.ParticipantId;
            await BroadcastAsync(new ParticipantChangedMessage { Type = "participantLeft", Participant = Clone(client.Participant) }, participantId).ConfigureAwait(false);
        }
        // The invalidations run concurrently. An exception from any one of them is swallowed, so
        // it cannot stop the others or fail the command.
        await Task.WhenAll(affected.Select(async client =>
        {
            try { await client.InvalidateAuthorizationAsync().ConfigureAwait(false); }
            catch { }
        })).ConfigureAwait(false);
        command.Completion.SetResult(true);
    }
    private readonly string _boardId;
    private readonly IBoardEventStore _store;
    private readonly int _maximumParticipants;
    private readonly int _maximumMessageBytes;
    private readonly ILogger _logger;
    /// <summary>
    /// Only the processor loop reads from this channel, while any caller may write to it. Because
    /// it is unbounded, a write never waits for space and only fails once the writer is completed
    /// during stop.
    /// </summary>
    private readonly Channel<RoomCommand> _commands = Channel.CreateUnbounded<RoomCommand>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    /// <summary>
    /// Registered clients, keyed by the random participant id assigned at join.
    /// </summary>
    private readonly Dictionary<string, RoomClient> _clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Board projection keyed by EntityKey(kind, id). Deleted entities stay here as tombstones with
    /// IsDeleted set. They keep their version and still count toward the entity limit.
    /// </summary>
    private readonly Dictionary<string, EntityState> _entities = new(StringComparer.Ordinal);
    /// <summary>
    /// Idempotency receipts keyed by operation id, used so that a resubmitted operation is
    /// acknowledged with its original revision and not applied twice. Entries are added for every
    /// accepted operation and during restore. No shown path removes them.
    /// </summary>
    private readonly Dictionary<string, DurableOperationReceipt> _operationReceipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Accepted operations newer than the last checkpoint, in revision order. Join catch-up reads
    /// this list, and CheckpointAndCompactAsync trims it.
    /// </summary>
    private readonly List<AcceptedBoardOperation> _operations = [];
    private readonly Task _processor;
    /// <summary>
    /// Revision of the newest accepted operation. Each accepted operation raises it by exactly one.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Revision covered by the last checkpoint. The gap between this and _revision decides when the
    /// next checkpoint runs.
    /// </summary>
    private long _snapshotRevision;
    /// <summary>
    /// Latest checkpoint snapshot. It is sent to a joining client whose LastRevision is older than
    /// the snapshot's revision, because the operations it covers are no longer retained.
    /// </summary>
    private BoardStateSnapshot? _checkpointSnapshot;
    /// <summary>
    /// Set by HandleStopAsync. HandleJoinAsync then refuses further joins.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Each client has at most one chunked submission being assembled. A new start from the same
    /// client replaces the old one.
    /// </summary>
    private readonly Dictionary<RoomClient, IncomingOperationAssembly> _operationAssemblies = new();
    /// <summary>
    /// Per-client operation ids whose transfers were rejected or already settled. Later chunks for
    /// those ids are accepted silently, without sending one rejection per chunk.
    /// </summary>
    private readonly Dictionary<RoomClient, HashSet<string>> _ignoredOperationTransfers = new();
    internal const string EntityQuotaExceededCode = "entityQuotaExceeded";
    internal const string OperationReceiptQuotaExceededCode = "operationReceiptQuotaExceeded";
    private readonly CollaborationRoomCapacityLimits _capacityLimits;
    /// <summary>
    /// Room-wide limit on simultaneous chunked assemblies, counted across all clients.
    /// </summary>
    private const int MaximumConcurrentOperationAssemblies = 8;
    /// <summary>
    /// Per-client limit on remembered ignored ids. Reaching it clears the whole set rather than
    /// evicting one entry.
    /// </summary>
    private const int MaximumIgnoredOperationIdsPerClient = 64;

    /// <summary>
    /// Limits are validated and the persisted state is checked against them before Restore runs.
    /// The processor loop starts only after restore, so no queued command can see a half-rebuilt
    /// projection. Any InvalidDataException from the checks or the restore escapes the constructor,
    /// and no room is created.
    /// </summary>
    private BoardRoom(
        string boardId,
        IBoardEventStore store,
        int maximumParticipants,
        int maximumMessageBytes,
        CollaborationRoomCapacityLimits capacityLimits,
        ILogger logger,
        PersistedBoardState persisted)
    {
        _boardId = boardId;
        _store = store;
        _maximumParticipants = maximumParticipants;
        _maximumMessageBytes = maximumMessageBytes;
        _capacityLimits = capacityLimits.Validate();
        _logger = logger;
        ValidatePersistedCapacity(persisted);
        Restore(persisted);
        _processor = ProcessCommandsAsync();
    }

    /// <summary>
    /// Loads the board's persisted state and builds a room with the default capacity limits. A load
    /// failure or cancellation propagates, and no room is created.
    /// </summary>
    public static async Task<BoardRoom> CreateAsync(
        string boardId,
        IBoardEventStore store,
        int maximumParticipants,
        int maximumMessageBytes,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var persisted = await store.LoadAsync(boardId, cancellationToken).ConfigureAwait(false);
        return new BoardRoom(
            boardId,
            store,
            maximumParticipants,
            maximumMessageBytes,
            CollaborationRoomCapacityLimits.Default,
            logger,
            persisted);
    }

    /// <summary>
    /// Convenience overloads that build a CollaborationConnectionAuthorization from a user id and
    /// role. This one passes no authorization expiry.
    /// </summary>
    public Task<RoomClient> JoinAsync(
        WebSocket socket,
        ClientHelloMessage hello,
        string userId,
        CollaborationMemberRole role,
        CancellationToken cancellationToken) =>
        JoinAsync(socket, hello, userId, role, authorizationExpiresAt: null, cancellationToken);

    public Task<RoomClient> JoinAsync(
        WebSocket socket,
        ClientHelloMessage hello,
        string userId,
        CollaborationMemberRole role,
        DateTimeOffset? authorizationExpiresAt,
        CancellationToken cancellationToken) =>
        JoinAsync(socket, hello, new CollaborationConnectionAuthorization(userId, role, authorizationExpiresAt), cancellationToken);

    /// <summary>
    /// Queues a join. The task resolves with the registered RoomClient as soon as the processor has
    /// added it, before catch-up frames have been sent. It faults if any join check throws.
    /// </summary>
    public Task<RoomClient> JoinAsync(
        WebSocket socket,
        ClientHelloMessage hello,
        CollaborationConnectionAuthorization authorization,
        CancellationToken cancellationToken)
    {
        var completion = Completion<RoomClient>();
        return EnqueueAsync(new JoinCommand(socket, hello, authorization, completion), completion.Task, cancellationToken);
    }

    /// <summary>
    /// Queues a whole-message submission. The result reports whether the operation was accepted,
    /// including a matching duplicate. A rejection is sent to the client rather than thrown.
    /// </summary>
    public Task SubmitAsync(
        RoomClient client,
        ClientSubmitOperationMessage message,
        CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new SubmitCommand(client, message, completion), completion.Task, cancellationToken);
    }

    /// <summary>
    /// BeginChunkedOperationAsync, AppendChunkedOperationAsync and CommitChunkedOperationAsync each
    /// go through the same queue. A transfer's start, chunks and commit are therefore handled in
    /// the order they were enqueued.
    /// </summary>
    public Task BeginChunkedOperationAsync(
        RoomClient client,
        ClientSubmitOperationStartMessage message,
        CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new OperationTransferStartCommand(client, message, completion), completion.Task, cancellationToken);
    }

    public Task AppendChunkedOperationAsync(
        RoomClient client,
        ClientSubmitOperationChunkMessage message,
        CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new OperationTransferChunkCommand(client, message, completion), completion.Task, cancellationToken);
    }

    public Task CommitChunkedOperationAsync(
        RoomClient client,
        ClientSubmitOperationCommitMessage message,
        CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new OperationTransferCommitCommand(client, message, completion), completion.Task, cancellationToken);
    }

    /// <summary>
    /// Queues a presence update. Invalid or out-of-order updates complete with false, and nothing
    /// is sent.
    /// </summary>
    public Task PublishPresenceAsync(
        RoomClient client,
        ClientPresenceMessage message,
        CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new PresenceCommand(client, message, completion), completion.Task, cancellationToken);
    }

    /// <summary>
    /// Uses no cancellation token, so a leave is always enqueued and awaited. Once the room has
    /// stopped, the write to the completed channel throws instead.
    /// </summary>
    public Task LeaveAsync(RoomClient client)
    {
        var completion = Completion<bool>();
        return EnqueueAsync(new LeaveCommand(client, completion), completion.Task, CancellationToken.None);
    }

    /// <summary>
    /// Waits first for the stop command's own result, then for the processor loop itself to finish.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var completion = Completion<bool>();
        await EnqueueAsync(new StopCommand(completion), completion.Task, cancellationToken).ConfigureAwait(false);
        await _processor.ConfigureAwait(false);
    }

    /// <summary>
    /// Single consumer of the command channel. A handler exception faults only that command's
    /// completion and is logged. The loop then moves on to the next command.
    /// </summary>
    private async Task ProcessCommandsAsync()
    {
        await foreach (var command in _commands.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                switch (command)
                {
                    case JoinCommand join:
                        await HandleJoinAsync(join).ConfigureAwait(false);
                        break;
                    case SubmitCommand submit:
                        await HandleSubmitAsync(submit).ConfigureAwait(false);
                        break;
                    case OperationTransferStartCommand operationStart:
                        await HandleOperationTransferStartAsync(operationStart).ConfigureAwait(false);
                        break;
                    case OperationTransferChunkCommand operationChunk:
                        await HandleOperationTransferChunkAsync(operationChunk).ConfigureAwait(false);
                        break;
                    case OperationTransferCommitCommand operationCommit:
                        await HandleOperationTransferCommitAsync(operationCommit).ConfigureAwait(false);
                        break;
                    case OperationTransferExpiredCommand operationExpired:
                        await HandleOperationTransferExpiredAsync(operationExpired).ConfigureAwait(false);
                        break;
                    case PresenceCommand presence:
                        await HandlePresenceAsync(presence).ConfigureAwait(false);
                        break;
                    case InvalidateHostedGrantCommand grant:
                        await HandleHostedGrantInvalidationAsync(grant).ConfigureAwait(false);
                        break;
                    case LeaveCommand leave:
                        await HandleLeaveAsync(leave).ConfigureAwait(false);
                        break;
                    // The loop returns after Stop, so commands queued behind it are never
                    // dispatched here. HandleStopAsync fails them instead.
                    case StopCommand stop:
                        await HandleStopAsync(stop).ConfigureAwait(false);
                        return;
                }
            }
            catch (Exception exception)
            {
                // Fail uses TrySetException, so a command whose handler already set a result
                // before throwing keeps that result.
                command.Fail(exception);
                _logger.LogError(exception, "Board-room command failed for {BoardId}.", _boardId);
            }
        }
    }

    /// <summary>
    /// Registers a new client and starts its catch-up. The checks run in order: stopping, room
    /// full, authorization active now, then a valid LastRevision. The first check that fails throws
    /// and faults the join.
    /// </summary>
    private async Task HandleJoinAsync(JoinCommand command)
    {
        if (_stopping)
        {
            throw new InvalidOperationException("The board room is stopping.");
        }
        // Checked before the client is added, so at most _maximumParticipants clients are ever
        // registered.
        if (_clients.Count >= _maximumParticipants)
        {
            throw new InvalidOperationException("The board room is full.");
        }
        if (!command.Authorization.IsActive(DateTimeOffset.UtcNow))
        {
            throw new UnauthorizedAccessException("The collaboration authorization is no longer active.");
        }
        // LastRevision must lie between zero and the current revision. A client claiming a
        // revision the server has not reached is refused rather than given an empty catch-up.
        if (command.Hello.LastRevision < 0 || command.Hello.LastRevision > _revision)
        {
            throw new InvalidOperationException("The client revision is not valid for this board.");
        }

        var participant = new ParticipantDescriptor
        {
            ParticipantId = Guid.NewGuid().ToString("N"),
            UserId = command.Authorization.UserId,
            DisplayName = NormalizeDisplayName(command.Hello.DisplayName),
            Color = ParticipantColors[RandomNumberGenerator.GetInt32(ParticipantColors.Length)],
        };
        // Throws if none of the client's offered encodings is supported. The join then fails
        // before anything is registered.
        var transferEncoding = SelectTransferEncoding(command.Hello.SupportedTransferEncodings);
        var client = new RoomClient(
            command.Socket,
            participant,
            command.Authorization,
            _maximumMessageBytes,
            transferEncoding);
        // Added before the welcome is built, so the welcome's Participants list includes the
        // joining client itself.
        _clients.Add(participant.ParticipantId, client);
        var catchupRevision = _revision;
        var checkpoint = _checkpointSnapshot;
        // For example, with a checkpoint at revision 256 and a hello LastRevision of 100, history
        // is compacted: the snapshot is sent, then operations 257 onward. With LastRevision 300
        // and current revision 320, operations 301 to 320 are sent and the snapshot is skipped.
        var compactedHistory = checkpoint is not null && command.Hello.LastRevision < checkpoint.Revision;
        var retainedFromRevision = compactedHistory ? checkpoint!.Revision : command.Hello.LastRevision;
        // Copied into an array now, so a later compaction of _operations cannot remove operations
        // this client still needs.
        var catchupOperations = _operations.Where(operation => operation.Revision > retainedFromRevision && operation.Revision <= catchupRevision).ToArray();
        ServerWelcomeMessage welcome = new()
        {
            BoardId = _boardId,
            Role = command.Authorization.Role switch
            {
                CollaborationMemberRole.Owner => "owner",
                CollaborationMemberRole.Editor => "editor",
                CollaborationMemberRole.Viewer => "viewer",
                _ => throw new InvalidOperationException("The collaboration member role is invalid."),
            },
            CurrentRevision = catchupRevision,
            SelectedTransferEncoding = transferEncoding,
            Self = Clone(participant),
            Participants = _clients.Values.Select(item => Clone(item.Participant)).ToList(),
        };
        // The completion is set before hydration starts. HydrateClientAsync is deliberately not
        // awaited, so the processor keeps handling other commands while catch-up frames go out
        // using the revision, checkpoint and operations captured above.
        command.Completion.SetResult(client);
        HydrateClientAsync(client, welcome, command.Hello.LastRevision, catchupRevision, checkpoint, catchupOperations);
        // The joining participant is excluded from its own participantJoined announcement.
        await BroadcastAsync(new ParticipantChangedMessage { Type = "participantJoined", Participant = Clone(participant) }, participant.ParticipantId).ConfigureAwait(false);
    }

    private async Task HandleSubmitAsync(SubmitCommand command)
    {
        // A client that has left or been removed completes with false and gets no reply, because
        // it is no longer registered.
        if (!IsConnected(command.Client))
        {
            command.Completion.SetResult(false);
            return;
        }
        if (!command.Client.CanMutateBoard)
        {
            await command.Client.SendAsync(new ServerOperationRejectMessage
            {
                OperationId = command.Message.OperationId,
                Code = "writeForbidden",
                Message = "This collaboration membership is read-only.",
                CurrentRevision = _revision,
            }).ConfigureAwait(false);
            command.Completion.SetResult(false);
            return;
        }

        var submitted = command.Message;
        // Retries do not reserve new quota and must be acknowledged even after a capacity limit is reached.
        if (_operationReceipts.TryGetValue(submitted.OperationId, out var duplicateReceipt))
        {
            if (!duplicateReceipt.Matches(submitted))
            {
                _entities.TryGetValue(EntityKey(duplicateReceipt.EntityKind, duplicateReceipt.EntityId), out var existingEntity);
                await command.Client.SendAsync(new ServerOperationRejectMessage
                {
                    OperationId = submitted.OperationId,
                    Code = "operationIdConflict",
                    Message = "The operation id is already associated with a different board mutation.",
                    CurrentRevision = _revision,
                    CurrentEntityVersion = existingEntity?.Version ?? 0
                }).ConfigureAwait(false);
                command.Completion.SetResult(false);
                return;
            }
            await command.Client.SendAsync(new ServerOperationAckMessage
            {
                OperationId = duplicateReceipt.OperationId,
                Revision = duplicateReceipt.Revision,
                EntityVersion = duplicateReceipt.EntityVersion,
                Duplicate = true,
            }).ConfigureAwait(false);
            command.Completion.SetResult(true);
            return;
        }
        // Validation runs after the duplicate lookup, so a retry is acknowledged even if the board
        // has since moved past its base revision.
        if (!TryValidate(
            submitted,
            out var code,
            out var error,
            out var currentEntityVersion))
        {
            await command.Client.SendAsync(new ServerOperationRejectMessage
            {
                OperationId = submitted.OperationId,
                Code = code,
                Message = error,
                CurrentRevision = _revision,
                CurrentEntityVersion = currentEntityVersion
            }).ConfigureAwait(false);
            command.Completion.SetResult(false);
            return;
        }
        // The capacity check runs only for new operations. A new entity is refused when the entity
        // limit is full, and any new operation is refused when the receipt limit is full.
        if (await RejectIfAtCapacityAsync(command.Client, submitted).ConfigureAwait(false))
        {
            command.Completion.SetResult(false);
            return;
        }

        var key = EntityKey(submitted.EntityKind, submitted.EntityId);
        _entities.TryGetValue(key, out var entity);
        // The new entity version is one past the stored version. An entity seen for the first time
        // gets version 1, and an entity at version 4 gets version 5.
        var entityVersion = (entity?.Version ?? 0) + 1;
        var operation = new AcceptedBoardOperation
        {
            OperationId = submitted.OperationId,
            BoardId = _boardId,
            ActorParticipantId = command.Client.Participant.ParticipantId,
            ActorUserId = command.Client.Participant.UserId,
            BaseRevision = submitted.BaseRevision,
            Revision = _revision + 1,
            EntityKind = submitted.EntityKind,
            EntityId = submitted.EntityId,
            Action = submitted.Action,
            ExpectedEntityVersion = submitted.ExpectedEntityVersion,
            EntityVersion = entityVersion,
            Payload = NormalizePayload(submitted.Payload),
            AcceptedAt = DateTimeOffset.UtcNow,
        };
        // The store append happens before any in-memory change. If it throws, the projection,
        // receipts, retained operations and revision stay as they were, and the command fails
        // through the processor's catch.
        await _store.AppendAsync(_boardId, operation, CancellationToken.None).ConfigureAwait(false);
        Apply(operation);
        _operations.Add(operation);
        _operationReceipts.Add(operation.OperationId, DurableOperationReceipt.FromOperation(operation));
        // The revision advances only after the projection, the retained list and the receipt all
        // hold the operation.
        _revision = operation.Revision;

        // The operation is already durable, so a failed acknowledgement is only logged. A client
        // that resubmits it later receives a duplicate acknowledgement.
        try
        {
            await command.Client.SendAsync(new ServerOperationAckMessage
            {
                OperationId = operation.OperationId,
                Revision = operation.Revision,
                EntityVersion = operation.EntityVersion,
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Could not acknowledge operation to participant {ParticipantId}.", command.Client.Participant.ParticipantId);
        }
        // The sender already has its acknowledgement, so only the other participants get the
        // operation.
        await BroadcastAcceptedOperationAsync(operation, command.Client.Participant.ParticipantId).ConfigureAwait(false);

        // Checkpoints once 128 revisions have accumulated. For example, with the last checkpoint
        // at 256, accepting revision 384 writes a new snapshot and drops retained operations 257
        // to 384.
        if (_revision - _snapshotRevision >= 128)
        {
            await CheckpointAndCompactAsync().ConfigureAwait(false);
        }
        command.Completion.SetResult(true);
    }

    private async Task HandlePresenceAsync(PresenceCommand command)
    {
        var message = command.Message;
        // The update is dropped, completing with false and no reply, if the client is not
        // registered, the sequence does not increase, a number is not finite, a coordinate is
        // beyond the world bound, or zoom lies outside (0, 1000]. The cursor is checked only when
        // HasCursor is set.
        if (!IsConnected(command.Client) || message.Sequence <= command.Client.LastPresenceSequence ||
            !Finite(message.CameraCenterX, message.CameraCenterY, message.Zoom) ||
            message.HasCursor && !Finite(message.CursorWorldX, message.CursorWorldY) ||
            !WorldCoordinatesWithinBounds(message.CameraCenterX, message.CameraCenterY) ||
            message.HasCursor && !WorldCoordinatesWithinBounds(message.CursorWorldX, message.CursorWorldY) ||
            message.Zoom is <= 0 or > 1000)
        {
            command.Completion.SetResult(false);
            return;
        }

        // The sequence is recorded only for accepted updates, so a rejected update does not block
        // a later valid one with a lower sequence.
        command.Client.LastPresenceSequence = message.Sequence;
        await BroadcastAsync(new ServerPresenceMessage
        {
            ParticipantId = command.Client.Participant.ParticipantId,
            Sequence = message.Sequence,
            HasCursor = message.HasCursor,
            CursorWorldX = message.HasCursor ? message.CursorWorldX : 0,
            CursorWorldY = message.HasCursor ? message.CursorWorldY : 0,
            CameraCenterX = message.CameraCenterX,
            CameraCenterY = message.CameraCenterY,
            Zoom = message.Zoom,
        }, command.Client.Participant.ParticipantId).ConfigureAwait(false);
        command.Completion.SetResult(true);
    }

    private async Task HandleLeaveAsync(LeaveCommand command)
    {
        var id = command.Client.Participant.ParticipantId;
        // Any in-progress chunked assembly is disposed, which cancels its expiry timer, and the
        // client's ignored transfer ids are forgotten.
        RemoveOperationTransfer(command.Client);
        // The broadcast depends on the removal succeeding. A second leave for the same client, or
        // a leave for a client already removed by grant invalidation or stop, sends nothing.
        if (_clients.Remove(id))
        {
            await BroadcastAsync(new ParticipantChangedMessage { Type = "participantLeft", Participant = Clone(command.Client.Participant) }, id).ConfigureAwait(false);
        }
        command.Completion.SetResult(true);
    }

    private async Task HandleStopAsync(StopCommand command)
    {
        _stopping = true;
        // The snapshot is written before clients are disposed and the writer is completed;
        // commands queued behind Stop are failed then, so their callers do not wait.
        await CheckpointAndCompactAsync().ConfigureAwait(false);
        // Copied into an array because clients are disposed while being enumerated. Each client's
        // assembly is removed first, so no expiry timer outlives the room.
        foreach (var client in _clients.Values.ToArray())
        {
            RemoveOperationTransfer(client);
            await client.DisposeAsync().ConfigureAwait(false);
        }
        _clients.Clear();
        _commands.Writer.TryComplete();
        while (_commands.Reader.TryRead(out var pending)) pending.Fail(new InvalidOperationException("The board room is stopping."));
        command.Completion.SetResult(true);
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure decides the code and message. The
    /// code defaults to invalidOperation. currentEntityVersion stays null until the entity is
    /// looked up, so earlier rejections report no entity version.
    /// </summary>
    private bool TryValidate(
        ClientSubmitOperationMessage operation,
        out string code,
        out string message,
        out long? currentEntityVersion)
    {
        code = "invalidOperation";
        message = string.Empty;
        currentEntityVersion = null;
        if (!SafeIdentifier(operation.OperationId, 128))
        {
            message = "operationId must be a non-empty safe identifier.";
            return false;
        }
        // Covers a negative baseRevision as well as one above the current revision. Both report
        // the futureRevision code.
        if (operation.BaseRevision < 0 || operation.BaseRevision > _revision)
        {
            code = "futureRevision";
            message = "baseRevision is ahead of the server revision.";
            return false;
        }
        if (!SafeIdentifier(operation.EntityKind, 64) || !SafeIdentifier(operation.EntityId, 256))
        {
            message = "The entity identity is invalid.";
            return false;
        }
        if (!CollaborationEntityKinds.IsSupported(operation.EntityKind))
        {
            code = "unsupportedEntityKind";
            message = "The entity kind is not supported by this collaboration protocol.";
            return false;
        }
        // A board entity must use the id "settings". Every other kind needs a non-empty GUID
        // written in its 32-digit "N" form.
        if (!ValidEntityId(operation.EntityKind, operation.EntityId))
        {
            code = "invalidEntityId";
            message = "The entity id cannot be applied by the board projection.";
            return false;
        }
        if (!CollaborationOperationActions.IsSupported(operation.Action))
        {
            message = "The operation action is unsupported.";
            return false;
        }
        if (operation.EntityKind == "board" && operation.Action == "delete")
        {
            code = "boardDeleteUnsupported";
            message = "Board settings cannot be deleted.";
            return false;
        }
        // The pattern `is not >= 0` also rejects a null ExpectedEntityVersion.
        if (operation.ExpectedEntityVersion is not >= 0)
        {
            code = "entityVersionRequired";
            message = "expectedEntityVersion must be a non-negative value.";
            return false;
        }
        // Only delete may carry a non-object payload. Its payload is replaced with an empty object
        // when the operation is stored.
        if (operation.Action != "delete" && operation.Payload.ValueKind != JsonValueKind.Object)
        {
            message = "upsert and patch operations require an object payload.";
            return false;
        }
        _entities.TryGetValue(EntityKey(operation.EntityKind, operation.EntityId), out var entity);
        currentEntityVersion = entity?.Version ?? 0;
        // An expected version above the stored one cannot come from a state this server produced,
        // so it is always a conflict. A missing entity counts as version 0.
        if (operation.ExpectedEntityVersion > currentEntityVersion)
        {
            code = "entityVersionConflict";
            message = "The entity changed after this operation was authored.";
            return false;
        }
        if (operation.Action == "patch" && entity is null)
        {
            code = "entityMissing";
            message = "A patch requires an existing entity.";
            return false;
        }
        // The entity is known to exist here, because the previous check returned for a patch with
        // no entity.
        if (operation.Action == "patch" && entity!.IsDeleted)
        {
            code = "entityDeleted";
            message = "The entity was deleted after this operation was authored.";
            return false;
        }
        // For example, take an entity at version 5 whose field "x" was last written at version 3
        // and field "y" at version 5. A patch expecting version 4 that touches only "x" passes.
        // The same patch touching "y" is rejected. A field with no recorded version never
        // conflicts.
        if (operation.Action == "patch" && operation.ExpectedEntityVersion < currentEntityVersion)
        {
            // Each patched property is independently versioned, so a stale update may still
            // commute with concurrent edits to other properties on the same entity.
            foreach (var property in ToObject(operation.Payload))
            {
                if (entity!.FieldVersions.TryGetValue(property.Key, out var fieldVersion) &&
                    fieldVersion > operation.ExpectedEntityVersion.Value)
                {
                    code = "entityVersionConflict";
                    message = "One or more patched fields changed after this operation was authored.";
                    return false;
                }
            }
        }
        // Unlike patch, delete and upsert replace the entity as a whole, so they need the exact
        // current version. Creating a new entity therefore needs expected version 0.
        if (operation.Action == "delete" && operation.ExpectedEntityVersion != currentEntityVersion)
        {
            code = "entityVersionConflict";
            message = "The entity changed after this delete was authored.";
            return false;
        }
        if (operation.Action == "upsert" && operation.ExpectedEntityVersion != currentEntityVersion)
        {
            code = "entityVersionConflict";
            message = "The entity changed after this operation was authored.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the projection in three steps: the snapshot, then the persisted receipts, then the
    /// retained operations replayed in order. Any inconsistency throws InvalidDataException, which
    /// stops the room from being constructed.
    /// </summary>
    private void Restore(PersistedBoardState persisted)
    {
        if (persisted.Snapshot is not null)
        {
            _checkpointSnapshot = persisted.Snapshot;
            // Both revisions start at the snapshot's revision, so the next checkpoint is counted
            // from it. Without a snapshot they stay at zero, and replay starts at revision 1.
            _revision = persisted.Snapshot.Revision;
            _snapshotRevision = persisted.Snapshot.Revision;
            foreach (var entity in persisted.Snapshot.Entities)
            {
                _entities[EntityKey(entity.EntityKind, entity.EntityId)] = new EntityState(
                    entity.EntityKind,
                    entity.EntityId,
                    entity.Version,
                    entity.IsDeleted,
                    ToObject(entity.State),
                    new Dictionary<string, long>(entity.FieldVersions, StringComparer.Ordinal));
            }
        }
        // Persisted receipts are loaded before replay, so a retained operation whose receipt was
        // already checkpointed is checked against it rather than added twice.
        foreach (var receipt in persisted.Receipts)
        {
            if (!_operationReceipts.TryAdd(receipt.OperationId, receipt))
            {
                throw new InvalidDataException("The durable board state contains a duplicate operation receipt.");
            }
        }
        foreach (var operation in persisted.Operations)
        {
            _operations.Add(operation);
            var receipt = DurableOperationReceipt.FromOperation(operation);
            if (_operationReceipts.TryGetValue(operation.OperationId, out var existing))
            {
                // A retained operation and its stored receipt must agree on the revision and the
                // payload hash. If they differ, the log and the receipts describe different
                // mutations.
                if (existing.Revision != receipt.Revision ||
                    !string.Equals(existing.PayloadSha256, receipt.PayloadSha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("A retained operation conflicts with its idempotency receipt.");
                }
            }
            else
            {
                _operationReceipts.Add(operation.OperationId, receipt);
            }
            // Each replayed operation must be exactly the next revision. After a snapshot at 200,
            // operations 201 and 202 replay; an operation 204 following 202 throws.
            if (operation.Revision != _revision + 1)
            {
                throw new InvalidDataException("The durable operation log has a revision gap.");
            }
            Apply(operation);
            _revision = operation.Revision;
        }
    }

    /// <summary>
    /// Builds a new EntityState for the operation's entity and replaces the entry; the existing
    /// state object is never modified. Version checks have already passed for live submissions, so
    /// this only applies the change. Restore also calls it to replay the log.
    /// </summary>
    private void Apply(AcceptedBoardOperation operation)
    {
        var key = EntityKey(operation.EntityKind, operation.EntityId);
        _entities.TryGetValue(key, out var current);
        JsonObject state;
        var fieldVersions = current is null
            ? new Dictionary<string, long>(StringComparer.Ordinal)
            : new Dictionary<string, long>(current.FieldVersions, StringComparer.Ordinal);
        var isDeleted = false;
        switch (operation.Action)
        {
            case "upsert":
                {
                    state = ToObject(operation.Payload);
                    // On upsert, every field name from both the old and the new state gets the new
                    // version. A field the upsert removes is marked as changed too. A stale patch
                    // to that field then conflicts instead of recreating it.
                    var names = current?.State.Select(property => property.Key)
                        ?? [];
                    foreach (var property in names.Concat(state.Select(property => property.Key)).Distinct(StringComparer.Ordinal))
                    {
                        fieldVersions[property] = operation.EntityVersion;
                    }
                    break;
                }
            case "patch":
                // A patch starts from a deep copy of the current state. Each payload property
                // overwrites its field or adds it, and a JSON null is stored as a null value
                // rather than removing the field.
                state = current is null
                    ? []
                    : (JsonObject)current.State.DeepClone();
                foreach (var property in ToObject(operation.Payload))
                {
                    state[property.Key] = property.Value?.DeepClone();
                    fieldVersions[property.Key] = operation.EntityVersion;
                }
                break;
            case "delete":
                // Delete keeps the last state and field versions and only marks the entity as a
                // tombstone. A later upsert clears the mark, because isDeleted starts false for
                // every other action.
                state = current is null ? [] : (JsonObject)current.State.DeepClone();
                isDeleted = true;
                break;
            default:
                throw new InvalidDataException("Unsupported durable operation action.");
        }
        _entities[key] = new EntityState(operation.EntityKind, operation.EntityId, operation.EntityVersion, isDeleted, state, fieldVersions);
    }

    /// <summary>
    /// Entities are ordered by kind, then id, using ordinal comparison. The same projection
    /// therefore always serializes its entities in the same order.
    /// </summary>
    private BoardStateSnapshot CreateSnapshot() =>
        new()
        {
            BoardId = _boardId,
            Revision = _revision,
            CreatedAt = DateTimeOffset.UtcNow,
            Entities = _entities.Values
                .OrderBy(entity => entity.Kind, StringComparer.Ordinal)
                .ThenBy(entity => entity.Id, StringComparer.Ordinal)
                .Select(entity => new BoardEntitySnapshot
                {
                    EntityKind = entity.Kind,
                    EntityId = entity.Id,
                    Version = entity.Version,
                    IsDeleted = entity.IsDeleted,
                    FieldVersions = new Dictionary<string, long>(entity.FieldVersions, StringComparer.Ordinal),
                    State = JsonSerializer.SerializeToElement<JsonObject>(entity.State, CollaborationProtocolJson.Options),
                })
                .ToList(),
        };

    private async Task CheckpointAndCompactAsync()
    {
        var snapshot = CreateSnapshot();
        // All receipts are written with the snapshot, so idempotency survives the retained
        // operations being dropped. The in-memory fields and the retained list change only after
        // the store call returns. A failed checkpoint leaves them untouched and is retried at the
        // next submission or at stop.
        await _store.CheckpointAsync(
            _boardId,
            snapshot,
            _operationReceipts.Values.ToArray(),
            CancellationToken.None).ConfigureAwait(false);
        _checkpointSnapshot = snapshot;
        _snapshotRevision = snapshot.Revision;
        _operations.RemoveAll(operation => operation.Revision <= snapshot.Revision);
    }

    /// <summary>
    /// Sends to all registered clients concurrently, except the one named by exceptParticipantId;
    /// passing null sends to everyone. A failure for one client is logged and swallowed, so the
    /// other sends still complete.
    /// </summary>
    private async Task BroadcastAsync<T>(T message, string? exceptParticipantId)
    {
        await Task.WhenAll(
            _clients.Values
                .Where(client => client.Participant.ParticipantId != exceptParticipantId)
                .Select(async client =>
                {
                    try { await client.SendAsync(message).ConfigureAwait(false); }
                    catch (Exception exception) { _logger.LogDebug(exception, "Could not send to participant {ParticipantId}.", client.Participant.ParticipantId); }
                }))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the welcome, an optional snapshot, then operation batches or single chunked operations
    /// until catchupRevision is reached, and finally a final marker. Any exception queues a leave
    /// for the client and disposes its socket. The join itself has already completed by then.
    /// </summary>
    private async Task HydrateClientAsync(
        RoomClient client,
        ServerWelcomeMessage welcome,
        long lastRevision,
        long catchupRevision,
        BoardStateSnapshot? checkpoint,
        AcceptedBoardOperation[] catchupOperations)
    {
        try
        {
            await client.SendHydrationAsync(welcome).ConfigureAwait(false);
            var sentRevision = lastRevision;
            // A snapshot is sent only when the client is behind the checkpoint, and the catch-up
            // then continues from the checkpoint revision.
            if (checkpoint is not null && sentRevision < checkpoint.Revision)
            {
                if (checkpoint.Revision > catchupRevision)
                {
                    throw new InvalidDataException("The checkpoint is ahead of the captured catch-up revision.");
                }
                await SendSnapshotCheckpointAsync(client, checkpoint).ConfigureAwait(false);
                sentRevision = checkpoint.Revision;
            }
            var sentFinalBatch = false;
            while (sentRevision < catchupRevision)
            {
                var previousRevision = sentRevision;
                var delivery = CreateCatchupDelivery(sentRevision, catchupRevision, catchupOperations);
                if (delivery.Batch is not null)
                {
                    await client.SendHydrationAsync(delivery.Batch).ConfigureAwait(false);
                    sentRevision = delivery.Batch.ToRevision;
                    sentFinalBatch = delivery.Batch.IsFinal;
                }
                else if (delivery.Operation is not null)
                {
                    await SendAcceptedOperationAsync(client, delivery.Operation, hydrating: true).ConfigureAwait(false);
                    sentRevision = delivery.Operation.Revision;
                }
                else
                {
                    throw new InvalidDataException("Catch-up produced no deliverable operation.");
                }
                // Every delivery must move the sent revision forward without passing
                // catchupRevision, so the loop always ends within a bounded number of steps.
                if (sentRevision <= previousRevision || sentRevision > catchupRevision)
                {
                    throw new InvalidDataException("Catch-up batching did not advance the participant revision.");
                }
                if (sentFinalBatch)
                {
                    break;
                }
            }
            // A client already current, with LastRevision equal to catchupRevision, skips the loop
            // and receives just this empty final batch. So does a client whose last delivery was a
            // single chunked operation.
            if (!sentFinalBatch)
            {
                await client.SendHydrationAsync(new ServerOperationsMessage
                {
                    FromRevision = sentRevision,
                    ToRevision = catchupRevision,
                    IsFinal = true,
                }).ConfigureAwait(false);
            }
            await client.CompleteHydrationAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Catch-up failed for participant {ParticipantId}.", client.Participant.ParticipantId);
            try { await LeaveAsync(client).ConfigureAwait(false); }
            catch { /* The board may already be shutting down. */ }
            try { await client.DisposeAsync().ConfigureAwait(false); }
            catch { /* The socket is already gone. */ }
        }
    }

    /// <summary>
    /// Returns the next delivery starting just after fromRevision. It is either a batch of
    /// consecutive operations that fits the frame budget or one oversized operation to send on its
    /// own as chunked frames.
    /// </summary>
    private CatchupDelivery CreateCatchupDelivery(
        long fromRevision,
        long catchupRevision,
        AcceptedBoardOperation[] catchupOperations)
    {
        if (fromRevision < 0 || catchupRevision < fromRevision || catchupRevision > _revision)
        {
            throw new InvalidDataException("The requested catch-up revision range is invalid.");
        }
        // An empty range yields an empty final batch. HydrateClientAsync never requests one,
        // because its loop stops once the ranges meet.
        if (fromRevision == catchupRevision)
        {
            return new CatchupDelivery(new ServerOperationsMessage
            {
                FromRevision = fromRevision,
                ToRevision = catchupRevision,
                IsFinal = true,
            }, null);
        }
        var firstOperationIndex = Array.FindIndex(catchupOperations, operation => operation.Revision == fromRevision + 1);
        if (firstOperationIndex < 0)
        {
            throw new InvalidDataException("The retained operation log cannot satisfy the requested catch-up range.");
        }
        var first = catchupOperations[firstOperationIndex];
        // An operation too large for an ordinary message or a one-item batch is returned on its
        // own as a clone. It is then streamed through the chunked-transfer frames.
        if (!CanSendAsOrdinaryOperation(first))
        {
            return new CatchupDelivery(null, Clone(first));
        }

        var maximumFrameBytes = GetCatchupBatchBudget();
        var selected = new List<AcceptedBoardOperation>();
        var serializedItemBytes = 0;
        for (var index = firstOperationIndex; index < catchupOperations.Length; index++)
        {
            var operation = catchupOperations[index];
            if (operation.Revision > catchupRevision)
            {
                break;
            }
            // The operations taken must be consecutive revisions starting at fromRevision plus
            // one. A gap means the captured array cannot reproduce the history.
            if (operation.Revision != fromRevision + selected.Count + 1)
            {
                throw new InvalidDataException("The retained operation log has a catch-up revision gap.");
            }
            // The batch stops just before an oversized operation. That operation becomes the first
            // item of the next delivery and is sent alone.
            if (!CanSendAsOrdinaryOperation(operation))
            {
                break;
            }
            var operationBytes = CollaborationProtocolJson.Serialize(operation).Length;
            // The length is estimated from the empty batch's serialized size plus the item bytes
            // plus one separator between adjacent items. For example, a skeleton of 80 bytes with
            // items of 300 and 400 bytes gives 80 + 700 + 1 = 781.
            var candidateLength = GetCatchupMessageLength(
                fromRevision,
                operation.Revision,
                isFinal: false,
                serializedItemBytes + operationBytes,
                selected.Count + 1);
            if (candidateLength > maximumFrameBytes)
            {
                break;
            }
            selected.Add(operation);
            serializedItemBytes += operationBytes;
        }
        // Reached only when the first operation passed CanSendAsOrdinaryOperation yet still
        // exceeded the estimate.
        if (selected.Count == 0)
        {
            throw new InvalidDataException("A durable operation exceeds the catch-up frame budget.");
        }
        var toRevision = selected[^1].Revision;
        var batch = new ServerOperationsMessage
        {
            FromRevision = fromRevision,
            ToRevision = toRevision,
            IsFinal = toRevision == catchupRevision,
            Items = selected,
        };
        // The finished batch is serialized once more, so an estimate that differs from the real
        // size cannot produce an oversized frame.
        if (CollaborationProtocolJson.Serialize(batch).Length > maximumFrameBytes)
        {
            throw new InvalidDataException("A durable operation exceeds the catch-up frame budget.");
        }
        return new CatchupDelivery(batch, null);
    }

    /// <summary>
    /// Keeps a margin of one eighth of the message limit, capped at 1024 bytes, with a floor of
    /// 1024. A 65536-byte limit gives 64512, a 4096-byte limit gives 3584, and an 800-byte limit
    /// still gives 1024.
    /// </summary>
    private int GetCatchupBatchBudget()
    {
        var margin = Math.Min(1024, _maximumMessageBytes / 8);
        return Math.Max(1024, _maximumMessageBytes - margin);
    }

    /// <summary>
    /// checked arithmetic turns an overflowing sum into an OverflowException instead of a negative
    /// length that would pass the budget comparison.
    /// </summary>
    private static int GetCatchupMessageLength(
        long fromRevision,
        long toRevision,
        bool isFinal,
        int serializedItemBytes,
        int itemCount)
    {
        var skeleton = CollaborationProtocolJson.Serialize(new ServerOperationsMessage
        {
            FromRevision = fromRevision,
            ToRevision = toRevision,
            IsFinal = isFinal,
        }).Length;
        return checked(skeleton + serializedItemBytes + Math.Max(0, itemCount - 1));
    }

    /// <summary>
    /// The registered instance must be this exact object, so a RoomClient that has been removed no
    /// longer counts as connected.
    /// </summary>
    private bool IsConnected(RoomClient client) =>
        _clients.TryGetValue(client.Participant.ParticipantId, out var current) && ReferenceEquals(current, client);

    /// <summary>
    /// Returns an independent mutable copy of the object by reparsing its raw text. A non-object
    /// element gives an empty object.
    /// </summary>
    private static JsonObject ToObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return [];
        }
        return JsonNode.Parse(element.GetRawText())?.AsObject() ?? [];
    }

    /// <summary>
    /// Clone detaches the payload from the incoming message's document, so the stored operation
    /// does not depend on that document staying alive. A delete's non-object payload becomes an
    /// empty object.
    /// </summary>
    private static JsonElement NormalizePayload(JsonElement payload) =>
        payload.ValueKind == JsonValueKind.Object
            ? payload.Clone()
            : JsonSerializer.SerializeToElement(new Dictionary<string, object?>());

    /// <summary>
    /// A delete matches on identity, action and versions alone. Other actions also need object
    /// payloads that are deeply equal, so key order and whitespace do not matter.
    /// </summary>
    private static bool DuplicateMatches(AcceptedBoardOperation accepted, ClientSubmitOperationMessage submitted)
    {
        if (accepted.BaseRevision != submitted.BaseRevision ||
            !string.Equals(accepted.EntityKind, submitted.EntityKind, StringComparison.Ordinal) ||
            !string.Equals(accepted.EntityId, submitted.EntityId, StringComparison.Ordinal) ||
            !string.Equals(accepted.Action, submitted.Action, StringComparison.Ordinal) ||
            accepted.ExpectedEntityVersion != submitted.ExpectedEntityVersion)
        {
            return false;
        }
        if (accepted.Action == "delete")
        {
            return true;
        }
        return accepted.Payload.ValueKind == JsonValueKind.Object &&
            submitted.Payload.ValueKind == JsonValueKind.Object &&
            JsonNode.DeepEquals(JsonNode.Parse(accepted.Payload.GetRawText()), JsonNode.Parse(submitted.Payload.GetRawText()));
    }

    /// <summary>
    /// Deep copy by a JSON round trip, so a message built from the copy shares no state with the
    /// retained operation.
    /// </summary>
    private static AcceptedBoardOperation Clone(AcceptedBoardOperation operation) =>
        CollaborationProtocolJson.Deserialize<AcceptedBoardOperation>(CollaborationProtocolJson.Serialize(operation))!;

    /// <summary>
    /// New descriptor instances keep outgoing messages from holding the registered client's own
    /// descriptor.
    /// </summary>
    private static ParticipantDescriptor Clone(ParticipantDescriptor participant) =>
        new()
        {
            ParticipantId = participant.ParticipantId,
            UserId = participant.UserId,
            DisplayName = participant.DisplayName,
            Color = participant.Color,
        };

    /// <summary>
    /// Control characters are removed first, then surrounding whitespace is trimmed. An empty
    /// result becomes "Guest", and anything longer than 48 characters is cut to its first 48.
    /// </summary>
    private static string NormalizeDisplayName(string displayName)
    {
        var filtered = new string((displayName ?? string.Empty).Where(character => !char.IsControl(character)).ToArray()).Trim();
        return filtered.Length == 0 ? "Guest" : filtered[..Math.Min(filtered.Length, 48)];
    }

    /// <summary>
    /// Picks the first encoding, in the client's order of preference, that the server supports. An
    /// absent or empty list falls back to "br". A list with no supported entry throws, which fails
    /// the join.
    /// </summary>
    private static string SelectTransferEncoding(IReadOnlyList<string>? supported)
    {
        if (supported is null || supported.Count == 0)
        {
            return "br";
        }
        foreach (var encoding in supported)
        {
            if (CollaborationTransferEncodings.IsSupported(encoding))
            {
                return encoding;
            }
        }
        throw new InvalidDataException("The client does not support a collaboration transfer encoding offered by this server.");
    }

    /// <summary>
    /// Requires 1 to maximumLength characters, each a Unicode letter or digit or one of '.', '-',
    /// '_' and ':'. Whitespace and control characters are therefore excluded.
    /// </summary>
    private static bool SafeIdentifier(string value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maximumLength &&
        value.All(character => char.IsLetterOrDigit(character) || character is '.' or '-' or '_' or ':');

    private static bool ValidEntityId(string entityKind, string entityId)
    {
        if (entityKind == "board")
        {
            return string.Equals(entityId, "settings", StringComparison.Ordinal);
        }
        // The round-trip comparison accepts only the lowercase 32-digit form without hyphens. A
        // braced, hyphenated or uppercase spelling of the same GUID is refused, so one entity
        // cannot appear under two keys.
        return Guid.TryParse(entityId, out var parsed) &&
            parsed != Guid.Empty &&
            string.Equals(entityId, parsed.ToString("N"), StringComparison.Ordinal);
    }

    private static bool Finite(params double[] values) => values.All(double.IsFinite);

    private static bool WorldCoordinatesWithinBounds(double x, double y) =>
        Math.Abs(x) <= CollaborationProtocol.MaximumWorldCoordinateMagnitude && Math.Abs(y) <= CollaborationProtocol.MaximumWorldCoordinateMagnitude;

    /// <summary>
    /// The NUL separator cannot appear in identifiers that pass SafeIdentifier, so each validated
    /// kind and id pair maps to a distinct key.
    /// </summary>
    private static string EntityKey(string kind, string id) => $"{kind}\0{id}";

    /// <summary>
    /// RunContinuationsAsynchronously keeps a caller's continuation from running inline on the
    /// processor loop when a handler sets the result.
    /// </summary>
    private static TaskCompletionSource<T> Completion<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Cancellation can stop either the write or the wait. A command already written still runs
    /// even if its caller stops waiting.
    /// </summary>
    private async Task<T> EnqueueAsync<T>(
        RoomCommand command,
        Task<T> result,
        CancellationToken cancellationToken)
    {
        await _commands.Writer.WriteAsync(command, cancellationToken).ConfigureAwait(false);
        return await result.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the supplied limits before touching the store, so invalid limits fail without a
    /// load. The constructor validates them again.
    /// </summary>
    public static async Task<BoardRoom> CreateAsync(
        string boardId,
        IBoardEventStore store,
        int maximumParticipants,
        int maximumMessageBytes,
        CollaborationRoomCapacityLimits capacityLimits,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        capacityLimits = capacityLimits.Validate();

        var persisted = await store.LoadAsync(boardId, cancellationToken).ConfigureAwait(false);
        return new BoardRoom(
            boardId,
            store,
            maximumParticipants,
            maximumMessageBytes,
            capacityLimits,
            logger,
            persisted);
    }

    /// <summary>
    /// Sends the capacity rejection for a whole-message submission, including the entity's current
    /// version, or 0 if the entity does not exist.
    /// </summary>
    private async Task<bool> RejectIfAtCapacityAsync(RoomClient client, ClientSubmitOperationMessage operation)
    {
        if (!TryGetCapacityRejection(operation.EntityKind, operation.EntityId, out var code, out var message))
        {
            return false;
        }
        _entities.TryGetValue(EntityKey(operation.EntityKind, operation.EntityId), out var entity);
        await client.SendAsync(new ServerOperationRejectMessage
        {
            OperationId = operation.OperationId,
            Code = code,
            Message = message,
            CurrentRevision = _revision,
            CurrentEntityVersion = entity?.Version ?? 0,
        }).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Capacity check for a chunked start. Its rejection goes through RejectTransferAsync, which
    /// omits the entity version.
    /// </summary>
    private async Task<bool> RejectIfAtCapacityAsync(RoomClient client, ClientSubmitOperationStartMessage operation)
    {
        if (!TryGetCapacityRejection(operation.EntityKind, operation.EntityId, out var code, out var message))
        {
            return false;
        }
        await RejectTransferAsync(client, operation.OperationId, code, message).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The entity limit applies only to entities not yet in the projection, so existing entities,
    /// including tombstones, can still be changed when the board is full. The receipt limit applies
    /// to every new operation.
    /// </summary>
    private bool TryGetCapacityRejection(string entityKind, string entityId, out string code, out string message)
    {
        if (!_entities.ContainsKey(EntityKey(entityKind, entityId)) &&
            _entities.Count >= _capacityLimits.MaximumEntities)
        {
            code = EntityQuotaExceededCode;
            message = "The board has reached its configured entity limit.";
            return true;
        }
        if (_operationReceipts.Count >= _capacityLimits.MaximumDurableOperationReceipts)
        {
            code = OperationReceiptQuotaExceededCode;
            message = "The board has reached its configured durable operation-receipt limit.";
            return true;
        }
        code = string.Empty;
        message = string.Empty;
        return false;
    }

    /// <summary>
    /// Counts distinct entities across the snapshot and the retained operations. Duplicate entities
    /// inside the snapshot throw. An operation on an entity the snapshot already holds is not
    /// counted twice.
    /// </summary>
    private void ValidatePersistedCapacity(PersistedBoardState persisted)
    {
        if (persisted.Receipts.Count > _capacityLimits.MaximumDurableOperationReceipts)
        {
            throw new InvalidDataException("The durable board state exceeds the configured operation-receipt limit.");
        }

        var entities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entity in persisted.Snapshot?.Entities ?? [])
        {
            if (!entities.Add(EntityKey(entity.EntityKind, entity.EntityId)))
            {
                throw new InvalidDataException("The durable board snapshot contains a duplicate entity.");
            }
        }
        foreach (var operation in persisted.Operations)
        {
            entities.Add(EntityKey(operation.EntityKind, operation.EntityId));
        }
        if (entities.Count > _capacityLimits.MaximumEntities)
        {
            throw new InvalidDataException("The durable board state exceeds the configured entity limit.");
        }
    }

    /// <summary>
    /// Opens an assembly for a chunked submission after the same write, duplicate, validation and
    /// capacity checks as a whole-message submit. Each refusal marks the operation id as ignored,
    /// so the client's following chunks for it produce no further rejections.
    /// </summary>
    private async Task HandleOperationTransferStartAsync(OperationTransferStartCommand command)
    {
        if (!IsConnected(command.Client))
        {
            command.Completion.SetResult(false);
            return;
        }
        if (!command.Client.CanMutateBoard)
        {
            await RejectTransferAsync(command.Client, command.Message.OperationId, "writeForbidden", "This collaboration membership is read-only.").ConfigureAwait(false);
            IgnoreOperationTransfer(command.Client, command.Message.OperationId);
            command.Completion.SetResult(false);
            return;
        }
        var message = command.Message;
        // A new start clears any earlier ignore mark for this id, so a client can restart a
        // rejected transfer under the same operation id.
        RemoveIgnoredOperation(command.Client, message.OperationId);
        if (_operationReceipts.TryGetValue(message.OperationId, out var duplicate))
        {
            if (duplicate.Matches(message))
            {
                await command.Client.SendAsync(new ServerOperationAckMessage
                {
                    OperationId = duplicate.OperationId,
                    Revision = duplicate.Revision,
                    EntityVersion = duplicate.EntityVersion,
                    Duplicate = true,
                }).ConfigureAwait(false);
            }
            else
            {
                await RejectTransferAsync(command.Client, message.OperationId, "operationIdConflict", "The operation id is already associated with a different board mutation.").ConfigureAwait(false);
            }
            // The id is marked as ignored for matching and conflicting duplicates alike, because
            // no assembly is opened and the chunks that follow must be absorbed.
            IgnoreOperationTransfer(command.Client, message.OperationId);
            command.Completion.SetResult(duplicate.Matches(message));
            return;
        }
        if (!TryValidateOperationTransferStart(command.Client, message, out var code, out var error))
        {
            await RejectTransferAsync(command.Client, message.OperationId, code, error).ConfigureAwait(false);
            IgnoreOperationTransfer(command.Client, message.OperationId);
            command.Completion.SetResult(false);
            return;
        }
        if (await RejectIfAtCapacityAsync(command.Client, message).ConfigureAwait(false))
        {
            IgnoreOperationTransfer(command.Client, message.OperationId);
            command.Completion.SetResult(false);
            return;
        }
        // The client's previous assembly is disposed before the room-wide count is checked. A
        // client restarting its own transfer therefore frees its slot first.
        if (_operationAssemblies.Remove(command.Client, out var replaced))
        {
            replaced.Dispose();
        }
        if (_operationAssemblies.Count >= MaximumConcurrentOperationAssemblies)
        {
            await RejectTransferAsync(command.Client, message.OperationId, "operationAssemblyBusy", "The room is already assembling the maximum number of large operations.").ConfigureAwait(false);
            IgnoreOperationTransfer(command.Client, message.OperationId);
            command.Completion.SetResult(false);
            return;
        }
        var assembly = new IncomingOperationAssembly(message);
        _operationAssemblies.Add(command.Client, assembly);
        // The expiry timer carries the assembly's generation. A timer left over from a replaced or
        // finished assembly then finds a different generation and does nothing.
        QueueOperationAssemblyExpiry(command.Client, message.OperationId, assembly.Generation, assembly.ExpiryToken);
        command.Completion.SetResult(true);
    }

    /// <summary>
    /// Appends one chunk to the client's open assembly. Chunks for an ignored id complete as true
    /// with no reply. A chunk with no matching assembly, one sent without write permission, or one
    /// that fails to append discards the transfer, marks the id as ignored and sends one rejection.
    /// </summary>
    private async Task HandleOperationTransferChunkAsync(OperationTransferChunkCommand command)
    {
        // The ignore check runs before the connection check, so chunks still queued after a
        // rejection are absorbed even if the client has since left.
        if (IsIgnoredOperation(command.Client, command.Message.OperationId))
        {
            command.Completion.SetResult(true);
            return;
        }
        if (!IsConnected(command.Client) || !_operationAssemblies.TryGetValue(command.Client, out var assembly) ||
            !string.Equals(assembly.Start.OperationId, command.Message.OperationId, StringComparison.Ordinal))
        {
            await RejectTransferAsync(
                command.Client,
                command.Message.OperationId,
                "operationAssemblyMissing",
                "The large operation has no active assembly. Restart the transfer from its start frame.").ConfigureAwait(false);
            IgnoreOperationTransfer(command.Client, command.Message.OperationId);
            command.Completion.SetResult(false);
            return;
        }
        // Write permission is checked again on every chunk, not only at the start.
        if (!command.Client.CanMutateBoard)
        {
            RemoveOperationTransfer(command.Client);
            IgnoreOperationTransfer(command.Client, command.Message.OperationId);
            await RejectTransferAsync(command.Client, command.Message.OperationId, "writeForbidden", "This collaboration membership is read-only.").ConfigureAwait(false);
            command.Completion.SetResult(false);
            return;
        }
        try
        {
            assembly.Append(command.Message.Index, command.Message.Data);
            command.Completion.SetResult(true);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or OverflowException)
        {
            RemoveOperationTransfer(command.Client);
            IgnoreOperationTransfer(command.Client, command.Message.OperationId);
            await RejectTransferAsync(command.Client, command.Message.OperationId, "operationChunkInvalid", exception.Message).ConfigureAwait(false);
            command.Completion.SetResult(false);
        }
    }

    /// <summary>
    /// Discards the assembly only if it is still the same one: same client, generation and
    /// operation id. The rejection is sent only if the client is still registered.
    /// </summary>
    private async Task HandleOperationTransferExpiredAsync(OperationTransferExpiredCommand command)
    {
        if (!_operationAssemblies.TryGetValue(command.Client, out var assembly) ||
            assembly.Generation != command.Generation ||
            !string.Equals(assembly.Start.OperationId, command.OperationId, StringComparison.Ordinal))
        {
            command.Completion.SetResult(false);
            return;
        }
        RemoveOperationTransfer(command.Client);
        if (IsConnected(command.Client))
        {
            await RejectTransferAsync(command.Client, command.OperationId, "operationAssemblyTimedOut", "The large operation transfer timed out before all chunks arrived.").ConfigureAwait(false);
        }
        command.Completion.SetResult(true);
    }

    /// <summary>
    /// Mirrors TryValidate for a start frame. Chunked transfers allow only upsert and patch. The
    /// encoding must equal the one negotiated at join, and the codec's descriptor check supplies
    /// its own message when it throws InvalidDataException. Version conflicts are not checked here.
    /// </summary>
    private bool TryValidateOperationTransferStart(RoomClient client, ClientSubmitOperationStartMessage message, out string code, out string error)
    {
        code = "operationTransferInvalid";
        error = string.Empty;
        try
        {
            if (!SafeIdentifier(message.OperationId, 128)) error = "operationId must be a non-empty safe identifier.";
            else if (message.BaseRevision < 0 || message.BaseRevision > _revision) { code = "futureRevision"; error = "baseRevision is ahead of the server revision."; }
            else if (!CollaborationEntityKinds.IsSupported(message.EntityKind) || !ValidEntityId(message.EntityKind, message.EntityId)) error = "The operation entity identity is invalid.";
            else if (!CollaborationOperationActions.IsSupported(message.Action) || message.Action == "delete") error = "Chunked transfers require an upsert or patch object payload.";
            else if (message.ExpectedEntityVersion is not >= 0) error = "expectedEntityVersion must be a non-negative value.";
            else if (!string.Equals(message.Encoding, client.TransferEncoding, StringComparison.Ordinal)) error = "The operation transfer encoding does not match the negotiated room encoding.";
            else if (message.ChunkCount <= 0 || message.ChunkCount > CollaborationProtocol.MaximumTransferChunkCount || message.ChunkCount > message.EncodedLength) error = "The operation transfer chunk count is outside the allowed range.";
            else
            {
                CollaborationTransferCodec.ValidateDescriptor(message.Encoding, message.EncodedLength, message.PayloadLength, message.PayloadSha256, CollaborationProtocol.MaximumOperationPayloadBytes);
                return true;
            }
        }
        catch (InvalidDataException exception) { error = exception.Message; }
        return false;
    }

    private async Task RejectTransferAsync(RoomClient client, string operationId, string code, string message)
    {
        // A rejection for a client that is no longer registered is dropped without an error.
        if (!IsConnected(client)) return;
        await client.SendAsync(new ServerOperationRejectMessage
        {
            OperationId = operationId,
            Code = code,
            Message = message,
            CurrentRevision = _revision,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a background delay of OperationAssemblyTimeout, then queues an expiry command.
    /// Disposing the assembly cancels the token and ends the delay quietly. Any error from
    /// queueing, such as the channel being completed at stop, is swallowed.
    /// </summary>
    private void QueueOperationAssemblyExpiry(RoomClient client, string operationId, Guid generation, CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(OperationAssemblyTimeout, cancellationToken).ConfigureAwait(false);
                var completion = Completion<bool>();
                await EnqueueAsync(new OperationTransferExpiredCommand(client, operationId, generation, completion), completion.Task, CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch { /* The board may shut down before the timeout. */ }
        });
    }

    private void RemoveOperationTransfer(RoomClient client)
    {
        if (_operationAssemblies.Remove(client, out var assembly))
        {
            assembly.Dispose();
        }
        // Removing the client's ignored set here means a client that leaves or is stopped leaves
        // no per-client state behind.
        _ignoredOperationTransfers.Remove(client);
    }

    private void IgnoreOperationTransfer(RoomClient client, string operationId)
    {
        if (!_ignoredOperationTransfers.TryGetValue(client, out var ignored))
        {
            ignored = new(StringComparer.Ordinal);
            _ignoredOperationTransfers.Add(client, ignored);
        }
        // The set is cleared when it reaches 64 entries. After that, a late chunk for an older
        // ignored id gets an operationAssemblyMissing rejection instead of being absorbed.
        if (ignored.Count >= MaximumIgnoredOperationIdsPerClient)
        {
            ignored.Clear();
        }
        ignored.Add(operationId);
    }

    private bool IsIgnoredOperation(RoomClient client, string operationId) =>
        _ignoredOperationTransfers.TryGetValue(client, out var ignored) && ignored.Contains(operationId);

    private void RemoveIgnoredOperation(RoomClient client, string operationId)
    {
        if (!_ignoredOperationTransfers.TryGetValue(client, out var ignored))
        {
            return;
        }
        ignored.Remove(operationId);
        // An empty set is removed, so the dictionary holds entries only for clients with ignored
        // ids.
        if (ignored.Count == 0)
        {
            _ignoredOperationTransfers.Remove(client);
        }
    }

    /// <summary>
    /// An operation counts as ordinary only if it fits the message limit as a single message and
    /// also fits the catch-up budget as a one-item batch. Otherwise catch-up sends it as chunked
    /// frames.
    /// </summary>
    private bool CanSendAsOrdinaryOperation(AcceptedBoardOperation operation)
    {
        var ordinaryEnvelope = new ServerOperationMessage { Operation = operation };
        if (CollaborationProtocolJson.Serialize(ordinaryEnvelope).Length > _maximumMessageBytes)
        {
            return false;
        }
        var singleOperationCatchup = new ServerOperationsMessage
        {
            FromRevision = operation.Revision - 1,
            ToRevision = operation.Revision,
            IsFinal = false,
            Items = [operation],
        };
        return CollaborationProtocolJson.Serialize(singleOperationCatchup).Length <= GetCatchupBatchBudget();
    }

    private async Task BroadcastAcceptedOperationAsync(AcceptedBoardOperation operation, string exceptParticipantId)
    {
        var ordinaryEnvelope = new ServerOperationMessage { Operation = Clone(operation) };
        var ordinaryBytes = CollaborationProtocolJson.Serialize(ordinaryEnvelope);
        var recipients = _clients.Values
            .Where(client => client.Participant.ParticipantId != exceptParticipantId)
            .ToArray();
        // Small operations go to everyone as the same serialized bytes. Larger ones are chunked
        // once per transfer encoding in use, and each recipient gets the frame sequence for its
        // own encoding.
        var sends = ordinaryBytes.Length <= _maximumMessageBytes
            ? recipients.Select(client => SendBroadcastFramesAsync(client, [ordinaryBytes]))
            : recipients
                .GroupBy(client => client.TransferEncoding, StringComparer.Ordinal)
                .SelectMany(encodingGroup =>
                {
                    // Encode each selected representation at most once per accepted operation.
                    var transferFrames = CreateAcceptedOperationTransferFrames(operation, encodingGroup.Key);
                    return encodingGroup.Select(client => SendBroadcastFramesAsync(client, transferFrames));
                });
        await Task.WhenAll(sends).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the frames as one sequence so the frames of one operation stay together for this
    /// client. A failure is logged and swallowed, so one client cannot fail the broadcast.
    /// </summary>
    private async Task SendBroadcastFramesAsync(RoomClient client, IReadOnlyList<byte[]> frames)
    {
        try { await client.SendSequenceAsync(frames).ConfigureAwait(false); }
        catch (Exception exception) { _logger.LogDebug(exception, "Could not send operation to participant {ParticipantId}.", client.Participant.ParticipantId); }
    }

    /// <summary>
    /// Chooses the ordinary message or chunked frames in the same way as the broadcast. hydrating
    /// routes the frames through the client's hydration sending path instead of the live one.
    /// </summary>
    private Task SendAcceptedOperationAsync(RoomClient client, AcceptedBoardOperation operation, bool hydrating)
    {
        var ordinaryEnvelope = new ServerOperationMessage { Operation = Clone(operation) };
        var ordinaryBytes = CollaborationProtocolJson.Serialize(ordinaryEnvelope);
        if (ordinaryBytes.Length <= _maximumMessageBytes)
        {
            return hydrating ? client.SendHydrationSequenceAsync([ordinaryBytes]) : client.SendSequenceAsync([ordinaryBytes]);
        }
        var frames = CreateAcceptedOperationTransferFrames(operation, client.TransferEncoding);
        return hydrating ? client.SendHydrationSequenceAsync(frames) : client.SendSequenceAsync(frames);
    }

    /// <summary>
    /// Builds a start frame with the operation's metadata and the encoded payload's length and
    /// hash, then one frame per chunk, then an end frame. For example, three chunks give five
    /// frames.
    /// </summary>
    private byte[][] CreateAcceptedOperationTransferFrames(AcceptedBoardOperation operation, string transferEncoding)
    {
        var payloadBytes = Encoding.UTF8.GetBytes(operation.Payload.GetRawText());
        var encoded = CollaborationTransferCodec.Encode(payloadBytes, CollaborationProtocol.MaximumOperationPayloadBytes, transferEncoding);
        // The chunk size comes from the message limit, so each chunk frame stays within what one
        // message may carry.
        var chunkBytes = CollaborationTransferCodec.GetChunkByteCount(_maximumMessageBytes);
        var chunkCount = CollaborationTransferCodec.GetChunkCount(encoded.Bytes.Length, chunkBytes);
        var frames = new List<byte[]>(chunkCount + 2)
        {
            CollaborationProtocolJson.Serialize(new ServerOperationStartMessage
            {
                OperationId = operation.OperationId,
                BoardId = operation.BoardId,
                ActorParticipantId = operation.ActorParticipantId,
                ActorUserId = operation.ActorUserId,
                BaseRevision = operation.BaseRevision,
                Revision = operation.Revision,
                EntityKind = operation.EntityKind,
                EntityId = operation.EntityId,
                Action = operation.Action,
                ExpectedEntityVersion = operation.ExpectedEntityVersion,
                EntityVersion = operation.EntityVersion,
                AcceptedAt = operation.AcceptedAt,
                Encoding = transferEncoding,
                PayloadLength = encoded.PayloadLength,
                EncodedLength = encoded.Bytes.Length,
                PayloadSha256 = encoded.PayloadSha256,
                ChunkCount = chunkCount,
            }),
        };
        for (var index = 0; index < chunkCount; index++)
        {
            frames.Add(CollaborationProtocolJson.Serialize(new ServerOperationChunkMessage
            {
                OperationId = operation.OperationId,
                Index = index,
                Data = CollaborationTransferCodec.EncodeChunk(encoded.Bytes, index, chunkBytes),
            }));
        }
        frames.Add(CollaborationProtocolJson.Serialize(new ServerOperationEndMessage { OperationId = operation.OperationId }));
        return frames.ToArray();
    }

    /// <summary>
    /// Streams the checkpoint as start, chunk and end frames in the client's negotiated encoding,
    /// limited by the snapshot payload maximum rather than the operation maximum.
    /// </summary>
    private async Task SendSnapshotCheckpointAsync(RoomClient client, BoardStateSnapshot snapshot)
    {
        var payload = CollaborationProtocolJson.Serialize(snapshot);
        var encoded = CollaborationTransferCodec.Encode(payload, CollaborationProtocol.MaximumSnapshotPayloadBytes, client.TransferEncoding);
        var chunkBytes = CollaborationTransferCodec.GetChunkByteCount(_maximumMessageBytes);
        var chunkCount = CollaborationTransferCodec.GetChunkCount(encoded.Bytes.Length, chunkBytes);
        // Includes the snapshot revision and a fresh GUID, so each client's snapshot transfer gets
        // its own transfer id.
        var transferId = $"snapshot_{snapshot.Revision}_{Guid.NewGuid():N}";
        await client.SendHydrationAsync(new ServerSnapshotStartMessage
        {
            TransferId = transferId,
            BoardId = snapshot.BoardId,
            Revision = snapshot.Revision,
            Encoding = client.TransferEncoding,
            PayloadLength = encoded.PayloadLength,
            EncodedLength = encoded.Bytes.Length,
            PayloadSha256 = encoded.PayloadSha256,
            ChunkCount = chunkCount,
        }).ConfigureAwait(false);
        for (var index = 0; index < chunkCount; index++)
        {
            await client.SendHydrationAsync(new ServerSnapshotChunkMessage
            {
                TransferId = transferId,
                Index = index,
                Data = CollaborationTransferCodec.EncodeChunk(encoded.Bytes, index, chunkBytes),
            }).ConfigureAwait(false);
        }
        await client.SendHydrationAsync(new ServerSnapshotEndMessage { TransferId = transferId }).ConfigureAwait(false);
    }

    /// <summary>
    /// Immutable projection entry. Apply always replaces it with a new record instead of changing
    /// its fields. FieldVersions records, per field name, the entity version that last wrote it.
    /// </summary>
    private sealed record EntityState(
        string Kind,
        string Id,
        long Version,
        bool IsDeleted,
        JsonObject State,
        Dictionary<string, long> FieldVersions);

    /// <summary>
    /// Every delivery created by CreateCatchupDelivery sets exactly one of these: either a batch or
    /// a single oversized operation.
    /// </summary>
    private sealed record CatchupDelivery(
        ServerOperationsMessage? Batch,
        AcceptedBoardOperation? Operation);

    /// <summary>
    /// Base for every queued command. Fail lets the processor loop and HandleStopAsync fault a
    /// command without knowing its result type.
    /// </summary>
    private abstract record RoomCommand
    {
        public abstract void Fail(Exception exception);
    }

    private sealed record JoinCommand(
        WebSocket Socket,
        ClientHelloMessage Hello,
        CollaborationConnectionAuthorization Authorization,
        TaskCompletionSource<RoomClient> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }
    private sealed record SubmitCommand(
        RoomClient Client,
        ClientSubmitOperationMessage Message,
        TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }

    private sealed record PresenceCommand(RoomClient Client, ClientPresenceMessage Message, TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }
    private sealed record InvalidateHostedGrantCommand(
        string GrantId,
        TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }
    private sealed record LeaveCommand(RoomClient Client, TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }
    private sealed record StopCommand(TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }

    /// <summary>
    /// Collects the encoded chunks of one incoming chunked operation, in order. It also owns the
    /// cancellation source that stops the assembly's expiry timer.
    /// </summary>
    private sealed class IncomingOperationAssembly : IDisposable
    {
        private readonly MemoryStream _encoded;
        private int _nextIndex;
        private readonly CancellationTokenSource _expiry = new();

        public IncomingOperationAssembly(ClientSubmitOperationStartMessage start)
        {
            Start = start;
            Generation = Guid.NewGuid();
            // The initial buffer is capped at 1 MiB however large the declared encoded length is.
            // The stream grows only as chunks actually arrive.
            _encoded = new MemoryStream(Math.Min(start.EncodedLength, 1024 * 1024));
        }

        public ClientSubmitOperationStartMessage Start { get; }
        public Guid Generation { get; }
        public CancellationToken ExpiryToken => _expiry.Token;

        /// <summary>
        /// Chunks must arrive with indexes 0, 1, 2 and so on, below the declared count. The bytes
        /// received may never exceed the declared encoded length. A chunk that breaks either rule
        /// throws before anything is written.
        /// </summary>
        public void Append(int index, string data)
        {
            if (index != _nextIndex || index >= Start.ChunkCount)
            {
                throw new InvalidDataException("Large-operation chunks must be contiguous and ordered.");
            }
            var bytes = CollaborationTransferCodec.DecodeChunk(data);
            if (_encoded.Length + bytes.Length > Start.EncodedLength)
            {
                throw new InvalidDataException("The large operation exceeds its declared encoded length.");
            }
            _encoded.Write(bytes, 0, bytes.Length);
            _nextIndex++;
        }

        /// <summary>
        /// Requires every declared chunk and exactly the declared encoded length. The codec then
        /// decodes the bytes and checks the payload length and hash against the start frame.
        /// </summary>
        public byte[] Complete()
        {
            if (_nextIndex != Start.ChunkCount || _encoded.Length != Start.EncodedLength)
            {
                throw new InvalidDataException("The large operation transfer is incomplete.");
            }
            return CollaborationTransferCodec.Decode(_encoded.ToArray(), Start.Encoding, Start.EncodedLength, Start.PayloadLength, Start.PayloadSha256, CollaborationProtocol.MaximumOperationPayloadBytes);
        }

        public void Dispose()
        {
            // Cancelling before disposing ends the pending expiry delay, so a discarded assembly
            // never queues an expiry command.
            _expiry.Cancel();
            _expiry.Dispose();
            _encoded.Dispose();
        }
    }

    private sealed record OperationTransferStartCommand(
        RoomClient Client,
        ClientSubmitOperationStartMessage Message,
        TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }

    private sealed record OperationTransferChunkCommand(
        RoomClient Client,
        ClientSubmitOperationChunkMessage Message,
        TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }

    private sealed record OperationTransferCommitCommand(
        RoomClient Client,
        ClientSubmitOperationCommitMessage Message,
        TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }

    /// <summary>
    /// Generation ties the expiry to one specific assembly, so HandleOperationTransferExpiredAsync
    /// can ignore an expiry that belongs to a replaced or finished assembly.
    /// </summary>
    private sealed record OperationTransferExpiredCommand(
        RoomClient Client,
        string OperationId,
        Guid Generation,
        TaskCompletionSource<bool> Completion) : RoomCommand
    {
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
    }
}
