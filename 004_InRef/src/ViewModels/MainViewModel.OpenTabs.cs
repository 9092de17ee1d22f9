namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The open tab whose board was loaded from or saved to this file (full paths, any case).</summary>
    private bool TryResolveOpenTab(string filePath, out BoardTabViewModel tab)
    {
        tab = null!;
        if (string.IsNullOrWhiteSpace(filePath))
            return false;
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(filePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        foreach (var candidate in BoardTabs)
        {
            var boardPath = candidate.Board.FilePath;
            if (string.IsNullOrWhiteSpace(boardPath))
                continue;
            try
            {
                if (string.Equals(Path.GetFullPath(boardPath), fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    tab = candidate;
                    return true;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed stored path matches nothing.
            }
        }

        return false;
    }

    /// <summary>
    /// True when the board saved at documentPath already holds this linked-folder group; an
    /// unreadable document counts as not holding it, so the merge is saved.
    /// </summary>
    private static bool ContainsLinkedGroupInSavedDocument(string documentPath, ImageItemViewModel group)
    {
        try
        {
            var document = Services.Package.InRefPackageDocumentStore.Load(documentPath);
            return document.Items?.Any(item => item?.Id == group.Id) == true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
