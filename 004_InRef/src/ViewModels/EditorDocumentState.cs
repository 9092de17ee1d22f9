/*
 * Holds the editor's open board tabs and the active one, exposing a derived count, a 1-based index
 * and summary text for binding. ActiveBoardTabChanged is raised with the old and new tabs after
 * the property notifications. RecentFileEntry wraps one recent-file path, made absolute on
 * construction, and derives a display name, file name and folder from it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class EditorDocumentState : ObservableObject
{
    private BoardTabViewModel? _activeBoardTab;

    public ObservableCollection<BoardTabViewModel> BoardTabs { get; } = new();

    public BoardTabViewModel? ActiveBoardTab
    {
        get => _activeBoardTab;
        set
        {
            // Assigning the same tab again raises nothing.
            if (ReferenceEquals(_activeBoardTab, value))
            {
                return;
            }

            var oldTab = _activeBoardTab;
            _activeBoardTab = value;
            Raise(nameof(ActiveBoardTab));
            Raise(nameof(BoardTabCount));
            Raise(nameof(ActiveBoardTabIndex));
            Raise(nameof(ActiveBoardTabSummary));
            // Listeners get both tabs only after the bindings have been told of the change.
            ActiveBoardTabChanged?.Invoke(this, new ActiveBoardTabChangedEventArgs(oldTab, value));
        }
    }

    public int BoardTabCount => BoardTabs.Count;

    /// <summary>
    /// One-based for display, and 0 when no tab is active or the active tab is not in BoardTabs.
    /// Example: three tabs with the second active gives 2, so the summary reads "Document 2/3".
    /// </summary>
    public int ActiveBoardTabIndex
    {
        get
        {
            if (_activeBoardTab == null)
            {
                return 0;
            }

            var index = BoardTabs.IndexOf(_activeBoardTab);
            return index >= 0 ? index + 1 : 0;
        }
    }

    public string ActiveBoardTabSummary => BoardTabCount > 0
        ? $"Document {ActiveBoardTabIndex}/{BoardTabCount}"
        : "No documents";

    public event EventHandler<ActiveBoardTabChangedEventArgs>? ActiveBoardTabChanged;

    /// <summary>
    /// Nothing here watches BoardTabs for changes, so the derived count, index and summary refresh
    /// only through this method or a change of active tab.
    /// </summary>
    public void RefreshDocumentBindings()
    {
        Raise(nameof(BoardTabs));
        Raise(nameof(BoardTabCount));
        Raise(nameof(ActiveBoardTabIndex));
        Raise(nameof(ActiveBoardTabSummary));
    }

    public sealed class ActiveBoardTabChangedEventArgs : EventArgs
    {
        public ActiveBoardTabChangedEventArgs(BoardTabViewModel? oldTab, BoardTabViewModel? newTab)
        {
            OldTab = oldTab;
            NewTab = newTab;
        }

        public BoardTabViewModel? OldTab { get; }

        public BoardTabViewModel? NewTab { get; }
    }
}

/// <summary>Represents one entry in the File > Recent Files menu.</summary>
public sealed class RecentFileEntry
{
    public RecentFileEntry(string? fullPath)
    {
        // Blank input becomes empty, which DisplayName shows as "Untitled".
        FullPath = string.IsNullOrWhiteSpace(fullPath)
            ? string.Empty
            : Path.GetFullPath(fullPath);
    }

    public string FullPath { get; }

    public string DisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(FullPath))
            {
                return "Untitled";
            }

            // Example: "moodboard.inref" gives "moodboard". A file named only ".inref" has an
            // empty name without its extension, so the full file name is shown instead.
            var fileName = Path.GetFileNameWithoutExtension(FullPath);
            return string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(FullPath) : fileName;
        }
    }

    public string FileName => string.IsNullOrWhiteSpace(FullPath) ? string.Empty : Path.GetFileName(FullPath);

    /// <summary>
    /// GetDirectoryName returns null for a root path, which becomes empty.
    /// </summary>
    public string DirectoryPath => string.IsNullOrWhiteSpace(FullPath)
        ? string.Empty
        : Path.GetDirectoryName(FullPath) ?? string.Empty;

    public override string ToString() => DisplayName;
}
