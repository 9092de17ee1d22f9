/*
 * Fetches the update manifest for the configured channel, caps its size, validates it and turns it
 * into a LauncherReleaseCheck. CheckAsync sends a GET and requires HTTP 200. It limits both the
 * declared and the actual body length to 64 KiB, then lets ValidateManifest check schema, channel
 * and platform. After that it checks the versions, a same-origin package URL, the package hash and
 * size, and an optional download page. The HttpClient is disposed only when this instance owns it,
 * which is the case for the client built by CreateHttpClient.
 */
namespace InRef.Launcher;

using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class LauncherReleaseFeed : ILauncherReleaseFeed, IDisposable
{
    private const int MaximumManifestBytes = 64 * 1024;
    private readonly LauncherConfiguration _configuration;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when this instance must dispose the client. Constructors that take a caller's
    /// client default to false.
    /// </summary>
    private readonly bool _ownsClient;

    public LauncherReleaseFeed()
        : this(LauncherConfiguration.Read(null))
    {
    }

    internal LauncherReleaseFeed(LauncherConfiguration configuration)
        : this(configuration, CreateHttpClient(), ownsClient: true)
    {
    }

    internal LauncherReleaseFeed(HttpClient httpClient, bool ownsClient = false)
        : this(LauncherConfiguration.Default, httpClient, ownsClient)
    {
    }

    internal LauncherReleaseFeed(LauncherConfiguration configuration, HttpClient httpClient, bool ownsClient = false)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _ownsClient = ownsClient;
    }

    public async Task<LauncherReleaseCheck> CheckAsync(ProductVersion currentVersion, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _configuration.ManifestUri);
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.UserAgent.ParseAdd($"NorveDor-Launcher/{currentVersion}");

        // ResponseHeadersRead returns once headers arrive, so the length checks below run before
        // any body is buffered.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Only 200 is accepted. With the client from CreateHttpClient redirects are not followed,
        // so a 3xx also ends here.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException($"The update service returned HTTP {(int)response.StatusCode}.");
        }

        // ContentLength is null when the header is absent. Comparing null is false, so this check
        // is skipped and ReadBoundedAsync enforces the limit instead.
        if (response.Content.Headers.ContentLength > MaximumManifestBytes)
        {
            throw new InvalidDataException("The update manifest exceeded its size limit.");
        }

        var bytes = await ReadBoundedAsync(response.Content, cancellationToken).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<DesktopReleaseManifest>(bytes)
            ?? throw new InvalidDataException("The update service returned an empty manifest.");
        ValidateManifest(manifest);

        if (!ProductVersion.TryParse(manifest.LatestVersion, out var latestVersion))
        {
            throw new InvalidDataException("The update manifest contained an invalid latestVersion.");
        }

        // The minimum online version must parse and must not be later than latestVersion according
        // to ProductVersion.CompareTo.
        if (!ProductVersion.TryParse(manifest.MinimumOnlineVersion, out var minimumOnlineVersion)
            || minimumOnlineVersion.CompareTo(latestVersion) > 0)
        {
            throw new InvalidDataException("The update manifest contained an invalid minimumOnlineVersion.");
        }

        var packageUri = ResolveSameOriginUri(manifest.PackageUrl, "packageUrl");
        // A null hash gives a null Length, which is not 64, so it is rejected before Any runs.
        // Otherwise exactly 64 hex characters in either case are required.
        if (manifest.PackageSha256?.Length != 64 || manifest.PackageSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The update manifest contained an invalid packageSha256.");
        }

        // The size must be positive and no larger than the installer's own package limit.
        if (manifest.PackageSizeBytes is <= 0 or > LauncherUpdateInstaller.MaximumPackageBytes)
        {
            throw new InvalidDataException("The update manifest contained an invalid packageSizeBytes.");
        }

        Uri? downloadPageUri = null;
        if (!string.IsNullOrWhiteSpace(manifest.DownloadPageUrl))
        {
            // A download page may be relative to the server URL, or absolute on the same origin,
            // or HTTPS on norvedor.example or a subdomain; user info and fragments are never
            // accepted.
            if (!Uri.TryCreate(_configuration.ServerUrl, manifest.DownloadPageUrl, out var pageUri)
                || !string.IsNullOrEmpty(pageUri.UserInfo)
                || !string.IsNullOrEmpty(pageUri.Fragment)
                || !(LauncherConfiguration.HasSameOrigin(_configuration.ServerUrl, pageUri)
                    || (pageUri.Scheme == Uri.UriSchemeHttps && IsTrustedNorveDorHost(pageUri.Host))))
            {
                throw new InvalidDataException("The update manifest contained an untrusted download page.");
            }

            downloadPageUri = pageUri;
        }

        // The hash is lowercased into one canonical form. The beta flag is true only when the
        // configured channel is exactly "beta".
        return new LauncherReleaseCheck(
            currentVersion,
            latestVersion,
            downloadPageUri,
            packageUri,
            manifest.PackageSha256.ToLowerInvariant(),
            manifest.PackageSizeBytes,
            _configuration.ReleaseChannel == "beta");
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects and cookies are off, and MaxResponseHeadersLength is counted in KiB, so
        // headers are capped at 32 KiB. Connecting may take 8 seconds and a whole request 12
        // seconds. Pooled connections are recycled after 5 minutes.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            MaxResponseHeadersLength = 32,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            UseCookies = false
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
    }

    /// <summary>
    /// Reads in 8 KiB chunks and throws as soon as the total would pass 65536 bytes. Eight full
    /// chunks, exactly 65536 bytes, are accepted, and any further byte throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var input = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (output.Length + read > MaximumManifestBytes)
            {
                throw new InvalidDataException("The update manifest exceeded its size limit.");
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    private void ValidateManifest(DesktopReleaseManifest manifest)
    {
        // A configured channel other than "stable" or "beta" fails here before any comparison. All
        // string comparisons are ordinal and case-sensitive.
        if (manifest.SchemaVersion != 1
            || _configuration.ReleaseChannel is not "stable" and not "beta"
            || !string.Equals(manifest.Channel, _configuration.ReleaseChannel, StringComparison.Ordinal)
            || !string.Equals(manifest.Platform, "win-x64", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The update manifest is not compatible with this launcher.");
        }
    }

    /// <summary>
    /// Matches the exact host or any subdomain, ignoring case. The leading dot stops a host that
    /// merely ends with the same letters.
    /// </summary>
    private static bool IsTrustedNorveDorHost(string host)
        => string.Equals(host, "norvedor.example", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".norvedor.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relative values resolve against ServerUrl. The result must be absolute, share the server's
    /// origin per HasSameOrigin, and carry no user info or fragment.
    /// </summary>
    private Uri ResolveSameOriginUri(string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(_configuration.ServerUrl, value, out var uri)
            || !uri.IsAbsoluteUri
            || !LauncherConfiguration.HasSameOrigin(_configuration.ServerUrl, uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException($"The update manifest contained an invalid {fieldName}.");
        }

        return uri;
    }

    /// <summary>
    /// Missing JSON properties take default values. A zero schemaVersion or packageSizeBytes, and a
    /// null channel, platform, packageUrl or packageSha256, each fail the checks in CheckAsync.
    /// </summary>
    private sealed record DesktopReleaseManifest(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("channel")] string? Channel,
        [property: JsonPropertyName("platform")] string? Platform,
        [property: JsonPropertyName("latestVersion")] string LatestVersion,
        [property: JsonPropertyName("minimumOnlineVersion")] string MinimumOnlineVersion,
        [property: JsonPropertyName("downloadPageUrl")] string? DownloadPageUrl,
        [property: JsonPropertyName("packageUrl")] string? PackageUrl,
        [property: JsonPropertyName("packageSha256")] string? PackageSha256,
        [property: JsonPropertyName("packageSizeBytes")] long PackageSizeBytes);
}
