/*
 * Turns a brush manifest on disk into a preset plus tags, author and licence, reporting failure as
 * false with a message instead of an exception. TryRead checks that the file exists and its size,
 * parses the JSON with a depth limit and checks the schema version. It then fills the preset
 * through the Read helpers, which fall back to defaults for absent properties and throw
 * InvalidDataException on wrong types. ResolveCompanion keeps tip and thumbnail paths inside the
 * manifest's folder. The catch filter converts those and IO, JSON and path errors into the error
 * string.
 */
using System.IO;
using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>A brush manifest read from disk with its library metadata.</summary>
public sealed class LocalAssetBrushFileInfo
{
    public required LocalAssetBrushPreset Preset { get; init; }
    /// <summary>
    /// TryRead fills this with trimmed, non-blank tags, with duplicates that differ only by case
    /// removed.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string Author { get; init; } = string.Empty;
    public string LicenceLabel { get; init; } = string.Empty;
}

/// <summary>
/// Reads a .inrefbrush manifest: a JSON object with schemaVersion (1 or 2), presetId, name,
/// description, publisherId, collectionId, assetVersion, tags, author, licence, the brush values
/// (colorArgb, widthPx, opacity, hardness, flow, spacing, smoothing, angleDegrees, scatter,
/// angleJitterDegrees, sizeJitter, followStroke, pressureOpacity, pressureSize, highlighter),
/// remoteTipUrl, and the tip and thumbnail PNGs as paths relative to the manifest's folder.
/// </summary>
public static class LocalAssetBrushFile
{
    public const string Extension = ".inrefbrush";
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// 262144 bytes, checked against the file length before any bytes are read, so an oversized
    /// file is never loaded.
    /// </summary>
    public const int MaximumManifestBytes = 256 * 1024;

    public static bool TryRead(string path, out LocalAssetBrushFileInfo? info, out string error)
    {
        info = null;
        error = string.Empty;
        try
        {
            // The absolute path becomes SourceManifestPath and the base for companion resolution;
            // a malformed path throws ArgumentException or NotSupportedException, which the catch
            // below reports.
            string manifestPath = Path.GetFullPath(path);
            var file = new FileInfo(manifestPath);
            if (!file.Exists) { error = "The brush file no longer exists."; return false; }
            // A zero-byte file is rejected here rather than left to the JSON parser.
            if (file.Length <= 0 || file.Length > MaximumManifestBytes)
            { error = "The brush file is empty or larger than 256 KB."; return false; }

            byte[] bytes = File.ReadAllBytes(manifestPath);
            // Nesting deeper than 8 levels throws JsonException. Every value is read out before
            // the document is disposed at the end of the try.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { error = "The brush file must hold a JSON object."; return false; }
            // A missing schemaVersion reads as 1, while 0 or 3 are rejected just below.
            int schema = ReadInt(root, "schemaVersion", 1);
            if (schema < 1 || schema > CurrentSchemaVersion)
            { error = $"Unsupported brush schema version {schema}."; return false; }

            // A blank or absent name falls back to the file name, so "Ink.inrefbrush" becomes
            // "Ink".
            string name = ReadString(root, "name", string.Empty);
            // Any helper that throws in this initializer, including a missing companion PNG,
            // aborts the whole read, so no partial preset is returned.
            var preset = new LocalAssetBrushPreset
            {
                SchemaVersion = schema,
                PresetId = ReadString(root, "presetId", string.Empty),
                Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(manifestPath) : name,
                Description = ReadString(root, "description", string.Empty),
                PublisherId = ReadString(root, "publisherId", string.Empty),
                CollectionId = ReadString(root, "collectionId", string.Empty),
                AssetVersion = ReadString(root, "assetVersion", string.Empty),
                SourceManifestPath = manifestPath,
                TipSourcePath = ResolveCompanion(manifestPath, ReadString(root, "tip", string.Empty)),
                ThumbnailSourcePath = ResolveCompanion(manifestPath, ReadString(root, "thumbnail", string.Empty)),
                RemoteTipUrl = ReadString(root, "remoteTipUrl", string.Empty),
                ColorArgb = ReadColor(root, "colorArgb", 0xFFF2F2F2u),
                WidthPx = ReadDouble(root, "widthPx", 4, 0.5, 2048),
                Opacity = ReadDouble(root, "opacity", 1, 0, 1),
                Hardness = ReadDouble(root, "hardness", .8, 0, 1),
                Flow = ReadDouble(root, "flow", 1, 0.01, 1),
                Spacing = ReadDouble(root, "spacing", .28, 0.04, 2),
                Smoothing = ReadDouble(root, "smoothing", 0, 0, 1),
                AngleDegrees = ReadDouble(root, "angleDegrees", 0, -360, 360),
                Scatter = ReadDouble(root, "scatter", 0, 0, 2),
                AngleJitterDegrees = ReadDouble(root, "angleJitterDegrees", 0, 0, 180),
                SizeJitter = ReadDouble(root, "sizeJitter", 0, 0, 1),
                FollowStroke = ReadBool(root, "followStroke", false),
                PressureOpacity = ReadBool(root, "pressureOpacity", true),
                PressureSize = ReadBool(root, "pressureSize", false),
                Highlighter = ReadBool(root, "highlighter", false),
            };
            var tags = new List<string>();
            // Absent tags give an empty list. A non-array throws, but non-string or blank entries
            // inside the array are skipped silently.
            if (root.TryGetProperty("tags", out JsonElement tagArray))
            {
                if (tagArray.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Brush tags must be an array.");
                foreach (JsonElement tag in tagArray.EnumerateArray())
                    if (tag.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tag.GetString()))
                        tags.Add(tag.GetString()!.Trim());
            }

            info = new LocalAssetBrushFileInfo
            {
                Preset = preset,
                Tags = tags.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                Author = ReadString(root, "author", string.Empty),
                LicenceLabel = ReadString(root, "licence", string.Empty),
            };
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>A companion PNG must stay inside the manifest's folder and exist.</summary>
    private static string ResolveCompanion(string manifestPath, string relativePath)
    {
        // An absent or blank path means the brush has no such companion, stored as an empty
        // string.
        if (string.IsNullOrWhiteSpace(relativePath)) return string.Empty;
        if (Path.IsPathRooted(relativePath))
            throw new InvalidDataException("Brush tip and thumbnail paths must be relative to the brush file.");
        string root = Path.GetDirectoryName(manifestPath) ?? throw new InvalidDataException("The brush folder could not be resolved.");
        // GetFullPath collapses "..", so "../x.png" resolves outside the folder and fails the
        // prefix check below.
        string candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        // Appending the separator stops a sibling folder such as "Brushes2" from passing as inside
        // "Brushes".
        if (!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(candidate), ".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Brush tips and thumbnails must be PNG files inside the brush folder.");
        if (!File.Exists(candidate))
            throw new InvalidDataException($"The brush companion '{relativePath}' is missing.");
        return candidate;
    }

    private static string ReadString(JsonElement root, string name, string fallback)
    {
        // Only string properties treat an explicit JSON null as absent; the other readers reject
        // null as the wrong type.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return fallback;
        // The 2048-character limit is checked before trimming, so surrounding whitespace counts
        // toward it.
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: <= 2048 } text)
            throw new InvalidDataException($"Brush property '{name}' must be a string of at most 2048 characters.");
        return text.Trim();
    }

