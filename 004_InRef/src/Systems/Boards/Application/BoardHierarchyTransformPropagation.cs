/*
 * Carries a parent item's scale or rotation change down to all its descendants and to the feedback
 * notes attached to any of them. Apply works out the change from the parent's before and after
 * values, snapshots each descendant's position, scale, rotation and world size, then rewrites
 * those properties from the snapshot. Two per-kind sets held by the instance, plus a translation
 * set passed in by the caller, mark items being moved during the pass, so a nested Apply for a
 * marked parent of the same kind returns early. The finally block removes every id this call
 * added.
 */
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

internal sealed class BoardHierarchyTransformPropagation
{
    /// <summary>
    /// Ids of items being moved by a scale pass or a rotation pass right now; Apply for a parent
    /// already in the matching set does nothing.
    /// </summary>
    private readonly HashSet<Guid> _activeScalePropagation = [];
    private readonly HashSet<Guid> _activeRotationPropagation = [];

    public void Apply(
        ImageItemViewModel parent,
        string? propertyName,
        IReadOnlyDictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        IReadOnlyCollection<BoardFeedbackNoteViewModel> feedbackNotes,
        ISet<Guid> activeTranslationPropagation)
    {
        // Only Scale and Rotation changes propagate; any other property name returns at once.
        var scaling = propertyName == nameof(ImageItemViewModel.Scale);
        var rotating = propertyName == nameof(ImageItemViewModel.Rotation);
        if (!scaling && !rotating) return;
        double scaleFactor = 1.0;
        double rotationDelta = 0.0;
        if (scaling)
        {
            var before = parent.ScaleBeforeLastChange;
            var after = parent.Scale;
            // Non-finite or non-positive scales give no usable ratio. A change from 2 to 3 gives a
            // factor of 1.5, and ratios within 1e-12 of 1 count as no change.
            if (!double.IsFinite(before) || !double.IsFinite(after) || before <= 0 || after <= 0) return;
            scaleFactor = after / before;
            if (!double.IsFinite(scaleFactor) || Math.Abs(scaleFactor - 1.0) <= 1e-12) return;
        }
        else
        {
            rotationDelta = parent.Rotation - parent.RotationBeforeLastChange;
            // The delta is wrapped into the range -180 (exclusive) to 180 (inclusive). For 350 to
            // 10 the raw delta is -340, which becomes 20.
            rotationDelta %= 360.0;
            if (rotationDelta <= -180.0) rotationDelta += 360.0;
            else if (rotationDelta > 180.0) rotationDelta -= 360.0;
            if (!double.IsFinite(rotationDelta) || Math.Abs(rotationDelta) <= 1e-12) return;
        }
        var active = scaling ? _activeScalePropagation : _activeRotationPropagation;
        if (active.Contains(parent.Id)) return;
        childrenByParent.TryGetValue(parent.Id, out var directChildren);
        // The snapshot is taken before any change, so later property writes cannot feed back into
        // the computed positions; world width and height are kept to find each item's centre when
        // rotating.
        var descendants = new List<(ImageItemViewModel Item, double X, double Y, double Scale,
            double Rotation, double Width, double Height)>();
        // Seeding with the parent stops a cycle leading back to it. Afterwards visited holds the
        // parent and every descendant, which selects the feedback notes to move.
        var visited = new HashSet<Guid> { parent.Id };
        var stack = new Stack<ImageItemViewModel>(directChildren ?? Enumerable.Empty<ImageItemViewModel>());
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (!visited.Add(item.Id)) continue;
            var bounds = item.WorldBounds;
            descendants.Add((item, item.X, item.Y, item.Scale, item.Rotation, bounds.Width, bounds.Height));
            if (childrenByParent.TryGetValue(item.Id, out var children)) foreach (var child in children) stack.Push(child);
        }
        var descendantFeedbackNotes = feedbackNotes
            .Where(note => note.ParentItemId is { } parentId && visited.Contains(parentId))
            .Select(note => (Note: note, note.X, note.Y, note.MarkerScale, note.MarkerRotationDegrees))
            .ToList();
        // If there is nothing to move, the call ends; otherwise Add claims the parent for this
        // kind of change.
        if ((descendants.Count == 0 && descendantFeedbackNotes.Count == 0) || !active.Add(parent.Id)) return;
        var propagating = scaling ? _activeScalePropagation : _activeRotationPropagation;
        var translationOwnership = new List<Guid> { parent.Id };
        var translationTaken = new List<Guid>();
        // Only ids this call newly adds are recorded, so ids an outer caller already holds stay in
        // the shared translation set after finally.
        if (activeTranslationPropagation.Add(parent.Id)) translationTaken.Add(parent.Id);
        foreach (var (item, _, _, _, _, _, _) in descendants)
        {
            if (propagating.Add(item.Id)) translationOwnership.Add(item.Id);
            if (activeTranslationPropagation.Add(item.Id)) translationTaken.Add(item.Id);
        }
        try
        {
            if (scaling)
            {
                var origin = parent.X; var originY = parent.Y;
                foreach (var (item, localX, localY, localScale, _, _, _) in descendants)
                {
                    // Positions scale about the parent's X and Y. Item scale is clamped to 0.01 to
                    // 100, but positions are not; with parent X 100, child X 150 and factor 2, the
                    // child's X becomes 200.
                    item.Scale = Math.Clamp(localScale * scaleFactor, 0.01, 100);
                    item.X = origin + (localX - origin) * scaleFactor;
                    item.Y = originY + (localY - originY) * scaleFactor;
                }
                foreach (var (note, localX, localY, localScale, _) in descendantFeedbackNotes)
                {
                    note.MarkerScale = localScale * scaleFactor;
                    note.X = origin + (localX - origin) * scaleFactor;
                    note.Y = originY + (localY - originY) * scaleFactor;
                }
            }
            else
            {
                // The pivot is the centre of the parent's current world bounds.
                var bounds = parent.WorldBounds;
                var pivotX = bounds.X + bounds.Width * 0.5; var pivotY = bounds.Y + bounds.Height * 0.5;
                var theta = rotationDelta * Math.PI / 180.0; var cosTheta = Math.Cos(theta); var sinTheta = Math.Sin(theta);
                foreach (var (item, localX, localY, _, localRotation, localWidth, localHeight) in descendants)
                {
                    // Each descendant's centre turns about the pivot, and X and Y are rebuilt from
                    // the snapshot width and height. With pivot (0,0), centre (10,0) and delta 90,
                    // the centre becomes (0,10).
                    var localCenterX = localX + localWidth * 0.5 - pivotX;
                    var localCenterY = localY + localHeight * 0.5 - pivotY;
                    var centerX = pivotX + localCenterX * cosTheta - localCenterY * sinTheta;
                    var centerY = pivotY + localCenterX * sinTheta + localCenterY * cosTheta;
                    item.Rotation = localRotation + rotationDelta;
                    item.X = centerX - localWidth * 0.5;
                    item.Y = centerY - localHeight * 0.5;
                }
                foreach (var (note, localX, localY, _, localRotation) in descendantFeedbackNotes)
                {
                    // Notes turn as single points, with no size offset.
                    var dx = localX - pivotX;
                    var dy = localY - pivotY;
                    note.X = pivotX + dx * cosTheta - dy * sinTheta;
                    note.Y = pivotY + dx * sinTheta + dy * cosTheta;
                    note.MarkerRotationDegrees = localRotation + rotationDelta;
                }
            }
        }
        finally
        {
            // Releases only the ids this call added, even when a property setter throws.
            foreach (var id in translationTaken) activeTranslationPropagation.Remove(id);
            foreach (var id in translationOwnership) active.Remove(id);
        }
    }
}
