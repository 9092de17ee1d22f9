/*
 * Contracts for the asset store and two board bridges. IAssetStoreProvider browses the catalog,
 * starts checkout, lists owned entitlement ids and creates download grants. One bridge links,
 * refreshes and packs folders; the other inserts asset library entries. Every async member takes
 * an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InRef.Models.Licensing;

namespace InRef.Models.AssetLibrary;

public interface IAssetStoreProvider
{
    Task<AssetStoreCatalogPage> BrowseAsync(
        AssetStoreCatalogQuery query,
        CancellationToken cancellationToken = default);

    Task<AssetStoreCheckoutStart> StartCheckoutAsync(
        string targetKind,
        string targetId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Entitlement ids come back as a read-only set, so an id appears at most once and ownership is
    /// a Contains test.
    /// </summary>
    Task<IReadOnlySet<string>> GetEntitlementIdsAsync(
        CancellationToken cancellationToken = default);

    Task<AssetStoreDownloadGrant> CreateDownloadGrantAsync(
        string targetKind,
        string targetId,
        bool inRefPackFormat,
        CancellationToken cancellationToken = default);
}

public interface ILinkedFolderBoardBridge
{
    bool CanLinkFolders { get; }
    bool HasLinkedFolders { get; }
    Task<LinkedFolderOperationResult> LinkFoldersAsync(
        LinkedFolderRequest request,
        CancellationToken cancellationToken = default);
    Task<LinkedFolderOperationResult> RefreshLinkedFoldersAsync(
        CancellationToken cancellationToken = default);
    Task<LinkedFolderOperationResult> PackLinkedFoldersAsync(
        CancellationToken cancellationToken = default);
}

public enum LinkedFolderFailureKind
{
    /// <summary>
    /// None is the zero value, so a default LinkedFolderFailureKind means no failure.
    /// </summary>
    None,
    InvalidRequest,
    MissingFolder,
    BoardItemLimit,
    BoardBusy,
    MissingSource,
    OperationFailed
}

public interface ILocalAssetLibraryBoardBridge
{
    bool CanHandle(LocalAssetLibraryInsertRequest request);
    Task<LocalAssetLibraryInsertResult> InsertAsync(
        LocalAssetLibraryInsertRequest request,
        CancellationToken cancellationToken = default);
}
