/*
 * Builds and draws low-resolution per-cell overview bitmaps for the board canvas.
 * ShouldUseCellOverview decides when this mode applies. DrawCellOverviews gathers the visible
 * scene cells and builds at most one new or dirty cell per frame through InspectCellOverview,
 * which turns the cell's items into scaled draw commands and requests missing previews within
 * per-kind pending limits. Composition then runs on an STA worker and is published back on the UI
 * dispatcher, where a content-version check decides whether the bitmap is kept or the cell is
 * re-queued. Items in coarse cells or overflow are drawn one by one, and cells waiting on preview
 * sources are tracked in a source-to-cell map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Detaches a cell from every source it was waiting on. It drops the source's waiter set once
    /// no cell waits on it, so the map holds no empty sets. It then clears the entry's own pending
    /// set so both sides stay in step.
    /// </summary>
    private void UnregisterCellOverviewSources((int X, int Y) key, CellOverviewEntry entry)
    {
        foreach (var source in entry.PendingSources)
        {
            if (_cellOverviewSourceWaiters.TryGetValue(source, out var waiters))
            {
                // Only this cell's key is removed; other cells waiting on the same source stay
                // registered.
                waiters.Remove(key);
                if (waiters.Count == 0)
                    _cellOverviewSourceWaiters.Remove(source);
            }
        }
        entry.PendingSources.Clear();
    }

    /// <summary>
    /// Records that a cell waits on each given source, both in the entry's PendingSources and in
    /// the shared source-to-cells map.
    /// </summary>
    private void RegisterCellOverviewSources((int X, int Y) key, CellOverviewEntry entry, IEnumerable<string> sources)
    {
        foreach (var source in sources)
        {
            // Blank sources are skipped. A source the entry already tracks is also skipped,
            // because HashSet.Add returns false for it, so a cell is never listed twice under one
            // source.
            if (string.IsNullOrWhiteSpace(source) || !entry.PendingSources.Add(source))
                continue;
            if (!_cellOverviewSourceWaiters.TryGetValue(source, out var waiters))
                _cellOverviewSourceWaiters[source] = waiters = [];
            waiters.Add(key);
        }
    }

    /// <summary>
    /// Returns true when the canvas should draw cell overviews instead of individual items.
    /// candidateItemCount defaults to -1, which fails every count threshold, so only the scale rule
    /// and an already-on navigation mode can then turn overviews on.
    /// </summary>
    private bool ShouldUseCellOverview(MainViewModel vm, ViewportState view, int candidateItemCount = -1)
    {
        // An active model inspection always disables overviews, as does a board with fewer than
        // 256 items.
        if (vm.HasActiveModelInspection)
            return false;
        if (vm.Board.Items.Count < 256)
            return false;
        if (view.WorldToScreenScale < vm.Board.Settings.CellOverviewScaleThreshold)
            return true;
        // On very large boards, overviews also turn on at moderate zoom-out while the streamer
        // still has queued or pending bitmaps.
        if (vm.Board.Items.Count >= 2000 &&
            candidateItemCount >= CellOverviewPixelHeight &&
            view.WorldToScreenScale < 0.30 &&
            (vm.Streamer.QueueCount > 0 || vm.Streamer.PendingBitmapCount > 0))
            return true;
        // During navigation a tri-state flag gives hysteresis. From null it is set by 400 items
        // and scale below 0.65. Once true it only turns off at scale 0.72 or above, or below 320
        // items. Once false it only turns on below 0.60 with 480 or more items. For example, 350
        // items at 0.70 keeps an active mode on, but would not switch an inactive one on. The flag
        // keeps its value after navigation ends.
        if (IsNavigationInteractionActive())
        {
            if (_navigationCellOverviewMode == true)
            {
                if (view.WorldToScreenScale >= 0.72 || candidateItemCount < 320)
                    _navigationCellOverviewMode = false;
            }
            else if (_navigationCellOverviewMode == false)
            {
                if (view.WorldToScreenScale < 0.60 && candidateItemCount >= 480)
                    _navigationCellOverviewMode = true;
            }
            else
            {
                _navigationCellOverviewMode = candidateItemCount >= 400 && view.WorldToScreenScale < 0.65;
            }

            if (_navigationCellOverviewMode == true)
                return true;
        }
        // Outside navigation, or when the navigation mode is off, dense views of 1200 or more
        // candidates below half scale still use overviews.
        return candidateItemCount >= 1200 && view.WorldToScreenScale < 0.50;
    }
    /// <summary>
    /// Compact embedded package previews and other previews have separate pending limits, so one
    /// kind cannot use up the other's share.
    /// </summary>
    private static int GetCellOverviewPendingLimit(ImageItemViewModel.ResolvedOverviewPreviewSource source) =>
        source.IsCompactEmbeddedPackagePreview
            ? MaxPendingPackedCellOverviewRequests
            : MaxPendingCellOverviewRequests;

    private static int GetCellOverviewPendingCount(
        MainViewModel vm,
        ImageItemViewModel.ResolvedOverviewPreviewSource source) =>
        source.IsCompactEmbeddedPackagePreview
            ? vm.Streamer.PendingCompactEmbeddedPreviewBitmapCount
            : vm.Streamer.PendingExpensivePreviewBitmapCount;

    /// <summary>
    /// Admits a preview request only if its kind is under its own pending limit and the streamer
    /// reports it can take a viewport request.
    /// </summary>
    private static bool CanAdmitCellOverviewRequest(
        MainViewModel vm,
        ImageItemViewModel.ResolvedOverviewPreviewSource source) =>
        GetCellOverviewPendingCount(vm, source) < GetCellOverviewPendingLimit(source) &&
        vm.Streamer.CanAcceptViewportBitmapRequest;

    /// <summary>
    /// Draws one frame of cell overviews and returns the number of visible cells that have
    /// scene-cell data. The last-draw counters are reset at the start and count items, not cells.
    /// </summary>
    private int DrawCellOverviews(DrawingContext dc, MainViewModel vm, ViewportState view)
    {
        _lastCellOverviewBitmapDrawCount = 0;
        _lastCellOverviewFallbackDrawCount = 0;
        EnsureSceneIndex(vm.Board);
        var cellRange = SceneCellLayout.GetRange(view.VisibleWorldRect, coarse: false);
        // The scratch list is reused across frames, so its contents are valid only until the next
        // call.
        var visibleCells = _visibleCellOverviewScratch;
        visibleCells.Clear();
        // Small ranges are walked cell by cell. Empty or very large ranges scan every existing
        // cell and keep those inside the range, so the lookup cost stays bounded by whichever is
        // smaller.
        if (cellRange.CellCount > 0 && cellRange.CellCount <= MaxCoordinateCellsPerQuery)
        {
            for (int y = cellRange.Y0; y <= cellRange.Y1; y++)
            for (int x = cellRange.X0; x <= cellRange.X1; x++)
            {
                var key = (x, y);
                if (_sceneCells.TryGetValue(key, out var cellItems))
                    visibleCells.Add(new KeyValuePair<(int X, int Y), List<ImageItemViewModel>>(key, cellItems));
            }
        }
        else
        {
            foreach (var pair in _sceneCells)
            {
                if (cellRange.Contains(pair.Key.X, pair.Key.Y))
                    visibleCells.Add(pair);
            }
        }

        // Items held in coarse cells or overflow are not in the fine cells, so they are collected
        // and drawn on their own.
        var visibleNonFine = CollectVisibleNonFineOverviewItems(view.VisibleWorldRect);
        if (visibleCells.Count == 0 && visibleNonFine.Count == 0)
        {
            _lastCellOverviewVisibleCellCount = 0;
            _lastCellOverviewBuildCount = 0;
            return 0;
        }

        bool navigationActive = IsNavigationInteractionActive();
        // At most one cell is built or deferred per frame, and none when no cells are visible.
        int buildBudget = Math.Min(1, visibleCells.Count);
        int built = 0;
        bool madeCellOverviewProgress = false;
        bool needsDelayedAdmissionRetry = false;
        // Inspects one cell, registers its pending sources and tries to queue a composition. The
        // entry is read with the indexer, so every caller must first make sure the cache entry
        // exists.
        void BuildCell(KeyValuePair<(int X, int Y), List<ImageItemViewModel>> pair, bool includeMediaRequests)
        {
            InspectCellOverview(
                vm,
                view,
                pair.Key,
                pair.Value,
                out var commands,
                out bool hasMissingMedia,
                out var pendingSources,
                out bool retryAdmission,
                out int readyMediaCount,
                out int admittedRequestCount,
                out bool rejectedDespiteAvailableCapacity,
                requestMissingMedia: includeMediaRequests);
            bool isFinal = !hasMissingMedia;
            bool hasProgress = commands.Count > 0 || pendingSources.Count > 0;
            var entry = _cellOverviewCache[pair.Key];

            if (retryAdmission)
                needsDelayedAdmissionRetry = true;
            if (pendingSources.Count > 0)
                RegisterCellOverviewSources(pair.Key, entry, pendingSources);

            // Despite the name, this flags that composing is worthwhile: more ready media than at
            // the last composition, or the cell has just become final. For example, 3 ready items
            // after a composition with 2 qualifies, while an unchanged 2 does not.
            bool composeSucceeded = readyMediaCount != entry.LastComposedReadyMediaCount ||
                                    (isFinal && !entry.LastCompositionWasFinal);
            if (composeSucceeded && hasProgress &&
                TryQueueCellOverviewComposition(pair.Key, entry, commands, isFinal, readyMediaCount))
            {
                entry.Dirty = false;
                entry.CompositionPending = false;
                madeCellOverviewProgress = true;
            }
            else if (retryAdmission || pendingSources.Count > 0 || rejectedDespiteAvailableCapacity)
            {
                entry.Dirty = true;
            }
            else
            {
                entry.Dirty = false;
            }
            // Only cells that hold a bitmap get their last-use tick and access epoch updated. The
            // epoch increment is unchecked so it wraps instead of throwing.
            if (entry.Bitmap is not null)
            {
                entry.LastUsedTick = Environment.TickCount64;
                entry.LastAccessEpoch = unchecked(++_cellOverviewAccessEpoch);
            }
        }

        var visibleByKey = _visibleCellOverviewByKeyScratch;
        visibleByKey.Clear();
        foreach (var pair in visibleCells)
            visibleByKey[pair.Key] = pair;
        var builtKeys = _builtCellOverviewKeysScratch;
        builtKeys.Clear();
        // The probe cursor rotates the start position between frames so every visible cell gets a
        // turn. Math.Abs guards against a negative cursor.
        int firstProbe = visibleCells.Count == 0
            ? 0
            : Math.Abs(_cellOverviewProbeCursor) % visibleCells.Count;
        for (int offset = 0; offset < visibleCells.Count && buildBudget > 0; offset++)
        {
            var pair = visibleCells[(firstProbe + offset) % visibleCells.Count];
            if (TryGetOrCreateCellOverviewEntry(pair.Key, out var entry) && !entry.Initialized)
            {
                // While navigating, the new cell is counted as built and marked dirty and needing
                // retry, so no media requests are made mid-gesture.
                if (navigationActive)
                {
                    // While navigating, mark the cell for a later build
                    // instead of building it in this frame.
                    entry.Initialized = true;
                    entry.Dirty = true;
                    entry.NeedsAdmissionRetry = true;
                    madeCellOverviewProgress = true;
                    buildBudget--;
                    built++;
                    builtKeys.Add(pair.Key);
                    // Moves the cursor past the handled cell so the next frame starts at the
                    // following one.
                    _cellOverviewProbeCursor = (firstProbe + offset + 1) % visibleCells.Count;
                }
                else
                {
                    entry.Initialized = true;
                    BuildCell(pair, true);
                    buildBudget--;
                    built++;
                    builtKeys.Add(pair.Key);
                    _cellOverviewProbeCursor = (firstProbe + offset + 1) % visibleCells.Count;
                }
            }
        }

        // Dirty refreshes run only when not navigating and only while some build budget is left.
        if (!navigationActive)
        {
            // Refresh a bounded number of explicitly queued dirty cells.
            for (int refreshBudget = 1;
                 buildBudget > 0 && refreshBudget-- > 0 && _cellOverviewRefreshQueue.Count > 0;)
            {
                var key = _cellOverviewRefreshQueue.Dequeue();
                // The key is removed from the queued set as soon as it is dequeued, even if it is
                // skipped, so it can be queued again later. Keys that are no longer visible or no
                // longer dirty are dropped.
                _cellOverviewRefreshQueued.Remove(key);
                if (visibleByKey.TryGetValue(key, out var refreshPair) &&
                    _cellOverviewCache.TryGetValue(key, out var refreshEntry) &&
                    refreshEntry.Dirty)
                {
                    BuildCell(refreshPair, true);
                }
            }
            // Probe the visible dirty cells round-robin, at most one per frame.
            firstProbe = visibleCells.Count == 0
                ? 0
                : Math.Abs(_cellOverviewProbeCursor) % visibleCells.Count;
            // The round-robin dirty probe runs only when no new cell was built this frame, so each
            // frame does at most one probe build.
            bool allowDirtyRefresh = built == 0;
            for (int offset = 0; offset < visibleCells.Count && buildBudget > 0 && allowDirtyRefresh; offset++)
            {
                var pair = visibleCells[(firstProbe + offset) % visibleCells.Count];
                // Cells built earlier in this frame are skipped so no cell is built twice.
                if (builtKeys.Contains(pair.Key))
                    continue;
                if (TryGetOrCreateCellOverviewEntry(pair.Key, out var entry) &&
                    entry.Initialized && entry.Dirty)
                {
                    BuildCell(pair, true);
                    allowDirtyRefresh = false;
                    _cellOverviewProbeCursor = (firstProbe + offset + 1) % visibleCells.Count;
                }
            }
        }

        // Non-fine items are drawn before the cell bitmaps, which are drawn over them. Media is
        // not requested during navigation.
        DrawNonFineOverviewItems(
            dc, vm, view, visibleNonFine, requestMedia: !navigationActive);

        // Each visible cell draws its composed bitmap, else its fallback bitmap, else a
        // placeholder rectangle. Using a composed bitmap refreshes its access epoch.
        foreach (var pair in visibleCells)
        {
            var cellRect = GetCellWorldRect(pair.Key);
            if (_cellOverviewCache.TryGetValue(pair.Key, out var entry) && entry.Bitmap is not null)
            {
                entry.LastAccessEpoch = unchecked(++_cellOverviewAccessEpoch);
                dc.DrawImage(entry.Bitmap, cellRect);
                _lastCellOverviewBitmapDrawCount += pair.Value.Count;
            }
            else if (entry?.FallbackBitmap is not null)
            {
                dc.DrawImage(entry.FallbackBitmap, cellRect);
                _lastCellOverviewFallbackDrawCount += pair.Value.Count;
            }
            else
            {
                dc.DrawRectangle(_cellOverviewPlaceholderBrush, _cellOverviewPlaceholderPen, cellRect);
            }
        }

        _lastCellOverviewVisibleCellCount = visibleCells.Count;
        _lastCellOverviewBuildCount = built;
        // Refused admissions schedule a delayed retry instead of forcing an immediate redraw.
        if (needsDelayedAdmissionRetry)
            ScheduleCellOverviewAdmissionRetry();
        // Another frame is requested only if this frame made progress, and either a build left
        // cells with pending work, or, outside navigation, some cell still lacks a bitmap or is
        // dirty and the streamer has room for more requests.
        bool pendingCacheProgressRemains = visibleCells.Any(pair =>
            _cellOverviewCache.TryGetValue(pair.Key, out var entry) &&
            (entry.PendingSources.Count > 0 || entry.NeedsAdmissionRetry || entry.Dirty));
        bool missingCacheProgressRemains = visibleCells.Any(pair =>
            !_cellOverviewCache.TryGetValue(pair.Key, out var entry) ||
            !entry.Initialized || entry.Bitmap is null || entry.Dirty);
        bool admissionCapacityAvailable =
            vm.Streamer.CanAcceptViewportBitmapRequest &&
            (vm.Streamer.PendingCompactEmbeddedPreviewBitmapCount < 256 ||
             vm.Streamer.PendingExpensivePreviewBitmapCount < 32);
        if (madeCellOverviewProgress &&
            ((built > 0 && pendingCacheProgressRemains) ||
             (!navigationActive && missingCacheProgressRemains && admissionCapacityAvailable)))
            OnStreamerInvalidated();
        return visibleCells.Count;
    }

    /// <summary>
    /// Collects items whose membership uses coarse cells or overflow and whose bounds meet the
    /// visible rect, in scene query order. The returned list is a reused scratch buffer.
    /// </summary>
    private List<ImageItemViewModel> CollectVisibleNonFineOverviewItems(Rect visibleWorldRect)
    {
        var found = _overviewNonFineFoundScratch;
        found.Clear();
        CollectGridCandidates(_sceneCoarseCells, SceneCellLayout.GetRange(visibleWorldRect, coarse: true), found);
        // Overflow items have no grid cell, so each one is tested against the visible rect
        // directly.
        foreach (var item in _sceneOverflow)
        {
            if (_sceneMembership.TryGetValue(item, out var membership) &&
                IsFiniteUsableRect(membership.Bounds) &&
                membership.Bounds.IntersectsWith(visibleWorldRect))
                found.Add(item);
        }
        // Coarse-cell candidates may include items that are no longer coarse or overflow members,
        // or whose bounds fell out of view. They are filtered here so only current non-fine
        // members remain.
        found.RemoveWhere(item =>
        {
            if (!_sceneMembership.TryGetValue(item, out var membership) ||
                (!membership.UsesCoarseCells && !membership.IsOverflow) ||
                !IsFiniteUsableRect(membership.Bounds))
                return true;
            return !membership.Bounds.IntersectsWith(visibleWorldRect);
        });
        return OrderSceneQueryResults(found, _overviewNonFineOrderedScratch);
    }

    /// <summary>
    /// Draws each non-fine item as its best available bitmap, a placeholder, or a fallback fill.
    /// Missing previews for image, video and audio items are requested when requestMedia is set and
    /// there is capacity.
    /// </summary>
    private void DrawNonFineOverviewItems(
        DrawingContext drawing,
        MainViewModel vm,
        ViewportState view,
        IReadOnlyList<ImageItemViewModel> items,
        bool requestMedia)
    {
        foreach (var item in items)
        {
            if (!IsCanvasItem(item) || !_sceneMembership.TryGetValue(item, out var membership) ||
                !IsFiniteUsableRect(membership.Bounds))
                continue;
            // Frames and groups are drawn with their membership bounds and never rotated. Other
            // items use their own world bounds, or the membership bounds when those are not
            // usable.
            bool isCompleteMediaContainer = item.Kind is ImageItemViewModel.BoardObjectKind.Frame or
                ImageItemViewModel.BoardObjectKind.Group;
            bool isEmbeddedMedia = item.Kind is ImageItemViewModel.BoardObjectKind.Image or
                ImageItemViewModel.BoardObjectKind.Video or ImageItemViewModel.BoardObjectKind.Audio;
            var bounds = isCompleteMediaContainer ? membership.Bounds : item.WorldBounds;
            if (!IsFiniteUsableRect(bounds))
                bounds = membership.Bounds;

            BitmapSource bitmap = null;
            if (isEmbeddedMedia)
            {
                var overviewSource = item.ResolveOverviewPreviewSource(vm.VideoThumbnails);
                bitmap = item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails, vm.Board.Settings, view);
                // Missing or unsupported items are never requested. After a request the bitmap is
                // read again, since the streamer may already be able to return one.
                if (bitmap is null && requestMedia && !item.IsMissing && !item.IsUnsupported &&
                    CanAdmitCellOverviewRequest(vm, overviewSource))
                {
                    item.RequestContent(vm.Streamer, vm.VideoThumbnails, view, vm.Board.Settings,
                        priority: 1, forcedPreviewWidth: CellOverviewPreviewDecodeWidth,
                        previewOnly: true, resolvedOverviewPreviewSource: overviewSource);
                    bitmap = item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails, vm.Board.Settings, view);
                }
            }

            // Rotations within 0.0001 degrees count as none, which avoids a transform push for
            // nearly zero values.
            bool rotated = !isCompleteMediaContainer && Math.Abs(item.Rotation) > 0.0001;
            if (rotated)
            {
                var center = new Point(bounds.Left + bounds.Width * 0.5,
                    bounds.Top + bounds.Height * 0.5);
                // Rotates around the center of the drawn bounds, matching how the item rectangle
                // is placed.
                drawing.PushTransform(new RotateTransform(item.Rotation, center.X, center.Y));
            }
            // The transforms are pushed in the order rotation, reflection, opacity, and popped
            // below in reverse. The conditions must match on both sides or the drawing context
            // stack becomes unbalanced.
            if (item.HasReflection)
                drawing.PushTransform(item.CreateReflectionTransform());
            drawing.PushOpacity(item.Opacity);

            if (bitmap is not null)
            {
                // Only image items apply their crop; video and audio bitmaps are drawn whole.
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.HasCrop)
                    DrawCroppedBitmap(drawing, bitmap, bounds, item.CropRectNormalized);
                else
                    drawing.DrawImage(bitmap, bounds);
                _lastCellOverviewBitmapDrawCount++;
            }
            else if (isCompleteMediaContainer)
            {
                drawing.DrawRectangle(_cellOverviewPlaceholderBrush,
                    _cellOverviewPlaceholderPen, bounds);
            }
            else
            {
                drawing.DrawRectangle(GetCellItemFallbackBrush(item),
                    null, bounds);
                // Fallback fills count toward the fallback statistic only for media items; plain
                // shapes always draw this way.
                if (isEmbeddedMedia)
                    _lastCellOverviewFallbackDrawCount++;
            }

            drawing.Pop();
            if (item.HasReflection)
                drawing.Pop();
            if (rotated)
                drawing.Pop();
        }
    }

    /// <summary>
    /// Pixel size for a cell fallback at the current zoom. The width is clamped to 16 through 256
    /// and the height to 8 through CellOverviewPixelHeight, so tiny or extreme scales still give a
    /// usable bitmap.
    /// </summary>
    private static (int Width, int Height) GetCellOverviewFallbackPixelSize(ViewportState view) =>
        (Math.Clamp((int)Math.Ceiling(SceneCellLayout.CellWidth * view.WorldToScreenScale), 16, 256),
         Math.Clamp((int)Math.Ceiling(SceneCellLayout.CellHeight * view.WorldToScreenScale), 8,
             CellOverviewPixelHeight));

    /// <summary>
    /// Builds one draw command per canvas item that overlaps the cell, and reports through the out
    /// values what is ready, pending or needs retrying. Non-media items get a command with no
    /// bitmap, so they are drawn with their fallback brush.
    /// </summary>
    private void InspectCellOverview(
        MainViewModel vm,
        ViewportState view,
        (int X, int Y) key,
        IReadOnlyList<ImageItemViewModel> items,
        out List<CellOverviewDrawCommand> commands,
        out bool hasMissingMedia,
        out HashSet<string> pendingSources,
        out bool needsAdmissionRetry,
        out int readyMediaCount,
        out int admittedRequestCount,
        out bool rejectedDespiteAvailableCapacity,
        bool requestMissingMedia = true)
    {
        // Source keys are compared without regard to case, so keys that differ only in case count
        // as one pending source.
        pendingSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        needsAdmissionRetry = false;
        readyMediaCount = 0;
        admittedRequestCount = 0;
        rejectedDespiteAvailableCapacity = false;
        var cellRect = GetCellWorldRect(key);
        // Destinations are in cell-local units scaled by one eighth. For example, an item starting
        // 400 units right of the cell edge and 160 wide maps to left 50 and width 20.
        double scaleX = 0.125;
        double scaleY = scaleX;
        hasMissingMedia = false;
        commands = new List<CellOverviewDrawCommand>(items.Count);

        foreach (var item in items)
        {
            if (!IsCanvasItem(item))
                continue;
            // Only the part of the item's rotated bounding box inside this cell is drawn. Empty
            // overlaps are skipped.
            var itemRect = Rect.Intersect(cellRect, item.RotatedWorldAabb);
            if (itemRect.IsEmpty || itemRect.Width <= 0 || itemRect.Height <= 0)
                continue;

            var destination = new Rect(
                (itemRect.Left - cellRect.Left) * scaleX,
                (itemRect.Top - cellRect.Top) * scaleY,
                Math.Max(0.5, itemRect.Width * scaleX),
                Math.Max(0.5, itemRect.Height * scaleY));

            BitmapSource bitmap = null;
            if (item.Kind is ImageItemViewModel.BoardObjectKind.Image
                or ImageItemViewModel.BoardObjectKind.Video
                or ImageItemViewModel.BoardObjectKind.Audio)
            {
                bitmap = item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails, vm.Board.Settings, view);
                if (bitmap is null && !item.IsMissing && !item.IsUnsupported)
                {
                    // Without media requests the item gets a fallback command, and the cell is
                    // flagged incomplete and for retry. The continue skips the normal command and
                    // the ready count.
                    if (!requestMissingMedia)
                    {
                        hasMissingMedia = true;
                        needsAdmissionRetry = true;
                        commands.Add(new CellOverviewDrawCommand(
                            null,
                            GetCellItemFallbackBrush(item),
                            destination,
                            Rect.Empty));
                        continue;
                    }

                    var overviewSource = item.ResolveOverviewPreviewSource(vm.VideoThumbnails);
                    var sourceKey = overviewSource.Source;
                    bool accepted = false;
                    bool globalCapacity = vm.Streamer.CanAcceptViewportBitmapRequest;
                    bool sourceHasCapacity = GetCellOverviewPendingCount(vm, overviewSource) <
                        GetCellOverviewPendingLimit(overviewSource);
                    // Requests go out only when both the per-kind limit and the streamer's global
                    // capacity allow. Otherwise the cell is flagged for admission retry.
                    if (sourceHasCapacity && globalCapacity)
                    {
                        accepted = item.RequestContent(vm.Streamer, vm.VideoThumbnails,
                            view, vm.Board.Settings, priority: 1,
                            forcedPreviewWidth: CellOverviewPreviewDecodeWidth,
                            previewOnly: true,
                            resolvedOverviewPreviewSource: overviewSource);
                        if (accepted)
                            admittedRequestCount++;
                        bitmap = item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails,
                            vm.Board.Settings, view);
                    }
                    else
                    {
                        needsAdmissionRetry = true;
                    }
                    if (bitmap is null)
                    {
                        hasMissingMedia = true;
                        int requestedCellWidth =
                            item.GetOverviewPreviewDecodeWidth(CellOverviewPreviewDecodeWidth);
                        // With no bitmap, the source is recorded as pending when this call's
                        // request was accepted or the streamer already has a preview pending at
                        // the requested width. The cell is then registered as waiting on that
                        // source.
                        bool pending = !string.IsNullOrWhiteSpace(sourceKey) &&
                            vm.Streamer.IsPreviewPending(sourceKey, requestedCellWidth);
                        if (!string.IsNullOrWhiteSpace(sourceKey) && (accepted || pending))
                            pendingSources.Add(sourceKey);
                        else
                        {
                            needsAdmissionRetry = true;
                            // A refusal while both capacity checks passed is reported separately,
                            // so the caller keeps the cell dirty instead of waiting for capacity.
                            if (!string.IsNullOrWhiteSpace(sourceKey) &&
                                sourceHasCapacity && globalCapacity)
                                rejectedDespiteAvailableCapacity = true;
                        }
                    }
                }
                // Bitmaps that are not frozen are replaced by frozen snapshots. A frozen WPF
                // bitmap can be read from the STA worker thread that composes the cell.
                if (bitmap is not null && !bitmap.IsFrozen)
                    bitmap = CreateCellOverviewBitmapSnapshot(bitmap);
                if (bitmap is not null)
                    readyMediaCount++;
            }

            commands.Add(new CellOverviewDrawCommand(
                bitmap,
                GetCellItemFallbackBrush(item),
                destination,
                item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.HasCrop
                    ? item.CropRectNormalized
                    : Rect.Empty));
        }
    }

    /// <summary>
    /// Makes a frozen copy of a bitmap whose longer side is at most 64 pixels. For example, 256x128
    /// gives scale 0.25 and a 64x32 copy, while a 48x32 source is copied at full size.
    /// </summary>
    private static BitmapSource CreateCellOverviewBitmapSnapshot(BitmapSource source)
    {
        const double maximumDimension = 64;
        double scale = Math.Min(1d, maximumDimension / Math.Max(source.PixelWidth, source.PixelHeight));
        var snapshot = new WriteableBitmap(scale < 1d
            ? new TransformedBitmap(source, new ScaleTransform(scale, scale))
            : source);
        snapshot.Freeze();
        return snapshot;
    }

    /// <summary>
    /// Reserves a slot in the shared composition counter, which is incremented first and undone if
    /// the limit is exceeded, so the count stays exact across threads. On success the slot is
    /// released when the asynchronous composition finishes.
    /// </summary>
    private bool TryQueueCellOverviewComposition(
        (int X, int Y) key,
        CellOverviewEntry entry,
        IReadOnlyList<CellOverviewDrawCommand> commands,
        bool isFinal,
        int readyMediaCount)
    {
        if (Interlocked.Increment(ref _pendingCellOverviewCompositions) > MaxPendingCellOverviewCompositions)
        {
            Interlocked.Decrement(ref _pendingCellOverviewCompositions);
            return false;
        }
        entry.CompositionPending = true;
        CompleteCellOverviewCompositionAsync(
            key, entry, commands, isFinal, readyMediaCount);
        return true;
    }

    /// <summary>
    /// Rasterizes the commands' fallback colors into a frozen Bgra32 bitmap. Later commands
    /// overwrite earlier ones where they overlap.
    /// </summary>
    private static BitmapSource ComposeCellFallbackBitmap(
        IReadOnlyList<CellOverviewDrawCommand> commands,
        int pixelWidth = CellOverviewPixelHeight * 2,
        int pixelHeight = CellOverviewPixelHeight)
    {
        int stride = pixelWidth * 4;
        var pixels = new byte[stride * pixelHeight];
        foreach (var command in commands)
        {
            // Brushes that are not solid color brushes fall back to a fixed color.
            var color = (command.Fallback as SolidColorBrush)?.Color ??
                        Color.FromArgb(210, 96, 104, 116);
            // Edges are clamped into the bitmap, and right and bottom are kept at least one pixel
            // past left and top. Every command therefore fills at least one pixel, and the clamp
            // bounds never cross.
            int left = Math.Clamp((int)Math.Floor(command.Destination.Left), 0, pixelWidth - 1);
            int top = Math.Clamp((int)Math.Floor(command.Destination.Top), 0, pixelHeight - 1);
            int right = Math.Clamp((int)Math.Ceiling(command.Destination.Right),
                left + 1, pixelWidth);
            int bottom = Math.Clamp((int)Math.Ceiling(command.Destination.Bottom),
                top + 1, pixelHeight);
            for (int y = top; y < bottom; y++)
            {
                int offset = y * stride + left * 4;
                for (int x = left; x < right; x++)
                {
                    // Bytes are written in blue, green, red, alpha order to match the Bgra32 pixel
                    // format.
                    pixels[offset + 0] = color.B;
                    pixels[offset + 1] = color.G;
                    pixels[offset + 2] = color.R;
                    pixels[offset + 3] = color.A;
                    offset += 4;
                }
            }
        }
        var composed = BitmapSource.Create(pixelWidth, pixelHeight, 96, 96,
            PixelFormats.Bgra32, null, pixels, stride);
        composed.Freeze();
        return composed;
    }

    /// <summary>
    /// Builds fallback-only commands scaled so the whole cell fits the given pixel size. Items are
    /// clipped to the cell as in InspectCellOverview, but no bitmaps are used.
    /// </summary>
    private List<CellOverviewDrawCommand> CreateCellFallbackCommands(
        (int X, int Y) key,
        IReadOnlyList<ImageItemViewModel> items,
        int pixelWidth = CellOverviewPixelHeight * 2,
        int pixelHeight = CellOverviewPixelHeight)
    {
        var cellRect = GetCellWorldRect(key);
        double scaleX = pixelWidth / SceneCellLayout.CellWidth;
        double scaleY = pixelHeight / SceneCellLayout.CellHeight;
        var commands = new List<CellOverviewDrawCommand>(items.Count);
        foreach (var item in items)
        {
            if (!IsCanvasItem(item))
                continue;
            var itemRect = Rect.Intersect(cellRect, item.RotatedWorldAabb);
            if (itemRect.IsEmpty || itemRect.Width <= 0 || itemRect.Height <= 0)
                continue;
            commands.Add(new CellOverviewDrawCommand(
                null,
                GetCellItemFallbackBrush(item),
                new Rect((itemRect.Left - cellRect.Left) * scaleX,
                    (itemRect.Top - cellRect.Top) * scaleY,
                    Math.Max(0.5, itemRect.Width * scaleX),
                    Math.Max(0.5, itemRect.Height * scaleY)),
                Rect.Empty));
        }
        return commands;
    }

    /// <summary>
    /// Composes the cell off the UI thread, then publishes the result on the dispatcher. The
    /// content version is captured before composing so a stale result can be detected.
    /// </summary>
    private async void CompleteCellOverviewCompositionAsync(
        (int X, int Y) key,
        CellOverviewEntry entry,
        IReadOnlyList<CellOverviewDrawCommand> commands,
        bool isFinal,
        int readyMediaCount)
    {
        var uiDispatcher = Dispatcher;
        long contentVersion = entry.ContentVersion;
        BitmapSource bitmap = null;
        Exception compositionError = null;
        bool refreshRequired = false;
        try
        {
            // Failures are caught and passed on to the publish step instead of thrown, so the
            // counter decrement below still runs.
            bitmap = await WicDecode.RunStaWorkAsync(
                    () => ComposeCellOverview(commands), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            compositionError = exception;
        }
        try
        {
            // Hand the result back to the UI thread below render priority.
            await uiDispatcher.InvokeAsync(() =>
            {
                refreshRequired = PublishCellOverviewComposition(
                    key, entry, contentVersion, bitmap, compositionError, isFinal,
                    readyMediaCount);
            }, DispatcherPriority.Background).Task.ConfigureAwait(false);
        }
        finally
        {
            // Releases the slot reserved in TryQueueCellOverviewComposition whether or not
            // publishing succeeded. A redraw is requested only when publishing asks for it.
            Interlocked.Decrement(ref _pendingCellOverviewCompositions);
            if (refreshRequired)
                OnStreamerInvalidated();
        }
    }

    /// <summary>
    /// Applies a finished composition to its cache entry and returns whether another frame should
    /// be drawn.
    /// </summary>
    private bool PublishCellOverviewComposition(
        (int X, int Y) key,
        CellOverviewEntry entry,
        long contentVersion,
        BitmapSource bitmap,
        Exception compositionError,
        bool isFinal,
        int readyMediaCount)
    {
        // A result for an entry that was removed or replaced in the cache is dropped without
        // touching anything.
        if (!_cellOverviewCache.TryGetValue(key, out var current) || !ReferenceEquals(current, entry))
            return false;
        entry.CompositionPending = false;
        // A changed content version means newer media arrived during composition.
        if (entry.ContentVersion != contentVersion)
        {
            // New media arrived while this composition ran. Publish nothing
            // and queue a follow-up.
            entry.Dirty = true;
            QueueCellOverviewRefresh(key);
            return true;
        }
        if (compositionError is null && bitmap is not null)
        {
            entry.Bitmap = bitmap;
            entry.FallbackBitmap = null;
            entry.LastComposedReadyMediaCount = readyMediaCount;
            entry.LastCompositionWasFinal = isFinal;
            // A final composition leaves the cell clean. A non-final one stays dirty when it needs
            // an admission retry or has no pending sources. One with pending sources and no retry
            // flag is left clean.
            entry.Dirty = !isFinal && (entry.NeedsAdmissionRetry || entry.PendingSources.Count == 0);
            return true;
        }
        // Failure keeps the old bitmap and marks the cell dirty. Only real exceptions are logged,
        // and no redraw is requested.
        entry.Dirty = true;
        if (compositionError is not null)
            AppLog.Error("Render", "Could not compose a cell overview bitmap.", compositionError);
        return false;
    }
}
