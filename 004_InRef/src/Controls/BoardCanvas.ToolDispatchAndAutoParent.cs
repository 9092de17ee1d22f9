/*
 * Routes board mouse and key input to the active board tool and computes the auto-parent preview
 * shown while board items are dragged. Before every dispatch, the tool manager's active tool is
 * re-derived from view-model flags through a cached context, so the view model drives tool state.
 * During a drag, UpdateAutoParentPreview is throttled and searches nearby scene items for an
 * attach target that contains every dragged root. If none qualifies, it falls back to detach
 * feedback against the roots' shared parent. CommitAutoParentPreview consumes that preview on
 * drop, and status text is refreshed only when the feedback kind, target or root count actually
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Systems.Boards.Application;
using InRef.Tools;
using InRef.Tools.Arrow;
using InRef.ViewModels;
using ImageItemViewModel = InRef.ViewModels.ImageItemViewModel;
using Point = System.Windows.Point;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Keeps one context per view model: the cached context is reused while its ViewModel is the
    /// same instance, and it is replaced when the view model changes. Returns null when there is no
    /// view model, which every caller here treats as nothing to handle. The two callbacks route
    /// invalidation and status refresh back to this canvas.
    /// </summary>
    private BoardToolContext CreateBoardToolContext()
    {
        MainViewModel vm = ViewModel;
        if (vm == null)
        {
            return null;
        }

        if (_cachedBoardToolContext is { } cached && ReferenceEquals(cached.ViewModel, vm))
        {
            return cached;
        }

        _cachedBoardToolContext = new BoardToolContext(
            this,
            vm,
            () => RequestInvalidate(),
            () => RefreshBoardInteractionStatus());
        return _cachedBoardToolContext;
    }

    /// <summary>
    /// Every dispatch path goes through here, so the active tool is re-aligned with the view-model
    /// flags immediately before each event is handled.
    /// </summary>
    private BoardToolContext CreateSyncedBoardToolContext()
    {
        BoardToolContext context = CreateBoardToolContext();
        if (context == null)
        {
            return null;
        }

        SyncActiveBoardToolFromViewModel(context.ViewModel, context);
        return context;
    }

    private void SyncActiveBoardToolFromViewModel(MainViewModel vm)
    {
        if (vm == null)
        {
            return;
        }

        BoardToolContext context = CreateBoardToolContext();
        if (context == null)
        {
            return;
        }

        SyncActiveBoardToolFromViewModel(vm, context);
    }

    /// <summary>
    /// The order of the checks sets the priority: pending placement, then raster edit, parenting,
    /// brush, text, pen and finally arrow. For example, with both TextToolEnabled and
    /// PenToolEnabled set, Text is activated. Arrow is also chosen during a link drag or while the
    /// arrow drag modifier is held, even without its flag.
    /// </summary>
    private void SyncActiveBoardToolFromViewModel(MainViewModel vm, BoardToolContext context)
    {
        if (vm.HasPendingBoardItemPlacement)
        {
            _toolManager.Activate(BoardToolId.Placement, context);
        }
        else if (vm.IsRasterImageEditMode)
        {
            _toolManager.Activate(BoardToolId.RasterPaint, context);
        }
        else if (vm.ParentingMode.IsActive)
        {
            _toolManager.Activate(BoardToolId.Parenting, context);
        }
        else if (vm.BoardBrushToolEnabled)
        {
            _toolManager.Activate(BoardToolId.Brush, context);
        }
        else if (vm.TextToolEnabled)
        {
            _toolManager.Activate(BoardToolId.Text, context);
        }
        else if (vm.PenToolEnabled)
        {
            _toolManager.Activate(BoardToolId.Pen, context);
        }
        else if (vm.ArrowToolEnabled || _draggingLink || IsArrowDragModifierActive())
        {
            _toolManager.Activate(BoardToolId.Arrow, context);
        }
        else if (_toolManager.ActiveTool?.Id is BoardToolId.Text or BoardToolId.Pen or BoardToolId.Arrow or BoardToolId.RasterPaint or BoardToolId.Brush or BoardToolId.Parenting or BoardToolId.Placement)
        {
            _toolManager.DeactivateCurrent(context);
        }
    }

    /// <summary>
    /// Returns false without changing anything when neither view-model flags nor canvas gesture
    /// state show activity, so the caller can give the secondary button its normal meaning.
    /// Otherwise it cancels in-flight gestures and reverts their edits, deactivates the current
    /// tool, resets view-model tool state and then resynchronises.
    /// </summary>
    public bool TryCancelActiveToolWithSecondaryButton()
    {
        MainViewModel vm = ViewModel;
        if (vm == null)
        {
            return false;
        }

        bool hasActiveTool = vm.IsRasterImageEditMode
            || vm.HasPendingBoardItemPlacement
            || vm.ParentingMode.IsActive
            || vm.TextToolEnabled
            || vm.PenToolEnabled
            || vm.BoardBrushToolEnabled
            || vm.ArrowToolEnabled
            || vm.EraserToolEnabled
            || vm.SnipToolEnabled
            || vm.EyedropperToolEnabled
            || _liveCrop.Active
            || _arrowTransform.IsActive
            || _arrowTransform.ArmedMode != ArrowTransformMode.None
            || _transformDragging
            || _transformMode != TransformMode.None
            || _draggingLink
            || _eraserDragging
            || _snipDragging
            || IsPenDrawing
            || IsPenBusy
            || IsPenPolylineActive
            || _toolManager.ActiveTool != null;
        if (!hasActiveTool)
        {
            return false;
        }

        StopSmoothZoomAnimation();

        // A gradient drag is cancelled on its own and the method returns early, so the eyedropper
        // stays active instead of falling through to the Selection reset below.
        if (_eyedropperGradientDragging)
        {
            CancelEyedropperGradientGesture(releaseCapture: true);
            vm.StatusText = "Gradient capture cancelled · Eyedropper remains active.";
            Focus();
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            return true;
        }

        if (_liveCrop.Active)
        {
            CancelLiveCropEdit(restoreOriginal: true);
        }

        if (_arrowTransform.IsActive)
        {
            CancelSelectedLinkTransform(revert: true);
        }

        // The armed arrow-transform mode is cleared unconditionally, because an armed mode alone
        // counts as active in the check above.
        _arrowTransform.ArmedMode = ArrowTransformMode.None;

        // A transform that is mid-drag is reverted, while an armed transform mode without a drag
        // is only deactivated.
        if (_transformDragging)
        {
            CancelTransform(revert: true);
        }
        else if (_transformMode != TransformMode.None)
        {
            DeactivateTransformTool(clearInvokeKey: true);
        }

        if (_draggingLink)
        {
            CancelLinkDrag();
        }

        if (_eraserDragging)
        {
            CancelEraserStroke();
        }

        if (_snipDragging)
        {
            CancelSnipGesture(disarmTool: false);
        }

        if (IsPenDrawing || IsPenBusy)
        {
            CancelPenStroke();
        }

        if (IsPenPolylineActive)
        {
            CancelPenPolyline();
        }

        // The sync runs before the view model is reset, so the tool being deactivated is the one
        // that matches the old flags.
        BoardToolContext context = CreateSyncedBoardToolContext();
        if (context != null)
        {
            _toolManager.DeactivateCurrent(context);
        }

        if (vm.IsRasterImageEditMode)
        {
            vm.ExitRasterImageEditMode();
        }
        else
        {
            // Secondary-button cancel stops drags/gestures and returns to the
            // generic Selection tool.
            vm.ActivateSelectionTool();
        }

        // Resync after the reset so the tool manager reflects whatever flags remain set.
        SyncActiveBoardToolFromViewModel(vm);

        Focus();
        Mouse.OverrideCursor = null;
        // Recomputes the cursor at the last known mouse position, or with no position if the mouse
        // has not been tracked, with force set.
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : (Point?)null, force: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// onlyTool narrows handling to one tool: if a different tool (or none) is active after sync,
    /// the event is reported as unhandled and never reaches the manager. Otherwise the result is
    /// the manager's own handled flag. The move and up variants follow the same pattern.
    /// </summary>
    private bool TryDispatchBoardToolMouseDown(MouseButtonEventArgs e, BoardToolId? onlyTool = null)
    {
        BoardToolContext context = CreateSyncedBoardToolContext();
        if (context == null)
        {
            return false;
        }

        if (onlyTool is { } targetedTool && _toolManager.ActiveTool?.Id != targetedTool)
        {
            return false;
        }

        return _toolManager.OnMouseDown(context, e);
    }

    private bool TryDispatchBoardToolMouseMove(MouseEventArgs e, BoardToolId? onlyTool = null)
    {
        BoardToolContext context = CreateSyncedBoardToolContext();
        if (context == null)
        {
            return false;
        }

        if (onlyTool is { } targetedTool && _toolManager.ActiveTool?.Id != targetedTool)
        {
            return false;
        }

        return _toolManager.OnMouseMove(context, e);
    }

    private bool TryDispatchBoardToolMouseUp(MouseButtonEventArgs e, BoardToolId? onlyTool = null)
    {
        BoardToolContext context = CreateSyncedBoardToolContext();
        if (context == null)
        {
            return false;
        }

        if (onlyTool is { } targetedTool && _toolManager.ActiveTool?.Id != targetedTool)
        {
            return false;
        }

        return _toolManager.OnMouseUp(context, e);
    }

    /// <summary>
    /// Key events have no tool filter. They report unhandled only when there is no view model.
    /// </summary>
    private bool TryDispatchBoardToolKeyDown(KeyEventArgs e)
    {
        BoardToolContext context = CreateSyncedBoardToolContext();
        return context != null && _toolManager.OnKeyDown(context, e);
    }

    private bool TryDispatchBoardToolKeyUp(KeyEventArgs e)
    {
        BoardToolContext context = CreateSyncedBoardToolContext();
        return context != null && _toolManager.OnKeyUp(context, e);
    }

    /// <summary>
    /// Resets all preview and feedback fields, including the throttle timestamp, so the next
    /// UpdateAutoParentPreview performs a full evaluation. Status is refreshed only when requested
    /// and something was actually showing before.
    /// </summary>
    private void ClearAutoParentPreview(bool refreshStatus = false)
    {
        bool changed = _autoParentFeedbackKind != AutoParentFeedbackKind.None
            || _autoParentPreview.HasValue
            || _autoParentPreviewRoots != null;
        _autoParentPreview = null;
        _autoParentPreviewRoots = null;
        _autoParentFeedbackKind = AutoParentFeedbackKind.None;
        _autoParentFeedbackTarget = null;
        _autoParentFeedbackTargetBounds = System.Windows.Rect.Empty;
        _autoParentFeedbackDraggedBounds = System.Windows.Rect.Empty;
        _autoParentFeedbackDraggedAnchor = default;
        _autoParentPreviewLastEvaluationMs = 0;
        if (changed && refreshStatus)
        {
            RefreshBoardInteractionStatus();
        }
    }

    /// <summary>
    /// Evaluates at most once per 32 ms of TickCount64 unless forced, and a stored timestamp of 0
    /// means no evaluation has run yet. For example, after evaluating at 1000, a call at 1020 (20
    /// &lt; 32) reuses the preview, while a call at 1040 re-evaluates.
    /// </summary>
    private void UpdateAutoParentPreview(bool force = false)
    {
        long now = Environment.TickCount64;
        if (!force
            && _autoParentPreviewLastEvaluationMs != 0
            && now - _autoParentPreviewLastEvaluationMs < 32)
        {
            // Within the throttle window the last resolved preview is reused;
            // only the dragged bounds follow the primary root.
            if (_autoParentPreviewRoots is { Count: > 0 } previewRoots
                && FindPrimaryDragRoot(previewRoots) is { } previewRoot)
            {
                BoardAutoParentFeedbackGlyphRenderer.TrackDraggedBounds(
                    ref _autoParentFeedbackDraggedBounds,
                    ref _autoParentFeedbackDraggedAnchor,
                    new System.Windows.Point(previewRoot.X, previewRoot.Y));
            }
            return;
        }
        _autoParentPreviewLastEvaluationMs = now;

        // The previous outcome is captured so that, whichever return path is taken, status is
        // refreshed only if the result differs.
        AutoParentFeedbackKind previousFeedbackKind = _autoParentFeedbackKind;
        Guid? previousTargetId = _autoParentFeedbackTarget?.Id;
        int previousRootCount = _autoParentPreviewRoots?.Count ?? 0;
        _autoParentPreview = null;
        _autoParentPreviewRoots = null;
        _autoParentFeedbackKind = AutoParentFeedbackKind.None;
        _autoParentFeedbackTarget = null;
        _autoParentFeedbackTargetBounds = System.Windows.Rect.Empty;
        _autoParentFeedbackDraggedBounds = System.Windows.Rect.Empty;
        MainViewModel vm = ViewModel;
        BoardViewModel board = vm?.Board;
        // No preview is shown when auto-parenting is off, Alt is held or no drag is in progress.
        // Because the fields were cleared above, each of these cases also removes any earlier
        // preview.
        if (board == null
            || !board.Settings.AutoParentOnDrop
            || (Keyboard.Modifiers & ModifierKeys.Alt) != 0
            || _dragMovementRoots == null
            || _dragMovementRoots.Count == 0
            || _dragStartPositions == null)
        {
            RefreshAutoParentStatusIfChanged(previousFeedbackKind, previousTargetId, previousRootCount);
            return;
        }

        // Roots are sorted by ascending Z. This same list is stored as the preview roots and is
        // what CommitAutoParentPreview later parents or unparents.
        List<ImageItemViewModel> roots = _dragMovementRoots
            .OrderBy(item => item.Z)
            .ToList();
        // A single root that cannot be auto-parented suppresses the preview for the whole drag.
        if (roots.Any(root => !board.CanAutoParentInteractedRoot(root)))
        {
            RefreshAutoParentStatusIfChanged(previousFeedbackKind, previousTargetId, previousRootCount);
            return;
        }

        ImageItemViewModel primaryRoot = FindPrimaryDragRoot(roots);
        if (primaryRoot == null)
        {
            RefreshAutoParentStatusIfChanged(previousFeedbackKind, previousTargetId, previousRootCount);
            return;
        }

        // draggedIds holds every root and all of its descendants, so nothing can be parented into
        // itself or its own subtree. nonDirectAncestors excludes each root's grandparent and
        // higher but leaves the direct parent eligible. The two caches share computed bounds
        // across all the checks below.
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = GetSceneChildrenByParent(board);
        HashSet<Guid> draggedIds = CollectDraggedHierarchyIds(roots, childrenByParent);
        HashSet<Guid> nonDirectAncestors = CollectNonDirectAncestorIds(board, roots);
        Dictionary<Guid, System.Windows.Rect> draggedBoundsCache = new();
        Dictionary<Guid, System.Windows.Rect> candidateBoundsCache = new();
        System.Windows.Rect primaryBounds = GetHitAabb(primaryRoot, childrenByParent, draggedBoundsCache);
        // Non-finite, empty or zero-size primary bounds leave nothing to measure against, so the
        // preview stays cleared.
        if (!IsFiniteUsableRect(primaryBounds) || primaryBounds.Width <= 0 || primaryBounds.Height <= 0)
        {
            RefreshAutoParentStatusIfChanged(previousFeedbackKind, previousTargetId, previousRootCount);
            return;
        }

        Point primaryPoint = Centre(primaryBounds);
        IReadOnlyList<ImageItemViewModel> nearbyTargets = QuerySceneItemsNearPoint(
            board,
            primaryPoint,
            64);

        List<BoardAutoParentCandidate> candidates = new(nearbyTargets.Count);
        foreach (ImageItemViewModel target in nearbyTargets)
        {
            // Skips dragged items, higher ancestors, kinds without canvas parenting, hidden,
            // unselectable or locked items, and items with opacity at or below .02.
            if (draggedIds.Contains(target.Id)
                || nonDirectAncestors.Contains(target.Id)
                || !OutlinerItemKinds.SupportsCanvasParenting(target.Kind)
                || !board.IsOutlinerEffectivelyVisible(target)
                || !board.IsOutlinerEffectivelySelectable(target)
                || board.IsCanvasHierarchyEffectivelyLocked(target)
                || target.Opacity <= .02)
            {
                continue;
            }

            // Frame and group bounds are measured without the dragged items, so a child being
            // dragged outward does not stretch its own target's bounds.
            System.Windows.Rect targetBounds = target.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group
                ? GetFrameBoundsExcluding(target, childrenByParent, candidateBoundsCache, draggedIds)
                : GetHitAabb(target, childrenByParent, candidateBoundsCache);
            System.Windows.Media.Geometry targetGeometry = BuildAutoParentTargetGeometry(target);
            if (!HitTestAutoParentTarget(target, targetBounds, primaryPoint, targetGeometry))
            {
                continue;
            }

            // Every root must pass three tests: its centre hits the target, the planner can
            // measure its containment, and the coverage sampling succeeds. One failing root
            // rejects the whole target.
            bool containsAllDraggedRoots = true;
            foreach (ImageItemViewModel root in roots)
            {
                System.Windows.Rect rootBounds = GetHitAabb(root, childrenByParent, draggedBoundsCache);
                Point rootCentre = Centre(rootBounds);
                if (!HitTestAutoParentTarget(target, targetBounds, rootCentre, targetGeometry)
                    || !BoardAutoParentingPlanner.TryMeasureContainment(
                        rootBounds,
                        targetBounds,
                        target.Kind,
                        out _)
                    || !HasClearAutoParentTargetCoverage(target, targetBounds, rootBounds, targetGeometry))
                {
                    containsAllDraggedRoots = false;
                    break;
                }
            }
            if (!containsAllDraggedRoots || !board.CanAutoParentInteractedItems(roots, target))
            {
                continue;
            }

            // Each candidate records its hierarchy depth, which is passed on to the planner's
            // choice.
            candidates.Add(new BoardAutoParentCandidate(
                target,
                targetBounds,
                true,
                GetHierarchyDepth(board, target)));
        }

        // If the planner chooses no target, feedback falls back to the roots' existing parent,
        // which may produce detach feedback instead.
        BoardAutoParentProposal? attachProposal =
            BoardAutoParentingPlanner.ChooseTarget(primaryBounds, candidates);
        if (attachProposal != null)
        {
            _autoParentPreview = attachProposal;
            _autoParentPreviewRoots = roots;
            _autoParentFeedbackKind = AutoParentFeedbackKind.Attach;
            _autoParentFeedbackTarget = attachProposal.Value.Target;
            _autoParentFeedbackTargetBounds = attachProposal.Value.TargetBounds;
            _autoParentFeedbackDraggedBounds = primaryBounds;
        }
        else
        {
            UpdateExistingParentFeedback(
                board,
                roots,
                primaryBounds,
                childrenByParent,
                draggedIds,
                candidateBoundsCache,
                draggedBoundsCache);
        }

        if (_autoParentFeedbackKind != AutoParentFeedbackKind.None)
        {
            // The primary root's position at evaluation time becomes the anchor that throttled
            // calls use to shift the dragged bounds.
            _autoParentFeedbackDraggedAnchor = new Point(primaryRoot.X, primaryRoot.Y);
        }

        RefreshAutoParentStatusIfChanged(previousFeedbackKind, previousTargetId, previousRootCount);
    }

    /// <summary>
    /// Applies only when every root shares one parent that exists and allows unparenting. The
    /// screen gap is converted to world units by dividing by WorldScale, floored at
    /// SmoothZoomSnapLogScale; for example, a gap of 24 at WorldScale 2 gives 12, provided 2 is
    /// above the floor. Detach requires every root to exceed the gap, otherwise the result is
    /// ArmedDetach. _autoParentPreview stays null here.
    /// </summary>
    private void UpdateExistingParentFeedback(
        BoardViewModel board,
        IReadOnlyList<ImageItemViewModel> roots,
        System.Windows.Rect primaryBounds,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        IReadOnlySet<Guid> excludedIds,
        Dictionary<Guid, System.Windows.Rect> candidateBoundsCache,
        Dictionary<Guid, System.Windows.Rect> draggedBoundsCache)
    {
        Guid? sharedParentId = roots[0].ParentId;
        if (sharedParentId == null
            || roots.Any(root => root.ParentId != sharedParentId)
            || board.FindItem(sharedParentId.Value) is not { } parent
            || !BoardAutoParentingMutation.CanUnparent(board, roots, parent))
        {
            return;
        }

        System.Windows.Rect parentBounds = parent.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group
            ? GetFrameBoundsExcluding(parent, childrenByParent, candidateBoundsCache, excludedIds)
            : GetHitAabb(parent, childrenByParent, candidateBoundsCache);
        if (!IsFiniteUsableRect(parentBounds) || parentBounds.Width <= 0 || parentBounds.Height <= 0)
        {
            return;
        }

        double detachGapScreen = ResolveAutoParentDetachGapScreen();
        double detachGapWorld = detachGapScreen
            / Math.Max(SmoothZoomSnapLogScale, WorldScale);
        bool exceedsDeadZone = roots.All(root =>
            BoardAutoParentingPlanner.HasExceededDetachGap(
                GetHitAabb(root, childrenByParent, draggedBoundsCache),
                parentBounds,
                detachGapWorld));
        _autoParentPreviewRoots = roots.ToList();
        _autoParentFeedbackKind = exceedsDeadZone
            ? AutoParentFeedbackKind.Detach
            : AutoParentFeedbackKind.ArmedDetach;
        _autoParentFeedbackTarget = parent;
        _autoParentFeedbackTargetBounds = parentBounds;
        _autoParentFeedbackDraggedBounds = primaryBounds;
    }

    /// <summary>
    /// Snapshots the preview and then clears it, so the preview is consumed even if the mutation
    /// fails. Attach needs a proposal and Detach needs a target; ArmedDetach and None commit
    /// nothing and return false.
    /// </summary>
    private bool CommitAutoParentPreview()
    {
        BoardViewModel board = ViewModel?.Board;
        AutoParentFeedbackKind feedbackKind = _autoParentFeedbackKind;
        ImageItemViewModel target = _autoParentFeedbackTarget;
        BoardAutoParentProposal? attachProposal = _autoParentPreview;
        List<ImageItemViewModel> roots = _autoParentPreviewRoots;
        ClearAutoParentPreview();
        if (board == null || roots == null || roots.Count <= 0)
        {
            return false;
        }

        return feedbackKind switch
        {
            AutoParentFeedbackKind.Attach when attachProposal != null
                => board.TryAutoParentInteractedItems(roots, attachProposal.Value.Target),
            AutoParentFeedbackKind.Detach when target != null
                => BoardAutoParentingMutation.TryUnparent(board, roots, target),
            _ => false,
        };
    }

    /// <summary>
    /// Compares the kind, target id and root count against the snapshot taken before evaluation, so
    /// an unchanged preview triggers no status refresh.
    /// </summary>
    private void RefreshAutoParentStatusIfChanged(
        AutoParentFeedbackKind previousFeedbackKind,
        Guid? previousTargetId,
        int previousRootCount)
    {
        Guid? currentTargetId = _autoParentFeedbackTarget?.Id;
        int currentRootCount = _autoParentPreviewRoots?.Count ?? 0;
        if (_autoParentFeedbackKind != previousFeedbackKind
            || currentTargetId != previousTargetId
            || currentRootCount != previousRootCount)
        {
            RefreshBoardInteractionStatus();
        }
    }

    /// <summary>
    /// With a primary item, walks up its parent chain until it reaches one of the roots. The
    /// visited set stops the walk on a cycle, and a missing parent also ends it. If no root is
    /// reached, the result is the sole root when there is exactly one, otherwise null.
    /// </summary>
    private ImageItemViewModel FindPrimaryDragRoot(IReadOnlyList<ImageItemViewModel> roots)
    {
        if (_dragPrimaryItem == null)
        {
            // Without a primary item, preview the topmost selected root.
            return roots.Count == 1
                ? roots[0]
                : roots.OrderByDescending(item => item.Z).FirstOrDefault();
        }

        Dictionary<Guid, ImageItemViewModel> rootLookup = roots.ToDictionary(item => item.Id);
        ImageItemViewModel candidate = _dragPrimaryItem;
        HashSet<Guid> visited = new();
        while (visited.Add(candidate.Id))
        {
            if (rootLookup.TryGetValue(candidate.Id, out ImageItemViewModel root))
            {
                return root;
            }

            if (!candidate.ParentId.HasValue)
            {
                break;
            }

            candidate = ViewModel?.Board.FindItem(candidate.ParentId.Value);
            if (candidate == null)
            {
                break;
            }
        }

        return roots.Count == 1 ? roots[0] : null;
    }

    /// <summary>
    /// Depth-first walk down childrenByParent. ids.Add rejects repeats, so an item reached twice,
    /// or a cycle in the map, is expanded only once.
    /// </summary>
    private static HashSet<Guid> CollectDraggedHierarchyIds(
        IReadOnlyList<ImageItemViewModel> roots,
        IReadOnlyDictionary<Guid, List<ImageItemViewModel>> childrenByParent)
    {
        var ids = new HashSet<Guid>();
        var stack = new Stack<ImageItemViewModel>(roots);
        while (stack.Count > 0)
        {
            ImageItemViewModel item = stack.Pop();
            if (!ids.Add(item.Id))
            {
                continue;
            }
            if (!childrenByParent.TryGetValue(item.Id, out List<ImageItemViewModel> children))
            {
                continue;
            }
            foreach (ImageItemViewModel child in children)
            {
                stack.Push(child);
            }
        }
        return ids;
    }

    /// <summary>
    /// Starts at each root's grandparent, never the direct parent. For example, with root → P → G →
    /// H, G and H are added but P is not. The walk stops at an id already collected, which ends
    /// shared chains and cycles.
    /// </summary>
    private static HashSet<Guid> CollectNonDirectAncestorIds(
        BoardViewModel board,
        IReadOnlyList<ImageItemViewModel> roots)
    {
        var ids = new HashSet<Guid>();
        foreach (ImageItemViewModel root in roots)
        {
            ImageItemViewModel directParent = root.ParentId.HasValue ? board.FindItem(root.ParentId.Value) : null;
            Guid? ancestorId = directParent?.ParentId;
            while (ancestorId != null && ids.Add(ancestorId.Value))
            {
                ImageItemViewModel ancestor = board.FindItem(ancestorId.Value);
                ancestorId = ancestor?.ParentId;
            }
        }
        return ids;
    }

    /// <summary>
    /// Counts the ancestors that exist, stopping at a missing parent or a repeated id. For example,
    /// item → A → B, where B has no parent, gives depth 2.
    /// </summary>
    private static int GetHierarchyDepth(BoardViewModel board, ImageItemViewModel item)
    {
        int depth = 0;
        Guid? parentId = item.ParentId;
        var visited = new HashSet<Guid> { item.Id };
        while (parentId != null && visited.Add(parentId.Value))
        {
            ImageItemViewModel parent = board.FindItem(parentId.Value);
            if (parent == null)
            {
                break;
            }
            depth++;
            parentId = parent.ParentId;
        }
        return depth;
    }

    /// <summary>
    /// The bounds test is a cheap first rejection. Strokes and groups use their own hit tests, and
    /// frames accept any point inside their bounds. Other kinds rotate the point into the item's
    /// unrotated frame and test the geometry fill, or the visual rectangle when there is no
    /// geometry.
    /// </summary>
    private bool HitTestAutoParentTarget(
        ImageItemViewModel target,
        System.Windows.Rect targetBounds,
        Point world,
        System.Windows.Media.Geometry targetGeometry)
    {
        if (!targetBounds.Contains(world))
        {
            return false;
        }

        if (target.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
        {
            return HitTestStroke(target, world, WorldScale);
        }
        if (target.Kind == ImageItemViewModel.BoardObjectKind.Group)
        {
            return HitTestGroupShape(target, targetBounds, world);
        }

        if (target.Kind == ImageItemViewModel.BoardObjectKind.Frame)
        {
            return true;
        }

        System.Windows.Rect visual = target.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Image
                => target.ImageTitleVisible
                    ? GetImageCardBounds(target.WorldBounds)
                    : target.WorldBounds,
            ImageItemViewModel.BoardObjectKind.Video => GetImageCardBounds(target.WorldBounds),
            ImageItemViewModel.BoardObjectKind.Stroke => GetSelectionFrameBounds(target, target.WorldBounds),
            _ => target.WorldBounds
        };
        var point = world;
        // Rotates by the negative item angle around the centre of WorldBounds. For example, at 90°
        // a point 10 to the right of the centre maps to 10 above it (cos 0, sin −1).
        if (Math.Abs(target.Rotation) >= .0001)
        {
            Point c = Centre(target.WorldBounds);
            double rad = -target.Rotation * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            double dx = world.X - c.X, dy = world.Y - c.Y;
            point = new Point(c.X + dx * cos - dy * sin, c.Y + dx * sin + dy * cos);
        }
        return targetGeometry?.FillContains(point) ?? visual.Contains(point);
    }

    /// <summary>
    /// Samples the child's centre and four inset corners; at least three of the
    /// five samples must hit the target.
    /// </summary>
    private bool HasClearAutoParentTargetCoverage(
        ImageItemViewModel target,
        System.Windows.Rect targetBounds,
        System.Windows.Rect childBounds,
        System.Windows.Media.Geometry targetGeometry)
    {
        // For a 100×50 child whose top-left is at 0,0, the insets are 22 and 11, which places the
        // corner samples at x 22 and 78 and y 11 and 39.
        const double insetRatio = .22;
        double insetX = childBounds.Width * insetRatio;
        double insetY = childBounds.Height * insetRatio;
        double left = childBounds.Left + insetX;
        double right = childBounds.Right - insetX;
        double top = childBounds.Top + insetY;
        double bottom = childBounds.Bottom - insetY;
        var samples = new[]
        {
            Centre(childBounds),
            new Point(left, top),
            new Point(right, top),
            new Point(left, bottom),
            new Point(right, bottom),
        };

        int containedSamples = 0;
        foreach (Point sample in samples)
        {
            if (HitTestAutoParentTarget(target, targetBounds, sample, targetGeometry))
            {
                containedSamples++;
            }
        }

        return containedSamples >= 3;
    }

}
