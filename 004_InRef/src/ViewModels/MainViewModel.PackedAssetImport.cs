/*
 * Checks and registers the packed assets a board carries during import, and gathers the asset
 * paths that board content still references. Each import method gets bytes for one asset, either
 * cached in memory or read from a list of source candidates. It then passes them to
 * RegisterPackedAssetByteHash, which verifies the hash and adds one record per id to the shared
 * assetsById dictionary. Only ids in importedAssetIds are processed; others are skipped without
 * error. The Add*Assets helpers fill a retained set from a candidate set, and the Enumerate*
 * methods yield, in order, the places an item's main, preview or poster bytes may be read from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.Shell;
using InRef.Tools;
using Microsoft.Win32;
using SkiaSharp;
using Point = System.Windows.Point;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
	/// <summary>
	/// Adds a path to retainedPaths only when it is already a candidate; null and unknown paths are
	/// ignored, and repeats are harmless because both are sets.
	/// </summary>
	private static void AddAsset(HashSet<string> candidatePaths, HashSet<string> retainedPaths, string? path)
    {
        if (path is not null && candidatePaths.Contains(path))
        {
            retainedPaths.Add(path);
        }
    }

	/// <summary>
	/// A null document adds nothing; otherwise each item's media, video, poster, model preview and
	/// font paths are checked, plus the source and materialized hints of every packed asset.
	/// </summary>
	private static void AddDocumentAssets(BoardDocument? document, HashSet<string> candidatePaths, HashSet<string> retainedPaths)
    {
        if (document is null)
        {
            return;
        }

        foreach (var item in document.Items)
        {
            AddAsset(candidatePaths, retainedPaths, item.Path);
            AddAsset(candidatePaths, retainedPaths, item.VideoUrl);
            AddAsset(candidatePaths, retainedPaths, item.VideoPosterPath);
            AddAsset(candidatePaths, retainedPaths, item.ModelPreviewPath);
            AddAsset(candidatePaths, retainedPaths, item.TextFontSourcePath);
        }

        foreach (var packedAsset in document.PackedAssets)
        {
            AddAsset(candidatePaths, retainedPaths, packedAsset.SourcePathHint);
            AddAsset(candidatePaths, retainedPaths, packedAsset.MaterializedPathHint);
        }
    }

	/// <summary>
	/// Clipboard items are checked for media, video, poster and model preview paths only, with no
	/// font path or packed asset hints.
	/// </summary>
	private static void AddClipboardAssets(IEnumerable<ClipboardItem>? items, HashSet<string> candidatePaths, HashSet<string> retainedPaths)
    {
        if (items is null)
        {
            return;
        }

        foreach (var item in items)
        {
            AddAsset(candidatePaths, retainedPaths, item.Path);
            AddAsset(candidatePaths, retainedPaths, item.VideoUrl);
            AddAsset(candidatePaths, retainedPaths, item.VideoPosterPath);
            AddAsset(candidatePaths, retainedPaths, item.ModelPreviewPath);
        }
    }

	/// <summary>
	/// Ids missing from the import are skipped. Nonempty cached bytes are used first, then
	/// TryReadBytes over the sources; when neither yields bytes the whole import fails with
	/// InvalidDataException.
	/// </summary>
	private void ImportPackedAsset(ImageItemViewModel item, string? assetId, PackedAssetKind kind, string? expectedHash, IEnumerable<string?> sources, byte[]? cachedBytes, HashSet<string> importedAssetIds, Dictionary<string, PackedAssetRecord> assetsById)
    {
        if (string.IsNullOrWhiteSpace(assetId) || !importedAssetIds.Contains(assetId))
        {
            return;
        }

        byte[]? bytes = cachedBytes is { Length: > 0 } ? cachedBytes
            : TryReadBytes(sources, out var diskBytes) ? diskBytes : null;
        if (bytes is null)
        {
            throw new InvalidDataException($"Packed asset '{assetId}' has no readable destination bytes.");
        }

        RegisterPackedAssetByteHash(assetId, kind, bytes, expectedHash, assetsById);
    }

	/// <summary>
	/// Imports a text item's font. A null record from the font service, a blank id or an id not in
	/// the import means nothing to do. Otherwise bytes come from the record's transient bytes or,
	/// failing that, from its source hint, the item's font path and the in-package path, and are
	/// checked against ContentHash.
	/// </summary>
	private void ImportPackedFontAsset(ImageItemViewModel item, HashSet<string> importedAssetIds, Dictionary<string, PackedAssetRecord> assetsById)
    {
        var assetRecord = _packedFontImportService.BuildAssetRecord(item, Board.FilePath, out var fontAssessment);
        if (assetRecord is null || string.IsNullOrWhiteSpace(assetRecord.PackedAssetId) || !importedAssetIds.Contains(assetRecord.PackedAssetId))
        {
            return;
        }

        // Addresses the asset inside the package file; a board with no FilePath passes an empty
        // package path.
        var packageSourcePath = InRefPackageMediaSource.Create(
            Board.FilePath ?? string.Empty,
            assetRecord.PackedAssetId,
            assetRecord.Extension,
            assetRecord.OriginalName);

        var bytes = assetRecord.TransientEncodedBytes is { Length: > 0 } cachedBytes
            ? cachedBytes
            : (TryReadBytes(new[] { assetRecord.SourcePathHint, item.TextFontSourcePath, packageSourcePath }, out var diskBytes) ? diskBytes : null);
        if (bytes is null)
        {
            throw new InvalidDataException($"Packed font '{assetRecord.PackedAssetId}' has no readable destination bytes.");
        }

        RegisterPackedAssetByteHash(assetRecord.PackedAssetId, PackedAssetKind.Font, bytes, assetRecord.ContentHash, assetsById);
    }

	/// <summary>
	/// Imports the board watermark named in the security settings. Once its id is known to be in
	/// the import, a null record from the image service throws, just as missing bytes do.
	/// </summary>
	private void ImportPackedWatermarkAsset(HashSet<string> importedAssetIds, Dictionary<string, PackedAssetRecord> assetsById)
    {
        var security = Board.Security;
        if (string.IsNullOrWhiteSpace(security.WatermarkPackedAssetId)
            || !importedAssetIds.Contains(security.WatermarkPackedAssetId!))
        {
            return;
        }

        var assetRecord = _packedImageImportService.BuildStandaloneImageAssetRecord(
            security.WatermarkRuntimeSourcePath,
            security.WatermarkPackedAssetId,
            security.WatermarkOriginalFileName)
            ?? throw new InvalidDataException($"Watermark asset '{security.WatermarkPackedAssetId}' has no readable destination bytes.");
        var bytes = assetRecord.TransientEncodedBytes is { Length: > 0 } cachedBytes
            ? cachedBytes
            : (TryReadBytes(new[] { assetRecord.SourcePathHint, security.WatermarkRuntimeSourcePath }, out var diskBytes) ? diskBytes : null);
        if (bytes is null)
        {
            throw new InvalidDataException($"Watermark asset '{assetRecord.PackedAssetId}' has no readable destination bytes.");
        }

        RegisterPackedAssetByteHash(assetRecord.PackedAssetId, assetRecord.Kind, bytes, assetRecord.ContentHash, assetsById);
    }

	/// <summary>
	/// Raster asset ids are derived from content hashes, so the PNGs are encoded here. Only
	/// encodings whose ids were imported get registered: the composite, a preview at
	/// PreviewDecodeWidth, each layer and, for PSD or PSB sources, the original file.
	/// </summary>
	private void ImportPackedRasterAsset(ImageItemViewModel item, RasterDocumentViewModel raster, HashSet<string> importedAssetIds, Dictionary<string, PackedAssetRecord> assetsById)
    {
        var compositeBytes = raster.EncodeCompositePng();
        TryRegisterPackedRasterBytes("raster-composite", PackedAssetKind.Image, compositeBytes, importedAssetIds, assetsById);

        var decodeWidth = Board.Settings.PreviewDecodeWidth;
        // A width of zero or less produces no preview, so no raster-preview id can match.
        if (decodeWidth > 0)
        {
            var previewBytes = raster.EncodeCompositePng(decodeWidth);
            TryRegisterPackedRasterBytes("raster-preview", PackedAssetKind.Preview, previewBytes, importedAssetIds, assetsById);
        }

        foreach (var layer in raster.Layers)
        {
            var layerBytes = RasterDocumentViewModel.EncodeLayerPng(layer);
            TryRegisterPackedRasterBytes("raster-layer", PackedAssetKind.Image, layerBytes, importedAssetIds, assetsById);
        }

        // Uses the source path's logical extension, falling back to SourceName's when blank;
        // lowercasing lets .PSD match too.
        var sourceExtension = InRefPackageMediaSource.GetLogicalExtension(raster.SourcePath).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(sourceExtension))
        {
            sourceExtension = Path.GetExtension(raster.SourceName).ToLowerInvariant();
        }
        if ((sourceExtension == ".psd" || sourceExtension == ".psb") && TryReadBytes(new[] { raster.SourcePath }, out var sourceBytes))
        {
            TryRegisterPackedRasterBytes("raster-source", PackedAssetKind.Image, sourceBytes, importedAssetIds, assetsById);
        }
    }

	/// <summary>
	/// The id is the prefix plus the lowercase content hash, for example raster-layer- followed by
	/// the hash, so identical bytes always give the same id. Empty encodings and ids outside the
	/// import are skipped, and because the expected hash is the one just computed, that comparison
	/// always passes.
	/// </summary>
	private void TryRegisterPackedRasterBytes(string prefix, PackedAssetKind kind, byte[] bytes, HashSet<string> importedAssetIds, Dictionary<string, PackedAssetRecord> assetsById)
    {
        if (bytes.Length == 0)
        {
            return;
        }

        var contentHash = ComputePackedAssetHash(bytes);
        var assetId = $"{prefix}-{contentHash.ToLowerInvariant()}";
        if (!importedAssetIds.Contains(assetId))
        {
            return;
        }

        RegisterPackedAssetByteHash(assetId, kind, bytes, contentHash, assetsById);
    }

	/// <summary>
	/// Empty bytes throw. A nonblank expected hash must equal the computed one ignoring case; a
	/// blank one skips the check. The stored record always holds the computed hash. The first
	/// record for an id is kept, and a later one is accepted only when PackedAssetIdentityMatches
	/// holds, otherwise one id would name two contents and the import fails.
	/// </summary>
	private void RegisterPackedAssetByteHash(string assetId, PackedAssetKind kind, byte[] bytes, string? expectedHash, Dictionary<string, PackedAssetRecord> assetsById)
    {
        if (bytes.Length == 0)
        {
            throw new InvalidDataException($"Packed asset '{assetId}' is empty.");
        }

        var actualHash = ComputePackedAssetHash(bytes);
        if (!string.IsNullOrWhiteSpace(expectedHash) && !string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Packed asset '{assetId}' has stale or corrupt destination hash metadata.");
        }

        var record = new PackedAssetRecord
        {
            PackedAssetId = assetId,
            ContentHash = actualHash,
            Kind = kind
        };

        if (!assetsById.TryGetValue(assetId, out var existing))
        {
            assetsById[assetId] = record;
            return;
        }

        if (!PackedAssetIdentityMatches(existing, record))
        {
            throw new InvalidDataException($"The current board uses packed asset id '{assetId}' for different content.");
        }
    }

	/// <summary>
	/// Yields, in order: the kind-specific path (preferred image source or materialized video,
	/// model or audio file, null for other kinds), the packed source hint, VideoUrl for videos or
	/// Path otherwise, and last the asset's address inside the package. Entries may be null.
	/// </summary>
	internal static IEnumerable<string?> EnumerateImagePackageSourceCandidates(ImageItemViewModel item)
    {
        yield return item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Image => item.GetPreferredImageSource(),
            ImageItemViewModel.BoardObjectKind.Video => item.PackedVideoMaterializedPath,
            ImageItemViewModel.BoardObjectKind.Model => item.PackedModelMaterializedPath,
            ImageItemViewModel.BoardObjectKind.Audio => item.PackedAudioMaterializedPath,
            _ => null
        };
        yield return item.PackedSourcePathHint;
        yield return item.Kind == ImageItemViewModel.BoardObjectKind.Video ? item.VideoUrl : item.Path;
        yield return InRefPackageMediaSource.Create(item.PackedPackagePath, item.PackedAssetId, item.PackedExtension, item.PackedOriginalName);
    }

	/// <summary>
	/// Yields the materialized preview, then ModelPreviewPath for models or the preferred preview
	/// source otherwise, then the preview asset inside the package addressed as .png.
	/// </summary>
	internal static IEnumerable<string?> EnumerateImagePreviewPackageSourceCandidates(ImageItemViewModel item)
    {
        yield return item.PackedPreviewMaterializedPath;
        yield return item.Kind == ImageItemViewModel.BoardObjectKind.Model
            ? item.ModelPreviewPath
            : item.GetPreferredPreviewSource();
        yield return InRefPackageMediaSource.Create(item.PackedPackagePath, item.PackedPreviewAssetId, ".png", item.PackedOriginalName);
    }

	/// <summary>
	/// Yields the materialized poster, then VideoPosterPath, then the poster asset inside the
	/// package addressed as .png.
	/// </summary>
	internal static IEnumerable<string?> EnumerateImagePosterPackageSourceCandidates(ImageItemViewModel item)
    {
        yield return item.PackedPosterMaterializedPath;
        yield return item.VideoPosterPath;
        yield return InRefPackageMediaSource.Create(item.PackedPackagePath, item.PackedPosterAssetId, ".png", item.PackedOriginalName);
    }

	/// <summary>
	/// The entry is not consulted; an icon can be created when one board item can be started or the
	/// selected item is already an icon.
	/// </summary>
	private bool CanCreateIcon(InRef.Services.EmojiCatalog.IconEntry? entry)
    {
        _ = entry;
        return CanStartBoardItemCreation(1) || (Board.SelectedItem?.Kind == ImageItemViewModel.BoardObjectKind.Icon);
    }

}
