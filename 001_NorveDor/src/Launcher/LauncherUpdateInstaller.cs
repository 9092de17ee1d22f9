/*
 * Installs a release described by a LauncherReleaseCheck into a per-version folder under the
 * installation root. InstallAsync validates the release contract, then either reactivates an
 * existing valid version folder or streams the package to a uniquely named temporary zip while
 * hashing it, extracts it entry by entry into a sibling staging folder, validates the result,
 * renames staging to the version folder and activates it. Size, count and path limits are enforced
 * at download, per entry and over the whole extraction. A finally block removes the temporary zip
 * and any leftover staging folder whether the run succeeds, fails or is cancelled.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace InRef.Launcher;

/// <summary>
/// Downloads, verifies, extracts and atomically activates the latest signed
/// InRef release beneath the launcher installation root.
/// </summary>
internal sealed class LauncherUpdateInstaller : IDisposable
{
    /// <summary>
    /// Ceilings: 2 GiB download, 4 GiB total extracted, 1 GiB per entry, 20,000 entries, 1,024
    /// characters per entry path.
    /// </summary>
    internal const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;
    private const long MaximumExpandedBytes = 4L * 1024 * 1024 * 1024;
    private const long MaximumEntryBytes = 1024L * 1024 * 1024;
    private const int MaximumArchiveEntries = 20_000;
    private const int MaximumPathCharacters = 1024;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only for the client this class created itself, so Dispose never disposes a caller's
    /// HttpClient.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly string _installationRoot;

    internal bool HasInstalledApplication =>
        File.Exists(LauncherInstallLayout.ResolveExecutablePath(_installationRoot));

    internal LauncherUpdateInstaller(string? installationRoot = null)
        : this(CreateHttpClient(), installationRoot ?? AppContext.BaseDirectory, ownsClient: true)
    {
    }

    internal LauncherUpdateInstaller(HttpClient httpClient, string installationRoot, bool ownsClient = false)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Made absolute once so later Path.Combine results and containment checks compare full
        // paths.
        _installationRoot = Path.GetFullPath(installationRoot);
        _ownsClient = ownsClient;
    }

    /// <summary>
    /// Installs a signed release if it is new. When the release is already valid
    /// it is activated again, making retry safe after an interrupted update.
    /// </summary>
    internal async Task<LauncherInstallation> InstallAsync(
        LauncherReleaseCheck release,
        IProgress<LauncherUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        // A package URI, a hex-only hash and a size within the download ceiling must all be
        // present before anything touches disk.
        if (!release.HasInstallPackage || release.PackageUri is null || release.PackageSha256 is null
            || release.PackageSizeBytes > MaximumPackageBytes
            || release.PackageSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The release does not contain a valid install package contract.");
        }

        var versionsRoot = Path.Combine(_installationRoot, "versions");
        Directory.CreateDirectory(versionsRoot);
        // Refuses a junction or symbolic link here, which would redirect every later write outside
        // the installation root.
        if ((File.GetAttributes(versionsRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The versions directory cannot be a reparse point.");
        }

        var finalDirectory = Path.Combine(versionsRoot, release.LatestVersion.ToString());
        // Retry path: a version folder that already exists is only reactivated after it passes
        // validation; it is never overwritten.
        if (Directory.Exists(finalDirectory))
        {
            if ((File.GetAttributes(finalDirectory) & FileAttributes.ReparsePoint) != 0
                || !LauncherInstallLayout.TryValidateReleaseDirectory(
                    finalDirectory,
                    release.LatestVersion,
                    out var existingExecutable))
            {
                throw new InvalidDataException("The target version directory already exists but is not a valid release.");
            }

            LauncherInstallLayout.Activate(_installationRoot, release.LatestVersion);
            // Reporting total over total lets the progress percentage reach 100 without a
            // download.
            progress?.Report(new("Ready", release.PackageSizeBytes, release.PackageSizeBytes));
            return new(release.LatestVersion, finalDirectory, existingExecutable, Activated: true);
        }

        // A fresh GUID per run keeps temporary names from colliding with leftovers of earlier
        // runs, which matters because the package file is created with CreateNew.
        var suffix = Guid.NewGuid().ToString("N");
        var packagePath = Path.Combine(versionsRoot, $".package-{suffix}.zip");
        var stagingDirectory = Path.Combine(versionsRoot, $".staging-{suffix}");
        try
        {
            await DownloadVerifiedAsync(release, packagePath, progress, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(stagingDirectory);
            ExtractVerifiedArchive(packagePath, stagingDirectory, progress, cancellationToken);
            if (!LauncherInstallLayout.TryValidateReleaseDirectory(
                    stagingDirectory,
                    release.LatestVersion,
                    out _))
            {
                throw new InvalidDataException("The update package is missing a matching release.json or root InRef.exe.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Staging and final folders share the versions parent, so this is a rename and the
            // version name appears only once extraction and validation have finished.
            Directory.Move(stagingDirectory, finalDirectory);
            LauncherInstallLayout.Activate(_installationRoot, release.LatestVersion);
            progress?.Report(new("Ready", release.PackageSizeBytes, release.PackageSizeBytes));
            return new(
                release.LatestVersion,
                finalDirectory,
                Path.Combine(finalDirectory, "InRef.exe"),
                Activated: true);
        }
        finally
        {
            try
            {
                if (File.Exists(packagePath))
                {
                    File.Delete(packagePath);
                }
            }
            catch
            {
                // A failed deletion leaves only a harmless dot-prefixed staging file.
            }

            try
            {
                // The containment check guards the recursive delete; after a successful move the
                // staging path no longer exists and nothing is removed.
                if (Directory.Exists(stagingDirectory)
                    && LauncherInstallLayout.IsContainedBy(versionsRoot, stagingDirectory))
                {
                    Directory.Delete(stagingDirectory, recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }

    private async Task DownloadVerifiedAsync(
        LauncherReleaseCheck release,
        string packagePath,
        IProgress<LauncherUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, release.PackageUri);
        request.Headers.Accept.ParseAdd("application/zip, application/octet-stream;q=0.9");
        request.Headers.UserAgent.ParseAdd($"InRef-Launcher/{release.CurrentVersion}");
        // ResponseHeadersRead returns after the headers so the body is streamed rather than
        // buffered in memory.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Only 200 is accepted; the default client disables redirects, so a 3xx response also ends
        // here.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException($"The package server returned HTTP {(int)response.StatusCode}.");
        }

        // An absent Content-Length is tolerated; the byte count is enforced in the read loop
        // instead.
        if (response.Content.Headers.ContentLength is { } contentLength
            && contentLength != release.PackageSizeBytes)
        {
            throw new InvalidDataException("The package Content-Length does not match the signed manifest.");
        }

        var expectedHash = Convert.FromHexString(release.PackageSha256!);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(
            packagePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            // checked turns an impossible long overflow into an exception rather than a wrapped
            // count slipping past the limits.
            received = checked(received + read);
            // Aborts as soon as the stream passes the declared size, so an oversized body is never
            // fully written.
            if (received > release.PackageSizeBytes || received > MaximumPackageBytes)
            {
                throw new InvalidDataException("The downloaded update exceeded its declared size.");
            }

            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            progress?.Report(new("Downloading update", received, release.PackageSizeBytes));
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // FlushAsync drains the stream's buffer, then flushToDisk asks the OS to persist the file
        // before extraction reads it.
        output.Flush(flushToDisk: true);
        if (received != release.PackageSizeBytes)
        {
            throw new InvalidDataException("The downloaded update was truncated.");
        }

        // The hash covers exactly the bytes written to disk; FixedTimeEquals compares the digests
        // in time independent of where they differ.
        if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expectedHash))
        {
            throw new InvalidDataException("The downloaded update failed SHA-256 verification.");
        }
    }

    private static void ExtractVerifiedArchive(
        string packagePath,
        string stagingDirectory,
        IProgress<LauncherUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count is <= 0 or > MaximumArchiveEntries)
        {
            throw new InvalidDataException("The update archive contains an invalid number of entries.");
        }

        // Keys are full destination paths, case-insensitive and without trailing separators, so
        // "Lib/", "lib" and "LIB" count as one duplicate.
        var canonicalEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expandedLength = 0;
        var processed = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            processed++;
            var normalized = ValidateEntry(entry);
            var isDirectory = normalized.EndsWith('/');
            var relativeName = normalized.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
            // Example: entry "bin/app.dll" becomes "bin\app.dll" on Windows and resolves to
            // stagingDirectory\bin\app.dll; a resolved path outside staging is refused.
            var destinationPath = Path.GetFullPath(relativeName, stagingDirectory);
            if (!LauncherInstallLayout.IsContainedBy(stagingDirectory, destinationPath)
                || !canonicalEntries.Add(Path.TrimEndingDirectorySeparator(destinationPath)))
            {
                throw new InvalidDataException("The update archive contains a duplicate or escaping path.");
            }

            if (isDirectory)
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // Totals use each entry's declared length; CopyEntryBounded then makes the bytes
            // actually written match that declaration.
            expandedLength = checked(expandedLength + entry.Length);
            if (expandedLength > MaximumExpandedBytes)
            {
                throw new InvalidDataException("The expanded update exceeded its safety limit.");
            }

            // Parents are created here because an archive may list files without separate
            // directory entries.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)
                ?? throw new InvalidDataException("The update archive contained an invalid file path."));
            using var source = entry.Open();
            using var destination = new FileStream(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.SequentialScan | FileOptions.WriteThrough);
            CopyEntryBounded(source, destination, entry.Length, cancellationToken);
            destination.Flush(flushToDisk: true);
            // Progress counts entries rather than bytes and is reported only after file entries,
            // since directory entries continue early.
            progress?.Report(new($"Installing update ({processed}/{archive.Entries.Count})", processed, archive.Entries.Count));
        }
    }

    private static string ValidateEntry(ZipArchiveEntry entry)
    {
        // Backslashes are treated as separators so Windows-style names cannot hide traversal from
        // the checks below.
        var normalized = entry.FullName.Replace('\\', '/');
        // Rejects empty or overlong names, rooted paths, any colon (drive letters or alternate
        // data streams) and control characters.
        if (normalized.Length is <= 0 or > MaximumPathCharacters
            || normalized.StartsWith('/') || normalized.Contains(':')
            || normalized.Any(char.IsControl))
        {
            throw new InvalidDataException("The update archive contains an invalid path.");
        }

        var isDirectory = normalized.EndsWith('/');
        var withoutTrailingSlash = normalized.TrimEnd('/');
        // Rejects empty segments from "a//b", "." and "..", and names ending in a space or dot,
        // which Windows strips and would make ambiguous.
        if (withoutTrailingSlash.Split('/').Any(segment =>
                segment.Length == 0 || segment is "." or ".."
                || segment.EndsWith(' ') || segment.EndsWith('.')
                || IsReservedWindowsName(segment)))
        {
            throw new InvalidDataException("The update archive contains an unsafe Windows path.");
        }

        // The high 16 bits carry a Unix-style mode; only a zero, 0x4000 or 0x8000 file type
        // passes, and a set 0x0400 bit in the low attributes is refused too.
        var mode = (entry.ExternalAttributes >> 16) & 0xF000;
        var isSymbolicLink = mode == 0xA000;
        var isSpecialFilesystemEntry = mode != 0 && mode != 0x4000 && mode != 0x8000;
        if (isSymbolicLink || isSpecialFilesystemEntry || (entry.ExternalAttributes & 0x0400) != 0)
        {
            throw new InvalidDataException("The update archive contains a link or special filesystem entry.");
        }

        if (isDirectory && entry.Length != 0)
        {
            throw new InvalidDataException("The update archive contains a non-empty directory entry.");
        }

        if (entry.Length < 0 || entry.Length > MaximumEntryBytes)
        {
            throw new InvalidDataException("An update archive entry exceeded its safety limit.");
        }

        // The trailing slash is kept only for directories, so "docs/" stays "docs/" and the caller
        // tells folders from files by it.
        return isDirectory ? $"{withoutTrailingSlash}/" : withoutTrailingSlash;
    }

    private static bool IsReservedWindowsName(string segment)
    {
        // Only the part before the first dot counts: "com1.txt" has stem "com1", which is four
        // characters starting with COM and ending in '1', so it is reserved; "CONFIG" is not.
        var stem = segment.Split('.')[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || (stem.Length == 4
                && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && stem[3] is >= '1' and <= '9');
    }

    private static void CopyEntryBounded(
        Stream input,
        Stream output,
        long expectedLength,
        CancellationToken cancellationToken)
    {
        Span<byte> buffer = stackalloc byte[128 * 1024];
        long copied = 0;
        while (true)
        {
            var read = input.Read(buffer);
            if (read == 0)
            {
                break;
            }

            // Checked once per chunk, so a large entry can be cancelled mid-copy.
            cancellationToken.ThrowIfCancellationRequested();
            copied = checked(copied + read);
            // Stops as soon as output passes the declared length, so a deceptive compressed entry
            // cannot expand beyond it.
            if (copied > expectedLength || copied > MaximumEntryBytes)
            {
                throw new InvalidDataException("An update archive entry expanded beyond its declared length.");
            }

            output.Write(buffer[..read]);
        }

        // A shorter stream than declared is also rejected, so every extracted file matches its
        // declared length exactly.
        if (copied != expectedLength)
        {
            throw new InvalidDataException("An update archive entry was truncated.");
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // No redirects or cookies, a 10-second connect timeout, connections recycled every five
        // minutes and response headers capped at 32 KB; the 20-minute client timeout suits large
        // packages.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxResponseHeadersLength = 32
        };
        return new(handler)
        {
            Timeout = TimeSpan.FromMinutes(20)
        };
    }
}
