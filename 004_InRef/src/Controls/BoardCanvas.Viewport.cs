/*
 * Runs the board camera: a world-to-screen matrix with one uniform scale and an offset. It
 * converts points between screen and world space, frames rectangles (the whole board, the
 * selection, one item, or 1:1 zoom), and animates smooth zoom once per frame through
 * CompositionTarget.Rendering. The framing methods build a world rect from item hit AABBs and link
 * bounds, then pass it to SetViewToRect, which fits it and calls SetWorldToScreen. Each real
 * matrix change refreshes camera memory, the background and cursor visuals, then raises
 * ViewportTransformChanged. Navigation activity switches the process GC latency mode for the
 * length of the gesture, and a polling DispatcherTimer restores it once input goes quiet. The
 * hover tooltip content and the cleanup when the pointer leaves the canvas are also built here.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Builds a vertical StackPanel: a "kind: name" header, then lines that depend on the object
    /// kind, then missing and unsupported flags, a transform line, a bounds line and a locked flag.
    /// childCount is read only for Frame objects, and only the width and height of hitBoundsWorld
    /// are shown.
    /// </summary>
    private object BuildHoverTooltipContent(ImageItemViewModel it, Rect hitBoundsWorld, int childCount)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };

        var header = new TextBlock
        {
            Text = $"{it.KindLabel}: {it.DisplayName}",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        panel.Children.Add(header);

        if (it.Kind == ImageItemViewModel.BoardObjectKind.Image)
        {
            panel.Children.Add(new TextBlock { Text = it.Path, Opacity = 0.85, TextWrapping = TextWrapping.Wrap });
        }
        else if (it.Kind == ImageItemViewModel.BoardObjectKind.Video)
        {
            // A null, empty or whitespace provider label falls back to the plain word "Video".
            var provider = string.IsNullOrWhiteSpace(it.VideoProviderLabel) ? "Video" : it.VideoProviderLabel;
            panel.Children.Add(new TextBlock { Text = provider, Opacity = 0.85, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(it.VideoUrl))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = it.VideoUrl,
                    Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = $"Size: {it.PixelWidth}×{it.PixelHeight} px",
                Opacity = 0.85,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        else if (it.Kind == ImageItemViewModel.BoardObjectKind.Model)
        {
            panel.Children.Add(new TextBlock { Text = $"{it.ModelFormatLabel} 3D model", Opacity = 0.85 });
            panel.Children.Add(new TextBlock { Text = it.Path, Opacity = 0.85, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            panel.Children.Add(new TextBlock { Text = it.ModelStatusLabel, Opacity = 0.85, Margin = new Thickness(0, 2, 0, 0) });
        }
        else if (it.Kind == ImageItemViewModel.BoardObjectKind.Audio)
        {
            panel.Children.Add(new TextBlock { Text = $"{it.AudioRoleLabel}  |  {it.AudioFormatLabel}  |  {it.AudioDurationLabel}", Opacity = 0.85 });
            panel.Children.Add(new TextBlock { Text = it.GetPreferredAudioSource(), Opacity = 0.85, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            panel.Children.Add(new TextBlock { Text = it.AudioStatusLabel + "  |  " + it.AudioPlaybackFlagsLabel, Opacity = 0.85, Margin = new Thickness(0, 2, 0, 0) });
        }
        else if (it.Kind == ImageItemViewModel.BoardObjectKind.Text)
        {
            // Text object metadata is useful for quick inspection.
            var line = (it.TextContent ?? "")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split('\n')
                .FirstOrDefault() ?? "";
            // The first line of the text is trimmed and then capped at 80 characters. For example,
            // a 100-character first line becomes its first 80 characters plus "…" (81 in all).
            // Null TextContent becomes "", so no quoted line is added.
            line = line.Trim();
            if (line.Length > 80) line = line.Substring(0, 80) + "…";

            if (!string.IsNullOrWhiteSpace(line))
            {
                panel.Children.Add(new TextBlock { Text = $"\"{line}\"", Opacity = 0.85, TextWrapping = TextWrapping.Wrap });
            }

            panel.Children.Add(new TextBlock
            {
                Text = $"Text Size: {it.TextSize:0.#}  Align: {it.TextAlignment}",
                Opacity = 0.85,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        else if (it.Kind == ImageItemViewModel.BoardObjectKind.Note)
        {
            // Normalizing CRLF and lone CR to LF first lets the split on '\n' return only the
            // first visual line of the title, whichever line ending the text uses.
            var title = it.NoteTitleText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').FirstOrDefault() ?? "";
            title = title.Trim();
            if (title.Length > 80) title = title.Substring(0, 80) + "…";
            if (!string.IsNullOrWhiteSpace(title))
            {
                panel.Children.Add(new TextBlock { Text = $"\"{title}\"", Opacity = 0.85, TextWrapping = TextWrapping.Wrap });
            }

            panel.Children.Add(new TextBlock
            {
                Text = $"Text Size: {it.TextSize:0.#}  Horizontal: {it.TextAlignment}  Vertical: {it.NoteVerticalAlignment}  Auto Fit: {(it.NoteAutoFitText ? "On" : "Off")}",
                Opacity = 0.85,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        else if (it.Kind == ImageItemViewModel.BoardObjectKind.Frame)
        {
            // The count is the value the caller passed in; this method does not compute it.
            panel.Children.Add(new TextBlock { Text = $"Children: {childCount}", Opacity = 0.85 });
        }

        if (it.IsMissing)
        {
            panel.Children.Add(new TextBlock { Text = "Missing file", Opacity = 0.9, Margin = new Thickness(0, 4, 0, 0) });
        }
        if (it.IsUnsupported)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Unsupported: " + it.UnsupportedReason,
                Opacity = 0.9,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Position, scale and rotation are shown with up to two decimals; Z is printed as it
        // stands.
        panel.Children.Add(new TextBlock
        {
            Text = $"Pos: {it.X:0.##}, {it.Y:0.##}   Scale: {it.Scale:0.##}   Rot: {it.Rotation:0.##}°   Z: {it.Z}",
            Opacity = 0.8,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // Selection bounds (axis-aligned, in world units at current scale).
        panel.Children.Add(new TextBlock
        {
            Text = $"Bounds: {hitBoundsWorld.Width:0.##}×{hitBoundsWorld.Height:0.##} (world)",
            Opacity = 0.8,
            Margin = new Thickness(0, 2, 0, 0)
        });

        if (it.Locked)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Locked",
                Opacity = 0.85,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        return panel;
    }

    /// <summary>
    /// Prefers the hooked view model over the ViewModel property. Transform state is cancelled when
    /// parenting mode turns active, and the active tool is re-synced. The cursor is refreshed from
    /// the last mouse position only if one is known; otherwise it is refreshed with null.
    /// </summary>
    private void OnParentingModeStateChanged(object? sender, EventArgs e)
    {
        var vm = _hookedVm ?? ViewModel;
        CancelTransformStateForActivatedBoardTool(vm?.ParentingMode.IsActive ?? false);
        SyncActiveBoardToolFromViewModel(vm);
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }

    /// <summary>
    /// Clears the local cursor, the hover state and the collaboration pointer when the pointer
    /// leaves the canvas. It also cancels a pending box selection or drag if the left button was
    /// already released outside the control.
    /// </summary>
    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        ClearValue(CursorProperty);
        // The global override cursor is reset only when no pan, drag, box select, transform, crop
        // or pen gesture is running, so a gesture that continues outside the canvas keeps its
        // cursor.
        if (!_panning && !_draggingItem && !_boxSelecting && !_draggingGroupPolyPoint && !_transformDragging && !_draggingLink && !_eraserDragging && !_snipDragging && !_eyedropperGradientDragging && !IsPenDrawing && !_liveCrop.Active && !_arrowTransform.IsActive)
        {
            Mouse.OverrideCursor = null;
        }

        // Clear this user's effective cursor from the collab driver. Sending the last known
        // position would leave the cursor stranded at the canvas edge for peers while the
        // pointer is technically over the window (e.g. into the panel/menus above).
        ViewModel?.UpdateCollaborationPointer(null);
        // The mouse position is marked unknown here, so later cursor refreshes (for example in
        // OnParentingModeStateChanged) pass null instead of a stale point.
        _hasMousePos = false;
        _hasPenLivePreviewScreen = false;
        ClearActiveToolCursorVisual();
        NotifyLocalToolCursorOverlayInvalidated();
        _hoverItem = null;
        CloseHoverTooltip();
        _hoverFlowPortValid = false;
        _hoverFlowPortItem = null;
        _penHoverJoinCandidate = default;
        _hoverSegmentValid = false;
        _hoverSegmentGroup = null;
        if (ViewModel != null)
        {
            // Pen hover feedback is recomputed after the join candidate is cleared, so the pen
            // preview drops any join highlight.
            RefreshPenHoverFeedback(ViewModel, forceInvalidate: false);
        }

        InvalidateVisual();

        // Cancellation safety:
        // - If Left mouse button is released while the pointer is outside the control,
        //   WPF capture can already be released, which can prevent MouseUp from firing.
        // - In that case, we must clear any pending box-selection / drag states,
        //   otherwise holding Shift later can accidentally toggle the old selection set.
        if (!_boxSelecting && !_boxSelectionArmed && !_pendingItemDrag)
        {
            // Nothing is pending, so the rest of the cancellation logic is skipped.
            return;
        }

        // If the left button is no longer down, cancel immediately.
        if (e.LeftButton == MouseButtonState.Released && !_performanceBoxSelectionActive)
        {
            // Resets every piece of box-selection and pending-drag state together, including the
            // base id set and the candidates. A later Shift press then cannot act on a selection
            // left over from an earlier press. Performance box selection is excluded from this
            // reset by the condition above.
            _boxSelecting = false;
            EndBoxSelectionUpdateBatch();
            _boxSelectionArmed = false;
            _boxSelectionBaseIds = null;
            _boxSelectionCandidates.Clear();
            StopHoldToDragTimer();
            _pendingItemDrag = false;
            _pendingDragItem = null;
            _pendingCollapseSelectionOnClick = false;
            Mouse.OverrideCursor = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Enters cell overview mode only on the first activity of a burst. The active check must run
    /// before the activity tick is updated below, otherwise it would always report active.
    /// </summary>
    private void MarkNavigationActivity()
    {
        if (!IsNavigationInteractionActive())
        {
            BeginNavigationCellOverviewMode();
        }

        // Uses an atomic increment and a volatile write, matching the Volatile.Read in
        // IsNavigationInteractionActive. The settle flag set here is consumed once by the timer
        // tick.
        Interlocked.Increment(ref _navigationActivityEpoch);
        Volatile.Write(ref _lastNavigationActivityTick, Environment.TickCount64);
        Interlocked.Exchange(ref _navigationSettlePending, 1);
        CancelPendingPanRenderCachePrime();
        BeginNavigationGcLatencyWindow();
    }

    /// <summary>
    /// Switches the process to SustainedLowLatency for the gesture and (re)starts a 120 ms polling
    /// timer that undoes the switch once navigation goes quiet.
    /// </summary>
    private void BeginNavigationGcLatencyWindow()
    {
        try
        {
            // The original mode is captured only once per window. Repeated calls during a gesture
            // therefore do not record SustainedLowLatency as the mode to restore.
            if (!_navigationPreviousGcLatencyMode.HasValue)
            {
                var current = GCSettings.LatencyMode;
                // A NoGCRegion mode is left untouched and nothing is recorded, so
                // RestoreNavigationGcLatencyMode has nothing to undo.
                if (current != GCLatencyMode.NoGCRegion)
                {
                    _navigationPreviousGcLatencyMode = current;
                    GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                }
            }
        }
        catch
        {
            // Advisory hint only; another host may temporarily own NoGCRegion.
        }

        // The timer is created lazily, only once, at Background priority, so its ticks run after
        // input and render work on the dispatcher.
        if (_navigationGcLatencyTimer == null)
        {
            _navigationGcLatencyTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            // A DispatcherTimer repeats until it is stopped. While navigation is still active, the
            // tick simply returns, and the check runs again 120 ms later. Once things are quiet,
            // the restore step stops the timer.
            _navigationGcLatencyTimer.Tick += (_, _) =>
            {
                if (IsNavigationInteractionActive())
                {
                    return;
                }
                RestoreNavigationGcLatencyMode();
                ResetNavigationCellOverviewMode();
                // Exchange returns the old flag and clears it, so the settle redraw runs at most
                // once per burst of navigation activity.
                if (Interlocked.Exchange(ref _navigationSettlePending, 0) == 1)
                {
                    RedrawBoardSceneWithoutLayout();
                }
            };
        }
        // Stop followed by Start restarts the 120 ms interval from now, so each new activity
        // pushes the first check later.
        _navigationGcLatencyTimer.Stop();
        _navigationGcLatencyTimer.Start();
    }

    /// <summary>
    /// The stored mode is cleared before it is restored, so a repeated or re-entrant call returns
    /// early instead of restoring twice.
    /// </summary>
    private void RestoreNavigationGcLatencyMode()
    {
        _navigationGcLatencyTimer?.Stop();
        var previous = _navigationPreviousGcLatencyMode;
        _navigationPreviousGcLatencyMode = null;
        if (!previous.HasValue)
        {
            return;
        }

        try
        {
            // The saved mode is put back only if the mode is still the one set here. A latency
            // mode that something else changed in the meantime is left as it is.
            if (GCSettings.LatencyMode == GCLatencyMode.SustainedLowLatency)
            {
                GCSettings.LatencyMode = previous.Value;
            }
        }
        catch
        {
            // Ignore shutdown/re-entrancy races while restoring a process-wide hint.
        }
    }

    /// <summary>
    /// Reports activity while a smooth zoom or pan runs, or within
    /// StreamingNavigationQuietMilliseconds of the last recorded activity tick. A stored tick of 0
    /// means no activity has been recorded yet.
    /// </summary>
    private bool IsNavigationInteractionActive()
    {
        if (_smoothZoomActive || _panning)
        {
            return true;
        }

        var lastActivity = Volatile.Read(ref _lastNavigationActivityTick);
        return lastActivity > 0 && Environment.TickCount64 - lastActivity < StreamingNavigationQuietMilliseconds;
    }

    /// <summary>
    /// Raised at the end of SetWorldToScreen, and only when the matrix actually changed.
    /// </summary>
    internal event EventHandler? ViewportTransformChanged;

    /// <summary>
    /// Assigning an equal matrix is a no-op, so repeated identical sets trigger no cursor refresh
    /// and no subscriber notification. The pen and tool cursor visuals are skipped while panning.
    /// Subscribers are notified last, after the camera and background have been updated.
    /// </summary>
    private void SetWorldToScreen(Matrix matrix)
    {
        if (_worldToScreen.Equals(matrix))
        {
            return;
        }

        using var _ = ColdStrokeTiming.Measure("Navigation.SetWorldToScreen", 0.25);
        _worldToScreen = matrix;
        using (ColdStrokeTiming.Measure("Navigation.RememberCamera", 0.25))
        {
            RememberPresentedBoardViewCamera();
        }

        using (ColdStrokeTiming.Measure("Navigation.BackgroundCamera", 0.25))
        {
            UpdatePresentedBoardBackgroundCamera();
        }

        if (!_panning)
        {
            using (ColdStrokeTiming.Measure("Navigation.PenCursor", 0.25))
            {
                RefreshPenCursorVisual(ViewModel);
            }

            using (ColdStrokeTiming.Measure("Navigation.ToolCursor", 0.25))
            {
                RefreshActiveToolCursorVisual(ViewModel);
            }
        }

        using (ColdStrokeTiming.Measure("Navigation.ArrowOverlay", 0.25))
        {
            RefreshArrowDragRetainedVisualForViewport();
        }

        using (ColdStrokeTiming.Measure("Navigation.ViewportSubscribers", 0.25))
        {
            ViewportTransformChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private Point WorldToScreen(Point p)
    {
        return _worldToScreen.Transform(p);
    }

    /// <param name="p">Point in the <strong>canvas coordinate space</strong> (typically <see cref="System.Windows.Input.MouseEventArgs.GetPosition(IInputElement)"/>
    /// with the canvas as relative element). For toolbar/menu overlays use device position: same origin as <c>BoardCanvas</c> client area.</param>
    public Point ScreenToWorld(Point p)
    {
        return ScreenToWorld(_worldToScreen, p);
    }

    /// <summary>
    /// Matrix is a struct, so Invert works on a local copy and the camera field is left unchanged.
    /// A singular matrix, such as one with zero scale, maps every point to (0, 0).
    /// </summary>
    private static Point ScreenToWorld(Matrix transform, Point p)
    {
        var inv = transform;
        if (!inv.HasInverse) return new Point(0, 0);
        inv.Invert();
        return inv.Transform(p);
    }

    internal double WorldScaleForTools => WorldScale;

    /// <summary>
    /// Maps the control's two corners to world space and rebuilds the rect from their min and max,
    /// so the rect stays well formed even if the matrix flips an axis.
    /// </summary>
    public Rect GetVisibleWorldRect()
    {
        var tl = ScreenToWorld(new Point(0, 0));
        var br = ScreenToWorld(new Point(ActualWidth, ActualHeight));

        var minX = Math.Min(tl.X, br.X);
        var minY = Math.Min(tl.Y, br.Y);
        var maxX = Math.Max(tl.X, br.X);
        var maxY = Math.Max(tl.Y, br.Y);

        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Fits worldRect inside the control minus a padding on each side, and centers it. For example,
    /// a 1000×800 control with padding 48 has 904×704 available. A rect of (0, 0, 2000, 1000) then
    /// gives zoom = min(0.452, 0.704) = 0.452 and center (1000, 500). That yields an offset of (500
    /// − 452, 400 − 226) = (48, 174), so world x 0 to 2000 lands on screen x 48 to 952.
    /// </summary>
    public void SetViewToRect(Rect worldRect, double paddingScreen = 48)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        if (worldRect.Width <= 0 || worldRect.Height <= 0) return;

        // A running animation is stopped first; otherwise its next frame would overwrite the new
        // matrix with its own target.
        StopSmoothZoomAnimation();

        // Max(1, …) keeps the available size positive when the padding is more than half the
        // control size.
        var availW = Math.Max(1, ActualWidth - 2 * paddingScreen);
        var availH = Math.Max(1, ActualHeight - 2 * paddingScreen);

        // Fit (contain) so nothing clips.
        var zoom = Math.Min(availW / worldRect.Width, availH / worldRect.Height);
        // Clamping can override the fit. A rect that needs less than MinWorldScale will clip, and
        // a tiny rect will not fill the view beyond MaxWorldScale.
        zoom = Math.Clamp(zoom, MinWorldScale, MaxWorldScale);

        var targetCenterWorld = new Point(
            worldRect.X + worldRect.Width * 0.5,
            worldRect.Y + worldRect.Height * 0.5);

        var viewCenterScreen = new Point(ActualWidth * 0.5, ActualHeight * 0.5);

        // Final transform: S(zoom) then T(offset)
        var offsetX = viewCenterScreen.X - targetCenterWorld.X * zoom;
        var offsetY = viewCenterScreen.Y - targetCenterWorld.Y * zoom;

        SetWorldToScreen(new Matrix(zoom, 0, 0, zoom, offsetX, offsetY));
        RedrawBoardSceneWithoutLayout();
    }

    /// <summary>
    /// Frame the whole board using AABB union of all hit rects and link bounds.
    /// </summary>
    public void FrameAll()
    {
        // Frames the union of the hit AABBs of every canvas item and the bounds of every link. The
        // same parent map and bounds cache are shared across the whole loop. It returns early when
        // the board has no items and no links.
        var vm = ViewModel;
        if (vm == null) return;

        var itemsAll = GetCanvasItems(vm.Board);
        if (itemsAll.Count == 0 && vm.Board.Links.Count == 0) return;

        var childrenByParent = BuildChildrenByParent(itemsAll);
        var boundsCache = new Dictionary<Guid, Rect>();

        Rect? unionRect = null;
        foreach (var it in itemsAll)
        {
            var aabb = GetHitAabb(it, childrenByParent, boundsCache);
            unionRect = unionRect == null ? aabb : Rect.Union(unionRect.Value, aabb);
        }

        // Link bounds are computed at the current WorldScale, so the framed rect reflects link
        // geometry at today's zoom, not at the new zoom.
        var linkBounds = GetBoardLinkWorldBounds(vm.Board, WorldScale, selectedOnly: false);
        if (linkBounds.HasValue)
        {
            unionRect = unionRect == null ? linkBounds.Value : Rect.Union(unionRect.Value, linkBounds.Value);
        }

        if (unionRect != null)
        {
            SetViewToRect(unionRect.Value, 48);
        }
    }

    /// <summary>
    /// Frame the current selection (does nothing if nothing is selected).
    /// </summary>
    public void FrameSelection()
    {
        var vm = ViewModel;
        if (vm == null) return;

        // Only selected items are unioned, but the parent map below is built from all canvas
        // items, so GetHitAabb sees the full hierarchy rather than just the selection.
        var selectedItems = GetCanvasItems(vm.Board).Where(i => i.IsSelected).ToList();
        var hasLinkSelection = vm.Board.Links.Any(link => link.IsSelected);
        if (selectedItems.Count == 0 && !hasLinkSelection)
        {
            return;
        }

        var itemsAll = GetCanvasItems(vm.Board);
        var childrenByParent = BuildChildrenByParent(itemsAll);
        var boundsCache = new Dictionary<Guid, Rect>();

        Rect? unionRect = null;
        foreach (var it in selectedItems)
        {
            var aabb = GetHitAabb(it, childrenByParent, boundsCache);
            unionRect = unionRect == null ? aabb : Rect.Union(unionRect.Value, aabb);
        }

        var linkBounds = GetBoardLinkWorldBounds(vm.Board, WorldScale, selectedOnly: true);
        if (linkBounds.HasValue)
        {
            unionRect = unionRect == null ? linkBounds.Value : Rect.Union(unionRect.Value, linkBounds.Value);
        }

        if (unionRect != null)
        {
            SetViewToRect(unionRect.Value, 48);
        }
    }

    /// <summary>
    /// Frame a specific item (world AABB, same as selection framing) in the viewport.
    /// </summary>
    public bool FrameItem(ImageItemViewModel item, double paddingScreen = 72)
    {
        // Returns false when there is no view model, the item is null or not on the canvas, or its
        // AABB is empty. It returns true once SetViewToRect has been called, which itself returns
        // without change when the control has no size. Its default padding is 72, against 48 for
        // the other framing methods.
        var vm = ViewModel;
        if (vm == null || item == null) return false;

        var itemsAll = GetCanvasItems(vm.Board);
        if (!itemsAll.Contains(item)) return false;

        var childrenByParent = BuildChildrenByParent(itemsAll);
        var boundsCache = new Dictionary<Guid, Rect>();

        var aabb = GetHitAabb(item, childrenByParent, boundsCache);
        if (aabb.Width <= 0 || aabb.Height <= 0) return false;

        SetViewToRect(aabb, paddingScreen);
        return true;
    }

    /// <summary>
    /// Zoom to 1:1 (scale=1.0), keeping the center of the viewport stable.
    /// </summary>
    public void Zoom1To1()
    {
        // Keeps the world point under the viewport center fixed while the scale is set to 1. For
        // example, with center (500, 400), scale 2 and offset (0, 0), the center world point is
        // (250, 200), the new offset is (250, 200), and 250 × 1 + 250 = 500.
        StopSmoothZoomAnimation();

        var centerScreen = new Point(ActualWidth * 0.5, ActualHeight * 0.5);
        var centerWorld = ScreenToWorld(centerScreen);

        var zoom = 1.0;

        var offsetX = centerScreen.X - centerWorld.X * zoom;
        var offsetY = centerScreen.Y - centerWorld.Y * zoom;

        SetWorldToScreen(new Matrix(zoom, 0, 0, zoom, offsetX, offsetY));
        RedrawBoardSceneWithoutLayout();
    }

    /// <summary>
    /// Space is read from the live keyboard state when the button event arrives, not from any
    /// stored key flag.
    /// </summary>
    private static bool IsPanGesture(MouseButtonEventArgs e)
    {
        // Middle button, or Space+Left as the Photoshop-like pan gesture.
        return e.ChangedButton == MouseButton.Middle ||
               (e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space));
    }

    /// <summary>
    /// Calling this twice does nothing the second time. Resetting the timestamp makes the first
    /// frame assume 1/60 s. The animation moves toward _smoothZoomTargetScale and
    /// _smoothZoomTargetMatrix, which this method does not set.
    /// </summary>
    private void StartSmoothZoomAnimation()
    {
        if (_smoothZoomActive)
        {
            return;
        }

        _smoothZoomActive = true;
        _smoothZoomLastFrameTimestamp = 0;
        CompositionTarget.Rendering += OnSmoothZoomRendering;
    }

    /// <summary>
    /// The targets are reset to the current camera, so a later start without new targets does not
    /// move the view. The handler is unsubscribed only when the flag was set, which keeps the +=
    /// and -= calls paired.
    /// </summary>
    private void StopSmoothZoomAnimation()
    {
        if (!_smoothZoomActive)
        {
            return;
        }

        _smoothZoomActive = false;
        _smoothZoomTargetScale = WorldScale;
        _smoothZoomTargetMatrix = _worldToScreen;
        _smoothZoomLastFrameTimestamp = 0;
        _smoothZoomLastDirection = 0;
        CompositionTarget.Rendering -= OnSmoothZoomRendering;
    }

    /// <summary>
    /// Each frame moves the scale toward the target in log space, using exponential smoothing
    /// capped per frame. It moves the offset by the same fraction of the scale distance, snaps once
    /// close enough, and then redraws.
    /// </summary>
    private void OnSmoothZoomRendering(object? sender, EventArgs e)
    {
        if (!_smoothZoomActive)
        {
            return;
        }

        using var timing = ColdStrokeTiming.Measure("Navigation.SmoothZoomRendering", 0.25);
        var now = Stopwatch.GetTimestamp();
        var seconds = _smoothZoomLastFrameTimestamp == 0
            ? 1.0 / 60.0
            : (now - _smoothZoomLastFrameTimestamp) / (double)Stopwatch.Frequency;
        _smoothZoomLastFrameTimestamp = now;
        // The frame time is capped at 0.1 s, so a stalled frame cannot make one large jump.
        seconds = Math.Clamp(seconds, SmoothZoomSnapLogScale, 0.1);

        var currentScale = Math.Clamp(WorldScale, MinWorldScale, MaxWorldScale);
        var targetScale = Math.Clamp(_smoothZoomTargetScale, MinWorldScale, MaxWorldScale);
        // Log space makes zoom steps symmetric. For example, going from scale 1 to 4 leaves ln 4 ≈
        // 1.386, and going from 4 to 1 leaves −1.386.
        var remainingLogScale = Math.Log(targetScale / currentScale);
        var isNearlyComplete = Math.Abs(remainingLogScale) <= SmoothZoomSnapLogScale;

        double nextScale;
        if (isNearlyComplete)
        {
            nextScale = targetScale;
        }
        else
        {
            // blendFactor = 1 − e^(−dt/τ) makes the speed independent of frame rate; when dt
            // equals τ it is about 0.632. From 1 toward 4 the step is 1.386 × 0.632 ≈ 0.876
            // (before the per-frame cap), so the scale becomes e^0.876 ≈ 2.40.
            var blendFactor = 1.0 - Math.Exp(-seconds / SmoothZoomTimeConstantSeconds);
            var logStep = Math.Clamp(
                remainingLogScale * blendFactor,
                -SmoothZoomMaximumLogStepPerFrame,
                SmoothZoomMaximumLogStepPerFrame);
            nextScale = Math.Clamp(currentScale * Math.Exp(logStep), MinWorldScale, MaxWorldScale);
        }

        // Interpolate the screen origin in step with the world→screen scale.
        // Do not mutate the target matrix: the zoom request keeps its original endpoint.
        var targetMatrix = _smoothZoomTargetMatrix;
        // Progress is the fraction of the linear scale gap covered in this frame. In the example
        // above it is (2.40 − 1) / 3 ≈ 0.467, so both offsets move 46.7% of the way to the target
        // offsets. A near-zero gap gives progress 1, which snaps the offset.
        var scaleRange = targetScale - currentScale;
        var progress = Math.Abs(scaleRange) <= 0.000000000001
            ? 1.0
            : Math.Clamp((nextScale - currentScale) / scaleRange, 0, 1);
        SetWorldToScreen(new Matrix(
            nextScale,
            0,
            0,
            nextScale,
            _worldToScreen.OffsetX + (targetMatrix.OffsetX - _worldToScreen.OffsetX) * progress,
            _worldToScreen.OffsetY + (targetMatrix.OffsetY - _worldToScreen.OffsetY) * progress));

        // Stopping after the snapping frame resets the targets to the current camera, which now
        // equals the target.
        if (isNearlyComplete)
        {
            StopSmoothZoomAnimation();
        }

        // Redraws every frame without a layout pass; SetWorldToScreen only updates the camera and
        // notifies listeners.
        RedrawBoardSceneWithoutLayout();
    }

}
