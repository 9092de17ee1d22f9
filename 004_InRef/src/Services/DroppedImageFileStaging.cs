/*
 * Copies dropped image files into the session import directory when they look short-lived, so
 * later work reads a stable snapshot instead of the original. Prepare walks the dropped paths once
 * and fills Paths, mapping each source to itself, to a session copy, or to null when copying
 * failed, and sets HadFailures. Every copy it creates goes into a private owned set. Dispose asks
 * the supplied callback which of those copies are still referenced and deletes the rest through
 * the session import lifecycle. If Prepare throws anything other than an IO or access error, it
 * disposes the staging before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace InRef.Services;

/// <summary>
/// Keeps a completed drop request tied to a session-owned snapshot instead of a temporary source file.
/// </summary>
internal sealed class DroppedImageFileStaging : IDisposable
{
    private readonly SessionImportDirectoryLifecycle _sessionImports;
    private readonly Func<HashSet<string>, HashSet<string>> _findReferencedImports;
    /// <summary>
    /// Holds only the copies this instance created, so Dispose can never delete a file it did not
    /// make; comparison is case-insensitive, like Paths.
    /// </summary>
    private readonly HashSet<string> _ownedPaths = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>
    /// Holds one entry per accepted source. The value is the same path, a session copy, or null
    /// after a failed copy. Sources that differ only in case count as repeats and are skipped.
    /// </summary>
    internal Dictionary<string, string> Paths { get; } = new(StringComparer.OrdinalIgnoreCase);
    private DroppedImageFileStaging(
        SessionImportDirectoryLifecycle sessionImports,
        Func<HashSet<string>, HashSet<string>> findReferencedImports)
    {
        _sessionImports = sessionImports;
        _findReferencedImports = findReferencedImports;
    }
    internal bool HadFailures { get; private set; }

    internal static DroppedImageFileStaging Prepare(
        IDataObject data,
        IEnumerable<string> files,
        SessionImportDirectoryLifecycle sessionImports,
        Func<string, bool> isSupportedImagePath,
        Func<HashSet<string>, HashSet<string>> findReferencedImports)
    {
        var staging = new DroppedImageFileStaging(sessionImports, findReferencedImports);
        try
        {
            // When the drop carries HTML with an image element (read up to 4 MiB) or a public
            // http(s) URL candidate, every file not owned by the session is copied. Otherwise only
            // files under the temp or internet-cache folders are copied.
            bool canCacheExpiringList = BrowserImageClipboardParser.HasImageElement(
                    data.GetDataPresent(DataFormats.Html)
                        ? ClipboardNativePayloadService.ReadDataAsString(
                            data.GetData(DataFormats.Html),
                            4 * 1024 * 1024)
                        : null)
                || ClipboardExternalInputPolicy.TryValidatePublicHttpUri(
                    BrowserImageClipboardParser.ReadUrlCandidate(data),
                    out _);

            foreach (var file in files)
            {
                // Unsupported paths and repeats get no entry at all.
                if (!isSupportedImagePath(file) || staging.Paths.ContainsKey(file))
                    continue;
                // Since && binds tighter than ||, session-owned files always map to themselves.
                // Other files map to themselves only when there is no browser signal and they lie
                // outside the temp folders.
                if (sessionImports.OwnsPath(file) || !canCacheExpiringList && !IsTemporaryDroppedImage(file))
                {
                    staging.Paths.Add(file, file);
                    continue;
                }

                string? copiedPath = null;
                try
                {
                    // FileShare.Delete lets the source's owner remove it while it is being read.
                    // The length is sampled once here and used below to detect changes.
                    using var source = new FileStream(
                        file,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Delete);
                    var expectedLength = source.Length;
                    if (expectedLength <= 0)
                        throw new IOException("The dropped image is empty.");
                    var target = UniquePath(sessionImports.GetOrCreateRoot(), file);
                    // CreateNew fails if a file appears at the chosen name after UniquePath
                    // checked it; that IOException lands in the catch like any other copy failure.
                    using (var destination = new FileStream(
                        target,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        copiedPath = target;
                        // The copy is recorded as owned as soon as it exists, so a later failure
                        // or Dispose can remove it.
                        staging._ownedPaths.Add(copiedPath);
                        var buffer = new byte[64 * 1024];
                        long totalBytesRead = 0;
                        int bytesRead;
                        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalBytesRead += bytesRead;
                            // A source that grows past its sampled length, or ends short of it,
                            // fails the copy; for example, with 100 bytes expected, reading 120
                            // throws.
                            if (totalBytesRead > expectedLength)
                                throw new IOException("The dropped image changed during import.");
                            destination.Write(buffer, 0, bytesRead);
                        }
                        if (totalBytesRead != expectedLength)
                            throw new IOException("The dropped image was incomplete during import.");
                    }
                    staging.Paths.Add(file, copiedPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The partial copy is deleted, but the source still gets a null entry so
                    // callers can see it failed.
                    if (copiedPath is not null)
                        sessionImports.TryDeleteOwnedFile(copiedPath);
                    staging.Paths.Add(file, null);
                    staging.HadFailures = true;
                    AppLog.Warn("BrowserImageDrop", "Could not preserve the dropped image original.", ex);
                }
            }

            return staging;
        }
        catch
        {
            // Disposing here removes any copies made so far that the callback does not report as
            // referenced.
            staging.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Tries name.ext, then name_1.ext up to name_9999.ext, and returns the first that does not
    /// exist; for example, photo.png with photo.png and photo_1.png present gives photo_2.png.
    /// After 10,000 tries it falls back to a GUID suffix.
    /// </summary>
    private static string UniquePath(string directory, string source)
    {
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        for (var index = 0; index < 10_000; index++)
        {
            var suffix = index == 0 ? string.Empty : "_" + index;
            var candidate = Path.Combine(directory, name + suffix + extension);
            if (!File.Exists(candidate)) return candidate;
        }

        return Path.Combine(directory, name + "_" + Guid.NewGuid().ToString("N") + extension);
    }

    private static bool IsTemporaryDroppedImage(string source)
    {
        var tempPath = Path.GetTempPath();
        var internetCachePath = Environment.GetFolderPath(
            Environment.SpecialFolder.InternetCache);
        return IsBelowDirectory(source, tempPath)
            || IsBelowDirectory(source, internetCachePath);
    }

    /// <summary>
    /// Compares full paths with a separator appended to the trimmed directory, so C:\Temp2\a.png
    /// does not count as under C:\Temp. A blank directory gives false.
    /// </summary>
    private static bool IsBelowDirectory(string path, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return fullPath.StartsWith(
            fullDirectory + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        if (_ownedPaths.Count == 0)
            return;

        HashSet<string> referenced;
        try
        {
            // The callback gets the owned set and returns the paths still in use. If it throws,
            // nothing is deleted.
            referenced = _findReferencedImports(_ownedPaths);
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                "BrowserImageDrop",
                "Could not inspect retained image imports for cleanup.",
                ex);
            return;
        }

        foreach (var path in _ownedPaths)
        {
            if (!referenced.Contains(path))
                _sessionImports.TryDeleteOwnedFile(path);
        }
    }
}
