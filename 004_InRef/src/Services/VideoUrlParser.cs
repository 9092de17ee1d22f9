/*
 * Recognises video sources and handles URL strings. TryParse passes the work to
 * VideoProviderRegistry. TryParseAny and TryExtractFirstSupportedFromHtml run several candidate
 * strings through TryParse and stop at the first success. The internal helpers classify strings as
 * YouTube ids, direct video files or http(s) URLs by scheme and extension, and ParseQuery,
 * SetQuery and BuildQuery round-trip a query string through a case-insensitive dictionary.
 * IsSupportedDirectVideoPath and LooksLikePlayableVideoTarget catch exceptions from URI and file
 * checks and treat them as no match.
 */
using System.Text.RegularExpressions;

namespace InRef.Services;

public static class VideoUrlParser
{
    /// <summary>
    /// Uses the file-dialog filter format of alternating description and pattern parts split by
    /// '|'; its extensions match SupportedDirectVideoExtensions.
    /// </summary>
    public const string ImportDialogFilter = "Video Files (*.mp4;*.m4v;*.webm;*.mov;*.wmv;*.avi;*.mkv;*.mpeg;*.mpg)|*.mp4;*.m4v;*.webm;*.mov;*.wmv;*.avi;*.mkv;*.mpeg;*.mpg|All Files (*.*)|*.*";

    /// <summary>
    /// Captures the quoted value of a src= or href= attribute into group "u", ignoring case and
    /// accepting single or double quotes; for &lt;a href='clip.mp4'&gt; the group holds "clip.mp4",
    /// and a value containing a quote character is cut at it.
    /// </summary>
    private static readonly Regex HrefOrSrcRegex = new Regex("(?i)\\b(?:src|href)\\s*=\\s*[\"'](?<u>[^\"']+)[\"']", RegexOptions.Compiled);
    /// <summary>
    /// Accepts exactly 11 characters drawn from letters, digits, '_' and '-'.
    /// </summary>
    private static readonly Regex AllowedYouTubeIdRegex = new Regex("^[A-Za-z0-9_-]{11}$", RegexOptions.Compiled);
    private static readonly string[] SupportedDirectVideoExtensions =
    {
        ".mp4", ".m4v", ".webm", ".mov", ".wmv", ".avi", ".mkv", ".mpeg", ".mpg"
    };

    public static bool TryParse(string raw, out VideoSourceDescriptor descriptor)
        => VideoProviderRegistry.TryParse(raw, out descriptor);

    public static bool TryParseAny(out VideoSourceDescriptor descriptor, params string[] raws)
    {
        descriptor = new VideoSourceDescriptor();
        if (raws is null || raws.Length == 0)
            return false;

        foreach (var candidate in raws)
        {
            if (TryParse(candidate, out descriptor))
                return true;
        }

        // Reset so that a failed call hands back a fresh descriptor rather than whatever the last
        // failed TryParse assigned.
        descriptor = new VideoSourceDescriptor();
        return false;
    }

    public static bool TryExtractFirstSupportedFromHtml(string html, out VideoSourceDescriptor descriptor)
    {
        descriptor = new VideoSourceDescriptor();
        if (string.IsNullOrWhiteSpace(html))
            return false;

        // Ignores case, so a URL that appears in both an href and a src is parsed only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in HrefOrSrcRegex.Matches(html))
        {
            var candidate = m.Groups["u"].Value?.Trim();
            if (string.IsNullOrWhiteSpace(candidate) || !seen.Add(candidate))
                continue;

            // Candidates are tried in document order, and the first one the registry accepts wins.
            if (TryParse(candidate, out descriptor))
                return true;
        }

        return false;
    }

    internal static bool IsValidYouTubeId(string value)
        => !string.IsNullOrWhiteSpace(value) && AllowedYouTubeIdRegex.IsMatch(value.Trim());

    internal static bool IsSupportedDirectVideoPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        try
        {
            var trimmed = value.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                if (uri.IsFile)
                    return HasSupportedDirectVideoExtension(uri.LocalPath);

                if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    return HasSupportedDirectVideoExtension(uri.AbsolutePath);

                return false;
            }

            // A rooted path such as C:\clips\a.mp4 already parses above as a file URI, so only
            // strings that are not absolute URIs reach this existence check.
            return System.IO.File.Exists(trimmed) && HasSupportedDirectVideoExtension(trimmed);
        }
        catch
        {
            return false;
        }
    }

    internal static bool HasSupportedDirectVideoExtension(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // GetExtension returns only the last extension with its dot, so "take.final.MP4" gives
        // ".MP4", which the case-insensitive loop accepts.
        var extension = System.IO.Path.GetExtension(path.Trim());
        if (string.IsNullOrWhiteSpace(extension))
            return false;

        foreach (var supported in SupportedDirectVideoExtensions)
        {
            if (string.Equals(extension, supported, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Looser than IsSupportedDirectVideoPath: any file URI or http(s) URL passes whatever its
    /// extension, and anything else passes only if the file exists.
    /// </summary>
    internal static bool LooksLikePlayableVideoTarget(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var trimmed = value.Trim();
        try
        {
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri))
            {
                if (absoluteUri.IsFile)
                    return true;

                return string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // fall back to file-path checks below
        }

        try
        {
            return System.IO.File.Exists(trimmed);
        }
        catch
        {
            return false;
        }
    }

    internal static bool LooksLikeRemoteUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
            return false;

        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "?a=1&amp;b&amp;=x&amp;c=%20" gives a="1", b="", c=" ", and "=x" is dropped for its
    /// empty key; a repeated key keeps its last value, and '+' is not turned into a space.
    /// </summary>
    internal static Dictionary<string, string> ParseQuery(string query)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
            return parsed;

        // Removes only a single leading '?'.
        var trimmed = query.StartsWith("?")
            ? query.Substring(1)
            : query;
        foreach (var part in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq < 0)
            {
                var key = Uri.UnescapeDataString(part);
                if (!string.IsNullOrWhiteSpace(key))
                    parsed[key] = string.Empty;
                continue;
            }

            var rawKey = Uri.UnescapeDataString(part.Substring(0, eq));
            if (string.IsNullOrWhiteSpace(rawKey))
                continue;

            var rawValue = eq + 1 < part.Length
                ? Uri.UnescapeDataString(part.Substring(eq + 1))
                : string.Empty;
            parsed[rawKey] = rawValue;
        }

        return parsed;
    }

    /// <summary>
    /// Blank keys are ignored, and a null value is stored as an empty string.
    /// </summary>
    internal static void SetQuery(Dictionary<string, string> query, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        query[key] = value ?? string.Empty;
    }

    /// <summary>
    /// Percent-escapes each key and value and always writes '=', so a parsed "b" comes back as
    /// "b="; pairs follow dictionary enumeration order, and no leading '?' is added.
    /// </summary>
    internal static string BuildQuery(Dictionary<string, string> query)
    {
        if (query.Count == 0)
            return string.Empty;

        var sb = new System.Text.StringBuilder();
        foreach (var kv in query)
        {
            if (sb.Length > 0)
                sb.Append('&');

            sb.Append(Uri.EscapeDataString(kv.Key));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(kv.Value ?? string.Empty));
        }

        return sb.ToString();
    }
}
