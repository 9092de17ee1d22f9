/*
 * Imports audio files onto board items and turns packed audio assets into playable files on disk.
 * InitializePackedAudio stamps an audio item with name, extension, MIME type, SHA-256 hash and
 * duration taken from a source file. BuildAssetRecords turns that item into a PackedAssetRecord,
 * reusing the blob location of an existing package asset when the item's source resolves to one.
 * MaterializeAssetToPlaybackCache writes an asset's bytes to a content-keyed cache file, checks
 * its hash and records an integrity marker beside it. Plain packages cache under a persistent
 * root, while encrypted packages cache in a per-instance temp session directory that Dispose hands
 * back for deletion.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using InRef.Models;
using InRef.Models.Assets;
using InRef.ViewModels;

namespace InRef.Services.Package;

internal sealed class InRefAudioImportService : IDisposable
{
    /// <summary>
    /// Serves both as the folder name of the default root and as the key under which the disk cache
    /// is touched and sized.
    /// </summary>
    private const string ManagedCacheKey = "packed-audio-playback";
    private readonly string _rootDirectory;
    private readonly string _encryptedSessionsRoot;
    private readonly DiskCacheManager? _diskCache;
    /// <summary>
    /// Created lazily on the first encrypted materialization and reused until Dispose.
    /// </summary>
    private string? _encryptedSessionDirectory;
    /// <summary>
    /// Held open for the life of the session directory and closed in Dispose before the directory
    /// is deleted.
    /// </summary>
    private FileStream? _encryptedSessionLifetimeLock;
    /// <summary>
    /// Zero while live, one after Dispose; an int so Interlocked.Exchange can flip it exactly once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Serializes materialization within this instance; collisions with other processes are handled
    /// by per-operation temp names instead.
    /// </summary>
    private readonly object _materializeLock = new();

    public InRefAudioImportService(string? rootDirectory = null, DiskCacheManager? diskCache = null)
    {
        // A supplied root is made absolute so the containment check in BuildContainedPlaybackPath
        // compares full paths.
        _rootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef",
                "TileCache",
                ManagedCacheKey)
            : Path.GetFullPath(rootDirectory);
        _diskCache = diskCache;
        Directory.CreateDirectory(_rootDirectory);
        // Only the path is computed here; no session directory exists until
        // EnsureEncryptedSessionDirectory runs.
        _encryptedSessionsRoot = Path.Combine(
            Path.GetTempPath(),
            "InRef",
            "PackedAudioPlayback");
    }

    /// <summary>
    /// Throws for a null or non-audio item, but a blank or missing source returns quietly and
    /// leaves the item untouched.
    /// </summary>
    public void InitializePackedAudio(ImageItemViewModel item, string sourcePath)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Audio)
            throw new ArgumentException("The item is not an audio board object.", nameof(item));
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return;

        // An existing asset id is kept, so re-initializing from a new file does not change the
        // item's identity.
        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
            item.PackedAssetId = Guid.NewGuid().ToString("N");

        item.PackedOriginalName = Path.GetFileName(sourcePath);
        item.PackedExtension = Path.GetExtension(sourcePath);
        item.PackedMimeType = AudioFileSupport.GuessMimeType(sourcePath);
        item.PackedContentHash = ComputeHashFromFile(sourcePath);
        item.PackedSourcePathHint = sourcePath;
        // A duration already on the item wins; the file is only probed when none is known.
        item.AudioDurationSeconds ??= AudioFileSupport.TryReadDurationSeconds(sourcePath);
    }

    /// <summary>
    /// Returns at most one record, and an empty list for a null or non-audio item or when no source
    /// can be found; a package reference is tried before a local file path.
    /// </summary>
    public List<PackedAssetRecord> BuildAssetRecords(ImageItemViewModel item)
    {
        var assets = new List<PackedAssetRecord>();
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return assets;
        var candidate = InRefPackageMediaSource.Create(
            item.PackedPackagePath, item.PackedAssetId,
            item.PackedExtension, item.PackedOriginalName);
        if (string.IsNullOrWhiteSpace(candidate) && TryGetLocalAudioPath(item, out var localAudioPath))
            candidate = localAudioPath;
        if (string.IsNullOrWhiteSpace(candidate)) return assets;
        // When the candidate names an audio asset already stored in a package with positive offset
        // and length, that blob location is reused and each non-blank item field overrides the
        // stored value.
        if (InRefPackageMediaSource.TryResolveAsset(candidate, out _, out var historicalAsset) &&
            historicalAsset?.Kind == PackedAssetKind.Audio &&
            historicalAsset.BlobOffset > 0 && historicalAsset.BlobLength > 0)
        {
            assets.Add(new PackedAssetRecord
            {
                PackedAssetId = item.PackedAssetId,
                ContentHash = string.IsNullOrWhiteSpace(item.PackedContentHash) ? historicalAsset.ContentHash : item.PackedContentHash,
                Kind = PackedAssetKind.Audio,
                OriginalName = string.IsNullOrWhiteSpace(item.PackedOriginalName) ? historicalAsset.OriginalName : item.PackedOriginalName,
                MimeType = string.IsNullOrWhiteSpace(item.PackedMimeType) ? historicalAsset.MimeType : item.PackedMimeType,
                Extension = string.IsNullOrWhiteSpace(item.PackedExtension) ? historicalAsset.Extension : item.PackedExtension,
                Duration = item.AudioDurationSeconds ?? historicalAsset.Duration,
                BlobOffset = historicalAsset.BlobOffset, BlobLength = historicalAsset.BlobLength,
                SourcePathHint = candidate,
                TransientEncodedBytes = null
            });
            return assets;
        }

        // Otherwise a record without blob location is built; the item is initialized from the
        // candidate only if it has no id yet and the file exists.
        if (string.IsNullOrWhiteSpace(item.PackedAssetId) && File.Exists(candidate))
            InitializePackedAudio(item, candidate);
        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
            item.PackedAssetId = Guid.NewGuid().ToString("N");
        // With no stored name and no file, the name falls back to id plus extension, so id "ab12"
        // with ".mp3" gives "ab12.mp3".
        var originalName = !string.IsNullOrWhiteSpace(item.PackedOriginalName)
            ? item.PackedOriginalName
            : File.Exists(candidate) ? Path.GetFileName(candidate) : item.PackedAssetId + item.PackedExtension;
        var extension = !string.IsNullOrWhiteSpace(item.PackedExtension)
            ? item.PackedExtension
            : Path.GetExtension(originalName);

        // The hash stays empty when neither the item nor a file supplies one, which later disables
        // hash checking and switches the cache key to the package-based form.
        assets.Add(new PackedAssetRecord
        {
            PackedAssetId = item.PackedAssetId,
            ContentHash = string.IsNullOrWhiteSpace(item.PackedContentHash)
                ? File.Exists(candidate) ? ComputeHashFromFile(candidate) : string.Empty
                : item.PackedContentHash,
            Kind = PackedAssetKind.Audio,
            OriginalName = originalName,
            MimeType = string.IsNullOrWhiteSpace(item.PackedMimeType)
                ? AudioFileSupport.GuessMimeType(originalName)
                : item.PackedMimeType,
            Extension = extension,
            Duration = item.AudioDurationSeconds,
            SourcePathHint = candidate,
            TransientEncodedBytes = null
        });
        return assets;
    }

    public bool TryGetLocalAudioPath(ImageItemViewModel item, out string sourcePath)
    {
        sourcePath = string.Empty;
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return false;
        // The item's own path is tried before the stored hint, and the first that normalizes to an
        // existing local file wins.
        foreach (var candidate in new[] { item.Path, item.PackedSourcePathHint })
        {
            if (TryNormalizeLocalPath(candidate, out sourcePath)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the full path of a verified playback file, reusing a valid cached copy or writing a
    /// new one.
    /// </summary>
    public string MaterializeAssetToPlaybackCache(string packagePath, PackedAssetRecord asset)
    {
        if (string.IsNullOrWhiteSpace(packagePath)) throw new ArgumentException("Package path is required.", nameof(packagePath));
        if (asset == null) throw new ArgumentNullException(nameof(asset));
        if (asset.Kind != PackedAssetKind.Audio) throw new InvalidDataException("The packed asset is not audio.");
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(InRefAudioImportService));

        // The package named in the asset's source hint can differ from packagePath and takes
        // precedence when it exists.
        var ownerPackagePath = ResolveOwnerPackagePath(packagePath, asset);
        if (!File.Exists(ownerPackagePath)) throw new FileNotFoundException("The package containing this audio could not be found.", ownerPackagePath);

        lock (_materializeLock)
        {
            var encrypted = InRefPackageReader.IsEncryptedPackage(ownerPackagePath);
            var cacheRoot = encrypted
                ? EnsureEncryptedSessionDirectory()
                : _rootDirectory;
            var cachedPath = BuildContainedPlaybackPath(cacheRoot, ownerPackagePath, asset);
            var markerPath = cachedPath + ".integrity";
            // A hit needs the file, its marker and a matching hash; the disk cache is only touched
            // for the persistent root, since session directories are not under its management.
            if (IsValidCachedFile(cachedPath, markerPath, asset))
            {
                if (!encrypted) _diskCache?.Touch(ManagedCacheKey);
                return cachedPath;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(cachedPath)!);
            // The cache is shared, so another process may touch a fixed temp name.
            // Use a per-operation path, then atomically replace the deterministic target.
            var writerToken = Guid.NewGuid().ToString("N");
            var workingPath = cachedPath + "." + writerToken + ".tmp";
            var workingMarkerPath = markerPath + "." + writerToken + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite, which the unique token makes unlikely.
                using (var output = new FileStream(
                    workingPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    FileOptions.SequentialScan))
                {
                    // Bytes carried on the record take precedence over reading the blob from the
                    // package.
                    if (asset.TransientEncodedBytes is { Length: > 0 } transient)
                        output.Write(transient, 0, transient.Length);
                    else
                        InRefBlobStore.CopyBlobToStream(ownerPackagePath, asset, output);
                }

                var actualHash = ComputeHashFromFile(workingPath);
                // When the recorded hash is not a 64-character hex string the comparison is
                // skipped and any content is accepted.
                var expectedHash = NormalizeSha256(asset.ContentHash);
                if (!string.IsNullOrWhiteSpace(expectedHash) &&
                    !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The packed audio did not match its recorded content hash.");

                var plaintextLength = new FileInfo(workingPath).Length;
                if (plaintextLength <= 0) throw new InvalidDataException("The packed audio payload was empty.");
                // The data is moved before the marker, so an interruption between the two leaves a
                // missing or stale marker and the next call treats the entry as a miss.
                File.Move(workingPath, cachedPath, overwrite: true);
                File.WriteAllText(workingMarkerPath, BuildIntegrityMarker(actualHash, plaintextLength));
                File.Move(workingMarkerPath, markerPath, overwrite: true);
                if (!encrypted && _diskCache != null)
                {
                    // If the file is gone after the size is recorded, the call throws instead of
                    // returning a path that no longer exists.
                    _diskCache.RecordSize(ManagedCacheKey, _diskCache.ComputeDirSizeBytes(_rootDirectory));
                    if (!File.Exists(cachedPath))
                        throw new IOException("The audio playback cache entry was evicted while it was being created.");
                }
                return cachedPath;
            }
            finally { TryDeleteFile(workingPath); TryDeleteFile(workingMarkerPath); }
        }
    }

    /// <summary>
    /// Rejects package media references and non-file URIs, converts file URIs to local paths and
    /// resolves relative paths against the current directory; any exception yields false.
    /// </summary>
    private static bool TryNormalizeLocalPath(string? raw, out string localPath)
    {
        localPath = string.Empty;
        if (string.IsNullOrWhiteSpace(raw) || InRefPackageMediaSource.IsPackageMediaSource(raw)) return false;
        try
        {
            var candidate = raw.Trim();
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
    /// Tries the given extension, then the original name's; "MP3" becomes ".MP3" and returns ".mp3"
    /// if supported, while entries longer than ten characters, with non-alphanumerics, or
    /// unsupported fall through to ".bin".
    /// </summary>
    private static string NormalizeExtension(string? extension, string originalName)
    {
        foreach (var candidate in new[] { extension, Path.GetExtension(originalName ?? string.Empty) })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var normalized = candidate.Trim();
            if (!normalized.StartsWith(".", StringComparison.Ordinal)) normalized = "." + normalized;
            if (normalized.Length <= 10 && normalized.Skip(1).All(char.IsAsciiLetterOrDigit) &&
                AudioFileSupport.IsSupportedPath("audio" + normalized))
                return normalized.ToLowerInvariant();
        }
        return ".bin";
    }

    /// <summary>
    /// Upper-casing the full path makes differently cased spellings map to one key; sixteen hex
    /// characters keep 64 bits of the hash.
    /// </summary>
    private static string ComputeStableKey(string packagePath)
    {
        var normalized = Path.GetFullPath(packagePath).ToUpperInvariant();
        var bytes = System.Text.Encoding.UTF8.GetBytes(normalized);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash)[..16];
    }

    /// <summary>
    /// Invalid characters become underscores, surrounding spaces and dots are trimmed, and the
    /// result is capped at 80 characters.
    /// </summary>
    private static string MakeSafeFileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim(' ', '.');
        return cleaned.Length <= 80 ? cleaned : cleaned[..80];
    }

    /// <summary>
    /// Sharing write and delete lets other processes keep using the file while it is hashed; the
    /// upper-case hex output matches NormalizeSha256.
    /// </summary>
    private static string ComputeHashFromFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string ResolveOwnerPackagePath(string packagePath, PackedAssetRecord asset)
    {
        if (InRefPackageMediaSource.TryParse(
                asset.SourcePathHint,
                out var hintedPath,
                out _,
                out _) &&
            File.Exists(hintedPath))
        {
            return Path.GetFullPath(hintedPath);
        }
        return Path.GetFullPath(packagePath);
    }

    /// <summary>
    /// Layout is root/prefix/name_key.ext, so hash "3FA9…" with "Intro Song.wav" gives
    /// root/3F/Intro Song_3FA9….wav; without a valid hash the key is the package key plus asset id.
    /// </summary>
    private static string BuildContainedPlaybackPath(
        string cacheRoot,
        string packagePath,
        PackedAssetRecord asset)
    {
        var normalizedHash = NormalizeSha256(asset.ContentHash);
        var safeAssetId = MakeSafeFileName(asset.PackedAssetId);
        if (string.IsNullOrWhiteSpace(safeAssetId)) safeAssetId = "asset";
        var cacheKey = !string.IsNullOrWhiteSpace(normalizedHash)
            ? normalizedHash
            : ComputeStableKey(packagePath) + "_" + safeAssetId;
        var safeName = MakeSafeFileName(Path.GetFileNameWithoutExtension(asset.OriginalName));
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "audio";
        var extension = NormalizeExtension(asset.Extension, asset.OriginalName);
        var prefix = cacheKey.Length >= 2 ? cacheKey[..2] : "00";
        var normalizedRoot = Path.GetFullPath(cacheRoot);
        var path = Path.GetFullPath(Path.Combine(
            normalizedRoot, prefix, safeName + "_" + cacheKey + extension));
        var rootWithSeparator = normalizedRoot.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Rejects any combined path that escapes the cache root after full-path normalization.
        if (!path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The packed audio cache path was invalid.");
        return path;
    }

    /// <summary>
    /// Returns the upper-case form of a 64-character hex string, and empty for anything else.
    /// </summary>
    private static string NormalizeSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var upper = value.Trim().ToUpperInvariant();
        return upper.Length == 64 && upper.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F')
            ? upper
            : string.Empty;
    }

    /// <summary>
    /// Any read or hashing failure counts as a miss, so the entry is rewritten instead of the call
    /// failing.
    /// </summary>
    private static bool IsValidCachedFile(string targetPath, string markerPath, PackedAssetRecord asset)
    {
        try
        {
            if (!File.Exists(targetPath) || !File.Exists(markerPath)) return false;
            var length = new FileInfo(targetPath).Length;
            if (length <= 0) return false;
            var actualHash = ComputeHashFromFile(targetPath);
            var expectedHash = NormalizeSha256(asset.ContentHash);
            if (!string.IsNullOrWhiteSpace(expectedHash) &&
                !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                return false;
            var marker = File.ReadAllText(markerPath);
            return string.Equals(marker, BuildIntegrityMarker(actualHash, length), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// The marker reads "HASH|length"; an empty hash still produces "|length".
    /// </summary>
    private static string BuildIntegrityMarker(string contentHash, long plaintextLength)
        => NormalizeSha256(contentHash) + "|" + plaintextLength;

    /// <summary>
    /// Relies on the caller holding the materialize lock, so only one session is created per
    /// instance.
    /// </summary>
    private string EnsureEncryptedSessionDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_encryptedSessionDirectory))
            return _encryptedSessionDirectory!;
        var session = EncryptedMediaSessionDirectoryPolicy.CreateSession(_encryptedSessionsRoot);
        _encryptedSessionDirectory = session.Directory;
        _encryptedSessionLifetimeLock = session.LifetimeLock;
        return _encryptedSessionDirectory;
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Only the first call cleans up; the lock stream is closed before the session directory is
    /// deleted.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _encryptedSessionLifetimeLock?.Dispose(); } catch { }
        _encryptedSessionLifetimeLock = null;
        EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(
            _encryptedSessionsRoot,
            _encryptedSessionDirectory);
        _encryptedSessionDirectory = null;
    }
}

/// <summary>
/// Carries a packed image's original asset, preview bytes, materialized path, pixel size and
/// unsupported state, each required at initialization.
/// </summary>
internal sealed class InRefPackedImageSnapshot
{
    public required PackedAssetRecord OriginalAsset { get; init; }
    public required byte[] PreviewBytes { get; init; }
    public required string MaterializedPath { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public required bool IsUnsupported { get; init; }
    public required string UnsupportedReason { get; init; }
}

/// <summary>
/// Groups the asset ids, descriptive fields, source stamp and preview data for a packed image as
/// one immutable value.
/// </summary>
internal sealed record InRefPackedImageInitialization(
    string PackedAssetId,
    string PackedPreviewAssetId,
    string OriginalName,
    string Extension,
    string MimeType,
    string ContentHash,
    string SourcePathHint,
    FileStamp SourceStamp,
    byte[] PreviewBytes,
    string PreviewMaterializedPath);
