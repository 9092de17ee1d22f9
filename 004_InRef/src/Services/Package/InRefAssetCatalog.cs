using InRef.Models.Assets;

namespace InRef.Services.Package;

/// <summary>
/// The catalog section of a package: one entry per blob. InRefPackageWriter.BuildCatalog fills it
/// and InRefPackageReader.ReadCatalog returns it.
/// </summary>
internal sealed class InRefAssetCatalog
{
    public List<InRefAssetCatalogEntry> Assets { get; set; } = [];
}

/// <summary>A catalog entry holds the record fields that find and describe a blob.</summary>
internal sealed class InRefAssetCatalogEntry : PackedAssetRecord
{
}
