using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Crypto;

namespace InRef.Services.Package;

internal static class InRefPackageReader
{
    public static bool IsPackedPackage(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return InRefPackageHeader.TryRead(stream, out _);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsEncryptedPackage(string path)
    {
        try
        {
            return TryReadPackageEnvelope(path, out var header, out var metadata, out _, out _) &&
                   (metadata.IsEncrypted || (header?.IsEncryptedPayloadPackage ?? false));
        }
        catch
        {
            return false;
        }
    }

    public static bool TryEnsureUnlocked(string path, out string error)
    {
        error = string.Empty;
        if (!TryReadPackageEnvelope(path, out var header, out var metadata, out _, out _))
        {
            error = "The file is not a readable packed package.";
            return false;
        }

        if (!metadata.IsEncrypted && !(header?.IsEncryptedPayloadPackage ?? false))
        {
            return true;
        }

        if (metadata.Crypto == null || !metadata.Crypto.IsConfigured)
        {
            error = "The package encryption metadata is incomplete.";
            return false;
        }

        if (InRefPackageKeyService.TryUnlockWithKnownPasswords(path, metadata.Crypto))
        {
            return true;
        }

        if (InRefPackageKeyService.TryGetSessionPassword(path, out var sessionPassword) &&
            InRefPackageKeyService.VerifyPassword(metadata.Crypto, sessionPassword))
        {
            return true;
        }

        error = "A password is required to open this encrypted package.";
        return false;
    }

    public static bool TryUnlockPackage(string path, string password, out string error)
    {
        error = string.Empty;
        if (!TryReadPackageEnvelope(path, out var header, out var metadata, out _, out _))
        {
            error = "The file is not a readable packed package.";
            return false;
        }

        if (!metadata.IsEncrypted && !(header?.IsEncryptedPayloadPackage ?? false))
        {
            return true;
        }

        return InRefPackageKeyService.TryUnlockPackage(path, metadata.Crypto, password, out error);
    }

    public static BoardDocument ReadDocument(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var state = ReadState(stream, path);
        var document = ReadPayloadJson<BoardDocument>(stream, state.BoardOffset, state.BoardLength, path, state.Metadata, "board");
        if (document == null) throw new InvalidDataException("Failed to read board document from package.");
        InRefPackageReadLimits.ValidateDocument(document);
        var catalog = ReadPayloadJson<InRefAssetCatalog>(stream, state.CatalogOffset, state.CatalogLength, path, state.Metadata, "catalog") ?? new InRefAssetCatalog();
        InRefPackageReadLimits.ValidateCatalog(catalog);
        var assetPackagePath = ResolveAssetPackagePath(path, state.Metadata);
        ValidateCatalogBlobRanges(assetPackagePath, catalog);
        document.PackedAssets = catalog.Assets.ConvertAll(x => new PackedAssetRecord
        {
            PackedAssetId = x.PackedAssetId,
            ContentHash = x.ContentHash,
            Kind = x.Kind,
            OriginalName = x.OriginalName,
            MimeType = x.MimeType,
            Extension = x.Extension,
            Width = x.Width,
            Height = x.Height,
            Duration = x.Duration,
            BlobOffset = x.BlobOffset,
            BlobLength = x.BlobLength,
            PreviewAssetId = x.PreviewAssetId,
            PosterAssetId = x.PosterAssetId,
            SourcePathHint = InRefPackageMediaSource.Create(assetPackagePath, x.PackedAssetId, x.Extension, x.OriginalName)
        });
        return document;
    }

    public static InRefAssetCatalog ReadCatalog(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var state = ReadState(stream, path);
        var catalog = ReadPayloadJson<InRefAssetCatalog>(stream, state.CatalogOffset, state.CatalogLength, path, state.Metadata, "catalog") ?? new InRefAssetCatalog();
        InRefPackageReadLimits.ValidateCatalog(catalog);
        var assetPackagePath = ResolveAssetPackagePath(path, state.Metadata);
        ValidateCatalogBlobRanges(assetPackagePath, catalog);
        foreach (var asset in catalog.Assets)
        {
            asset.SourcePathHint = InRefPackageMediaSource.Create(assetPackagePath, asset.PackedAssetId, asset.Extension, asset.OriginalName);
        }
        return catalog;
    }

    public static InRefPackageMetadata ReadMetadata(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!TryReadPackageEnvelope(stream, out var header, out var metadata, out _, out _))
            throw new InvalidDataException("Not a packed InRef package.");
        return metadata;
    }

