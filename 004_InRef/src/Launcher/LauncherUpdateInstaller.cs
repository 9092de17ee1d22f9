/*
 * Downloads a release's zip package, checks its size and SHA-256 against the values carried by
 * LauncherReleaseCheck, unpacks it into a hidden staging directory under "versions", validates the
 * layout and renames it to versions/<version> before activating it. InstallAsync drives the
 * sequence. DownloadVerifiedAsync streams the body to a temporary package file while hashing it.
 * ExtractVerifiedArchive passes every entry through ValidateEntry and CopyEntryBounded, so paths
 * stay inside staging and byte counts match the declared lengths. The temporary package and any
 * leftover staging directory are removed whether installation succeeds or throws, and an already
 * present valid version directory is reactivated without downloading.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace InRef.Launcher;

internal sealed class LauncherUpdateInstaller : IDisposable
{
    /// <summary>
    /// Upper bounds are 2 GiB for the downloaded package, 4 GiB for the sum of declared file sizes,
    /// 1 GiB per entry, 20,000 entries and 1,024 characters per entry path.
    /// </summary>
    internal const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;
    private const long MaximumExpandedBytes = 4L * 1024 * 1024 * 1024;
    private const long MaximumEntryBytes = 1024 * 1024 * 1024;
    private const int MaximumArchiveEntries = 20000;
    private const int MaximumPathCharacters = 1024;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the instance created its own client, so Dispose leaves an injected HttpClient
    /// to its caller.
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
        // GetFullPath turns a relative root into an absolute one, resolved against the current
        // directory, so later containment checks compare absolute paths.
        _installationRoot = Path.GetFullPath(installationRoot);
        _ownsClient = ownsClient;
    }

    internal async Task<LauncherInstallation> InstallAsync(
        LauncherReleaseCheck release,
        IProgress<LauncherUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        // Rejects a release with no package, a missing URI or hash, a declared size above 2 GiB,
        // or a hash string containing any non-hex character.
        if (!release.HasInstallPackage
            || release.PackageUri is null
            || release.PackageSha256 is null
            || release.PackageSizeBytes > MaximumPackageBytes
            || release.PackageSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The release does not contain a valid install package contract.");
        }

        string versionsRoot = Path.Combine(_installationRoot, "versions");
        Directory.CreateDirectory(versionsRoot);
        // Refuses a versions directory that is a link or junction, since everything below,
        // including the recursive staging delete, is written relative to it.
        if ((File.GetAttributes(versionsRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The versions directory cannot be a reparse point.");
        }

        string finalDirectory = Path.Combine(versionsRoot, release.LatestVersion.ToString());
        // An existing directory for the target version is reused only if it is not a reparse point
        // and passes release validation; otherwise installation stops rather than overwriting it.
        if (Directory.Exists(finalDirectory))
        {
            if ((File.GetAttributes(finalDirectory) & FileAttributes.ReparsePoint) != 0
                || !LauncherInstallLayout.TryValidateReleaseDirectory(
                    finalDirectory,
                    release.LatestVersion,
                    out string existingExecutablePath))
            {
                throw new InvalidDataException("The target version directory already exists but is not a valid release.");
            }

            LauncherInstallLayout.Activate(_installationRoot, release.LatestVersion);
            progress?.Report(new LauncherUpdateProgress(
                "Ready",
                release.PackageSizeBytes,
                release.PackageSizeBytes));
            return new LauncherInstallation(
                release.LatestVersion,
                finalDirectory,
                existingExecutablePath,
                Activated: true);
        }

        // A fresh 32-hex-digit GUID gives the package file and staging directory unique
        // dot-prefixed names beside the final directory, so the later Directory.Move stays within
        // the same parent.
        string staging = Guid.NewGuid().ToString("N");
        string packagePath = Path.Combine(versionsRoot, ".package-" + staging + ".zip");
        string stagingDirectory = Path.Combine(versionsRoot, ".staging-" + staging);

        try
        {
            await DownloadVerifiedAsync(release, packagePath, progress, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            Directory.CreateDirectory(stagingDirectory);
            ExtractVerifiedArchive(packagePath, stagingDirectory, progress, cancellationToken);

            if (!LauncherInstallLayout.TryValidateReleaseDirectory(
                stagingDirectory,
                release.LatestVersion,
                out string stagedExecutablePath))
            {
                throw new InvalidDataException(
                    "The update package is missing a matching release.json or root InRef.exe.");
            }

            // After this check the move and activation run without further cancellation points. If
            // finalDirectory was created in the meantime, Directory.Move throws and the finally
            // block removes staging.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(stagingDirectory, finalDirectory);
            LauncherInstallLayout.Activate(_installationRoot, release.LatestVersion);
            progress?.Report(new LauncherUpdateProgress(
                "Ready",
                release.PackageSizeBytes,
                release.PackageSizeBytes));

            return new LauncherInstallation(
                release.LatestVersion,
                finalDirectory,
                Path.Combine(finalDirectory, "InRef.exe"),
                Activated: true);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the exception, or the result, of
            // the try block. The package file is deleted on success too, since only the extracted
            // directory is kept.
            try
            {
                if (File.Exists(packagePath))
                {
                    File.Delete(packagePath);
                }
            }
            catch
            {
            }

            try
            {
                // After a successful move stagingDirectory no longer exists, so this only removes
                // partial extractions; the containment test keeps the recursive delete under
                // versionsRoot.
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

        using HttpResponseMessage response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // ResponseHeadersRead lets the body stream in chunks below. Only an exact 200 is accepted;
        // because the default client disables redirects, a 3xx also lands here, as does a 206.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException(
                $"The package server returned HTTP {(int)response.StatusCode}.");
        }

        // Content-Length is compared only when the server sends one; otherwise the byte count in
        // the loop and the final equality check enforce the declared size.
        if (response.Content.Headers.ContentLength is long contentLength
            && contentLength != release.PackageSizeBytes)
        {
            throw new InvalidDataException(
                "The package Content-Length does not match the signed manifest.");
        }

        byte[] expectedHash = Convert.FromHexString(release.PackageSha256!);
        using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(
            packagePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous | FileOptions.WriteThrough);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        byte[] buffer = new byte[128 * 1024];
        long received = 0;
        int bytesRead;
        // Each chunk is counted before it is hashed or written, so an oversized body stops at the
        // first chunk past the declared size; with 1,000,000 declared bytes, a read bringing
        // received to 1,048,576 throws without writing those bytes.
        while ((bytesRead = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            received = checked(received + bytesRead);
            if (received > release.PackageSizeBytes || received > MaximumPackageBytes)
            {
                throw new InvalidDataException("The downloaded update exceeded its declared size.");
            }

            hash.AppendData(buffer, 0, bytesRead);
            await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            progress?.Report(new LauncherUpdateProgress(
                "Downloading update",
                received,
                release.PackageSizeBytes));
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // FlushAsync empties the FileStream buffer; Flush(true) then asks the OS to write the file
        // to disk before it is verified and extracted.
        output.Flush(flushToDisk: true);
        if (received != release.PackageSizeBytes)
        {
            throw new InvalidDataException("The downloaded update was truncated.");
        }
        // FixedTimeEquals takes the same time wherever the bytes differ, and returns false when
        // the lengths differ.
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
        // An empty archive fails here as well as one with more than 20,000 entries.
        if (archive.Entries.Count is <= 0 or > MaximumArchiveEntries)
        {
            throw new InvalidDataException("The update archive contains an invalid number of entries.");
        }

        // Case-insensitive, so "Bin/App.dll" and "bin/app.dll" count as the same file, as they
        // would on a case-insensitive Windows volume; a directory entry and a file entry with the
        // same path also collide.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalExpanded = 0;
        int entryIndex = 0;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            entryIndex++;
            string relativePath = ValidateEntry(entry);
            bool isDirectory = relativePath.EndsWith('/');
            // Resolves the entry against stagingDirectory; IsContainedBy then rejects any result
            // that lands outside it.
            string destination = Path.GetFullPath(
                relativePath.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar),
                stagingDirectory);
            if (!LauncherInstallLayout.IsContainedBy(stagingDirectory, destination)
                || !seenPaths.Add(Path.TrimEndingDirectorySeparator(destination)))
            {
                throw new InvalidDataException("The update archive contains a duplicate or escaping path.");
            }

            if (isDirectory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            // The limit uses each entry's declared length, and CopyEntryBounded makes the actual
            // output match it. Directory entries are skipped before this point and add nothing.
            totalExpanded = checked(totalExpanded + entry.Length);
            if (totalExpanded > MaximumExpandedBytes)
            {
                throw new InvalidDataException("The expanded update exceeded its safety limit.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)
                ?? throw new InvalidDataException("The update archive contained an invalid file path."));
            using Stream input = entry.Open();
            using var output = new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan | FileOptions.WriteThrough);
            CopyEntryBounded(input, output, entry.Length, cancellationToken);
            output.Flush(flushToDisk: true);
            // Directory entries continue before this report but still advance entryIndex, so with
            // three entries of which the first is a directory, progress goes 2/3 then 3/3.
            progress?.Report(new LauncherUpdateProgress(
                $"Installing update ({entryIndex}/{archive.Entries.Count})",
                entryIndex,
                archive.Entries.Count));
        }
    }

    private static string ValidateEntry(ZipArchiveEntry entry)
    {
        // Backslashes are normalized first so "a\..\b" hits the same segment checks as "a/../b".
        string name = entry.FullName.Replace('\\', '/');
        // A leading '/' marks an absolute path; ':' rules out drive letters and NTFS alternate
        // data stream names.
        if (name.Length is <= 0 or > MaximumPathCharacters
            || name.StartsWith('/')
            || name.Contains(':')
            || name.Any(char.IsControl))
        {
            throw new InvalidDataException("The update archive contains an invalid path.");
        }

        bool isDirectory = name.EndsWith('/');
        string normalized = name.TrimEnd('/');
        string[] segments = normalized.Split('/');
        // Empty segments catch "a//b". Trailing spaces and dots are rejected because Windows drops
        // them, which would let "app." and "app" name the same file.
        if (segments.Any(segment =>
            segment.Length is 0 || segment is "." or ".."
            || segment.EndsWith(' ') || segment.EndsWith('.')
            || IsReservedWindowsName(segment)))
        {
            throw new InvalidDataException("The update archive contains an unsafe Windows path.");
        }

        // For archives made on Unix, the high 16 bits of ExternalAttributes hold the Unix mode,
        // and the 0xF000 mask keeps the file-type nibble; mode 0120777 gives 0xA000, a symbolic
        // link. Only 0 (no Unix type), 0x4000 (directory) and 0x8000 (regular file) pass.
        int posixFileTypeBits = (entry.ExternalAttributes >> 16) & 0xF000;
        bool symlink = posixFileTypeBits == 0xA000;
        bool unexpectedFileType = posixFileTypeBits != 0
            && posixFileTypeBits is not (0x4000 or 0x8000);
        // Bit 0x0400 in the low word is the Windows FILE_ATTRIBUTE_REPARSE_POINT flag.
        bool reparsePoint = (entry.ExternalAttributes & 0x0400) != 0;
        if (symlink || unexpectedFileType || reparsePoint)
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

        // Trailing slashes are collapsed to one, so "docs//" comes back as "docs/".
        return isDirectory ? normalized + "/" : normalized;
    }

    private static bool IsReservedWindowsName(string segment)
    {
        // Only the part before the first dot counts, so "nul.tar.gz" and "com1.txt" are reserved
        // while "COM0" and "console" are not.
        string baseName = segment.Split('.', 2)[0];
        return baseName.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || baseName.Length == 4
                && (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && baseName[3] is >= '1' and <= '9';
    }

    private static void CopyEntryBounded(
        Stream input,
        Stream output,
        long expectedLength,
        CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[128 * 1024];
        long copied = 0;
        int bytesRead;
        // Reads until end of stream and checks cancellation after each read. A stream longer than
        // expectedLength fails at the first chunk past it, and one shorter fails after the loop.
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            copied = checked(copied + bytesRead);
            if (copied > expectedLength || copied > MaximumEntryBytes)
            {
                throw new InvalidDataException("An update archive entry expanded beyond its declared length.");
            }
            output.Write(buffer, 0, bytesRead);
        }
        if (copied != expectedLength)
        {
            throw new InvalidDataException("An update archive entry was truncated.");
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects and cookies are disabled, and pooled connections are recycled after five
        // minutes so DNS changes are picked up. MaxResponseHeadersLength is in kilobytes, so 32
        // allows 32 KB of headers.
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            MaxResponseHeadersLength = 32,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromMinutes(20)
        };
    }
}
