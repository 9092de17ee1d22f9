using System;
using System.ComponentModel;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Plays one board audio item at a time through an <see cref="IAudioPlaybackBackend"/>. Play,
/// pause and seek requests made while the source is still opening are remembered and applied
/// when it opens. The item's volume follows live edits, looping items restart at their end, and
/// pausing or stopping records the position on the item so playback resumes there.
/// </summary>
public sealed class AudioPlaybackCoordinator : ObservableObject, IDisposable
{
    private readonly IAudioPlaybackBackend _backend;
    private readonly DispatcherTimer _progressTimer;
    private ImageItemViewModel? _activeItem;
    private bool _isPlaying;
    private bool _isOpening;
    private bool _opened;
    private bool _wantsPlay;
    private double _durationSeconds;
    private double? _pendingSeekSeconds;
    private string? _lastError;
    private bool _disposed;

    public AudioPlaybackCoordinator()
        : this(new WpfAudioPlaybackBackend())
    {
    }

    internal AudioPlaybackCoordinator(IAudioPlaybackBackend backend)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _backend.Opened += OnOpened;
        _backend.Ended += OnEnded;
        _backend.Failed += OnFailed;
        // While playing, progress is re-announced so the card's seek bar moves.
        _progressTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _progressTimer.Tick += (_, _) => Raise(nameof(Progress));
    }

    public ImageItemViewModel? ActiveItem => _activeItem;

    public bool HasActiveItem => _activeItem != null;

    public string? ActiveDisplayLabel => _activeItem?.AudioDisplayLabel;

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (!SetField(ref _isPlaying, value)) return;
            if (_activeItem != null) _activeItem.IsAudioPlaying = value;
            if (value) _progressTimer.Start();
            else _progressTimer.Stop();
            Raise(nameof(PlaybackStateLabel));
        }
    }

    public bool IsOpening
    {
        get => _isOpening;
        private set
        {
            if (SetField(ref _isOpening, value)) Raise(nameof(PlaybackStateLabel));
        }
    }

    /// <summary>The last open or playback failure; cleared when a new source opens.</summary>
    public string? LastError
    {
        get => _lastError;
        private set => SetField(ref _lastError, value);
    }

    public string PlaybackStateLabel => IsOpening ? "Opening"
        : IsPlaying ? "Playing"
        : HasActiveItem ? "Paused"
        : "Stopped";

    /// <summary>Position of the active item as a 0..1 fraction of its duration.</summary>
    public double Progress
    {
        get
        {
            var duration = GetDurationSeconds();
            if (_activeItem == null || duration <= 0) return 0;
            var position = _opened ? _backend.PositionSeconds : _pendingSeekSeconds ?? 0;
            return Math.Clamp(position / duration, 0, 1);
        }
    }

    public bool IsActiveItem(ImageItemViewModel? item) => item != null && ReferenceEquals(item, _activeItem);

    /// <summary>
    /// Stops any other item and opens this one; it starts playing once the backend reports it open,
    /// at the item's saved position unless fromStart is set. False when the source could not be
    /// opened.
    /// </summary>
    public bool OpenAndPlay(ImageItemViewModel item, string path, bool fromStart = false)
    {
        if (_disposed || item == null || string.IsNullOrWhiteSpace(path)) return false;
        Stop(releaseSource: true);
        LastError = null;
        _activeItem = item;
        item.PropertyChanged += OnActiveItemPropertyChanged;
        item.IsAudioPlaybackActive = true;
        _opened = false;
        _durationSeconds = 0;
        _wantsPlay = true;
        // Playback resumes at the item's saved position.
        _pendingSeekSeconds = !fromStart && item.AudioLastPlaybackPositionSeconds is > 0 and var saved ? saved : null;
        IsOpening = true;
        RaiseActiveItemChanged();
        try
        {
            _backend.Volume = item.AudioVolume;
            _backend.Open(path);
        }
        catch (Exception exception)
        {
            Fail(exception);
            return false;
        }
        // A backend that fails at once has already released the item.
        return IsActiveItem(item);
    }

    /// <summary>Starts an inactive item (from its beginning with fromStart), or pauses or resumes the active one.</summary>
    public bool Toggle(ImageItemViewModel item, string path, bool fromStart = false)
    {
        if (_disposed || item == null) return false;
        if (!IsActiveItem(item) || (!_opened && !IsOpening)) return OpenAndPlay(item, path, fromStart);
        if (_wantsPlay)
        {
            Pause();
            return true;
        }
        _wantsPlay = true;
        if (_opened)
        {
            try
            {
                _backend.Play();
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
            IsPlaying = true;
        }
        return true;
    }

    public void Pause()
    {
        _wantsPlay = false;
        if (_activeItem == null) return;
        if (_opened)
        {
            try
            {
                _backend.Pause();
            }
            catch (Exception exception)
            {
                Fail(exception);
                return;
            }
            PersistPosition();
        }
        IsPlaying = false;
    }

    /// <summary>Seeks the active item to a fraction of its duration.</summary>
    public bool SeekFraction(ImageItemViewModel item, double fraction)
    {
        if (!IsActiveItem(item) || !double.IsFinite(fraction)) return false;
        var duration = GetDurationSeconds();
        if (duration <= 0) return false;
        var target = Math.Clamp(fraction, 0, 1) * duration;
        if (_opened)
        {
            try
            {
                _backend.PositionSeconds = target;
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
        }
        else
        {
            _pendingSeekSeconds = target;
        }
        Raise(nameof(Progress));
        return true;
    }

    /// <summary>
    /// Stops playback and, unless persistPosition is false, records the position on the item; with
    /// releaseSource the backend closes its source and no item stays active.
    /// </summary>
    public void Stop(bool releaseSource, bool persistPosition = true)
    {
        var item = _activeItem;
        if (item == null) return;
        _wantsPlay = false;
        if (_opened && persistPosition) PersistPosition();
        try
        {
            if (releaseSource) _backend.Close();
            else _backend.Stop();
        }
        catch (Exception exception)
        {
            AppLog.Warn("Audio", "Stopping audio playback failed.", exception);
        }
        IsPlaying = false;
        if (releaseSource)
            Release();
        else
            Raise(nameof(Progress));
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop(releaseSource: true);
        _disposed = true;
        _progressTimer.Stop();
        _backend.Opened -= OnOpened;
        _backend.Ended -= OnEnded;
        _backend.Failed -= OnFailed;
        _backend.Dispose();
    }

    private void OnOpened(object? sender, AudioBackendOpenedEventArgs args)
    {
        // A late open for a source that was stopped or failed meanwhile is ignored.
        if (_disposed || _activeItem == null || !IsOpening) return;
        IsOpening = false;
        if (!args.HasAudio)
        {
            Fail(new InvalidOperationException("The file does not contain a playable audio stream."));
            return;
        }
        _opened = true;
        _durationSeconds = args.DurationSeconds is > 0 and var seconds && double.IsFinite(seconds) ? seconds : 0;
        try
        {
            if (_pendingSeekSeconds is { } seek && (_durationSeconds <= 0 || seek < _durationSeconds))
                _backend.PositionSeconds = seek;
            _pendingSeekSeconds = null;
            // A pause requested while opening leaves the source open but silent.
            if (_wantsPlay)
            {
                _backend.Play();
                IsPlaying = true;
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
            return;
        }
        Raise(nameof(Progress));
        Raise(nameof(PlaybackStateLabel));
    }

    private void OnEnded(object? sender, EventArgs args)
    {
        var item = _activeItem;
        if (_disposed || item == null) return;
        try
        {
            if (item.AudioLoop && _wantsPlay)
            {
                _backend.PositionSeconds = 0;
                _backend.Play();
                IsPlaying = true;
                return;
            }
            // A clip that played to its end starts from the beginning next time.
            _backend.Stop();
            _backend.PositionSeconds = 0;
        }
        catch (Exception exception)
        {
            Fail(exception);
            return;
        }
        _wantsPlay = false;
        item.AudioLastPlaybackPositionSeconds = 0;
        IsPlaying = false;
        Raise(nameof(Progress));
    }

    private void OnFailed(object? sender, AudioBackendFailedEventArgs args) =>
        Fail(args.Error ?? new InvalidOperationException("Windows reported an unknown audio failure."));

    private void Fail(Exception exception)
    {
        AppLog.Warn("Audio", "Audio playback failed.", exception);
        _wantsPlay = false;
        try
        {
            _backend.Close();
        }
        catch
        {
            // The failed source is released on a best-effort basis.
        }
        IsPlaying = false;
        Release();
        LastError = exception.Message;
    }

    private void Release()
    {
        var item = _activeItem;
        _activeItem = null;
        _opened = false;
        _durationSeconds = 0;
        _pendingSeekSeconds = null;
        IsOpening = false;
        if (item != null)
        {
            item.PropertyChanged -= OnActiveItemPropertyChanged;
            item.IsAudioPlaying = false;
            item.IsAudioPlaybackActive = false;
        }
        RaiseActiveItemChanged();
    }

    private void PersistPosition()
    {
        if (_activeItem == null) return;
        try
        {
            _activeItem.AudioLastPlaybackPositionSeconds = _backend.PositionSeconds;
        }
        catch (Exception exception)
        {
            AppLog.Warn("Audio", "Could not read the audio playback position.", exception);
        }
    }

    private double GetDurationSeconds() =>
        _durationSeconds > 0 ? _durationSeconds : _activeItem?.AudioDurationSeconds ?? 0;

    private void OnActiveItemPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(ImageItemViewModel.AudioVolume) || _activeItem == null) return;
        try
        {
            _backend.Volume = _activeItem.AudioVolume;
        }
        catch (Exception exception)
        {
            AppLog.Warn("Audio", "Could not apply the audio volume.", exception);
        }
    }

    private void RaiseActiveItemChanged()
    {
        Raise(nameof(ActiveItem));
        Raise(nameof(HasActiveItem));
        Raise(nameof(ActiveDisplayLabel));
        Raise(nameof(PlaybackStateLabel));
        Raise(nameof(Progress));
    }
}
