/*
 * Keeps a single list of accepted model-texture extensions and derives from it the
 * case-insensitive lookup set, the read-only public list, the open-file dialog filter and the
 * error message. Every check first normalizes its input by trimming, lowercasing and adding a
 * missing leading dot. NormalizeExtension returns the normalized form or throws, and GetMimeType
 * maps each supported extension to its image type, returning a generic binary type for anything
 * else.
 */
using System.Collections.Generic;
using System.IO;

namespace InRef.Services;

/// <summary>
/// One fixed extension set for every model-texture intake.
/// </summary>
internal static class ModelTextureFileSupport
{
    private static readonly string[] ExtensionValues =
    [
        ".png",
        ".jpg",
        ".jpeg",
        ".tga",
        ".targa",
        ".bmp",
        ".tif",
        ".tiff",
        ".webp",
        ".gif"
    ];

    private static readonly HashSet<string> ExtensionSet = new(ExtensionValues, StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyList<string> SupportedExtensions { get; } = Array.AsReadOnly(ExtensionValues);

    /// <summary>
    /// Produces "Texture images|*.png;*.jpg;…" with one pattern per extension, in list order.
    /// </summary>
    internal static string OpenFileDialogFilter { get; } =
        "Texture images|" + string.Join(";", ExtensionValues.Select(extension => "*" + extension));

    /// <summary>
    /// Both "PNG" and ".png" are accepted; null or blank input returns false.
    /// </summary>
    internal static bool IsSupportedExtension(string? extension) =>
        !string.IsNullOrWhiteSpace(extension) && ExtensionSet.Contains(NormalizeCandidate(extension));

    internal static string NormalizeExtension(string? extension, string? originalName)
    {
        // A blank extension falls back to the original file name, e.g. null with "wall.JPG" yields
        // ".jpg".
        string candidate = string.IsNullOrWhiteSpace(extension)
            ? Path.GetExtension(originalName ?? string.Empty)
            : extension;
        candidate = NormalizeCandidate(candidate);
        if (ExtensionSet.Contains(candidate))
        {
            return candidate;
        }

        // An input with no extension is reported as "(none)" instead of an empty pair of quotes.
        string display = candidate.Length == 0 ? "(none)" : candidate;
        throw new InvalidDataException(
            $"Unsupported model texture format '{display}'. " +
            $"Choose one of: {string.Join(", ", ExtensionValues)}.");
    }

    /// <summary>
    /// Unrecognized extensions map to "application/octet-stream" rather than throwing.
    /// </summary>
    internal static string GetMimeType(string extension) => NormalizeCandidate(extension) switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".tga" or ".targa" => "image/x-tga",
        ".bmp" => "image/bmp",
        ".tif" or ".tiff" => "image/tiff",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        _ => "application/octet-stream"
    };

    private static string NormalizeCandidate(string? extension)
    {
        string value = (extension ?? string.Empty).Trim().ToLowerInvariant();
        // " Png" becomes ".png", while an empty value stays empty so it never matches the set.
        return value.Length > 0 && value[0] != '.' ? "." + value : value;
    }
}
