/*
 * Keeps the editor's performance telemetry current for the main view model. Callers report
 * streamer changes, fast-open counters, rendered media counts, workspace timings and structural
 * board changes. Most of these paths end in a RefreshCore pass on the dispatcher thread, which
 * fills State and raises change notifications for the performance properties. Repeated requests
 * are merged in three ways: an interlocked pending flag for streamer updates, another for
 * structural refreshes, and a debouncer with a 90 ms delay for telemetry. A dirty flag, together
 * with the cached board reference, decides when the cached list of video items is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using InRef.Services;
using InRef.Systems.Shell.Application;

namespace InRef.ViewModels;

internal sealed class EditorPerformanceCoordinator : IDisposable
{
    private readonly MainViewModel _owner;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _notifyPropertyChanged;
    /// <summary>
    /// Video items of _videoItemsBoard. RefreshCore rebuilds this list only when the board instance
    /// changes or _videoItemsDirty is set.
    /// </summary>
    private readonly List<ImageItemViewModel> _videoItems = new();
    private readonly DispatcherDebouncer _telemetryRefreshDebouncer = new(
        TimeSpan.FromMilliseconds(90), DispatcherPriority.Background);

    private BoardViewModel? _videoItemsBoard;
    private bool _fastOpenActive;
    private int _fastOpenVisibleMediaCount;
    private int _fastOpenPriorityMediaCount;
    private int _fastOpenPreviewOnlyMediaCount;
    private int _renderedVisibleMediaCount;
    private EditorStatusActivityHandle? _mediaLoadingStatusActivity;
    /// <summary>
    /// Highest pending-media count seen since the current loading activity began; progress is
    /// measured against it.
    /// </summary>
    private int _mediaLoadingPeak;
    /// <summary>
    /// Starts at 1 so the first RefreshCore builds the video list. Refresh sets it and RefreshCore
    /// clears it atomically.
    /// </summary>
    private int _videoItemsDirty = 1;
    /// <summary>
    /// Set to 1 while a streamer callback is queued, so concurrent callers queue at most one.
    /// </summary>
    private int _streamerUiRefreshPending;
    private int _structuralRefreshPending;
    /// <summary>
    /// Set once by Dispose. Every entry point and queued callback checks it, because callers may be
    /// on other threads than the dispatcher.
    /// </summary>
    private int _disposed;

    public EditorPerformanceState State { get; } = new();

    public EditorPerformanceCoordinator(
        MainViewModel owner,
        Dispatcher dispatcher,
        Action<string> notifyPropertyChanged)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _notifyPropertyChanged =
            notifyPropertyChanged ?? throw new ArgumentNullException(nameof(notifyPropertyChanged));
    }

    /// <summary>
    /// Coalesces high-frequency image streamer changes into one background-priority refresh of
    /// cache bytes, job count, media loading activity and telemetry.
    /// </summary>
    public void QueueStreamerUiRefresh()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Exchange returns the old value, so a call made while a callback is already queued stops
        // here and is covered by that callback.
        if (Interlocked.Exchange(ref _streamerUiRefreshPending, 1) == 1)
            return;

        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before the work runs, so a streamer change that arrives during
            // this callback queues a fresh one instead of being lost.
            Interlocked.Exchange(ref _streamerUiRefreshPending, 0);
            if (Volatile.Read(ref _disposed) != 0)
                return;

            Notify(nameof(MainViewModel.CacheBytes));
            Notify(nameof(MainViewModel.JobQueueCount));
            RefreshMediaLoadingStatusActivity();

            // Queue/load bookkeeping can change continuously during startup; keep it current
            // through the debounced telemetry refresh.
            RefreshTelemetry();
        }));
    }

    public void ReportRenderedVisibleMediaCount(int renderedVisibleMediaCount)
    {
        // Negative counts clamp to 0. An unchanged count triggers no refresh.
        int normalized = Math.Max(0, renderedVisibleMediaCount);
        if (_renderedVisibleMediaCount == normalized)
            return;

        _renderedVisibleMediaCount = normalized;
        RefreshTelemetry();
    }

    /// <summary>
    /// Receives packed fast-open counters after its active/visible metrics change.
    /// Only an actual change queues a debounced telemetry refresh.
    /// </summary>
    public void ReportPackedFastOpenMetrics(
        bool isActive,
        int visibleMediaCount,
        int priorityMediaCount,
        int previewOnlyMediaCount)
    {
        int visible = Math.Max(0, visibleMediaCount);
        int priority = Math.Max(0, priorityMediaCount);
        int previewOnly = Math.Max(0, previewOnlyMediaCount);
        if (_fastOpenActive == isActive
            && _fastOpenVisibleMediaCount == visible
            && _fastOpenPriorityMediaCount == priority
            && _fastOpenPreviewOnlyMediaCount == previewOnly)
        {
            return;
        }

        _fastOpenActive = isActive;
        _fastOpenVisibleMediaCount = visible;
        _fastOpenPriorityMediaCount = priority;
        _fastOpenPreviewOnlyMediaCount = previewOnly;
        RefreshTelemetry();
    }

    public void Initialize()
    {
        State.UseVirtualizedPanels = true;
        State.UseDeferredOutlinerSearch = true;
        State.OutlinerSearchDelayMs = _owner.Board.OutlinerSearchDelayMs;
        // The first refresh runs right away, after Refresh has marked the video cache dirty.
        Refresh(immediate: true);
    }

    public void Refresh(bool immediate = false)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Invalidate the cached video-item set on structural mutation, so telemetry refreshes
        // reuse the set instead of walking every board item.
        Interlocked.Exchange(ref _videoItemsDirty, 1);

        if (immediate)
        {
            RefreshImmediately();
            return;
        }

        QueueStructuralRefresh();
    }

    public void RefreshTelemetry(bool immediate = false)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        if (immediate)
        {
            RefreshImmediately();
            return;
        }

        // Hands RefreshCore to the debouncer that was built with a 90 ms delay at background
        // priority.
        _telemetryRefreshDebouncer.Debounce(RefreshCore);
    }

    private void RefreshImmediately()
    {
        // RefreshCore touches view-model state, so a call from another thread falls back to a
        // queued background refresh.
        if (!_dispatcher.CheckAccess())
        {
            QueueStructuralRefresh();
            return;
        }

        // Clears any queued structural refresh. When that callback runs, it sees 0 and skips a
        // duplicate RefreshCore.
        Interlocked.Exchange(ref _structuralRefreshPending, 0);
        RefreshCore();
    }

    private void QueueStructuralRefresh()
    {
        // Once dispatcher shutdown has begun, nothing is queued.
        if (Volatile.Read(ref _disposed) != 0
            || _dispatcher.HasShutdownStarted
            || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (Interlocked.Exchange(ref _structuralRefreshPending, 1) == 1)
            return;

        try
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Skips the work when RefreshImmediately or Dispose has already cleared the flag,
                // or when the coordinator has been disposed.
                if (Interlocked.Exchange(ref _structuralRefreshPending, 0) == 0
                    || Volatile.Read(ref _disposed) != 0) return;
                RefreshCore();
            }));
        }
        catch (InvalidOperationException)
        {
            // If BeginInvoke throws, resetting the flag keeps later refreshes from being blocked
            // by a callback that was never queued.
            Interlocked.Exchange(ref _structuralRefreshPending, 0);
        }
    }

    public void TrackWorkspaceRefresh(double elapsedMs)
    {
        State.TrackWorkspaceRefresh(elapsedMs);
        // A workspace timing only affects the status and shell summaries, so only those two are
        // raised.
        Notify(nameof(MainViewModel.PerformanceStatusSummary));
        Notify(nameof(MainViewModel.PerformanceShellSummary));
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Makes a structural callback that is still queued return without refreshing.
        Interlocked.Exchange(ref _structuralRefreshPending, 0);
        _telemetryRefreshDebouncer.Dispose();
        _mediaLoadingStatusActivity?.Dispose();
        _mediaLoadingStatusActivity = null;
        _mediaLoadingPeak = 0;
        _videoItems.Clear();
        _videoItemsBoard = null;
    }

    private void RefreshMediaLoadingStatusActivity()
    {
        ImageStreamingManager streamer = _owner.Streamer;
        // Pending media is the larger of the job queue count and the streamer's combined bitmap,
        // level and pyramid backlog.
        int pendingMedia = Math.Max(
            _owner.JobQueueCount,
            streamer.PendingBitmapCount
                + streamer.PendingLevelCount
                + streamer.PendingPyramidCount);

        // With nothing pending, the status activity ends and the peak resets for the next loading
        // burst.
        if (pendingMedia <= 0)
        {
            _mediaLoadingStatusActivity?.Dispose();
            _mediaLoadingStatusActivity = null;
            _mediaLoadingPeak = 0;
            return;
        }

        // The first nonzero count starts the activity and becomes the peak; no progress is
        // reported on this call.
        if (_mediaLoadingStatusActivity is null)
        {
            _mediaLoadingPeak = pendingMedia;
            _mediaLoadingStatusActivity = _owner.BeginStatusActivity(
                "Loading media",
                EditorStatusActivityPriority.Background,
                detail: FormatMediaLoadingDetail(pendingMedia));
            return;
        }

        _mediaLoadingPeak = Math.Max(_mediaLoadingPeak, pendingMedia);
        // Example: peak 40 and pending 10 give (40 - 10) / 40 = 0.75. If pending rises to 50, the
        // peak becomes 50 and progress drops to 0.
        double progress = _mediaLoadingPeak <= 0
            ? 0d
            : (_mediaLoadingPeak - pendingMedia) / (double)_mediaLoadingPeak;
        _mediaLoadingStatusActivity.Report(
            progress,
            "Loading media",
            FormatMediaLoadingDetail(pendingMedia));
    }

    private void RefreshCore()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        BoardViewModel board = _owner.Board;
        State.OutlinerSearchDelayMs = board.OutlinerSearchDelayMs;

        // Rebuild the cached video set only after a structural Refresh or a board switch;
        // telemetry refreshes reuse it.
        if (!ReferenceEquals(_videoItemsBoard, board)
            || Interlocked.Exchange(ref _videoItemsDirty, 0) != 0)
        {
            _videoItemsBoard = board;
            _videoItems.Clear();
            foreach (ImageItemViewModel item in board.Items)
            {
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Video)
                    _videoItems.Add(item);
            }
        }

        int videoCount = _videoItems.Count;
        // Only items with CanPlayVideo count as active; posterless counts just active items
        // without a poster. The inactive figure passed below is videoCount minus activeVideoCount.
        int activeVideoCount = 0;
        int posterlessVideoCount = 0;
        foreach (ImageItemViewModel item in _videoItems)
        {
            if (!item.CanPlayVideo)
                continue;

            activeVideoCount++;
            if (!item.HasVideoPoster)
                posterlessVideoCount++;
        }

        VideoPlaybackCoordinator playback = _owner.VideoPlayback;
        // The playback coordinator's active-item and live-player flags are passed as 0 or 1
        // counts.
        State.Update(
            board,
            AppLog.Count,
            _owner.RecentFiles.Count,
            _owner.JobQueueCount,
            _owner.FloatingWorkspaceWindowCount,
            _owner.ActiveWorkspaceLayoutId,
            videoCount,
            activeVideoCount,
            posterlessVideoCount,
            videoCount - activeVideoCount,
            playback.HasActiveItem ? 1 : 0,
            playback.HasLivePlayer ? 1 : 0,
            playback.IsSuspended,
            playback.SuspendReason);

        ImageStreamingManager streamer = _owner.Streamer;
        // The fast-open and rendered counts are the last values reported to this coordinator; the
        // streamer backlog is read at this moment.
        State.TrackPackedFastOpen(
            _fastOpenActive,
            _fastOpenVisibleMediaCount,
            _fastOpenPriorityMediaCount,
            _fastOpenPreviewOnlyMediaCount,
            _renderedVisibleMediaCount,
            streamer.PendingBitmapCount,
            streamer.PendingLevelCount,
            streamer.PendingPyramidCount);

        Notify(nameof(MainViewModel.Performance));
        Notify(nameof(MainViewModel.PerformanceStatusSummary));
        Notify(nameof(MainViewModel.PerformanceOutlinerSummary));
        Notify(nameof(MainViewModel.PerformanceShellSummary));
    }

    private void Notify(string propertyName)
    {
        _notifyPropertyChanged(propertyName);
    }

    private static string FormatMediaLoadingDetail(int pending)
    {
        // The singular wording applies only to exactly 1. Zero never reaches here, because
        // RefreshMediaLoadingStatusActivity returns earlier when nothing is pending.
        return pending == 1 ? "1 preview remaining" : $"{pending} previews remaining";
    }
}
