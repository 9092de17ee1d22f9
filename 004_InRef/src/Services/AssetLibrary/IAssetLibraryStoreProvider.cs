/*
 * Declares a disposable store source that browses library entries, checks and performs acquisition
 * by asset id, and exposes a managed root folder. It also declares a record that holds one browse
 * page.
 */
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

public interface IAssetLibraryStoreProvider : IDisposable
{
    string ManagedLibraryRoot { get; }
    Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(CancellationToken cancellationToken = default);
    bool CanAcquire(string assetId);
    Task<NetworkTestAssetAcquireResult> AcquireAsync(string assetId, CancellationToken cancellationToken = default);
    /// <summary>
    /// By default, when a purchase is allowed this defers to the two-argument overload. Otherwise
    /// it returns a failed result with a no-purchase message and does not call the store.
    /// </summary>
    Task<NetworkTestAssetAcquireResult> AcquireAsync(string assetId, bool allowPurchase, CancellationToken cancellationToken = default)
        => allowPurchase
            ? AcquireAsync(assetId, cancellationToken)
            : Task.FromResult(new NetworkTestAssetAcquireResult(false, assetId, string.Empty, "This provider cannot download without a purchase. No purchase was made."));
}

public sealed record AssetLibraryStoreBrowsePage(IReadOnlyList<LocalAssetLibraryEntry> Entries, string NextCursor, int Total, string Message);
