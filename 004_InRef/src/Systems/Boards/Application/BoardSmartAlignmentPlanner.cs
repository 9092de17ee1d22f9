/*
 * Computes a snap offset for a rectangle being moved, so that one of its start edges, centre lines
 * or end edges lands on one of those of a candidate rectangle, separately along x and along y.
 * ChooseAlignment calls EvaluateAxis twice for each candidate: once on x coordinates, with the y
 * extents as the perpendicular span, and once the other way round. Each call updates a single best
 * AxisMatch passed by reference. Compare decides which match wins, and the two winners become the
 * offset and the guide lines. Rectangles without finite, positive area are ignored.
 */
using System.Windows;

namespace InRef.Systems.Boards.Application;

/// <summary>
/// Z only matters as a tie-break, where a higher Z is preferred.
/// </summary>
internal readonly record struct BoardSmartAlignmentCandidate(
    Guid Id,
    Rect Bounds,
    int Z);

/// <summary>
/// Coordinate is where the guide line sits; Start and End span the perpendicular extents of the
/// snapped moving rectangle and the candidate together.
/// </summary>
internal readonly record struct BoardSmartAlignmentGuide(
    BoardSmartAlignmentAxis Axis,
    double Coordinate,
    double Start,
    double End,
    Guid CandidateId);

/// <summary>
/// A guide is null on any axis that found no match, and the offset component for that axis is then
/// zero.
/// </summary>
internal readonly record struct BoardSmartAlignmentProposal(
    Vector Offset,
    BoardSmartAlignmentGuide? VerticalGuide,
    BoardSmartAlignmentGuide? HorizontalGuide);

internal static class BoardSmartAlignmentPlanner
{
    /// <summary>
    /// Returns null for invalid bounds, a missing or empty list, a non-positive or non-finite
    /// tolerance, or when no anchor pair on either axis lies within tolerance.
    /// </summary>
    public static BoardSmartAlignmentProposal? ChooseAlignment(
        Rect movingBounds,
        IReadOnlyList<BoardSmartAlignmentCandidate> candidates,
        double tolerance)
    {
        if (!IsFiniteArea(movingBounds) || candidates is null || candidates.Count == 0 ||
            !double.IsFinite(tolerance) || tolerance <= 0d)
        {
            return null;
        }

        AxisMatch? vertical = null;
        AxisMatch? horizontal = null;

        foreach (var candidate in candidates)
        {
            if (!IsFiniteArea(candidate.Bounds))
            {
                continue;
            }

            // Vertical guides come from x anchors (left, centre, right); top and bottom supply the
            // perpendicular gap and the guide span.
            EvaluateAxis(
                movingBounds.Left,
                movingBounds.Left + movingBounds.Width * 0.5,
                movingBounds.Right,
                movingBounds.Top,
                movingBounds.Bottom,
                candidate.Bounds.Left,
                candidate.Bounds.Left + candidate.Bounds.Width * 0.5,
                candidate.Bounds.Right,
                candidate.Bounds.Top,
                candidate.Bounds.Bottom,
                candidate,
                tolerance,
                ref vertical);

            // Same evaluation with the axes swapped: y anchors are compared and left/right form
            // the perpendicular span.
            EvaluateAxis(
                movingBounds.Top,
                movingBounds.Top + movingBounds.Height * 0.5,
                movingBounds.Bottom,
                movingBounds.Left,
                movingBounds.Right,
                candidate.Bounds.Top,
                candidate.Bounds.Top + candidate.Bounds.Height * 0.5,
                candidate.Bounds.Bottom,
                candidate.Bounds.Left,
                candidate.Bounds.Right,
                candidate,
                tolerance,
                ref horizontal);
        }

        if (!vertical.HasValue && !horizontal.HasValue)
        {
            return null;
        }

        // Example: moving left 98 against candidate left 100 with tolerance 5 gives delta 2; with
        // no horizontal match the offset is (2, 0).
        var offset = new Vector(
            vertical?.Delta ?? 0d,
            horizontal?.Delta ?? 0d);
        BoardSmartAlignmentGuide? verticalGuide = null;
        BoardSmartAlignmentGuide? horizontalGuide = null;
        if (vertical is { } acceptedVertical)
        {
            // The moving extents are shifted by the offset so the guide covers the rectangle where
            // it will end up. Example: top 10, bottom 30, offset.Y 2, candidate 50..80 gives a
            // span of 12..80.
            verticalGuide = new BoardSmartAlignmentGuide(
                BoardSmartAlignmentAxis.Vertical,
                acceptedVertical.Coordinate,
                Math.Min(movingBounds.Top + offset.Y, acceptedVertical.CandidateStart),
                Math.Max(movingBounds.Bottom + offset.Y, acceptedVertical.CandidateEnd),
                acceptedVertical.CandidateId);
        }

        if (horizontal is { } acceptedHorizontal)
        {
            horizontalGuide = new BoardSmartAlignmentGuide(
                BoardSmartAlignmentAxis.Horizontal,
                acceptedHorizontal.Coordinate,
                Math.Min(movingBounds.Left + offset.X, acceptedHorizontal.CandidateStart),
                Math.Max(movingBounds.Right + offset.X, acceptedHorizontal.CandidateEnd),
                acceptedHorizontal.CandidateId);
        }

        return new BoardSmartAlignmentProposal(
            offset,
            verticalGuide,
            horizontalGuide);
    }

