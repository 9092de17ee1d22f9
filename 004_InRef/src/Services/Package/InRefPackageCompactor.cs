using InRef.Models;

namespace InRef.Services.Package;

/// <summary>
/// Rewrites a package as one fresh Compact checkpoint holding only its readable state: the append
/// chain and any interrupted tail are dropped. The package keeps its encryption (it must be
/// unlocked), and the rewrite is staged, audited and then moved over the original.
/// </summary>
internal static class InRefPackageCompactor
{
    public static void CompactInPlace(string path)
    {
        var fullPath = Path.GetFullPath(path);
        BoardDocument document = InRefPackageReader.ReadDocument(fullPath);
        InRefPackageWriter.Write(fullPath, document, new InRefPackageWriteOptions { SaveKind = InRefPackageSaveKind.Compact });
        InRefPackageMediaSource.InvalidatePackage(fullPath);
    }
}
