/*
 * Implements a raster brush on the board. On a left press it copies the brush settings from the
 * view model into fields, builds a `BoardBrushLiveStroke`, and feeds it pressure samples as the
 * pointer moves. On release, on a move with the button already up, or on Ctrl+S, it turns the live
 * stroke into a bitmap and queues it on the view model. Laser mode sends input to a `LaserTrail`
 * instead, and the Smudge and Clone sub-tools open the topmost image under the click rather than
 * painting. The `_painting` flag, `_samples` and `_liveStroke` are shared by every handler, and
 * each way a stroke ends passes through `ResetStroke`, which clears them and releases mouse
 * capture. Rendering draws pending committed bitmaps, the live preview and a cursor ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Tools.Raster;

public sealed class BoardBrushTool : BoardToolBase
{
    /// <summary>
    /// Pressure is a stylus `PressureFactor` clamped to 0.01..1, or 1 for mouse input, in replayed
    /// diagnostic points, or when reading the stylus fails.
    /// </summary>
    private readonly record struct StrokeSample(Point World, double Pressure);

    private readonly LaserTrail _laser = new();
    private readonly List<StrokeSample> _samples = new();
    /// <summary>
    /// Set from `IsStampMode` when a stroke starts. A stamp stroke keeps only its first sample, and
    /// `CancelChangedMode` uses this flag to tell which sub-tool owns the stroke.
    /// </summary>
    private bool _stampStroke;
    private bool _painting;
    private bool _hasCursor;
    private Point _cursorWorld;
    /// <summary>
    /// World-to-screen scale clamped to 0.01..32. The minimum sample spacing of 0.35 / `_density`
    /// world units is therefore about 0.35 screen pixels at the zoom where the stroke began.
    /// </summary>
    private double _density = 1;
    /// <summary>
    /// These settings fields are read from the view model only when a stroke starts, so a settings
    /// change does not alter a stroke in progress.
    /// </summary>
    private double _diameterWorld = 1;
    private double _opacity = 1;
    private double _hardness = 0.8;
    private double _flow = 1;
    private double _smoothing = 0.2;
    private double _spacing = 0.28;
    private RasterBrushTipMask? _tipMask;
    private double _angleDegrees;
    private RasterBrushDynamics _dynamics = new(0, 0, 0, false, false, true, 1u);
    private uint _colorArgb = 0xFFF2F2F2;
    private List<uint>? _gradientArgb;
    /// <summary>
    /// Non-null only between the start of a stroke and `ResetStroke`. `CreateLiveStroke` must run
    /// after all the settings fields are filled in.
    /// </summary>
    private BoardBrushLiveStroke? _liveStroke;

    public BoardBrushTool() : base(BoardToolId.Brush, "Brush") { }

    public override void Activate(BoardToolContext context)
    {
        base.Activate(context);
        // Picks up the last known pointer position so the cursor ring can show before the first
        // mouse move.
        _hasCursor = context.Canvas.TryGetCachedToolPointerWorld(out _cursorWorld);
        context.RequestInvalidate();
    }

    public override void Deactivate(BoardToolContext context)
    {
        // An unfinished stroke is discarded, not committed, when the tool is switched away.
        CancelStroke(context, showStatus: false);
        _laser.Clear();
        _hasCursor = false;
        base.Deactivate(context);
    }

    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        // Only the left button is taken; returning false leaves other buttons to other handlers.
        if (!context.ViewModel.BoardBrushToolEnabled || e.ChangedButton != MouseButton.Left) return false;
        if (context.ViewModel.IsLaserMode)
        {
            // Entering laser input discards any stroke in progress before the trail takes the
            // event.
            if (_painting)
                CancelStroke(context, showStatus: false);
            return _laser.MouseDown(context, e);
        }
        _laser.Clear();

        // Smudge and Clone do not paint on the board. They pick the highest-Z image that is
        // selectable and whose rotated bounds contain the click, then open it for pixel editing.
        // The click is marked handled whether or not an image was found.
        if (context.ViewModel.RasterPaintSubTool is RasterPaintSubToolKind.Smudge
            or RasterPaintSubToolKind.Clone)
        {
            var world = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
            var target = context.Board.Items
                .Where(item => item is { Kind: ImageItemViewModel.BoardObjectKind.Image }
                               && context.Board.IsOutlinerEffectivelySelectable(item)
                               && ContainsImagePoint(item, world))
                .OrderByDescending(item => item.Z)
                .FirstOrDefault();
            if (target is not null)
                context.ViewModel.OpenDrawingTargetAsync(target, context.ViewModel.RasterPaintSubTool);
            else
                context.ViewModel.StatusText = "Click an unlocked image to edit its pixels.";
            e.Handled = true;
            return true;
        }

        _stampStroke = context.ViewModel.IsStampMode;
        using var coldStroke = ColdStrokeTiming.Measure("Brush.Begin");
        // Any stroke still marked as painting is dropped before the new one takes over the fields.
        if (_painting)
            CancelStroke(context, showStatus: false);
        // The scale floor of 0.005 keeps the division finite. The diameter is the pixel size
        // divided by the scale: for example, 40 px at scale 2 gives 20 world units, and at scale
        // 0.5 it gives 80.
        var worldScale = Math.Max(0.005, context.Canvas.RasterToolWorldToScreenScale);
        _density = Math.Clamp(worldScale, 0.01, 32);
        _diameterWorld = Math.Max(0.001, context.ViewModel.RasterBrushSizePx / worldScale);
        _colorArgb = context.ViewModel.RasterBrushColorArgb;
        _gradientArgb = ColorGradientPaint.Normalize(context.ViewModel.RasterBrushGradientArgb);
        _opacity = context.ViewModel.RasterBrushOpacity;
        _hardness = context.ViewModel.RasterBrushHardness;
        _flow = context.ViewModel.RasterBrushFlow;
        _smoothing = context.ViewModel.RasterBrushSmoothing;
        // The tip runtime supplies the mask, spacing, angle and dynamics that `CreateLiveStroke`
        // passes on to the live stroke.
        var tipRuntime = RasterBrushTipRuntimeState.For(context.ViewModel);
        _tipMask = tipRuntime.Mask;
        _spacing = tipRuntime.Spacing;
        _angleDegrees = tipRuntime.AngleDegrees;
        _dynamics = tipRuntime.Dynamics;
        _liveStroke = CreateLiveStroke();
        _painting = true;
        _samples.Clear();
        // `_samples` was just cleared, so `AddSample` always stores this first point, and
        // `_samples[0]` below always exists.
        using (ColdStrokeTiming.Measure("Brush.Begin.FirstDab"))
            AddSample(
                context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas)),
                GetBoardBrushPressure(e, context.Canvas),
                force: true);
        _cursorWorld = _samples[0].World;
        _hasCursor = true;
        using (ColdStrokeTiming.Measure("Brush.Begin.Status"))
        {
            context.ViewModel.SetRasterStrokeInProgress(true);
            context.ViewModel.SetBoardInteractionStatus("brush-painting", "Painting raster stroke");
        }
        // Capture keeps move and up events arriving while the pointer is outside the canvas.
        context.Canvas.CaptureMouse();
        context.RequestInvalidate();
        context.Canvas.NotifyVideoForegroundInvalidated();
        e.Handled = true;
        return true;
    }

    public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        if (!context.ViewModel.BoardBrushToolEnabled) return false;
        // Runs on each move, up and render, so a sub-tool switch in the middle of a stroke drops
        // the stroke at the next event.
        CancelChangedMode(context);
        if (context.ViewModel.IsLaserMode)
            return _laser.MouseMove(context, e);
        _cursorWorld = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
        _hasCursor = true;
        if (_painting)
        {
            // A move that arrives with the left button already released ends the stroke: it adds a
            // final forced sample and then commits.
            if (e.LeftButton == MouseButtonState.Released)
            {
                AddSample(_cursorWorld, GetBoardBrushPressure(e, context.Canvas), force: true);
                CommitStroke(context);
            }
            else
            {
                // Unforced samples are smoothed and may be dropped if too close to the previous
                // one.
                AddSample(_cursorWorld, GetBoardBrushPressure(e, context.Canvas));
            }
        }
        context.RequestInvalidate();
        context.Canvas.NotifyVideoForegroundInvalidated();
        e.Handled = true;
        return true;
    }

    public override bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (!context.ViewModel.BoardBrushToolEnabled || e.ChangedButton != MouseButton.Left) return false;
        CancelChangedMode(context);
        if (context.ViewModel.IsLaserMode)
            return _laser.MouseUp(context, e);

        // A left-button up with no stroke in progress is still consumed.
        if (_painting)
        {
            _cursorWorld = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
            _hasCursor = true;
            AddSample(_cursorWorld, GetBoardBrushPressure(e, context.Canvas), force: true);
            CommitStroke(context);
        }
        e.Handled = true;
        return true;
    }

    public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        if (!context.ViewModel.BoardBrushToolEnabled) return false;
        // Resolves IME and system (Alt) wrapping so the key checks below see the real key.
        var key = NormalizeBoardBrushKey(e);
        var modifiers = Keyboard.Modifiers;

        // Escape cancels a stroke in progress. With no stroke in progress, it turns the brush tool
        // off.
        if (key == Key.Escape)
        {
            _laser.Clear();
            if (_painting) CancelStroke(context, showStatus: true);
            else
            {
                context.ViewModel.BoardBrushToolEnabled = false;
                context.ViewModel.StatusText = "Brush closed.";
            }
            return HandleBoardBrushKey(e);
        }
        // While painting, Ctrl+Z cancels the current stroke and consumes the key, so it does not
        // reach undo.
        if ((modifiers & ModifierKeys.Control) != 0 && key == Key.Z && _painting)
        {
            CancelStroke(context, showStatus: true);
            return HandleBoardBrushKey(e);
        }
        // Ctrl+S commits without marking the key handled. Because Control is down, both size
        // branches below are skipped and the method returns false, so the key stays available to
        // other handlers.
        if ((modifiers & ModifierKeys.Control) != 0 && key == Key.S && _painting)
            CommitStroke(context);

        // Size keys act only without Alt, Ctrl or Windows; Shift is allowed. Plus and `]` enlarge
        // the brush, minus and `[` shrink it.
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) == 0 &&
            key is Key.Add or Key.OemPlus or Key.OemCloseBrackets)
        {
            context.ViewModel.AdjustRasterBrushSize(larger: true);
            context.RequestInvalidate();
            context.Canvas.NotifyVideoForegroundInvalidated();
            return HandleBoardBrushKey(e);
        }
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) == 0 &&
            key is Key.Subtract or Key.OemMinus or Key.OemOpenBrackets)
        {
            context.ViewModel.AdjustRasterBrushSize(larger: false);
            context.RequestInvalidate();
            context.Canvas.NotifyVideoForegroundInvalidated();
            return HandleBoardBrushKey(e);
        }
        return false;
    }

    public override void OnRender(BoardToolContext context, DrawingContext drawingContext)
    {
        if (!context.ViewModel.BoardBrushToolEnabled) return;
        CancelChangedMode(context);
        if (context.ViewModel.IsLaserMode)
        {
            _laser.Render(context, drawingContext);
            return;
        }
        // Leaving laser mode clears any leftover trail on the next render.
        if (_laser.Count > 0) _laser.Clear();
        var worldScale = Math.Max(0.001, context.Canvas.RasterToolWorldToScreenScale);
        // While painting, the ring matches the diameter fixed for the stroke. Otherwise it follows
        // the current size setting, with a minimum of 0.0625 world units.
        var diameterWorld = _painting
            ? _diameterWorld
            : Math.Max(0.0625, context.ViewModel.RasterBrushSizePx / worldScale);
        // Bitmaps queued by earlier commits are drawn here until the view model stops returning
        // them.
        foreach (var pending in context.ViewModel.GetPendingBoardBrushVisuals(context.Board))
            drawingContext.DrawImage(pending.Item1, pending.Item2);
        if (_painting && _liveStroke is { WorldBounds.IsEmpty: false })
            _liveStroke.DrawPreview(drawingContext);
        if (_hasCursor && context.Canvas.IsMouseOver)
        {
            // A width of 1.25 / `worldScale` keeps the ring about 1.25 screen pixels wide at any
            // zoom, and its alpha is capped at 232.
            var ring = new Pen(CreateBoardBrushColor(0xFF50B7FF, 1.0, 232), 1.25 / worldScale);
            ring.Freeze();
            drawingContext.DrawEllipse(null, ring, _cursorWorld, diameterWorld * 0.5, diameterWorld * 0.5);
        }
    }

    private void AddSample(Point world, double pressure, bool force = false)
    {
        // A stamp stroke records only its first sample; all later input is ignored.
        if (_stampStroke && _samples.Count > 0) return;
        if (_samples.Count == 0)
        {
            var first = new StrokeSample(world, pressure);
            _samples.Add(first);
            _liveStroke?.AddSample(first.World, first.Pressure);
            return;
        }
        var previous = _samples[_samples.Count - 1];
        // Each step moves this fraction of the way toward the raw pointer. Smoothing 0.2 gives 1 −
        // 0.156 = 0.844, smoothing 1 gives 0.22, and the factor never drops below 0.12.
        var smoothing = Math.Clamp(1.0 - _smoothing * 0.78, 0.12, 1.0);
        var smoothedWorld = force
            ? world
            : new Point(
                previous.World.X + (world.X - previous.World.X) * smoothing,
                previous.World.Y + (world.Y - previous.World.Y) * smoothing);
        // Forced samples skip both smoothing and this filter. For example, at `_density` 2,
        // unforced samples closer than 0.175 world units to the previous one are dropped.
        if (!force && (smoothedWorld - previous.World).Length < 0.35 / _density) return;
        var sample = new StrokeSample(smoothedWorld, pressure);
        _samples.Add(sample);
        _liveStroke?.AddSample(sample.World, sample.Pressure);
    }

    private void CancelChangedMode(BoardToolContext context)
    {
        // A stroke belongs to the sub-tool it started in: Brush for freehand and Stamp for
        // stamp. If the user switches sub-tools mid-stroke, the stroke is discarded without being
        // committed.
        if (_painting && context.ViewModel.RasterPaintSubTool != (_stampStroke
            ? RasterPaintSubToolKind.Stamp
            : RasterPaintSubToolKind.Brush))
            CancelStroke(context, showStatus: false);
    }

    private static bool ContainsImagePoint(ImageItemViewModel item, Point world)
    {
        // The point is rotated back by the item's rotation around the bounds centre and then
        // tested against the unrotated bounds. `Matrix.RotateAt` takes the angle in degrees.
        var bounds = item.WorldBounds;
        var center = new Point(bounds.X + bounds.Width / 2.0, bounds.Y + bounds.Height / 2.0);
        var inverse = Matrix.Identity;
        inverse.RotateAt(-item.Rotation, center.X, center.Y);
        return bounds.Contains(inverse.Transform(world));
    }

    private void CommitStroke(BoardToolContext context)
    {
        // The finally block always resets, so a throwing or refused commit never leaves the tool
        // stuck in painting state. Exceptions are logged and their message is shown in the status
        // text.
        try
        {
            var queued = QueuePersistentStroke(context);
            context.ViewModel.StatusText = queued
                ? "Finishing Brush stroke..."
                : "Brush stroke was too large or empty.";
        }
        catch (Exception ex)
        {
            AppLog.Error("BoardBrush", "Could not commit a raster board stroke.", ex);
            context.ViewModel.StatusText = "Could not add the Brush stroke: " + ex.Message;
        }
        finally
        {
            ResetStroke(context);
            context.RequestInvalidate();
            context.Canvas.NotifyVideoForegroundInvalidated();
        }
    }

    /// <summary>
    /// Lets callers outside the tool finish a stroke; it returns false when nothing is being
    /// painted.
    /// </summary>
    internal bool CommitPendingStroke(BoardToolContext context)
    {
        if (!_painting)
            return false;
        CommitStroke(context);
        return true;
    }

    /// <summary>
    /// Replays the given points as forced samples with pressure 1, so there is no smoothing or
    /// distance filter, and in stamp mode only the first point is kept. It adds the bitmap
    /// synchronously through `AddBoardBrushBitmap` instead of queuing it. `livePreviewReady` runs
    /// while `_painting` is true, so the diagnostic preview properties return values inside it.
    /// </summary>
    internal ImageItemViewModel? CommitStrokeForDiagnostics(
        BoardToolContext context,
        IReadOnlyList<Point> worldPoints,
        double authoredScale,
        Action? livePreviewReady = null)
    {
        if (worldPoints.Count == 0)
            return null;
        _stampStroke = context.ViewModel.IsStampMode;
        // Uses the same floors and clamps as `OnMouseDown`, with `authoredScale` in place of the
        // canvas scale.
        _density = Math.Clamp(Math.Max(0.005, authoredScale), 0.01, 32);
        _diameterWorld = Math.Max(0.001, context.ViewModel.RasterBrushSizePx / Math.Max(0.005, authoredScale));
        _colorArgb = context.ViewModel.RasterBrushColorArgb;
        _gradientArgb = ColorGradientPaint.Normalize(context.ViewModel.RasterBrushGradientArgb);
        _opacity = context.ViewModel.RasterBrushOpacity;
        _hardness = context.ViewModel.RasterBrushHardness;
        _flow = context.ViewModel.RasterBrushFlow;
        _smoothing = context.ViewModel.RasterBrushSmoothing;
        var tipRuntime = RasterBrushTipRuntimeState.For(context.ViewModel);
        _tipMask = tipRuntime.Mask;
        _spacing = tipRuntime.Spacing;
        _angleDegrees = tipRuntime.AngleDegrees;
        _dynamics = tipRuntime.Dynamics;
        _liveStroke = CreateLiveStroke();
        _samples.Clear();
        foreach (var point in worldPoints)
            AddSample(point, 1, force: true);
        _painting = true;
        context.ViewModel.SetRasterStrokeInProgress(true);
        try
        {
            livePreviewReady?.Invoke();
            return CreatePersistentStroke(context);
        }
        finally
        {
            ResetStroke(context);
        }
    }

    private ImageItemViewModel? CreatePersistentStroke(BoardToolContext context)
    {
        // Returns null when there are no samples, no live stroke, no bitmap, or empty bounds.
        if (_samples.Count == 0 || _liveStroke is null) return null;
        var bitmap = _liveStroke.CreateCommitBitmap(out var worldBounds, out var authoredScale);
        if (bitmap is null || worldBounds.IsEmpty) return null;
        return context.ViewModel.AddBoardBrushBitmap(bitmap, worldBounds, authoredScale);
    }

    private bool QueuePersistentStroke(BoardToolContext context)
    {
        if (_samples.Count == 0 || _liveStroke is null) return false;
        var bitmap = _liveStroke.CreateCommitBitmap(out var worldBounds, out var authoredScale);
        if (bitmap is null || worldBounds.IsEmpty) return false;
        // The visual handoff is registered before queuing and cancelled if the view model refuses
        // the bitmap or throws, so it survives only an accepted queue. The rethrow reaches the
        // catch in `CommitStroke`.
        var handoffId = BoardBrushVisualHandoffRegistry.Register(bitmap, worldBounds);
        try
        {
            if (context.ViewModel.QueueBoardBrushBitmap(bitmap, worldBounds, authoredScale))
                return true;
        }
        catch
        {
            BoardBrushVisualHandoffRegistry.Cancel(handoffId);
            throw;
        }
        BoardBrushVisualHandoffRegistry.Cancel(handoffId);
        return false;
    }

    /// <summary>
    /// True only mid-stroke, when the live stroke has paint and draws with an asset tip.
    /// </summary>
    internal bool LivePreviewUsesAssetTipForDiagnostics =>
        _painting && _liveStroke is { HasPaint: true, UsesAssetTip: true };

    internal BitmapSource? LivePreviewBitmapForDiagnostics =>
        _painting ? _liveStroke?.CreatePreviewBitmap() : null;

    private BoardBrushLiveStroke CreateLiveStroke()
    {
        return new BoardBrushLiveStroke(_density, _diameterWorld, _colorArgb, _gradientArgb, _opacity,
            _hardness, _flow, _tipMask, _spacing, _angleDegrees, _dynamics);
    }

    private void CancelStroke(BoardToolContext context, bool showStatus)
    {
        // Does nothing when no stroke is active, so callers may invoke it unconditionally.
        if (!_painting) return;
        ResetStroke(context);
        if (showStatus) context.ViewModel.StatusText = "Brush stroke cancelled.";
        context.RequestInvalidate();
        context.Canvas.NotifyVideoForegroundInvalidated();
    }

    internal bool CancelPendingStroke(BoardToolContext context)
    {
        if (!_painting)
            return false;
        CancelStroke(context, showStatus: false);
        return true;
    }

    /// <summary>
    /// The in-progress flag is cleared before pending commits are resumed, and capture is released
    /// only if the canvas still holds it.
    /// </summary>
    private void ResetStroke(BoardToolContext context)
    {
        _painting = false;
        _samples.Clear();
        _liveStroke = null;
        _gradientArgb = null;
        context.ViewModel.SetRasterStrokeInProgress(false);
        context.ViewModel.ResumePendingBoardBrushCommits();
        context.RefreshInteractionStatus();
        if (context.Canvas.IsMouseCaptured) context.Canvas.ReleaseMouseCapture();
        context.Canvas.NotifyLocalToolCursorOverlayInvalidated();
    }

    private static Brush CreateBoardBrushColor(uint argb, double opacity, byte maximumAlpha)
    {
        // Alpha is the source alpha scaled by opacity (0..1) and `maximumAlpha`, then rounded. For
        // example, 0xFF at opacity 1 with a cap of 232 gives 232; at opacity 0.5 it gives 116.
        var alpha = (byte)Math.Clamp(
            Math.Round((argb >> 24 & 0xFF) / 255.0 * Math.Clamp(opacity, 0, 1) * maximumAlpha),
            0,
            maximumAlpha);
        // The byte casts keep the low 8 bits of each shifted value, extracting the R, G and B
        // channels.
        var brush = new SolidColorBrush(Color.FromArgb(alpha, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }

    private static double GetBoardBrushPressure(MouseEventArgs e, IInputElement relativeTo)
    {
        try
        {
            // Uses the most recent stylus point of the event. A null `StylusDevice` (plain mouse)
            // or an empty list falls through to full pressure.
            var points = e.StylusDevice?.GetStylusPoints(relativeTo);
            if (points is { Count: > 0 })
            {
                var point = points[points.Count - 1];
                return Math.Clamp(point.PressureFactor, 0.01f, 1.0f);
            }
        }
        catch
        {
            // Mouse fallback.
        }
        return 1;
    }

    private static Key NormalizeBoardBrushKey(KeyEventArgs e)
    {
        var key = e.Key;
        // `ImeProcessed` and `System` wrap the actual key; the wrapped key is read from
        // `ImeProcessedKey` or `SystemKey`.
        if (key == Key.ImeProcessed)
            key = e.ImeProcessedKey;
        else if (key == Key.System)
            key = e.SystemKey;
        return key;
    }

    /// <summary>
    /// Marks the key consumed and returns true, so key branches can end with a single return.
    /// </summary>
    private static bool HandleBoardBrushKey(KeyEventArgs e)
    {
        e.Handled = true;
        return true;
    }
}
