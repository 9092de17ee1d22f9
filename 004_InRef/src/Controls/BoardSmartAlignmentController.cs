/*
 * Computes and applies the smart-alignment snap while board items are being moved, and keeps the
 * chosen proposal so its guides can be drawn. UpdateAndSnap unions the hit bounds of the moving
 * roots and queries nearby scene items around nine anchor points on that union. It leaves out the
 * moving items, their descendants and their ancestors, and drops nearly invisible or degenerate
 * items. The remaining candidates go to the planner, whose proposal is stored as the preview, and
 * the roots are shifted by its offset. DrawGuides reads only that preview, which each update and
 * Clear reset.
 */
using System.Windows;
using System.Windows.Media;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Short-lived transactional view state for board smart alignment. The pure
/// planner owns the mathematical decision; this adapter gathers a bounded and
/// spatially refined candidate set and materializes/draws the selected proof.
/// </summary>
internal sealed class BoardSmartAlignmentController
{
    /// <summary>
    /// There are nine anchors of up to 24 results each, so up to 216 raw hits, but duplicates are
    /// skipped and collection stops at 96.
    /// </summary>
    private const int MaximumCandidates = 96;
    private const int CandidatesPerAnchor = 24;
    /// <summary>
    /// The neighbour radius and snap tolerance are in screen pixels and are divided by the world
    /// scale before use.
    /// </summary>
    private const double NeighbourRadiusScreen = 192.0;
    private const double ToleranceScreen = 7.0;

    private BoardSmartAlignmentProposal? _preview;

    internal bool HasPreview => _preview.HasValue;

    internal void Clear()
        => _preview = null;

    internal void UpdateAndSnap(
        BoardCanvas canvas,
        BoardViewModel board,
        IReadOnlyCollection<ImageItemViewModel> movementRoots,
        double worldScale)
    {
        // The preview is cleared first, so every early return below leaves no guides and moves
        // nothing.
        _preview = null;

        Dictionary<Guid, List<ImageItemViewModel>> children = canvas.GetSceneChildrenByParent(board);
        Dictionary<Guid, Rect> movementBounds = new();
        Rect? movementBounding = null;
        foreach (ImageItemViewModel item in movementRoots)
        {
            Rect bounds = canvas.GetHitAabb(item, children, movementBounds);
            // Items with empty, non-finite or near-zero bounds are left out of the union. If none
            // remain, nothing is previewed or moved.
            if (!IsFiniteArea(bounds))
                continue;

            movementBounding = movementBounding is { } current
                ? Rect.Union(current, bounds)
                : bounds;
        }
        if (movementBounding is not { } movementUnion)
            return;

        // The moving items, their subtrees and their ancestors are excluded, so the selection is
        // never aligned to itself or to anything that contains it.
        HashSet<Guid> excluded = CollectExcludedIds(board, movementRoots, children);
        double scale = Math.Max(0.001, worldScale);
        // At zoom 2 the 192-pixel radius becomes 96 world units.
        double radius = NeighbourRadiusScreen / scale;
        // The anchors are the four corners, the four edge midpoints and the centre of the moving
        // union.
        Point[] anchors =
        {
            new(movementUnion.Left, movementUnion.Top),
            new(movementUnion.Left + movementUnion.Width * .5, movementUnion.Top),
            new(movementUnion.Right, movementUnion.Top),
            new(movementUnion.Left, movementUnion.Top + movementUnion.Height * .5),
            new(movementUnion.Left + movementUnion.Width * .5, movementUnion.Top + movementUnion.Height * .5),
            new(movementUnion.Right, movementUnion.Top + movementUnion.Height * .5),
            new(movementUnion.Left, movementUnion.Bottom),
            new(movementUnion.Left + movementUnion.Width * .5, movementUnion.Bottom),
            new(movementUnion.Right, movementUnion.Bottom)
        };

        List<ImageItemViewModel> candidates = new(MaximumCandidates);
        HashSet<Guid> seen = new();
        foreach (Point anchor in anchors)
        {
            Rect nearby = new(anchor.X - radius, anchor.Y - radius, radius * 2.0, radius * 2.0);
            foreach (ImageItemViewModel candidate in canvas.QuerySceneItemsBounded(
                board,
                nearby,
                excluded,
                CandidatesPerAnchor))
            {
                // Query windows around neighbouring anchors overlap, so the seen set stops an item
                // from being added twice.
                if (!seen.Add(candidate.Id))
                    continue;
                candidates.Add(candidate);
                // The cap breaks the inner loop here, and the same check after the loop ends the
                // anchor loop.
                if (candidates.Count >= MaximumCandidates)
                    break;
            }

            if (candidates.Count >= MaximumCandidates)
                break;
        }

        Dictionary<Guid, Rect> candidateBounds = new();
        List<BoardSmartAlignmentCandidate> plannedCandidates = new(candidates.Count);
        foreach (ImageItemViewModel item in candidates)
        {
            // Visibility is checked after the cap, so hidden items can still take up some of the
            // 96 slots.
            if (item.Opacity <= 0.02 || !board.IsOutlinerEffectivelyVisible(item))
                continue;

            Rect bounds = canvas.GetHitAabb(item, children, candidateBounds);
            if (!IsFiniteArea(bounds))
                continue;

            plannedCandidates.Add(new BoardSmartAlignmentCandidate(item.Id, bounds, item.Z));
        }

        // The tolerance is 7 screen pixels in world units; at zoom 2 that is 3.5.
        _preview = BoardSmartAlignmentPlanner.ChooseAlignment(
            movementUnion,
            plannedCandidates,
            ToleranceScreen / scale);

        if (_preview is not { } proposal)
            return;

        Vector offset = proposal.Offset;
        // An offset under 1e-6 on both axes keeps the preview, so the guides still draw, but the
        // item positions are left unchanged.
        if (Math.Abs(offset.X) <= 0.000001 && Math.Abs(offset.Y) <= 0.000001)
            return;

        // The offset is applied only to the movement roots passed in.
        foreach (ImageItemViewModel item in movementRoots)
            item.SetInteractionPosition(item.X + offset.X, item.Y + offset.Y);
    }

