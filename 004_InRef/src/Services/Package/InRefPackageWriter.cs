/*
 * Saves a board document as a single-file package along one of three paths: a recovery checkpoint
 * for autosaves, a full rewrite staged in a .tmp file and then moved into place, or a new
 * checkpoint appended to the end of an existing packed package. Each path first resolves
 * encryption settings, then clones the asset records into a new list that replaces the document's
 * own, plans where blobs go, and serializes metadata, board and catalog. When the package is
 * encrypted, each of those payloads is wrapped as an envelope. Because the metadata stores the
 * offset of its own checkpoint trailer, sizes are projected before any bytes are written. Every
 * write runs inside a write marker, and the marker is completed only after the package passes an
 * audit.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Crypto;

namespace InRef.Services.Package;

internal static class InRefPackageWriter
{
    /// <summary>
    /// Every metadata, board and catalog serialization goes through these options, including the
    /// sizing passes, so projected lengths match the bytes that are actually written. Changing the
    /// options changes all lengths together.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void Write(string path, BoardDocument doc)
    {
        // Uses default options, which leave EncryptPackage unset. ResolveProtectionSettings then
        // inherits encryption from the package already on disk at path, if there is one.
        Write(path, doc, new InRefPackageWriteOptions());
    }

    public static void Write(string path, BoardDocument doc, InRefPackageWriteOptions options)
    {
        if (doc == null)
            throw new ArgumentNullException(nameof(doc));
        // A null options object is treated the same as the default options rather than rejected.
        options ??= new InRefPackageWriteOptions();

        // Path.GetDirectoryName returns null for a root path, so the current directory is used as
        // the fallback to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? Environment.CurrentDirectory);

        // The marker is disposed on every exit, including exceptions. Complete is called only
        // after the package is in place, and after the audit on the autosave and append paths.
        using var writeMarker = InRefPackageWriteMarker.Begin(path, options.SaveKind, options.BasePackagePath);
        // An autosave writes a recovery package and audits it against the base package, with
        // BasePackagePath passed as both the source and the base.
        if (options.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint)
        {
            var protection = WriteRecoveryPackage(path, doc, options);
            RequireSuccessfulAudit(InRefPackageWriteAuditService.Audit(path, options.SaveKind, false, options.BasePackagePath, options.BasePackagePath));
            writeMarker.Complete();
            FinalizeProtectionSession(path, protection);
            return;
        }

        // A compact save, a missing file, a file that is not a packed package, or a change of
        // encryption all get a full fresh write; otherwise an existing packed package is appended to.
        if (options.SaveKind == InRefPackageSaveKind.Compact || !File.Exists(path) || !InRefPackageReader.IsPackedPackage(path)
            || options.EncryptPackage == true
            || (options.EncryptPackage == false && InRefPackageReader.ReadMetadata(path).IsEncrypted))
        {
            // The fresh path is audited inside WriteFreshCore before the staged file replaces the
            // destination, so no second audit follows here.
            var protection = WriteFreshPackage(path, doc, options);
            writeMarker.Complete();
            FinalizeProtectionSession(path, protection);
            return;
        }

        // The append path writes directly into the existing file, so its audit runs afterwards on
        // the file in place, with path as the source package.
        var appendProtection = AppendCheckpoint(path, doc, options);
        RequireSuccessfulAudit(InRefPackageWriteAuditService.Audit(path, options.SaveKind, false, path, options.BasePackagePath));
        writeMarker.Complete();
        FinalizeProtectionSession(path, appendProtection);
    }

    /// <summary>
    /// Returns the protection settings that were used so Write can record or clear the session
    /// password for this path afterwards.
    /// </summary>
    private static PackageProtectionSettings WriteRecoveryPackage(string path, BoardDocument doc, InRefPackageWriteOptions options)
    {
        var protection = ResolveProtectionSettings(path, options);
        var temporarySourcePath = options.BasePackagePath;
        // Reaching the lightweight branch below guarantees that the base path is non-blank and
        // exists, so the string.Empty fallback passed later is never used there.
        if (!CanWriteLightweightRecovery(doc, temporarySourcePath))
        {
            // When the retained package source is unavailable or partially changed,
            // a normal fresh package is written instead.
            return WriteFreshPackage(path, doc, new InRefPackageWriteOptions
            {
                SaveKind = InRefPackageSaveKind.AutosaveCheckpoint,
                BasePackagePath = null,
                PreserveExistingBlobs = true,
                EncryptPackage = protection.IsEncrypted,
                Password = protection.Password
            });
        }

        // The clone, not the caller's records, is what the blob plan and serializers work on. It
        // is assigned back so the board JSON is serialized from the same records as the catalog.
        var assets = CloneAssets(doc.PackedAssets ?? new List<PackedAssetRecord>());
        doc.PackedAssets = assets;
        // The stored base path comes from the snapshot store, and the base package id is read from
        // the base file, so a recovery package can name the package it depends on. Its own id is
        // always a new GUID.
        var basePackageSource = InRefRecoverySnapshotStore.PrepareStoredBasePackagePath(path, temporarySourcePath);
        var metadata = CreateMetadata(
            InRefPackageSaveKind.AutosaveCheckpoint,
            Guid.NewGuid().ToString("N"),
            1,
            basePackageSource,
            TryReadPackageId(temporarySourcePath),
            protection);

        // Every asset has already passed IsAssetRetainedFromPackage against this same base path in
        // CanWriteLightweightRecovery.
        var blobPlan = PrepareAssetsForRetainedCatalog(temporarySourcePath ?? string.Empty, assets);
        WriteFreshCore(path, doc, metadata, assets, blobPlan, protection);
        return protection;
    }

    /// <summary>
    /// Lightweight recovery is allowed only when the base package exists and every non-null asset
    /// still points into it with a positive blob offset and length. A single asset imported from
    /// elsewhere forces a full write. An empty asset list qualifies.
    /// </summary>
    private static bool CanWriteLightweightRecovery(BoardDocument doc, string? basePackagePath)
    {
        if (string.IsNullOrWhiteSpace(basePackagePath) || !File.Exists(basePackagePath))
            return false;

        var fullBasePackagePath = Path.GetFullPath(basePackagePath);
        foreach (var asset in doc.PackedAssets ?? Enumerable.Empty<PackedAssetRecord>())
        {
            if (asset != null && !IsAssetRetainedFromPackage(asset, fullBasePackagePath))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Source-file bytes may be deferred only for unencrypted writes. Encrypted blobs need their
    /// plaintext in memory to build the envelope, and EstimateBlobStoredLength reads them through
    /// ReadAssetBytes.
    /// </summary>
    private static PackageProtectionSettings WriteFreshPackage(string path, BoardDocument doc, InRefPackageWriteOptions options)
    {
        var protection = ResolveProtectionSettings(path, options);
        var assets = CloneAssets(doc.PackedAssets ?? new List<PackedAssetRecord>());
        var blobPlan = PrepareAssetsForFreshWrite(assets, deferSourceFileBytes: !protection.IsEncrypted);
        doc.PackedAssets = assets;

        // Base path and base id are recorded only for autosave checkpoints. For Save or Compact
        // both stay null, and the checkpoint count restarts at 1 with a new package id.
        var metadata = CreateMetadata(
            options.SaveKind,
            Guid.NewGuid().ToString("N"),
            1,
            options.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint ? InRefRecoverySnapshotStore.PrepareStoredBasePackagePath(path, options.BasePackagePath) : null,
            options.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint ? TryReadPackageId(options.BasePackagePath) : null,
            protection);
        WriteFreshCore(path, doc, metadata, assets, blobPlan, protection);
        return protection;
    }

    /// <summary>
    /// Adds a checkpoint after the current end of the file and leaves earlier bytes untouched. The
    /// new trailer links to the previous one through previousCheckpointOffset, which lets readers
    /// walk the chain backwards.
    /// </summary>
    private static PackageProtectionSettings AppendCheckpoint(string path, BoardDocument doc, InRefPackageWriteOptions options)
    {
        var fullPath = Path.GetFullPath(path);
        // Read before the exclusive lock is taken and before the file is opened for writing,
        // because the trailer offset and the old metadata describe the file as it stands.
        var previousCheckpointOffset = InRefPackageReader.GetLatestCheckpointTrailerOffset(fullPath);
        var oldMetadata = InRefPackageReader.ReadMetadata(fullPath);
        var protection = ResolveProtectionSettings(fullPath, options);

        var assets = CloneAssets(doc.PackedAssets ?? new List<PackedAssetRecord>());
        var blobPlan = PrepareAssetsForAppend(fullPath, assets, deferSourceFileBytes: !protection.IsEncrypted);
        doc.PackedAssets = assets;

        // The package id carries over from the old metadata. The count is never below 2 here: an
        // old count of 0 or 1 gives 2, and 5 gives 6.
        var metadata = CreateMetadata(
            InRefPackageSaveKind.AppendCheckpoint,
            oldMetadata.PackageId,
            Math.Max(1, oldMetadata.CheckpointCount) + 1,
            null,
            null,
            protection);

        // The lock and the media-source invalidation come before the FileStream is opened with
        // FileShare.None, so cached readers of this package are dropped before its contents grow.
        using var writeLock = InRefBlobStore.BeginExclusivePackageWrite(fullPath);
        InRefPackageMediaSource.InvalidatePackage(fullPath);

        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        stream.Position = stream.Length;

        var checkpointStart = stream.Position;
        var blobOffset = stream.Position;
        // Blobs start exactly at the old end of the file, so planned offsets for new blobs are
        // counted from there. Retained assets keep the offsets they already have in the package.
        blobPlan.AssignPlannedOffsets(blobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));
        var boardBytes = ProtectSerializedObject(doc, metadata, protection, "board");
        var catalogBytes = ProtectSerializedObject(BuildCatalog(assets), metadata, protection, "catalog");

        // Blobs go first. The board and catalog, which record blob offsets, are serialized again
        // after RefreshFromWrittenCanonicals so they match what was actually written rather than
        // the plan.
        InRefBlobStore.WriteBlobs(stream, blobPlan.GetWriteOperations(), metadata, protection.Key);
        blobPlan.RefreshFromWrittenCanonicals();
        var blobLength = stream.Position - blobOffset;

        boardBytes = ProtectSerializedObject(doc, metadata, protection, "board");
        catalogBytes = ProtectSerializedObject(BuildCatalog(assets), metadata, protection, "catalog");

        // The trailer offset stored in metadata depends on the metadata's own JSON length. The
        // second pass absorbs a change in digit count: if the first estimate makes the offset grow
        // from 99,990 to 100,120, the JSON gains one character, and the second pass adds it.
        const int metadataSizingPasses = 2;
        for (var pass = 0; pass < metadataSizingPasses; pass++)
        {
            var sizingMetaBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(metadata, JsonOptions));
            var metadataProjectionOffset = checkpointStart + blobLength + catalogBytes.Length + boardBytes.Length;
            metadata.ActiveCheckpointTrailerOffset = metadataProjectionOffset + sizingMetaBytes.Length;
        }

        var metaBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(metadata, JsonOptions));

        // Despite its name, this offset is where the catalog is written, and it is passed to the
        // trailer as the catalog offset. The order on disk after the blobs is catalog, board,
        // metadata, trailer.
        var metadataOffset = stream.Position;
        stream.Write(catalogBytes, 0, catalogBytes.Length);
        var boardOffset = stream.Position;
        stream.Write(boardBytes, 0, boardBytes.Length);
        var finalMetadataOffset = stream.Position;
        stream.Write(metaBytes, 0, metaBytes.Length);

        WriteCheckpointTrailer(
            stream,
            previousCheckpointOffset,
            finalMetadataOffset,
            metaBytes.Length,
            boardOffset,
            boardBytes.Length,
            metadataOffset,
            catalogBytes.Length,
            blobOffset,
            blobLength,
            checkpointStart);

        // Flush(true) asks the OS to push the appended checkpoint to disk before the method
        // returns and the audit reads it.
        stream.Flush(true);
        return protection;
    }

    /// <summary>
    /// Writes a complete package into a .tmp file, audits it, and only then moves it over the
    /// destination. If anything fails before the move, the existing package at path is left as it
    /// was.
    /// </summary>
    private static void WriteFreshCore(
        string path,
        BoardDocument doc,
        InRefPackageMetadata metadata,
        IReadOnlyList<PackedAssetRecord> assets,
        InRefBlobWritePlanner.InRefBlobWritePlan blobPlan,
        PackageProtectionSettings protection)
    {
        // All offsets and payload bytes are settled before the file is opened, so the header
        // written at position 0 already contains final values.
        ComputeFreshLayout(doc, metadata, assets, blobPlan, protection, out var metaBytes, out var boardBytes, out var catalogBytes, out var layout);

        // Fresh package writes always materialize a .tmp staging file.
        var stagedPath = path + ".tmp";
        using (var stream = new FileStream(stagedPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            stream.SetLength(0);
            stream.Position = 0;
            // The header sits at position 0, and the metadata starts at the fixed offset 80 that
            // ComputeFreshLayout uses. The payload order in a fresh file is metadata, board,
            // catalog, blobs, then the trailer.
            var header = new InRefPackageHeader
            {
                PackageVersion = 6,
                Flags = BuildHeaderFlags(metadata),
                MetadataOffset = layout.MetadataOffset,
                MetadataLength = layout.MetadataLength,
                BoardOffset = layout.BoardOffset,
                BoardLength = layout.BoardLength,
                CatalogOffset = layout.CatalogOffset,
                CatalogLength = layout.CatalogLength,
                BlobOffset = layout.BlobOffset,
                BlobLength = layout.BlobLength
            };
            header.Write(stream);

            stream.Position = layout.MetadataOffset;
            stream.Write(metaBytes, 0, metaBytes.Length);
            stream.Position = layout.BoardOffset;
            stream.Write(boardBytes, 0, boardBytes.Length);
            stream.Position = layout.CatalogOffset;
            stream.Write(catalogBytes, 0, catalogBytes.Length);
            stream.Position = layout.BlobOffset;
            // Blobs are written at the planned BlobOffset. The trailer that follows is written
            // wherever the stream ends up after them.
            InRefBlobStore.WriteBlobs(stream, blobPlan.GetWriteOperations(), metadata, protection.Key);
            blobPlan.RefreshFromWrittenCanonicals();

            // A fresh file has exactly one checkpoint. Its previous-trailer link is 0, and it
            // starts at the metadata, so the header is not part of the checkpoint.
            var checkpointStart = layout.MetadataOffset;
            WriteCheckpointTrailer(
                stream,
                0,
                layout.MetadataOffset,
                metaBytes.Length,
                layout.BoardOffset,
                boardBytes.Length,
                layout.CatalogOffset,
                catalogBytes.Length,
                layout.BlobOffset,
                layout.BlobLength,
                checkpointStart);

            stream.Flush(true);
        }

        // The password alias and, for encrypted packages, the password are registered for the
        // staged path before the audit reads the staged file.
        InRefPackageKeyService.CopyPasswordAlias(path, stagedPath);

        if (protection.IsEncrypted && !string.IsNullOrWhiteSpace(protection.Password))
            InRefPackageKeyService.RememberPasswordForPath(stagedPath, protection.Password);

        ValidateAndPromoteStagedPackage(
            stagedPath,
            path,
            metadata.SaveKind,
            sourcePackagePath: path,
            basePackagePath: metadata.BasePackagePath);
        // After the move, the alias is registered for the final path, and the entry for the .tmp
        // path is dropped because that file no longer exists.
        InRefPackageKeyService.CopyPasswordAlias(stagedPath, path);
        InRefPackageKeyService.ForgetPasswordForPath(stagedPath);
    }

    /// <summary>
    /// The optional audit delegate replaces the default audit service. If the audit fails, an
    /// InvalidDataException is thrown, the staged file is left on disk, and the destination is not
    /// touched.
    /// </summary>
    internal static void ValidateAndPromoteStagedPackage(
        string stagedPath,
        string destinationPath,
        InRefPackageSaveKind saveKind,
        string sourcePackagePath,
        string? basePackagePath,
        Func<string, InRefPackageWriteAuditResult>? audit = null)
    {
        var result = audit?.Invoke(stagedPath)
                     ?? InRefPackageWriteAuditService.Audit(stagedPath, saveKind, false, sourcePackagePath, basePackagePath);
        RequireSuccessfulAudit(result);

        // The move happens under the destination's exclusive write lock, with its cached media
        // invalidated first, so readers do not keep serving data from the file being replaced.
        using var destinationLock = InRefBlobStore.BeginExclusivePackageWrite(destinationPath);
        InRefPackageMediaSource.InvalidatePackage(destinationPath);
        File.Move(stagedPath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// A null audit result counts as failure. The message prefers the validation report summary,
    /// then the readability error, then a generic text.
    /// </summary>
    private static void RequireSuccessfulAudit(InRefPackageWriteAuditResult audit)
    {
        if (audit?.Success == true)
            return;

        var detail = audit?.ValidationReport?.BuildSummaryText(40)
                     ?? audit?.ReadabilityError
                     ?? "The package failed validation and was not committed.";
        throw new InvalidDataException(detail);
    }

    /// <summary>
    /// Resolves a circular dependency: the metadata stores the trailer offset, which depends on the
    /// lengths of the metadata, board, catalog and blobs. Encrypted envelopes and planned blob
    /// offsets can also change those lengths.
    /// </summary>
    private static void ComputeFreshLayout(
        BoardDocument doc,
        InRefPackageMetadata metadata,
        IReadOnlyList<PackedAssetRecord> assets,
        InRefBlobWritePlanner.InRefBlobWritePlan blobPlan,
        PackageProtectionSettings protection,
        out byte[] metaBytes,
        out byte[] boardBytes,
        out byte[] catalogBytes,
        out InRefPackageLayout layout)
    {
        metaBytes = Array.Empty<byte>();
        boardBytes = Array.Empty<byte>();
        catalogBytes = Array.Empty<byte>();
        layout = new InRefPackageLayout();

        // Starts at -1 so the first pass can never match and at least a second pass always runs.
        long previousProjectedTrailerOffset = -1;
        const int maxProjectionPasses = 6;
        // Within a pass, board and catalog are each serialized twice, and blob offsets are
        // reassigned after every change, because blobs begin right after the catalog. If the
        // catalog grows by 10 bytes, every planned blob offset moves by 10.
        for (var pass = 0; pass < maxProjectionPasses; pass++)
        {
            metaBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(metadata, JsonOptions));
            layout.MetadataOffset = 80;
            layout.MetadataLength = metaBytes.Length;
            layout.BoardOffset = layout.MetadataOffset + layout.MetadataLength;
            layout.BoardLength = boardBytes.Length;
            layout.CatalogOffset = layout.BoardOffset + layout.BoardLength;
            layout.CatalogLength = catalogBytes.Length;
            layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
            // A lambda is passed rather than a size because the stored length of an encrypted blob
            // is only known after building its envelope.
            blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

            boardBytes = ProtectSerializedObject(doc, metadata, protection, "board");
            layout.BoardLength = boardBytes.Length;
            layout.CatalogOffset = layout.BoardOffset + layout.BoardLength;
            layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
            blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

            catalogBytes = ProtectSerializedObject(BuildCatalog(assets), metadata, protection, "catalog");
            layout.CatalogLength = catalogBytes.Length;
            layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
            blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

            boardBytes = ProtectSerializedObject(doc, metadata, protection, "board");
            layout.BoardLength = boardBytes.Length;
            layout.CatalogOffset = layout.BoardOffset + layout.BoardLength;
            layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
            blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

            catalogBytes = ProtectSerializedObject(BuildCatalog(assets), metadata, protection, "catalog");
            layout.CatalogLength = catalogBytes.Length;
            layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
            blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

            layout.BlobLength = blobPlan.GetPlannedBlobLength();
            var projectedTrailerOffset = layout.BlobOffset + layout.BlobLength;
            metadata.ActiveCheckpointTrailerOffset = projectedTrailerOffset;

            // The loop stops once the projected trailer offset repeats, or after six passes.
            // Example: an offset growing from 9,990 to 10,040 adds one digit to the metadata JSON,
            // shifts everything by one byte, and the next pass reproduces 10,041.
            if (projectedTrailerOffset == previousProjectedTrailerOffset)
                break;

            previousProjectedTrailerOffset = projectedTrailerOffset;
        }

        // One final round recomputes every offset, board, catalog and metadata from the settled
        // trailer offset. The out values therefore always match the last assigned blob offsets,
        // even when the loop ran out of passes.
        metaBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(metadata, JsonOptions));
        layout.MetadataOffset = 80;
        layout.MetadataLength = metaBytes.Length;
        layout.BoardOffset = layout.MetadataOffset + layout.MetadataLength;
        layout.BoardLength = boardBytes.Length;
        layout.CatalogOffset = layout.BoardOffset + layout.BoardLength;
        layout.CatalogLength = catalogBytes.Length;
        layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
        blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

        boardBytes = ProtectSerializedObject(doc, metadata, protection, "board");
        layout.BoardLength = boardBytes.Length;
        layout.CatalogOffset = layout.BoardOffset + layout.BoardLength;
        layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
        blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

        catalogBytes = ProtectSerializedObject(BuildCatalog(assets), metadata, protection, "catalog");
        layout.CatalogLength = catalogBytes.Length;
        layout.BlobOffset = layout.CatalogOffset + layout.CatalogLength;
        blobPlan.AssignPlannedOffsets(layout.BlobOffset, (asset, bytes) => EstimateBlobStoredLength(asset, bytes, metadata, protection));

        layout.BlobLength = blobPlan.GetPlannedBlobLength();
        metadata.ActiveCheckpointTrailerOffset = layout.BlobOffset + layout.BlobLength;
        metaBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(metadata, JsonOptions));
    }

    /// <summary>
    /// Returns the number of bytes a blob will take on disk. For an unencrypted, deferred asset
    /// this is the source file's validated size. Otherwise it is the plaintext length, or the
    /// length of a full encrypted envelope built only to measure it.
    /// </summary>
    private static long EstimateBlobStoredLength(PackedAssetRecord asset, byte[]? bytes, InRefPackageMetadata metadata, PackageProtectionSettings protection)
    {
        if (bytes == null && !metadata.IsEncrypted && !string.IsNullOrWhiteSpace(asset.SourcePathHint) && File.Exists(asset.SourcePathHint))
            return GetValidatedDeferredSourceLength(asset);

        // The bytes come from the plan if present, otherwise from the asset's sources. A missing
        // source throws FileNotFoundException from ReadAssetBytes.
        var plaintext = bytes ?? ReadAssetBytes(asset);
        if (!metadata.IsEncrypted)
            return plaintext.Length;

        if (metadata.Crypto == null || protection.Key == null || protection.Key.Length == 0)
            throw new InvalidOperationException("Encrypted package writes require a valid package crypto context.");

        // The envelope purpose is derived from the asset, so the measured length matches the
        // envelope InRefBlobStore builds when writing.
        return InRefEncryptedPayloadEnvelope.Create(
            plaintext,
            protection.Key,
            InRefBlobStore.BuildBlobPurpose(asset)).Length;
    }

    /// <summary>
    /// Guards deferred reads: a source file whose size or write time no longer matches the recorded
    /// hints throws IOException instead of writing a length that would disagree with the bytes
    /// later copied. Null hints skip the corresponding check.
    /// </summary>
    private static long GetValidatedDeferredSourceLength(PackedAssetRecord asset)
    {
        var sourcePath = asset.SourcePathHint;
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new FileNotFoundException($"Packed asset source is missing for '{asset.PackedAssetId}'.", sourcePath);

        var stamp = FileStamp.FromPath(sourcePath);
        if (asset.SourceFileSizeHint is long expectedLength && stamp.FileSize != expectedLength)
            throw new IOException($"Packed asset source changed size before it could be saved: '{asset.OriginalName}'.");
        if (asset.SourceLastWriteTicksHint is long expectedWriteTicks && stamp.LastWriteTicks != expectedWriteTicks)
            throw new IOException($"Packed asset source changed before it could be saved: '{asset.OriginalName}'.");

        return stamp.FileSize;
    }

    private static InRefBlobWritePlanner.InRefBlobWritePlan PrepareAssetsForFreshWrite(List<PackedAssetRecord> assets, bool deferSourceFileBytes = false)
    {
        // The retention predicate always returns false, so every asset gets new blob bytes in a
        // fresh write, even one that already lives in a package.
        return InRefBlobWritePlanner.Create(
            assets,
            _ => false,
            ReadAssetBytes,
            (_, bytes) => ComputeHash(bytes),
            deferSourceFileBytes);
    }

    /// <summary>
    /// Assets whose blobs are already in this same package are recognized through
    /// IsAssetRetainedFromPackage, so their existing bytes are not copied again on append.
    /// </summary>
    private static InRefBlobWritePlanner.InRefBlobWritePlan PrepareAssetsForAppend(string packagePath, List<PackedAssetRecord> assets, bool deferSourceFileBytes = false)
    {
        var fullPackagePath = Path.GetFullPath(packagePath);
        return InRefBlobWritePlanner.Create(
            assets,
            asset => IsAssetRetainedFromPackage(asset, fullPackagePath),
            ReadAssetBytes,
            (_, bytes) => ComputeHash(bytes),
            deferSourceFileBytes);
    }

    /// <summary>
    /// Never defers source bytes. The retention test is made against the base package, not the
    /// recovery file being written.
    /// </summary>
    private static InRefBlobWritePlanner.InRefBlobWritePlan PrepareAssetsForRetainedCatalog(string packagePath, List<PackedAssetRecord> assets)
    {
        var fullPackagePath = Path.GetFullPath(packagePath);
        return InRefBlobWritePlanner.Create(
            assets,
            asset => IsAssetRetainedFromPackage(asset, fullPackagePath),
            ReadAssetBytes,
            (_, bytes) => ComputeHash(bytes),
            deferSourceFileBytes: false);
    }

    /// <summary>
    /// EncryptPackage is tri-state. True creates a new header and key from the supplied password.
    /// False forces plaintext. Null inherits from the package on disk: the target path first, then
    /// the base package.
    /// </summary>
    private static PackageProtectionSettings ResolveProtectionSettings(string? targetPath, InRefPackageWriteOptions options)
    {
        if (options.EncryptPackage == true)
        {
            if (string.IsNullOrWhiteSpace(options.Password))
                throw new InvalidOperationException("A password is required to write an encrypted package.");

            var header = InRefPackageKeyService.CreateHeader(options.Password);
            var newKey = InRefPackageKeyService.DeriveEncryptionKey(header, options.Password);
            return new PackageProtectionSettings(true, header, newKey, options.Password);
        }

        if (options.EncryptPackage == false)
            return PackageProtectionSettings.Unencrypted;

        var sourcePath = ResolveProtectionSourcePath(targetPath, options);
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) || !InRefPackageReader.IsPackedPackage(sourcePath))
            return PackageProtectionSettings.Unencrypted;

        var metadata = InRefPackageReader.ReadMetadata(sourcePath);
        if (!metadata.IsEncrypted)
            return PackageProtectionSettings.Unencrypted;
        if (metadata.Crypto == null || !metadata.Crypto.IsConfigured)
            throw new InvalidOperationException("The source package encryption metadata is incomplete.");

        var resolvedPassword = options.Password;
        // With no password supplied, the source package must already be unlocked in this session,
        // and its remembered password is used.
        if (string.IsNullOrWhiteSpace(resolvedPassword))
        {
            if (!InRefPackageReader.TryEnsureUnlocked(sourcePath, out _))
                throw new InvalidOperationException("Unlock the encrypted package before saving, autosaving, compacting, or repairing it.");
            if (!InRefPackageKeyService.TryGetSessionPassword(sourcePath, out resolvedPassword))
                throw new InvalidOperationException("The current package password is not available for the write operation.");
        }

        // The password is checked against the existing header, and the key is then derived from
        // that same header, so an inherited write keeps the existing encryption header.
        if (!InRefPackageKeyService.VerifyPassword(metadata.Crypto, resolvedPassword))
            throw new InvalidOperationException("The supplied package password does not match the existing encrypted package.");

        var key = InRefPackageKeyService.DeriveEncryptionKey(metadata.Crypto, resolvedPassword);
        return new PackageProtectionSettings(true, metadata.Crypto, key, resolvedPassword);
    }

    private static string? ResolveProtectionSourcePath(string? targetPath, InRefPackageWriteOptions options)
    {
        if (!string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath))
            return targetPath;
        if (!string.IsNullOrWhiteSpace(options.BasePackagePath) && File.Exists(options.BasePackagePath))
            return options.BasePackagePath;

        return null;
    }

    /// <summary>
    /// A blank packageId is replaced by a new GUID in "N" form (32 hex digits, no hyphens). Crypto
    /// and encryption scope are filled only when the protection is encrypted.
    /// </summary>
    private static InRefPackageMetadata CreateMetadata(
        InRefPackageSaveKind saveKind,
        string? packageId,
        int checkpointCount,
        string? basePackagePath,
        string? basePackageId,
        PackageProtectionSettings protection)
    {
        return new InRefPackageMetadata
        {
            SaveKind = saveKind,
            BasePackagePath = basePackagePath,
            BasePackageId = basePackageId,
            PackageId = string.IsNullOrWhiteSpace(packageId) ? Guid.NewGuid().ToString("N") : packageId!,
            CheckpointCount = checkpointCount,
            IsEncrypted = protection.IsEncrypted,
            EncryptionScope = protection.IsEncrypted ? "payload-blocks" : null,
            Crypto = protection.IsEncrypted ? protection.Crypto : null
        };
    }

    private static InRefPackageHeaderFlags BuildHeaderFlags(InRefPackageMetadata metadata)
    {
        // HasCheckpoints is always set, because every write path ends with a checkpoint trailer.
        var flags = InRefPackageHeaderFlags.HasCheckpoints;
        if (metadata.IsEncrypted)
            flags |= InRefPackageHeaderFlags.EncryptedPayloads;
        return flags;
    }

    /// <summary>
    /// Serializes with the shared JSON options. When the package is encrypted, the bytes are
    /// wrapped in an envelope bound to purpose ("board" or "catalog"), so the returned length can
    /// differ from the JSON length.
    /// </summary>
    private static byte[] ProtectSerializedObject<T>(T value, InRefPackageMetadata metadata, PackageProtectionSettings protection, string purpose)
    {
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonOptions));
        if (!metadata.IsEncrypted)
            return plain;
        if (metadata.Crypto == null || protection.Key == null || protection.Key.Length == 0)
            throw new InvalidOperationException("Encrypted package writes require a valid package crypto context.");

        return InRefEncryptedPayloadEnvelope.Create(plain, protection.Key, purpose);
    }

    /// <summary>
    /// An encrypted package with a password keeps that password remembered for the path. A
    /// plaintext package clears any remembered password. An encrypted package with a blank password
    /// leaves the stored state unchanged.
    /// </summary>
    private static void FinalizeProtectionSession(string path, PackageProtectionSettings protection)
    {
        if (protection.IsEncrypted && !string.IsNullOrWhiteSpace(protection.Password))
        {
            InRefPackageKeyService.RememberPasswordForPath(path, protection.Password);
            return;
        }

        if (!protection.IsEncrypted)
            InRefPackageKeyService.ForgetPasswordForPath(path);
    }

    /// <summary>
    /// An asset counts as stored in a package only if it has a positive blob offset and length, and
    /// its SourcePathHint parses as a package media reference to that same file. The path
    /// comparison ignores case.
    /// </summary>
    private static bool IsAssetRetainedFromPackage(PackedAssetRecord asset, string packagePath)
    {
        if (asset == null)
            return false;
        if (asset.BlobOffset <= 0 || asset.BlobLength <= 0)
            return false;
        if (!InRefPackageMediaSource.TryParse(asset.SourcePathHint, out var sourcePackagePath, out _, out _))
            return false;

        try
        {
            // If normalizing either path throws, the raw strings are compared instead, still
            // ignoring case.
            return string.Equals(Path.GetFullPath(sourcePackagePath), Path.GetFullPath(packagePath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(sourcePackagePath, packagePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Sources are tried in order: in-memory encoded bytes, a file on disk at SourcePathHint, then
    /// a package media reference. If none yields bytes, FileNotFoundException is thrown.
    /// </summary>
    private static byte[] ReadAssetBytes(PackedAssetRecord asset)
    {
        if (asset.TransientEncodedBytes != null)
            return asset.TransientEncodedBytes;
        if (!string.IsNullOrWhiteSpace(asset.SourcePathHint) && File.Exists(asset.SourcePathHint))
            return File.ReadAllBytes(asset.SourcePathHint);
        if (!string.IsNullOrWhiteSpace(asset.SourcePathHint)
            && InRefPackageMediaSource.TryReadBytes(asset.SourcePathHint, out var sourceBytes, out _))
        {
            return sourceBytes;
        }

        throw new FileNotFoundException($"Packed asset source is missing for '{asset.PackedAssetId}'.", asset.SourcePathHint);
    }

    /// <summary>
    /// Any failure to read the metadata yields null, so an unreadable base package leaves
    /// BasePackageId empty instead of aborting the save.
    /// </summary>
    private static string? TryReadPackageId(string? packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
            return null;

        try
        {
            var metadata = InRefPackageReader.ReadMetadata(packagePath);
            return metadata.PackageId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The trailer is the magic value followed by ten 64-bit values in a fixed order that readers
    /// depend on. leaveOpen keeps the stream usable for the Flush that follows in both callers.
    /// </summary>
    private static void WriteCheckpointTrailer(
        Stream stream,
        long previousCheckpointTrailerOffset,
        long metadataOffset,
        long metadataLength,
        long boardOffset,
        long boardLength,
        long catalogOffset,
        long catalogLength,
        long blobOffset,
        long blobLength,
        long checkpointStartOffset)
    {
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(InRefPackageConstants.CheckpointTrailerMagic);
        writer.Write(previousCheckpointTrailerOffset);
        writer.Write(metadataOffset);
        writer.Write(metadataLength);
        writer.Write(boardOffset);
        writer.Write(boardLength);
        writer.Write(catalogOffset);
        writer.Write(catalogLength);
        writer.Write(blobOffset);
        writer.Write(blobLength);
        writer.Write(checkpointStartOffset);
    }

    /// <summary>
    /// The catalog carries asset descriptions and blob locations only. Source hints, file stamps
    /// and transient bytes stay out of it.
    /// </summary>
    private static InRefAssetCatalog BuildCatalog(IReadOnlyList<PackedAssetRecord> assets)
    {
        return new InRefAssetCatalog
        {
            Assets = assets.Select(a => new InRefAssetCatalogEntry
            {
                PackedAssetId = a.PackedAssetId,
                ContentHash = a.ContentHash,
                Kind = a.Kind,
                OriginalName = a.OriginalName,
                MimeType = a.MimeType,
                Extension = a.Extension,
                Width = a.Width,
                Height = a.Height,
                Duration = a.Duration,
                BlobOffset = a.BlobOffset,
                BlobLength = a.BlobLength,
                PreviewAssetId = a.PreviewAssetId,
                PosterAssetId = a.PosterAssetId
            }).ToList()
        };
    }

    /// <summary>
    /// Copies each record, including transient bytes and source hints, into new objects. Offset
    /// changes made during planning then land on the clones, which replace doc.PackedAssets, and
    /// the caller's original records stay untouched.
    /// </summary>
    private static List<PackedAssetRecord> CloneAssets(IReadOnlyList<PackedAssetRecord> assets)
    {
        return assets.Select(a => new PackedAssetRecord
        {
            PackedAssetId = a.PackedAssetId,
            ContentHash = a.ContentHash,
            Kind = a.Kind,
            OriginalName = a.OriginalName,
            MimeType = a.MimeType,
            Extension = a.Extension,
            Width = a.Width,
            Height = a.Height,
            Duration = a.Duration,
            BlobOffset = a.BlobOffset,
            BlobLength = a.BlobLength,
            PreviewAssetId = a.PreviewAssetId,
            PosterAssetId = a.PosterAssetId,
            SourcePathHint = a.SourcePathHint,
            SourceLastWriteTicksHint = a.SourceLastWriteTicksHint,
            SourceFileSizeHint = a.SourceFileSizeHint,
            TransientEncodedBytes = a.TransientEncodedBytes
        }).ToList();
    }

    private static string ComputeHash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Convert.ToHexString returns uppercase hex, so an SHA-256 hash is 64 uppercase
        // characters.
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }

    /// <summary>
    /// Bundles what every write path needs: whether to encrypt, the crypto header stored in
    /// metadata, the derived key used for envelopes, and the password to remember afterwards.
    /// </summary>
    private readonly record struct PackageProtectionSettings(bool IsEncrypted, InRefCryptoHeader? Crypto, byte[]? Key, string? Password)
    {
        public static PackageProtectionSettings Unencrypted => new(false, null, null, null);
    }
}
