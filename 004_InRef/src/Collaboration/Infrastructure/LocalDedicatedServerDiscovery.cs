/*
 * Finds a locally running dedicated server by reading a small JSON descriptor from the per-user
 * local application data folder, validating it, and probing the server's /health endpoint.
 * TryParse requires schema version 1, a display name that is already trimmed, loopback http(s)
 * account and health origins, a publishedAt no more than five minutes ahead of now, and a room
 * endpoint that matches the invitation's endpoint. FindAvailableAsync returns the descriptor only
 * when the health reply is 200 with status "ok" and service "inref-control-plane". File, access,
 * HTTP, JSON and timeout failures yield null, while cancellation by the caller propagates.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

public static class LocalDedicatedServerDiscovery
{
    public const int CurrentSchemaVersion = 1;
    public const string DescriptorFileName = "local-dedicated-server.json";

    /// <summary>
    /// One 64 KiB cap is checked against the file length in bytes and again against the string
    /// length in characters.
    /// </summary>
    private const int MaximumDescriptorBytes = 64 * 1024;
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions DescriptorJson = new() { PropertyNameCaseInsensitive = true };

    public static string DescriptorPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "InRef",
        DescriptorFileName);

    public static async Task<LocalDedicatedServerDescriptor?> FindAvailableAsync(
        CancellationToken cancellationToken = default)
    {
        // Redirects are off and both the connect and the whole-request timeouts are 2 seconds, so
        // a stale descriptor fails quickly and the probe stays on the descriptor's origin.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = HealthTimeout,
        };
        using var http = new HttpClient(handler) { Timeout = HealthTimeout };
        return await FindAvailableAsync(DescriptorPath, http, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<LocalDedicatedServerDescriptor?> FindAvailableAsync(
        string descriptorPath,
        HttpClient http,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var info = new FileInfo(descriptorPath);
            // A missing, empty or oversized file is rejected before any read.
            if (!info.Exists || info.Length <= 0 || info.Length > MaximumDescriptorBytes)
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(descriptorPath, cancellationToken).ConfigureAwait(false);
            if (!TryParse(json, out var descriptor) || descriptor is null)
            {
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, BuildHealthUri(descriptor.HealthOrigin));
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Anything other than 200 leaves health null; a body that deserializes to null does
            // the same.
            var health = response.StatusCode == HttpStatusCode.OK
                ? JsonSerializer.Deserialize<ControlPlaneHealth>(
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))
                : null;
            // Both fields must match exactly; any other service answering on that port is ignored.
            return health is { Status: "ok", Service: "inref-control-plane" }
                ? descriptor
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or JsonException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    internal static bool TryParse(string? json, out LocalDedicatedServerDescriptor? descriptor)
    {
        descriptor = null;
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumDescriptorBytes)
        {
            return false;
        }

        LocalDedicatedServerDescriptorDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<LocalDedicatedServerDescriptorDocument>(json, DescriptorJson);
        }
        catch (JsonException)
        {
            return false;
        }

        // If deserialization gave null, document?.SchemaVersion is null, which differs from 1, so
        // the chain stops before any member of document is read.
        if (document?.SchemaVersion != CurrentSchemaVersion ||
            !TryValidateDisplayName(document.DisplayName, out var displayName) ||
            !TryValidateLoopbackOrigin(document.AccountOrigin, allowWebSocket: false, out var accountOrigin) ||
            !TryValidateLoopbackOrigin(document.HealthOrigin, allowWebSocket: false, out var healthOrigin) ||
            !DateTimeOffset.TryParse(document.PublishedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var publishedUtc) ||
            publishedUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
            !CollaborationInviteLink.TryParse(document.Invitation, out var invitation, out _) ||
            invitation is null ||
            !Uri.TryCreate(document.RoomEndpoint, UriKind.Absolute, out var roomEndpoint) ||
            !SameEndpoint(invitation.Endpoint, roomEndpoint))
        {
            return false;
        }

        descriptor = new LocalDedicatedServerDescriptor(
            displayName!, accountOrigin!, healthOrigin!, invitation.Endpoint, invitation, publishedUtc);
        return true;
    }

    private static bool TryValidateDisplayName(string? value, out string? displayName)
    {
        // The trimmed value must equal the raw one, so " Lab" fails while "Lab" passes; length is
        // 1 to 80 with no control characters.
        displayName = value?.Trim();
        return displayName is { Length: > 0 and <= 80 } &&
               string.Equals(value, displayName, StringComparison.Ordinal) &&
               !displayName.Any(char.IsControl);
    }

    private static bool TryValidateLoopbackOrigin(
        string? value,
        bool allowWebSocket,
        out Uri? origin)
    {
        origin = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !IsSupportedScheme(uri.Scheme, allowWebSocket) ||
            !IsLoopbackHost(uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            uri.AbsolutePath is not ("" or "/"))
        {
            return false;
        }

        origin = uri;
        return true;
    }

    private static bool IsSupportedScheme(string scheme, bool allowWebSocket) =>
        scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
        scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
        allowWebSocket && (scheme.Equals("ws", StringComparison.OrdinalIgnoreCase) ||
                           scheme.Equals("wss", StringComparison.OrdinalIgnoreCase));

    private static bool IsLoopbackHost(Uri uri)
    {
        if (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Covers literal loopback addresses that the earlier checks did not match.
        return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }

    private static bool SameEndpoint(Uri first, Uri second) =>
        string.IsNullOrEmpty(second.UserInfo) &&
        string.IsNullOrEmpty(second.Fragment) &&
        Uri.Compare(
            first,
            second,
            UriComponents.SchemeAndServer,
            UriFormat.UriEscaped,
            StringComparison.OrdinalIgnoreCase) == 0 &&
        string.Equals(
            first.PathAndQuery.TrimEnd('/'),
            second.PathAndQuery.TrimEnd('/'),
            StringComparison.Ordinal);

    private static Uri BuildHealthUri(Uri endpoint) =>
        new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttps
                : endpoint.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase)
                    ? Uri.UriSchemeHttp
                    : endpoint.Scheme,
            Path = "/health",
            Query = string.Empty,
            Fragment = string.Empty,
        }.Uri;

    /// <summary>
    /// Deserialized with case-insensitive names; "schema" and "publishedAt" rename two fields, and
    /// a missing schema leaves 0, which fails the version check.
    /// </summary>
    private sealed class LocalDedicatedServerDescriptorDocument
    {
        [System.Text.Json.Serialization.JsonPropertyName("schema")]
        public int SchemaVersion { get; set; }

        public string? DisplayName { get; set; }

        public string? AccountOrigin { get; set; }

        public string? HealthOrigin { get; set; }

        public string? RoomEndpoint { get; set; }

        public string? Invitation { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("publishedAt")]
        public string? PublishedUtc { get; set; }
    }
}

/// <summary>
/// Instances come only from TryParse through the internal constructor; ToString returns the display
/// name.
/// </summary>
public sealed class LocalDedicatedServerDescriptor
{
    internal LocalDedicatedServerDescriptor(
        string displayName,
        Uri accountOrigin,
        Uri healthOrigin,
        Uri roomEndpoint,
        CollaborationInviteLink invitation,
        DateTimeOffset publishedUtc)
    {
        DisplayName = displayName;
        AccountOrigin = accountOrigin;
        HealthOrigin = healthOrigin;
        RoomEndpoint = roomEndpoint;
        Invitation = invitation;
        PublishedUtc = publishedUtc;
    }

    public string DisplayName { get; }

    public Uri AccountOrigin { get; }

    public Uri HealthOrigin { get; }

    public Uri RoomEndpoint { get; }

    internal CollaborationInviteLink Invitation { get; }

    public DateTimeOffset PublishedUtc { get; }

    public override string ToString() => DisplayName;
}
