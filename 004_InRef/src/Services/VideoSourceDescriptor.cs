/*
 * Immutable result of parsing a video source: provider, playback host kind, original and
 * normalized URLs, embed and poster URLs, video id and suggested title, with every string member
 * defaulting to empty.
 */
namespace InRef.Services;
using InRef.ViewModels;

public sealed class VideoSourceDescriptor
{
    public VideoSourceKind SourceKind { get; init; }

    public VideoProviderKind Provider { get; init; }

    public VideoPlaybackHostKind PlaybackHostKind { get; init; }

    public string OriginalUrl { get; init; } = string.Empty;

    public string CanonicalUrl { get; init; } = string.Empty;

    public string EmbedUrl { get; init; } = string.Empty;

    public string VideoId { get; init; } = string.Empty;

    public string PosterUrl { get; init; } = string.Empty;

    public string SuggestedTitle { get; init; } = string.Empty;
}
