/*
 * Routes video-source work to a fixed, ordered list of provider adapters: parsing raw input,
 * choosing a poster URL, building the URL a player navigates to, and reporting capabilities. Each
 * item-based method first rejects null or non-video items. It then looks up the adapter whose
 * Provider matches the item's VideoProvider, and when none matches it falls back to generic rules
 * driven by the item's playback host kind. Parsing tries adapters in array order and the first
 * success wins, so the YouTube adapter claims a URL before the direct-video adapter sees it.
 * Resolving a local direct-video path checks the file system rather than asking an adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.ViewModels;

namespace InRef.Services;

public static class VideoProviderRegistry
{
    /// <summary>
    /// The YouTube adapter writes these values into embed query strings as origin and
    /// widget_referrer.
    /// </summary>
    public const string EmbedClientOrigin = "https://app.example";
    public const string EmbedClientReferer = "https://app.example/";

    /// <summary>
    /// Order matters: TryParse stops at the first adapter that accepts the input, and FindAdapter
    /// returns the first adapter with a matching Provider.
    /// </summary>
    private static readonly IVideoSourceAdapter[] _adapters = new IVideoSourceAdapter[]
    {
        new YouTubeVideoSourceAdapter(),
        new DirectVideoSourceAdapter()
    };

    /// <summary>
    /// Built once during type initialization and relies on _adapters being declared above it, since
    /// static initializers run in textual order. It lists only registered providers, not the
    /// fallback capabilities GetCapabilities can synthesize.
    /// </summary>
    public static IReadOnlyList<VideoProviderCapabilities> RegisteredCapabilities { get; } = _adapters
        .Select(a => a.Capabilities)
        .ToArray();

    public static bool TryParse(string raw, out VideoSourceDescriptor descriptor)
    {
        // The out value is never null; on failure callers get an empty descriptor.
        descriptor = new VideoSourceDescriptor();
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        foreach (var adapter in _adapters)
        {
            if (adapter.TryParse(trimmed, out descriptor))
                return true;
        }

        // Replaces whatever the last failing adapter left in the out parameter.
        descriptor = new VideoSourceDescriptor();
        return false;
    }


    public static string? TryGetPosterRemoteUrl(ImageItemViewModel item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return null;

        var adapter = FindAdapter(item.VideoProvider);
        // Prefers the adapter's poster URL, then the item's VideoPosterPath, and each must pass
        // PublicHttpFetchPolicy.TryValidateUri. When the first does not validate, the second is
        // tried. The result is the validated AbsoluteUri, or null when neither validates.
        return PublicHttpFetchPolicy.TryValidateUri(adapter?.TryGetPosterRemoteUrl(item), out var adapterPoster)
            ? adapterPoster.AbsoluteUri
            : PublicHttpFetchPolicy.TryValidateUri(item.VideoPosterPath, out var thumbnailPosterUri)
                ? thumbnailPosterUri.AbsoluteUri
                : null;
    }

    public static string BuildNavigationUrl(ImageItemViewModel item, bool autoplayRequested = false)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return string.Empty;

        var adapter = FindAdapter(item.VideoProvider);
        if (adapter != null)
            return adapter.BuildNavigationUrl(item, autoplayRequested);

        // Fallback for providers with no adapter. Embed hosts use the embed URL and then the page
        // URL, direct-media hosts use the primary URL, and each candidate must look playable or
        // the result is empty.
        return item.VideoPlaybackHostKind switch
        {
            VideoPlaybackHostKind.WebViewEmbed when VideoUrlParser.LooksLikePlayableVideoTarget(item.VideoEmbedUrl) => item.VideoEmbedUrl,
            VideoPlaybackHostKind.WebViewEmbed when VideoUrlParser.LooksLikePlayableVideoTarget(item.VideoUrl) => item.VideoUrl,
            VideoPlaybackHostKind.DirectMedia when VideoUrlParser.LooksLikePlayableVideoTarget(item.VideoPrimaryUrl) => item.VideoPrimaryUrl,
            _ => string.Empty
        };
    }

    public static VideoProviderCapabilities GetCapabilities(ImageItemViewModel item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return new VideoProviderCapabilities();

        return GetCapabilities(item.VideoProvider, item.VideoPlaybackHostKind);
    }

    public static VideoProviderCapabilities GetCapabilities(VideoProviderKind provider, VideoPlaybackHostKind hostKind)
    {
        var adapter = FindAdapter(provider);
        if (adapter != null)
            return adapter.Capabilities;

        // Synthesized for providers with no adapter. Board playback is assumed for any host kind
        // except None, mute and loop apply only to WebViewEmbed or DirectMedia, and poster
        // fetching is never claimed.
        return new VideoProviderCapabilities
        {
            Provider = provider,
            PlaybackHostKind = hostKind,
            DisplayName = provider switch
            {
                VideoProviderKind.YouTube => "YouTube",
                VideoProviderKind.DirectVideo => "Direct Video",
                _ => "Video"
            },
            SupportsBoardPlayback = hostKind != VideoPlaybackHostKind.None,
            SupportsPosterFetch = false,
            SupportsMute = hostKind == VideoPlaybackHostKind.WebViewEmbed || hostKind == VideoPlaybackHostKind.DirectMedia,
            SupportsLoop = hostKind == VideoPlaybackHostKind.WebViewEmbed || hostKind == VideoPlaybackHostKind.DirectMedia
        };
    }

    /// <summary>
    /// With the two registered adapters this yields "YouTube (WebViewEmbed), Direct Video
    /// (DirectMedia)".
    /// </summary>
    public static string RegisteredProviderSummary =>
        string.Join(", ", RegisteredCapabilities.Select(c => $"{c.DisplayName} ({c.PlaybackHostKind})"));

    /// <summary>
    /// Succeeds only for direct-video items whose source kind is LocalFile. It tries the
    /// materialized packed copy before VideoUrl and returns the full path of the first one that
    /// exists as a file.
    /// </summary>
    public static bool TryGetLocalDirectVideoPath(ImageItemViewModel item, out string localPath)
    {
        localPath = string.Empty;
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return false;

        if (item.VideoProvider != VideoProviderKind.DirectVideo || item.VideoSourceKind != VideoSourceKind.LocalFile)
            return false;

        foreach (var raw in new[] { item.PackedVideoMaterializedPath, item.VideoUrl })
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            // Input that makes the path APIs throw is skipped, just like a missing file.
            try
            {
                var candidate = raw.Trim();
                // Absolute URIs must be file URIs and are converted to a local path, so http and
                // https URLs are skipped. Any other text is checked as a plain path.
                if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
                {
                    if (!uri.IsFile)
                        continue;

                    candidate = uri.LocalPath;
                }

                if (!System.IO.File.Exists(candidate))
                    continue;

                localPath = System.IO.Path.GetFullPath(candidate);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }
    private static IVideoSourceAdapter? FindAdapter(VideoProviderKind provider)
    {
        // Returns the first match in _adapters order, or null when no adapter handles the
        // provider, which sends callers into their fallback branches.
        return _adapters.FirstOrDefault(a => a.Provider == provider);
    }
}
