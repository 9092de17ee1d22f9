/*
 * Keeps the roster of board collaboration participants and the one participant the local user may
 * be following, and exposes both to data binding. Participants are held twice, in an id-keyed
 * dictionary for lookup and in an observable collection for display, and every add, remove or
 * clear keeps the two in step. Each stored participant's PropertyChanged is subscribed, so
 * connection or camera changes refresh the summary counts, the follow commands and
 * PresenceChanged. Following sets the participant's IsBeingFollowed flag and raises
 * FollowTargetChanged, then FollowedCameraChanged if a valid camera is known. Following ends on
 * user request, session disconnect, removal, or loss of followability. After Dispose, most
 * mutating members throw ObjectDisposedException.
 */
using System.Collections.ObjectModel;
using InRef.Collaboration.Protocol;
using InRef.Foundation;

namespace InRef.ViewModels;

public readonly record struct CollaborationPoint(double X, double Y)
{
    /// <summary>
    /// Both coordinates must be finite and within ±1e9 inclusive; for example (1e9, 0) passes,
    /// while (1e9 + 1, 0) and (NaN, 0) fail.
    /// </summary>
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && Math.Abs(X) <= 1_000_000_000 && Math.Abs(Y) <= 1_000_000_000;
}

/// <summary>
/// NewParticipant is null when following stops, and OldParticipant is null when following starts
/// from nothing.
/// </summary>
public sealed class CollaborationFollowTargetChangedEventArgs : EventArgs
{
    public CollaborationFollowTargetChangedEventArgs(
        ParticipantPresenceViewModel? oldParticipant,
        ParticipantPresenceViewModel? newParticipant,
        CollaborationFollowChangeReason reason)
    {
        OldParticipant = oldParticipant;
        NewParticipant = newParticipant;
        Reason = reason;
    }

    public ParticipantPresenceViewModel? OldParticipant { get; }

    public ParticipantPresenceViewModel? NewParticipant { get; }

    public CollaborationFollowChangeReason Reason { get; }
}

public sealed class BoardCollaborationViewModel : ObservableObject, IDisposable
{
    private readonly ObservableCollection<ParticipantPresenceViewModel> _participants = [];
    /// <summary>
    /// Ordinal, case-sensitive keys, so "Ann" and "ann" are separate participants; this map and
    /// _participants must always hold the same instances.
    /// </summary>
    private readonly Dictionary<string, ParticipantPresenceViewModel> _participantsById = new(StringComparer.Ordinal);
    private readonly RelayCommand<ParticipantPresenceViewModel> _followParticipantCommand;
    private readonly RelayCommand _stopFollowingCommand;

    private bool _isConnected;
    private string _connectionStatusText = "Offline";
    private string _memberRole = "editor";
    private ParticipantPresenceViewModel? _followedParticipant;
    private bool _disposed;

    public BoardCollaborationViewModel()
    {
        Participants = new ReadOnlyObservableCollection<ParticipantPresenceViewModel>(_participants);
        // The command can run only for a non-null followable participant; its bool result is
        // dropped.
        _followParticipantCommand = new RelayCommand<ParticipantPresenceViewModel>(participant => FollowParticipant(participant), static participant => participant?.IsFollowable == true);
        _stopFollowingCommand = new RelayCommand(() => StopFollowing(), () => IsFollowing);
    }

    public ReadOnlyObservableCollection<ParticipantPresenceViewModel> Participants { get; }

    public RelayCommand<ParticipantPresenceViewModel> FollowParticipantCommand => _followParticipantCommand;

    public RelayCommand StopFollowingCommand => _stopFollowingCommand;

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // The follow check runs only when the connection state actually changed, so re-setting
            // false does not raise a second stop.
            if (!SetField(ref _isConnected, value))
            {
                return;
            }

