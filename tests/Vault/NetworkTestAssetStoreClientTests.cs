/*
 * Runs NetworkTestAssetStoreClient against a real server that serves the one-brush asset root from
 * ServerTestHost. It lists the catalog, downloads the preview and package, matches the reported
 * SHA-256 against the saved file, and extracts the brush manifest. It also checks that an unknown
 * asset id fails with an HTTP error. A package altered in transit must be refused with
 * InvalidDataException and leave no file in the target directory.
 */
using InRef.Services.AssetLibrary;
using InRef.Tests.Server;
using NorveDor.Collaboration.Server;
using Xunit;

namespace InRef.Tests.Vault;

/// <summary>The app's client of the server's /v1/assets endpoints, against the real server.</summary>
public sealed class NetworkTestAssetStoreClientTests
{
    [Fact]
    public async Task BrowsesDownloadsAndExtractsAVerifiedBrushPackage()
    {
        await using var host = await ServerTestHost.StartAsync(assets: NetworkTestAssetStore.Load(ServerTestHost.CreateAssetRoot()));
        using var client = new NetworkTestAssetStoreClient(host.Url);
        // The asset root holds exactly one asset, so the catalog must contain just that brush.
        var asset = Assert.Single(await client.GetCatalogAsync());
        Assert.Equal(("soft", "brush", 1), (asset.Id, asset.Kind, asset.Revision));
        Assert.True(File.Exists(await client.DownloadPreviewAsync(asset, Path.Combine(host.Root, "previews"))));

        var download = await client.DownloadPackageAsync(asset.Id, Path.Combine(host.Root, "packages"));
        Assert.Equal(ServerTestHost.Sha256(File.ReadAllBytes(download.FilePath)), download.Sha256);
        // The manifest comes from the soft/soft.inrefbrush entry, so its file name is
        // soft.inrefbrush.
        var manifest = NetworkTestAssetStoreClient.ExtractBrushPackage(download.FilePath, Path.Combine(host.Root, "content"));
        Assert.Equal("soft.inrefbrush", Path.GetFileName(manifest));
    }

    [Fact]
    public async Task RefusesUnknownAssetsAndPackagesThatDoNotMatchTheirGrant()
    {
        await using var host = await ServerTestHost.StartAsync(assets: NetworkTestAssetStore.Load(ServerTestHost.CreateAssetRoot()));
        var directory = Path.Combine(host.Root, "refused");
        using (var client = new NetworkTestAssetStoreClient(host.Url))
            await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadPackageAsync("missing", directory));

        // The handler wraps its own HttpClientHandler and is given to the client, so every request
        // passes through it.
        using var tampering = new TamperingHandler();
        using var tampered = new NetworkTestAssetStoreClient(host.Url, tampering);
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.DownloadPackageAsync("soft", directory));
        // The failed verification must not leave a partial or corrupted package behind in the
        // target directory.
        Assert.Empty(Directory.GetFiles(directory));
    }

    /// <summary>Flips one byte of every package the server sends.</summary>
    private sealed class TamperingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only package downloads are altered, so the catalog and previews arrive unchanged.
            if (request.RequestUri?.AbsolutePath.StartsWith("/v1/assets/packages/", StringComparison.Ordinal) != true) return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // XOR with 0xFF flips every bit of the last byte, so the bytes always differ and the
            // hash cannot match.
            bytes[^1] ^= 0xFF;
            response.Content = new ByteArrayContent(bytes);
            return response;
        }
    }
}
