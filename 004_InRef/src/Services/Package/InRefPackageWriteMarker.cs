using System.Text.Json;

namespace InRef.Services.Package;

/// <summary>
/// A small file beside a package ("x.inref.pending-write") that exists while a write is under way.
/// Complete() removes it; a write that throws leaves it behind, and InRefPackageValidator then
/// reports the interrupted write.
/// </summary>
internal sealed class InRefPackageWriteMarker : IDisposable
{
    private readonly string _markerPath;

    private InRefPackageWriteMarker(string markerPath) => _markerPath = markerPath;

    public static string GetMarkerPath(string packagePath) => Path.GetFullPath(packagePath) + ".pending-write";

    public static InRefPackageWriteMarker Begin(string packagePath, InRefPackageSaveKind saveKind, string? basePackagePath)
    {
        var marker = new InRefPackageWriteMarker(GetMarkerPath(packagePath));
        File.WriteAllText(marker._markerPath, JsonSerializer.Serialize(new
        {
            SaveKind = saveKind.ToString(),
            BasePackagePath = basePackagePath,
            StartedUtc = DateTime.UtcNow
        }));
        return marker;
    }

    public void Complete()
    {
        File.Delete(_markerPath);
    }

    /// <summary>Holds no handle; a marker that Complete() did not remove stays as the sign of an interrupted write.</summary>
    public void Dispose()
    {
    }
}
