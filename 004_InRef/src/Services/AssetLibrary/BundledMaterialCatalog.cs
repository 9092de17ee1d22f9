/*
 * Maps a fixed set of bundled material IDs to a folder, a latest revision and a preview image, and
 * turns them into files under the application's base directory. Every lookup matches the ID
 * ordinally, so case matters, against the same array, which never changes after type
 * initialization. Only the latest revision of an ID is accepted. TryLoad reads the material
 * through LocalAssetMaterialFile.Load and returns null when the file is absent or a listed read or
 * parse error occurs, while TryGetBoardAssetPreviewPath returns a full path or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Immutable metadata for the starter materials bundled with the
/// application. This is intentionally catalog-backed instead of a generic path
/// importer: callers reference stable IDs, not local users' filesystem paths.
/// </summary>
internal static class BundledMaterialCatalog
{
    private sealed record Definition(
        string AssetId,
        string Folder,
        int LatestRevision,
        string PreviewFileName);

    /// <summary>
    /// Array order sets the order of AssetIds; because Array.Find returns the first match, a
    /// duplicate ID would be hidden behind the earlier entry.
    /// </summary>
    private static readonly Definition[] Definitions =
    {
        new("asset-fantasy-oak-planks", "Wood_Oak_Planks", 4, "fantasy-oak-planks.png"),
        new("asset-fantasy-castle-masonry", "Stone_Castle_Masonry", 3, "fantasy-castle-masonry.png"),
        new("asset-fantasy-cliff-rock", "Stone_Cliff_Rock", 2, "fantasy-cliff-rock.png"),
        new("asset-fantasy-roof-slates", "Stone_Roof_Slates", 2, "fantasy-roof-slates.png"),
        new("asset-fantasy-hammered-iron", "Metal_Hammered_Iron", 2, "fantasy-hammered-iron.png"),
        new("asset-fantasy-meadow-grass", "Ground_Meadow_Grass", 2, "fantasy-meadow-grass.png"),
        new("asset-fantasy-packed-dirt", "Ground_Packed_Dirt", 2, "fantasy-packed-dirt.png"),
        new("asset-fantasy-golden-straw", "Thatch_Golden_Straw", 2, "fantasy-golden-straw.png"),
        new("asset-fantasy-shallow-water", "Water_Shallow_Ripples", 2, "fantasy-shallow-water.png"),
    };

    /// <summary>
    /// Built once from Definitions and wrapped read-only, so callers cannot change the list.
    /// </summary>
    internal static IReadOnlyList<string> AssetIds { get; } =
        Array.AsReadOnly(Array.ConvertAll(Definitions, definition => definition.AssetId));

    internal static bool IsKnownAssetRevision(string assetId, int revision)
    {
        // Blank IDs and revisions below 1 fail at once; for example, oak planks with revision 3
        // also returns false, since only 4 counts.
        if (string.IsNullOrWhiteSpace(assetId) || revision < 1) return false;
        Definition? definition = Array.Find(Definitions, candidate =>
            string.Equals(candidate.AssetId, assetId, StringComparison.Ordinal));
        return definition is not null && revision == definition.LatestRevision;
    }

    internal static bool TryGetLatestRevision(string assetId, out int revision)
    {
        Definition? definition = Array.Find(Definitions, candidate =>
            string.Equals(candidate.AssetId, assetId, StringComparison.Ordinal));
        // An unknown ID gives revision 0 together with false.
        revision = definition?.LatestRevision ?? 0;
        return definition is not null;
    }

    internal static LocalAssetMaterial? TryLoad(string assetId, int? revision = null)
    {
        Definition? definition = Array.Find(Definitions, candidate =>
            string.Equals(candidate.AssetId, assetId, StringComparison.Ordinal));
        // A null revision means "latest"; && binds before ||, so castle masonry with revision 2
        // returns null, while revision 3 or null loads.
        if (definition is null || revision is not null && revision != definition.LatestRevision)
            return null;

        // The material file is named after its folder, for example
        // Wood_Oak_Planks/Wood_Oak_Planks.inrefmaterial.
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Materials",
            "Hand_Painted_Fantasy_Starter", definition.Folder,
            definition.Folder + ".inrefmaterial");
        try
        {
            // Only the exception types in the filter below become null; any other exception
            // reaches the caller.
            return File.Exists(path)
                ? LocalAssetMaterialFile.Load(path)
                : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or System.Text.Json.JsonException or UnauthorizedAccessException
            or ArgumentException)
        {
            return null;
        }
    }

    internal static string TryGetBoardAssetPreviewPath(string assetId)
    {
        Definition? definition = Array.Find(Definitions, candidate =>
            string.Equals(candidate.AssetId, assetId, StringComparison.Ordinal));
        if (definition is null) return string.Empty;
        try
        {
            // An empty string, never null, tells callers there is no preview for an unknown ID, a
            // missing file or a path error.
            string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "Assets", "Store", "Catalog", "materials", definition.PreviewFileName));
            return File.Exists(path) ? path : string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or NotSupportedException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
