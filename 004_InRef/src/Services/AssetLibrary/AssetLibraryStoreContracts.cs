/*
 * Store-side asset library contracts. They resolve an asset id to a library entry or null, and
 * fetch a preview file path that may be null. They also browse catalog entries one page per query.
 * The disposable Vault client reads snapshots, buys offers and authorizes targets by kind, id and
 * revision.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InRef.Models.AssetLibrary;
using InRef.Models.Auth;
using InRef.Services.Auth;

namespace InRef.Services.AssetLibrary;

public interface IAssetLibraryStoreEntryResolver
{
    LocalAssetLibraryEntry? ResolveLibraryEntry(string assetId);
}

public interface IAssetLibraryRemotePreviewProvider
{
    Task<string?> ResolvePreviewFilePathAsync(
        string assetId,
        CancellationToken cancellationToken = default);
}

public interface IPagedAssetLibraryStoreProvider
{
    Task<AssetLibraryStoreBrowsePage> BrowseLibraryEntriesPageAsync(
        AssetStoreCatalogQuery query,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Client for the account-server Vault.
/// </summary>
public interface IInRefAccountVaultClient : IDisposable
{
    Uri AccountOrigin { get; }
    Task<InRefAccountVaultSnapshot> GetSnapshotAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The idempotency key travels with the offer id, so a retried purchase can send the same key.
    /// </summary>
    Task<InRefAccountVaultPurchase> PurchaseAsync(
        string offerId,
        string idempotencyKey,
        CancellationToken cancellationToken = default);
    Task<InRefAccountVaultAuthorization> AuthorizeAsync(
        string targetKind,
        string targetId,
        int revision,
        bool original,
        CancellationToken cancellationToken = default);
}
