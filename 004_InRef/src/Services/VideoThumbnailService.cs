/*
 * Finds or creates a poster image file for each video board item and caches remote posters on disk
 * under the root directory. TryGetResolvedPosterPath checks, in order, package media, a
 * materialized packed poster, an existing local poster file, packed poster bytes, and finally the
 * disk cache keyed by a SHA-256 of the remote URL. EnsurePosterAvailable runs that lookup, then
 * tries generating a poster from a local video file, then starts a background download guarded by
 * the pending and retry-delay maps. Downloaded and generated posters raise PosterAvailable,
 * marshalled to the WPF dispatcher when it runs on another thread. RefreshPoster deletes cached
 * files and restarts the same flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Semantic facade over video poster assets and local poster generation.
/// </summary>
public sealed class VideoThumbnailService : IDisposable
{
    /// <summary>
    /// Limits for downloaded and cached remote posters: file size in bytes, a per-dimension pixel
    /// limit, and a total pixel count.
    /// </summary>
    internal const long MaximumRemotePosterBytes = 16777216L;
    internal const int MaximumRemotePosterDimension = 8192;
    internal const long MaximumRemotePosterPixels = 16777216L;

    private readonly string _rootDir;
    private readonly InRefVideoPosterService _localPosterService = new();
    /// <summary>
    /// Maps a remote URL to the cache file that satisfied it; both lookups and completed downloads
    /// fill it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _resolvedByRemoteUrl = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Acts as a set of URLs with a download in flight. TryAdd is the gate, so each URL has at most
    /// one download at a time, and the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pendingByRemoteUrl = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Earliest UTC time a failed URL may be retried. A failure sets it three minutes ahead, and a
    /// success or a refresh clears it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _retryNotBeforeUtc = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Carries no arguments, so subscribers must query poster paths again to see what changed.
    /// </summary>
    public event Action? PosterAvailable;

    public VideoThumbnailService(string rootDir)
    {
        // Creates the cache directory up front; Directory.CreateDirectory does nothing when the
        // directory already exists.
        _rootDir = rootDir ?? throw new ArgumentNullException(nameof(rootDir));
        Directory.CreateDirectory(_rootDir);
    }

    public string? TryGetResolvedPosterPath(ImageItemViewModel item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return null;

        // Package media sources are returned as-is, without any file check.
        var preferredPoster = item.GetPreferredVideoPosterSource();
        if (InRefPackageMediaSource.IsPackageMediaSource(preferredPoster))
            return preferredPoster;

        if (!string.IsNullOrWhiteSpace(item.PackedPosterMaterializedPath) &&
            File.Exists(item.PackedPosterMaterializedPath))
        {
            return item.PackedPosterMaterializedPath;
        }

        if (TryGetExistingLocalPath(item.VideoPosterPath, out var existingPath))
            return existingPath;

        // This is not a pure lookup: it may write packed poster bytes to disk and update the
        // item's poster path properties.
        var materializedPackedPoster = TryMaterializePackedPoster(item);
        if (!string.IsNullOrWhiteSpace(materializedPackedPoster))
            return materializedPackedPoster;

        var remoteUrl = VideoProviderRegistry.TryGetPosterRemoteUrl(item);
        if (string.IsNullOrWhiteSpace(remoteUrl))
            return null;

        // The cached mapping is checked again because the file may have been deleted or replaced
        // since it was recorded.
        if (_resolvedByRemoteUrl.TryGetValue(remoteUrl, out var resolvedPath) &&
            IsExistingRemoteCacheCandidate(resolvedPath))
            return resolvedPath;

        var fileKey = ComputeRemoteKey(remoteUrl);
        try
        {
            // Probes each known extension because the downloader picks the extension from the
            // response media type, which this lookup does not know.
            foreach (var extension in CacheExtensions)
            {
                var candidate = Path.Combine(_rootDir, fileKey + extension);
                if (!IsExistingRemoteCacheCandidate(candidate))
                    continue;

                _resolvedByRemoteUrl[remoteUrl] = candidate;
                return candidate;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns immediately. A remote download runs fire-and-forget and reports completion through
    /// PosterAvailable.
    /// </summary>
    public void EnsurePosterAvailable(ImageItemViewModel item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return;

        if (TryGetResolvedPosterPath(item) != null)
            return;

        // A local video file gets a generated poster instead of a remote fetch.
        if (TryEnsureLocalPoster(item))
            return;

        var remoteUrl = VideoProviderRegistry.TryGetPosterRemoteUrl(item);
        if (string.IsNullOrWhiteSpace(remoteUrl))
            return;
        // Skips URLs that are still inside their post-failure delay.
        if (_retryNotBeforeUtc.TryGetValue(remoteUrl, out var notBeforeUtc) && notBeforeUtc > DateTime.UtcNow)
            return;

        if (!_pendingByRemoteUrl.TryAdd(remoteUrl, 0))
            return;

        // The task is discarded; DownloadPosterAsync catches its own exceptions and clears the
        // pending entry in finally.
        _ = DownloadPosterAsync(remoteUrl);
    }

    /// <summary>
    /// Returns true once a local poster is regenerated or a remote refresh is started, not when a
    /// new poster actually exists. It returns false only for non-video items, or when local
    /// generation fails and there is no remote URL.
    /// </summary>
    public bool RefreshPoster(ImageItemViewModel item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return false;

        if (TryEnsureLocalPoster(item, forceRefresh: true))
            return true;

        var remoteUrl = VideoProviderRegistry.TryGetPosterRemoteUrl(item);
        if (string.IsNullOrWhiteSpace(remoteUrl))
            return false;

        // Deletes the file this URL last resolved to, then every key-named candidate, so the next
        // lookup cannot hit the old poster.
        if (_resolvedByRemoteUrl.TryGetValue(remoteUrl, out var currentPath))
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(currentPath) && File.Exists(currentPath))
                    File.Delete(currentPath);
            }
            catch
            {
            }
        }

        var refreshKey = ComputeRemoteKey(remoteUrl);
        foreach (var extension in CacheExtensions)
        {
            try { File.Delete(Path.Combine(_rootDir, refreshKey + extension)); } catch { }
        }

        // Clearing the retry delay lets the refresh download at once, even right after a failure.
        _resolvedByRemoteUrl.TryRemove(remoteUrl, out _);
        _retryNotBeforeUtc.TryRemove(remoteUrl, out _);
        // TryGetResolvedPosterPath may still find a packed or local poster here, in which case no
        // download starts.
        EnsurePosterAvailable(item);
        return true;
    }

    private async Task DownloadPosterAsync(string remoteUrl)
    {
        string? temporaryPath = null;
        try
        {
            var fileKey = ComputeRemoteKey(remoteUrl);
            Directory.CreateDirectory(_rootDir);
            // Downloads to a temporary dot-prefixed file named from the key plus a fresh GUID, so
            // concurrent downloads never share a path. A null result is turned into an exception
            // so the catch block below sets the retry delay.
            var result = await PublicHttpFetchTransport.TryDownloadAsync(
                    _http,
                    remoteUrl,
                    MaximumRemotePosterBytes,
                    AcceptedPosterMediaTypes,
                    mediaType => Path.Combine(_rootDir, $".{fileKey}.{Guid.NewGuid():N}{GetPreferredExtension(mediaType)}"),
                    CancellationToken.None)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("The remote video poster was rejected.");

            temporaryPath = result.FilePath;
            // Checks decoding before the file is moved into place, so an image that fails the
            // check never becomes a cache hit.
            if (!await IsSafeDecodedPosterAsync(temporaryPath).ConfigureAwait(false))
                throw new InvalidDataException("The remote video poster could not be decoded safely.");

            var filePath = Path.Combine(_rootDir, fileKey + GetPreferredExtension(result.MediaType));
            // Overwrites any earlier poster with the same key and extension. Clearing
            // temporaryPath keeps finally from deleting the moved file.
            File.Move(temporaryPath, filePath, overwrite: true);
            temporaryPath = null;
            _resolvedByRemoteUrl[remoteUrl] = filePath;
            _retryNotBeforeUtc.TryRemove(remoteUrl, out _);

            // Raises the event through the UI dispatcher when running off its thread. With no
            // current Application, it is raised on the thread the method is running on.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    PosterAvailable?.Invoke();
                }));
            }
            else
            {
                PosterAvailable?.Invoke();
            }
        }
        catch
        {
            // Any failure, including a rejected download or undecodable data, delays the next
            // attempt for this URL by three minutes.
            _retryNotBeforeUtc[remoteUrl] = DateTime.UtcNow.AddMinutes(3);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(temporaryPath))
            {
                try { File.Delete(temporaryPath); } catch { }
            }
            // Always removed, so a later EnsurePosterAvailable can try again once any delay has
            // passed.
            _pendingByRemoteUrl.TryRemove(remoteUrl, out _);
        }
    }

    internal static async Task<bool> IsSafeDecodedPosterAsync(string path)
        => await BoundedImageIngressPolicy.IsSafeDecodedImageAsync(
                path,
                CancellationToken.None,
                MaximumRemotePosterDimension,
                MaximumRemotePosterPixels)
            .ConfigureAwait(false);

    private static bool TryReadPosterGeometry(string path, out int width, out int height)
        => WicDecode.TryReadPixelSize(path, out width, out height, out _);

    /// <summary>
    /// A cache file counts only if it exists, is between 1 and MaximumRemotePosterBytes long, and
    /// its header gives a pixel size within bounds. Any IO or decode exception counts as no.
    /// </summary>
    private static bool IsExistingRemoteCacheCandidate(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) ||
                !File.Exists(path) ||
                new FileInfo(path).Length is <= 0 or > MaximumRemotePosterBytes ||
                !TryReadPosterGeometry(path, out var width, out var height))
                return false;

            return IsPosterGeometryWithinBounds(width, height);
        }
        catch
        {
            return false;
        }
    }

    internal static bool IsPosterGeometryWithinBounds(int width, int height)
        => BoundedImageIngressPolicy.IsGeometryWithinBounds(
            width,
            height,
            MaximumRemotePosterDimension,
            MaximumRemotePosterPixels);

    private string? TryMaterializePackedPoster(ImageItemViewModel item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return null;

        var bytes = item.GetPackedPosterBytes();
        if (bytes == null || bytes.Length == 0)
            return null;

        // Uses the poster's own asset id, falling back to the item's packed asset id; without
        // either there is no stable file name, so nothing is written.
        var assetId = !string.IsNullOrWhiteSpace(item.PackedPosterAssetId)
            ? item.PackedPosterAssetId
            : item.PackedAssetId;

        if (string.IsNullOrWhiteSpace(assetId))
            return null;

        try
        {
            var outputPath = Path.Combine(_rootDir, assetId + ".png");
            // Rewrites the file only when it is missing or its length differs from the bytes, so
            // repeated calls avoid rewriting it.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length != bytes.Length)
                File.WriteAllBytes(outputPath, bytes);

            item.PackedPosterMaterializedPath = outputPath;

            // Fills VideoPosterPath only when it is empty, so an explicit poster path wins.
            if (string.IsNullOrWhiteSpace(item.VideoPosterPath))
                item.VideoPosterPath = outputPath;

            return outputPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Generates a poster from a local direct-video file. Without forceRefresh, an existing packed
    /// poster ends the work. With forceRefresh, the packed poster is still written but is then
    /// replaced by a freshly generated one.
    /// </summary>
    private bool TryEnsureLocalPoster(ImageItemViewModel item, bool forceRefresh = false)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return false;

        if (!VideoProviderRegistry.TryGetLocalDirectVideoPath(item, out var localPath))
            return false;

        if (!string.IsNullOrWhiteSpace(TryMaterializePackedPoster(item)) && !forceRefresh)
            return true;

        try
        {
            // Requests at least 320 by 180 pixels. For example, an item of 1920x1080 asks for
            // 1920x1080, while one of 0x0 asks for 320x180.
            var bytes = _localPosterService.TryCreatePosterPngBytes(
                localPath,
                Math.Max(320, item.PixelWidth),
                Math.Max(180, item.PixelHeight),
                out _,
                out _);

            if (bytes == null || bytes.Length == 0)
                return false;

            // Stores the bytes on the item, then writes them through TryMaterializePackedPoster so
            // the item's path properties point at the new file.
            item.SetPackedPosterBytes(bytes);
            if (string.IsNullOrWhiteSpace(TryMaterializePackedPoster(item)))
                return false;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    PosterAvailable?.Invoke();
                }));
            }
            else
            {
                PosterAvailable?.Invoke();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An absolute URI counts only as a file URI for an existing file; any other absolute URI
    /// returns false without the plain-path check. Non-URI text is checked as a file path.
    /// </summary>
    private static bool TryGetExistingLocalPath(string? raw, out string localPath)
    {
        localPath = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        try
        {
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                if (uri.IsFile)
                {
                    var path = uri.LocalPath;
                    if (File.Exists(path))
                    {
                        localPath = path;
                        return true;
                    }
                }
                return false;
            }
        }
        catch
        {
        }

        try
        {
            if (File.Exists(trimmed))
            {
                localPath = trimmed;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static string ComputeRemoteKey(string remoteUrl)
    {
        // Returns the lowercase hex SHA-256 of the trimmed URL, a 64-character file name stem, so
        // the same URL always maps to the same cache files.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remoteUrl.Trim()))).ToLowerInvariant();
    }

    /// <summary>
    /// Maps a response media type to a cache file extension, case-insensitively; unknown types get
    /// .img.
    /// </summary>
    private static string GetPreferredExtension(string mediaType)
    {
        return mediaType.ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            _ => ".img"
        };
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Media types passed to the download transport; each one maps to a listed extension in
    /// GetPreferredExtension.
    /// </summary>
    private static readonly HashSet<string> AcceptedPosterMediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/jpeg",
        "image/jpg",
        "image/png",
        "image/webp",
        "image/gif",
        "image/bmp"
    };

    /// <summary>
    /// Extensions that TryGetResolvedPosterPath probes and RefreshPoster deletes, in this order.
    /// </summary>
    private static readonly string[] CacheExtensions = { ".jpg", ".png", ".webp", ".gif", ".bmp" };
    /// <summary>
    /// Shared by all instances, with a 20-second timeout passed to the transport factory.
    /// </summary>
    private static readonly HttpClient _http = PublicHttpFetchTransport.CreateHttpClient(TimeSpan.FromSeconds(20));
}
