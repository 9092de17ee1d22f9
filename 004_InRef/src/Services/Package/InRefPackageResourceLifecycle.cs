using System.Runtime.CompilerServices;
using InRef.Models.Assets;
using InRef.ViewModels;

namespace InRef.Services.Package;

/// <summary>
/// Tracks which packages each open board reads media from, so a package's cached media is released
/// only when the last board using it closes (two tabs over one package share it). Paths are kept as
/// normalised full paths.
/// </summary>
internal static class InRefPackageResourceLifecycle
{
    private static readonly ConditionalWeakTable<BoardViewModel, HashSet<string>> PackagesByBoard = new();

    /// <summary>Records that the board reads from the package and registers the package's catalog for media lookups.</summary>
    public static void RegisterCatalog(BoardViewModel board, string? packagePath, IEnumerable<PackedAssetRecord>? assets)
    {
        if (board is null || string.IsNullOrWhiteSpace(packagePath))
            return;
        var fullPath = Path.GetFullPath(packagePath);
        var paths = PackagesByBoard.GetOrCreateValue(board);
        lock (paths)
            paths.Add(fullPath);
        InRefPackageMediaSource.RegisterCatalog(fullPath, assets);
    }

    /// <summary>The packages the closing board registered that no other open tab's board still uses.</summary>
    public static IReadOnlyList<string> GetUnreferencedPaths(BoardViewModel closingBoard, IEnumerable<BoardTabViewModel> openTabs)
    {
        if (closingBoard is null || !PackagesByBoard.TryGetValue(closingBoard, out var closingPaths))
            return [];

        var stillUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var board in (openTabs ?? []).Select(tab => tab?.Board).Where(board => board is not null && !ReferenceEquals(board, closingBoard)))
        {
            if (PackagesByBoard.TryGetValue(board!, out var paths))
            {
                lock (paths)
                    stillUsed.UnionWith(paths);
            }
            if (!string.IsNullOrWhiteSpace(board!.FilePath))
                stillUsed.Add(Path.GetFullPath(board.FilePath));
        }

        lock (closingPaths)
            return closingPaths.Where(path => !stillUsed.Contains(path)).ToList();
    }
}
