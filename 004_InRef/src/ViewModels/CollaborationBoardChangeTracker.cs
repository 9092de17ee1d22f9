/*
 * Turns local edits to a board's items, links, feedback notes and its single settings entity into
 * versioned mutations, each measured against a per-entity JSON baseline. Collection and property
 * change events add entity keys to a pending set. Board edits and the end of a remote-apply scope
 * restart a 55 ms dispatcher timer, and its tick runs FlushNow. FlushNow serializes each pending
 * entity, compares it with its baseline, raises MutationsCommitted with delete, upsert or patch
 * entries, and then advances the baselines. Incoming authoritative data overwrites baselines
 * directly and clears pending marks, and BeginRemoteApply suppresses marking and flushing while
 * that data is applied to the view models.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using InRef.Collaboration.Application;

namespace InRef.ViewModels;

internal sealed class CollaborationBoardChangeTracker : IDisposable
{
    public const string ItemKind = "item";
    public const string LinkKind = "link";
    public const string FeedbackNoteKind = "feedbackNote";
    public const string BoardSettingsKind = "board";
    public const string BoardSettingsId = "settings";

    /// <summary>
    /// Source of the observed Items, Links and FeedbackNotes collections and of the Edited event
    /// that stands for a settings change.
    /// </summary>
    private readonly BoardViewModel _board;
    /// <summary>
    /// The serializers run again on every flush for each pending key, and their results are cloned
    /// before being kept as baselines.
    /// </summary>
    private readonly Func<ImageItemViewModel, JsonElement> _serializeItem;
    private readonly Func<BoardLinkViewModel, JsonElement> _serializeLink;
    private readonly Func<BoardFeedbackNoteViewModel, JsonElement> _serializeFeedbackNote;
    private readonly Func<JsonElement> _serializeBoardSettings;
    /// <summary>
    /// Created on the constructing thread's dispatcher at Background priority, so ticks, and the
    /// flushes they start, run on that thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _flushTimer;
    /// <summary>
    /// Last committed or authoritative state per entity. Deleted entities stay here as tombstones
    /// that keep their version and last state.
    /// </summary>
    private readonly Dictionary<EntityKey, Baseline> _baselines = [];
    /// <summary>
    /// A set, so many changes to one entity before a flush produce a single diff.
    /// </summary>
    private readonly HashSet<EntityKey> _pending = [];
    /// <summary>
    /// Compared by reference so each view model instance is subscribed at most once, whatever its
    /// Equals does.
    /// </summary>
    private readonly HashSet<ImageItemViewModel> _attachedItems =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<BoardLinkViewModel> _attachedLinks =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<BoardFeedbackNoteViewModel> _attachedFeedbackNotes =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Nesting count of open remote-apply scopes. While it is nonzero, change marks are ignored and
    /// FlushNow does nothing.
    /// </summary>
    private int _remoteApplyDepth;
    private bool _disposed;

    public CollaborationBoardChangeTracker(
        BoardViewModel board,
        Func<ImageItemViewModel, JsonElement> serializeItem,
        Func<BoardLinkViewModel, JsonElement> serializeLink,
        Func<BoardFeedbackNoteViewModel, JsonElement> serializeFeedbackNote,
        Func<JsonElement> serializeBoardSettings)
    {
        _board = board ?? throw new ArgumentNullException(nameof(board));
        _serializeItem = serializeItem ?? throw new ArgumentNullException(nameof(serializeItem));
        _serializeLink = serializeLink ?? throw new ArgumentNullException(nameof(serializeLink));
        _serializeFeedbackNote = serializeFeedbackNote
            ?? throw new ArgumentNullException(nameof(serializeFeedbackNote));
        _serializeBoardSettings = serializeBoardSettings
            ?? throw new ArgumentNullException(nameof(serializeBoardSettings));
        // Stop followed by Start elsewhere restarts this interval, so a burst of edits flushes
        // once, 55 ms after the last one.
        _flushTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(55),
        };
        _flushTimer.Tick += OnFlushTimerTick;
        // Subscriptions come before the baseline capture, and everything present starts at version
        // 0. The first local change to an existing entity therefore patches from base version 0.
        AttachAll();
        CaptureCurrentAsBaseline(0);
    }

    /// <summary>
    /// Raised synchronously inside FlushNow before the baselines advance, so a handler reading
    /// TryGetBaseline still sees the pre-flush states.
    /// </summary>
    public event EventHandler<IReadOnlyList<CollaborationLocalEntityMutation>>? MutationsCommitted;

    /// <summary>
    /// Flushes first so pending edits become baselines, then returns every baseline including
    /// tombstones. Entries are sorted ordinally by kind and then id, which gives a stable order.
    /// Inside a remote-apply scope the flush is skipped.
    /// </summary>
    public IReadOnlyList<CollaborationTrackedEntityState> CaptureSnapshot()
    {
        ThrowIfDisposed();
        FlushNow();
        return _baselines
            .OrderBy(static pair => pair.Key.Kind, StringComparer.Ordinal)
            .ThenBy(static pair => pair.Key.Id, StringComparer.Ordinal)
            .Select(static pair => new CollaborationTrackedEntityState(
                pair.Key.Kind,
                pair.Key.Id,
                pair.Value.Version,
                pair.Value.State.Clone(),
                pair.Value.IsDeleted))
            .ToArray();
    }

    /// <summary>
    /// Only the outermost scope stops the timer; nested calls just deepen the count. Disposing the
    /// returned scope undoes one level.
    /// </summary>
    public IDisposable BeginRemoteApply()
    {
        ThrowIfDisposed();
        if (_remoteApplyDepth == 0)
        {
            _flushTimer.Stop();
        }

        _remoteApplyDepth++;
        return new RemoteApplyScope(this);
    }

    /// <summary>
    /// The id is normalized the same way as for writes, so a hyphenated GUID finds the entry stored
    /// in "N" form. An unparsable identity returns false instead of throwing.
    /// </summary>
    public bool TryGetBaseline(string entityKind, string entityId,
        out CollaborationTrackedEntityState? state)
    {
        ThrowIfDisposed();
        if (!TryCreateEntityKey(entityKind, entityId, out var key))
        {
            state = null;
            return false;
        }

        if (_baselines.TryGetValue(key, out var baseline))
        {
            state = new CollaborationTrackedEntityState(
                key.Kind,
                key.Id,
                baseline.Version,
                baseline.State.Clone(),
                baseline.IsDeleted);
            return true;
        }

        state = null;
        return false;
    }

    /// <summary>
    /// Overwrites any baseline, including a tombstone, with a live state, and drops the key from
    /// pending. A local change already marked for this entity is therefore not diffed unless it is
    /// marked again.
    /// </summary>
    public void ApplyAuthoritativeState(
        string entityKind,
        string entityId,
        long version,
        JsonElement state)
    {
        ThrowIfDisposed();
        RequireObject(state, nameof(state));
        var key = RequireEntityKey(entityKind, entityId);
        // State and version are validated before anything is stored, so a bad argument leaves the
        // baseline and the pending set unchanged.
        _baselines[key] = new Baseline(RequireVersion(version), state.Clone(), false);
        _pending.Remove(key);
    }

    /// <summary>
    /// The patch applies to the stored baseline state, not to the view model. The result becomes
    /// the new baseline at the given version.
    /// </summary>
    public void ApplyAuthoritativePatch(
        string entityKind,
        string entityId,
        long version,
        JsonElement patch)
    {
        ThrowIfDisposed();
        var key = RequireEntityKey(entityKind, entityId);
        RequireObject(patch, nameof(patch));
        // A missing baseline or a tombstone cannot be patched, because there is no live state to
        // apply the patch to.
        if (!_baselines.TryGetValue(key, out var baseline) || baseline.IsDeleted)
        {
            throw new InvalidDataException(
                "An authoritative patch requires a live baseline entity.");
        }

        _baselines[key] = new Baseline(
            RequireVersion(version),
            CollaborationJsonPatch.Apply(baseline.State, patch),
            false);
        _pending.Remove(key);
    }

    /// <summary>
    /// Picks the next version after the known baseline, or 1 for an unknown entity. For example,
    /// baseline version 4 gives a tombstone at version 5.
    /// </summary>
    public void ApplyAuthoritativeDelete(string entityKind, string entityId)
    {
        ThrowIfDisposed();
        var key = RequireEntityKey(entityKind, entityId);
        var version = _baselines.TryGetValue(key, out var baseline)
            ? IncrementVersion(baseline.Version)
            : 1;
        ApplyAuthoritativeDelete(entityKind, entityId, version);
    }

    public void ApplyAuthoritativeDelete(string entityKind, string entityId, long version)
    {
        ThrowIfDisposed();
        var key = RequireEntityKey(entityKind, entityId);
        // The tombstone keeps the last known state, or an empty object when the entity was never
        // seen.
        var state = _baselines.TryGetValue(key, out var baseline)
            ? baseline.State.Clone()
            : CollaborationJsonPatch.EmptyObject();
        _baselines[key] = new Baseline(RequireVersion(version), state, true);
        _pending.Remove(key);
    }

    /// <summary>
    /// Replaces every baseline in one step. A null sequence counts as empty and clears them all.
    /// </summary>
    public void ReplaceAuthoritativeSnapshot(
        IEnumerable<CollaborationTrackedEntityState> entities)
    {
        ThrowIfDisposed();
        // Building into a separate dictionary means an invalid or duplicate entity throws before
        // the current baselines are touched.
        var baselines = new Dictionary<EntityKey, Baseline>();
        foreach (var entity in entities ?? [])
        {
            RequireObject(entity.State, nameof(entities));
            var key = RequireEntityKey(entity.EntityKind, entity.EntityId);
            if (!baselines.TryAdd(key, new Baseline(
                    RequireVersion(entity.Version),
                    entity.State.Clone(),
                    entity.IsDeleted)))
            {
                throw new InvalidDataException(
                    $"The authoritative snapshot contains duplicate entity '{entity.EntityKind}/{entity.EntityId}'.");
            }
        }

        _baselines.Clear();
        foreach (var pair in baselines)
            _baselines.Add(pair.Key, pair.Value);

        // Pending marks refer to the replaced baselines, so all of them are dropped.
        _pending.Clear();
    }

    /// <summary>
    /// The collection handlers are hooked before existing members are attached. AttachItem and the
    /// like ignore instances already held, so the order cannot double-subscribe.
    /// </summary>
    private void AttachAll()
    {
        _board.Items.CollectionChanged += OnItemsCollectionChanged;
        _board.Links.CollectionChanged += OnLinksCollectionChanged;
        ((INotifyCollectionChanged)_board.FeedbackNotes).CollectionChanged += OnFeedbackNotesCollectionChanged;

        foreach (var item in _board.Items)
            AttachItem(item);
        foreach (var link in _board.Links)
            AttachLink(link);
        foreach (var note in _board.FeedbackNotes)
            AttachFeedbackNote(note);

        _board.Edited += OnBoardEdited;
    }

    /// <summary>
    /// Walks the attached sets, not the board collections, so instances that have already left the
    /// board are still unsubscribed. ToArray is needed because detaching changes the set being
    /// walked.
    /// </summary>
    private void DetachAll()
    {
        _board.Items.CollectionChanged -= OnItemsCollectionChanged;
        _board.Links.CollectionChanged -= OnLinksCollectionChanged;
        ((INotifyCollectionChanged)_board.FeedbackNotes).CollectionChanged -= OnFeedbackNotesCollectionChanged;

        foreach (var item in _attachedItems.ToArray())
            DetachItem(item);
        foreach (var link in _attachedLinks.ToArray())
            DetachLink(link);
        foreach (var note in _attachedFeedbackNotes.ToArray())
            DetachFeedbackNote(note);

        _board.Edited -= OnBoardEdited;
    }

    /// <summary>
    /// Writes one baseline per entity and one for settings. Ids use the "N" format, 32 hex digits
    /// without hyphens, which matches the keys built by TryCreateEntityKey.
    /// </summary>
    private void CaptureCurrentAsBaseline(long version)
    {
        foreach (var item in _board.Items)
        {
            _baselines[new EntityKey(ItemKind, item.Id.ToString("N"))] =
                new Baseline(version, _serializeItem(item).Clone(), false);
        }

        foreach (var link in _board.Links)
        {
            _baselines[new EntityKey(LinkKind, link.Id.ToString("N"))] =
                new Baseline(version, _serializeLink(link).Clone(), false);
        }

        foreach (var note in _board.FeedbackNotes)
        {
            _baselines[new EntityKey(FeedbackNoteKind, note.Id.ToString("N"))] =
                new Baseline(version, _serializeFeedbackNote(note).Clone(), false);
        }

        _baselines[new EntityKey(BoardSettingsKind, BoardSettingsId)] =
            new Baseline(version, _serializeBoardSettings().Clone(), false);
    }

    /// <summary>
    /// Old members are handled before new ones. A replace or move can mark the same key twice, and
    /// the pending set absorbs the duplicate.
    /// </summary>
    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (ImageItemViewModel item in e.OldItems)
            {
                DetachItem(item);
                MarkPending(ItemKind, item.Id);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (ImageItemViewModel item in e.NewItems)
            {
                AttachItem(item);
                MarkPending(ItemKind, item.Id);
            }
        }

        // A Reset event carries no member lists, so subscriptions are rebuilt from the
        // collection's current contents.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ReconcileItemSubscriptions();
            MarkResetPending(ItemKind, _board.Items.Select(static item => item.Id));
        }
    }

    /// <summary>
    /// Same handling as for items, applied to links.
    /// </summary>
    private void OnLinksCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (BoardLinkViewModel link in e.OldItems)
            {
                DetachLink(link);
                MarkPending(LinkKind, link.Id);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (BoardLinkViewModel link in e.NewItems)
            {
                AttachLink(link);
                MarkPending(LinkKind, link.Id);
            }
        }

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ReconcileLinkSubscriptions();
            MarkResetPending(LinkKind, _board.Links.Select(static link => link.Id));
        }
    }

    /// <summary>
    /// Same handling as for items, applied to feedback notes.
    /// </summary>
    private void OnFeedbackNotesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (BoardFeedbackNoteViewModel note in e.OldItems)
            {
                DetachFeedbackNote(note);
                MarkPending(FeedbackNoteKind, note.Id);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (BoardFeedbackNoteViewModel note in e.NewItems)
            {
                AttachFeedbackNote(note);
                MarkPending(FeedbackNoteKind, note.Id);
            }
        }

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ReconcileFeedbackNoteSubscriptions();
            MarkResetPending(
                FeedbackNoteKind,
                _board.FeedbackNotes.Select(static note => note.Id));
        }
    }

    /// <summary>
    /// Subscribes only when the instance is newly added to the set, which keeps handlers from
    /// piling up.
    /// </summary>
    private void AttachItem(ImageItemViewModel item)
    {
        if (_attachedItems.Add(item))
            item.PropertyChanged += OnItemPropertyChanged;
    }

    private void DetachItem(ImageItemViewModel item)
    {
        if (_attachedItems.Remove(item))
            item.PropertyChanged -= OnItemPropertyChanged;
    }

    private void AttachLink(BoardLinkViewModel link)
    {
        if (_attachedLinks.Add(link))
            link.PropertyChanged += OnLinkPropertyChanged;
    }

    private void DetachLink(BoardLinkViewModel link)
    {
        if (_attachedLinks.Remove(link))
            link.PropertyChanged -= OnLinkPropertyChanged;
    }

    private void AttachFeedbackNote(BoardFeedbackNoteViewModel note)
    {
        if (_attachedFeedbackNotes.Add(note))
            note.PropertyChanged += OnFeedbackNotePropertyChanged;
    }

    private void DetachFeedbackNote(BoardFeedbackNoteViewModel note)
    {
        if (_attachedFeedbackNotes.Remove(note))
            note.PropertyChanged -= OnFeedbackNotePropertyChanged;
    }

    /// <summary>
    /// Detaches instances no longer in the collection, then attaches the current ones. Instances
    /// already attached are skipped.
    /// </summary>
    private void ReconcileItemSubscriptions()
    {
        var current = new HashSet<ImageItemViewModel>(
            _board.Items,
            ReferenceEqualityComparer.Instance);
        foreach (var item in _attachedItems
            .Where(item => !current.Contains(item))
            .ToArray())
        {
            DetachItem(item);
        }

        foreach (var item in current)
            AttachItem(item);
    }

    /// <summary>
    /// Same reconciliation as for items, applied to links.
    /// </summary>
    private void ReconcileLinkSubscriptions()
    {
        var current = new HashSet<BoardLinkViewModel>(
            _board.Links,
            ReferenceEqualityComparer.Instance);
        foreach (var link in _attachedLinks
            .Where(link => !current.Contains(link))
            .ToArray())
        {
            DetachLink(link);
        }

        foreach (var link in current)
            AttachLink(link);
    }

    /// <summary>
    /// Same reconciliation as for items, applied to feedback notes.
    /// </summary>
    private void ReconcileFeedbackNoteSubscriptions()
    {
        var current = new HashSet<BoardFeedbackNoteViewModel>(
            _board.FeedbackNotes,
            ReferenceEqualityComparer.Instance);
        foreach (var note in _attachedFeedbackNotes
            .Where(note => !current.Contains(note))
            .ToArray())
        {
            DetachFeedbackNote(note);
        }

        foreach (var note in current)
            AttachFeedbackNote(note);
    }

    /// <summary>
    /// Any property change marks the item, whatever its name. The diff in FlushNow decides whether
    /// anything is actually sent.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is ImageItemViewModel item)
            MarkPending(ItemKind, item.Id);
    }

    private void OnLinkPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is BoardLinkViewModel link)
            MarkPending(LinkKind, link.Id);
    }

    private void OnFeedbackNotePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is BoardFeedbackNoteViewModel note)
            MarkPending(FeedbackNoteKind, note.Id);
    }

    /// <summary>
    /// Only records the key and does not start the timer. An entity with an empty GUID is never
    /// tracked.
    /// </summary>
    private void MarkPending(string kind, Guid id)
    {
        if (_remoteApplyDepth != 0 || id == Guid.Empty)
            return;

        _pending.Add(new EntityKey(kind, id.ToString("N")));
    }

    /// <summary>
    /// Marks every baselined entity of this kind, so entities that vanished in the reset produce
    /// deletes. It then marks the current ids for upsert or patch.
    /// </summary>
    private void MarkResetPending(string kind, IEnumerable<Guid> currentIds)
    {
        if (_remoteApplyDepth != 0)
            return;

        foreach (var key in _baselines.Keys.Where(key => key.Kind == kind).ToArray())
            _pending.Add(key);
        foreach (var id in currentIds)
            MarkPending(kind, id);
    }

    /// <summary>
    /// Marks the settings entity and restarts the debounce timer.
    /// </summary>
    private void OnBoardEdited()
    {
        if (_remoteApplyDepth != 0 || _disposed)
            return;

        _pending.Add(new EntityKey(BoardSettingsKind, BoardSettingsId));
        _flushTimer.Stop();
        _flushTimer.Start();
    }

    /// <summary>
    /// Stopping first makes each Start produce at most one tick.
    /// </summary>
    private void OnFlushTimerTick(object? sender, EventArgs e)
    {
        _flushTimer.Stop();
        FlushNow();
    }

    /// <summary>
    /// Does nothing after disposal, inside a remote-apply scope, or with nothing pending.
    /// </summary>
    public void FlushNow()
    {
        if (_disposed || _remoteApplyDepth != 0 || _pending.Count == 0)
            return;

        // The keys are copied before processing, so keys marked while the event handlers run stay
        // pending for the next flush.
        var keys = _pending.OrderBy(static key => key.Kind, StringComparer.Ordinal)
            .ThenBy(static key => key.Id, StringComparer.Ordinal)
            .ToArray();
        var mutations = new List<CollaborationLocalEntityMutation>();
        var committedBaselines = new Dictionary<EntityKey, Baseline>();

        foreach (var key in keys)
        {
            _baselines.TryGetValue(key, out var previous);
            var currentState = TrySerializeCurrent(key);
            // The entity no longer exists. A live baseline becomes a delete at its version and a
            // tombstone at the next version. With no live baseline nothing is emitted, but the key
            // is still cleared.
            if (currentState is null)
            {
                if (previous is not null && !previous.IsDeleted)
                {
                    mutations.Add(new CollaborationLocalEntityMutation(
                        key.Kind,
                        key.Id,
                        "delete",
                        previous.Version,
                        CollaborationJsonPatch.EmptyObject(),
                        previous.State.Clone(),
                        CurrentState: null));
                    committedBaselines[key] = new Baseline(
                        IncrementVersion(previous.Version),
                        previous.State.Clone(),
                        true);
                }
                continue;
            }

            // A new or recreated entity becomes an upsert. For example, a tombstone at version 5
            // gives an upsert with base 5 and a live baseline at 6; an unknown entity gives base 0
            // and baseline 1.
            if (previous is null || previous.IsDeleted)
            {
                var version = previous?.Version ?? 0;
                mutations.Add(new CollaborationLocalEntityMutation(
                    key.Kind,
                    key.Id,
                    "upsert",
                    version,
                    currentState.Value.Clone(),
                    PreviousState: null,
                    CurrentState: currentState.Value.Clone()));
                committedBaselines[key] = new Baseline(
                    IncrementVersion(version),
                    currentState.Value.Clone(),
                    false);
                continue;
            }

            // The diff runs against the stored baseline, so edits that return to the baseline
            // produce an empty patch.
            var patch = CollaborationJsonPatch.Diff(previous.State, currentState.Value);
            // No mutation is sent. The baseline takes the fresh serialization but keeps its
            // version.
            if (CollaborationJsonPatch.IsEmpty(patch))
            {
                committedBaselines[key] = new Baseline(
                    previous.Version,
                    currentState.Value.Clone(),
                    false);
                continue;
            }

            // Sent with the old version as its base. For example, baseline 3 yields a patch with
            // base 3 and a new baseline at 4.
            mutations.Add(new CollaborationLocalEntityMutation(
                key.Kind,
                key.Id,
                "patch",
                previous.Version,
                patch,
                previous.State.Clone(),
                currentState.Value.Clone()));
            committedBaselines[key] = new Baseline(
                IncrementVersion(previous.Version),
                currentState.Value.Clone(),
                false);
        }

        // If a handler throws, the lines below never run. Baselines and pending keys stay as they
        // were, and the same keys are diffed again on the next flush.
        if (mutations.Count > 0)
            MutationsCommitted?.Invoke(this, mutations);

        foreach (var pair in committedBaselines)
            _baselines[pair.Key] = pair.Value;
        foreach (var key in keys)
            _pending.Remove(key);
    }

    /// <summary>
    /// Finds the live view model by linear search. Returns null when it is gone or when the key's
    /// id cannot be parsed, and FlushNow treats null as a deletion.
    /// </summary>
    private JsonElement? TrySerializeCurrent(EntityKey key)
    {
        return key.Kind switch
        {
            ItemKind when TryParseGuid(key.Id, out var itemId) =>
                _board.Items.FirstOrDefault(item => item.Id == itemId) is { } item
                    ? _serializeItem(item)
                    : null,
            LinkKind when TryParseGuid(key.Id, out var linkId) =>
                _board.Links.FirstOrDefault(link => link.Id == linkId) is { } link
                    ? _serializeLink(link)
                    : null,
            FeedbackNoteKind when TryParseGuid(key.Id, out var noteId) =>
                _board.FeedbackNotes.FirstOrDefault(note => note.Id == noteId) is { } note
                    ? _serializeFeedbackNote(note)
                    : null,
            BoardSettingsKind when key.Id == BoardSettingsId =>
                _serializeBoardSettings(),
            _ => null,
        };
    }

    /// <summary>
    /// Tries the stored "N" form first, then any other format Guid.TryParse accepts.
    /// </summary>
    private static bool TryParseGuid(string value, out Guid id) =>
        Guid.TryParseExact(value, "N", out id) || Guid.TryParse(value, out id);

    /// <summary>
    /// The count never drops below zero. Once the last scope closes, keys still pending get a fresh
    /// timer run; marks made inside the scope were never recorded.
    /// </summary>
    private void EndRemoteApply()
    {
        if (_remoteApplyDepth > 0)
            _remoteApplyDepth--;

        if (_remoteApplyDepth == 0 && !_disposed && _pending.Count > 0)
        {
            _flushTimer.Stop();
            _flushTimer.Start();
        }
    }

    /// <summary>
    /// Guards the version counter against overflow instead of letting it wrap.
    /// </summary>
    private static long IncrementVersion(long version)
    {
        if (version >= long.MaxValue)
            throw new InvalidOperationException("The collaboration entity version is exhausted.");
        return version + 1;
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(_disposed, this);

    private static EntityKey RequireEntityKey(string entityKind, string entityId)
    {
        if (!TryCreateEntityKey(entityKind, entityId, out var key))
            throw new ArgumentException(
                "The collaboration entity identity is invalid.",
                nameof(entityId));
        return key;
    }

    /// <summary>
    /// The settings entity matches only the exact ordinal pair of kind and id. The other three
    /// kinds accept any GUID format that Guid.TryParse accepts and are stored in "N" form. Unknown
    /// kinds and the empty GUID are rejected.
    /// </summary>
    private static bool TryCreateEntityKey(string entityKind, string entityId, out EntityKey key)
    {
        if (string.Equals(entityKind, BoardSettingsKind, StringComparison.Ordinal)
            && string.Equals(entityId, BoardSettingsId, StringComparison.Ordinal))
        {
            key = new EntityKey(BoardSettingsKind, BoardSettingsId);
            return true;
        }

        if (entityKind is ItemKind or LinkKind or FeedbackNoteKind
            && Guid.TryParse(entityId, out var id))
        {
            if (id == Guid.Empty)
            {
                key = default;
                return false;
            }

            key = new EntityKey(entityKind, id.ToString("N"));
            return true;
        }

        key = default;
        return false;
    }

    /// <summary>
    /// Zero is valid because every baseline captured at startup has version 0.
    /// </summary>
    private static long RequireVersion(long version)
    {
        if (version < 0)
            throw new ArgumentOutOfRangeException(nameof(version),
                "Entity versions cannot be negative.");
        return version;
    }

    /// <summary>
    /// Applies to authoritative states and patches only. Serialized local states are not checked.
    /// </summary>
    private static void RequireObject(JsonElement value, string parameterName)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException(
                "Collaboration entity state must be a JSON object.",
                parameterName);
    }

    /// <summary>
    /// Can be called more than once. Public members that call ThrowIfDisposed throw afterwards,
    /// while FlushNow just returns.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _flushTimer.Stop();
        _flushTimer.Tick -= OnFlushTimerTick;
        DetachAll();
        _pending.Clear();
        _baselines.Clear();
    }

    /// <summary>
    /// Compares Kind and Id with ordinal string equality, so ids must already be normalized to "N"
    /// form to match.
    /// </summary>
    private readonly record struct EntityKey(string Kind, string Id);

    /// <summary>
    /// IsDeleted marks a tombstone that still carries the last version and state.
    /// </summary>
    private sealed record Baseline(long Version, JsonElement State, bool IsDeleted);

    private sealed class RemoteApplyScope(CollaborationBoardChangeTracker owner) : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose, so disposing one scope twice ends only one remote-apply
        /// level.
        /// </summary>
        private CollaborationBoardChangeTracker? _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            _owner = null;
            owner?.EndRemoteApply();
        }
    }
}
