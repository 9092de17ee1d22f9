/*
 * Decides whether a board video item points at a local file and fills in its packing metadata:
 * asset ids, name, extension, MIME type, SHA-256 and a poster. At save time it turns the item into
 * PackedAssetRecord descriptors for the video and its poster. BuildAssetRecords first tries to
 * reuse a blob already stored in a package, found through InRefPackageMediaSource. Otherwise it
 * uses the local file, calling InitializePackedLocalVideo when the item has no asset id yet.
 * MaterializeAssetToCache goes the other way, copying a stored blob into a per-package cache
 * folder under local application data, named by InRefPackedAssetCachePath.
 */
using System.IO;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services.Package
{
    /// <summary>
    /// Prepares packing metadata for local video items and materializes a packed
    /// video blob into a managed cache file so
    /// <see cref="System.Windows.Media.MediaPlayer"/> can open it.
    /// </summary>
    internal sealed class InRefVideoImportService
    {
        /// <summary>
        /// One poster service serves both the insert-time poster in InitializePackedLocalVideo and
        /// the save-time fallback in BuildAssetRecords.
        /// </summary>
        private readonly InRefVideoPosterService _posterService =
            new InRefVideoPosterService();

        /// <summary>
        /// Returns <c>true</c> if the given video item references a local,
        /// packable media file (not RemoteUrl, not YouTube).
        /// </summary>
        public bool IsPackableLocalVideo(ImageItemViewModel item)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return false;

            if (item.VideoProvider != VideoProviderKind.DirectVideo)
                return false;

            if (item.VideoSourceKind != VideoSourceKind.LocalFile)
                return false;

            // This checks that the file exists, so an item of the right kind, provider and source
            // whose file is missing still counts as not packable.
            return TryGetLocalVideoPath(item, out _);
        }

        /// <summary>
        /// Initializes packing metadata and a poster for a local video item.
        /// The actual blob is stored at save time by <see cref="BuildAssetRecords"/>.
        /// </summary>
        public void InitializePackedLocalVideo(
            ImageItemViewModel item,
            string sourcePath,
            int posterWidth,
            int posterHeight)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            // A blank or missing source path returns without touching the item, leaving any
            // earlier metadata as it was.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return;

            // Ids are only created when absent, so repeated calls keep the ids that existing
            // package records already use.
            if (string.IsNullOrWhiteSpace(item.PackedAssetId))
                item.PackedAssetId = Guid.NewGuid().ToString("N");

            if (string.IsNullOrWhiteSpace(item.PackedPosterAssetId))
                item.PackedPosterAssetId = Guid.NewGuid().ToString("N");

            // Unlike the ids, the name, extension and MIME type are overwritten on every call from
            // the current source path.
            item.PackedOriginalName = Path.GetFileName(sourcePath);
            item.PackedExtension    = Path.GetExtension(sourcePath);
            item.PackedMimeType     = GuessMimeType(sourcePath);

            // Set PackedContentHash immediately at insert time.
            item.PackedContentHash = ComputeHashFromFile(sourcePath);

            // Store the original source path as a hint.
            item.PackedSourcePathHint = sourcePath;

            // Store the video title.
            if (string.IsNullOrWhiteSpace(item.VideoTitle))
                item.VideoTitle = Path.GetFileNameWithoutExtension(sourcePath) ?? string.Empty;

            // Generate poster bytes for the overlay and store them in runtime state.
            var existingPoster = item.GetPackedPosterBytes();
            // A poster is rendered only when the item holds none yet, so calling this again does
            // not start another slow frame capture.
            if (existingPoster == null || existingPoster.Length == 0)
            {
                // The encoded size is discarded here; BuildAssetRecords later finds the bytes
                // already in runtime state and derives a size itself.
                var posterBytes = _posterService.TryCreatePosterPngBytes(
                    sourcePath,
                    posterWidth,
                    posterHeight,
                    out _,
                    out _);

                if (posterBytes != null && posterBytes.Length > 0)
                    item.SetPackedPosterBytes(posterBytes);
            }
        }

        /// <summary>
        /// Builds the set of <see cref="PackedAssetRecord"/> descriptors for
        /// a video item: the video itself and, when available, its poster.
        /// </summary>
        public List<PackedAssetRecord> BuildAssetRecords(
            ImageItemViewModel item,
            int posterWidth,
            int posterHeight)
        {
            // Any item that is not a local direct video returns an empty list, so callers can pass
            // every board item.
            var records = new List<PackedAssetRecord>();

            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return records;

            if (item.VideoProvider  != VideoProviderKind.DirectVideo)
                return records;
            if (item.VideoSourceKind != VideoSourceKind.LocalFile)
                return records;

            // ------------------------------------------------
            // Resolve source bytes and the video PackedAssetRecord
            // ------------------------------------------------
            var sourcePath = string.Empty;

            // The package-derived path takes priority; the local file path is used only when this
            // comes back blank.
            string? logicalRecoveryPath = InRefPackageMediaSource.Create(
                item.PackedPackagePath,
                item.PackedAssetId,
                item.PackedExtension,
                item.PackedOriginalName);

            // sourcePath is set only on this route, and the poster step below can render a new
            // poster only when it is set.
            if (string.IsNullOrWhiteSpace(logicalRecoveryPath) &&
                TryGetLocalVideoPath(item, out var existingLocalPath))
            {
                sourcePath = existingLocalPath;
                logicalRecoveryPath = existingLocalPath;
            }

            // Reuse requires a resolved record of kind Video with a positive blob offset and
            // length. The item's own non-blank values win, and the recovered record fills the
            // gaps. The blob location always comes from the recovered record.
            if (!string.IsNullOrWhiteSpace(logicalRecoveryPath) &&
                InRefPackageMediaSource.TryResolveAsset(logicalRecoveryPath, out _, out var recoveryRecord) &&
                recoveryRecord?.Kind == PackedAssetKind.Video &&
                recoveryRecord.BlobOffset > 0 &&
                recoveryRecord.BlobLength > 0)
            {
                records.Add(new PackedAssetRecord
                {
                    PackedAssetId = item.PackedAssetId,
                    ContentHash = string.IsNullOrWhiteSpace(item.PackedContentHash)
                        ? recoveryRecord.ContentHash
                        : item.PackedContentHash,
                    Kind = PackedAssetKind.Video,
                    OriginalName = string.IsNullOrWhiteSpace(item.PackedOriginalName)
                        ? recoveryRecord.OriginalName
                        : item.PackedOriginalName,
                    MimeType = string.IsNullOrWhiteSpace(item.PackedMimeType)
                        ? recoveryRecord.MimeType
                        : item.PackedMimeType,
                    Extension = string.IsNullOrWhiteSpace(item.PackedExtension)
                        ? recoveryRecord.Extension
                        : item.PackedExtension,
                    Width = item.PixelWidth > 0 ? item.PixelWidth : recoveryRecord.Width,
                    Height = item.PixelHeight > 0 ? item.PixelHeight : recoveryRecord.Height,
                    Duration = item.VideoDurationSeconds ?? recoveryRecord.Duration,
                    PosterAssetId = string.IsNullOrWhiteSpace(item.PackedPosterAssetId)
                        ? recoveryRecord.PosterAssetId
                        : item.PackedPosterAssetId,
                    BlobOffset = recoveryRecord.BlobOffset,
                    BlobLength = recoveryRecord.BlobLength,
                    SourcePathHint = logicalRecoveryPath
                });
            }
            else if (File.Exists(logicalRecoveryPath ?? string.Empty))
            {
                // This is reached when the path names an existing file rather than a resolvable
                // package asset, including a package-derived path that did not resolve.
                sourcePath = Path.GetFullPath(logicalRecoveryPath!);

                // The file exists at this point, so InitializePackedLocalVideo fills the hash,
                // name, MIME type and poster instead of returning early.
                if (string.IsNullOrWhiteSpace(item.PackedAssetId))
                    InitializePackedLocalVideo(item, sourcePath, posterWidth, posterHeight);

                // These guards cover an item whose asset id was already set but whose poster id
                // was not.
                if (string.IsNullOrWhiteSpace(item.PackedAssetId))
                    item.PackedAssetId = Guid.NewGuid().ToString("N");

                if (string.IsNullOrWhiteSpace(item.PackedPosterAssetId))
                    item.PackedPosterAssetId = Guid.NewGuid().ToString("N");

                // This record has no blob offset or length; SourcePathHint is the only reference
                // to the video bytes.
                records.Add(new PackedAssetRecord
                {
                    PackedAssetId  = item.PackedAssetId,
                    ContentHash    = string.IsNullOrWhiteSpace(item.PackedContentHash)
                        ? ComputeHashFromFile(sourcePath)
                        : item.PackedContentHash,
                    Kind           = PackedAssetKind.Video,
                    OriginalName   = string.IsNullOrWhiteSpace(item.PackedOriginalName)
                        ? Path.GetFileName(sourcePath)
                        : item.PackedOriginalName,
                    MimeType       = string.IsNullOrWhiteSpace(item.PackedMimeType)
                        ? GuessMimeType(sourcePath)
                        : item.PackedMimeType,
                    Extension      = string.IsNullOrWhiteSpace(item.PackedExtension)
                        ? Path.GetExtension(sourcePath)
                        : item.PackedExtension,
                    Width          = item.PixelWidth,
                    Height         = item.PixelHeight,
                    Duration       = item.VideoDurationSeconds,
                    PosterAssetId  = item.PackedPosterAssetId,
                    SourcePathHint = sourcePath
                });
            }
            else
            {
                // With neither a package asset nor an existing file, no video record exists, so no
                // poster record is built either.
                return records;
            }

            // ------------------------------------------------
            // Resolve poster bytes
            // ------------------------------------------------
            var posterBytes = item.GetPackedPosterBytes();
            // These stay 0 when the poster comes from runtime state, which leads to the derived
            // size below.
            int posterEncodedWidth = 0;
            int posterEncodedHeight = 0;

            if (posterBytes == null || posterBytes.Length == 0)
            {
                // The poster is looked up in the package under its own id with a fixed ".png"
                // extension.
                string? posterLogicalPath = InRefPackageMediaSource.Create(
                    item.PackedPackagePath,
                    item.PackedPosterAssetId,
                    ".png",
                    item.PackedOriginalName);

                if (!string.IsNullOrWhiteSpace(posterLogicalPath) &&
                    InRefPackageMediaSource.TryReadBytes(posterLogicalPath, out var recoveredPosterBytes, out var recoveredPosterRecord) &&
                    recoveredPosterRecord != null)
                {
                    // Unlike a newly rendered poster, recovered bytes are not written back into
                    // the item's runtime state.
                    posterBytes = recoveredPosterBytes;
                    posterEncodedWidth = recoveredPosterRecord.Width;
                    posterEncodedHeight = recoveredPosterRecord.Height;
                }
                else if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    // Rendering is possible only on the local-file route, because the package
                    // route leaves sourcePath empty.
                    posterBytes = _posterService.TryCreatePosterPngBytes(
                        sourcePath,
                        posterWidth,
                        posterHeight,
                        out posterEncodedWidth,
                        out posterEncodedHeight);

                    if (posterBytes != null && posterBytes.Length > 0)
                        item.SetPackedPosterBytes(posterBytes);
                }
            }

            // ------------------------------------------------
            // Add poster asset record if we have bytes
            // ------------------------------------------------
            if (posterBytes == null || posterBytes.Length == 0 ||
                string.IsNullOrWhiteSpace(item.PackedPosterAssetId))
            {
                return records;
            }

            // Example: posterWidth 0 and PixelWidth 1920 give a width of 1920. posterWidth 100
            // gives Max(320, 100) = 320. posterHeight 0 with PixelHeight 0 gives 180.
            if (posterEncodedWidth <= 0 || posterEncodedHeight <= 0)
            {
                var requestedWidth = posterWidth > 0 ? posterWidth : item.PixelWidth;
                var requestedHeight = posterHeight > 0 ? posterHeight : item.PixelHeight;

                posterEncodedWidth = Math.Max(320, requestedWidth);
                posterEncodedHeight = Math.Max(180, requestedHeight);
            }

            // records[0] is the video record added above, so "clip.mp4" yields the poster name
            // "clip.poster.png". The poster bytes travel inline in TransientEncodedBytes rather
            // than as a blob offset.
            records.Add(new PackedAssetRecord
            {
                PackedAssetId      = item.PackedPosterAssetId,
                ContentHash        = ComputeHash(posterBytes),
                Kind               = PackedAssetKind.Poster,
                OriginalName       = Path.GetFileNameWithoutExtension(records[0].OriginalName) + ".poster.png",
                MimeType           = "image/png",
                Extension          = ".png",
                Width              = posterEncodedWidth,
                Height             = posterEncodedHeight,
                TransientEncodedBytes = posterBytes
            });

            return records;
        }

        // --------------------------------------------------------
        // Materialization helpers
        // --------------------------------------------------------

        /// <summary>
        /// Reads the blob for the given asset descriptor from the package and
        /// writes it into a managed cache directory keyed by the package path and
        /// stamp. Returns the local file path inside the cache.
        /// </summary>
        public string MaterializeAssetToCache(
            string packagePath,
            PackedAssetRecord asset)
        {
            if (string.IsNullOrWhiteSpace(packagePath))
                throw new ArgumentException("Package path is required.", nameof(packagePath));
            if (asset == null) throw new ArgumentNullException(nameof(asset));

            // The cache folder key depends on the package's full path, last write ticks and size,
            // so any rewrite that changes the time or size lands in a new folder; older folders
            // are left in place.
            var stamp      = FileStamp.FromPath(packagePath);

            using var sha = System.Security.Cryptography.SHA256.Create();
            var packageKey = BitConverter.ToString(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    Path.GetFullPath(packagePath) + "|" +
                    stamp.LastWriteTicks + "|" +
                    stamp.FileSize)))
                .Replace("-", "").ToLowerInvariant();

            var cacheRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef",
                "PackedMediaCache");
            var cacheDir  = Path.Combine(cacheRoot, packageKey);

            // The name inside the folder comes from the asset id and content hash, so different
            // assets in one package get separate files.
            var cachePath = InRefPackedAssetCachePath.Build(cacheDir, asset, ".bin");

            // If cache file exists and has the right size, reuse it (skip re-extract)
            if (File.Exists(cachePath) &&
                new FileInfo(cachePath).Length == asset.BlobLength)
            {
                return cachePath;
            }

            // The whole blob is held in memory and then written over any existing file at the
            // cache path.
            var blobBytes = InRefBlobStore.ReadBlob(packagePath, asset);
            File.WriteAllBytes(cachePath, blobBytes);

            return cachePath;
        }

        // --------------------------------------------------------
        // Private helpers
        // --------------------------------------------------------

        /// <summary>
        /// Resolves a local file path from a video item.  Checks (in order):
        /// <list type="bullet">
        ///   <item><see cref="ImageItemViewModel.PackedVideoMaterializedPath"/> (a
        ///         materialized cache path)</item>
        ///   <item><see cref="ImageItemViewModel.VideoUrl"/> (original user-selected path)</item>
        /// </list>
        /// </summary>
        public bool TryGetLocalVideoPath(
            ImageItemViewModel item,
            out string sourcePath)
        {
            // sourcePath is empty on every false return.
            sourcePath = string.Empty;

            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return false;

            // Prefer materialized cache path, then original URL
            foreach (var raw in new[] { item.PackedVideoMaterializedPath, item.VideoUrl })
            {
                if (TryNormalizeLocalPath(raw, out sourcePath))
                    return true;
            }

            return false;
        }

        private static bool TryNormalizeLocalPath(string raw, out string localPath)
        {
            localPath = string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var candidate = raw.Trim();
            try
            {
                if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
                {
                    if (!uri.IsFile) return false;
                    candidate = uri.LocalPath;
                }

                if (!File.Exists(candidate)) return false;
                localPath = Path.GetFullPath(candidate);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The extension is compared in lowercase, so ".MP4" also maps to "video/mp4"; anything not
        /// listed maps to the generic binary type.
        /// </summary>
        private static string GuessMimeType(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".mp4"  => "video/mp4",
                ".m4v"  => "video/x-m4v",
                ".webm" => "video/webm",
                ".mov"  => "video/quicktime",
                ".wmv"  => "video/x-ms-wmv",
                ".avi"  => "video/x-msvideo",
                ".mkv"  => "video/x-matroska",
                ".mpg" or ".mpeg" => "video/mpeg",
                _       => "application/octet-stream"
            };
        }

        /// <summary>
        /// Returns 64 uppercase hex characters with the dashes removed, the same format as
        /// ComputeHashFromFile.
        /// </summary>
        private static string ComputeHash(byte[] bytes)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        private static string ComputeHashFromFile(string path)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The wide FileShare lets other processes keep writing to or deleting the file while
            // it is hashed, instead of failing the open.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
}
