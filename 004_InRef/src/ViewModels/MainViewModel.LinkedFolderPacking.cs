/*
 * Turns a board's linked-folder groups into packed images, links new folders to the board as live
 * groups, and runs folder refreshes one at a time. Both ApplyLinkedFolderPack and
 * LinkFoldersToBoardAsync follow the same pattern. They check the board first, record the state
 * they will change, stop and suppress history, and change items inside a bulk load. They then
 * commit a single history snapshot; on failure or cancellation they restore the recorded state
 * instead. Materialized staging files from a pack are kept in _linkedFolderPackStagePaths, guarded
 * by _linkedFolderPackStageGate, until ReleaseLinkedFolderPackStages releases them or a failed
 * pack deletes them. Refreshes pass through _linkedFolderRefreshGate.
 */
using InRef.Foundation;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Models.Assets;
using InRef.Services.Package;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// The captures map must hold one snapshot, keyed by item Id, for every linked-folder item on
    /// the board. Every return path other than success releases the captured staging files, so a
    /// rejected pack leaves none behind.
    /// </summary>
    private LinkedFolderOperationResult ApplyLinkedFolderPack(
        BoardViewModel board,
        IReadOnlyDictionary<Guid, InRefPackedImageSnapshot> captures,
        CancellationToken cancellationToken)
    {
        var groups = GetLinkedFolderGroups(board).ToList();
        if (groups.Count == 0)
        {
            // No groups remain, but the caller has already captured files, so they are released
            // before reporting an empty success.
            DeleteCapturedLinkedFolderStages(captures.Values);
            return LinkedFolderOperationResult.Completed("There are no linked folders to pack.", 0, 0, 0);
        }
        var linked = board.Items.Where(item => item.IsLinkedFolderItem).ToArray();
        // Membership is checked against the captures again because items may have been added to a
        // folder after the captures were taken; an uncaptured item would have no packed data.
        if (linked.Any(item => !captures.ContainsKey(item.Id)))
        {
            DeleteCapturedLinkedFolderStages(captures.Values);
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardBusy,
                "The linked-folder membership changed before packing could be committed. Every link was left intact.",
                groups.Count);
        }
        var history = EnsureHistoryState(board);
        // Pending history capture is flushed before the Suppress check and before the history
        // values below are recorded.
        FlushHistoryCapture(board, history);
        if (history.Suppress)
        {
            DeleteCapturedLinkedFolderStages(captures.Values);
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardBusy,
                "The board is restoring history and cannot pack linked folders yet.",
                groups.Count);
        }
        // Records every item field the loop below overwrites, including both byte buffers and the
        // old preview path, so RestoreLinkedFolderPackState can rebuild each item exactly and the
        // old previews can be released after success.
        var itemSnapshots = linked.Select(item => new LinkedFolderPackItemSnapshot
        {
            Item = item,
            PackedAssetId = item.PackedAssetId,
            PackedPreviewAssetId = item.PackedPreviewAssetId,
            PackedOriginalName = item.PackedOriginalName,
            PackedMimeType = item.PackedMimeType,
            PackedExtension = item.PackedExtension,
            PackedContentHash = item.PackedContentHash,
            PackedSourcePathHint = item.PackedSourcePathHint,
            PackedPackagePath = item.PackedPackagePath,
            PackedPreviewMaterializedPath = item.PackedPreviewMaterializedPath,
            PackedOriginalBytes = item.GetPackedOriginalBytes(),
            PackedPreviewBytes = item.GetPackedPreviewBytes(),
            LinkedFolderGroupId = item.LinkedFolderGroupId,
            LinkedFolderRelativePath = item.LinkedFolderRelativePath,
            Path = item.Path,
            SourceStamp = item.SourceStamp,
            PixelWidth = item.PixelWidth,
            PixelHeight = item.PixelHeight,
            UseTiles = item.UseTiles,
            IsMissing = item.IsMissing,
            IsUnsupported = item.IsUnsupported,
            UnsupportedReason = item.UnsupportedReason
        }).ToArray();
        // Only the three group fields cleared in the second loop are recorded.
        var groupSnapshots = groups.Select(group => new LinkedFolderPackGroupSnapshot
        {
            Group = group,
            LinkedFolderPath = group.LinkedFolderPath,
            IncludeSubdirectories = group.LinkedFolderIncludeSubdirectories,
            OutlinerTagText = group.OutlinerTagText
        }).ToArray();
        // suppressedBefore is put back in finally on every path; the remaining values are restored
        // only when packing fails or is cancelled.
        var suppressedBefore = history.Suppress;
        var currentBefore = history.Current;
        var undoBefore = history.Undo.ToArray();
        var redoBefore = history.Redo.ToArray();
        var savedBefore = history.SavedHash;
        var dirtyBefore = board.IsDirty;
        try
        {
            // The capture timer is stopped so no timed capture runs while items are half
            // converted; any error from Change is ignored.
            try { history.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            history.Suppress = true;
            using (board.BeginBulkLoad())
            {
                foreach (var item in linked)
                {
                    // Cancellation is checked per item, so a cancel can leave earlier items
                    // converted; the catch block restores them from itemSnapshots.
                    cancellationToken.ThrowIfCancellationRequested();
                    var capture = captures[item.Id];
                    var original = capture.OriginalAsset;
                    // The item now points at the captured materialized file: the package path is
                    // cleared, original bytes are dropped, preview bytes come from the capture,
                    // and no preview materialized path is kept.
                    item.PackedPackagePath = string.Empty;
                    item.ConfigurePackedImage(original.PackedAssetId,
                        original.PreviewAssetId,
                        original.OriginalName,
                        original.MimeType,
                        original.Extension,
                        original.ContentHash,
                        original.SourcePathHint,
                        previewMaterializedPath: null);
                    item.SetPackedOriginalBytes(null);
                    item.SetPackedPreviewBytes(capture.PreviewBytes);
                    // Tiling is recomputed from the capture: for 8000×3000 with a
                    // HugeImageThreshold of 6000, the larger side 8000 exceeds it, so tiles are
                    // used; an unsupported capture never tiles.
                    item.UpdateSource(capture.MaterializedPath,
                        FileStamp.FromPath(capture.MaterializedPath),
                        capture.PixelWidth,
                        capture.PixelHeight,
                        !capture.IsUnsupported && Math.Max(capture.PixelWidth, capture.PixelHeight) > board.Settings.HugeImageThreshold,
                        missing: false,
                        unsupported: capture.IsUnsupported,
                        unsupportedReason: capture.UnsupportedReason);
                    // Clearing the group id and relative path detaches the item from its folder
                    // group, so it is no longer treated as linked.
                    item.LinkedFolderGroupId = null;
                    item.LinkedFolderRelativePath = string.Empty;
                }
                // Remove the local-only marker from every group in this constructed .inref.
                foreach (var group in groups)
                {
                    // IncludeSubdirectories goes back to true, and only a tag equal to "LINKED" in
                    // any case is cleared, so a user's own tag text survives.
                    group.LinkedFolderPath = string.Empty;
                    group.LinkedFolderIncludeSubdirectories = true;
                    if (string.Equals(group.OutlinerTagText, "LINKED", StringComparison.OrdinalIgnoreCase))
                        group.OutlinerTagText = string.Empty;
                }
            }
            // The snapshot is committed after the bulk-load scope has been disposed, so the whole
            // pack is recorded as one history step.
            CommitHistorySnapshot(board, history);
            // Staging files are registered only after success so they stay available until
            // ReleaseLinkedFolderPackStages; failure paths delete them instead.
            RegisterLinkedFolderPackStages(captures.Values);
            foreach (var snapshot in itemSnapshots)
                _packedImageImportService.ReleaseLinkedFolderPreview(snapshot.PackedPreviewMaterializedPath);
            RefreshLinkedFolderWatchers();
            RefreshBoardDependentCommands();
            // The plural is chosen by count: 1 gives "image", 3 gives "images".
            var message = $"Prepared {linked.Length:N0} linked image{(linked.Length == 1 ? string.Empty : "s")} for portable packing. Save the board to embed them.";
            StatusText = message;
            return LinkedFolderOperationResult.Completed(message, 0, 0, 0, linked.Length);
        }
        catch (OperationCanceledException)
        {
            // Cancellation rolls back items, groups, staging files, the dirty flag and history,
            // then rethrows to the caller.
            RestoreLinkedFolderPackState(itemSnapshots, groupSnapshots);
            DeleteCapturedLinkedFolderStages(captures.Values);
            board.IsDirty = dirtyBefore;
            RestoreAssetPackHistory(history, currentBefore, undoBefore, redoBefore, savedBefore);
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RestoreLinkedFolderPackState(itemSnapshots, groupSnapshots);
            DeleteCapturedLinkedFolderStages(captures.Values);
            board.IsDirty = dirtyBefore;
            RestoreAssetPackHistory(history, currentBefore, undoBefore, redoBefore, savedBefore);
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.OperationFailed,
                "The linked folders could not be prepared for packing: " + ex.Message,
                GetLinkedFolderGroups(board).Count);
        }
        finally
        {
            history.Suppress = suppressedBefore;
        }
    }

    /// <summary>
    /// Puts each item and group back from its snapshot. UpdateSource receives the saved UseTiles
    /// value rather than recomputing it, so the tiling state returns exactly as it was.
    /// </summary>
    private static void RestoreLinkedFolderPackState(
        IEnumerable<LinkedFolderPackItemSnapshot> items,
        IEnumerable<LinkedFolderPackGroupSnapshot> groups)
    {
        foreach (var snapshot in items)
        {
            var item = snapshot.Item;
            item.ConfigurePackedImage(
                snapshot.PackedAssetId,
                snapshot.PackedPreviewAssetId,
                snapshot.PackedOriginalName,
                snapshot.PackedMimeType,
                snapshot.PackedExtension,
                snapshot.PackedContentHash,
                snapshot.PackedSourcePathHint,
                snapshot.PackedPreviewMaterializedPath);
            item.PackedPackagePath = snapshot.PackedPackagePath;
            item.SetPackedOriginalBytes(snapshot.PackedOriginalBytes);
            item.SetPackedPreviewBytes(snapshot.PackedPreviewBytes);
            item.LinkedFolderGroupId = snapshot.LinkedFolderGroupId;
            item.LinkedFolderRelativePath = snapshot.LinkedFolderRelativePath;
            item.UpdateSource(
                snapshot.Path,
                snapshot.SourceStamp,
                snapshot.PixelWidth,
                snapshot.PixelHeight,
                snapshot.UseTiles,
                snapshot.IsMissing,
                snapshot.IsUnsupported,
                snapshot.UnsupportedReason);
        }
        foreach (var group in groups)
        {
            group.Group.LinkedFolderPath = group.LinkedFolderPath;
            group.Group.LinkedFolderIncludeSubdirectories = group.IncludeSubdirectories;
            group.Group.OutlinerTagText = group.OutlinerTagText;
        }
    }

    /// <summary>
    /// Adds each non-blank materialized path to the shared staging set under the gate, because
    /// release and delete may touch the set from other calls.
    /// </summary>
    private void RegisterLinkedFolderPackStages(IEnumerable<InRefPackedImageSnapshot> captures)
    {
        lock (_linkedFolderPackStageGate)
        {
            foreach (var path in captures.Select(capture => capture.MaterializedPath))
            {
                if (!string.IsNullOrWhiteSpace(path))
                    _linkedFolderPackStagePaths.Add(path);
            }
        }
    }

    /// <summary>
    /// Copies and clears the set while holding the gate, then releases each file outside the lock
    /// so service calls do not block other users of the gate.
    /// </summary>
    internal void ReleaseLinkedFolderPackStages()
    {
        string[] paths;
        lock (_linkedFolderPackStageGate)
        {
            paths = _linkedFolderPackStagePaths.ToArray();
            _linkedFolderPackStagePaths.Clear();
        }
        foreach (var path in paths)
            _packedImageImportService.ReleaseLinkedFolderPackSnapshot(path);
    }

    private void DeleteCapturedLinkedFolderStages(IEnumerable<InRefPackedImageSnapshot> captures)
    {
        // Paths are de-duplicated case-insensitively so a file shared by several captures is
        // released once. Removing a path from the shared set also stops a later
        // ReleaseLinkedFolderPackStages from releasing it again.
        foreach (var path in captures.Select(capture => capture.MaterializedPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            lock (_linkedFolderPackStageGate)
                _linkedFolderPackStagePaths.Remove(path);
            // A blank path is still removed from the set, but it is never passed to the service.
            if (!string.IsNullOrWhiteSpace(path))
                _packedImageImportService.ReleaseLinkedFolderPackSnapshot(path);
        }
    }

    /// <summary>
    /// True when any board item is a linked-folder group; linked images alone do not count.
    /// </summary>
    public bool HasLinkedFolders => Board.Items.Any(item => item.IsLinkedFolderGroup);

    /// <summary>
    /// Links each requested folder as a live group at the anchor. Each await is followed by a check
    /// that Board is still the same board, and nothing on the board changes until scanning and
    /// capture have finished.
    /// </summary>
    public async Task<LinkedFolderOperationResult> LinkFoldersToBoardAsync(
        LinkedFolderRequest request,
        Point anchor,
        CancellationToken cancellationToken = default)
    {
        // Requests with a null value or a schema version other than LinkedFolderSchemaVersion are
        // rejected before any work is done.
        if (request == null || request.SchemaVersion != LinkedFolderSchemaVersion)
            return LinkedFolderOperationResult.Rejected(LinkedFolderFailureKind.InvalidRequest, "The linked-folder request is invalid or uses an unsupported version.");

        var normalizedRoots = NormalizeRequestedRoots(request.FolderPaths);
        if (normalizedRoots.Count == 0)
            return LinkedFolderOperationResult.Rejected(LinkedFolderFailureKind.InvalidRequest, "Choose at least one folder to link.");

        var board = Board;
        // Existing roots are normalized the same way as the request and compared
        // case-insensitively, so a folder already linked under different casing is skipped.
        var existingRoots = GetLinkedFolderGroups(board)
            .Select(group => NormalizePathForComparison(group.LinkedFolderPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rootsToAdd = normalizedRoots.Where(root => !existingRoots.Contains(root)).ToArray();
        // When every root is already linked, watchers are refreshed and a reconcile is scheduled
        // instead. The reconcile is filtered to a root only when exactly one folder was requested;
        // otherwise null covers all roots.
        if (rootsToAdd.Length == 0)
        {
            RefreshLinkedFolderWatchers();
            ScheduleAuthoritativeLinkedFolderReconcile(
                normalizedRoots.Count == 1 ? normalizedRoots[0] : null,
                mergeIntoCurrentHistory: false);
            return LinkedFolderOperationResult.Completed(
                normalizedRoots.Count == 1 ? "That folder is already linked to the current board." : "Those folders are already linked to the current board.",
                GetLinkedFolderGroups(board).Count);
        }

        // Scanning runs on the thread pool, and ConfigureAwait(true) resumes on the captured
        // context for the board checks that follow.
        var scans = await Task.Run(() => rootsToAdd
            .Select(root => ScanLinkedFolder(root, request.IncludeSubdirectories, cancellationToken))
            .ToArray(), cancellationToken).ConfigureAwait(true);
        if (!ReferenceEquals(board, Board))
            return LinkedFolderOperationResult.Rejected(LinkedFolderFailureKind.BoardBusy, "The active board changed while the folders were being scanned. Nothing was linked.", GetLinkedFolderGroups(Board).Count);

        // One scan that cannot be trusted rejects the whole request. The scan's own error is used,
        // or a generic message naming its root.
        var scanFailure = scans.FirstOrDefault(scan => !scan.IsAuthoritative);
        if (scanFailure != null)
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.MissingFolder,
                string.IsNullOrWhiteSpace(scanFailure.Error) ? "The folder is unavailable: " + scanFailure.RootPath : scanFailure.Error!,
                GetLinkedFolderGroups(Board).Count);
        }

        // Each folder needs one group item plus one item per file: folders of 10 and 4 images need
        // 11 + 5 = 16.
        var requiredItemCount = scans.Sum(scan => scan.Files.Count + 1);
        // This early limit check avoids the costly image capture; the limit is checked again below
        // by EnsureCanCreateBoardItems, which may supply a provisional board.
        if (!CanStartBoardItemCreation(requiredItemCount))
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardItemLimit,
                $"The {CurrentEditionName} board item limit cannot fit {requiredItemCount:N0} linked-folder objects. Nothing was added.",
                GetLinkedFolderGroups(Board).Count);
        }

        // All files from every scan are captured in one pass at the board's PreviewDecodeWidth,
        // off the calling thread.
        var captures = await Task.Run(() => CaptureLinkedFolderImages(
            scans.SelectMany(scan => scan.Files),
            board.Settings.PreviewDecodeWidth,
            cancellationToken), cancellationToken).ConfigureAwait(true);
        if (!ReferenceEquals(board, Board))
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardBusy,
                "The active board changed while linked images were being prepared. Nothing was linked.",
                GetLinkedFolderGroups(Board).Count);
        }
        if (!EnsureCanCreateBoardItems(requiredItemCount, "link folders", out var provisionalBoard))
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardItemLimit,
                $"The {CurrentEditionName} board item limit cannot fit {requiredItemCount:N0} linked-folder objects. Nothing was added.",
                GetLinkedFolderGroups(Board).Count);
        }
        // The provisional board's title before any change is passed to
        // ClosePristineProvisionalBoard on each failure path.
        var provisionalTitleBeforeMutation = provisionalBoard?.Title;
        // board is re-read from Board after EnsureCanCreateBoardItems, and every later step uses
        // that value.
        board = Board;
        var history = EnsureHistoryState(board);
        FlushHistoryCapture(board, history);
        if (history.Suppress)
        {
            ClosePristineProvisionalBoard(provisionalBoard, provisionalTitleBeforeMutation);
            return LinkedFolderOperationResult.Rejected(LinkedFolderFailureKind.BoardBusy, "The board is restoring history and cannot link a folder yet.", GetLinkedFolderGroups(board).Count);
        }

        // These before-values let RollBackAssetPackAppend remove every new item and restore the
        // selection, link selection and dirty flag.
        var itemIdsBefore = board.Items.Select(item => item.Id).ToHashSet();
        var selectedBefore = board.SelectedItems.Select(item => item.Id).ToArray();
        var primaryBefore = board.SelectedItem?.Id;
        var selectedLinkBefore = board.SelectedLink?.Id;
        var dirtyBefore = board.IsDirty;
        var suppressedBefore = history.Suppress;
        var currentBefore = history.Current;
        var undoBefore = history.Undo.ToArray();
        var redoBefore = history.Redo.ToArray();
        var savedBefore = history.SavedHash;
        var created = new List<ImageItemViewModel>();
        // Starts empty, so a failure before the grant passes an empty list to
        // RevokeExplicitExternalRoots.
        IReadOnlyList<string> grantedRoots = Array.Empty<string>();
        try
        {
            try { history.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            history.Suppress = true;

            // Access is granted for all normalized roots, including ones that were already linked.
            grantedRoots = GrantExplicitExternalRoots(board, normalizedRoots);
            using (board.BeginBulkLoad())
            {
                for (var scanIndex = 0; scanIndex < scans.Length; scanIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each folder's group is placed at an anchor offset by its index, so several
                    // folders linked at once get separate positions.
                    var offsetAnchor = GetLinkedFolderBatchAnchor(anchor, scanIndex);
                    created.Add(CreateLinkedFolderGroup(
                        board,
                        scans[scanIndex],
                        request.IncludeSubdirectories,
                        offsetAnchor,
                        captures));
                }
            }
            // Only the new groups end up selected, and the first one becomes the primary
            // selection.
            board.ClearSelection();
            foreach (var item in created) item.IsSelected = true;
            board.UpdateSelection();
            board.SetPrimarySelection(created.FirstOrDefault());
            // All the new groups are committed as one history snapshot after the bulk load ends.
            CommitHistorySnapshot(board, history);
            RefreshLinkedFolderWatchers();
            RefreshBoardDependentCommands();
            var totalImages = scans.Sum(scan => scan.Files.Count);
            // One folder is named in the message with a pluralized image count; several folders
            // give a combined total.
            var message = created.Count == 1
                ? $"Linked {created[0].Name} as a live group with {totalImages:N0} image{(totalImages == 1 ? string.Empty : "s")}."
                : $"Linked {created.Count:N0} folders as live groups with {totalImages:N0} images.";
            StatusText = message;
            return LinkedFolderOperationResult.Completed(message, GetLinkedFolderGroups(board).Count, requiredItemCount);
        }
        catch (OperationCanceledException)
        {
            // Rollback runs in reverse order of the changes: revoke access, remove appended items,
            // restore history, then close the provisional board. The cancellation is then
            // rethrown.
            RevokeExplicitExternalRoots(board, grantedRoots);
            RollBackAssetPackAppend(board, itemIdsBefore, selectedBefore, primaryBefore, selectedLinkBefore, dirtyBefore);
            RestoreAssetPackHistory(history, currentBefore, undoBefore, redoBefore, savedBefore);
            ClosePristineProvisionalBoard(provisionalBoard, provisionalTitleBeforeMutation);
            throw;
        }
        catch (Exception ex)
        {
            // The same rollback is done for any other exception, which is reported as
            // OperationFailed instead of being rethrown.
            RevokeExplicitExternalRoots(board, grantedRoots);
            RollBackAssetPackAppend(board, itemIdsBefore, selectedBefore, primaryBefore, selectedLinkBefore, dirtyBefore);
            RestoreAssetPackHistory(history, currentBefore, undoBefore, redoBefore, savedBefore);
            ClosePristineProvisionalBoard(provisionalBoard, provisionalTitleBeforeMutation);
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.OperationFailed,
                "The folders could not be linked and all board changes were rolled back: " + ex.Message,
                GetLinkedFolderGroups(board).Count);
        }
        finally
        {
            // Suppress returns to its earlier value on every path, including success.
            history.Suppress = suppressedBefore;
        }
    }

    /// <summary>
    /// The public refresh covers every linked root and records its changes as a new history entry
    /// rather than merging them into the current one.
    /// </summary>
    public async Task<LinkedFolderOperationResult> RefreshLinkedFoldersAsync(CancellationToken cancellationToken = default)
    {
        return await RefreshLinkedFoldersAsync(rootFilter: null, cancellationToken, mergeIntoCurrentHistory: false).ConfigureAwait(true);
    }

    private async Task<LinkedFolderOperationResult> RefreshLinkedFoldersAsync(
        string? rootFilter,
        CancellationToken cancellationToken,
        bool mergeIntoCurrentHistory = false)
    {
        // Waiting on the semaphore honors the token, so a cancel while queued throws before the
        // gate is held. Release runs only once the gate has been acquired, which keeps refreshes
        // strictly one at a time.
        await _linkedFolderRefreshGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            return await RefreshLinkedFoldersCoreAsync(rootFilter, cancellationToken, mergeIntoCurrentHistory).ConfigureAwait(true);
        }
        finally
        {
            _linkedFolderRefreshGate.Release();
        }
    }
}
