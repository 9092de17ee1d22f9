using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Tools.Raster;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// The board's side of live video: which board videos exist and which are live (playing inline or
/// in the interactive overlay, visible and not transparent), the foreground pass that redraws what
/// lies above a live video, and the frames the video hosts hand over for a Snip capture.
/// </summary>
public sealed partial class BoardCanvas
{
    private IReadOnlyDictionary<Guid, BitmapSource>? _liveVideoSnipFrames;
    private bool _lastSnipUsedLiveVideoFrame;
    private int _lastLiveVideoWorldToolOverlayPassCount;

    /// <summary>Raised when what the video foreground shows may have changed.</summary>
    internal event EventHandler? VideoForegroundInvalidated;

    /// <summary>Raised when only the placement of foreground content changed.</summary>
    internal event EventHandler? VideoForegroundGeometryInvalidated;

    internal bool IsNavigationInteractionActiveForMedia => IsNavigationInteractionActive();

    internal int LastLiveVideoWorldToolOverlayPassCountForDiagnostics => _lastLiveVideoWorldToolOverlayPassCount;

    internal bool LastSnipUsedLiveVideoFrameForDiagnostics => _lastSnipUsedLiveVideoFrame;

    internal void NotifyVideoForegroundInvalidated() => VideoForegroundInvalidated?.Invoke(this, EventArgs.Empty);

    internal void NotifyVideoForegroundGeometryInvalidated() =>
        VideoForegroundGeometryInvalidated?.Invoke(this, EventArgs.Empty);

    private void InvalidateBoardAndVideoForeground()
    {
        RequestInvalidate();
        NotifyVideoForegroundInvalidated();
    }

