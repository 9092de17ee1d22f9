/*
 * Returns the scene items whose recorded bounds intersect a world rectangle, searching a fine grid
 * first, then a coarse grid, then an overflow list. The search stops once maxResults items are
 * found or once the budget of examined entries, max(64, maxResults * 16), is spent. Each grid tier
 * also probes at most 48 cells. Duplicates across cells and tiers are filtered through a reused
 * seen-set. The returned list is the same instance on every call, and the next Query clears it, so
 * callers must copy or finish with it before querying again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Controls;

internal sealed class BoundedSceneQuery
{
    /// <summary>
    /// Counts cells probed across both grid tiers in the latest call, including empty cells; Query
    /// resets it at the start.
    /// </summary>
    internal int LastCoordinatesVisited { get; private set; }

    /// <summary>
    /// Counts every bucket entry and overflow item examined, including duplicates and rejected
    /// items; this is the figure checked against the entry budget.
    /// </summary>
    internal int LastEntriesVisited { get; private set; }

    /// <summary>
    /// An item can sit in several cells and in both grids, so this set keeps it from being added
    /// twice; both collections are reused between calls to avoid allocating.
    /// </summary>
    private readonly HashSet<ImageItemViewModel> _seen = new();
    private readonly List<ImageItemViewModel> _result = new();

    internal IReadOnlyList<ImageItemViewModel> Query(
        Dictionary<(int X, int Y), List<ImageItemViewModel>> fineGrid,
        Dictionary<(int X, int Y), List<ImageItemViewModel>> coarseGrid,
        IReadOnlyList<ImageItemViewModel> overflow,
        IReadOnlyDictionary<ImageItemViewModel, BoardCanvas.SceneMembership> memberships,
        Rect worldRect,
        IReadOnlySet<Guid>? excludedIds,
        int maxResults)
    {
        _result.Clear();
        _seen.Clear();
        LastCoordinatesVisited = 0;
        LastEntriesVisited = 0;

        // A non-finite or empty rectangle, or a non-positive limit, yields the just-cleared, empty
        // result list.
        if (!IsFiniteRect(worldRect) || maxResults <= 0)
            return _result;

        // For maxResults 2 the budget is max(64, 32) = 64 entries; for maxResults 10 it is 160.
        int maxEntryVisits = Math.Max(64, maxResults * 16);
        CollectGrid(
            fineGrid,
            SceneCellLayout.GetRange(worldRect, false),
            memberships,
            worldRect,
            excludedIds,
            maxResults,
            maxEntryVisits);

        // The coarse grid is consulted only if the fine tier left room in both the result count
        // and the entry budget.
        if (_result.Count < maxResults && LastEntriesVisited < maxEntryVisits)
        {
            CollectGrid(
                coarseGrid,
                SceneCellLayout.GetRange(worldRect, true),
                memberships,
                worldRect,
                excludedIds,
                maxResults,
                maxEntryVisits);
        }

        if (_result.Count < maxResults && LastEntriesVisited < maxEntryVisits)
        {
            // Overflow items are not indexed by cell, so each one is tested against the rectangle
            // in list order until a limit is hit.
            foreach (ImageItemViewModel item in overflow)
            {
                if (_result.Count >= maxResults)
                    break;
                if (LastEntriesVisited >= maxEntryVisits)
                    break;

                LastEntriesVisited++;
                TryAdd(item, memberships, worldRect, excludedIds);
            }
        }

        return _result;
    }

    /// <summary>
    /// Applied separately to each grid, so one query probes at most 48 fine and 48 coarse cells;
    /// items found only in cells beyond that cap are not returned.
    /// </summary>
    private const int MaxCoordinatesPerTier = 48;

    private void CollectGrid(
        Dictionary<(int X, int Y), List<ImageItemViewModel>> grid,
        SceneCellLayout.CellRange range,
        IReadOnlyDictionary<ImageItemViewModel, BoardCanvas.SceneMembership> memberships,
        Rect worldRect,
        IReadOnlySet<Guid>? excludedIds,
        int maxResults,
        int maxEntryVisits)
    {
        int tierCoordinates = 0;

        // Returning false stops the whole tier walk. A cell with no bucket still counts against
        // the per-tier cap.
        bool Visit(int x, int y)
        {
            if (_result.Count >= maxResults ||
                LastEntriesVisited >= maxEntryVisits ||
                tierCoordinates >= MaxCoordinatesPerTier)
            {
                return false;
            }

            tierCoordinates++;
            LastCoordinatesVisited++;
            if (!grid.TryGetValue((x, y), out List<ImageItemViewModel>? bucket))
                return true;

            foreach (ImageItemViewModel item in bucket)
            {
                if (_result.Count >= maxResults ||
                    LastEntriesVisited >= maxEntryVisits)
                {
                    return false;
                }

                LastEntriesVisited++;
                TryAdd(item, memberships, worldRect, excludedIds);
            }

            return _result.Count < maxResults && LastEntriesVisited < maxEntryVisits;
        }

        // Small ranges: visit every coordinate in row-major order.
        if (range.CellCount <= MaxCoordinatesPerTier)
        {
            for (int y = range.Y0; y <= range.Y1; y++)
            {
                for (int x = range.X0; x <= range.X1; x++)
                {
                    if (!Visit(x, y))
                        return;
                }
            }

            return;
        }

        // Wide ranges: visit growing rings around the range center.
        int centerX = range.X0 + (int)(((long)range.X1 - (long)range.X0) / 2L);
        int centerY = range.Y0 + (int)(((long)range.Y1 - (long)range.Y0) / 2L);
        int maxRadius = Math.Max(
            Math.Max(centerX - range.X0, range.X1 - centerX),
            Math.Max(centerY - range.Y0, range.Y1 - centerY));

        // Each radius walks the square ring of cells at that distance from the center, clipped to
        // the range; radius 0 visits only the center. For a 10 by 10 range, the center is (4, 4),
        // radius 1 adds 8 cells and radius 2 adds 16.
        for (int radius = 0; radius <= maxRadius && tierCoordinates < MaxCoordinatesPerTier; radius++)
        {
            int left = Math.Max(range.X0, centerX - radius);
            int right = Math.Min(range.X1, centerX + radius);
            int top = Math.Max(range.Y0, centerY - radius);
            int bottom = Math.Min(range.Y1, centerY + radius);
            // An edge lies on the ring only if it was not clipped by the range; a clipped edge row
            // was already visited on a smaller ring.
            bool topOnRing = top == centerY - radius;
            bool bottomOnRing = bottom == centerY + radius;
            bool leftOnRing = left == centerX - radius;
            bool rightOnRing = right == centerX + radius;

            for (int x = left; x <= right; x++)
            {
                if (topOnRing && !Visit(x, top))
                    return;
                // At radius 0 the top and bottom rows coincide, so this check keeps the center
                // from being visited twice.
                if (bottomOnRing && bottom != top && !Visit(x, bottom))
                    return;
            }

            // Rows and columns clipped by the range edge were visited on smaller rings, so only
            // edges lying on this ring are walked, and the sides skip rows already covered.
            for (int y = topOnRing ? top + 1 : top; y <= (bottomOnRing ? bottom - 1 : bottom); y++)
            {
                if (leftOnRing && !Visit(left, y))
                    return;
                // Likewise skips the second column when the ring collapses to a single column.
                if (rightOnRing && right != left && !Visit(right, y))
                    return;
            }
        }
    }

    private void TryAdd(
        ImageItemViewModel item,
        IReadOnlyDictionary<ImageItemViewModel, BoardCanvas.SceneMembership> memberships,
        Rect worldRect,
        IReadOnlySet<Guid>? excludedIds)
    {
        // The seen check comes first, so excluded or out-of-bounds items are also remembered and
        // cost no further membership lookups if met again.
        if (!_seen.Add(item))
            return;

        if (excludedIds?.Contains(item.Id) == true)
            return;

        // Items with no membership entry or with non-finite bounds are dropped rather than tested.
        if (!memberships.TryGetValue(item, out BoardCanvas.SceneMembership membership) ||
            !IsFiniteRect(membership.Bounds) ||
            !membership.Bounds.IntersectsWith(worldRect))
        {
            return;
        }

        _result.Add(item);
    }

    /// <summary>
    /// The IsEmpty test comes first because an empty Rect stores infinite sizes; NaN or infinite
    /// coordinates are rejected as well.
    /// </summary>
    private static bool IsFiniteRect(Rect rect)
        => !rect.IsEmpty &&
           double.IsFinite(rect.X) &&
           double.IsFinite(rect.Y) &&
           double.IsFinite(rect.Width) &&
           double.IsFinite(rect.Height) &&
           rect.Width >= 0d &&
           rect.Height >= 0d;
}
