/*
 * Holds the sidebar state of one project: a tree of folders, the boards inside it, and the
 * file-backed details of each board. The project keeps two views of the folder tree. RootFolders
 * and each folder's ChildFolders are the tree itself, and Folders is a flat registry that is put
 * back into the tree's depth-first order after every add, remove or move. Changed events from
 * folders bubble up through OnChildChanged into NotifyChanged, and boards call
 * Project.NotifyChanged directly, so the project raises one Changed event for changes that reach
 * its record. ToRecord flattens the tree into records that carry parent ids and order numbers.
 */
using System.Collections.ObjectModel;
using System.IO;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

/// <summary>
/// Navigation state for one project.
/// </summary>
public sealed class BoardProjectViewModel : ObservableObject
{
    /// <summary>
    /// Never blank, because every write passes through NormalizeName with the fallback "Project".
    /// </summary>
    private string _title;
    private bool _isActive;
    private bool _isRenaming;
    private bool _isChoosingIcon;
    /// <summary>
    /// At most one of these two targets is non-null. Both are cleared when IsChoosingIcon turns
    /// false.
    /// </summary>
    private BoardProjectBoardViewModel _iconSelectionBoard;
    private BoardProjectFolderViewModel _iconSelectionFolder;
    /// <summary>
    /// Always a catalog id that FindById recognises, or the folder placeholder id.
    /// </summary>
    private string _iconCatalogId;

    /// <summary>The recursive folder tree in sidebar order.</summary>
    public ObservableCollection<BoardProjectFolderViewModel> Folders { get; } = [];

    /// <summary>Root-level folders and boards in sidebar order.</summary>
    public ObservableCollection<BoardProjectFolderViewModel> RootFolders { get; } = [];
    /// <summary>
    /// Boards that sit outside any folder. EnumerateBoards, BoardCount and ToRecord all list them
    /// before any folder's boards.
    /// </summary>
    public ObservableCollection<BoardProjectBoardViewModel> RootBoards { get; } = [];

    public BoardProjectViewModel(
        Guid id,
        string title,
        string projectFilePath = null,
        string iconCatalogId = null)
    {
        // An empty id is replaced with a fresh one, so every project has a non-empty Id.
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        // For example, "  Ideas " becomes "Ideas", and null or whitespace becomes "Project".
        _title = NormalizeName(title, "Project");
        ProjectFilePath = NormalizePath(projectFilePath);
        _iconCatalogId = NormalizeIconCatalogId(iconCatalogId);
    }

    public Guid Id { get; }
    public string ProjectFilePath { get; }
    /// <summary>
    /// The directory of the project file. It is empty when there is no file path or when
    /// GetDirectoryName returns null, as it does for a filesystem root.
    /// </summary>
    public string RootPath =>
        !string.IsNullOrWhiteSpace(ProjectFilePath)
            ? Path.GetDirectoryName(ProjectFilePath) ?? string.Empty
            : string.Empty;

    public string LocationText =>
        !string.IsNullOrWhiteSpace(RootPath)
            ? RootPath
            : "Project location unavailable";

    /// <summary>
    /// Builds a new snapshot list on every read: root boards first, then each folder's boards in
    /// depth-first folder order.
    /// </summary>
    public IReadOnlyList<BoardProjectBoardViewModel> AllBoards => [.. EnumerateBoards()];
    public IReadOnlyList<BoardProjectBoardViewModel> PinnedBoards =>
        [.. AllBoards.Where(static board => board.IsPinned)];