    internal void DrawGuides(
        DrawingContext dc,
        double worldScale,
        Color accent)
    {
        if (_preview is not { } proposal)
            return;

        double scale = Math.Max(0.001, worldScale);
        // Guides use the accent colour at alpha 242 of 255.
        SolidColorBrush brush = new(Color.FromArgb(242, accent.R, accent.G, accent.B));
        brush.Freeze();
        Pen pen = new(brush, 1.25 / scale)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        // Each guide extends 8 screen pixels past its start and end.
        double apronOffset = 8.0 / scale;

        if (proposal.VerticalGuide is { } vertical)
            dc.DrawLine(
                pen,
                new Point(vertical.Coordinate, vertical.Start - apronOffset),
                new Point(vertical.Coordinate, vertical.End + apronOffset));

        if (proposal.HorizontalGuide is { } horizontal)
            dc.DrawLine(
                pen,
                new Point(horizontal.Start - apronOffset, horizontal.Coordinate),
                new Point(horizontal.End + apronOffset, horizontal.Coordinate));

        // When both guides exist, a dot of radius 2.25 screen pixels marks the point where they
        // cross.
        if (proposal.VerticalGuide is { } intersectionX
            && proposal.HorizontalGuide is { } intersectionY)
        {
            dc.DrawEllipse(
                brush,
                null,
                new Point(intersectionX.Coordinate, intersectionY.Coordinate),
                2.25 / scale,
                2.25 / scale);
        }
    }

    /// <summary>
    /// A depth-first walk collects every root and its descendants through the children map, and the
    /// Add check stops items from being visited twice. A second pass follows each root's parent
    /// chain until ParentId is null, the parent cannot be found, or an id repeats.
    /// </summary>
    private static HashSet<Guid> CollectExcludedIds(
        BoardViewModel board,
        IReadOnlyCollection<ImageItemViewModel> roots,
        IReadOnlyDictionary<Guid, List<ImageItemViewModel>> childrenByParent)
    {
        HashSet<Guid> ids = new();
        Stack<ImageItemViewModel> stack = new(roots);
        while (stack.Count > 0)
        {
            ImageItemViewModel item = stack.Pop();
            if (!ids.Add(item.Id))
                continue;
            if (childrenByParent.TryGetValue(item.Id, out List<ImageItemViewModel>? children))
                foreach (ImageItemViewModel child in children)
                    stack.Push(child);
        }

        foreach (ImageItemViewModel root in roots)
        {
            Guid? ancestorId = root.ParentId;
            HashSet<Guid> visited = new();
            while (ancestorId is { } id && visited.Add(id))
            {
                ids.Add(id);
                ancestorId = board.FindItem(id)?.ParentId;
            }
        }
        return ids;
    }

    /// <summary>
    /// Accepts only non-empty rectangles with finite coordinates and a width and height above 1e-4.
    /// </summary>
    private static bool IsFiniteArea(Rect bounds)
        => !bounds.IsEmpty
            && double.IsFinite(bounds.X)
            && double.IsFinite(bounds.Y)
            && double.IsFinite(bounds.Width)
            && double.IsFinite(bounds.Height)
            && bounds.Width > 1e-4
            && bounds.Height > 1e-4;
}
