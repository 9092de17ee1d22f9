/*
 * Implements the canvas side of the pen tool, plus the pixel sampling and colour blending that the
 * smart pen paint relies on. A stroke begins in BeginPenStroke, which moves _penState to Drawing,
 * captures the mouse and seeds _penPointsWorld. TryAppendPenPoint then adds or merges samples, and
 * ResolvePenPreviewSnap chooses the live end point from a join candidate, the stroke's own start
 * or the grid. Preview geometry is rebuilt only when _penPreviewEpoch, the zoom, the smoothing or
 * the straight-line mode changes. CancelPenStroke and ResetPenStrokeState clear the shared stroke
 * fields and return the tool to Ready or Idle, while RefreshViewportCursor decides which cursor or
 * cursor visual the viewport shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Collaboration.Protocol;
using InRef.Services;
using InRef.Tools.Arrow;
using InRef.ViewModels;
using Point = System.Windows.Point;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Reads one pixel at normalized coordinates into the shared four-byte _smartPenPixel buffer in
    /// BGRA order, then packs it as ARGB. For example, uv.X 0.5 on a 200-pixel-wide image reads
    /// column 100, and uv.X 1.0 gives 200, which is clamped to column 199.
    /// </summary>
    private bool TrySampleSmartPenPixel(BitmapSource source, Point uv, out uint argb)
    {
        // The output stays 0 on every false return, including an empty image, non-finite
        // coordinates and the handled exceptions.
        argb = 0;
        if (source.PixelWidth <= 0 || source.PixelHeight <= 0 ||
            !double.IsFinite(uv.X) || !double.IsFinite(uv.Y))
            return false;

        try
        {
            var rect = new Int32Rect(
                Math.Clamp((int)(uv.X * source.PixelWidth), 0, source.PixelWidth - 1),
                Math.Clamp((int)(uv.Y * source.PixelHeight), 0, source.PixelHeight - 1),
                1, 1);

            // These two formats already store BGRA bytes, so the single pixel is copied directly
            // with a stride of 4 bytes.
            if (source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32)
            {
                source.CopyPixels(rect, _smartPenPixel, 4, 0);
                if (source.Format == PixelFormats.Pbgra32)
                {
                    var alpha = _smartPenPixel[3];
                    // Un-premultiplies the colour channels. With alpha 128 and a stored channel of
                    // 64, (64*255+64)/128 gives 128. Alpha 0 is skipped because it would divide by
                    // zero, and alpha 255 is skipped because nothing would change.
                    if (alpha > 0 && alpha < 255)
                    {
                        for (var i = 0; i < 3; i++)
                            _smartPenPixel[i] = (byte)Math.Min(255, (_smartPenPixel[i] * 255 + _smartPenPixel[3] / 2) / _smartPenPixel[3]);
                    }
                }
            }
            else
            {
                // Autres formats : un seul CroppedBitmap 1x1 puis conversion locale.
                var cropped = new CroppedBitmap(source, rect);
                // Converting to Bgra32 yields straight (non-premultiplied) bytes, so no
                // un-premultiply step is needed on this path.
                var converted = new FormatConvertedBitmap(cropped, PixelFormats.Bgra32, null, 0);
                converted.CopyPixels(_smartPenPixel, 4, 0);
            }

            // The counter only advances after a successful read.
            SmartPenBackgroundPixelReads++;
            // Byte 3 is alpha and byte 0 is blue, so reversing the BGRA buffer gives the
            // 0xAARRGGBB layout that SmartPenArgb also produces.
            argb = (uint)_smartPenPixel[3] << 24 | (uint)_smartPenPixel[2] << 16 |
                   (uint)_smartPenPixel[1] << 8 | _smartPenPixel[0];
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                   or NotSupportedException or COMException)
        {
            // A failed read is recorded through this flag instead of being thrown, and the caller
            // receives false.
            SmartPenBackgroundUsedFallback = true;
            return false;
        }
    }
    /// <summary>
    /// Packs a colour in the same 0xAARRGGBB layout as the sampled pixels, so the two can be
    /// compared or blended directly.
    /// </summary>
    private static uint SmartPenArgb(Color color)
    {
        return (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;
    }
    /// <summary>
    /// Blends the foreground over the background using the foreground alpha multiplied by the
    /// clamped opacity. The result is always opaque and the background alpha is ignored. For
    /// example, 0x80FF0000 over 0xFF0000FF at opacity 1 gives alpha about 0.502, red 128 and blue
    /// 127, so the result is 0xFF80007F.
    /// </summary>
    private static uint CompositeSmartPenPaint(uint foreground, uint background, double opacity)
    {
        static uint Channel(uint b, uint c, int shift, double alpha)
            => (uint)Math.Clamp(Math.Round((((b >> shift) & 255u) * alpha) + (((c >> shift) & 255u) * (1d - alpha))), 0, 255);
        var alpha = (foreground >> 24) / 255d * Math.Clamp(opacity, 0d, 1d);
        return 0xff000000u
            | Channel(foreground, background, 16, alpha) << 16
            | Channel(foreground, background, 8, alpha) << 8
            | Channel(foreground, background, 0, alpha);
    }
    private bool IsPenToolAvailable => ViewModel?.PenToolEnabled == true;
    private bool IsPenReady => _penState == PenInteractionState.Ready;
    private bool IsPenDrawing => _penState == PenInteractionState.Drawing;
    /// <summary>
    /// Busy covers Drawing as well as the two transitional states, so any code that checks
    /// IsPenBusy also treats an ordinary drag as busy.
    /// </summary>
    private bool IsPenBusy =>
        _penState == PenInteractionState.Drawing ||
        _penState == PenInteractionState.Committing ||
        _penState == PenInteractionState.Cancelling;

    /// <summary>
    /// The locked polyline only counts while the pen tool is enabled, so turning the tool off
    /// disables straight-line behaviour even before the flag itself is reset.
    /// </summary>
    private bool IsPenPolylineActive => _penPolylineActive && IsPenToolAvailable;

    /// <summary>
    /// In WPF, Enter and Return are the same enum value, so both names match the same key.
    /// </summary>
    private static bool IsPenCommitKey(Key key) => key is Key.Enter or Key.Return;

    private static bool IsPenStraightModifierActive()
    {
        return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
    }

    private static bool IsArrowDragModifierActive()
    {
        return Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
    }

    private static bool IsTemporaryArrowCursorActive(MainViewModel? vm)
    {
        // Reads the live Alt state and passes it to the overload that takes the modifier as a
        // parameter, so the rule can be exercised without a real keyboard.
        return IsTemporaryArrowCursorActiveForDiagnostics(vm, IsArrowDragModifierActive());
    }

    internal static bool IsTemporaryArrowCursorActiveForDiagnostics(MainViewModel? vm, bool modifierActive)
    {
        // Alt est l'accelerateur temporaire de Selection, hors mode image.
        return modifierActive && vm?.IsSelectionToolActive == true &&
               !vm.IsRasterImageEditMode;
    }

    /// <summary>
    /// A non-null anchor starts a polyline at that point, and null cancels any polyline in
    /// progress.
    /// </summary>
    internal void SetPenPolylineCursorForDiagnostics(Point? anchorWorld)
    {
        if (anchorWorld.HasValue)
            StartPenPolyline(anchorWorld.Value);
        else
            CancelPenPolyline();
    }

    /// <summary>Maj ou polyligne verrouillee : le trace suit une droite.</summary>
    private bool IsPenStraightGesture() => IsPenStraightModifierActive() || IsPenPolylineActive;

    /// <summary>
    /// Ctrl turns off snapping to stroke endpoints. The same key also counts as an
    /// additive-selection modifier below.
    /// </summary>
    private static bool IsPenJoinSnapSuppressed() => Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

    private static bool IsSelectionAdditiveModifierActive()
    {
        return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)
            || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
    }

    private bool CanBeginArrowDrag()
    {
        // Holding Alt allows an arrow drag even when the arrow tool itself is off.
        return ViewModel?.ArrowToolEnabled == true || IsArrowDragModifierActive();
    }

    private static bool IsPenAutoJoinEnabled()
    {
        // If the preference cannot be read, auto-join defaults to on.
        try { return UserPreferencesService.Current.PenAutoJoinOnEndpointRelease; }
        catch { return true; }
    }

    // Distance d'aimantation en pixels écran (préférences), convertie en monde selon le zoom.
    private static double GetConfiguredPenJoinTolerancePx()
    {
        // The preference is limited to 4–64 screen pixels, and 14 pixels is used if it cannot be
        // read.
        try { return Math.Clamp(UserPreferencesService.Current.PenJoinTolerancePx, 4d, 64d); }
        catch { return 14d; }
    }

    private bool IsScreenPointInsideCanvas(Point screenPoint)
    {
        // The edges are inclusive, so a point exactly at ActualWidth or ActualHeight still counts
        // as inside.
        return screenPoint.X >= 0d && screenPoint.Y >= 0d &&
               screenPoint.X <= ActualWidth && screenPoint.Y <= ActualHeight;
    }

    private bool ActiveBoardToolOwnsCursor(MainViewModel? vm = null)
    {
        vm ??= ViewModel;
        // Any of these tools, or raster editing with a sub-tool other than Selection, makes the
        // canvas draw its own tool cursor.
        return vm is not null &&
            (vm.HasPendingBoardItemPlacement ||
             vm.TextToolEnabled ||
             vm.ParentingMode.IsActive ||
             vm.PenToolEnabled ||
             vm.BoardBrushToolEnabled ||
             vm.ArrowToolEnabled ||
             vm.EraserToolEnabled ||
             vm.SnipToolEnabled ||
             vm.EyedropperToolEnabled ||
             IsTemporaryArrowCursorActive(vm) ||
             (vm.IsRasterImageEditMode && vm.RasterPaintSubTool != RasterPaintSubToolKind.Selection));
    }

    /// <summary>
    /// Beyond tool ownership, active or armed transforms, arrow transforms and a live crop also
    /// claim the cursor.
    /// </summary>
    internal bool HasActiveBoardToolCursorOwnership => ActiveBoardToolOwnsCursor()
        || _transformMode != TransformMode.None || _transformDragging || _arrowTransform.IsActive
        || _arrowTransform.ArmedMode != ArrowTransformMode.None || _liveCrop.Active;

    /// <summary>
    /// Applies the viewport cursor for the pointer at <paramref name="screenPoint"/>. A call for the
    /// same point and cursor state as the previous one does nothing unless <paramref name="force"/>
    /// is set, for changes (a tool switch, a finished gesture) that alter the cursor without the
    /// pointer moving. <paramref name="clearIfOutside"/> drops the global override cursor and the
    /// cursor visuals when the pointer is unknown or outside the canvas. <paramref name="forceReset"/>
    /// forgets the remembered state and rebuilds the tool cursor visual from scratch.
    /// </summary>
    private void RefreshViewportCursor(
        Point? screenPoint = null,
        bool refreshActiveToolVisual = true,
        bool force = false,
        bool clearIfOutside = false,
        bool forceReset = false)
    {
        var vm = ViewModel;
        // When the pointer is unknown or outside the canvas, every cursor override and visual is
        // dropped and the remembered state is cleared, so the next call inside the canvas always
        // reapplies the cursor.
        if (clearIfOutside && (screenPoint is not { } inside || !IsScreenPointInsideCanvas(inside)))
        {
            Mouse.OverrideCursor = null;
            ClearValue(CursorProperty);
            ClearPenCursorVisual();
            ClearActiveToolCursorVisual();
            _lastViewportCursorState = null;
            NotifyLocalToolCursorOverlayInvalidated();
            return;
        }

        if (forceReset)
        {
            _lastViewportCursorState = null;
            ClearActiveToolCursorVisual();
        }

        // The tool cursor is suppressed during any drag, pan, transform or crop gesture, so those
        // gestures keep their own cursors.
        var activeToolCursor = ActiveBoardToolOwnsCursor(vm) &&
            _transformMode == TransformMode.None && !_panning &&
            !_draggingItem && !_boxSelecting && !_draggingGroupPolyPoint && !_transformDragging &&
            !_draggingLink && !_liveCrop.Active && !_arrowTransform.IsActive;
        var state = new ViewportCursorState(screenPoint, Mouse.OverrideCursor, _transformMode, _arrowTransform.ArmedMode, activeToolCursor);
        // The state record compares by value, so repeated mouse moves to the same point with
        // unchanged modes return here without touching the cursor.
        if (!force && !forceReset && _lastViewportCursorState == state)
            return;
        _lastViewportCursorState = state;
        // An active tool cursor takes precedence over any global override cursor that is still
        // set.
        if (activeToolCursor && Mouse.OverrideCursor is not null)
            Mouse.OverrideCursor = null;
        if (Mouse.OverrideCursor is not null)
        {
            ClearValue(CursorProperty);
            ClearActiveToolCursorVisual();
            NotifyLocalToolCursorOverlayInvalidated();
            return;
        }

        // Transform-mode cursors are tried first. The armed arrow-transform cursor is used only
        // when the transform mode gives no cursor.
        var cursor = _transformMode switch
        {
            TransformMode.Move => Cursors.SizeAll,
            TransformMode.Scale => Cursors.SizeNWSE,
            TransformMode.Rotate => Cursors.Hand,
            TransformMode.Skew => Cursors.SizeWE,
            TransformMode.Perspective => Cursors.Cross,
            _ => null,
        } ?? _arrowTransform.ArmedMode switch
        {
            ArrowTransformMode.Move => Cursors.SizeAll,
            ArrowTransformMode.Scale => Cursors.SizeNWSE,
            ArrowTransformMode.Rotate => Cursors.Hand,
            _ => null,
        };
        // While panning or dragging a transform, the mode cursor is skipped and the code falls
        // through to the tool or default cursor.
        if (cursor is not null &&
            !_panning && !_transformDragging)
        {
            Cursor = cursor;
            ClearActiveToolCursorVisual();
            NotifyLocalToolCursorOverlayInvalidated();
            return;
        }

        if (activeToolCursor)
        {
            // The system cursor is hidden because the tool draws its own cursor visual.
            Cursor = Cursors.None;
            if (refreshActiveToolVisual)
                RefreshActiveToolCursorVisual(vm);
        }
        else
        {
            ClearValue(CursorProperty);
            ClearActiveToolCursorVisual();
        }

        NotifyLocalToolCursorOverlayInvalidated();
    }

    private void SyncPenToolAvailability(MainViewModel? vm)
    {
        // Turning the tool off clears the stroke, the polyline and the cursor visual, and forces
        // the state back to Idle.
        if (!(vm?.PenToolEnabled ?? false))
        {
            ResetPenStrokeState(releaseCapture: true, clearCursor: true);
            ClearPenCursorVisual();
            _penState = PenInteractionState.Idle;
            _penPolylineActive = false;
            _penPolylineAnchorWorld = default;
            _penPolylineAnchorJoinCandidate = default;
            RefreshBoardInteractionStatus();
            return;
        }

        // Only Idle is promoted to Ready. A Drawing or Committing state is left unchanged when the
        // tool is re-synced.
        if (_penState == PenInteractionState.Idle)
            _penState = PenInteractionState.Ready;

        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : (Point?)null);
        RefreshPenCursorVisual(vm);
        RefreshBoardInteractionStatus();
    }

    // Stylo : aimantation

    private Point SnapWorldToBoardGrid(MainViewModel vm, Point world)
    {
        // The step is GridStep when the grid is shown and SnapStep otherwise, with
        // SmoothZoomSnapLogScale as a lower bound. With a step of 20, 31 rounds to 40 and -30
        // rounds to -40, because midpoints round away from zero.
        var gridStep = vm.Board.Settings.ShowGrid
            ? Math.Max(SmoothZoomSnapLogScale, vm.Board.Settings.GridStep)
            : Math.Max(SmoothZoomSnapLogScale, vm.Board.Settings.SnapStep);
        return new Point(
            Math.Round(world.X / gridStep, MidpointRounding.AwayFromZero) * gridStep,
            Math.Round(world.Y / gridStep, MidpointRounding.AwayFromZero) * gridStep);
    }

    /// <summary>
    /// A join candidate takes priority over grid snapping, and the raw point is used only when
    /// snapping is disabled.
    /// </summary>
    private Point ResolvePenStartPoint(MainViewModel vm, Point rawWorld, PenStrokeJoinCandidate? startJoinCandidate = null)
    {
        if (startJoinCandidate is not null)
            return startJoinCandidate.Value.WorldPoint;
        if (!vm.SnapEnabled)
            return rawWorld;
        return SnapWorldToBoardGrid(vm, rawWorld);
    }

    private Point ResolvePenPolylinePreviewSnap(MainViewModel vm, Point rawWorld)
    {
        // While drawing a polyline, hovering an endpoint wins over the grid unless Ctrl suppresses
        // joining.
        if (!IsPenJoinSnapSuppressed() && _penHoverJoinCandidate is not null)
            return _penHoverJoinCandidate.Value.WorldPoint;
        if (!vm.SnapEnabled)
            return rawWorld;
        return SnapWorldToBoardGrid(vm, rawWorld);
    }

    // Stylo : polyligne

    private void StartPenPolyline(Point anchorWorld, PenStrokeJoinCandidate? anchorJoinCandidate = null)
    {
        // The paint is captured at the anchor when the polyline starts, using the join candidate's
        // item when there is one, so every later segment shares this style.
        if (ViewModel is { } paintStyleViewModel)
            CapturePenGesturePaint(paintStyleViewModel, anchorWorld, anchorJoinCandidate?.Item);

        _penPolylineActive = true;
        _penPolylineAnchorWorld = anchorWorld;
        _penPolylineAnchorJoinCandidate = anchorJoinCandidate;

        // Clears any global override cursor before the cursor is refreshed for polyline mode.
        Mouse.OverrideCursor = null;
        ClearPenCursorVisual();
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : (Point?)null);
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }

    /// <summary>
    /// Abandonne la polyligne en cours sans créer d'objet.
    /// </summary>
    private void CancelPenPolyline()
    {
        // Does nothing when no polyline is active, so it can be called unconditionally after
        // CancelPenStroke.
        if (!_penPolylineActive) return;
        _penPolylineActive = false;
        ResetPenGesturePaint();
        _penPolylineAnchorWorld = default;
        _penPolylineAnchorJoinCandidate = default;
        RefreshPenCursorVisual(ViewModel);
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }

    private void ResetPenStrokeState(bool releaseCapture, bool clearCursor)
    {
        _penPointsWorld.Clear();
        // While a polyline is active the captured paint is kept, so that BeginPenStroke can reuse
        // it for the next segment.
        if (!IsPenPolylineActive)
            ResetPenGesturePaint();
        _penStartWorld = default;
        _penLastWorld = default;
        _penPreviewWorld = default;
        _penHasPreviewPoint = false;
        _penHoverJoinCandidate = null;
        _penStartJoinCandidate = null;
        _penEndJoinCandidate = null;
        _penCloseToOwnStart = false;
        // Bumps the preview epoch so that any cached preview built from the cleared points is
        // discarded.
        InvalidatePenPreviewCache();
        if (releaseCapture && IsMouseCaptured)
            ReleaseMouseCapture();
        if (clearCursor)
        {
            Mouse.OverrideCursor = null;
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : (Point?)null);
        }
    }

    /// <summary>
    /// Two candidates match when they name the same item Id, the same path index and the same end.
    /// Two nulls also match, so a hover that stays empty does not count as a change.
    /// </summary>
    private static bool SamePenJoinCandidate(PenStrokeJoinCandidate? a, PenStrokeJoinCandidate? b)
    {
        if (a is null && b is null)
            return true;

        if (a is null || b is null)
            return false;

        return a.Value.Item.Id == b.Value.Item.Id
            && a.Value.PathIndex == b.Value.PathIndex
            && a.Value.AtStart == b.Value.AtStart;
    }

    /// <summary>
    /// The tolerance is the larger of the configured pixels and the stroke width plus 4 (limited to
    /// 6–64), converted to world units. For example, width 4 and a configured 14 give 14 pixels,
    /// which is 7 world units at WorldScale 2.
    /// </summary>
    private double GetPenJoinToleranceWorld(MainViewModel? vm = null)
    {
        var strokeWidth = vm?.ActivePenWidthPx ?? ViewModel?.ActivePenWidthPx ?? 4d;
        var configured = GetConfiguredPenJoinTolerancePx();
        var strokeAdaptive = Math.Clamp(strokeWidth + 4d, 6d, 64d);
        var screenPx = Math.Max(configured, strokeAdaptive);
        return screenPx / Math.Max(SmoothZoomSnapLogScale, WorldScale);
    }

    private Point ResolvePenPreviewSnap(MainViewModel vm, Point rawWorld)
    {
        // The end-join and close flags are reset on every call, so they always describe only the
        // latest preview point.
        _penCloseToOwnStart = false;
        _penEndJoinCandidate = null;

        // Joining is skipped until the stroke has two points or the pointer has left the start
        // point, so the first move does not snap straight back.
        if (!IsPenJoinSnapSuppressed() && (_penPointsWorld.Count >= 2 || DistanceSquared(rawWorld, _penStartWorld) > 1e-10))
        {
            var joinTolerance = GetPenJoinToleranceWorld(vm);

            // The stroke's own start candidate is passed in, so the end is matched against it.
            var joinCandidate = FindPenJoinCandidate(rawWorld, _penStartJoinCandidate);
            if (joinCandidate is not null)
            {
                _penEndJoinCandidate = joinCandidate;
                return joinCandidate.Value.WorldPoint;
            }

            // Closing onto the stroke's own start needs at least three points, so a short
            // back-and-forth does not close into a loop.
            if (_penPointsWorld.Count >= 3 && DistanceSquared(rawWorld, _penStartWorld) <= joinTolerance * joinTolerance)
            {
                _penCloseToOwnStart = true;
                return _penStartWorld;
            }
        }

        if (!vm.SnapEnabled)
            return rawWorld;

        return SnapWorldToBoardGrid(vm, rawWorld);
    }

    private void RefreshPenHoverFeedback(MainViewModel? vm, bool forceInvalidate = false)
    {
        var hoverActive = vm?.PenToolEnabled == true &&
                          _hasMousePos &&
                          !IsPenDrawing &&
                          !_panning &&
                          !_draggingItem &&
                          !_boxSelecting &&
                          !_draggingGroupPolyPoint &&
                          !_draggingLink &&
                          !_transformDragging;

        PenStrokeJoinCandidate? hoverJoinCandidate = null;
        // Hover joins are only looked up when the pen is idle over the canvas and Ctrl is not
        // held.
        if (hoverActive && !IsPenJoinSnapSuppressed())
        {
            hoverJoinCandidate = FindPenJoinCandidate(_lastMouseWorld, null);
        }

        var hoverChanged = !SamePenJoinCandidate(_penHoverJoinCandidate, hoverJoinCandidate);
        if (hoverChanged)
            _penHoverJoinCandidate = hoverJoinCandidate;

        var liveCursorChanged = false;
        if (hoverActive)
        {
            // The cursor is marked as changed only when the pointer has moved more than the
            // threshold since the last recorded position, which avoids redraws on tiny moves.
            if (!_hasPenLivePreviewScreen ||
                DistanceSquared(_lastMouseScreen, _lastPenLivePreviewScreen) > MinimumImageItemScale)
            {
                _lastPenLivePreviewScreen = _lastMouseScreen;
                _hasPenLivePreviewScreen = true;
                liveCursorChanged = true;
            }
        }
        else
        {
            _hasPenLivePreviewScreen = false;
        }

        // Outside polyline mode, the pen cursor visual handles the feedback and no repaint is
        // requested.
        if (hoverActive && !IsPenPolylineActive)
        {
            RefreshPenCursorVisual(vm);
            return;
        }

        ClearPenCursorVisual();
        // A polyline preview is drawn by the canvas itself, so a repaint is requested whenever the
        // hover target, the pointer or the caller requires it.
        if (hoverChanged || forceInvalidate || liveCursorChanged)
            RequestInvalidate();
    }
    private bool CanBeginPenStroke(MainViewModel vm, bool ctrl)
    {
        if (!vm.PenToolEnabled)
            return false;

        if (_draggingLink || _draggingItem || _boxSelecting || _draggingGroupPolyPoint || _transformDragging || _panning)
            return false;

        // A new stroke starts from Ready or Idle. From any other state it is allowed only to
        // continue a polyline.
        if (_penState == PenInteractionState.Ready || _penState == PenInteractionState.Idle)
            return true;

        return IsPenPolylineActive;
    }

    // Annulation explicite (clic droit)
    public bool TryCancelActivePenStrokeWithSecondaryButton()
    {
        // Returns false so the right-click can be handled elsewhere when there is neither a stroke
        // nor a polyline to cancel.
        if (!IsPenDrawing && !IsPenPolylineActive)
            return false;

        CancelPenStroke();
        CancelPenPolyline();
        // Focus returns to the canvas so that keyboard shortcuts keep reaching it.
        Focus();
        return true;
    }

    public bool TryCancelPenModeWithSecondaryButton()
    {
        var vm = ViewModel;
        // Does nothing unless the pen tool is on or some pen activity is still in progress.
        if (vm is null || (!vm.PenToolEnabled && !IsPenDrawing && !IsPenBusy && !IsPenPolylineActive))
            return false;

        if (IsPenDrawing || IsPenBusy)
            CancelPenStroke();

        CancelPenPolyline();
        // The tool is switched off before re-syncing, so SyncPenToolAvailability takes its full
        // reset-to-Idle path.
        vm.PenToolEnabled = false;
        SyncPenToolAvailability(vm);
        Focus();
        RequestInvalidate();
        return true;
    }

    private void BeginPenStroke(MainViewModel vm, Point startWorld, PenStrokeJoinCandidate? startJoinCandidate = null)
    {
        using var strokeBeginTiming = ColdStrokeTiming.Measure("Pen.Begin");

        // A candidate that is no longer current is dropped, and the stroke then starts as a free
        // point.
        if (!IsCurrentPenJoinCandidate(vm, startJoinCandidate))
            startJoinCandidate = null;

        // Pending gesture history is committed before the stroke starts, so the stroke can be
        // undone as a separate step.
        using (ColdStrokeTiming.Measure("Pen.Begin.History"))
            vm.CommitBoardGestureHistory();
        // The paint captured for the polyline is reused only when it came from the same style
        // source. Otherwise it is captured again at the start point.
        if (!IsPenPolylineActive || !_penGesturePaintCaptured || !ReferenceEquals(_penGestureStyleSource, startJoinCandidate?.Item))
            CapturePenGesturePaint(vm, startWorld, startJoinCandidate?.Item);

        _penState = PenInteractionState.Drawing;
        _penPointsWorld.Clear();
        _penHoverJoinCandidate = null;
        _penStartJoinCandidate = startJoinCandidate;
        _penEndJoinCandidate = null;
        _penCloseToOwnStart = false;
        _penStartWorld = startWorld;
        _penLastWorld = startWorld;
        _penPreviewWorld = startWorld;
        _penHasPreviewPoint = true;
        // The width in world units is fixed at the start, so zooming during the drag does not
        // change the stroke thickness.
        _penStrokeWidthWorld = vm.GetActivePenStrokeWidthWorld(WorldScale);

        _penPointsWorld.Add(startWorld);
        InvalidatePenPreviewCache();
        using (ColdStrokeTiming.Measure("Pen.Begin.Status"))
            RefreshBoardInteractionStatus();

        using var mouseSetupTiming = ColdStrokeTiming.Measure("Pen.Begin.CursorAndCapture");
        // Capturing the mouse keeps move and release events arriving even when the pointer leaves
        // the canvas.
        CaptureMouse();
        ClearPenCursorVisual();
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : (Point?)null);
        RequestInvalidate();
    }

    private void UpdatePenPreviewPoint(Point previewWorld)
    {
        // Moves within 1e-12 squared distance are ignored, so the preview cache is not
        // invalidated.
        if (_penHasPreviewPoint && DistanceSquared(_penPreviewWorld, previewWorld) <= 1e-12)
            return;

        _penPreviewWorld = previewWorld;
        _penHasPreviewPoint = true;
        InvalidatePenPreviewCache();
    }

    private void InvalidatePenPreviewCache()
    {
        // Bumping the epoch makes GetCachedPenPreviewPoints rebuild the preview. Clearing the list
        // releases the old points.
        _penPreviewEpoch++;
        _cachedPenPreviewPoints = null;
    }

    private double GetPenSampleDistanceWorld(MainViewModel vm)
    {
        // The spacing is 0.55 pixels plus 18 percent of the pen width, limited to 0.5–2 pixels.
        // Width 4 gives 1.27 pixels, width 10 is capped at 2 pixels, and 1.27 pixels is 0.635
        // world units at scale 2.
        var screenPx = Math.Clamp(0.55 + (vm.ActivePenWidthPx * 0.18), 0.5, 2.0);
        return screenPx / Math.Max(SmoothZoomSnapLogScale, WorldScale);
    }

    /// <summary>
    /// When the current tail lies within 45 percent of the sample spacing of the segment from the
    /// previous point to the new one, the tail is replaced, so nearly straight runs collapse into a
    /// single segment.
    /// </summary>
    private bool TryMergePenTail(Point nextWorld, double minDistWorld)
    {
        if (_penPointsWorld.Count < 2)
            return false;

        var prev = _penPointsWorld[^2];
        var tail = _penPointsWorld[^1];
        // Degenerate segments are skipped, so the distance test never measures against a
        // zero-length line.
        if (DistanceSquared(prev, tail) <= 1e-12 || DistanceSquared(tail, nextWorld) <= 1e-12)
            return false;

        var tolerance = minDistWorld * 0.45;
        if (DistancePointToSegmentSquared(tail, prev, nextWorld) > tolerance * tolerance)
            return false;

        _penPointsWorld[^1] = nextWorld;
        _penLastWorld = nextWorld;
        InvalidatePenPreviewCache();
        return true;
    }

    private bool TryAppendPenPoint(MainViewModel vm, Point nextWorld)
    {
        // An empty list is re-seeded with the start point, so the distance check always has a
        // reference point.
        if (_penPointsWorld.Count == 0)
        {
            _penPointsWorld.Add(_penStartWorld);
            _penLastWorld = _penStartWorld;
        }

        var appendThreshold = GetPenSampleDistanceWorld(vm);
        var appendThresholdSq = appendThreshold * appendThreshold;
        if (DistanceSquared(nextWorld, _penLastWorld) < appendThresholdSq)
            return false;

        // A sample that would only extend a straight run replaces the tail instead of adding
        // another point.
        if (TryMergePenTail(nextWorld, appendThreshold))
            return true;

        _penPointsWorld.Add(nextWorld);
        _penLastWorld = nextWorld;
        InvalidatePenPreviewCache();
        return true;
    }

    private List<Point> BuildPenPreviewPoints(MainViewModel vm, Point? endWorld = null, bool applyPreviewSmoothing = true)
    {
        var previewPoints = new List<Point>(_penPointsWorld.Count + 1);
        var end = endWorld ?? (_penHasPreviewPoint ? _penPreviewWorld : _penLastWorld);

        // A straight gesture always previews as a single segment from the start to the end point,
        // whatever samples were collected.
        if (IsPenStraightGesture())
        {
            previewPoints.Add(_penStartWorld);
            previewPoints.Add(end);
            return previewPoints;
        }

        if (_penPointsWorld.Count == 0)
            previewPoints.Add(_penStartWorld);
        else
            previewPoints.AddRange(_penPointsWorld);

        // An end point within 1e-10 of the last sample replaces it rather than adding a duplicate.
        if (previewPoints.Count == 0)
            previewPoints.Add(end);
        else if (DistanceSquared(previewPoints[^1], end) > 1e-10)
            previewPoints.Add(end);
        else
            previewPoints[^1] = end;

        // The preview uses 90 percent of the pen smoothing, limited to 0–1, and only when there
        // are more than two points.
        if (applyPreviewSmoothing && previewPoints.Count > 2)
            previewPoints = SimplifyAndSmoothStroke(previewPoints, Math.Clamp(vm.ActivePenSmoothing * 0.90, 0.0, 1.0));

        return previewPoints;
    }

    private IReadOnlyList<Point> GetCachedPenPreviewPoints(MainViewModel vm)
    {
        var worldScale = WorldScale;
        var smoothing = vm.ActivePenSmoothing;
        var straight = IsPenStraightGesture();

        // Scale, smoothing and straight mode are part of the cache key because they can change
        // without the epoch being bumped, for example when Shift is pressed.
        if (_cachedPenPreviewPoints is not null &&
            _cachedPenPreviewEpoch == _penPreviewEpoch &&
            _cachedPenPreviewWorldScale.Equals(worldScale) &&
            _cachedPenPreviewSmoothing.Equals(smoothing) &&
            _cachedPenPreviewStraight == straight)
        {
            return _cachedPenPreviewPoints;
        }

        var points = BuildPenPreviewPoints(vm, null, applyPreviewSmoothing: true);
        _cachedPenPreviewPoints = points;
        _cachedPenPreviewEpoch = _penPreviewEpoch;
        _cachedPenPreviewWorldScale = worldScale;
        _cachedPenPreviewSmoothing = smoothing;
        _cachedPenPreviewStraight = straight;
        return points;
    }

    private void CancelPenStroke()
    {
        if (!IsPenDrawing && !IsPenBusy)
            return;

        // The state is Cancelling while the stroke is being reset, so busy checks see the cancel
        // in progress. It then ends as Ready, or as Idle if the tool is off.
        _penState = PenInteractionState.Cancelling;
        ResetPenStrokeState(releaseCapture: true, clearCursor: false);
        _penState = IsPenToolAvailable ? PenInteractionState.Ready : PenInteractionState.Idle;
        Mouse.OverrideCursor = null;
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : (Point?)null);
        RefreshPenCursorVisual(ViewModel);
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }
}
