/*
 * Turns image files, linked-folder images and layered raster documents into PackedAssetRecord
 * entries and per-item packing metadata, and writes temporary preview and snapshot files under the
 * local application data folder. Import paths take a FileStamp before and after hashing or reading
 * and retry up to three times, so the hash, preview and stamp describe one unchanging version of
 * the file. PreparePackedImageInitialization does the file work without touching a view model, and
 * ApplyPackedImageInitialization then copies its result onto an ImageItemViewModel;
 * BuildAssetRecords calls both when an item's stored stamp no longer matches its file. Records
 * reuse the blob offset and length of an already packed asset when the content hash matches, so
 * they point at the existing packed blob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using InRef.Models;
using InRef.Models.Assets;
using InRef.ViewModels;

namespace InRef.Services.Package;

/// <summary>
/// Its only field is the preview service; packing metadata lives on the ImageItemViewModel or in
/// the returned records.
/// </summary>
internal sealed class InRefImageImportService
{
    /// <summary>
    /// Renders the PNG previews for ordinary and linked images; callers treat a null or empty
    /// result as no preview.
    /// </summary>
    private readonly InRefImagePreviewService _previewService = new();

    public InRefImageImportService()
    {
        // Runs on every construction and removes staging files last written more than seven days
        // ago; the cleanup swallows its own failures, so construction does not fail because of it.
        CleanupAbandonedLinkedFolderPackSnapshots(TimeSpan.FromDays(7));
    }

    /// <summary>
    /// Synchronous, non-cancellable Prepare then Apply for one item. A blank or missing path is a
    /// silent no-op here, whereas PreparePackedImageInitialization throws FileNotFoundException.
    /// The item's existing ids are reused and blank ones get fresh GUIDs.
    /// </summary>
    public void InitializePackedImage(ImageItemViewModel item, string sourcePath, int previewDecodeWidth, string? previewMaterializationRoot = null)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        var initialization = PreparePackedImageInitialization(
            sourcePath,
            item.PackedAssetId,
            item.PackedPreviewAssetId,
            previewDecodeWidth,
            CancellationToken.None,
            previewMaterializationRoot);
        ApplyPackedImageInitialization(item, initialization);
    }

    /// <summary>
    /// Gathers everything needed to pack one image without touching a view model, so it can run on
    /// a worker with a cancellation token. Throws FileNotFoundException for a missing file,
    /// IOException when the file changed during all three attempts, and OperationCanceledException
    /// between steps.
    /// </summary>
    public InRefPackedImageInitialization PreparePackedImageInitialization(
        string sourcePath,
        string packedAssetId,
        string packedPreviewAssetId,
        int previewDecodeWidth,
        CancellationToken cancellationToken,
        string? previewMaterializationRoot = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The image is unavailable for import.", sourcePath);
        }

        // Blank ids are replaced with new GUIDs in "N" format, 32 hex digits without hyphens;
        // non-blank ids pass through unchanged.
        var resolvedAssetId = string.IsNullOrWhiteSpace(packedAssetId) ? Guid.NewGuid().ToString("N") : packedAssetId;
        var resolvedPreviewId = string.IsNullOrWhiteSpace(packedPreviewAssetId)
            ? Guid.NewGuid().ToString("N")
            : packedPreviewAssetId;

        // Each attempt stamps the file, hashes it, renders the preview and stamps again. If the
        // two stamps differ the file was written during the work and the hash and preview may
        // describe different contents, so the attempt is discarded; three discarded attempts fall
        // through to the IOException below.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var beforeStamp = FileStamp.FromPath(sourcePath);
            var contentHash = ComputeFileHash(sourcePath, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The reported preview dimensions are discarded; a null preview still lets the import
            // succeed, just without a preview asset.
            var previewBytes = _previewService.TryCreatePreviewPngBytes(
                sourcePath,
                previewDecodeWidth,
                out _,
                out _);
            cancellationToken.ThrowIfCancellationRequested();
            var afterStamp = FileStamp.FromPath(sourcePath);
            // The stamp taken before hashing is the one stored in the result, and equality with
            // the later stamp shows it matches the hashed bytes.
            if (beforeStamp != afterStamp)
            {
                continue;
            }

            // Without preview bytes the preview id is returned empty rather than the resolved id,
            // so the item records no preview asset. The materialized path is empty then too, and
            // MaterializePreparedPreview can also return empty when no root is given or the write
            // fails.
            var preparedPreviewId = previewBytes is { Length: > 0 } ? resolvedPreviewId : string.Empty;
            var previewMaterializedPath = previewBytes is { Length: > 0 }
                ? MaterializePreparedPreview(previewMaterializationRoot, preparedPreviewId, previewBytes)
                : string.Empty;
            return new InRefPackedImageInitialization(
                resolvedAssetId,
                preparedPreviewId,
                Path.GetFileName(sourcePath),
                Path.GetExtension(sourcePath),
                GuessMimeType(sourcePath),
                contentHash,
                sourcePath,
                beforeStamp,
                previewBytes,
                previewMaterializedPath);
        }

        throw new IOException("The image kept changing while it was being prepared. Try again when the file is idle.");
    }

    /// <summary>
    /// Copies a prepared result onto the item and clears its pending-preview flag. Every packed
    /// field is overwritten, ids included, except the materialized preview path in the one case
    /// computed below.
    /// </summary>
    public static void ApplyPackedImageInitialization(
        ImageItemViewModel item,
        InRefPackedImageInitialization initialization)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(initialization);
        // True only when the new result has no materialized path while the item's stamp and hash
        // (compared ignoring case) already match, meaning the same file version was prepared again
        // without a root; the existing path is then kept. It must be computed before the
        // assignments below, because they overwrite PackedSourceStamp and PackedContentHash.
        var sameMaterializedPreview = string.IsNullOrWhiteSpace(initialization.PreviewMaterializedPath)
            && item.PackedSourceStamp == initialization.SourceStamp
            && string.Equals(item.PackedContentHash, initialization.ContentHash, StringComparison.OrdinalIgnoreCase);
        item.PackedAssetId = initialization.PackedAssetId;
        item.PackedPreviewAssetId = initialization.PackedPreviewAssetId;
        item.PackedOriginalName = initialization.OriginalName;
        item.PackedExtension = initialization.Extension;
        item.PackedMimeType = initialization.MimeType;
        item.PackedContentHash = initialization.ContentHash;
        item.PackedSourcePathHint = initialization.SourcePathHint;
        item.PackedSourceStamp = initialization.SourceStamp;
        if (!sameMaterializedPreview)
        {
            // An empty prepared path for unchanged content must not hide a preview
            // file that was already materialized for this item.
            item.PackedPreviewMaterializedPath = initialization.PreviewMaterializedPath;
        }
        // Passed through as is, including null when no preview was rendered.
        item.SetPackedPreviewBytes(initialization.PreviewBytes);
        item.SetPackedPreviewPreparationPending(false);
    }

    /// <summary>
    /// Reads the whole file once and stores the bytes on the item, so the hash is computed from
    /// exactly those bytes and no stamp check is needed. Unlike the Prepare path it renders no
    /// preview and sets no source stamp. A missing file throws FileNotFoundException, a zero-length
    /// file throws InvalidDataException, and blank ids get new GUIDs.
    /// </summary>
    public void InitializePackedImageSnapshot(ImageItemViewModel item, string sourcePath)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The linked image is unavailable for packing.", sourcePath);
        }

        var bytes = File.ReadAllBytes(sourcePath);
        if (bytes.Length == 0)
        {
            throw new InvalidDataException("The linked image is empty and cannot be packed.");
        }

        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            item.PackedAssetId = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            item.PackedPreviewAssetId = Guid.NewGuid().ToString("N");
        }

        item.PackedOriginalName = Path.GetFileName(sourcePath);
        item.PackedExtension = Path.GetExtension(sourcePath);
        item.PackedMimeType = GuessMimeType(sourcePath);
        item.PackedContentHash = ComputeHash(bytes);
        item.PackedSourcePathHint = sourcePath;
        item.SetPackedOriginalBytes(bytes);
    }

    /// <summary>
    /// Copies a linked image into the staging folder so it is packed from a copy that cannot change
    /// underneath. The bytes come from ReadStableSourceBytes, are hashed and written by
    /// MaterializeSnapshotAsset, and then dimensions and preview are read from the staged copy
    /// rather than the original. The returned MaterializedPath belongs to the caller, and
    /// ReleaseLinkedFolderPackSnapshot deletes it; on any exception here the staged file is deleted
    /// before rethrowing.
    /// </summary>
    public InRefPackedImageSnapshot CapturePackedImageSnapshot(
        string sourcePath,
        string packedAssetId,
        string packedPreviewAssetId,
        int previewDecodeWidth,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The linked image is unavailable for packing.", sourcePath);
        }

        var bytes = ReadStableSourceBytes(sourcePath, cancellationToken);
        if (bytes.Length == 0)
        {
            throw new InvalidDataException("The linked image is empty and cannot be packed.");
        }

        var resolvedAssetId = string.IsNullOrWhiteSpace(packedAssetId) ? Guid.NewGuid().ToString("N") : packedAssetId;
        var resolvedPreviewId = string.IsNullOrWhiteSpace(packedPreviewAssetId)
            ? Guid.NewGuid().ToString("N")
            : packedPreviewAssetId;
        // TransientEncodedBytes carries the bytes only until they are written to the staging file;
        // it is cleared further down once the record points at the staged path.
        var originalAsset = new PackedAssetRecord
        {
            PackedAssetId = resolvedAssetId,
            ContentHash = ComputeHash(bytes),
            Kind = PackedAssetKind.Image,
            OriginalName = Path.GetFileName(sourcePath),
            MimeType = GuessMimeType(sourcePath),
            Extension = Path.GetExtension(sourcePath),
            PreviewAssetId = resolvedPreviewId,
            SourcePathHint = sourcePath,
            TransientEncodedBytes = bytes
        };
        // Declared outside the try so the catch can delete whatever was written; it stays empty if
        // materializing itself failed, and DeleteFileBestEffort ignores an empty path.
        var materializedPath = string.Empty;
        try
        {
            materializedPath = MaterializeSnapshotAsset(originalAsset);
            cancellationToken.ThrowIfCancellationRequested();

            // 512 by 512 is the size recorded whenever the dimensions cannot be read, whether or
            // not the format is marked unsupported.
            var width = 512;
            var height = 512;
            var isUnsupported = false;
            var unsupportedReason = string.Empty;
            // A failed read marks the image unsupported only if WicDecode.IsKnownUnsupported says
            // so or the failure, or its inner exception, is NotSupportedException. Other failures
            // keep isUnsupported false with an empty reason, and the snapshot is returned in both
            // cases.
            if (!WicDecode.TryReadPixelSize(materializedPath, out width, out height, out var dimensionsFailure))
            {
                isUnsupported = WicDecode.IsKnownUnsupported(materializedPath) ||
                                dimensionsFailure is NotSupportedException ||
                                dimensionsFailure?.InnerException is NotSupportedException;
                unsupportedReason = isUnsupported
                    ? dimensionsFailure?.Message ?? "Unsupported image format"
                    : string.Empty;
                // Reset because the failed call's out values have already overwritten the 512
                // defaults.
                width = height = 512;
            }

            originalAsset.Width = width;
            originalAsset.Height = height;
            // From here on the record refers to the staged copy, not the linked source file, and
            // holds no in-memory bytes.
            originalAsset.SourcePathHint = materializedPath;
            originalAsset.TransientEncodedBytes = null;

            var previewBytes = _previewService.TryCreatePreviewPngBytes(
                materializedPath,
                previewDecodeWidth,
                out _,
                out _);
            cancellationToken.ThrowIfCancellationRequested();

            return new InRefPackedImageSnapshot
            {
                OriginalAsset = originalAsset,
                PreviewBytes = previewBytes,
                MaterializedPath = materializedPath,
                PixelWidth = width,
                PixelHeight = height,
                IsUnsupported = isUnsupported,
                UnsupportedReason = unsupportedReason
            };
        }
        catch
        {
            // This also catches cancellation, so a cancelled capture leaves no staged file behind.
            DeleteFileBestEffort(materializedPath);
            throw;
        }
    }

    /// <summary>
    /// Re-renders the preview from the given path and replaces the item's preview bytes only on
    /// success; a failed or empty render leaves the previous preview in place.
    /// </summary>
    public void RefreshPackedImagePreview(ImageItemViewModel item, string immutableSourcePath, int previewDecodeWidth)
    {
        var previewBytes = _previewService.TryCreatePreviewPngBytes(
            immutableSourcePath,
            previewDecodeWidth,
            out _,
            out _);
        if (previewBytes is { Length: > 0 })
        {
            item.SetPackedPreviewBytes(previewBytes);
        }
    }

    /// <summary>
    /// Synchronous capture and apply for a linked-folder item; a blank or missing path is a silent
    /// no-op that leaves the item untouched.
    /// </summary>
    public void InitializeLinkedFolderPreview(ImageItemViewModel item, string sourcePath, int previewDecodeWidth)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        var previewBytes = CaptureLinkedFolderPreviewBytes(sourcePath, previewDecodeWidth, CancellationToken.None);
        ApplyLinkedFolderPreview(item, sourcePath, previewBytes);
    }

    /// <summary>
    /// Worker-side half of the linked-folder preview. It returns null for a missing file or a
    /// failed render, and ApplyLinkedFolderPreview then clears the item's preview; no stamp check
    /// is made, unlike the packed path.
    /// </summary>
    public byte[]? CaptureLinkedFolderPreviewBytes(
        string sourcePath,
        int previewDecodeWidth,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        var previewBytes = _previewService.TryCreatePreviewPngBytes(
            sourcePath,
            previewDecodeWidth,
            out _,
            out _);
        cancellationToken.ThrowIfCancellationRequested();
        return previewBytes;
    }

    /// <summary>
    /// Turns the item into a linked-folder item with no packed original: package path, asset id and
    /// content hash are cleared and only a preview remains. A blank preview id gets a stable id,
    /// "linked-preview-" followed by the 32 hex digits of the item Id, so repeated applies reuse
    /// it.
    /// </summary>
    public void ApplyLinkedFolderPreview(ImageItemViewModel item, string sourcePath, byte[]? previewBytes)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            item.PackedPreviewAssetId = "linked-preview-" + item.Id.ToString("N");
        }

        item.PackedPackagePath = string.Empty;
        // The old path is captured before being overwritten so its file can be deleted after the
        // new one exists. The same item with the same preview bytes maps to the same file name,
        // and DeleteSupersededLinkedFolderPreview skips deletion when the two paths are equal.
        var supersededPreviewPath = item.PackedPreviewMaterializedPath;
        item.PackedPreviewMaterializedPath = previewBytes is { Length: > 0 }
            ? MaterializeLinkedFolderPreview(item.Id, previewBytes)
            : string.Empty;
        item.PackedAssetId = string.Empty;
        item.PackedOriginalName = Path.GetFileName(sourcePath);
        item.PackedExtension = Path.GetExtension(sourcePath);
        item.PackedMimeType = GuessMimeType(sourcePath);
        item.PackedContentHash = string.Empty;
        item.PackedSourcePathHint = sourcePath;
        // Cleared first so a null or empty capture leaves no stale bytes; set again only for a
        // real preview.
        item.SetPackedPreviewBytes(null);
        if (previewBytes is { Length: > 0 })
        {
            item.SetPackedPreviewBytes(previewBytes);
        }

        DeleteSupersededLinkedFolderPreview(supersededPreviewPath, item.PackedPreviewMaterializedPath);
    }

    /// <summary>
    /// Deletes a linked-folder preview file only when it lies under the LinkedFolderPreviews
    /// folder; blank paths and paths elsewhere are ignored.
    /// </summary>
    public void ReleaseLinkedFolderPreview(string? previewPath)
    {
        DeleteSupersededLinkedFolderPreview(previewPath, null);
    }

    /// <summary>
    /// Deletes only a path that resolves inside the staging root and is not a package media
    /// reference, so passing the linked source file's own path does nothing.
    /// </summary>
    public void ReleaseLinkedFolderPackSnapshot(string? snapshotPath)
    {
        if (IsLinkedFolderPackSnapshot(snapshotPath))
        {
            DeleteFileBestEffort(snapshotPath!);
        }
    }

    /// <summary>
    /// Produces the single preview record packed for a linked-folder image; the original image
    /// itself is not packed. Preview bytes come, in order, from the item's in-memory bytes, a
    /// render of the preferred preview source file, the bytes of a packed preview asset that source
    /// refers to, or a render of item.Path. Null is returned when all of these fail or the item is
    /// not a linked-folder image.
    /// </summary>
    public PackedAssetRecord? BuildLinkedFolderPreviewRecord(ImageItemViewModel item, int previewDecodeWidth)
    {
        if (item is null || !item.IsLinkedFolderItem || item.Kind != ImageItemViewModel.BoardObjectKind.Image)
        {
            return null;
        }

        // Same stable id rule as ApplyLinkedFolderPreview, so both paths name the preview alike.
        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            item.PackedPreviewAssetId = "linked-preview-" + item.Id.ToString("N");
        }

        var previewBytes = item.GetPackedPreviewBytes();
        PackedAssetRecord? existingPreviewAsset = null;
        string? existingPreviewSource = null;
        var previewWidth = 0;
        var previewHeight = 0;
        var preferredPreviewSource = item.GetPreferredPreviewSource();
        // When the preferred source refers to an already packed asset, that asset and its size are
        // remembered so the record can later point at its blob if the hashes match.
        if (InRefPackageMediaSource.TryResolveAsset(preferredPreviewSource, out _, out var resolvedPreviewAsset) &&
            resolvedPreviewAsset is not null)
        {
            existingPreviewAsset = resolvedPreviewAsset;
            existingPreviewSource = preferredPreviewSource;
            previewWidth = resolvedPreviewAsset.Width;
            previewHeight = resolvedPreviewAsset.Height;
        }

        // Runs only without in-memory bytes. A render sets previewWidth and previewHeight through
        // its out parameters, overwriting any size taken from the resolved asset.
        if (previewBytes is not { Length: > 0 })
        {
            byte[]? renderedPreviewBytes = null;
            if (!string.IsNullOrWhiteSpace(preferredPreviewSource) &&
                File.Exists(preferredPreviewSource))
            {
                renderedPreviewBytes = _previewService.TryCreatePreviewPngBytes(
                    preferredPreviewSource,
                    previewDecodeWidth,
                    out previewWidth,
                    out previewHeight);
            }

            if (renderedPreviewBytes is not null)
            {
                previewBytes = renderedPreviewBytes;
            }
            else if (InRefPackageMediaSource.TryReadBytes(preferredPreviewSource, out var packedPreviewBytes, out var packedPreviewAsset) &&
                packedPreviewAsset is not null)
            {
                previewBytes = packedPreviewBytes;
                previewWidth = packedPreviewAsset.Width;
                previewHeight = packedPreviewAsset.Height;
                existingPreviewAsset = packedPreviewAsset;
                existingPreviewSource = preferredPreviewSource;
            }
            else if (File.Exists(item.Path))
            {
                var fallbackPreviewBytes = _previewService.TryCreatePreviewPngBytes(
                    item.Path,
                    previewDecodeWidth,
                    out previewWidth,
                    out previewHeight);
                if (fallbackPreviewBytes is not null)
                {
                    previewBytes = fallbackPreviewBytes;
                }
            }
        }

        if (previewBytes is not { Length: > 0 })
        {
            return null;
        }

        // Caches the chosen bytes on the item, so the next call takes the in-memory branch and
        // skips rendering.
        item.SetPackedPreviewBytes(previewBytes);
        // With no known size, the item's pixel size is scaled to the decode width without
        // enlarging. A decode width of 256 and a 1024x768 item give 256 by round(768 * 256 / 1024)
        // = 192; a 100x50 item keeps 100x50. With no item width the height falls back to the
        // item's pixel height, minimum 1.
        if (previewWidth <= 0 || previewHeight <= 0)
        {
            previewWidth = Math.Min(
                Math.Max(1, previewDecodeWidth),
                Math.Max(1, item.PixelWidth));
            previewHeight = item.PixelWidth <= 0
                ? Math.Max(1, item.PixelHeight)
                : Math.Max(
                    1,
                    (int)Math.Round(item.PixelHeight * ((double)previewWidth / item.PixelWidth)));
        }

        var previewHash = ComputeHash(previewBytes);
        // The name takes the linked-folder relative path when there is one, else the packed
        // original name, with its extension swapped for .preview.png; photos/cat.jpg gives
        // cat.preview.png.
        var previewAssetRecord = new PackedAssetRecord
        {
            PackedAssetId = item.PackedPreviewAssetId,
            ContentHash = previewHash,
            Kind = PackedAssetKind.Preview,
            OriginalName = Path.GetFileNameWithoutExtension(
                !string.IsNullOrWhiteSpace(item.LinkedFolderRelativePath)
                    ? item.LinkedFolderRelativePath
                    : item.PackedOriginalName) + ".preview.png",
            MimeType = "image/png",
            Extension = ".png",
            Width = previewWidth,
            Height = previewHeight,
            TransientEncodedBytes = previewBytes
        };
        // The existing blob location is reused only when the new bytes hash to the same content;
        // otherwise the offsets stay unset and the record carries only TransientEncodedBytes.
        if (existingPreviewAsset is not null &&
            string.Equals(existingPreviewAsset.ContentHash, previewHash, StringComparison.OrdinalIgnoreCase))
        {
            previewAssetRecord.BlobOffset = existingPreviewAsset.BlobOffset;
            previewAssetRecord.BlobLength = existingPreviewAsset.BlobLength;
            previewAssetRecord.SourcePathHint = existingPreviewSource;
        }

        return previewAssetRecord;
    }

    /// <summary>
    /// Builds the original-image record and, where possible, a preview record for one board item;
    /// raster documents go to BuildRasterAssetRecords. The original comes from bytes held by the
    /// item, a source file whose stamp matches the item's stored stamp and hash, or an asset
    /// already inside a package. With readyOnly true it returns an empty list instead of
    /// re-preparing a changed source file, and it never renders a preview. It may update the item's
    /// packed fields and preview bytes.
    /// </summary>
    public List<PackedAssetRecord> BuildAssetRecords(ImageItemViewModel item, int previewDecodeWidth, bool readyOnly = false)
    {
        var records = new List<PackedAssetRecord>();
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Image)
        {
            return records;
        }

        if (item.RasterDocument is not null)
        {
            return BuildRasterAssetRecords(item, previewDecodeWidth);
        }

        var preferredOriginalSource = item.GetPreferredImageSource();
        var suppliedBytes = item.GetPackedOriginalBytes();
        var packedSourcePathHint = item.PackedSourcePathHint;
        var hasSuppliedBytes = suppliedBytes is { Length: > 0 };
        var hasReadableSourceFile = !string.IsNullOrWhiteSpace(preferredOriginalSource) && File.Exists(preferredOriginalSource);
        FileStamp? originalBytesStamp = null;
        PackedAssetRecord? existingOriginalAsset = null;

        var hasStableOriginalBytes = false;
        // A source file counts as stable when the item already has a content hash and its stored
        // stamp equals the file's current stamp, so the hash still describes the file. Otherwise
        // the file is re-prepared, which rehashes it, renders a preview and updates the item.
        if (!hasSuppliedBytes && hasReadableSourceFile)
        {
            var beforeStamp = FileStamp.FromPath(preferredOriginalSource);
            hasStableOriginalBytes = !string.IsNullOrWhiteSpace(item.PackedContentHash) &&
                item.PackedSourceStamp == beforeStamp;
            if (!hasStableOriginalBytes)
            {
                if (readyOnly)
                {
                    return records;
                }

                var preparedOriginal = PreparePackedImageInitialization(
                    preferredOriginalSource,
                    item.PackedAssetId,
                    item.PackedPreviewAssetId,
                    previewDecodeWidth,
                    CancellationToken.None);
                ApplyPackedImageInitialization(item, preparedOriginal);
                // The prepared stamp is the one the new hash was computed against, so the record's
                // size and write-time hints match its hash even if the file has changed again
                // since.
                beforeStamp = preparedOriginal.SourceStamp;
                hasStableOriginalBytes = true;
            }

            packedSourcePathHint = preferredOriginalSource;
            originalBytesStamp = beforeStamp;
        }
        else if (!hasSuppliedBytes &&
            InRefPackageMediaSource.TryResolveAsset(preferredOriginalSource, out _, out var existingOriginalAssetCandidate) &&
            existingOriginalAssetCandidate is not null)
        {
            // Reached only with no in-memory bytes and no readable file, when the preferred source
            // resolved to an asset inside a package; that asset then supplies the hash, ids,
            // names, size and blob location.
            existingOriginalAsset = existingOriginalAssetCandidate;
            packedSourcePathHint = preferredOriginalSource;
        }

        // None of the three sources is available, so nothing can be packed.
        if (!hasSuppliedBytes && !hasStableOriginalBytes && existingOriginalAsset is null)
        {
            return records;
        }

        // In-memory bytes win: their hash replaces both the package asset's hash and the stored
        // one, and is written back to the item.
        var contentHash = existingOriginalAsset?.ContentHash ?? item.PackedContentHash;
        if (hasSuppliedBytes)
        {
            contentHash = ComputeHash(suppliedBytes!);
            item.PackedContentHash = contentHash;
        }

        if (string.IsNullOrWhiteSpace(contentHash))
        {
            return records;
        }

        // A blank item id takes the package asset's id, so a repack keeps the same identity, or a
        // new GUID otherwise; a blank preview id likewise adopts the package asset's preview id.
        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            item.PackedAssetId = !string.IsNullOrWhiteSpace(existingOriginalAsset?.PackedAssetId)
                ? existingOriginalAsset.PackedAssetId
                : Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId) &&
            !string.IsNullOrWhiteSpace(existingOriginalAsset?.PreviewAssetId))
        {
            item.PackedPreviewAssetId = existingOriginalAsset.PreviewAssetId;
        }

        // Each descriptive field prefers the item's own value, then the package asset's, then one
        // derived from the source path hint; with no hint the name becomes the asset id plus the
        // item's extension. Blob offset and length come only from a package asset and are 0
        // otherwise, and the stamp hints are set only on the stable-file path.
        var originalAsset = new PackedAssetRecord
        {
            PackedAssetId = item.PackedAssetId,
            ContentHash = contentHash,
            Kind = PackedAssetKind.Image,
            OriginalName = !string.IsNullOrWhiteSpace(item.PackedOriginalName)
                ? item.PackedOriginalName
                : existingOriginalAsset?.OriginalName ??
                  (string.IsNullOrWhiteSpace(packedSourcePathHint)
                      ? item.PackedAssetId + (item.PackedExtension ?? string.Empty)
                      : Path.GetFileName(packedSourcePathHint)),
            MimeType = !string.IsNullOrWhiteSpace(item.PackedMimeType)
                ? item.PackedMimeType
                : existingOriginalAsset?.MimeType ??
                  GuessMimeType(string.IsNullOrWhiteSpace(packedSourcePathHint) ? item.PackedOriginalName : packedSourcePathHint),
            Extension = !string.IsNullOrWhiteSpace(item.PackedExtension)
                ? item.PackedExtension
                : existingOriginalAsset?.Extension ??
                  (string.IsNullOrWhiteSpace(packedSourcePathHint) ? Path.GetExtension(item.PackedOriginalName) : Path.GetExtension(packedSourcePathHint)),
            Width = item.PixelWidth > 0 ? item.PixelWidth : existingOriginalAsset?.Width ?? 0,
            Height = item.PixelHeight > 0 ? item.PixelHeight : existingOriginalAsset?.Height ?? 0,
            PreviewAssetId = string.IsNullOrWhiteSpace(item.PackedPreviewAssetId) ? null : item.PackedPreviewAssetId,
            BlobOffset = existingOriginalAsset?.BlobOffset ?? 0L,
            BlobLength = existingOriginalAsset?.BlobLength ?? 0L,
            SourcePathHint = packedSourcePathHint,
            SourceLastWriteTicksHint = originalBytesStamp?.LastWriteTicks,
            SourceFileSizeHint = originalBytesStamp?.FileSize,
            TransientEncodedBytes = suppliedBytes
        };
        // The list is still empty here, so the original is always added.
        AddDistinct(records, originalAsset);

        // The preview follows the same preference: in-memory bytes, then an existing packed
        // preview asset, then, unless readyOnly, a render of the preferred preview source and then
        // of the source path hint.
        var previewBytes = item.GetPackedPreviewBytes();
        var existingPreviewWidth = 0;
        var existingPreviewHeight = 0;
        PackedAssetRecord? existingPreviewAsset = null;
        var existingPreviewSource = string.Empty;
        if (previewBytes is not { Length: > 0 })
        {
            var preferredPreviewSource = item.GetPreferredPreviewSource();
            if (InRefPackageMediaSource.TryResolveAsset(preferredPreviewSource, out _, out var resolvedPreviewAsset) &&
                resolvedPreviewAsset is not null)
            {
                existingPreviewAsset = resolvedPreviewAsset;
                existingPreviewSource = preferredPreviewSource;
                existingPreviewWidth = resolvedPreviewAsset.Width;
                existingPreviewHeight = resolvedPreviewAsset.Height;
            }
            else
            {
                byte[]? renderedPreviewBytes = null;
                if (!readyOnly && !string.IsNullOrWhiteSpace(preferredPreviewSource) && File.Exists(preferredPreviewSource))
                {
                    renderedPreviewBytes = _previewService.TryCreatePreviewPngBytes(
                        preferredPreviewSource,
                        previewDecodeWidth,
                        out existingPreviewWidth,
                        out existingPreviewHeight);
                }

                if (renderedPreviewBytes is null && !readyOnly && !string.IsNullOrWhiteSpace(packedSourcePathHint) && File.Exists(packedSourcePathHint))
                {
                    renderedPreviewBytes = _previewService.TryCreatePreviewPngBytes(
                        packedSourcePathHint,
                        previewDecodeWidth,
                        out existingPreviewWidth,
                        out existingPreviewHeight);
                }

                if (renderedPreviewBytes is not null)
                {
                    previewBytes = renderedPreviewBytes;
                }
            }

            if (previewBytes is { Length: > 0 })
            {
                item.SetPackedPreviewBytes(previewBytes);
            }
        }

        // A preview record needs a preview id. Fresh bytes produce a record hashed from those
        // bytes, while an existing packed preview is copied by reference with its blob location
        // and no bytes.
        if (previewBytes is { Length: > 0 } && !string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            // Rendered previews report their own size, but in-memory bytes carry none, so the
            // item's full pixel size is recorded instead.
            if (existingPreviewWidth <= 0 || existingPreviewHeight <= 0)
            {
                existingPreviewWidth = item.PixelWidth;
                existingPreviewHeight = item.PixelHeight;
            }

            records.Add(new PackedAssetRecord
            {
                PackedAssetId = item.PackedPreviewAssetId,
                ContentHash = ComputeHash(previewBytes),
                Kind = PackedAssetKind.Preview,
                OriginalName = Path.GetFileNameWithoutExtension(originalAsset.OriginalName) + ".preview.png",
                MimeType = "image/png",
                Extension = ".png",
                Width = existingPreviewWidth,
                Height = existingPreviewHeight,
                TransientEncodedBytes = previewBytes
            });
        }
        else if (existingPreviewAsset is not null && !string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            records.Add(new PackedAssetRecord
            {
                PackedAssetId = item.PackedPreviewAssetId,
                ContentHash = existingPreviewAsset.ContentHash,
                Kind = PackedAssetKind.Preview,
                OriginalName = existingPreviewAsset.OriginalName,
                MimeType = existingPreviewAsset.MimeType,
                Extension = existingPreviewAsset.Extension,
                Width = existingPreviewAsset.Width,
                Height = existingPreviewAsset.Height,
                BlobOffset = existingPreviewAsset.BlobOffset,
                BlobLength = existingPreviewAsset.BlobLength,
                SourcePathHint = existingPreviewSource
            });
        }
        else
        {
            // Without a preview record in the list, the original must not name a preview id.
            originalAsset.PreviewAssetId = null;
        }

        return records;
    }

    /// <summary>
    /// Packs a layered raster document as content-addressed PNG assets, added in this order: an
    /// optional downscaled preview, the flattened composite, one asset per layer, and the .psd or
    /// .psb source when it can be read. Each id is a prefix plus the lowercase SHA-256 of the
    /// bytes, so identical content gets the same id and AddDistinct collapses duplicates such as
    /// two identical layers. It also sets each layer's PixelAssetId, the document's
    /// OriginalSourceAssetId, and the item's packed image fields and preview bytes.
    /// </summary>
    public List<PackedAssetRecord> BuildRasterAssetRecords(ImageItemViewModel item, int previewDecodeWidth)
    {
        var records = new List<PackedAssetRecord>();
        var raster = item?.RasterDocument;
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Image || raster is null)
        {
            return records;
        }

        var compositeBytes = raster.EncodeCompositePng();
        // An empty composite yields an empty list and leaves the item and layers unchanged.
        if (compositeBytes.Length == 0)
        {
            return records;
        }

        var compositeHash = ComputeHash(compositeBytes);
        var compositeAssetId = BuildContentAddressedId("raster-composite", compositeHash);
        var compositeName = BuildRasterCompositeName(item, raster);
        byte[]? previewBytes = null;
        string? previewAssetId = null;

        // A zero or negative decode width skips the preview, leaving previewAssetId null on the
        // composite and the item's preview bytes null.
        if (previewDecodeWidth > 0)
        {
            previewBytes = raster.EncodeCompositePng(previewDecodeWidth);
            if (previewBytes.Length > 0)
            {
                var previewHash = ComputeHash(previewBytes);
                previewAssetId = BuildContentAddressedId("raster-preview", previewHash);
                // The width never exceeds the document: a 2000x1500 raster at decode width 512
                // records 512 by round(1500 * 512 / 2000) = 384, while a 400x300 raster keeps
                // 400x300.
                AddRasterRecord(records, item, new PackedAssetRecord
                {
                    PackedAssetId = previewAssetId,
                    ContentHash = previewHash,
                    Kind = PackedAssetKind.Preview,
                    OriginalName = Path.GetFileNameWithoutExtension(compositeName) + ".preview.png",
                    MimeType = "image/png",
                    Extension = ".png",
                    Width = Math.Min(raster.PixelWidth, previewDecodeWidth),
                    Height = raster.PixelWidth <= previewDecodeWidth
                        ? raster.PixelHeight
                        : Math.Max(1, (int)Math.Round(raster.PixelHeight * (previewDecodeWidth / (double)raster.PixelWidth))),
                    TransientEncodedBytes = previewBytes
                });
            }
        }

        // Added after the preview, so the preview record comes first in the list; the composite
        // names the preview through PreviewAssetId.
        AddRasterRecord(records, item, new PackedAssetRecord
        {
            PackedAssetId = compositeAssetId,
            ContentHash = compositeHash,
            Kind = PackedAssetKind.Image,
            OriginalName = compositeName,
            MimeType = "image/png",
            Extension = ".png",
            Width = raster.PixelWidth,
            Height = raster.PixelHeight,
            PreviewAssetId = previewAssetId,
            TransientEncodedBytes = compositeBytes
        });

        // Every layer is encoded, and its PixelAssetId is set to the content id even when an
        // identical record is already in the list and this one is dropped.
        foreach (var layer in raster.Layers)
        {
            var layerBytes = RasterDocumentViewModel.EncodeLayerPng(layer);
            var layerHash = ComputeHash(layerBytes);
            var layerAssetId = BuildContentAddressedId("raster-layer", layerHash);
            layer.PixelAssetId = layerAssetId;
            AddRasterRecord(records, item, new PackedAssetRecord
            {
                PackedAssetId = layerAssetId,
                ContentHash = layerHash,
                Kind = PackedAssetKind.Image,
                OriginalName = SanitizeAssetName(layer.Name, "Layer") + ".png",
                MimeType = "image/png",
                Extension = ".png",
                Width = raster.PixelWidth,
                Height = raster.PixelHeight,
                TransientEncodedBytes = layerBytes
            });
        }

        // The source document is kept only for a readable .psd or .psb source; otherwise its id is
        // cleared, so the document names no asset that is missing from this list.
        if (TryReadPhotoshopSource(raster, out var sourceBytes, out var sourceName, out var sourceExtension))
        {
            var sourceHash = ComputeHash(sourceBytes);
            var sourceAssetId = BuildContentAddressedId("raster-source", sourceHash);
            raster.OriginalSourceAssetId = sourceAssetId;
            AddRasterRecord(records, item, new PackedAssetRecord
            {
                PackedAssetId = sourceAssetId,
                ContentHash = sourceHash,
                Kind = PackedAssetKind.Image,
                OriginalName = sourceName,
                MimeType = "application/vnd.adobe.photoshop",
                Extension = sourceExtension,
                Width = raster.PixelWidth,
                Height = raster.PixelHeight,
                TransientEncodedBytes = sourceBytes
            });
        }
        else
        {
            raster.OriginalSourceAssetId = string.Empty;
        }

        // Points the item at the composite as its packed image; its preview bytes become the
        // encoded preview, or null when none was made.
        item.ConfigurePackedImage(compositeAssetId, previewAssetId, compositeName, "image/png", ".png", compositeHash);
        item.SetPackedPreviewBytes(previewBytes);
        return records;
    }

    /// <summary>
    /// Builds one image record from a file path or a package media reference, holding the full
    /// bytes in TransientEncodedBytes, or returns null when the reference resolves to neither or
    /// yields no bytes. The id is the given id trimmed, then the package asset's id, then
    /// "watermark-" plus the first 24 hex digits of the hash in lowercase. Width and height are
    /// known only from a package asset and are 0 for a plain file.
    /// </summary>
    public PackedAssetRecord? BuildStandaloneImageAssetRecord(
        string? sourceRef,
        string? packedAssetId,
        string? originalName)
    {
        byte[] bytes;
        PackedAssetRecord? sourceAsset = null;
        string? sourcePath = null;

        if (!string.IsNullOrWhiteSpace(sourceRef) && File.Exists(sourceRef))
        {
            bytes = File.ReadAllBytes(sourceRef);
            sourcePath = sourceRef;
        }
        else if (InRefPackageMediaSource.TryReadBytes(sourceRef, out var packageBytes, out var packageAsset))
        {
            bytes = packageBytes ?? Array.Empty<byte>();
            sourceAsset = packageAsset;
        }
        else
        {
            return null;
        }

        if (bytes.Length == 0)
        {
            return null;
        }

        var contentHash = ComputeHash(bytes);
        var resolvedAssetId = !string.IsNullOrWhiteSpace(packedAssetId)
            ? packedAssetId.Trim()
            : !string.IsNullOrWhiteSpace(sourceAsset?.PackedAssetId)
                ? sourceAsset.PackedAssetId
                : "watermark-" + contentHash[..24].ToLowerInvariant();
        // The name prefers the caller's name (file part only), then the package asset's name, then
        // the source file name, then the asset id. Extension and MIME type come from the package
        // asset when present, otherwise from that name.
        var resolvedName = !string.IsNullOrWhiteSpace(originalName)
            ? Path.GetFileName(originalName)
            : !string.IsNullOrWhiteSpace(sourceAsset?.OriginalName)
                ? sourceAsset.OriginalName
                : !string.IsNullOrWhiteSpace(sourcePath)
                    ? Path.GetFileName(sourcePath)
                    : resolvedAssetId;
        var extension = !string.IsNullOrWhiteSpace(sourceAsset?.Extension)
            ? sourceAsset.Extension
            : Path.GetExtension(resolvedName);

        return new PackedAssetRecord
        {
            PackedAssetId = resolvedAssetId,
            ContentHash = contentHash,
            Kind = PackedAssetKind.Image,
            OriginalName = resolvedName,
            MimeType = !string.IsNullOrWhiteSpace(sourceAsset?.MimeType)
                ? sourceAsset.MimeType
                : GuessMimeType(resolvedName),
            Extension = extension,
            Width = sourceAsset?.Width ?? 0,
            Height = sourceAsset?.Height ?? 0,
            SourcePathHint = sourcePath,
            TransientEncodedBytes = bytes
        };
    }

    /// <summary>
    /// Extracts one packed asset to a cache file so it can be opened by path. An existing cache
    /// file is reused when its length equals the asset's BlobLength; otherwise the blob is read
    /// from the package and written over it.
    /// </summary>
    public string MaterializeAssetToCache(string packagePath, PackedAssetRecord asset)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            throw new ArgumentException("Package path is required.", nameof(packagePath));
        }

        if (asset is null)
        {
            throw new ArgumentNullException(nameof(asset));
        }

        var packageStamp = FileStamp.FromPath(packagePath);
        // The cache folder is named by the SHA-256 of the full package path, a pipe, the last
        // write ticks, a pipe and the size, so any rewrite of the package file leads to a fresh
        // folder instead of reusing blobs cached for its earlier contents.
        var pathHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            Path.GetFullPath(packagePath) + "|" + packageStamp.LastWriteTicks + "|" + packageStamp.FileSize)));
        var cacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "PackedMediaCache",
            pathHash.ToLowerInvariant());
        var cachedPath = InRefPackedAssetCachePath.Build(cacheRoot, asset, ".bin");
        if (!File.Exists(cachedPath) || new FileInfo(cachedPath).Length != asset.BlobLength)
        {
            var bytes = InRefBlobStore.ReadBlob(packagePath, asset);
            File.WriteAllBytes(cachedPath, bytes);
        }

        return cachedPath;
    }


    /// <summary>
    /// Reads a whole file and returns the bytes only when the stamp is the same before and after
    /// the read, with up to three attempts before IOException. Files over int.MaxValue bytes are
    /// rejected because one array holds the result. If the file shrinks during the read, the loop
    /// stops at end of stream and the buffer is trimmed to what was read.
    /// </summary>
    private static byte[] ReadStableSourceBytes(string sourcePath, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var beforeStamp = FileStamp.FromPath(sourcePath);
            // FileShare.Read lets other readers open the file but refuses opens for writing while
            // this stream is open.
            using var stream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            if (stream.Length > int.MaxValue)
            {
                throw new IOException("The linked image is too large to pack.");
            }

            var buffer = new byte[(int)stream.Length];
            var offset = 0;
            while (offset < buffer.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reads at most 1 MiB at a time, checking cancellation before each chunk; a 2.5
                // MiB file is read as 1 MiB, 1 MiB and 0.5 MiB.
                var read = stream.Read(buffer, offset, Math.Min(1024 * 1024, buffer.Length - offset));
                if (read == 0)
                {
                    break;
                }

                offset += read;
            }

            if (offset != buffer.Length)
            {
                Array.Resize(ref buffer, offset);
            }

            var afterStamp = FileStamp.FromPath(sourcePath);
            if (beforeStamp == afterStamp)
            {
                return buffer;
            }
        }

        throw new IOException("The linked image kept changing while it was being packed. Try again when the file is idle.");
    }

    /// <summary>
    /// Writes the record's transient bytes to a staging path built by
    /// InRefPackedAssetCachePath.Build; an existing file of the same length is reused as is. Throws
    /// InvalidDataException when there are no bytes.
    /// </summary>
    private static string MaterializeSnapshotAsset(PackedAssetRecord asset)
    {
        var bytes = asset.TransientEncodedBytes;
        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidDataException("The packed snapshot has no original bytes.");
        }

        var cachePath = InRefPackedAssetCachePath.Build(GetLinkedFolderPackStagingRoot(), asset, ".bin");
        if (!File.Exists(cachePath) || new FileInfo(cachePath).Length != bytes.Length)
        {
            File.WriteAllBytes(cachePath, bytes);
        }

        return cachePath;
    }

    private static string GetLinkedFolderPackStagingRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "LinkedFolderPackStaging");
    }

    /// <summary>
    /// Package media references are excluded before any path resolution, and a path that cannot be
    /// resolved counts as not a snapshot.
    /// </summary>
    private static bool IsLinkedFolderPackSnapshot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || InRefPackageMediaSource.IsPackageMediaSource(path))
        {
            return false;
        }

        try
        {
            // The root gets exactly one trailing separator, so a sibling folder whose name merely
            // begins with the staging folder's name does not match.
            var root = Path.GetFullPath(GetLinkedFolderPackStagingRoot())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes top-level files in the staging folder last written before now minus minimumAge;
    /// subfolders are not touched. Failures are swallowed both per file and for the whole pass.
    /// </summary>
    private static void CleanupAbandonedLinkedFolderPackSnapshots(TimeSpan minimumAge)
    {
        try
        {
            var root = GetLinkedFolderPackStagingRoot();
            if (!Directory.Exists(root))
            {
                return;
            }

            var cutoffUtc = DateTime.UtcNow - minimumAge;
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoffUtc)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Snapshots are private temporary files; a later cleanup retries.
                }
            }
        }
        catch
        {
            // Cleanup is opportunistic and must never block creating the service.
        }
    }

    /// <summary>
    /// Writes into LinkedFolderPreviews under the item id (32 hex digits) plus the hash of the
    /// bytes, so each distinct preview of an item gets its own file and writing the same preview
    /// again reuses it. An existing file is rewritten only if its length differs.
    /// </summary>
    private static string MaterializeLinkedFolderPreview(Guid itemId, byte[] previewBytes)
    {
        var previewHash = ComputeHash(previewBytes);
        var previewRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "LinkedFolderPreviews");
        Directory.CreateDirectory(previewRoot);
        var previewPath = Path.Combine(previewRoot, $"{itemId:N}_{previewHash}.png");
        if (!File.Exists(previewPath) || new FileInfo(previewPath).Length != previewBytes.Length)
        {
            File.WriteAllBytes(previewPath, previewBytes);
        }

        return previewPath;
    }

    /// <summary>
    /// Returns an empty string when there is no root, no id or no bytes, or when the write fails
    /// with one of the listed exceptions. The file name combines the first 16 hex digits of the
    /// hash of the preview id with the full hash of the bytes, so changed content under one id gets
    /// a new file name.
    /// </summary>
    private static string MaterializePreparedPreview(
        string? previewMaterializationRoot,
        string previewAssetId,
        byte[] previewBytes)
    {
        if (string.IsNullOrWhiteSpace(previewMaterializationRoot) ||
            string.IsNullOrWhiteSpace(previewAssetId) ||
            previewBytes.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            var root = Path.GetFullPath(previewMaterializationRoot);
            Directory.CreateDirectory(root);
            var identityToken = ComputeHash(System.Text.Encoding.UTF8.GetBytes(previewAssetId));
            var contentToken = ComputeHash(previewBytes);
            var previewPath = Path.Combine(
                root,
                $"ImagePreview_{identityToken[..16]}_{contentToken}.png");
            if (!File.Exists(previewPath) || new FileInfo(previewPath).Length != previewBytes.Length)
            {
                File.WriteAllBytes(previewPath, previewBytes);
            }

            return previewPath;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The in-memory PNG preview remains usable; writing it to a file must not
            // fail package preparation.
            return string.Empty;
        }
    }

    /// <summary>
    /// Deletes oldPath unless it is blank, equals currentPath ignoring case, or lies outside the
    /// LinkedFolderPreviews folder; any failure is ignored.
    /// </summary>
    private static void DeleteSupersededLinkedFolderPreview(string? oldPath, string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(oldPath) ||
            string.Equals(oldPath, currentPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var root = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef",
                "LinkedFolderPreviews")) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(oldPath);
            // Only files inside the preview folder are deleted; a path outside it is left alone.
            if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fullPath);
            }
        }
        catch
        {
            // Unused preview files are content-addressed and recreated when needed.
        }
    }

    /// <summary>
    /// Ignores blank paths and any deletion error, so it can run inside a catch block without
    /// replacing the exception being rethrown.
    /// </summary>
    private static void DeleteFileBestEffort(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
            // Materialized snapshots are temporary files.
        }
    }

    /// <summary>
    /// Maps the extension ignoring case, so Photo.JPEG gives image/jpeg; an unknown or missing
    /// extension gives application/octet-stream. File contents are not inspected.
    /// </summary>
    private static string GuessMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            ".webp" => "image/webp",
            ".tga" or ".targa" => "image/x-tga",
            ".psd" or ".psb" => "application/vnd.adobe.photoshop",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// For example, the prefix raster-layer and a hash give raster-layer- followed by the 64
    /// lowercase hex digits of the SHA-256.
    /// </summary>
    private static string BuildContentAddressedId(string prefix, string contentHash)
    {
        return prefix + "-" + contentHash.ToLowerInvariant();
    }

    /// <summary>
    /// The base name comes from the raster's source name, then the item name, then the literal
    /// fallback, with the extension dropped and invalid characters replaced; a source named
    /// poster.psd gives poster.flattened.png.
    /// </summary>
    private static string BuildRasterCompositeName(ImageItemViewModel item, RasterDocumentViewModel raster)
    {
        var baseName = SanitizeAssetName(
            !string.IsNullOrWhiteSpace(raster.SourceName)
                ? Path.GetFileNameWithoutExtension(raster.SourceName)
                : !string.IsNullOrWhiteSpace(item.Name)
                    ? Path.GetFileNameWithoutExtension(item.Name)
                    : "Raster image",
            "Raster image");
        return baseName + ".flattened.png";
    }

    /// <summary>
    /// Each character invalid in a file name becomes an underscore, so a/b gives a_b; blank input
    /// or a blank result falls back to the given fallback.
    /// </summary>
    private static string SanitizeAssetName(string? value, string fallback)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            trimmed = trimmed.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }

    /// <summary>
    /// Succeeds only when the logical extension of the source path, or the source name's extension
    /// if that is blank, is .psd or .psb, and the bytes can be read from a file or a package media
    /// reference. Read exceptions and empty results report false. The name prefers the source name,
    /// then the file name of a plain path, then a generic name plus the extension.
    /// </summary>
    private static bool TryReadPhotoshopSource(
        RasterDocumentViewModel raster,
        out byte[] bytes,
        out string originalName,
        out string extension)
    {
        bytes = Array.Empty<byte>();
        originalName = string.Empty;
        extension = string.Empty;

        var sourcePath = raster.SourcePath ?? string.Empty;
        extension = InRefPackageMediaSource.GetLogicalExtension(sourcePath).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(raster.SourceName))
        {
            extension = Path.GetExtension(raster.SourceName).ToLowerInvariant();
        }

        if (extension != ".psd" && extension != ".psb")
        {
            return false;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
            {
                bytes = File.ReadAllBytes(sourcePath);
            }
            else if (InRefPackageMediaSource.TryReadBytes(sourcePath, out var sourceBytes, out _) && sourceBytes is not null)
            {
                bytes = sourceBytes;
            }
            else
            {
                return false;
            }
        }
        catch
        {
            bytes = Array.Empty<byte>();
            return false;
        }

        if (bytes.Length == 0)
        {
            return false;
        }

        originalName = !string.IsNullOrWhiteSpace(raster.SourceName)
            ? Path.GetFileName(raster.SourceName)
            : !string.IsNullOrWhiteSpace(sourcePath) && !InRefPackageMediaSource.IsPackageMediaSource(sourcePath)
                ? Path.GetFileName(sourcePath)
                : "Photoshop source" + extension;
        return true;
    }

    /// <summary>
    /// Keeps the first record for each asset id, compared ignoring case; a later record with the
    /// same id is dropped even if its contents differ.
    /// </summary>
    private static void AddDistinct(ICollection<PackedAssetRecord> records, PackedAssetRecord asset)
    {
        if (records.Any(existing => string.Equals(existing.PackedAssetId, asset.PackedAssetId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        records.Add(asset);
    }

    /// <summary>
    /// When the item already lives in a package, the same asset id is looked up there, and if the
    /// stored hash equals the new one the record is pointed at the existing blob and package
    /// source. A failed lookup leaves the record carrying only its new bytes.
    /// </summary>
    private static void AddRasterRecord(ICollection<PackedAssetRecord> records, ImageItemViewModel item, PackedAssetRecord asset)
    {
        if (!string.IsNullOrWhiteSpace(item.PackedPackagePath))
        {
            try
            {
                var sourcePath = InRefPackageMediaSource.Create(
                    item.PackedPackagePath,
                    asset.PackedAssetId,
                    asset.Extension,
                    asset.OriginalName);
                if (InRefPackageMediaSource.TryResolveAsset(sourcePath, out _, out var existing) &&
                    existing is not null &&
                    string.Equals(existing.ContentHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    asset.BlobOffset = existing.BlobOffset;
                    asset.BlobLength = existing.BlobLength;
                    asset.SourcePathHint = sourcePath;
                }
            }
            catch
            {
                // Best effort only — record will be written with the new bytes.
            }
        }

        AddDistinct(records, asset);
    }

    /// <summary>
    /// Uppercase hex SHA-256, 64 characters long; comparisons elsewhere ignore case, and
    /// content-addressed ids lowercase it.
    /// </summary>
    private static string ComputeHash(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Streams the file through an incremental SHA-256 with a pooled buffer of at least 1 MiB, so
    /// large files are hashed without loading them whole; the result matches ComputeHash over the
    /// same bytes. Cancellation is checked before each read, and the buffer goes back to the pool
    /// even when hashing throws.
    /// </summary>
    private static string ComputeFileHash(string sourcePath, CancellationToken cancellationToken)
    {
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            using var input = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = input.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, read);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
