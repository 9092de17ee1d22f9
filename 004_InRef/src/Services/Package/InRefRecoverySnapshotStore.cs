namespace InRef.Services.Package;

/// <summary>
/// Where the autosave (recovery) snapshots of saved boards live and how a snapshot finds its base
/// package. A saved board "x.inref" autosaves beside itself as "x.inref.autosave"; older builds
/// wrote "x.autosave", which is still found and cleaned up. A snapshot's metadata stores its base
/// package by file name when both lie in one folder, so the pair can be moved together.
/// </summary>
internal static class InRefRecoverySnapshotStore
{
    private const string AutosaveSuffix = ".autosave";

    public static bool IsRecoveryPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        Path.GetFileName(path.Trim()).EndsWith(AutosaveSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The snapshot path a saved board autosaves to; an opened snapshot keeps writing to itself.</summary>
    public static string GetAutosavePathForBoard(string boardPath)
    {
        var fullPath = Path.GetFullPath(boardPath);
        if (IsRecoveryPath(fullPath))
            return fullPath;
        return fullPath.EndsWith(InRefProjectFormat.Extension, StringComparison.OrdinalIgnoreCase)
            ? fullPath + AutosaveSuffix
            : fullPath + InRefProjectFormat.Extension + AutosaveSuffix;
    }

    /// <summary>The newest existing snapshot of a board (current or older name), else the current name.</summary>
    public static string GetPreferredAutosavePath(string boardPath)
    {
        var existing = GetCandidatePaths(boardPath)
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        return existing ?? GetAutosavePathForBoard(boardPath);
    }

    /// <summary>Deletes every snapshot of the board; a file that can't be deleted is left for the next save.</summary>
    public static void DeleteAutosavesForBoard(string boardPath)
    {
        if (string.IsNullOrWhiteSpace(boardPath) || IsRecoveryPath(boardPath))
            return;
        foreach (var candidate in GetCandidatePaths(boardPath))
        {
            try
            {
                if (File.Exists(candidate))
                    File.Delete(candidate);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The form of the base package path stored in a snapshot's metadata.</summary>
    public static string? PrepareStoredBasePackagePath(string autosavePath, string? basePackagePath)
    {
        if (string.IsNullOrWhiteSpace(basePackagePath))
            return null;
        var fullBase = Path.GetFullPath(basePackagePath);
        var autosaveDirectory = Path.GetDirectoryName(Path.GetFullPath(autosavePath));
        return string.Equals(Path.GetDirectoryName(fullBase), autosaveDirectory, StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(fullBase)
            : fullBase;
    }

    /// <summary>
    /// The full path of a snapshot's base package, from the stored path (a bare name is taken
    /// beside the snapshot); null when the snapshot was written whole and has no base.
    /// </summary>
    public static string? ResolveBasePackagePath(string packagePath, InRefPackageMetadata metadata)
    {
        var stored = metadata?.BasePackagePath;
        if (string.IsNullOrWhiteSpace(stored))
            return null;
        var directory = Path.GetDirectoryName(Path.GetFullPath(packagePath)) ?? string.Empty;
        return Path.GetFullPath(Path.IsPathRooted(stored) ? stored : Path.Combine(directory, stored));
    }

    private static IEnumerable<string> GetCandidatePaths(string boardPath)
    {
        var current = GetAutosavePathForBoard(boardPath);
        yield return current;
        var older = Path.ChangeExtension(Path.GetFullPath(boardPath), AutosaveSuffix);
        if (!string.Equals(older, current, StringComparison.OrdinalIgnoreCase))
            yield return older;
    }
}
