/*
 * Overlays live video frames on the board canvas for board videos that may autoplay inline. Loaded
 * and the two dependency properties attach handlers to the view model, its board and playback
 * coordinator, the board canvas and the owner window; those handlers call SchedulePlayerSync,
 * which either runs SyncPlayers at once or restarts a 90 ms debounce timer. SyncPlayers picks
 * eligible on-screen items by Z order and removes players that were not picked. For each newly
 * picked item it starts AddPlayerAsync, which resolves a playback source through a one-at-a-time
 * gate and then creates a BoardInlineVideoPlayer. The lifetime generation and cancellation, the
 * pending-source sets and the retry-delay map are shared by these paths and stop stale
 * asynchronous work from adding players.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Renders visible direct-media board videos inline, one frame per item, on top
/// of the board. Hit testing is off, so the board remains the sole editor.
/// </summary>
public sealed class BoardInlineVideoHost : Canvas
{
    /// <summary>
    /// Caps the number of candidates admitted in each sync pass. It also limits new source
    /// resolutions, because players and pending resolutions are counted together against it.
    /// </summary>
    public const int MaxConcurrentPlayers = 8;
    /// <summary>
    /// Minimum on-screen size in host units. TryGetCandidate rejects smaller bounds, so a video
    /// zoomed out below 48 by 27 gets no player.
    /// </summary>
    private const double MinPlayerWidth = 48.0;
    private const double MinPlayerHeight = 27.0;
    /// <summary>
    /// Share of the item's area that must lie inside the host. For example, a 200x100 item with
    /// 60x50 visible gives 0.3 × 0.5 = 0.15 and passes; 20x10 visible gives 0.1 × 0.1 = 0.01 and
    /// fails.
    /// </summary>
    private const double MinVisibleFraction = 0.05;

    /// <summary>
    /// Setting ViewModel re-attaches handlers through HookViewModel and discards every current
    /// player.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(BoardInlineVideoHost),
            new PropertyMetadata(null, OnViewModelChanged));

    /// <summary>
    /// Setting BoardCanvas re-attaches handlers through HookBoardCanvas and discards every current
    /// player.
    /// </summary>
    public static readonly DependencyProperty BoardCanvasProperty =
        DependencyProperty.Register(nameof(BoardCanvas), typeof(BoardCanvas),
            typeof(BoardInlineVideoHost), new PropertyMetadata(null, OnBoardCanvasChanged));

    /// <summary>
    /// Debounce timer at Background dispatcher priority. Each tick runs a single sync pass.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _syncTimer;
    /// <summary>
    /// Token source for the current loaded lifetime. Each pending source resolution links to it, so
    /// unloading or switching boards cancels them. It is null while unloaded, which makes
    /// AddPlayerAsync return before doing anything.
    /// </summary>
    private CancellationTokenSource? _lifetimeCancellation;
    /// <summary>
    /// The objects handlers were attached to are kept apart from the dependency property values, so
    /// handlers can be detached from exactly those objects after the properties change.
    /// </summary>
    private MainViewModel? _hookedViewModel;
    private BoardViewModel? _hookedBoard;
    private VideoPlaybackCoordinator? _hookedVideoPlayback;
    private BoardCanvas? _hookedBoardCanvas;
    private Window? _hookedWindow;
    /// <summary>
    /// AddPlayerAsync captures this value before awaiting and drops its result if the value has
    /// changed since.
    /// </summary>
    private int _lifetimeGeneration;
    private long _syncPassCount;
    private int _boardVideoItemCount;
    private bool _boardContainsVideoItems;
    /// <summary>
    /// Set only by SyncPlayers. It lets an unforced SchedulePlayerSync stop the timer when no board
    /// video could play inline.
    /// </summary>
    private bool _hasPotentialInlinePlacements;
    private int _lastAdmittedCandidateCount;
    private int _mediaOpenedCount;
    private int _mediaLoopCount;
    /// <summary>
    /// Active players keyed by item Id. The Frame of each player is a child of this canvas.
    /// </summary>
    private readonly Dictionary<Guid, BoardInlineVideoPlayer> _players = [];
    /// <summary>
    /// Items whose source resolution is in flight. SyncPlayers skips them so a second resolution is
    /// not started, and they count against MaxConcurrentPlayers.
    /// </summary>
    private readonly HashSet<Guid> _pendingSources = [];
    private readonly Dictionary<Guid, CancellationTokenSource> _pendingSourceCancellations = [];
    /// <summary>
    /// Earliest time an item may be tried again: 15 s after an empty or failed source resolution,
    /// 30 s after a playback failure. The entry is removed when the media opens.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _retryAfterUtc = [];
    /// <summary>
    /// One permit, so source resolutions run one after another.
    /// </summary>
    private readonly SemaphoreSlim _materializeGate = new(1, 1);
    private string _lastMediaFailure = string.Empty;

    public BoardInlineVideoHost()
    {
        // Clips frames that extend past the host edges.
        ClipToBounds = true;
        IsHitTestVisible = false;
        _syncTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(90) };
        // Placement and admission changes are coalesced through this debounce.
        _syncTimer.Tick += (_, _) => { _syncTimer.Stop(); SyncPlayers(); };
        // The Hook methods store null while unloaded, so objects assigned before load are attached
        // here, and only if nothing is attached yet.
        Loaded += (_, _) =>
        {
            // Bumping the generation makes any AddPlayerAsync from an earlier lifetime discard its
            // result.
            _lifetimeGeneration++;
            _lifetimeCancellation?.Dispose();
            _lifetimeCancellation = new CancellationTokenSource();
            if (_hookedViewModel is null && ViewModel is not null)
            {
                HookViewModel(null, ViewModel);
            }
            if (_hookedBoardCanvas is null && BoardCanvas is not null)
            {
                HookBoardCanvas(null, BoardCanvas);
            }
            _hookedWindow = Window.GetWindow(this);
            if (_hookedWindow is not null)
            {
                _hookedWindow.StateChanged += OnOwnerWindowStateChanged;
            }
            SyncPlayers();
        };
        // Reverses Loaded. Cancelling the lifetime token first stops in-flight resolutions before
        // the players and retry state are cleared.
        Unloaded += (_, _) =>
        {
            _lifetimeGeneration++;
            _lifetimeCancellation?.Cancel();
            _lifetimeCancellation?.Dispose();
            _lifetimeCancellation = null;
            _syncTimer.Stop();
            // Null means cancel every pending resolution.
            CancelPendingSourcesExcept(null);
            ClearPlayers();
            _retryAfterUtc.Clear();

            if (_hookedViewModel is not null)
            {
                _hookedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            // Passing null detaches the board and playback handlers and resets the cached video
            // count.
            HookBoardViewModel(_hookedBoard, null);
            HookVideoPlayback(_hookedVideoPlayback, null);
            if (_hookedWindow is not null)
            {
                _hookedWindow.StateChanged -= OnOwnerWindowStateChanged;
            }
            _hookedWindow = null;

            if (_hookedBoardCanvas is not null)
            {
                _hookedBoardCanvas.RegisterInlineVideoCaptureHost(null);
                _hookedBoardCanvas.SizeChanged -= OnBoardCanvasSizeChanged;
                _hookedBoardCanvas.IsVisibleChanged -= OnBoardCanvasVisibilityChanged;
                _hookedBoardCanvas.ViewportTransformChanged -= OnBoardViewportTransformChanged;
            }
            _hookedViewModel = null;
            _hookedBoardCanvas = null;
        };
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

    internal int ActivePlayerCount => _players.Count;
    internal int OpenedPlayerCount => _players.Values.Count(player => player.IsOpened);
    internal int MediaOpenedCount => _mediaOpenedCount;
    internal int MediaLoopCount => _mediaLoopCount;
    /// <summary>
    /// Max throws on an empty sequence, hence the guard. The slowest-position variant uses
    /// DefaultIfEmpty instead.
    /// </summary>
    internal double FurthestPlaybackPositionSeconds =>
        _players.Count == 0 ? 0.0 : _players.Values.Max(player => player.PositionSeconds);
    internal double SlowestOpenedPlaybackPositionSeconds =>
        _players.Values.Where(player => player.IsOpened)
            .Select(player => player.PositionSeconds).DefaultIfEmpty(0.0).Min();
    internal string LastMediaFailure => _lastMediaFailure;
    internal string AdmissionDiagnostics => BuildAdmissionDiagnostics();
    internal bool IsPlacementTimerActiveForDiagnostics => _syncTimer.IsEnabled;
    internal long PlacementSyncPassCountForDiagnostics => _syncPassCount;

    /// <summary>
    /// Returns false when no player has opened. All stops at the first player whose seek fails.
    /// </summary>
    internal bool SeekOpenedPlayersNearEndForDiagnostics()
    {
        var players = _players.Values.Where(player => player.IsOpened).ToArray();
        return players.Length > 0 && players.All(player => player.TrySeekNearEnd());
    }

    private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BoardInlineVideoHost)d).HookViewModel(
            e.OldValue as MainViewModel, e.NewValue as MainViewModel);
    }

    private static void OnBoardCanvasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BoardInlineVideoHost)d).HookBoardCanvas(
            e.OldValue as BoardCanvas, e.NewValue as BoardCanvas);
    }

    /// <summary>
    /// Players belong to the old view model's board, so they are cleared after the child objects
    /// are re-attached. A fresh pass then rebuilds them for the new board.
    /// </summary>
    private void HookViewModel(MainViewModel? oldViewModel, MainViewModel? newViewModel)
    {
        if (oldViewModel is not null)
        {
            oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        // While unloaded nothing is attached; the Loaded handler attaches the current value later.
        _hookedViewModel = IsLoaded ? newViewModel : null;
        if (_hookedViewModel is not null)
        {
            _hookedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
        HookBoardViewModel(_hookedBoard, _hookedViewModel?.Board);
        HookVideoPlayback(_hookedVideoPlayback, _hookedViewModel?.VideoPlayback);
        CancelPendingSourcesExcept(null);
        ClearPlayers();
        SyncPlayers();
    }

    /// <summary>
    /// Hands this host to the canvas through RegisterInlineVideoCaptureHost and withdraws it with
    /// null when the canvas is replaced.
    /// </summary>
    private void HookBoardCanvas(BoardCanvas? oldBoardCanvas, BoardCanvas? newBoardCanvas)
    {
        if (oldBoardCanvas is not null)
        {
            oldBoardCanvas.RegisterInlineVideoCaptureHost(null);
            oldBoardCanvas.SizeChanged -= OnBoardCanvasSizeChanged;
            oldBoardCanvas.IsVisibleChanged -= OnBoardCanvasVisibilityChanged;
            oldBoardCanvas.ViewportTransformChanged -= OnBoardViewportTransformChanged;
        }
        _hookedBoardCanvas = IsLoaded ? newBoardCanvas : null;
        if (_hookedBoardCanvas is not null)
        {
            _hookedBoardCanvas.RegisterInlineVideoCaptureHost(this);
            _hookedBoardCanvas.SizeChanged += OnBoardCanvasSizeChanged;
            _hookedBoardCanvas.IsVisibleChanged += OnBoardCanvasVisibilityChanged;
            _hookedBoardCanvas.ViewportTransformChanged += OnBoardViewportTransformChanged;
        }
        CancelPendingSourcesExcept(null);
        ClearPlayers();
        SyncPlayers();
    }

    /// <summary>
    /// Returns early when the board is the same object, so the same board is not re-attached twice.
    /// The count is reset before the new board is counted.
    /// </summary>
    private void HookBoardViewModel(BoardViewModel? oldBoard, BoardViewModel? newBoard)
    {
        if (ReferenceEquals(oldBoard, newBoard))
        {
            return;
        }
        if (oldBoard is not null)
        {
            oldBoard.Items.CollectionChanged -= OnBoardItemsChanged;
            oldBoard.Edited -= OnBoardEdited;
        }
        _hookedBoard = newBoard;
        _boardVideoItemCount = 0;
        _boardContainsVideoItems = false;
        if (_hookedBoard is null)
        {
            return;
        }
        // The count is taken before subscribing, so later collection events adjust a known
        // starting value.
        RefreshBoardVideoItemCount();
        _hookedBoard.Items.CollectionChanged += OnBoardItemsChanged;
        _hookedBoard.Edited += OnBoardEdited;
    }

    private void HookVideoPlayback(
        VideoPlaybackCoordinator? oldPlayback,
        VideoPlaybackCoordinator? newPlayback)
    {
        if (ReferenceEquals(oldPlayback, newPlayback))
        {
            return;
        }
        if (oldPlayback is not null)
        {
            oldPlayback.PropertyChanged -= OnVideoPlaybackPropertyChanged;
        }
        _hookedVideoPlayback = newPlayback;
        if (_hookedVideoPlayback is not null)
        {
            _hookedVideoPlayback.PropertyChanged += OnVideoPlaybackPropertyChanged;
        }
    }

    /// <summary>
    /// Keeps the video count current without rescanning the collection. Reset events carry no
    /// removed items, so they trigger a full recount. For example, 3 videos with a Replace event
    /// that removes one video and adds an image gives 3 - 1 + 0 = 2; clamping at 0 keeps a drifted
    /// count from going negative.
    /// </summary>
    private void OnBoardItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var hadVideos = _boardContainsVideoItems;
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            RefreshBoardVideoItemCount();
        }
        else
        {
            _boardVideoItemCount = Math.Max(
                0,
                _boardVideoItemCount - CountVideoItems(e.OldItems) + CountVideoItems(e.NewItems));
            _boardContainsVideoItems = _boardVideoItemCount > 0;
        }
        // Removing the last video still schedules a sync because videos existed before the change,
        // so that item's player gets pruned.
        if (hadVideos || _boardContainsVideoItems || HasRecurringSyncWork)
        {
            SchedulePlayerSync(force: true);
        }
    }

    private void OnBoardEdited()
    {
        if (!_boardContainsVideoItems && !HasRecurringSyncWork)
        {
            return;
        }
        SchedulePlayerSync(force: true);
    }

    /// <summary>
    /// Prefers the canvas's list of board video items. With no canvas, it falls back to filtering
    /// the board items by kind.
    /// </summary>
    private void RefreshBoardVideoItemCount()
    {
        _boardVideoItemCount = _hookedBoard is null
            ? 0
            : BoardCanvas?.GetBoardVideoItems(_hookedBoard).Count()
                ?? _hookedBoard.Items.Count(IsVideoItem);
        _boardContainsVideoItems = _boardVideoItemCount > 0;
    }

    /// <summary>
    /// Only ImageItemViewModel entries of video kind are counted; anything else in the list is
    /// ignored.
    /// </summary>
    private static int CountVideoItems(System.Collections.IList? items)
    {
        if (items is null)
        {
            return 0;
        }
        var count = 0;
        foreach (var item in items)
        {
            if (item is ImageItemViewModel boardItem && IsVideoItem(boardItem))
            {
                count++;
            }
        }
        return count;
    }

    private static bool IsVideoItem(ImageItemViewModel item)
        => item.Kind == ImageItemViewModel.BoardObjectKind.Video;

    /// <summary>
    /// Checks only the item's own fields. IsAutoplayCandidate adds the outliner-visibility and
    /// coordinator checks, which need the view model.
    /// </summary>
    private static bool IsPotentialInlinePlacement(ImageItemViewModel item)
        => item.Kind == ImageItemViewModel.BoardObjectKind.Video
            && item.VideoPlaybackHostKind == VideoPlaybackHostKind.DirectMedia
            && item.VideoAllowAutoplay
            && item.CanPlayVideo
            && !item.IsMissing
            && !item.IsUnsupported
            && item.Opacity > 0.001;

    /// <summary>
    /// On a board or tab switch the lifetime is restarted first, so pending resolutions for the old
    /// board are cancelled and their generation no longer matches. The players are cleared before
    /// the new board is attached.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Board) or nameof(MainViewModel.ActiveBoardTab))
        {
            RestartPlaybackLifetime();
            ClearPlayers();
            HookBoardViewModel(_hookedBoard, _hookedViewModel?.Board);
            HookVideoPlayback(_hookedVideoPlayback, _hookedViewModel?.VideoPlayback);
            SchedulePlayerSync(force: true);
        }
        else if (e.PropertyName is nameof(MainViewModel.VideoPlayback)
            or nameof(MainViewModel.SnipToolEnabled))
        {
            // A new coordinator is re-attached. The snip policy is then reapplied to existing
            // players, since either property change can affect it.
            if (e.PropertyName == nameof(MainViewModel.VideoPlayback))
            {
                HookVideoPlayback(_hookedVideoPlayback, _hookedViewModel?.VideoPlayback);
            }
            ApplySnipToolPolicy();
            SchedulePlayerSync(force: true);
        }
    }

    /// <summary>
    /// An item that is active in the coordinator is excluded from autoplay, so these changes can
    /// add or remove inline players.
    /// </summary>
    private void OnVideoPlaybackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideoPlaybackCoordinator.ActiveItem)
            or nameof(VideoPlaybackCoordinator.HasActiveItem)
            or nameof(VideoPlaybackCoordinator.IsSuspended))
        {
            SchedulePlayerSync(force: true);
        }
    }

    /// <summary>
    /// A new token is created only while loaded. Clearing retry delays lets the new board try every
    /// item at once.
    /// </summary>
    private void RestartPlaybackLifetime()
    {
        _lifetimeGeneration++;
        _lifetimeCancellation?.Cancel();
        _lifetimeCancellation?.Dispose();
        _lifetimeCancellation = IsLoaded ? new CancellationTokenSource() : null;
        _retryAfterUtc.Clear();
    }

    /// <summary>
    /// Unforced, so a resize does nothing when no inline placement or recurring work exists.
    /// </summary>
    private void OnBoardCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        SchedulePlayerSync();
    }

    /// <summary>
    /// When the canvas becomes hidden the pass runs at once and tears down the players. Becoming
    /// visible waits for the debounce.
    /// </summary>
    private void OnBoardCanvasVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        SchedulePlayerSync(immediate: BoardCanvas?.IsVisible != true, force: true);
    }

    /// <summary>
    /// Minimizing runs the pass at once, which clears all players because a minimized window makes
    /// the host unavailable.
    /// </summary>
    private void OnOwnerWindowStateChanged(object? sender, EventArgs e)
    {
        SchedulePlayerSync(immediate: _hookedWindow?.WindowState == WindowState.Minimized, force: true);
    }

    /// <summary>
    /// Frames move right away so they track the viewport. Admission changes wait for the debounced
    /// pass.
    /// </summary>
    private void OnBoardViewportTransformChanged(object? sender, EventArgs e)
    {
        SyncPlayerFramesToViewport();
        SchedulePlayerSync();
    }

    /// <summary>
    /// Repositions existing players only; it neither admits nor starts anything.
    /// </summary>
    private void SyncPlayerFramesToViewport()
    {
        var boardCanvas = BoardCanvas;
        var viewModel = ViewModel;
        if (!IsLoaded || boardCanvas is null || viewModel is null || _players.Count == 0)
        {
            return;
        }

        PruneInactivePlayers(viewModel, boardCanvas);
        Point origin;
        try
        {
            // TranslatePoint throws when the two elements share no visual ancestor; in that case
            // positions are left as they are.
            origin = boardCanvas.TranslatePoint(new Point(0, 0), this);
        }
        catch
        {
            return;
        }

        // A player whose placement cannot be read keeps its last bounds until the next full pass.
        foreach (var player in _players.Values)
        {
            var item = player.Item;
            if (boardCanvas.TryGetVideoOverlayPlacement(item, out var local, out var rotation))
            {
                var bounds = new Rect(
                    origin.X + local.X, origin.Y + local.Y, local.Width, local.Height);
                player.Update(item, bounds, rotation, viewModel.ImageRoundedCorners);
            }
        }
    }

    private bool HasRecurringSyncWork => _players.Count > 0 || _pendingSources.Count > 0 || _retryAfterUtc.Count > 0;

    /// <summary>
    /// Forced calls skip the nothing-to-do check. Each call stops and restarts the timer, so a
    /// burst of events produces one pass 90 ms after the last event.
    /// </summary>
    private void SchedulePlayerSync(bool immediate = false, bool force = false)
    {
        if (!IsLoaded)
        {
            return;
        }
        if (!force && !_hasPotentialInlinePlacements && !HasRecurringSyncWork)
        {
            _syncTimer.Stop();
            return;
        }
        _syncTimer.Stop();
        if (immediate)
        {
            SyncPlayers();
        }
        else
        {
            _syncTimer.Start();
        }
    }

    /// <summary>
    /// Makes one admission pass: it tears everything down when the host cannot show video,
    /// otherwise it prunes, ranks candidates, removes losers and starts players for winners.
    /// </summary>
    private void SyncPlayers()
    {
        _syncTimer.Stop();
        if (!IsLoaded)
        {
            return;
        }
        _syncPassCount++;
        var shouldPollOwnedPlayers = false;
        var lifecycleDeferred = false;

        var viewModel = ViewModel;
        var boardCanvas = BoardCanvas;
        var window = Window.GetWindow(this);
        try
        {
            // Any of these conditions drops all players and pending work, and the finally block
            // then leaves the timer stopped.
            var hostUnavailable =
                viewModel is null
                || boardCanvas is null
                || !boardCanvas.IsVisible
                || boardCanvas.IsReferenceOverlayMode
                || window is null
                || !window.IsVisible
                || window.WindowState == WindowState.Minimized
                || ActualWidth <= 1
                || ActualHeight <= 1;
            if (hostUnavailable)
            {
                _lastAdmittedCandidateCount = 0;
                CancelPendingSourcesExcept(null);
                ClearPlayers();
                return;
            }
            // From here on, the finally block re-arms the timer when players, pending resolutions,
            // retry entries or a deferral remain.
            shouldPollOwnedPlayers = true;

            PruneInactivePlayers(viewModel!, boardCanvas!);
            // While this flag is set, admission is skipped. The deferral keeps the timer running
            // so the pass retries every 90 ms until the flag clears.
            if (boardCanvas!.IsNavigationInteractionActiveForMedia)
            {
                lifecycleDeferred = true;
                return;
            }
            PruneRetryState(viewModel);

            var potentialItems = new List<ImageItemViewModel>();
            var boardVideoCount = 0;
            // Recomputes the cached counts from the canvas's list; this overrides the incremental
            // count kept by OnBoardItemsChanged.
            foreach (var boardItem in boardCanvas.GetBoardVideoItems(viewModel!.Board))
            {
                if (!IsVideoItem(boardItem))
                {
                    continue;
                }
                boardVideoCount++;
                if (IsPotentialInlinePlacement(boardItem))
                {
                    potentialItems.Add(boardItem);
                }
            }
            _boardVideoItemCount = boardVideoCount;
            _boardContainsVideoItems = boardVideoCount > 0;
            _hasPotentialInlinePlacements = potentialItems.Count > 0;

            // Topmost visible candidates win; items covered by a higher item are skipped.
            var admittedCandidates = potentialItems
                .Where(item => IsAutoplayCandidate(viewModel, item))
                .Select(item =>
                {
                    // An item without a usable placement maps to default, whose null Item is
                    // filtered out next. The pipeline then drops items still in retry delay, sorts
                    // by Z descending, drops items covered by a visible higher item and keeps the
                    // first eight. For example, ten uncovered eligible videos admit the eight with
                    // the highest Z.
                    if (!TryGetCandidate(boardCanvas, item, out var bounds, out var rotation, out var visibleFraction))
                    {
                        return default;
                    }
                    return new PlayerCandidate(item, bounds, rotation, visibleFraction);
                })
                .Where(candidate => candidate.Item is not null && IsAdmissionRetryReady(candidate.Item.Id))
                .OrderByDescending(candidate => candidate.Item.Z)
                .Where(candidate => !boardCanvas.HasVisibleHigherZOverlap(viewModel.Board, candidate.Item!))
                .Take(MaxConcurrentPlayers)
                .ToList();
            _lastAdmittedCandidateCount = admittedCandidates.Count;

            // Pending resolutions and players for items outside the admitted set are cancelled or
            // removed before new ones start, which frees slots under the cap.
            var admittedIds = admittedCandidates.Select(candidate => candidate.Item!.Id).ToHashSet();
            CancelPendingSourcesExcept(admittedIds);
            foreach (var id in _players.Keys.Where(id => !admittedIds.Contains(id)).ToArray())
            {
                RemovePlayer(id);
            }

            foreach (var (item, bounds, rotation, _) in admittedCandidates)
            {
                // An existing player whose IsAttachedTo check fails for the current item object is
                // replaced; otherwise its bounds, rotation and corner radius are refreshed.
                if (_players.TryGetValue(item!.Id, out var player))
                {
                    if (!player.IsAttachedTo(item))
                    {
                        RemovePlayer(item.Id);
                        _ = AddPlayerAsync(item);
                    }
                    else
                    {
                        player.Update(item, bounds, rotation, viewModel!.ImageRoundedCorners);
                    }
                    continue;
                }

                // In-flight resolutions and items in retry delay are left alone in this pass.
                if (_pendingSources.Contains(item.Id))
                {
                    continue;
                }
                if (_retryAfterUtc.TryGetValue(item.Id, out var retryAfter) && retryAfter > DateTime.UtcNow)
                {
                    continue;
                }

                // Pending resolutions count against the cap. For example, 5 players plus 3 pending
                // makes 8, so no new resolution starts in this pass.
                if (_players.Count + _pendingSources.Count < MaxConcurrentPlayers)
                {
                    _ = AddPlayerAsync(item);
                }
            }

            // Covers players that exist now. Players created later by AddPlayerAsync get the snip
            // hold in OnPlayerOpened.
            ApplySnipToolPolicy();
        }
        finally
        {
            if (shouldPollOwnedPlayers && IsLoaded && (HasRecurringSyncWork || lifecycleDeferred))
            {
                _syncTimer.Start();
            }
        }
    }

    /// <summary>
    /// Removes players whose item has left the canvas's video list or is no longer an autoplay
    /// candidate, for example because the coordinator made it active.
    /// </summary>
    private void PruneInactivePlayers(MainViewModel viewModel, BoardCanvas boardCanvas)
    {
        if (_players.Count == 0)
        {
            return;
        }

        var boardItems = boardCanvas.GetBoardVideoItems(viewModel.Board);
        foreach (var pair in _players.ToArray())
        {
            if (!boardItems.Contains(pair.Value.Item)
                || !IsAutoplayCandidate(viewModel, pair.Value.Item))
            {
                RemovePlayer(pair.Key);
            }
        }
    }

    /// <summary>
    /// Drops expired entries and entries for items no longer on the board. A null view model
    /// removes every entry.
    /// </summary>
    private void PruneRetryState(MainViewModel? viewModel)
    {
        if (_retryAfterUtc.Count == 0)
        {
            return;
        }
        var now = DateTime.UtcNow;
        HashSet<Guid>? boardItemIds = viewModel is null
            ? null
            : (BoardCanvas?.GetBoardVideoItems(viewModel.Board) ?? viewModel.Board.Items.Where(IsVideoItem))
                .Select(item => item.Id)
                .ToHashSet();
        foreach (var pair in _retryAfterUtc.ToArray())
        {
            if (pair.Value <= now || boardItemIds is null || !boardItemIds.Contains(pair.Key))
            {
                _retryAfterUtc.Remove(pair.Key);
            }
        }
    }

    /// <summary>
    /// Holds every player while the snip tool is enabled and releases them otherwise.
    /// </summary>
    private void ApplySnipToolPolicy()
    {
        var snipToolEnabled = ViewModel?.SnipToolEnabled == true;
        foreach (var player in _players.Values)
        {
            if (snipToolEnabled)
            {
                player.BeginSnipHold();
            }
            else
            {
                player.EndSnipHold();
            }
        }
    }

    internal void SetSnipGestureVisualFreeze(bool active)
    {
        foreach (var player in _players.Values)
        {
            player.SetVisualFrozen(active);
        }
    }

    /// <summary>
    /// Puts each player into a snip hold before capturing it. Players whose capture fails are
    /// absent from the result, and the holds stay until ApplySnipToolPolicy runs with the snip tool
    /// disabled.
    /// </summary>
    internal IReadOnlyDictionary<Guid, BitmapSource> CaptureCurrentFramesForSnip()
    {
        var frames = new Dictionary<Guid, BitmapSource>();
        foreach (var player in _players.Values)
        {
            player.BeginSnipHold();
            if (player.TryCaptureFrame(out var bitmap))
            {
                frames[player.Item.Id] = bitmap;
            }
        }
        return frames;
    }

    /// <summary>
    /// Items that already have a player or a pending resolution count as ready, so a leftover retry
    /// entry cannot drop them from admission.
    /// </summary>
    private bool IsAdmissionRetryReady(Guid itemId)
    {
        return _players.ContainsKey(itemId)
            || _pendingSources.Contains(itemId)
            || !_retryAfterUtc.TryGetValue(itemId, out var retryAfter)
            || retryAfter <= DateTime.UtcNow;
    }

    /// <summary>
    /// Builds a one-line state summary for diagnostics, then appends per-item admission details for
    /// at most 12 board videos.
    /// </summary>
    private string BuildAdmissionDiagnostics()
    {
        var viewModel = ViewModel;
        var boardCanvas = BoardCanvas;
        var window = Window.GetWindow(this);
        var canvasSize = boardCanvas is null ? "n/a" : $"{boardCanvas.ActualWidth:F0}x{boardCanvas.ActualHeight:F0}";
        var summary = $"loaded={IsLoaded}; host={ActualWidth:F0}x{ActualHeight:F0}; vm={viewModel is not null}; " +
            $"canvas={boardCanvas is not null}; canvas-loaded={boardCanvas?.IsLoaded}; canvas-size={canvasSize}; canvas-visible={boardCanvas?.IsVisible}; " +
            $"reference-overlay={boardCanvas?.IsReferenceOverlayMode}; window={window is not null}; window-visible={window?.IsVisible}; " +
            $"window-state={window?.WindowState}; admitted={_lastAdmittedCandidateCount}; " +
            $"active={_players.Count}; pending={_pendingSources.Count}; board-videos={_boardContainsVideoItems}; placements={_hasPotentialInlinePlacements}; " +
            $"timer={_syncTimer.IsEnabled}; sync-passes={_syncPassCount}";
        if (viewModel is null || boardCanvas is null)
        {
            return summary;
        }
        var videos = viewModel.Board.Items
            .Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Video)
            .Take(12)
            .Select(item =>
            {
                var autoplay = IsAutoplayCandidate(viewModel, item);
                var placed = TryGetCandidate(boardCanvas, item, out _, out _, out var visible);
                var higherOpaqueOverlap = boardCanvas.HasVisibleHigherZOverlap(viewModel.Board, item);
                return $"{item.Id:N}:z={item.Z},auto={item.VideoAllowAutoplay},direct={item.VideoPlaybackHostKind == VideoPlaybackHostKind.DirectMedia}," +
                    $"can-play={item.CanPlayVideo},missing={item.IsMissing},unsupported={item.IsUnsupported},opacity={item.Opacity:F2}," +
                    $"outliner={viewModel.Board.IsOutlinerEffectivelyVisible(item)},coordinator={viewModel.VideoPlayback.IsActiveItem(item)}," +
                    $"candidate={autoplay},placed={placed},visible={visible:F2},higher-z-overlap={higherOpaqueOverlap}," +
                    $"retry-ready={IsAdmissionRetryReady(item.Id)}";
            });
        return summary + "; videos=[" + string.Join(" | ", videos) + "]";
    }

    /// <summary>
    /// Combines the item-level checks with outliner visibility and exclusion of the coordinator's
    /// active item. SyncPlayers, PruneInactivePlayers and AddPlayerAsync all use it.
    /// </summary>
    private static bool IsAutoplayCandidate(
        MainViewModel viewModel,
        ImageItemViewModel item)
        => item.Kind == ImageItemViewModel.BoardObjectKind.Video
            && item.VideoPlaybackHostKind == VideoPlaybackHostKind.DirectMedia
            && item.VideoAllowAutoplay
            && item.CanPlayVideo
            && !item.IsMissing
            && !item.IsUnsupported
            && item.Opacity > 0.001
            && viewModel.Board.IsOutlinerEffectivelyVisible(item)
            && !viewModel.VideoPlayback.IsActiveItem(item);

    /// <summary>
    /// A default value has a null Item, which the admission pipeline uses as its rejection marker.
    /// </summary>
    private readonly record struct PlayerCandidate(
        ImageItemViewModel Item,
        Rect Bounds,
        double Rotation,
        double VisibleFraction);

    /// <summary>
    /// Maps the canvas placement into host coordinates, then rejects non-finite values, undersized
    /// frames and frames mostly off-screen. For example, in an 800x600 host an item at (700, 100)
    /// sized 200x100 shows 100x100, giving 0.5 × 1.0 = 0.5, which passes.
    /// </summary>
    private bool TryGetCandidate(
        BoardCanvas boardCanvas,
        ImageItemViewModel item,
        out Rect hostBounds,
        out double rotation,
        out double visibleFraction)
    {
        hostBounds = Rect.Empty;
        rotation = 0;
        visibleFraction = 0;
        if (!boardCanvas.TryGetVideoOverlayPlacement(item, out var local, out rotation)
            || !double.IsFinite(rotation)
            || !double.IsFinite(local.X) || !double.IsFinite(local.Y)
            || !double.IsFinite(local.Width) || !double.IsFinite(local.Height))
        {
            return false;
        }

        try
        {
            var origin = boardCanvas.TranslatePoint(new Point(0, 0), this);
            hostBounds = new Rect(origin.X + local.X, origin.Y + local.Y, local.Width, local.Height);
        }
        catch
        {
            return false;
        }
        if (!double.IsFinite(hostBounds.X) || !double.IsFinite(hostBounds.Y)
            || hostBounds.Width < MinPlayerWidth || hostBounds.Height < MinPlayerHeight)
        {
            return false;
        }

        // Negative actual sizes are clamped so the intersection never uses an inverted rectangle.
        var hostArea = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        var visible = Rect.Intersect(hostBounds, hostArea);
        if (visible.IsEmpty || visible.Width <= 0 || visible.Height <= 0)
        {
            return false;
        }
        visibleFraction = (visible.Width / hostBounds.Width)
            * (visible.Height / hostBounds.Height);
        return visibleFraction >= MinVisibleFraction;
    }

    /// <summary>
    /// Runs without being awaited from SyncPlayers. It resolves a source, then rechecks every
    /// admission condition, because the board may have changed during the await.
    /// </summary>
    private async Task AddPlayerAsync(ImageItemViewModel item)
    {
        // The generation and token are captured before the first await so later restarts can be
        // detected.
        var generation = _lifetimeGeneration;
        var lifeCancellation = _lifetimeCancellation;
        if (lifeCancellation is null)
        {
            return;
        }
        // Linking means that either the lifetime cancellation or a per-item cancel from
        // CancelPendingSourcesExcept aborts this resolution.
        var pendingCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifeCancellation.Token);
        var cancellationToken = pendingCancellation.Token;
        // Registered before awaiting so CancelPendingSourcesExcept can reach it. A later
        // resolution for the same id overwrites the entry, which is why the finally block compares
        // references before removing it.
        _pendingSourceCancellations[item.Id] = pendingCancellation;
        _pendingSources.Add(item.Id);
        var source = string.Empty;
        var gateAcquired = false;
        try
        {
            // Sources are resolved one at a time through a single gate.
            await _materializeGate.WaitAsync(cancellationToken);
            gateAcquired = true;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                source = await ViewModel!.ResolveInlineVideoPlaybackSourceAsync(item, cancellationToken);
            }
            finally
            {
                if (gateAcquired)
                {
                    _materializeGate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // The message is kept for diagnostics. The source stays empty, so the item falls into
            // the 15-second retry delay below.
            _lastMediaFailure = ex.Message;
        }
        finally
        {
            // This runs on cancellation too, freeing the slot and scheduling a pass so another
            // candidate can take it. A cancelled resolution sets no retry delay.
            _pendingSources.Remove(item.Id);
            if (_pendingSourceCancellations.TryGetValue(item.Id, out var currentCancellation)
                && ReferenceEquals(currentCancellation, pendingCancellation))
            {
                _pendingSourceCancellations.Remove(item.Id);
            }
            pendingCancellation.Dispose();
            SchedulePlayerSync();
        }

        // An unresolved source is not retried for 15 seconds.
        if (generation != _lifetimeGeneration
            || !IsLoaded
            || string.IsNullOrWhiteSpace(source)
            || ViewModel is null
            || BoardCanvas is null
            || BoardCanvas.IsNavigationInteractionActiveForMedia
            || !BoardCanvas.GetBoardVideoItems(ViewModel.Board).Contains(item)
            || !IsAutoplayCandidate(ViewModel, item)
            || BoardCanvas.HasVisibleHigherZOverlap(ViewModel.Board, item)
            || !TryCreateMediaUri(source, out var mediaUri))
        {
            // Only an empty source starts a retry delay. Other rejections return quietly and leave
            // the item eligible in the next pass.
            if (string.IsNullOrWhiteSpace(source))
            {
                _retryAfterUtc[item.Id] = DateTime.UtcNow.AddSeconds(15);
            }
            return;
        }

        // The placement is measured again because the viewport may have moved while the source was
        // resolving.
        if (!TryGetCandidate(BoardCanvas, item, out var bounds, out var rotation, out _))
        {
            return;
        }

        var player = new BoardInlineVideoPlayer(
            item,
            itemId => OnPlayerOpened(itemId),
            itemId => OnPlayerLooped(itemId),
            (itemId, error) => OnPlayerFailed(itemId, error));
        // The player is registered and its frame added before Open, so opened or failed callbacks
        // can find it in the dictionary.
        _players[item.Id] = player;
        Children.Add(player.Frame);
        player.Update(item, bounds, rotation, ViewModel.ImageRoundedCorners);
        player.Open(mediaUri);
    }

    /// <summary>
    /// A successful open clears the retry delay, and the snip hold is applied when the snip tool is
    /// already on.
    /// </summary>
    private void OnPlayerOpened(Guid itemId)
    {
        _mediaOpenedCount++;
        _retryAfterUtc.Remove(itemId);
        if (ViewModel?.SnipToolEnabled == true && _players.TryGetValue(itemId, out var player))
        {
            player.BeginSnipHold();
        }
    }

    private void OnPlayerLooped(Guid itemId)
    {
        _mediaLoopCount++;
    }

    /// <summary>
    /// Sets a 30-second retry delay. Removal is queued through the dispatcher at Background
    /// priority, so the player is not disposed inside its own failure callback.
    /// </summary>
    private void OnPlayerFailed(Guid itemId, string error)
    {
        _lastMediaFailure = error;
        _retryAfterUtc[itemId] = DateTime.UtcNow.AddSeconds(30);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            RemovePlayer(itemId);
            SchedulePlayerSync();
        }));
    }

    /// <summary>
    /// Returns quietly for ids without a player, so repeated removals are harmless.
    /// </summary>
    private void RemovePlayer(Guid itemId)
    {
        if (!_players.Remove(itemId, out var player))
        {
            return;
        }
        player.Dispose();
        Children.Remove(player.Frame);
    }

    private void ClearPlayers()
    {
        foreach (var id in _players.Keys.ToArray())
        {
            RemovePlayer(id);
        }
    }

    /// <summary>
    /// Only requests cancellation; each entry is removed by the finally block of its
    /// AddPlayerAsync. A token source already disposed by that block throws
    /// ObjectDisposedException, which is ignored.
    /// </summary>
    private void CancelPendingSourcesExcept(IReadOnlySet<Guid>? admittedIds)
    {
        foreach (var pair in _pendingSourceCancellations.ToArray())
        {
            if (admittedIds is not null && admittedIds.Contains(pair.Key))
            {
                continue;
            }
            try
            {
                pair.Value.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Accepts an absolute URI as given. Any other text is treated as a path relative to the
    /// current directory through Path.GetFullPath. Input that Path or Uri rejects returns false.
    /// </summary>
    private static bool TryCreateMediaUri(string source, out Uri? uri)
    {
        uri = null;
        try
        {
            var trimmed = source.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute) && absolute is not null)
            {
                uri = absolute;
                return true;
            }
            uri = new Uri(Path.GetFullPath(trimmed), UriKind.Absolute);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
