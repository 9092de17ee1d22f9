/*
 * Carries requests to link folders into the asset library and reports the outcome. A request lists
 * folder paths, and subdirectories are included by default. The result uses two factories:
 * Completed marks success and records how many folders are linked and how many items were added,
 * removed and updated, while Rejected leaves Success false and records a failure kind.
 */
namespace InRef.Models.AssetLibrary;

public sealed class LinkedFolderRequest
{
    public int SchemaVersion { get; init; } = 1;

    public IReadOnlyList<string> FolderPaths { get; init; } = Array.Empty<string>();

    public bool IncludeSubdirectories { get; init; } = true;
}

public sealed class LinkedFolderOperationResult
{
    public bool Success { get; init; }

    public LinkedFolderFailureKind FailureKind { get; init; }

    public string Message { get; init; } = string.Empty;

    public int LinkedFolderCount { get; init; }

    public int AddedItemCount { get; init; }

    public int RemovedItemCount { get; init; }

    public int UpdatedItemCount { get; init; }

    /// <summary>
    /// The item counts default to zero, so a caller only passes the counts that changed.
    /// </summary>
    public static LinkedFolderOperationResult Completed(
        string message,
        int linkedFolderCount,
        int addedItemCount = 0,
        int removedItemCount = 0,
        int updatedItemCount = 0) =>
        new()
        {
            Success = true,
            Message = message,
            LinkedFolderCount = linkedFolderCount,
            AddedItemCount = addedItemCount,
            RemovedItemCount = removedItemCount,
            UpdatedItemCount = updatedItemCount
        };

    /// <summary>
    /// The item counts stay at zero on rejection, though a linked folder count can still be
    /// reported.
    /// </summary>
    public static LinkedFolderOperationResult Rejected(
        LinkedFolderFailureKind failureKind,
        string message,
        int linkedFolderCount = 0) =>
        new()
        {
            FailureKind = failureKind,
            Message = message,
            LinkedFolderCount = linkedFolderCount
        };
}
