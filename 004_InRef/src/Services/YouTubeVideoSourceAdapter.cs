/*
 * Defines two adapters that the video provider registry consults. One recognizes YouTube page,
 * short-link, embed, shorts and live URLs and turns them into a canonical watch URL, an embed URL
 * and a thumbnail URL. The other accepts supported direct video files or URLs. Parsing yields a
 * VideoSourceDescriptor, while poster lookup and navigation building read a board item's stored
 * video fields. The YouTube navigation URL is rebuilt from the item's embed or page URL with
 * player options, mute, start position and loop settings set in the query, while the direct
 * adapter returns a local path or absolute URL and never supplies a remote poster.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services;

internal sealed class YouTubeVideoSourceAdapter : IVideoSourceAdapter
{
    public VideoProviderKind Provider => VideoProviderKind.YouTube;

    public bool TryParse(string raw, out VideoSourceDescriptor descriptor)
    {
        descriptor = new VideoSourceDescriptor();
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        var host = (uri.Host ?? string.Empty).Trim().ToLowerInvariant();
        if (host.StartsWith("www."))
            host = host.Substring(4);
        if (host.StartsWith("m."))
            host = host.Substring(2);

        string? videoId = null;
        // Short links carry the id as the first path segment; for example, youtu.be/abc123 gives
        // abc123, subject to the id check below.
        if (host == "youtu.be")
        {
            videoId = FirstPathSegment(uri.AbsolutePath);
        }
        else if (host == "youtube.com" ||
                 host.EndsWith(".youtube.com", StringComparison.Ordinal) ||
                 host == "youtube-nocookie.com" ||
                 host.EndsWith(".youtube-nocookie.com", StringComparison.Ordinal))
        {
            // Any subdomain of youtube.com or youtube-nocookie.com counts. /watch reads the v
            // query parameter, /embed/, /shorts/ and /live/ take the next path segment, and other
            // paths leave the id null.
            var segments = GetPathSegments(uri.AbsolutePath);
            if (segments.Length > 0)
            {
                if (segments[0].Equals("watch", StringComparison.OrdinalIgnoreCase))
                {
                    videoId = GetQueryParameter(uri.Query, "v");
                }
                else if (segments[0].Equals("embed", StringComparison.OrdinalIgnoreCase) && segments.Length > 1)
                {
                    videoId = segments[1];
                }
                else if (segments[0].Equals("shorts", StringComparison.OrdinalIgnoreCase) && segments.Length > 1)
                {
                    videoId = segments[1];
                }
                else if (segments[0].Equals("live", StringComparison.OrdinalIgnoreCase) && segments.Length > 1)
                {
                    videoId = segments[1];
                }
            }
        }

        // Every branch ends at this check. A missing or malformed id rejects the URL, so the
        // registry can offer it to the next adapter.
        if (!VideoUrlParser.IsValidYouTubeId(videoId))
            return false;

        var normalizedId = videoId!;
        // Every accepted URL shape normalizes to the same canonical, embed and poster forms, and
        // the embed URL starts with autoplay off.
        descriptor = new VideoSourceDescriptor
        {
            SourceKind = VideoSourceKind.WebEmbed,
            Provider = VideoProviderKind.YouTube,
            PlaybackHostKind = VideoPlaybackHostKind.WebViewEmbed,
            OriginalUrl = trimmed,
            CanonicalUrl = $"https://www.youtube.com/watch?v={normalizedId}",
            EmbedUrl = $"https://www.youtube.com/embed/{normalizedId}?autoplay=0&rel=0&modestbranding=1&playsinline=1",
            VideoId = normalizedId,
            PosterUrl = $"https://i.ytimg.com/vi/{normalizedId}/hqdefault.jpg",
            SuggestedTitle = string.Empty
        };
        return true;
    }

    public string? TryGetPosterRemoteUrl(ImageItemViewModel item)
    {
        if (item == null ||
            item.Kind != ImageItemViewModel.BoardObjectKind.Video ||
            item.VideoProvider != VideoProviderKind.YouTube)
        {
            return null;
        }

        // An explicit poster path that passes the public fetch policy wins over the derived
        // thumbnail URL.
        if (PublicHttpFetchPolicy.TryValidateUri(item.VideoPosterPath?.Trim(), out var explicitPosterUri))
            return explicitPosterUri.AbsoluteUri;

        return VideoUrlParser.IsValidYouTubeId(item.VideoId)
            ? $"https://i.ytimg.com/vi/{item.VideoId}/hqdefault.jpg"
            : null;
    }


    public string BuildNavigationUrl(ImageItemViewModel item, bool autoplayRequested)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return string.Empty;

        // Prefers the embed URL. Starting from a watch URL keeps that page address and only
        // rebuilds its query.
        var current = !string.IsNullOrWhiteSpace(item.VideoEmbedUrl) ? item.VideoEmbedUrl : item.VideoUrl;
        if (string.IsNullOrWhiteSpace(current) || !Uri.TryCreate(current, UriKind.Absolute, out var uri))
            return string.Empty;

        // Starts from the URL's existing query and sets the player options on top of it.
        var query = VideoUrlParser.ParseQuery(uri.Query);
        VideoUrlParser.SetQuery(query, "autoplay", autoplayRequested ? "1" : "0");
        VideoUrlParser.SetQuery(query, "playsinline", "1");
        VideoUrlParser.SetQuery(query, "controls", "0");
        VideoUrlParser.SetQuery(query, "disablekb", "1");
        VideoUrlParser.SetQuery(query, "fs", "0");
        VideoUrlParser.SetQuery(query, "rel", "0");
        VideoUrlParser.SetQuery(query, "modestbranding", "1");
        VideoUrlParser.SetQuery(query, "origin", VideoProviderRegistry.EmbedClientOrigin);
        VideoUrlParser.SetQuery(query, "widget_referrer", VideoProviderRegistry.EmbedClientReferer);

        if (item.VideoMuted)
            VideoUrlParser.SetQuery(query, "mute", "1");

        // Start is the whole seconds of the last position; for example, 75.9 gives start=75, and
        // positions under one second are omitted.
        if (item.VideoLastPlaybackPositionSeconds is { } start && start >= 1)
            VideoUrlParser.SetQuery(query, "start", ((int)Math.Floor(start)).ToString(CultureInfo.InvariantCulture));

        // When the item has no stored video id, only loop=1 is set.
        if (item.VideoLoop)
        {
            VideoUrlParser.SetQuery(query, "loop", "1");
            if (!string.IsNullOrWhiteSpace(item.VideoId))
                VideoUrlParser.SetQuery(query, "playlist", item.VideoId);
        }

        // UriBuilder keeps the scheme, host and path and replaces only the query.
        var builder = new UriBuilder(uri)
        {
            Query = VideoUrlParser.BuildQuery(query)
        };
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// The registry reports these for every YouTube item, whatever host kind the item has stored.
    /// </summary>
    public VideoProviderCapabilities Capabilities { get; } = new()
    {
        Provider = VideoProviderKind.YouTube,
        PlaybackHostKind = VideoPlaybackHostKind.WebViewEmbed,
        DisplayName = "YouTube",
        SupportsBoardPlayback = true,
        SupportsPosterFetch = true,
        SupportsMute = true,
        SupportsLoop = true
    };

    private static string? FirstPathSegment(string path)
    {
        return GetPathSegments(path).FirstOrDefault();
    }

    /// <summary>
    /// Drops empty and whitespace-only segments, so "//embed/ abc" yields "embed" and "abc".
    /// </summary>
    private static string[] GetPathSegments(string path)
    {
        return (path ?? string.Empty)
            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Finds the first key that matches case-insensitively after percent-decoding. If that first
    /// match has an empty value, it returns null without scanning further, so "?v=&amp;v=abc" gives
    /// null.
    /// </summary>
    private static string? GetQueryParameter(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(key))
            return null;

        var trimmed = query.StartsWith("?", StringComparison.Ordinal) ? query.Substring(1) : query;
        foreach (var pair in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 0)
                continue;
            var name = Uri.UnescapeDataString(parts[0] ?? string.Empty);
            if (!string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                continue;
            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1] ?? string.Empty) : string.Empty;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        return null;
    }
}

internal sealed class DirectVideoSourceAdapter : IVideoSourceAdapter
{
    public VideoProviderKind Provider => VideoProviderKind.DirectVideo;

    /// <summary>
    /// Accepts anything VideoUrlParser.IsSupportedDirectVideoPath allows. File URIs and plain paths
    /// become LocalFile with a local path, other absolute URIs stay DirectUrl with their
    /// AbsoluteUri, and the title is the file name without extension.
    /// </summary>
    public bool TryParse(string raw, out VideoSourceDescriptor descriptor)
    {
        descriptor = new VideoSourceDescriptor();
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        if (!VideoUrlParser.IsSupportedDirectVideoPath(trimmed))
            return false;

        var normalizedTarget = trimmed;
        var title = string.Empty;
        var sourceKind = VideoSourceKind.DirectUrl;
        try
        {
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                if (uri.IsFile)
                {
                    normalizedTarget = uri.LocalPath;
                    sourceKind = VideoSourceKind.LocalFile;
                    title = Path.GetFileNameWithoutExtension(uri.LocalPath) ?? string.Empty;
                }
                else
                {
                    normalizedTarget = uri.AbsoluteUri;
                    title = Path.GetFileNameWithoutExtension(uri.AbsolutePath) ?? string.Empty;
                }
            }
            else
            {
                // Relative paths are resolved against the current directory.
                normalizedTarget = Path.GetFullPath(trimmed);
                sourceKind = VideoSourceKind.LocalFile;
                title = Path.GetFileNameWithoutExtension(normalizedTarget) ?? string.Empty;
            }
        }
        catch
        {
            // If GetFullPath throws, sourceKind stays DirectUrl and the title stays empty.
            normalizedTarget = trimmed;
        }

        descriptor = new VideoSourceDescriptor
        {
            SourceKind = sourceKind,
            Provider = VideoProviderKind.DirectVideo,
            PlaybackHostKind = VideoPlaybackHostKind.DirectMedia,
            OriginalUrl = trimmed,
            CanonicalUrl = normalizedTarget,
            EmbedUrl = string.Empty,
            VideoId = string.Empty,
            PosterUrl = string.Empty,
            SuggestedTitle = title
        };
        return true;
    }

    /// <summary>
    /// Direct videos have no remote poster URL; posters for local files come from
    /// VideoThumbnailService's generation path.
    /// </summary>
    public string? TryGetPosterRemoteUrl(ImageItemViewModel item) => null;

    public string BuildNavigationUrl(ImageItemViewModel item, bool autoplayRequested)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return string.Empty;

        // Prefers the materialized packed video, then VideoUrl, then VideoEmbedUrl.
        var target = !string.IsNullOrWhiteSpace(item.PackedVideoMaterializedPath)
            ? item.PackedVideoMaterializedPath
            : !string.IsNullOrWhiteSpace(item.VideoUrl)
                ? item.VideoUrl
                : item.VideoEmbedUrl;
        if (string.IsNullOrWhiteSpace(target))
            return string.Empty;

        target = target.Trim();
        // File URIs become local paths and other absolute URIs are normalized. Non-URI text, such
        // as a relative path, is returned trimmed but unresolved.
        if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
            return uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;

        return target;
    }

    /// <summary>
    /// Poster fetching is not claimed, which matches TryGetPosterRemoteUrl always returning null.
    /// </summary>
    public VideoProviderCapabilities Capabilities { get; } = new()
    {
        Provider = VideoProviderKind.DirectVideo,
        PlaybackHostKind = VideoPlaybackHostKind.DirectMedia,
        DisplayName = "Direct Video",
        SupportsBoardPlayback = true,
        SupportsPosterFetch = false,
        SupportsMute = true,
        SupportsLoop = true
    };
}
