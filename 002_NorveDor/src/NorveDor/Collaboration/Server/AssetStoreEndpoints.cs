/*
 * Serves an HTTP asset-store surface. A root status document is always served; the catalog,
 * preview, download-grant and package routes exist only when the options carry an asset store.
 * Catalog entries point clients to preview and grant URLs. A grant confirms that the package opens
 * and returns its package URL, SHA-256 and size. Preview and package requests stream content from
 * the asset's OpenValidated methods, with year-long immutable caching keyed by the hash. Exception
 * types listed by IsContentFailure are logged and turned into 503.
 */
namespace NorveDor.Collaboration.Server;

internal static class AssetStoreEndpoints
{
    internal const string CatalogPath = "/v1/assets/catalog";
    internal const string PreviewPathTemplate = "/v1/assets/previews/{assetId}";
    internal const string DownloadGrantPathTemplate = "/v1/assets/{assetId}/download-grant";
    internal const string PackagePathTemplate = "/v1/assets/packages/{assetId}";

    public static void Map(WebApplication app, CollaborationServerOptions options)
    {
        // The root route is mapped before the early return, so status is reported even without a
        // store. In that case readiness reads "disabled" and assetCount is 0.
        app.MapGet("/", () => Results.Json(new
        {
            service = "inref-server",
            status = "ok",
            health = "/health",
            assetCatalog = CatalogPath,
            assetStore = new
            {
                enabled = options.AssetStore is not null,
                assetCount = options.AssetStore?.Assets.Count ?? 0,
                readiness = options.AssetStore is null ? "disabled" : "network-test",
            },
        }));

        // Without a store the asset routes are never mapped, so requests to them find no route at
        // all.
        if (options.AssetStore is null)
            return;

        app.MapGet(CatalogPath, () => GetCatalog(options.AssetStore));
        app.MapGet(PreviewPathTemplate, GetPreview);
        app.MapPost(DownloadGrantPathTemplate, CreateDownloadGrant);
        // HEAD and GET share one handler, so HEAD returns the same headers as a full download.
        app.MapMethods(PackagePathTemplate, [HttpMethods.Head, HttpMethods.Get], GetPackage);
    }

    /// <summary>
    /// Each asset's URLs come from the Build helpers, which escape the id. For example, id "a b"
    /// yields "/v1/assets/previews/a%20b".
    /// </summary>
    private static IResult GetCatalog(NetworkTestAssetStore store) => Results.Json(new
    {
        catalogVersion = 1,
        catalog = "network-test",
        isPubliclyConfigured = false,
        assetCount = store.Assets.Count,
        assets = store.Assets.Select(asset => new
        {
            asset.Id,
            asset.Title,
            asset.Description,
            asset.Creator,
            asset.Kind,
            asset.Tags,
            asset.Revision,
            previewUrl = BuildPreviewUrl(asset.Id),
            downloadGrantUrl = BuildDownloadGrantUrl(asset.Id),
        }),
    });

    private static IResult GetPreview(
        HttpContext context,
        string assetId,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        // The handler checks the store again and answers 404 for an unknown id before any content
        // is opened.
        if (options.AssetStore is null || !options.AssetStore.TryGet(assetId, out var asset))
            return Results.NotFound();

        try
        {
            var stream = asset.OpenValidatedPreview();
            // Headers are set only after the open succeeds, so a failed open returns 503 without
            // caching headers.
            SetImmutableHeaders(context, asset.PreviewSha256);
            // Range processing lets clients fetch byte ranges of the preview.
            return Results.Stream(stream, asset.PreviewContentType, enableRangeProcessing: true);
        }
        catch (Exception exception) when (IsContentFailure(exception))
        {
            loggerFactory.CreateLogger("NetworkTestAssetStore")
                .LogWarning(exception, "Asset {AssetId} preview failed immutable-content validation.", asset.Id);
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static IResult CreateDownloadGrant(
        string assetId,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        if (options.AssetStore is null || !options.AssetStore.TryGet(assetId, out var asset))
            return Results.NotFound();

        try
        {
            // The package is opened and disposed at once, so a grant is issued only when the
            // content currently opens without a listed exception.
            using var _ = asset.OpenValidatedPackage();
            return Results.Json(new
            {
                assetId = asset.Id,
                downloadUrl = BuildPackageUrl(asset.Id),
                sha256 = asset.PackageSha256,
                sizeBytes = asset.PackageSizeBytes,
                revision = asset.Revision,
                fileName = asset.FileName,
            });
        }
        catch (Exception exception) when (IsContentFailure(exception))
        {
            loggerFactory.CreateLogger("NetworkTestAssetStore")
                .LogWarning(exception, "Asset {AssetId} package failed immutable-content validation.", asset.Id);
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static IResult GetPackage(
        HttpContext context,
        string assetId,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        if (options.AssetStore is null || !options.AssetStore.TryGet(assetId, out var asset))
            return Results.NotFound();

        try
        {
            var stream = asset.OpenValidatedPackage();
            SetImmutableHeaders(context, asset.PackageSha256);
            // fileDownloadName makes the response a named attachment; range support allows
            // resumable downloads.
            return Results.Stream(
                stream,
                contentType: "application/zip",
                fileDownloadName: asset.FileName,
                enableRangeProcessing: true);
        }
        catch (Exception exception) when (IsContentFailure(exception))
        {
            loggerFactory.CreateLogger("NetworkTestAssetStore")
                .LogWarning(exception, "Asset {AssetId} package failed immutable-content validation.", asset.Id);
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static void SetImmutableHeaders(HttpContext context, string sha256)
    {
        context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
        // The ETag is the hash in quotes, so "ab12" is sent as "\"ab12\"".
        context.Response.Headers.ETag = $"\"{sha256}\"";
    }

    /// <summary>
    /// Only these exception types become a logged 503; any other exception propagates out of the
    /// handler.
    /// </summary>
    private static bool IsContentFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or InvalidDataException or
            NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// These prefixes must stay in step with the path templates, or catalog and grant links will
    /// point to unmapped routes.
    /// </summary>
    private static string BuildPreviewUrl(string assetId) =>
        "/v1/assets/previews/" + Uri.EscapeDataString(assetId);

    private static string BuildDownloadGrantUrl(string assetId) =>
        "/v1/assets/" + Uri.EscapeDataString(assetId) + "/download-grant";

    private static string BuildPackageUrl(string assetId) =>
        "/v1/assets/packages/" + Uri.EscapeDataString(assetId);
}