    public string Title
    {
        get => _title;
        set
        {
            // SetField reports whether the value changed, so assigning a blank value when the
            // title is already "Project" raises nothing.
            if (SetField(ref _title, NormalizeName(value, "Project")))
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsActive
    {
        get => _isActive;
        // IsActive is not written by ToRecord, so it raises only a property notification and no
        // Changed event.
        internal set => SetField(ref _isActive, value);
    }

    public bool IsRenaming
    {
        get => _isRenaming;
        private set => SetField(ref _isRenaming, value);
    }

    public string IconCatalogId
    {
        get => _iconCatalogId;
        set
        {
            // Unknown ids are normalized to the folder placeholder before the compare. IconGlyph
            // is derived from the id, so it is raised along with it.
            if (!SetField(ref _iconCatalogId, NormalizeIconCatalogId(value)))
                return;
            Raise(nameof(IconGlyph));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Falls back to the folder emoji when the catalog has no entry for the id, including the
    /// placeholder id.
    /// </summary>
    public string IconGlyph =>
        EmojiCatalog.FindById(IconCatalogId)?.Glyph ?? "📁";

    public bool IsChoosingIcon
    {
        get => _isChoosingIcon;
        set
        {
            if (!SetField(ref _isChoosingIcon, value))
                return;
            // Turning selection off drops both targets, so a later selection cannot act on a stale
            // board or folder.
            if (!value)
            {
                _iconSelectionBoard = null;
                _iconSelectionFolder = null;
            }
        }
    }
    internal BoardProjectBoardViewModel IconSelectionBoard => _iconSelectionBoard;
    internal BoardProjectFolderViewModel IconSelectionFolder => _iconSelectionFolder;

    /// <summary>
    /// Rejects targets that belong to another project or are not registered here. With both
    /// arguments null, no board or folder target is stored.
    /// </summary>
    internal void BeginIconSelection(BoardProjectBoardViewModel board, BoardProjectFolderViewModel folder = null)
    {
        if (board is not null && folder is not null)
            throw new ArgumentException("An icon selection can target either a board or a folder, not both.");
        if (board is not null && (!ReferenceEquals(board.Project, this) || !EnumerateBoards().Contains(board)))
            throw new ArgumentException("The board icon target must belong to this project.", nameof(board));
        if (folder is not null && (!ReferenceEquals(folder.Project, this) || !Folders.Contains(folder)))
            throw new ArgumentException("The folder icon target must belong to this project.", nameof(folder));
        // The fields are written directly, before the flag. If IsChoosingIcon is already true, the
        // setter returns early, but the new target still replaces the old one.
        _iconSelectionBoard = board;
        _iconSelectionFolder = folder;
        IsChoosingIcon = true;
    }

    /// <summary>
    /// Folders holds nested folders as well, so each folder's direct Boards are counted once. For
    /// example, 2 root boards plus folders holding 3 and 1 boards gives 6.
    /// </summary>
    public int BoardCount =>
        RootBoards.Count + Folders.Sum(static folder => folder.Boards.Count);

    /// <summary>
    /// Gives "1 board" for one, otherwise the plural, as in "0 boards" or "5 boards".
    /// </summary>
    public string BoardCountText => BoardCount == 1
        ? "1 board"
        : $"{BoardCount} boards";

    /// <summary>
    /// Adds a second line with the root directory only when one is known.
    /// </summary>
    public string ToolTip =>
        !string.IsNullOrWhiteSpace(RootPath)
            ? $"{Title} · {BoardCountText}\n{RootPath}"
            : $"{Title} · {BoardCountText}";

    /// <summary>
    /// Raised for title and icon changes. Through NotifyChanged it is also raised for folder edits,
    /// board edits and folder moves.
    /// </summary>
    public event EventHandler Changed;

    public void BeginRename() => IsRenaming = true;

    public void CommitRename(string title)
    {
        // A blank entry keeps the current title. The Title setter then raises Changed only if the
        // text actually differs.
        Title = NormalizeName(title, Title);
        IsRenaming = false;
    }

    public void CancelRename() => IsRenaming = false;

    /// <summary>
    /// The folder must be built for this project and not yet registered. A non-null parent must
    /// already be registered here. Otherwise the method throws before changing anything. It
    /// refreshes counts but does not raise Changed.
    /// </summary>
    internal void AddFolder(
        BoardProjectFolderViewModel folder,
        BoardProjectFolderViewModel parentFolder = null)
    {
        if (!ReferenceEquals(folder.Project, this)
            || Folders.Contains(folder)
            || (parentFolder is not null
                && (!ReferenceEquals(parentFolder.Project, this) || !Folders.Contains(parentFolder))))
        {
            throw new InvalidOperationException(
                "A project folder can only be registered once beneath a known parent.");
        }

        // Subscribing first means a later rename, expansion or icon change of this folder reaches
        // the project as Changed.
        folder.Changed += OnChildChanged;
        Folders.Add(folder);
        folder.ParentFolder = parentFolder;
        (parentFolder?.ChildFolders ?? RootFolders).Add(folder);
        // Lets the parent update its HasContents.
        parentFolder?.RefreshCount();
        // Folders.Add put the new folder at the end of the registry, but in tree order it may
        // belong earlier, for example as a child of the first root folder. The sync moves it into
        // place.
        SynchronizeFolderRegistryOrder();
        RefreshCounts();
    }

    /// <summary>
    /// Only a registered folder with no child folders and no boards can be removed, so the tree
    /// never holds children under an unregistered folder.
    /// </summary>
    internal void RemoveFolder(BoardProjectFolderViewModel folder)
    {
        if (!Folders.Contains(folder) || folder.ChildFolders.Count > 0 || folder.Boards.Count > 0)
            throw new InvalidOperationException("Only an empty registered folder can be removed.");

        var parentFolder = folder.ParentFolder;
        (parentFolder?.ChildFolders ?? RootFolders).Remove(folder);
        folder.ParentFolder = null;
        // Unsubscribing stops the removed folder from raising project changes later.
        folder.Changed -= OnChildChanged;
        Folders.Remove(folder);
        parentFolder?.RefreshCount();
        SynchronizeFolderRegistryOrder();
        RefreshCounts();
    }

    /// <summary>
    /// Yields folders depth-first, each parent before its children. For roots A (with child B,
    /// which has child C) and D, the order is A, B, C, D.
    /// </summary>
    internal IEnumerable<BoardProjectFolderViewModel> EnumerateFolders()
    {
        foreach (var folder in RootFolders)
        {
            yield return folder;
            foreach (var child in folder.EnumerateDescendants())
                yield return child;
        }
    }

    /// <summary>
    /// Lazy: root boards, then each folder's boards in EnumerateFolders order.
    /// </summary>
    internal IEnumerable<BoardProjectBoardViewModel> EnumerateBoards() =>
        RootBoards.Concat(EnumerateFolders().SelectMany(static folder => folder.Boards));

    /// <summary>
    /// A null parent means a move to the root. Moving a folder into itself or into one of its own
    /// descendants is refused, because that would cut the subtree off from the root.
    /// </summary>
    internal bool CanMoveFolder(
        BoardProjectFolderViewModel folder,
        BoardProjectFolderViewModel parentFolder) =>
        folder is not null
        && Folders.Contains(folder)
        && (parentFolder is null
            || (Folders.Contains(parentFolder)
                && !ReferenceEquals(folder, parentFolder)
                && !parentFolder.IsDescendantOf(folder)));

    internal bool MoveFolder(
        BoardProjectFolderViewModel folder,
        BoardProjectFolderViewModel parentFolder,
        int targetIndex)
    {
        if (!CanMoveFolder(folder, parentFolder))
            return false;

        var sourceParent = folder.ParentFolder;
        // Source and destination are the sibling lists the folder leaves and joins. They are the
        // same list when the parent does not change.
        var source = sourceParent?.ChildFolders ?? RootFolders;
        var destination = parentFolder?.ChildFolders ?? RootFolders;
        var currentIndex = source.IndexOf(folder);
        if (currentIndex < 0)
            return false;

        // targetIndex is an insertion slot counted before the folder is removed, clamped to the
        // range 0 to Count.
        var requestedIndex = Math.Clamp(targetIndex, 0, destination.Count);
        // Within one list, removing the folder shifts later items left by one. For [A,B,C,D],
        // moving A to slot 3 (before D) gives 2, and inserting at 2 after removal yields
        // [B,C,A,D].
        if (ReferenceEquals(source, destination) && currentIndex < requestedIndex)
            requestedIndex--;
        // After removal, the same list holds Count-1 items, so Count-1 is its last valid insert
        // slot. Math.Max keeps the bound at least 0.
        var maximumIndex = ReferenceEquals(source, destination) ? destination.Count - 1 : destination.Count;
        requestedIndex = Math.Clamp(requestedIndex, 0, Math.Max(0, maximumIndex));
        // Dropping a folder back where it was is a no-op: the method returns false and raises no
        // notifications.
        if (ReferenceEquals(source, destination) && currentIndex == requestedIndex)
            return false;

        source.RemoveAt(currentIndex);
        folder.ParentFolder = parentFolder;
        destination.Insert(requestedIndex, folder);
        // Both the old and the new parent change contents. The second refresh is skipped when they
        // are the same folder.
        sourceParent?.RefreshCount();
        if (!ReferenceEquals(sourceParent, parentFolder))
            parentFolder?.RefreshCount();
        SynchronizeFolderRegistryOrder();
        // Unlike add and remove, a move raises Changed as well as the count notifications.
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Board orders run as one counter across the whole project: root boards first, then each
    /// folder's boards in depth-first order. For example, root boards R1 and R2 get 0 and 1, and
    /// the first board in folder A gets 2.
    /// </summary>
    internal BoardProjectRecord ToRecord()
    {
        var records = new List<BoardProjectBoardRecord>();
        var order = 0;
        // AddRange consumes the Select immediately, so the shared counter advances in list order.
        records.AddRange(RootBoards.Select(board => board.ToRecord(null, order++)));
        var folders = EnumerateFolders().ToArray();
        foreach (var folder in folders)
        {
            records.AddRange(folder.Boards.Select(board => board.ToRecord(folder.Id, order++)));
        }
        var folderRecords = new List<BoardProjectFolderRecord>(folders.Length);

        // Writes each folder before its children. Order here is the index among siblings, not a
        // global count. For roots A and D, with B under A, the results are A(null,0), B(A,0),
        // D(null,1).
        void AddFolderRecords(IReadOnlyList<BoardProjectFolderViewModel> siblings, Guid? parentFolderId)
        {
            for (var index = 0; index < siblings.Count; index++)
            {
                var folder = siblings[index];
                folderRecords.Add(folder.ToRecord(parentFolderId, index));
                AddFolderRecords(folder.ChildFolders, folder.Id);
            }
        }

        AddFolderRecords(RootFolders, null);

        return new BoardProjectRecord
        {
            Id = Id,
            Title = Title,
            ProjectFilePath = ProjectFilePath,
            IconCatalogId = IconCatalogId,
            Folders = folderRecords,
            Boards = records
        };
    }

    /// <summary>
    /// Raises every property derived from the board set. AllBoards and PinnedBoards are rebuilt on
    /// their next read.
    /// </summary>
    internal void RefreshCounts()
    {
        Raise(nameof(BoardCount));
        Raise(nameof(BoardCountText));
        Raise(nameof(ToolTip));
        Raise(nameof(AllBoards));
        Raise(nameof(PinnedBoards));
    }

    internal void RefreshPinnedBoards() => Raise(nameof(PinnedBoards));

    /// <summary>
    /// Used for changes that affect the saved record, such as board renames, relinks, icon changes
    /// and folder moves.
    /// </summary>
    internal void NotifyChanged()
    {
        RefreshCounts();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnChildChanged(object sender, EventArgs e) => NotifyChanged();

    /// <summary>
    /// Reorders the flat registry in place so that it matches the tree's depth-first order. It
    /// throws when the number of reachable folders differs from the registry count. Using Move
    /// instead of clearing lets bound lists see moves rather than a reset.
    /// </summary>
    private void SynchronizeFolderRegistryOrder()
    {
        var orderedFolders = EnumerateFolders().ToArray();
        if (orderedFolders.Length != Folders.Count)
            throw new InvalidOperationException("Every project folder must be reachable from the project root.");

        for (var i = 0; i < orderedFolders.Length; i++)
        {
            // For example, with registry [A,D,B] and tree order [A,B,D]: at i=1, B is found at 2
            // and moved to 1, giving [A,B,D].
            var currentIndex = Folders.IndexOf(orderedFolders[i]);
            if (currentIndex != i)
                Folders.Move(currentIndex, i);
        }
    }

    private static string NormalizeName(string value, string fallback)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Relative paths are resolved by GetFullPath against the current directory. If GetFullPath
    /// throws, the trimmed input is kept as it is.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Null or unknown ids fall back to the folder placeholder. Known ids are replaced by the
    /// catalog entry's own Id.
    /// </summary>
    private static string NormalizeIconCatalogId(string iconCatalogId) =>
        EmojiCatalog.FindById(iconCatalogId)?.Id ?? "placeholder.files.folder";
}

/// <summary>
/// One user folder.
/// </summary>
public sealed class BoardProjectFolderViewModel : ObservableObject
{
    private string _name;
    /// <summary>
    /// Stored in folder records, so changes raise Changed.
    /// </summary>
    private bool _isExpanded;
    private bool _isRenaming;
    private string _iconCatalogId;
    /// <summary>
    /// Direct child folders in sidebar order. Only the project's add, remove and move methods
    /// change this list, so ParentFolder and the registry stay consistent.
    /// </summary>
    public ObservableCollection<BoardProjectFolderViewModel> ChildFolders { get; } = [];
    public ObservableCollection<BoardProjectBoardViewModel> Boards { get; } = [];

    public BoardProjectFolderViewModel(
        BoardProjectViewModel project,
        Guid id,
        string name,
        bool isExpanded = true,
        string iconCatalogId = null)
    {
        // The project checks this reference in AddFolder and BeginIconSelection, so a folder
        // cannot be registered with another project.
        Project = project;
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        _name = string.IsNullOrWhiteSpace(name) ? "Folder" : name.Trim();
        _isExpanded = isExpanded;
        _iconCatalogId = NormalizeIconCatalogId(iconCatalogId);
    }

    public BoardProjectViewModel Project { get; }
    public Guid Id { get; }
    /// <summary>
    /// Null for a root folder. Set only by the project's add, remove and move methods.
    /// </summary>
    public BoardProjectFolderViewModel ParentFolder { get; internal set; }

    public string Name
    {
        get => _name;
        set
        {
            // A blank name becomes "Folder", so the name is never empty.
            var normalized = string.IsNullOrWhiteSpace(value) ? "Folder" : value.Trim();
            if (SetField(ref _name, normalized))
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Expansion is stored in the folder record, so it bubbles to the project as Changed.
            if (SetField(ref _isExpanded, value))
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsRenaming
    {
        get => _isRenaming;
        private set => SetField(ref _isRenaming, value);
    }

    /// <summary>
    /// Read-only here; AssignIcon is the only way to change it.
    /// </summary>
    public string IconCatalogId => _iconCatalogId;

    public string IconGlyph =>
        EmojiCatalog.FindById(IconCatalogId)?.Glyph ?? "📁";
    /// <summary>
    /// Counts this folder's direct boards only, not boards in nested folders.
    /// </summary>
    public string BoardCountText => Boards.Count == 1 ? "1" : Boards.Count.ToString();
    /// <summary>
    /// Direct contents only. RemoveFolder refuses a folder while this is true.
    /// </summary>
    public bool HasContents => ChildFolders.Count > 0 || Boards.Count > 0;

    public event EventHandler Changed;

    public void BeginRename() => IsRenaming = true;

    public void CommitRename(string name)
    {
        // A blank entry keeps the current name.
        Name = string.IsNullOrWhiteSpace(name) ? Name : name.Trim();
        IsRenaming = false;
    }

    public void CancelRename() => IsRenaming = false;

    /// <summary>
    /// The comparison ignores case, so an id that differs only in letter case raises nothing.
    /// Changed reaches the project through its OnChildChanged subscription.
    /// </summary>
    internal void AssignIcon(string iconCatalogId)
    {
        var normalized = NormalizeIconCatalogId(iconCatalogId);
        if (string.Equals(_iconCatalogId, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _iconCatalogId = normalized;
        Raise(nameof(IconCatalogId));
        Raise(nameof(IconGlyph));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Depth-first over the subtree, excluding this folder itself.
    /// </summary>
    internal IEnumerable<BoardProjectFolderViewModel> EnumerateDescendants()
    {
        foreach (var folder in ChildFolders)
        {
            yield return folder;
            foreach (var descendant in folder.EnumerateDescendants())
                yield return descendant;
        }
    }

    /// <summary>
    /// Walks up the parent chain from this folder's parent, so a folder is not its own descendant.
    /// </summary>
    internal bool IsDescendantOf(BoardProjectFolderViewModel possibleAncestor)
    {
        for (var candidate = ParentFolder; candidate is not null; candidate = candidate.ParentFolder)
            if (ReferenceEquals(candidate, possibleAncestor))
                return true;
        return false;
    }

    internal BoardProjectFolderRecord ToRecord(Guid? parentFolderId, int order) =>
        new()
        {
            Id = Id,
            Name = Name,
            IconCatalogId = IconCatalogId,
            ParentFolderId = parentFolderId,
            Order = order,
            IsExpanded = IsExpanded
        };

    /// <summary>
    /// Called by the project after children are added, removed or moved, because those lists change
    /// outside this class.
    /// </summary>
    internal void RefreshCount()
    {
        Raise(nameof(BoardCountText));
        Raise(nameof(HasContents));
    }

    /// <summary>
    /// Null or unknown ids fall back to the folder placeholder.
    /// </summary>
    private static string NormalizeIconCatalogId(string iconCatalogId) =>
        EmojiCatalog.FindById(iconCatalogId)?.Id ?? "placeholder.files.folder";
}

/// <summary>One linked board in a project. The file remains the persisted truth.</summary>
public sealed class BoardProjectBoardViewModel : ObservableObject
{
    private string _title;
    /// <summary>
    /// A full path, a trimmed raw path if normalization failed, or empty.
    /// </summary>
    private string _path;
    private Guid _localDocumentId;
    private bool _isOpen;
    private bool _isActive;
    /// <summary>
    /// True when the path is blank or no file exists at it. It is recomputed on construction, on
    /// close and on relink.
    /// </summary>
    private bool _isMissing;
    private bool _isManaged;
    private bool _isPinned;
    private bool _isRenaming;
    private string _iconCatalogId;

    public BoardProjectBoardViewModel(
        BoardProjectViewModel project,
        Guid id,
        Guid localDocumentId,
        string title,
        string path,
        bool isManaged = false,
        string iconCatalogId = null,
        bool isPinned = false)
    {
        Project = project;
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        _localDocumentId = localDocumentId;
        // The path is normalized before the title, because a blank title falls back to the file
        // name.
        _path = NormalizePath(path);
        _title = NormalizeTitle(title, _path);
        _isManaged = isManaged;
        _isPinned = isPinned;
        _iconCatalogId = NormalizeIconCatalogId(iconCatalogId);
        // Sets the missing state from disk right away, so a freshly loaded board shows "Missing"
        // if its file is gone.
        RefreshFileAvailability();
    }

    public BoardProjectViewModel Project { get; }
    public Guid Id { get; }
    public Guid LocalDocumentId => _localDocumentId;
    public string Title => _title;
    public string Path => _path;
    public bool IsOpen => _isOpen;
    public bool IsActive => _isActive;
    public bool IsMissing => _isMissing;
    public bool IsManaged => _isManaged;
    public bool IsRenaming
    {
        get => _isRenaming;
        private set => SetField(ref _isRenaming, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        internal set
        {
            // IsPinned is not written by ToRecord, so a pin change raises only the pin properties
            // and the project's PinnedBoards, not Changed.
            if (!SetField(ref _isPinned, value))
                return;

            Raise(nameof(PinToolTip));
            Project.RefreshPinnedBoards();
        }
    }

    public string IconCatalogId => _iconCatalogId;
    public string IconGlyph =>
        EmojiCatalog.FindById(IconCatalogId)?.Glyph ?? "📄";

    /// <summary>
    /// Priority order: Missing, then Active, then Open, else an empty string.
    /// </summary>
    public string StatusText =>
        IsMissing ? "Missing"
        : IsActive ? "Active"
        : IsOpen ? "Open"
        : string.Empty;

    public string ToolTip =>
        IsMissing ? "Board file is missing\n" + Path : Path;

    public string PinToolTip => IsPinned
        ? "Unpin board from below the project"
        : "Pin board below the project";

    public void BeginRename() => IsRenaming = true;

    /// <summary>
    /// Returns whether the title actually changed, and notifies the project only in that case. A
    /// blank entry keeps the current title.
    /// </summary>
    internal bool CommitRename(string title)
    {
        var normalized = string.IsNullOrWhiteSpace(title) ? _title : title.Trim();
        var changed = SetField(ref _title, normalized);
        IsRenaming = false;
        if (changed) Project.NotifyChanged();
        return changed;
    }

    public void CancelRename() => IsRenaming = false;

    /// <summary>
    /// Pulls icon, document id, path and title from an open tab, then marks the board open. The
    /// project is notified only when a stored field changed.
    /// </summary>
    internal void UpdateFromOpenTab(
        BoardTabViewModel tab,
        bool isActive,
        string preferredTitle = null)
    {
        var changed = false;
        if (!string.Equals(_iconCatalogId, tab.IconCatalogId, StringComparison.OrdinalIgnoreCase))
        {
            // Icon conflict rule: if the board has its own icon but the tab shows the document
            // placeholder, the board's icon is pushed into the tab. In every other mismatch, the
            // board takes the tab's icon.
            if (!string.Equals(
                    _iconCatalogId,
                    "placeholder.files.document",
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    tab.IconCatalogId,
                    "placeholder.files.document",
                    StringComparison.OrdinalIgnoreCase))
            {
                tab.RestoreIcon(_iconCatalogId);
            }
            else
            {
                _iconCatalogId = NormalizeIconCatalogId(tab.IconCatalogId);
                Raise(nameof(IconCatalogId));
                Raise(nameof(IconGlyph));
                changed = true;
            }
        }

        // An empty document id on the tab never overwrites a known one.
        if (tab.Board.LocalDocumentId != Guid.Empty && _localDocumentId != tab.Board.LocalDocumentId)
        {
            _localDocumentId = tab.Board.LocalDocumentId;
            Raise(nameof(LocalDocumentId));
            changed = true;
        }

        // A blank tab path is ignored. Paths are compared without regard to case.
        var path = NormalizePath(tab.Board.FilePath);
        if (!string.IsNullOrWhiteSpace(path) && !string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
        {
            _path = path;
            Raise(nameof(Path));
            Raise(nameof(ToolTip));
            changed = true;
        }

        // preferredTitle wins over the tab title. If both are blank, the file name of the path
        // just updated is used.
        var title = NormalizeTitle(preferredTitle ?? tab.Title, _path);
        if (!string.Equals(_title, title, StringComparison.Ordinal))
        {
            _title = title;
            Raise(nameof(Title));
            changed = true;
        }

        // An open tab counts as proof that the file is present, so it is not checked on disk here.
        SetPresentation(
            isOpen: true,
            isActive: isActive,
            isMissing: false);

        if (changed)
            Project.NotifyChanged();
    }

    /// <summary>
    /// Recomputes missing from disk. File.Exists returns false for an empty path, so a board
    /// without a path shows as missing.
    /// </summary>
    internal void SetClosedPresentation()
    {
        RefreshFileAvailability();
        SetPresentation(
            isOpen: false,
            isActive: false,
            isMissing: !System.IO.File.Exists(_path));
    }

    /// <summary>
    /// Raises unconditionally, even when the value did not change.
    /// </summary>
    internal void RefreshFileAvailability()
    {
        _isMissing = string.IsNullOrWhiteSpace(_path) || !System.IO.File.Exists(_path);
        Raise(nameof(IsMissing));
        Raise(nameof(StatusText));
        Raise(nameof(ToolTip));
    }

    /// <summary>
    /// Associates an existing project membership with a different file.
    /// Membership and presentation order are deliberately preserved.
    /// </summary>
    internal void Relink(string path, Guid localDocumentId, string title = null)
    {
        // The managed flag is cleared, and a blank title falls back to the new file's name.
        _path = NormalizePath(path);
        _localDocumentId = localDocumentId;
        _title = NormalizeTitle(title, _path);
        _isManaged = false;
        Raise(nameof(Path));
        Raise(nameof(LocalDocumentId));
        Raise(nameof(Title));
        Raise(nameof(IsManaged));
        RefreshFileAvailability();
        Project.NotifyChanged();
    }

    /// <summary>
    /// Compares ignoring case. A real change always notifies the project.
    /// </summary>
    internal void AssignIcon(string iconCatalogId)
    {
        var normalized = NormalizeIconCatalogId(iconCatalogId);
        if (string.Equals(_iconCatalogId, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _iconCatalogId = normalized;
        Raise(nameof(IconCatalogId));
        Raise(nameof(IconGlyph));
        Project.NotifyChanged();
    }

    /// <summary>
    /// folderId is null for root boards. order comes from the project's running board counter.
    /// </summary>
    internal BoardProjectBoardRecord ToRecord(Guid? folderId, int order) =>
        new()
        {
            Id = Id,
            LocalDocumentId = LocalDocumentId,
            Title = Title,
            IconCatalogId = IconCatalogId,
            Path = Path,
            IsManaged = IsManaged,
            FolderId = folderId,
            Order = order
        };

    private void SetPresentation(bool isOpen, bool isActive, bool isMissing)
    {
        // The non-short-circuit | makes sure all three fields are assigned, even after the first
        // one reports a change.
        var changed =
            SetField(ref _isOpen, isOpen)
            | SetField(ref _isActive, isActive)
            | SetField(ref _isMissing, isMissing);
        if (!changed)
            return;

        Raise(nameof(StatusText));
        Raise(nameof(ToolTip));
    }

    /// <summary>
    /// For example, a null title with path "C:\Boards\Ideas.png" gives "Ideas". With no usable file
    /// name it gives "Board".
    /// </summary>
    private static string NormalizeTitle(string title, string path)
    {
        var normalized = (title ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalized))
            return normalized;

        var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrWhiteSpace(fileName) ? "Board" : fileName;
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        try
        {
            return System.IO.Path.GetFullPath(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Boards fall back to the document placeholder rather than the folder placeholder.
    /// </summary>
    private static string NormalizeIconCatalogId(string iconCatalogId) =>
        EmojiCatalog.FindById(iconCatalogId)?.Id ?? "placeholder.files.document";
}
