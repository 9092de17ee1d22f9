/*
 * Mirrors the selected board objects horizontally or vertically in one step. MirrorSelection first
 * collects every target pose and comment position without changing anything. It then applies them
 * all inside one position batch, with a history commit before and after. A plain object keeps its
 * position and only toggles its flip. A selected frame or group mirrors its whole descendant
 * subtree about the center line of that subtree's combined bounds.
 */
using System.Windows;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Committed whole-board transforms for the Canvas scope. Mirroring is a
/// local-point algebra: the operator's line is the bounds' horizontal/vertical
/// center line; the bounds don't move.
/// Image mirror is TWO layers at once — World Pose (reposition about that
/// line) AND the local content flip. Group polygons mirror along with the group.
/// </summary>
internal static class BoardMirrorOperations
{
    /// <summary>
    /// Returns how many objects were posed, counting container descendants. It returns 0 when
    /// nothing qualifies, and then no history commit or status text happens.
    /// </summary>
    internal static int MirrorSelection(MainViewModel vm, bool horizontal)
    {
        BoardViewModel board = vm.Board;
        ImageItemViewModel[] selected = board.Items.Where(
            item => item.IsSelected && item.ParticipatesInCanvas && !board.IsOutlinerEffectivelyLocked(item)).ToArray();
        HashSet<Guid> selectedContainers = selected.Where(IsContainer).Select(item => item.Id).ToHashSet();
        Dictionary<Guid, ImageItemViewModel> byId = board.Items.ToDictionary(item => item.Id);
        Dictionary<Guid, ImageItemViewModel[]> childrenByParent = board.Items
            .Where(item => item.ParentId.HasValue)
            .GroupBy(item => item.ParentId!.Value)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var poses = new List<(ImageItemViewModel Item, double X, double Y, double Rotation, bool FlipH, bool FlipV, bool Rigid)>();
        var noteMoves = new List<(BoardFeedbackNoteViewModel Note, Point World, double MarkerRotation)>();
        // Only roots are processed here, because an object inside a selected frame or group is
        // already handled by its ancestor's subtree pass.
        foreach (ImageItemViewModel root in selected.Where(item =>
            !HasSelectedAncestor(item, selectedContainers, byId)))
        {
            if (!IsContainer(root))
            {
                poses.Add((root, root.X, root.Y, root.Rotation,
                    horizontal ? !root.FlipHorizontal : root.FlipHorizontal,
                    horizontal ? root.FlipVertical : !root.FlipVertical, Rigid: false));
                // A comment about the object mirrors WITH it.
                foreach (BoardFeedbackNoteViewModel note in board.FeedbackNotes.Where(n => n.ParentItemId == root.Id))
                {
                    // Attached comments are reflected in the object's content space, so each
                    // marker stays on the same spot of the flipped content. The object's own X, Y
                    // and rotation are left as they are.
                    Point c = root.WorldToContentPoint(new Point(note.X, note.Y));
                    Rect wb = root.WorldBounds;
                    // This reflects about the center line: if the bounds span 0 to 100, a point at
                    // 20 moves to 0 + 100 - 20 = 80.
                    c = new Point(horizontal ? wb.Left + wb.Right - c.X : c.X, horizontal ? c.Y : wb.Top + wb.Bottom - c.Y);
                    noteMoves.Add((note, root.ContentToWorldPoint(c), note.MarkerRotationDegrees));
                }
                continue;
            }
            var subtree = new List<ImageItemViewModel> { root };
            var ids = new HashSet<Guid> { root.Id };
            // Walks all descendants breadth-first. The id set stops an object reached twice, even
            // through a parent cycle, from being added again.
            for (int i = 0; i < subtree.Count; i++)
                if (childrenByParent.TryGetValue(subtree[i].Id, out ImageItemViewModel[]? kids))
                    foreach (ImageItemViewModel kid in kids)
                        if (ids.Add(kid.Id)) subtree.Add(kid);
            // A single locked member anywhere in the subtree skips the whole container, so a
            // subtree is never mirrored in part.
            if (subtree.Any(board.IsOutlinerEffectivelyLocked)) continue;
            Rect bounds = Rect.Empty;
            // The mirror line is the center of the rotated boxes of the non-container members. A
            // container with no such members falls back to its own bounds.
            foreach (ImageItemViewModel item in subtree.Where(item => !IsContainer(item) && item.ParticipatesInCanvas))
                bounds.Union(item.RotatedWorldAabb);
            if (bounds.IsEmpty) bounds = root.WorldBounds;
            // Descendant comments follow the subtree too, stored world
            // positions reflected about the same line.
            foreach (BoardFeedbackNoteViewModel note in board.FeedbackNotes.Where(n => n.ParentItemId is { } pid && ids.Contains(pid)))
                noteMoves.Add((note, new Point(
                    horizontal ? bounds.Left + bounds.Right - note.X : note.X,
                    horizontal ? note.Y : bounds.Top + bounds.Bottom - note.Y), note.MarkerRotationDegrees));
            foreach (ImageItemViewModel item in subtree)
            {
                bool container = IsContainer(item);
                // Each member's box is mirrored within the bounds: with bounds 0 to 100 and a
                // member spanning 10 to 30, X becomes 100 - 30 = 70. Non-containers also negate
                // their rotation and toggle the flip on the mirrored axis. Containers keep their
                // rotation and flips and are marked rigid.
                poses.Add((item,
                    horizontal ? bounds.Left + bounds.Right - item.WorldBounds.Right : item.X,
                    horizontal ? item.Y : bounds.Top + bounds.Bottom - item.WorldBounds.Bottom,
                    container ? item.Rotation : -item.Rotation,
                    !container && horizontal ? !item.FlipHorizontal : item.FlipHorizontal,
                    !container && !horizontal ? !item.FlipVertical : item.FlipVertical,
                    container));
            }
        }
        if (poses.Count == 0) return 0;
        vm.CommitBoardGestureHistory();
        using (board.BeginInteractivePositionBatch())
        {
            foreach ((ImageItemViewModel item, double x, double y, double rotation, bool flipH, bool flipV, bool rigid) in poses)
            {
                item.X = x; item.Y = y; item.Rotation = rotation;
                item.FlipHorizontal = flipH; item.FlipVertical = flipV;
                // A rigid group polygon has its points reflected about 0.5 on the mirrored axis,
                // so 0.2 becomes 0.8.
                if (rigid && item.IsGroupPolygon)
                    item.SetGroupPolygonPoints(item.GroupPolygonPoints.Select(point =>
                        new Point(horizontal ? 1 - point.X : point.X, horizontal ? point.Y : 1 - point.Y)).ToArray());
            }
            foreach ((BoardFeedbackNoteViewModel note, Point world, double rotation) in noteMoves)
            {
                note.X = world.X; note.Y = world.Y; note.MarkerRotationDegrees = rotation;
            }
        }
        vm.CommitBoardGestureHistory();
        vm.StatusText = horizontal ? "Mirrored selection horizontally." : "Mirrored selection vertically.";
        return poses.Count;
    }

    /// <summary>
    /// Walks up the parent chain and returns true at the first selected container. The seen set
    /// ends the walk on a cycle, and an unknown parent id ends it with false.
    /// </summary>
    private static bool HasSelectedAncestor(
        ImageItemViewModel item,
        HashSet<Guid> selectedContainers,
        Dictionary<Guid, ImageItemViewModel> byId)
    {
        Guid? parentId = item.ParentId;
        var seen = new HashSet<Guid>();
        while (parentId is { } id && seen.Add(id))
        {
            if (selectedContainers.Contains(id)) return true;
            parentId = byId.TryGetValue(id, out ImageItemViewModel? parent) ? parent.ParentId : null;
        }
        return false;
    }

    /// <summary>
    /// Frames and groups are the container kinds; an object of any other kind is mirrored on its
    /// own.
    /// </summary>
    private static bool IsContainer(ImageItemViewModel item) =>
        item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group;
}
