/*
 * Init-only description of a video provider: a display name that defaults to "Video", provider and
 * host kinds, and flags for board playback, poster fetch, mute and loop.
 */
using InRef.ViewModels;

namespace InRef.Services;

public sealed class VideoProviderCapabilities
{
    public string DisplayName { get; init; } = "Video";
    public VideoProviderKind Provider { get; init; }
    public VideoPlaybackHostKind PlaybackHostKind { get; init; }
    public bool SupportsBoardPlayback { get; init; }
    public bool SupportsPosterFetch { get; init; }
    public bool SupportsMute { get; init; }
    public bool SupportsLoop { get; init; }
}
