/*
 * Maintains a spatial index of board items for viewport and hit queries, and also turns
 * mouse-wheel input into a cursor-anchored smooth zoom target. Each indexed item goes into the
 * fine grid, the coarse grid, or an overflow set, depending on how many cells its bounds span, and
 * its SceneMembership records exactly where it went so it can be removed later. EnsureSceneIndex
 * rebuilds everything when the index is dirty or the board changes. The incremental methods patch
 * individual items and then re-index their frame or group ancestors, because those bounds are
 * derived from their children. Queries gather candidates from overflow and both grids, keep only
 * exact intersections, order them by Z, and cache the last result until any index change
 * invalidates it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace InRef.Controls
{
    public sealed partial class BoardCanvas : FrameworkElement
    {
        /// <summary>
        /// Zoom is applied only when no pan, drag, selection, link, transform, eraser, snip,
        /// eyedropper, pen or sized-placement gesture is active. In every case the event is marked
        /// handled, so the wheel is swallowed while a gesture runs.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_panning && !_draggingItem && !_pendingItemDrag && !_boxSelecting && !_boxSelectionArmed && !_draggingGroupPolyPoint && !_draggingLink && !_transformDragging && !_eraserDragging && !_snipDragging && !_eyedropperGradientDragging && !IsPenDrawing && (_toolManager.ActiveTool is not InRef.Tools.Placement.BoardItemPlacementTool { IsDrawingSizedItem: true }))
            {
                // Hover state is cleared because the content under the cursor moves as soon as the
                // scale changes.
                _hoverItem      = null;
                CloseHoverTooltip();
                ZoomAtScreenPoint(e.Delta, e.GetPosition(this));
                e.Handled = true;
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns true only when a new animation target was set. A wheel delta of 120 is one
        /// standard notch, and the delta is clamped to eight notches either way; a delta of 240
        /// gives steps 2. No-op outcomes are recorded separately from real zooms.
        /// </summary>
        public bool ZoomAtScreenPoint(double wheelDelta, Point screen)
        {
            double steps = Math.Clamp(wheelDelta / 120.0, -8.0, 8.0);
            if (Math.Abs(steps) < 0.000000001)
                return false;

            // Computes WheelZoomNotchFactor raised to the power steps through exp and log, so
            // fractional steps from high-resolution wheels scale smoothly.
            double requestedBase = Math.Exp(Math.Log(WheelZoomNotchFactor) * steps);
            int direction = Math.Sign(steps);
            double visibleScale = WorldScale;
            // While an animation is running, further notches in the same direction compound on the
            // pending target rather than on the visible scale. Reversing direction restarts from
            // what is currently shown.
            bool chain = _smoothZoomActive && direction == _smoothZoomLastDirection;
            double baseScale = chain ? _smoothZoomTargetScale : visibleScale;
            Matrix baseMatrix = chain ? _smoothZoomTargetMatrix : _worldToScreen;
            double requestedScale = Math.Clamp(baseScale * requestedBase,
                MinWorldScale, MaxWorldScale);
            // A request that clamping to MinWorldScale or MaxWorldScale leaves unchanged is
            // recorded as a no-op and starts no animation.
            if (Math.Abs(requestedScale - baseScale) <= baseScale * 1e-12)
            {
                RecordRealMouseNoOpWheelInputEvent();
                return false;
            }

            // The gap between the target and the visible scale is bounded in log space: below by a
            // fixed constant and above by SmoothZoomMaximumTargetLeadLogScale. This keeps rapid
            // scrolling from pushing the target arbitrarily far ahead of the animation.
            double requestedLogDelta = Math.Log(requestedScale / visibleScale);
            double interactiveLogDelta = Math.Clamp(requestedLogDelta,
                -0.91,
                SmoothZoomMaximumTargetLeadLogScale);
            double interactiveScale = Math.Clamp(visibleScale * Math.Exp(interactiveLogDelta),
                MinWorldScale, MaxWorldScale);
            // After bounding the lead, the target may equal the base scale, which is also a no-op.
            if (Math.Abs(interactiveScale - baseScale) <= baseScale * 1e-12)
            {
                RecordRealMouseNoOpWheelInputEvent();
                return false;
            }

            MarkNavigationActivity();
            // Scaling the base offset around the cursor keeps the world point under the cursor
            // fixed. Example: base scale 1, offset 0, cursor at x 100, target scale 2 gives ratio
            // 2 and offset -100, so world x 100 still maps to 100·2−100 = 100. MinWorldScale
            // guards the division.
            double ratio = interactiveScale / Math.Max(MinWorldScale, baseScale);
            _smoothZoomTargetMatrix = new Matrix(
                interactiveScale, 0.0, 0.0, interactiveScale,
                screen.X + (baseMatrix.OffsetX - screen.X) * ratio,
                screen.Y + (baseMatrix.OffsetY - screen.Y) * ratio);
            _smoothZoomTargetScale = interactiveScale;
            _smoothZoomLastDirection = direction;
            StartSmoothZoomAnimation();
            RecordRealMouseInputEvent(true, null, _smoothZoomTargetScale);
            return true;
        }


        /// <summary>
        /// Counts full rebuilds, so performance checks can see how often incremental updates fell
        /// back to EnsureSceneIndex.
        /// </summary>
        internal int PerformanceSceneIndexFullRebuildCount => _sceneIndexFullRebuildCount;

        /// <summary>
        /// Defers the rebuild to the next EnsureSceneIndex call, but drops the cached query and the
        /// cell overviews now because they describe the old index.
        /// </summary>
        private void MarkSceneIndexDirty()
        {
            _sceneIndexDirty = true;
            InvalidateSceneQueryCache();
            ResetCellOverviews();
        }

        private void InvalidateSceneQueryCache()
        {
            _cachedSceneQueryRect = Rect.Empty;
            _cachedSceneQueryResult = null;
        }

        /// <summary>
        /// Does nothing when the index is clean and was built for this same board. Otherwise every
        /// structure is cleared and rebuilt. The children map and parent records must exist before
        /// any item is indexed, because frame and group bounds are computed from children. One
        /// shared bounds cache lets each group's union be computed only once per rebuild.
        /// </summary>
        private void EnsureSceneIndex(InRef.ViewModels.BoardViewModel board)
        {
            if (!_sceneIndexDirty && ReferenceEquals(_indexedBoard, board)) return;
            _sceneIndexFullRebuildCount++;
            _indexedBoard = board;
            _sceneIndexDirty = false;
            _sceneCells.Clear();
            _sceneCoarseCells.Clear();
            _sceneOverflow.Clear();
            _sceneMembership.Clear();
            _sceneCoverageBounds = Rect.Empty;
            // Coverage starts Empty but valid, and stays valid until some item has unusable
            // bounds.
            _sceneCoverageBoundsValid = true;
            _sceneParentByItem.Clear();
            ResetCellOverviews();
            InvalidateSceneQueryCache();
            _sceneAllItems = GetCanvasItems(board).OrderBy(item => item.Z).ToList();
            // ToDictionary throws if two canvas items share an Id.
            _sceneItemsById = _sceneAllItems.ToDictionary(item => item.Id);
            _sceneChildrenByParent = BuildChildrenByParent(_sceneAllItems);
            foreach (var item in _sceneAllItems)
                _sceneParentByItem[item] = item.ParentId;
            var cache = new Dictionary<Guid, Rect>();
            foreach (var item in _sceneAllItems)
                IndexSceneItem(item, cache);
        }

        /// <summary>
        /// Inserts one new item without a full rebuild. It returns false when the index is dirty,
        /// belongs to another board, already knows the item, or when any step throws; a false
        /// result means the incremental insert did not complete. An item that is not a canvas item
        /// returns true without being indexed.
        /// </summary>
        private bool TryAddSceneItemIncrementally(
            InRef.ViewModels.BoardViewModel board,
            InRef.ViewModels.ImageItemViewModel item)
        {
            if (_sceneIndexDirty || !ReferenceEquals(_indexedBoard, board) ||
                _sceneItemsById.ContainsKey(item.Id) || _sceneMembership.ContainsKey(item))
                return false;
            try
            {
                InvalidateSceneQueryCache();
                if (!IsCanvasItem(board, item))
                    return true;

                _sceneItemsById.Add(item.Id, item);
                _sceneParentByItem[item] = item.ParentId;
                if (item.ParentId is { } parentId)
                {
                    if (!_sceneChildrenByParent.TryGetValue(parentId, out var siblings))
                        _sceneChildrenByParent[parentId] = siblings = [];
                    siblings.Add(item);
                }
                // Binary search for the first position whose Z is greater than the item's Z, so
                // equal-Z items land after existing ones. Example: Zs [1,2,2,5] with a new Z of 2
                // give insertAt 3.
                int insertAt = 0, high = _sceneAllItems.Count;
                while (insertAt < high)
                {
                    int low = insertAt + (high - insertAt) / 2;
                    if (_sceneAllItems[low].Z <= item.Z) insertAt = low + 1; else high = low;
                }
                _sceneAllItems.Insert(insertAt, item);

                var cache = new Dictionary<Guid, Rect>();
                IndexSceneItem(item, cache);
                if (_sceneMembership.TryGetValue(item, out var itemMembership))
                    InvalidateCellOverviewMembership(itemMembership);

                // Every frame or group ancestor's bounds may grow with the new child, so each one
                // is removed and re-indexed. The id set stops on parent cycles, and the walk ends
                // at the first id missing from the index.
                Guid? ancestorId = item.ParentId;
                var updatedAncestors = new HashSet<Guid>();
                while (ancestorId is { } current && updatedAncestors.Add(current) &&
                       _sceneItemsById.TryGetValue(current, out var ancestor))
                {
                    if (_sceneMembership.TryGetValue(ancestor, out var ancestorMembership))
                    {
                        InvalidateCellOverviewMembership(ancestorMembership);
                        RemoveSceneItem(ancestor, ancestorMembership);
                        IndexSceneItem(ancestor, cache);
                        if (_sceneMembership.TryGetValue(ancestor, out var updatedAncestorMembership))
                            InvalidateCellOverviewMembership(updatedAncestorMembership);
                    }
                    ancestorId = ancestor.ParentId;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves an indexed item to its new parent in the children map, then re-indexes both the
        /// old and the new ancestor chains. It returns false when the item's indexed state
        /// disagrees with whether it should be a canvas item, or when its id or parent record is
        /// missing; those cases need a different path.
        /// </summary>
        private bool TryUpdateSceneItemParent(
            InRef.ViewModels.ImageItemViewModel item)
        {
            if (_sceneIndexDirty || _indexedBoard is null)
                return false;

            bool isIndexed = _sceneMembership.ContainsKey(item);
            bool shouldBeIndexed = IsCanvasItem(_indexedBoard, item);
            if (isIndexed != shouldBeIndexed)
                return false;
            // Nothing to do for items that are not scene-indexed (e.g. filtered off the canvas).
            if (!isIndexed)
                return true;

            bool indexedById = _sceneItemsById.ContainsKey(item.Id);
            if (!indexedById || !_sceneParentByItem.TryGetValue(item, out var previousParent))
                return false;

            var currentParent = item.ParentId;
            if (previousParent == currentParent)
                return true;

            if (previousParent is { } previous &&
                _sceneChildrenByParent.TryGetValue(previous, out var previousSiblings))
            {
                previousSiblings.Remove(item);
                if (previousSiblings.Count == 0)
                    _sceneChildrenByParent.Remove(previous);
            }
            if (currentParent is { } current)
            {
                if (!_sceneChildrenByParent.TryGetValue(current, out var currentSiblings))
                    _sceneChildrenByParent[current] = currentSiblings = [];
                // The Contains check keeps the item from being listed twice if it already sits
                // under the new parent.
                if (!currentSiblings.Contains(item))
                    currentSiblings.Add(item);
            }
            _sceneParentByItem[item] = currentParent;

            // All affected groups are removed before any is re-indexed. IndexSceneItem overwrites
            // the membership entry without clearing old cells, so skipping the removal would leave
            // stale grid entries.
            var affected = new List<InRef.ViewModels.ImageItemViewModel>();
            var seenAncestors = new HashSet<Guid>();
            CollectAncestorChain(previousParent, affected, seenAncestors);
            CollectAncestorChain(currentParent, affected, seenAncestors);
            foreach (var group in affected)
            {
                if (_sceneMembership.TryGetValue(group, out var membership))
                {
                    InvalidateCellOverviewMembership(membership);
                    RemoveSceneItem(group, membership);
                }
            }
            var cache = new Dictionary<Guid, Rect>();
            foreach (var group in affected)
            {
                IndexSceneItem(group, cache);
                if (_sceneMembership.TryGetValue(group, out var membership))
                    InvalidateCellOverviewMembership(membership);
            }
            InvalidateSceneQueryCache();
            return true;
        }


        /// <summary>
        /// Walks up from parentId, preferring the parent recorded in the index over the live
        /// ParentId, so the old chain can still be found after the item's ParentId changed. The
        /// visited set is shared across calls, so an ancestor common to both chains is collected
        /// once.
        /// </summary>
        private void CollectAncestorChain(
            Guid? parentId,
            List<InRef.ViewModels.ImageItemViewModel> destination,
            HashSet<Guid> visited)
        {
            while (parentId is { } currentId && visited.Add(currentId) &&
                   _sceneItemsById.TryGetValue(currentId, out var group))
            {
                destination.Add(group);
                parentId = _sceneParentByItem.TryGetValue(group, out var indexedParent)
                    ? indexedParent : group.ParentId;
            }
        }

        /// <summary>
        /// Re-indexes a single moved or resized item plus its ancestors. It does nothing if the
        /// item is not currently indexed. An item that stopped being a canvas item is dropped from
        /// the Z list and the id map instead of being re-indexed.
        /// </summary>
        private void UpdateSceneItemGeometry(InRef.ViewModels.ImageItemViewModel item)
        {
            if (_sceneIndexDirty || _indexedBoard is null || !_sceneMembership.TryGetValue(item, out var old)) return;
            InvalidateCellOverviewMembership(old);
            RemoveSceneItem(item, old);
            var cache = new Dictionary<Guid, Rect>();
            if (IsCanvasItem(_indexedBoard, item))
            {
                IndexSceneItem(item, cache);
                if (_sceneMembership.TryGetValue(item, out var updatedItemMembership)) InvalidateCellOverviewMembership(updatedItemMembership);
            }
            else
            {
                _sceneAllItems.Remove(item);
                _sceneItemsById.Remove(item.Id);
            }
            // Only the structural ancestors can own an unbounded frame/group AABB.
            // Recompute them directly instead of rebuilding the whole board's ancestry cache.
            Guid? ancestorId = item.ParentId;
            var updatedAncestors = new HashSet<Guid>();
            while (ancestorId is { } currentId && updatedAncestors.Add(currentId) &&
                   _sceneItemsById.TryGetValue(currentId, out var ancestor))
            {
                if (_sceneMembership.TryGetValue(ancestor, out var oldAncestor))
                {
                    InvalidateCellOverviewMembership(oldAncestor);
                    RemoveSceneItem(ancestor, oldAncestor);
                    IndexSceneItem(ancestor, cache);
                    if (_sceneMembership.TryGetValue(ancestor, out var updatedAncestor)) InvalidateCellOverviewMembership(updatedAncestor);
                }
                ancestorId = ancestor.ParentId;
            }
            InvalidateSceneQueryCache();
        }

        /// <summary>
        /// Batch form of UpdateSceneItemGeometry. Dirty items that are not indexed are skipped, and
        /// each remaining item is gathered with its whole ancestor chain into reused scratch
        /// collections. Everything gathered is removed before anything is re-indexed, for the same
        /// stale-cell reason as in TryUpdateSceneItemParent.
        /// </summary>
        private void UpdateSceneItemsGeometry(
            IReadOnlyCollection<InRef.ViewModels.ImageItemViewModel> dirtyItems)
        {
            if (_sceneIndexDirty || _indexedBoard is null || dirtyItems.Count == 0)
                return;

            var affected = _sceneGeometryAffectedScratch;
            affected.Clear();
            foreach (var item in dirtyItems)
            {
                if (!_sceneMembership.ContainsKey(item))
                    continue;
                affected.Add(item);
                Guid? ancestorId = item.ParentId;
                var seenAncestors = _sceneGeometryAncestorIdsScratch;
                seenAncestors.Clear();
                while (ancestorId is { } currentId && seenAncestors.Add(currentId) &&
                       _sceneItemsById.TryGetValue(currentId, out var ancestor))
                {
                    affected.Add(ancestor);
                    ancestorId = ancestor.ParentId;
                }
            }
            if (affected.Count == 0)
                return;

            foreach (var item in affected)
            {
                if (_sceneMembership.TryGetValue(item, out var membership))
                {
                    InvalidateCellOverviewMembership(membership);
                    RemoveSceneItem(item, membership);
                }
            }
            // Selections are usually small, but large structural selections share one
            // ancestry cache instead of recomputing a group's descendants item by item.
            var cache = _sceneGeometryBoundsScratch;
            cache.Clear();
            foreach (var item in affected)
            {
                if (!IsCanvasItem(_indexedBoard, item))
                    continue;
                IndexSceneItem(item, cache);
                if (_sceneMembership.TryGetValue(item, out var updatedMembership))
                    InvalidateCellOverviewMembership(updatedMembership);
            }
            // Scratch collections are cleared afterwards so they hold no item references between
            // calls.
            affected.Clear();
            cache.Clear();
            InvalidateSceneQueryCache();
        }

        /// <summary>
        /// Re-sorts only a clean index, since a dirty one is sorted again during the rebuild
        /// anyway.
        /// </summary>
        private void UpdateSceneItemZOrder()
        {
            if (!_sceneIndexDirty)
                _sceneAllItems = _sceneAllItems.OrderBy(item => item.Z).ToList();
            // Query ordering follows _sceneAllItems.
            InvalidateSceneQueryCache();
        }


        /// <summary>
        /// Registers the membership before computing bounds, then places the item. Non-finite
        /// bounds send it to overflow and make coverage inexact. Bounds spanning 1 to
        /// MaxIndexedCellsPerItem fine cells go to the fine grid; otherwise the coarse grid is
        /// tried under the same limit; anything larger goes to overflow.
        /// </summary>
        private void IndexSceneItem(
            InRef.ViewModels.ImageItemViewModel item,
            Dictionary<Guid, Rect> structuralBoundsCache)
        {
            var membership = new SceneMembership();
            _sceneMembership[item] = membership;
            var bounds = GetSceneIndexBounds(
                item, structuralBoundsCache, new HashSet<Guid>());
            membership.Bounds = bounds;
            if (!IsFiniteUsableRect(bounds))
            {
                // A coverage rect cannot be exact when any visual participant is unusable.
                _sceneCoverageBoundsValid = false;
                membership.IsOverflow = true;
                _sceneOverflow.Add(item);
                return;
            }
            // Rect.Union on an Empty rect yields the other rect, so the first item seeds the
            // coverage.
            _sceneCoverageBounds.Union(bounds);

            var fineRange = SceneCellLayout.GetRange(bounds);
            if (fineRange.CellCount > 0 && fineRange.CellCount <= MaxIndexedCellsPerItem)
            {
                AddToGrid(_sceneCells, item, membership, fineRange);
                return;
            }
            var coarseRange = SceneCellLayout.GetRange(bounds, coarse: true);
            if (coarseRange.CellCount > 0 && coarseRange.CellCount <= MaxIndexedCellsPerItem)
            {
                membership.UsesCoarseCells = true;
                AddToGrid(_sceneCoarseCells, item, membership, coarseRange);
            }
            else
            {
                membership.IsOverflow = true;
                _sceneOverflow.Add(item);
            }
        }

        /// <summary>
        /// Adds the item to every cell of the inclusive range, creating buckets on demand. Each
        /// cell is recorded on the membership so removal can visit exactly those cells.
        /// </summary>
        private static void AddToGrid(
            Dictionary<(int X, int Y), List<InRef.ViewModels.ImageItemViewModel>> grid,
            InRef.ViewModels.ImageItemViewModel item,
            SceneMembership membership,
            SceneCellLayout.CellRange range)
        {
            for (int y = range.Y0; y <= range.Y1; y++)
            for (int x = range.X0; x <= range.X1; x++)
            {
                if (!grid.TryGetValue((x, y), out var bucket))
                    grid[(x, y)] = bucket = [];
                bucket.Add(item);
                membership.Cells.Add((x, y));
            }
        }

        /// <summary>
        /// Uses UsesCoarseCells to pick the grid the cells were recorded in. Buckets that become
        /// empty are deleted, so sparse scans visit only occupied cells.
        /// </summary>
        private void RemoveSceneItem(
            InRef.ViewModels.ImageItemViewModel item,
            SceneMembership membership)
        {
            var grid = membership.UsesCoarseCells ? _sceneCoarseCells : _sceneCells;
            foreach (var cell in membership.Cells)
            {
                if (!grid.TryGetValue(cell, out var bucket)) continue;
                bucket.Remove(item);
                if (bucket.Count == 0) grid.Remove(cell);
            }
            if (membership.IsOverflow) _sceneOverflow.Remove(item);
            _sceneMembership.Remove(item);
        }

        /// <summary>
        /// Leaf items use their stroke-aware visual AABB. A frame or group uses the union of its
        /// children's usable bounds, memoised per Id in the cache. A childless group, or one with
        /// no usable child bounds, falls back to its own RotatedWorldAabb. The visiting set breaks
        /// parent cycles by returning the own AABB, and that fallback is not cached.
        /// </summary>
        private Rect GetSceneIndexBounds(
            InRef.ViewModels.ImageItemViewModel item,
            Dictionary<Guid, Rect> cache,
            HashSet<Guid> visiting)
        {
            if (item.Kind is not (InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Frame
                or InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Group))
                return GetStrokeAwareVisualWorldAabb(item, ViewModel?.ImageFramesEnabled == true);
            if (cache.TryGetValue(item.Id, out var cached)) return cached;
            if (!visiting.Add(item.Id)) return item.RotatedWorldAabb;
            Rect? result = null;
            if (_sceneChildrenByParent.TryGetValue(item.Id, out var children))
            {
                foreach (var child in children)
                {
                    var childBounds = GetSceneIndexBounds(child, cache, visiting);
                    if (IsFiniteUsableRect(childBounds))
                        result = result is { } current
                            ? Rect.Union(current, childBounds) : childBounds;
                }
            }
            visiting.Remove(item.Id);
            return cache[item.Id] = result ?? item.RotatedWorldAabb;
        }

        /// <summary>
        /// Ensures the index, then answers in one of three ways: a whole-board fast path, a cached
        /// repeat of the last query, or a grid scan with exact filtering. Scan results live in a
        /// reused scratch list, so a later query overwrites the list a caller received earlier.
        /// </summary>
        private IReadOnlyList<InRef.ViewModels.ImageItemViewModel> QuerySceneItems(
            InRef.ViewModels.BoardViewModel board,
            Rect worldRect,
            bool preserveZOrder = true)
        {
            EnsureSceneIndex(board);
            if (!IsFiniteUsableRect(worldRect))
                return Array.Empty<InRef.ViewModels.ImageItemViewModel>();

            // When every item is indexed and the query contains the exact coverage of all of them,
            // the Z-sorted full list is returned without any per-item test.
            if (_sceneCoverageBoundsValid &&
                !_sceneCoverageBounds.IsEmpty &&
                _sceneMembership.Count == _sceneAllItems.Count &&
                worldRect.Contains(_sceneCoverageBounds))
            {
                _lastSceneQueryMetrics = new(true, 0, 0, false, 0, 0, false, 0,
                    _sceneAllItems.Count, _sceneAllItems.Count);
                return _sceneAllItems;
            }
            // A repeat query with the same rect and the same ordering mode reuses the cached list
            // and only flags the metrics as a cache hit.
            if (_cachedSceneQueryResult is not null &&
                _cachedSceneQueryRect == worldRect &&
                _cachedSceneQueryPreservesZOrder == preserveZOrder)
            {
                _lastSceneQueryMetrics = _lastSceneQueryMetrics with { CacheHit = true };
                return _cachedSceneQueryResult;
            }
            var found = _sceneQueryFoundScratch;
            found.Clear();
            foreach (var item in _sceneOverflow)
            {
                if (_sceneMembership.TryGetValue(item, out var membership) &&
                    IsFiniteUsableRect(membership.Bounds) &&
                    membership.Bounds.IntersectsWith(worldRect))
                    found.Add(item);
            }
            var fine = CollectGridCandidates(
                _sceneCells, SceneCellLayout.GetRange(worldRect), found);
            var coarse = CollectGridCandidates(
                _sceneCoarseCells,
                SceneCellLayout.GetRange(worldRect, coarse: true),
                found);
            // Taken before filtering, so metrics report the conservative candidate count from the
            // cell tests.
            int candidateCount = found.Count;
            // Containment cell tests are conservative. Keep only items whose exact
            // stroke-aware AABB genuinely intersects the exact query rect.
            found.RemoveWhere(item =>
                !_sceneMembership.TryGetValue(item, out var membership) ||
                !IsFiniteUsableRect(membership.Bounds) ||
                !membership.Bounds.IntersectsWith(worldRect));
            var ordered = preserveZOrder
                ? OrderSceneQueryResults(found, _sceneQueryOrderedScratch)
                : CopySceneQueryResults(found, _sceneQueryOrderedScratch, false);
            _lastSceneQueryMetrics = new(false,
                fine.CoordinatesVisited, fine.OccupiedCellsVisited, fine.SparseScan,
                coarse.CoordinatesVisited, coarse.OccupiedCellsVisited,
                coarse.SparseScan,
                _sceneOverflow.Count, candidateCount, ordered.Count);
            CacheSceneQuery(worldRect, ordered, preserveZOrder);
            return ordered;
        }

        /// <summary>
        /// Orders results by Z. Sets under 256 items, or boards more than 16 times larger than the
        /// set, are sorted directly; otherwise the already-sorted board list is scanned. Example:
        /// 300 found on a 4000-item board scans (4000 ≤ 4800), while on a 6000-item board it sorts.
        /// </summary>
        private List<InRef.ViewModels.ImageItemViewModel> OrderSceneQueryResults(
            HashSet<InRef.ViewModels.ImageItemViewModel> found,
            List<InRef.ViewModels.ImageItemViewModel>? reusable)
        {
            if (found.Count == 0)
            {
                reusable?.Clear();
                return reusable ?? [];
            }
            // Small or sparse query sets are sorted directly; large dense sets scan the
            // board's already-sorted z-order instead.
            if (found.Count < 256 || _sceneAllItems.Count > (long)found.Count * 16L)
            {
                return CopySceneQueryResults(found, reusable, true);
            }

            var ordered = reusable ?? new List<InRef.ViewModels.ImageItemViewModel>(found.Count);
            ordered.Clear();
            if (ordered.Capacity < found.Count)
                ordered.Capacity = found.Count;
            foreach (var item in _sceneAllItems)
            {
                if (found.Contains(item)) ordered.Add(item);
            }
            return ordered;
        }

        /// <summary>
        /// Copies the set into the reusable list, growing capacity once. Items with equal Z have no
        /// guaranteed relative order after the sort.
        /// </summary>
        private static List<InRef.ViewModels.ImageItemViewModel> CopySceneQueryResults(
            HashSet<InRef.ViewModels.ImageItemViewModel> found,
            List<InRef.ViewModels.ImageItemViewModel>? reusable,
            bool sortByZ)
        {
            var ordered = reusable ?? new List<InRef.ViewModels.ImageItemViewModel>(found.Count);
            ordered.Clear();
            if (ordered.Capacity < found.Count) ordered.Capacity = found.Count;
            ordered.AddRange(found);
            if (sortByZ) ordered.Sort((left, right) => left.Z.CompareTo(right.Z));
            return ordered;
        }

        /// <summary>
        /// Adds every item from cells inside the range. Ranges up to MaxCoordinateCellsPerQuery
        /// probe each coordinate, and the reported coordinate count is clamped to int. Larger
        /// ranges iterate the occupied cells instead. An empty range returns default metrics.
        /// </summary>
        private GridQueryMetrics CollectGridCandidates(
            Dictionary<(int X, int Y), List<InRef.ViewModels.ImageItemViewModel>> grid,
            SceneCellLayout.CellRange range,
            HashSet<InRef.ViewModels.ImageItemViewModel> found)
        {
            if (range.CellCount <= 0) return default;
            if (range.CellCount <= MaxCoordinateCellsPerQuery)
            {
                int occupied = 0;
                for (int y = range.Y0; y <= range.Y1; y++)
                for (int x = range.X0; x <= range.X1; x++)
                {
                    if (!grid.TryGetValue((x, y), out var bucket)) continue;
                    occupied++;
                    foreach (var item in bucket) found.Add(item);
                }
                return new((int)System.Math.Min((long)int.MaxValue, range.CellCount), occupied, false);
            }

            // Very large viewports may cover far more coordinates than are occupied. Scan the
            // already-built sparse map once instead of spending all time on empty coordinates.
            int occupiedVisited = 0, selected = 0;
            foreach (var item in grid)
            {
                occupiedVisited++;
                if (!range.Contains(item.Key.X, item.Key.Y)) continue;
                selected++;
                foreach (var candidate in item.Value) found.Add(candidate);
            }
            return new GridQueryMetrics(occupiedVisited, selected, true);
        }

        private void CacheSceneQuery(
            Rect worldRect,
            IReadOnlyList<InRef.ViewModels.ImageItemViewModel> result,
            bool preservesZOrder)
        {
            _cachedSceneQueryRect = worldRect;
            _cachedSceneQueryResult = result;
            _cachedSceneQueryPreservesZOrder = preservesZOrder;
        }

        /// <summary>
        /// Ensures the index, then hands the raw grids and membership to the bounded query object.
        /// This path neither reads nor fills the single-result query cache.
        /// </summary>
        internal IReadOnlyList<InRef.ViewModels.ImageItemViewModel> QuerySceneItemsBounded(
            InRef.ViewModels.BoardViewModel board,
            Rect worldRect,
            IReadOnlySet<Guid> excludedIds,
            int maxResults)
        {
            EnsureSceneIndex(board);
            return _boundedSceneQuery.Query(
                _sceneCells, _sceneCoarseCells, _sceneOverflow, _sceneMembership,
                worldRect, excludedIds, maxResults);
        }

        /// <summary>
        /// Converts the screen radius into world units, flooring the scale and keeping at least 1
        /// world unit. Example: 64 px at scale 2 gives a 32-unit radius, so the query is a 64-unit
        /// square centred on the point.
        /// </summary>
        internal IReadOnlyList<InRef.ViewModels.ImageItemViewModel> QuerySceneItemsNearPoint(
            InRef.ViewModels.BoardViewModel board,
            Point world,
            double screenRadius = 64.0)
        {
            double radiusWorld = Math.Max(1.0,
                screenRadius / Math.Max(SmoothZoomSnapLogScale, WorldScale));
            return QuerySceneItems(board, new Rect(
                world.X - radiusWorld, world.Y - radiusWorld,
                radiusWorld * 2.0, radiusWorld * 2.0));
        }

        /// <summary>
        /// Returns true conservatively when the video's bounds are unusable or have zero area.
        /// Otherwise it returns true if any higher-Z, sufficiently opaque, canvas-rendered,
        /// effectively visible item's bounds intersect the video. Z order is not requested because
        /// only existence matters.
        /// </summary>
        internal bool HasVisibleHigherZOverlap(
            InRef.ViewModels.BoardViewModel board,
            InRef.ViewModels.ImageItemViewModel video)
        {
            bool includeFrameStroke = ViewModel?.ImageFramesEnabled == true;
            var videoBounds = GetStrokeAwareVisualWorldAabb(video, includeFrameStroke);
            if (!IsFiniteUsableRect(videoBounds) ||
                videoBounds.Width <= 0d || videoBounds.Height <= 0d)
                return true;
            foreach (var other in QuerySceneItems(board, videoBounds, false))
            {
                if (other.Id == video.Id || other.Z <= video.Z ||
                    other.Opacity <= SmoothZoomSnapLogScale ||
                    !InRef.ViewModels.OutlinerItemKinds.RendersOnBoardCanvas(other.Kind) ||
                    !board.IsOutlinerEffectivelyVisible(other))
                    continue;
                var otherBounds = GetStrokeAwareVisualWorldAabb(other, includeFrameStroke);
                if (IsFiniteUsableRect(otherBounds) &&
                    otherBounds.IntersectsWith(videoBounds))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the index's live dictionary, not a copy, so changes a caller makes alter the
        /// index itself.
        /// </summary>
        internal Dictionary<Guid, List<InRef.ViewModels.ImageItemViewModel>>
            GetSceneChildrenByParent(InRef.ViewModels.BoardViewModel board)
        {
            EnsureSceneIndex(board);
            return _sceneChildrenByParent;
        }

        internal IReadOnlyDictionary<Guid, InRef.ViewModels.ImageItemViewModel>
            GetSceneItemsById(InRef.ViewModels.BoardViewModel board)
        {
            EnsureSceneIndex(board);
            return _sceneItemsById;
        }

        /// <summary>
        /// Counts items that are not missing and are images, videos or models.
        /// </summary>
        private static int CountOverviewMediaItems(
            IReadOnlyList<InRef.ViewModels.ImageItemViewModel> items)
        {
            int count = 0;
            foreach (var item in items)
            {
                if (!item.IsMissing &&
                    item.Kind is InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Image
                        or InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Video
                        or InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Model)
                    count++;
            }
            return count;
        }

    }
}
