using System;
using System.IO;
using System.Windows.Media;

namespace InRef.Services;

/// <summary>
/// The WPF audio backend: one MediaPlayer, used on the thread that created it. Opening is
/// asynchronous and ends in Opened or Failed.
/// </summary>
internal sealed class WpfAudioPlaybackBackend : IAudioPlaybackBackend
{
    private readonly MediaPlayer _player = new();
    private bool _disposed;

    public WpfAudioPlaybackBackend()
    {
        _player.MediaOpened += OnMediaOpened;
        _player.MediaEnded += OnMediaEnded;
        _player.MediaFailed += OnMediaFailed;
    }

    public event EventHandler<AudioBackendOpenedEventArgs>? Opened;
    public event EventHandler? Ended;
    public event EventHandler<AudioBackendFailedEventArgs>? Failed;

    public double PositionSeconds
    {
        get => _player.Position.TotalSeconds;
        set => _player.Position = TimeSpan.FromSeconds(double.IsFinite(value) ? Math.Max(0, value) : 0);
    }

    /// <summary>0 (muted) to 1 (full volume).</summary>
    public double Volume
    {
        get => _player.Volume;
        set => _player.Volume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    }

    public void Open(string path) => _player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));

    public void Play() => _player.Play();

    public void Pause() => _player.Pause();

    public void Stop() => _player.Stop();

    public void Close() => _player.Close();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _player.MediaOpened -= OnMediaOpened;
        _player.MediaEnded -= OnMediaEnded;
        _player.MediaFailed -= OnMediaFailed;
        _player.Close();
    }

    private void OnMediaOpened(object? sender, EventArgs e)
    {
        double? duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : null;
        Opened?.Invoke(this, new AudioBackendOpenedEventArgs(duration, _player.HasAudio));
    }

    private void OnMediaEnded(object? sender, EventArgs e) => Ended?.Invoke(this, EventArgs.Empty);

    private void OnMediaFailed(object? sender, ExceptionEventArgs e) =>
        Failed?.Invoke(this, new AudioBackendFailedEventArgs(e.ErrorException));
}
