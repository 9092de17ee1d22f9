/*
 * Checks a browser-supplied image request for non-empty bytes, a 50 MB cap and an "image/" content
 * type, then writes the bytes to a uniquely named file in a caller-chosen directory. The staged
 * file is held open read-only while BoundedImageIngressPolicy inspects it, and only an accepted
 * file is handed, by path, to the caller's import delegate. Rejected input comes back as a failed
 * result with a message, while cancellation and I/O errors propagate as exceptions. Once acquired,
 * the lease is released on exit, and the staged file is deleted unless the import delegate reports
 * success.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.Services.Bridges;

/// <summary>
/// Validates browser-originated image bytes and stages them in a private file before they
/// enter the existing image-catalog import path.
/// </summary>
internal static class BrowserBridgeImageIngress
{
    /// <summary>
    /// Cap on the cleaned base name before "_browser" is appended, so a 200-character name is cut
    /// to 120.
    /// </summary>
    private const int MaximumBaseNameCharacters = 120;

    internal static async Task<BrowserBridgeImportResult> ValidateStageAndImportAsync(
        BrowserBridgeImport request,
        Func<string> destinationDirectoryFactory,
        Func<BrowserBridgeImport, string, Task<BrowserBridgeImportResult>> importValidatedImage,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(destinationDirectoryFactory);
        ArgumentNullException.ThrowIfNull(importValidatedImage);

        byte[] bytes = request.Bytes;
        // Null or zero-length bytes are rejected before any directory is created.
        if (bytes == null || bytes.Length <= 0)
        {
            return new BrowserBridgeImportResult(false, "The browser supplied an empty image.");
        }
        // 50 * 1024 * 1024 is 52,428,800 bytes; exactly that size passes and one byte more is
        // rejected.
        if (request.Bytes.Length > 50 * 1024 * 1024)
        {
            return new BrowserBridgeImportResult(false, "Images are limited to 50 MB.");
        }
        // This is only a prefix check, so types such as "image/svg+xml" pass here and are staged
        // with the ".png" fallback extension.
        if (string.IsNullOrWhiteSpace(request.ContentType) ||
            !request.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return new BrowserBridgeImportResult(false, "The selected resource is not an image.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The factory is called only after the cheap checks pass, and CreateDirectory does nothing
        // when the directory already exists.
        string destinationDirectory = destinationDirectoryFactory();
        Directory.CreateDirectory(destinationDirectory);
        string baseName = SafeBaseName(request.FileName);
        string extension = ExtensionForContentType(request.ContentType);
        string? stagedPath = null;
        FileStream? stagingLease = null;
        // Set only from the import result, so any exception or rejection leaves it false and the
        // finally block deletes the staged file.
        bool retainStagedFile = false;
        try
        {
            (stagedPath, stagingLease) = await StageBytesAsync(
                    destinationDirectory,
                    baseName,
                    extension,
                    request.Bytes,
                    cancellationToken)
                .ConfigureAwait(false);

            bool isSafeDecodedImage = await BoundedImageIngressPolicy
                .IsSafeDecodedImageAsync(
                    stagedPath,
                    cancellationToken,
                    65535,
                    67108864L)
                .ConfigureAwait(false);
            if (!isSafeDecodedImage)
            {
                return new BrowserBridgeImportResult(
                    false,
                    "The image format or decoded dimensions exceed InRef's safe limits.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            BrowserBridgeImportResult result = await importValidatedImage(request, stagedPath)
                .ConfigureAwait(false);
            // On success the file stays on disk, because the import delegate was given its path.
            retainStagedFile = result.Succeeded;
            return result;
        }
        finally
        {
            // The lease handle was opened without delete sharing, so it is closed before deletion
            // is attempted.
            if (stagingLease != null)
            {
                await stagingLease.DisposeAsync().ConfigureAwait(false);
            }

            // The staging file is kept only after a successful import.
            if (!retainStagedFile && !string.IsNullOrWhiteSpace(stagedPath))
            {
                DeleteBestEffort(stagedPath);
            }
        }
    }

    /// <summary>
    /// Opens with CreateNew so an existing file is never overwritten, writes and closes, then
    /// reopens read-only as the lease. At most 10,000 fresh names are tried.
    /// </summary>
    private static async Task<(string Path, FileStream Lease)> StageBytesAsync(
        string destinationDirectory,
        string baseName,
        string extension,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        const int maximumNameCreationAttempts = 10_000;
        for (int attempt = 0; attempt < maximumNameCreationAttempts; attempt++)
        {
            // The "N" format gives 32 hex digits, producing names like "cat_browser_<32 hex>.png".
            string suffix = "_" + Guid.NewGuid().ToString("N");
            string stagedPath = Path.Combine(
                destinationDirectory,
                baseName + suffix + extension);
            FileStream? writer = null;
            bool createdStagingFile = false;
            try
            {
                writer = new FileStream(
                    stagedPath,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    bufferSize: 64 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Marks that the name was claimed, so an IOException during the write is not
                // mistaken for a name collision.
                createdStagingFile = true;
                await writer.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);

                // Read sharing lets the decoder re-open the staged file while the lease
                // keeps other processes from rewriting it.
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The writer must close first, because the lease's FileShare.Read would refuse a
                // handle still open for writing.
                await writer.DisposeAsync().ConfigureAwait(false);
                writer = null;
                FileStream stagingLease = new(
                    stagedPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1,
                    FileOptions.SequentialScan);
                return (stagedPath, stagingLease);
            }
            catch (IOException) when (!createdStagingFile && File.Exists(stagedPath))
            {
                // Another writer already owns this name; try a fresh one.
                continue;
            }
            catch (Exception)
            {
                // Any other failure, including cancellation, closes the writer and removes the
                // path before rethrowing.
                if (writer != null)
                {
                    await writer.DisposeAsync().ConfigureAwait(false);
                }
                DeleteBestEffort(stagedPath);
                throw;
            }
        }

        // Reached only when every attempt found its name already taken.
        throw new IOException("InRef could not reserve a unique browser-image staging path.");
    }

    private static string SafeBaseName(string? fileName)
    {
        string raw;
        try
        {
            // Any parsing exception falls back to an empty name, which later becomes the default.
            raw = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        }
        catch
        {
            raw = string.Empty;
        }

        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            raw = raw.Replace(invalid, '_');
        }

        // Both null input and a name made only of dots and spaces end up as
        // "BrowserImage_browser".
        raw = raw.Trim().TrimEnd('.', ' ');
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = "BrowserImage";
        }
        if (raw.Length > MaximumBaseNameCharacters)
        {
            // Truncation can expose new trailing dots or spaces, hence the second trim.
            raw = raw[..MaximumBaseNameCharacters].TrimEnd('.', ' ');
        }

        return raw + "_browser";
    }

    private static string ExtensionForContentType(string contentType)
    {
        // Parameters are dropped and case folded, so "Image/PNG; q=1" maps to ".png".
        string mediaType = contentType.Split(';', 2)[0].Trim().ToLowerInvariant();
        return mediaType switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            "image/tiff" => ".tif",
            _ => ".png"
        };
    }

    /// <summary>
    /// Errors are swallowed so cleanup never replaces the original exception or result.
    /// </summary>
    private static void DeleteBestEffort(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
