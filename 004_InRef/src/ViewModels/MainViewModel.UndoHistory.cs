/*
 * Keeps per-board undo and redo history as whole-board document snapshots, along with the
 * external-reference access and feedback-note conversion that snapshots and saves rely on. Edits
 * call ScheduleHistoryCapture, which bumps a ticket and arms a one-shot timer. HistoryCaptureTick
 * or FlushHistoryCapture then builds a snapshot whose media references are turned into packed
 * assets or stable paths, and CommitPreparedHistorySnapshot records it. Undo and Redo first flush
 * pending brush commits and collaborative history, then move snapshots between the two stacks and
 * apply the target. History and autosave states live in per-board dictionaries guarded by
 * _historyLock and _autosaveLock, and a Suppress flag stops the board changes made while applying
 * history from being recorded as new edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        private bool IsLinkedFolderRootAllowed(BoardViewModel board,
            string rootPath)
        {
            // A blank or whitespace root is rejected before any path work is done.
            if (string.IsNullOrWhiteSpace(rootPath))
                return false;

            // Relative roots are judged against the folder of the saved board. An unsaved board,
            // or a path with no directory part, falls back to the process's current directory.
            string boardDirectory = string.IsNullOrWhiteSpace(board.FilePath)
                ? Environment.CurrentDirectory
                : Path.GetDirectoryName(Path.GetFullPath(board.FilePath)) ??
                  Environment.CurrentDirectory;
            // A board with no recorded access entry gets the default from
            // GetExternalReferenceAccess, which allows persisted references and has no explicit
            // roots.
            var access = GetExternalReferenceAccess(board);
            return BoardExternalReferencePolicy.IsReferenceAllowed(rootPath, boardDirectory,
                access.AllowPersistedExternalReferences, access.ExplicitRoots,
                out _);
        }

        private BoardExternalReferenceAccess GetExternalReferenceAccess(
            BoardViewModel board)
        {
            // The default object is built fresh on each miss and is not stored, so changes made to
            // it are lost. GrantExplicitExternalRoots is the method that registers an entry.
            return _externalReferenceAccessByBoard.TryGetValue(
                board,
                out var access)
                ? access
                : new BoardExternalReferenceAccess
                {
                    AllowPersistedExternalReferences = true
                };
        }

        private IReadOnlyList<string> GrantExplicitExternalRoots(
            BoardViewModel board,
            IEnumerable<string> roots)
        {
            // The access entry is created and stored on first use, so later lookups and revokes
            // see the granted roots.
            if (!_externalReferenceAccessByBoard.TryGetValue(
                    board,
                    out var access))
            {
                access = new BoardExternalReferenceAccess
                {
                    AllowPersistedExternalReferences = true
                };
                _externalReferenceAccessByBoard[board] = access;
            }
            var added = new List<string>();
            foreach (var rawRoot in roots)
            {
                try
                {
                    // Roots are canonicalised to a full path with no trailing separator, so
                    // "C:\refs\" and "C:\refs" become one entry. A root that throws, for example
                    // an invalid path, is skipped and does not stop the other roots.
                    var canonical = Path.TrimEndingDirectorySeparator(
                        Path.GetFullPath(rawRoot));
                    // Only roots not already granted are reported back, so the caller can later
                    // revoke exactly what this call added.
                    if (access.ExplicitRoots.Add(canonical))
                        added.Add(canonical);
                }
                catch
                {
                }
            }
            // The list is empty when every root was already present or invalid.
            return added;
        }

        private void RevokeExplicitExternalRoots(
            BoardViewModel board,
            IEnumerable<string> roots)
        {
            // A board with no access entry has nothing to revoke.
            if (!_externalReferenceAccessByBoard.TryGetValue(
                    board,
                    out var access))
                return;
            // Removal matches the exact stored strings, so the canonical forms returned by
            // GrantExplicitExternalRoots match, while raw or differently formatted paths may not.
            foreach (var root in roots)
                access.ExplicitRoots.Remove(root);
        }

        private void RememberSavedExternalReferenceTrust(
            BoardViewModel board,
            string boardPath,
            BoardDocument document)
        {
            // Trust is remembered only when the board allows persisted external references and has
            // no quarantined references. One quarantined entry is enough to skip it.
            if (!GetExternalReferenceAccess(board)
                .AllowPersistedExternalReferences ||
                (_quarantinedReferencesByBoard.TryGetValue(
                     board,
                     out var quarantined) &&
                 quarantined.Count > 0))
                return;

            BoardExternalReferencePolicy.RememberTrusted(
                BoardExternalReferencePolicy.Assess(boardPath, document));
        }

        private static void CaptureFeedbackNotes(BoardViewModel board,
            BoardDocument document)
        {
            // The document's list is replaced, not appended to, and is sized to the note count
            // before filling.
            document.FeedbackNotes =
                new List<BoardDocument.FeedbackNoteDto>(
                    board.FeedbackNotes.Count);
            foreach (var note in board.FeedbackNotes)
                document.FeedbackNotes.Add(BuildFeedbackNoteDto(note));
        }

        /// <summary>
        /// Resolution details are written only for resolved notes. An unresolved note stores null
        /// for the resolved time and resolver, even if the view model still holds old values.
        /// </summary>
        private static BoardDocument.FeedbackNoteDto BuildFeedbackNoteDto(
            BoardFeedbackNoteViewModel note)
            => new BoardDocument.FeedbackNoteDto
            {
                Id = note.Id,
                X = note.X,
                Y = note.Y,
                Body = note.Body,
                ColorArgb = note.ColorArgb,
                MarkerStyle = (int)note.MarkerStyle,
                MarkerScale = note.MarkerScale,
                MarkerRotationDegrees = note.MarkerRotationDegrees,
                ParentItemId = note.ParentItemId,
                AuthorUserId = note.AuthorUserId,
                AuthorEmail = note.AuthorEmail,
                AuthorDisplayName = note.AuthorDisplayName,
                AssigneeUserId = note.AssigneeUserId,
                AssigneeEmail = note.AssigneeEmail,
                AssigneeDisplayName = note.AssigneeDisplayName,
                CreatedUtc = note.CreatedUtc,
                IsResolved = note.IsResolved,
                ResolvedUtc = note.IsResolved ? note.ResolvedUtc : null,
                ResolvedByUserId = note.IsResolved
                    ? note.ResolvedByUserId
                    : null,
                ResolvedByEmail = note.IsResolved ? note.ResolvedByEmail : null,
                ResolvedByDisplayName = note.IsResolved
                    ? note.ResolvedByDisplayName
                    : null
            };

        private static void RestoreFeedbackNotes(BoardViewModel board,
            IEnumerable<BoardDocument.FeedbackNoteDto> source)
        {
            // Existing notes are cleared before restoring, so the board ends up holding only the
            // notes from source. The false argument is passed to both clear and add.
            board.ClearFeedbackNotes(false);
            var ids = new HashSet<Guid>();
            // A null source acts as an empty list, so the board is simply left with no notes.
            foreach (var dto in source ??
                                Array.Empty<BoardDocument.FeedbackNoteDto>())
            {
                if (dto == null)
                    continue;
                var restored = CreateRestoredFeedbackNote(dto);
                // The first note keeps its id and later duplicates get new ones. For ids A, A, B,
                // the second A is given a fresh Guid and B is kept.
                if (!ids.Add(restored.Id))
                {
                    // A damaged document may contain duplicate ids; renaming
                    // preserves every note without corrupting the map.
                    restored.Id = Guid.NewGuid();
                    ids.Add(restored.Id);
                }
                board.AddFeedbackNote(restored, false);
            }
            // Selection is cleared so no selection points at a note object that was just replaced.
            board.SelectFeedbackNote(null);
        }

        private static BoardFeedbackNoteViewModel CreateRestoredFeedbackNote(
            BoardDocument.FeedbackNoteDto dto, double offsetX = 0,
            double offsetY = 0, bool remapId = false)
        {
            // The resolved flag is read once and then controls every resolution field below, so an
            // unresolved note never keeps a resolver or resolved time.
            var isResolved = dto.IsResolved;
            // remapId, or an empty stored id, produces a new Guid. The offsets move the note, for
            // example X 10 with offsetX 25 gives 35. A zero colour becomes the fixed default, an
            // undefined marker style becomes Circle, and a scale of zero or less becomes 1.
            var note = new BoardFeedbackNoteViewModel
            {
                Id = remapId || dto.Id == Guid.Empty
                    ? Guid.NewGuid()
                    : dto.Id,
                X = dto.X + offsetX,
                Y = dto.Y + offsetY,
                Body = dto.Body ?? string.Empty,
                ColorArgb = dto.ColorArgb == 0
                    ? 0xFFFFC928u
                    : dto.ColorArgb,
                MarkerStyle = Enum.IsDefined(typeof(FeedbackNoteMarkerStyle),
                    dto.MarkerStyle)
                    ? (FeedbackNoteMarkerStyle)dto.MarkerStyle
                    : FeedbackNoteMarkerStyle.Circle,
                MarkerScale = dto.MarkerScale <= 0 ? 1 : dto.MarkerScale,
                MarkerRotationDegrees = dto.MarkerRotationDegrees,
                ParentItemId = dto.ParentItemId,
                AuthorUserId = dto.AuthorUserId ?? string.Empty,
                AuthorEmail = dto.AuthorEmail ?? string.Empty,
                AuthorDisplayName = dto.AuthorDisplayName ?? string.Empty,
                CreatedUtc = dto.CreatedUtc,
                IsResolved = isResolved,
                ResolvedUtc = isResolved ? dto.ResolvedUtc : null,
                ResolvedByUserId = isResolved
                    ? dto.ResolvedByUserId ?? string.Empty
                    : string.Empty,
                ResolvedByEmail = isResolved
                    ? dto.ResolvedByEmail ?? string.Empty
                    : string.Empty,
                ResolvedByDisplayName = isResolved
                    ? dto.ResolvedByDisplayName ?? string.Empty
                    : string.Empty
            };
            // The assignee goes through SetAssignee as one identity instead of three property
            // setters, with null parts replaced by empty strings.
            note.SetAssignee(new BoardNoteIdentity(
                dto.AssigneeUserId ?? string.Empty,
                dto.AssigneeEmail ?? string.Empty,
                dto.AssigneeDisplayName ?? string.Empty));
            return note;
        }

        private HistoryState EnsureHistoryState(BoardViewModel board)
        {
            // The lock makes creation happen once per board. The new state is stored before
            // ResetHistoryToCurrentState runs, so the reset finds it through
            // EnsureHistoryStateNoReset instead of creating a second one.
            lock (_historyLock)
            {
                if (_historyByBoard.TryGetValue(board, out var existing))
                    return existing;
                var created = new HistoryState(board, HistoryCaptureTick);
                _historyByBoard[board] = created;
                // A new history starts from the board as it is now, with empty stacks and that
                // state marked as saved.
                ResetHistoryToCurrentState(board, markSaved: true);
                return created;
            }
        }

        private void RemoveHistoryState(BoardViewModel board)
        {
            lock (_historyLock)
            {
                if (_historyByBoard.TryGetValue(board, out var state))
                {
                    // The state is disposed before it is removed, which releases its capture timer
                    // while the lock is still held.
                    state.Dispose();
                    _historyByBoard.Remove(board);
                }
            }
        }

        private AutosaveState EnsureAutosaveState(BoardViewModel board)
        {
            lock (_autosaveLock)
            {
                if (_autosaveByBoard.TryGetValue(
                        board,
                        out var existing))
                    return existing;
                // Autosave state gets a callback to AutosaveTick. Unlike history, nothing is
                // captured when the state is created.
                var created = new AutosaveState(
                    board,
                    AutosaveTick);
                _autosaveByBoard[board] = created;
                return created;
            }
        }

        private void RemoveAutosaveState(BoardViewModel board)
        {
            lock (_autosaveLock)
            {
                if (_autosaveByBoard.TryGetValue(
                        board,
                        out var state))
                {
                    // A failure while disposing is swallowed so the entry is still removed from
                    // the dictionary.
                    try
                    {
                        state.Dispose();
                    }
                    catch
                    {
                    }
                    _autosaveByBoard.Remove(board);
                }
            }
        }

        public void Undo()
        {
            // A brush stroke still being committed has to finish before history moves. If it
            // cannot, Undo cancels the latest pending stroke instead, which counts as the undo
            // action.
            if (!FlushPendingBoardBrushCommits(Board))
            {
                CancelLatestPendingBoardBrushCommit(Board);
                StatusText = "The pending Brush stroke could not be finished and was cancelled.";
                return;
            }
            // Collaborative undo takes priority. Local snapshot history runs only when
            // TryUndoCollaboration does not handle the request.
            if (TryUndoCollaboration())
                return;
            ApplyHistoryStep(isUndo: true);
        }

        public void Redo()
        {
            // Unlike Undo, Redo never cancels a pending stroke. It only reports that the stroke
            // must finish first.
            if (!FlushPendingBoardBrushCommits(Board))
            {
                StatusText = "The pending Brush stroke must finish before Redo.";
                return;
            }
            if (TryRedoCollaboration())
                return;
            ApplyHistoryStep(isUndo: false);
        }

        private void ApplyHistoryStep(bool isUndo)
        {
            string operation = isUndo ? "Undo" : "Redo";
            BoardViewModel board;
            HistoryState hs;
            HistorySnapshot current;
            try
            {
                board = Board;
                // Boards in an active collaboration session never use local snapshot history.
                if (IsBoardCollaborationActive(board))
                    return;
                hs = EnsureHistoryState(board);
                // Any pending debounced capture is committed first, so the latest edit becomes
                // Current and can itself be undone.
                FlushHistoryCapture(board, hs);

                // For Undo, snapshots are popped from Undo and Current is pushed onto Redo. Redo
                // does the reverse. Nothing happens without a Current or with an empty source
                // stack.
                var popFrom = isUndo ? hs.Undo : hs.Redo;
                var pushTo = isUndo ? hs.Redo : hs.Undo;
                if (hs.Current == null || popFrom.Count == 0)
                    return;

                // Suppress stays set while the target is applied, so the change notifications it
                // causes do not schedule a new capture. The finally block clears it even on
                // failure.
                hs.Suppress = true;
                try
                {
                    current = hs.Current;
                    // The limit belongs to the stack receiving Current: MaxRedo when undoing,
                    // MaxUndo when redoing.
                    int max = isUndo ? hs.MaxRedo : hs.MaxUndo;
                    // TryApply runs the apply delegate on the popped snapshot. A false result
                    // returns early and skips the command and inspector refresh.
                    if (!HistoryStackTransition.TryApply(
                            popFrom,
                            pushTo,
                            current,
                            max,
                            target => TryApplyHistorySnapshot(
                                board, hs, current, target,
                                operation)))
                        return;

                    RefreshBoardDependentCommands();
                    RaiseDetailsInspectorBindings();
                }
                finally
                {
                    hs.Suppress = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown in the status text instead of reaching the
                // command caller.
                AppLog.Error(
                    "History",
                    operation + " command failed.",
                    ex);
                StatusText = operation + " could not be completed.";
            }
        }

        private void ScheduleHistoryCapture()
        {
            ScheduleHistoryCapture(Board);
        }

        private void ScheduleHistoryCapture(BoardViewModel board)
        {
            try
            {
                var hs = EnsureHistoryState(board);
                // Changes made while history is being applied are not recorded.
                if (hs.Suppress)
                    return;

                // Limits are reread from preferences on each schedule, and negative settings are
                // clamped to zero. With both at zero, history is off and no capture is scheduled.
                hs.MaxUndo = Math.Max(
                    0,
                    UserPreferencesService.Current.UndoSteps);
                hs.MaxRedo = Math.Max(
                    0,
                    UserPreferencesService.Current.RedoSteps);
                if (hs.MaxUndo <= 0 && hs.MaxRedo <= 0)
                    return;

                // Each edit bumps Ticket, and the timer is rearmed at 250 with no repeat, so a
                // burst of edits produces one capture after the last one. A Ticket ahead of
                // CapturedTicket marks a capture as pending.
                Interlocked.Increment(ref hs.Ticket);
                hs.CaptureTimer.Change(
                    250,
                    Timeout.Infinite);
            }
            catch
            {
            }
        }

        private void FlushHistoryCapture(
            BoardViewModel board,
            HistoryState hs)
        {
            try
            {
                // The timer is stopped first so the debounced tick cannot also run this capture.
                // Errors from an already disposed timer are ignored.
                hs.CaptureTimer.Change(
                    Timeout.Infinite,
                    Timeout.Infinite);
            }
            catch
            {
            }

            // Equal tickets mean every scheduled change is already in a snapshot. For example,
            // Ticket 7 with CapturedTicket 6 still has one pending capture.
            if (Volatile.Read(ref hs.CapturedTicket) ==
                Volatile.Read(ref hs.Ticket))
                return;

            // The snapshot is built synchronously on the UI dispatcher, so the caller sees it
            // committed on return. With no Application or Dispatcher, nothing is captured.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    // Suppress is checked again inside the dispatcher call because it may have
                    // been set since the flush started.
                    if (hs.Suppress)
                        return;
                    CommitHistorySnapshot(board, hs);
                }
                catch
                {
                }
            });
        }

        internal void CommitBoardGestureHistory()
        {
            CommitBoardGestureHistory(Board);
        }

        /// <summary>
        /// Gesture end runs the same flush as Undo, committing any pending capture right away
        /// instead of waiting for the timer.
        /// </summary>
        internal void CommitBoardGestureHistory(BoardViewModel board)
        {
            FlushHistoryCapture(board, EnsureHistoryState(board));
        }

        internal void CommitCompletedPenStrokeHistory()
        {
            var board = Board;
            var hs = EnsureHistoryState(board);
            if (hs.Suppress || IsBoardCollaborationActive(board))
                return;
            hs.MaxUndo = Math.Max(
                0,
                UserPreferencesService.Current.UndoSteps);
            hs.MaxRedo = Math.Max(
                0,
                UserPreferencesService.Current.RedoSteps);
            if (hs.MaxUndo <= 0 && hs.MaxRedo <= 0)
                return;

            try
            {
                // The pen snapshot is committed right away, without the debounce. Its hash is
                // null.
                var snapshot = new HistorySnapshot(
                    BuildHistoryDocument(board),
                    null);
                // The timer is cancelled before the stacks change so a pending tick cannot record
                // the same state again.
                hs.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The old Current is kept only when undo is enabled. Trimming then drops the
                // oldest entries, and a new edit always empties Redo.
                if (hs.Current != null && hs.MaxUndo > 0)
                    hs.Undo.Add(hs.Current);
                TrimToMax(hs.Undo, hs.MaxUndo);
                hs.Current = snapshot;
                hs.Redo.Clear();
                // Matching the tickets marks every scheduled change as captured, so a later flush
                // does not record the stroke twice.
                Volatile.Write(ref hs.CapturedTicket, Volatile.Read(ref hs.Ticket));
                board.IsDirty = true;
            }
            catch (Exception ex)
            {
                AppLog.Warn(
                    "History",
                    "Could not capture the completed Pen stroke; scheduling a retry.",
                    ex);
                // On failure, the normal debounced capture retries from whatever the board holds
                // then.
                ScheduleHistoryCapture(board);
            }
        }

        private void CommitHistorySnapshot(
            BoardViewModel board,
            HistoryState hs)
        {
            if (IsBoardCollaborationActive(board))
                return;

            // While a raster edit or latency-sensitive gesture is active on the
            // current board, defer the capture so history serialization does not
            // compete with pointer input.
            if (ReferenceEquals(board, Board) &&
                (IsRasterImageEditMode || IsLatencySensitiveBoardGestureActive))
            {
                // Rearming the 250 timer without touching Ticket keeps the capture pending, so it
                // is retried when the tick fires again.
                hs.CaptureTimer.Change(250, Timeout.Infinite);
                return;
            }

            hs.MaxUndo = Math.Max(
                0,
                UserPreferencesService.Current.UndoSteps);
            hs.MaxRedo = Math.Max(
                0,
                UserPreferencesService.Current.RedoSteps);
            if (hs.MaxUndo <= 0 && hs.MaxRedo <= 0)
                return;

            // The full document is built and hashed, and CommitPreparedHistorySnapshot records it.
            var doc = BuildHistoryDocument(board);
            string hash = ComputeDocHash(doc);
            CommitPreparedHistorySnapshot(
                board,
                hs,
                new HistorySnapshot(doc, hash));
        }

        private void ResetHistoryToCurrentState(
            BoardViewModel board,
            bool markSaved)
        {
            // The NoReset variant is used because EnsureHistoryState calls this method. For an
            // unknown board, EnsureHistoryState would create the state and reset a second time.
            var hs = EnsureHistoryStateNoReset(
                board);
            try
            {
                var doc = BuildHistoryDocument(
                    board);
                string hash = ComputeDocHash(doc);
                // Current becomes the live board, both stacks are emptied, and pending captures
                // count as done, so the reset state cannot be undone.
                hs.Current = new HistorySnapshot(doc, hash);
                Volatile.Write(
                    ref hs.CapturedTicket,
                    Volatile.Read(ref hs.Ticket));
                hs.Undo.Clear();
                hs.Redo.Clear();
                if (markSaved)
                    hs.SavedHash = hash;
                // markSaved true always clears dirty. Otherwise the board is dirty only when a
                // saved hash exists and differs from this one.
                board.IsDirty = !markSaved &&
                    hs.SavedHash != null &&
                    hash != hs.SavedHash;
            }
            catch
            {
                // If the build fails, an empty document with a random hash is installed only when
                // no Current exists, so history operations still have a baseline.
                hs.Current ??= new HistorySnapshot(
                    new BoardDocument(),
                    Guid.NewGuid().ToString("N"));
            }
        }

        private HistoryState EnsureHistoryStateNoReset(
            BoardViewModel board)
        {
            lock (_historyLock)
            {
                if (_historyByBoard.TryGetValue(
                        board,
                        out var existing))
                    return existing;
                var created = new HistoryState(
                    board,
                    HistoryCaptureTick);
                _historyByBoard[board] = created;
                return created;
            }
        }

        private bool TryGetHistoryState(
            BoardViewModel board,
            out HistoryState state)
        {
            // Null values in the map are reported as missing, the same as a board with no entry.
            lock (_historyLock)
            {
                if (_historyByBoard.TryGetValue(
                        board,
                        out var existing) &&
                    existing != null)
                {
                    state = existing;
                    return true;
                }
            }
            state = null;
            return false;
        }

        private bool TryGetAutosaveState(
            BoardViewModel board,
            out AutosaveState state)
        {
            lock (_autosaveLock)
            {
                if (_autosaveByBoard.TryGetValue(
                        board,
                        out var existing) &&
                    existing != null)
                {
                    state = existing;
                    return true;
                }
            }
            state = null;
            return false;
        }

        private void MarkHistorySaved(BoardViewModel board)
        {
            try
            {
                var hs = EnsureHistoryState(
                    board);
                // Pending edits are flushed before the hash is recorded, so the saved marker
                // matches what was saved and not an older snapshot.
                FlushHistoryCapture(board, hs);
                if (hs.Current != null)
                    hs.SavedHash = hs.Current.Hash;
                board.IsDirty = false;
            }
            catch
            {
            }
        }

        public void ApplyHistoryLimitsFromPreferences()
        {
            try
            {
                // Negative preference values count as zero. Both stacks of every board are trimmed
                // to the new limits under the history lock.
                int undo = Math.Max(
                    0,
                    UserPreferencesService.Current.UndoSteps);
                int redo = Math.Max(
                    0,
                    UserPreferencesService.Current.RedoSteps);
                lock (_historyLock)
                {
                    foreach (var hs in _historyByBoard.Values)
                    {
                        hs.MaxUndo = undo;
                        hs.MaxRedo = redo;
                        TrimToMax(hs.Undo, undo);
                        TrimToMax(hs.Redo, redo);
                        // With both limits at zero, each board's capture timer is stopped so no
                        // pending capture runs.
                        if (undo <= 0 && redo <= 0)
                        {
                            try
                            {
                                hs.CaptureTimer.Change(
                                    Timeout.Infinite,
                                    Timeout.Infinite);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static void TrimToMax(List<HistorySnapshot> list, int max)
        {
            // Zero or less clears the list. Otherwise the oldest entries, at the front, are
            // removed. For example, five entries with a max of 3 keep the last three.
            if (max <= 0)
            {
                list.Clear();
                return;
            }
            while (list.Count > max)
                list.RemoveAt(0);
        }

        private static string ComputeDocHash(BoardDocument doc)
        {
            return HistoryTransformFastPath.ComputeDocumentHash(doc);
        }

        private bool TryApplyTransformOnlyHistorySnapshot(
            BoardViewModel board,
            HistorySnapshot current,
            HistorySnapshot target)
        {
            // The fast path needs the same item count in both snapshots. Any difference falls back
            // to the caller's full restore.
            if (current.Doc.Items.Count != target.Doc.Items.Count)
                return false;

            // HistoryTransformFastPath compares transform-invariant hashes to decide whether only
            // transforms changed. On false, the board is left for the caller.
            if (!HistoryTransformFastPath.TryApply(
                    board,
                    current.Doc,
                    current.TransformInvariantHash,
                    target.Doc,
                    target.TransformInvariantHash))
                return false;

            var hs = EnsureHistoryState(board);
            hs.Current = target;
            Volatile.Write(
                ref hs.CapturedTicket,
                Volatile.Read(ref hs.Ticket));
            // Dirty is an ordinal comparison with the saved hash, and it stays false when the
            // board was never marked saved.
            board.IsDirty = hs.SavedHash != null &&
                !string.Equals(
                    target.Hash,
                    hs.SavedHash,
                    StringComparison.Ordinal);
            // The immediate performance refresh runs after Current and dirty are updated.
            RefreshPerformanceState(immediate: true);
            return true;
        }

        private BoardDocument BuildHistoryDocument(
            BoardViewModel board)
        {
            // The document is built as though it were saved at a fixed file name in the current
            // directory. The stored FilePath is then cleared so snapshots carry no location.
            string tempPath = Path.Combine(
                Environment.CurrentDirectory,
                "board.history.json");
            var doc = BuildDocumentForPath(
                board,
                tempPath,
                true,
                null,
                null,
                null,
                true,
                true,
                false,
                false);
            doc.FilePath = string.Empty;
            // One case-insensitive asset map is shared by media and watermark stabilisation, so an
            // asset id used by both is added to PackedAssets once.
            var packedAssetsById = new Dictionary<string, PackedAssetRecord>(
                StringComparer.OrdinalIgnoreCase);
            StabilizeHistoryMediaReferences(
                board,
                doc,
                packedAssetsById);
            StabilizeHistoryWatermarkReference(board, doc, packedAssetsById);
            return doc;
        }


        private void StabilizeHistoryWatermarkReference(
            BoardViewModel board,
            BoardDocument doc,
            IDictionary<string, PackedAssetRecord> packedAssetsById)
        {
            // Nothing happens when the document has no security section, or when neither a runtime
            // source path nor a packed asset id exists.
            var dto = doc.Security;
            if (dto == null)
                return;
            string sourcePath = board.Security.WatermarkRuntimeSourcePath;
            string assetId = dto.WatermarkPackedAssetId;
            if (string.IsNullOrWhiteSpace(sourcePath) &&
                string.IsNullOrWhiteSpace(assetId))
                return;

            try
            {
                var asset = _packedImageImportService
                    .BuildStandaloneImageAssetRecord(
                        sourcePath,
                        assetId,
                        dto.WatermarkOriginalFileName);
                // A null asset leaves the DTO's existing watermark fields as they are.
                if (asset == null)
                    return;
                AddPackedAssetIfMissing(
                    doc.PackedAssets,
                    packedAssetsById,
                    asset,
                    "watermark logo");
                // The DTO is pointed at the asset's own id and name, which may differ from the
                // values it held before.
                dto.WatermarkPackedAssetId = asset.PackedAssetId;
                dto.WatermarkOriginalFileName = asset.OriginalName;
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning. The snapshot keeps its previous watermark
                // fields and the history build goes on.
                AppLog.Warn(
                    "BoardSecurity",
                    "Could not capture the watermark logo for board history.",
                    ex);
            }
        }

        private void StabilizeHistoryMediaReferences(
            BoardViewModel board,
            BoardDocument doc,
            IDictionary<string, PackedAssetRecord> packedAssetsById,
            IEnumerable<ImageItemViewModel> itemSubset = null,
            IReadOnlyDictionary<Guid, BoardDocument.BoardItemDto>
                dtoSubsetById = null)
        {
            if (board == null ||
                doc == null ||
                doc.Items == null ||
                doc.Items.Count == 0)
                return;

            // When a DTO subset is not supplied, the map is built from the document. Null DTOs are
            // skipped, and for duplicate ids the first DTO wins.
            var dtosById = dtoSubsetById ??
                doc.Items
                   .Where(dto => dto != null)
                   .GroupBy(dto => dto.Id)
                   .ToDictionary(
                       group => group.Key,
                       group => group.First());

            // Items with no matching DTO are skipped. Video is handled only for direct local
            // files, and other kinds are left unchanged.
            var boardImages = itemSubset ?? board.Items;
            foreach (var item in boardImages)
            {
                if (item == null ||
                    !dtosById.TryGetValue(item.Id, out var dto))
                    continue;
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
                {
                    StabilizeHistoryImageReference(
                        board,
                        item,
                        dto,
                        doc,
                        packedAssetsById);
                }
                else if (item.Kind ==
                         ImageItemViewModel.BoardObjectKind.Video &&
                         item.VideoProvider ==
                         VideoProviderKind.DirectVideo &&
                         item.VideoSourceKind ==
                         VideoSourceKind.LocalFile)
                {
                    StabilizeHistoryVideoReference(
                        item,
                        dto,
                        doc,
                        packedAssetsById);
                }
                else if (item.Kind ==
                         ImageItemViewModel.BoardObjectKind.Model)
                {
                    StabilizeHistoryModelReference(
                        item,
                        dto,
                        doc,
                        packedAssetsById);
                }
                else if (item.Kind ==
                         ImageItemViewModel.BoardObjectKind.Audio)
                {
                    StabilizeHistoryAudioReference(
                        item,
                        dto,
                        doc,
                        packedAssetsById);
                }
            }
        }

        private void StabilizeHistoryImageReference(
            BoardViewModel board,
            ImageItemViewModel item,
            BoardDocument.BoardItemDto dto,
            BoardDocument doc,
            IDictionary<string, PackedAssetRecord> packedAssetsById)
        {
            // Raster references are tried first, then linked-folder references. Each returns true
            // once it has fully handled the DTO.
            if (TryStabilizeHistoryRasterReference(
                    board,
                    item,
                    dto,
                    doc,
                    packedAssetsById))
                return;

            if (TryStabilizeHistoryLinkedFolderReference(
                    board,
                    item,
                    dto,
                    doc,
                    packedAssetsById))
                return;

            string preferredSource = item.GetPreferredImageSource();
            bool hasPackageVirtualSource =
                InRefPackageMediaSource.IsPackageMediaSource(preferredSource) ||
                InRefPackageMediaSource.IsPackageMediaSource(item.Path);
            // Package-hosted sources keep the virtual path, preferring the preferred image source
            // over item.Path.
            if (hasPackageVirtualSource)
            {
                // The asset already lives in the active package. Keep a
                // lightweight virtual path reference in the undo snapshot instead
                // of cloning another asset entry on every edit.
                dto.PackedMedia = null;
                dto.Path = !string.IsNullOrWhiteSpace(preferredSource)
                    ? preferredSource
                    : item.Path;
                return;
            }

            // Media that is not packed is stored by path only.
            if (!item.HasPackedMedia)
            {
                dto.Path = string.IsNullOrWhiteSpace(preferredSource)
                    ? item.Path
                    : preferredSource;
                dto.PackedMedia = null;
                return;
            }

            try
            {
                var records = _packedImageImportService.BuildAssetRecords(
                    item,
                    board.Settings.PreviewDecodeWidth);
                // Packed media is embedded only if the built records include the item's asset id
                // with non-empty transient bytes. The preview id is stored as null when blank.
                if (HasUsableTransientAsset(records, item.PackedAssetId))
                {
                    AddPackedAssetsIfMissing(
                        doc.PackedAssets,
                        packedAssetsById,
                        records,
                        "history image media");
                    dto.PackedMedia = new PackedBoardMediaRef
                    {
                        PackedAssetId = item.PackedAssetId,
                        PreviewAssetId =
                            string.IsNullOrWhiteSpace(item.PackedPreviewAssetId)
                                ? null
                                : item.PackedPreviewAssetId
                    };
                    dto.Path = string.Empty;
                    return;
                }
            }
            catch
            {
            }

            // When asset building throws or finds no usable bytes, the snapshot falls back to a
            // plain path reference.
            dto.PackedMedia = null;
            dto.Path = !string.IsNullOrWhiteSpace(preferredSource)
                ? preferredSource
                : item.Path;
        }

        private static bool HasUsableTransientAsset(
            IReadOnlyList<PackedAssetRecord> records,
            string packedAssetId)
        {
            if (records == null ||
                records.Count == 0 ||
                string.IsNullOrWhiteSpace(packedAssetId))
                return false;
            // The id match ignores case, matching the case-insensitive asset map used during
            // stabilisation.
            return records.Any(record =>
                record != null &&
                string.Equals(
                    record.PackedAssetId,
                    packedAssetId,
                    StringComparison.OrdinalIgnoreCase) &&
                record.TransientEncodedBytes != null &&
                record.TransientEncodedBytes.Length > 0);
        }

        internal bool ApplyHistoryDocument(
            InRef.Models.BoardDocument doc,
            string preserveFilePath,
            string sourcePackagePath = null,
            bool preserveActiveSecurityBoundary = false,
            InRef.Models.BoardDocument rollbackDocument = null)
        {
            BoardDocument rollback;
            try
            {
                // A rollback is taken before anything changes. If it cannot be built, the method
                // returns false without touching the board.
                rollback = rollbackDocument ?? BuildHistoryDocument(Board);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "History",
                    "Could not capture a rollback snapshot before restoring history.",
                    ex);
                return false;
            }

            if (TryApplyHistoryDocumentCore(
                    doc,
                    preserveFilePath,
                    sourcePackagePath,
                    preserveActiveSecurityBoundary))
                return true;

            // When the requested document is the rollback itself, a second attempt would repeat
            // the failure, so the method returns false.
            if (ReferenceEquals(doc, rollback))
                return false;

            // The rollback is applied with its own FilePath as the package path. If it also fails,
            // only an error is logged, and false is returned either way.
            if (!TryApplyHistoryDocumentCore(
                    rollback,
                    preserveFilePath,
                    rollback.FilePath,
                    preserveActiveSecurityBoundary))
                AppLog.Error(
                    "History",
                    "History restore and rollback both failed; the board may be incomplete.",
                    null);
            return false;
        }

    }
}
