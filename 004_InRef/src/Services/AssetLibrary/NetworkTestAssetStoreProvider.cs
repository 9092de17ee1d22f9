/*
 * Lists the brushes in a server's catalogue as free Store entries and remembers each listed asset
 * by id. Acquiring one downloads its package, extracts it and imports it into the managed library.
 * Browsing must come first. CanAcquire, AcquireAsync and ResolvePreviewFilePathAsync all look ids
 * up in the dictionary that browsing fills, so until then every id is unknown. Network and data
 * errors come back as failure results or null rather than exceptions.
 */
using System.Collections.Concurrent;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// The Vault's view of a collaboration server's network test asset store: its brushes are listed
/// as free Store entries, and acquiring one downloads the verified package and imports its brush
/// into the managed library.
/// </summary>
public sealed class NetworkTestAssetStoreProvider : IAssetLibraryStoreProvider, IAssetLibraryRemotePreviewProvider
{
    public const string ProviderId = "network-test-assets";
    private readonly NetworkTestAssetStoreClient _client;
    private readonly string _cacheRoot;
    /// <summary>
    /// Filled only by browsing, with ids compared ordinally (case-sensitive). Entries are never
    /// removed, so assets from an earlier catalogue stay acquirable.
    /// </summary>
    private readonly ConcurrentDictionary<string, NetworkTestCatalogAsset> _assets = new(StringComparer.Ordinal);

    public NetworkTestAssetStoreProvider(Uri serverOrigin, string cacheRoot, string? managedLibraryRoot = null, HttpMessageHandler? handler = null)
    {
        _client = new NetworkTestAssetStoreClient(serverOrigin, handler);
        _cacheRoot = Path.GetFullPath(cacheRoot);
        // A null or blank library root falls back to the scanner's default root.
        ManagedLibraryRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(managedLibraryRoot)
            ? LocalAssetLibraryScanner.GetDefaultLibraryRoot()
            : managedLibraryRoot);
    }

    public string ManagedLibraryRoot { get; }

    public async Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<NetworkTestCatalogAsset> catalog = await _client.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
            List<LocalAssetLibraryEntry> entries = [];
            // The kind must equal "brush" exactly. Other kinds are neither listed nor cached.
            foreach (NetworkTestCatalogAsset asset in catalog.Where(asset => asset.Kind == "brush"))
            {
                _assets[asset.Id] = asset;
                entries.Add(new LocalAssetLibraryEntry
                {
                    AssetId = asset.Id,
                    AssetRevision = asset.Revision,
                    Origin = LocalAssetLibraryOrigin.Store,
                    // Free to every client of the server: owned, so the Vault downloads and inserts it.
                    Availability = LocalAssetLibraryAvailability.OwnedNotInstalled,
                    ProviderId = ProviderId,
                    ProviderDisplayName = "Server test assets",
                    Tags = asset.Tags,
                    RemotePreviewUrl = asset.PreviewUrl,
                    Title = asset.Title,
                    Description = asset.Description,
                    Author = asset.Creator,
                    UseMode = LocalAssetLibraryUseMode.Acquire,
                    Kind = LocalAssetLibraryContentKind.Brush
                });
            }
            // For example, one entry gives "1 test asset on host:port.", and 1234 entries give
            // "1,234 test assets …", grouped by the current culture.
            return new NetworkTestAssetBrowseResult(entries, $"{entries.Count:N0} test asset{(entries.Count == 1 ? string.Empty : "s")} on {_client.ServerOrigin.Authority}.");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
            or System.Text.Json.JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // These exceptions become an empty result only while the caller's token is not
            // cancelled; after cancellation they propagate. A TaskCanceledException such as an
            // HTTP timeout is therefore reported as unavailable.
            return new NetworkTestAssetBrowseResult([], "The server's test assets are unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// True only for ids cached by an earlier browse.
    /// </summary>
    public bool CanAcquire(string assetId) => !string.IsNullOrWhiteSpace(assetId) && _assets.ContainsKey(assetId);

    /// <summary>These assets are free, so acquiring never buys anything.</summary>
    public Task<NetworkTestAssetAcquireResult> AcquireAsync(string assetId, bool allowPurchase, CancellationToken cancellationToken = default) =>
        AcquireAsync(assetId, cancellationToken);

    public async Task<NetworkTestAssetAcquireResult> AcquireAsync(string assetId, CancellationToken cancellationToken = default)
    {
        // Ids never browsed fail here without any network call.
        if (!_assets.TryGetValue(assetId, out NetworkTestCatalogAsset? asset))
            return new NetworkTestAssetAcquireResult(false, assetId, string.Empty, "This test asset is not in the loaded catalogue.");
        // A fresh folder for each call keeps concurrent acquisitions from sharing files.
        string staging = Path.Combine(_cacheRoot, "packages", Guid.NewGuid().ToString("N"));
        try
        {
            NetworkTestAssetDownload download = await _client.DownloadPackageAsync(assetId, staging, cancellationToken).ConfigureAwait(false);
            // The package is extracted into a content subfolder, and the returned manifest path is
            // what the import reads.
            string manifest = NetworkTestAssetStoreClient.ExtractBrushPackage(download.FilePath, Path.Combine(staging, "content"));
            LocalAssetLibraryImportResult imported = await LocalAssetLibraryScanner
                .ImportIntoManagedLibraryAsync(manifest, null, cancellationToken).ConfigureAwait(false);
            return imported.Success
                ? new NetworkTestAssetAcquireResult(true, assetId, imported.DestinationPath, $"{asset.Title} is installed in your Vault library.")
                : new NetworkTestAssetAcquireResult(false, assetId, string.Empty, "The test asset could not be imported: " + imported.Error);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Cancellation isn't caught here and propagates, but the finally block still runs.
            return new NetworkTestAssetAcquireResult(false, assetId, string.Empty, "The test asset could not be downloaded: " + exception.Message);
        }
        finally
        {
            // The staging folder is deleted on every outcome. An IOException from the delete is
            // ignored so it cannot replace the result already chosen.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (IOException) { }
        }
    }

    public async Task<string?> ResolvePreviewFilePathAsync(string assetId, CancellationToken cancellationToken = default)
    {
        // Returns null without downloading when the asset is unknown or has no preview URL.
        if (!_assets.TryGetValue(assetId, out NetworkTestCatalogAsset? asset) || string.IsNullOrWhiteSpace(asset.PreviewUrl)) return null;
        try
        {
            // Previews are stored under the cache root's previews folder, separate from the
            // staging folders.
            return await _client.DownloadPreviewAsync(asset, Path.Combine(_cacheRoot, "previews"), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException)
        {
            // Download and file errors yield no preview instead of an exception; cancellation
            // still propagates.
            return null;
        }
    }

    /// <summary>
    /// The provider owns the client, so disposing the provider disposes the client too.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
