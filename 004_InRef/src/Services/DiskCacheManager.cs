/*
 * Tracks cache folders by key under one root directory, loading an index at construction, or
 * rebuilding it from the folders on disk, and then enforcing the byte budget. Callers report use
 * through Touch and size through RecordSize; RecordSize and SetMaxBytes then run the LRU eviction
 * pass. Previews are files under a single reserved key, whose size is added to or taken from by
 * TryWritePreview and DeletePreview instead of being re-measured. All index state is shared under
 * _gate, the preview counters and budget use Interlocked, and eviction events are raised only
 * after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Keeps the on-disk media cache (tile pyramids, packed audio/video playback copies and decoded
/// previews) within a byte budget. Each top-level folder of the root is one cache key, accounted in
/// cache_index.json with its size and last access; the least recently used folders are evicted
/// first. Keys must be plain folder names; folders that are reparse points, and pyramids whose
/// build lease is held, are never deleted.
/// </summary>
public sealed class DiskCacheManager : IDisposable
{
    private const string IndexFileName = "cache_index.json";
    /// <summary>
    /// This key is skipped by folder eviction; when its bytes alone keep the total over budget, its
    /// files are trimmed one by one instead.
    /// </summary>
    private const string PreviewCacheKey = "preview-cache";

    /// <summary>
    /// Sizes here are as recorded by callers, not measured, so budget totals come from the index
    /// rather than from the disk.
    /// </summary>
    private sealed class IndexEntry
    {
        public long LastAccessUtcTicks { get; set; }
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// Entries is nullable because the JSON may lack the property; LoadIndex treats that as an
    /// empty index.
    /// </summary>
    private sealed class IndexFile
    {
        [JsonPropertyName("entries")]
        public Dictionary<string, IndexEntry>? Entries { get; set; }
    }

    /// <summary>
    /// A full path without a trailing separator, so IsSafeKey can compare it exactly with a key
    /// folder's parent: "C:\cache\abc" has parent "C:\cache".
    /// </summary>
    private readonly string _root;
    private readonly object _gate = new();
    /// <summary>
    /// Case-insensitive, so keys that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, IndexEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read and written through Interlocked, so SetMaxBytes can change it without taking _gate.
    /// </summary>
    private long _maxBytes;
    /// <summary>
    /// Diagnostic counters for preview traffic; they only ever increase.
    /// </summary>
    private long _previewReadAttempts;
    private long _previewReadMisses;
    private long _previewReadErrors;
    private long _previewExistingWrites;
    private bool _disposed;

    /// <summary>Raised with the cache key of each managed folder that eviction or ClearAll removed.</summary>
    public event Action<string>? ManagedDirectoryEvicted;

    public DiskCacheManager(string rootDirectory, long maxCacheSizeBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        // Relative paths are resolved first so the volume-root check and later comparisons use one
        // absolute form.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        // Eviction and ClearAll delete whatever lies under the root, so a volume root is refused.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root) ?? string.Empty), root,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A volume root cannot be used as a cache root.", nameof(rootDirectory));
        _root = root;
        // A negative budget becomes 0, at which point every recorded byte is over budget and each
        // folder that is not leased is evicted.
        _maxBytes = Math.Max(0, maxCacheSizeBytes);
        // The root must exist before LoadIndex enumerates it, and the budget is enforced after
        // loading so an old index that exceeds a smaller budget is trimmed at startup.
        Directory.CreateDirectory(_root);
        LoadIndex();
        EnforceBudget();
    }

    public long MaxBytes => Interlocked.Read(ref _maxBytes);

    public long PreviewReadAttempts => Interlocked.Read(ref _previewReadAttempts);
    public long PreviewReadMisses => Interlocked.Read(ref _previewReadMisses);
    public long PreviewReadErrors => Interlocked.Read(ref _previewReadErrors);
    public long PreviewExistingWrites => Interlocked.Read(ref _previewExistingWrites);

    public void SetMaxBytes(long maxBytes)
    {
        Interlocked.Exchange(ref _maxBytes, Math.Max(0, maxBytes));
        // Shrinking the budget evicts at once; growing it returns early because the total already
        // fits.
        EnforceBudget();
    }

    /// <summary>Marks a key as just used, so it is evicted last.</summary>
    public void Touch(string cacheKey)
    {
        // Validation happens before the lock, so a key such as "a/b" throws ArgumentException and
        // nothing is stored.
        ValidateKey(cacheKey);
        lock (_gate)
            GetOrAddEntry(cacheKey).LastAccessUtcTicks = DateTime.UtcNow.Ticks;
    }

    /// <summary>Records a key's size on disk, then evicts until the cache fits its budget.</summary>
    public void RecordSize(string cacheKey, long sizeBytes)
    {
        ValidateKey(cacheKey);
        lock (_gate)
        {
            var entry = GetOrAddEntry(cacheKey);
            // The size replaces the old value rather than adding to it, unlike preview writes,
            // which accumulate.
            entry.SizeBytes = Math.Max(0, sizeBytes);
            entry.LastAccessUtcTicks = DateTime.UtcNow.Ticks;
        }
        EnforceBudget();
    }

    public long GetRecordedSizeBytesForDiagnostics(string cacheKey)
    {
        // The key is not validated here; an unknown key reads as 0.
        lock (_gate)
            return _entries.TryGetValue(cacheKey, out var entry) ? entry.SizeBytes : 0L;
    }

    /// <summary>Bytes of all files under a folder; links are not followed and a missing folder is 0.</summary>
    public long ComputeDirSizeBytes(string directory)
    {
        // Declared outside the try, so an enumeration that fails partway returns the bytes counted
        // so far rather than 0.
        long total = 0;
        try
        {
            var info = new DirectoryInfo(directory);
            if (!info.Exists) return 0;
            // Inaccessible folders are skipped, and reparse points are neither counted nor
            // descended into.
            foreach (var file in info.EnumerateFiles("*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                         AttributesToSkip = FileAttributes.ReparsePoint
                     }))
            {
                try { total += file.Length; }
                catch (IOException) { /* Removed while counting. */ }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>
    /// Evicts the least recently used folders until the recorded total fits the budget. Reparse
    /// points are dropped from the index without being touched; leased pyramids keep their bytes
    /// for a later pass. If previews alone still exceed the budget, the oldest preview files go.
    /// </summary>
    public void EnforceBudget()
    {
        // Removed keys are gathered here so that ManagedDirectoryEvicted handlers run after the
        // lock is released.
        var evicted = new List<string>();
        lock (_gate)
        {
            var max = MaxBytes;
            var total = _entries.Values.Sum(entry => entry.SizeBytes);
            if (total <= max) return;
            // The ordering is copied into a list first because the loop removes from _entries.
            // Example: A (oldest, 60 MB) and B (50 MB) against an 80 MB budget give a 110 MB
            // total; A is deleted, 50 MB fits, and B stays.
            foreach (var (key, entry) in _entries
                         .Where(pair => !string.Equals(pair.Key, PreviewCacheKey, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(pair => pair.Value.LastAccessUtcTicks)
                         .ToList())
            {
                if (total <= max) break;
                var path = Path.Combine(_root, key);
                // A linked folder is forgotten and its bytes leave the total, but nothing on disk
                // is deleted and no event is raised.
                if (IsReparsePoint(path))
                {
                    _entries.Remove(key);
                    total -= entry.SizeBytes;
                    continue;
                }
                // A leased pyramid keeps its entry and bytes, so the pass may end still over
                // budget.
                if (IsLeaseHeld(key)) continue;
                try
                {
                    // A folder already gone from disk is still removed from the index and reported
                    // as evicted.
                    if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file still in use keeps the folder; a later pass tries again.
                    continue;
                }
                _entries.Remove(key);
                total -= entry.SizeBytes;
                evicted.Add(key);
            }
            // Previews are trimmed only when the other folders could not bring the total within
            // the budget.
            if (total > max) total = TrimPreviews(total, max);
            // Saved on every pass that started over budget, even when nothing could be removed.
            SaveIndex();
        }
        foreach (var key in evicted) ManagedDirectoryEvicted?.Invoke(key);
    }

    /// <summary>Deletes every file and folder under the root except reparse points, which are left alone.</summary>
    public void ClearAll()
    {
        var evicted = new List<string>();
        lock (_gate)
        {
            var root = new DirectoryInfo(_root);
            // Loose files in the root, the index included, are deleted as well; SaveIndex below
            // writes a fresh empty index.
            foreach (var item in root.EnumerateFileSystemInfos())
            {
                try
                {
                    if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (item is DirectoryInfo directory)
                    {
                        directory.Delete(recursive: true);
                        // Events are raised only for directories, the preview folder among them.
                        evicted.Add(directory.Name);
                    }
                    else
                    {
                        item.Delete();
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed item is logged and the loop continues; the entries are still
                    // cleared below, including for items that remained on disk.
                    AppLog.Warn("DiskCache", $"Could not clear '{item.FullName}'.", ex);
                }
            }
            _entries.Clear();
            SaveIndex();
        }
        foreach (var key in evicted) ManagedDirectoryEvicted?.Invoke(key);
    }

    public string GetPreviewPath(string sourcePath, FileStamp stamp, int decodeWidth)
    {
        // Any change to the file's write time, size or the decode width yields a new hash, so an
        // older preview is never returned for a changed source.
        var identity = $"{Path.GetFullPath(sourcePath).ToUpperInvariant()}|{stamp.LastWriteTicks}|{stamp.FileSize}|{decodeWidth}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        // The first two hex characters name a subfolder, spreading previews over up to 256
        // folders: a hash beginning "3f" is stored as preview-cache\3f\<hash>.png.
        return Path.Combine(_root, PreviewCacheKey, hash[..2], hash + ".png");
    }

    public bool TryReadPreview(string sourcePath, FileStamp stamp, int decodeWidth, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Every call counts as an attempt; an empty file returns false without counting as a miss
        // or an error.
        Interlocked.Increment(ref _previewReadAttempts);
        try
        {
            var path = GetPreviewPath(sourcePath, stamp, decodeWidth);
            if (!File.Exists(path))
            {
                Interlocked.Increment(ref _previewReadMisses);
                return false;
            }
            bytes = File.ReadAllBytes(path);
            // A hit refreshes the preview key's access time, creating its entry with size 0 if
            // none exists.
            Touch(PreviewCacheKey);
            return bytes.Length > 0;
        }
        catch (FileNotFoundException)
        {
            // The file vanishing between the existence check and the read counts as a miss.
            Interlocked.Increment(ref _previewReadMisses);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers a source path that GetFullPath rejects.
            Interlocked.Increment(ref _previewReadErrors);
            return false;
        }
    }

    /// <summary>
    /// Publishes a preview through a temporary file; when another writer already published the same
    /// preview, the existing file stands and its bytes are counted once.
    /// </summary>
    public bool TryWritePreview(string sourcePath, FileStamp stamp, int decodeWidth, byte[] bytes)
    {
        string? tempPath = null;
        try
        {
            var path = GetPreviewPath(sourcePath, stamp, decodeWidth);
            if (File.Exists(path))
            {
                // An existing preview is left unchanged and its bytes are not added again.
                Interlocked.Increment(ref _previewExistingWrites);
                return true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name keeps concurrent writers apart, and the move publishes the
            // whole file at once, so readers never see a partial preview.
            tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tempPath, bytes);
            try
            {
                // overwrite is false, so the first writer to publish wins; a loser's temporary
                // file is removed in finally because tempPath stays set.
                File.Move(tempPath, path, overwrite: false);
                tempPath = null;
            }
            catch (IOException) when (File.Exists(path))
            {
                Interlocked.Increment(ref _previewExistingWrites);
                return true;
            }
            // Bytes are added here without enforcing the budget; previews can exceed it until the
            // next RecordSize or SetMaxBytes.
            lock (_gate)
            {
                var entry = GetOrAddEntry(PreviewCacheKey);
                entry.SizeBytes += bytes.Length;
                entry.LastAccessUtcTicks = DateTime.UtcNow.Ticks;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            AppLog.Warn("DiskCache", $"Could not write the preview of '{sourcePath}'.", ex);
            return false;
        }
        finally
        {
            if (tempPath != null)
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    public bool DeletePreview(string sourcePath, FileStamp stamp, int decodeWidth)
    {
        try
        {
            var info = new FileInfo(GetPreviewPath(sourcePath, stamp, decodeWidth));
            if (!info.Exists) return false;
            var length = info.Length;
            info.Delete();
            lock (_gate)
            {
                // With no preview entry recorded there is nothing to subtract; the size is floored
                // at 0 to absorb earlier miscounts.
                if (_entries.TryGetValue(PreviewCacheKey, out var entry))
                    entry.SizeBytes = Math.Max(0, entry.SizeBytes - length);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose does nothing. Other members do not check this flag.
            if (_disposed) return;
            _disposed = true;
            SaveIndex();
        }
    }

    /// <summary>
    /// Runs under _gate from EnforceBudget and returns the new total. Example: 120 MB against 100
    /// MB with the oldest files at 8, 7 and 6 MB deletes all three, leaving 99 MB.
    /// </summary>
    private long TrimPreviews(long total, long max)
    {
        // Without an index entry nothing is trimmed, even when the folder exists.
        if (!_entries.TryGetValue(PreviewCacheKey, out var previews)) return total;
        var directory = new DirectoryInfo(Path.Combine(_root, PreviewCacheKey));
        if (!directory.Exists || IsReparsePoint(directory.FullName)) return total;
        foreach (var file in directory
                     .EnumerateFiles("*.png", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         AttributesToSkip = FileAttributes.ReparsePoint
                     })
                     .OrderBy(file => file.LastAccessTimeUtc)
                     .ToList())
        {
            if (total <= max) break;
            try
            {
                var length = file.Length;
                file.Delete();
                previews.SizeBytes = Math.Max(0, previews.SizeBytes - length);
                total -= length;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return total;
    }

    /// <summary>True while a tile-pyramid builder or reader holds one of the key's lock files.</summary>
    private bool IsLeaseHeld(string key)
    {
        // Either lock file counts as a lease; a lock file that does not exist is skipped.
        foreach (var lockPath in new[]
                 {
                     TilePyramidStore.GetBuildLockPath(_root, key),
                     TilePyramidStore.GetBuildCoordinatorLockPath(_root, key)
                 })
        {
            if (!File.Exists(lockPath)) continue;
            try
            {
                // Opening with FileShare.None fails with IOException while another handle holds
                // the file, which marks the lease as held; a successful probe is closed at once.
                using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (FileNotFoundException)
            {
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Being denied access is treated as held, so the folder is kept.
                return true;
            }
        }
        return false;
    }

    private IndexEntry GetOrAddEntry(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            // A new entry starts at the current time with size 0.
            entry = new IndexEntry { LastAccessUtcTicks = DateTime.UtcNow.Ticks };
            _entries[key] = entry;
        }
        return entry;
    }

    /// <summary>
    /// Reads the index, dropping keys that are not plain folder names. Without an index, the
    /// top-level folders on disk are measured instead.
    /// </summary>
    private void LoadIndex()
    {
        var indexPath = Path.Combine(_root, IndexFileName);
        try
        {
            if (File.Exists(indexPath))
            {
                var index = JsonSerializer.Deserialize<IndexFile>(File.ReadAllText(indexPath));
                foreach (var (key, entry) in index?.Entries ?? new Dictionary<string, IndexEntry>())
                {
                    if (entry != null && IsSafeKey(key))
                        _entries[key] = entry;
                }
                // When the index is read, the disk is not rescanned; folders missing from it are
                // untracked until a caller touches or records them.
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("DiskCache", "The cache index could not be read; the cache is measured again.", ex);
            // Entries read before the failure are discarded and the folders are measured instead.
            _entries.Clear();
        }

        foreach (var directory in new DirectoryInfo(_root).EnumerateDirectories())
        {
            // The build-lock folder, linked folders and names that could not be keys are left out
            // of the rebuilt index.
            if (!IsSafeKey(directory.Name) || (directory.Attributes & FileAttributes.ReparsePoint) != 0 ||
                directory.Name == TilePyramidStore.BuildLockDirectoryName)
                continue;
            _entries[directory.Name] = new IndexEntry
            {
                LastAccessUtcTicks = directory.LastWriteTimeUtc.Ticks,
                SizeBytes = ComputeDirSizeBytes(directory.FullName)
            };
        }
    }

    private void SaveIndex()
    {
        var indexPath = Path.Combine(_root, IndexFileName);
        // Written to a unique temporary file and then moved over the index, so the index is
        // replaced whole; on failure the old index stays and the temporary file is deleted.
        var tempPath = indexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(_root);
            // Serializes the live dictionary, so callers hold _gate.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new IndexFile { Entries = _entries }));
            File.Move(tempPath, indexPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("DiskCache", "The cache index could not be saved.", ex);
            try { File.Delete(tempPath); } catch { }
        }
    }

    private bool IsSafeKey(string? key)
    {
        // Rejects separators, ':', invalid file-name characters and rooted names; "C:x" fails on
        // ':' and "..\x" on '\'.
        if (string.IsNullOrWhiteSpace(key) || key is "." or ".." ||
            key.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
            key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Path.IsPathRooted(key))
            return false;
        // Final check: the resolved key folder's parent must be exactly the root, so a key can
        // never address anything outside it.
        var full = Path.GetFullPath(Path.Combine(_root, key));
        return string.Equals(Path.GetDirectoryName(full), _root, StringComparison.OrdinalIgnoreCase);
    }

    private void ValidateKey(string cacheKey)
    {
        if (!IsSafeKey(cacheKey))
            throw new ArgumentException($"'{cacheKey}' is not a cache folder name under the cache root.", nameof(cacheKey));
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            // A path that does not exist is not a reparse point.
            return (Directory.Exists(path) || File.Exists(path)) &&
                   (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (IOException)
        {
            // An unreadable path counts as a reparse point, so eviction never deletes it.
            return true;
        }
    }
}
