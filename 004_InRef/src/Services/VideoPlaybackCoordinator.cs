/*
 * Tracks the single board video that is open in the player: its navigation URL, suspension state,
 * transport state, counters, timestamps and live-render thresholds. Open validates an item, builds
 * its URL and makes it active. Suspend and Resume pause the live player while keeping the item
 * active, and Stop clears all state. Transport commands go out through TransportRequested, tagged
 * with the item Id, and the player reports back through ReportTransportState, which ignores items
 * that are not active. The active item's IsVideoPlayerOpen flag is kept equal to "active and not
 * suspended".
 */
using System.Windows;
using InRef.Foundation;
using InRef.ViewModels;

namespace InRef.Services;

public sealed class VideoPlaybackCoordinator : ObservableObject
{
    private string _activeNavigationUrl = string.Empty;
    private ImageItemViewModel? _activeItem;
    private bool _isSuspended;
    private string _suspendReason = string.Empty;
    private DateTime _lastOpenedUtc = DateTime.MinValue;
    private DateTime _lastSuspendedUtc = DateTime.MinValue;
    private DateTime _lastResumedUtc = DateTime.MinValue;
    private int _suspendCount;
    private int _resumeCount;
    private int _stopCount;
    /// <summary>
    /// These defaults lie inside the ranges the setters clamp to; the fields themselves are never
    /// clamped.
    /// </summary>
    private int _overlaySyncIntervalMs = 90;
    private int _resumeDelayMs = 180;
    private int _minLiveWidthPx = 220;
    private int _minLiveHeightPx = 124;
    private double _minVisibleFraction = 0.6;
    /// <summary>
    /// One-shot autoplay flags set by Open and cleared by either Consume method or by Stop.
    /// </summary>
    private bool _pendingDirectAutoplay;
    private bool _pendingWebAutoplay;
    private bool _isPlaying;
    private double _positionSeconds;
    private double _durationSeconds;

    /// <summary>
    /// Raised by the Request methods; the item Id lets handlers ignore requests meant for a
    /// different video.
    /// </summary>
    public event EventHandler<VideoTransportRequestedEventArgs>? TransportRequested;

    public ImageItemViewModel? ActiveItem
    {
        get => _activeItem;
        // Assigning the same item still refreshes its open flag. Switching items clears the old
        // item's flag before the new one is set.
        private set
        {
            if (ReferenceEquals(_activeItem, value))
            {
                UpdateActiveItemOpenFlag();
                return;
            }

            if (_activeItem is not null)
            {
                _activeItem.IsVideoPlayerOpen = false;
            }

            _activeItem = value;
            UpdateActiveItemOpenFlag();
            Raise(nameof(ActiveItem));
            Raise(nameof(HasActiveItem));
            Raise(nameof(HasLivePlayer));
            Raise(nameof(ActiveNavigationUrl));
            Raise(nameof(ActiveDisplayLabel));
        }
    }

    public bool HasActiveItem => ActiveItem is not null;

    /// <summary>
    /// A live player needs an active item, no suspension and a non-blank URL.
    /// </summary>
    public bool HasLivePlayer => ActiveItem is not null && !IsSuspended && !string.IsNullOrWhiteSpace(ActiveNavigationUrl);

    public string ActiveNavigationUrl
    {
        get => _activeNavigationUrl;
        private set
        {
            // Null becomes empty, so the getter never returns null.
            value ??= string.Empty;
            if (SetField(ref _activeNavigationUrl, value))
            {
                Raise(nameof(HasActiveItem));
                Raise(nameof(HasLivePlayer));
            }
        }
    }

    public string ActiveDisplayLabel => ActiveItem?.VideoDisplayLabel ?? string.Empty;

    public bool IsPlaying
    {
        get => _isPlaying;
        private set => SetField(ref _isPlaying, value);
    }

