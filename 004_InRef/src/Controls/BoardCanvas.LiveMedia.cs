using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Tools.Raster;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Live video and the local tool cursor above media. Playing video is drawn by native hosts
/// stacked over the canvas, so whatever of the board must stay visible in front of a live video
/// (items above it, the active world tool, the tool cursor) is repainted by the foreground host
/// through RenderLiveVideoForeground, clipped to the live videos' screen shapes. The hosts learn
/// of changes through the VideoForeground events; the presence overlay learns of cursor changes
/// through LocalToolCursorOverlayInvalidated.
/// </summary>
public sealed partial class BoardCanvas
{
    private readonly record struct ViewportCursorState(
        Point? ScreenPoint,
        System.Windows.Input.Cursor? OverrideCursor,
        TransformMode TransformMode,
        InRef.Tools.Arrow.ArrowTransformMode ArmedArrowMode,
        bool ActiveToolCursor);

    private ViewportCursorState? _lastViewportCursorState;

    /// <summary>Raised when live-video foreground content may have changed.</summary>
    internal event EventHandler? VideoForegroundInvalidated;

    /// <summary>Raised when only the position or shape of foreground content changed.</summary>
    internal event EventHandler? VideoForegroundGeometryInvalidated;

    /// <summary>Raised when the cursor drawn above media must be redrawn.</summary>
    internal event EventHandler? LocalToolCursorOverlayInvalidated;

    /// <summary>True once the last snip used a captured live video frame for a playing video.</summary>
    internal bool LastSnipUsedLiveVideoFrameForDiagnostics { get; private set; }

    /// <summary>How many times the last foreground pass drew the active world tool (0 or 1).</summary>
    internal int LastLiveVideoWorldToolOverlayPassCountForDiagnostics { get; private set; }

    /// <summary>
    /// Media hosts hold back admitting or dropping players while the view is being panned or
    /// zoomed.
    /// </summary>
    internal bool IsNavigationInteractionActiveForMedia => IsNavigationInteractionActive();

    internal void NotifyVideoForegroundInvalidated() =>
        VideoForegroundInvalidated?.Invoke(this, EventArgs.Empty);

    internal void NotifyVideoForegroundGeometryInvalidated() =>
        VideoForegroundGeometryInvalidated?.Invoke(this, EventArgs.Empty);

    internal void NotifyLocalToolCursorOverlayInvalidated() =>
        LocalToolCursorOverlayInvalidated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Board content changed in a way live video may cover: redraw the board and the foreground.
    /// </summary>
    private void InvalidateBoardAndVideoForeground()
    {
        RequestInvalidate();
        NotifyVideoForegroundInvalidated();
    }

