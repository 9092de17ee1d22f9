/*
 * Decides which board item a child rectangle should be parented under, and whether a child has
 * moved far enough from its parent to detach. ChooseTarget keeps only candidates flagged as
 * containing the anchor that also pass TryMeasureContainment, then keeps the best one by Compare.
 * Frames and groups accept a child with little overlap, while other items also need enough overlap
 * and area of their own. HasExceededDetachGap measures the shortest gap between the two
 * rectangles' edges. IsFiniteArea guards every input so degenerate rectangles never produce a
 * proposal or a detach.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

internal readonly record struct BoardAutoParentCandidate(
    ImageItemViewModel Item,
    Rect Bounds,
    bool ContainsAnchor,
    int HierarchyDepth);

internal readonly record struct BoardAutoParentProposal(
    ImageItemViewModel Target,
    Rect TargetBounds,
    double ChildOverlapRatio,
    int HierarchyDepth);

internal static class BoardAutoParentingPlanner
{
    /// <summary>
    /// Ordinary targets need 58% of the child's area inside them, frames and groups only 20%, and
    /// an ordinary target's area must be at least 72% of the child's.
    /// </summary>
    internal const double MinimumOrdinaryOverlapRatio = 0.58;
    internal const double MinimumContainerOverlapRatio = 0.20;
    internal const double MinimumOrdinaryTargetAreaRatio = 0.72;

    public static BoardAutoParentProposal? ChooseTarget(
        Rect childBounds,
        IReadOnlyList<BoardAutoParentCandidate> candidates)
    {
        // Degenerate child bounds or a null or empty candidate list yield no proposal rather than
        // an error.
        if (!IsFiniteArea(childBounds) || candidates == null || candidates.Count == 0)
        {
            return null;
        }

        BoardAutoParentProposal? proposal = null;
        foreach (BoardAutoParentCandidate candidate in candidates)
        {
            // The anchor flag is checked first, so containment is only measured for candidates
            // that already hold the anchor.
            if (!candidate.ContainsAnchor ||
                !TryMeasureContainment(
                    childBounds,
                    candidate.Bounds,
                    candidate.Item.Kind,
                    out double overlapRatio))
            {
                continue;
            }

            var proposed = new BoardAutoParentProposal(
                candidate.Item,
                candidate.Bounds,
                overlapRatio,
                Math.Max(0, candidate.HierarchyDepth));
            // A later candidate replaces the current best only when it ranks strictly higher.
            if (!proposal.HasValue ||
                Compare(proposed, proposal.Value) > 0)
            {
                proposal = proposed;
            }
        }

        return proposal;
    }

    public static bool TryMeasureContainment(
        Rect childBounds,
        Rect targetBounds,
        ImageItemViewModel.BoardObjectKind targetKind,
        out double childOverlapRatio)
    {
        childOverlapRatio = 0;
        if (!IsFiniteArea(childBounds) || !IsFiniteArea(targetBounds))
        {
            return false;
        }

        Rect intersection = Rect.Intersect(childBounds, targetBounds);
        // Rectangles that only touch along an edge give a zero-width intersection, which counts as
        // no containment.
        if (!IsFiniteArea(intersection))
        {
            return false;
        }

        // Example: a 100x100 child (area 10000) with a 30x100 strip inside a frame has ratio 0.3,
        // so it is accepted; against an ordinary item the same ratio is below 0.58 and is
        // rejected.
        double childArea = childBounds.Width * childBounds.Height;
        double targetArea = targetBounds.Width * targetBounds.Height;
        childOverlapRatio = Math.Clamp(
            intersection.Width * intersection.Height / childArea,
            0,
            1);

        bool isContainer = targetKind == ImageItemViewModel.BoardObjectKind.Frame ||
            targetKind == ImageItemViewModel.BoardObjectKind.Group;
        if (isContainer)
        {
            return childOverlapRatio >= MinimumContainerOverlapRatio;
        }

        // Example: an 80x80 ordinary target (area 6400) is below 10000 × 0.72 = 7200, so it is
        // rejected even if the child overlaps it fully.
        return targetArea >= childArea * MinimumOrdinaryTargetAreaRatio &&
            childOverlapRatio >= MinimumOrdinaryOverlapRatio;
    }

    public static bool HasExceededDetachGap(Rect childBounds, Rect parentBounds, double detachGap)
    {
        if (!IsFiniteArea(childBounds) ||
            !IsFiniteArea(parentBounds) ||
            !double.IsFinite(detachGap) ||
            detachGap < 0)
        {
            return false;
        }

        // Each axis gap is 0 when the projections overlap. Example: child right edge at 100 and
        // parent left edge at 130 with vertical overlap gives a distance of 30, which exceeds a
        // detachGap of 25.
        double horizontalGap = Math.Max(
            0,
            Math.Max(parentBounds.Left - childBounds.Right, childBounds.Left - parentBounds.Right));
        double verticalGap = Math.Max(
            0,
            Math.Max(parentBounds.Top - childBounds.Bottom, childBounds.Top - parentBounds.Bottom));
        return Math.Sqrt(horizontalGap * horizontalGap + verticalGap * verticalGap) > detachGap;
    }

    /// <summary>
    /// Ranks by greater hierarchy depth, then higher Z, then larger overlap ratio, then smaller
    /// target area (the area operands are reversed), and finally by Id.
    /// </summary>
    private static int Compare(BoardAutoParentProposal left, BoardAutoParentProposal right)
    {
        int comparison = left.HierarchyDepth.CompareTo(right.HierarchyDepth);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.Target.Z.CompareTo(right.Target.Z);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.ChildOverlapRatio.CompareTo(right.ChildOverlapRatio);
        if (comparison != 0)
        {
            return comparison;
        }

        double leftArea = left.TargetBounds.Width * left.TargetBounds.Height;
        double rightArea = right.TargetBounds.Width * right.TargetBounds.Height;
        comparison = rightArea.CompareTo(leftArea);
        return comparison != 0 ? comparison : left.Target.Id.CompareTo(right.Target.Id);
    }

    /// <summary>
    /// Sides must exceed 0.0001 so near-zero rectangles are treated as having no area.
    /// </summary>
    private static bool IsFiniteArea(Rect bounds)
    {
        return !bounds.IsEmpty &&
            double.IsFinite(bounds.X) &&
            double.IsFinite(bounds.Y) &&
            double.IsFinite(bounds.Width) &&
            double.IsFinite(bounds.Height) &&
            bounds.Width > 0.0001 &&
            bounds.Height > 0.0001;
    }
}