    public double PositionSeconds
    {
        get => _positionSeconds;
        private set
        {
            // NaN or infinity becomes 0 and negatives are clamped to 0; for example, -3 is stored
            // as 0.
            var normalized = double.IsFinite(value) ? Math.Max(0, value) : 0;
            if (SetField(ref _positionSeconds, normalized))
            {
                Raise(nameof(SeekPositionSeconds));
                Raise(nameof(SeekMaximumSeconds));
                Raise(nameof(TransportTimeLabel));
            }
        }
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        private set
        {
            var normalized = double.IsFinite(value) ? Math.Max(0, value) : 0;
            if (SetField(ref _durationSeconds, normalized))
            {
                Raise(nameof(SeekMaximumSeconds));
                Raise(nameof(TransportTimeLabel));
            }
        }
    }

    public double SeekPositionSeconds
    {
        get => PositionSeconds;
        // Writing here does not store the value directly. It goes through RequestSeek, which
        // clamps the value, updates PositionSeconds and raises a Seek request.
        set => RequestSeek(value);
    }

    /// <summary>
    /// The result is at least 1, so a seek range is never empty, and it grows to fit a position
    /// beyond an unknown duration. For example, duration 0 and position 12 give 12; both at 0 give
    /// 1.
    /// </summary>
    public double SeekMaximumSeconds => Math.Max(1, Math.Max(DurationSeconds, PositionSeconds));

    public string TransportTimeLabel => FormatTime(PositionSeconds) + " / " + FormatTime(DurationSeconds);

    public bool IsSuspended
    {
        get => _isSuspended;
        private set
        {
            // Setting the same value does nothing, so the open flag and HasLivePlayer are only
            // refreshed on a real change.
            if (!SetField(ref _isSuspended, value))
            {
                return;
            }

            UpdateActiveItemOpenFlag();
            Raise(nameof(HasLivePlayer));
        }
    }

    public string SuspendReason
    {
        get => _suspendReason;
        private set => SetField(ref _suspendReason, value ?? string.Empty);
    }

    public DateTime LastOpenedUtc
    {
        get => _lastOpenedUtc;
        private set => SetField(ref _lastOpenedUtc, value);
    }

    public DateTime LastSuspendedUtc
    {
        get => _lastSuspendedUtc;
        private set => SetField(ref _lastSuspendedUtc, value);
    }

    public DateTime LastResumedUtc
    {
        get => _lastResumedUtc;
        private set => SetField(ref _lastResumedUtc, value);
    }

    public int SuspendCount
    {
        get => _suspendCount;
        private set => SetField(ref _suspendCount, Math.Max(0, value));
    }

    public int ResumeCount
    {
        get => _resumeCount;
        private set => SetField(ref _resumeCount, Math.Max(0, value));
    }

    public int StopCount
    {
        get => _stopCount;
        private set => SetField(ref _stopCount, Math.Max(0, value));
    }

    public int OverlaySyncIntervalMs
    {
        get => _overlaySyncIntervalMs;
        // Values are clamped to 33–250 ms; for example, 10 is stored as 33.
        set => SetField(ref _overlaySyncIntervalMs, Math.Clamp(value, 33, 250));
    }

    public int ResumeDelayMs
    {
        get => _resumeDelayMs;
        set => SetField(ref _resumeDelayMs, Math.Clamp(value, 0, 5_000));
    }

    public int MinLiveWidthPx
    {
        get => _minLiveWidthPx;
        set => SetField(ref _minLiveWidthPx, Math.Clamp(value, 64, 4096));
    }

    public int MinLiveHeightPx
    {
        get => _minLiveHeightPx;
        set => SetField(ref _minLiveHeightPx, Math.Clamp(value, 36, 4096));
    }

    public double MinVisibleFraction
    {
        get => _minVisibleFraction;
        set => SetField(ref _minVisibleFraction, Math.Clamp(value, 0.05, 1.0));
    }

    public bool IsActiveItem(ImageItemViewModel? item)
        => item is not null && ActiveItem is not null && ActiveItem.Id == item.Id;

    public bool Open(ImageItemViewModel? item, bool autoplayRequested = false)
    {
        // An item that is invalid or not playable also stops whatever is currently open.
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Video || !item.CanPlayVideo)
        {
            Stop();
            return false;
        }

