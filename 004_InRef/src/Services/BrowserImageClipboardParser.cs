/*
 * Pulls image URLs out of browser clipboard content: CF_HTML fragments with a SourceURL header,
 * URL clipboard formats and data:image URIs. ExtractImageSourceGroups first scans link-like tags
 * for fallback URLs and Google or Bing result links, which it unwraps. It then turns each img
 * tag's srcset and src-style attributes into an ordered group of candidates, resolving relative
 * paths against SourceURL. Non-data URLs reach the output only after
 * ClipboardExternalInputPolicy.TryValidatePublicHttpUri accepts them, except the raw text
 * ReadUrlCandidate returns.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;

namespace InRef.Services;

// Every pattern below has a 250ms timeout, a 4 MiB maximum input, and a fixed candidate cap.
internal static class BrowserImageClipboardParser
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    private static readonly Regex ImageTags = new("<img\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout);
    private static readonly Regex LinkTags = new("<(?:a|video|iframe|source)\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout);
    /// <summary>
    /// Captures name=value pairs whose value is double-quoted, single-quoted or unquoted up to
    /// whitespace or '&gt;'. Attributes written without '=' are not captured.
    /// </summary>
    private static readonly Regex Attributes = new("(?<name>[\\w:-]+)\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)'|(?<value>[^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout);

    /// <summary>
    /// Returns at most 8 groups, each holding up to 5 distinct candidates, best first. Blank or
    /// oversize input gives an empty list. A regex timeout returns whatever groups were built
    /// before it.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<string>> ExtractImageSourceGroups(string html)
    {
        var groups = new List<IReadOnlyList<string>>();
        if (string.IsNullOrWhiteSpace(html) || html.Length > 4 * 1024 * 1024) return groups;
        try
        {
            Uri? sourceUrl = null;
            // Finds a SourceURL line anywhere in the text. It is used as the base for relative
            // URLs only if the policy accepts it.
            var sourceMatch = Regex.Match(html, "(?im)^SourceURL:(?<url>[^\\r\\n]+)", RegexOptions.None, RegexTimeout);
            if (sourceMatch.Success && ClipboardExternalInputPolicy.TryValidatePublicHttpUri(sourceMatch.Groups["url"].Value.Trim(), out var parsedSourceUrl))
            {
                sourceUrl = parsedSourceUrl;
            }

            var fragmentStart = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
            var fragmentEnd = html.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
            // The text is narrowed only when both markers are present and in order. Otherwise the
            // whole string, header included, is scanned.
            if (fragmentStart >= 0 && fragmentEnd > fragmentStart)
            {
                var contentStart = fragmentStart + "<!--StartFragment-->".Length;
                html = html[contentStart..fragmentEnd];
            }

            var directImageUrls = new List<string>();
            var fallbackUrls = new List<string>();
            foreach (Match match in LinkTags.Matches(html))
            {
                var attributes = ReadAttributes(match.Value);
                // href takes precedence over src when a tag has both.
                if ((!attributes.TryGetValue("href", out var link) && !attributes.TryGetValue("src", out link)) || link is null) continue;
                if (!TryNormalizeSource(link, sourceUrl, out var source)) continue;
                fallbackUrls.Add(source);
                if (TryUnwrapSearchImageUrl(source, out var imageUrl)) directImageUrls.Add(imageUrl);
                // Stops collecting after 32 accepted link URLs.
                if (fallbackUrls.Count >= 32) break;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // At most 9 img tags are read, although no more than 8 groups are kept.
            var imageMatches = ImageTags.Matches(html).Cast<Match>().Take(9).ToArray();
            foreach (var match in imageMatches)
            {
                var attributes = ReadAttributes(match.Value);
                var candidates = new List<string>();
                // Unwrapped search-result image URLs lead the group only when the fragment holds
                // exactly one img.
                if (imageMatches.Length == 1) candidates.AddRange(directImageUrls);
                foreach (var attribute in new[] { "srcset", "data-srcset" })
                {
                    if (attributes.TryGetValue(attribute, out var value))
                    {
                        var source = ReadLargestSourceSet(value, sourceUrl);
                        if (source is not null) candidates.Add(source);
                    }
                }
                foreach (var attribute in new[] { "data-original", "data-src", "src" })
                {
                    if (attributes.TryGetValue(attribute, out var value) && TryNormalizeSource(value, sourceUrl, out var source))
                    {
                        candidates.Add(source);
                    }
                }

                var ordered = candidates.Distinct(StringComparer.Ordinal).Take(5).ToArray();
                // A group is dropped if its first candidate already leads an earlier group, so two
                // tags with the same src yield one group.
                if (ordered.Length > 0 && seen.Add(ordered[0])) groups.Add(ordered);
                if (groups.Count >= 8) break;
            }

            // With no usable img, unwrapped search URLs become single-entry groups. Only when
            // there are none do the plain link URLs take their place.
            if (groups.Count == 0)
            {
                foreach (var url in (directImageUrls.Count > 0 ? directImageUrls : fallbackUrls).Distinct(StringComparer.Ordinal).Take(8))
                {
                    groups.Add([url]);
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
        }

        return groups;
    }

    internal static bool HasImageElement(string html)
    {
        return !string.IsNullOrWhiteSpace(html) && html.Length <= 4 * 1024 * 1024
            && html.Contains("<img", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Formats are tried in this order and the first non-blank value wins. Text is returned
    /// unvalidated unless it unwraps to a search-result image.
    /// </summary>
    internal static string? ReadUrlCandidate(IDataObject data)
    {
        foreach (var format in new[] { "UniformResourceLocatorW", "UniformResourceLocator", "text/uri-list", "text/x-moz-url", DataFormats.UnicodeText, DataFormats.Text })
        {
            if (!data.GetDataPresent(format)) continue;
            var raw = ClipboardNativePayloadService.ReadDataAsString(data.GetData(format), 1024 * 1024);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (format is "text/uri-list" or "text/x-moz-url")
            {
                // URI lists may hold '#' comment lines, so the first line not starting with '#' is
                // used.
                raw = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(line => !line.StartsWith('#')) ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(raw)) continue;
            raw = raw.Trim().TrimEnd('\0');
            return TryUnwrapSearchImageUrl(raw, out var imageUrl) ? imageUrl : raw;
        }
        return null;
    }

    internal static bool HasUrlFormat(IDataObject data)
    {
        return data.GetDataPresent("UniformResourceLocator") || data.GetDataPresent("UniformResourceLocatorW") ||
               data.GetDataPresent("text/uri-list") || data.GetDataPresent("text/x-moz-url");
    }

    internal static bool TryUnwrapSearchImageUrl(string value, out string imageUrl)
    {
        imageUrl = string.Empty;
        if (!ClipboardExternalInputPolicy.TryValidatePublicHttpUri(value, out var outer)) return false;
        var host = outer.IdnHost.ToLowerInvariant();
        var isGoogle = host.StartsWith("www.google.", StringComparison.Ordinal) || host.StartsWith("google.", StringComparison.Ordinal);
        var isBing = host == "bing.com" || host.EndsWith(".bing.com", StringComparison.Ordinal);
        if (!isGoogle && !isBing) return false;

        foreach (var pair in outer.Query.TrimStart('?').Split('&'))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2) continue;
            if (parts[0].Equals("imgurl", StringComparison.OrdinalIgnoreCase) ||
                (isBing && parts[0].Equals("mediaurl", StringComparison.OrdinalIgnoreCase)))
            {
                // WebUtility.UrlDecode also turns '+' into a space before validation.
                if (ClipboardExternalInputPolicy.TryValidatePublicHttpUri(WebUtility.UrlDecode(parts[1]), out var inner))
                {
                    imageUrl = inner.AbsoluteUri;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// For "data:image/png;base64,AAAA" the header is "image/png;base64", the media type is
    /// "image/png" and base64 is "AAAA". The payload itself is not checked as base64.
    /// </summary>
    internal static bool TryGetInlineImage(string value, out string mediaType, out string base64)
    {
        base64 = mediaType = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4 * 1024 * 1024 ||
            !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return false;
        var comma = value.IndexOf(',');
        // The comma must fall within the first 64 characters, which keeps the header short.
        if (comma < 0 || comma > 64) return false;
        var header = value[5..comma];
        if (!header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return false;
        // Drops the seven characters of ";base64".
        mediaType = header[..^7].ToLowerInvariant();
        if (mediaType is not ("image/png" or "image/jpeg" or "image/jpg" or "image/gif" or "image/webp" or "image/bmp"))
            return false;
        base64 = value[(comma + 1)..];
        return base64.Length > 0;
    }

    /// <summary>
    /// Data-image URIs pass through unchanged. Everything else must end up as an absolute URL the
    /// policy accepts.
    /// </summary>
    private static bool TryNormalizeSource(string value, Uri? baseUri, out string source)
    {
        source = string.Empty;
        // Entity decoding runs first, so "&amp;" in a query string becomes "&" before parsing.
        value = WebUtility.HtmlDecode(value).Trim();
        if (TryGetInlineImage(value, out _, out _))
        {
            source = value;
            return true;
        }
        if (value.StartsWith("//", StringComparison.Ordinal)) value = "https:" + value;
        else if (baseUri is not null && !Uri.TryCreate(value, UriKind.Absolute, out _) &&
                 Uri.TryCreate(baseUri, value, out var relative))
        {
            value = relative.AbsoluteUri;
        }

        if (!ClipboardExternalInputPolicy.TryValidatePublicHttpUri(value, out var uri)) return false;
        source = uri.AbsoluteUri;
        return true;
    }

    private static Dictionary<string, string> ReadAttributes(string tag)
    {
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first occurrence of a repeated attribute name, compared without regard
        // to case.
        foreach (Match match in Attributes.Matches(tag)) attributes.TryAdd(match.Groups["name"].Value, match.Groups["value"].Value);
        return attributes;
    }

    /// <summary>
    /// Reads up to 32 comma-separated entries and keeps the one with the largest descriptor number.
    /// For "a.jpg 480w, b.jpg 960w" it returns b.jpg.
    /// </summary>
    private static string? ReadLargestSourceSet(string value, Uri? baseUri)
    {
        string? bestUrl = null;
        var bestScale = -1d;
        foreach (var candidate in value.Split(',').Take(32))
        {
            var parts = candidate.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !TryNormalizeSource(parts[0], baseUri, out var source)) continue;
            // An entry without a descriptor counts as 1, like an implicit "1x".
            var scale = 1d;
            if (parts.Length > 1 && parts[1].Length > 1)
            {
                var descriptor = parts[1];
                // The final unit character is cut off, so "960w" parses as 960 and "2x" as 2. A
                // failed parse leaves the scale at 0.
                double.TryParse(descriptor[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale);
            }
            // Only a strictly larger scale replaces the best, so on ties the earlier entry is
            // kept.
            if (!(scale <= bestScale))
            {
                bestUrl = source;
                bestScale = scale;
            }
        }
        return bestUrl;
    }
}
