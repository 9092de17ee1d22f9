/*
 * Routes the pen tool's mouse and key events into freehand strokes and Ctrl-started straight
 * polylines, and also handles raster stroke commits, cached drawing of authored items,
 * feedback-note drawing and hit-testing, and world-space hit boxes for selection. A press starts a
 * stroke or polyline anchor, moves extend the stroke or refresh hover feedback, and a release or
 * commit key ends it. These handlers share canvas state: IsPenDrawing, IsPenPolylineActive,
 * _lastMouseWorld, the preview point and _penHoverJoinCandidate. Frame and group bounds come from
 * a union of all descendants, filled into a cache dictionary the caller passes in.
 */
using InRef.Models;
using InRef.Services;
using InRef.Tools;
using InRef.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Returns true when the press is consumed by the pen tool. Ctrl held with no polyline only
    /// records a polyline anchor and starts no stroke. An open polyline starts its next stroke from
    /// the stored anchor and its join candidate, wherever the click lands. Otherwise a freehand
    /// stroke starts at the click. A press that arrives while a stroke is already drawing is
    /// swallowed without starting a second one.
    /// </summary>
    internal bool TryBeginPenToolStroke(BoardToolContext context, MouseButtonEventArgs e)
    {
        MainViewModel vm = context.ViewModel;
        if (e.ChangedButton != MouseButton.Left)
        {
            return false;
        }

        // Ctrl is read from the live keyboard state at the moment of the press, not from the
        // event's modifiers.
        bool straightSegmentMode = Keyboard.IsKeyDown(Key.LeftCtrl)
                                   || Keyboard.IsKeyDown(Key.RightCtrl);
        if (!CanBeginPenStroke(vm, straightSegmentMode))
        {
            return false;
        }

        // Pen input takes over this press, so any pending transform mode is cleared before drawing
        // begins.
        _transformMode = TransformMode.None;
        SyncPenToolAvailability(vm);
        if (!IsPenDrawing)
        {
            Point world = ScreenToWorld(e.GetPosition(this));
            if (straightSegmentMode && !IsPenPolylineActive)
            {
                // The anchor may be joined to a candidate found near the click;
                // ResolvePenStartPoint then chooses the actual start point from that candidate.
                PenStrokeJoinCandidate? candidate = FindPenJoinCandidate(world);
                Point start = ResolvePenStartPoint(vm, world, candidate);
                StartPenPolyline(start, candidate);
                e.Handled = true;
                return true;
            }

            if (IsPenPolylineActive)
            {
                // The click position is ignored here; the segment always continues from the anchor
                // recorded when the polyline began.
                PenStrokeJoinCandidate? candidate = _penPolylineAnchorJoinCandidate;
                Point start = ResolvePenStartPoint(vm, _penPolylineAnchorWorld, candidate);
                BeginPenStroke(vm, start, candidate);
            }
            else
            {
                // Freehand start at the click, joined to any candidate FindPenJoinCandidate finds
                // near it.
                PenStrokeJoinCandidate? candidate = straightSegmentMode ? null : FindPenJoinCandidate(world);
                Point start = ResolvePenStartPoint(vm, world, candidate);
                BeginPenStroke(vm, start, candidate);
            }
        }

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// An idle, enabled pen with no other drag running only refreshes the cursor and hover
    /// feedback, and returns false so other move handlers still run. While drawing, the stroke path
    /// reads _lastMouseWorld rather than pos, so it uses the world point last recorded for the
    /// pointer.
    /// </summary>
    internal bool TryUpdatePenToolStrokeOrHover(BoardToolContext context, MouseEventArgs e)
    {
        MainViewModel vm = context.ViewModel;
        Point pos = e.GetPosition(this);
        if (vm.PenToolEnabled
            && !IsPenDrawing
            && !_panning
            && !_draggingItem
            && !_boxSelecting
            && !_draggingGroupPolyPoint
            && !_draggingLink
            && !_transformDragging)
        {
            RefreshViewportCursor(pos, force: true);
            RefreshPenHoverFeedback(vm, false);
            return false;
        }

        // Hover join feedback is only shown while idle, so any other state clears it; the redraw
        // happens only when something was actually shown.
        if (_penHoverJoinCandidate != null)
        {
            _penHoverJoinCandidate = null;
            InvalidateBoardAndVideoForeground();
        }

        if (!IsPenDrawing)
        {
            return false;
        }

        // The left button is already up while a stroke is still open, so the stroke is committed
        // here at the last recorded world point, inside the release-tracking scope opened for this
        // move.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            using (BeginRealMouseReleaseTracking(eligible: true, releasedMove: true))
            {
                CommitPenStroke(vm, _lastMouseWorld);
                e.Handled = true;
                return true;
            }
        }

        // The preview point is snapped first; straight gestures only move this preview end, while
        // freehand strokes also try to append it as a new point.
        Point previewPoint = ResolvePenPreviewSnap(vm, _lastMouseWorld);
        UpdatePenPreviewPoint(previewPoint);
        if (!IsPenStraightGesture())
        {
            TryAppendPenPoint(vm, previewPoint);
        }

        InvalidateBoardAndVideoForeground();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// An open polyline between segments swallows the left release so the polyline stays active.
    /// Otherwise a stroke ends at the release position converted to world space, not at
    /// _lastMouseWorld.
    /// </summary>
    internal bool TryCommitPenToolStroke(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (IsPenPolylineActive && !IsPenDrawing && e.ChangedButton == MouseButton.Left)
        {
            e.Handled = true;
            return true;
        }

        if (!IsPenDrawing || e.ChangedButton != MouseButton.Left)
        {
            return false;
        }

        Point world = ScreenToWorld(e.GetPosition(this));
        CommitPenStroke(context.ViewModel, world);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order: cancel, tool disable, Shift/Ctrl preview refresh, brush width
    /// keys, commit, polyline end, and finally swallowing every other key while drawing. Moving a
    /// check changes which action a key triggers.
    /// </summary>
    internal bool TryHandlePenToolKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        MainViewModel vm = context.ViewModel;
        if (!vm.PenToolEnabled && !IsPenDrawing && !IsPenPolylineActive)
        {
            return false;
        }

        // The key event is normalized once; GestureMatches then compares it case-insensitively
        // with both the primary and secondary binding of an action, and an empty gesture never
        // matches.
        string? normGesture = KeyBindingService.GestureFromKeyEvent(e);
        string? normNorm = string.IsNullOrWhiteSpace(normGesture)
            ? null
            : KeyBindingService.NormalizeGestureString(normGesture);

        bool GestureMatches(string actionId)
        {
            if (string.IsNullOrWhiteSpace(normNorm))
            {
                return false;
            }

            KeyBindingPair pair = KeyBindingService.GetEffectiveBinding(actionId);
            return string.Equals(normNorm, pair.Primary, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normNorm, pair.Secondary, StringComparison.OrdinalIgnoreCase);
        }

        // Escape always counts as cancel, in addition to whatever gesture is bound to
        // board.transform_cancel.
        bool cancelGesture = e.Key == Key.Escape
                             || GestureMatches("board.transform_cancel");
        // Cancel discards both the current stroke and the polyline together.
        if ((IsPenDrawing || IsPenPolylineActive) && cancelGesture)
        {
            CancelPenStroke();
            CancelPenPolyline();
            e.Handled = true;
            return true;
        }

        // Cancel with nothing in progress turns the pen tool off. Pressing Escape twice during a
        // stroke first discards the stroke, then the second press disables the tool.
        if (vm.PenToolEnabled && cancelGesture)
        {
            vm.PenToolEnabled = false;
            _penHoverJoinCandidate = null;
            RefreshBoardInteractionStatus();
            InvalidateBoardAndVideoForeground();
            e.Handled = true;
            return true;
        }

        bool straightModifierKey = e.Key == Key.LeftShift
                                   || e.Key == Key.RightShift
                                   || e.Key == Key.LeftCtrl
                                   || e.Key == Key.RightCtrl;
        // Shift and Ctrl change how the preview snaps, so the preview is recomputed at once
        // without waiting for a mouse move.
        if (IsPenDrawing && straightModifierKey)
        {
            Point previewPoint = ResolvePenPreviewSnap(vm, _lastMouseWorld);
            UpdatePenPreviewPoint(previewPoint);
            InvalidateBoardAndVideoForeground();
            e.Handled = true;
            return true;
        }

        // While idle, the hover feedback is refreshed to show the modifier's effect, with a forced
        // redraw only when a mouse position is known.
        if (!IsPenDrawing && vm.PenToolEnabled && straightModifierKey)
        {
            RefreshPenHoverFeedback(vm, _hasMousePos);
            e.Handled = true;
            return true;
        }

        // Brush width hotkeys act only while the tool is enabled, and each one refreshes the
        // preview so the new width shows immediately.
        if (vm.PenToolEnabled)
        {
            if (IsPenBrushIncreaseKey(e))
            {
                vm.AdjustPenWidthFromHotkey(increase: true);
                RefreshPenPreviewAfterBrushHotkey(vm);
                e.Handled = true;
                return true;
            }

            if (IsPenBrushDecreaseKey(e))
            {
                vm.AdjustPenWidthFromHotkey(increase: false);
                RefreshPenPreviewAfterBrushHotkey(vm);
                e.Handled = true;
                return true;
            }
        }

        // The stroke is committed at the snapped preview point when one exists, so the end matches
        // what was shown; otherwise at the raw last mouse point.
        if (IsPenDrawing && IsPenCommitKey(e.Key))
        {
            Point worldToCommit = _penHasPreviewPoint ? _penPreviewWorld : _lastMouseWorld;
            CommitPenStroke(vm, worldToCommit);
            e.Handled = true;
            return true;
        }

        // With no stroke in progress, the commit key ends polyline mode through CancelPenPolyline.
        if (IsPenPolylineActive && IsPenCommitKey(e.Key))
        {
            CancelPenPolyline();
            e.Handled = true;
            return true;
        }

        if (IsPenDrawing || IsPenPolylineActive)
        {
            // While drawing/polyline: route board key bindings here and swallow so main.* never runs.
            if (KeyBindingService.TryExecuteFromKeyDown(e, "board", _boardKeyHandlers))
            {
                e.Handled = true;
                return true;
            }

            // Delete and Backspace discard the current stroke and the polyline.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                CancelPenStroke();
                CancelPenPolyline();
                e.Handled = true;
                return true;
            }

            // Any remaining key is swallowed while drawing so it cannot reach other handlers.
            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only Shift/Ctrl releases are handled, mirroring the key-down preview refresh so the snapping
    /// shown drops back as soon as the modifier is released.
    /// </summary>
    internal bool TryHandlePenToolKeyUp(BoardToolContext context, KeyEventArgs e)
    {
        MainViewModel vm = context.ViewModel;
        if (!vm.PenToolEnabled && !IsPenDrawing)
        {
            return false;
        }

        bool straightModifierKey = e.Key == Key.LeftShift
                                   || e.Key == Key.RightShift
                                   || e.Key == Key.LeftCtrl
                                   || e.Key == Key.RightCtrl;
        if (!straightModifierKey)
        {
            return false;
        }

        if (IsPenDrawing)
        {
            Point world = ResolvePenPreviewSnap(vm, _lastMouseWorld);
            UpdatePenPreviewPoint(world);
            InvalidateBoardAndVideoForeground();
            e.Handled = true;
            return true;
        }

        if (vm.PenToolEnabled)
        {
            RefreshPenHoverFeedback(vm, _hasMousePos);
            InvalidateBoardAndVideoForeground();
        }

        // The idle hover branch does not set Handled, so this returns whatever earlier handlers
        // set.
        return e.Handled;
    }

    /// <summary>
    /// Shows a width change at once: the snapped preview while drawing, or the hover feedback while
    /// idle and the pointer position is known.
    /// </summary>
    private void RefreshPenPreviewAfterBrushHotkey(MainViewModel vm)
    {
        if (IsPenDrawing)
        {
            Point world = ResolvePenPreviewSnap(vm, _lastMouseWorld);
            UpdatePenPreviewPoint(world);
        }
        else if (_hasMousePos)
        {
            RefreshPenHoverFeedback(vm, forceInvalidate: true);
        }

        InvalidateBoardAndVideoForeground();
    }

    /// <summary>
    /// Exposes the canvas's world-to-screen scale to raster tools.
    /// </summary>
    public double RasterToolWorldToScreenScale => WorldScale;

    /// <summary>
    /// Returns false when no synced tool context exists or the active tool is neither raster tool;
    /// otherwise returns the tool's own CommitPendingStroke result.
    /// </summary>
    public bool CommitRasterStrokeBeforeSave()
    {
        BoardToolContext? context = CreateSyncedBoardToolContext();
        if (context == null)
        {
            return false;
        }

        return _toolManager.ActiveTool switch
        {
            InRef.Tools.Raster.RasterPaintTool paint => paint.CommitPendingStroke(context),
            InRef.Tools.Raster.BoardBrushTool brush => brush.CommitPendingStroke(context),
            _ => false
        };
    }

    /// <summary>
    /// Draws text, flow box, note and shape items from a DrawingGroup cached per item, rebuilding
    /// it only when there is no stored drawing or the render context differs. Returns false for
    /// other kinds and code blocks, leaving those to the caller.
    /// </summary>
    private bool TryDrawRetainedAuthoredContent(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        bool supportsCachedContent = item.Kind is ImageItemViewModel.BoardObjectKind.Text
            or ImageItemViewModel.BoardObjectKind.FlowBox
            or ImageItemViewModel.BoardObjectKind.Note
            or ImageItemViewModel.BoardObjectKind.Shape;
        if (!supportsCachedContent || item.IsCodeBlock)
        {
            return false;
        }

        // The entry is created once per item and listens, through the weak
        // PropertyChangedEventManager, to every property change, since an empty name means all
        // properties.
        AuthoredContentEntry entry = _authoredContentCache.GetValue(item, value =>
        {
            AuthoredContentEntry created = new();
            PropertyChangedEventManager.AddHandler(value, created.OnContentChanged, string.Empty);
            return created;
        });
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        // The context holds every non-item input that affects output and is compared with !=
        // against the stored one. WorldScale is included only for text boxes with a non-default
        // fill and is 0 otherwise, so zooming from 1 to 2 rebuilds such a text box while a note
        // keeps its cached drawing.
        AuthoredContentContext context = new(
            bounds,
            pixelsPerDip,
            item.Kind == ImageItemViewModel.BoardObjectKind.Text && item.TextBoxEnabled && item.TextBoxFillKind is not TableCellFillKind.Default ? WorldScale : 0,
            IsEditingTextInPlace(item),
            item.Kind == ImageItemViewModel.BoardObjectKind.Text && item.TextHyperlinks.Count > 0 ? GetThemeBrush("Brush.Accent", Brushes.DodgerBlue) : null,
            CultureInfo.CurrentUICulture);
        if (entry.Drawing == null || entry.Context != context)
        {
            // The revision is captured before building; if a change notification bumps it during
            // the build, the new drawing is still drawn but not stored, so the next paint
            // rebuilds.
            long revision = entry.Revision;
            DrawingGroup group = new();
            using (DrawingContext groupContext = group.Open())
            {
                switch (item.Kind)
                {
                    case ImageItemViewModel.BoardObjectKind.Text:
                        DrawTextItem(groupContext, item, bounds);
                        break;
                    case ImageItemViewModel.BoardObjectKind.FlowBox:
                        BoardShapeRenderer.DrawFlowBox(groupContext, item, bounds, pixelsPerDip);
                        break;
                    case ImageItemViewModel.BoardObjectKind.Note:
                        DrawNoteItem(groupContext, item, bounds);
                        break;
                    case ImageItemViewModel.BoardObjectKind.Shape:
                        BoardShapeRenderer.DrawShape(groupContext, item, bounds, context.EditingText, pixelsPerDip);
                        break;
                }
            }

            // Counts every rebuild, including ones whose result was not stored.
            _authoredContentBuildCount++;
            if (revision == entry.Revision)
            {
                entry.Context = context;
                entry.Drawing = group;
            }

            dc.DrawDrawing(group);
            return true;
        }

        dc.DrawDrawing(entry.Drawing);
        return true;
    }

    /// <summary>
    /// Passes theme brushes to the note renderer, each with a fallback brush for a missing theme
    /// key.
    /// </summary>
    private void DrawFeedbackNotes(DrawingContext dc, BoardViewModel board, ViewportState view)
    {
        BoardFeedbackNoteRenderer.Draw(
            dc,
            board,
            view,
            GetThemeBrush("Brush.ControlBg", _fallbackImageTitleBg),
            GetThemeBrush("Brush.Accent", _fallbackImageTitleText),
            GetThemeBrush("Brush.TextMuted", _fallbackImageTitleText),
            GetThemeBrush("Brush.WindowBg", _fallbackBoardBg),
            GetThemeBrush("Brush.BorderSoft", _fallbackImageTitleText),
            GetThemeBrush("Brush.SelectionBorder", _fallbackImageTitleText));
    }

    /// <summary>
    /// A note is hit when the point lies inside its marker circle. The radius is
    /// FeedbackMarkerRadiusWorld times MarkerScale, plus 4 screen pixels converted to world units;
    /// at WorldScale 2 that adds 2 world units. Max guards against a zero scale.
    /// </summary>
    private BoardFeedbackNoteViewModel? HitTestFeedbackNote(Point world)
    {
        bool IsWithin(BoardFeedbackNoteViewModel note)
        {
            double markerRadiusWorld = FeedbackMarkerRadiusWorld * note.MarkerScale + (4.0 / Math.Max(0.0001, WorldScale));
            double markerRadiusSq = markerRadiusWorld * markerRadiusWorld;
            double dx = note.X - world.X;
            double dy = note.Y - world.Y;
            return dx * dx + dy * dy <= markerRadiusSq;
        }

        BoardViewModel? board = ViewModel?.Board;
        if (board == null || board.FeedbackNotes.Count == 0)
        {
            return null;
        }

        // The selected note wins ties, so it is tested before the list and then skipped in the
        // loop.
        BoardFeedbackNoteViewModel? selected = board.SelectedFeedbackNote;
        if (selected != null && IsWithin(selected))
        {
            return selected;
        }

        // Walks from the end so notes later in the list are tested first; returns null when none
        // hits.
        for (int i = board.FeedbackNotes.Count - 1; i >= 0; i--)
        {
            BoardFeedbackNoteViewModel note = board.FeedbackNotes[i];
            if (note != selected && IsWithin(note))
            {
                return note;
            }
        }

        return null;
    }

    /// <summary>
    /// Rotates the four corners around the rect's center and returns their bounding box. A 10x20
    /// rect at (0,0) turned 90 degrees gives (-5,5) to (15,15): 20 wide, 10 tall, with the same
    /// center.
    /// </summary>
    private static Rect ComputeRotatedAabb(Rect b, double rotationDegrees)
    {
        double radians = (rotationDegrees) * Math.PI / 180.0;
        if (Math.Abs(radians) < 1e-8)
        {
            return b; // no rotation, AABB is exactly the local rect
        }
        double pivotX = b.X + (b.Width) * 0.5;
        double pivotY = b.Y + (b.Height) * 0.5;

        Point[] corners = new[]
        {
            new Point(b.X, b.Y),
            new Point(b.X + b.Width, b.Y),
            new Point(b.X + b.Width, b.Y + b.Height),
            new Point(b.X, b.Y + b.Height)
        };

        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (Point p in corners)
        {
            double rx = p.X - pivotX;
            double ry = p.Y - pivotY;
            // Rotate clockwise to match the render transform matrix: [cos -sin; sin cos]
            double wx = pivotX + (rx * cos - ry * sin);
            double wy = pivotY + (rx * sin + ry * cos);
            if (wx < minX) { minX = wx; }
            if (wy < minY) { minY = wy; }
            if (wx > maxX) { maxX = wx; }
            if (wy > maxY) { maxY = wy; }
        }
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Same corner rotation as ComputeRotatedAabb but around a given pivot, so the box can move as
    /// well as change shape; turning 180 degrees about a rect's left-edge midpoint mirrors it to
    /// the other side of that edge.
    /// </summary>
    private static Rect ComputeRotatedAabbAroundPivot(Rect b, Point pivot, double rotationDegrees)
    {
        double radians = (rotationDegrees) * Math.PI / 180.0;
        if (Math.Abs(radians) < 1e-8)
        {
            return b;
        }

        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        Point[] corners = new[]
        {
            new Point(b.X, b.Y),
            new Point(b.X + b.Width, b.Y),
            new Point(b.X + b.Width, b.Y + b.Height),
            new Point(b.X, b.Y + b.Height)
        };
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (Point p in corners)
        {
            double rx = p.X - pivot.X;
            double ry = p.Y - pivot.Y;
            double wx = pivot.X + (rx * cos - ry * sin);
            double wy = pivot.Y + (rx * sin + ry * cos);
            if (wx < minX) { minX = wx; }
            if (wy < minY) { minY = wy; }
            if (wx > maxX) { maxX = wx; }
            if (wy > maxY) { maxY = wy; }
        }
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// World-space box for hit-testing and rubber-band selection.
    /// Frame (and Group): bounds of the children plus margins and title padding (see <see cref="GetFrameBounds"/>).
    /// Image: stroke-aware visual AABB. Video: card bounds rotated around the item center.
    /// Stroke: AABB of the selection frame rotated around the item center.
    /// Other items: <see cref="ImageItemViewModel.RotatedWorldAabb"/>.
    /// </summary>
    internal Rect GetHitAabb(ImageItemViewModel item, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        if (item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
        {
            return GetFrameBounds(item, childrenByParent, frameBoundsCache);
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
        {
            return GetStrokeAwareVisualWorldAabb(item, ViewModel?.ImageFramesEnabled ?? false);
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Video)
        {
            // The card bounds are rotated around the video's world-bounds center, not the card's
            // own center, so both share one pivot.
            Rect videoWorld = item.WorldBounds;
            Rect videoCard = GetImageCardBounds(videoWorld);
            Point pivot = new(videoWorld.X + (videoWorld.Width * 0.5), videoWorld.Y + (videoWorld.Height * 0.5));
            return ComputeRotatedAabbAroundPivot(videoCard, pivot, item.Rotation);
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
        {
            Rect handleBox = GetSelectionFrameBounds(item, item.WorldBounds);
            // The selection frame is unrotated; the stroke's Rotation is applied around its center.
            Point pivot = new(item.WorldBounds.X + (item.WorldBounds.Width * 0.5), item.WorldBounds.Y + (item.WorldBounds.Height * 0.5));
            return ComputeRotatedAabbAroundPivot(handleBox, pivot, item.Rotation);
        }

        return item.RotatedWorldAabb;
    }

    /// <summary>
    /// Reads and fills frameBoundsCache by item Id; each top-level call starts a fresh cycle guard.
    /// The caller's cache decides how long results stay reused.
    /// </summary>
    private Rect GetFrameBounds(ImageItemViewModel frame, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        if (frameBoundsCache.TryGetValue(frame.Id, out Rect cached))
        {
            return cached;
        }
        HashSet<Guid> visiting = new();
        Rect computed = GetFrameBoundsInternal(frame, childrenByParent, frameBoundsCache, visiting, null);
        frameBoundsCache[frame.Id] = computed;
        return computed;
    }

    /// <summary>Frame/Group AABB that treats <paramref name="excludedIds" /> as if those nodes were removed.</summary>
    private Rect GetFrameBoundsExcluding(ImageItemViewModel frame, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache, IReadOnlySet<Guid> excludedIds)
    {
        if (frameBoundsCache.TryGetValue(frame.Id, out Rect cached))
        {
            return cached;
        }
        HashSet<Guid> visiting = new();
        Rect computed = GetFrameBoundsInternal(frame, childrenByParent, frameBoundsCache, visiting, excludedIds);
        frameBoundsCache[frame.Id] = computed;
        return computed;
    }

    /// <summary>
    /// A group whose polygon vertex is being dragged returns the live drag bounds. A childless
    /// frame, or one whose descendants are all excluded, uses its authored bounds, shaped for
    /// circle and polygon groups. Otherwise the union of all descendants is padded with margins and
    /// title space and clamped to a minimum size.
    /// </summary>
    private Rect GetFrameBoundsInternal(
        ImageItemViewModel frame,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        HashSet<Guid> visiting,
        IReadOnlySet<Guid>? excludedIds)
    {
        if (_draggingGroupPolyPoint && _dragGroupPolyItem != null && _dragGroupPolyItem.Id == frame.Id)
        {
            return _dragGroupPolyBoundsWorld;
        }
        // A failed Add means this frame is already on the current recursion path, that is, a
        // parent cycle; its raw bounds end the recursion.
        if (!visiting.Add(frame.Id))
        {
            return frame.WorldBounds;
        }
        if (!childrenByParent.TryGetValue(frame.Id, out List<ImageItemViewModel>? directChildren) || directChildren.Count == 0)
        {
            _ = visiting.Remove(frame.Id);
            Rect authored = frame.WorldBounds;
            if (frame.Kind == ImageItemViewModel.BoardObjectKind.Group)
            {
                if (frame.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
                {
                    authored = MakeCircleBounds(authored);
                }
                else if (frame.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon)
                {
                    // While a poly vertex is dragging, keep the stored bounds
                    // independent of the in-flight drag so the bounds stay stable
                    // and there is no per-mouse-move wobble.
                    bool draggingThisGroup = _draggingGroupPolyPoint && _dragGroupPolyItem != null && _dragGroupPolyItem.Id == frame.Id;
                    if (!draggingThisGroup)
                    {
                        authored = MakePolygonFitBounds(frame, authored);
                    }
                }
            }
            return authored;
        }
        Rect? childUnion = null;
        // Walk all descendants iteratively; nested frames/groups reuse cached bounds.
        Stack<ImageItemViewModel> walk = new(directChildren);
        HashSet<Guid> seenInUnion = new();
        while (walk.Count > 0)
        {
            ImageItemViewModel node = walk.Pop();
            // seenInUnion keeps a node reached through more than one path from being processed
            // again.
            if (!seenInUnion.Add(node.Id))
            {
                continue;
            }
            // An excluded node is skipped before its children are pushed, so its whole subtree
            // drops out of the union.
            if (excludedIds != null && excludedIds.Contains(node.Id))
            {
                continue;
            }
            Rect childBounds;
            if (node.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
            {
                if (!frameBoundsCache.TryGetValue(node.Id, out childBounds))
                {
                    childBounds = GetFrameBoundsInternal(node, childrenByParent, frameBoundsCache, visiting, excludedIds);
                    frameBoundsCache[node.Id] = childBounds;
                }
            }
            else
            {
                childBounds = node.RotatedWorldAabb;
            }

            childUnion = childUnion.HasValue ? Rect.Union(childUnion.Value, childBounds) : childBounds;
            if (childrenByParent.TryGetValue(node.Id, out List<ImageItemViewModel>? grandChildren))
            {
                foreach (ImageItemViewModel grand in grandChildren)
                {
                    walk.Push(grand);
                }
            }
        }
        _ = visiting.Remove(frame.Id);
        if (!childUnion.HasValue)
        {
            Rect authored = frame.WorldBounds;
            if (frame.Kind == ImageItemViewModel.BoardObjectKind.Group)
            {
                if (frame.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
                {
                    authored = MakeCircleBounds(authored);
                }
                else if (frame.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon)
                {
                    // While a poly vertex is dragging, keep the stored bounds
                    // independent of the in-flight drag so the bounds stay stable
                    // and there is no per-mouse-move wobble.
                    bool draggingThisGroup = _draggingGroupPolyPoint && _dragGroupPolyItem != null && _dragGroupPolyItem.Id == frame.Id;
                    if (!draggingThisGroup)
                    {
                        authored = MakePolygonFitBounds(frame, authored);
                    }
                }
            }
            return authored;
        }
        Rect u = childUnion.Value;
        // Frame padding is defined in screen pixels and divided by e, so it stays the same size on
        // screen; with e of 2, the 26-pixel side margin becomes 13 world units. Group values are
        // not divided and stay fixed in world units.
        double e = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        bool isGroup = frame.Kind == ImageItemViewModel.BoardObjectKind.Group;
        double marginX = isGroup ? MaxWorldScale : 26.0 / e;
        double titleExtraHeight = isGroup
            ? (frame.GroupTitleVisible ? RotateHandleOffsetPx : 0.0)
            : RotateHandleHitRadiusPx / e;
        double gx = u.X - marginX;
        // Title space is added only above the content: gy moves up by marginX plus
        // titleExtraHeight, and gh grows by the same extra.
        double gy = u.Y - (marginX + titleExtraHeight);
        double gw = u.Width + marginX * 2;
        double gh = u.Height + marginX * 2 + titleExtraHeight;
        // For a frame, a union of (0,0,100,50) at e of 2 becomes gx -13, width 126, height 76 plus
        // the title extra; the minimums of 60 by 40 do not apply.
        gw = Math.Max(gw, isGroup ? 140.0 : 120.0 / e);
        gh = Math.Max(gh, isGroup ? MaximumImageItemScale : 80.0 / e);
        Rect result = new(gx, gy, gw, gh);
        if (isGroup)
        {
            if (frame.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
            {
                result = MakeCircleBounds(result);
            }
            else if (frame.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon)
            {
                // While a poly vertex is dragging, keep the stored bounds
                // independent of the in-flight drag so the bounds stay stable
                // and there is no per-mouse-move wobble.
                bool draggingThisGroup = _draggingGroupPolyPoint && _dragGroupPolyItem != null && _dragGroupPolyItem.Id == frame.Id;
                if (!draggingThisGroup)
                {
                    result = MakePolygonFitBounds(frame, result);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a square whose side is the rect's diagonal, centered on the rect, so a circle drawn
    /// in it passes through all four corners. A 30x40 rect gives a 50x50 square. Negative sizes
    /// count as zero, and a zero-size rect stays zero-size at its center.
    /// </summary>
    private static Rect MakeCircleBounds(Rect r)
    {
        double w = Math.Max(0, r.Width);
        double h = Math.Max(0, r.Height);
        double d = Math.Sqrt(w * w + h * h);
        if (d <= 0.0001)
        {
            d = Math.Max(w, h);
        }

        double cx = r.X + w * 0.5;
        double cy = r.Y + h * 0.5;
        return new Rect(cx - d * 0.5, cy - d * 0.5, d, d);
    }

    /// <summary>
    /// Joins the points into one closed, filled figure; an empty list yields an empty geometry.
    /// Freezing makes the result unmodifiable so it can be shared.
    /// </summary>
    internal static StreamGeometry BuildPolygonGeometry(IReadOnlyList<Point> pts)
    {
        StreamGeometry geom = new();
        using (StreamGeometryContext ctx = geom.Open())
        {
            if (pts.Count > 0)
            {
                ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
                for (int i = 1; i < pts.Count; i++)
                {
                    ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: true);
                }
            }
        }
        geom.Freeze();
        return geom;
    }

    /// <summary>
    /// Builds a document outline with a wavy bottom edge. The wave height is the smaller of 10% of
    /// the height and 5% of the width; a 200x100 rect gives 10.
    /// </summary>
    internal static StreamGeometry BuildDocumentGeometry(Rect b)
    {
        double w = b.Width;
        double wave = Math.Min(b.Height * 0.10, w * 0.05);
        double bottom = b.Bottom;

        StreamGeometry geom = new();
        using (StreamGeometryContext ctx = geom.Open())
        {
            // Top edge → up-right corner.
            ctx.BeginFigure(new Point(b.Left, b.Top), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(b.Right, b.Top), isStroked: true, isSmoothJoin: true);
            // Right edge down to start of bottom wave.
            ctx.LineTo(new Point(b.Right, b.Bottom - wave), isStroked: true, isSmoothJoin: true);
            // Bottom wave (one full sine period from right → left).
            Point waveMid = new(b.Left + w * 0.75, bottom + wave);
            Point waveEndL = new(b.Left, b.Bottom - wave);
            // Right-side half of the wave.
            ctx.BezierTo(
                new Point(b.Right - w * 0.10, bottom + wave),
                new Point(b.Left + w * 0.90, bottom + wave),
                waveMid,
                isStroked: true,
                isSmoothJoin: true);
            // Left-side half of the wave.
            ctx.BezierTo(
                new Point(b.Left + w * 0.60, bottom - wave),
                new Point(b.Left + w * 0.40, bottom - wave),
                waveEndL,
                isStroked: true,
                isSmoothJoin: true);
            // Left edge back up to start.
            ctx.LineTo(new Point(b.Left, b.Top), isStroked: true, isSmoothJoin: true);
        }
        geom.Freeze();
        return geom;
    }
}
