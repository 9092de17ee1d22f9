/*
 * Runs a multi-step pick on the board canvas. While the view model's ParentingMode is waiting for
 * a source, a left click captures the first item. After that, Shift-click adds more sources, and a
 * plain click on another item asks the mode to parent the sources under it. Mouse moves run the
 * same hit search and checks as clicks and store the result in hover fields, which OnRender and
 * RefreshStatus read so outlines, lines and status text preview what a click would do. Right click
 * or Esc cancels, and every handler returns false while the mode is inactive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Tools.Selection;

/// <summary>
/// An explicit pick (no drag): the first click chooses a source item, Shift-click adds more, then clicking another object makes it the parent.
/// </summary>
public sealed class ParentingTool : BoardToolBase
{
    /// <summary>
    /// Hover state is written by OnMouseMove and cleared by Cancel, Deactivate and successful
    /// clicks; it is read by OnRender and RefreshStatus.
    /// </summary>
    private ImageItemViewModel? _hoverItem;
    /// <summary>
    /// True when the hovered item passes the mode check for the current step; it is set to false
    /// whenever _hoverItem is cleared.
    /// </summary>
    private bool _hoverValid;
    /// <summary>
    /// Set only after the first source exists and while Shift is held, so hovers test extra sources
    /// instead of parent targets.
    /// </summary>
    private bool _hoverAddsSource;
    /// <summary>
    /// _pointerWorld is meaningful only while this is true; the custom link cursor is drawn only
    /// then.
    /// </summary>
    private bool _hasPointer;
    private Point _pointerWorld;

    public ParentingTool()
        : base(BoardToolId.Parenting, "Parent")
    {
    }

    public override void Activate(BoardToolContext context)
    {
        base.Activate(context);
        // Seeds the pointer from the canvas cache so the link cursor can render before the first
        // mouse move.
        _hasPointer = context.Canvas.TryGetCachedToolPointerWorld(out _pointerWorld);
        // Hides the system cursor because OnRender draws its own link cursor at _pointerWorld.
        context.Canvas.Cursor = Cursors.None;
        RefreshStatus(context);
    }

    public override void Deactivate(BoardToolContext context)
    {
        _hoverItem = null;
        _hoverValid = false;
        _hoverAddsSource = false;
        _hasPointer = false;
        // ClearValue drops the local cursor so the canvas falls back to its inherited or styled
        // cursor.
        context.Canvas.ClearValue(System.Windows.FrameworkElement.CursorProperty);
        base.Deactivate(context);
    }

    public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        if (!context.ViewModel.ParentingMode.IsActive)
        {
            return false;
        }

        var screen = e.GetPosition(context.Canvas);
        _pointerWorld = context.Canvas.ScreenToWorld(screen);
        _hasPointer = true;
        var mode = context.ViewModel.ParentingMode;
        // Shift matters only after a source is captured; while waiting for a source every hover is
        // a source candidate.
        _hoverAddsSource = !mode.IsAwaitingSource && IsShiftDown();
        // Target search excludes current sources, so hovering over a source finds the item beneath
        // it instead.
        var item = mode.IsAwaitingSource || _hoverAddsSource
            ? FindSource(context, _pointerWorld)
            : FindTarget(context, _pointerWorld);
        // Uses the same check as the matching click branch in OnMouseDown, so the preview agrees
        // with what the click will do.
        var valid = item != null && (mode.IsAwaitingSource
            ? mode.CanCaptureSource(context.Board, item)
            : _hoverAddsSource
                ? mode.CanAddSource(context.Board, item)
                : mode.CanParent(context.ViewModel, item));
        _hoverItem = item;
        _hoverValid = valid;

        // Set again on every move so the system cursor stays hidden while the tool draws its own.
        context.Canvas.Cursor = Cursors.None;
        RefreshStatus(context);
        context.RequestInvalidate();
        e.Handled = true;
        return true;
    }

    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (!context.ViewModel.ParentingMode.IsActive)
        {
            return false;
        }

        // Right button cancels the pick in any step.
        if (e.ChangedButton == MouseButton.Right)
        {
            Cancel(context);
            e.Handled = true;
            return true;
        }

        // Other buttons are left unhandled for other handlers.
        if (e.ChangedButton != MouseButton.Left)
        {
            return false;
        }

        var mode = context.ViewModel.ParentingMode;
        var screen = e.GetPosition(context.Canvas);
        _pointerWorld = context.Canvas.ScreenToWorld(screen);
        _hasPointer = true;
        // Shift is read again here at click time rather than taken from _hoverAddsSource.
        if (mode.IsAwaitingSource)
        {
            var source = FindSource(context, _pointerWorld);
            if (source == null)
            {
                context.ViewModel.StatusText = "Click an unlocked object to start the link, or press Esc to cancel.";
            }
            else if (!mode.CanCaptureSource(context.Board, source))
            {
                context.ViewModel.StatusText = $"'{source.DisplayName}' cannot be linked.";
            }
            else if (mode.TryCaptureSource(context.ViewModel, source))
            {
                // Clears hover so the captured item is not previewed as a target until the next
                // move recomputes it.
                _hoverItem = null;
                _hoverValid = false;
            }
        }
        else if (IsShiftDown())
        {
            var source = FindSource(context, _pointerWorld);
            if (source == null)
            {
                context.ViewModel.StatusText = "Shift-click an unlocked object to include it in the link.";
            }
            else if (!mode.CanAddSource(context.Board, source))
            {
                context.ViewModel.StatusText = $"'{source.DisplayName}' is already included or cannot be linked.";
            }
            else if (mode.TryAddSource(context.ViewModel, source))
            {
                _hoverItem = null;
                _hoverValid = false;
                _hoverAddsSource = false;
            }
        }
        else
        {
            var target = FindTarget(context, _pointerWorld);
            if (target == null)
            {
                context.ViewModel.StatusText = "Click an object to use it as the parent, or press Esc to cancel.";
            }
            else if (!mode.CanParent(context.ViewModel, target))
            {
                context.ViewModel.StatusText = $"'{target.DisplayName}' cannot parent this selection.";
            }
            else if (mode.TryParent(context.ViewModel, target))
            {
                _hoverItem = null;
                _hoverValid = false;
                _hoverAddsSource = false;
                // After a successful parent the pointer and system cursor are reset, as in Cancel.
                _hasPointer = false;
                context.Canvas.ClearValue(System.Windows.FrameworkElement.CursorProperty);
            }
        }

        // If the mode is no longer active after the click, hover state is dropped so nothing stale
        // renders.
        if (!mode.IsActive)
        {
            _hoverItem = null;
            _hoverValid = false;
            _hoverAddsSource = false;
        }

        // Clicks do not call RefreshStatus; they refresh the shared interaction status through the
        // context instead.
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
        e.Handled = true;
        return true;
    }

    public override void OnRender(BoardToolContext context, DrawingContext drawingContext)
    {
        var mode = context.ViewModel.ParentingMode;
        if (!mode.IsActive)
        {
            return;
        }

        // Each source gets an outline, and its bounds are kept as a start point for relationship
        // lines.
        var sources = mode.ResolveSources(context.Board);
        var scene = context.Canvas.GetSceneChildrenByParent(context.Board);
        // The cache is shared by every GetHitAabb call in this frame.
        var boundsCache = new Dictionary<System.Guid, Rect>();
        var scale = context.Canvas.WorldScaleForTools;
        var outlineBounds = new List<Rect>(sources.Count);
        foreach (var source in sources)
        {
            var sourceBounds = context.Canvas.GetHitAabb(source, scene, boundsCache);
            outlineBounds.Add(sourceBounds);
            BoardAutoParentFeedbackGlyphRenderer.DrawCheckerOutline(drawingContext, source, sourceBounds, scale, true);
        }

        var feedbackSource = mode.ResolveFeedbackSource(context.Board);
        if (feedbackSource != null)
        {
            // The feedback source adds a square around its marker, for example MarkerScale 1.5
            // gives radius 15 and a 30×30 rect centred on X,Y.
            var radius = 10d * feedbackSource.MarkerScale;
            outlineBounds.Add(new Rect(feedbackSource.X - radius, feedbackSource.Y - radius, radius * 2d, radius * 2d));
        }

        // Hovered items are outlined only after the first source exists; the outline colour
        // follows _hoverValid.
        if (!mode.IsAwaitingSource && _hoverItem != null)
        {
            var b = context.Canvas.GetHitAabb(_hoverItem, scene, boundsCache);
            BoardAutoParentFeedbackGlyphRenderer.DrawCheckerOutline(drawingContext, _hoverItem, b, scale, _hoverValid);
            // Lines run from every non-empty source bound to the hover only for a valid parent
            // target, not while Shift-adding.
            if (_hoverValid && !_hoverAddsSource)
            {
                foreach (var sourceBounds in outlineBounds.Where(bounds => !bounds.IsEmpty))
                {
                    BoardAutoParentFeedbackGlyphRenderer.DrawRelationshipLine(drawingContext, sourceBounds, b, scale);
                }
            }
        }

        if (_hasPointer && context.Canvas.IsMouseOver)
        {
            // The cursor shows its valid style when nothing is hovered or the hover is valid.
            BoardAutoParentFeedbackGlyphRenderer.DrawLinkCursor(drawingContext, _pointerWorld, scale, _hoverItem == null || _hoverValid);
        }
    }

    public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        // Only Esc is handled, and only while the mode is active.
        if (!context.ViewModel.ParentingMode.IsActive || e.Key != Key.Escape)
        {
            return false;
        }

        Cancel(context);
        e.Handled = true;
        return true;
    }

    private void RefreshStatus(BoardToolContext context)
    {
        var mode = context.ViewModel.ParentingMode;
        // The text is chosen first by step (waiting for source, Shift-adding, choosing parent),
        // then by whether anything is hovered, then by validity.
        mode.InteractionStatus = mode.IsAwaitingSource
            ? _hoverItem == null
                ? "Click the first object to link - Esc cancels"
                : _hoverValid ? $"Click {_hoverItem.DisplayName} to start the link" : $"{_hoverItem.DisplayName} cannot be linked"
            : _hoverAddsSource
                ? _hoverItem == null
                    ? $"Linking {mode.DescribeSources()} - Shift-click another object to include it"
                    : _hoverValid ? $"Shift-click {_hoverItem.DisplayName} to include it" : $"{_hoverItem.DisplayName} is already included or cannot be linked"
            : _hoverItem == null
                ? $"Linking {mode.DescribeSources()} - Shift-click to add more, or click its parent - Esc cancels"
                : _hoverValid
                    ? $"Click {_hoverItem.DisplayName} to parent {mode.DescribeSources()}"
                    : $"{_hoverItem.DisplayName} cannot parent this selection";
        context.RefreshInteractionStatus();
    }

    private void Cancel(BoardToolContext context)
    {
        // Cancels the mode itself, then resets local state the same way Deactivate does.
        context.ViewModel.ParentingMode.Cancel(context.ViewModel, true);
        _hoverItem = null;
        _hoverValid = false;
        _hoverAddsSource = false;
        _hasPointer = false;
        context.Canvas.ClearValue(System.Windows.FrameworkElement.CursorProperty);
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
    }

    private static bool IsShiftDown()
    {
        // Reads the live keyboard state at call time, not the state at the time the event was
        // raised.
        return (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
    }

    private static ImageItemViewModel? FindSource(BoardToolContext context, Point world)
    {
        var board = context.Board;
        var canvas = context.Canvas;
        // The proximity query only narrows the candidates; the exact hit is decided in
        // FindTopmostItem.
        var candidates = canvas.QuerySceneItemsNearPoint(board, world, 64d);
        var children = canvas.GetSceneChildrenByParent(board);
        // Each search starts with an empty bounds cache.
        var bounds = new Dictionary<System.Guid, Rect>();
        return FindTopmostItem(context, candidates, children, bounds, world, null);
    }

    private static ImageItemViewModel? FindTarget(BoardToolContext context, Point world)
    {
        var board = context.Board;
        var canvas = context.Canvas;
        var excluded = context.ViewModel.ParentingMode.ResolveSources(board)
            .Select(item => item.Id)
            .ToHashSet();
        var candidates = canvas.QuerySceneItemsNearPoint(board, world, 64d);
        var children = canvas.GetSceneChildrenByParent(board);
        var bounds = new Dictionary<System.Guid, Rect>();
        return FindTopmostItem(context, candidates, children, bounds, world, excluded);
    }

    private static ImageItemViewModel? FindTopmostItem(
        BoardToolContext context,
        IReadOnlyList<ImageItemViewModel> candidates,
        Dictionary<System.Guid, List<ImageItemViewModel>> children,
        Dictionary<System.Guid, Rect> boundsCache,
        Point world,
        HashSet<System.Guid>? excludedIds)
    {
        var board = context.Board;
        var canvas = context.Canvas;
        // Highest Z first, so the first candidate that passes is the topmost hit.
        foreach (var item in candidates.OrderByDescending(item => item.Z))
        {
            // Skips excluded ids and items the outliner marks as not effectively selectable.
            if (excludedIds?.Contains(item.Id) == true || !board.IsOutlinerEffectivelySelectable(item))
            {
                continue;
            }

            var bounds = canvas.GetHitAabb(item, children, boundsCache);
            // Strokes are hit-tested against their path at the current tool scale, not their
            // bounding box.
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
            {
                if (!canvas.HitTestStroke(item, world, canvas.WorldScaleForTools))
                {
                    continue;
                }

                return item;
            }

            if (!bounds.Contains(world))
            {
                continue;
            }

            // A non-group item inside its box counts as a hit; a group must also pass its shape
            // test, so empty space inside a group's box falls through to lower items.
            if (item.Kind != ImageItemViewModel.BoardObjectKind.Group ||
                canvas.HitTestGroupShape(item, bounds, world))
            {
                return item;
            }
        }

        // Null when no candidate passes; callers then set a prompt in the status text.
        return null;
    }
}
