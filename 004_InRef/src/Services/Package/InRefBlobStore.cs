/*
 * Reads and writes asset blobs inside package files. Reads go through a per-path cache of
 * ReadContextEntry objects. Each entry lazily opens one shared file handle and loads the package
 * metadata and committed blob ranges, then hands out reference-counted leases. InvalidatePackage
 * drops an entry, and its handle closes once the last lease is released. A striped reader/writer
 * lock, keyed by full path, orders this work: readers take it shared, while
 * BeginExclusivePackageWrite and invalidation take it exclusively. Writes append blobs to a
 * caller-supplied stream, optionally encrypted, and record each blob's offset and length back onto
 * its PackedAssetRecord.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Crypto;
using Microsoft.Win32.SafeHandles;

namespace InRef.Services.Package;

internal static class InRefBlobStore
{
    /// <summary>
    /// Keyed by full path, case-insensitively, so differently cased spellings of one path share an
    /// entry. Entries stay, with their file handles open, until InvalidatePackage or
    /// InvalidateAllPackages removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ReadContextEntry> ReadContexts =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A fixed pool of locks shared by all paths. Each path maps to one slot by hash, so one path
    /// always gets the same lock, but unrelated packages can contend on a shared slot.
    /// </summary>
    private static readonly ReaderWriterLockSlim[] PackageAccessLocks = CreatePackageAccessLocks();
    /// <summary>
    /// Counts ReadContext handles opened minus those disposed, and changes only through
    /// Interlocked.
    /// </summary>
    private static int _openHandleCount;

    internal static int ReadContextCountForDiagnostics => ReadContexts.Count;
    internal static int OpenHandleCountForDiagnostics => Volatile.Read(ref _openHandleCount);

    private static ReaderWriterLockSlim[] CreatePackageAccessLocks()
    {
        var locks = new ReaderWriterLockSlim[64];
        for (var i = 0; i < locks.Length; i++)
        {
            // Recursion is allowed so a thread that holds the write lock can still call ReadBlob
            // or InvalidatePackage for a path on the same stripe without deadlocking.
            locks[i] = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        return locks;
    }

    /// <summary>
    /// Takes the path's stripe lock exclusively and waits until current readers leave. The lock
    /// stays held until the returned lease is disposed, and that Dispose must run on the thread
    /// that took it.
    /// </summary>
    internal static IDisposable BeginExclusivePackageWrite(string packagePath)
    {
        var fullPath = Path.GetFullPath(packagePath);
        var accessLock = GetPackageAccessLock(fullPath);
        accessLock.EnterWriteLock();
        return new ExclusivePackageWriteLease(accessLock);
    }

    /// <summary>
    /// Waits for the write lock, which ReadBlob and CopyBlobToStream hold shared for their whole
    /// lease, so the context is normally disposed at once. The next read then builds a fresh entry
    /// and rereads metadata. Blank paths, and any exception such as a path GetFullPath rejects, are
    /// ignored.
    /// </summary>
    internal static void InvalidatePackage(string packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            return;
        }

        try
        {
            var fullPath = Path.GetFullPath(packagePath);
            var accessLock = GetPackageAccessLock(fullPath);
            accessLock.EnterWriteLock();
            try
            {
                if (ReadContexts.TryRemove(fullPath, out var context))
                {
                    context.Invalidate();
                }
            }
            finally
            {
                accessLock.ExitWriteLock();
            }
        }
        catch
        {
            // Invalidation is opportunistic.
        }
    }

    internal static void InvalidateAllPackages()
    {
        // Snapshots the keys first so that removing entries does not disturb enumeration. Each key
        // is already a full path, and each is invalidated under its own stripe lock.
        foreach (var path in ReadContexts.Keys.ToArray())
        {
            InvalidatePackage(path);
        }
    }

    /// <summary>
    /// Returns a whole blob as plaintext. The asset's range must lie inside a committed blob range
    /// and its length must fit in an int. Bytes are read by position, looping over short reads, and
    /// are decrypted when the package metadata marks the package as encrypted.
    /// </summary>
    public static byte[] ReadBlob(string packagePath, PackedAssetRecord asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        var fullPath = Path.GetFullPath(packagePath);
        var accessLock = GetPackageAccessLock(fullPath);
        accessLock.EnterReadLock();
        try
        {
            ReadContextEntry entry;
            ReadContextEntry.ReadLease lease;
            // An invalidated entry refuses leases, so the loop fetches again until it gets a live
            // one, which GetOrAdd may create. The first successful acquire opens the handle and
            // reads metadata, and any failure there propagates to the caller.
            do
            {
                entry = ReadContexts.GetOrAdd(
                    fullPath,
                    static path => new ReadContextEntry(path));
            }
            while (!entry.TryAcquire(out lease));

            // Disposing the lease drops this reader's hold. The handle stays open for later reads
            // until the entry is invalidated.
            using (lease)
            {
                var blobLength = GetInMemoryBlobLength(lease, asset);
                var blob = new byte[blobLength];
                var totalRead = 0;
                while (totalRead < blob.Length)
                {
                    // Positional read: the shared handle has no cursor to move, so concurrent
                    // readers do not disturb each other. Offsets count from the start of the file.
                    var read = RandomAccess.Read(lease.Handle, blob.AsSpan(totalRead), asset.BlobOffset + totalRead);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException("Unexpected end of package while reading blob.");
                    }

                    totalRead += read;
                }

                var metadata = lease.Metadata;
                if (!metadata.IsEncrypted)
                {
                    return blob;
                }

                // An encrypted package needs both a crypto header in its metadata and a session
                // key already held for it; otherwise the read fails.
                if (metadata.Crypto == null ||
                    !InRefPackageKeyService.TryGetSessionKey(packagePath, metadata.Crypto, out var packageKey))
                {
                    throw new InvalidDataException("This package is encrypted. Unlock it before reading packed media.");
                }

                // Uses the same purpose string that WriteBlobs passed when creating the envelope;
                // for example, asset id a1 gives blob:a1.
                return InRefEncryptedPayloadEnvelope.Open(blob, packageKey, BuildBlobPurpose(asset), blobLength);
            }
        }
        finally
        {
            accessLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Streams a blob to destination. Plain blobs are copied in chunks of up to 1 MiB, so they have
    /// no int length limit. Encrypted blobs are read and decrypted whole, so they take the
    /// in-memory path with its int limit, and nothing reaches destination until decryption returns.
    /// </summary>
    public static void CopyBlobToStream(string packagePath, PackedAssetRecord asset, Stream destination)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
        {
            throw new ArgumentException("The destination stream must be writable.", nameof(destination));
        }

        var fullPath = Path.GetFullPath(packagePath);
        var accessLock = GetPackageAccessLock(fullPath);
        accessLock.EnterReadLock();
        try
        {
            ReadContextEntry entry;
            ReadContextEntry.ReadLease lease;
            do
            {
                entry = ReadContexts.GetOrAdd(
                    fullPath,
                    static path => new ReadContextEntry(path));
            }
            while (!entry.TryAcquire(out lease));

            using (lease)
            {
                // Checked before either branch so that a bad range fails before anything is
                // written to destination.
                ValidateCommittedBlobRange(lease, asset);

                if (lease.Metadata.IsEncrypted)
                {
                    var encryptedLength = GetInMemoryBlobLength(lease, asset);
                    var encryptedBlob = new byte[encryptedLength];
                    ReadExactly(lease.Handle, asset.BlobOffset, encryptedBlob);

                    if (lease.Metadata.Crypto == null ||
                        !InRefPackageKeyService.TryGetSessionKey(packagePath, lease.Metadata.Crypto, out var packageKey))
                    {
                        throw new InvalidDataException("This package is encrypted. Unlock it before reading packed media.");
                    }

                    var plainBlob = InRefEncryptedPayloadEnvelope.Open(
                        encryptedBlob,
                        packageKey,
                        BuildBlobPurpose(asset),
                        encryptedLength);
                    destination.Write(plainBlob, 0, plainBlob.Length);
                    return;
                }

                var buffer = new byte[1024 * 1024];
                var remaining = asset.BlobLength;
                var offset = asset.BlobOffset;
                while (remaining > 0)
                {
                    // Requests the smaller of the buffer and what is left. For example, a 2.5 MiB
                    // blob requests 1 MiB, 1 MiB, then 0.5 MiB. A short read just advances offset
                    // by the count returned.
                    var requested = (int)Math.Min(buffer.Length, remaining);
                    var read = RandomAccess.Read(lease.Handle, buffer.AsSpan(0, requested), offset);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException("Unexpected end of package while reading blob.");
                    }

                    destination.Write(buffer, 0, read);
                    offset += read;
                    remaining -= read;
                }
            }
        }
        finally
        {
            accessLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Fills destination completely from offset, looping over short reads. A zero-byte read before
    /// the end means the file is shorter than the record claims.
    /// </summary>
    private static void ReadExactly(SafeFileHandle handle, long offset, byte[] destination)
    {
        var totalRead = 0;
        while (totalRead < destination.Length)
        {
            var read = RandomAccess.Read(handle, destination.AsSpan(totalRead), offset + totalRead);
            if (read <= 0)
            {
                throw new EndOfStreamException("Unexpected end of package while reading blob.");
            }

            totalRead += read;
        }
    }

    private static int GetInMemoryBlobLength(ReadContextEntry.ReadLease lease, PackedAssetRecord asset)
    {
        // The range check comes first, so an out-of-range record fails with that error even when
        // it is also too large.
        ValidateCommittedBlobRange(lease, asset);
        if (asset.BlobLength > int.MaxValue)
        {
            throw new InvalidDataException(
                $"Packed asset '{asset.PackedAssetId}' is too large for an in-memory blob read. Use the streaming blob API instead.");
        }

        return (int)asset.BlobLength;
    }

    private static void ValidateCommittedBlobRange(ReadContextEntry.ReadLease lease, PackedAssetRecord asset)
    {
        // The committed ranges are read once, when the read context is built. Later changes to the
        // file are seen only after the package is invalidated.
        if (!lease.CommittedBlobRanges.Contains(asset.BlobOffset, asset.BlobLength))
        {
            throw new InvalidDataException(
                $"Packed asset '{asset.PackedAssetId}' points outside every committed blob store in its owning package.");
        }
    }

    private static ReaderWriterLockSlim GetPackageAccessLock(string fullPath)
    {
        // Uses the same case-insensitive comparer as ReadContexts so paths differing only in case
        // share a lock. The signed hash is reinterpreted as unsigned so the modulo never goes
        // negative.
        var hash = unchecked((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(fullPath));
        return PackageAccessLocks[hash % PackageAccessLocks.Length];
    }

    public static void WriteBlobs(
        Stream stream,
        IReadOnlyList<(PackedAssetRecord Asset, byte[]? Blob)> blobs)
    {
        WriteBlobs(stream, blobs, metadata: null, encryptionKey: null);
    }

    /// <summary>
    /// Appends each blob at the stream's current position and records that position and the written
    /// length on the asset record. The caller must therefore position the stream where blob data
    /// belongs and persist the updated records afterward. Encrypted packages always load a whole
    /// blob into memory to encrypt it.
    /// </summary>
    public static void WriteBlobs(
        Stream stream,
        IReadOnlyList<(PackedAssetRecord Asset, byte[]? Blob)> blobs,
        InRefPackageMetadata? metadata,
        byte[]? encryptionKey)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(blobs);

        foreach (var (asset, bytes) in blobs)
        {
            // Direct file streaming applies only to unencrypted writes whose source file exists.
            // In every other case a null blob is read into memory, which throws if the source is
            // gone.
            if (bytes is null &&
                metadata?.IsEncrypted != true &&
                !string.IsNullOrWhiteSpace(asset.SourcePathHint) &&
                File.Exists(asset.SourcePathHint))
            {
                WriteDeferredFileBlob(stream, asset);
                continue;
            }

            var content = bytes ?? ReadDeferredBytes(asset);
            if (metadata?.IsEncrypted == true)
            {
                if (metadata.Crypto == null || encryptionKey == null || encryptionKey.Length == 0)
                {
                    throw new InvalidOperationException("Encrypted blob writes require a valid package crypto context.");
                }

                content = InRefEncryptedPayloadEnvelope.Create(
                    content,
                    encryptionKey,
                    BuildBlobPurpose(asset));
            }

            // Zero-length content still gets an offset, equal to the current position, and length
            // 0.
            asset.BlobOffset = stream.Position;
            asset.BlobLength = content.Length;
            if (content.Length > 0)
            {
                stream.Write(content, 0, content.Length);
            }
        }
    }

    /// <summary>
    /// Copies a source file straight into destination while hashing it, then checks the file did
    /// not change. Size and last-write stamps must match any hints and stay equal from start to
    /// end. The byte count must match the file length and any planned length, and the SHA-256 hex
    /// must match ContentHash; a missing ContentHash fails.
    /// </summary>
    private static void WriteDeferredFileBlob(Stream destination, PackedAssetRecord asset)
    {
        var sourcePath = asset.SourcePathHint;
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new FileNotFoundException($"Packed asset source is missing for '{asset.PackedAssetId}'.", sourcePath);
        }

        var plannedOffset = asset.BlobOffset;
        var plannedLength = asset.BlobLength;
        var assetStartOffset = destination.Position;
        // An offset of 0 means none was planned. Otherwise the blob must land exactly where
        // planned; for example, planned 4096 with the stream at 4100 is rejected.
        if (plannedOffset > 0 && plannedOffset != assetStartOffset)
        {
            throw new InvalidDataException($"Packed asset '{asset.PackedAssetId}' no longer matches its planned blob offset.");
        }

        try
        {
            var initialStamp = FileStamp.FromPath(sourcePath);
            ValidateDeferredSourceStamp(asset, initialStamp);
            using var source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan);
            // The planned length is only enforced when it is positive.
            if (source.Length != initialStamp.FileSize || (plannedLength > 0 && source.Length != plannedLength))
            {
                throw new IOException($"Packed asset source changed size before it could be saved: '{asset.OriginalName}'.");
            }

            // Set before copying; the catch block puts back the planned values if anything after
            // this fails.
            asset.BlobOffset = assetStartOffset;
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long totalWritten = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destination.Write(buffer, 0, read);
                    hasher.AppendData(buffer, 0, read);
                    totalWritten += read;
                }

                if (totalWritten != source.Length || (plannedLength > 0 && totalWritten != plannedLength))
                {
                    throw new IOException($"Packed asset source changed length while it was being saved: '{asset.OriginalName}'.");
                }

                var contentHash = Convert.ToHexString(hasher.GetHashAndReset());
                if (string.IsNullOrWhiteSpace(asset.ContentHash) ||
                    !string.Equals(contentHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Packed asset source changed after preparation: '{asset.OriginalName}'. Try saving again.");
                }

                var finalStamp = FileStamp.FromPath(sourcePath);
                ValidateDeferredSourceStamp(asset, finalStamp);
                if (finalStamp != initialStamp)
                {
                    throw new IOException($"Packed asset source changed while it was being saved: '{asset.OriginalName}'.");
                }

                asset.BlobLength = totalWritten;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch
        {
            // Rolls back a partial copy by truncating the stream to where this blob started, so
            // nothing half-written stays in front of the next blob. A failure while truncating is
            // swallowed so the caller sees the original error.
            try
            {
                if (destination.CanSeek && destination.CanWrite)
                {
                    destination.SetLength(assetStartOffset);
                    destination.Position = assetStartOffset;
                }
            }
            catch
            {
                // Preserve the original source/save error.
            }

            asset.BlobOffset = plannedOffset;
            asset.BlobLength = plannedLength;
            throw;
        }
    }

    /// <summary>
    /// Each hint is checked only when present, so records without hints skip that check.
    /// </summary>
    private static void ValidateDeferredSourceStamp(PackedAssetRecord asset, FileStamp stamp)
    {
        if (asset.SourceFileSizeHint.HasValue && stamp.FileSize != asset.SourceFileSizeHint.Value)
        {
            throw new IOException($"Packed asset source changed size before it could be saved: '{asset.OriginalName}'.");
        }

        if (asset.SourceLastWriteTicksHint.HasValue && stamp.LastWriteTicks != asset.SourceLastWriteTicksHint.Value)
        {
            throw new IOException($"Packed asset source changed before it could be saved: '{asset.OriginalName}'.");
        }
    }

    /// <summary>
    /// The in-memory counterpart of WriteDeferredFileBlob, with the same size, stamp and hash
    /// checks. A blank or missing source path throws FileNotFoundException.
    /// </summary>
    private static byte[] ReadDeferredBytes(PackedAssetRecord asset)
    {
        if (!string.IsNullOrWhiteSpace(asset.SourcePathHint) && File.Exists(asset.SourcePathHint))
        {
            var initialStamp = FileStamp.FromPath(asset.SourcePathHint);
            ValidateDeferredSourceStamp(asset, initialStamp);
            var content = File.ReadAllBytes(asset.SourcePathHint);
            if (content.Length != initialStamp.FileSize)
            {
                throw new IOException($"Packed asset source changed length while it was being saved: '{asset.OriginalName}'.");
            }

            var contentHash = Convert.ToHexString(SHA256.HashData(content));
            if (string.IsNullOrWhiteSpace(asset.ContentHash) ||
                !string.Equals(contentHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Packed asset source changed after preparation: '{asset.OriginalName}'. Try saving again.");
            }

            var finalStamp = FileStamp.FromPath(asset.SourcePathHint);
            ValidateDeferredSourceStamp(asset, finalStamp);
            if (finalStamp != initialStamp)
            {
                throw new IOException($"Packed asset source changed while it was being saved: '{asset.OriginalName}'.");
            }

            return content;
        }

        throw new FileNotFoundException($"Packed asset source is missing for '{asset.PackedAssetId}'.", asset.SourcePathHint);
    }

    public static string BuildBlobPurpose(PackedAssetRecord asset)
    {
        // A null asset or null id yields blob: followed by an empty id.
        return $"blob:{asset?.PackedAssetId ?? string.Empty}";
    }

    /// <summary>
    /// Holds what reads of one package need: its metadata, its committed blob ranges and one
    /// read-only handle. The handle's sharing mode still lets other code write to or delete the
    /// file while it is open.
    /// </summary>
    private sealed class ReadContext : IDisposable
    {
        private int _disposed;

        public ReadContext(string packagePath)
        {
            Metadata = InRefPackageReader.ReadMetadata(packagePath);
            CommittedBlobRanges = InRefPackageReader.ReadCommittedBlobRanges(packagePath);
            Handle = File.OpenHandle(
                packagePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                FileOptions.RandomAccess,
                0);
            Interlocked.Increment(ref _openHandleCount);
        }

        public InRefPackageMetadata Metadata { get; }
        public InRefPackageReader.CommittedBlobRangeIndex CommittedBlobRanges { get; }
        public SafeFileHandle Handle { get; }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so the handle counter drops only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Handle.Dispose();
            Interlocked.Decrement(ref _openHandleCount);
        }
    }

    /// <summary>
    /// Reference-counts leases on one lazily created ReadContext, with every field guarded by
    /// _gate. After Invalidate no new lease is granted, and the context is disposed when the last
    /// active lease is released, so the handle is not closed under a lease holder.
    /// </summary>
    private sealed class ReadContextEntry
    {
        private readonly string _packagePath;
        private readonly object _gate = new();
        private ReadContext? _context;
        private int _activeReaders;
        private bool _invalidated;

        public ReadContextEntry(string packagePath)
        {
            _packagePath = packagePath;
        }

        public bool TryAcquire(out ReadLease lease)
        {
            lock (_gate)
            {
                if (_invalidated)
                {
                    lease = null!;
                    return false;
                }

                // Opened on the first lease. If construction throws, _context stays null and the
                // next attempt tries again.
                _context ??= new ReadContext(_packagePath);
                _activeReaders++;
                lease = new ReadLease(this, _context);
                return true;
            }
        }

        public void Invalidate()
        {
            lock (_gate)
            {
                _invalidated = true;
                if (_activeReaders == 0)
                {
                    DisposeContext();
                }
            }
        }

        private void Release()
        {
            lock (_gate)
            {
                _activeReaders--;
                if (_invalidated && _activeReaders == 0)
                {
                    DisposeContext();
                }
            }
        }

        private void DisposeContext()
        {
            _context?.Dispose();
            _context = null;
        }

        /// <summary>
        /// Copies the context's references at acquire time, so a holder keeps them even if the
        /// entry later drops its context. Dispose clears the owner atomically, so a second Dispose
        /// does not release twice.
        /// </summary>
        public sealed class ReadLease : IDisposable
        {
            private ReadContextEntry? _owner;

            public ReadLease(ReadContextEntry owner, ReadContext context)
            {
                _owner = owner;
                Metadata = context.Metadata;
                CommittedBlobRanges = context.CommittedBlobRanges;
                Handle = context.Handle;
            }

            public InRefPackageMetadata Metadata { get; }
            public InRefPackageReader.CommittedBlobRangeIndex CommittedBlobRanges { get; }
            public SafeFileHandle Handle { get; }

            public void Dispose()
            {
                Interlocked.Exchange(ref _owner, null)?.Release();
            }
        }
    }

    /// <summary>
    /// Releases the write lock taken by BeginExclusivePackageWrite at most once. IsWriteLockHeld is
    /// true only on the owning thread, so Dispose must run there.
    /// </summary>
    private sealed class ExclusivePackageWriteLease : IDisposable
    {
        private ReaderWriterLockSlim? _accessLock;

        public ExclusivePackageWriteLease(ReaderWriterLockSlim accessLock)
        {
            _accessLock = accessLock;
        }

        public void Dispose()
        {
            var accessLock = Interlocked.Exchange(ref _accessLock, null);
            if (accessLock?.IsWriteLockHeld == true)
            {
                accessLock.ExitWriteLock();
            }
        }
    }
}
