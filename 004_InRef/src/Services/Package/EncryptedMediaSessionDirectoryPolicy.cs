using System.IO;

namespace InRef.Services.Package;

/// <summary>
/// Per-session temp folders for media decrypted out of encrypted packages. A session folder holds
/// a lock file opened exclusively for the session's lifetime; a folder whose lock nobody holds was
/// left by a process that ended, and its plaintext is removed when the next session starts.
/// </summary>
internal static class EncryptedMediaSessionDirectoryPolicy
{
    private const string LockFileName = ".session.lock";

    internal sealed record Session(string Directory, FileStream LifetimeLock);

    public static Session CreateSession(string sessionsRoot)
    {
        var root = Path.GetFullPath(sessionsRoot);
        System.IO.Directory.CreateDirectory(root);
        DeleteAbandonedSessions(root);
        var directory = Path.Combine(root, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        System.IO.Directory.CreateDirectory(directory);
        var lifetimeLock = new FileStream(
            Path.Combine(directory, LockFileName),
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            1,
            FileOptions.DeleteOnClose);
        return new Session(directory, lifetimeLock);
    }

    /// <summary>
    /// Deletes a session folder, but only a direct child of the sessions root that is not a link.
    /// Call it after the session's lifetime lock is released.
    /// </summary>
    public static bool TryDeleteSession(string sessionsRoot, string? sessionDirectory)
    {
        if (string.IsNullOrWhiteSpace(sessionDirectory)) return false;
        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionsRoot));
            var directory = new DirectoryInfo(Path.GetFullPath(sessionDirectory));
            if (!string.Equals(directory.Parent?.FullName is { } parent ? Path.TrimEndingDirectorySeparator(parent) : null,
                    root, StringComparison.OrdinalIgnoreCase) ||
                !directory.Exists ||
                (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
            directory.Delete(recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static void DeleteAbandonedSessions(string root)
    {
        foreach (var directory in new DirectoryInfo(root).EnumerateDirectories())
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            var lockPath = Path.Combine(directory.FullName, LockFileName);
            try
            {
                // Opening the lock exclusively only succeeds when its session has ended.
                if (File.Exists(lockPath))
                {
                    using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                // A folder without its lock may be a session that is being created right now.
                else if (DateTime.UtcNow - directory.CreationTimeUtc < TimeSpan.FromMinutes(1))
                {
                    continue;
                }
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            TryDeleteSession(root, directory.FullName);
        }
    }
}
