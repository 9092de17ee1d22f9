/*
 * Finds the active installed release under a base directory by reading a small JSON pointer file
 * that names a "versions/{version}" folder. It then checks that folder's release.json and
 * InRef.exe, and otherwise falls back to an executable directly under the base directory. Activate
 * writes that pointer. It validates the staged folder first, writes a uniquely named temporary
 * file with write-through, and swaps it in with File.Replace, which keeps the prior pointer as a
 * backup. When no pointer exists yet, it moves the temporary file into place instead. Resolution
 * and activation share the same folder layout and the same size cap on both JSON files.
 */
namespace InRef.Launcher;

using System.Text.Json;
using System.Text.Json.Serialization;

internal static class LauncherInstallLayout
{
    internal const string CurrentFileName = "current.json";
    internal const string ReleaseFileName = "release.json";
    internal const string Platform = "win-x64";
    /// <summary>
    /// Size cap for both current.json and release.json. Files of zero bytes or more than 16384
    /// bytes are rejected before they are read.
    /// </summary>
    private const int MaximumPointerBytes = 16 * 1024;

    internal static bool TryResolveCurrent(string baseDirectory, out LauncherInstallation installation)
    {
        // Set before any check because an out parameter must be assigned on every return path.
        // Callers use it only when the method returns true.
        installation = null!;
        try
        {
            var root = Path.GetFullPath(baseDirectory);
            var currentFile = Path.Combine(root, CurrentFileName);
            if (!File.Exists(currentFile) || new FileInfo(currentFile).Length is <= 0 or > MaximumPointerBytes)
            {
                return false;
            }

            var document = JsonSerializer.Deserialize<CurrentInstallDocument>(File.ReadAllBytes(currentFile));
            // The relative path must equal "versions/" followed by the parsed version's string
            // form, compared ordinally, so any other folder name, casing or separator is refused.
            if (document is null
                || document.SchemaVersion != 1
                || !ProductVersion.TryParse(document.Version, out var version)
                || !string.Equals(document.RelativePath, $"versions/{version}", StringComparison.Ordinal))
            {
                return false;
            }

            // Forward slashes become the platform separator before resolving against root. The
            // containment check below still requires the result to sit under root.
            var releaseDirectory = Path.GetFullPath(document.RelativePath.Replace('/', Path.DirectorySeparatorChar), root);
            if (!IsContainedBy(root, releaseDirectory) || !TryValidateReleaseDirectory(releaseDirectory, version, out var executable))
            {
                return false;
            }

            installation = new LauncherInstallation(version, releaseDirectory, executable, Activated: true);
            return true;
        }
        catch
        {
            // Any I/O, JSON or path error means "no valid pointer" rather than an exception, which
            // lets ResolveExecutablePath fall back.
            return false;
        }
    }

    /// <summary>
    /// Falls back to InRef.exe directly under the base directory when no valid pointer resolves.
    /// </summary>
    internal static string ResolveExecutablePath(string baseDirectory)
        => TryResolveCurrent(baseDirectory, out var installation)
            ? installation.ExecutablePath
            : Path.Combine(Path.GetFullPath(baseDirectory), "InRef.exe");

    /// <summary>
    /// Requires release.json and InRef.exe to exist and release.json to be within the size cap. Its
    /// schemaVersion must be 1, its version must match expectedVersion.ToString() ordinally, and
    /// its platform must be win-x64.
    /// </summary>
    internal static bool TryValidateReleaseDirectory(
        string directory,
        ProductVersion expectedVersion,
        out string executable)
    {
        // Assigned before the checks so the out value is set even when validation fails.
        executable = Path.Combine(directory, "InRef.exe");
        var release = Path.Combine(directory, ReleaseFileName);
        if (!File.Exists(release) || !File.Exists(executable) || new FileInfo(release).Length is <= 0 or > MaximumPointerBytes)
        {
            return false;
        }

        try
        {
            var document = JsonSerializer.Deserialize<ReleaseDocument>(File.ReadAllBytes(release));
            // A JSON literal null deserializes to null, which makes the comparison false.
            return document?.SchemaVersion == 1
                && string.Equals(document.Version, expectedVersion.ToString(), StringComparison.Ordinal)
                && string.Equals(document.Platform, Platform, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    internal static void Activate(string baseDirectory, ProductVersion version)
    {
        var root = Path.GetFullPath(baseDirectory);
        var relativePath = $"versions/{version}";
        // The pointer is only rewritten after the staged folder passes the same check that
        // TryResolveCurrent applies later.
        if (!TryValidateReleaseDirectory(Path.Combine(root, "versions", version.ToString()), version, out _))
        {
            throw new InvalidDataException("The staged NorveDor release is incomplete or does not match its manifest.");
        }

        Directory.CreateDirectory(root);
        var destination = Path.Combine(root, CurrentFileName);
        // The GUID suffix plus FileMode.CreateNew means an existing file is never overwritten; a
        // name clash throws instead.
        var temporary = $"{destination}.tmp-{Guid.NewGuid():N}";
        var previous = Path.Combine(root, "current.previous.json");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new CurrentInstallDocument(SchemaVersion: 1, Version: version.ToString(), RelativePath: relativePath),
            new JsonSerializerOptions { WriteIndented = true });
        try
        {
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Forces the new pointer's bytes to disk before it replaces the old one.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(destination))
            {
                // The old backup is removed first so the current pointer becomes the new
                // current.previous.json.
                if (File.Exists(previous))
                {
                    File.Delete(previous);
                }

                File.Replace(temporary, destination, previous, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporary, destination);
            }
        }
        finally
        {
            // After a successful replace or move the temporary file is gone. On failure this
            // removes the leftover.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Computes the path from parent to candidate. The candidate counts as contained unless that
    /// relative path climbs out with ".." or is rooted, which is what a different drive yields. For
    /// example, parent C:\app gives "versions\1" for C:\app\versions\1 (true), "..\other" for
    /// C:\other (false) and "D:\x" for D:\x (false).
    /// </summary>
    internal static bool IsContainedBy(string parentDirectory, string candidate)
    {
        var relative = Path.GetRelativePath(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentDirectory)),
            Path.GetFullPath(candidate));
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// JSON shape of current.json.
    /// </summary>
    private sealed record CurrentInstallDocument(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("relativePath")] string RelativePath);

    /// <summary>
    /// JSON shape of release.json inside a version folder.
    /// </summary>
    private sealed record ReleaseDocument(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("platform")] string Platform);
}
