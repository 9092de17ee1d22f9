using InRef.Models;

namespace InRef.Services.Package;

/// <summary>Reads the board document of a package (packed, legacy zip or autosave) for opening.</summary>
internal static class InRefPackageDocumentStore
{
    public static BoardDocument Load(string path) => InRefProjectFormat.Load(path);
}
