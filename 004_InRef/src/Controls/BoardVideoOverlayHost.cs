/*
 * Hosts one live player for the board's active video item and keeps it matched to the board on
 * screen. Rehook attaches to the view model, its playback coordinator and the board canvas once
 * the control is loaded. Their change events, the canvas viewport event and a background timer all
 * funnel into Sync. Sync builds or replaces the player through EnsurePlayer, computes the card's
 * screen rectangle and visible fraction, and suspends or resumes through the coordinator. It then
 * positions the frame, applies tool pass-through and Snip pausing, writes the overlay state and
 * reports position and play state back. Direct media runs in a MediaElement whose events keep
 * local flags. Online players run in WebView2 and are driven and polled with page scripts.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// The interactive player of the board's active video (<see cref="VideoPlaybackCoordinator.ActiveItem"/>):
/// a MediaElement for direct media, a WebView2 composition surface for online players. The player
/// is laid out at the card's world size and transformed onto the card, so zooming never resizes
/// the browser or rebuilds the player. It keeps the overlay state current, suspends playback when
/// the card is too small or off screen, carries out transport requests, lets board tools draw
/// through it, and pauses for Snip. While no video is active it stays Hidden and keeps its layout
/// slot.
/// </summary>
public sealed class BoardVideoOverlayHost : FrameworkElement
{
    /// <summary>
    /// A change to either property reruns Rehook, which attaches only while the control is loaded.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(BoardVideoOverlayHost),
            new PropertyMetadata(null, (d, _) => ((BoardVideoOverlayHost)d).Rehook()));

    public static readonly DependencyProperty BoardCanvasProperty =
        DependencyProperty.Register(nameof(BoardCanvas), typeof(BoardCanvas), typeof(BoardVideoOverlayHost),
            new PropertyMetadata(null, (d, _) => ((BoardVideoOverlayHost)d).Rehook()));

    /// <summary>Reads the page's player and its video element; markers match the JSON the checks expect.</summary>
    private const string InspectPlayerScript =
        "(function(){var p=document.getElementById('movie_player');var v=document.querySelector('video');" +
        "var e=document.querySelector('.ytp-error-content-wrap-reason');" +
        "var s=p&&p.getPlayerState?p.getPlayerState():(v?(v.ended?0:(v.paused?2:1)):-1);" +
        "return JSON.stringify({player:!!p,ready:String(!!(v&&v.readyState>=1)),error:e?e.innerText:''," +
        "state:s,muted:v?v.muted:false,loop:v?v.loop:false,position:v?v.currentTime:0," +
        "duration:v&&isFinite(v.duration)?v.duration:0});})()";

    /// <summary>
    /// Reports the page's viewport size and device pixel ratio; only the diagnostics inspection
    /// runs it.
    /// </summary>
    private const string InspectViewportScript =
        "JSON.stringify({width:window.innerWidth,height:window.innerHeight,dpr:window.devicePixelRatio})";

    /// <summary>
    /// The single visual child; it holds _frame at absolute Canvas coordinates so PlaceFrame can
    /// put the card anywhere in the host.
    /// </summary>
    private readonly Canvas _surface = new();
    /// <summary>
    /// The black background shows while a player loads, and ClipToBounds keeps the player's content
    /// inside the frame.
    /// </summary>
    private readonly Border _frame = new() { Background = Brushes.Black, ClipToBounds = true };
    /// <summary>
    /// Polls while an item is active; Sync starts it and stops it once no active item remains.
    /// </summary>
    private readonly DispatcherTimer _syncTimer;
    private MainViewModel? _hookedViewModel;
    private VideoPlaybackCoordinator? _hookedPlayback;
    private BoardCanvas? _hookedCanvas;
    /// <summary>
    /// _hookedItem is the item whose property changes are observed; _playerItem is the item the
    /// current player was built for, and DisposePlayer clears it.
    /// </summary>
    private ImageItemViewModel? _hookedItem;
    private ImageItemViewModel? _playerItem;
    private MediaElement? _media;
    private WebView2CompositionControl? _web;
    /// <summary>
    /// The source the current player was built from; a new source rebuilds a direct player but not
    /// a web player.
    /// </summary>
    private string _playerUrl = string.Empty;
    private bool _mediaOpened;
    private bool _directPlaying;
    /// <summary>
    /// The web state is mirrored locally because the page can only be queried asynchronously;
    /// RefreshWebTransportAsync corrects the mirror from the page.
    /// </summary>
    private bool _webReady;
    private bool _webPlaying;
    private double _webPosition;
    private double _webDuration;
    /// <summary>
    /// Saved play states: _resumeAfterSuspend for coordinator suspension and _resumeAfterSnip for
    /// the Snip hold, which _pausedForSnip marks.
    /// </summary>
    private bool _resumeAfterSuspend;
    private bool _pausedForSnip;
    private bool _resumeAfterSnip;
    /// <summary>
    /// True while the pen, eraser, brush or Snip tool is on; the host then turns off hit testing.
    /// </summary>
    private bool _boardToolPassThrough;
    /// <summary>
    /// Set by a press on the direct player and cleared when the board takes the drag or the button
    /// is released.
    /// </summary>
    private bool _dragArmed;
    private Rect _positionedFrameBounds = Rect.Empty;
    /// <summary>
    /// Counts timer ticks for the four-tick web poll; the counters below feed diagnostics only.
    /// </summary>
    private int _syncTicks;
    private int _viewportSyncCount;
    private int _itemGeometrySyncCount;
    private int _dragPromotionCount;
    private int _liveFrameCaptureCount;
    private int _webViewSizeChangedCount;

    public BoardVideoOverlayHost()
    {
        // Starts hidden; Sync shows the host only once an active item exists.
        Visibility = Visibility.Hidden;
        _surface.Children.Add(_frame);
        // Registering the surface as both the visual and the logical child lets it render and take
        // input; VisualChildrenCount and GetVisualChild expose it.
        AddVisualChild(_surface);
        AddLogicalChild(_surface);
        _frame.MouseLeftButtonDown += OnFrameMouseLeftButtonDown;
        _frame.MouseMove += OnFrameMouseMove;
        _frame.MouseLeftButtonUp += OnFrameMouseLeftButtonUp;
        // Background priority keeps polling behind input and rendering; every Sync replaces this
        // 90 ms interval with the coordinator's OverlaySyncIntervalMs.
        _syncTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(90) };
        _syncTimer.Tick += (_, _) => Sync(SyncCause.Timer);
        // Rehook on load and Teardown on unload let the host be unloaded and loaded again, hooking
        // back up each time.
        Loaded += (_, _) => Rehook();
        Unloaded += (_, _) => Teardown();
    }

    /// <summary>
    /// Records why Sync ran: Viewport and ItemGeometry runs are counted for diagnostics, and only
    /// Timer runs poll the web page.
    /// </summary>
    private enum SyncCause
    {
        Timer,
        Viewport,
        ItemGeometry,
        State
    }

    public MainViewModel? ViewModel
    {
        get => (MainViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public BoardCanvas? BoardCanvas
    {
        get => (BoardCanvas?)GetValue(BoardCanvasProperty);
        set => SetValue(BoardCanvasProperty, value);
    }

    /// <summary>
    /// Read-only diagnostic views of the private player state.
    /// </summary>
    internal bool IsDirectMediaReadyForDiagnostics => _media != null && _mediaOpened;
    internal bool IsDirectMediaPlayingForDiagnostics => _media != null && _mediaOpened && _directPlaying;
    internal double DirectMediaPositionSecondsForDiagnostics => _media?.Position.TotalSeconds ?? 0;
    internal bool IsDirectMediaMutedForDiagnostics => _media?.IsMuted ?? false;
    internal object? PlayerInstanceForDiagnostics => (object?)_media ?? _web;
    internal Rect PositionedFrameBoundsForDiagnostics => _positionedFrameBounds;
    internal int ViewportPlacementSyncCountForDiagnostics => _viewportSyncCount;
    internal int ItemGeometryPlacementSyncCountForDiagnostics => _itemGeometrySyncCount;
    internal int LiveVideoDragPromotionCountForDiagnostics => _dragPromotionCount;
    internal int LiveFrameCaptureCountForDiagnostics => _liveFrameCaptureCount;
    internal bool BoardToolInputPassThroughForDiagnostics => _boardToolPassThrough;
    internal bool IsWebPlayerReadyForDiagnostics => _web != null && _webReady;
    internal bool UsesCompositionWebViewForDiagnostics => _web != null;
    internal Size WebViewActualSizeForDiagnostics => _web is null ? Size.Empty : new Size(_web.ActualWidth, _web.ActualHeight);
    internal Size WebViewLogicalSizeForDiagnostics => _web is null ? Size.Empty : new Size(_web.Width, _web.Height);
    internal int WebViewSizeChangedCountForDiagnostics => _webViewSizeChangedCount;

    /// <summary>
    /// Both return empty text until the web player has navigated successfully, because
    /// RunWebScriptAsync refuses to run before that.
    /// </summary>
    internal Task<string> InspectWebPlayerForDiagnosticsAsync() => RunWebScriptAsync(InspectPlayerScript);

    internal Task<string> InspectWebViewportForDiagnosticsAsync() => RunWebScriptAsync(InspectViewportScript);

    internal async Task StartWebPlayerForDiagnosticsAsync()
    {
        await RunWebScriptAsync(WebCommand("p.playVideo()", "v.play()"));
        // The flag is set at once rather than waiting for the next page poll to see playback.
        _webPlaying = true;
    }

    /// <summary>Moves the active video through the board's ordinary live-media selection drag.</summary>
    internal bool MoveActiveVideoByForDiagnostics(Vector delta)
    {
        var item = _playerItem;
        var canvas = _hookedCanvas;
        if (item is null || canvas is null || !canvas.TryGetVideoOverlayPlacement(item, out var placement, out _))
            return false;
        // The drag starts at the centre of the card in canvas coordinates. Example: a placement of
        // (100,50,200,100) with a delta of (30,0) presses at (200,100) and releases at (230,100).
        var start = new Point(placement.X + placement.Width / 2, placement.Y + placement.Height / 2);
        var end = start + delta;
        if (!canvas.TryArmLiveVideoSelectionDrag(item, start))
            return false;
        // Arm, promote and complete follow the order of a real mouse drag; a failed promote
        // cancels the armed drag so the board is not left holding it.
        if (!canvas.TryPromoteLiveVideoSelectionDrag(item, end))
        {
            canvas.CancelLiveVideoSelectionDrag(item);
            return false;
        }
        _dragPromotionCount++;
        canvas.CompleteLiveVideoSelectionDrag(item, end);
        return true;
    }

    /// <summary>The player's current picture for a Snip capture of the board.</summary>
    internal bool TryCaptureLiveFrameForSnip(out Guid itemId, out BitmapSource? frame)
    {
        // Both outputs are cleared first, so every false return leaves an empty id and no frame.
        itemId = Guid.Empty;
        frame = null;
        FrameworkElement? player = (FrameworkElement?)_media ?? _web;
        // There is no picture to capture when the player is under one pixel, when direct media has
        // not opened, or when the web page has not navigated.
        if (_playerItem is null || player is null || player.ActualWidth < 1 || player.ActualHeight < 1 ||
            (_media != null ? !_mediaOpened : !_webReady))
            return false;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(player);
            // The bitmap is sized in device pixels. Example: a 320x180 player at a 1.5 DPI scale
            // becomes 480x270. Ceiling and Max(1, ...) keep fractional and tiny sizes renderable.
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(player.ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(player.ActualHeight * dpi.DpiScaleY)),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(player);
            // A frozen bitmap is immutable and can be handed across threads to the Snip capture.
            bitmap.Freeze();
            itemId = _playerItem.Id;
            frame = bitmap;
            _liveFrameCaptureCount++;
            return true;
        }
        catch (Exception exception)
        {
            AppLog.Warn("VideoOverlay", "Could not capture the live video frame.", exception);
            return false;
        }
    }

    protected override int VisualChildrenCount => 1;

    /// <summary>
    /// The surface is the only visual child, so 0 is the only valid index.
    /// </summary>
    protected override Visual GetVisualChild(int index) => index == 0
        ? _surface
        : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>
    /// Measure must not return infinity, so an unbounded dimension reports 0; the frame's size
    /// never affects the host's desired size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _surface.Measure(availableSize);
        return new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The surface fills the host, so the Canvas coordinates of _frame are host coordinates.
        _surface.Arrange(new Rect(finalSize));
        return finalSize;
    }

    private void Rehook()
    {
        // While unloaded, both targets resolve to null, so Rehook detaches everything.
        var viewModel = IsLoaded ? ViewModel : null;
        var canvas = IsLoaded ? BoardCanvas : null;
        // Handlers are swapped only when the instance changes, so a repeated Rehook never
        // subscribes twice.
        if (!ReferenceEquals(_hookedViewModel, viewModel))
        {
            if (_hookedViewModel != null) _hookedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _hookedViewModel = viewModel;
            if (viewModel != null) viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
        // Runs on every Rehook because VideoPlayback may have changed on the same view model;
        // HookPlayback ignores the same instance.
        HookPlayback(viewModel?.VideoPlayback);
        if (!ReferenceEquals(_hookedCanvas, canvas))
        {
            if (_hookedCanvas != null)
            {
                _hookedCanvas.ViewportTransformChanged -= OnViewportTransformChanged;
                // Releases this host as the old canvas's live-frame capture host before the new
                // canvas registers it.
                _hookedCanvas.RegisterLiveVideoCaptureHost(null);
            }
            _hookedCanvas = canvas;
            if (canvas != null)
            {
                canvas.ViewportTransformChanged += OnViewportTransformChanged;
                canvas.RegisterLiveVideoCaptureHost(this);
            }
        }
        // A final Sync builds, places or disposes the player for the new hookup.
        Sync(SyncCause.State);
    }

    private void HookPlayback(VideoPlaybackCoordinator? playback)
    {
        if (ReferenceEquals(_hookedPlayback, playback)) return;
        if (_hookedPlayback != null)
        {
            _hookedPlayback.PropertyChanged -= OnPlaybackPropertyChanged;
            // TransportRequested delivers the play, pause, restart and seek commands that
            // OnTransportRequested handles.
            _hookedPlayback.TransportRequested -= OnTransportRequested;
        }
        _hookedPlayback = playback;
        if (playback != null)
        {
            playback.PropertyChanged += OnPlaybackPropertyChanged;
            playback.TransportRequested += OnTransportRequested;
        }
    }

    private void HookItem(ImageItemViewModel? item)
    {
        // Only the active item is observed, so its mute, loop and geometry changes reach the
        // running player.
        if (ReferenceEquals(_hookedItem, item)) return;
        if (_hookedItem != null) _hookedItem.PropertyChanged -= OnItemPropertyChanged;
        _hookedItem = item;
        if (item != null) item.PropertyChanged += OnItemPropertyChanged;
    }

    private void Teardown()
    {
        // Polling stops and the player is released before unhooking. The view model is kept in a
        // local because unhooking clears _hookedViewModel, yet active playback must still be
        // stopped.
        _syncTimer.Stop();
        var viewModel = _hookedViewModel;
        DisposePlayer();
        HookItem(null);
        HookPlayback(null);
        if (_hookedViewModel != null) _hookedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _hookedViewModel = null;
        if (_hookedCanvas != null)
        {
            _hookedCanvas.ViewportTransformChanged -= OnViewportTransformChanged;
            _hookedCanvas.RegisterLiveVideoCaptureHost(null);
        }
        _hookedCanvas = null;
        // The window that shows the player is gone, so its playback session ends with it.
        if (viewModel?.VideoPlayback.HasActiveItem == true)
            viewModel.StopActiveVideoPlayback();
        Visibility = Visibility.Hidden;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A replaced coordinator is re-hooked before the Sync below reads it.
        if (e.PropertyName is nameof(MainViewModel.VideoPlayback))
            HookPlayback(_hookedViewModel?.VideoPlayback);
        // A board or tool change can alter placement, visibility or pass-through, so each one
        // triggers a full Sync.
        if (e.PropertyName is nameof(MainViewModel.VideoPlayback) or nameof(MainViewModel.Board) or
            nameof(MainViewModel.PenToolEnabled) or nameof(MainViewModel.EraserToolEnabled) or
            nameof(MainViewModel.BoardBrushToolEnabled) or nameof(MainViewModel.SnipToolEnabled))
            Sync(SyncCause.State);
    }

    private void OnPlaybackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a new active item or source triggers a Sync here; the timer picks up other
        // coordinator changes.
        if (e.PropertyName is nameof(VideoPlaybackCoordinator.ActiveItem) or
            nameof(VideoPlaybackCoordinator.ActiveNavigationUrl))
            Sync(SyncCause.State);
    }

    private void OnViewportTransformChanged(object? sender, EventArgs e)
    {
        // Viewport moves matter only while a player exists; otherwise the next state change or
        // tick covers them.
        if (_playerItem != null) Sync(SyncCause.Viewport);
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var item = _playerItem;
        // Events from any item other than the one the current player was built for are ignored.
        if (item is null || !ReferenceEquals(sender, item)) return;
        switch (e.PropertyName)
        {
            // Mute and loop are applied to the running player without rebuilding it.
            case nameof(ImageItemViewModel.VideoMuted):
            case nameof(ImageItemViewModel.VideoLoop):
                ApplyPlayerSettings(item);
                break;
            // Any change that can move, resize, rotate or hide the card re-places the frame.
            case nameof(ImageItemViewModel.X):
            case nameof(ImageItemViewModel.Y):
            case nameof(ImageItemViewModel.InteractionPosition):
            case nameof(ImageItemViewModel.Rotation):
            case nameof(ImageItemViewModel.Scale):
            case nameof(ImageItemViewModel.WorldBounds):
            case nameof(ImageItemViewModel.Opacity):
            case nameof(ImageItemViewModel.OutlinerVisible):
                Sync(SyncCause.ItemGeometry);
                break;
        }
    }

    /// <summary>
    /// Brings the player, its placement, the overlay state, suspension, tool pass-through and the
    /// reported transport state up to date.
    /// </summary>
    private void Sync(SyncCause cause)
    {
        var viewModel = _hookedViewModel;
        var playback = _hookedPlayback;
        var canvas = _hookedCanvas;
        var item = playback?.ActiveItem;
        // A missing piece, including no active item or an unloaded host, tears the player down,
        // stops polling, clears the overlay state and hides the host.
        if (viewModel is null || playback is null || canvas is null || item is null || !IsLoaded)
        {
            DisposePlayer();
            HookItem(null);
            _syncTimer.Stop();
            if (viewModel?.VideoOverlayState.HasItem == true) viewModel.VideoOverlayState.Clear();
            Visibility = Visibility.Hidden;
            return;
        }

        HookItem(item);
        // EnsurePlayer may dispose and rebuild the player, which resets the suspension and Snip
        // flags used below.
        EnsurePlayer(item, playback);
        _syncTimer.Interval = TimeSpan.FromMilliseconds(playback.OverlaySyncIntervalMs);
        if (!_syncTimer.IsEnabled) _syncTimer.Start();
        if (cause == SyncCause.Viewport) _viewportSyncCount++;
        else if (cause == SyncCause.ItemGeometry) _itemGeometrySyncCount++;

        var state = viewModel.VideoOverlayState;
        // Placement is in canvas coordinates; rotation is the card's angle, which PlaceFrame
        // applies around the frame's centre.
        bool placed = canvas.TryGetVideoOverlayPlacement(item, out var placement, out var rotation);
        var frameRect = Rect.Empty;
        double visibleFraction = 0;
        string reason;
        bool live;
        if (placed)
        {
            // Adding the canvas origin, measured in host coordinates, turns the placement into a
            // rectangle in this host.
            var origin = canvas.TranslatePoint(new Point(), this);
            frameRect = new Rect(origin.X + placement.X, origin.Y + placement.Y, placement.Width, placement.Height);
            var visible = Rect.Intersect(frameRect, new Rect(RenderSize));
            // The visible fraction is the share of the frame inside the host. Example: a 200x100
            // frame with 150x100 on screen gives 0.75, and a frame fully off screen gives 0.
            visibleFraction = visible.IsEmpty ? 0 : visible.Width * visible.Height / (frameRect.Width * frameRect.Height);
            // The coordinator decides from the on-screen rectangle and visible fraction whether to
            // render live, and names the reason when it will not.
            live = playback.CanRenderLive(frameRect, visibleFraction, out reason);
        }
        else
        {
            reason = "Video is not on the board view";
            live = false;
        }
        // A card that fits on screen is still suspended when it is fully transparent or hidden in
        // the outliner.
        if (live && (item.Opacity <= 0 || !viewModel.Board.IsOutlinerEffectivelyVisible(item)))
        {
            live = false;
            reason = "Video is hidden";
        }

        if (!live)
        {
            // A new reason for an existing suspension keeps the play state saved at its start.
            var wasSuspended = playback.IsSuspended;
            if (playback.Suspend(reason) && !wasSuspended)
            {
                // The play state is read before pausing, because PausePlayer clears the playing
                // flag.
                _resumeAfterSuspend = IsPlayerPlaying;
                PausePlayer();
            }
        }
        else if (playback.IsSuspended && playback.Resume() && _resumeAfterSuspend && !_pausedForSnip)
        {
            // Playback resumes only if the player was playing when suspended and Snip is not
            // holding it; otherwise it stays paused after Resume.
            _resumeAfterSuspend = false;
            PlayPlayer();
        }

        // A suspended or unplaced card hides only the frame, while the overlay state below still
        // describes it.
        PlaceFrame(item, frameRect, rotation, !playback.IsSuspended && placed);
        ApplySnipAndToolState(viewModel);

        // The overlay state mirrors placement and suspension; while suspended, StatusText shows
        // the reason instead of the display label.
        state.Item = item;
        state.Bounds = frameRect;
        state.Rotation = rotation;
        state.NavigationUrl = playback.ActiveNavigationUrl;
        state.VisibleFraction = visibleFraction;
        state.IsSuspended = playback.IsSuspended;
        state.SuspendReason = playback.SuspendReason;
        state.StatusText = playback.IsSuspended ? playback.SuspendReason : playback.ActiveDisplayLabel;
        state.IsVisible = !playback.IsSuspended;
        // The host stays Visible for any active item, suspended or not; only _frame is hidden.
        Visibility = Visibility.Visible;

        // Every fourth timer tick polls the web page; at a 90 ms interval that is every 360 ms.
        // The task is not awaited, and its result is dropped if the player changes meanwhile.
        if (cause == SyncCause.Timer && _web != null && _webReady && ++_syncTicks % 4 == 0)
            _ = RefreshWebTransportAsync(item);
        // Reports from the local mirror on every Sync, so a direct player's position is pushed at
        // the timer rate.
        ReportTransport(item);
    }

    private void PlaceFrame(ImageItemViewModel item, Rect frameRect, double rotation, bool show)
    {
        // A hidden frame clears the recorded bounds that diagnostics read.
        if (!show || frameRect.IsEmpty)
        {
            _frame.Visibility = Visibility.Hidden;
            _positionedFrameBounds = Rect.Empty;
            return;
        }
        // The player keeps the card's world size; the transform maps it onto the card on screen.
        var world = item.WorldBounds;
        // Max(1, ...) keeps a zero-size world bound from becoming a zero divisor in the scale
        // below.
        double logicalWidth = Math.Max(1, world.Width);
        double logicalHeight = Math.Max(1, world.Height);
        // The frame and the web view take the card's world size; only values that differ are
        // written.
        if (_frame.Width != logicalWidth) _frame.Width = logicalWidth;
        if (_frame.Height != logicalHeight) _frame.Height = logicalHeight;
        if (_web != null)
        {
            if (_web.Width != logicalWidth) _web.Width = logicalWidth;
            if (_web.Height != logicalHeight) _web.Height = logicalHeight;
        }
        Canvas.SetLeft(_frame, frameRect.X);
        Canvas.SetTop(_frame, frameRect.Y);
        var transform = new TransformGroup();
        // The scale maps world size to screen size. Example: a 640x360 card shown at 320x180 gets
        // 0.5 on each axis.
        transform.Children.Add(new ScaleTransform(frameRect.Width / logicalWidth, frameRect.Height / logicalHeight));
        if (rotation != 0)
            transform.Children.Add(new RotateTransform(rotation, frameRect.Width / 2, frameRect.Height / 2));
        _frame.RenderTransform = transform;
        _frame.Visibility = Visibility.Visible;
        _positionedFrameBounds = frameRect;
    }

    /// <summary>
    /// Board tools draw through the player; Snip also pauses it and resumes it afterwards.
    /// </summary>
    private void ApplySnipAndToolState(MainViewModel viewModel)
    {
        _boardToolPassThrough = viewModel.PenToolEnabled || viewModel.EraserToolEnabled ||
                                viewModel.BoardBrushToolEnabled || viewModel.SnipToolEnabled;
        // With hit testing off, tool input passes through the host to whatever lies beneath it.
        IsHitTestVisible = !_boardToolPassThrough;
        // Entering Snip records whether the player was playing and pauses it, and this happens
        // only once per hold.
        if (viewModel.SnipToolEnabled && !_pausedForSnip)
        {
            _pausedForSnip = true;
            _resumeAfterSnip = IsPlayerPlaying;
            PausePlayer();
        }
        else if (!viewModel.SnipToolEnabled && _pausedForSnip)
        {
            _pausedForSnip = false;
            // Leaving Snip resumes only if the player was playing before and the coordinator is
            // not suspended.
            if (_resumeAfterSnip && _hookedPlayback?.IsSuspended == false) PlayPlayer();
            _resumeAfterSnip = false;
        }
    }

    /// <summary>
    /// Reads the local mirror flags, so a web player's value can lag the page until the next poll.
    /// </summary>
    private bool IsPlayerPlaying => _media != null ? _directPlaying : _webPlaying;

    private void EnsurePlayer(ImageItemViewModel item, VideoPlaybackCoordinator playback)
    {
        var url = playback.ActiveNavigationUrl;
        // The item's host kind, not the URL, decides between the web player and direct media.
        var web = item.VideoPlaybackHostKind == VideoPlaybackHostKind.WebViewEmbed;
        // Mute, loop and other settings reach the running player; only another item, host or
        // source builds a new one.
        if (ReferenceEquals(_playerItem, item) && (web ? _web != null : _media != null) &&
            (web || string.Equals(_playerUrl, url, StringComparison.Ordinal)))
            return;
        // Every other case disposes the old player first. A blank source then leaves no player,
        // and later Syncs try again.
        DisposePlayer();
        if (string.IsNullOrWhiteSpace(url)) return;
        _playerItem = item;
        _playerUrl = url;
        // The pending web autoplay is consumed only when a web player is built; a direct player
        // consumes its own in MediaOpened.
        if (web)
            CreateWebPlayer(item, url, playback.ConsumePendingWebAutoplay(item));
        else
            CreateDirectPlayer(item, url);
    }

    private void CreateDirectPlayer(ImageItemViewModel item, string url)
    {
        if (!TryCreateMediaUri(url, out var uri))
        {
            AppLog.Warn("VideoOverlay", $"The video source could not be opened: {url}");
            return;
        }
        // Manual load and unload behaviour leaves Play, Pause, Stop and Close to this code, and
        // the card's mute setting applies from the start.
        var media = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            ScrubbingEnabled = true,
            Stretch = Stretch.Uniform,
            IsMuted = item.VideoMuted,
        };
        media.MediaOpened += (_, _) =>
        {
            // Each handler first checks that this element is still the current player, so events
            // from a disposed player change nothing.
            if (!ReferenceEquals(_media, media)) return;
            _mediaOpened = true;
            _hookedPlayback?.ConsumePendingDirectAutoplay(item);
            // The saved position is restored when it is positive and, if the duration is known,
            // before the end. Example: a saved 95 s on a 90 s clip starts from the beginning.
            if (item.VideoLastPlaybackPositionSeconds is > 0 and var resume &&
                (!media.NaturalDuration.HasTimeSpan || resume < media.NaturalDuration.TimeSpan.TotalSeconds))
                media.Position = TimeSpan.FromSeconds(resume);
            // An opened player plays unless it is suspended or held for Snip.
            if (_hookedPlayback?.IsSuspended == true || _pausedForSnip)
            {
                // The hold that paused the player decides which saved flag resumes it: Snip sets
                // _resumeAfterSnip, and a suspension sets _resumeAfterSuspend.
                media.Pause();
                _directPlaying = false;
                _resumeAfterSuspend = !_pausedForSnip;
                _resumeAfterSnip = _pausedForSnip;
            }
            else
            {
                _directPlaying = true;
            }
            ReportTransport(item);
        };
        media.MediaEnded += (_, _) =>
        {
            if (!ReferenceEquals(_media, media)) return;
            // Looping is done here by seeking to zero and playing, because MediaElement has no
            // loop setting of its own.
            if (item.VideoLoop)
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            }
            else
            {
                media.Pause();
                _directPlaying = false;
            }
            ReportTransport(item);
        };
        media.MediaFailed += (_, e) =>
        {
            if (!ReferenceEquals(_media, media)) return;
            AppLog.Warn("VideoOverlay", $"Video playback failed: {item.VideoDisplayLabel}", e.ErrorException);
            // A failure only clears the playing flag and shows the error in the status text; the
            // player is left in place.
            _directPlaying = false;
            if (_hookedViewModel?.VideoOverlayState is { } state)
                state.StatusText = "Could not play video: " + (e.ErrorException?.Message ?? item.VideoDisplayLabel);
        };
        _media = media;
        // The element joins the visual tree before its source is set and it plays.
        _frame.Child = media;
        media.Source = uri;
        // A manual MediaElement opens its source on the first Play; MediaOpened pauses it again
        // when the card is suspended or held for Snip.
        media.Play();
    }

    private void CreateWebPlayer(ImageItemViewModel item, string url, bool autoplay)
    {
        // The composition variant renders inside the WPF visual tree, which lets the frame's scale
        // and rotation transform apply to it.
        var web = new WebView2CompositionControl { DefaultBackgroundColor = System.Drawing.Color.Black };
        web.SizeChanged += (_, _) => _webViewSizeChangedCount++;
        web.NavigationCompleted += (_, e) =>
        {
            if (!ReferenceEquals(_web, web)) return;
            // _webReady gates every script call, so a failed navigation leaves the player unable
            // to take commands.
            _webReady = e.IsSuccess;
            if (!e.IsSuccess)
            {
                AppLog.Warn("VideoOverlay", $"The online player did not load ({e.WebErrorStatus}): {item.VideoDisplayLabel}");
                return;
            }
            // The autoplay flag seeds the play state until the next page poll corrects it.
            _webPlaying = autoplay;
            ApplyPlayerSettings(item);
        };
        _web = web;
        _webReady = false;
        _webPlaying = false;
        _frame.Child = web;
        // Initialization is not awaited, so the method returns with an empty, black view.
        _ = InitializeWebPlayerAsync(web, url);
    }

    private async Task InitializeWebPlayerAsync(WebView2CompositionControl web, string url)
    {
        try
        {
            // All web players share one user data folder under the local application data
            // directory.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", "WebView2"));
            await web.EnsureCoreWebView2Async(environment);
            // The host may have moved to another player during the awaits; a stale view is then
            // left unused.
            if (!ReferenceEquals(_web, web)) return;
            // Embedded players refuse to run without a referrer, which a page loaded straight into
            // the view does not send; the app's embed origin is supplied for the player's requests.
            web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document);
            web.CoreWebView2.WebResourceRequested += (_, e) =>
                e.Request.Headers.SetHeader("Referer", VideoProviderRegistry.EmbedClientReferer);
            web.CoreWebView2.Navigate(url);
        }
        catch (Exception exception)
        {
            AppLog.Warn("VideoOverlay", "The online video player could not start.", exception);
        }
    }

    /// <summary>
    /// Resets every per-player flag, so the next player starts unplayed, unsuspended and without a
    /// Snip hold.
    /// </summary>
    private void DisposePlayer()
    {
        _dragArmed = false;
        if (_media != null)
        {
            try
            {
                // A failure while stopping or closing is logged, and disposal carries on.
                _media.Stop();
                _media.Close();
            }
            catch (Exception exception)
            {
                AppLog.Warn("VideoOverlay", "Closing the video player failed.", exception);
            }
        }
        _web?.Dispose();
        _frame.Child = null;
        _media = null;
        _web = null;
        _playerItem = null;
        _playerUrl = string.Empty;
        _mediaOpened = false;
        _directPlaying = false;
        _webReady = false;
        _webPlaying = false;
        _webPosition = 0;
        _webDuration = 0;
        _resumeAfterSuspend = false;
        _pausedForSnip = false;
        _resumeAfterSnip = false;
        _positionedFrameBounds = Rect.Empty;
        _frame.Visibility = Visibility.Hidden;
    }

    private void OnTransportRequested(object? sender, VideoTransportRequestedEventArgs e)
    {
        var item = _playerItem;
        // Requests for another item are ignored, and so is any request while no player exists.
        if (item is null || item.Id != e.ItemId) return;
        switch (e.Action)
        {
            case VideoTransportAction.TogglePlayPause:
                if (IsPlayerPlaying) PausePlayer();
                else PlayPlayer();
                break;
            case VideoTransportAction.Restart:
                // Restart seeks to zero and then plays, whatever the previous play state was.
                SeekPlayer(0);
                PlayPlayer();
                break;
            case VideoTransportAction.Seek:
                SeekPlayer(e.PositionSeconds);
                break;
        }
        // Reports right away so the coordinator reflects the command before the next tick.
        ReportTransport(item);
    }

    private void PlayPlayer()
    {
        if (_media != null)
        {
            _media.Play();
            _directPlaying = true;
        }
        else if (_web != null && _webReady)
        {
            // The script is not awaited and the flag is set optimistically; before a successful
            // navigation the request is dropped and the flags stay unchanged.
            _ = RunWebScriptAsync(WebCommand("p.playVideo()", "v.play()"));
            _webPlaying = true;
        }
    }

    private void PausePlayer()
    {
        if (_media != null)
        {
            _media.Pause();
            _directPlaying = false;
        }
        else if (_web != null && _webReady)
        {
            _ = RunWebScriptAsync(WebCommand("p.pauseVideo()", "v.pause()"));
            _webPlaying = false;
        }
    }

    private void SeekPlayer(double seconds)
    {
        // NaN and infinities become 0, and a negative value such as -5 becomes 0.
        seconds = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
        if (_media != null)
        {
            _media.Position = TimeSpan.FromSeconds(seconds);
        }
        else if (_web != null && _webReady)
        {
            // Invariant culture keeps a dot as the decimal separator, so 12.5 reaches the script
            // as 12.5 even in cultures that use a comma.
            var value = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _ = RunWebScriptAsync(WebCommand($"p.seekTo({value},true)", $"v.currentTime={value}"));
            // The mirror updates at once so reports show the new position before the next poll.
            _webPosition = seconds;
        }
    }

    private void ApplyPlayerSettings(ImageItemViewModel item)
    {
        if (_media != null)
        {
            // Only mute reaches direct media here; MediaEnded handles looping.
            _media.IsMuted = item.VideoMuted;
        }
        else if (_web != null && _webReady)
        {
            // The script uses the page player's mute methods when present and also sets mute and
            // loop on the video element.
            var muted = item.VideoMuted ? "true" : "false";
            var loop = item.VideoLoop ? "true" : "false";
            _ = RunWebScriptAsync(
                "(function(){var p=document.getElementById('movie_player');var v=document.querySelector('video');" +
                $"if(p&&p.mute){{if({muted})p.mute();else p.unMute();}}if(v){{v.muted={muted};v.loop={loop};}}return true;}})()");
        }
    }

    private void ReportTransport(ImageItemViewModel item)
    {
        var playback = _hookedPlayback;
        // Only the coordinator's current active item receives reports.
        if (playback is null || !playback.IsActiveItem(item)) return;
        if (_media != null)
        {
            playback.ReportTransportState(
                item,
                _media.Position.TotalSeconds,
                _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan.TotalSeconds : 0,
                _mediaOpened && _directPlaying);
        }
        else if (_web != null)
        {
            playback.ReportTransportState(item, _webPosition, _webDuration, _webReady && _webPlaying);
        }
    }

    private async Task RefreshWebTransportAsync(ImageItemViewModel item)
    {
        var json = await RunWebScriptAsync(InspectPlayerScript);
        // Empty text means there is no ready player or the script failed; a player replaced during
        // the await makes the result stale.
        if (string.IsNullOrWhiteSpace(json) || !ReferenceEquals(_playerItem, item)) return;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("state", out var state) && state.TryGetInt32(out var value))
                _webPlaying = value is 1 or 3;
            if (root.TryGetProperty("position", out var position) && position.TryGetDouble(out var seconds))
                _webPosition = seconds;
            if (root.TryGetProperty("duration", out var duration) && duration.TryGetDouble(out var total))
                _webDuration = total;
        }
        catch (JsonException)
        {
            // Malformed JSON skips both the mirror update and the report.
            return;
        }
        ReportTransport(item);
    }

    /// <summary>Runs a script in the online player's page; the result is the page's JSON text, or empty.</summary>
    private async Task<string> RunWebScriptAsync(string script)
    {
        var web = _web;
        // Scripts run only after a successful navigation; before that every caller receives empty
        // text.
        if (web?.CoreWebView2 is null || !_webReady) return string.Empty;
        try
        {
            // Example: a script that returns the text {"a":1} comes back quoted and is unwrapped,
            // while a result such as true passes through unchanged.
            var result = await web.ExecuteScriptAsync(script);
            // A script that returns a string comes back JSON-encoded.
            return result.StartsWith('"') ? JsonSerializer.Deserialize<string>(result) ?? string.Empty : result;
        }
        catch (Exception exception)
        {
            AppLog.Warn("VideoOverlay", "A script in the online video player failed.", exception);
            return string.Empty;
        }
    }

    /// <summary>
    /// Targets the page player when it exposes getPlayerState and the bare video element otherwise;
    /// braces are doubled because they sit inside an interpolated string.
    /// </summary>
    private static string WebCommand(string playerCall, string videoCall) =>
        "(function(){var p=document.getElementById('movie_player');var v=document.querySelector('video');" +
        $"if(p&&p.getPlayerState){{{playerCall};}}else if(v){{{videoCall};}}return true;}})()";

    /// <summary>A press on the direct-media player arms the board's selection drag; moving promotes it.</summary>
    private void OnFrameMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = _playerItem;
        var canvas = _hookedCanvas;
        // Only direct media arms a drag here.
        if (item is null || canvas is null || _media is null) return;
        if (canvas.TryArmLiveVideoSelectionDrag(item, e.GetPosition(canvas)))
        {
            _dragArmed = true;
            // Capturing the mouse keeps move and release events coming to the frame after the
            // pointer leaves it.
            _frame.CaptureMouse();
            e.Handled = true;
        }
    }

    private void OnFrameMouseMove(object sender, MouseEventArgs e)
    {
        var item = _playerItem;
        var canvas = _hookedCanvas;
        if (!_dragArmed || item is null || canvas is null) return;
        if (canvas.TryPromoteLiveVideoSelectionDrag(item, e.GetPosition(canvas)))
        {
            // The board owns the drag from here and has captured the mouse.
            _dragArmed = false;
            _dragPromotionCount++;
        }
    }

    private void OnFrameMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = _playerItem;
        var canvas = _hookedCanvas;
        if (!_dragArmed || item is null || canvas is null) return;
        // A release before promotion ends the armed drag here and hands the release point to the
        // board.
        _dragArmed = false;
        _frame.ReleaseMouseCapture();
        canvas.CompleteLiveVideoSelectionDrag(item, e.GetPosition(canvas));
        e.Handled = true;
    }

    private static bool TryCreateMediaUri(string source, out Uri uri)
    {
        // Absolute URIs are accepted only for file, http and https. Other text is resolved as a
        // path against the current directory and must name an existing file.
        if (Uri.TryCreate(source, UriKind.Absolute, out uri!) && (uri.IsFile || uri.Scheme is "http" or "https"))
            return true;
        try
        {
            uri = new Uri(Path.GetFullPath(source), UriKind.Absolute);
            return File.Exists(uri.LocalPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or UriFormatException or PathTooLongException)
        {
            return false;
        }
    }
}
