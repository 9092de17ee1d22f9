/*
 * Validates the one desktop release described by configuration and returns it with the package's
 * resolved path, its measured size and a freshly computed SHA-256. Validate checks the release
 * version, then the minimum online version against it, and only then touches the disk, so a
 * malformed version fails before any file access. The regex keeps each numeric part to at most
 * nine digits, so the core parsing used for comparison cannot overflow a long.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorveDor.Collaboration.Server;

/// <summary>The one desktop release the feed offers, checked against the package on disk.</summary>
internal sealed partial class DesktopReleaseOptions
{
    public required string Version { get; init; }
    public required string MinimumOnlineVersion { get; init; }
    public required string PackagePath { get; init; }
    public required string Sha256 { get; init; }
    public required long SizeBytes { get; init; }

    /// <summary>
    /// The minimum online version defaults to the version and may not be newer than it. A given
    /// SHA-256 or size must match the package file.
    /// </summary>
    public static DesktopReleaseOptions Validate(
        string? version,
        string? minimumOnlineVersion,
        string? packagePath,
        string? sha256,
        long? sizeBytes,
        string baseDirectory)
    {
        if (!IsSemanticVersion(version))
        {
            throw new ArgumentException("The desktop release version must be a semantic version.");
        }
        // A blank minimum falls back to the release version itself, so by default the minimum
        // equals the release.
        var minimum = string.IsNullOrWhiteSpace(minimumOnlineVersion) ? version! : minimumOnlineVersion;
        // Only numeric cores are compared, so prerelease and build tags are ignored: "1.2.0-beta"
        // against "1.2.0" compares equal and is accepted, while "1.10.0" against "1.2.0" gives 10
        // > 2 and is refused.
        if (!IsSemanticVersion(minimum) || CompareCore(minimum, version!) > 0)
        {
            throw new ArgumentException("The desktop minimum online version must be a semantic version no newer than the release.");
        }
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            throw new ArgumentException("The desktop release package path is required.");
        }
        var path = CollaborationServerConfiguration.ResolvePath(baseDirectory, packagePath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The desktop release package was not found.", path);
        }
        var actualSize = new FileInfo(path).Length;
        // An empty file is refused even when no size was configured; a configured size must equal
        // the length on disk exactly.
        if (actualSize <= 0 || (sizeBytes.HasValue && sizeBytes.Value != actualSize))
        {
            throw new ArgumentException("The desktop release package size does not match.");
        }
        // The hash is computed in every case and is the value stored, so a missing configured hash
        // is filled in from the file; a given one matches regardless of hex letter case.
        var actualSha256 = CollaborationServerConfiguration.ComputeSha256(path);
        if (!string.IsNullOrWhiteSpace(sha256) && !string.Equals(sha256, actualSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The desktop release package SHA-256 does not match.");
        }
        return new DesktopReleaseOptions
        {
            Version = version!,
            MinimumOnlineVersion = minimum,
            PackagePath = path,
            Sha256 = actualSha256,
            SizeBytes = actualSize,
        };
    }

    /// <summary>
    /// The length cap is applied before the regex runs.
    /// </summary>
    public static bool IsSemanticVersion(string? value) =>
        value is not null && value.Length <= 128 && SemanticVersion().IsMatch(value);

    private static int CompareCore(string left, string right)
    {
        var a = Core(left);
        var b = Core(right);
        for (var index = 0; index < 3; index++)
        {
            var order = a[index].CompareTo(b[index]);
            if (order != 0) return order;
        }
        return 0;
    }

    /// <summary>
    /// Keeps the text before the first '-' or '+' and parses its three dot-separated parts, so
    /// "2.0.1+build.7" gives [2, 0, 1]; callers pass only strings that passed IsSemanticVersion.
    /// </summary>
    private static long[] Core(string value) =>
        value.Split('-', '+')[0].Split('.').Select(part => long.Parse(part, CultureInfo.InvariantCulture)).ToArray();

    [GeneratedRegex(@"^(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$")]
    private static partial Regex SemanticVersion();
}