        // Autoplay is put into the URL only for web-embed hosts; direct media relies on the
        // pending flag instead.
        var url = BuildNavigationUrl(item, autoplayRequested && item.VideoPlaybackHostKind == VideoPlaybackHostKind.WebViewEmbed);
        if (string.IsNullOrWhiteSpace(url))
        {
            Stop();
            return false;
        }

        var now = DateTime.UtcNow;
        // The URL is set before ActiveItem, so the HasLivePlayer notification raised by the
        // ActiveItem setter already sees it.
        ActiveNavigationUrl = url;
        ActiveItem = item;
        _pendingDirectAutoplay = autoplayRequested && item.VideoPlaybackHostKind == VideoPlaybackHostKind.DirectMedia;
        _pendingWebAutoplay = autoplayRequested && item.VideoPlaybackHostKind == VideoPlaybackHostKind.WebViewEmbed;
        IsSuspended = false;
        SuspendReason = string.Empty;
        LastOpenedUtc = now;
        LastResumedUtc = now;
        // This must come after ActiveItem is set, because ReportTransportState ignores inactive
        // items. It seeds position and duration from the item's stored values, in a not-playing
        // state.
        ReportTransportState(item, item.VideoLastPlaybackPositionSeconds ?? 0, item.VideoDurationSeconds ?? 0, false);
        AppLog.Info("VideoPlayback", $"Opened board video: {item.VideoDisplayLabel}");
        return true;
    }

    public bool Suspend(string? reason)
    {
        if (!HasActiveItem)
        {
            return false;
        }

        var normalizedReason = NormalizeReason(reason);
        // Suspending again with the same reason returns false and does not count. A different
        // reason updates the reason and increments SuspendCount again.
        if (IsSuspended && string.Equals(SuspendReason, normalizedReason, StringComparison.Ordinal))
        {
            return false;
        }

        IsSuspended = true;
        IsPlaying = false;
        SuspendReason = normalizedReason;
        LastSuspendedUtc = DateTime.UtcNow;
        SuspendCount++;
        AppLog.Trace("VideoPlayback", $"Suspended board video: {ActiveDisplayLabel} ({normalizedReason})");
        return true;
    }

    public bool Resume()
    {
        if (!HasActiveItem)
        {
            return false;
        }

        // If the player is not suspended, Resume counts as success without changing anything
        // except the open flag.
        if (!IsSuspended)
        {
            UpdateActiveItemOpenFlag();
            return true;
        }

        // A resume is refused within ResumeDelayMs of the last suspend, so the caller must retry.
        // With the default 180 ms, a resume 100 ms after suspending returns false.
        if (ResumeDelayMs > 0)
        {
            var elapsed = DateTime.UtcNow - LastSuspendedUtc;
            if (elapsed.TotalMilliseconds < ResumeDelayMs)
            {
                return false;
            }
        }

        IsSuspended = false;
        SuspendReason = string.Empty;
        LastResumedUtc = DateTime.UtcNow;
        ResumeCount++;
        AppLog.Trace("VideoPlayback", $"Resumed board video: {ActiveDisplayLabel}");
        return true;
    }

    public void Stop()
    {
        // Captured before clearing, because the values below reset what these read.
        var hadState = HasActiveItem || !string.IsNullOrWhiteSpace(ActiveNavigationUrl);
        var label = ActiveDisplayLabel;

        ActiveNavigationUrl = string.Empty;
        _pendingDirectAutoplay = false;
        _pendingWebAutoplay = false;
        IsSuspended = false;
        SuspendReason = string.Empty;
        // Setting ActiveItem to null clears the previous item's IsVideoPlayerOpen through the
        // setter.
        ActiveItem = null;
        IsPlaying = false;
        PositionSeconds = 0;
        DurationSeconds = 0;
        // StopCount and the log entry only happen when something was open, so repeated Stop calls
        // do not add to the count.
        if (hadState)
        {
            StopCount++;
            AppLog.Trace("VideoPlayback", string.IsNullOrWhiteSpace(label)
                ? "Stopped board video."
                : $"Stopped board video: {label}");
        }
    }

    /// <summary>
    /// Checks run in order: active item, then size, then visibility. With the defaults, 200×150
    /// bounds fail on width (below 220) before visibility is checked.
    /// </summary>
    public bool CanRenderLive(Rect bounds, double visibleFraction, out string reason)
    {
        if (!HasActiveItem)
        {
            reason = "No active video";
            return false;
        }

        if (bounds.Width < MinLiveWidthPx || bounds.Height < MinLiveHeightPx)
        {
            reason = "Video is too small on screen";
            return false;
        }

        if (visibleFraction < MinVisibleFraction)
        {
            reason = "Video is mostly off-screen";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Consuming either flag clears both, so autoplay fires at most once per Open.
    /// </summary>
    public bool ConsumePendingDirectAutoplay(ImageItemViewModel? item)
    {
        if (!_pendingDirectAutoplay || !IsActiveItem(item))
        {
            return false;
        }

        _pendingDirectAutoplay = false;
        _pendingWebAutoplay = false;
        return true;
    }

    public bool ConsumePendingWebAutoplay(ImageItemViewModel? item)
    {
        if (!_pendingWebAutoplay || !IsActiveItem(item))
        {
            return false;
        }

        _pendingWebAutoplay = false;
        _pendingDirectAutoplay = false;
        return true;
    }

    /// <summary>
    /// Static, with the same guard as Open; an invalid item yields an empty string instead of a
    /// provider URL.
    /// </summary>
    public static string BuildNavigationUrl(ImageItemViewModel? item, bool autoplayRequested = false)
    {
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Video || !item.CanPlayVideo)
        {
            return string.Empty;
        }

        return VideoProviderRegistry.BuildNavigationUrl(item, autoplayRequested);
    }

    public void RequestTogglePlayPause()
    {
        if (ActiveItem is not null)
        {
            TransportRequested?.Invoke(this, new VideoTransportRequestedEventArgs(
                ActiveItem.Id,
                VideoTransportAction.TogglePlayPause,
                PositionSeconds));
        }
    }

    public void RequestRestart()
    {
        if (ActiveItem is not null)
        {
            TransportRequested?.Invoke(this, new VideoTransportRequestedEventArgs(
                ActiveItem.Id,
                VideoTransportAction.Restart,
                0));
        }
    }

    public void RequestSeek(double seconds)
    {
        if (ActiveItem is null)
        {
            return;
        }

        // When the duration is unknown (0), the seek has no upper bound beyond double.MaxValue.
        var max = DurationSeconds > 0 ? DurationSeconds : double.MaxValue;
        var target = double.IsFinite(seconds) ? Math.Clamp(seconds, 0, max) : 0;
        // The position is updated before the player confirms; a later ReportTransportState
        // replaces it.
        PositionSeconds = target;
        TransportRequested?.Invoke(this, new VideoTransportRequestedEventArgs(
            ActiveItem.Id,
            VideoTransportAction.Seek,
            target));
    }

    public void ReportTransportState(ImageItemViewModel item, double positionSeconds, double durationSeconds, bool isPlaying)
    {
        if (!IsActiveItem(item))
        {
            return;
        }

        PositionSeconds = positionSeconds;
        // A reported duration of 0 or less falls back to the item's stored duration.
        DurationSeconds = durationSeconds > 0 ? durationSeconds : item?.VideoDurationSeconds ?? 0;
        // A suspended player is never shown as playing, even if the host reports playback.
        IsPlaying = isPlaying && !IsSuspended;
    }

    private static string FormatTime(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss")
            : span.ToString(@"m\:ss");
    }

    private void UpdateActiveItemOpenFlag()
    {
        if (_activeItem is not null)
        {
            _activeItem.IsVideoPlayerOpen = !_isSuspended;
        }
    }

    /// <summary>
    /// Blank reasons become a fixed default text, so Suspend's same-reason check compares
    /// consistent text.
    /// </summary>
    private static string NormalizeReason(string? reason)
    {
        var normalized = (reason ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "Video playback suspended" : normalized;
    }
}

/// <summary>
/// Payload for TransportRequested; Restart always carries position 0.
/// </summary>
public sealed record VideoTransportRequestedEventArgs(
    Guid ItemId,
    VideoTransportAction Action,
    double PositionSeconds);
