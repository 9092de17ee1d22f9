using System;

namespace InRef.Services;

/// <summary>
/// Raised when an audio backend has opened its source. DurationSeconds is null when the source
/// reports no natural duration.
/// </summary>
internal sealed class AudioBackendOpenedEventArgs(double? DurationSeconds, bool HasAudio) : EventArgs
{
    public double? DurationSeconds { get; } = DurationSeconds;
    public bool HasAudio { get; } = HasAudio;
}

/// <summary>Raised when an audio backend could not open or play its source.</summary>
internal sealed class AudioBackendFailedEventArgs(Exception? Error) : EventArgs
{
    public Exception? Error { get; } = Error;
}
