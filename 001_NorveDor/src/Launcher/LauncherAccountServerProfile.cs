/*
 * Locates a per-user JSON settings file under the local application data folder and reads a schema
 * version and an origin string from a parsed root object. The parameterless entry point passes the
 * fixed location to an overload that takes a path. Both readers match property names
 * case-insensitively.
 */
using System.IO;
using System.Text.Json;

namespace InRef.Launcher;

internal static partial class LauncherAccountServerProfile
{
    /// <summary>
    /// Evaluates to 65,536 bytes.
    /// </summary>
    private const long MaximumConfigurationBytes = 64 * 1024;

    /// <summary>
    /// Resolves to InRef\account-server.json under the user's local application data folder, and is
    /// recomputed on every access.
    /// </summary>
    internal static string LocalConfigurationPath => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "InRef",
        "account-server.json");

    internal static bool TryReadLoopbackOrigin(
        out Uri? origin) => TryReadLoopbackOrigin(
            LocalConfigurationPath,
            out origin);

    private static bool TryReadSchemaVersion(
        JsonElement root,
        out int schemaVersion)
    {
        schemaVersion = 0;
        // Returns on the first case-insensitive match, so later duplicates are ignored. A
        // non-integer value at that match yields false even if another spelling follows.
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name.Equals(
                    "schemaVersion",
                    StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.TryGetInt32(out schemaVersion);
            }
        }

        return false;
    }

    private static bool TryReadOrigin(
        JsonElement root,
        out string? origin)
    {
        origin = null;
        string? fallback = null;
        // Non-string values are skipped, and later matches overwrite earlier ones, so the last
        // string-valued origin or apiOrigin wins.
        foreach (var property in root.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            if (property.Name.Equals("origin", StringComparison.OrdinalIgnoreCase))
            {
                origin = property.Value.GetString();
            }
            else if (property.Name.Equals(
                         "apiOrigin",
                         StringComparison.OrdinalIgnoreCase))
            {
                fallback = property.Value.GetString();
            }
        }

        if (string.IsNullOrWhiteSpace(origin))
        {
            origin = fallback;
        }

        return !string.IsNullOrWhiteSpace(origin);
    }
}
