/*
 * Fetches a YouTube video title from the oEmbed endpoint and caches each successful result per id
 * in a dictionary that all calls on the instance share. TryResolveTitleAsync checks the id with
 * VideoUrlParser, reads the body through ReadBoundedResponseAsync under a 64 KiB cap, takes the
 * JSON "title" string and cleans it with NormalizeTitle. HTTP, I/O, JSON and timeout failures
 * return null, while cancellation requested through the caller's token is rethrown. Instances made
 * with the public constructor share one static HttpClient with a 12-second timeout.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace InRef.Services;

public sealed class YouTubeVideoTitleService
{
    /// <summary>
    /// The cap is checked twice: against the declared Content-Length and against the bytes actually
    /// read.
    /// </summary>
    private const int MaximumResponseBytes = 65_536;
    private const int MaximumTitleLength = 240;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Only titles that resolve are stored, so a failed lookup is retried on the next call; keys
    /// are ordinal, so ids that differ in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _resolvedTitles = new(StringComparer.Ordinal);

    public YouTubeVideoTitleService()
        : this(SharedHttpClient)
    {
    }

    internal YouTubeVideoTitleService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<string?> TryResolveTitleAsync(
        string? videoId,
        CancellationToken cancellationToken = default)
    {
        // Trimming lets " id " and "id" share one cache entry.
        var normalizedVideoId = videoId?.Trim() ?? string.Empty;
        if (!VideoUrlParser.IsValidYouTubeId(normalizedVideoId))
            return null;

        if (_resolvedTitles.TryGetValue(normalizedVideoId, out var cachedTitle))
            return cachedTitle;

        var watchUrl = $"https://www.youtube.com/watch?v={normalizedVideoId}";
        // The watch URL is escaped so it travels as a single query value.
        var endpoint =
            $"https://www.youtube.com/oembed?url={Uri.EscapeDataString(watchUrl)}&format=json";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A missing Content-Length is null and passes this test; the bounded read then
            // enforces the cap.
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentLength is > MaximumResponseBytes)
            {
                return null;
            }

            await using var stream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            var body = await ReadBoundedResponseAsync(stream, cancellationToken)
                .ConfigureAwait(false);
            if (body is null)
                return null;

            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("title", out var titleElement) ||
                titleElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var normalizedTitle = NormalizeTitle(titleElement.GetString());
            if (string.IsNullOrWhiteSpace(normalizedTitle))
                return null;

            _resolvedTitles[normalizedVideoId] = normalizedTitle;
            return normalizedTitle;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads at most one byte past the cap so an oversized body can be told apart: 65,537 bytes
    /// returns null, and so does an empty body.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedResponseAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var shortBuffer = new byte[MaximumResponseBytes + 1];
        var totalRead = 0;
        while (totalRead < shortBuffer.Length)
        {
            var bytesRead = await stream.ReadAsync(
                shortBuffer.AsMemory(totalRead, shortBuffer.Length - totalRead),
                cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0)
                break;

            totalRead += bytesRead;
        }

        if (totalRead == 0 || totalRead > MaximumResponseBytes)
            return null;

        return shortBuffer.AsSpan(0, totalRead).ToArray();
    }

    /// <summary>
    /// Decodes HTML entities, collapses each run of whitespace to one space, drops control
    /// characters and caps the length at 240, so "  A&amp;amp;B \n\t C" becomes "A&amp;B C".
    /// </summary>
    private static string NormalizeTitle(string? value)
    {
        var decoded = WebUtility.HtmlDecode(value ?? string.Empty);
        if (string.IsNullOrWhiteSpace(decoded))
            return string.Empty;

        var builder = new StringBuilder(Math.Min(decoded.Length, MaximumTitleLength));
        var pendingWhitespace = false;
        foreach (var character in decoded)
        {
            if (char.IsWhiteSpace(character))
            {
                // Whitespace seen before any kept character leaves the flag false, so leading
                // whitespace is dropped; trailing whitespace is never written, because the space
                // is only added before the next kept character.
                pendingWhitespace = builder.Length > 0;
                continue;
            }

            if (char.IsControl(character))
                continue;

            if (pendingWhitespace && builder.Length < MaximumTitleLength)
                builder.Append(' ');
            pendingWhitespace = false;

            // Stops at the cap, so no character is added beyond 240.
            if (builder.Length >= MaximumTitleLength)
                break;
            builder.Append(character);
        }

        // The cap may split a surrogate pair, so a lone trailing high surrogate is removed.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
            builder.Length--;

        return builder.ToString().Trim();
    }

    private static HttpClient CreateSharedHttpClient()
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromSeconds(12),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("InRef/1.0");
        return client;
    }

    /// <summary>
    /// Shared by every instance created through the parameterless constructor.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateSharedHttpClient();
}