    private static int ReadInt(JsonElement root, string name, int fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value)) return fallback;
        // TryGetInt32 fails for fractions and out-of-range values, so 2.5 or 3000000000 throws
        // instead of being rounded.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result))
            throw new InvalidDataException($"Brush property '{name}' must be an integer.");
        return result;
    }

    private static double ReadDouble(JsonElement root, string name, double fallback, double minimum, double maximum)
    {
        if (!root.TryGetProperty(name, out JsonElement value)) return fallback;
        // NaN and infinities are rejected; finite values then go through Math.Clamp with the
        // caller's range.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double result) || !double.IsFinite(result))
            throw new InvalidDataException($"Brush property '{name}' must be numeric.");
        return Math.Clamp(result, minimum, maximum);
    }

    private static bool ReadBool(JsonElement root, string name, bool fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value)) return fallback;
        // Only JSON true and false are accepted; the string "true" or the number 1 throws.
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException($"Brush property '{name}' must be a boolean.");
        return value.GetBoolean();
    }

    /// <summary>A number (0xAARRGGBB as an unsigned integer) or a "#RRGGBB"/"#AARRGGBB" string.</summary>
    private static uint ReadColor(JsonElement root, string name, uint fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value)) return fallback;
        // TryGetUInt32 fails for negative, fractional or too-large numbers, which then reach the
        // throw at the end.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out uint number)) return number;
        if (value.ValueKind == JsonValueKind.String)
        {
            // TrimStart removes every leading '#', so "##336699" is read like "#336699".
            string text = (value.GetString() ?? string.Empty).Trim().TrimStart('#');
            // Six digits get an opaque alpha: "#336699" gives 0xFF336699, and "80336699" stays as
            // is. Any other length, or text like "0x336699", throws.
            if (text.Length is 6 or 8 && uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out uint parsed))
                return text.Length == 6 ? 0xFF000000u | parsed : parsed;
        }

        throw new InvalidDataException($"Brush property '{name}' must be an ARGB colour.");
    }
}
