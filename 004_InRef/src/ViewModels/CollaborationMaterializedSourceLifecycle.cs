/*
 * Detaches an item from a collaboration-materialized file, but only when the stored path matches
 * the expected one. Packed hints that point at the same file are cleared as well. The missing flag
 * is then recomputed and a change notification is raised.
 */
namespace InRef.ViewModels;

internal static class CollaborationMaterializedSourceLifecycle
{
    public static bool TryClear(ImageItemViewModel item, string expectedPath)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only expectedPath is normalized with GetFullPath; the stored path is compared as it
        // stands and case-insensitively, so a stored relative path never matches.
        if (string.IsNullOrWhiteSpace(expectedPath)
            || !string.Equals(item.CollaborationMaterializedPath, Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The old value is captured before it is cleared so the hint checks below can still
        // compare against it.
        string previous = item.CollaborationMaterializedPath;
        item.CollaborationMaterializedPath = string.Empty;
        if (string.Equals(item.PackedSourcePathHint, previous, StringComparison.OrdinalIgnoreCase))
        {
            item.PackedSourcePathHint = string.Empty;
        }
        if (string.Equals(item.PackedVideoMaterializedPath, previous, StringComparison.OrdinalIgnoreCase))
        {
            item.PackedVideoMaterializedPath = string.Empty;
        }
        if (string.Equals(item.PackedModelMaterializedPath, previous, StringComparison.OrdinalIgnoreCase))
        {
            item.PackedModelMaterializedPath = string.Empty;
        }
        if (string.Equals(item.PackedAudioMaterializedPath, previous, StringComparison.OrdinalIgnoreCase))
        {
            item.PackedAudioMaterializedPath = string.Empty;
        }
        // The item counts as missing only if it has no path, no packed package, and is not a video
        // with a URL.
        item.IsMissing = string.IsNullOrWhiteSpace(item.Path)
            && string.IsNullOrWhiteSpace(item.PackedPackagePath)
            && (item.Kind != ImageItemViewModel.BoardObjectKind.Video || string.IsNullOrWhiteSpace(item.VideoUrl));
        item.NotifyCollaborationMaterializedSourceChanged();
        return true;
    }
}
