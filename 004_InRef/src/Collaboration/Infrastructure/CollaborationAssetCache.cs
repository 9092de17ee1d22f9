/*
 * Turns the asset descriptor in a JSON entity state into a hash-verified file in a
 * content-addressed disk cache, and on the sending side builds descriptors from local files and
 * uploads blobs the server lacks. Materialization takes a reference-counted one-permit gate per
 * cache root and SHA-256, then looks for a verified cached copy. On a miss it reserves quota,
 * streams into a temporary file under blobs/<two hash characters>/, verifies it and renames it
 * into place. Eviction runs under CacheLifecycleSync and skips hashes that have gate references or
 * pins. The order is gate, reservation, publish, and finally blocks release the reservation and
 * the gate reference.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// Reads, validates, uploads, downloads, and locally materializes the self-contained asset
/// descriptor embedded in a durable collaboration entity state. States without a descriptor
/// pass through unchanged.
/// </summary>
public static class CollaborationAssetCache
{
    /// <summary>
    /// Property on the entity state that holds the descriptor; when it is absent, TryReadDescriptor
    /// returns false and materialization passes the state through untouched.
    /// </summary>
    private const string DescriptorPropertyName = "collaborationAsset";
    /// <summary>
    /// Property that CloneWithLocalPath writes onto the returned state copy to carry the
    /// materialized cache file path; it sits beside the descriptor, not inside it.
    /// </summary>
    private const string LocalPathPropertyName = "path";
    /// <summary>
    /// Largest asset length a descriptor may declare.
    /// </summary>
    public const long MaximumDescriptorLength = 20L * 1024 * 1024 * 1024; // 20 GiB
    /// <summary>
    /// 131,072-byte FileStream buffer and pooled read size. ArrayPool may hand back a larger array,
    /// so every read slices exactly this many bytes instead of using the array's length.
    /// </summary>
    private const int CopyBufferBytes = 128 * 1024;
    /// <summary>
    /// Caps checked after trimming. Asset ids and extensions over their cap are rejected, while an
    /// original name over 180 characters is truncated. The extension cap also bounds what
    /// IsContentAddressedCacheName accepts as a cache file suffix.
    /// </summary>
    private const int MaximumAssetIdLength = 256;
    private const int MaximumOriginalNameLength = 180;
    private const int MaximumExtensionLength = 16;
    private const int MaximumMimeTypeLength = 256;

    /// <summary>
    /// Follows the host's usual file name case rule, so on Windows cache roots that differ only in
    /// letter case share one gate, reservation and pin key; elsewhere case differences make
    /// separate keys.
    /// </summary>
    private static readonly StringComparer CachePathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    /// <summary>
    /// Holds one entry per root-and-hash key (root + "\0" + sha256) while any caller is acquiring,
    /// waiting on or holding it. This map is lock-free and is not guarded by CacheLifecycleSync; an
    /// entry leaves it when its last reference is released.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MaterializationGateEntry> MaterializationGates =
        new(CachePathComparer);
    /// <summary>
    /// Guards CacheReservations, CachePins and the filesystem steps of maintenance, pin creation
    /// and publishing, so eviction cannot delete a file between another caller's check and its
    /// rename or pin.
    /// </summary>
    private static readonly object CacheLifecycleSync = new();
    /// <summary>
    /// Bytes reserved per normalized root by downloads still in progress. HasCapacity counts them
    /// both against the quota and against the free-space headroom, and a root's entry is removed
    /// when its total reaches zero.
    /// </summary>
    private static readonly Dictionary<string, long> CacheReservations = new(CachePathComparer);
    /// <summary>
    /// Active lease counts per root-and-hash key. Any entry here keeps its hash protected from
    /// eviction until ReleaseCachePin drops it.
    /// </summary>
    private static readonly Dictionary<string, CachePinEntry> CachePins = new(CachePathComparer);

    internal static int MaterializationGateCountForDiagnostics => MaterializationGates.Count;

    /// <summary>
    /// Sums pin counts across every root. The lock is needed because CachePins is a plain
    /// Dictionary that is changed under CacheLifecycleSync.
    /// </summary>
    internal static int MaterializationPinCountForDiagnostics
    {
        get
        {
            lock (CacheLifecycleSync)
            {
                return CachePins.Values.Sum(entry => entry.Count);
            }
        }
    }

    /// <summary>
    /// Pairs the one-permit semaphore for a blob with a reference count. A reference is taken
    /// before waiting and dropped after releasing, so HasReferences covers waiters as well as the
    /// holder and GetProtectedHashes keeps that hash out of eviction. When the count reaches zero
    /// the entry is retired and cannot be referenced again.
    /// </summary>
    private sealed class MaterializationGateEntry : IDisposable
    {
        private readonly object _sync = new();
        private int _references;
        private bool _retired;
        /// <summary>
        /// An int flag so that Interlocked.Exchange can make Dispose run its body once.
        /// </summary>
        private int _disposed;

        public MaterializationGateEntry(string key, string cacheRoot, string sha256)
        {
            Key = key;
            CacheRoot = cacheRoot;
            Sha256 = sha256;
        }

        public string Key { get; }
        public string CacheRoot { get; }
        public string Sha256 { get; }

        /// <summary>
        /// One permit: a single caller per root and hash runs the lookup, download and publish; the
        /// others wait and then find the winner's file.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        public bool HasReferences
        {
            get
            {
                lock (_sync)
                {
                    return _references > 0;
                }
            }
        }

        /// <summary>
        /// Fails once the entry is retired, which tells AcquireMaterializationGate to drop this
        /// object and fetch a replacement.
        /// </summary>
        public bool TryAddReference()
        {
            lock (_sync)
            {
                if (_retired)
                {
                    return false;
                }

                _references++;
                return true;
            }
        }

        /// <summary>
        /// Returns true for the release that takes the count from one to zero; that caller then
        /// owns removal and disposal. Releasing at zero throws instead of letting the count go
        /// negative.
        /// </summary>
        public bool ReleaseReference()
        {
            lock (_sync)
            {
                if (_references <= 0)
                {
                    throw new InvalidOperationException("A collaboration materialization gate was released twice.");
                }

                _references--;
                if (_references != 0)
                {
                    return false;
                }

                // The tombstone stops a new caller from adopting a waiter that lost the
                // last-reference race against eviction. Callers retry with a fresh entry.
                _retired = true;
                return true;
            }
        }

        public void Dispose()
        {
            // Both AcquireMaterializationGate and ReleaseMaterializationGate can reach disposal;
            // the exchange makes sure the semaphore is disposed once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Gate.Dispose();
            }
        }
    }

    /// <summary>
    /// Snapshot of one cache file taken during enumeration. LastUseUtc is the later of last access
    /// and last write time and drives TTL and LRU order; LastWriteUtc breaks LRU ties.
    /// </summary>
    private sealed record CacheEntry(
        string Path,
        string Sha256,
        long Length,
        DateTime LastUseUtc,
        DateTime LastWriteUtc);

    /// <summary>
    /// Immutable pin record. Counts change by replacing the dictionary value with a with-expression
    /// under CacheLifecycleSync.
    /// </summary>
    private sealed record CachePinEntry(string CacheRoot, string Sha256, int Count);

    /// <summary>
    /// Reads a complete descriptor. Missing legacy state returns false; malformed descriptor state
    /// throws so a corrupt page never becomes empty data.
    /// </summary>
    public static bool TryReadDescriptor(JsonElement state, [NotNullWhen(true)] out CollaborationAssetDescriptor? descriptor)
    {
        // Assigned first so the out parameter has a value on the throwing paths too.
        descriptor = null;
        if (state.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Collaboration entity state must be a JSON object.");
        }

        // A state with no descriptor property has no asset, and callers treat it as a pass-through
        // rather than an error.
        if (!state.TryGetProperty(DescriptorPropertyName, out var element))
        {
            return false;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The collaboration asset descriptor must be a JSON object.");
        }

        // Only sha256 and length are required. The name is normalized before the extension because
        // a missing extension falls back to the extension of the normalized name.
        var sha256 = NormalizeSha256(ReadRequiredString(element, "sha256"));
        var length = ReadRequiredLength(element);
        var assetId = NormalizeAssetId(ReadOptionalString(element, "assetId"));
        var originalName = NormalizeOriginalName(ReadOptionalString(element, "originalName"));
        var extension = NormalizeExtension(ReadOptionalString(element, "extension"), originalName);
        var mimeType = NormalizeMimeType(ReadOptionalString(element, "mimeType"));
        // Gives the fallback name a usable extension. Example: no originalName and extension "PNG"
        // yield originalName "asset" and extension ".png", so the name becomes "asset.png". A
        // supplied name such as "report" is left without the extension.
        if (string.Equals(originalName, "asset", StringComparison.Ordinal) && extension.Length > 0)
        {
            originalName += extension;
        }

        descriptor = new CollaborationAssetDescriptor(
            assetId,
            sha256,
            originalName,
            mimeType,
            extension,
            length);
        return true;
    }

    /// <summary>
    /// Adds a complete asset descriptor to a draft state using one bounded local read.
    /// A supplied SHA-256 is kept when the draft's length matches the local file; otherwise the
    /// digest is computed from the file. The resulting JSON is ready to pass to <c>CreateRevisionAsync</c>.
    /// </summary>
    public static async Task<JsonElement> PrepareLocalDescriptorAsync(
        JsonElement state,
        string localSourcePath,
        CancellationToken cancellationToken = default)
    {
        if (state.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Collaboration entity state must be a JSON object.");
        }

        // Unlike TryReadDescriptor, a missing descriptor is an error here, because the draft
        // descriptor supplies the id, name, extension and MIME type to keep.
        if (!state.TryGetProperty(DescriptorPropertyName, out var existingElement) || existingElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A collaboration asset descriptor is required.");
        }

        if (string.IsNullOrWhiteSpace(localSourcePath))
        {
            throw new ArgumentException("A local collaboration asset source is required.", nameof(localSourcePath));
        }

        // Relative paths resolve against the current directory before the existence check.
        var normalizedSource = Path.GetFullPath(localSourcePath);
        if (!File.Exists(normalizedSource))
        {
            throw new FileNotFoundException("The local collaboration asset could not be found.", normalizedSource);
        }

        var assetId = NormalizeAssetId(ReadOptionalString(existingElement, "assetId"));
        var originalName = ReadOptionalString(existingElement, "originalName");
        // A blank draft name falls back to the source file name. Example: source "/in/Photo.JPG"
        // with no name and no extension gives originalName "Photo.JPG" and extension ".jpg".
        if (string.IsNullOrWhiteSpace(originalName))
        {
            originalName = Path.GetFileName(normalizedSource);
        }

        originalName = NormalizeOriginalName(originalName);
        var extension = NormalizeExtension(
            ReadOptionalString(existingElement, "extension"),
            originalName);
        var mimeType = NormalizeMimeType(ReadOptionalString(existingElement, "mimeType"));
        // The supplied digest is trimmed here but only format-checked when it is non-empty; an
        // empty one means the file gets hashed.
        var suppliedSha256 = ReadOptionalString(existingElement, "sha256").Trim();
        // The draft length may be missing or null and has no upper bound here, because it is only
        // compared with the real file length below.
        var suppliedLength = ReadDraftLength(existingElement);

        // FileShare.Read lets other readers open the file while it is described, but asks the
        // system to refuse opens for writing.
        await using var source = new FileStream(
            normalizedSource,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var actualLength = source.Length;
        // Same upper bound that ReadRequiredLength enforces, so the descriptor produced here can
        // be read back.
        if (actualLength < 0 || actualLength > MaximumDescriptorLength)
        {
            throw new InvalidDataException($"The local collaboration asset exceeds the {MaximumDescriptorLength}-byte limit.");
        }

        string actualSha256;
        // Three cases. With no digest, the file is hashed. With a digest and a matching draft
        // length, the digest is kept without reading the file. With a digest and a different or
        // missing length, a fresh hash replaces it. Example: a draft length of 1000 for a
        // 1200-byte file is rehashed, and a null length also differs from 1200.
        if (suppliedSha256.Length == 0)
        {
            actualSha256 = await ComputeSha256Async(source, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            actualSha256 = NormalizeSha256(suppliedSha256);
            // A trusted runtime can supply the whole-file digest in one streaming pass.
            // A draft whose length does not match the file is hashed again here.
            if (suppliedLength != actualLength)
            {
                // Starts the hash at the file's first byte.
                source.Position = 0;
                actualSha256 = await ComputeSha256Async(source, cancellationToken).ConfigureAwait(false);
            }
        }

        // Re-reads the length after hashing; a file that grew or shrank during the read no longer
        // matches the length captured above.
        if (source.Length != actualLength)
        {
            throw new InvalidDataException("The local collaboration asset changed while it was being described.");
        }

        var descriptor = new CollaborationAssetDescriptor(
            assetId,
            actualSha256,
            originalName,
            mimeType,
            extension,
            actualLength);
        // Rebuilds the state through JsonNode so every other property is kept. Only the descriptor
        // property is replaced, with the normalized values serialized using the protocol's JSON
        // options.
        var node = JsonNode.Parse(state.GetRawText(), nodeOptions: null, documentOptions: default) as JsonObject
            ?? throw new InvalidDataException("Collaboration entity state must be a JSON object.");
        node[DescriptorPropertyName] = JsonSerializer.SerializeToNode(descriptor, CollaborationProtocolJson.Options);
        return JsonSerializer.SerializeToElement((JsonNode)node, CollaborationProtocolJson.Options);
    }

    /// <summary>Uploads the exact descriptor content when the server reports its blob missing.</summary>
    public static async Task EnsureUploadedAsync(
        JsonElement state,
        string? localSourcePath,
        CollaborationClientTransport transport,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // A state without a descriptor needs nothing uploaded; a malformed descriptor throws from
        // TryReadDescriptor.
        if (!TryReadDescriptor(state, out var descriptor))
        {
            return;
        }

        // A HEAD request comes first so an existing blob costs no upload. A reported length must
        // match the descriptor, while an unreported one is accepted.
        var index = await transport.HeadBlobAsync(descriptor.Sha256, cancellationToken).ConfigureAwait(false);
        if (index.Exists)
        {
            ValidateRemoteLength(index.Length, descriptor.Length);
            return;
        }

        // The local source is required only once the server reports the blob as missing.
        if (string.IsNullOrWhiteSpace(localSourcePath))
        {
            throw new ArgumentException("A local source path is required for a missing collaboration blob.", nameof(localSourcePath));
        }

        var normalizedSource = Path.GetFullPath(localSourcePath);
        if (!File.Exists(normalizedSource))
        {
            throw new FileNotFoundException("The local collaboration asset could not be found.", normalizedSource);
        }

        await using var source = new FileStream(
            normalizedSource,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The length is compared before sending, so a file that no longer matches the descriptor
        // is refused before the request starts.
        if (source.Length != descriptor.Length)
        {
            throw new InvalidDataException(
                $"The local collaboration asset length ({source.Length}) does not match its descriptor ({descriptor.Length}).");
        }

        // Streams the open file under the descriptor's digest; an empty MIME type is passed as
        // null.
        await transport.PutBlobAsync(
            descriptor.Sha256,
            source,
            descriptor.Length,
            string.IsNullOrEmpty(descriptor.MimeType) ? null : descriptor.MimeType,
            true,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves or downloads a descriptor to a verified shared-cache file. A miss streams into a
    /// uniquely named temporary file, checks both length and SHA-256, and only then publishes it to
    /// the canonical blob path. This overload does not keep the materialized blob pinned while the
    /// caller uses it; use <see cref="MaterializePinnedAsync"/> for an explicit active-use lifetime.
    /// </summary>
    public static async Task<JsonElement> MaterializeAsync(
        JsonElement state,
        CollaborationClientTransport transport,
        string cacheRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Disposing the result right away is harmless here: with createPin false the
        // materialization carries no release action, and only its State is returned.
        using var materialization = await MaterializeCoreAsync(
            state,
            cacheRoot,
            CollaborationAssetCacheOptions.Default,
            (descriptor, temporaryPath, token) => DownloadAndVerifyAsync(descriptor, transport, temporaryPath, token),
            createPin: false,
            cancellationToken).ConfigureAwait(false);
        return materialization.State;
    }

    /// <summary>
    /// Resolves or downloads a descriptor using explicit cache quota, headroom, and TTL policy. Use
    /// <see cref="MaterializePinnedAsync"/> when the caller needs a disposable lease.
    /// </summary>
    public static async Task<JsonElement> MaterializeAsync(
        JsonElement state,
        CollaborationClientTransport transport,
        string cacheRoot,
        CollaborationAssetCacheOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(options);
        // Same flow as the default overload, with the caller's quota, headroom and TTL checked by
        // options.Validate inside MaterializeCoreAsync.
        using var materialization = await MaterializeCoreAsync(
            state,
            cacheRoot,
            options,
            (descriptor, temporaryPath, token) => DownloadAndVerifyAsync(descriptor, transport, temporaryPath, token),
            createPin: false,
            cancellationToken).ConfigureAwait(false);
        return materialization.State;
    }

    /// <summary>
    /// Resolves or downloads a descriptor using the default policy and returns a materialization
    /// lease. Until the lease is disposed the returned file is protected from cache eviction.
    /// Dispose the lease when the shared file is no longer needed.
    /// </summary>
    public static Task<CollaborationAssetMaterialization> MaterializePinnedAsync(
        JsonElement state,
        CollaborationClientTransport transport,
        string cacheRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Returned without awaiting, so the lease reaches the caller undisposed. The pin count
        // taken in CreateMaterialization stays until the caller disposes the lease.
        return MaterializeCoreAsync(
            state,
            cacheRoot,
            CollaborationAssetCacheOptions.Default,
            (descriptor, temporaryPath, token) => DownloadAndVerifyAsync(descriptor, transport, temporaryPath, token),
            createPin: true,
            cancellationToken);
    }

    /// <summary>
    /// Streams the remote blob into the temporary path while hashing it, and throws on any length
    /// or digest mismatch. On failure the partial file is left behind, and MaterializeCoreAsync
    /// deletes it in its finally block.
    /// </summary>
    private static async Task DownloadAndVerifyAsync(
        CollaborationAssetDescriptor descriptor,
        CollaborationClientTransport transport,
        string temporaryPath,
        CancellationToken cancellationToken)
    {
        await using var blob = await transport.OpenBlobReadAsync(descriptor.Sha256, cancellationToken).ConfigureAwait(false);
        // Checks the declared Content-Length before anything is written. A response without one
        // passes here, and the loop below bounds its size instead.
        ValidateRemoteLength(blob.Length, descriptor.Length);

        // CreateNew fails if the path already exists, so a leftover file with the same name is
        // never written into. WriteThrough asks the system to push writes to storage rather than
        // only to its cache.
        await using var destination = new FileStream(
            temporaryPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            CopyBufferBytes,
            FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The pooled buffer is returned in finally. The rented array may be longer than requested,
        // hence the explicit slices.
        var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferBytes);
        long bytesWritten = 0;
        try
        {
            while (true)
            {
                var read = await blob.Content.ReadAsync(buffer.AsMemory(0, CopyBufferBytes), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                try
                {
                    // Checked addition turns a running total past long.MaxValue into an
                    // InvalidDataException.
                    bytesWritten = checked(bytesWritten + read);
                }
                catch (OverflowException exception)
                {
                    throw new InvalidDataException("The collaboration blob length overflowed.", exception);
                }

                // Checked before the chunk is written, so the file never grows past the declared
                // length. Example: declared 100 bytes with chunks of 64 and 64 gives 128 on the
                // second read, which throws before those bytes reach disk.
                if (bytesWritten > descriptor.Length || bytesWritten > MaximumDescriptorLength)
                {
                    throw new InvalidDataException("The collaboration blob exceeds its declared length.");
                }

                // The same bytes feed the digest and the file, so the hash checked below describes
                // exactly what was written.
                digest.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // A stream that ends early fails here, for example 90 bytes received for a 100-byte
            // descriptor.
            if (bytesWritten != descriptor.Length)
            {
                throw new InvalidDataException(
                    $"The collaboration blob length ({bytesWritten}) does not match its descriptor ({descriptor.Length}).");
            }

            // Lowercase hex, to match the NormalizeSha256 output held in the descriptor.
            var actualSha256 = Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(actualSha256, descriptor.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The collaboration blob SHA-256 digest does not match its descriptor.");
            }

            // Flushes the stream buffer and then the OS buffers before returning, so the rename in
            // PublishVerifiedFile publishes content that has reached the disk.
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            destination.Flush(flushToDisk: true);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Collects the canonical name (hash plus this descriptor's extension) first, then any other
    /// content-addressed file for the same hash in the bucket, such as one cached under another
    /// extension. It returns the first file whose bytes fully match. Every candidate is rehashed
    /// end to end, so a hit costs one full read; null means a download is needed.
    /// </summary>
    private static async Task<string?> FindVerifiedCachedPathAsync(
        string bucket,
        string cacheRoot,
        CollaborationAssetDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        var candidates = new List<string>();
        var canonical = ConstrainToRoot(cacheRoot, Path.Combine(bucket, descriptor.Sha256 + descriptor.Extension));
        if (File.Exists(canonical))
        {
            candidates.Add(canonical);
        }

        // The pattern also matches temporary files like "<hash>.png.<guid>.tmp";
        // IsContentAddressedCacheName rejects those because their suffix contains dots.
        foreach (var candidate in Directory.EnumerateFiles(bucket, descriptor.Sha256 + "*", SearchOption.TopDirectoryOnly))
        {
            // Each enumerated path is resolved and checked against the root before it is used.
            var safeCandidate = ConstrainToRoot(cacheRoot, candidate);
            if (IsContentAddressedCacheName(Path.GetFileName(safeCandidate), descriptor.Sha256)
                && !ContainsPath(candidates, safeCandidate))
            {
                candidates.Add(safeCandidate);
            }
        }

        foreach (var candidate in candidates)
        {
            if (await FileMatchesDescriptorAsync(candidate, descriptor, cancellationToken).ConfigureAwait(false))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false for a missing file, a reparse point, a wrong size or a digest mismatch; other
    /// I/O failures propagate to the caller.
    /// </summary>
    private static async Task<bool> FileMatchesDescriptorAsync(
        string path,
        CollaborationAssetDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        // mimeType is not part of blob identity. This check deliberately verifies exactly sha256+length.
        try
        {
            var info = new FileInfo(path);
            // The size comes from metadata first, so files of the wrong length are rejected
            // without being read.
            if (!info.Exists || info.Length != descriptor.Length || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            await using var source = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                CopyBufferBytes,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferBytes);
            long bytesReadTotal = 0;
            try
            {
                while (true)
                {
                    var read = await source.ReadAsync(buffer.AsMemory(0, CopyBufferBytes), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    // Stops once more bytes arrive than were declared, which covers a file that
                    // grew after the metadata check.
                    bytesReadTotal = checked(bytesReadTotal + read);
                    if (bytesReadTotal > descriptor.Length)
                    {
                        return false;
                    }

                    digest.AppendData(buffer, 0, read);
                }

                if (bytesReadTotal != descriptor.Length)
                {
                    return false;
                }

                var actualSha256 = Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
                return string.Equals(actualSha256, descriptor.Sha256, StringComparison.Ordinal);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses a fresh copy, so the caller's element is untouched. If the state already has a "path"
    /// property, its value is replaced by the cache path.
    /// </summary>
    private static JsonElement CloneWithLocalPath(JsonElement state, string localPath)
    {
        var node = JsonNode.Parse(state.GetRawText(), nodeOptions: null, documentOptions: default) as JsonObject
            ?? throw new InvalidDataException("Collaboration entity state must be a JSON object.");
        // The state is unchanged except for the additive local materialization path.
        node[LocalPathPropertyName] = localPath;
        return JsonSerializer.SerializeToElement((JsonNode)node, CollaborationProtocolJson.Options);
    }

    /// <summary>
    /// Missing or non-string values throw. An empty string passes here and is then rejected by
    /// NormalizeSha256, the only consumer.
    /// </summary>
    private static string ReadRequiredString(JsonElement descriptor, string propertyName)
    {
        if (!descriptor.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"The collaboration asset {propertyName} must be a string.");
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Missing values and JSON null both become the empty string, so the normalizers treat absent
    /// and blank fields alike; any other non-string kind throws.
    /// </summary>
    private static string ReadOptionalString(JsonElement descriptor, string propertyName)
    {
        if (!descriptor.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return string.Empty;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"The collaboration asset {propertyName} must be a string.");
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Requires a JSON number that fits a long with no fraction, from 0 through
    /// MaximumDescriptorLength. Zero is accepted, so empty assets are valid, while 1.5 or -1 throw.
    /// </summary>
    private static long ReadRequiredLength(JsonElement descriptor)
    {
        if (!descriptor.TryGetProperty("length", out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var length)
            || length < 0
            || length > MaximumDescriptorLength)
        {
            throw new InvalidDataException($"The collaboration asset length must be an integer from 0 through {MaximumDescriptorLength}.");
        }

        return length;
    }

    /// <summary>
    /// A missing or null length returns null, which PrepareLocalDescriptorAsync treats as a length
    /// mismatch. A negative, fractional or non-number value throws.
    /// </summary>
    private static long? ReadDraftLength(JsonElement descriptor)
    {
        if (!descriptor.TryGetProperty("length", out var value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var length) || length < 0)
        {
            throw new InvalidDataException("The collaboration asset length must be a non-negative integer.");
        }

        return length;
    }

    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex
    /// characters, the same form NormalizeSha256 produces.
    /// </summary>
    private static async Task<string> ComputeSha256Async(Stream source, CancellationToken cancellationToken)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferBytes);
        try
        {
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, CopyBufferBytes), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                digest.AppendData(buffer, 0, read);
            }

            return Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Trims and lowercases before checking, so input with surrounding spaces and upper-case hex is
    /// accepted and stored lowercase; cache file names and ordinal comparisons rely on that single
    /// form. Length is checked before content, so 63 or 65 characters fail with the length message.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.Length != 64)
        {
            throw new InvalidDataException("The collaboration asset SHA-256 digest must contain 64 hexadecimal characters.");
        }

        foreach (var character in normalized)
        {
            if (!char.IsAsciiHexDigit(character))
            {
                throw new InvalidDataException("The collaboration asset SHA-256 digest is malformed.");
            }
        }

        return normalized;
    }

    /// <summary>
    /// An empty id is allowed. A non-empty id is limited to 256 characters after trimming and may
    /// not contain slashes, colons, a rooted form or control characters.
    /// </summary>
    private static string NormalizeAssetId(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length > MaximumAssetIdLength)
        {
            throw new InvalidDataException("The collaboration asset id is too long.");
        }

        RejectPathSyntax(normalized, "asset id");
        foreach (var character in normalized)
        {
            if (char.IsControl(character))
            {
                throw new InvalidDataException("The collaboration asset id contains control characters.");
            }
        }

        return normalized;
    }

    /// <summary>
    /// A blank name becomes "asset". Path syntax and the two traversal segments throw. Characters
    /// the host forbids in file names, and control characters, become '_'. Trailing dots and spaces
    /// are then trimmed, the result is cut to 180 characters, and reserved device names get a '_'
    /// prefix. Which characters are replaced depends on Path.GetInvalidFileNameChars for the
    /// running OS.
    /// </summary>
    private static string NormalizeOriginalName(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return "asset";
        }

        // Preserve the source traversal marker; never sanitize `../x` into a sibling-looking name.
        RejectPathSyntax(normalized, "original name");
        if (normalized is "." or "..")
        {
            throw new InvalidDataException("The collaboration asset original name is a traversal segment.");
        }

        var invalidCharacters = Path.GetInvalidFileNameChars();
        var characters = normalized.ToCharArray();
        for (var index = 0; index < characters.Length; index++)
        {
            var character = characters[index];
            if (char.IsControl(character) || Array.IndexOf(invalidCharacters, character) >= 0)
            {
                characters[index] = '_';
            }
        }

        // Example: "notes. . " becomes "notes" once the trailing spaces and dots are trimmed. A
        // name made only of dots and spaces ends up empty and falls back to "asset".
        normalized = new string(characters).Trim().TrimEnd('.', ' ');
        if (normalized.Length == 0)
        {
            normalized = "asset";
        }

        if (normalized.Length > MaximumOriginalNameLength)
        {
            // Truncation can cut off the original extension. Callers normalize the name before the
            // extension, so a fallback extension comes from the shortened name.
            normalized = normalized[..MaximumOriginalNameLength].TrimEnd('.', ' ');
        }

        // Example: "CON.txt" becomes "_CON.txt" and "lpt3" becomes "_lpt3". This check runs on
        // every OS, not only on Windows.
        if (IsReservedWindowsFileName(normalized))
        {
            normalized = "_" + normalized;
        }

        return normalized;
    }

    /// <summary>
    /// Uses the supplied extension, or else the one on the normalized name. It strips one leading
    /// dot, then requires 1 to 16 ASCII letters, digits, '-' or '_', and returns them lowercase
    /// with a leading dot. Example: ".JPEG" gives ".jpeg", and "tar.gz" throws because of its inner
    /// dot. A name "archive.tar.gz" with no extension gives ".gz". No extension at all gives the
    /// empty string, so the cache file is named by the bare hash.
    /// </summary>
    private static string NormalizeExtension(string value, string originalName)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            normalized = Path.GetExtension(originalName);
        }

        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        RejectPathSyntax(normalized, "extension");
        if (normalized.StartsWith(".", StringComparison.Ordinal))
        {
            normalized = normalized[1..];
        }

        if (normalized.Length == 0 || normalized.Length > MaximumExtensionLength)
        {
            throw new InvalidDataException("The collaboration asset extension is malformed.");
        }

        foreach (var character in normalized)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')
            {
                throw new InvalidDataException("The collaboration asset extension contains unsafe characters.");
            }
        }

        return "." + normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Empty stays empty. CR and LF are rejected before parsing, and the value is re-rendered by
    /// MediaTypeHeaderValue, so the stored form is the parser's text rather than the raw input.
    /// </summary>
    private static string NormalizeMimeType(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        if (normalized.Length > MaximumMimeTypeLength
            || normalized.Contains('\r', StringComparison.Ordinal)
            || normalized.Contains('\n', StringComparison.Ordinal)
            || !MediaTypeHeaderValue.TryParse(normalized, out var parsed))
        {
            throw new InvalidDataException("The collaboration asset MIME type is malformed.");
        }

        return parsed.ToString();
    }

    /// <summary>
    /// Rejects '/', '\' and ':' on every OS, whatever the host separator is, plus anything
    /// Path.IsPathRooted accepts. The colon also excludes drive letters and NTFS alternate stream
    /// names.
    /// </summary>
    private static void RejectPathSyntax(string value, string fieldName)
    {
        if (value.Contains('/', StringComparison.Ordinal)
            || value.Contains('\\', StringComparison.Ordinal)
            || value.Contains(':', StringComparison.Ordinal)
            || Path.IsPathRooted(value))
        {
            throw new InvalidDataException($"The collaboration asset {fieldName} contains path syntax.");
        }
    }

    /// <summary>
    /// Compares the base name case-insensitively, with the extension removed and trailing spaces
    /// and dots trimmed. COM and LPT count only with a single digit from 1 through 9: "com1.log" is
    /// reserved, while "COM0" and "com10" are not.
    /// </summary>
    private static bool IsReservedWindowsFileName(string name)
    {
        var withoutExtension = Path.GetFileNameWithoutExtension(name).TrimEnd(' ', '.');
        if (withoutExtension.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || withoutExtension.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || withoutExtension.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || withoutExtension.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return withoutExtension.Length == 4
            && (withoutExtension.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || withoutExtension.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            && withoutExtension[3] is >= '1' and <= '9';
    }

    /// <summary>
    /// Accepts the bare hash, or hash + '.' + 1 to 16 ASCII letters, digits, '-' or '_', comparing
    /// the hash part case-insensitively. Example: "&lt;hash&gt;.png" passes, while
    /// "&lt;hash&gt;.png.&lt;guid&gt;.tmp" and "&lt;hash&gt;." fail, which keeps temporary files
    /// out of cache hits and eviction.
    /// </summary>
    private static bool IsContentAddressedCacheName(string fileName, string sha256)
    {
        if (string.Equals(fileName, sha256, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!fileName.StartsWith(sha256 + ".", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var extension = fileName[(sha256.Length + 1)..];
        if (extension.Length == 0 || extension.Length > MaximumExtensionLength)
        {
            return false;
        }

        foreach (var character in extension)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Linear scan using the host's path case rule. It keeps the canonical file from being hashed
    /// twice when enumeration returns it again.
    /// </summary>
    private static bool ContainsPath(List<string> paths, string candidate)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        foreach (var path in paths)
        {
            if (string.Equals(path, candidate, comparison))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves both paths to full form, collapsing '.' and '..', and requires the candidate to sit
    /// strictly below root plus a separator. Example: with root "/c/cache", "/c/cache/blobs/3f"
    /// passes, while "/c/cache2/x", "/c/cache" itself and "/c/cache/../x" throw. Links are not
    /// resolved here; the reparse-point checks handle them.
    /// </summary>
    private static string ConstrainToRoot(string root, string candidate)
    {
        var normalizedRoot = Path.GetFullPath(root);
        var normalizedCandidate = Path.GetFullPath(candidate);
        var rootWithSeparator = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!normalizedCandidate.StartsWith(rootWithSeparator, comparison))
        {
            throw new InvalidDataException("A collaboration asset cache path escaped its root.");
        }

        return normalizedCandidate;
    }

    /// <summary>
    /// A null length, meaning the server reported none, passes.
    /// </summary>
    private static void ValidateRemoteLength(long? remoteLength, long expectedLength)
    {
        if (remoteLength.HasValue && remoteLength.Value != expectedLength)
        {
            throw new InvalidDataException(
                $"The remote collaboration blob length ({remoteLength.Value}) does not match its descriptor ({expectedLength}).");
        }
    }

    /// <summary>
    /// Best-effort cleanup for finally blocks. An empty path means the file was already published,
    /// and any failure is swallowed so it cannot replace an exception that is already propagating.
    /// </summary>
    private static void TryDeleteTemporaryFile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shared path for every materialize entry point. The downloadAndVerify callback is expected to
    /// leave the complete blob at the temporary path or throw; the length and file checks below run
    /// again after it returns.
    /// </summary>
    private static async Task<CollaborationAssetMaterialization> MaterializeCoreAsync(
        JsonElement state,
        string cacheRoot,
        CollaborationAssetCacheOptions options,
        Func<CollaborationAssetDescriptor, string, CancellationToken, Task> downloadAndVerify,
        bool createPin,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(downloadAndVerify);
        // Options are validated before any disk work, so a bad quota or TTL throws without
        // touching the cache.
        options.Validate();

        if (!TryReadDescriptor(state, out var descriptor))
        {
            // Pass-through for states without an asset: a detached clone, an empty local path and
            // no release action.
            return new CollaborationAssetMaterialization(state.Clone(), string.Empty, null);
        }

        var normalizedRoot = NormalizeCacheRoot(cacheRoot);
        // The reference is taken before waiting, so from here on GetProtectedHashes treats the
        // hash as protected even while the caller is queued. The outer finally drops the reference
        // on every path.
        var gateEntry = AcquireMaterializationGate(normalizedRoot, descriptor.Sha256);
        // Canceling while the caller still waits on the gate cannot call Release against a
        // permit that was never acquired.
        var enteredGate = false;
        try
        {
            // Cancellation during the wait throws before enteredGate is set, so the finally skips
            // Release but still drops the reference.
            await gateEntry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            enteredGate = true;

            // Directories are created and checked after entering the gate, under the same per-blob
            // exclusion as the lookup.
            var directories = EnsureSafeCacheDirectories(normalizedRoot, descriptor.Sha256);
            var bucket = directories.Bucket;
            // Re-read after the per-blob gate. A waiter that enters later observes the winner's
            // canonical file and never redownloads.
            var existingPath = await FindVerifiedCachedPathAsync(bucket, normalizedRoot, descriptor, cancellationToken)
                .ConfigureAwait(false);
            if (existingPath is not null)
            {
                // Hit path: the file's last use is refreshed, and maintenance runs with zero
                // incoming bytes and without throwing. An over-quota cache is trimmed of other
                // entries, but the hit still succeeds.
                MaintainAfterCacheHit(normalizedRoot, descriptor.Sha256, existingPath, options);
                return CreateMaterialization(
                    CloneWithLocalPath(state, existingPath),
                    normalizedRoot,
                    descriptor.Sha256,
                    existingPath,
                    createPin);
            }

            // Reserves the full descriptor length before downloading. If evicting unprotected
            // entries cannot make room, IOException is thrown and nothing is reserved or
            // downloaded.
            ReserveCacheSpace(normalizedRoot, descriptor.Length, options);
            var reserved = true;
            var targetPath = ConstrainToRoot(normalizedRoot, Path.Combine(bucket, descriptor.Sha256 + descriptor.Extension));
            // The temporary name is "<hash><ext>.<32 hex>.tmp" in the same bucket.
            // TryReadTemporaryFileHash recognizes this format, so leftovers can be swept later,
            // and publishing is a same-directory rename.
            var temporaryPath = ConstrainToRoot(
                normalizedRoot,
                $"{targetPath}.{Guid.NewGuid():N}.tmp");
            try
            {
                await downloadAndVerify(descriptor, temporaryPath, cancellationToken).ConfigureAwait(false);
                // Cancellation after a successful download still discards the file instead of
                // publishing it.
                cancellationToken.ThrowIfCancellationRequested();
                // Re-checks what the callback produced: the file must be directly in the bucket,
                // be a regular file and have the declared length.
                ValidateCompletedTemporaryFile(normalizedRoot, bucket, temporaryPath, descriptor.Length);
                PublishVerifiedFile(normalizedRoot, bucket, temporaryPath, targetPath, descriptor, options);
                // Clearing the path tells the finally block that the file has moved, so
                // TryDeleteTemporaryFile does nothing.
                temporaryPath = string.Empty;
                return CreateMaterialization(
                    CloneWithLocalPath(state, targetPath),
                    normalizedRoot,
                    descriptor.Sha256,
                    targetPath,
                    createPin);
            }
            finally
            {
                // Runs on success too, because the published file is now counted as a cache entry
                // and its reservation is no longer needed. Example: a 4 GiB download holds a 4 GiB
                // reservation until this point.
                TryDeleteTemporaryFile(temporaryPath);
                if (reserved)
                {
                    ReleaseCacheReservation(normalizedRoot, descriptor.Length);
                    reserved = false;
                }
            }
        }
        finally
        {
            if (enteredGate)
            {
                gateEntry.Gate.Release();
            }

            // Drops the reference whether or not the permit was obtained; the last release removes
            // and disposes the gate entry.
            ReleaseMaterializationGate(gateEntry);
        }
    }

    // Diagnostic seam for the test project's InternalsVisibleTo grant. It follows the same
    // hold-gate/reserve path as production materialization but avoids a public downloader seam.
    internal static async Task<JsonElement> MaterializeForDiagnosticsAsync(
        JsonElement state,
        string cacheRoot,
        CollaborationAssetCacheOptions options,
        Func<CollaborationAssetDescriptor, string, CancellationToken, Task> materialize,
        CancellationToken cancellationToken = default)
    {
        // The result is disposed immediately; with createPin false there is no pin to release, as
        // in MaterializeAsync.
        using var result = await MaterializeCoreAsync(
            state,
            cacheRoot,
            options,
            async (descriptor, temporaryPath, token) =>
            {
                await materialize(descriptor, temporaryPath, token).ConfigureAwait(false);
                // A diagnostic materializer still must not publish an untrusted file as a blob.
                if (!await FileMatchesDescriptorAsync(temporaryPath, descriptor, token).ConfigureAwait(false))
                {
                    throw new InvalidDataException("The diagnostic collaboration blob did not match its descriptor.");
                }
            },
            createPin: false,
            cancellationToken).ConfigureAwait(false);
        return result.State;
    }

    // Diagnostics also balance pin ownership. Production code receives the disposable lease from
    // the public pinned API; diagnostics remain internal and deliberately do not expose unpinning.
    internal static Task<CollaborationAssetMaterialization> MaterializePinnedForDiagnosticsAsync(
        JsonElement state,
        string cacheRoot,
        CollaborationAssetCacheOptions options,
        Func<CollaborationAssetDescriptor, string, CancellationToken, Task> materialize,
        CancellationToken cancellationToken = default)
    {
        return MaterializeCoreAsync(
            state,
            cacheRoot,
            options,
            async (descriptor, temporaryPath, token) =>
            {
                // Same post-download check as the unpinned diagnostic path, so the callback cannot
                // publish bytes that disagree with the descriptor.
                await materialize(descriptor, temporaryPath, token).ConfigureAwait(false);
                if (!await FileMatchesDescriptorAsync(temporaryPath, descriptor, token).ConfigureAwait(false))
                {
                    throw new InvalidDataException("The diagnostic collaboration blob did not match its descriptor.");
                }
            },
            createPin: true,
            cancellationToken);
    }

    /// <summary>
    /// Unpinned results get no release action. For a pin, the file is checked as a regular in-root
    /// file and the count is raised inside CacheLifecycleSync, the lock that maintenance deletes
    /// under, so eviction cannot remove the file between the check and the pin. The returned
    /// lease's release action decrements that same key.
    /// </summary>
    private static CollaborationAssetMaterialization CreateMaterialization(
        JsonElement state,
        string cacheRoot,
        string sha256,
        string localPath,
        bool createPin)
    {
        if (!createPin)
        {
            return new CollaborationAssetMaterialization(state, localPath, null);
        }

        string pinKey;
        lock (CacheLifecycleSync)
        {
            EnsureSafeRegularFile(cacheRoot, localPath);
            // Same key format as the gate map, so one root-and-hash pair has one pin count however
            // many callers share it.
            pinKey = cacheRoot + "\0" + sha256;
            if (CachePins.TryGetValue(pinKey, out var existing))
            {
                // The checked increment throws rather than wrapping past int.MaxValue leases.
                CachePins[pinKey] = existing with { Count = checked(existing.Count + 1) };
            }
            else
            {
                CachePins.Add(pinKey, new CachePinEntry(cacheRoot, sha256, 1));
            }
        }

        return new CollaborationAssetMaterialization(state, localPath, () => ReleaseCachePin(pinKey));
    }

    /// <summary>
    /// Decrements the count. At one the entry is removed, and an unknown key is ignored.
    /// </summary>
    private static void ReleaseCachePin(string pinKey)
    {
        lock (CacheLifecycleSync)
        {
            if (!CachePins.TryGetValue(pinKey, out var existing))
            {
                return;
            }

            if (existing.Count <= 1)
            {
                CachePins.Remove(pinKey);
            }
            else
            {
                CachePins[pinKey] = existing with { Count = existing.Count - 1 };
            }
        }
    }

    /// <summary>
    /// Produces the key form used by gates, reservations and pins: the full path with trailing
    /// separators trimmed, so "/data/cache/" and "/data/cache" match. Filesystem roots are refused:
    /// "/" trims to an empty string, and "C:\" trims to "C:", which equals its trimmed path root.
    /// </summary>
    private static string NormalizeCacheRoot(string cacheRoot)
    {
        if (string.IsNullOrWhiteSpace(cacheRoot))
        {
            throw new ArgumentException("A collaboration asset cache root is required.", nameof(cacheRoot));
        }

        var normalized = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootPath = Path.GetPathRoot(normalized)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (normalized.Length == 0 || string.Equals(normalized, rootPath, CachePathComparison))
        {
            throw new InvalidDataException("A filesystem root cannot be used as a collaboration asset cache.");
        }

        return normalized;
    }

    /// <summary>
    /// Creates and checks root/blobs/&lt;first two hash characters&gt;; for example, hash "3fa9…"
    /// uses blobs/3f. Each level is created first and then must be an existing directory that is
    /// not a reparse point.
    /// </summary>
    private static (string Blobs, string Bucket) EnsureSafeCacheDirectories(string cacheRoot, string sha256)
    {
        Directory.CreateDirectory(cacheRoot);
        // The cache root, its parents, and every cache directory we use must be non-reparse
        // directories immediately before use.
        EnsureNoReparsePointsInExistingPath(cacheRoot);
        EnsureExactDirectory(cacheRoot);
        var blobs = ConstrainToRoot(cacheRoot, Path.Combine(cacheRoot, "blobs"));
        Directory.CreateDirectory(blobs);
        EnsureExactDirectory(blobs);
        var bucket = ConstrainToRoot(cacheRoot, Path.Combine(blobs, sha256[..2]));
        Directory.CreateDirectory(bucket);
        EnsureExactDirectory(bucket);
        return (blobs, bucket);
    }

    /// <summary>
    /// Holds CacheLifecycleSync for the touch and the maintenance together, so the refreshed
    /// timestamp is in place before this maintenance pass reads entry times.
    /// </summary>
    private static void MaintainAfterCacheHit(
        string cacheRoot,
        string sha256,
        string cachedPath,
        CollaborationAssetCacheOptions options)
    {
        lock (CacheLifecycleSync)
        {
            var now = GetUtcNow(options);
            // Refresh last use first so the hit is not treated as least recently used.
            TouchCacheFile(cacheRoot, cachedPath, now);
            MaintainCacheCore(cacheRoot, 0, options, now, throwIfInsufficient: false);
        }
    }

    /// <summary>
    /// An asset larger than the whole budget fails at once, since no amount of eviction can fit it;
    /// for example, 25 GiB against the default 20 GiB.
    /// </summary>
    private static void ReserveCacheSpace(string cacheRoot, long incomingBytes, CollaborationAssetCacheOptions options)
    {
        if (incomingBytes > options.MaximumCacheBytes)
        {
            throw new IOException($"The {incomingBytes}-byte collaboration asset exceeds the {options.MaximumCacheBytes}-byte aggregate cache budget.");
        }

        // Maintenance and the reservation update share one lock hold, so two downloads cannot both
        // count the same free space before either is recorded.
        lock (CacheLifecycleSync)
        {
            var now = GetUtcNow(options);
            MaintainCacheCore(cacheRoot, incomingBytes, options, now, throwIfInsufficient: true);
            CacheReservations.TryGetValue(cacheRoot, out var currentReservation);
            // Reached only when maintenance did not throw. The reservation adds to what other
            // downloads under this root already hold.
            CacheReservations[cacheRoot] = CheckedAdd(currentReservation, incomingBytes);
        }
    }

    /// <summary>
    /// Subtracts and clamps at zero. A zero total removes the root's entry, and an unknown root is
    /// ignored.
    /// </summary>
    private static void ReleaseCacheReservation(string cacheRoot, long reservedBytes)
    {
        lock (CacheLifecycleSync)
        {
            if (!CacheReservations.TryGetValue(cacheRoot, out var current))
            {
                return;
            }

            var remaining = Math.Max(0, current - reservedBytes);
            if (remaining == 0)
            {
                CacheReservations.Remove(cacheRoot);
                return;
            }

            CacheReservations[cacheRoot] = remaining;
        }
    }

    /// <summary>
    /// Repeats the directory and temporary-file checks under CacheLifecycleSync immediately before
    /// the rename, because the download ran without that lock and the tree may have changed in the
    /// meantime.
    /// </summary>
    private static void PublishVerifiedFile(
        string cacheRoot,
        string bucket,
        string temporaryPath,
        string targetPath,
        CollaborationAssetDescriptor descriptor,
        CollaborationAssetCacheOptions options)
    {
        lock (CacheLifecycleSync)
        {
            EnsureNoReparsePointsInExistingPath(cacheRoot);
            EnsureExactDirectory(cacheRoot);
            EnsureExactDirectory(ConstrainToRoot(cacheRoot, Path.Combine(cacheRoot, "blobs")));
            EnsureExactDirectory(bucket);
            ValidateCompletedTemporaryFile(cacheRoot, bucket, temporaryPath, descriptor.Length);
            // An existing target can be a copy that FindVerifiedCachedPathAsync rejected, so the
            // move overwrites it. The temporary file and the target share a bucket, and the touch
            // afterwards makes the new file the most recently used.
            if (File.Exists(targetPath))
            {
                // Never overwrite a link; an existing target must be a regular file inside the cache.
                EnsureSafeRegularFile(cacheRoot, targetPath);
            }

            // Same-volume rename within the cache root; the temporary file was verified above.
            File.Move(temporaryPath, targetPath, overwrite: true);
            TouchCacheFile(cacheRoot, targetPath, GetUtcNow(options));
        }
    }

    /// <summary>
    /// The caller holds CacheLifecycleSync. Steps: check the root, snapshot the protected hashes,
    /// sweep old temporary files, total the cache, drop entries past MaximumEntryAge, then evict
    /// least recently used entries until HasCapacity passes. Protected entries and failed deletions
    /// are skipped and their bytes stay counted. With throwIfInsufficient set, the caller gets
    /// IOException when room is still short.
    /// </summary>
    private static void MaintainCacheCore(
        string cacheRoot,
        long incomingBytes,
        CollaborationAssetCacheOptions options,
        DateTimeOffset now,
        bool throwIfInsufficient)
    {
        EnsureSafeCacheMaintenanceRoot(cacheRoot);
        var protectedHashes = GetProtectedHashes(cacheRoot);
        // Temporary files last written before now minus StaleTemporaryFileAge are deleted unless
        // their hash is protected. With the default of one day, a download abandoned more than a
        // day ago is swept.
        DeleteStaleTemporaryFiles(cacheRoot, protectedHashes, now - options.StaleTemporaryFileAge);

        var entries = EnumerateCacheEntries(cacheRoot).ToList();
        long cachedBytes = 0;
        foreach (var entry in entries)
        {
            // Totals completed entries only; temporary files are not included.
            cachedBytes = CheckedAdd(cachedBytes, entry.Length);
        }

        // Free space is read once, then credited locally for each deletion instead of being
        // queried again.
        var availableFreeSpace = GetAvailableFreeSpace(cacheRoot, options);
        CacheReservations.TryGetValue(cacheRoot, out var reservedBytes);

        // Expiry ignores capacity. Example: with 30 days and now on day 40, every unprotected
        // entry last used before day 10 is deleted, oldest first.
        if (options.MaximumEntryAge is { } maximumEntryAge)
        {
            var expiryCutoff = now - maximumEntryAge;
            var expired = entries
                .Where(entry => entry.LastUseUtc < expiryCutoff)
                .OrderBy(entry => entry.LastUseUtc)
                .ThenBy(entry => entry.Path, CachePathComparer);
            foreach (var entry in expired)
            {
                if (protectedHashes.Contains(entry.Sha256) || !TryDeleteCacheEntry(cacheRoot, entry))
                {
                    continue;
                }

                cachedBytes -= entry.Length;
                availableFreeSpace = SaturatingAdd(availableFreeSpace, entry.Length);
            }

            // Refreshes the list so that deleted entries are not offered again to the LRU pass.
            entries = entries.Where(entry => File.Exists(entry.Path)).ToList();
        }

        // Ties on last use fall back to last write time and then to path, which makes the eviction
        // order deterministic.
        var lruCandidates = entries
            .OrderBy(entry => entry.LastUseUtc)
            .ThenBy(entry => entry.LastWriteUtc)
            .ThenBy(entry => entry.Path, CachePathComparer);
        foreach (var entry in lruCandidates)
        {
            // Checked before each deletion: nothing is evicted if the request already fits, and
            // eviction stops as soon as it does.
            if (HasCapacity(cachedBytes, reservedBytes, incomingBytes, availableFreeSpace, options))
            {
                break;
            }

            if (protectedHashes.Contains(entry.Sha256) || !TryDeleteCacheEntry(cacheRoot, entry))
            {
                continue;
            }

            cachedBytes -= entry.Length;
            availableFreeSpace = SaturatingAdd(availableFreeSpace, entry.Length);
        }

        // Reached only after every unprotected entry was tried, so the cache may already have lost
        // entries by this point.
        if (throwIfInsufficient && !HasCapacity(cachedBytes, reservedBytes, incomingBytes, availableFreeSpace, options))
        {
            throw new IOException(
                "The collaboration asset cache cannot reserve enough quota and free disk space without evicting a materialization that is currently in use.");
        }
    }

    /// <summary>
    /// Two tests, quota and disk headroom. Example: a 20 GiB limit with 15 cached, 2 reserved and 4
    /// incoming gives 21 used, which is over quota. With a 2 GiB floor, the disk also needs at
    /// least 2 + 2 + 4 = 8 GiB available. Saturating sums keep huge values at long.MaxValue instead
    /// of wrapping negative.
    /// </summary>
    private static bool HasCapacity(
        long cachedBytes,
        long reservedBytes,
        long incomingBytes,
        long availableBytes,
        CollaborationAssetCacheOptions options)
    {
        var usedBytes = SaturatingAdd(SaturatingAdd(cachedBytes, reservedBytes), incomingBytes);
        var requiredHeadroom = SaturatingAdd(SaturatingAdd(options.MinimumFreeSpaceBytes, reservedBytes), incomingBytes);
        return usedBytes <= options.MaximumCacheBytes && availableBytes >= requiredHeadroom;
    }

    /// <summary>
    /// Collects hashes with any gate reference (holder or waiter) or any pin under this root. The
    /// set compares case-insensitively.
    /// </summary>
    private static HashSet<string> GetProtectedHashes(string cacheRoot)
    {
        var protectedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var gate in MaterializationGates.Values)
        {
            if (CachePathComparer.Equals(gate.CacheRoot, cacheRoot) && gate.HasReferences)
            {
                protectedHashes.Add(gate.Sha256);
            }
        }

        foreach (var pin in CachePins.Values)
        {
            if (CachePathComparer.Equals(pin.CacheRoot, cacheRoot) && pin.Count > 0)
            {
                protectedHashes.Add(pin.Sha256);
            }
        }

        return protectedHashes;
    }

    /// <summary>
    /// Lazy iterator over blobs/&lt;two hex&gt;/&lt;hash&gt;[.ext]. It skips buckets with other
    /// names or reparse points, temporary and unrelated files, reparse-point files, and files whose
    /// metadata cannot be read. Path checks inside can throw while the caller is enumerating.
    /// </summary>
    private static IEnumerable<CacheEntry> EnumerateCacheEntries(string cacheRoot)
    {
        var blobs = ConstrainToRoot(cacheRoot, Path.Combine(cacheRoot, "blobs"));
        if (!Directory.Exists(blobs))
        {
            yield break;
        }

        EnsureExactDirectory(blobs);
        foreach (var bucket in Directory.EnumerateDirectories(blobs, "*", SearchOption.TopDirectoryOnly))
        {
            var safeBucket = ConstrainToRoot(cacheRoot, bucket);
            if (!IsHashBucketName(Path.GetFileName(safeBucket)) || IsReparsePoint(safeBucket))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(safeBucket, "*", SearchOption.TopDirectoryOnly))
            {
                var safeFile = ConstrainToRoot(cacheRoot, file);
                var fileName = Path.GetFileName(safeFile);
                if (fileName.Length < 64)
                {
                    continue;
                }

                var sha256 = fileName[..64];
                if (!IsSha256Hex(sha256) || !IsContentAddressedCacheName(fileName, sha256))
                {
                    continue;
                }

                FileInfo info;
                try
                {
                    info = new FileInfo(safeFile);
                    if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // Some Windows installations disable last-access updates. Writes still provide a
                // conservative LRU ordering in that case.
                var lastUse = info.LastAccessTimeUtc > info.LastWriteTimeUtc
                    ? info.LastAccessTimeUtc
                    : info.LastWriteTimeUtc;
                // The hash is lowercased to match the lowercase digest form used elsewhere.
                yield return new CacheEntry(safeFile, sha256.ToLowerInvariant(), info.Length, lastUse, info.LastWriteTimeUtc);
            }
        }
    }

    /// <summary>
    /// Deletes only files in hash buckets whose names parse as temporary files, whose hash is not
    /// protected, that are not reparse points and whose last write is before the cutoff. Failures
    /// are ignored and the next file is tried.
    /// </summary>
    private static void DeleteStaleTemporaryFiles(
        string cacheRoot,
        HashSet<string> protectedHashes,
        DateTimeOffset cutoff)
    {
        var blobs = ConstrainToRoot(cacheRoot, Path.Combine(cacheRoot, "blobs"));
        if (!Directory.Exists(blobs))
        {
            return;
        }

        EnsureExactDirectory(blobs);
        foreach (var bucket in Directory.EnumerateDirectories(blobs, "*", SearchOption.TopDirectoryOnly))
        {
            var safeBucket = ConstrainToRoot(cacheRoot, bucket);
            if (!IsHashBucketName(Path.GetFileName(safeBucket)) || IsReparsePoint(safeBucket))
            {
                continue;
            }

            foreach (var temporaryFile in Directory.EnumerateFiles(safeBucket, "*.tmp", SearchOption.TopDirectoryOnly))
            {
                var safeFile = ConstrainToRoot(cacheRoot, temporaryFile);
                if (!TryReadTemporaryFileHash(Path.GetFileName(safeFile), out var sha256) || protectedHashes.Contains(sha256))
                {
                    continue;
                }

                try
                {
                    var info = new FileInfo(safeFile);
                    if (!info.Exists || info.LastWriteTimeUtc >= cutoff.UtcDateTime
                        || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    // The bucket is checked again right before the delete.
                    EnsureExactDirectory(safeBucket);
                    File.Delete(safeFile);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the file is gone, including when it vanished first. Returns false when its
    /// path is not root/blobs/&lt;bucket&gt;/&lt;hash name&gt; or the deletion failed;
    /// MaintainCacheCore subtracts sizes only on true. A reparse point found by the Ensure checks
    /// throws InvalidDataException, which is not caught here.
    /// </summary>
    private static bool TryDeleteCacheEntry(string cacheRoot, CacheEntry entry)
    {
        try
        {
            var path = ConstrainToRoot(cacheRoot, entry.Path);
            var bucket = Path.GetDirectoryName(path)
                ?? throw new InvalidDataException("A collaboration asset cache file has no parent directory.");
            var blobs = Path.GetDirectoryName(bucket)
                ?? throw new InvalidDataException("A collaboration asset cache bucket has no parent directory.");
            var expectedBlobs = ConstrainToRoot(cacheRoot, Path.Combine(cacheRoot, "blobs"));
            if (!CachePathComparer.Equals(blobs, expectedBlobs)
                || !IsHashBucketName(Path.GetFileName(bucket))
                || !IsContentAddressedCacheName(Path.GetFileName(path), entry.Sha256))
            {
                return false;
            }

            // Never follow an entry link while deleting: a reparse point may redirect delete outside
            // the cache.
            EnsureNoReparsePointsInExistingPath(cacheRoot);
            EnsureExactDirectory(cacheRoot);
            EnsureExactDirectory(expectedBlobs);
            EnsureExactDirectory(bucket);
            EnsureSafeRegularFile(cacheRoot, path);
            // A pinned/reserved entry is avoided by the protection snapshot above. Any I/O or access
            // failure below is non-fatal.
            File.Delete(path);
            // Success is judged by the file's absence after the delete call.
            return !File.Exists(path);
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs after the download and again under the lock before publishing. The path must be
    /// directly in the bucket, named in the temporary format, a regular file, and of the expected
    /// length.
    /// </summary>
    private static void ValidateCompletedTemporaryFile(
        string cacheRoot,
        string bucket,
        string temporaryPath,
        long expectedLength)
    {
        var safeTemporaryPath = ConstrainToRoot(cacheRoot, temporaryPath);
        if (!CachePathComparer.Equals(Path.GetDirectoryName(safeTemporaryPath), bucket)
            || !TryReadTemporaryFileHash(Path.GetFileName(safeTemporaryPath), out _))
        {
            throw new InvalidDataException("The collaboration asset temporary path is malformed.");
        }

        EnsureExactDirectory(bucket);
        EnsureSafeRegularFile(cacheRoot, safeTemporaryPath);
        var info = new FileInfo(safeTemporaryPath);
        if (info.Length != expectedLength)
        {
            throw new InvalidDataException("The materialized collaboration blob has the wrong length.");
        }
    }

    /// <summary>
    /// Sets last access to the configured clock's now, which EnumerateCacheEntries reads back as
    /// last use. Every failure is ignored.
    /// </summary>
    private static void TouchCacheFile(string cacheRoot, string path, DateTimeOffset now)
    {
        try
        {
            EnsureSafeRegularFile(cacheRoot, path);
            File.SetLastAccessTimeUtc(path, now.UtcDateTime);
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException)
        {
            // LRU last-use is an optimization. A failed store is safer to ignore than to discard a
            // valid materialization.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A missing root has nothing to maintain; the later enumerations find no blobs directory and
    /// return nothing.
    /// </summary>
    private static void EnsureSafeCacheMaintenanceRoot(string cacheRoot)
    {
        if (!Directory.Exists(cacheRoot))
        {
            return;
        }

        EnsureNoReparsePointsInExistingPath(cacheRoot);
        EnsureExactDirectory(cacheRoot);
    }

    /// <summary>
    /// Walks from the path up to the filesystem root, checking every ancestor that exists. A linked
    /// parent such as /home/user, when the cache is /home/user/cache, therefore also throws.
    /// Missing components are skipped.
    /// </summary>
    private static void EnsureNoReparsePointsInExistingPath(string path)
    {
        var current = new DirectoryInfo(Path.GetFullPath(path));
        while (current is not null)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException($"The collaboration asset cache path contains a reparse point: '{current.FullName}'.");
            }

            current = current.Parent;
        }
    }

    /// <summary>
    /// Checks only the directory itself: it must exist and must not be a reparse point.
    /// </summary>
    private static void EnsureExactDirectory(string path)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            throw new DirectoryNotFoundException($"The collaboration asset cache directory was not found: '{path}'.");
        }

        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("A collaboration asset cache directory cannot be a reparse point.");
        }
    }

    /// <summary>
    /// The file must be inside the root, exist and not be a reparse point. A missing file throws
    /// FileNotFoundException, which TouchCacheFile and TryDeleteCacheEntry catch.
    /// </summary>
    private static void EnsureSafeRegularFile(string cacheRoot, string path)
    {
        var safePath = ConstrainToRoot(cacheRoot, path);
        var info = new FileInfo(safePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The collaboration asset cache file was not found.", safePath);
        }

        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("A collaboration asset cache file cannot be a reparse point.");
        }
    }

    /// <summary>
    /// Unreadable attributes count as a reparse point, so callers skip that directory.
    /// </summary>
    private static bool IsReparsePoint(string directory)
    {
        try
        {
            return (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Two hex characters of either case, the bucket form taken from the first two characters of a
    /// hash.
    /// </summary>
    private static bool IsHashBucketName(string name)
    {
        return name.Length == 2 && name.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// 64 hex characters of either case.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        return value.Length == 64 && value.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Parses "&lt;hash&gt;&lt;ext&gt;.&lt;32 hex&gt;.tmp". Example: "&lt;hash&gt;.png.&lt;32
    /// hex&gt;.tmp" loses ".tmp" and splits at the last dot into "&lt;hash&gt;.png" and the 32-hex
    /// suffix. The first 64 characters are checked as a hash and the whole prefix as a
    /// content-addressed name, and the lowercase hash is returned. A separator before index 64
    /// leaves no room for a hash.
    /// </summary>
    private static bool TryReadTemporaryFileHash(string fileName, out string sha256)
    {
        sha256 = string.Empty;
        if (!fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var withoutTmp = fileName[..^4];
        var uniqueSeparator = withoutTmp.LastIndexOf('.');
        if (uniqueSeparator < 64 || withoutTmp.Length - uniqueSeparator - 1 != 32)
        {
            return false;
        }

        foreach (var character in withoutTmp[(uniqueSeparator + 1)..])
        {
            if (!char.IsAsciiHexDigit(character))
            {
                return false;
            }
        }

        var finalName = withoutTmp[..uniqueSeparator];
        var hash = finalName[..64];
        if (!IsSha256Hex(hash) || !IsContentAddressedCacheName(finalName, hash))
        {
            return false;
        }

        sha256 = hash.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// A configured provider takes precedence; otherwise the volume named by the cache root's path
    /// root is queried. Negative values clamp to zero. Non-I/O failures are wrapped so callers see
    /// IOException, the type the reservation path already reports.
    /// </summary>
    private static long GetAvailableFreeSpace(string cacheRoot, CollaborationAssetCacheOptions options)
    {
        try
        {
            if (options.AvailableFreeSpaceProvider is not null)
            {
                return Math.Max(0, options.AvailableFreeSpaceProvider(cacheRoot));
            }

            var pathRoot = Path.GetPathRoot(cacheRoot)
                ?? throw new IOException("The collaboration asset cache volume could not be resolved.");
            return Math.Max(0, new DriveInfo(pathRoot).AvailableFreeSpace);
        }
        catch (Exception exception) when (exception is not IOException)
        {
            throw new IOException("The collaboration asset cache could not determine available disk space.", exception);
        }
    }

    /// <summary>
    /// Uses the configured clock when one is set, so TTL and temporary-file cutoffs can be driven
    /// without waiting.
    /// </summary>
    private static DateTimeOffset GetUtcNow(CollaborationAssetCacheOptions options)
    {
        return options.UtcNowProvider?.Invoke() ?? DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Overflow becomes IOException, matching the cache's other capacity failures.
    /// </summary>
    private static long CheckedAdd(long left, long right)
    {
        try
        {
            return checked(left + right);
        }
        catch (OverflowException exception)
        {
            throw new IOException("The collaboration asset cache size overflowed.", exception);
        }
    }

    /// <summary>
    /// Clamps at long.MaxValue. The guard relies on a non-negative right operand, which is what the
    /// callers here pass. Example: long.MaxValue - 5 plus 10 yields long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        return left <= long.MaxValue - right ? left + right : long.MaxValue;
    }

    /// <summary>
    /// Same case rule as CachePathComparer, in the form that string.Equals takes.
    /// </summary>
    private static StringComparison CachePathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Loops until it references a live entry. A retired entry found in the map is removed by exact
    /// object, and the next GetOrAdd creates a fresh one, so callers for the same root and hash
    /// converge on one replacement.
    /// </summary>
    private static MaterializationGateEntry AcquireMaterializationGate(string cacheRoot, string sha256)
    {
        var key = cacheRoot + "\0" + sha256;
        while (true)
        {
            var entry = MaterializationGates.GetOrAdd(key, _ => new MaterializationGateEntry(key, cacheRoot, sha256));
            if (entry.TryAddReference())
            {
                return entry;
            }

            // The active holder retired an entry whose last reference was released concurrently.
            // Remove exactly that object, then retry so the same blob resolves to one replacement.
            RemoveAndDisposeExactGate(entry);
        }
    }

    /// <summary>
    /// Only the release that retires the entry goes on to remove it.
    /// </summary>
    private static void ReleaseMaterializationGate(MaterializationGateEntry entry)
    {
        if (entry.ReleaseReference())
        {
            RemoveAndDisposeExactGate(entry);
        }
    }

    private static void RemoveAndDisposeExactGate(MaterializationGateEntry entry)
    {
        // This ICollection overload removes the pair only when the stored value is this same
        // object, because the entry type keeps reference equality, so a replacement under the same
        // key stays in place. Only the caller whose removal succeeds disposes the entry.
        if (((ICollection<KeyValuePair<string, MaterializationGateEntry>>)MaterializationGates)
            .Remove(new KeyValuePair<string, MaterializationGateEntry>(entry.Key, entry)))
        {
            // No waiter can successfully reference this exact entry after the retained tombstone;
            // the final release was the last reference. Never dispose a same-key replacement.
            entry.Dispose();
        }
    }
}
