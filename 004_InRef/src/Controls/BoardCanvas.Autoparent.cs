/*
 * Runs several pointer and drawing paths on the board canvas. It builds outline geometry for flow
 * boxes and shapes and draws auto-parent link and detach feedback. It runs the eyedropper:
 * hotkeys, point and average samples, and a captured gradient drag that samples the desktop
 * between two screen points. It drives gauge value drags, which are tied to the board and voter
 * that were current when the drag began. It also runs a selection drag for video and model items
 * that is armed on press, promoted once the pointer passes the system drag threshold, and then
 * completed or cancelled; pending-drag, gradient and gauge fields carry state between these calls.
 */
using InRef.Services;
using InRef.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Picks a geometry that matches the item's visible outline. Flow boxes switch on FlowShape and
    /// shapes switch on ShapePreset; unknown values in either fall back to a plain rectangle. Pill
    /// corners use half the height, so a 200×60 box gets a radius of 30 and fully round ends.
    /// </summary>
    private static Geometry BuildAutoParentTargetGeometry(ImageItemViewModel target)
    {
        var bounds = target.WorldBounds;
        // A Rounded flow box uses the title font size as its corner radius, while a
        // RoundedRectangle shape below uses a fixed 16.
        if (target.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
        {
            return target.FlowShape switch
            {
                ImageItemViewModel.FlowBoxShapeKind.Rounded => new RectangleGeometry(bounds, ImageTitleFontSizeWorld, ImageTitleFontSizeWorld),
                ImageItemViewModel.FlowBoxShapeKind.Pill => new RectangleGeometry(bounds, bounds.Height * 0.5, bounds.Height * 0.5),
                ImageItemViewModel.FlowBoxShapeKind.Circle => new EllipseGeometry(bounds),
                ImageItemViewModel.FlowBoxShapeKind.Diamond => BuildRegularPolygonGeometry(bounds, 4, 0),
                ImageItemViewModel.FlowBoxShapeKind.Parallelogram => BuildParallelogramGeometry(bounds),
                ImageItemViewModel.FlowBoxShapeKind.Hexagon => BuildFlowHexagonGeometry(bounds),
                ImageItemViewModel.FlowBoxShapeKind.Document => BuildDocumentGeometry(bounds),
                _ => new RectangleGeometry(bounds)
            };
        }

        // Any other item kind has no outline here, so callers get null and must handle it.
        if (target.Kind != ImageItemViewModel.BoardObjectKind.Shape) return null;

        return target.ShapePreset switch
        {
            ImageItemViewModel.ShapePresetKind.RoundedRectangle => new RectangleGeometry(bounds, 16, 16),
            ImageItemViewModel.ShapePresetKind.Circle => new EllipseGeometry(bounds),
            ImageItemViewModel.ShapePresetKind.Triangle => BuildRegularPolygonGeometry(bounds, 3, 0),
            ImageItemViewModel.ShapePresetKind.Star => BuildStarGeometry(bounds, 5, 0.45),
            ImageItemViewModel.ShapePresetKind.Diamond => BuildRegularPolygonGeometry(bounds, 4, 0),
            ImageItemViewModel.ShapePresetKind.Hexagon => BuildRegularPolygonGeometry(bounds, 6, 0),
            ImageItemViewModel.ShapePresetKind.Pill => new RectangleGeometry(bounds, bounds.Height * 0.5, bounds.Height * 0.5),
            ImageItemViewModel.ShapePresetKind.Parallelogram => BuildParallelogramGeometry(bounds),
            ImageItemViewModel.ShapePresetKind.Document => BuildDocumentGeometry(bounds),
            ImageItemViewModel.ShapePresetKind.Pentagon => BuildRegularPolygonGeometry(bounds, 5, 0),
            ImageItemViewModel.ShapePresetKind.Octagon => BuildRegularPolygonGeometry(bounds, 8, 0),
            ImageItemViewModel.ShapePresetKind.Custom => BuildMappedCustomGeometry(bounds, target.ShapeGeometry),
            _ => new RectangleGeometry(bounds)
        };
    }

    /// <summary>
    /// The top edge is shifted right and the bottom edge ends early by 18% of the width. For a
    /// width of 100 the inset is 18, so both edges are 82 long and the sides slant in parallel.
    /// </summary>
    private static Geometry BuildParallelogramGeometry(Rect bounds)
    {
        var inset = bounds.Width * 0.18;
        return BuildPolygonGeometry(
        [
            new Point(bounds.Left + inset, bounds.Top), new Point(bounds.Right, bounds.Top),
            new Point(bounds.Right - inset, bounds.Bottom), new Point(bounds.Left, bounds.Bottom),
        ]);
    }

    /// <summary>
    /// The hexagon has flat top and bottom edges inset by 20% of the width on each side, with
    /// points at mid-height on the left and right. For a width of 100 the top edge runs from
    /// Left+20 to Right−20.
    /// </summary>
    private static Geometry BuildFlowHexagonGeometry(Rect bounds)
    {
        var inset = bounds.Width * 0.2;
        return BuildPolygonGeometry(
        [
            new Point(bounds.Left + inset, bounds.Top), new Point(bounds.Right - inset, bounds.Top),
            new Point(bounds.Right, bounds.Top + bounds.Height * 0.5),
            new Point(bounds.Right - inset, bounds.Bottom), new Point(bounds.Left + inset, bounds.Bottom),
            new Point(bounds.Left, bounds.Top + bounds.Height * 0.5),
        ]);
    }

    /// <summary>
    /// Stretches a custom geometry so its own bounds land exactly on the target bounds, using a
    /// scale followed by a translation. For source bounds (10,10,20,40) and target bounds
    /// (100,200,60,80): scaleX=3 and scaleY=2, offsets are 100−30=70 and 200−20=180, so source left
    /// 10 maps to 10·3+70=100.
    /// </summary>
    private static Geometry BuildMappedCustomGeometry(Rect targetBounds, Geometry source)
    {
        var sourceBounds = source?.Bounds ?? Rect.Empty;
        // A null, empty or near-zero-sized source would divide by zero in the scale, so it becomes
        // a plain rectangle instead.
        if (source == null || sourceBounds.IsEmpty || sourceBounds.Width <= 0.000001 || sourceBounds.Height <= 0.000001)
            return new RectangleGeometry(targetBounds);

        var scaleX = targetBounds.Width / sourceBounds.Width;
        var scaleY = targetBounds.Height / sourceBounds.Height;
        var mapped = new GeometryGroup
        {
            Transform = new MatrixTransform(new Matrix(
                scaleX, 0,
                0, scaleY,
                targetBounds.Left - sourceBounds.Left * scaleX,
                targetBounds.Top - sourceBounds.Top * scaleY))
        };
        // Adding a clone keeps the item's own ShapeGeometry out of the group, so only the copy is
        // transformed and frozen.
        mapped.Children.Add(source.CloneCurrentValue());
        if (mapped.CanFreeze) mapped.Freeze();
        return mapped;
    }

    /// <summary>
    /// Draws nothing unless a feedback kind, a target and non-empty target bounds are all set.
    /// Stroke widths and dashes are divided by the world scale so they keep a fixed visual
    /// thickness under zoom.
    /// </summary>
    private void DrawAutoParentPreview(DrawingContext dc)
    {
        if (_autoParentFeedbackKind == AutoParentFeedbackKind.None || _autoParentFeedbackTarget == null || _autoParentFeedbackTargetBounds.IsEmpty)
            return;

        // The 0.001 floor keeps the divisions below from reaching zero or going negative.
        var worldScale = Math.Max(0.001, WorldScale);
        var isDetach = _autoParentFeedbackKind == AutoParentFeedbackKind.Detach;
        // Detach feedback always uses a fixed red; other kinds take the theme accent and fall back
        // to DeepSkyBlue.
        var accent = isDetach ? CreateFrozenBrush(Color.FromRgb(238, 104, 104)) : GetThemeBrush("Brush.Accent", Brushes.DeepSkyBlue);
        // Linked uses a thin solid line (1.75). Every other non-None kind, detach included, uses a
        // thicker 2.5 line with a 4-on, 2-off dash.
        var linePen = new Pen(accent, (_autoParentFeedbackKind == AutoParentFeedbackKind.Linked ? 1.75 : 2.5) / worldScale)
        {
            DashStyle = _autoParentFeedbackKind == AutoParentFeedbackKind.Linked ? DashStyles.Solid : new DashStyle([4, 2], 0),
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        linePen.Freeze();

        // A tinted fill is built only when the accent is a solid colour brush; otherwise null is
        // passed and the outline has no fill. Its alpha is 18 for Linked and 30 otherwise, reusing
        // the accent's RGB.
        Brush destructiveFill = null;
        if (accent is SolidColorBrush accentColour)
        {
            var fill = new SolidColorBrush(Color.FromArgb(_autoParentFeedbackKind == AutoParentFeedbackKind.Linked ? (byte)18 : (byte)30, accentColour.Color.R, accentColour.Color.G, accentColour.Color.B));
            fill.Freeze();
            destructiveFill = fill;
        }

        // The target outline is drawn first, so the feedback glyph below is painted over it.
        BoardAutoParentFeedbackGlyphRenderer.DrawTargetOutline(dc, _autoParentFeedbackTarget, _autoParentFeedbackTargetBounds,
            destructiveFill, linePen, worldScale);

        // The screen transform is passed on with both the dragged and target bounds.
        BoardAutoParentFeedbackGlyphRenderer.DrawFeedback(dc, _autoParentFeedbackDraggedBounds, _autoParentFeedbackTargetBounds,
            accent, isDetach, worldScale, _worldToScreen);
    }

    /// <summary>
    /// Reads the user's break threshold in screen pixels and clamps it to 8–160. A preference of
    /// 200 yields 160, and 3 yields 8.
    /// </summary>
    internal static double ResolveAutoParentDetachGapScreen()
    {
        return Math.Clamp(Services.UserPreferencesService.Current.ParentingBreakThresholdPx, 8.0, 160.0);
    }

    private static Point Centre(Rect bounds) => new(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);

    /// <summary>
    /// Maps eyedropper action ids to handlers; TryHandleEyedropperKeyDown passes this table to
    /// KeyBindingService. The three mode keys restart a screen sample in that mode, and the radius
    /// keys step the average radius by one.
    /// </summary>
    private void InitializeEyedropperKeyHandlers()
    {
        _eyedropperKeyHandlers["eyedropper.mode_point"] = () => BeginEyedropperScreenSample(EyedropperSamplingMode.Point);
        _eyedropperKeyHandlers["eyedropper.mode_average"] = () => BeginEyedropperScreenSample(EyedropperSamplingMode.Average);
        _eyedropperKeyHandlers["eyedropper.mode_gradient"] = () => BeginEyedropperScreenSample(EyedropperSamplingMode.Gradient);
        _eyedropperKeyHandlers["eyedropper.radius_decrease"] = () => AdjustEyedropperRadius(-1);
        _eyedropperKeyHandlers["eyedropper.radius_increase"] = () => AdjustEyedropperRadius(1);
    }

    /// <summary>
    /// The activation hotkey is ignored when the tool is already on or an inline or table editor is
    /// open, so those editors keep the keystroke. A match always starts in Point mode.
    /// </summary>
    private bool TryActivateEyedropperFromHotkey(KeyEventArgs e)
    {
        if (ViewModel == null || ViewModel.EyedropperToolEnabled || IsInlineEditOpen || IsTableEditOpen
            || !GestureMatchesBinding(e, "board.activate_eyedropper"))
            return false;

        BeginEyedropperScreenSample(EyedropperSamplingMode.Point);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Only active while the tool is on. The key event is marked handled only when
    /// KeyBindingService reports that one of the eyedropper handlers ran.
    /// </summary>
    private bool TryHandleEyedropperKeyDown(KeyEventArgs e)
    {
        if (ViewModel?.EyedropperToolEnabled != true) return false;
        if (!KeyBindingService.TryExecuteFromKeyDown(e, "eyedropper", _eyedropperKeyHandlers))
            return false;

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Normalises the pressed gesture and compares it, ignoring case, with both the primary and the
    /// secondary binding. A key event that yields no gesture never matches, even if a binding is
    /// empty.
    /// </summary>
    private static bool GestureMatchesBinding(KeyEventArgs e, string actionId)
    {
        var rawGesture = KeyBindingService.GestureFromKeyEvent(e);
        var normalized = string.IsNullOrWhiteSpace(rawGesture)
            ? null
            : KeyBindingService.NormalizeGestureString(rawGesture);
        if (string.IsNullOrWhiteSpace(normalized)) return false;

        var binding = KeyBindingService.GetEffectiveBinding(actionId);
        return string.Equals(normalized, binding.Primary, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, binding.Secondary, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// async void, so it runs as fire-and-forget from key handlers. It switches the view model into
    /// the given mode, enables the tool, refreshes the options bar and status, and awaits the view
    /// model's screen sampling. Afterwards it takes keyboard focus back to the canvas and redraws.
    /// </summary>
    private async void BeginEyedropperScreenSample(EyedropperSamplingMode mode)
    {
        var vm = ViewModel;
        if (vm == null) return;

        // Entering this managed sampling flow must not leave the inactive
        // pointer-gesture eyedropper path owning pointer capture.
        CancelEyedropperGradientGesture(releaseCapture: true);
        vm.EyedropperMode = mode;
        vm.EyedropperToolEnabled = true;
        vm.ToolOptionsBar.Refresh();
        RefreshBoardInteractionStatus();
        await vm.SampleEyedropperFromScreenAsync();
        Focus();
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Clamping of the radius is left to the view model; the status text reports the radius that
    /// results.
    /// </summary>
    private void AdjustEyedropperRadius(int delta)
    {
        var vm = ViewModel;
        if (vm == null) return;

        vm.AdjustEyedropperAverageRadius(delta);
        vm.StatusText = $"Eyedropper average radius {vm.EyedropperAverageRadiusPx} px.";
        RefreshBoardInteractionStatus();
    }

    /// <summary>
    /// Only a left press with the tool on counts. Point and average modes sample at once and return
    /// the sample result. Gradient mode instead records the press as both start and current point
    /// and captures the mouse so moves and the release keep reaching the canvas.
    /// </summary>
    private bool TryBeginEyedropperSample(MouseButtonEventArgs e, Point canvasPoint)
    {
        var vm = ViewModel;
        if (vm?.EyedropperToolEnabled != true || e.ChangedButton != MouseButton.Left) return false;
        if (vm.EyedropperMode != EyedropperSamplingMode.Gradient)
            return TrySampleEyedropperAtCanvasPoint(canvasPoint);

        _eyedropperGradientDragging = true;
        _eyedropperGradientStartCanvas = canvasPoint;
        _eyedropperGradientNowCanvas = canvasPoint;
        CaptureMouse();
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Tracks the gradient end point on each move. If the left button is already up when a move
    /// arrives, the gesture finishes here, so a missed button-up cannot leave the drag open.
    /// </summary>
    private bool TryUpdateEyedropperGradient(MouseEventArgs e)
    {
        if (!_eyedropperGradientDragging) return false;

        _eyedropperGradientNowCanvas = e.GetPosition(this);
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            CompleteEyedropperGradient();
            e.Handled = true;
            return true;
        }

        RefreshBoardInteractionStatus();
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The release point becomes the final end point before completion.
    /// </summary>
    private bool TryCompleteEyedropperGradient(MouseButtonEventArgs e)
    {
        if (!_eyedropperGradientDragging || e.ChangedButton != MouseButton.Left) return false;

        _eyedropperGradientNowCanvas = e.GetPosition(this);
        CompleteEyedropperGradient();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// async void. It finishes a gradient drag by sampling the desktop along the line between the
    /// two points and applying the result to the view model. Failures of the two caught exception
    /// types end up in the status text.
    /// </summary>
    private async void CompleteEyedropperGradient()
    {
        var vm = ViewModel;
        var canvasStart = _eyedropperGradientStartCanvas;
        var canvasNow = _eyedropperGradientNowCanvas;
        // Both points are converted to screen coordinates before the gesture is cancelled and the
        // overlay is cleared.
        var startScreen = PointToScreen(canvasStart);
        var endScreen = PointToScreen(canvasNow);
        // Cancelling first clears the drag flag and releases capture, even when the tool was
        // switched off meanwhile or the span turns out too short.
        CancelEyedropperGradientGesture();
        if (vm?.EyedropperToolEnabled != true) return;

        // A drag shorter than the service's minimum span samples nothing and only prompts for a
        // longer drag.
        if (!ColorPickerService.HasMinimumGradientSpan(startScreen, endScreen))
        {
            vm.StatusText = "Drag farther to create a gradient.";
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            return;
        }

        // The desktop pixel data should reflect the overlay’s finished frame,
        // so WPF gets a render turn before the desktop composition is flushed.
        await Dispatcher.Yield(DispatcherPriority.Render);
        ColorPickerService.FlushDesktopComposition();
        try
        {
            var argbSamples = ColorPickerService.SampleScreenGradient(startScreen, endScreen);
            // The first returned sample becomes the representative colour, the full array is kept
            // as the gradient, and the radius is 0 because gradient mode does not use the average
            // radius.
            vm.ApplyEyedropperSample(new ScreenColorSample(
                EyedropperSamplingMode.Gradient,
                FromArgb(argbSamples[0]),
                argbSamples,
                startScreen,
                endScreen,
                0));
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            ReportEyedropperSampleFailure(ex);
        }

        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Does nothing when no gradient drag is active. Capture is released only when asked and when
    /// this element holds it.
    /// </summary>
    private void CancelEyedropperGradientGesture(bool releaseCapture = true)
    {
        if (!_eyedropperGradientDragging) return;

        _eyedropperGradientDragging = false;
        if (releaseCapture && IsMouseCaptured) ReleaseMouseCapture();
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// PointToScreen throws InvalidOperationException when the canvas is not connected to a
    /// presentation source; that case is reported as a sample failure and returns false.
    /// </summary>
    private bool TrySampleEyedropperAtCanvasPoint(Point canvasPoint)
    {
        try { return TryApplyEyedropperDesktopSample(PointToScreen(canvasPoint)); }
        catch (InvalidOperationException ex)
        {
            ReportEyedropperSampleFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Average mode samples a square-ish area around the point using the current radius; every
    /// other mode reads one pixel. Start and end are both the sampled point, and the radius is
    /// recorded only for Average. Win32 failures from the sampler are reported and yield false.
    /// </summary>
    private bool TryApplyEyedropperDesktopSample(Point desktopPoint)
    {
        var vm = ViewModel;
        if (vm?.EyedropperToolEnabled != true) return false;

        try
        {
            var colour = vm.EyedropperMode switch
            {
                EyedropperSamplingMode.Average => ColorPickerService.SampleScreenAverage(
                    desktopPoint,
                    vm.EyedropperAverageRadiusPx),
                _ => ColorPickerService.SampleScreenPixel(desktopPoint)
            };
            vm.ApplyEyedropperSample(new ScreenColorSample(
                vm.EyedropperMode,
                colour,
                null,
                desktopPoint,
                desktopPoint,
                vm.EyedropperMode == EyedropperSamplingMode.Average ? vm.EyedropperAverageRadiusPx : 0));
            return true;
        }
        catch (Win32Exception ex)
        {
            ReportEyedropperSampleFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Without a view model the failure is silently dropped.
    /// </summary>
    private void ReportEyedropperSampleFailure(Exception ex)
    {
        if (ViewModel != null) ViewModel.StatusText = "Could not sample this pixel: " + ex.Message;
    }

    /// <summary>
    /// Lets a caller pass desktop coordinates directly, skipping the canvas-to-screen conversion.
    /// </summary>
    internal bool TryApplyEyedropperDesktopSampleForDiagnostics(Point desktopPoint)
        => TryApplyEyedropperDesktopSample(desktopPoint);

    /// <summary>
    /// Drawn in canvas coordinates with a fixed 2-unit line and two 4.5-radius end markers, and
    /// only while a gradient drag is active.
    /// </summary>
    private void DrawEyedropperGradientOverlay(DrawingContext dc)
    {
        if (!_eyedropperGradientDragging) return;

        var linePen = new Pen(GetArgbBrush(0xFF4EA1FF), 2.0);
        if (linePen.CanFreeze) linePen.Freeze();
        dc.DrawLine(linePen, _eyedropperGradientStartCanvas, _eyedropperGradientNowCanvas);
        dc.DrawEllipse(GetArgbBrush(0xFFF7FAFF), linePen, _eyedropperGradientStartCanvas, 4.5, 4.5);
        dc.DrawEllipse(GetArgbBrush(0xFFF7FAFF), linePen, _eyedropperGradientNowCanvas, 4.5, 4.5);
    }

    /// <summary>
    /// Unpacks a packed ARGB value: the top byte is alpha, followed by red, green and blue. For
    /// example 0x80FF0000 gives A=128, R=255, G=0, B=0.
    /// </summary>
    private static Color FromArgb(uint argb)
        => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Starts only on a gauge item whose hierarchy is not locked and only where the renderer can
    /// read a value at the hit point. The board and voter id are remembered so later updates can
    /// abort if either changes. Any pending item drag and the hold timer are dropped so the two
    /// gestures cannot both run. The mouse is captured, and a first update applies the value under
    /// the press.
    /// </summary>
    private bool TryBeginGaugeDrag(ImageItemViewModel item, Point world)
    {
        if (ViewModel == null || item.IsGauge is false || ViewModel.Board.IsCanvasHierarchyEffectivelyLocked(item))
            return false;

        var localPoint = GaugeLocalPoint(item, world);
        var (voterId, _) = ViewModel.CurrentGaugeVoter;
        if (BoardGaugeRenderer.TryValue(item, localPoint, voterId, out var startValue, dragging: false) is false)
            return false;

        _gaugeDragVoterId = voterId;
        _gaugeDragBoard = ViewModel.Board;
        ViewModel.Board.ReplaceSelectionWithSingleItem(item);
        ViewModel.PreferSelectionDetails();
        // Pending gesture history is committed before the gauge value starts to change.
        ViewModel.CommitBoardGestureHistory();
        _pendingItemDrag = false;
        _pendingDragItem = null;
        StopHoldToDragTimer();
        _gaugeDragItem = item;
        CaptureMouse();
        UpdateGaugeDrag(world);
        return true;
    }

    /// <summary>
    /// Each move re-finds the item by Id on the remembered board, so a replaced instance is picked
    /// up. The drag is abandoned without commit if the board or voter changed or the item is gone
    /// or no longer a gauge. If the renderer rejects the point, the last good value is kept.
    /// </summary>
    private void UpdateGaugeDrag(Point world)
    {
        if (_gaugeDragItem is null) return;
        if (!ReferenceEquals(_gaugeDragBoard, ViewModel?.Board) || _gaugeDragVoterId != ViewModel?.CurrentGaugeVoter.Item1)
        {
            EndGaugeDrag(commit: false);
            return;
        }
        var dragging = _gaugeDragBoard?.Items.FirstOrDefault(i => i.Id == _gaugeDragItem.Id);
        if (dragging?.IsGauge is not true)
        {
            EndGaugeDrag(commit: false);
            return;
        }

        _gaugeDragItem = dragging;

        if (BoardGaugeRenderer.TryValue(_gaugeDragItem, GaugeLocalPoint(_gaugeDragItem, world), _gaugeDragVoterId, out var value, dragging: true))
            _gaugeDragValue = value;

        MarkPanRenderContentDirty();
        InvalidateVisual();
    }

    private static Point GaugeLocalPoint(ImageItemViewModel item, Point world)
        => item.WorldToContentPoint(world);

    /// <summary>
    /// Clearing the item first makes repeated calls no-ops. The value is written and history
    /// committed only when commit is requested and the board and voter still match. Capture is
    /// released and the view redrawn in every case.
    /// </summary>
    private void EndGaugeDrag(bool commit)
    {
        var item = _gaugeDragItem;
        if (item == null) return;
        _gaugeDragItem = null;

        if (commit && ReferenceEquals(_gaugeDragBoard, ViewModel?.Board) && _gaugeDragVoterId == ViewModel?.CurrentGaugeVoter.Item1)
        {
            var target = _gaugeDragBoard?.Items.FirstOrDefault(i => i.Id == item.Id);
            ViewModel?.SetGaugeValue(target, _gaugeDragValue);
            ViewModel?.CommitBoardGestureHistory();
        }

        if (IsMouseCaptured) ReleaseMouseCapture();
        MarkPanRenderContentDirty();
        InvalidateVisual();
    }

    internal bool TryArmLiveVideoSelectionDrag(ImageItemViewModel item, Point screen)
        => TryArmLiveMediaSelectionDrag(item, ImageItemViewModel.BoardObjectKind.Video, screen);

    internal bool TryArmLiveModelSelectionDrag(ImageItemViewModel item, Point screen)
        => TryArmLiveMediaSelectionDrag(item, ImageItemViewModel.BoardObjectKind.Model, screen);

    /// <summary>
    /// Arms a pending drag for a video or model item, but only if the kind matches, this exact
    /// instance is on the board and it is selectable. Without the additive modifier, an unselected
    /// item becomes the only selection. An already selected item keeps the group, and the collapse
    /// flag is set when more than one item was selected, so a release without movement narrows the
    /// selection to it. With the modifier the item's selection toggles. It returns whether a drag
    /// was armed.
    /// </summary>
    private bool TryArmLiveMediaSelectionDrag(ImageItemViewModel item, ImageItemViewModel.BoardObjectKind expectedKind, Point screen)
    {
        var vm = ViewModel;
        if (vm is null
            || item.Kind != expectedKind
            || vm.Board.Items.Any(candidate => ReferenceEquals(candidate, item)) is false
            || vm.Board.IsOutlinerEffectivelySelectable(item) is false)
        {
            return false;
        }

        var board = vm.Board;
        var additive = IsSelectionAdditiveModifierActive();
        var wasSelected = item.IsSelected;
        var previousSelectionCount = board.Items.Count(candidate => candidate.IsSelected);
        if (additive is false)
        {
            if (wasSelected is false)
            {
                // The batch groups clearing items and links and selecting the item into one
                // selection update.
                using (board.BeginSelectionUpdateBatch())
                {
                    foreach (var candidate in board.SelectedItems.ToArray())
                        candidate.IsSelected = false;
                    foreach (var candidateLink in board.Links)
                        candidateLink.IsSelected = false;

                    item.IsSelected = true;
                }

                _pendingCollapseSelectionOnClick = false;
            }
            else
            {
                _pendingCollapseSelectionOnClick = previousSelectionCount > 1;
            }
        }
        else
        {
            item.IsSelected = !item.IsSelected;
            _pendingCollapseSelectionOnClick = false;
        }

        board.UpdateSelection();
        // When a toggle deselects the item, the first remaining selected item (or none) becomes
        // primary.
        board.SetPrimarySelection(item.IsSelected ? item : board.Items.FirstOrDefault(candidate => candidate.IsSelected));
        vm.PreferSelectionDetails();

        // A drag is armed only for a selected item that is not locked; otherwise only the
        // selection change applies.
        var dragEligible = item.IsSelected && board.IsOutlinerEffectivelyLocked(item) is false;
        if (dragEligible)
        {
            ArmPendingItemDrag(item, screen, ScreenToWorld(screen));
            StopHoldToDragTimer();
        }

        InvalidateBoardAndVideoForeground();
        return dragEligible;
    }

    internal bool TryPromoteLiveVideoSelectionDrag(ImageItemViewModel item, Point screen)
        => TryPromoteLiveMediaSelectionDrag(item, screen);

    internal bool TryPromoteLiveModelSelectionDrag(ImageItemViewModel item, Point screen)
        => TryPromoteLiveMediaSelectionDrag(item, screen);

    /// <summary>
    /// Promotes only the item that is pending, and only once the pointer passes the system drag
    /// distance. The drag starts from the world point recorded at press time, then is moved at once
    /// to the current pointer using scene items within 64.0 of the pointer's world point.
    /// </summary>
    private bool TryPromoteLiveMediaSelectionDrag(ImageItemViewModel item, Point screen)
    {
        if (_pendingItemDrag is false
            || ReferenceEquals(_pendingDragItem, item) is false
            || ViewModel is null
            || HasExceededDragThreshold(_pendingDragStartScreen, screen) is false)
        {
            return false;
        }

        var board = ViewModel.Board;
        BeginItemDrag(board, item, _pendingDragStartWorld, GetSceneChildrenByParent(board));
        var world = ScreenToWorld(screen);
        var candidates = QuerySceneItemsNearPoint(board, world, 64.0);
        UpdateSelectionDragPosition(screen, candidates);
        RefreshBoardInteractionStatus();
        InvalidateBoardAndVideoForeground();
        return true;
    }

    internal void CompleteLiveVideoSelectionDrag(ImageItemViewModel item, Point screen)
        => CompleteLiveMediaSelectionDrag(item, screen);

    internal void CompleteLiveModelSelectionDrag(ImageItemViewModel item, Point screen)
        => CompleteLiveMediaSelectionDrag(item, screen);

    /// <summary>
    /// If the drag was already promoted for this item it is completed at the release point.
    /// Otherwise a pending press on this item is treated as a click: pending state is cleared and,
    /// when flagged, the selection collapses to this item.
    /// </summary>
    private void CompleteLiveMediaSelectionDrag(ImageItemViewModel item, Point screen)
    {
        if (_draggingItem && ReferenceEquals(_dragPrimaryItem, item))
        {
            CompleteItemDragAtScreen(screen);
            return;
        }

        if (_pendingItemDrag is false || ReferenceEquals(_pendingDragItem, item) is false)
            return;

        _pendingItemDrag = false;
        _pendingDragItem = null;
        StopHoldToDragTimer();
        var board = ViewModel?.Board;
        if (_pendingCollapseSelectionOnClick && item.IsSelected && board is not null)
            board.ReplaceSelectionWithSingleItem(item);
        _pendingCollapseSelectionOnClick = false;
        ViewModel?.PreferSelectionDetails();
        InvalidateBoardAndVideoForeground();
    }

    internal void CancelLiveVideoSelectionDrag(ImageItemViewModel item)
        => CancelLiveMediaSelectionDrag(item);

    internal void CancelLiveModelSelectionDrag(ImageItemViewModel item)
        => CancelLiveMediaSelectionDrag(item);

    /// <summary>
    /// Clears pending state only when it belongs to this item and leaves the selection unchanged.
    /// </summary>
    private void CancelLiveMediaSelectionDrag(ImageItemViewModel item)
    {
        if (_pendingItemDrag is false || ReferenceEquals(_pendingDragItem, item) is false)
            return;

        _pendingItemDrag = false;
        _pendingDragItem = null;
        _pendingCollapseSelectionOnClick = false;
        StopHoldToDragTimer();
        InvalidateBoardAndVideoForeground();
    }

    /// <summary>
    /// Either axis reaching its system minimum counts. With both minimums at 4, dx=4 and dy=0
    /// passes, but dx=3 and dy=3 does not.
    /// </summary>
    private static bool HasExceededDragThreshold(Point start, Point current)
    {
        var dx = Math.Abs(current.X - start.X);
        var dy = Math.Abs(current.Y - start.Y);
        return dx >= SystemParameters.MinimumHorizontalDragDistance
            || dy >= SystemParameters.MinimumVerticalDragDistance;
    }
}
