/*
 * Maps two update routes, and only when a desktop release is configured: a manifest describing the
 * latest package, and a route serving the package file. The manifest answers only the exact query
 * channel=stable&platform=win-x64. Its package URL is built from the public endpoint when one is
 * set, otherwise from the request's scheme, host and base path.
 */
using Microsoft.AspNetCore.Http.Extensions;

namespace NorveDor.Collaboration.Server;

internal static class DesktopReleaseEndpoints
{
    internal const string ManifestPath = "/v1/desktop/releases/latest";
    internal const string PackagePath = "/v1/desktop/releases/package";

    /// <summary>Registers unprivileged desktop self-update endpoints.</summary>
    public static void Map(
        WebApplication app,
        CollaborationServerOptions options)
    {
        // Without release data neither path is mapped.
        if (options.DesktopRelease == null)
        {
            return;
        }

        app.MapGet(ManifestPath, (HttpContext context) => GetManifest(context, options));
        app.MapMethods(
            PackagePath,
            [HttpMethods.Head, HttpMethods.Get],
            () => GetPackage(options));
    }

    private static IResult GetManifest(
        HttpContext context,
        CollaborationServerOptions options)
    {
        // Requires exactly these two keys, each with one value, and no other keys. For example,
        // adding &x=1 raises the count to 3 and the request gets 404.
        if (!HasExactQueryValue(context, "channel", "stable") ||
            !HasExactQueryValue(context, "platform", "win-x64") ||
            context.Request.Query.Count != 2)
        {
            return Results.NotFound();
        }

        var release = options.DesktopRelease
            ?? throw new InvalidOperationException("The desktop release endpoint is not configured.");
        return Results.Json(
            new
            {
                SchemaVersion = 1,
                Channel = "stable",
                Platform = "win-x64",
                LatestVersion = release.Version,
                release.MinimumOnlineVersion,
                PackageUrl = BuildPackageUrl(context, options.PublicEndpoint),
                PackageSha256 = release.Sha256,
                PackageSizeBytes = release.SizeBytes
            });
    }

    private static IResult GetPackage(CollaborationServerOptions options)
    {
        var release = options.DesktopRelease
            ?? throw new InvalidOperationException("The desktop release endpoint is not configured.");
        // Range processing lets clients fetch part of the file. HEAD requests use the same
        // handler.
        return Results.File(
            release.PackagePath,
            "application/octet-stream",
            Path.GetFileName(release.PackagePath),
            enableRangeProcessing: true);
    }

    private static bool HasExactQueryValue(
        HttpContext context,
        string name,
        string expected)
    {
        return context.Request.Query.TryGetValue(name, out var values) &&
            values.Count == 1 &&
            string.Equals(values[0], expected, StringComparison.Ordinal);
    }

    private static string BuildPackageUrl(HttpContext context, Uri? publicEndpoint)
    {
        if (publicEndpoint != null)
        {
            return new Uri(publicEndpoint, PackagePath.TrimStart('/')).AbsoluteUri;
        }

        // Falls back to the address the client used for this request.
        return UriHelper.BuildAbsolute(
            context.Request.Scheme,
            context.Request.Host,
            context.Request.PathBase,
            PackagePath);
    }
}
