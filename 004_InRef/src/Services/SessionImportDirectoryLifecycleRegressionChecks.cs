namespace InRef.Services;

/// <summary>
/// Checks the session import folder that dropped and pasted files are copied into: it is made on
/// first use, it deletes only files it owns, and disposing it removes the session's copies.
/// </summary>
internal static class SessionImportDirectoryLifecycleRegressionChecks
{
    internal static void Run()
    {
        string fixture = Path.Combine(Path.GetTempPath(), "InRef-session-import-check-" + Guid.NewGuid().ToString("N"));
        string sessions = Path.Combine(fixture, "sessions");
        string outside = Path.Combine(fixture, "outside.jpg");
        Directory.CreateDirectory(fixture);
        File.WriteAllText(outside, "not a session import");
        try
        {
            string root;
            string owned;
            using (var lifecycle = new SessionImportDirectoryLifecycle(sessions))
            {
                Require(!Directory.Exists(sessions), "The session import folder was created before it was needed.");
                root = Path.GetFullPath(lifecycle.GetOrCreateRoot());
                Require(Directory.Exists(root) && IsWithin(root, sessions), "The session import folder was not created under its root.");
                Require(string.Equals(Path.GetFullPath(lifecycle.GetOrCreateRoot()), root, StringComparison.OrdinalIgnoreCase),
                    "A second request made a different session import folder.");

                owned = Path.Combine(root, "import.jpg");
                File.WriteAllText(owned, "session import");
                Require(lifecycle.OwnsPath(owned), "A file in the session import folder was not recognised as owned.");
                Require(!lifecycle.OwnsPath(outside) && !lifecycle.OwnsPath(Path.Combine(root, "..", "..", "outside.jpg")),
                    "A file outside the session import folder was treated as owned.");

                lifecycle.TryDeleteOwnedFile(outside);
                Require(File.Exists(outside), "A file outside the session was deleted.");
                lifecycle.TryDeleteOwnedFile(owned);
                Require(!File.Exists(owned), "An owned session import was not deleted.");
                File.WriteAllText(owned, "left for disposal");
            }

            Require(!File.Exists(owned) && !Directory.Exists(root), "Disposing the session left its imports behind.");
            Require(File.Exists(outside), "Disposing the session deleted a file it did not own.");
        }
        finally
        {
            try { Directory.Delete(fixture, recursive: true); } catch { }
        }
    }

    private static bool IsWithin(string path, string root)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(path, fullRoot, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
