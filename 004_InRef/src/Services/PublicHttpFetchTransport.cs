using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace InRef.Services;

/// <summary>A file fetched by <see cref="PublicHttpFetchTransport"/> and the media type it came with.</summary>
internal sealed record PublicHttpFetchResult(string FilePath, string MediaType);

/// <summary>
/// Anonymous downloads of remote assets under <see cref="PublicHttpFetchPolicy"/>: every address,
/// redirects included, must pass the URL check, every connection goes only to a resolved public IP,
/// and a response is kept only when its media type is accepted and its body stays within the limit.
/// </summary>
internal static class PublicHttpFetchTransport
{
    internal static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var handler = new SocketsHttpHandler
        {
            // Redirects are followed by TryDownloadAsync, so each hop is validated again.
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.All,
            MaxResponseHeadersLength = PublicHttpFetchPolicy.MaximumResponseHeadersLengthKb,
            ConnectCallback = ConnectToPublicAddressAsync
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    private static async ValueTask<Stream> ConnectToPublicAddressAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        // A name is resolved here, and the connection goes to one of the addresses just checked,
        // so a name that resolves to a private network is refused.
        var addresses = IPAddress.TryParse(context.DnsEndPoint.Host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken).ConfigureAwait(false);
        if (!PublicHttpFetchPolicy.AreAllResolvedAddressesPublic(addresses))
            throw new HttpRequestException($"'{context.DnsEndPoint.Host}' does not resolve to a public address.");

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Downloads <paramref name="url"/> to the path <paramref name="pathForMediaType"/> gives for the
    /// response's media type. Returns null, leaving no file behind, when the address, a redirect,
    /// the status, the media type or the size is refused, or the request fails.
    /// </summary>
    internal static async Task<PublicHttpFetchResult?> TryDownloadAsync(
        HttpClient client,
        string url,
        long maximumBytes,
        IReadOnlySet<string> acceptedMediaTypes,
        Func<string, string> pathForMediaType,
        CancellationToken cancellationToken)
    {
        if (!PublicHttpFetchPolicy.TryValidateUri(url, out var uri) || uri is null)
            return null;

        string? path = null;
        try
        {
            for (int hop = 0; ; hop++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                using var response = await client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                if ((int)response.StatusCode is >= 300 and < 400)
                {
                    var location = response.Headers.Location;
                    if (location is null || hop >= PublicHttpFetchPolicy.MaximumRedirects)
                        return null;
                    var next = location.IsAbsoluteUri ? location : new Uri(uri, location);
                    if (!PublicHttpFetchPolicy.TryValidateUri(next.AbsoluteUri, out uri) || uri is null)
                        return null;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                    return null;
                var mediaType = response.Content.Headers.ContentType?.MediaType?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(mediaType) || !acceptedMediaTypes.Contains(mediaType))
                    return null;
                if (response.Content.Headers.ContentLength is > 0 and var length && length > maximumBytes)
                    return null;

                path = pathForMediaType(mediaType);
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // The declared length can be missing or wrong, so the body is counted as read.
                        if (total > maximumBytes)
                            throw new InvalidDataException("The response is larger than allowed.");
                        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    }
                    if (total == 0)
                        throw new InvalidDataException("The response is empty.");
                }

                var result = new PublicHttpFetchResult(path, mediaType);
                path = null;
                return result;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or TaskCanceledException or SocketException or UnauthorizedAccessException)
        {
            AppLog.Warn("PublicHttpFetch", $"The download of '{uri}' was refused or failed.", ex);
            return null;
        }
        finally
        {
            if (path is not null)
            {
                try { File.Delete(path); } catch { }
            }
        }
    }
}