    internal IEnumerable<ImageItemViewModel> GetBoardVideoItems(BoardViewModel? board) =>
        board?.Items.Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Video)
        ?? Enumerable.Empty<ImageItemViewModel>();

    /// <summary>
    /// Board videos that show a moving picture now: playing inline, or the overlay's active video
    /// while it is shown and not suspended. Hidden and fully transparent videos don't count.
    /// </summary>
    internal IEnumerable<ImageItemViewModel> GetLiveVideoForegroundItems(MainViewModel? vm)
    {
        if (vm?.Board is not { } board)
            return Enumerable.Empty<ImageItemViewModel>();
        return GetBoardVideoItems(board).Where(item =>
            (item.IsInlineVideoPlaying ||
             (vm.VideoPlayback.IsActiveItem(item) && vm.VideoOverlayState.IsVisible && !vm.VideoOverlayState.IsSuspended)) &&
            item.Opacity > 0 &&
            board.IsOutlinerEffectivelyVisible(item));
    }

    /// <summary>True when a board-local point lies inside the video's rotated card, not just its bounds.</summary>
    internal bool IsScreenPointInsideLiveVideoForeground(MainViewModel vm, ImageItemViewModel item, Point screen)
    {
        if (vm is null || item is null)
            return false;
        return item.WorldBounds.Contains(ToItemUnrotatedWorld(item, ScreenToWorld(screen)));
    }

    /// <summary>
    /// Redraws, clipped to each live video's card, the board items above that video, then the
    /// active world tool (Pen gesture, Eraser or brush) once over the videos the pointer is on.
    /// </summary>
    internal void RenderLiveVideoForeground(DrawingContext drawingContext)
    {
        _lastLiveVideoWorldToolOverlayPassCount = 0;
        var vm = ViewModel;
        if (vm?.Board is not { } board)
            return;
        var liveVideos = GetLiveVideoForegroundItems(vm).ToList();
        if (liveVideos.Count == 0)
            return;

        drawingContext.PushTransform(new MatrixTransform(_worldToScreen));
        var view = new ViewportState(GetVisibleWorldRect(), WorldScale);
        var childrenByParent = GetSceneChildrenByParent(board);
        var frameBoundsCache = new Dictionary<Guid, Rect>();
        foreach (var video in liveVideos)
        {
            var videoAabb = video.RotatedWorldAabb;
            var above = board.Items
                .Where(item => item.Z > video.Z && !ReferenceEquals(item, video) &&
                               IsCanvasItem(board, item) && item.RotatedWorldAabb.IntersectsWith(videoAabb))
                .OrderBy(item => item.Z)
                .ToList();
            if (above.Count == 0)
                continue;
            drawingContext.PushClip(CreateVideoCardGeometry(video));
            foreach (var item in above)
                DrawItem(drawingContext, vm, item, view, childrenByParent, frameBoundsCache);
            drawingContext.Pop();
        }

        // World tools are drawn over live video here and nowhere else (see
        // HasLocalToolCursorOverlayContent); overlapping videos share one pass.
        var penGesture = vm.PenToolEnabled && (IsPenDrawing || IsPenPolylineActive);
        var brush = _toolManager.ActiveTool is BoardBrushTool;
        if (_hasMousePos && (penGesture || vm.EraserToolEnabled || brush) &&
            liveVideos.Any(video => IsScreenPointInsideLiveVideoForeground(vm, video, _lastMouseScreen)))
        {
            var clip = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var video in liveVideos)
                clip.Children.Add(CreateVideoCardGeometry(video));
            drawingContext.PushClip(clip);
            if (penGesture)
                DrawPenOverlay(drawingContext, vm, view);
            if (vm.EraserToolEnabled)
                DrawEraserOverlay(drawingContext, vm, view);
            if (brush && CreateSyncedBoardToolContext() is { } toolContext)
                _toolManager.OnRender(toolContext, drawingContext);
            drawingContext.Pop();
            _lastLiveVideoWorldToolOverlayPassCount = 1;
        }
        drawingContext.Pop();
    }

    internal void RegisterInlineVideoCaptureHost(BoardInlineVideoHost? host) => _inlineVideoCaptureHost = host;

    internal void RegisterLiveVideoCaptureHost(BoardVideoOverlayHost? host) => _liveVideoCaptureHost = host;

    /// <summary>Holds inline players on their current frame while a Snip drag is in progress.</summary>
    private void SetLiveVideoSnipGestureActive(bool active) => _inlineVideoCaptureHost?.SetSnipGestureVisualFreeze(active);

    /// <summary>Collects the current frame of every live video so the Snip surface shows real frames.</summary>
    private void PrepareLiveVideoFrameForSnip()
    {
        _lastSnipUsedLiveVideoFrame = false;
        var frames = _inlineVideoCaptureHost?.CaptureCurrentFramesForSnip() is { } inline
            ? new Dictionary<Guid, BitmapSource>(inline)
            : new Dictionary<Guid, BitmapSource>();
        if (_liveVideoCaptureHost?.TryCaptureLiveFrameForSnip(out var itemId, out var frame) == true && frame != null)
            frames[itemId] = frame;
        _liveVideoSnipFrames = frames;
    }

    private bool TryGetLiveVideoFrameForSnip(ImageItemViewModel item, out BitmapSource? frame)
    {
        frame = null;
        if (_liveVideoSnipFrames is null || item is null || !_liveVideoSnipFrames.TryGetValue(item.Id, out frame))
            return false;
        _lastSnipUsedLiveVideoFrame = true;
        return true;
    }

    private void ClearLiveVideoFrameForSnip() => _liveVideoSnipFrames = null;

    private static Point ToItemUnrotatedWorld(ImageItemViewModel item, Point world)
    {
        if (item.Rotation == 0)
            return world;
        var bounds = item.WorldBounds;
        var center = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        var inverse = new RotateTransform(-item.Rotation, center.X, center.Y);
        return inverse.Transform(world);
    }

    private static Geometry CreateVideoCardGeometry(ImageItemViewModel video)
    {
        var bounds = video.WorldBounds;
        var geometry = new RectangleGeometry(bounds);
        if (video.Rotation != 0)
            geometry.Transform = new RotateTransform(
                video.Rotation, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        return geometry;
    }
}
