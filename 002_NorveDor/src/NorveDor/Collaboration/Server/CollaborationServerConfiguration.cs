/*
 * Defines the JSON shape of the server configuration and the helpers around it. Load reads the
 * file with web defaults. WriteAtomic writes it indented, leaving out null members, through a
 * temporary file. The parse helpers validate URL settings and throw ArgumentException on bad input
 * instead of returning null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorveDor.Collaboration.Server;

/// <summary>The server configuration file written by init and read by serve (camelCase JSON).</summary>
internal sealed class CollaborationServerConfigurationDocument
{
    public string? DataPath { get; set; }
    public string? ListenUrl { get; set; }
    public string? PublicEndpoint { get; set; }
    public string? AccountAuthorityOrigin { get; set; }
    public string? BoardId { get; set; }
    public string? InviteToken { get; set; }
    public string? OwnerToken { get; set; }
    public string? ViewerInviteToken { get; set; }
    public string? ProClaim { get; set; }
    public string? AdminToken { get; set; }
    public DesktopReleaseConfigurationDocument? DesktopRelease { get; set; }
    public AssetStoreConfigurationDocument? AssetStore { get; set; }
}

internal sealed class DesktopReleaseConfigurationDocument
{
    public string? Version { get; set; }
    public string? MinimumOnlineVersion { get; set; }
    public string? PackagePath { get; set; }
    public string? Sha256 { get; set; }
    public long? SizeBytes { get; set; }
}

internal sealed class AssetStoreConfigurationDocument
{
    public string? RootPath { get; set; }
}

internal static class CollaborationServerConfiguration
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Nulls are skipped when
    /// writing, so unset settings do not appear in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static CollaborationServerConfigurationDocument Load(string path)
    {
        try
        {
            // A JSON literal null deserializes to null and is reported as an empty configuration.
            // Syntax errors become InvalidDataException with the JSON error as the inner
            // exception. File read errors pass through unwrapped.
            return JsonSerializer.Deserialize<CollaborationServerConfigurationDocument>(File.ReadAllBytes(path), Json)
                ?? throw new InvalidDataException("The collaboration server configuration is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The collaboration server configuration is not valid JSON.", exception);
        }
    }

    public static void WriteAtomic(string path, CollaborationServerConfigurationDocument document) =>
        WriteTextAtomic(path, JsonSerializer.Serialize(document, Json) + Environment.NewLine);

    /// <summary>Writes a sibling temporary file and moves it over the target.</summary>
    public static void WriteTextAtomic(string path, string text)
    {
        var target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A random suffix keeps concurrent writers off one temporary file. The sibling location
        // keeps the move inside the target's directory.
        var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            // overwrite: true replaces an existing target by a move rather than rewriting it in
            // place.
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move there is nothing left to delete. After a failure this
            // removes the partial file, and its own errors are swallowed so the original exception
            // surfaces.
            try { File.Delete(temporary); } catch { }
        }
    }

    /// <summary>
    /// Path.Combine returns value unchanged when it is already rooted, so absolute settings ignore
    /// basePath.
    /// </summary>
    public static string ResolvePath(string basePath, string value) =>
        Path.GetFullPath(Path.Combine(basePath, value));

    /// <summary>
    /// Blank gives null; otherwise an absolute http(s) URL without credentials, query or fragment,
    /// returned with a trailing '/' so relative paths append to it.
    /// </summary>
    public static Uri? ParsePublicEndpoint(string? value)
    {
        var uri = ParseHttpUri(value, "publicEndpoint");
        if (uri is null) return null;
        // A path without a trailing slash gains one; for example, a base path /boards becomes
        // /boards/, so a relative v1/... path resolves under boards instead of replacing it.
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>Blank gives null; otherwise the http(s) origin only.</summary>
    public static Uri? ParseAccountAuthorityOrigin(string? value)
    {
        var uri = ParseHttpUri(value, "accountAuthorityOrigin");
        if (uri is null) return null;
        // Any path beyond / throws. Otherwise only scheme, host and port are kept, plus a trailing
        // slash.
        if (uri.AbsolutePath != "/")
        {
            throw new ArgumentException("accountAuthorityOrigin must be an origin without a path.");
        }
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces lower-case hex, the same form the blob routes use for hashes.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static Uri? ParseHttpUri(string? value, string name)
    {
        // Blank or whitespace means the setting is absent. A present but unusable value throws,
        // naming the setting.
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ArgumentException(name + " must be an absolute http(s) URL without credentials, query or fragment.");
        }
        return uri;
    }
}