            if (!value && IsFollowing)
            {
                StopFollowing(CollaborationFollowChangeReason.SessionDisconnected);
            }
        }
    }

    public string ConnectionStatusText
    {
        get => _connectionStatusText;
        // Null or whitespace falls back to "Offline"; other text is trimmed, so "  Live " is
        // stored as "Live".
        set => SetField(ref _connectionStatusText, string.IsNullOrWhiteSpace(value) ? "Offline" : value.Trim());
    }

    public string MemberRole
    {
        get => _memberRole;
        private set
        {
            if (!SetField(ref _memberRole, value))
            {
                return;
            }

            // Both dependent flags derive from the role, so they are re-raised only when the role
            // changed.
            Raise(nameof(IsViewOnly));
            Raise(nameof(CanMutateBoard));
        }
    }

    /// <summary>
    /// Only the exact ordinal string "viewer" is view-only; every other accepted role may mutate
    /// the board.
    /// </summary>
    public bool IsViewOnly => string.Equals(MemberRole, "viewer", StringComparison.Ordinal);

    public bool CanMutateBoard => !IsViewOnly;

    public void SetMemberRole(string role)
    {
        ThrowIfDisposed();
        if (!CollaborationMemberRoles.IsSupported(role))
        {
            throw new ArgumentException("The collaboration member role is invalid.", nameof(role));
        }

        MemberRole = role;
    }

    public ParticipantPresenceViewModel? FollowedParticipant => _followedParticipant;

    public string? FollowedParticipantId => _followedParticipant?.ParticipantId;

    public bool IsFollowing => _followedParticipant is not null;

    public string FollowingDisplayText => _followedParticipant is null
        ? string.Empty
        : $"Following {_followedParticipant.DisplayName} · move mouse to stop";

    /// <summary>
    /// Counts are recomputed by scanning the collection on each read rather than cached.
    /// </summary>
    public int ConnectedParticipantCount => _participants.Count(participant => participant.IsConnected);

    public int RemoteParticipantCount => _participants.Count(participant => participant.IsConnected && !participant.IsLocal);

    public bool HasConnectedParticipants => ConnectedParticipantCount > 0;

    public bool HasRemoteParticipants => RemoteParticipantCount > 0;

    public event EventHandler? PresenceChanged;

    public event EventHandler<CollaborationFollowTargetChangedEventArgs>? FollowTargetChanged;

    public event EventHandler<FollowedCameraChangedEventArgs>? FollowedCameraChanged;

    public ParticipantPresenceViewModel AddOrUpdateParticipant(ParticipantPresenceViewModel participant)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(participant);

        // A known id keeps its original instance: the incoming object's presence is copied into it
        // and the incoming object is neither stored nor subscribed, so callers should use the
        // returned instance.
        if (_participantsById.TryGetValue(participant.ParticipantId, out var existing))
        {
            if (!ReferenceEquals(existing, participant))
            {
                existing.CopyPresenceFrom(participant);
            }

            return existing;
        }

        // The id is used as given here, without the trimming UpsertParticipant and
        // RemoveParticipant apply.
        _participantsById.Add(participant.ParticipantId, participant);
        _participants.Add(participant);
        participant.PropertyChanged += OnParticipantPropertyChanged;
        RaiseParticipantSummaryBindings();
        PresenceChanged?.Invoke(this, EventArgs.Empty);
        return participant;
    }

    public ParticipantPresenceViewModel UpsertParticipant(
        string participantId,
        string displayName,
        uint colorArgb,
        bool isLocal,
        bool isConnected = true)
    {
        ThrowIfDisposed();
        // Null becomes empty and the id is trimmed, so " p1 " and "p1" address the same entry.
        var normalizedParticipantId = (participantId ?? string.Empty).Trim();

        if (_participantsById.TryGetValue(normalizedParticipantId, out var existing))
        {
            // A null display name keeps the current one.
            existing.DisplayName = displayName ?? existing.DisplayName;

            // A colour of zero means "keep the existing colour"; a new participant receives
            // colorArgb as passed, even zero.
            if (colorArgb != 0)
            {
                existing.ColorArgb = colorArgb;
            }

            existing.IsLocal = isLocal;
            existing.IsConnected = isConnected;
            existing.MarkSeen();
            return existing;
        }

        // New participants go through AddOrUpdateParticipant so the subscription and the summary
        // and presence events happen in one place.
        return AddOrUpdateParticipant(new ParticipantPresenceViewModel(normalizedParticipantId, displayName, colorArgb, isLocal)
        {
            IsConnected = isConnected
        });
    }

    public bool TryGetParticipant(string participantId, out ParticipantPresenceViewModel? participant)
    {
        // Does not check disposal; after Dispose the map is empty, so this simply returns false.
        var normalizedParticipantId = (participantId ?? string.Empty).Trim();
        return _participantsById.TryGetValue(normalizedParticipantId, out participant);
    }

    public bool RemoveParticipant(string participantId)
    {
        ThrowIfDisposed();
        var normalizedParticipantId = (participantId ?? string.Empty).Trim();

        if (!_participantsById.Remove(normalizedParticipantId, out var participant))
        {
            return false;
        }

        // Following stops before the participant leaves the collection, so FollowTargetChanged
        // handlers still find it in Participants.
        if (ReferenceEquals(_followedParticipant, participant))
        {
            StopFollowing(CollaborationFollowChangeReason.ParticipantDisconnected);
        }

        participant.PropertyChanged -= OnParticipantPropertyChanged;
        _participants.Remove(participant);
        RaiseParticipantSummaryBindings();
        PresenceChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void ReplaceParticipants(IEnumerable<ParticipantPresenceViewModel> participants)
    {
        ThrowIfDisposed();
        // Null input counts as an empty roster; duplicate ids keep the last occurrence in
        // first-seen order, so [a1, b, a2] becomes [a2, b].
        var incoming = (participants ?? [])
            .GroupBy(static participant => participant.ParticipantId, StringComparer.Ordinal)
            .Select(static group => group.Last())
            .ToArray();
        var incomingIds = incoming.Select(static participant => participant.ParticipantId).ToHashSet(StringComparer.Ordinal);

        // The keys are snapshotted with ToArray because RemoveParticipant mutates the dictionary
        // during the loop; participants missing from the new roster are removed first, which also
        // ends following them.
        foreach (var existingId in _participantsById.Keys.Where(id => !incomingIds.Contains(id)).ToArray())
        {
            _ = RemoveParticipant(existingId);
        }

        foreach (var participant in incoming)
        {
            // Ids already present are updated in place via CopyPresenceFrom; new ones are appended
            // in incoming order.
            _ = AddOrUpdateParticipant(participant);
        }
    }

    public void ClearParticipants(CollaborationFollowChangeReason reason = CollaborationFollowChangeReason.SessionDisconnected)
    {
        ThrowIfDisposed();

        // Stopping first lets FollowTargetChanged carry the caller's reason before the roster
        // disappears.
        if (IsFollowing)
        {
            StopFollowing(reason);
        }

        // Handlers are detached before clearing so discarded participants no longer call back into
        // this view model.
        foreach (var participant in _participants)
        {
            participant.PropertyChanged -= OnParticipantPropertyChanged;
        }

        _participants.Clear();
        _participantsById.Clear();
        RaiseParticipantSummaryBindings();
        PresenceChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool FollowParticipant(ParticipantPresenceViewModel participant)
    {
        ThrowIfDisposed();

        // The participant must be followable and its id must be registered here.
        if (participant?.IsFollowable != true || !_participantsById.ContainsKey(participant.ParticipantId))
        {
            return false;
        }

        // Re-selecting the current target returns true without raising any events.
        if (ReferenceEquals(_followedParticipant, participant))
        {
            return true;
        }

        var oldParticipant = _followedParticipant;

        if (oldParticipant is not null)
        {
            // The old target's flag is cleared before the new one is set, so at most one
            // participant is flagged as followed.
            oldParticipant.IsBeingFollowed = false;
        }

        _followedParticipant = participant;
        participant.IsBeingFollowed = true;

        // Bindings are refreshed before FollowTargetChanged fires, so handlers read the new
        // FollowedParticipant.
        RaiseFollowBindings();
        FollowTargetChanged?.Invoke(
            this,
            new CollaborationFollowTargetChangedEventArgs(
                oldParticipant,
                participant,
                CollaborationFollowChangeReason.ParticipantSelected));
        RaiseFollowedCameraIfAvailable(participant);
        return true;
    }

    public bool FollowParticipantById(string participantId)
    {
        return TryGetParticipant(participantId, out var participant) &&
            participant is not null &&
            FollowParticipant(participant);
    }

    public bool StopFollowing(CollaborationFollowChangeReason reason = CollaborationFollowChangeReason.UserStopped)
    {
        ThrowIfDisposed();
        var oldParticipant = _followedParticipant;

        // Nothing followed means nothing to stop: false is returned and no event is raised.
        if (oldParticipant is null)
        {
            return false;
        }

        oldParticipant.IsBeingFollowed = false;
        _followedParticipant = null;

        RaiseFollowBindings();
        FollowTargetChanged?.Invoke(
            this,
            new CollaborationFollowTargetChangedEventArgs(oldParticipant, null, reason));
        return true;
    }

    private void OnParticipantPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ParticipantPresenceViewModel participant)
        {
            return;
        }

        // Connection and locality changes alter the counts and followability; if the followed
        // participant stops being followable, following ends and the early return leaves
        // PresenceChanged to RaiseFollowBindings.
        if (e.PropertyName is nameof(ParticipantPresenceViewModel.IsConnected) or nameof(ParticipantPresenceViewModel.IsLocal))
        {
            RaiseParticipantSummaryBindings();
            _followParticipantCommand.RaiseCanExecuteChanged();

            if (ReferenceEquals(_followedParticipant, participant) && !participant.IsFollowable)
            {
                StopFollowing(CollaborationFollowChangeReason.ParticipantDisconnected);
                return;
            }
        }

        if (ReferenceEquals(_followedParticipant, participant))
        {
            if (e.PropertyName == nameof(ParticipantPresenceViewModel.DisplayName))
            {
                Raise(nameof(FollowingDisplayText));
                Raise(nameof(FollowedParticipant));
            }

            // Camera updates are forwarded only for the followed participant, and only when the
            // camera is valid.
            if (e.PropertyName == nameof(ParticipantPresenceViewModel.Camera))
            {
                RaiseFollowedCameraIfAvailable(participant);
            }
        }

        // Any other participant change, followed or not, still raises PresenceChanged.
        PresenceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseFollowedCameraIfAvailable(ParticipantPresenceViewModel participant)
    {
        // A null or invalid camera raises nothing; for example a scale of 0 fails IsValid.
        if (participant.Camera is { IsValid: true } camera)
        {
            FollowedCameraChanged?.Invoke(this, new FollowedCameraChangedEventArgs(participant, camera));
        }
    }

    private void RaiseParticipantSummaryBindings()
    {
        Raise(nameof(ConnectedParticipantCount));
        Raise(nameof(RemoteParticipantCount));
        Raise(nameof(HasConnectedParticipants));
        Raise(nameof(HasRemoteParticipants));
        _followParticipantCommand.RaiseCanExecuteChanged();
    }

    private void RaiseFollowBindings()
    {
        Raise(nameof(FollowedParticipant));
        Raise(nameof(FollowedParticipantId));
        Raise(nameof(IsFollowing));
        Raise(nameof(FollowingDisplayText));
        _stopFollowingCommand.RaiseCanExecuteChanged();
        _followParticipantCommand.RaiseCanExecuteChanged();
        // Every follow change therefore also raises PresenceChanged.
        PresenceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose()
    {
        // Dispose can run more than once; it raises no follow or presence events and only clears
        // flags, handlers and collections.
        if (_disposed)
        {
            return;
        }

        if (_followedParticipant is not null)
        {
            _followedParticipant.IsBeingFollowed = false;
        }

        foreach (var participant in _participants)
        {
            participant.PropertyChanged -= OnParticipantPropertyChanged;
        }

        _participants.Clear();
        _participantsById.Clear();
        _followedParticipant = null;
        _disposed = true;
    }
}

/// <summary>
/// IsValid needs finite values, centres within ±1e9 and a scale in (0, 1000]; a scale of 1000
/// passes and 1000.1 fails.
/// </summary>
public readonly record struct BoardCameraPresence(
    double CenterX,
    double CenterY,
    double WorldToScreenScale)
{
    public bool IsValid =>
        double.IsFinite(CenterX) &&
        double.IsFinite(CenterY) &&
        double.IsFinite(WorldToScreenScale) &&
        Math.Abs(CenterX) <= 1_000_000_000 &&
        Math.Abs(CenterY) <= 1_000_000_000 &&
        WorldToScreenScale > 0 &&
        WorldToScreenScale <= 1000;

    public CollaborationPoint Center => new(CenterX, CenterY);
}

public sealed class FollowedCameraChangedEventArgs : EventArgs
{
    public FollowedCameraChangedEventArgs(ParticipantPresenceViewModel participant, BoardCameraPresence camera)
    {
        Participant = participant;
        Camera = camera;
    }

    public ParticipantPresenceViewModel Participant { get; }

    public BoardCameraPresence Camera { get; }
}