    public static long GetLatestCheckpointTrailerOffset(string path)
    {
        try
        {
            return InspectCheckpointRecovery(path).SelectedCheckpointTrailerOffset;
        }
        catch
        {
            return 0;
        }
    }

    public static IReadOnlyList<InRefCheckpointTrailerInfo> ReadCheckpointChain(string path)
    {
        return InspectCheckpointRecovery(path).CheckpointChain;
    }

    internal static InRefCheckpointRecoveryInfo InspectCheckpointRecovery(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return InspectCheckpointRecovery(stream);
    }

    internal static CommittedBlobRangeIndex ReadCommittedBlobRanges(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!InRefPackageHeader.TryRead(stream, out var header) || header == null)
            throw new InvalidDataException("Not a packed InRef package.");

        ValidateBaseHeader(stream, header);
        var ranges = new List<CommittedBlobRange>
        {
            new(header.BlobOffset, header.BlobLength)
        };

        foreach (var checkpoint in InspectCheckpointRecovery(stream).CheckpointChain)
        {
            ranges.Add(new CommittedBlobRange(checkpoint.BlobOffset, checkpoint.BlobLength));
        }

        return new CommittedBlobRangeIndex(ranges);
    }

    private static void ValidateCatalogBlobRanges(string assetPackagePath, InRefAssetCatalog catalog)
    {
        if (catalog.Assets == null || catalog.Assets.Count == 0)
        {
            return;
        }

        var committedRanges = ReadCommittedBlobRanges(assetPackagePath);
        foreach (var asset in catalog.Assets)
        {
            if (asset == null)
            {
                throw new InvalidDataException("The package catalog contains a null asset entry.");
            }

            if (!committedRanges.Contains(asset.BlobOffset, asset.BlobLength))
            {
                throw new InvalidDataException(
                    $"Packed asset '{asset.PackedAssetId}' points outside every committed blob store in its owning package.");
            }
        }
    }

    private static PackageReadState ReadState(Stream stream, string packagePath)
    {
        if (!TryReadPackageEnvelope(stream, out var header, out var metadata, out var checkpoint, out var checkpointOffset) || header == null)
            throw new InvalidDataException("Not a packed InRef package.");
        if (checkpoint.HasValue)
        {
            metadata.ActiveCheckpointTrailerOffset = checkpointOffset;
            return new PackageReadState(
                header,
                checkpoint.Value.MetadataOffset,
                checkpoint.Value.MetadataLength,
                checkpoint.Value.BoardOffset,
                checkpoint.Value.BoardLength,
                checkpoint.Value.CatalogOffset,
                checkpoint.Value.CatalogLength,
                checkpoint.Value.BlobOffset,
                checkpoint.Value.BlobLength,
                metadata);
        }

        metadata.ActiveCheckpointTrailerOffset ??= 0L;
        return new PackageReadState(
            header,
            header.MetadataOffset,
            header.MetadataLength,
            header.BoardOffset,
            header.BoardLength,
            header.CatalogOffset,
            header.CatalogLength,
            header.BlobOffset,
            header.BlobLength,
            metadata);
    }

    private static bool TryReadPackageEnvelope(string path, out InRefPackageHeader? header, out InRefPackageMetadata metadata, out CheckpointTrailer? checkpoint, out long checkpointOffset)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return TryReadPackageEnvelope(stream, out header, out metadata, out checkpoint, out checkpointOffset);
    }

    private static bool TryReadPackageEnvelope(Stream stream, out InRefPackageHeader? header, out InRefPackageMetadata metadata, out CheckpointTrailer? checkpoint, out long checkpointOffset)
    {
        header = null;
        metadata = new InRefPackageMetadata();
        checkpoint = null;
        checkpointOffset = 0;
        if (!InRefPackageHeader.TryRead(stream, out header) || header == null) return false;
        ValidateBaseHeader(stream, header);

        var recovery = InspectCheckpointRecovery(stream);
        if (recovery.SelectedCheckpoint.HasValue)
        {
            checkpoint = recovery.SelectedCheckpoint.Value;
            checkpointOffset = recovery.SelectedCheckpointTrailerOffset;
            metadata = ReadPlainJson<InRefPackageMetadata>(stream, checkpoint.Value.MetadataOffset, checkpoint.Value.MetadataLength, MaximumMetadataBytes, "metadata") ?? new InRefPackageMetadata();
            ValidateMetadataVersion(metadata);
            metadata.ActiveCheckpointTrailerOffset = checkpointOffset;
            return true;
        }
        metadata = ReadPlainJson<InRefPackageMetadata>(stream, header.MetadataOffset, header.MetadataLength, MaximumMetadataBytes, "metadata") ?? new InRefPackageMetadata();
        ValidateMetadataVersion(metadata);
        metadata.ActiveCheckpointTrailerOffset ??= 0;
        return true;
    }

    private static string ResolveAssetPackagePath(string packagePath, InRefPackageMetadata metadata)
    {
        if (metadata.SaveKind != InRefPackageSaveKind.AutosaveCheckpoint)
        {
            return packagePath;
        }

        var basePackagePath = InRefRecoverySnapshotStore.ResolveBasePackagePath(packagePath, metadata);
        if (!string.IsNullOrWhiteSpace(basePackagePath) && File.Exists(basePackagePath))
        {
            return basePackagePath;
        }

        return packagePath;
    }

    private const long HeaderSize = 80;
    private const long MaximumMetadataBytes = 1048576;
    private const long MaximumBoardBytes = 268435456;
    private const long MaximumCatalogBytes = 134217728;
    private const long MaximumCheckpointScanBytes = 536870912;
    private const long CheckpointScanWindowBytes = 65536;
    private const int MaximumCheckpointChainLength = 4096;
    private const int MaximumCheckpointCandidateCount = 4096;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        MaxDepth = 128
    };

    internal sealed class InRefCheckpointRecoveryInfo
    {
        public InRefCheckpointRecoveryInfo(
            long selectedCheckpointTrailerOffset,
            CheckpointTrailer? selectedCheckpoint,
            IReadOnlyList<InRefCheckpointTrailerInfo> checkpointChain,
            IReadOnlyList<long> invalidCandidateOffsets,
            long trailingBytesAfterSelectedCheckpoint,
            int brokenPreviousLinkCount,
            bool usedBaseSnapshotFallback)
        {
            SelectedCheckpointTrailerOffset = selectedCheckpointTrailerOffset;
            SelectedCheckpoint = selectedCheckpoint;
            CheckpointChain = checkpointChain;
            InvalidCandidateOffsets = invalidCandidateOffsets;
            TrailingBytesAfterSelectedCheckpoint = trailingBytesAfterSelectedCheckpoint;
            BrokenPreviousLinkCount = brokenPreviousLinkCount;
            UsedBaseSnapshotFallback = usedBaseSnapshotFallback;
        }

        public long SelectedCheckpointTrailerOffset { get; }
        public CheckpointTrailer? SelectedCheckpoint { get; }
        public IReadOnlyList<InRefCheckpointTrailerInfo> CheckpointChain { get; }
        public IReadOnlyList<long> InvalidCandidateOffsets { get; }
        public long TrailingBytesAfterSelectedCheckpoint { get; }
        public int BrokenPreviousLinkCount { get; }
        public bool UsedBaseSnapshotFallback { get; }
        public bool UsedRecoveredCheckpoint => SelectedCheckpoint.HasValue;

        public static InRefCheckpointRecoveryInfo BaseSnapshotFallback(IReadOnlyList<long> invalidCandidateOffsets, int brokenPreviousLinkCount)
        {
            return new InRefCheckpointRecoveryInfo(
                0,
                null,
                Array.Empty<InRefCheckpointTrailerInfo>(),
                invalidCandidateOffsets,
                0,
                brokenPreviousLinkCount,
                usedBaseSnapshotFallback: true);
        }
    }

    internal sealed class InRefCheckpointTrailerInfo
    {
        public long TrailerOffset { get; set; }
        public long PreviousCheckpointTrailerOffset { get; set; }
        public long MetadataOffset { get; set; }
        public long MetadataLength { get; set; }
        public long BoardOffset { get; set; }
        public long BoardLength { get; set; }
        public long CatalogOffset { get; set; }
        public long CatalogLength { get; set; }
        public long BlobOffset { get; set; }
        public long BlobLength { get; set; }
        public long CheckpointStartOffset { get; set; }
    }

    internal readonly record struct CommittedBlobRange(long Offset, long Length);

    internal sealed class CommittedBlobRangeIndex
    {
        private readonly IReadOnlyList<CommittedBlobRange> _ranges;

        public CommittedBlobRangeIndex(IEnumerable<CommittedBlobRange> ranges)
        {
            var normalizedRanges = new List<CommittedBlobRange>();
            foreach (var range in ranges)
            {
                if (range.Offset < 0 || range.Length < 0)
                {
                    continue;
                }

                if (!normalizedRanges.Contains(range))
                {
                    normalizedRanges.Add(range);
                }
            }

            _ranges = normalizedRanges;
        }

        public bool Contains(long offset, long length)
        {
            if (offset < 0 || length < 0)
            {
                return false;
            }

            foreach (var range in _ranges)
            {
                if (offset < range.Offset)
                {
                    continue;
                }

                var relativeOffset = offset - range.Offset;
                if (relativeOffset <= range.Length &&
                    length <= range.Length - relativeOffset)
                {
                    return true;
                }
            }

            return false;
        }
    }

    private readonly record struct PackageReadState(
        InRefPackageHeader Header,
        long MetadataOffset,
        long MetadataLength,
        long BoardOffset,
        long BoardLength,
        long CatalogOffset,
        long CatalogLength,
        long BlobOffset,
        long BlobLength,
        InRefPackageMetadata Metadata);

    internal struct CheckpointTrailer
    {
        public long PreviousCheckpointTrailerOffset;
        public long MetadataOffset;
        public long MetadataLength;
        public long BoardOffset;
        public long BoardLength;
        public long CatalogOffset;
        public long CatalogLength;
        public long BlobOffset;
        public long BlobLength;
        public long CheckpointStartOffset;
    }

    private static T? ReadPlainJson<T>(Stream stream, long offset, long length, long maximumLength, string sectionName)
    {
        var bytes = ReadBytes(stream, offset, length, maximumLength, sectionName);
        if (bytes.Length == 0) return default;
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions);
    }

    private static T? ReadPayloadJson<T>(Stream stream, long offset, long length, string packagePath, InRefPackageMetadata metadata, string purpose)
    {
        var bytes = ReadPayloadBytes(stream, offset, length, packagePath, metadata, purpose);
        if (bytes.Length == 0) return default;
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions);
    }

    private static byte[] ReadPayloadBytes(Stream stream, long offset, long length, string packagePath, InRefPackageMetadata metadata, string purpose)
    {
        long maximumLength = string.Equals(purpose, "board", StringComparison.Ordinal)
            ? MaximumBoardBytes
            : MaximumCatalogBytes;
        var bytes = ReadBytes(stream, offset, length, maximumLength, purpose);
        if (bytes.Length == 0 || !metadata.IsEncrypted) return bytes;

        EnsureUnlockedOrThrow(packagePath, metadata);
        if (metadata.Crypto == null || !InRefPackageKeyService.TryGetSessionKey(packagePath, metadata.Crypto, out var key))
            throw new InvalidDataException("This package is encrypted and must be unlocked before it can be read.");
        return InRefEncryptedPayloadEnvelope.Open(bytes, key, purpose, checked((int)maximumLength));
    }

    private static byte[] ReadBytes(Stream stream, long offset, long length, long maximumLength, string sectionName)
    {
        if (length <= 0) return Array.Empty<byte>();
        InRefPackageReadLimits.ValidateSectionRange(stream.Length, offset, length, maximumLength, sectionName, requireNonEmpty: false);
        stream.Position = offset;
        var bytes = new byte[checked((int)length)];
        var read = 0;
        while (read < bytes.Length)
        {
            var chunk = stream.Read(bytes, read, bytes.Length - read);
            if (chunk <= 0) throw new EndOfStreamException("Unexpected end of package.");
            read += chunk;
        }
        return bytes;
    }

    private static void EnsureUnlockedOrThrow(string packagePath, InRefPackageMetadata metadata)
    {
        if (!metadata.IsEncrypted) return;
        if (metadata.Crypto == null || !metadata.Crypto.IsConfigured)
            throw new InvalidDataException("The package encryption metadata is incomplete.");
        if (InRefPackageKeyService.TryGetSessionPassword(packagePath, out var sessionPassword) && InRefPackageKeyService.VerifyPassword(metadata.Crypto, sessionPassword))
            return;
        if (InRefPackageKeyService.TryUnlockWithKnownPasswords(packagePath, metadata.Crypto))
            return;
        throw new InvalidDataException("This package is encrypted and requires a password to open.");
    }

    private static InRefCheckpointRecoveryInfo InspectCheckpointRecovery(Stream stream)
    {
        const int minimumTrailerSize = 88;
        if (stream.Length < minimumTrailerSize)
        {
            return InRefCheckpointRecoveryInfo.BaseSnapshotFallback(Array.Empty<long>(), 0);
        }

        var invalidCandidates = new List<long>();
        var latestCheckpointOffset = stream.Length - minimumTrailerSize;
        if (TryReadCheckpointAt(stream, latestCheckpointOffset, out var latestCheckpoint, out _))
        {
            var resolvedChain = BuildCheckpointChain(stream, latestCheckpointOffset, latestCheckpoint, invalidCandidates, out var brokenChainLinks);
            return new InRefCheckpointRecoveryInfo(
                latestCheckpointOffset,
                latestCheckpoint,
                resolvedChain,
                invalidCandidates.AsReadOnly(),
                0,
                brokenChainLinks,
                usedBaseSnapshotFallback: false);
        }

        foreach (var candidateOffset in FindCheckpointTrailerCandidates(stream))
        {
            if (candidateOffset == latestCheckpointOffset)
            {
                continue;
            }

            if (!TryReadCheckpointAt(stream, candidateOffset, out var checkpoint, out _))
            {
                invalidCandidates.Add(candidateOffset);
                continue;
            }

            var resolvedChain = BuildCheckpointChain(stream, candidateOffset, checkpoint, invalidCandidates, out var brokenChainLinks);
            var trailingBytes = Math.Max(0, stream.Length - (candidateOffset + minimumTrailerSize));
            return new InRefCheckpointRecoveryInfo(
                candidateOffset,
                checkpoint,
                resolvedChain,
                invalidCandidates.AsReadOnly(),
                trailingBytes,
                brokenChainLinks,
                usedBaseSnapshotFallback: false);
        }

        return InRefCheckpointRecoveryInfo.BaseSnapshotFallback(invalidCandidates.AsReadOnly(), 0);
    }

    private static IReadOnlyList<InRefCheckpointTrailerInfo> BuildCheckpointChain(
        Stream stream,
        long selectedOffset,
        CheckpointTrailer selectedCheckpoint,
        List<long> invalidCandidateOffsets,
        out int brokenPreviousLinkCount)
    {
        var chain = new List<InRefCheckpointTrailerInfo>();
        var visitedOffsets = new HashSet<long>();
        brokenPreviousLinkCount = 0;

        var currentOffset = selectedOffset;
        var currentCheckpoint = selectedCheckpoint;
        while (true)
        {
            if (chain.Count >= MaximumCheckpointChainLength)
            {
                brokenPreviousLinkCount++;
                break;
            }

            if (!visitedOffsets.Add(currentOffset))
            {
                brokenPreviousLinkCount++;
                break;
            }

            chain.Add(new InRefCheckpointTrailerInfo
            {
                TrailerOffset = currentOffset,
                PreviousCheckpointTrailerOffset = currentCheckpoint.PreviousCheckpointTrailerOffset,
                MetadataOffset = currentCheckpoint.MetadataOffset,
                MetadataLength = currentCheckpoint.MetadataLength,
                BoardOffset = currentCheckpoint.BoardOffset,
                BoardLength = currentCheckpoint.BoardLength,
                CatalogOffset = currentCheckpoint.CatalogOffset,
                CatalogLength = currentCheckpoint.CatalogLength,
                BlobOffset = currentCheckpoint.BlobOffset,
                BlobLength = currentCheckpoint.BlobLength,
                CheckpointStartOffset = currentCheckpoint.CheckpointStartOffset
            });

            if (currentCheckpoint.PreviousCheckpointTrailerOffset <= 0)
            {
                break;
            }

            if (currentCheckpoint.PreviousCheckpointTrailerOffset >= currentOffset)
            {
                brokenPreviousLinkCount++;
                if (!invalidCandidateOffsets.Contains(currentCheckpoint.PreviousCheckpointTrailerOffset))
                {
                    invalidCandidateOffsets.Add(currentCheckpoint.PreviousCheckpointTrailerOffset);
                }
                break;
            }

            if (!TryReadCheckpointAt(stream, currentCheckpoint.PreviousCheckpointTrailerOffset, out currentCheckpoint, out _))
            {
                brokenPreviousLinkCount++;
                if (!invalidCandidateOffsets.Contains(chain[^1].PreviousCheckpointTrailerOffset))
                {
                    invalidCandidateOffsets.Add(chain[^1].PreviousCheckpointTrailerOffset);
                }
                break;
            }

            currentOffset = chain[^1].PreviousCheckpointTrailerOffset;
        }

        return chain;
    }

    private static IReadOnlyList<long> FindCheckpointTrailerCandidates(Stream stream)
    {
        const int trailerSize = 88;
        var candidates = new List<long>();
        var visited = new HashSet<long>();
        var scanLowerBound = Math.Max(HeaderSize, stream.Length - MaximumCheckpointScanBytes);

        var upperBound = stream.Length;
        while (upperBound > scanLowerBound)
        {
            var windowStart = Math.Max(scanLowerBound, upperBound - CheckpointScanWindowBytes);
            var windowLength = checked((int)(upperBound - windowStart));
            if (windowLength <= 0) break;

            var window = new byte[windowLength];
            stream.Position = windowStart;
            var read = 0;
            while (read < window.Length)
            {
                var chunk = stream.Read(window, read, window.Length - read);
                if (chunk <= 0) throw new EndOfStreamException("Unexpected end of package while scanning checkpoint trailers.");
                read += chunk;
            }

            for (var i = window.Length - InRefPackageConstants.CheckpointTrailerMagic.Length; i >= 0; i--)
            {
                if (!MatchesCheckpointMagic(window, i))
                {
                    continue;
                }

                var absoluteOffset = windowStart + i;
                if (absoluteOffset + trailerSize > stream.Length || !visited.Add(absoluteOffset))
                {
                    continue;
                }

                candidates.Add(absoluteOffset);
                if (candidates.Count >= MaximumCheckpointCandidateCount)
                {
                    break;
                }
            }

            if (candidates.Count >= MaximumCheckpointCandidateCount || windowStart == scanLowerBound)
            {
                break;
            }

            upperBound = windowStart + InRefPackageConstants.CheckpointTrailerMagic.Length - 1;
        }

        candidates.Sort((left, right) => right.CompareTo(left));
        return candidates;
    }

    private static bool TryReadCheckpointAt(Stream stream, long trailerOffset, out CheckpointTrailer trailer, out string? failureReason)
    {
        const int trailerSize = 88;
        trailer = default;
        failureReason = null;
        if (trailerOffset < HeaderSize)
        {
            failureReason = "Checkpoint trailer begins before the package header ends.";
            return false;
        }

        if (trailerOffset > stream.Length - trailerSize)
        {
            failureReason = "Checkpoint trailer extends beyond the end of the file.";
            return false;
        }

        stream.Position = trailerOffset;
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadBytes(InRefPackageConstants.CheckpointTrailerMagic.Length);
        if (!MatchesCheckpointMagic(magic))
        {
            failureReason = "Checkpoint trailer magic does not match.";
            return false;
        }

        trailer.PreviousCheckpointTrailerOffset = reader.ReadInt64();
        trailer.MetadataOffset = reader.ReadInt64();
        trailer.MetadataLength = reader.ReadInt64();
        trailer.BoardOffset = reader.ReadInt64();
        trailer.BoardLength = reader.ReadInt64();
        trailer.CatalogOffset = reader.ReadInt64();
        trailer.CatalogLength = reader.ReadInt64();
        trailer.BlobOffset = reader.ReadInt64();
        trailer.BlobLength = reader.ReadInt64();
        trailer.CheckpointStartOffset = reader.ReadInt64();

        if (trailer.MetadataOffset < HeaderSize || trailer.MetadataLength <= 0)
        {
            failureReason = "Checkpoint metadata range is invalid.";
            return false;
        }

        if (trailer.BoardOffset < HeaderSize || trailer.BoardLength <= 0)
        {
            failureReason = "Checkpoint board range is invalid.";
            return false;
        }

        if (trailer.CatalogOffset < HeaderSize || trailer.CatalogLength <= 0)
        {
            failureReason = "Checkpoint catalog range is invalid.";
            return false;
        }

        if (trailer.BlobOffset < 0 || trailer.BlobLength < 0)
        {
            failureReason = "Checkpoint blob range is invalid.";
            return false;
        }

        if (trailer.CheckpointStartOffset < HeaderSize || trailer.CheckpointStartOffset > trailer.MetadataOffset)
        {
            failureReason = "Checkpoint start offset is invalid.";
            return false;
        }

        if (trailer.PreviousCheckpointTrailerOffset > 0 && trailer.PreviousCheckpointTrailerOffset >= trailerOffset)
        {
            failureReason = "Checkpoint previous-trailer pointer is not earlier in the file.";
            return false;
        }

        if (!TryGetRangeEnd(trailer.MetadataOffset, trailer.MetadataLength, trailerOffset, out var metadataEnd) ||
            !TryGetRangeEnd(trailer.BoardOffset, trailer.BoardLength, trailerOffset, out var boardEnd) ||
            !TryGetRangeEnd(trailer.CatalogOffset, trailer.CatalogLength, trailerOffset, out var catalogEnd) ||
            !TryGetRangeEnd(trailer.BlobOffset, trailer.BlobLength, trailerOffset, out var blobEnd))
        {
            failureReason = "Checkpoint data ranges extend beyond the trailer.";
            return false;
        }

        var metadataBeforeRightSections =
            trailer.MetadataOffset >= trailer.CheckpointStartOffset &&
            trailer.BoardOffset >= metadataEnd &&
            trailer.CatalogOffset >= boardEnd &&
            trailer.BlobOffset >= catalogEnd;

        var blobBeforeOtherSections =
            trailer.BlobOffset >= trailer.CheckpointStartOffset &&
            trailer.CatalogOffset >= blobEnd &&
            trailer.BoardOffset >= catalogEnd &&
            trailer.MetadataOffset >= boardEnd;

        if (!metadataBeforeRightSections && !blobBeforeOtherSections)
        {
            failureReason = "Checkpoint sections overlap or use an unsupported layout.";
            return false;
        }

        try
        {
            InRefPackageReadLimits.ValidateSectionRange(
                trailerOffset,
                trailer.MetadataOffset,
                trailer.MetadataLength,
                MaximumMetadataBytes,
                "checkpoint metadata",
                requireNonEmpty: false);
            InRefPackageReadLimits.ValidateSectionRange(
                trailerOffset,
                trailer.BoardOffset,
                trailer.BoardLength,
                MaximumBoardBytes,
                "checkpoint board",
                requireNonEmpty: false);
            InRefPackageReadLimits.ValidateSectionRange(
                trailerOffset,
                trailer.CatalogOffset,
                trailer.CatalogLength,
                MaximumCatalogBytes,
                "checkpoint catalog",
                requireNonEmpty: false);

            var metadata = ReadPlainJson<InRefPackageMetadata>(
                stream,
                trailer.MetadataOffset,
                trailer.MetadataLength,
                MaximumMetadataBytes,
                "checkpoint metadata");
            if (metadata == null)
            {
                failureReason = "Checkpoint metadata could not be deserialized.";
                return false;
            }

            ValidateMetadataVersion(metadata);
        }
        catch (Exception ex)
        {
            failureReason = $"Checkpoint metadata could not be read: {ex.Message}";
            return false;
        }

        return true;
    }

    private static void ValidateBaseHeader(Stream stream, InRefPackageHeader header)
    {
        InRefPackageReadLimits.ValidatePackageVersion(header.PackageVersion, "Packed");

        const InRefPackageHeaderFlags knownFlags =
            InRefPackageHeaderFlags.EncryptedPayloads |
            InRefPackageHeaderFlags.HasCheckpoints;
        if ((header.Flags & ~knownFlags) != 0)
        {
            throw new InvalidDataException($"The package uses unsupported header flags: 0x{(int)header.Flags:X8}.");
        }

        InRefPackageReadLimits.ValidateSectionRange(
            stream.Length,
            header.MetadataOffset,
            header.MetadataLength,
            MaximumMetadataBytes,
            "metadata",
            requireNonEmpty: false);
        InRefPackageReadLimits.ValidateSectionRange(
            stream.Length,
            header.BoardOffset,
            header.BoardLength,
            MaximumBoardBytes,
            "board",
            requireNonEmpty: false);
        InRefPackageReadLimits.ValidateSectionRange(
            stream.Length,
            header.CatalogOffset,
            header.CatalogLength,
            MaximumCatalogBytes,
            "catalog",
            requireNonEmpty: false);
        InRefPackageReadLimits.ValidateBlobRange(stream.Length, header.BlobOffset, header.BlobLength, "blob store");

        if (!TryGetRangeEnd(header.MetadataOffset, header.MetadataLength, stream.Length, out var metadataEnd) ||
            !TryGetRangeEnd(header.BoardOffset, header.BoardLength, stream.Length, out var boardEnd) ||
            !TryGetRangeEnd(header.CatalogOffset, header.CatalogLength, stream.Length, out var catalogEnd))
        {
            throw new InvalidDataException("The package section ranges overflow.");
        }

        if (header.BoardOffset < metadataEnd ||
            header.CatalogOffset < boardEnd ||
            header.BlobOffset < catalogEnd)
        {
            throw new InvalidDataException("The base package sections overlap or are out of order.");
        }
    }

    private static void ValidateMetadataVersion(InRefPackageMetadata metadata)
    {
        InRefPackageReadLimits.ValidatePackageVersion(metadata.PackageVersion, "Metadata");
    }

    private static bool TryGetRangeEnd(long offset, long length, long upperBound, out long end)
    {
        end = 0;
        if (offset < 0 || length < 0 || offset > upperBound || length > upperBound - offset)
        {
            return false;
        }

        end = offset + length;
        return true;
    }

    private static bool MatchesCheckpointMagic(byte[] magic)
    {
        return Matches(magic, InRefPackageConstants.CheckpointTrailerMagic) ||
               Matches(magic, InRefPackageConstants.LegacyCheckpointTrailerMagicV5);
    }

    private static bool MatchesCheckpointMagic(byte[] buffer, int startIndex)
    {
        return Matches(buffer, startIndex, InRefPackageConstants.CheckpointTrailerMagic) ||
               Matches(buffer, startIndex, InRefPackageConstants.LegacyCheckpointTrailerMagicV5);
    }

    private static bool Matches(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (var i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i]) return false;
        }
        return true;
    }

    private static bool Matches(byte[] buffer, int startIndex, byte[] magic)
    {
        if (startIndex < 0 || startIndex + magic.Length > buffer.Length)
            return false;
        for (var i = 0; i < magic.Length; i++)
        {
            if (buffer[startIndex + i] != magic[i]) return false;
        }
        return true;
    }
}
