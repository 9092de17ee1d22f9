/*
 * Gathers editor metrics that callers push in (outliner figures from a board view model, shell
 * counts, video state and packed fast-open media queues) into bindable properties, and builds
 * display strings from them. Only three tuning settings have public setters; every metric has a
 * private setter and changes only through Update, TrackWorkspaceRefresh, TrackPackedFastOpen or
 * ResetMetrics. Each of these four methods ends with RaiseComputed so that bindings to the derived
 * strings refresh. Before passing values to SetField, the setters clamp counts to zero or above
 * and round durations to two decimals.
 */
using System;
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class EditorPerformanceState : ObservableObject
{
    private bool _useVirtualizedPanels = true;
    private bool _useDeferredOutlinerSearch = true;
    /// <summary>
    /// Starts at 140 ms; the public setter turns negative input into 0, so -50 is stored as 0.
    /// </summary>
    private int _outlinerSearchDelayMs = 140;
    /// <summary>
    /// The outliner fields below are copied from the board in Update and are never computed here,
    /// so the peak row count is whatever the board reports.
    /// </summary>
    private int _visibleOutlinerRowCount;
    private int _totalOutlinerItemCount;
    private int _peakVisibleOutlinerRowCount;
    private bool _isOutlinerSearchPending;
    private double _lastOutlinerRebuildDurationMs;
    private int _outlinerRebuildCount;
    private double _lastWorkspaceSurfaceRefreshDurationMs;
    private int _workspaceSurfaceRefreshCount;
    private int _consoleEntryCount;
    private int _recentFileCount;
    private int _jobQueueCount;
    private int _floatingWorkspaceWindowCount;
    /// <summary>
    /// Starts as "Default"; the ActiveLayoutId setter also maps null or whitespace back to
    /// "Default".
    /// </summary>
    private string _activeLayoutId = "Default";
    private int _totalVideoItemCount;
    private int _playableVideoItemCount;
    private int _posterPendingVideoItemCount;
    private int _unplayableVideoItemCount;
    private int _activeVideoSessionCount;
    private int _liveVideoPlayerCount;
    private bool _isVideoPlaybackSuspended;
    private string _videoSuspendReason = string.Empty;

    /// <summary>
    /// The media fields from here on are written only by TrackPackedFastOpen, so Update leaves them
    /// unchanged.
    /// </summary>
    private bool _isPackedFastOpenActive;
    private int _visibleMediaItemCount;
    private int _prioritizedMediaItemCount;
    private int _previewOnlyMediaItemCount;
    private int _renderedVisibleMediaItemCount;
    private int _pendingPreviewDecodeCount;
    private int _pendingLevelBuildCount;
    private int _pendingPyramidBuildCount;

    public bool UseVirtualizedPanels
    {
        get => _useVirtualizedPanels;
        set => SetField(ref _useVirtualizedPanels, value);
    }

    public bool UseDeferredOutlinerSearch
    {
        get => _useDeferredOutlinerSearch;
        set => SetField(ref _useDeferredOutlinerSearch, value);
    }

    public int OutlinerSearchDelayMs
    {
        get => _outlinerSearchDelayMs;
        set => SetField(ref _outlinerSearchDelayMs, Math.Max(0, value));
    }

    public int VisibleOutlinerRowCount
    {
        get => _visibleOutlinerRowCount;
        private set => SetField(ref _visibleOutlinerRowCount, Math.Max(0, value));
    }

    public int TotalOutlinerItemCount
    {
        get => _totalOutlinerItemCount;
        private set => SetField(ref _totalOutlinerItemCount, Math.Max(0, value));
    }

    public int PeakVisibleOutlinerRowCount
    {
        get => _peakVisibleOutlinerRowCount;
        private set => SetField(ref _peakVisibleOutlinerRowCount, Math.Max(0, value));
    }

    public bool IsOutlinerSearchPending
    {
        get => _isOutlinerSearchPending;
        private set => SetField(ref _isOutlinerSearchPending, value);
    }

    public double LastOutlinerRebuildDurationMs
    {
        get => _lastOutlinerRebuildDurationMs;
        // The value is clamped and then rounded, so 12.3456 is stored as 12.35 and -3 as 0.
        private set => SetField(ref _lastOutlinerRebuildDurationMs, Math.Round(Math.Max(0d, value), 2));
    }

    public int OutlinerRebuildCount
    {
        get => _outlinerRebuildCount;
        private set => SetField(ref _outlinerRebuildCount, Math.Max(0, value));
    }

    public double LastWorkspaceSurfaceRefreshDurationMs
    {
        get => _lastWorkspaceSurfaceRefreshDurationMs;
        private set => SetField(ref _lastWorkspaceSurfaceRefreshDurationMs, Math.Round(Math.Max(0d, value), 2));
    }

    public int WorkspaceSurfaceRefreshCount
    {
        get => _workspaceSurfaceRefreshCount;
        private set => SetField(ref _workspaceSurfaceRefreshCount, Math.Max(0, value));
    }

    public int ConsoleEntryCount
    {
        get => _consoleEntryCount;
        private set => SetField(ref _consoleEntryCount, Math.Max(0, value));
    }

    public int RecentFileCount
    {
        get => _recentFileCount;
        private set => SetField(ref _recentFileCount, Math.Max(0, value));
    }

    public int JobQueueCount
    {
        get => _jobQueueCount;
        private set => SetField(ref _jobQueueCount, Math.Max(0, value));
    }

    public int FloatingWorkspaceWindowCount
    {
        get => _floatingWorkspaceWindowCount;
        private set => SetField(ref _floatingWorkspaceWindowCount, Math.Max(0, value));
    }

    public string ActiveLayoutId
    {
        get => _activeLayoutId;
        // Trims surrounding whitespace, so " Main " is stored as "Main".
        private set => SetField(ref _activeLayoutId, string.IsNullOrWhiteSpace(value) ? "Default" : value.Trim());
    }

    public int TotalVideoItemCount
    {
        get => _totalVideoItemCount;
        private set => SetField(ref _totalVideoItemCount, Math.Max(0, value));
    }

    public int PlayableVideoItemCount
    {
        get => _playableVideoItemCount;
        private set => SetField(ref _playableVideoItemCount, Math.Max(0, value));
    }

    public int PosterPendingVideoItemCount
    {
        get => _posterPendingVideoItemCount;
        private set => SetField(ref _posterPendingVideoItemCount, Math.Max(0, value));
    }

    public int UnplayableVideoItemCount
    {
        get => _unplayableVideoItemCount;
        private set => SetField(ref _unplayableVideoItemCount, Math.Max(0, value));
    }

    public int ActiveVideoSessionCount
    {
        get => _activeVideoSessionCount;
        private set => SetField(ref _activeVideoSessionCount, Math.Max(0, value));
    }

    public int LiveVideoPlayerCount
    {
        get => _liveVideoPlayerCount;
        private set => SetField(ref _liveVideoPlayerCount, Math.Max(0, value));
    }

    public bool IsVideoPlaybackSuspended
    {
        get => _isVideoPlaybackSuspended;
        private set => SetField(ref _isVideoPlaybackSuspended, value);
    }

    public string VideoSuspendReason
    {
        get => _videoSuspendReason;
        // Null becomes an empty string, so VideoSummary's whitespace check can treat a missing
        // reason and a blank reason the same way.
        private set => SetField(ref _videoSuspendReason, value ?? string.Empty);
    }

    public bool IsPackedFastOpenActive
    {
        get => _isPackedFastOpenActive;
        private set => SetField(ref _isPackedFastOpenActive, value);
    }

    public int VisibleMediaItemCount
    {
        get => _visibleMediaItemCount;
        private set => SetField(ref _visibleMediaItemCount, Math.Max(0, value));
    }

    public int PrioritizedMediaItemCount
    {
        get => _prioritizedMediaItemCount;
        private set => SetField(ref _prioritizedMediaItemCount, Math.Max(0, value));
    }

    public int PreviewOnlyMediaItemCount
    {
        get => _previewOnlyMediaItemCount;
        private set => SetField(ref _previewOnlyMediaItemCount, Math.Max(0, value));
    }

    public int RenderedVisibleMediaItemCount
    {
        get => _renderedVisibleMediaItemCount;
        private set => SetField(ref _renderedVisibleMediaItemCount, Math.Max(0, value));
    }

    public int PendingPreviewDecodeCount
    {
        get => _pendingPreviewDecodeCount;
        private set => SetField(ref _pendingPreviewDecodeCount, Math.Max(0, value));
    }

    public int PendingLevelBuildCount
    {
        get => _pendingLevelBuildCount;
        private set => SetField(ref _pendingLevelBuildCount, Math.Max(0, value));
    }

    public int PendingPyramidBuildCount
    {
        get => _pendingPyramidBuildCount;
        private set => SetField(ref _pendingPyramidBuildCount, Math.Max(0, value));
    }

    /// <summary>
    /// The fast-open form lists the three pending queues as decode/level/pyramid, for example
    /// "queue 4/2/1". When fast open is inactive, only the visible and rendered counts appear.
    /// </summary>
    public string PackedFastOpenSummary => IsPackedFastOpenActive
        ? $"Fast open · visible {VisibleMediaItemCount} · hi {PrioritizedMediaItemCount} · preview {PreviewOnlyMediaItemCount} · rendered {RenderedVisibleMediaItemCount} · queue {PendingPreviewDecodeCount}/{PendingLevelBuildCount}/{PendingPyramidBuildCount}"
        : $"Media visible {VisibleMediaItemCount} · rendered {RenderedVisibleMediaItemCount}";

    public string PerformanceMode
    {
        get
        {
            // The tiers are tested from heaviest to lightest, so any single heavy condition wins.
            // With a 15 ms rebuild, 500 items, 3 jobs and no live players, the first block fails
            // and the 10 ms test returns "Balanced". A video count counts toward a tier only while
            // at least one player is live.
            if (LastOutlinerRebuildDurationMs >= 24d
                || TotalOutlinerItemCount >= 1800
                || JobQueueCount >= 24
                || (LiveVideoPlayerCount > 0 && TotalVideoItemCount >= 24))
            {
                return "Performance";
            }

            // Suspended playback alone can raise the mode to "Balanced" but never to
            // "Performance".
            if (LastOutlinerRebuildDurationMs >= 10d
                || TotalOutlinerItemCount >= 800
                || JobQueueCount >= 8
                || (LiveVideoPlayerCount > 0 && TotalVideoItemCount >= 12)
                || IsVideoPlaybackSuspended)
            {
                return "Balanced";
            }

            return "Responsive";
        }
    }

    public string VideoSummary
    {
        get
        {
            // The branches are ordered live, suspended, armed, items present, idle, and the first
            // match wins. Math.Max keeps the session figure at least 1, so 2 live players with 0
            // sessions show as "2/1".
            if (LiveVideoPlayerCount > 0)
            {
                return $"Video live {LiveVideoPlayerCount}/{Math.Max(1, ActiveVideoSessionCount)} · ready {PlayableVideoItemCount}/{TotalVideoItemCount}";
            }

            if (IsVideoPlaybackSuspended)
            {
                // A non-blank reason replaces the ready counts entirely. Without one, the counts
                // are shown instead.
                return string.IsNullOrWhiteSpace(VideoSuspendReason)
                    ? $"Video suspended · ready {PlayableVideoItemCount}/{TotalVideoItemCount}"
                    : "Video suspended · " + VideoSuspendReason;
            }

            if (ActiveVideoSessionCount > 0)
            {
                return $"Video armed · ready {PlayableVideoItemCount}/{TotalVideoItemCount}";
            }

            if (TotalVideoItemCount > 0)
            {
                // When there are both unplayable items and pending posters, only the unplayable
                // count is shown as "links".
                if (UnplayableVideoItemCount > 0)
                {
                    return $"Video ready {PlayableVideoItemCount}/{TotalVideoItemCount} · links {UnplayableVideoItemCount}";
                }

                return PosterPendingVideoItemCount > 0
                    ? $"Video ready {PlayableVideoItemCount}/{TotalVideoItemCount} · posters {PosterPendingVideoItemCount}"
                    : $"Video ready {PlayableVideoItemCount}/{TotalVideoItemCount}";
            }

            return "Video idle";
        }
    }

    /// <summary>
    /// The durations are shown with one decimal here even though they are stored with two, so 12.35
    /// appears as 12.3 or 12.4 depending on formatting.
    /// </summary>
    public string StatusSummary => $"{PerformanceMode} · outliner {LastOutlinerRebuildDurationMs:0.0} ms · workspace {LastWorkspaceSurfaceRefreshDurationMs:0.0} ms · jobs {JobQueueCount} · {VideoSummary} · {PackedFastOpenSummary}";

    public string OutlinerSummary => $"Rows {VisibleOutlinerRowCount}/{TotalOutlinerItemCount} · peak {PeakVisibleOutlinerRowCount} · rebuilds {OutlinerRebuildCount}";

    /// <summary>
    /// Embeds the same fast-open text as StatusSummary, so both strings change whenever
    /// TrackPackedFastOpen runs.
    /// </summary>
    public string ShellSummary => $"Console {ConsoleEntryCount} · recent {RecentFileCount} · floating {FloatingWorkspaceWindowCount} · layout {ActiveLayoutId} · media {PackedFastOpenSummary}";

    public void Update(
        BoardViewModel board,
        int consoleEntries,
        int recentFiles,
        int jobQueueCount,
        int floatingCount,
        string activeLayoutId,
        int totalVideoItems,
        int playableVideoItems,
        int posterPendingVideoItems,
        int unplayableVideoItems,
        int activeVideoSessions,
        int liveVideoPlayers,
        bool isVideoPlaybackSuspended,
        string videoSuspendReason)
    {
        // A null board sets every outliner metric to 0 or false.
        VisibleOutlinerRowCount = board?.VisibleOutlinerRowCount ?? 0;
        TotalOutlinerItemCount = board?.TotalOutlinerItemCount ?? 0;
        PeakVisibleOutlinerRowCount = board?.PeakVisibleOutlinerRowCount ?? 0;
        IsOutlinerSearchPending = board?.IsOutlinerSearchPending ?? false;
        LastOutlinerRebuildDurationMs = board?.LastOutlinerRebuildDurationMs ?? 0d;
        OutlinerRebuildCount = board?.OutlinerRebuildCount ?? 0;
        // Caller values pass through the clamping setters, so a negative count from the caller is
        // stored as 0.
        ConsoleEntryCount = consoleEntries;
        RecentFileCount = recentFiles;
        JobQueueCount = jobQueueCount;
        FloatingWorkspaceWindowCount = floatingCount;
        // Null, empty and whitespace layout ids all end up as "Default" once the setter's own
        // check runs.
        ActiveLayoutId = activeLayoutId ?? "Default";
        TotalVideoItemCount = totalVideoItems;
        PlayableVideoItemCount = playableVideoItems;
        PosterPendingVideoItemCount = posterPendingVideoItems;
        UnplayableVideoItemCount = unplayableVideoItems;
        ActiveVideoSessionCount = activeVideoSessions;
        LiveVideoPlayerCount = liveVideoPlayers;
        IsVideoPlaybackSuspended = isVideoPlaybackSuspended;
        VideoSuspendReason = videoSuspendReason ?? string.Empty;
        // The derived strings have no backing fields, so this call is the only place their change
        // is announced after the metrics are set.
        RaiseComputed();
    }

    public void TrackWorkspaceRefresh(double elapsedMs)
    {
        // Only the latest duration is kept, not a total or an average, and a negative elapsed time
        // is stored as 0.
        LastWorkspaceSurfaceRefreshDurationMs = elapsedMs;
        // Goes through the private setter, so the count passes the same clamp as every other
        // count.
        WorkspaceSurfaceRefreshCount += 1;
        RaiseComputed();
    }

    public void TrackPackedFastOpen(
        bool isActive,
        int visibleMediaItems,
        int prioritizedMediaItems,
        int previewOnlyMediaItems,
        int renderedVisibleMediaItems,
        int pendingPreviewDecodeCount,
        int pendingLevelBuildCount,
        int pendingPyramidBuildCount)
    {
        // This runs independently of Update, so the media state survives Update calls until the
        // next call here.
        IsPackedFastOpenActive = isActive;
        VisibleMediaItemCount = visibleMediaItems;
        PrioritizedMediaItemCount = prioritizedMediaItems;
        PreviewOnlyMediaItemCount = previewOnlyMediaItems;
        RenderedVisibleMediaItemCount = renderedVisibleMediaItems;
        PendingPreviewDecodeCount = pendingPreviewDecodeCount;
        PendingLevelBuildCount = pendingLevelBuildCount;
        PendingPyramidBuildCount = pendingPyramidBuildCount;
        RaiseComputed();
    }

    public void ResetMetrics()
    {
        // Clears only the workspace refresh duration and count. The outliner, video and media
        // figures stay until the next Update or TrackPackedFastOpen.
        LastWorkspaceSurfaceRefreshDurationMs = 0d;
        WorkspaceSurfaceRefreshCount = 0;
        RaiseComputed();
    }

    /// <summary>
    /// Lists every property computed from other values. Any new derived string must be added here,
    /// or bindings to it will go stale.
    /// </summary>
    private void RaiseComputed()
    {
        Raise(nameof(PerformanceMode));
        Raise(nameof(VideoSummary));
        Raise(nameof(PackedFastOpenSummary));
        Raise(nameof(StatusSummary));
        Raise(nameof(OutlinerSummary));
        Raise(nameof(ShellSummary));
    }
}
