/*
 * Builds a throwaway temp fixture holding a sessions root and a sibling outside folder with a keep
 * file, then creates two sessions and checks that they are distinct direct children of the root.
 * Deletions aimed at the outside folder, at the root itself or at null must leave everything in
 * place, and releasing one session's lock must let its folder and media be deleted without
 * touching the other. A failed check throws InvalidOperationException, and the fixture is removed
 * in every case.
 */
namespace InRef.Services.Package;

/// <summary>
/// Checks the per-session folders that decrypted media is written to: each session gets its own
/// folder under the root, and deleting a session never reaches outside that root.
/// </summary>
internal static class EncryptedMediaSessionDirectoryPolicyRegressionChecks
{
    internal static void Run()
    {
        string fixture = Path.Combine(Path.GetTempPath(), "InRef-encrypted-session-check-" + Guid.NewGuid().ToString("N"));
        string root = Path.Combine(fixture, "sessions");
        string outside = Path.Combine(fixture, "outside");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "keep.bin"), "not a session");
        try
        {
            var first = EncryptedMediaSessionDirectoryPolicy.CreateSession(root);
            // The second CreateSession sweeps abandoned folders, but the first session still holds
            // its lock, so its folder survives the sweep.
            var second = EncryptedMediaSessionDirectoryPolicy.CreateSession(root);
            try
            {
                Require(Directory.Exists(first.Directory) && Directory.Exists(second.Directory),
                    "A media session folder was not created.");
                Require(!string.Equals(Path.GetFullPath(first.Directory), Path.GetFullPath(second.Directory), StringComparison.OrdinalIgnoreCase),
                    "Two media sessions shared one folder.");
                Require(string.Equals(Path.GetDirectoryName(Path.GetFullPath(first.Directory)), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase),
                    "A media session folder was not created directly under its root.");

                // Each of these returns false: outside and root both have the fixture as parent
                // rather than root, and null is rejected up front.
                EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(root, outside);
                EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(root, root);
                EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(root, null);
                Require(File.Exists(Path.Combine(outside, "keep.bin")) && Directory.Exists(second.Directory),
                    "Deleting a session reached outside its own session folder.");

                File.WriteAllText(Path.Combine(first.Directory, "media.bin"), "decrypted");
                // The lock is opened with FileShare.None, so deleting the folder while it is held
                // would fail; disposing it also removes the lock file through DeleteOnClose.
                first.LifetimeLock?.Dispose();
                EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(root, first.Directory);
                Require(!Directory.Exists(first.Directory), "A released media session folder was not deleted.");
                Require(Directory.Exists(second.Directory), "Deleting one media session removed another.");
            }
            finally
            {
                // Disposing first's lock a second time is harmless and covers a failure thrown
                // before it was released above.
                first.LifetimeLock?.Dispose();
                second.LifetimeLock?.Dispose();
                EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(root, second.Directory);
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the exception from a failed check.
            try { Directory.Delete(fixture, recursive: true); } catch { }
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
