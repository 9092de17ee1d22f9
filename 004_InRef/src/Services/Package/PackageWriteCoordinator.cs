using InRef.Models;

namespace InRef.Services.Package;

internal static class PackageWriteCoordinator
{
    /// <summary>
    /// Reads the board as last committed to disk, for comparing against in-memory state; false when
    /// the path holds no readable packed package.
    /// </summary>
    public static bool TryReadDurableDocumentForProjection(string packagePath, out BoardDocument document)
    {
        document = null!;
        try
        {
            if (!File.Exists(packagePath) || !InRefPackageReader.IsPackedPackage(packagePath))
                return false;
            document = InRefPackageReader.ReadDocument(packagePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
