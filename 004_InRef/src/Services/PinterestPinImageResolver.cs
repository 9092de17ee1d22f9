using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace InRef.Services;

/// <summary>
/// Turns a copied Pinterest pin page into the image URLs it shows. The pin page is a script app
/// whose public path bounces to a sign-in redirect, so the pin's resource response is fetched
/// instead and its image CDN URLs are taken from it, largest first.
/// </summary>
internal static class PinterestPinImageResolver
{
    private const long MaximumResourceBytes = 4 * 1024 * 1024;

    private static readonly HashSet<string> AcceptedResourceMediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "application/json",
        "text/json"
    };

    private static readonly Regex PinImageUrl = new(
        @"https://i\.pinimg\.com/(?<size>originals|\d+x\d*)/[A-Za-z0-9/_\-.]+\.(?:jpe?g|png|webp|gif)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// True for an http(s) link to a pin (<c>/pin/&lt;id&gt;</c>) on a Pinterest host:
    /// pinterest.&lt;tld&gt;, pinterest.co(m).&lt;cc&gt;, or a subdomain of one of these.
    /// </summary>
    internal static bool IsPinUrl(string? url)
    {
        if (!PublicHttpFetchPolicy.TryValidateUri(url?.Trim(), out var uri) || uri is null)
            return false;
        return IsPinterestHost(uri.IdnHost) && TryGetPinId(uri, out _);
    }

    private static bool IsPinterestHost(string host)
    {
        var labels = host.TrimEnd('.').ToLowerInvariant().Split('.');
        int index = Array.LastIndexOf(labels, "pinterest");
        if (index < 0)
            return false;
        var suffix = labels[(index + 1)..];
        return suffix.Length switch
        {
            1 => suffix[0].Length is >= 2 and <= 3,
            2 => suffix[0] is "co" or "com" && suffix[1].Length == 2,
            _ => false
        };
    }

    private static bool TryGetPinId(Uri uri, out string pinId)
    {
        pinId = string.Empty;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2 || !segments[0].Equals("pin", StringComparison.OrdinalIgnoreCase))
            return false;
        pinId = segments[1];
        return pinId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    /// <summary>
    /// Fetches the pin's resource response through the public fetch transport (staged in
    /// <paramref name="destinationDirectory"/> and deleted after reading) and returns the image URLs
    /// it names: originals first, then the larger sizes. An empty list when nothing is found.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> TryResolveAsync(
        HttpClient client,
        string pinUrl,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        if (!PublicHttpFetchPolicy.TryValidateUri(pinUrl?.Trim(), out var uri) || uri is null
            || !IsPinterestHost(uri.IdnHost) || !TryGetPinId(uri, out var pinId))
        {
            return [];
        }

        var data = Uri.EscapeDataString($"{{\"options\":{{\"id\":\"{pinId}\",\"field_set_key\":\"detailed\"}}}}");
        var resourceUrl = $"{uri.Scheme}://{uri.IdnHost}/resource/PinResource/get/?data={data}";
        var result = await PublicHttpFetchTransport.TryDownloadAsync(
            client,
            resourceUrl,
            MaximumResourceBytes,
            AcceptedResourceMediaTypes,
            _ => Path.Combine(destinationDirectory, $".pin_{Guid.NewGuid():N}.json"),
            cancellationToken).ConfigureAwait(false);
        if (result is null)
            return [];

        string text;
        try
        {
            text = await File.ReadAllTextAsync(result.FilePath, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try { File.Delete(result.FilePath); } catch { }
        }

        try
        {
            return PinImageUrl.Matches(text.Replace("\\/", "/"))
                .Select(match => (Url: match.Value, Size: match.Groups["size"].Value))
                .DistinctBy(candidate => candidate.Url, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(candidate => SizeRank(candidate.Size))
                .Select(candidate => candidate.Url)
                .Where(url => PublicHttpFetchPolicy.TryValidateUri(url, out _))
                .ToList();
        }
        catch (RegexMatchTimeoutException)
        {
            return [];
        }
    }

    private static int SizeRank(string size)
    {
        if (size.Equals("originals", StringComparison.OrdinalIgnoreCase))
            return int.MaxValue;
        var width = size.Split('x')[0];
        return int.TryParse(width, out var value) ? value : 0;
    }
}
