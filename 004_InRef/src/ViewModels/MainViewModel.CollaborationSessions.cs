/*
 * Manages one collaboration session per board tab. It supports hosting a room through a locally
 * started host process, joining from a typed invite or from a dedicated server discovered on this
 * PC, leaving, copying invites and routing multiplayer undo and redo. Hosting and joining both
 * pass through TryBeginCollaborationStart, which sets the shared _collaborationBusy flag that
 * their finally blocks clear. StartCollaborationSessionAsync then registers the session in
 * _collaborationSessions keyed by tab, which is what IsCollaborationActive and the command guards
 * read. In account-server mode an access token, an authorization identity, an account-keyed
 * checkpoint invitation and a credential refresh callback are supplied; otherwise a local
 * development claim is used. InitializeCollaboration must run before any session starts, and
 * RefreshCollaborationBindings is re-run after every state change.
 */
using InRef.Foundation;
using InRef.Services.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Windows;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Created lazily on first access and cached. The async join is fire-and-forget, and its
    /// failures are reported through StatusText inside the called method. CanExecute also needs
    /// non-blank join text, which is why the CollaborationJoinText setter re-raises this command.
    /// </summary>
    public RelayCommand JoinCollaborationCommand => _joinCollaborationCommand ??= new RelayCommand(
        () => _ = JoinActiveBoardCollaborationAsync(),
        () => CanStartCollaboration && !string.IsNullOrWhiteSpace(CollaborationJoinText));

    /// <summary>
    /// Disabled while a discovery check is running. The handler still re-runs discovery before it
    /// joins.
    /// </summary>
    public RelayCommand JoinLocalDedicatedServerCommand => _joinLocalDedicatedServerCommand ??= new RelayCommand(
        () => _ = JoinLocalDedicatedServerAsync(),
        () => CanStartCollaboration && HasLocalDedicatedServer && !_localDedicatedServerCheckBusy);

    /// <summary>
    /// Leaves the session of whichever tab is active when the command executes, not when the
    /// command was created.
    /// </summary>
    public RelayCommand LeaveCollaborationCommand => _leaveCollaborationCommand ??= new RelayCommand(
        () => _ = LeaveCollaborationForTabAsync(ActiveBoardTab),
        () => IsCollaborationActive);

    /// <summary>
    /// Enabled only when ActiveCollaborationInviteLink is non-blank, which requires the active tab
    /// to have a session.
    /// </summary>
    public RelayCommand CopyCollaborationInviteCommand => _copyCollaborationInviteCommand ??= new RelayCommand(
        CopyActiveCollaborationInvite,
        () => !string.IsNullOrWhiteSpace(ActiveCollaborationInviteLink));
    public string CollaborationJoinText
    {
        get => _collaborationJoinText;
        set
        {
            // Null is stored as an empty string. The join command is re-evaluated only when
            // SetField reports that the value actually changed.
            if (SetField(ref _collaborationJoinText, value ?? string.Empty))
                _joinCollaborationCommand?.RaiseCanExecuteChanged();
        }
    }
    public bool CanUseMultiplayer => LicensingFeatureGateService.CanUseMultiplayer();
    public bool HasLocalDedicatedServer => _localDedicatedServer != null;
    public string LocalDedicatedServerDisplayName => _localDedicatedServer?.DisplayName ?? "Dedicated server on this PC";
    public string LocalDedicatedServerStatusText => _localDedicatedServer != null
        ? "Online on this PC"
        : "Unavailable";
    /// <summary>
    /// Sessions are keyed per tab, so switching tabs can change this value without any session
    /// changing. This is why OnCollaborationActiveBoardChanged refreshes the bindings.
    /// </summary>
    public bool IsCollaborationActive => _collaborationSessions.ContainsKey(ActiveBoardTab);
    /// <summary>
    /// Blocks a new start while another host or join is in progress, and also when the active tab
    /// already has a session.
    /// </summary>
    public bool CanStartCollaboration => HasOpenBoards && CanUseMultiplayer
        && !_collaborationBusy && !IsCollaborationActive;
    /// <summary>
    /// The tab's own connection status is shown only when it is non-empty and the tab has a
    /// session. Otherwise a ready message is shown, or the Pro message when the licence gate fails.
    /// </summary>
    public string CollaborationStatusText => CanUseMultiplayer
        ? ActiveBoardTab.Collaboration.ConnectionStatusText is { Length: > 0 } status && IsCollaborationActive
            ? status
            : "Ready to share or join a board."
        : "Multiplayer is an InRef Pro feature. Sign in with a Pro licence to host or join.";
    /// <summary>
    /// A share invitation stored for the tab takes precedence over the session's own invitation.
    /// With no session the result is empty, which disables the copy command.
    /// </summary>
    public string ActiveCollaborationInviteLink => TryGetActiveCollaborationSession(out CollaborationTabSession session)
        ? (_collaborationShareInvitations.TryGetValue(ActiveBoardTab, out CollaborationInviteLink shareInvitation)
            ? shareInvitation
            : session.Invitation).Format()
        : string.Empty;



    /// <summary>
    /// Must run before any session starts, because StartCollaborationSessionAsync throws
    /// InvalidOperationException while the outbox is still null. All collaboration data lives under
    /// LocalApplicationData\InRef\Collaboration.
    /// </summary>
    private void InitializeCollaboration()
    {
        var root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "InRef", "Collaboration");
        _collaborationOutbox = new(Path.Combine(root, "Outbox"));
        _collaborationAssetCacheRoot = Path.Combine(root, "AssetCache");
        _collaborationClientInstanceId = GetOrCreateCollaborationClientId(root);
        RefreshCollaborationBindings();
    }

    /// <summary>
    /// Overlapping calls return at once instead of starting a second discovery. While the flag is
    /// set, the join-local command is also disabled through RefreshLocalDedicatedServerBindings.
    /// </summary>
    public async Task RefreshLocalDedicatedServerAsync(CancellationToken cancellationToken = default)
    {
        if (_localDedicatedServerCheckBusy)
            return;

        _localDedicatedServerCheckBusy = true;
        RefreshLocalDedicatedServerBindings();
        try
        {
            var descriptor = await LocalDedicatedServerDiscovery.FindAvailableAsync(cancellationToken);
            // A cancelled check keeps the previously recorded server rather than clearing it.
            if (cancellationToken.IsCancellationRequested)
                return;
            // A discovered server is kept only when its account origin matches the selected
            // account server. Any other result is treated as no server.
            _localDedicatedServer = descriptor is not null && UsesSelectedAccountOrigin(descriptor.AccountOrigin)
                ? descriptor
                : null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through this token is swallowed. Any other exception
            // propagates after the finally block has run.
            return;
        }
        finally
        {
            // Runs on every exit path, so the busy flag cannot stay set and lock the join-local
            // command.
            _localDedicatedServerCheckBusy = false;
            RefreshLocalDedicatedServerBindings();
        }
    }

    private async Task JoinLocalDedicatedServerAsync()
    {
        // Re-checks discovery before joining, so a server that vanished or belongs to another
        // account origin is not joined. If a check is already in progress, the refresh returns at
        // once and the last recorded server is used.
        await RefreshLocalDedicatedServerAsync();
        if (_localDedicatedServer is not { } server)
        {
            StatusText = "The dedicated server on this PC is not available for the selected account server.";
            return;
        }

        // Joins with the server's own invitation and ignores CollaborationJoinText.
        await JoinActiveBoardCollaborationAsync(server.Invitation);
    }

    private void RefreshLocalDedicatedServerBindings()
    {
        Raise(nameof(HasLocalDedicatedServer));
        Raise(nameof(LocalDedicatedServerDisplayName));
        Raise(nameof(LocalDedicatedServerStatusText));
        _joinLocalDedicatedServerCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Compares only scheme, host and port, ignoring case, so paths and queries do not matter.
    /// Returns false whenever no account server is in use, so a local dedicated server is never
    /// offered in that mode.
    /// </summary>
    private static bool UsesSelectedAccountOrigin(Uri descriptorOrigin)
    {
        if (InRef.Services.Auth.AuthServiceRegistry.UsesAccountServer
            && InRef.Services.Auth.AuthServiceRegistry.AccountServerOrigin is { } selectedOrigin)
        {
            return Uri.Compare(
                descriptorOrigin,
                selectedOrigin,
                UriComponents.SchemeAndServer,
                UriFormat.UriEscaped,
                StringComparison.OrdinalIgnoreCase) == 0;
        }

        return false;
    }

    private async Task HostActiveBoardCollaborationAsync()
    {
        var tab = ActiveBoardTab;
        // Returns without touching the busy flag when starting is refused. After this point the
        // finally block must clear it.
        if (!TryBeginCollaborationStart(tab))
            return;

        CollaborationHostProcess host = null;
        try
        {
            var accountAccess = GetAccountServerCollaborationAccess();
            // Without an account server, the constant LocalDevelopmentProClaim is sent as the
            // claim and no authority origin is set.
            var collaborationClaim = accountAccess?.AccessToken ?? LocalDevelopmentProClaim;
            var accountAuthorityOrigin = accountAccess?.AuthorityOrigin;
            // The board id comes from the tab's local document id in GUID "N" form (32 hex
            // digits). Hosting the same document again therefore reuses the same HostedBoards data
            // folder.
            var boardId = "board_" + tab.Board.LocalDocumentId.ToString("N");
            // 32 random bytes become a 64-character lowercase hex invite token, newly generated on
            // each host.
            var inviteToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var root = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                        "InRef", "Collaboration", "HostedBoards", boardId);
            tab.Collaboration.ConnectionStatusText = "Starting room host...";
            RefreshCollaborationBindings();
            host = await CollaborationHostProcess.StartAsync(
                boardId, inviteToken, collaborationClaim, root,
                authorityOrigin: accountAuthorityOrigin);
            var invitation = new CollaborationInviteLink(host.Endpoint, boardId, inviteToken);
            // Null when no account server is in use, in which case the checkpoint is keyed by the
            // direct invitation.
            var checkpointInvitation = CreateAccountServerCheckpointInvitation(
                invitation, accountAuthorityOrigin);
            // A credential refresh callback exists only in account mode, where it captures this
            // invitation and the authority origin in use right now.
            Func<CancellationToken, Task<CollaborationSessionCredentials>> refreshCredentials =
                accountAuthorityOrigin is null
                    ? null
                    : cancellationToken => RefreshAccountServerCollaborationCredentialsAsync(
                        invitation, accountAuthorityOrigin, cancellationToken);
            // When no account identity exists, the identity is bound to this document id and this
            // client instance id.
            await StartCollaborationSessionAsync(
                tab, invitation, seedFreshHost: true, ownedHost: host,
                proClaim: collaborationClaim, checkpointInvitation: checkpointInvitation,
                checkpointOrigin: accountAuthorityOrigin, refreshCredentials: refreshCredentials,
                authorizationIdentity: accountAccess?.AuthorizationIdentity
                    ?? CollaborationAuthorizationIdentity.ForOwnedLocalHost(
                        tab.Board.LocalDocumentId, _collaborationClientInstanceId));
            StatusText = "Board shared. Copy the invite link to add collaborators.";
            // Clearing the local hands ownership of the host to the session, so the catch block
            // below will not dispose it.
            host = null;
        }
        catch (Exception exception)
        {
            tab.Collaboration.ConnectionStatusText = "Could not host: " + exception.Message;
            StatusText = tab.Collaboration.ConnectionStatusText;
            // The host is disposed here only if the failure happened before the session was added
            // to _collaborationSessions. After that point the session owns the host.
            if (host is not null && !_collaborationSessions.ContainsKey(tab))
                await host.DisposeAsync();
        }
        finally
        {
            // Always cleared, whether hosting succeeded, failed or threw.
            _collaborationBusy = false;
            RefreshCollaborationBindings();
        }
    }

    private async Task JoinActiveBoardCollaborationAsync()
    {
        var tab = ActiveBoardTab;
        // A parse failure is reported on the active tab. The busy flag is not involved, because no
        // start has begun yet.
        if (!CollaborationInviteLink.TryParse(CollaborationJoinText, out var invitation,
                out var error))
        {
            tab.Collaboration.ConnectionStatusText = "Could not join: " + error;
            StatusText = tab.Collaboration.ConnectionStatusText;
            return;
        }
        await JoinActiveBoardCollaborationAsync(invitation);
    }

    private async Task JoinActiveBoardCollaborationAsync(
        CollaborationInviteLink resolvedInvitation)
    {
        var tab = ActiveBoardTab;
        // The busy flag is set from here on, and the finally block clears it, including after a
        // cancelled confirmation.
        if (!TryBeginCollaborationStart(tab))
            return;
        try
        {
            // Managed share invitations skip account access entirely and take their authorization
            // identity from the invitation itself.
            var managedInvitation = ManagedCollaborationIdentityBinding
                .IsManagedShareInvitation(resolvedInvitation);
            var accountAccess = managedInvitation ? null : GetAccountServerCollaborationAccess();
            var authorizationIdentity = accountAccess?.AuthorizationIdentity
                ?? ManagedCollaborationIdentityBinding.CreateAuthorizationIdentity(
                    resolvedInvitation);
            var checkpointInvitation = CreateAccountServerCheckpointInvitation(
                resolvedInvitation, accountAccess?.AuthorityOrigin);
            // Uses the account-keyed checkpoint invitation when there is one, matching the key
            // StartCollaborationSessionAsync uses for the checkpoint lookup.
            if (!ConfirmCollaborationJoinReplacement(
                    tab, checkpointInvitation ?? resolvedInvitation, authorizationIdentity))
            {
                StatusText = "Join cancelled. The current board was left unchanged.";
                return;
            }

            if (managedInvitation)
            {
                // The managed path bypasses StartCollaborationSessionAsync here; its session setup
                // is handled by JoinManagedCollaborationAsync.
                await JoinManagedCollaborationAsync(tab, resolvedInvitation);
            }
            else
            {
                var accountAuthorityOrigin = accountAccess?.AuthorityOrigin;
                Func<CancellationToken, Task<CollaborationSessionCredentials>> refreshCredentials =
                    accountAuthorityOrigin is null
                        ? null
                        : cancellationToken => RefreshAccountServerCollaborationCredentialsAsync(
                            resolvedInvitation, accountAuthorityOrigin, cancellationToken);
                // A joiner passes seedFreshHost false and owns no host process.
                await StartCollaborationSessionAsync(
                    tab, resolvedInvitation, seedFreshHost: false, ownedHost: null,
                    proClaim: accountAccess?.AccessToken ?? LocalDevelopmentProClaim,
                    checkpointInvitation: checkpointInvitation,
                    checkpointOrigin: accountAuthorityOrigin,
                    refreshCredentials: refreshCredentials,
                    authorizationIdentity: authorizationIdentity);
            }
            StatusText = "Joined shared board.";
        }
        catch (Exception exception)
        {
            tab.Collaboration.ConnectionStatusText = "Could not join: " + exception.Message;
            StatusText = tab.Collaboration.ConnectionStatusText;
        }
        finally
        {
            _collaborationBusy = false;
            RefreshCollaborationBindings();
        }
    }



    /// <summary>
    /// Returns true without asking when a compatible checkpoint exists for this invitation and
    /// identity, or when the board has no items, links or feedback notes and is not dirty.
    /// Otherwise it shows a modal Yes/No warning that defaults to No.
    /// </summary>
    private bool ConfirmCollaborationJoinReplacement(
        BoardTabViewModel tab, CollaborationInviteLink invitation,
        CollaborationAuthorizationIdentity identity)
    {
        if (TryGetCompatibleCollaborationCheckpoint(
            tab, invitation, identity, null, false, out _, out _)) return true;
        if (tab.Board.Items.Count == 0 && tab.Board.Links.Count == 0
            && tab.Board.FeedbackNotes.Count == 0 && !tab.Board.IsDirty) return true;
        return MessageBox.Show(
            "This board cannot be safely reconciled with that room. " +
            GetUnsafeRejoinReason(tab, invitation, identity) +
            "\n\nJoining will replace this tab with the server board. " +
            "Save a copy first if you need to keep its current contents. Continue?",
            "Join shared board", MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }


    /// <summary>
    /// On success this sets _collaborationBusy, and every caller must clear it in a finally block.
    /// On failure the flag is left alone. A licence failure also writes a reason to the tab, while
    /// a busy tab or an existing session returns false silently.
    /// </summary>
    private bool TryBeginCollaborationStart(BoardTabViewModel tab)
    {
        if (!CanUseMultiplayer)
        {
            tab.Collaboration.ConnectionStatusText = "InRef Pro is required for multiplayer.";
            RefreshCollaborationBindings();
            return false;
        }
        if (_collaborationBusy || _collaborationSessions.ContainsKey(tab))
            return false;
        _collaborationBusy = true;
        RefreshCollaborationBindings();
        return true;
    }

    private async Task StartCollaborationSessionAsync(BoardTabViewModel tab,
        CollaborationInviteLink invitation, bool seedFreshHost,
        CollaborationHostProcess ownedHost,
        string proClaim = LocalDevelopmentProClaim,
        CollaborationInviteLink checkpointInvitation = null,
        Uri checkpointOrigin = null,
        Func<CancellationToken, Task<CollaborationSessionCredentials>> refreshCredentials = null,
        string expectedRole = null,
        CollaborationAuthorizationIdentity authorizationIdentity = null)
    {
        // The checkpoint key is the account-keyed invitation when present, otherwise the
        // invitation actually joined.
        var checkpointIdentity = checkpointInvitation ?? invitation;
        authorizationIdentity ??= CollaborationAuthorizationIdentity
            .ForDirectInvite(checkpointIdentity);
        // Only the out checkpoint is used here. It is handed to the session as loaded, whatever
        // the call returned.
        TryGetCompatibleCollaborationCheckpoint(
            tab, checkpointIdentity, authorizationIdentity, expectedRole,
            ownedHost is not null, out var loadedCheckpoint, out _);
        // The serializer callbacks capture this tab, so they keep targeting its board even after
        // the user switches tabs.
        var tracker = new CollaborationBoardChangeTracker(
            tab.Board,
            item => SerializeCollaborationItem(tab.Board, item),
            SerializeCollaborationLink,
            SerializeCollaborationFeedbackNote,
            () => SerializeCollaborationBoardSettings(tab.Board));
        // Incoming entity states, deletions, asset preparation, materialized assets and checkpoint
        // updates are all bound to this tab.
        var session = new CollaborationTabSession(
            tab, tracker,
            _collaborationOutbox ?? throw new InvalidOperationException("Collaboration is not initialized."),
            invitation, authorizationIdentity, proClaim,
            GetCollaborationDisplayName(), _collaborationClientInstanceId, _uiDispatcher,
            (kind, id, state) => ApplyCollaborationEntityState(tab, kind, id, state, false),
            (kind, id) => DeleteCollaborationEntity(tab.Board, kind, id),
            (kind, id, action, payload, cancellationToken) =>
                PrepareCollaborationOutgoingAssetAsync(
                    tab, kind, id, action, payload, cancellationToken),
            (id, state) => ApplyCollaborationMaterializedAsset(tab, id, state),
            _collaborationAssetCacheRoot, seedFreshHost, ownedHost,
            checkpoint: loadedCheckpoint,
            checkpointChanged: updated => UpdateCollaborationCheckpoint(tab, updated),
            checkpointOrigin: checkpointOrigin,
            refreshCredentials: refreshCredentials,
            expectedRole: expectedRole,
            clearMaterializedAsset: (id, path) => ClearCollaborationMaterializedAsset(tab, id, path));
        // These subscriptions must mirror the unsubscriptions in LeaveCollaborationForTabAsync.
        session.RevisionChanged += OnCollaborationSessionStateChanged;
        session.HistoryChanged += OnCollaborationSessionStateChanged;
        session.ConflictDetected += OnCollaborationConflictDetected;
        // Registered before StartAsync, so bindings report the tab as active while the connection
        // is still being made. Dictionary.Add throws if the tab already has a session, a case
        // TryBeginCollaborationStart checks beforehand.
        _collaborationSessions.Add(tab, session);
        RefreshCollaborationBindings();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so presence is published from
            // the same context that started the session.
            await session.StartAsync().ConfigureAwait(true);
            // Presence is sent immediately only if a camera has already been reported for this
            // tab. The pointer sent is the single shared latest pointer.
            if (_collaborationCameras.TryGetValue(tab, out var camera))
                session.UpdateLocalPresence(_collaborationPointer, camera);
        }
        catch
        {
            throw;
        }
    }

    private string GetUnsafeRejoinReason(
        BoardTabViewModel tab, CollaborationInviteLink invitation,
        CollaborationAuthorizationIdentity identity)
    {
        TryGetCompatibleCollaborationCheckpoint(
            tab, invitation, identity, null, false, out _, out var error);
        // Falls back to a generic reason when the checkpoint check produced no message.
        return string.IsNullOrWhiteSpace(error)
            ? "The detached board cannot be compared to a verified server baseline."
            : error;
    }

    private async Task LeaveCollaborationForTabAsync(BoardTabViewModel tab)
    {
        // Removing the session first makes a repeated leave for the same tab a no-op. It also
        // turns IsCollaborationActive off before the asynchronous disposal.
        if (!_collaborationSessions.Remove(tab, out var session))
            return;
        RemoveCollaborationShareInvitation(tab);
        session.RevisionChanged -= OnCollaborationSessionStateChanged;
        session.HistoryChanged -= OnCollaborationSessionStateChanged;
        session.ConflictDetected -= OnCollaborationConflictDetected;
        // Following stops before bindings refresh, so the UI no longer shows a followed peer for
        // this tab.
        tab.Collaboration.StopFollowing(CollaborationFollowChangeReason.SessionDisconnected);
        RefreshCollaborationBindings();
        await session.DisposeAsync();
        // After disposal, local undo history restarts from the board's current contents, and the
        // board is not marked as saved.
        ResetHistoryToCurrentState(tab.Board, markSaved: false);
        StatusText = "Left shared board.";
    }

    private void OnCollaborationSessionStateChanged(object sender, EventArgs e) =>
        RefreshCollaborationBindings();

    private void OnCollaborationConflictDetected(object sender, CollaborationSessionConflictEventArgs e)
    {
        var message = "Collaboration conflict: " + e.Rejection.Message;
        StatusText = message;
        // Shown both in StatusText and as a transient warning, because a rejected edit may not be
        // otherwise visible.
        ShowTransientStatus(message, 5200, isWarning: true);
        RefreshCollaborationBindings();
    }

    private void CopyActiveCollaborationInvite()
    {
        var value = ActiveCollaborationInviteLink;
        if (string.IsNullOrWhiteSpace(value))
            return;
        try
        {
            // Clipboard access can fail, for example when another process holds it. The error is
            // reported in StatusText instead of propagating.
            Clipboard.SetText(value);
            StatusText = "Collaboration invite copied.";
        }
        catch (Exception exception)
        {
            StatusText = "Could not copy invite: " + exception.Message;
        }
    }

    public void UpdateCollaborationPointer(CollaborationPoint? pointer)
    {
        // Pointers that fail IsFinite are stored as null, so they are never published.
        _collaborationPointer = pointer.HasValue && pointer.Value.IsFinite ? pointer : null;
        // Any pointer update, including a cleared pointer, ends following on the active tab.
        if (ActiveBoardTab.Collaboration.IsFollowing)
            StopFollowingCollaboration(CollaborationFollowChangeReason.LocalPointerMoved);
        PublishActiveCollaborationPresence();
    }

    public void UpdateCollaborationCamera(BoardCameraPresence camera)
    {
        if (!camera.IsValid)
            return;
        // The camera is stored per tab even when the tab has no session, so a session started
        // later can publish it at once.
        _collaborationCameras[ActiveBoardTab] = camera;
        PublishActiveCollaborationPresence();
    }

    private void PublishActiveCollaborationPresence()
    {
        // Nothing is published unless the active tab has both a session and a stored camera.
        if (TryGetActiveCollaborationSession(out var session)
            && _collaborationCameras.TryGetValue(ActiveBoardTab, out var camera))
        {
            session.UpdateLocalPresence(_collaborationPointer, camera);
        }
    }

    public void StopFollowingCollaboration(CollaborationFollowChangeReason reason) =>
        ActiveBoardTab.Collaboration.StopFollowing(reason);

    private bool TryGetActiveCollaborationSession(out CollaborationTabSession session) =>
        _collaborationSessions.TryGetValue(ActiveBoardTab, out session);

    /// <summary>
    /// Checks every tab with a session, not just the active one, and matches boards by reference.
    /// </summary>
    internal bool IsBoardCollaborationActive(BoardViewModel board) => board != null
        && _collaborationSessions.Keys.Any(tab => ReferenceEquals(tab.Board, board));

    /// <summary>
    /// True means the request was handled here, including the case where there is nothing to undo.
    /// False is returned only when the active tab has no session.
    /// </summary>
    private bool TryUndoCollaboration()
    {
        if (!TryGetActiveCollaborationSession(out var session))
            return false;
        // Runs fire-and-forget, and the outcome is reported through StatusText by
        // RunCollaborationHistoryAsync.
        if (session.CanUndo)
            _ = RunCollaborationHistoryAsync(session, undo: true);
        else
            StatusText = "No acknowledged local multiplayer edit to undo.";
        return true;
    }

    private bool TryRedoCollaboration()
    {
        if (!TryGetActiveCollaborationSession(out var session))
            return false;
        if (session.CanRedo)
            _ = RunCollaborationHistoryAsync(session, undo: false);
        else
            StatusText = "No multiplayer edit to redo.";
        return true;
    }

    private async Task RunCollaborationHistoryAsync(
        CollaborationTabSession session, bool undo)
    {
        try
        {
            // StatusText changes only when the session reports a change. Failures are turned into
            // a status message rather than thrown.
            var changed = undo ? await session.UndoAsync() : await session.RedoAsync();
            if (changed)
                StatusText = undo ? "Multiplayer edit undone." : "Multiplayer edit redone.";
        }
        catch (Exception exception)
        {
            StatusText = (undo ? "Undo" : "Redo") + " failed: " + exception.Message;
        }
    }



    private void OnCollaborationActiveBoardChanged(BoardTabViewModel oldTab, BoardTabViewModel newTab)
    {
        oldTab?.Collaboration.StopFollowing(CollaborationFollowChangeReason.BoardChanged);
        // The stored pointer belonged to the previous board, so it is dropped rather than
        // published for the new one.
        _collaborationPointer = null;
        RefreshCollaborationBindings();
    }

    /// <summary>
    /// Call this after any change to sessions, the busy flag, licensing, share invitations or the
    /// active tab. It re-raises every derived property and re-evaluates the five collaboration
    /// commands plus the local-server bindings.
    /// </summary>
    private void RefreshCollaborationBindings()
    {
        Raise(nameof(CanUseMultiplayer));
        Raise(nameof(IsCollaborationActive));
        Raise(nameof(CanStartCollaboration));
        Raise(nameof(IsManagedCollaborationConfigured));
        Raise(nameof(CanHostManagedCollaboration));
        Raise(nameof(ManagedCollaborationAvailabilityText));
        Raise(nameof(CollaborationStatusText));
        Raise(nameof(ActiveCollaborationInviteLink));
        RefreshLocalDedicatedServerBindings();
        _hostCollaborationCommand?.RaiseCanExecuteChanged();
        _hostManagedCollaborationCommand?.RaiseCanExecuteChanged();
        _joinCollaborationCommand?.RaiseCanExecuteChanged();
        _leaveCollaborationCommand?.RaiseCanExecuteChanged();
        _copyCollaborationInviteCommand?.RaiseCanExecuteChanged();
    }

    private void DisposeCollaboration()
    {
        // Snapshots the sessions before Clear so that disposal does not enumerate a changing
        // dictionary. The disposals are started without being awaited.
        foreach (var session in _collaborationSessions.Values.ToArray())
            _ = session.DisposeAsync().AsTask();
        _collaborationSessions.Clear();
        _collaborationCameras.Clear();
        ClearCollaborationShareInvitations();
    }

    private static string GetCollaborationDisplayName()
    {
        var session = InRef.Services.Auth.AuthSessionCoordinator.CurrentSession;
        // Falls back in order: display name, email, user id, OS user name, then "Guest". Each
        // candidate is trimmed, and whitespace-only values are skipped.
        return FirstNonEmpty(session?.DisplayName, session?.Email, session?.UserId,
            Environment.UserName, "Guest");
    }

    /// <summary>
    /// Returns null when no account server is used. It throws when an account server is configured
    /// but its origin is missing, the token cannot be refreshed, or the user is not signed in.
    /// </summary>
    private static AccountServerCollaborationAccessContext
        GetAccountServerCollaborationAccess()
    {
        if (!InRef.Services.Auth.AuthServiceRegistry.UsesAccountServer)
            return null;
        var origin = InRef.Services.Auth.AuthServiceRegistry.AccountServerOrigin
            ?? throw new InvalidOperationException(
                "The InRef account server origin is unavailable. Check account configuration.");
        // A fresh token is required before the session is checked, so an expired sign-in fails
        // here with the coordinator's own error text.
        if (!InRef.Services.Auth.AuthSessionCoordinator.TryGetFreshExternalAccessToken(
                out var authorizationHeaderValue, out var authorizationError))
            throw new InvalidOperationException(authorizationError);
        var currentSession = InRef.Services.Auth.AuthSessionCoordinator.CurrentSession;
        if (currentSession?.IsAuthenticated != true)
            throw new InvalidOperationException(
                "Sign in before using account-backed collaboration.");
        return new AccountServerCollaborationAccessContext(
            origin, authorizationHeaderValue,
            InRef.Collaboration.Infrastructure.CollaborationAuthorizationIdentity
                .ForManagedAccount(origin, currentSession.UserId, currentSession.AccountId));
    }

    private static Task<CollaborationSessionCredentials>
        RefreshAccountServerCollaborationCredentialsAsync(
            CollaborationInviteLink invitation, Uri expectedAuthorityOrigin,
            CancellationToken cancellationToken)
    {
        // Checked both before and after token retrieval, so a cancellation that arrives during the
        // lookup is still honoured.
        cancellationToken.ThrowIfCancellationRequested();
        // Compares the current account authority with the one captured when the session started.
        // If the account server changed or was switched off, the refresh fails instead of
        // obtaining credentials from a different authority.
        if (!InRef.Services.Auth.AuthServiceRegistry.UsesAccountServer
            || InRef.Services.Auth.AuthServiceRegistry.AccountServerOrigin is not { } origin
            || !string.Equals(origin.GetLeftPart(UriPartial.Authority),
                expectedAuthorityOrigin.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The collaboration account authority changed. Reconnect explicitly.");
        }
        var access = GetAccountServerCollaborationAccess()
            ?? throw new InvalidOperationException(
                "Account-backed collaboration is no longer configured.");
        cancellationToken.ThrowIfCancellationRequested();
        // Completes synchronously with the same invitation, a new access token and the current
        // account identity.
        return Task.FromResult(new CollaborationSessionCredentials(
            invitation, access.AccessToken, AuthorizationIdentity: access.AuthorizationIdentity));
    }

    /// <summary>
    /// Keeps the board id and token but swaps the endpoint for the account origin, so checkpoints
    /// are keyed by account server rather than by host endpoint.
    /// </summary>
    private static CollaborationInviteLink CreateAccountServerCheckpointInvitation(
        CollaborationInviteLink invitation, Uri accountAuthorityOrigin) =>
        accountAuthorityOrigin is null
            ? null
            : new CollaborationInviteLink(
                accountAuthorityOrigin, invitation.BoardId, invitation.Token);

    /// <summary>
    /// Returns the first non-blank value, trimmed, and "Guest" if every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "Guest";

    private static string GetOrCreateCollaborationClientId(string root)
    {
        var path = Path.Combine(root, "client-instance-id.txt");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // An existing id is reused only if it parses as a GUID in "N" form. Anything else
                // is replaced with a new id.
                if (Guid.TryParseExact(existing, "N", out _)) return existing;
            }
            Directory.CreateDirectory(root);
            var created = Guid.NewGuid().ToString("N");
            // Writes to a uniquely named temporary file, then moves it over the target, so a
            // reader never sees a partly written id.
            var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporaryPath, created);
            File.Move(temporaryPath, path, overwrite: true);
            return created;
        }
        catch
        {
            // On any I/O failure a fresh id is returned without being saved, so this client gets a
            // different instance id on each run until the write succeeds.
            return Guid.NewGuid().ToString("N");
        }
    }
}
