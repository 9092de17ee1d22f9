/*
 * Disposable audio player contract. It opens by path, has transport calls, and has settable
 * position in seconds and volume. It raises opened, ended and failed events.
 */
using System;

namespace InRef.Services;

internal interface IAudioPlaybackBackend : IDisposable
{
    event EventHandler<AudioBackendOpenedEventArgs>? Opened;
    event EventHandler? Ended;
    event EventHandler<AudioBackendFailedEventArgs>? Failed;

    double PositionSeconds { get; set; }
    double Volume { get; set; }
    void Open(string path);
    void Play();
    void Pause();
    void Stop();
    void Close();
}