    /// <summary>
    /// Anchor values are 0 for start, 1 for centre and 2 for end. CandidateStart and CandidateEnd
    /// hold the candidate's perpendicular extents, not its aligned ones.
    /// </summary>
    private readonly record struct AxisMatch(
        double Delta,
        double Distance,
        double PerpendicularGap,
        double Coordinate,
        double CandidateStart,
        double CandidateEnd,
        Guid CandidateId,
        int CandidateZ,
        int MovingAnchor,
        int CandidateAnchor);

    private static void EvaluateAxis(
        double movingStart,
        double movingCentre,
        double movingEnd,
        double movingPerpendicularStart,
        double movingPerpendicularEnd,
        double candidateStart,
        double candidateCentre,
        double candidateEnd,
        double candidatePerpendicularStart,
        double candidatePerpendicularEnd,
        BoardSmartAlignmentCandidate candidate,
        double tolerance,
        ref AxisMatch? best)
    {
        // Tries all nine pairs of moving and candidate anchors on this axis.
        for (var movingAnchor = 0; movingAnchor < 3; movingAnchor++)
        {
            var source = GetAnchor(
                movingStart,
                movingCentre,
                movingEnd,
                movingAnchor);

            for (var candidateAnchor = 0; candidateAnchor < 3; candidateAnchor++)
            {
                var coordinate = GetAnchor(
                    candidateStart,
                    candidateCentre,
                    candidateEnd,
                    candidateAnchor);
                var delta = coordinate - source;
                var distance = Math.Abs(delta);
                // A distance exactly equal to the tolerance is still accepted.
                if (distance > tolerance)
                {
                    continue;
                }

                var match = new AxisMatch(
                    delta,
                    distance,
                    IntervalGap(
                        movingPerpendicularStart,
                        movingPerpendicularEnd,
                        candidatePerpendicularStart,
                        candidatePerpendicularEnd),
                    coordinate,
                    candidatePerpendicularStart,
                    candidatePerpendicularEnd,
                    candidate.Id,
                    candidate.Z,
                    movingAnchor,
                    candidateAnchor);
                // Uses strict less-than, so on a full tie the match found earlier is kept.
                if (!best.HasValue || Compare(match, best.Value) < 0)
                {
                    best = match;
                }
            }
        }
    }

    /// <summary>
    /// Ranks matches by smaller snap distance, then smaller perpendicular gap, then like-to-like
    /// anchors, then higher Z, then smaller Guid, then lower moving anchor and lower candidate
    /// anchor. A negative result means left wins.
    /// </summary>
    private static int Compare(AxisMatch left, AxisMatch right)
    {
        var result = left.Distance.CompareTo(right.Distance);
        if (result != 0)
        {
            return result;
        }

        result = left.PerpendicularGap.CompareTo(right.PerpendicularGap);
        if (result != 0)
        {
            return result;
        }

        // false sorts before true, so a start-to-start or centre-to-centre pairing beats a mixed
        // pairing.
        result = (left.MovingAnchor != left.CandidateAnchor).CompareTo(
            right.MovingAnchor != right.CandidateAnchor);
        if (result != 0)
        {
            return result;
        }

        // The operands are swapped so that a higher Z compares as smaller and wins.
        result = right.CandidateZ.CompareTo(left.CandidateZ);
        if (result != 0)
        {
            return result;
        }

        result = left.CandidateId.CompareTo(right.CandidateId);
        if (result != 0)
        {
            return result;
        }

        result = left.MovingAnchor.CompareTo(right.MovingAnchor);
        return result != 0
            ? result
            : left.CandidateAnchor.CompareTo(right.CandidateAnchor);
    }

    /// <summary>
    /// Any index other than 0 or 1 yields the end value.
    /// </summary>
    private static double GetAnchor(
        double start,
        double centre,
        double end,
        int index)
    {
        return index switch
        {
            0 => start,
            1 => centre,
            _ => end
        };
    }

    /// <summary>
    /// Returns the empty space between two intervals, or 0 when they touch or overlap. Example:
    /// 0..10 and 15..20 give 5.
    /// </summary>
    private static double IntervalGap(
        double a0,
        double a1,
        double b0,
        double b1)
    {
        if (a1 < b0)
        {
            return b0 - a1;
        }

        return b1 < a0 ? a0 - b1 : 0d;
    }

    /// <summary>
    /// Widths and heights of 0.0001 or less count as having no area, so slivers are never aligned
    /// against.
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
