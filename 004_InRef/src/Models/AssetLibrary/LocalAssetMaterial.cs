/*
 * Holds init-only metadata for a local material asset, along with its map settings, and derives
 * whether it was upscaled and which image formats its texture maps use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InRef.Models.AssetLibrary;

public sealed class LocalAssetMaterial
{
    public string Title { get; init; } = "Material";
    public string PackName { get; init; } = string.Empty;
    public int Resolution { get; init; }
    public int SourceResolution { get; init; }
    public string Status { get; init; } = "draft";
    public string NormalConvention { get; init; } = "opengl";
    public bool IsSeamless { get; init; }
    public long TotalSizeBytes { get; init; }
    public ModelMaterialSettings Settings { get; init; } = new();
    public string SourceManifestPath { get; init; } = string.Empty;
    public IReadOnlyList<string> CompanionPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LocalAssetMaterialMapAsset> ValidatedMapAssets { get; init; } = Array.Empty<LocalAssetMaterialMapAsset>();

    /// <summary>
    /// True only when a positive source resolution is known and the current one exceeds it, so 4096
    /// over 2048 gives true, while a SourceResolution of 0 gives false.
    /// </summary>
    public bool IsUpscaled => SourceResolution > 0 && Resolution > SourceResolution;

    public string MapFormat
    {
        get
        {
            // Blank paths and extensionless files are dropped, .tga and .targa both become TGA,
            // and other extensions lose the dot and are uppercased, then deduplicated and sorted.
            // For example, a.PNG, b.png and c.tga yield "PNG, TGA", and no usable maps yield an
            // empty string.
            return string.Join(", ", new[]
                {
                    Settings.BaseColorPath,
                    Settings.RoughnessPath,
                    Settings.AmbientOcclusionPath,
                    Settings.NormalPath,
                    Settings.HeightPath,
                    Settings.MetallicPath,
                    Settings.OpacityPath,
                    Settings.EmissivePath
                }
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetExtension(path).ToLowerInvariant())
                .Where(extension => !string.IsNullOrWhiteSpace(extension))
                .Select(extension => extension is ".tga" or ".targa" ? "TGA" : extension.TrimStart('.').ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(format => format, StringComparer.OrdinalIgnoreCase));
        }
    }
}
