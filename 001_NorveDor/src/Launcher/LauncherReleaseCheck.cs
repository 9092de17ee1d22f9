/*
 * Records the result of comparing the running version with the newest published one, along with
 * optional download and package details. With the alpha flag set, both versions are remapped
 * before comparison, and an installable package needs a URI, a 64-character hash and a positive
 * size.
 */
namespace InRef.Launcher;

internal sealed record LauncherReleaseCheck(
    ProductVersion CurrentVersion,
    ProductVersion LatestVersion,
    Uri? DownloadPageUri,
    Uri? PackageUri = null,
    string? PackageSha256 = null,
    long PackageSizeBytes = 0,
    bool UsesAlphaVersioning = false)
{
    public bool IsLatest
    {
        get
        {
            var current = UsesAlphaVersioning
                ? CurrentVersion.ForAlphaReleaseOrdering()
                : CurrentVersion;
            var latest = UsesAlphaVersioning
                ? LatestVersion.ForAlphaReleaseOrdering()
                : LatestVersion;

            // Equal versions count as latest, as does a current version that is newer than the
            // published one.
            return current.CompareTo(latest) >= 0;
        }
    }

    public bool HasInstallPackage =>
        PackageUri is not null &&
        PackageSha256?.Length == 64 &&
        PackageSizeBytes > 0;
}
