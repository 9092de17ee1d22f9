using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>The kind names the store catalogue writes in an item's "kind".</summary>
internal static class AssetLibraryStoreKinds
{
    public const string Material = "material";
}

/// <summary>
/// How a record of the bundled store catalogue (Assets/Store/browser-catalog.v1.json) becomes a
/// library entry: the store provider's own catalogue mapping, with the bundled material's local
/// maps attached when the record names a bundled material at its shipped revision.
/// </summary>
internal static class LocalAssetLibraryImportRules
{
    public static LocalAssetLibraryEntry AssetFromStoreCatalog(JsonElement item)
    {
        InRefWebAssetStoreProvider.CatalogAssetRecord record = InRefWebAssetStoreProvider.ReadAsset(item)
            ?? throw new InvalidDataException("The store catalogue record has an unsupported kind.");
        LocalAssetMaterial? material = record.Kind == LocalAssetLibraryContentKind.Material
            ? BundledMaterialCatalog.TryLoad(record.Id, record.Revision)
            : null;
        return InRefWebAssetStoreProvider.ToEntry(record, snapshot: null, developerAccessible: false, material);
    }
}
