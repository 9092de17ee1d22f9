namespace InRef.Launcher;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// launcher-config.json in the installation root: the release server, the release channel and
/// whether that server is a network test server. A missing or unreadable file gives Default, whose
/// .invalid host means "no server configured".
/// </summary>
internal sealed record LauncherConfiguration(Uri ServerUrl, string ReleaseChannel, bool NetworkTestMode)
{
    internal const string FileName = "launcher-config.json";

    internal static LauncherConfiguration Default { get; } = new(new Uri("https://releases.invalid/"), "stable", false);

    /// <summary>
    /// The server's release manifest, with exactly the two query keys the server accepts. The path
    /// is relative, so it is appended to a ServerUrl that has a base path.
    /// </summary>
    internal Uri ManifestUri => new(
        ServerUrl,
        $"v1/desktop/releases/latest?channel={Uri.EscapeDataString(ReleaseChannel)}&platform={LauncherInstallLayout.Platform}");

    internal static LauncherConfiguration Read(string? baseDirectory)
    {
        try
        {
            var path = Path.Combine(baseDirectory ?? AppContext.BaseDirectory, FileName);
            if (!File.Exists(path))
            {
                return Default;
            }

            var document = JsonSerializer.Deserialize<ConfigurationDocument>(File.ReadAllBytes(path));
            if (document is null || !Uri.TryCreate(document.ServerUrl, UriKind.Absolute, out var server))
            {
                return Default;
            }

            // A trailing slash keeps the server's base path when the manifest path is appended.
            var serverUrl = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
            return new(serverUrl, document.ReleaseChannel ?? Default.ReleaseChannel, document.NetworkTestMode);
        }
        catch
        {
            return Default;
        }
    }

    internal static bool HasSameOrigin(Uri first, Uri second)
        => string.Equals(first.Scheme, second.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(first.Host, second.Host, StringComparison.OrdinalIgnoreCase)
            && first.Port == second.Port;

    private sealed record ConfigurationDocument(
        [property: JsonPropertyName("serverUrl")] string? ServerUrl,
        [property: JsonPropertyName("releaseChannel")] string? ReleaseChannel,
        [property: JsonPropertyName("networkTestMode")] bool NetworkTestMode);
}
