/*
 * Keeps one board tab in sync with a collaboration room by connecting through a transport,
 * hydrating the board from snapshot and operation messages, and turning committed local edits into
 * durable outbox operations that are replayed one at a time. Transport events go onto a
 * single-reader inbound channel and local edit batches onto a second single-reader channel, each
 * drained by a worker started in the constructor. Flags, id sets and history stacks are shared
 * across threads under the _gate lock, while board and view-model work runs through the
 * dispatcher. Hydration may first seed a fresh host or merge offline edits against a saved
 * checkpoint. StartAsync runs once, and DisposeAsync tears everything down.
 */
using InRef.Collaboration.Application;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace InRef.ViewModels;

internal sealed partial class CollaborationTabSession : IAsyncDisposable
{
    /// <summary>
    /// Per-session cap on asset materializations in flight. Once _assetMaterializations reaches
    /// this count, TryRequestAssetMaterialization answers CapacityExhausted and
    /// HasAvailableAssetMaterializationCapacity reports false.
    /// </summary>
    private const int MaxConcurrentAssetMaterializationsPerSession = 2;
    /// <summary>
    /// Cap shared by every session in the process through the static
    /// GlobalAssetMaterializationSlots semaphore. A request that passed the per-session check may
    /// still wait here before its download begins.
    /// </summary>
    private const int MaxConcurrentAssetMaterializationsGlobal = 4;
    /// <summary>
    /// Pins materialized assets per entity. The constructor wraps the apply and delete callbacks
    /// with it, local edits release the pins of the entities they touch, and DisposeAsync drains
    /// and releases whatever is still held.
    /// </summary>
    private readonly CollaborationAssetPinRegistry _assetPinRegistry = new();
    /// <summary>
    /// Called with entity kind, entity id, action and payload. It returns the payload to send,
    /// which may carry an asset descriptor, plus the local file path that backs that asset.
    /// </summary>
    private readonly Func<string, string, string, JsonElement, CancellationToken, Task<CollaborationPreparedAssetPayload>> _prepareOutgoingAsset;
    private readonly Action<string, JsonElement> _applyMaterializedAsset;
    private readonly Action<string, string> _clearMaterializedAsset;
    /// <summary>
    /// Maps an asset's SHA-256 to the local file it was prepared from. RegisterUploadSource fills
    /// it, and EnsureOperationAssetUploadedAsync reads it when the operation is finally sent. When
    /// the same hash is registered again, the later path replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, string> _assetUploadSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the keys of materializations in flight, in the form "entityId|version|sha256". Its
    /// count is what the per-session cap is measured against.
    /// </summary>
    private readonly HashSet<string> _assetMaterializations = new(StringComparer.Ordinal);
    /// <summary>
    /// Entity ids with a materialization in flight. A second request for the same entity is
    /// reported AlreadyPending even when its version or hash differs from the running one.
    /// </summary>
    private readonly HashSet<string> _assetMaterializationEntities = new(StringComparer.Ordinal);
    /// <summary>
    /// Earliest time at which a failed materialization key may be tried again. A success clears the
    /// entry, and disposal stops new entries from being added.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _assetRetryAfter = new(StringComparer.Ordinal);
    private static readonly TimeSpan AssetRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly SemaphoreSlim GlobalAssetMaterializationSlots = new(MaxConcurrentAssetMaterializationsGlobal, MaxConcurrentAssetMaterializationsGlobal);
    private readonly string _assetCacheRoot;
    /// <summary>
    /// Completes true when there is no checkpoint to merge or when the merge finished, and false
    /// when reconciliation failed. The local mutation worker waits on it before handling any batch.
    /// </summary>
    private readonly TaskCompletionSource<bool> _offlineReconciliationReady = NewCompletion();
    private readonly object _gate = new();
    /// <summary>
    /// Both StartAsync and each reconnect attempt wait this long for hydration to finish. If it
    /// does not, WaitAsync throws a TimeoutException, which counts as a failed attempt.
    /// </summary>
    private readonly TimeSpan _hydrationTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Period of the presence timer. A tick sends only when the sample changed or a heartbeat is
    /// due, so most ticks do nothing.
    /// </summary>
    private readonly TimeSpan _presenceInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// When a sample exists and nothing has been sent for this long, the latest sample is sent
    /// again even though it has not changed.
    /// </summary>
    private readonly TimeSpan _presenceHeartbeatInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Cancelled in DisposeAsync. Its token ends both workers, the reconnect delays, transport
    /// calls and the outbox retry loops.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Carries batches of committed local edits. The only writer is OnMutationsCommitted and the
    /// only reader is ProcessLocalMutationsAsync, which matches the single-reader and single-writer
    /// options.
    /// </summary>
    private readonly Channel<QueuedLocalMutationBatch> _localMutations = Channel.CreateUnbounded<QueuedLocalMutationBatch>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true
    });
    /// <summary>
    /// Carries handlers for server and transport events. Many transport callbacks write to it, but
    /// ProcessInboundAsync runs the handlers one at a time in arrival order, so no two handlers
    /// overlap.
    /// </summary>
    private readonly Channel<Func<Task>> _inbound = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });
    /// <summary>
    /// Lets only one replay pass at a time check and claim _inflightOperationId.
    /// </summary>
    private readonly SemaphoreSlim _replayGate = new(1, 1);
    /// <summary>
    /// Lets only one undo or redo dispatch run at a time.
    /// </summary>
    private readonly SemaphoreSlim _historyGate = new(1, 1);
    /// <summary>
    /// Maps the id of each locally created operation still waiting for a server answer to the
    /// mutation that produced it. The acknowledgement uses this to promote baseline versions and
    /// record history. While any entry remains, history and checkpoint capture are blocked.
    /// </summary>
    private readonly Dictionary<string, LocalOperationContext> _localContexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps the id of an undo or redo operation waiting for an answer to the record that was popped
    /// for it. The record moves to the other stack on acknowledgement and goes back to its own
    /// stack on rejection.
    /// </summary>
    private readonly Dictionary<string, HistoryDispatch> _historyDispatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of operations whose effect is already projected on the board.
    /// ApplyPendingProjectionAsync skips these, so re-hydration does not apply the same queued edit
    /// a second time.
    /// </summary>
    private readonly HashSet<string> _locallyAppliedOperationIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of accepted operations received during the current hydration. CompleteHydrationAsync
    /// drops outbox entries with these ids, because the server took them even though their
    /// acknowledgement never arrived. ResetHydration clears the set.
    /// </summary>
    private readonly HashSet<string> _seenAcceptedOperationIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Checkpoint saved by an earlier session. When its authorization scope matches the current
    /// one, hydration merges the offline edits made against it.
    /// </summary>
    private readonly CollaborationClientCheckpointState _resumeCheckpoint;
    /// <summary>
    /// Receives each new checkpoint built by PersistCheckpointIfQuiescentAsync. When this is null,
    /// no checkpoint is ever captured.
    /// </summary>
    private readonly Action<CollaborationClientCheckpointState> _checkpointChanged;
    private readonly Uri _checkpointOrigin;
    /// <summary>
    /// Lets only one checkpoint capture run at a time.
    /// </summary>
    private readonly SemaphoreSlim _checkpointCaptureGate = new(1, 1);
    /// <summary>
    /// Ids of the rebased offline operations. Reconciliation counts as in progress until every one
    /// of them has been acknowledged.
    /// </summary>
    private readonly HashSet<string> _offlineReconciliationOperationIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot of the local board taken at rebase time, keyed by EntityKey. Edits made while
    /// reconciliation is pending keep it current, and it is put back on the board if the merge
    /// fails.
    /// </summary>
    private readonly Dictionary<string, CollaborationTrackedEntityState> _detachedLocalEntities = new(StringComparer.Ordinal);
    /// <summary>
    /// Background task that queues the rebased operations. DisposeAsync awaits it.
    /// </summary>
    private Task _offlineReconciliationTask;
    /// <summary>
    /// Local mutation sequence read when the merge took its inputs. Batches at or below this number
    /// were already part of the merge, so the worker skips them.
    /// </summary>
    private long _offlineMutationCutoff;
    private bool _offlineReconciliationPending;
    private bool _offlineReconciliationInProgress;
    private string _offlineReconciliationFailure;
    /// <summary>
    /// Checkpoint entity states that the tracker was rebased onto. They serve as the common base of
    /// the three-way offline merge.
    /// </summary>
    private IReadOnlyList<CollaborationTrackedEntityState> _checkpointBaseline = Array.Empty<CollaborationTrackedEntityState>();
    /// <summary>
    /// Replaced by ResetHydration before every connection attempt. Hydration completes it with
    /// true, and failures fault it. StartAsync and the reconnect loop both wait on it.
    /// </summary>
    private TaskCompletionSource<bool> _hydrationCompletion = NewCompletion();
    /// <summary>
    /// Latest remote presence message per participant that has not yet been drawn on the UI.
    /// </summary>
    private readonly Dictionary<string, ServerPresenceMessage> _pendingRemotePresence = new(StringComparer.Ordinal);
    /// <summary>
    /// Undo stack of accepted edits. Pushing a new local record clears the redo stack.
    /// </summary>
    private readonly Stack<HistoryRecord> _undoHistory = new();
    private readonly Stack<HistoryRecord> _redoHistory = new();
    /// <summary>
    /// Gate for the local mutation worker. It is set true at once when no seeding was requested.
    /// Otherwise it is set true after the seed operations are queued, or false when seeding fails.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initialSeedQueueReady = NewCompletion();
    /// <summary>
    /// Ids of the seed upserts. Seeding counts as in progress until every one of them has been
    /// acknowledged.
    /// </summary>
    private readonly HashSet<string> _initialSeedOperationIds = new(StringComparer.Ordinal);
    private readonly BoardTabViewModel _tab;
    private readonly CollaborationBoardChangeTracker _tracker;
    private readonly CollaborationOutboxStore _outbox;
    private CollaborationInviteLink _invitation;
    private string _proClaim;
    private readonly Func<CancellationToken, Task<CollaborationSessionCredentials>> _refreshCredentials;
    private readonly string _displayName;
    private readonly string _clientInstanceId;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string, string, JsonElement> _applyEntityState;
    private readonly Action<string, string> _deleteEntity;
    private readonly CollaborationClientTransport _transport;
    /// <summary>
    /// Host process owned by this session, which DisposeAsync also disposes.
    /// </summary>
    private readonly CollaborationHostProcess _ownedHost;
    /// <summary>
    /// When true, a fresh server with an empty outbox and no checkpoint receives the local board as
    /// a set of upserts.
    /// </summary>
    private readonly bool _seedLocalStateForFreshHost;
    private readonly Task _localMutationWorker;
    private readonly Task _inboundWorker;
    /// <summary>
    /// Created stopped. StartAsync starts it at _presenceInterval and DisposeAsync stops it again.
    /// </summary>
    private readonly Timer _presenceTimer;
    /// <summary>
    /// The reconnect loop currently running. StartReconnectLoop keeps this to a single loop at a
    /// time.
    /// </summary>
    private Task _reconnectTask;
    /// <summary>
    /// Latest local pointer and camera sample. It stays null until UpdateLocalPresence is first
    /// called.
    /// </summary>
    private LocalPresenceSample? _pendingPresence;
    /// <summary>
    /// Id of the operation that was sent and has not yet been acknowledged or rejected. While it is
    /// set, replay sends nothing else, so outbox entries reach the server strictly one by one.
    /// </summary>
    private string _inflightOperationId;
    private string _selfParticipantId;
    /// <summary>
    /// Last applied server revision. It is read and written through Interlocked because several
    /// threads touch it.
    /// </summary>
    private long _currentRevision;
    /// <summary>
    /// Revision sent in the latest hello. A catch-up stream from revision 0 resets the board only
    /// when this is 0, and a viewer that resumed above 0 is sent through origin rehydration.
    /// </summary>
    private long _helloRevision;
    /// <summary>
    /// Grows by one for each outgoing presence message.
    /// </summary>
    private long _presenceSequence;
    private DateTimeOffset _lastPresenceSentUtc;
    /// <summary>
    /// Batches written to the local channel and not yet fully handled. A non-zero count blocks
    /// history and checkpoint capture.
    /// </summary>
    private int _pendingLocalMutationBatches;
    /// <summary>
    /// Number of upcoming connection closures caused by deliberate reconnects.
    /// HandleConnectionClosedAsync uses one up for each expected close, so such a close is not
    /// treated as a failure.
    /// </summary>
    private int _expectedReconnectClosures;
    /// <summary>
    /// Holds 1 while a presence drain is queued on the dispatcher and 0 otherwise, so at most one
    /// drain is pending.
    /// </summary>
    private int _remotePresenceUiPending;
    private bool _presenceDirty;
    private bool _presenceSendActive;
    private bool _isHydrated;
    private bool _seedAttempted;
    /// <summary>
    /// Set by unauthorized or Pro-required server errors, fatal transport errors, a role mismatch,
    /// a persistence-scope failure, or a seed or reconciliation failure. Once set, reconnect loops
    /// and replay stop.
    /// </summary>
    private volatile bool _fatalConnectionError;
    /// <summary>
    /// Set from the role in each welcome. View-only sessions revert local edits instead of queueing
    /// them.
    /// </summary>
    private volatile bool _canMutateBoard;
    /// <summary>
    /// Role promised by the control plane. A welcome carrying a different role is fatal.
    /// </summary>
    private string _expectedRole;
    /// <summary>
    /// Set when a view-only session resumed from a revision above 0. The next hydration is then
    /// discarded and restarted from revision 0.
    /// </summary>
    private bool _viewerOriginRehydratePending;
    private bool _started;
    private bool _disposed;
    private readonly CollaborationAuthorizationIdentity _authorizationIdentity;
    /// <summary>
    /// Fixed by the first welcome. Later welcomes must map to the same scope or the session fails.
    /// </summary>
    private CollaborationPersistenceScope _persistenceScope;
    private bool _persistenceInitialized;
    private Task _initialSeedTask;
    /// <summary>
    /// Grows by one for each committed local batch. Batch sequences are compared against the seed
    /// and reconciliation cutoffs.
    /// </summary>
    private long _localMutationSequence;
    /// <summary>
    /// Local mutation sequence at the moment the seed was captured. Batches at or below it are
    /// already contained in the seed.
    /// </summary>
    private long _initialSeedMutationCutoff;
    private bool _initialSeedInProgress;
    private string _initialSeedFailure;

    /// <summary>
    /// Validates every argument, wraps the board callbacks with the pin registry and builds a
    /// transport when none is given. It then subscribes to transport events and starts both workers
    /// at once. The local mutation worker still handles nothing until the seed and reconciliation
    /// gates open. The presence timer starts stopped.
    /// </summary>
    public CollaborationTabSession(
        BoardTabViewModel tab,
        CollaborationBoardChangeTracker tracker,
        CollaborationOutboxStore outbox,
        CollaborationInviteLink invitation,
        CollaborationAuthorizationIdentity authorizationIdentity,
        string proClaim,
        string displayName,
        string clientInstanceId,
        Dispatcher dispatcher,
        Action<string, string, JsonElement> applyEntityState,
        Action<string, string> deleteEntity,
        Func<string, string, string, JsonElement, CancellationToken, Task<CollaborationPreparedAssetPayload>> prepareOutgoingAsset,
        Action<string, JsonElement> applyMaterializedAsset,
        string assetCacheRoot,
        bool seedLocalStateForFreshHost = false,
        CollaborationHostProcess ownedHost = null,
        CollaborationClientTransport transport = null,
        CollaborationClientCheckpointState checkpoint = null,
        Action<CollaborationClientCheckpointState> checkpointChanged = null,
        Uri checkpointOrigin = null,
        Func<CancellationToken, Task<CollaborationSessionCredentials>> refreshCredentials = null,
        string expectedRole = null,
        Action<string, string> clearMaterializedAsset = null)
    {
        _tab = tab ?? throw new ArgumentNullException(nameof(tab));
        _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        _invitation = invitation ?? throw new ArgumentNullException(nameof(invitation));
        _authorizationIdentity = authorizationIdentity ?? throw new ArgumentNullException(nameof(authorizationIdentity));
        // A null claim is rejected too: ValidateOptionalProClaim throws for null, for more than
        // 4096 characters and for any control character.
        _proClaim = ValidateOptionalProClaim(proClaim, nameof(proClaim));
        // The name is trimmed and must end up between 1 and 48 characters long.
        _displayName = RequireText(displayName, nameof(displayName), 48);
        // Allows 1 to 160 characters drawn from ASCII letters and digits plus '-', '_', ':' and
        // '.'.
        _clientInstanceId = RequireSafeIdentifier(clientInstanceId, nameof(clientInstanceId));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Every apply and delete this session makes goes through these wrapped delegates, so the
        // pin registry sees each change.
        _applyEntityState = _assetPinRegistry.WrapApply(applyEntityState ?? throw new ArgumentNullException(nameof(applyEntityState)));
        _deleteEntity = _assetPinRegistry.WrapDelete(deleteEntity ?? throw new ArgumentNullException(nameof(deleteEntity)));
        _prepareOutgoingAsset = prepareOutgoingAsset ?? throw new ArgumentNullException(nameof(prepareOutgoingAsset));
        _applyMaterializedAsset = applyMaterializedAsset ?? throw new ArgumentNullException(nameof(applyMaterializedAsset));
        _clearMaterializedAsset = clearMaterializedAsset;
        // Stored as a full path. A blank root throws.
        _assetCacheRoot = !string.IsNullOrWhiteSpace(assetCacheRoot)
            ? Path.GetFullPath(assetCacheRoot)
            : throw new ArgumentException("A collaboration asset cache root is required.", nameof(assetCacheRoot));
        _seedLocalStateForFreshHost = seedLocalStateForFreshHost;
        // Without seeding, the seed side of the local mutation worker has nothing to wait for, so
        // that gate opens now.
        if (!_seedLocalStateForFreshHost)
        {
            _initialSeedQueueReady.TrySetResult(true);
        }
        _ownedHost = ownedHost;
        // A ws or wss endpoint gives both an http(s) service root and the WebSocket URI (see
        // CreateTransportOptions).
        _transport = transport ?? new CollaborationClientTransport(CreateTransportOptions(invitation), null);
        _resumeCheckpoint = checkpoint;
        _checkpointChanged = checkpointChanged;
        // Defaults to the invitation endpoint. It is normalized the same way as the origin stored
        // inside checkpoints, so the two can be compared.
        _checkpointOrigin = new Uri(CollaborationClientCheckpoint.NormalizeHostedOrigin(checkpointOrigin ?? invitation.Endpoint), UriKind.Absolute);
        _refreshCredentials = refreshCredentials;
        _expectedRole = ValidateExpectedRole(expectedRole);
        // Handlers are attached before StartAsync connects, so the first welcome cannot be missed.
        Subscribe();
        _tracker.MutationsCommitted += OnMutationsCommitted;
        _localMutationWorker = Task.Run(ProcessLocalMutationsAsync);
        _inboundWorker = Task.Run(ProcessInboundAsync);
        _presenceTimer = new Timer(
            OnPresenceTimer,
            state: null,
            dueTime: Timeout.InfiniteTimeSpan,
            period: Timeout.InfiniteTimeSpan);
    }

    public BoardTabViewModel Tab => _tab;

    /// <summary>
    /// Credential refresh can replace the invitation, so it is read under the lock.
    /// </summary>
    public CollaborationInviteLink Invitation
    {
        get
        {
            lock (_gate)
            {
                return _invitation;
            }
        }
    }

    public long CurrentRevision
    {
        get => Interlocked.Read(ref _currentRevision);
    }

    public bool IsHydrated
    {
        get
        {
            lock (_gate)
            {
                return _isHydrated;
            }
        }
    }

    public string LastConflict { get; private set; }

    public bool CanMutateBoard => _canMutateBoard;

    /// <summary>
    /// True when a credential refresh callback was supplied, which lets each reconnect fetch a new
    /// invitation.
    /// </summary>
    internal bool IsManagedAccountBound => _refreshCredentials is not null;

    internal Uri AuthorizationIdentityOrigin => _checkpointOrigin;

    internal string AuthorizationIdentityScopeId => _authorizationIdentity.ScopeId;

    /// <summary>
    /// Considers only the per-session cap. A Started request may still wait for one of the global
    /// slots.
    /// </summary>
    public bool HasAvailableAssetMaterializationCapacity
    {
        get
        {
            lock (_gate)
            {
                return !_disposed &&
                    _isHydrated &&
                    _transport.IsConnected &&
                    _assetMaterializations.Count < MaxConcurrentAssetMaterializationsPerSession;
            }
        }
    }

    /// <summary>
    /// Raised on the dispatcher at Background priority after every materialization attempt ends,
    /// whether it succeeded or failed.
    /// </summary>
    public event Action<CollaborationTabSession> AssetMaterializationCapacityAvailable;

    /// <summary>
    /// Checks that the session is live, then reads the item's tracked baseline and asset
    /// descriptor. The request key joins entity id, version and hash: item v3 with hash h gives
    /// "id|3|h". After a failure the same key is refused for five seconds, while a new version
    /// makes a new key that is not held back. Key and entity are claimed under the lock before the
    /// background task starts, and the task frees them in its finally block.
    /// </summary>
    public CollaborationAssetMaterializationRequestResult TryRequestAssetMaterialization(Guid itemId)
    {
        if (itemId == Guid.Empty || IsDisposed || !IsHydrated || !_transport.IsConnected)
        {
            return CollaborationAssetMaterializationRequestResult.NotRequested;
        }

        // The "N" format gives 32 hex digits with no hyphens, which is the id form the tracker
        // uses for items.
        var entityId = itemId.ToString("N");
        if (!_tracker.TryGetBaseline("item", entityId, out var baseline) || baseline.IsDeleted ||
            !CollaborationAssetCache.TryReadDescriptor(baseline.State, out var descriptor))
        {
            return CollaborationAssetMaterializationRequestResult.NotRequested;
        }

        var key = entityId + "|" + baseline.Version + "|" + descriptor.Sha256;
        lock (_gate)
        {
            if (_disposed)
            {
                return CollaborationAssetMaterializationRequestResult.NotRequested;
            }
            // Only one materialization per entity runs at a time, whatever its version.
            if (_assetMaterializations.Contains(key) || _assetMaterializationEntities.Contains(entityId))
            {
                return CollaborationAssetMaterializationRequestResult.AlreadyPending;
            }
            if (_assetRetryAfter.TryGetValue(key, out var retryAfter) && retryAfter > DateTimeOffset.UtcNow)
            {
                return CollaborationAssetMaterializationRequestResult.NotRequested;
            }
            if (_assetMaterializations.Count >= MaxConcurrentAssetMaterializationsPerSession)
            {
                return CollaborationAssetMaterializationRequestResult.CapacityExhausted;
            }
            _assetMaterializations.Add(key);
            _assetMaterializationEntities.Add(entityId);
        }

        // Runs in the background without being awaited. Failures inside the materialization are
        // caught there and turned into a retry delay.
        _ = Task.Run(() => MaterializeAssetAsync(entityId, baseline.Version, descriptor.Sha256, baseline.State, key));
        return CollaborationAssetMaterializationRequestResult.Started;
    }

    /// <summary>
    /// Lets the asset callback rewrite the payload, stores a clone of the result on the same
    /// operation instance, and registers the local source file under the asset hash so replay can
    /// upload it later.
    /// </summary>
    private async Task<ClientSubmitOperationMessage> PrepareOutgoingOperationAssetAsync(
        ClientSubmitOperationMessage operation,
        CancellationToken cancellationToken)
    {
        var prepared = await _prepareOutgoingAsset(
                operation.EntityKind,
                operation.EntityId,
                operation.Action,
                operation.Payload,
                cancellationToken)
            .ConfigureAwait(false);
        operation.Payload = prepared.Payload.Clone();
        if (ContainsCollaborationAssetEnvelope(operation.Payload))
        {
            CollaborationAssetCache.TryReadDescriptor(operation.Payload, out _);
        }
        RegisterUploadSource(operation.Payload, prepared.LocalSourcePath);
        return operation;
    }

    /// <summary>
    /// Returns false after turning a permanent local asset failure into a synthetic rejection. That
    /// rejection removes the entry from the outbox, clears the in-flight id and takes the conflict
    /// path. Any other exception reaches ReplayOutboxAsync, which forces a reconnect and tries
    /// again.
    /// </summary>
    private async Task<bool> EnsureOperationAssetReadyForReplayAsync(
        ClientSubmitOperationMessage operation,
        CancellationToken cancellationToken)
    {
        try
        {
            await EnsureOperationAssetUploadedAsync(operation, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (IsPermanentLocalAssetFailure(exception))
        {
            // Missing files or directories get their own wording. Every other permanent failure,
            // such as the hash mismatch thrown below, is reported as a metadata mismatch.
            var reason = exception is FileNotFoundException or DirectoryNotFoundException
                ? "its local asset is no longer available"
                : "its asset metadata no longer matches the local content";
            await HandleRejectionAsync(new ServerOperationRejectMessage
            {
                OperationId = operation.OperationId,
                Code = "localAssetUnavailable",
                Message = "An offline asset edit was skipped because " + reason + ".",
                CurrentRevision = CurrentRevision
            }).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Payloads without an asset descriptor need no upload. When the registered source is missing
    /// or its file is gone, for example because the map is empty in a new session, the asset is
    /// prepared again from the payload.
    /// </summary>
    private async Task EnsureOperationAssetUploadedAsync(
        ClientSubmitOperationMessage operation,
        CancellationToken cancellationToken)
    {
        if (!CollaborationAssetCache.TryReadDescriptor(operation.Payload, out var descriptor))
        {
            return;
        }
        string sourcePath;
        lock (_gate)
        {
            _assetUploadSources.TryGetValue(descriptor.Sha256, out sourcePath);
        }
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            var prepared = await _prepareOutgoingAsset(
                    operation.EntityKind,
                    operation.EntityId,
                    operation.Action,
                    operation.Payload,
                    cancellationToken)
                .ConfigureAwait(false);
            // If the re-prepared descriptor carries a different hash, the local content changed
            // after queueing. That InvalidDataException counts as a permanent failure. When the
            // re-prepared payload has no descriptor at all, no comparison is made.
            if (CollaborationAssetCache.TryReadDescriptor(prepared.Payload, out var preparedDescriptor) &&
                !string.Equals(preparedDescriptor.Sha256, descriptor.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The local collaboration asset changed after its operation was queued.");
            }
            sourcePath = prepared.LocalSourcePath;
            // Registered under the hash already in the operation's payload, which the check above
            // proved equal to the prepared one.
            RegisterUploadSource(operation.Payload, sourcePath);
        }
        // An empty path is passed when no source could be found.
        await CollaborationAssetCache.EnsureUploadedAsync(
                operation.Payload,
                sourcePath ?? string.Empty,
                _transport,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Blank paths and payloads without an asset descriptor are ignored.
    /// </summary>
    private void RegisterUploadSource(JsonElement payload, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            !CollaborationAssetCache.TryReadDescriptor(payload, out var descriptor))
        {
            return;
        }
        lock (_gate)
        {
            _assetUploadSources[descriptor.Sha256] = sourcePath;
        }
    }

    private static bool ContainsCollaborationAssetEnvelope(JsonElement payload)
    {
        return payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("collaborationAsset", out _);
    }

    /// <summary>
    /// These exception types are treated as failures that retrying cannot fix. Any other exception
    /// type leads to a reconnect and a fresh attempt.
    /// </summary>
    private static bool IsPermanentLocalAssetFailure(Exception exception)
    {
        return exception is InvalidDataException or FileNotFoundException or DirectoryNotFoundException
            or ArgumentException or NotSupportedException or PathTooLongException;
    }

    /// <summary>
    /// Waits for a global slot, downloads and pins the asset, then checks on the UI thread that the
    /// item still has the expected version and hash before applying it. The pinned result passes to
    /// the registry only when TryReplace accepts it. Otherwise it stays in the local variable and
    /// is disposed in finally.
    /// </summary>
    private async Task MaterializeAssetAsync(
        string entityId,
        long expectedVersion,
        string expectedHash,
        JsonElement state,
        string materializationKey)
    {
        var succeeded = false;
        var ownsGlobalSlot = false;
        CollaborationAssetMaterialization materialized = null;
        try
        {
            // If disposal cancels this wait, ownsGlobalSlot stays false, so finally does not
            // release a slot this call never took.
            await GlobalAssetMaterializationSlots.WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
            ownsGlobalSlot = true;
            materialized = await CollaborationAssetCache.MaterializePinnedAsync(
                    state,
                    _transport,
                    _assetCacheRoot,
                    _lifetimeCancellation.Token)
                .ConfigureAwait(false);
            await RunAssetOnUiAsync(() =>
            {
                // The item may have changed while the download ran. A stale result is dropped, and
                // because succeeded stays false its key gets the retry delay.
                if (!_tracker.TryGetBaseline("item", entityId, out var current) ||
                    current.IsDeleted ||
                    current.Version != expectedVersion ||
                    !CollaborationAssetCache.TryReadDescriptor(current.State, out var currentDescriptor) ||
                    !string.Equals(currentDescriptor.Sha256, expectedHash, StringComparison.Ordinal))
                {
                    return;
                }
                lock (_gate)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    // Applied inside the tracker's remote-apply scope, as every server-driven
                    // change in this class is, rather than as a local edit.
                    using (_tracker.BeginRemoteApply())
                    {
                        _applyMaterializedAsset(entityId, materialized.State);
                        // When the registry refuses the replacement, materialized remains set and
                        // is disposed in finally, and the attempt counts as failed.
                        if (!_assetPinRegistry.TryReplace(entityId, expectedHash, materialized))
                        {
                            return;
                        }
                        materialized = null;
                        succeeded = true;
                    }
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch
        {
        }
        finally
        {
            // Runs on every exit path. It disposes any pin left unowned, frees the session key and
            // entity, sets or clears the retry time, returns the global slot and announces that
            // capacity is available.
            materialized?.Dispose();
            lock (_gate)
            {
                _assetMaterializations.Remove(materializationKey);
                _assetMaterializationEntities.Remove(entityId);
                if (succeeded)
                {
                    _assetRetryAfter.Remove(materializationKey);
                }
                else if (!_disposed)
                {
                    // Example: a failure at 10:00:00 blocks the same key until 10:00:05.
                    // TryRequestAssetMaterialization answers NotRequested until then.
                    _assetRetryAfter[materializationKey] = DateTimeOffset.UtcNow + AssetRetryDelay;
                }
            }
            if (ownsGlobalSlot)
            {
                GlobalAssetMaterializationSlots.Release();
            }
            PostAssetMaterializationCapacityAvailable();
        }
    }

    /// <summary>
    /// Skipped once the dispatcher is shutting down or the session is disposed.
    /// </summary>
    private void PostAssetMaterializationCapacityAvailable()
    {
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished || IsDisposed)
        {
            return;
        }
        _dispatcher.BeginInvoke(
            new Action(() => AssetMaterializationCapacityAvailable?.Invoke(this)),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Behaves like RunOnUiAsync but at Background priority. When the dispatcher is shutting down
    /// it returns a completed task without running the action.
    /// </summary>
    private Task RunAssetOnUiAsync(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return Task.CompletedTask;
        }
        return _dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task;
    }

    /// <summary>
    /// May run only once. It starts the presence timer, creates a fresh hydration completion,
    /// connects, and waits up to 20 seconds for hydration. Any failure, timeout included, starts
    /// the reconnect loop unless the error was fatal, and is then rethrown, so the caller sees the
    /// first failure while reconnection goes on in the background.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            ThrowIfDisposedLocked();
            if (_started)
            {
                throw new InvalidOperationException("The collaboration tab session has already started.");
            }
            _started = true;
        }

        // The timer ticks from now on, but OnPresenceTimer sends nothing until the session is
        // hydrated.
        _presenceTimer.Change(_presenceInterval, _presenceInterval);
        // A fresh completion must exist before connecting, because the inbound handlers complete
        // whichever one is current.
        ResetHydration();
        await SetPresentationStatusAsync(connected: false, "Connecting...").ConfigureAwait(false);
        try
        {
            await _transport.ConnectAsync(CreateHello(), cancellationToken).ConfigureAwait(false);
            await GetHydrationTask().WaitAsync(_hydrationTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            if (!_fatalConnectionError && !IsDisposed)
            {
                StartReconnectLoop();
            }
            throw;
        }
    }

    /// <summary>
    /// Only stores the newest sample and marks it dirty; the presence timer does the sending. A
    /// pointer with non-finite coordinates becomes no cursor, while an invalid camera throws.
    /// </summary>
    public void UpdateLocalPresence(CollaborationPoint? pointerWorld, BoardCameraPresence camera)
    {
        if (!camera.IsValid)
        {
            throw new ArgumentException("A valid collaboration camera is required.", nameof(camera));
        }
        if (pointerWorld is { } point && !point.IsFinite)
        {
            pointerWorld = null;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _pendingPresence = new LocalPresenceSample(pointerWorld, camera);
            _presenceDirty = true;
        }
    }

    /// <summary>
    /// Every transport event except StateChanged is routed through the inbound channel, so its
    /// handler runs in order on the inbound worker. StateChanged posts status text to the UI
    /// directly.
    /// </summary>
    private void Subscribe()
    {
        _transport.StateChanged += OnTransportStateChanged;
        _transport.WelcomeReceived += message => QueueInbound(() => HandleWelcomeAsync(message));
        _transport.SnapshotReceived += message => QueueInbound(() => HandleSnapshotAsync(message));
        _transport.OperationsReceived += message => QueueInbound(() => HandleOperationsAsync(message));
        _transport.OperationReceived += operation => QueueInbound(() => HandleOperationAsync(operation));
        _transport.OperationAcknowledged += message => QueueInbound(() => HandleAcknowledgementAsync(message));
        _transport.OperationRejected += message => QueueInbound(() => HandleRejectionAsync(message));
        _transport.PresenceReceived += message => QueueInbound(() => HandlePresenceAsync(message));
        _transport.ParticipantJoined += message => QueueInbound(() => HandleParticipantJoinedAsync(message));
        _transport.ParticipantLeft += message => QueueInbound(() => HandleParticipantLeftAsync(message));
        _transport.ServerErrorReceived += message => QueueInbound(() => HandleServerErrorAsync(message));
        _transport.TransportError += error => QueueInbound(() => HandleTransportErrorAsync(error));
        _transport.ConnectionClosed += closed => QueueInbound(() => HandleConnectionClosedAsync(closed));
    }

    private void Unsubscribe()
    {
        _transport.StateChanged -= OnTransportStateChanged;
    }

    /// <summary>
    /// Clones the batch, because the tracker's data may change after the event returns. View-only
    /// sessions undo the edit on the UI instead of queueing it. Otherwise it releases asset pins
    /// for the touched entities, stamps a sequence, mirrors the edit into the detached map while
    /// reconciliation is active, and hands the batch to the worker.
    /// </summary>
    private void OnMutationsCommitted(object sender, IReadOnlyList<CollaborationLocalEntityMutation> mutations)
    {
        if (mutations.Count == 0 || IsDisposed)
        {
            return;
        }

        var copies = mutations.Select(CloneMutation).ToArray();
        if (!CanMutateBoard)
        {
            PostUi(() => RevertViewOnlyMutationsOnUi(copies));
            return;
        }
        _assetPinRegistry.ReleaseForMutations(copies);

        var sequence = Interlocked.Increment(ref _localMutationSequence);
        RecordDetachedLocalMutations(copies);
        if (_localMutations.Writer.TryWrite(new QueuedLocalMutationBatch(sequence, copies)))
        {
            // Counted only after a successful write. ProcessLocalMutationsAsync decrements it once
            // the batch has been handled.
            Interlocked.Increment(ref _pendingLocalMutationBatches);
        }
    }

    /// <summary>
    /// Runs queued handlers strictly one after another. A handler's exception becomes the status
    /// text and the loop goes on. The loop ends when the channel is completed or the lifetime token
    /// is cancelled.
    /// </summary>
    private async Task ProcessInboundAsync()
    {
        try
        {
            await foreach (var action in _inbound.Reader.ReadAllAsync(_lifetimeCancellation.Token).ConfigureAwait(false))
            {
                try
                {
                    await action().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // Handlers that throw, such as a cross-board welcome or a rejected role,
                    // report here through the exception message.
                    await SetPresentationStatusAsync(connected: false, "Collaboration error: " + exception.Message).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Writes are dropped after disposal, and DisposeAsync also completes the writer.
    /// </summary>
    private void QueueInbound(Func<Task> action)
    {
        if (!IsDisposed)
        {
            _inbound.Writer.TryWrite(action);
        }
    }

    /// <summary>
    /// Only Connecting and Connected change the status text here. Closures are handled by
    /// HandleConnectionClosedAsync.
    /// </summary>
    private void OnTransportStateChanged(CollaborationTransportStateChanged state)
    {
        if (state.Current == CollaborationTransportState.Connecting)
        {
            PostUi(() => _tab.Collaboration.ConnectionStatusText = "Connecting...");
        }
        else if (state.Current == CollaborationTransportState.Connected)
        {
            PostUi(() => _tab.Collaboration.ConnectionStatusText = "Syncing...");
        }
    }

    /// <summary>
    /// Checks the board id and the role. A role that differs from the control-plane expectation is
    /// fatal: editing is disabled, hydration fails, the transport disconnects and the exception is
    /// thrown. The persistence scope is activated before editing is enabled, so a scope failure
    /// leaves the board read-only.
    /// </summary>
    private async Task HandleWelcomeAsync(ServerWelcomeMessage message)
    {
        if (!string.Equals(message.BoardId, _invitation.BoardId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The collaboration welcome belongs to a different board.");
        }
        if (!CollaborationMemberRoles.IsSupported(message.Role))
        {
            throw new InvalidOperationException("The collaboration welcome contains an invalid member role.");
        }
        string expectedRole;
        lock (_gate)
        {
            expectedRole = _expectedRole;
        }
        if (expectedRole != null &&
            !string.Equals(expectedRole, message.Role, StringComparison.Ordinal))
        {
            _canMutateBoard = false;
            _fatalConnectionError = true;
            var roleException = new InvalidOperationException(
                "The room returned a different access role from the trusted control plane.");
            GetHydrationCompletion().TrySetException(roleException);
            await _transport.DisconnectAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
            throw roleException;
        }

        var canMutate = CollaborationMemberRoles.CanMutate(message.Role);
        await ActivatePersistenceScopeFailClosedAsync(message.Role).ConfigureAwait(false);
        _canMutateBoard = canMutate;
        // Resumes counting from the revision sent in the hello: a hello with LastRevision 42 sets
        // the current revision to 42.
        SetRevision(Interlocked.Read(ref _helloRevision));
        lock (_gate)
        {
            _selfParticipantId = message.Self.ParticipantId;
            // A viewer whose hello carried revision 0 is already hydrating from the origin, so
            // only a non-zero resume point sets the flag.
            _viewerOriginRehydratePending = !canMutate && Interlocked.Read(ref _helloRevision) > 0;
        }
        await RunOnUiAsync(() =>
        {
            var participants = message.Participants
                .Select(participant => CreateParticipant(
                    participant,
                    string.Equals(
                        participant.ParticipantId,
                        message.Self.ParticipantId,
                        StringComparison.Ordinal)));
            _tab.Collaboration.ReplaceParticipants(participants);
            _tab.Collaboration.SetMemberRole(message.Role);
            _tab.Collaboration.ConnectionStatusText = canMutate ? "Syncing..." : "Syncing view-only board...";
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Skipped while a viewer's origin rehydration is pending. Otherwise the snapshot is applied on
    /// the UI, and a final snapshot completes hydration, treating revision 0 as a fresh server.
    /// </summary>
    private async Task HandleSnapshotAsync(ServerSnapshotMessage message)
    {
        if (!string.Equals(message.Snapshot.BoardId, _invitation.BoardId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The collaboration snapshot belongs to a different board.");
        }
        if (await RestartViewerHydrationFromOriginIfRequiredAsync(message.IsFinal).ConfigureAwait(false))
        {
            return;
        }
        await RunOnUiAsync(() => ApplySnapshotOnUi(message.Snapshot)).ConfigureAwait(false);
        SetRevision(message.Snapshot.Revision);
        if (message.IsFinal)
        {
            await CompleteHydrationAsync(message.Snapshot.Revision == 0).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies a catch-up range from FromRevision to ToRevision. A 0-to-0 range on an unseeded
    /// fresh host with an empty outbox keeps the local board so it can be uploaded. Any other range
    /// starting at 0 after a hello at 0 clears the board first. Example: hello 0 with range 0→5
    /// resets the board and then applies revisions 1 to 5.
    /// </summary>
    private async Task HandleOperationsAsync(ServerOperationsMessage message)
    {
        if (await RestartViewerHydrationFromOriginIfRequiredAsync(message.IsFinal).ConfigureAwait(false))
        {
            return;
        }
        var entries = LoadScopedOutbox();
        var seedBootstrapSnapshot = _seedLocalStateForFreshHost &&
            !_seedAttempted &&
            message.FromRevision == 0 &&
            message.ToRevision == 0 &&
            entries.Count == 0;
        if (message.FromRevision == 0 && Interlocked.Read(ref _helloRevision) == 0 && !seedBootstrapSnapshot)
        {
            await RunOnUiAsync(ResetProjectionOnUi).ConfigureAwait(false);
        }
        // Items are applied in revision order, whatever order they arrived in.
        await CollaborationUiWork.ApplyAsync(
                _dispatcher,
                message.Items.OrderBy(item => item.Revision).ToArray(),
                ApplyAcceptedOperationOnUi,
                _lifetimeCancellation.Token)
            .ConfigureAwait(false);
        // Remembered so that CompleteHydrationAsync can drop outbox entries the server already
        // accepted.
        foreach (var item in message.Items)
        {
            lock (_gate)
            {
                _seenAcceptedOperationIds.Add(item.OperationId);
            }
        }
        SetRevision(message.ToRevision);
        if (message.IsFinal)
        {
            await CompleteHydrationAsync(message.ToRevision == 0).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies one live operation on the UI at Background priority. The lifetime token cancels the
    /// invoke on disposal. A checkpoint capture is attempted afterwards.
    /// </summary>
    private async Task HandleOperationAsync(AcceptedBoardOperation operation)
    {
        await _dispatcher.InvokeAsync(
                () => ApplyAcceptedOperationOnUi(operation),
                DispatcherPriority.Background,
                _lifetimeCancellation.Token)
            .Task.ConfigureAwait(false);
        SetRevision(operation.Revision);
        await PersistCheckpointIfQuiescentAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Puts outbox entries onto the board that this session has not yet projected, inside one
    /// remote-apply scope. View-only sessions skip this entirely.
    /// </summary>
    private async Task ApplyPendingProjectionAsync(IReadOnlyList<CollaborationOutboxEntry> entries)
    {
        if (!CanMutateBoard)
        {
            return;
        }
        var unapplied = entries.Where(entry => !WasLocallyApplied(entry.Operation.OperationId)).ToArray();
        if (unapplied.Length == 0)
        {
            return;
        }

        await RunOnUiAsync(() =>
        {
            using (_tracker.BeginRemoteApply())
            {
                foreach (var entry in unapplied)
                {
                    ApplyPendingOperationOnUi(entry.Operation);
                    lock (_gate)
                    {
                        _locallyAppliedOperationIds.Add(entry.Operation.OperationId);
                    }
                }
                _tab.Board.MarkDirtyAndEdited();
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns snapshot entities into tracked states, using an empty object when a state is not an
    /// object. Snapshot deletions remove the entity locally except for the board kind, and the
    /// tracker baseline becomes exactly the snapshot.
    /// </summary>
    private void ApplySnapshotOnUi(BoardStateSnapshot snapshot)
    {
        var incoming = snapshot.Entities.Select(entity => new CollaborationTrackedEntityState(
            entity.EntityKind,
            entity.EntityId,
            entity.Version,
            ObjectOrEmpty(entity.State),
            entity.IsDeleted)).ToArray();
        var incomingKeys = incoming.Select(entity => EntityKey(entity.EntityKind, entity.EntityId))
            .ToHashSet(StringComparer.Ordinal);
        var currentTracked = _tracker.CaptureSnapshot();

        using (_tracker.BeginRemoteApply())
        {
            // Any live local entity missing from the snapshot is removed before incoming states
            // are applied, so the board matches the server exactly.
            // Board entities are never deleted from the view. They are only overwritten by state.
            foreach (var local in currentTracked.Where(local => !local.IsDeleted &&
                local.EntityKind != "board" &&
                !incomingKeys.Contains(EntityKey(local.EntityKind, local.EntityId))))
            {
                _deleteEntity(local.EntityKind, local.EntityId);
            }

            foreach (var entity in incoming)
            {
                if (entity.IsDeleted)
                {
                    if (entity.EntityKind != "board")
                    {
                        _deleteEntity(entity.EntityKind, entity.EntityId);
                    }
                }
                else
                {
                    _applyEntityState(entity.EntityKind, entity.EntityId, entity.State);
                }
            }

            _tracker.ReplaceAuthoritativeSnapshot(incoming);
            _tab.Board.MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// Removes every live entity except the board and empties the tracker baseline, so a stream
    /// starting at revision 0 rebuilds from nothing.
    /// </summary>
    private void ResetProjectionOnUi()
    {
        var currentTracked = _tracker.CaptureSnapshot();
        using (_tracker.BeginRemoteApply())
        {
            foreach (var entity in currentTracked.Where(entity => !entity.IsDeleted && entity.EntityKind != "board"))
            {
                _deleteEntity(entity.EntityKind, entity.EntityId);
            }
            _tracker.ReplaceAuthoritativeSnapshot(Array.Empty<CollaborationTrackedEntityState>());
            _tab.Board.MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// An operation for another board throws, and the inbound worker shows the message as status.
    /// </summary>
    private void ApplyAcceptedOperationOnUi(AcceptedBoardOperation operation)
    {
        if (!string.Equals(operation.BoardId, _invitation.BoardId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The collaboration operation belongs to a different board.");
        }
        using (_tracker.BeginRemoteApply())
        {
            ApplyOperationOnUi(operation.EntityKind, operation.EntityId, operation.Action, operation.Payload, operation.EntityVersion);
            _tab.Board.MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// Projects a queued operation with an optimistic version of max(expected, baseline) + 1, held
    /// at long.MaxValue. Example: expected 4 and baseline 6 give 7. A null expected version counts
    /// as 0.
    /// </summary>
    private void ApplyPendingOperationOnUi(ClientSubmitOperationMessage operation)
    {
        var entityVersion = operation.ExpectedEntityVersion ?? 0;
        if (_tracker.TryGetBaseline(operation.EntityKind, operation.EntityId, out var baseline))
        {
            entityVersion = Math.Max(entityVersion, baseline.Version);
        }
        ApplyOperationOnUi(
            operation.EntityKind,
            operation.EntityId,
            operation.Action,
            operation.Payload,
            entityVersion < long.MaxValue ? entityVersion + 1 : entityVersion);
    }

    /// <summary>
    /// An upsert replaces the whole state, a patch merges onto the tracked baseline, and a delete
    /// removes the entity. The view and the tracker are updated together, and an unknown action
    /// throws.
    /// </summary>
    private void ApplyOperationOnUi(
        string entityKind,
        string entityId,
        string action,
        JsonElement payload,
        long entityVersion)
    {
        switch (action)
        {
            case "upsert":
            {
                var state = ObjectOrEmpty(payload);
                _applyEntityState(entityKind, entityId, state);
                _tracker.ApplyAuthoritativeState(entityKind, entityId, entityVersion, state);
                break;
            }
            case "patch":
            {
                // A patch needs a live baseline to merge onto. A missing or deleted entity throws
                // instead.
                if (!_tracker.TryGetBaseline(entityKind, entityId, out var baseline) || baseline.IsDeleted)
                {
                    throw new InvalidOperationException($"Cannot patch missing entity '{entityKind}/{entityId}'.");
                }
                var patch = ObjectOrEmpty(payload);
                var state = CollaborationJsonPatch.Apply(baseline.State, patch);
                _applyEntityState(entityKind, entityId, state);
                _tracker.ApplyAuthoritativePatch(entityKind, entityId, entityVersion, patch);
                break;
            }
            case "delete":
                _deleteEntity(entityKind, entityId);
                _tracker.ApplyAuthoritativeDelete(entityKind, entityId, entityVersion);
                break;
            default:
                throw new InvalidOperationException("Unsupported collaboration operation action.");
        }
    }

    /// <summary>
    /// The entry leaves the outbox first, so it is not sent again on a later replay. Then the
    /// in-flight id and contexts are cleared, the baseline version is promoted, history is updated,
    /// seed or reconciliation completion is checked, the next entry is replayed, and a checkpoint
    /// is attempted.
    /// </summary>
    private async Task HandleAcknowledgementAsync(ServerOperationAckMessage acknowledgement)
    {
        await RemoveFromOutboxDurablyAsync(acknowledgement.OperationId, _lifetimeCancellation.Token).ConfigureAwait(false);
        LocalOperationContext context;
        HistoryDispatch historyDispatch;
        lock (_gate)
        {
            _inflightOperationId = null;
            _localContexts.Remove(acknowledgement.OperationId, out context);
            _historyDispatches.Remove(acknowledgement.OperationId, out historyDispatch);
        }
        await RunOnUiAsync(() => PromoteBaselineVersionOnUi(
            context,
            acknowledgement.EntityVersion)).ConfigureAwait(false);
        // The revision never moves back on an acknowledgement: current 20 with ack 18 stays at 20.
        SetRevision(Math.Max(CurrentRevision, acknowledgement.Revision));
        // An undo or redo moves its record to the other stack. A plain local edit marked
        // RecordHistory pushes a new undo record instead.
        if (historyDispatch is not null)
        {
            CompleteHistoryDispatch(historyDispatch, acknowledgement.EntityVersion);
        }
        else if (context?.RecordHistory == true)
        {
            RecordAcceptedLocalOperation(context.Mutation, acknowledgement.EntityVersion);
        }
        // True only for the acknowledgement that finishes the seed or the reconciliation, which is
        // when the status returns to Connected.
        if (MarkInitialSeedOperationAcknowledged(acknowledgement.OperationId) ||
            MarkOfflineReconciliationOperationAcknowledged(acknowledgement.OperationId))
        {
            await SetPresentationStatusAsync(connected: true, "Connected").ConfigureAwait(false);
        }
        RequestReplay();
        await PersistCheckpointIfQuiescentAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the baseline state and raises its version to the accepted version if that is higher.
    /// Example: an optimistic baseline at 7 with accepted 5 stays 7, while a baseline at 3 becomes
    /// 5. Nothing happens without a context or a tracked baseline.
    /// </summary>
    private void PromoteBaselineVersionOnUi(LocalOperationContext context, long acceptedVersion)
    {
        if (context is null)
        {
            return;
        }
        var mutation = context.Mutation;
        if (!_tracker.TryGetBaseline(mutation.EntityKind, mutation.EntityId, out var baseline))
        {
            return;
        }
        var version = Math.Max(baseline.Version, acceptedVersion);
        if (baseline.IsDeleted)
        {
            _tracker.ApplyAuthoritativeDelete(mutation.EntityKind, mutation.EntityId, version);
        }
        else
        {
            _tracker.ApplyAuthoritativeState(mutation.EntityKind, mutation.EntityId, version, baseline.State);
        }
    }

    /// <summary>
    /// Removes the entry from the outbox, forgets its context, marks the session unhydrated and
    /// stores the message in LastConflict. A rejected undo or redo goes back onto its stack. Seed
    /// and reconciliation rejections take their fatal failure paths and do not reconnect. Any other
    /// rejection sets the revision to 0, raises ConflictDetected and forces a reconnect, whose
    /// hello then asks for the full board.
    /// </summary>
    private async Task HandleRejectionAsync(ServerOperationRejectMessage rejection)
    {
        await RemoveFromOutboxDurablyAsync(rejection.OperationId, _lifetimeCancellation.Token).ConfigureAwait(false);
        // Read before the failure paths clear the id sets.
        var initialSeedFailure = IsInitialSeedOperation(rejection.OperationId);
        var offlineReconciliationFailure = IsOfflineReconciliationOperation(rejection.OperationId);
        HistoryDispatch dispatch;
        lock (_gate)
        {
            _inflightOperationId = null;
            _localContexts.Remove(rejection.OperationId);
            _historyDispatches.Remove(rejection.OperationId, out dispatch);
            _isHydrated = false;
            LastConflict = rejection.Message;
        }
        if (dispatch is not null)
        {
            RestoreRejectedHistoryDispatch(dispatch);
        }
        if (initialSeedFailure)
        {
            await FailInitialSeedAsync(rejection.Message).ConfigureAwait(false);
            return;
        }
        if (offlineReconciliationFailure)
        {
            await FailOfflineReconciliationAsync(
                "The server rejected a reconciled offline change: " + rejection.Message).ConfigureAwait(false);
            return;
        }
        SetRevision(0);
        await SetPresentationStatusAsync(connected: false, "Conflict: " + rejection.Message).ConfigureAwait(false);
        await RunOnUiAsync(() => ConflictDetected?.Invoke(
            this,
            new CollaborationSessionConflictEventArgs(rejection))).ConfigureAwait(false);
        StartReconnectLoop(forceReconnect: true);
    }

    /// <summary>
    /// Keeps only the newest message per sender. Only the first message after a drain queues a new
    /// drain on the dispatcher; the ones that follow just overwrite the map. A message with an
    /// equal sequence also replaces the stored one.
    /// </summary>
    private Task HandlePresenceAsync(ServerPresenceMessage message)
    {
        var shouldBeginDrain = false;
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            // Coalesce by sender. The UI never receives more than one envelope
            // per sender per dispatcher drain, and older sequence numbers cannot
            // overwrite newer remote presence.
            if (!_pendingRemotePresence.TryGetValue(message.ParticipantId, out var existing) ||
                message.Sequence >= existing.Sequence)
            {
                _pendingRemotePresence[message.ParticipantId] = message;
            }
            if (_remotePresenceUiPending == 0)
            {
                _remotePresenceUiPending = 1;
                shouldBeginDrain = true;
            }
        }
        if (shouldBeginDrain && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            _dispatcher.BeginInvoke(new Action(DrainRemotePresenceOnUi), DispatcherPriority.Background);
        }
        return Task.CompletedTask;
    }

    private Task HandleParticipantJoinedAsync(ParticipantChangedMessage message)
    {
        return RunOnUiAsync(() => _tab.Collaboration.AddOrUpdateParticipant(
            CreateParticipant(message.Participant, isLocal: false)));
    }

    private Task HandleParticipantLeftAsync(ParticipantChangedMessage message)
    {
        return RunOnUiAsync(() => _tab.Collaboration.RemoveParticipant(message.Participant.ParticipantId));
    }

    /// <summary>
    /// Pro-required and unauthorized errors are fatal: hydration fails and no reconnect follows.
    /// Other server errors only change the status text.
    /// </summary>
    private async Task HandleServerErrorAsync(ServerErrorMessage message)
    {
        if (message.Code is "proRequired" or "unauthorized")
        {
            _fatalConnectionError = true;
        }
        await SetPresentationStatusAsync(connected: false, message.Message).ConfigureAwait(false);
        if (_fatalConnectionError)
        {
            GetHydrationCompletion().TrySetException(new InvalidOperationException(message.Message));
        }
    }

    /// <summary>
    /// A fatal transport error stops reconnect loops. Any error, fatal or not, only changes the
    /// status here.
    /// </summary>
    private async Task HandleTransportErrorAsync(CollaborationTransportError error)
    {
        if (error.IsFatal)
        {
            _fatalConnectionError = true;
        }
        await SetPresentationStatusAsync(connected: false, error.Message).ConfigureAwait(false);
    }

    /// <summary>
    /// A close counts as part of a reconnect only if it was expected and a reconnect closure is
    /// still owed. Such a close leaves the hydration completion alone, because the reconnect has
    /// already created the fresh one it waits on. Any other close fails the current hydration. An
    /// expected close that is not part of a reconnect shows "Offline", and an unexpected one starts
    /// reconnecting.
    /// </summary>
    private async Task HandleConnectionClosedAsync(CollaborationConnectionClosed closed)
    {
        var expectedForReconnect = closed.WasExpected && TryConsumeExpectedReconnectClosure();
        lock (_gate)
        {
            _isHydrated = false;
            _inflightOperationId = null;
            _selfParticipantId = null;
        }
        await RunOnUiAsync(() =>
        {
            _tab.Collaboration.IsConnected = false;
            _tab.Collaboration.ConnectionStatusText = closed.WasExpected && !expectedForReconnect
                ? "Offline"
                : "Reconnecting...";
            _tab.Collaboration.ClearParticipants(CollaborationFollowChangeReason.SessionDisconnected);
        }).ConfigureAwait(false);
        if (!expectedForReconnect)
        {
            GetHydrationCompletion().TrySetException(new InvalidOperationException(closed.Description ?? "The collaboration connection closed."));
        }
        if (!closed.WasExpected && !_fatalConnectionError && !IsDisposed)
        {
            StartReconnectLoop();
        }
    }

    /// <summary>
    /// Only sessions that can edit replay. The replay runs in the background without being awaited.
    /// </summary>
    private void RequestReplay()
    {
        if (CanMutateBoard)
        {
            _ = ReplayOutboxSafelyAsync();
        }
    }

    /// <summary>
    /// Replay runs fire-and-forget; a failure that is not the session ending is logged and
    /// answered with a forced reconnect, which replays again once connected.
    /// </summary>
    private async Task ReplayOutboxSafelyAsync()
    {
        try
        {
            await ReplayOutboxAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (!IsDisposed)
        {
            InRef.Services.AppLog.Warn("Collaboration", "Replaying the collaboration outbox failed.", exception);
            StartReconnectLoop(forceReconnect: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends at most one entry, the first one the outbox returns, and marks it in flight. The next
    /// entry goes out when that one's acknowledgement or rejection calls RequestReplay again. A
    /// send failure clears the in-flight id and forces a reconnect. Cancellation from disposal is
    /// not caught here.
    /// </summary>
    private async Task ReplayOutboxAsync()
    {
        await _replayGate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                // Replay needs a live, hydrated, connected, editing session with nothing in
                // flight.
                if (_disposed || _fatalConnectionError || !_isHydrated || !_transport.IsConnected || !_canMutateBoard ||
                    _inflightOperationId is not null)
                {
                    return;
                }
            }
            var outbox = LoadScopedOutbox();
            var entry = outbox.FirstOrDefault();
            if (entry is null)
            {
                return;
            }
            lock (_gate)
            {
                _inflightOperationId = entry.Operation.OperationId;
            }
            try
            {
                if (!await EnsureOperationAssetReadyForReplayAsync(
                    entry.Operation,
                    _lifetimeCancellation.Token).ConfigureAwait(false))
                {
                    // The synthetic rejection has already cleared the in-flight id and removed the
                    // entry.
                    return;
                }
                await _transport.SendOperationAsync(entry.Operation, _lifetimeCancellation.Token).ConfigureAwait(false);
            }
            catch (Exception) when (!_lifetimeCancellation.IsCancellationRequested)
            {
                lock (_gate)
                {
                    _inflightOperationId = null;
                }
                StartReconnectLoop(forceReconnect: true);
            }
        }
        finally
        {
            _replayGate.Release();
        }
    }

    /// <summary>
    /// Keeps a single reconnect loop. A forced request that arrives while a loop runs is chained to
    /// start another forced loop once the current one ends. A non-forced request during a loop is
    /// ignored.
    /// </summary>
    private void StartReconnectLoop(bool forceReconnect = false)
    {
        lock (_gate)
        {
            if (_disposed || _fatalConnectionError)
            {
                return;
            }
            if (_reconnectTask is { IsCompleted: false })
            {
                if (forceReconnect)
                {
                    _ = _reconnectTask.ContinueWith(
                        _ => StartReconnectLoop(forceReconnect: true),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
                return;
            }
            _reconnectTask = Task.Run(() => ReconnectLoopAsync(forceReconnect));
        }
    }

    /// <summary>
    /// Tries again with delays of 0, 1, 2, 4, 8 and then 15 seconds for every later attempt:
    /// attempt 3 waits 4 seconds and attempt 9 waits 15. Each attempt resets hydration, refreshes
    /// credentials if possible, reconnects or connects, and waits for hydration. Every failed
    /// attempt after the first forces the next. A fatal error is not caught, so the loop ends with
    /// a faulted task.
    /// </summary>
    private async Task ReconnectLoopAsync(bool forceReconnect)
    {
        int[] delays = [0, 1, 2, 4, 8, 15];
        var attempt = 0;
        while (!IsDisposed && !_fatalConnectionError)
        {
            var delaySeconds = delays[Math.Min(attempt, delays.Length - 1)];
            if (delaySeconds > 0)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), _lifetimeCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            try
            {
                await SetPresentationStatusAsync(connected: false, "Reconnecting...").ConfigureAwait(false);
                ResetHydration();
                var refreshed = await RefreshRuntimeCredentialsAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
                var hello = CreateHello();
                // With refreshed credentials the transport reconnects using options built from the
                // new invitation.
                if (refreshed)
                {
                    var invitation = Invitation;
                    if (_transport.State != CollaborationTransportState.Disconnected)
                    {
                        // Only a live connection produces a closure, so only then is one counted.
                        Interlocked.Increment(ref _expectedReconnectClosures);
                    }
                    await _transport.ReconnectAsync(
                            hello,
                            CreateTransportOptions(invitation),
                            _lifetimeCancellation.Token)
                        .ConfigureAwait(false);
                }
                else if (forceReconnect || _transport.State != CollaborationTransportState.Disconnected)
                {
                    Interlocked.Increment(ref _expectedReconnectClosures);
                    await _transport.ReconnectAsync(hello, _lifetimeCancellation.Token).ConfigureAwait(false);
                }
                else
                {
                    // Reached when no reconnect is forced and the transport is already
                    // disconnected, so a plain connect is enough.
                    await _transport.ConnectAsync(hello, _lifetimeCancellation.Token).ConfigureAwait(false);
                }
                await GetHydrationTask().WaitAsync(_hydrationTimeout, _lifetimeCancellation.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                return;
            }
            catch when (!_fatalConnectionError)
            {
                forceReconnect = true;
                attempt++;
            }
        }
    }

    /// <summary>
    /// Runs on a timer thread. A message is sent when the session is hydrated and connected, no
    /// send is running, and the sample is dirty or a heartbeat is due. Dirty is only ever set when
    /// a sample exists, so _pendingPresence has a value whenever this passes.
    /// </summary>
    private void OnPresenceTimer(object state)
    {
        ClientPresenceMessage message;
        lock (_gate)
        {
            var heartbeatDue = _pendingPresence is not null &&
                DateTimeOffset.UtcNow - _lastPresenceSentUtc >= _presenceHeartbeatInterval;
            if (_disposed || !_isHydrated || (!_presenceDirty && !heartbeatDue) || _presenceSendActive || !_transport.IsConnected)
            {
                return;
            }
            message = CreatePresenceMessage(
                _pendingPresence.Value,
                Interlocked.Increment(ref _presenceSequence));
            _presenceDirty = false;
            _presenceSendActive = true;
        }
        _ = SendPresenceAsync(message);
    }

    /// <summary>
    /// Records the send time on success. A failure marks the sample dirty so the next tick sends it
    /// again. The active flag is always cleared, so at most one presence send runs at a time.
    /// </summary>
    private async Task SendPresenceAsync(ClientPresenceMessage message)
    {
        try
        {
            await _transport.SendPresenceAsync(message, _lifetimeCancellation.Token).ConfigureAwait(false);
            lock (_gate)
            {
                _lastPresenceSentUtc = DateTimeOffset.UtcNow;
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch when (!_lifetimeCancellation.IsCancellationRequested)
        {
            lock (_gate)
            {
                _presenceDirty = true;
            }
        }
        finally
        {
            lock (_gate)
            {
                _presenceSendActive = false;
            }
        }
    }

    /// <summary>
    /// Uses the current revision as the resume point and stores it in _helloRevision. The
    /// invitation and Pro claim are read under the lock because a credential refresh may replace
    /// them.
    /// </summary>
    private ClientHelloMessage CreateHello()
    {
        var revision = CurrentRevision;
        CollaborationInviteLink invitation;
        string proClaim;
        lock (_gate)
        {
            invitation = _invitation;
            proClaim = _proClaim;
        }
        Interlocked.Exchange(ref _helloRevision, revision);
        return new ClientHelloMessage
        {
            BoardId = invitation.BoardId,
            InviteToken = invitation.Token,
            ProClaim = proClaim,
            DisplayName = _displayName,
            ClientInstanceId = _clientInstanceId,
            LastRevision = revision
        };
    }

    /// <summary>
    /// Every connection attempt gets a new completion, and the accepted-id set starts empty for it.
    /// </summary>
    private void ResetHydration()
    {
        lock (_gate)
        {
            _isHydrated = false;
            _hydrationCompletion = NewCompletion();
            _seenAcceptedOperationIds.Clear();
        }
    }

    private Task GetHydrationTask()
    {
        lock (_gate)
        {
            return _hydrationCompletion.Task;
        }
    }

    private TaskCompletionSource<bool> GetHydrationCompletion()
    {
        lock (_gate)
        {
            return _hydrationCompletion;
        }
    }

    /// <summary>
    /// A negative revision is stored as 0. RevisionChanged is posted to the UI whenever the
    /// previous value differs from the requested one.
    /// </summary>
    private void SetRevision(long revision)
    {
        if (Interlocked.Exchange(ref _currentRevision, Math.Max(0, revision)) != revision)
        {
            PostUi(() => RevisionChanged?.Invoke(this, EventArgs.Empty));
        }
    }

    private bool WasLocallyApplied(string operationId)
    {
        lock (_gate)
        {
            return _locallyAppliedOperationIds.Contains(operationId);
        }
    }

    private bool WasAccepted(string operationId)
    {
        lock (_gate)
        {
            return _seenAcceptedOperationIds.Contains(operationId);
        }
    }

    private bool IsDisposed
    {
        get
        {
            lock (_gate)
            {
                return _disposed;
            }
        }
    }

    /// <summary>
    /// Decrements only while the count is above zero, retrying when another thread changed it
    /// first. Example: 2 becomes 1 and the method returns true, while 0 returns false.
    /// </summary>
    private bool TryConsumeExpectedReconnectClosure()
    {
        while (true)
        {
            var value = Volatile.Read(ref _expectedReconnectClosures);
            if (value <= 0)
            {
                return false;
            }
            if (Interlocked.CompareExchange(ref _expectedReconnectClosures, value - 1, value) == value)
            {
                return true;
            }
        }
    }

    private Task SetPresentationStatusAsync(bool connected, string status)
    {
        return RunOnUiAsync(() =>
        {
            _tab.Collaboration.IsConnected = connected;
            _tab.Collaboration.ConnectionStatusText = status;
        });
    }

    /// <summary>
    /// Runs inline on the UI thread. From other threads it invokes at DataBind priority and does
    /// not check whether the dispatcher is shutting down.
    /// </summary>
    private Task RunOnUiAsync(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return _dispatcher.InvokeAsync(action, DispatcherPriority.DataBind).Task;
    }

    private async Task<T> RunOnUiAsync<T>(Func<T> action)
    {
        if (_dispatcher.CheckAccess())
        {
            return action();
        }
        return await _dispatcher.InvokeAsync(action, DispatcherPriority.DataBind).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs without waiting for the result. It is dropped once the dispatcher is shutting down.
    /// </summary>
    private void PostUi(Action action)
    {
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }
        _dispatcher.BeginInvoke(action, DispatcherPriority.DataBind);
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting the completion from running inline on the
    /// thread that sets the result.
    /// </summary>
    private static TaskCompletionSource<bool> NewCompletion()
    {
        return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private void ThrowIfDisposedLocked()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(CollaborationTabSession));
        }
    }

    /// <summary>
    /// A second call returns at once. It marks the session disposed and takes the running tasks and
    /// pins, then stops the timer, detaches handlers, completes both channels and cancels the
    /// lifetime token. Next it releases the pins and disposes the transport, awaits every
    /// background task while ignoring errors, and disposes the tracker and the owned host. Finally
    /// it waits out any holder of the three gates before disposing them, and resets the tab to an
    /// offline editor view.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task reconnect, initialSeedTask, offlineReconciliationTask;
        IReadOnlyList<CollaborationAssetPinLease> assetPins;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _isHydrated = false;
            reconnect = _reconnectTask;
            initialSeedTask = _initialSeedTask;
            offlineReconciliationTask = _offlineReconciliationTask;
            assetPins = _assetPinRegistry.Drain();
        }

        _presenceTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _tracker.MutationsCommitted -= OnMutationsCommitted;
        Unsubscribe();
        _localMutations.Writer.TryComplete();
        _inbound.Writer.TryComplete();
        _lifetimeCancellation.Cancel();
        // Host disposal starts here and is awaited near the end, so it runs alongside the rest of
        // the shutdown.
        var ownedHostDisposal = _ownedHost?.DisposeAsync().AsTask();

        if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            await RunOnUiAsync(() => CollaborationAssetPinRegistry.ClearAndRelease(
                assetPins,
                _clearMaterializedAsset)).ConfigureAwait(false);
        }
        else
        {
            // Without a dispatcher the pins are still released, but no clear callback runs.
            CollaborationAssetPinRegistry.ClearAndRelease(assetPins, null);
        }
        try { await _transport.DisposeAsync().ConfigureAwait(false); } catch { }
        if (initialSeedTask is not null)
        {
            try { await initialSeedTask.ConfigureAwait(false); } catch { }
        }
        if (offlineReconciliationTask is not null)
        {
            try { await offlineReconciliationTask.ConfigureAwait(false); } catch { }
        }

        try { await _localMutationWorker.ConfigureAwait(false); } catch { }
        try { await _inboundWorker.ConfigureAwait(false); } catch { }
        if (reconnect is not null)
        {
            try { await reconnect.ConfigureAwait(false); } catch { }
        }
        if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            await RunOnUiAsync(_tracker.Dispose).ConfigureAwait(false);
        }
        else
        {
            _tracker.Dispose();
        }
        if (ownedHostDisposal is not null)
        {
            try { await ownedHostDisposal.ConfigureAwait(false); } catch { }
        }
        _presenceTimer.Dispose();
        // Taking and returning each gate waits for any replay, history or checkpoint pass still
        // holding it, so the semaphores are not disposed while in use.
        await _replayGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        _replayGate.Release();
        await _historyGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        _historyGate.Release();
        await _checkpointCaptureGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        _checkpointCaptureGate.Release();
        _replayGate.Dispose();
        _historyGate.Dispose();
        _checkpointCaptureGate.Dispose();
        _lifetimeCancellation.Dispose();
        if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            await RunOnUiAsync(() =>
            {
                _tab.Collaboration.IsConnected = false;
                _tab.Collaboration.ConnectionStatusText = "Offline";
                _tab.Collaboration.SetMemberRole("editor");
                _tab.Collaboration.ClearParticipants(CollaborationFollowChangeReason.SessionDisconnected);
            }).ConfigureAwait(false);
        }
    }

    public bool CanUndo
    {
        get
        {
            lock (_gate)
            {
                return CanRunHistoryLocked() && _undoHistory.Count > 0;
            }
        }
    }

    public bool CanRedo
    {
        get
        {
            lock (_gate)
            {
                return CanRunHistoryLocked() && _redoHistory.Count > 0;
            }
        }
    }

    public Task<bool> UndoAsync(CancellationToken cancellationToken = default) =>
        DispatchHistoryAsync(HistoryDirection.Undo, cancellationToken);

    public Task<bool> RedoAsync(CancellationToken cancellationToken = default) =>
        DispatchHistoryAsync(HistoryDirection.Redo, cancellationToken);

    /// <summary>
    /// Pops a record and builds an operation with a new id from its inverse (undo) or forward
    /// (redo) side. It prepares assets, enqueues the operation durably and projects it. Any failure
    /// pushes the record back and rethrows. On success the operation is registered as applied and
    /// as a history dispatch without history recording, because the acknowledgement moves the
    /// record instead.
    /// </summary>
    private async Task<bool> DispatchHistoryAsync(
        HistoryDirection direction,
        CancellationToken cancellationToken)
    {
        await _historyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            HistoryRecord record;
            lock (_gate)
            {
                // History runs only when the session is completely idle, so at most one history
                // operation is ever pending.
                if (!CanRunHistoryLocked())
                {
                    return false;
                }
                var source = direction == HistoryDirection.Undo ? _undoHistory : _redoHistory;
                if (source.Count == 0)
                {
                    return false;
                }
                record = source.Pop();
            }
            // Raised right after the pop, so bound commands see the changed stacks.
            RaiseHistoryChanged();

            var action = direction == HistoryDirection.Undo
                ? record.InverseAction
                : record.ForwardAction;
            var payload = direction == HistoryDirection.Undo
                ? record.InversePayload
                : record.ForwardPayload;
            var operation = new ClientSubmitOperationMessage
            {
                OperationId = Guid.NewGuid().ToString("N"),
                BaseRevision = CurrentRevision,
                EntityKind = record.EntityKind,
                EntityId = record.EntityId,
                Action = action,
                // Use the exact version observed when the recorded branch was accepted.
                ExpectedEntityVersion = record.ExpectedEntityVersion,
                Payload = payload.Clone()
            };
            try
            {
                operation = await PrepareOutgoingOperationAssetAsync(operation, cancellationToken)
                    .ConfigureAwait(false);
                await EnqueueDurablyAsync(operation, cancellationToken).ConfigureAwait(false);
                await RunOnUiAsync(() =>
                {
                    using (_tracker.BeginRemoteApply())
                    {
                        ApplyPendingOperationOnUi(operation);
                        _tab.Board.MarkDirtyAndEdited();
                    }
                }).ConfigureAwait(false);
            }
            catch
            {
                lock (_gate)
                {
                    (direction == HistoryDirection.Undo ? _undoHistory : _redoHistory).Push(record);
                }
                RaiseHistoryChanged();
                throw;
            }

            var mutation = CreateHistoryMutation(record, direction);
            lock (_gate)
            {
                _locallyAppliedOperationIds.Add(operation.OperationId);
                _localContexts[operation.OperationId] = new LocalOperationContext(
                    mutation,
                    RecordHistory: false);
                _historyDispatches[operation.OperationId] = new HistoryDispatch(direction, record);
            }
            RaiseHistoryChanged();
            RequestReplay();
            return true;
        }
        finally
        {
            _historyGate.Release();
        }
    }

    /// <summary>
    /// The caller must hold _gate. It requires a connected, hydrated, editing session with no seed
    /// or reconciliation pending or failed, and with nothing queued, in flight or waiting for
    /// acknowledgement.
    /// </summary>
    private bool CanRunHistoryLocked()
    {
        return !_disposed &&
            _canMutateBoard &&
            _isHydrated &&
            _transport.IsConnected &&
            CanRunInitialSeedHistoryLocked() &&
            CanRunOfflineReconciliationHistoryLocked() &&
            _inflightOperationId is null &&
            _localContexts.Count == 0 &&
            _historyDispatches.Count == 0 &&
            Volatile.Read(ref _pendingLocalMutationBatches) == 0;
    }

    /// <summary>
    /// A new undo record empties the redo stack.
    /// </summary>
    private void RecordAcceptedLocalOperation(CollaborationLocalEntityMutation mutation, long acceptedEntityVersion)
    {
        if (!TryCreateHistoryRecord(mutation, acceptedEntityVersion, out var record))
        {
            return;
        }
        lock (_gate)
        {
            _undoHistory.Push(record);
            _redoHistory.Clear();
        }
        RaiseHistoryChanged();
    }

    /// <summary>
    /// An upsert is undone by a delete, a delete by an upsert of the previous state, and a patch by
    /// a patch from CollaborationJsonPatch.Diff taken from the current state to the previous one. A
    /// mutation missing the states it needs produces no record. Negative versions are stored as 0.
    /// </summary>
    private static bool TryCreateHistoryRecord(
        CollaborationLocalEntityMutation mutation,
        long acceptedEntityVersion,
        out HistoryRecord record)
    {
        var empty = CollaborationJsonPatch.EmptyObject();
        switch (mutation.Action)
        {
            case "upsert" when mutation.CurrentState.HasValue:
                record = new HistoryRecord(
                    mutation.EntityKind,
                    mutation.EntityId,
                    ForwardAction: "upsert",
                    mutation.CurrentState.Value.Clone(),
                    InverseAction: "delete",
                    InversePayload: empty,
                    Math.Max(0, acceptedEntityVersion));
                return true;
            case "delete" when mutation.PreviousState.HasValue:
                record = new HistoryRecord(
                    mutation.EntityKind,
                    mutation.EntityId,
                    ForwardAction: "delete",
                    ForwardPayload: empty,
                    InverseAction: "upsert",
                    mutation.PreviousState.Value.Clone(),
                    Math.Max(0, acceptedEntityVersion));
                return true;
            case "patch" when mutation.PreviousState.HasValue && mutation.CurrentState.HasValue:
                record = new HistoryRecord(
                    mutation.EntityKind,
                    mutation.EntityId,
                    "patch",
                    mutation.Payload.Clone(),
                    "patch",
                    CollaborationJsonPatch.Diff(
                        mutation.CurrentState.Value, mutation.PreviousState.Value),
                    Math.Max(0, acceptedEntityVersion));
                return true;
            default:
                record = null;
                return false;
        }
    }

    /// <summary>
    /// Builds the mutation kept in the operation context for an undo or redo. Its previous and
    /// current states are null, and it carries the record's expected version.
    /// </summary>
    private static CollaborationLocalEntityMutation CreateHistoryMutation(
        HistoryRecord record,
        HistoryDirection direction)
    {
        var action = direction == HistoryDirection.Undo
            ? record.InverseAction
            : record.ForwardAction;
        var payload = direction == HistoryDirection.Undo
            ? record.InversePayload
            : record.ForwardPayload;
        return new CollaborationLocalEntityMutation(
            record.EntityKind,
            record.EntityId,
            action,
            record.ExpectedEntityVersion,
            payload.Clone(),
            null,
            null);
    }

    /// <summary>
    /// Stamps the record with the accepted version and pushes it onto the opposite stack. If the
    /// record now on top of the source stack is for the same entity, its expected version is raised
    /// as well. Example: an undo accepted at version 9 goes to redo with 9, and an undo below it
    /// for the same item also gets 9.
    /// </summary>
    private void CompleteHistoryDispatch(HistoryDispatch dispatch, long acceptedEntityVersion)
    {
        var record = dispatch.Record with
        {
            ExpectedEntityVersion = Math.Max(0, acceptedEntityVersion)
        };
        lock (_gate)
        {
            if (dispatch.Direction == HistoryDirection.Undo)
            {
                PromoteTopExpectedVersion(_undoHistory, record);
                _redoHistory.Push(record);
            }
            else
            {
                PromoteTopExpectedVersion(_redoHistory, record);
                _undoHistory.Push(record);
            }
        }
        RaiseHistoryChanged();
    }

    /// <summary>
    /// The record goes back unchanged onto the stack it was popped from.
    /// </summary>
    private void RestoreRejectedHistoryDispatch(HistoryDispatch dispatch)
    {
        lock (_gate)
        {
            if (dispatch.Direction == HistoryDirection.Undo)
            {
                _undoHistory.Push(dispatch.Record);
            }
            else
            {
                _redoHistory.Push(dispatch.Record);
            }
        }
        RaiseHistoryChanged();
    }

    private static void PromoteTopExpectedVersion(
        Stack<HistoryRecord> stack,
        HistoryRecord accepted)
    {
        if (stack.Count == 0)
        {
            return;
        }
        var top = stack.Peek();
        if (!string.Equals(top.EntityKind, accepted.EntityKind, StringComparison.Ordinal) ||
            !string.Equals(top.EntityId, accepted.EntityId, StringComparison.Ordinal))
        {
            return;
        }
        stack.Pop();
        stack.Push(top with { ExpectedEntityVersion = accepted.ExpectedEntityVersion });
    }

    private void RaiseHistoryChanged()
    {
        PostUi(() => HistoryChanged?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler RevisionChanged;

    public event EventHandler HistoryChanged;

    public event EventHandler<CollaborationSessionConflictEventArgs> ConflictDetected;

    private enum HistoryDirection
    {
        Undo,
        Redo
    }

    /// <summary>
    /// ExpectedEntityVersion is the entity version sent with the next dispatch of this record.
    /// </summary>
    private sealed record HistoryRecord(
        string EntityKind,
        string EntityId,
        string ForwardAction,
        JsonElement ForwardPayload,
        string InverseAction,
        JsonElement InversePayload,
        long ExpectedEntityVersion);

    private sealed record HistoryDispatch(
        HistoryDirection Direction,
        HistoryRecord Record);

    /// <summary>
    /// Maps the role to a persistence scope, which may not change during the session. Only the
    /// first activation quarantines outbox state left from before scoping and starts checkpoint
    /// reconciliation.
    /// </summary>
    private void ActivatePersistenceScope(string memberRole)
    {
        var scope = _authorizationIdentity.ForRole(memberRole);
        lock (_gate)
        {
            if (_persistenceScope is not null && _persistenceScope != scope)
            {
                throw new InvalidOperationException(
                    "The collaboration authorization role changed during this tab session. Reconnect explicitly so durable state cannot cross roles.");
            }
            _persistenceScope = scope;
            if (_persistenceInitialized)
            {
                return;
            }
            _persistenceInitialized = true;
        }
        _outbox.QuarantineLegacyState(_invitation.BoardId, _clientInstanceId);
        InitializeCheckpointReconciliation(scope);
    }

    /// <summary>
    /// On a role, I/O or access failure the session becomes read-only and fatal, hydration fails,
    /// and the transport disconnects before the exception is rethrown.
    /// </summary>
    private async Task ActivatePersistenceScopeFailClosedAsync(string memberRole)
    {
        try
        {
            ActivatePersistenceScope(memberRole);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _canMutateBoard = false;
            _fatalConnectionError = true;
            GetHydrationCompletion().TrySetException(exception);
            await _transport.DisconnectAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Every outbox call goes through this, so touching the outbox before the first welcome throws.
    /// </summary>
    private CollaborationPersistenceScope RequirePersistenceScope()
    {
        lock (_gate)
        {
            return _persistenceScope ?? throw new InvalidOperationException(
                "The server has not established an authorization scope for local collaboration state.");
        }
    }

    private IReadOnlyList<CollaborationOutboxEntry> LoadScopedOutbox()
    {
        return _outbox.Load(_invitation.BoardId, _clientInstanceId, RequirePersistenceScope());
    }

    /// <summary>
    /// Without a pointer, HasCursor is false and both cursor coordinates are 0.
    /// </summary>
    private static ClientPresenceMessage CreatePresenceMessage(
        LocalPresenceSample source,
        long sequence)
    {
        return new ClientPresenceMessage
        {
            Sequence = sequence,
            HasCursor = source.PointerWorld is not null,
            CursorWorldX = source.PointerWorld?.X ?? 0,
            CursorWorldY = source.PointerWorld?.Y ?? 0,
            CameraCenterX = source.Camera.CenterX,
            CameraCenterY = source.Camera.CenterY,
            Zoom = source.Camera.WorldToScreenScale
        };
    }

    /// <summary>
    /// Copies every field of an earlier message and gives it a new sequence number.
    /// </summary>
    internal static ClientPresenceMessage ClonePresenceForHeartbeat(
        ClientPresenceMessage source,
        long sequence)
    {
        return new ClientPresenceMessage
        {
            Sequence = sequence,
            HasCursor = source.HasCursor,
            CursorWorldX = source.CursorWorldX,
            CursorWorldY = source.CursorWorldY,
            CameraCenterX = source.CameraCenterX,
            CameraCenterY = source.CameraCenterY,
            Zoom = source.Zoom
        };
    }

    /// <summary>
    /// Takes and empties the pending map under the lock, and clears the flag so the next message
    /// queues another drain. The updates are then applied outside the lock. Messages for
    /// participants not in the list are dropped.
    /// </summary>
    private void DrainRemotePresenceOnUi()
    {
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException(
                "Remote collaboration presence must be drained on the UI thread.");
        }

        ServerPresenceMessage[] snapshot;
        lock (_gate)
        {
            if (_disposed)
            {
                _pendingRemotePresence.Clear();
                _remotePresenceUiPending = 0;
                return;
            }
            snapshot = _pendingRemotePresence.Values.ToArray();
            _pendingRemotePresence.Clear();
            _remotePresenceUiPending = 0;
        }

        foreach (var message in snapshot)
        {
            if (_tab.Collaboration.TryGetParticipant(message.ParticipantId, out var participant))
            {
                participant.SetPointer(
                    message.HasCursor ? new CollaborationPoint(message.CursorWorldX, message.CursorWorldY) : null);
                participant.SetCamera(new BoardCameraPresence(
                    message.CameraCenterX,
                    message.CameraCenterY,
                    message.Zoom));
                participant.MarkSeen();
            }
        }
    }

    private readonly record struct LocalPresenceSample(
        CollaborationPoint? PointerWorld,
        BoardCameraPresence Camera);

    /// <summary>
    /// Sequence is compared with the seed and offline cutoffs to skip batches that were already
    /// captured.
    /// </summary>
    private sealed record QueuedLocalMutationBatch(
        long Sequence,
        IReadOnlyList<CollaborationLocalEntityMutation> Mutations);

    private sealed record InitialSeedPlan(
        IReadOnlyList<CollaborationTrackedEntityState> Entities,
        long MutationCutoff);

    private sealed record PreparedSeedOperation(
        ClientSubmitOperationMessage Operation,
        CollaborationLocalEntityMutation Mutation);

    /// <summary>
    /// RecordHistory is true only for ordinary local edits queued by QueueLocalMutationAsync.
    /// </summary>
    private sealed record LocalOperationContext(
        CollaborationLocalEntityMutation Mutation,
        bool RecordHistory);

    private enum CheckpointHydrationResult
    {
        NotApplicable,
        Completed,
        Uploading,
        Conflict
    }

    public string InitialSeedFailure
    {
        get
        {
            lock (_gate)
            {
                return _initialSeedFailure;
            }
        }
    }

    public string OfflineReconciliationFailure
    {
        get
        {
            lock (_gate)
            {
                return _offlineReconciliationFailure;
            }
        }
    }

    /// <summary>
    /// Without a checkpoint, or with one from another authorization scope, there is nothing to
    /// merge and the gate opens at once. The same scope with a different role, board or origin
    /// throws. Otherwise, synchronously on the UI thread, the live local board is stored in the
    /// detached map, the tracker baseline becomes the checkpoint entities, the revision becomes the
    /// checkpoint's revision without raising RevisionChanged, and a merge is marked pending.
    /// </summary>
    private void InitializeCheckpointReconciliation(
        CollaborationPersistenceScope persistenceScope)
    {
        if (_resumeCheckpoint is null ||
            !string.Equals(
                _resumeCheckpoint.AuthorizationScopeId,
                persistenceScope.AuthorizationScopeId,
                StringComparison.Ordinal))
        {
            _offlineReconciliationReady.TrySetResult(true);
            return;
        }
        if (!string.Equals(
                _resumeCheckpoint.MemberRole,
                persistenceScope.MemberRole,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The saved collaboration baseline belongs to a different access role. The detached board was left unchanged and no queued intent was replayed.");
        }
        if (!string.Equals(_resumeCheckpoint.BoardId, _invitation.BoardId, StringComparison.Ordinal) ||
            !string.Equals(
                _resumeCheckpoint.HostedOrigin,
                CollaborationClientCheckpoint.NormalizeHostedOrigin(_checkpointOrigin),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The collaboration checkpoint belongs to another room.");
        }

        Action rebase = () =>
        {
            var currentEntities = _tracker.CaptureSnapshot()
                .Where(entity => !entity.IsDeleted)
                .Select(CloneTrackedState)
                .ToArray();
            _checkpointBaseline = _resumeCheckpoint.Entities.Select(CloneTrackedState).ToArray();
            foreach (var entity in currentEntities)
            {
                _detachedLocalEntities.Add(EntityKey(entity.EntityKind, entity.EntityId), entity);
            }
            using (_tracker.BeginRemoteApply())
            {
                _tracker.ReplaceAuthoritativeSnapshot(_checkpointBaseline);
            }
            Interlocked.Exchange(ref _currentRevision, _resumeCheckpoint.LastAppliedRevision);
            _offlineReconciliationPending = true;
        };
        if (_dispatcher.CheckAccess())
        {
            rebase();
        }
        else
        {
            // Invoke blocks the inbound worker until the rebase has finished.
            _dispatcher.Invoke(rebase, DispatcherPriority.DataBind);
        }
    }

    /// <summary>
    /// Does nothing unless reconciliation is pending or running. An edit with a current state
    /// stores it at expected version + 1, and an edit without one, such as a delete, removes the
    /// entity from the map.
    /// </summary>
    private void RecordDetachedLocalMutations(
        IReadOnlyList<CollaborationLocalEntityMutation> mutations)
    {
        lock (_gate)
        {
            if (!_offlineReconciliationPending && !_offlineReconciliationInProgress)
            {
                return;
            }
            foreach (var mutation in mutations)
            {
                var key = EntityKey(mutation.EntityKind, mutation.EntityId);
                if (mutation.CurrentState is { } state)
                {
                    _detachedLocalEntities[key] = new CollaborationTrackedEntityState(
                        mutation.EntityKind,
                        mutation.EntityId,
                        mutation.ExpectedEntityVersion + 1,
                        state.Clone(),
                        false);
                }
                else
                {
                    _detachedLocalEntities.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Merges the edits made offline against the saved checkpoint with the server board that
    /// hydration just projected. NotApplicable when no checkpoint merge is pending; Conflict when
    /// the merge failed (the detached local board is restored); Completed when nothing needs
    /// sending; Uploading when rebased operations are being queued for the server.
    /// </summary>
    private async Task<CheckpointHydrationResult> ReconcileCheckpointAsync(
        IReadOnlyList<CollaborationOutboxEntry> entries,
        bool serverWasFresh)
    {
        IReadOnlyList<CollaborationTrackedEntityState> baseline;
        lock (_gate)
        {
            if (!_offlineReconciliationPending || _offlineReconciliationFailure is not null || _disposed)
            {
                return CheckpointHydrationResult.NotApplicable;
            }
            // Switching from pending to in progress under the lock lets the merge start only once.
            _offlineReconciliationPending = false;
            _offlineReconciliationInProgress = true;
            baseline = _checkpointBaseline.Select(CloneTrackedState).ToArray();
        }
        // A fresh server no longer holds the board the checkpoint was taken from; merging against
        // it would read every untouched entity as deleted on the server.
        if (serverWasFresh)
        {
            await FailOfflineReconciliationAsync(
                    "The server board was reset since the saved baseline, so offline changes cannot be merged.")
                .ConfigureAwait(false);
            return CheckpointHydrationResult.Conflict;
        }
        try
        {
            // The server projection, the detached local board and the local mutation sequence are
            // read together on the UI thread, so later local batches are neither lost nor merged
            // twice.
            var (server, local) = await RunOnUiAsync(() =>
            {
                var serverEntities = _tracker.CaptureSnapshot();
                IReadOnlyList<CollaborationTrackedEntityState> localEntities;
                lock (_gate)
                {
                    localEntities = _detachedLocalEntities.Values.Select(CloneTrackedState).ToArray();
                }
                Volatile.Write(ref _offlineMutationCutoff, Interlocked.Read(ref _localMutationSequence));
                return (serverEntities, localEntities);
            }).ConfigureAwait(false);

            // Three-way merge of checkpoint base, detached local board and server projection. Any
            // conflict fails the whole merge.
            var result = CollaborationOfflineReconciler.Reconcile(baseline, local, server);
            if (result.Conflicts.Count > 0)
            {
                await FailOfflineReconciliationAsync(FormatOfflineConflicts(result.Conflicts)).ConfigureAwait(false);
                return CheckpointHydrationResult.Conflict;
            }

            // The queued entries were written against the checkpoint; the merge supersedes them.
            var rebased = CreateRebasedQueuedOperations(result.Operations, entries);
            await ReplaceOutboxDurablyAsync(
                    Array.Empty<ClientSubmitOperationMessage>(),
                    _lifetimeCancellation.Token)
                .ConfigureAwait(false);
            // With nothing to send, the board simply shows the server state and the local mutation
            // worker is released.
            if (rebased.Count == 0)
            {
                await RunOnUiAsync(() => ProjectTrackedSnapshotOnUi(server, local)).ConfigureAwait(false);
                lock (_gate)
                {
                    _offlineReconciliationInProgress = false;
                }
                _offlineReconciliationReady.TrySetResult(true);
                return CheckpointHydrationResult.Completed;
            }

            // Contexts are registered before anything is queued, so the acknowledgements can find
            // them.
            RegisterRebasedQueuedOperations(rebased, result.Operations);
            await RunOnUiAsync(() =>
            {
                ProjectTrackedSnapshotOnUi(server, local);
                ApplyOfflineOperationsOnUi(rebased);
            }).ConfigureAwait(false);
            // Queueing runs in the background. Hydration goes on while reconciliation stays in
            // progress, which keeps history and checkpoint capture blocked until the last rebased
            // operation is acknowledged.
            var queueTask = QueueOfflineOperationsAsync(rebased);
            lock (_gate)
            {
                _offlineReconciliationTask = queueTask;
            }
            return CheckpointHydrationResult.Uploading;
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            await FailOfflineReconciliationAsync(
                    "Offline changes could not be merged: " + exception.Message)
                .ConfigureAwait(false);
            return CheckpointHydrationResult.Conflict;
        }
    }

    /// <summary>
    /// Entities that already had queued edits come first, ordered by their earliest queue sequence.
    /// Entities without any come after them, and ties are broken by kind and then id. Example:
    /// queued B at sequence 3 and A at 7 with merged operations for A, B and C give the order B, A,
    /// C.
    /// </summary>
    private IReadOnlyList<ClientSubmitOperationMessage> CreateRebasedQueuedOperations(
        IReadOnlyList<CollaborationOfflineOperation> operations,
        IReadOnlyList<CollaborationOutboxEntry> pendingEntries)
    {
        var firstSequenceByEntity = pendingEntries
            .GroupBy(entry => EntityKey(
                entry.Operation.EntityKind,
                entry.Operation.EntityId),
                StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Min(entry => entry.Sequence),
                StringComparer.Ordinal);
        return operations
            .OrderBy(operation => firstSequenceByEntity.GetValueOrDefault(
                EntityKey(operation.EntityKind, operation.EntityId),
                long.MaxValue))
            .ThenBy(operation => operation.EntityKind, StringComparer.Ordinal)
            .ThenBy(operation => operation.EntityId, StringComparer.Ordinal)
            .Select(CreateOfflineOperation)
            .ToArray();
    }

    /// <summary>
    /// Each rebased operation gets a new id and uses the current revision as its base.
    /// </summary>
    private ClientSubmitOperationMessage CreateOfflineOperation(
        CollaborationOfflineOperation operation)
    {
        return new ClientSubmitOperationMessage
        {
            OperationId = Guid.NewGuid().ToString("N"),
            BaseRevision = CurrentRevision,
            EntityKind = operation.EntityKind,
            EntityId = operation.EntityId,
            Action = operation.Action,
            ExpectedEntityVersion = operation.ExpectedEntityVersion,
            Payload = operation.Payload.Clone()
        };
    }

    /// <summary>
    /// Looks up the merged operation for each entity by key. ToDictionary throws if the merge
    /// yields two operations for one entity. The context keeps the merge's previous and current
    /// states.
    /// </summary>
    private void RegisterRebasedQueuedOperations(
        IReadOnlyList<ClientSubmitOperationMessage> operations,
        IReadOnlyList<CollaborationOfflineOperation> reconciled)
    {
        var reconciledByEntity = reconciled.ToDictionary(
            operation => EntityKey(operation.EntityKind, operation.EntityId),
            StringComparer.Ordinal);
        lock (_gate)
        {
            foreach (var operation in operations)
            {
                var source = reconciledByEntity[
                    EntityKey(operation.EntityKind, operation.EntityId)];
                _offlineReconciliationOperationIds.Add(operation.OperationId);
                _localContexts[operation.OperationId] = new LocalOperationContext(
                    new CollaborationLocalEntityMutation(
                        operation.EntityKind,
                        operation.EntityId,
                        operation.Action,
                        operation.ExpectedEntityVersion ?? 0,
                        operation.Payload.Clone(),
                        source.PreviousState?.Clone(),
                        source.CurrentState?.Clone()),
                    RecordHistory: false);
            }
        }
    }

    /// <summary>
    /// Projects the rebased operations with optimistic versions and marks them as applied and as
    /// part of the reconciliation.
    /// </summary>
    private void ApplyOfflineOperationsOnUi(IReadOnlyList<ClientSubmitOperationMessage> operations)
    {
        using (_tracker.BeginRemoteApply())
        {
            foreach (var operation in operations)
            {
                ApplyPendingOperationOnUi(operation);
                lock (_gate)
                {
                    _locallyAppliedOperationIds.Add(operation.OperationId);
                    _offlineReconciliationOperationIds.Add(operation.OperationId);
                }
            }
            _tab.Board.MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// Yields first so the caller goes on, then prepares all assets before enqueueing anything.
    /// Each enqueued operation gets a new context built from the tracker baseline. It stops quietly
    /// if editing rights are lost. On success it releases the local mutation worker and replays; a
    /// failure fails the reconciliation.
    /// </summary>
    private async Task QueueOfflineOperationsAsync(IReadOnlyList<ClientSubmitOperationMessage> operations)
    {
        await Task.Yield();
        if (!CanMutateBoard)
        {
            return;
        }
        try
        {
            var prepared = new List<ClientSubmitOperationMessage>(operations.Count);
            foreach (var operation in operations)
            {
                if (!CanMutateBoard)
                {
                    return;
                }
                prepared.Add(await PrepareOutgoingOperationAssetAsync(
                    operation,
                    _lifetimeCancellation.Token).ConfigureAwait(false));
            }
            foreach (var operation in prepared)
            {
                if (!CanMutateBoard)
                {
                    return;
                }
                await EnqueueDurablyAsync(operation, _lifetimeCancellation.Token).ConfigureAwait(false);
                var mutation = await RunOnUiAsync(
                        () => CreateMutationForPreparedOfflineOperation(operation))
                    .ConfigureAwait(false);
                lock (_gate)
                {
                    _localContexts[operation.OperationId] = new LocalOperationContext(
                        mutation,
                        RecordHistory: false);
                }
            }
            _offlineReconciliationReady.TrySetResult(true);
            RaiseHistoryChanged();
            RequestReplay();
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await FailOfflineReconciliationAsync(
                    "An offline change could not be prepared: " + exception.Message)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The current state comes from the tracker baseline, which already holds the optimistic
    /// projection. The previous state is left null.
    /// </summary>
    private CollaborationLocalEntityMutation CreateMutationForPreparedOfflineOperation(
        ClientSubmitOperationMessage operation)
    {
        _tracker.TryGetBaseline(
            operation.EntityKind,
            operation.EntityId,
            out var currentBaseline);
        return new CollaborationLocalEntityMutation(
            operation.EntityKind,
            operation.EntityId,
            operation.Action,
            operation.ExpectedEntityVersion ?? 0,
            operation.Payload.Clone(),
            null,
            currentBaseline is { IsDeleted: false } ? currentBaseline.State.Clone() : null);
    }

    private static IReadOnlyList<CollaborationTrackedEntityState> ApplyQueuedOperations(
        IEnumerable<CollaborationTrackedEntityState> baseline,
        IEnumerable<CollaborationOutboxEntry> entries)
    {
        var state = baseline.ToDictionary(
            entity => EntityKey(entity.EntityKind, entity.EntityId),
            CloneTrackedState,
            StringComparer.Ordinal);
        foreach (var entry in entries.OrderBy(item => item.Sequence))
        {
            var operation = entry.Operation;
            var key = EntityKey(operation.EntityKind, operation.EntityId);
            state.TryGetValue(key, out var current);
            var nextVersion = Math.Max(
                current?.Version ?? 0,
                operation.ExpectedEntityVersion ?? 0);
            nextVersion = nextVersion < long.MaxValue ? nextVersion + 1 : nextVersion;
            switch (operation.Action)
            {
                case "upsert":
                    state[key] = new CollaborationTrackedEntityState(
                        operation.EntityKind,
                        operation.EntityId,
                        nextVersion,
                        operation.Payload.Clone(),
                        false);
                    break;

                case "patch" when current is not null && !current.IsDeleted:
                    state[key] = new CollaborationTrackedEntityState(
                        operation.EntityKind,
                        operation.EntityId,
                        nextVersion,
                        CollaborationJsonPatch.Apply(current.State, operation.Payload),
                        false);
                    break;

                case "delete":
                    state[key] = new CollaborationTrackedEntityState(
                        operation.EntityKind,
                        operation.EntityId,
                        nextVersion,
                        current?.State.Clone() ?? CollaborationJsonPatch.EmptyObject(),
                        true);
                    break;

                default:
                    throw new InvalidDataException(
                        $"Queued operation '{operation.OperationId}' cannot be applied to its checkpoint baseline.");
            }
        }
        return state.Values.Select(CloneTrackedState).ToArray();
    }

    /// <summary>
    /// Removes local entities that are not live on the server and applies every server entity,
    /// never deleting the board kind. The tracker baseline becomes the server list.
    /// </summary>
    private void ProjectTrackedSnapshotOnUi(
        IReadOnlyList<CollaborationTrackedEntityState> server,
        IReadOnlyList<CollaborationTrackedEntityState> local)
    {
        var serverKeys = server
            .Where(entity => !entity.IsDeleted)
            .Select(entity => EntityKey(entity.EntityKind, entity.EntityId))
            .ToHashSet(StringComparer.Ordinal);
        using (_tracker.BeginRemoteApply())
        {
            foreach (var entity in local.Where(entity =>
                !entity.IsDeleted &&
                !serverKeys.Contains(EntityKey(entity.EntityKind, entity.EntityId))))
            {
                if (entity.EntityKind != "board")
                {
                    _deleteEntity(entity.EntityKind, entity.EntityId);
                }
            }
            foreach (var entity in server)
            {
                if (entity.IsDeleted)
                {
                    if (entity.EntityKind != "board")
                    {
                        _deleteEntity(entity.EntityKind, entity.EntityId);
                    }
                }
                else
                {
                    _applyEntityState(entity.EntityKind, entity.EntityId, entity.State);
                }
            }
            _tracker.ReplaceAuthoritativeSnapshot(server);
            _tab.Board.MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// The message is trimmed and cut to 600 characters, and only the first failure counts. The
    /// session becomes fatal and unhydrated, and the reconciliation gate completes false, so the
    /// local mutation worker skips every batch. The detached local board is restored, and
    /// ConflictDetected receives a synthetic rejection.
    /// </summary>
    private async Task FailOfflineReconciliationAsync(string message)
    {
        var detail = string.IsNullOrWhiteSpace(message)
            ? "Offline changes cannot be safely merged."
            : message.Trim();
        if (detail.Length > 600)
        {
            detail = detail[..600];
        }
        lock (_gate)
        {
            if (_offlineReconciliationFailure is not null || _disposed)
            {
                return;
            }
            _offlineReconciliationFailure = detail;
            _offlineReconciliationPending = false;
            _offlineReconciliationInProgress = false;
            _offlineReconciliationOperationIds.Clear();
            _inflightOperationId = null;
            _isHydrated = false;
            _fatalConnectionError = true;
            LastConflict = detail;
        }
        _offlineReconciliationReady.TrySetResult(false);
        await RunOnUiAsync(RestoreDetachedLocalProjectionOnUi).ConfigureAwait(false);
        await SetPresentationStatusAsync(
                connected: false,
                "Offline changes conflict: " + detail)
            .ConfigureAwait(false);
        await RunOnUiAsync(() => ConflictDetected?.Invoke(
            this,
            new CollaborationSessionConflictEventArgs(new ServerOperationRejectMessage
            {
                OperationId = "offline-reconciliation",
                Code = "offlineReconciliationConflict",
                Message = detail,
                CurrentRevision = CurrentRevision
            }))).ConfigureAwait(false);
        RaiseHistoryChanged();
    }

    /// <summary>
    /// Reverses the projection. Server entities that are missing locally are deleted except the
    /// board kind, the detached local entities are applied, and the tracker baseline becomes the
    /// local set.
    /// </summary>
    private void RestoreDetachedLocalProjectionOnUi()
    {
        IReadOnlyList<CollaborationTrackedEntityState> local;
        lock (_gate)
        {
            local = _detachedLocalEntities.Values.Select(CloneTrackedState).ToArray();
        }
        var localKeys = local
            .Select(entity => EntityKey(entity.EntityKind, entity.EntityId))
            .ToHashSet(StringComparer.Ordinal);
        var server = _tracker.CaptureSnapshot();
        using var remoteApply = _tracker.BeginRemoteApply();
        foreach (var entity in server.Where(entity =>
            !entity.IsDeleted &&
            !localKeys.Contains(EntityKey(entity.EntityKind, entity.EntityId))))
        {
            if (entity.EntityKind != "board")
            {
                _deleteEntity(entity.EntityKind, entity.EntityId);
            }
        }
        foreach (var entity in local)
        {
            _applyEntityState(entity.EntityKind, entity.EntityId, entity.State);
        }
        _tracker.ReplaceAuthoritativeSnapshot(local);
        _tab.Board.MarkDirtyAndEdited();
    }

    /// <summary>
    /// Returns true only for the acknowledgement that empties the id set while the merge is running
    /// and has not failed. Example: with three operations, the first two acknowledgements return
    /// false and the third returns true.
    /// </summary>
    private bool MarkOfflineReconciliationOperationAcknowledged(string operationId)
    {
        lock (_gate)
        {
            if (!_offlineReconciliationOperationIds.Remove(operationId))
            {
                return false;
            }
            if (_offlineReconciliationOperationIds.Count != 0 ||
                !_offlineReconciliationInProgress ||
                _offlineReconciliationFailure is not null)
            {
                return false;
            }
            _offlineReconciliationInProgress = false;
            return true;
        }
    }

    private bool IsOfflineReconciliationOperation(string operationId)
    {
        lock (_gate)
        {
            return _offlineReconciliationOperationIds.Contains(operationId);
        }
    }

    private bool CanRunOfflineReconciliationHistoryLocked()
    {
        return !_offlineReconciliationPending &&
            !_offlineReconciliationInProgress &&
            _offlineReconciliationFailure is null;
    }

    /// <summary>
    /// Captures only when the session is idle. The check runs before and after the UI snapshot, and
    /// a revision that moved in between discards the capture. The checkpoint holds origin, board,
    /// scope, revision and entities, and is handed to the callback on the UI thread.
    /// </summary>
    private async Task PersistCheckpointIfQuiescentAsync()
    {
        if (_checkpointChanged is null || IsDisposed)
        {
            return;
        }
        await _checkpointCaptureGate.WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
        try
        {
            if (!CanCaptureCheckpoint())
            {
                return;
            }
            var revision = CurrentRevision;
            var entities = await RunOnUiAsync(_tracker.CaptureSnapshot).ConfigureAwait(false);
            if (!CanCaptureCheckpoint() || revision != CurrentRevision)
            {
                return;
            }
            var checkpoint = CollaborationClientCheckpoint.Create(
                _checkpointOrigin,
                _invitation.BoardId,
                RequirePersistenceScope(),
                revision,
                entities);
            await RunOnUiAsync(() => _checkpointChanged(checkpoint)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        finally
        {
            _checkpointCaptureGate.Release();
        }
    }

    /// <summary>
    /// View-only sessions never capture, since CanMutateBoard is required. The outbox must also be
    /// empty, and an error while loading it counts as not ready.
    /// </summary>
    private bool CanCaptureCheckpoint()
    {
        lock (_gate)
        {
            if (_disposed || !_isHydrated || _fatalConnectionError || !CanMutateBoard ||
                _initialSeedInProgress || _offlineReconciliationPending ||
                _offlineReconciliationInProgress || _localContexts.Count != 0 ||
                _inflightOperationId is not null ||
                Volatile.Read(ref _pendingLocalMutationBatches) != 0)
            {
                return false;
            }
        }
        try
        {
            return LoadScopedOutbox().Count == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Expects at least one conflict. It details the first and counts the rest. Example: three
    /// conflicts, the first on item/abc with fields x and y, give "item/abc: &lt;reason&gt; Fields:
    /// x, y. 2 more conflict(s) were found."
    /// </summary>
    private static string FormatOfflineConflicts(
        IReadOnlyList<CollaborationOfflineConflict> conflicts)
    {
        var conflict = conflicts[0];
        var fields = conflict.Fields.Count == 0
            ? string.Empty
            : " Fields: " + string.Join(", ", conflict.Fields) + ".";
        var additional = conflicts.Count == 1
            ? string.Empty
            : $" {conflicts.Count - 1} more conflict(s) were found.";
        return $"{conflict.EntityKind}/{conflict.EntityId}: {conflict.Reason}{fields}{additional}";
    }

    /// <summary>
    /// JsonElement.Clone gives the copy its own JSON document, independent of the source state.
    /// </summary>
    private static CollaborationTrackedEntityState CloneTrackedState(
        CollaborationTrackedEntityState entity)
    {
        return new CollaborationTrackedEntityState(
            entity.EntityKind,
            entity.EntityId,
            entity.Version,
            entity.State.Clone(),
            entity.IsDeleted);
    }

    /// <summary>
    /// Returns true only for the acknowledgement that empties the seed id set while seeding is
    /// running and has not failed.
    /// </summary>
    private bool MarkInitialSeedOperationAcknowledged(string operationId)
    {
        lock (_gate)
        {
            if (!_initialSeedOperationIds.Remove(operationId))
            {
                return false;
            }
            if (_initialSeedOperationIds.Count != 0 || !_initialSeedInProgress || _initialSeedFailure is not null)
            {
                return false;
            }
            _initialSeedInProgress = false;
            return true;
        }
    }

    private bool IsInitialSeedOperation(string operationId)
    {
        lock (_gate)
        {
            return _initialSeedOperationIds.Contains(operationId);
        }
    }

    private bool HasInitialSeedFailure()
    {
        lock (_gate)
        {
            return _initialSeedFailure is not null;
        }
    }

    private bool CanRunInitialSeedHistoryLocked()
    {
        return !_initialSeedInProgress && _initialSeedFailure is null;
    }

    /// <summary>
    /// The message is trimmed and cut to 320 characters, and only the first failure counts. The
    /// session becomes fatal and unhydrated, and the seed gate completes false, so the local
    /// mutation worker skips every batch.
    /// </summary>
    private async Task FailInitialSeedAsync(string message)
    {
        var detail = string.IsNullOrWhiteSpace(message)
            ? "Unknown initial board error."
            : message.Trim();
        if (detail.Length > 320)
        {
            detail = detail[..320];
        }

        lock (_gate)
        {
            if (_initialSeedFailure is not null || _disposed)
            {
                return;
            }
            _initialSeedFailure = detail;
            _initialSeedInProgress = false;
            _initialSeedOperationIds.Clear();
            _inflightOperationId = null;
            _isHydrated = false;
            _fatalConnectionError = true;
        }
        _initialSeedQueueReady.TrySetResult(false);
        await SetPresentationStatusAsync(
                connected: false,
                "Initial board upload failed: " + detail)
            .ConfigureAwait(false);
        RaiseHistoryChanged();
    }

    /// <summary>
    /// Waits for both gates while batches pile up in the channel. A batch is then skipped when
    /// either gate is false, seeding failed, or its sequence is at or below the larger cutoff.
    /// Example: cutoffs 5 and 8 skip batches 1 to 8 and handle batch 9. The pending count always
    /// goes down afterwards.
    /// </summary>
    private async Task ProcessLocalMutationsAsync()
    {
        try
        {
            var initialSeedReady = await _initialSeedQueueReady.Task
                .WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
            var offlineReconciliationReady = await _offlineReconciliationReady.Task
                .WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
            await foreach (var batch in _localMutations.Reader.ReadAllAsync(_lifetimeCancellation.Token).ConfigureAwait(false))
            {
                try
                {
                    if (!initialSeedReady ||
                        !offlineReconciliationReady ||
                        HasInitialSeedFailure() ||
                        batch.Sequence <= Math.Max(
                            Volatile.Read(ref _initialSeedMutationCutoff),
                            Volatile.Read(ref _offlineMutationCutoff)))
                    {
                        continue;
                    }
                    foreach (var mutation in batch.Mutations)
                    {
                        // Losing editing rights halfway stops the rest of the batch.
                        if (!CanMutateBoard)
                        {
                            break;
                        }
                        await QueueLocalMutationAsync(mutation).ConfigureAwait(false);
                    }
                    RequestReplay();
                }
                finally
                {
                    Interlocked.Decrement(ref _pendingLocalMutationBatches);
                    RaiseHistoryChanged();
                }
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Builds an operation with a new id, the current revision as base and the tracker's expected
    /// version, prepares its asset, checks the rights again and enqueues it durably. The edit is
    /// already on the board, so it is marked applied, with history recording on. Failures other
    /// than disposal show a status, unless seeding failed, and the edit is not queued.
    /// </summary>
    private async Task QueueLocalMutationAsync(CollaborationLocalEntityMutation mutation)
    {
        if (!CanMutateBoard)
        {
            return;
        }
        var operation = new ClientSubmitOperationMessage
        {
            OperationId = Guid.NewGuid().ToString("N"),
            BaseRevision = CurrentRevision,
            EntityKind = mutation.EntityKind,
            EntityId = mutation.EntityId,
            Action = mutation.Action,
            ExpectedEntityVersion = mutation.ExpectedEntityVersion,
            Payload = mutation.Payload.Clone()
        };
        try
        {
            operation = await PrepareOutgoingOperationAssetAsync(
                operation,
                _lifetimeCancellation.Token).ConfigureAwait(false);
            if (!CanMutateBoard)
            {
                return;
            }
            await EnqueueDurablyAsync(operation, _lifetimeCancellation.Token).ConfigureAwait(false);
            lock (_gate)
            {
                _locallyAppliedOperationIds.Add(operation.OperationId);
                _localContexts[operation.OperationId] = new LocalOperationContext(
                    mutation,
                    RecordHistory: true);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            if (!HasInitialSeedFailure())
            {
                await SetPresentationStatusAsync(
                        connected: false,
                        "Offline edit could not be queued: " + exception.Message)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Decides whether to seed, drops outbox entries the server already accepted, and then either
    /// finishes at once for viewers or runs the checkpoint merge. After that the session is marked
    /// hydrated, the status is set, seeding starts or the seed gate opens, the hydration completion
    /// is set, and replay and checkpoint capture follow.
    /// </summary>
    private async Task CompleteHydrationAsync(bool serverWasFresh)
    {
        var entries = LoadScopedOutbox();
        InitialSeedPlan seedPlan = null;
        // Seeding needs all of these: a fresh server, no checkpoint, seeding requested, no earlier
        // attempt and an empty outbox.
        if (serverWasFresh &&
            _resumeCheckpoint is null &&
            _seedLocalStateForFreshHost &&
            !_seedAttempted &&
            entries.Count == 0)
        {
            lock (_gate)
            {
                _seedAttempted = true;
                _initialSeedInProgress = true;
            }
            try
            {
                seedPlan = await CaptureInitialSeedPlanAsync().ConfigureAwait(false);
                Volatile.Write(ref _initialSeedMutationCutoff, seedPlan.MutationCutoff);
            }
            catch (Exception exception)
            {
                await FailInitialSeedAsync(exception.Message).ConfigureAwait(false);
                GetHydrationCompletion().TrySetException(new InvalidOperationException(
                    "The initial board could not be captured for upload.",
                    exception));
                return;
            }
        }

        // These operations appeared in the catch-up stream before their acknowledgement arrived.
        // Removing them keeps them from being sent twice.
        foreach (var entry in entries.Where(entry => WasAccepted(entry.Operation.OperationId)).ToArray())
        {
            await RemoveFromOutboxDurablyAsync(entry.Operation.OperationId, _lifetimeCancellation.Token).ConfigureAwait(false);
        }
        lock (_gate)
        {
            _seenAcceptedOperationIds.Clear();
        }
        entries = LoadScopedOutbox();
        if (!CanMutateBoard)
        {
            lock (_gate)
            {
                _isHydrated = true;
                if (_pendingPresence is not null)
                {
                    _presenceDirty = true;
                }
            }
            await SetPresentationStatusAsync(connected: true, "Connected - view only").ConfigureAwait(false);
            GetHydrationCompletion().TrySetResult(true);
            _ = PersistCheckpointIfQuiescentAsync();
            return;
        }
        var checkpointResult = await ReconcileCheckpointAsync(entries, serverWasFresh).ConfigureAwait(false);
        if (checkpointResult == CheckpointHydrationResult.Conflict)
        {
            GetHydrationCompletion().TrySetException(
                new InvalidOperationException(
                    "Offline changes conflict with the current server board. The local board was preserved."));
            return;
        }
        if (checkpointResult == CheckpointHydrationResult.NotApplicable)
        {
            // Only when no merge ran are queued entries projected here, since a merge projects its
            // own result.
            await ApplyPendingProjectionAsync(entries).ConfigureAwait(false);
        }
        bool seedInProgress;
        bool offlineReconciliationInProgress;
        lock (_gate)
        {
            _isHydrated = true;
            seedInProgress = _initialSeedInProgress;
            offlineReconciliationInProgress = _offlineReconciliationInProgress;
            if (_pendingPresence is not null)
            {
                _presenceDirty = true;
            }
        }
        await SetPresentationStatusAsync(
                connected: true,
                seedInProgress
                    ? "Uploading initial board..."
                    : offlineReconciliationInProgress
                        ? "Reconciling offline changes..."
                    : CanMutateBoard ? "Connected" : "Connected - view only")
            .ConfigureAwait(false);
        // The seed runs in the background, and DisposeAsync awaits its task.
        if (seedPlan is not null)
        {
            var seedTask = SeedFreshHostAsync(seedPlan);
            lock (_gate)
            {
                _initialSeedTask = seedTask;
            }
        }
        else if (!seedInProgress)
        {
            _initialSeedQueueReady.TrySetResult(true);
        }
        GetHydrationCompletion().TrySetResult(true);
        RequestReplay();
        _ = PersistCheckpointIfQuiescentAsync();
    }

    /// <summary>
    /// On the UI thread it snapshots the live entities, records the local mutation sequence as the
    /// cutoff, and rebases the tracker onto those entities at version 1.
    /// </summary>
    private Task<InitialSeedPlan> CaptureInitialSeedPlanAsync()
    {
        return RunOnUiAsync(() =>
        {
            var entities = _tracker.CaptureSnapshot();
            var cutoff = Interlocked.Read(ref _localMutationSequence);
            var seeded = entities
                .Where(entity => !entity.IsDeleted)
                .Select(entity => new CollaborationTrackedEntityState(
                    entity.EntityKind,
                    entity.EntityId,
                    1,
                    entity.State.Clone(),
                    false))
                .ToArray();

            using (_tracker.BeginRemoteApply())
            {
                _tracker.ReplaceAuthoritativeSnapshot(seeded);
            }
            return new InitialSeedPlan(seeded, cutoff);
        });
    }

    /// <summary>
    /// Prepares all assets before enqueueing any seed upsert at expected version 0. The seed ids
    /// and contexts are registered and the seed gate opens. An empty board ends seeding at once. It
    /// stops quietly when editing rights are lost, and any other failure fails the seed.
    /// </summary>
    private async Task SeedFreshHostAsync(InitialSeedPlan plan)
    {
        await Task.Yield();
        try
        {
            if (!CanMutateBoard)
            {
                return;
            }
            var prepared = new List<PreparedSeedOperation>(plan.Entities.Count);
            foreach (var entity in plan.Entities)
            {
                if (!CanMutateBoard)
                {
                    return;
                }
                var mutation = new CollaborationLocalEntityMutation(
                    entity.EntityKind,
                    entity.EntityId,
                    "upsert",
                    0,
                    entity.State.Clone(),
                    null,
                    entity.State.Clone());
                var operation = new ClientSubmitOperationMessage
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    BaseRevision = 0,
                    EntityKind = entity.EntityKind,
                    EntityId = entity.EntityId,
                    Action = "upsert",
                    ExpectedEntityVersion = 0,
                    Payload = entity.State.Clone()
                };
                operation = await PrepareOutgoingOperationAssetAsync(
                    operation,
                    _lifetimeCancellation.Token).ConfigureAwait(false);
                prepared.Add(new PreparedSeedOperation(operation, mutation));
            }

            foreach (var item in prepared)
            {
                if (!CanMutateBoard)
                {
                    return;
                }
                await EnqueueDurablyAsync(item.Operation, _lifetimeCancellation.Token).ConfigureAwait(false);
                lock (_gate)
                {
                    _initialSeedOperationIds.Add(item.Operation.OperationId);
                    _locallyAppliedOperationIds.Add(item.Operation.OperationId);
                    _localContexts[item.Operation.OperationId] = new LocalOperationContext(
                        item.Mutation,
                        RecordHistory: false);
                }
            }
            _initialSeedQueueReady.TrySetResult(true);
            RaiseHistoryChanged();
            if (prepared.Count == 0)
            {
                lock (_gate)
                {
                    _initialSeedInProgress = false;
                }
                await SetPresentationStatusAsync(
                        connected: true,
                        CanMutateBoard ? "Connected" : "Connected - view only")
                    .ConfigureAwait(false);
            }
            RequestReplay();
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await FailInitialSeedAsync(exception.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Retries every two seconds on I/O or access errors, showing the error as status. Other
    /// exceptions propagate, and cancellation ends the loop.
    /// </summary>
    private async Task EnqueueDurablyAsync(
        ClientSubmitOperationMessage operation,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                _outbox.Enqueue(
                    _invitation.BoardId,
                    _clientInstanceId,
                    RequirePersistenceScope(),
                    operation);
                return;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                await SetPresentationStatusAsync(
                        connected: false,
                        "Waiting for local outbox: " + exception.Message)
                    .ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Same retry pattern as EnqueueDurablyAsync, applied to removing one entry by id.
    /// </summary>
    private async Task RemoveFromOutboxDurablyAsync(
        string operationId,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                _outbox.Remove(
                    _invitation.BoardId,
                    _clientInstanceId,
                    RequirePersistenceScope(),
                    operationId);
                return;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                await SetPresentationStatusAsync(
                        connected: false,
                        "Waiting for local outbox: " + exception.Message)
                    .ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Same retry pattern, replacing the whole scoped outbox. It returns what the store reports.
    /// </summary>
    private async Task<IReadOnlyList<CollaborationOutboxEntry>> ReplaceOutboxDurablyAsync(
        IReadOnlyList<ClientSubmitOperationMessage> operations,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return _outbox.ReplaceAll(
                    _invitation.BoardId,
                    _clientInstanceId,
                    RequirePersistenceScope(),
                    operations);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                await SetPresentationStatusAsync(
                        connected: false,
                        "Waiting for local outbox: " + exception.Message)
                    .ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static ParticipantPresenceViewModel CreateParticipant(
        ParticipantDescriptor participant,
        bool isLocal)
    {
        return new ParticipantPresenceViewModel(
            participant.ParticipantId,
            participant.DisplayName,
            ParseColor(participant.Color),
            isLocal)
        {
            IsConnected = true
        };
    }

    /// <summary>
    /// Accepts "RRGGBB" with an optional leading '#' and surrounding spaces, and adds full alpha.
    /// Example: "#3366CC" gives 0xFF3366CC. Anything else gives 0.
    /// </summary>
    private static uint ParseColor(string color)
    {
        var trimmed = (color ?? string.Empty).Trim().TrimStart('#');
        if (trimmed.Length != 6 || !uint.TryParse(
                trimmed,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var rgb))
        {
            return 0U;
        }
        return 0xFF000000U | rgb;
    }

    /// <summary>
    /// Returns a clone for JSON objects and an empty object for every other kind of value.
    /// </summary>
    private static JsonElement ObjectOrEmpty(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Object
            ? value.Clone()
            : CollaborationJsonPatch.EmptyObject();
    }

    /// <summary>
    /// The NUL separator keeps pairs such as ("ab","c") and ("a","bc") from producing the same key.
    /// </summary>
    private static string EntityKey(string kind, string id) => kind + "\0" + id;

    private static CollaborationLocalEntityMutation CloneMutation(
        CollaborationLocalEntityMutation mutation) => new(
            mutation.EntityKind,
            mutation.EntityId,
            mutation.Action,
            mutation.ExpectedEntityVersion,
            mutation.Payload.Clone(),
            mutation.PreviousState?.Clone(),
            mutation.CurrentState?.Clone());

    private static CollaborationClientTransportOptions CreateTransportOptions(
        CollaborationInviteLink invitation)
    {
        var endpoint = invitation.Endpoint;
        if (endpoint.Scheme is "ws" or "wss")
        {
            var serviceUri = new UriBuilder(endpoint)
            {
                Scheme = endpoint.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Path = "/",
                Query = string.Empty,
                Fragment = string.Empty
            }.Uri;
            return new CollaborationClientTransportOptions
            {
                ServiceBaseUri = serviceUri,
                WebSocketUri = endpoint
            };
        }
        return new CollaborationClientTransportOptions { ServiceBaseUri = endpoint };
    }

    /// <summary>
    /// Returns false when no refresh callback exists. Otherwise the new session and invitation must
    /// be present, belong to the same account scope and target the same board. The new invitation,
    /// claim and role then replace the old ones under the lock, unless the session was disposed
    /// meanwhile.
    /// </summary>
    private async Task<bool> RefreshRuntimeCredentialsAsync(CancellationToken cancellationToken)
    {
        if (_refreshCredentials is null)
        {
            return false;
        }

        var refreshed = await _refreshCredentials(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The collaboration credential provider returned no session.");
        var invitation = refreshed.Invitation
            ?? throw new InvalidOperationException("The collaboration credential provider returned no invitation.");
        ValidateRefreshedAuthorizationIdentity(_authorizationIdentity, refreshed.AuthorizationIdentity);
        string expectedBoardId;
        lock (_gate)
        {
            expectedBoardId = _invitation.BoardId;
        }
        if (!string.Equals(invitation.BoardId, expectedBoardId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Refreshed collaboration credentials belong to a different board.");
        }
        var proClaim = ValidateOptionalProClaim(refreshed.ProClaim, nameof(CollaborationSessionCredentials.ProClaim));
        var expectedRole = ValidateExpectedRole(refreshed.ExpectedRole);

        lock (_gate)
        {
            // Never resurrect a session disposed during the await.
            ThrowIfDisposedLocked();
            _invitation = invitation;
            _proClaim = proClaim;
            _expectedRole = expectedRole;
        }
        return true;
    }

    /// <summary>
    /// Throws unless the refreshed identity exists and has the same scope id as the expected one.
    /// </summary>
    internal static void ValidateRefreshedAuthorizationIdentity(
        CollaborationAuthorizationIdentity expected,
        CollaborationAuthorizationIdentity refreshed)
    {
        ArgumentNullException.ThrowIfNull(expected);
        if (refreshed is null || !string.Equals(expected.ScopeId, refreshed.ScopeId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The signed-in collaboration account changed. Reconnect explicitly so durable state cannot cross accounts.");
        }
    }

    /// <summary>
    /// Trims the value and requires 1 to maximumLength characters. Example: " Ann " becomes "Ann",
    /// while an all-space value throws.
    /// </summary>
    private static string RequireText(string value, string parameterName, int maximumLength)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0 || text.Length > maximumLength)
        {
            throw new ArgumentException($"A value of at most {maximumLength} characters is required.", parameterName);
        }
        return text;
    }

    /// <summary>
    /// Null, longer than 4096 characters, or containing any control character is invalid.
    /// </summary>
    private static string ValidateOptionalProClaim(string value, string parameterName)
    {
        if (value is null || value.Length > 4096 || value.Any(char.IsControl))
        {
            throw new ArgumentException("The Pro claim is invalid.", parameterName);
        }
        return value;
    }

    /// <summary>
    /// Blank means no role expectation (null). Otherwise the trimmed role must be a supported one.
    /// </summary>
    private static string ValidateExpectedRole(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var trimmed = value.Trim();
        if (!CollaborationMemberRoles.IsSupported(trimmed))
        {
            throw new ArgumentException("The expected collaboration member role is invalid.", nameof(value));
        }
        return trimmed;
    }

    /// <summary>
    /// Example: "desk-01.main" passes, while "desk 01" is rejected for its space.
    /// </summary>
    private static string RequireSafeIdentifier(string value, string parameterName)
    {
        var text = RequireText(value, parameterName, maximumLength: 160);
        if (text.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_' and not ':' and not '.'))
        {
            throw new ArgumentException("The identifier contains an unsafe character.", parameterName);
        }
        return text;
    }

    /// <summary>
    /// Returns true when the caller must skip its message. While the flag is set, non-final
    /// messages are ignored. On the final one the flag is cleared, the revision is set to 0, an
    /// expected closure is counted, and the transport reconnects with a hello at revision 0, so the
    /// next welcome does not set the flag again.
    /// </summary>
    private async Task<bool> RestartViewerHydrationFromOriginIfRequiredAsync(bool isFinal)
    {
        lock (_gate)
        {
            if (!_viewerOriginRehydratePending)
            {
                return false;
            }
            if (!isFinal)
            {
                return true;
            }
            _viewerOriginRehydratePending = false;
            _isHydrated = false;
            _seenAcceptedOperationIds.Clear();
        }
        SetRevision(0);
        await SetPresentationStatusAsync(connected: false, "Refreshing view-only board...").ConfigureAwait(false);
        Interlocked.Increment(ref _expectedReconnectClosures);
        await _transport.ReconnectAsync(CreateHello(), _lifetimeCancellation.Token).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Undoes edits made in a view-only session. Newly created entities are deleted in
    /// ViewOnlyRemovalOrder, and changed or deleted ones get their previous state back in
    /// ViewOnlyRestoreOrder. The tracker records each result at the mutation's expected version.
    /// </summary>
    private void RevertViewOnlyMutationsOnUi(IReadOnlyList<CollaborationLocalEntityMutation> mutations)
    {
        if (IsDisposed)
        {
            return;
        }

        using var remoteApply = _tracker.BeginRemoteApply();
        foreach (var mutation in mutations
                     .Where(mutation => mutation.PreviousState is null)
                     .OrderBy(mutation => ViewOnlyRemovalOrder(mutation.EntityKind)))
        {
            _deleteEntity(mutation.EntityKind, mutation.EntityId);
            _tracker.ApplyAuthoritativeDelete(
                mutation.EntityKind,
                mutation.EntityId,
                mutation.ExpectedEntityVersion);
        }
        foreach (var mutation in mutations
                     .Where(mutation => mutation.PreviousState is not null)
                     .OrderBy(mutation => ViewOnlyRestoreOrder(mutation.EntityKind)))
        {
            var previous = mutation.PreviousState.Value;
            _applyEntityState(mutation.EntityKind, mutation.EntityId, previous);
            _tracker.ApplyAuthoritativeState(
                mutation.EntityKind,
                mutation.EntityId,
                mutation.ExpectedEntityVersion,
                previous);
        }
        _tab.Collaboration.ConnectionStatusText = "Connected - view only";
    }

    /// <summary>
    /// Deletion order for reverted creations: links first, then feedback notes, then items, then
    /// everything else.
    /// </summary>
    private static int ViewOnlyRemovalOrder(string kind) => kind switch
    {
        "link" => 0,
        "feedbackNote" => 1,
        "item" => 2,
        _ => 3
    };

    /// <summary>
    /// Restore order for reverted edits: board first, then items, feedback notes, links, and
    /// finally everything else.
    /// </summary>
    private static int ViewOnlyRestoreOrder(string kind) => kind switch
    {
        "board" => 0,
        "item" => 1,
        "feedbackNote" => 2,
        "link" => 3,
        _ => 4
    };
}
