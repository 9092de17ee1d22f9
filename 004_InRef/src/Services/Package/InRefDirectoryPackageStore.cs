namespace InRef.Services.Package;

/// <summary>
/// A package kept unpacked as a folder: the folder stands for the board and holds its document as
/// board.json, the same entry name a legacy zip package uses.
/// </summary>
internal static class InRefDirectoryPackageStore
{
    public static bool IsDirectoryPackagePath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && File.Exists(GetDocumentPath(path));

    public static string GetDocumentPath(string packagePath) => Path.Combine(packagePath, InRefProjectFormat.BoardEntry);
}
