/*
 * Rebuilds layered raster documents from saved package records or clipboard payloads, and turns
 * live raster documents back into clipboard payloads. Both restore paths check the same size and
 * layer-count limits first. They decode every layer from PNG bytes and reject the whole document
 * if any single layer fails, so a partial document is never returned. Package restores look up
 * each layer's pixels through the packed-asset dictionary, using TryReadRasterAssetBytes and its
 * chain of fallback sources. ResolveRasterSourcePath picks the path for the original source image.
 * RebindRasterDocumentToSavedPackage later points an existing document's layer asset IDs and
 * source path at a given package's asset set.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using InRef.Models.Assets;
using static InRef.Models.BoardDocument;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns null for any invalid header or unreadable layer; on success every layer keeps its
    /// saved ID, except that an empty ID is replaced.
    /// </summary>
    private RasterDocumentViewModel RestoreRasterDocument(
        RasterDocumentDto? dto,
        string packagePath,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        // Products are computed in long so they cannot overflow int. Each side must be 1 to
        // 100000, the pixel count at most 36,000,000 and the layer count 1 to 4096. For example,
        // 6000×6000 passes, while 6001×6000 (36,006,000 pixels) is rejected.
        if (dto == null
            || dto.PixelWidth <= 0
            || dto.PixelHeight <= 0
            || dto.PixelWidth > 100000
            || dto.PixelHeight > 100000
            || (long)dto.PixelWidth * dto.PixelHeight > 36000000L
            || dto.Layers == null
            || dto.Layers.Count == 0
            || dto.Layers.Count > 4096
            || (long)dto.PixelWidth * dto.PixelHeight * sizeof(uint) > int.MaxValue)
        {
            return null;
        }

        var layers = new List<RasterLayerViewModel>(dto.Layers.Count);
        foreach (var layerDto in dto.Layers)
        {
            // A width or height of 0 or less on the asset record counts as unknown and is not
            // compared. Any other mismatch with the document size drops the layer.
            if (layerDto == null
                || string.IsNullOrWhiteSpace(layerDto.PixelAssetId)
                || !packedAssetsById.TryGetValue(layerDto.PixelAssetId, out var asset)
                || asset == null
                || (asset.Width > 0 && asset.Width != dto.PixelWidth)
                || (asset.Height > 0 && asset.Height != dto.PixelHeight)
                || !TryReadRasterAssetBytes(packagePath, asset, out var pngBytes))
            {
                // A skipped layer is caught by the count check after the loop, so it rejects the
                // whole document.
                continue;
            }

            try
            {
                // An empty saved ID gets a fresh GUID and a null name becomes "Layer"; a decode
                // exception falls into the empty catch and leaves the layer out.
                var layer = RasterDocumentViewModel.DecodeLayerPng(
                    layerDto.Id == Guid.Empty ? Guid.NewGuid() : layerDto.Id,
                    layerDto.Name ?? "Layer",
                    dto.PixelWidth,
                    dto.PixelHeight,
                    pngBytes);
                layer.IsVisible = layerDto.IsVisible;
                layer.IsLocked = layerDto.IsLocked;
                // NaN or infinite opacity becomes 1; finite values are clamped, for example 1.7 to
                // 1 and -0.2 to 0.
                layer.Opacity = double.IsFinite(layerDto.Opacity) ? Math.Clamp(layerDto.Opacity, 0d, 1d) : 1d;
                // Numeric blend values that are not defined RasterBlendMode members fall back to
                // Normal instead of producing an out-of-range enum.
                layer.BlendMode = Enum.IsDefined(typeof(RasterBlendMode), layerDto.BlendMode)
                    ? (RasterBlendMode)layerDto.BlendMode
                    : RasterBlendMode.Normal;
                layer.PixelAssetId = asset.PackedAssetId;
                layers.Add(layer);
            }
            catch
            {
            }
        }
        // Any skipped or failed layer leaves fewer decoded layers than records, and then nothing
        // is restored.
        if (layers.Count != dto.Layers.Count)
            return null;

        // The source asset ID is kept only when the dictionary contains it; otherwise it is empty,
        // and ResolveRasterSourcePath then yields an empty path.
        var sourceAssetId = !string.IsNullOrWhiteSpace(dto.OriginalSourceAssetId)
            && packedAssetsById.ContainsKey(dto.OriginalSourceAssetId)
                ? dto.OriginalSourceAssetId
                : string.Empty;
        var sourcePath = ResolveRasterSourcePath(packagePath, sourceAssetId, packedAssetsById);
        var decoded = new RasterDocumentViewModel(
            dto.PixelWidth,
            dto.PixelHeight,
            layers,
            dto.SourceName,
            sourcePath,
            dto.ImportWarning)
        {
            OriginalSourceAssetId = sourceAssetId
        };
        // An undefined filter preset falls back to Original; addHistory is false so restoring
        // saved adjustments does not add a history entry.
        decoded.SetImageAdjustments(
            Enum.IsDefined(typeof(RasterImageFilterPreset), dto.FilterPreset) ? (RasterImageFilterPreset)dto.FilterPreset : RasterImageFilterPreset.Original,
            dto.HueDegrees,
            dto.Saturation,
            dto.Lightness,
            addHistory: false);
        return decoded;
    }

    /// <summary>
    /// Tries four sources in a fixed order: in-memory encoded bytes, the package blob store, the
    /// file named by SourcePathHint, then the hint as a package media reference. Returns true only
    /// with a non-empty array.
    /// </summary>
    private static bool TryReadRasterAssetBytes(
        string packagePath,
        PackedAssetRecord asset,
        out byte[] bytes)
    {
        // The out value starts empty so every false return hands back an empty array, not null.
        bytes = Array.Empty<byte>();

        if (asset.TransientEncodedBytes is { Length: > 0 } transientBytes)
        {
            bytes = transientBytes;
            return true;
        }

        // A blob-store exception or an empty blob falls through to the hint-based sources.
        if (!string.IsNullOrWhiteSpace(packagePath))
        {
            try
            {
                bytes = InRefBlobStore.ReadBlob(packagePath, asset);
                if (bytes.Length > 0)
                    return true;
            }
            catch
            {
                bytes = Array.Empty<byte>();
            }
        }

        // An existing file at the hint ends the search: if that file is empty the result is false,
        // and the package-reference reader is not tried.
        if (!string.IsNullOrWhiteSpace(asset.SourcePathHint) && File.Exists(asset.SourcePathHint))
        {
            try
            {
                bytes = File.ReadAllBytes(asset.SourcePathHint);
                return bytes.Length > 0;
            }
            catch
            {
                bytes = Array.Empty<byte>();
            }
        }

        if (!string.IsNullOrWhiteSpace(asset.SourcePathHint)
            && InRefPackageMediaSource.TryReadBytes(asset.SourcePathHint, out var referencedBytes, out _))
        {
            bytes = referencedBytes;
            return bytes.Length > 0;
        }

        return false;
    }

    /// <summary>
    /// With a package path, returns a package media reference. Without one, it writes transient
    /// bytes to the cache file, and if that throws (for example on a hash mismatch) it falls back
    /// to SourcePathHint. Otherwise the result is empty.
    /// </summary>
    private string ResolveRasterSourcePath(
        string packagePath,
        string sourceAssetId,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        if (string.IsNullOrWhiteSpace(sourceAssetId)
            || !packedAssetsById.TryGetValue(sourceAssetId, out var asset)
            || asset == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(packagePath))
            return InRefPackageMediaSource.Create(packagePath, asset);

        if (asset.TransientEncodedBytes is { Length: > 0 })
        {
            try
            {
                return MaterializeTransientPackedAsset(asset);
            }
            catch
            {
            }
        }

        return asset.SourcePathHint ?? string.Empty;
    }

    /// <summary>
    /// Updates a live document in place from a saved DTO and its asset table. Layers without a
    /// matching DTO entry, or whose asset ID is not in the table, keep their current PixelAssetId.
    /// </summary>
    private static void RebindRasterDocumentToSavedPackage(
        ImageItemViewModel item,
        RasterDocumentDto dto,
        string packagePath,
        IReadOnlyDictionary<string, PackedAssetRecord> assets)
    {
        var document = item?.RasterDocument;
        if (document == null || dto == null)
            return;

        // Null layer records are dropped, and when several records share an ID only the first is
        // used, so ToDictionary cannot throw on duplicate keys.
        var dtoLayersById = (dto.Layers ?? new List<RasterLayerDto>())
            .Where(layer => layer != null)
            .GroupBy(layer => layer.Id)
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var layer in document.Layers)
        {
            if (dtoLayersById.TryGetValue(layer.Id, out var layerDto)
                && !string.IsNullOrWhiteSpace(layerDto.PixelAssetId)
                && assets.ContainsKey(layerDto.PixelAssetId))
            {
                layer.PixelAssetId = layerDto.PixelAssetId;
            }
        }

        // The source asset ID is copied even if the table lacks it; in that case SourcePath is
        // cleared instead of being pointed at the package.
        var sourceAssetId = dto.OriginalSourceAssetId ?? string.Empty;
        document.OriginalSourceAssetId = sourceAssetId;
        if (!string.IsNullOrWhiteSpace(sourceAssetId)
            && assets.TryGetValue(sourceAssetId, out var sourceAsset))
        {
            document.SourcePath = InRefPackageMediaSource.Create(packagePath, sourceAsset);
        }
        else
        {
            document.SourcePath = string.Empty;
        }
    }

    /// <summary>
    /// Encodes every layer to PNG and stores enums as bytes, writing blank source names and
    /// warnings as null. Layer IDs and asset IDs are not carried, so a restore creates fresh
    /// identities.
    /// </summary>
    private static ClipboardRasterDocument BuildClipboardRasterDocument(RasterDocumentViewModel raster)
    {
        if (raster == null || raster.Layers.Count == 0)
            return null;

        return new ClipboardRasterDocument
        {
            PixelWidth = raster.PixelWidth,
            PixelHeight = raster.PixelHeight,
            SourceName = string.IsNullOrWhiteSpace(raster.SourceName) ? null : raster.SourceName,
            ImportWarning = string.IsNullOrWhiteSpace(raster.ImportWarning) ? null : raster.ImportWarning,
            FilterPreset = (byte)raster.FilterPreset,
            HueDegrees = raster.HueDegrees,
            Saturation = raster.Saturation,
            Lightness = raster.Lightness,
            Layers = raster.Layers.Select(layer => new ClipboardRasterLayer
            {
                Name = layer.Name,
                IsVisible = layer.IsVisible,
                IsLocked = layer.IsLocked,
                Opacity = layer.Opacity,
                BlendMode = (byte)layer.BlendMode,
                PngBytes = RasterDocumentViewModel.EncodeLayerPng(layer)
            }).ToList()
        };
    }

    /// <summary>
    /// Uses the same header limits as RestoreRasterDocument, but reads pixels from the embedded PNG
    /// bytes. Each layer gets a new GUID, and the result has no source path or asset IDs.
    /// </summary>
    private static RasterDocumentViewModel RestoreClipboardRasterDocument(ClipboardRasterDocument dto)
    {
        if (dto == null
            || dto.PixelWidth <= 0
            || dto.PixelHeight <= 0
            || dto.PixelWidth > 100000
            || dto.PixelHeight > 100000
            || (long)dto.PixelWidth * dto.PixelHeight > 36000000L
            || dto.Layers == null
            || dto.Layers.Count == 0
            || dto.Layers.Count > 4096
            || (long)dto.PixelWidth * dto.PixelHeight * sizeof(uint) > int.MaxValue)
        {
            return null;
        }

        var layers = new List<RasterLayerViewModel>(dto.Layers.Count);
        foreach (var layerDto in dto.Layers)
        {
            // Missing or empty PNG data skips the layer, which makes the count check below return
            // null.
            var bytes = layerDto?.PngBytes;
            if (bytes == null || bytes.Length <= 0)
                continue;

            try
            {
                var layer = RasterDocumentViewModel.DecodeLayerPng(
                    Guid.NewGuid(),
                    layerDto.Name ?? "Layer",
                    dto.PixelWidth,
                    dto.PixelHeight,
                    bytes);
                layer.IsVisible = layerDto.IsVisible;
                layer.IsLocked = layerDto.IsLocked;
                layer.Opacity = double.IsFinite(layerDto.Opacity) ? Math.Clamp(layerDto.Opacity, 0d, 1d) : 1d;
                layer.BlendMode = Enum.IsDefined(typeof(RasterBlendMode), layerDto.BlendMode)
                    ? (RasterBlendMode)layerDto.BlendMode
                    : RasterBlendMode.Normal;
                layers.Add(layer);
            }
            catch
            {
            }
        }
        // Any skipped or undecodable layer means the clipboard document is rejected as a whole.
        if (layers.Count != dto.Layers.Count)
            return null;

        var document = new RasterDocumentViewModel(
            dto.PixelWidth,
            dto.PixelHeight,
            layers,
            dto.SourceName,
            null,
            dto.ImportWarning);
        document.SetImageAdjustments(
            Enum.IsDefined(typeof(RasterImageFilterPreset), dto.FilterPreset) ? (RasterImageFilterPreset)dto.FilterPreset : RasterImageFilterPreset.Original,
            dto.HueDegrees,
            dto.Saturation,
            dto.Lightness,
            addHistory: false);
        return document;
    }
}
