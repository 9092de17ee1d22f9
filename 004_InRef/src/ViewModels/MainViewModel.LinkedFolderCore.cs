/*
 * Keeps board groups that mirror folders on disk in step with those folders. A refresh scans each
 * permitted linked folder on a worker thread and checks that the same board is still active. It
 * rejects the whole run if the projected item count would pass the edition limit, then captures
 * images off the UI thread. Finally it reconciles each group's image members by relative path or
 * by file stamp and lays them out in a grid. Watcher callbacks and the activation methods all
 * funnel into a refresh, and merges compare the board's HistoryState Current, Ticket and Suppress,
 * sampled before any await, with their values afterwards.
 */
#nullable enable

using System.IO;
using System.Windows;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// A null or blank rootFilter refreshes every allowed linked group; otherwise only groups whose
    /// path equals the filter after normalization. Awaits resume on the captured context, so all
    /// board edits happen there. A Rejected result means the board was not touched.
    /// </summary>
    private async Task<LinkedFolderOperationResult> RefreshLinkedFoldersCoreAsync(
        string? rootFilter,
        CancellationToken cancellationToken,
        bool mergeIntoCurrentHistory = false)
    {
        // The board is captured once, and every await is followed by a reference check against
        // Board, so a board switched mid-scan is never edited.
        var targetBoard = Board;
        // When merging, history Current and Ticket are sampled now; only if both are unchanged
        // after the awaits does this refresh take over the history snapshot.
        HistoryState? mergeHistory = mergeIntoCurrentHistory ? EnsureHistoryState(targetBoard) : null;
        var mergeHistoryCurrent = mergeHistory?.Current;
        int mergeHistoryTicket = mergeHistory?.Ticket ?? 0;
        // ToArray snapshots the filtered groups so later board changes do not alter this
        // enumeration.
        var groups = GetLinkedFolderGroups(targetBoard)
            .Where(group => IsLinkedFolderRootAllowed(targetBoard, group.LinkedFolderPath))
            .Where(group => string.IsNullOrWhiteSpace(rootFilter) || PathsEqual(group.LinkedFolderPath, rootFilter))
            .ToArray();
        if (groups.Length == 0)
        {
            // An empty run counts as authoritative because nothing was left unscanned; the
            // reported group count is the unfiltered number of linked groups.
            _lastLinkedFolderRefreshWasAuthoritative = true;
            return LinkedFolderOperationResult.Completed("There are no linked folders on the current board.", GetLinkedFolderGroups(targetBoard).Count, 0, 0, 0);
        }

        // Scans run on the thread pool, and the dictionary is keyed by group Id for lookup during
        // reconciliation. ScanLinkedFolder reports read failures as non-authoritative results,
        // while cancellation still propagates as an exception.
        Dictionary<Guid, LinkedFolderScan> scans = await Task.Run(
            () => groups.ToDictionary(group => group.Id, group => ScanLinkedFolder(group.LinkedFolderPath, group.LinkedFolderIncludeSubdirectories, cancellationToken)),
            cancellationToken).ConfigureAwait(true);
        if (!ReferenceEquals(targetBoard, Board))
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardBusy,
                "The active board changed while linked folders were being scanned. No board was changed.",
                GetLinkedFolderGroups(Board).Count);
        }
        // The user may delete or unlink a group during the await, so only groups still on the
        // board and still linked go forward.
        groups = groups.Where(group => targetBoard.Items.Contains(group) && group.IsLinkedFolderGroup).ToArray();
        if (groups.Length == 0)
        {
            return LinkedFolderOperationResult.Completed("There are no linked folders left to refresh on the current board.", GetLinkedFolderGroups(targetBoard).Count, 0, 0, 0);
        }

        // Only authoritative scans enter the limit projection; groups whose scan failed keep their
        // existing items unchanged.
        var authoritativeGroupIds = groups
            .Where(group => scans.TryGetValue(group.Id, out var scan) && scan.IsAuthoritative)
            .Select(group => group.Id)
            .ToHashSet();
        // Example: a board of 100 items has 30 items tagged with authoritative group A, and A's
        // scan finds 45 files, so the projection is 100 - 30 + 45 = 115; with a limit of 110 the
        // refresh is rejected by 5 items.
        int removedExistingItems = targetBoard.Items.Count(item => item.LinkedFolderGroupId is Guid groupId && authoritativeGroupIds.Contains(groupId));
        int addedItems = scans
            .Where(pair => authoritativeGroupIds.Contains(pair.Key))
            .Sum(pair => pair.Value.Files.Count);
        int projectedItemCount = targetBoard.Items.Count - removedExistingItems + addedItems;
        if (projectedItemCount > CurrentBoardItemLimit)
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardItemLimit,
                $"Refreshing would exceed the {CurrentEditionName} board limit by {projectedItemCount - CurrentBoardItemLimit:N0} item{(projectedItemCount - CurrentBoardItemLimit == 1 ? string.Empty : "s")}. Every linked group was left unchanged.",
                GetLinkedFolderGroups(targetBoard).Count);
        }

        // Images are decoded at the board's preview width on the thread pool, and only for the
        // files the helper selects.
        var filesRequiringImaging = GetLinkedFolderFilesRequiringImaging(targetBoard, groups, scans);
        var captures = await Task.Run(
            () => CaptureLinkedFolderImages(filesRequiringImaging, targetBoard.Settings.PreviewDecodeWidth, cancellationToken),
            cancellationToken).ConfigureAwait(true);
        if (!ReferenceEquals(targetBoard, Board))
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.BoardBusy,
                "The active board changed while linked images were being prepared. No board was changed.",
                GetLinkedFolderGroups(Board).Count);
        }
        // The second await gives the user another chance to remove groups, so the list is filtered
        // again; if it empties, nothing is reconciled and the status reports zero changes.
        groups = groups.Where(group => targetBoard.Items.Contains(group) && group.IsLinkedFolderGroup).ToArray();

        int added = 0;
        int removed = 0;
        int updated = 0;
        int unavailable = 0;
        // The merge is owned only when the caller asked for it, nobody else is suppressing
        // history, and neither Current nor Ticket moved during the awaits.
        bool ownsHistoryMerge = mergeHistory != null
            && !mergeHistory.Suppress
            && ReferenceEquals(mergeHistory.Current, mergeHistoryCurrent)
            && mergeHistory.Ticket == mergeHistoryTicket;
        // The previous flag is restored in finally, so an outer suppression is never cleared by
        // this method.
        bool previousHistorySuppressed = mergeHistory?.Suppress ?? false;
        bool mergeSucceeded = false;
        if (ownsHistoryMerge)
        {
            // Stopping the capture timer keeps it from recording a half-reconciled board; a
            // failing Change call, for example on a disposed timer, is ignored.
            try { mergeHistory!.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            // Suppress stays set for the whole reconcile and is restored in finally, even when
            // cancellation or an exception ends the loop.
            mergeHistory!.Suppress = true;
        }
        try
        {
            // All group edits happen inside one bulk-load scope, which is disposed before the
            // history snapshot is replaced.
            using (targetBoard.BeginBulkLoad())
            {
                foreach (var group in groups)
                {
                    // Cancellation is checked between groups, so groups already reconciled stay
                    // changed; mergeSucceeded then stays false and the snapshot is not replaced.
                    cancellationToken.ThrowIfCancellationRequested();
                    // A missing, failed or truncated scan leaves the group's items as they are and
                    // counts the group as unavailable.
                    if (!scans.TryGetValue(group.Id, out var scan) || !scan.IsAuthoritative)
                    {
                        unavailable++;
                        continue;
                    }
                    ReconcileLinkedFolderGroup(targetBoard, group, scan, captures, ref added, ref removed, ref updated);
                }
            }
            mergeSucceeded = true;
        }
        finally
        {
            if (ownsHistoryMerge)
            {
                mergeHistory!.Suppress = previousHistorySuppressed;
                // Keep the pre-refresh undo target while recording the newly generated
                // linked-folder widgets.
                if (mergeSucceeded)
                {
                    ReplaceCurrentHistorySnapshotWithoutUndo(targetBoard, mergeHistory);
                }
            }
        }
        // This is true only when every group in this run scanned completely.
        _lastLinkedFolderRefreshWasAuthoritative = unavailable == 0;
        // The group set or its paths may have changed, so watchers are re-armed, which also raises
        // HasLinkedFolders.
        RefreshLinkedFolderWatchers();
        RefreshBoardDependentCommands();
        // Example: with 5 groups and 2 unavailable, the status reads "Refreshed 3 linked folders;
        // 2 unavailable links were kept with cached board previews."
        string status = unavailable > 0
            ? $"Refreshed {groups.Length - unavailable:N0} linked folder{(groups.Length - unavailable == 1 ? string.Empty : "s")}; {unavailable:N0} unavailable link{(unavailable == 1 ? " was" : "s were")} kept with cached board previews."
            : $"Linked folders are current: {added:N0} added, {removed:N0} removed, {updated:N0} updated.";
        StatusText = status;
        return LinkedFolderOperationResult.Completed(status, GetLinkedFolderGroups(targetBoard).Count, added, removed, updated);
    }

    /// <summary>
    /// Watchers are always reset; the reconcile is queued for all roots, without a history merge,
    /// only when requested and the board has linked folders.
    /// </summary>
    internal void ActivateLinkedFolderMonitoring(bool reconcile = true)
    {
        RefreshLinkedFolderWatchers();
        if (reconcile && HasLinkedFolders)
        {
            ScheduleAuthoritativeLinkedFolderReconcile();
        }
    }

    /// <summary>
    /// Linked roots are collected from the appended items and deduplicated case-insensitively on
    /// their raw strings. One root gives a scoped refresh, while several give a null filter, which
    /// refreshes every linked group on the board. The result is merged into current history.
    /// </summary>
    internal void ActivateAppendedLinkedFolderMonitoring(IEnumerable<ImageItemViewModel> appendedItems)
    {
        var roots = (appendedItems ?? [])
            .Where(item => item.IsLinkedFolderGroup)
            .Select(item => item.LinkedFolderPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no linked groups among the appended items, watchers are not reset and nothing is
        // scheduled.
        if (roots.Length == 0)
        {
            return;
        }

        RefreshLinkedFolderWatchers();
        ScheduleAuthoritativeLinkedFolderReconcile(
            roots.Length == 1 ? roots[0] : null,
            mergeIntoCurrentHistory: true);
    }

    /// <summary>
    /// Board and history state are sampled now and the refresh runs later through the UI
    /// dispatcher; the returned operation is discarded, so callers get no result.
    /// </summary>
    private void ScheduleAuthoritativeLinkedFolderReconcile(
        string? rootPath = null,
        bool mergeIntoCurrentHistory = false)
    {
        var targetBoard = Board;
        var mergeHistory = mergeIntoCurrentHistory ? EnsureHistoryState(targetBoard) : null;
        var mergeHistoryCurrent = mergeHistory?.Current;
        int mergeHistoryTicket = mergeHistory?.Ticket ?? 0;
        _ = _uiDispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            // The queued work is dropped if the board switched, history is being suppressed, or
            // Current or Ticket changed since scheduling.
            if (!ReferenceEquals(targetBoard, Board)
                || (mergeHistory != null
                    && (mergeHistory.Suppress
                        || !ReferenceEquals(mergeHistory.Current, mergeHistoryCurrent)
                        || mergeHistory.Ticket != mergeHistoryTicket)))
            {
                return;
            }
            // The scope is kept only if some group still has that root; otherwise it falls back to
            // null, which refreshes every group.
            var scopedRoot = string.IsNullOrWhiteSpace(rootPath)
                ? null
                : GetLinkedFolderGroups(targetBoard).Any(group => PathsEqual(group.LinkedFolderPath, rootPath))
                    ? rootPath
                    : null;
            // For directory packages, the document inside the package is the file checked for
            // existence and contents.
            string fullPath = Services.Package.InRefDirectoryPackageStore.IsDirectoryPackagePath(Board.FilePath)
                ? Services.Package.InRefDirectoryPackageStore.GetDocumentPath(Board.FilePath)
                : Board.FilePath;
            // This is decided before the refresh edits the board, so it reflects whether the saved
            // file already contains each linked group or is missing entirely.
            bool shouldSaveMergedGeneratedItems = !ReferenceEquals(targetBoard, Board)
                || !File.Exists(fullPath)
                || GetLinkedFolderGroups(targetBoard).Any(group => !ContainsLinkedGroupInSavedDocument(fullPath, group));
            try
            {
                // A failed result returns early and leaves the saved state and the history
                // snapshot untouched.
                var result = await RefreshLinkedFoldersAsync(scopedRoot, CancellationToken.None, mergeIntoCurrentHistory).ConfigureAwait(true);
                if (!result.Success)
                {
                    return;
                }

                // Save the merged linked-folder items, then clear dirty state so there is
                // nothing extra to undo.
                bool savedMerge = false;
                // Saving needs the same history ownership check again after the refresh, plus a
                // non-blank file path.
                if (mergeHistory != null
                    && !mergeHistory.Suppress
                    && ReferenceEquals(mergeHistory.Current, mergeHistoryCurrent)
                    && mergeHistory.Ticket == mergeHistoryTicket
                    && shouldSaveMergedGeneratedItems
                    && !string.IsNullOrWhiteSpace(Board.FilePath))
                {
                    savedMerge = SaveToPath(Board.FilePath);
                }
                if (!savedMerge)
                {
                    // When no path can be rewritten yet, align the saved baseline without
                    // changing user-authored undo history.
                    ReplaceCurrentHistorySnapshotWithoutUndo(targetBoard, mergeHistory ?? EnsureHistoryState(targetBoard));
                }
            }
            catch
            {
                // Monitoring/reconciliation is best-effort. Manual refresh reports errors.
            }
        }));
    }

    /// <summary>
    /// The current board is rebuilt into a history document and hashed, and that becomes Current
    /// without pushing an undo entry. SavedHash is set only when it is null, so the first call
    /// establishes the clean baseline. Example: with SavedHash null the board becomes clean, but if
    /// an earlier save stored a different hash, the board is marked dirty.
    /// </summary>
    private void ReplaceCurrentHistorySnapshotWithoutUndo(BoardViewModel board, HistoryState history)
    {
        var document = BuildHistoryDocument(board);
        string hash = ComputeDocHash(document);
        history.Current = new HistorySnapshot(document, hash);
        history.SavedHash ??= hash;
        board.IsDirty = history.SavedHash != hash;
    }

    /// <summary>
    /// Interlocked.Exchange hands the watcher to exactly one caller, so repeated calls dispose it
    /// only once.
    /// </summary>
    internal void DisposeLinkedFolderMonitoring()
    {
        ReleaseLinkedFolderPackStages();
        Interlocked.Exchange(ref _linkedFolderWatcher, null)?.Dispose();
    }


    /// <summary>
    /// The group is sized from the file count, centered on the anchor and added to the board before
    /// its members, so each member can take its Id as ParentId. Members are then created from the
    /// captures and laid out in the grid.
    /// </summary>
    private ImageItemViewModel CreateLinkedFolderGroup(
        BoardViewModel board,
        LinkedFolderScan scan,
        bool includeSubdirectories,
        Point anchor,
        IReadOnlyDictionary<string, LinkedFolderImageCapture> captures)
    {
        var layout = CalculateLinkedFolderGroupSize(scan.Files.Count);
        // The group has no source file, so it gets an empty path and a zero stamp.
        var group = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), layout.Width, layout.Height, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Group,
            Name = GetFolderDisplayName(scan.RootPath),
            X = anchor.X - layout.Width * 0.5,
            Y = anchor.Y - layout.Height * 0.5,
            Z = board.NextZ(),
            TintArgb = 0xFF437FC7,
            GroupTitleVisible = false,
            GroupAutoArrange = true,
            GroupArrangementPattern = BoardArrangementPattern.UniformGrid,
            GroupArrangementSpacing = BoardArrangementSpacing.Balanced,
            LinkedFolderPath = scan.RootPath,
            LinkedFolderIncludeSubdirectories = includeSubdirectories,
            OutlinerTagText = "LINKED",
        };
        board.Add(group);

        var members = new List<ImageItemViewModel>(scan.Files.Count);
        foreach (var file in scan.Files)
        {
            var image = CreateLinkedFolderImage(board, group, file, RequireLinkedFolderImageCapture(captures, file));
            board.Add(image);
            members.Add(image);
        }
        LayoutLinkedFolderGroup(group, members);
        return group;
    }

    private ImageItemViewModel CreateLinkedFolderImage(
        BoardViewModel board,
        ImageItemViewModel group,
        LinkedFolderFile file,
        LinkedFolderImageCapture capture)
    {
        // An unsupported image is never flagged huge; otherwise the flag is set when the longer
        // side exceeds the threshold. Example: with a threshold of 8192, an image of 9000 by 4000
        // is huge.
        var image = new ImageItemViewModel(
            file.FullPath,
            capture.Stamp,
            capture.PixelWidth,
            capture.PixelHeight,
            !capture.IsUnsupported && Math.Max(capture.PixelWidth, capture.PixelHeight) > board.Settings.HugeImageThreshold,
            capture.IsMissing,
            capture.IsUnsupported,
            capture.UnsupportedReason)
        {
            ParentId = group.Id,
            LinkedFolderGroupId = group.Id,
            LinkedFolderRelativePath = file.RelativePath,
            Name = Path.GetFileNameWithoutExtension(file.RelativePath),
            Z = board.NextZ(),
        };
        _packedImageImportService.ApplyLinkedFolderPreview(image, file.FullPath, capture.PreviewBytes);
        return image;
    }

    /// <summary>
    /// Each scanned file is matched first by normalized relative path, then by a unique equal stamp
    /// among the unmatched members, and otherwise becomes a new item. Members left unmatched are
    /// removed along with their links. The counters are passed by ref, so totals add up across
    /// groups.
    /// </summary>
    private void ReconcileLinkedFolderGroup(
        BoardViewModel board,
        ImageItemViewModel group,
        LinkedFolderScan scan,
        IReadOnlyDictionary<string, LinkedFolderImageCapture> captures,
        ref int added,
        ref int removed,
        ref int updated)
    {
        // Only image members take part; items of other kinds tagged with this group are left
        // alone.
        var existingMembers = board.Items
            .Where(item => item.LinkedFolderGroupId == group.Id && item.Kind == ImageItemViewModel.BoardObjectKind.Image)
            .ToList();
        // If two members normalize to the same relative path, the first wins and the other stays
        // unmatched, so it is removed unless a stamp match claims it.
        var existingByRelativePath = existingMembers
            .Where(item => !string.IsNullOrWhiteSpace(item.LinkedFolderRelativePath))
            .GroupBy(item => NormalizeRelativePath(item.LinkedFolderRelativePath!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Every member starts out unmatched and is removed from the set when claimed, so whatever
        // remains after the loop is deleted.
        var unmatched = existingMembers.ToHashSet();
        var retained = new List<ImageItemViewModel>(scan.Files.Count);

        foreach (var file in scan.Files)
        {
            var relativePath = NormalizeRelativePath(file.RelativePath);
            if (existingByRelativePath.TryGetValue(relativePath, out var image))
            {
                unmatched.Remove(image);
                // An unchanged file with the same stamp and full path is neither refreshed nor
                // counted, so it only keeps its place in the layout.
                if (image.SourceStamp != file.Stamp || !PathsEqual(image.Path, file.FullPath))
                {
                    RefreshLinkedFolderImage(board, image, file, RequireLinkedFolderImageCapture(captures, file));
                    updated++;
                }
                if (image.ParentId != group.Id)
                {
                    image.ParentId = group.Id;
                }
                retained.Add(image);
                continue;
            }

            // Take(2) is enough to tell one candidate from many. Example: when b.png has no path
            // match and exactly one unmatched member carries its stamp, that item is reused,
            // keeping its Id and links; with two such members a new item is created and both are
            // removed.
            var sameIdentity = unmatched.Where(candidate => candidate.SourceStamp == file.Stamp).Take(2).ToArray();
            if (sameIdentity.Length == 1)
            {
                image = sameIdentity[0];
                unmatched.Remove(image);
                image.LinkedFolderRelativePath = file.RelativePath;
                image.Name = Path.GetFileNameWithoutExtension(file.RelativePath);
                board.EnsureGeneratedSceneItemName(image);
                RefreshLinkedFolderImage(board, image, file, RequireLinkedFolderImageCapture(captures, file));
                updated++;
                retained.Add(image);
                continue;
            }

            image = CreateLinkedFolderImage(board, group, file, RequireLinkedFolderImageCapture(captures, file));
            board.Add(image);
            retained.Add(image);
            added++;
        }

        // Links are removed first, so none are left pointing at a removed item.
        foreach (var image in unmatched)
        {
            RemoveAttachedLinks(board, image.Id);
            board.Remove(image, true);
            removed++;
        }

        // retained follows the scan order, sorted by relative path, so the grid order is stable
        // between refreshes.
        LayoutLinkedFolderGroup(group, retained);
    }

    /// <summary>
    /// The old preview source and pyramid Id are read before UpdateSource, because after it the
    /// item holds the new values and stale cache entries could no longer be invalidated.
    /// </summary>
    private void RefreshLinkedFolderImage(
        BoardViewModel board,
        ImageItemViewModel item,
        LinkedFolderFile file,
        LinkedFolderImageCapture capture)
    {
        string oldPreviewSource = item.GetPreferredPreviewSource();
        string? oldPyramidId = item.PyramidId;
        _streamer.InvalidateSourcePath(item.Path);
        if (!string.IsNullOrWhiteSpace(oldPyramidId))
        {
            _streamer.InvalidatePyramid(oldPyramidId);
        }
        if (!string.IsNullOrWhiteSpace(oldPreviewSource))
        {
            _streamer.InvalidateSourcePath(oldPreviewSource);
        }

        item.UpdateSource(
            file.FullPath,
            capture.Stamp,
            capture.PixelWidth,
            capture.PixelHeight,
            !capture.IsUnsupported && Math.Max(capture.PixelWidth, capture.PixelHeight) > board.Settings.HugeImageThreshold,
            capture.IsMissing,
            capture.IsUnsupported,
            capture.UnsupportedReason);
        _packedImageImportService.ApplyLinkedFolderPreview(item, file.FullPath, capture.PreviewBytes);
    }

    /// <summary>
    /// Members are placed row by row, each scaled to fit a square tile with its aspect kept and
    /// centered in its cell. Example: with 4 columns, member i = 5 lands in column 1, row 1; with a
    /// tile of 200, a 2000 by 1000 image gets scale min(0.1, 0.2) = 0.1 and fills 200 by 100.
    /// </summary>
    private static void LayoutLinkedFolderGroup(ImageItemViewModel group, IReadOnlyList<ImageItemViewModel> members)
    {
        var layout = CalculateLinkedFolderGroupSize(members.Count);
        const double tile = LinkedFolderTileWorldSize;
        const double padding = LinkedFolderHorizontalPaddingWorld;
        const double topPadding = LinkedFolderTopPaddingWorld;
        const double gap = LinkedFolderTileGapWorld;
        group.SetVirtualPixelSize(layout.Width, layout.Height);

        int columns = Math.Max(1, layout.Columns);
        for (int i = 0; i < members.Count; i++)
        {
            var item = members[i];
            // The outliner order follows the list order, so it matches the grid.
            item.OutlinerSortIndex = i;
            int column = i % columns;
            int row = i / columns;
            double centerX = group.X + padding + column * (tile + gap) + tile * 0.5;
            double centerY = group.Y + topPadding + row * (tile + gap) + tile * 0.5;
            // Math.Max guards images with zero pixel size, and the clamp keeps the scale within
            // 0.01 to 100.
            double scale = Math.Min(tile / Math.Max(1, item.PixelWidth), tile / Math.Max(1, item.PixelHeight));
            item.Scale = Math.Clamp(scale, 0.01, 100);
            item.X = centerX - item.PixelWidth * item.Scale * 0.5;
            item.Y = centerY - item.PixelHeight * item.Scale * 0.5;
            item.ParentId = group.Id;
            item.LinkedFolderGroupId = group.Id;
        }
    }

    /// <summary>
    /// Columns are ceil(sqrt(count)) clamped to 1 to 4, and rows are ceil(count / columns) with at
    /// least 1. Examples: 0 files give 1 by 1, 5 files give 3 columns and 2 rows, and 20 files give
    /// 4 columns and 5 rows. The width is at least DefaultMaterialAssetCardSize and the height at
    /// least 300.
    /// </summary>
    private static (int Width, int Height, int Columns) CalculateLinkedFolderGroupSize(int count)
    {
        const double tile = LinkedFolderTileWorldSize;
        const double padding = LinkedFolderHorizontalPaddingWorld;
        const double gap = LinkedFolderTileGapWorld;
        const double topPadding = LinkedFolderTopPaddingWorld;
        const double bottomPadding = LinkedFolderBottomPaddingWorld;
        int maxColumns = Math.Clamp((int)Math.Ceiling(Math.Sqrt(Math.Max(1, count))), 1, 4);
        int rows = Math.Max(1, (int)Math.Ceiling(count / (double)maxColumns));
        int width = (int)Math.Ceiling((padding * 2) + (maxColumns * tile) + ((maxColumns - 1) * gap));
        int height = (int)Math.Ceiling(topPadding + bottomPadding + (rows * tile) + ((rows - 1) * gap));
        return (Math.Max(DefaultMaterialAssetCardSize, width), Math.Max(300, height), maxColumns);
    }

    /// <summary>
    /// Anchors fill two columns: index 0 is at the anchor, 1 is shifted 1040 right, 2 is shifted
    /// 820 down, and 3 is shifted both ways.
    /// </summary>
    private static Point GetLinkedFolderBatchAnchor(Point anchor, int index)
    {
        int column = index % 2;
        int row = index / 2;
        return new Point(anchor.X + (column * 1040), anchor.Y + (row * 820));
    }

    /// <summary>
    /// A missing directory or any read failure yields a non-authoritative scan, so existing items
    /// are kept. Reparse points are skipped, so linked directories are not followed. Because
    /// inaccessible entries throw instead of being ignored, an access error fails the whole scan
    /// rather than dropping files silently.
    /// </summary>
    private static LinkedFolderScan ScanLinkedFolder(string rootPath, bool includeSubdirectories, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(rootPath))
        {
            return new LinkedFolderScan { RootPath = rootPath, Error = $"The linked folder is unavailable: {rootPath}" };
        }

        try
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = includeSubdirectories,
                IgnoreInaccessible = false,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MatchCasing = MatchCasing.CaseInsensitive,
            };
            var files = new List<LinkedFolderFile>();
            foreach (string path in Directory.EnumerateFiles(rootPath, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string extension = Path.GetExtension(path);
                if (!LinkedFolderImageExtensions.Contains(extension))
                {
                    continue;
                }
                // The cap is checked before adding, so exactly MaximumLinkedFolderImages supported
                // files pass, and one more fails the scan.
                if (files.Count >= MaximumLinkedFolderImages)
                {
                    // Never partially reconcile a truncated enumeration; otherwise every
                    // discovered file beyond the cap would look like a removed member.
                    return new LinkedFolderScan
                    {
                        RootPath = rootPath,
                        WasTruncated = true,
                        Error = $"The folder contains more than {MaximumLinkedFolderImages:N0} supported images and was not linked partially.",
                    };
                }
                // Files that resolve outside the root are skipped, so only files under the linked
                // folder become members.
                string fullPath = Path.GetFullPath(path);
                if (!IsPathInsideRoot(fullPath, rootPath))
                {
                    continue;
                }
                // The relative path is normalized the same way as stored member paths, so path
                // matching in reconciliation lines up.
                string relativePath = NormalizeRelativePath(Path.GetRelativePath(rootPath, fullPath));
                files.Add(new LinkedFolderFile(fullPath, relativePath, FileStamp.FromPath(fullPath)));
            }

            // Sorting case-insensitively by relative path gives a deterministic member order.
            return new LinkedFolderScan
            {
                RootPath = rootPath,
                IsAuthoritative = true,
                Files = files.OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray(),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and unsupported-path errors are caught here; cancellation and other
            // exceptions propagate to the caller.
            return new LinkedFolderScan
            {
                RootPath = rootPath,
                Error = $"The linked folder could not be read completely, so existing board items were kept: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Blank entries are skipped and the rest are made absolute with any trailing separator
    /// trimmed. Duplicates are dropped case-insensitively, first-seen order is kept, and paths that
    /// fail normalization are silently left out.
    /// </summary>
    private static IReadOnlyList<string> NormalizeRequestedRoots(IEnumerable<string?>? paths)
    {
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths ?? [])
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }
            try
            {
                string normalized = NormalizePathForComparison(path);
                if (seen.Add(normalized))
                {
                    roots.Add(normalized);
                }
            }
            catch
            {
            }
        }
        return roots;
    }

    /// <summary>
    /// Groups are ordered by name, case-insensitively in the current culture, which fixes the order
    /// used for refreshes and watcher resets.
    /// </summary>
    private static List<ImageItemViewModel> GetLinkedFolderGroups(BoardViewModel board)
    {
        return board.Items
            .Where(item => item.IsLinkedFolderGroup)
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The watcher is created lazily with the change callback, then reset to the allowed roots of
    /// the current board.
    /// </summary>
    private void RefreshLinkedFolderWatchers()
    {
        _linkedFolderWatcher ??= new LinkedFolderWatcher(OnLinkedFolderRootChanged);
        _linkedFolderWatcher.Reset(GetLinkedFolderGroups(Board)
            .Where(group => IsLinkedFolderRootAllowed(Board, group.LinkedFolderPath))
            .Select(group => group.LinkedFolderPath));
        Raise(nameof(HasLinkedFolders));
    }

    /// <summary>
    /// The callback may arrive off the UI thread, so the refresh is marshalled to the dispatcher
    /// without a history merge. Errors from both the dispatch and the refresh are swallowed.
    /// </summary>
    private void OnLinkedFolderRootChanged(string rootPath)
    {
        try
        {
            _ = _uiDispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await RefreshLinkedFoldersAsync(rootPath, CancellationToken.None, false).ConfigureAwait(true);
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The matching links are copied to an array first, so the links collection is not modified
    /// while it is being enumerated.
    /// </summary>
    private static void RemoveAttachedLinks(BoardViewModel board, Guid itemId)
    {
        foreach (var link in board.Links.Where(link => link.FromId == itemId || link.ToId == itemId).ToArray())
        {
            board.RemoveLink(link, true);
        }
    }

    /// <summary>
    /// Example: "C:\Photos\" is trimmed to "C:\Photos" and gives "Photos"; when the file name is
    /// blank, the trimmed path itself is returned.
    /// </summary>
    private static string GetFolderDisplayName(string path)
    {
        string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string name = Path.GetFileName(trimmed);
        return string.IsNullOrWhiteSpace(name) ? trimmed : name;
    }

    /// <summary>
    /// GetFullPath throws on invalid input, and callers either catch that or let it propagate.
    /// </summary>
    private static string NormalizePathForComparison(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Example: on Windows, "/sub/a.png" becomes "sub\a.png"; null gives an empty string.
    /// </summary>
    private static string NormalizeRelativePath(string? path)
    {
        return (path ?? string.Empty)
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// When normalization throws, for example on null, the raw strings are compared instead, so two
    /// nulls are equal. The comparison ignores case in both branches.
    /// </summary>
    private static bool PathsEqual(string? left, string? right)
    {
        try
        {
            return string.Equals(
                NormalizePathForComparison(left!),
                NormalizePathForComparison(right!),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Appending a separator stops "C:\Photos2\x" from matching the root "C:\Photos", and the root
    /// path itself does not count as inside.
    /// </summary>
    private static bool IsPathInsideRoot(string candidate, string root)
    {
        string normalizedRoot = NormalizePathForComparison(root);
        string normalizedCandidate = NormalizePathForComparison(candidate);
        string rootWithSeparator = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        return normalizedCandidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the active board and the millisecond tick count from Environment.TickCount64 at
    /// which the interaction boundary was noted.
    /// </summary>
    internal void NoteBoardDrawingInteractionBoundary()
    {
        _lastBoardDrawingInteractionBoard = Board;
        _lastBoardDrawingInteractionTick = Environment.TickCount64;
    }
}