    /// <summary>
    /// Video items of the board. For the board this canvas observes, the observed set (kept in
    /// step with each item's kind) is used; any other board is scanned.
    /// </summary>
    internal IEnumerable<ImageItemViewModel> GetBoardVideoItems(BoardViewModel board)
    {
        if (ReferenceEquals(board, _hookedBoard))
            return _observedVideoItems;
        return board.Items.Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Video);
    }

    /// <summary>
    /// Videos of the current board that are playing and shown, in Z order: inline players, and the
    /// item shown in the video overlay while the overlay is visible and not suspended. Hidden and
    /// fully transparent videos take no foreground.
    /// </summary>
    internal IReadOnlyList<ImageItemViewModel> GetLiveVideoForegroundItems(MainViewModel vm)
    {
        var board = vm.Board;
        IEnumerable<ImageItemViewModel> playing = ReferenceEquals(board, _hookedBoard)
            ? _observedInlinePlayingVideoItems
            : board.Items.Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Video && item.IsInlineVideoPlaying);
        var live = new List<ImageItemViewModel>();
        foreach (var item in playing)
        {
            if (IsShownLiveVideo(board, item))
                live.Add(item);
        }

        if (vm.VideoOverlayState is { Item: { } overlayItem, IsVisible: true, IsSuspended: false }
            && overlayItem.Kind == ImageItemViewModel.BoardObjectKind.Video
            && !live.Contains(overlayItem)
            && GetBoardVideoItems(board).Contains(overlayItem)
            && IsShownLiveVideo(board, overlayItem))
        {
            live.Add(overlayItem);
        }

        if (live.Count > 1)
            live.Sort(static (left, right) => left.Z.CompareTo(right.Z));
        return live;
    }

    private static bool IsShownLiveVideo(BoardViewModel board, ImageItemViewModel item) =>
        item.Opacity > SmoothZoomSnapLogScale && board.IsOutlinerEffectivelyVisible(item);

    /// <summary>
    /// True when the screen point lies on the video's rotated shape, not just inside its bounding
    /// box.
    /// </summary>
    internal bool IsScreenPointInsideLiveVideoForeground(MainViewModel vm, ImageItemViewModel item, Point screenPoint)
    {
        if (!ReferenceEquals(vm, ViewModel) && !vm.Board.Items.Contains(item))
            return false;
        var world = ScreenToWorld(screenPoint);
        return item.WorldBounds.Contains(item.WorldToContentPoint(world));
    }

    /// <summary>
    /// Draws, in screen coordinates and clipped to the live videos, the board items stacked above
    /// each video, then the active world tool (pen stroke, eraser, brush) once however many videos
    /// overlap, then the retained cursor visuals.
    /// </summary>
    internal void RenderLiveVideoForeground(DrawingContext drawingContext)
    {
        LastLiveVideoWorldToolOverlayPassCountForDiagnostics = 0;
        var vm = ViewModel;
        if (vm is null)
            return;

        var live = GetLiveVideoForegroundItems(vm);
        if (live.Count == 0)
        {
            _liveVideoForegroundClipCache.Clear();
            return;
        }

        var clips = new Dictionary<ImageItemViewModel, Geometry>(live.Count);
        var liveIds = new HashSet<Guid>();
        Rect liveWorld = Rect.Empty;
        foreach (var item in live)
        {
            clips[item] = GetLiveVideoForegroundClip(vm, item);
            liveIds.Add(item.Id);
            liveWorld.Union(item.RotatedWorldAabb);
        }

        // Cached clips of videos that stopped are dropped.
        foreach (var staleId in _liveVideoForegroundClipCache.Keys.Where(id => !liveIds.Contains(id)).ToList())
            _liveVideoForegroundClipCache.Remove(staleId);

        var allClip = Union(clips.Values);
        drawingContext.PushClip(allClip);

        var worldTransform = new MatrixTransform(_worldToScreen);
        worldTransform.Freeze();
        var view = new ViewportState(GetVisibleWorldRect(), WorldScale);
        double lowestZ = live[0].Z;
        if (!liveWorld.IsEmpty && IsFiniteUsableRect(liveWorld))
        {
            var childrenByParent = GetSceneChildrenByParent(vm.Board);
            var frameBounds = new Dictionary<Guid, Rect>();
            foreach (var item in QuerySceneItems(vm.Board, liveWorld, true))
            {
                if (item.Z <= lowestZ || liveIds.Contains(item.Id) || !vm.Board.IsOutlinerEffectivelyVisible(item))
                    continue;
                // An item is repainted only over the videos it stands in front of.
                var below = live.Where(video => video.Z < item.Z).Select(video => clips[video]).ToList();
                bool partial = below.Count < live.Count;
                if (partial)
                    drawingContext.PushClip(Union(below));
                drawingContext.PushTransform(worldTransform);
                DrawItem(drawingContext, vm, item, view, childrenByParent, frameBounds);
                drawingContext.Pop();
                if (partial)
                    drawingContext.Pop();
            }
        }

        if (!_suppressTransientOverlayRendering)
        {
            drawingContext.PushTransform(worldTransform);
            DrawPenOverlay(drawingContext, vm, view);
            DrawEraserOverlay(drawingContext, vm, view);
            if (_toolManager.ActiveTool is BoardBrushTool or RasterPaintTool
                && CreateSyncedBoardToolContext() is { } toolContext)
                _toolManager.OnRender(toolContext, drawingContext);
            drawingContext.Pop();
            LastLiveVideoWorldToolOverlayPassCountForDiagnostics = 1;

            if (_penCursorVisualVisible && _penCursorVisual.Drawing is { } penCursor)
                drawingContext.DrawDrawing(penCursor);
            if (_activeToolCursorVisualVisible && _activeToolCursorVisual.Drawing is { } toolCursor)
                drawingContext.DrawDrawing(toolCursor);
        }

        drawingContext.Pop();
    }

    /// <summary>
    /// The video's screen shape: its bounds on screen, turned by its rotation, with the card's
    /// rounded corners when image frames are shown. Reused while none of those change.
    /// </summary>
    private Geometry GetLiveVideoForegroundClip(MainViewModel vm, ImageItemViewModel item)
    {
        var screenBounds = WorldRectToScreenRect(item.WorldBounds);
        bool rounded = vm.ImageFramesEnabled;
        if (_liveVideoForegroundClipCache.TryGetValue(item.Id, out var cached)
            && cached.ScreenBounds == screenBounds
            && cached.Rotation == item.Rotation
            && cached.RoundedCorners == rounded)
        {
            return cached.Clip;
        }

        double radius = rounded ? ImageCornerRadiusScreenPx : 0;
        var clip = new RectangleGeometry(screenBounds, radius, radius);
        if (Math.Abs(item.Rotation) > 0.0001)
        {
            clip.Transform = new RotateTransform(
                item.Rotation,
                screenBounds.X + screenBounds.Width * 0.5,
                screenBounds.Y + screenBounds.Height * 0.5);
        }

        clip.Freeze();
        _liveVideoForegroundClipCache[item.Id] = new LiveVideoForegroundClipCacheEntry(screenBounds, item.Rotation, rounded, clip);
        return clip;
    }

    private static Geometry Union(IEnumerable<Geometry> geometries)
    {
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var geometry in geometries)
            group.Children.Add(geometry);
        group.Freeze();
        return group;
    }

    /// <summary>The inline video host whose players a snip captures frames from.</summary>
    internal void RegisterInlineVideoCaptureHost(BoardInlineVideoHost? host)
    {
        if (_inlineVideoCaptureHost is not null && !ReferenceEquals(_inlineVideoCaptureHost, host))
            _inlineVideoCaptureHost.SetSnipGestureVisualFreeze(false);
        _inlineVideoCaptureHost = host;
    }

    /// <summary>Holds the inline players' pictures still while a snip rectangle is dragged.</summary>
    private void SetLiveVideoSnipGestureActive(bool active) =>
        _inlineVideoCaptureHost?.SetSnipGestureVisualFreeze(active);

    /// <summary>
    /// Grabs the current frame of every inline player, so the snip draws playing videos as they
    /// look now rather than as their thumbnails.
    /// </summary>
    private void PrepareLiveVideoFrameForSnip()
    {
        _snipLiveVideoFrames.Clear();
        LastSnipUsedLiveVideoFrameForDiagnostics = false;
        if (_inlineVideoCaptureHost is null)
            return;
        foreach (var (itemId, frame) in _inlineVideoCaptureHost.CaptureCurrentFramesForSnip())
            _snipLiveVideoFrames[itemId] = frame;
    }

    private bool TryGetLiveVideoFrameForSnip(ImageItemViewModel item, out BitmapSource? frame)
    {
        if (_snipLiveVideoFrames.TryGetValue(item.Id, out var captured))
        {
            frame = captured;
            LastSnipUsedLiveVideoFrameForDiagnostics = true;
            return true;
        }

        frame = null;
        return false;
    }

    private void ClearLiveVideoFrameForSnip() => _snipLiveVideoFrames.Clear();

    /// <summary>
    /// Follows the view model's video overlay so that showing, hiding or suspending the overlay
    /// re-evaluates the cursor drawn above media.
    /// </summary>
    private void HookLocalToolCursorOcclusionState(VideoOverlayState? state)
    {
        if (ReferenceEquals(_localToolCursorVideoOverlayState, state))
            return;
        if (_localToolCursorVideoOverlayState is not null)
            _localToolCursorVideoOverlayState.PropertyChanged -= OnLocalToolCursorOcclusionStateChanged;
        _localToolCursorVideoOverlayState = state;
        if (state is not null)
            state.PropertyChanged += OnLocalToolCursorOcclusionStateChanged;
    }

    private void OnLocalToolCursorOcclusionStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(VideoOverlayState.Item) or nameof(VideoOverlayState.IsVisible)
            or nameof(VideoOverlayState.IsSuspended) or nameof(VideoOverlayState.Bounds) or nameof(VideoOverlayState.Rotation))
        {
            RefreshLocalToolCursorForMediaOcclusionChange();
        }
    }

    /// <summary>Item properties that can put media under, or take it from under, the pointer.</summary>
    private static bool IsMediaCursorOcclusionProperty(string? propertyName) => propertyName is
        nameof(ImageItemViewModel.IsInlineVideoPlaying) or nameof(ImageItemViewModel.Kind)
        or nameof(ImageItemViewModel.X) or nameof(ImageItemViewModel.Y)
        or nameof(ImageItemViewModel.InteractionPosition) or nameof(ImageItemViewModel.Z)
        or nameof(ImageItemViewModel.Scale) or nameof(ImageItemViewModel.Rotation)
        or nameof(ImageItemViewModel.PixelWidth) or nameof(ImageItemViewModel.PixelHeight)
        or nameof(ImageItemViewModel.Opacity) or nameof(ImageItemViewModel.OutlinerVisible);

    /// <summary>
    /// Media appeared, moved or went away under a pointer that did not move: the cursor is worked
    /// out again and both layers above the board are told to redraw.
    /// </summary>
    private void RefreshLocalToolCursorForMediaOcclusionChange()
    {
        if (_hasMousePos)
            RefreshViewportCursor(_lastMouseScreen, force: true);
        NotifyLocalToolCursorOverlayInvalidated();
        NotifyVideoForegroundInvalidated();
    }
}
