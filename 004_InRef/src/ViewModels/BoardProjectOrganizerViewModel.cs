/*
 * Keeps a list of board projects, loaded from an index store, in step with the host's open board
 * tabs, and turns sidebar and top-bar commands into changes to membership, folders and order.
 * Attach subscribes to the host's property and tab-collection events and then loads the index.
 * After that, tab events, host events and project Changed events all lead to RefreshPresentation,
 * which marks entries open, closed or active, rebuilds TopLevelTabs and saves the index when
 * project metadata changed since the last persisted revision. TopLevelTabs mixes standalone tabs
 * with whole projects, and its order is pushed back into both Projects and the host's BoardTabs.
 * An entry matches a tab by normalized path when both have one, otherwise by local document id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace InRef.ViewModels;

/// <summary>
/// Binds sidebar and top-bar presentation to ordinary InRef projects. Projects own membership and
/// custom order; open-board state is mirrored from MainViewModel without changing document contents.
/// </summary>
public sealed class BoardProjectOrganizerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// When set to a non-blank value, each of these four variables stands in for an interactive
    /// step: the create, open and relink paths skip their file dialogs, and the remove response
    /// answers the confirmation prompt (yes/remove or no/cancel, ignoring case).
    /// </summary>
    internal const string CreateProjectPathEnvironmentVariable = "INREF_PROJECT_CREATE_PATH";
    internal const string OpenProjectPathEnvironmentVariable = "INREF_PROJECT_OPEN_PATH";
    internal const string RelinkBoardPathEnvironmentVariable = "INREF_PROJECT_RELINK_PATH";
    internal const string RemoveBoardResponseEnvironmentVariable = "INREF_PROJECT_REMOVE_BOARD_RESPONSE";

    /// <summary>
    /// Titles to put on tabs opened from project entries, keyed by normalized board path; each key
    /// is removed once its deferred apply has run.
    /// </summary>
    private readonly Dictionary<string, string> _pendingProjectBoardTitles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose deferred title apply is already queued on the dispatcher, so a second trigger
    /// for the same path queues nothing more.
    /// </summary>
    private readonly HashSet<string> _scheduledProjectBoardTitles = new(StringComparer.OrdinalIgnoreCase);
    private readonly BoardProjectIndexStore _store = new();
    /// <summary>
    /// Tabs whose own PropertyChanged and whose board's PropertyChanged both feed
    /// OnTabPropertyChanged; SynchronizeTabSubscriptions keeps this equal to the host's BoardTabs
    /// and DetachHost empties it.
    /// </summary>
    private readonly HashSet<BoardTabViewModel> _observedTabs = new();
    /// <summary>
    /// Last normalized path seen for each observed tab, so a FilePath change can still find the
    /// project entry stored under the old path.
    /// </summary>
    private readonly Dictionary<BoardTabViewModel, string> _observedTabPaths = new();
    /// <summary>
    /// Top-level slot a board should take once it reopens as a standalone tab, keyed by normalized
    /// path; the DateTime is the moment after which the request is ignored, set 30 seconds after
    /// the request is made.
    /// </summary>
    private readonly Dictionary<string, (int Index, DateTime CreatedUtc)> _pendingStandaloneInsertions = new(StringComparer.OrdinalIgnoreCase);
    private MainViewModel? _host;
    /// <summary>
    /// Nesting counter; while it is above zero Save returns true without writing, so multi-step
    /// work in Load, RefreshPresentation and DeleteFolder does not write the index at every step.
    /// </summary>
    private int _suppressSaveDepth;
    /// <summary>
    /// Incremented on every project Changed event; a successful Save copies the value it started
    /// with into the persisted revision, so RefreshPresentation can tell that changes raised while
    /// saves were suppressed still need writing.
    /// </summary>
    private long _projectMetadataChangeRevision;
    private long _projectMetadataPersistedRevision;
    /// <summary>
    /// Nonzero while CommitProjectBoardRename writes tab titles, so OnTabPropertyChanged skips the
    /// refresh that each of those Title changes would otherwise start.
    /// </summary>
    private int _synchronizingProjectBoardTitles;
    /// <summary>
    /// Set while this class moves items in host.BoardTabs, so OnBoardTabsChanged ignores the
    /// resulting collection events instead of replaying them into TopLevelTabs.
    /// </summary>
    private bool _synchronizingBoardOrder;
    /// <summary>
    /// False until Load finishes; before that, Save reports success without writing and
    /// RefreshPresentation returns at once.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Result of the latest Save attempt. Many commands report success only while this is true, and
    /// RefreshPresentation saves again whenever it is false, so a failed write is retried on the
    /// next refresh.
    /// </summary>
    private bool _lastSaveSucceeded = true;

    public ObservableCollection<BoardProjectViewModel> Projects { get; } = new();
    /// <summary>
    /// Holds BoardTabViewModel objects for boards no project owns alongside BoardProjectViewModel
    /// objects, in tab-strip order.
    /// </summary>
    public ObservableCollection<object> TopLevelTabs { get; } = new();

    public RelayCommand CreateProjectCommand { get; }
    public RelayCommand OpenProjectCommand { get; }
    public RelayCommand<BoardProjectViewModel> CreateFolderCommand { get; }
    public RelayCommand<object> CreateBoardCommand { get; }
    public RelayCommand<object> AddActiveBoardCommand { get; }
    public RelayCommand<BoardProjectBoardViewModel> SelectBoardCommand { get; }
    public RelayCommand<BoardProjectBoardViewModel> RemoveBoardCommand { get; }
    public RelayCommand<BoardProjectBoardViewModel> RelinkBoardCommand { get; }
    public RelayCommand<BoardProjectFolderViewModel> DeleteFolderCommand { get; }
    public RelayCommand<BoardProjectViewModel> DeleteProjectCommand { get; }
    public RelayCommand<BoardProjectMoveRequest> MoveBoardCommand { get; }
    public RelayCommand<BoardProjectViewModel> OpenProjectLocationCommand { get; }

    internal string IndexPath => _store.IndexPath;
    internal bool LastSaveSucceeded => _lastSaveSucceeded;

    /// <summary>
    /// Renames the entry, then copies the title it ended up with onto every open tab whose identity
    /// matches it. The counter is raised around the tab writes so that each Title change does not
    /// start its own refresh; the host is then notified once. Returns true when the rename changed
    /// nothing, and otherwise returns whether the last index save succeeded.
    /// </summary>
    internal bool CommitProjectBoardRename(BoardProjectBoardViewModel entry, string title)
    {
        if (entry is null || !Projects.Contains(entry.Project)) return false;
        var oldTitle = entry.Title;
        var renamed = entry.CommitRename(title);
        // Reads the title back from the entry rather than reusing the argument, so tabs receive
        // exactly the value the entry stores.
        var projectTitle = entry.Title;

        var linkedTabs = _host?.BoardTabs
            .Where(tab => BoardIdentityMatches(entry.LocalDocumentId, entry.Path, tab.Board.LocalDocumentId, tab.Board.FilePath))
            .ToArray() ?? [];
        var changedTab = false;
        _synchronizingProjectBoardTitles++;
        try
        {
            foreach (var tab in linkedTabs)
            {
                if (string.Equals(tab.Title, projectTitle, StringComparison.Ordinal)) continue;
                tab.Title = projectTitle;
                changedTab = true;
            }
        }
        finally { _synchronizingProjectBoardTitles--; }

        // _host is non-null here, because changedTab can only become true when linkedTabs came
        // from the host.
        if (changedTab) _host!.NotifyBoardTabCollectionChanged();
        if (renamed && _lastSaveSucceeded) SetStatus($"Renamed '{oldTitle}' to '{entry.Title}' in {entry.Project.Title}.");
        return !renamed || _lastSaveSucceeded;
    }

    /// <summary>
    /// Drops every deferred title and standalone-slot request; Load and DetachHost call this so no
    /// request outlives the index or host it was made for.
    /// </summary>
    private void ClearPendingProjectBoardOpenState()
    {
        _pendingStandaloneInsertions.Clear();
        _pendingProjectBoardTitles.Clear();
        _scheduledProjectBoardTitles.Clear();
    }

    /// <summary>
    /// Called just before a project board is opened from disk, so the tab that appears for its path
    /// can be given the entry's title.
    /// </summary>
    private void PrepareProjectBoardOpen(BoardProjectBoardViewModel entry)
    {
        SetStatus($"Opening '{entry.Title}' from {entry.Project.Title}...");
        RememberPendingProjectBoardTitle(entry);
    }

    /// <summary>
    /// Subscribes to new tabs first, which records their paths, and then schedules titles for any
    /// tab whose path has a pending title.
    /// </summary>
    private void SynchronizeProjectBoardOpenState()
    {
        SynchronizeTabSubscriptions();
        ApplyPendingProjectBoardTitles();
    }

    private void TrackProjectBoardPath(BoardTabViewModel tab, string normalizedPath)
    {
        _observedTabPaths[tab] = normalizedPath;
        ApplyPendingProjectBoardTitle(tab, normalizedPath);
    }

    /// <summary>
    /// An entry with a blank path records nothing, so a tab opened for it keeps its own title.
    /// </summary>
    private void RememberPendingProjectBoardTitle(BoardProjectBoardViewModel entry)
    {
        var normalizedPath = NormalizePath(entry.Path);
        if (!string.IsNullOrWhiteSpace(normalizedPath)) _pendingProjectBoardTitles[normalizedPath] = entry.Title;
    }

    /// <summary>
    /// Uses the tab's own path and falls back to the entry's path; RefreshPresentation passes the
    /// result along so the entry can show the pending title before the deferred write reaches the
    /// tab.
    /// </summary>
    private string? GetPendingProjectBoardTitle(BoardProjectBoardViewModel entry, BoardTabViewModel tab)
    {
        var path = NormalizePath(tab.Board.FilePath);
        if (string.IsNullOrWhiteSpace(path)) path = NormalizePath(entry.Path);
        return !string.IsNullOrWhiteSpace(path) && _pendingProjectBoardTitles.TryGetValue(path, out var title)
            ? title
            : null;
    }

    private void ApplyPendingProjectBoardTitles()
    {
        if (_host is null || _pendingProjectBoardTitles.Count == 0) return;
        foreach (var tab in _host.BoardTabs) ApplyPendingProjectBoardTitle(tab, NormalizePath(tab.Board.FilePath));
    }

    /// <summary>
    /// Queues the title write on the dispatcher at Background priority instead of writing it now;
    /// the scheduled set stops the same path from being queued twice. When the callback runs, it
    /// writes only if the tab is still in the host and still points at the same path. In every case
    /// it then removes both the scheduled and the pending record, so each pending title is tried at
    /// most once.
    /// </summary>
    private void ApplyPendingProjectBoardTitle(BoardTabViewModel tab, string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath) ||
            !_pendingProjectBoardTitles.TryGetValue(normalizedPath, out var title) ||
            !_scheduledProjectBoardTitles.Add(normalizedPath)) return;
        // Uses the current thread's dispatcher when there is no WPF Application object.
        var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _ = dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (_host?.BoardTabs.Contains(tab) == true &&
                    string.Equals(NormalizePath(tab.Board.FilePath), normalizedPath, StringComparison.OrdinalIgnoreCase))
                    tab.Title = title;
            }
            finally
            {
                _scheduledProjectBoardTitles.Remove(normalizedPath);
                _pendingProjectBoardTitles.Remove(normalizedPath);
            }
        }), DispatcherPriority.Background);
    }
    /// <summary>
    /// Each command's CanExecute repeats the known-target checks its handler relies on. Relink is
    /// further limited to entries marked missing, AddActiveBoard needs an open board, and opening a
    /// project location needs the root folder to exist.
    /// </summary>
    public BoardProjectOrganizerViewModel()
    {
        CreateProjectCommand = new RelayCommand(CreateProject);
        OpenProjectCommand = new RelayCommand(OpenProject);
        CreateFolderCommand = new RelayCommand<BoardProjectViewModel>(CreateFolder, IsKnownProject);
        CreateBoardCommand = new RelayCommand<object>(CreateBoard, IsKnownProjectTarget);
        AddActiveBoardCommand = new RelayCommand<object>(AddActiveBoard, target => _host?.HasOpenBoards == true && IsKnownProjectTarget(target));
        SelectBoardCommand = new RelayCommand<BoardProjectBoardViewModel>(SelectBoard, IsKnownBoard);
        RemoveBoardCommand = new RelayCommand<BoardProjectBoardViewModel>(RemoveBoard, IsKnownBoard);
        RelinkBoardCommand = new RelayCommand<BoardProjectBoardViewModel>(RelinkBoard, entry => IsKnownBoard(entry) && entry.IsMissing);
        DeleteFolderCommand = new RelayCommand<BoardProjectFolderViewModel>(DeleteFolder, IsKnownFolder);
        DeleteProjectCommand = new RelayCommand<BoardProjectViewModel>(DeleteProject, IsKnownProject);
        MoveBoardCommand = new RelayCommand<BoardProjectMoveRequest>(MoveBoard, CanMoveBoard);
        OpenProjectLocationCommand = new RelayCommand<BoardProjectViewModel>(OpenProjectLocation, project => IsKnownProject(project) && Directory.Exists(project.RootPath));
    }

    /// <summary>
    /// Attaching the same host again does nothing; attaching a different host first removes every
    /// subscription made for the old one. Tab subscriptions are set up before Load, so the path map
    /// is already filled when Load's refresh runs.
    /// </summary>
    public void Attach(MainViewModel host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (ReferenceEquals(_host, host)) return;
        DetachHost();
        _host = host;
        _host.PropertyChanged += OnHostPropertyChanged;
        _host.BoardTabs.CollectionChanged += OnBoardTabsChanged;
        SynchronizeTabSubscriptions();
        Load();
    }

    public void Dispose() => DetachHost();

    /// <summary>
    /// Rebuilds Projects from the index with saves suppressed, so building the projects does not
    /// write the index back. A load failure is logged; the projects added before it remain, and
    /// _loaded still becomes true so later edits can save. The final refresh passes false, so
    /// loading by itself never writes the index.
    /// </summary>
    private void Load()
    {
        _suppressSaveDepth++;
        try
        {
            // Unhooks the previous projects so that, once dropped, they can no longer trigger
            // saves.
            foreach (var existing in Projects) existing.Changed -= OnProjectChanged;
            Projects.Clear(); TopLevelTabs.Clear();
            ClearPendingProjectBoardOpenState();
            foreach (var record in LoadProjectRecordsWithPins()) Projects.Add(BuildProject(record));
        }
        catch (Exception exception)
        {
            AppLog.Warn("Projects", $"Could not load the board project index: {exception.Message}");
        }
        finally { _loaded = true; _suppressSaveDepth--; }
        Raise(nameof(Projects));
        RefreshPresentation(saveMetadataChanges: false);
    }

    /// <summary>
    /// Picks the first 'Project N' that no open project uses, ignoring case; with 'Project 1' and
    /// 'project 2' open, the suggestion is 'Project 3'. This title is only the suggested file name,
    /// because CreateProjectAtPath prefers the name of the chosen file.
    /// </summary>
    private void CreateProject()
    {
        var number = 1;
        string title;
        do title = $"Project {number++}";
        while (Projects.Any(project => string.Equals(project.Title, title, StringComparison.OrdinalIgnoreCase)));

        var id = Guid.NewGuid();
        var path = Environment.GetEnvironmentVariable(CreateProjectPathEnvironmentVariable);

        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new SaveFileDialog
            {
                Title = "Create InRef project",
                Filter = "InRef Project (*.inrefproject)|*.inrefproject",
                DefaultExt = ".inrefproject",
                AddExtension = true,
                FileName = $"{title}.inrefproject",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }

        CreateProjectAtPath(id, title, path);
    }

    /// <summary>
    /// Resolves the full path and appends .inrefproject when that extension is missing, so a chosen
    /// 'Alpha' becomes 'Alpha.inrefproject'. An existing file is refused with a hint to open it
    /// instead. The project title is taken from the file name, with the suggested title used only
    /// when that name is blank. The new project stays in Projects even if the index save fails;
    /// only the success status depends on the save.
    /// </summary>
    internal BoardProjectViewModel? CreateProjectAtPath(Guid projectId, string title, string? projectFilePath)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath)) return null;

        var normalizedPath = Path.GetFullPath(projectFilePath);
        if (!normalizedPath.EndsWith(".inrefproject", StringComparison.OrdinalIgnoreCase)) normalizedPath += ".inrefproject";
        if (File.Exists(normalizedPath)) { SetStatus("That project already exists. Use Open Project instead."); return null; }

        var fileTitle = Path.GetFileNameWithoutExtension(normalizedPath);
        var project = new BoardProjectViewModel(projectId, string.IsNullOrWhiteSpace(fileTitle) ? title : fileTitle, normalizedPath, null);
        project.Changed += OnProjectChanged;
        Projects.Add(project);
        var saved = Save();
        SynchronizeTopLevelTabs();
        Raise(nameof(Projects));
        if (saved) SetStatus($"Created {project.Title} in {project.RootPath}.");
        return project;
    }
    /// <summary>
    /// Has three outcomes. A project whose file path is already in the list is only reported. One
    /// with the same Id but a different file is treated as the same project moved on disk and
    /// replaces the old object in place. Anything else is appended. Load or build errors are logged
    /// and shown in the status text rather than thrown.
    /// </summary>
    private void OpenProject()
    {
        var path = Environment.GetEnvironmentVariable(OpenProjectPathEnvironmentVariable);

        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open InRef project",
                Filter = "InRef Project (*.inrefproject)|*.inrefproject",
                DefaultExt = ".inrefproject",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }

        try
        {
            var loaded = _store.LoadProject(path);
            var exact = Projects.FirstOrDefault(project => string.Equals(project.ProjectFilePath, loaded.ProjectFilePath, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) { SetStatus($"{exact.Title} is already open."); return; }

            var existingByIdentity = Projects.FirstOrDefault(project => project.Id == loaded.Id);
            if (existingByIdentity is not null)
            {
                var index = Projects.IndexOf(existingByIdentity);
                // Read before the swap, because SynchronizeTopLevelTabs removes the old object
                // from the strip and appends the replacement at the end.
                var topLevelIndex = TopLevelTabs.IndexOf(existingByIdentity);
                existingByIdentity.Changed -= OnProjectChanged;
                var replacement = BuildProject(loaded);
                Projects[index] = replacement;
                var projectSaved = Save();
                SynchronizeTopLevelTabs();
                // Moves the replacement back into the strip slot the old object held.
                if (topLevelIndex >= 0) MoveTopLevelObjectToIndex(replacement, topLevelIndex);
                Raise(nameof(Projects));
                RefreshPresentation(saveMetadataChanges: false);
                if (projectSaved) SetStatus($"Reconnected moved project {replacement.Title}.");
                return;
            }

            var project = BuildProject(loaded);
            Projects.Add(project);
            var saved = Save();
            SynchronizeTopLevelTabs();
            Raise(nameof(Projects));
            RefreshPresentation(saveMetadataChanges: false);
            if (saved) SetStatus($"Opened project {project.Title}.");
        }
        catch (Exception exception)
        {
            AppLog.Warn("Projects", $"Could not open project '{path}': {exception.Message}");
            SetStatus($"Could not open project: {exception.Message}");
        }
    }

    private void CreateFolder(BoardProjectViewModel project)
        => CreateProjectFolder(project, null);

    /// <summary>
    /// A parent folder, when given, must belong to the same project and be known. The name is the
    /// first free one in the sequence 'New folder', 'New folder 2', 'New folder 3' and so on,
    /// compared case-insensitively against every folder in project.Folders, not just the siblings.
    /// </summary>
    internal BoardProjectFolderViewModel? CreateProjectFolder(
        BoardProjectViewModel project,
        BoardProjectFolderViewModel? parentFolder = null)
    {
        if (!IsKnownProject(project) || parentFolder is not null &&
            (!ReferenceEquals(parentFolder.Project, project) || !IsKnownFolder(parentFolder))) return null;
        var number = 1;
        string name;
        // On the first pass number++ yields 1, which gives 'New folder'. Later passes yield 2, 3
        // and so on, and subtracting one after the increment gives the suffixes 2, 3 and so on.
        do name = number++ == 1 ? "New folder" : $"New folder {number - 1}";
        while (project.Folders.Any(folder => string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase)));

        var folder = new BoardProjectFolderViewModel(project, Guid.NewGuid(), name, true);
        project.AddFolder(folder, parentFolder);
        // Expands the parent and all its ancestors so the new folder is shown in the tree.
        ExpandFolderPath(parentFolder);
        project.NotifyChanged();
        if (_lastSaveSucceeded) SetStatus(parentFolder is null ? $"Added '{name}' to {project.Title}. Edit the folder name directly." : $"Added '{name}' inside {parentFolder.Name}. Edit the folder name directly.");
        return folder;
    }
    /// <summary>
    /// Creates the board through CreateBoardInProject, with a save step that writes it to a path
    /// that the store builds from the project file and the title.
    /// </summary>
    private void CreateBoard(object target)
    {
        var (project, _) = ResolveTarget(target);
        if (project is null || !IsKnownProjectTarget(target)) return;
        CreateBoardInProject(target, (host, title) => PersistManagedBoard(host, project, title));
    }

    /// <summary>
    /// The board counts as created only if SaveToPath returned true, the file exists, the board's
    /// FilePath now equals that path, and the host status begins with 'Saved'. An exception is
    /// logged, sets a failure status on the host, and returns false.
    /// </summary>
    private bool PersistManagedBoard(MainViewModel host, BoardProjectViewModel project, string title)
    {
        try
        {
            var path = _store.CreateManagedBoardPath(project.ProjectFilePath, title);
            return host.SaveToPath(path)
                && File.Exists(path)
                && string.Equals(host.Board.FilePath, path, StringComparison.OrdinalIgnoreCase)
                && host.StatusText.StartsWith("Saved", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            AppLog.Warn("Projects", $"Could not create a managed board for {project.Title}: {exception.Message}");
            host.StatusText = $"Could not create '{title}' in {project.Title}.";
            return false;
        }
    }

    /// <summary>
    /// Reuses the active tab when it is an unsaved, clean board with no items and no links;
    /// otherwise it opens a new tab. If the save step fails, the work is undone: a reused tab gets
    /// its old title back, while a new tab is closed and the previously active tab, if still
    /// present, is reactivated. On success the tab is added to the project or folder, and the
    /// result is whether the index save succeeded.
    /// </summary>
    internal bool CreateBoardInProject(object target, Func<MainViewModel, string, bool> persistBoard)
    {
        ArgumentNullException.ThrowIfNull(persistBoard);
        var host = _host;
        var (project, folder) = ResolveTarget(target);
        if (host is null || project is null) return false;

        var previous = host.ActiveBoardTab;
        var previousTitle = previous.Title;
        var reusableUntouchedTab = host.HasOpenBoards &&
                                   string.IsNullOrWhiteSpace(host.Board.FilePath) &&
                                   !host.Board.IsDirty &&
                                   host.Board.Items.Count == 0 &&
                                   host.Board.Links.Count == 0;
        if (!host.HasOpenBoards || !reusableUntouchedTab) host.NewBoardTabCommand.Execute(null);
        var tab = host.ActiveBoardTab;
        // Picks the first free 'Board N' among this project's board titles, ignoring case; with
        // 'Board 1' and 'Board 2' taken, the result is 'Board 3'.
        var title = BuildUniqueBoardTitle(project);
        tab.Title = title;

        if (!persistBoard(host, title) || string.IsNullOrWhiteSpace(tab.Board.FilePath))
        {
            if (string.IsNullOrWhiteSpace(previous.Board.FilePath)) tab.Board.FilePath = null;
            if (reusableUntouchedTab)
            {
                tab.Title = previousTitle;
            }
            else
            {
                host.CloseBoardTabCommand.Execute(tab);
                if (host.BoardTabs.Contains(previous)) host.ActiveBoardTab = previous;
            }
            SetStatus("New project board could not be created.");
            return false;
        }

        AddBoardToTarget(project, folder, tab);
        return SetStatusIfSaved(folder is null ? $"Created '{tab.Title}' in {project.Title}." : $"Created '{tab.Title}' in {project.Title} / {folder.Name}.");
    }
    /// <summary>
    /// If the active board has no file, Save As runs first, and the method stops if that leaves no
    /// file on disk. Any membership in other projects is then removed, but only after confirmation,
    /// so after this command the board belongs to the target project alone.
    /// </summary>
    private void AddActiveBoard(object target)
    {
        var host = _host;
        var (project, folder) = ResolveTarget(target);
        if (host is null || !host.HasOpenBoards || project is null || !IsKnownProjectTarget(target)) return;

        if (string.IsNullOrWhiteSpace(host.Board.FilePath))
        {
            SetStatus("Save the board before adding it to a project.");
            host.SaveBoardAs();
            if (string.IsNullOrWhiteSpace(host.Board.FilePath) || !File.Exists(host.Board.FilePath)) return;
        }

        if (!RemoveMembershipsFromOtherProjects(project, host.ActiveBoardTab, requireConfirmation: true)) return;
        var entry = AddBoardToTarget(project, folder, host.ActiveBoardTab);
        if (_lastSaveSucceeded) SetStatus(folder is null ? $"Added '{entry.Title}' to {project.Title}." : $"Added '{entry.Title}' to {project.Title} / {folder.Name}.");
    }

    /// <summary>
    /// Throws unless the project is known, the folder (if any) belongs to it and is in its folder
    /// list, and the tab has a file path. An existing entry is looked up first by identity and then
    /// by document id alone, which still finds a board saved under a new path; the entry is then
    /// refreshed from the tab. Otherwise a new entry is created and marked managed when its file
    /// lies under the project root. In both cases the entry is taken out of its list and appended
    /// to the target, so re-adding a member moves it to the end.
    /// </summary>
    internal BoardProjectBoardViewModel AddBoardToTarget(BoardProjectViewModel project, BoardProjectFolderViewModel? folder, BoardTabViewModel tab)
    {
        if (!Projects.Contains(project) ||
            folder is not null && (!ReferenceEquals(folder.Project, project) || !project.Folders.Contains(folder)) ||
            string.IsNullOrWhiteSpace(tab.Board.FilePath))
            throw new InvalidOperationException("A saved board can only be added to a known project target.");
        var entry = FindBoard(project, tab.Board.LocalDocumentId, tab.Board.FilePath) ??
                    FindBoardByDocumentId(project, tab.Board.LocalDocumentId);
        if (entry is not null)
        {
            entry.UpdateFromOpenTab(tab, ReferenceEquals(tab, _host?.ActiveBoardTab));
        }
        else
        {
            entry = new BoardProjectBoardViewModel(project, Guid.NewGuid(), tab.Board.LocalDocumentId,
                tab.Title, tab.Board.FilePath, IsWithinDirectory(tab.Board.FilePath, project.RootPath), tab.IconCatalogId);
        }

        RemoveFromCollections(project, entry);
        AddToTarget(project, folder, entry);
        project.NotifyChanged();
        RefreshPresentation();
        return entry;
    }

    internal bool AssignBoardTabToProject(BoardProjectViewModel project, BoardTabViewModel tab)
        => AssignBoardTabToTarget(project, null, tab);

    internal bool AssignBoardTabToFolder(BoardProjectFolderViewModel folder, BoardTabViewModel tab)
        => AssignBoardTabToTarget(folder?.Project, folder, tab);

    /// <summary>
    /// Refuses a tab that is already a member of the target project. The confirmation to leave
    /// other projects comes before any Save As, so answering no leaves the tab untouched. An
    /// unsaved tab is made active so Save As applies to it; if no file results, the tab that was
    /// active before is restored.
    /// </summary>
    private bool AssignBoardTabToTarget(BoardProjectViewModel? project, BoardProjectFolderViewModel? folder, BoardTabViewModel tab)
    {
        var host = _host;
        if (host is null || project is null || tab is null || !Projects.Contains(project) ||
            !host.BoardTabs.Contains(tab) ||
            folder is not null && (!ReferenceEquals(folder.Project, project) || !project.Folders.Contains(folder)))
            return false;

        if (FindBoard(project, tab.Board.LocalDocumentId, tab.Board.FilePath) is not null)
        {
            SetStatus($"'{tab.Title}' is already part of {project.Title}.");
            return false;
        }

        if (!RemoveMembershipsFromOtherProjects(project, tab, requireConfirmation: true)) return false;

        var previous = host.ActiveBoardTab;
        if (string.IsNullOrWhiteSpace(tab.Board.FilePath))
        {
            host.ActiveBoardTab = tab;
            SetStatus("Save the board before adding it to a project.");
            host.SaveBoardAs();
            if (string.IsNullOrWhiteSpace(tab.Board.FilePath) || !File.Exists(tab.Board.FilePath))
            {
                if (host.BoardTabs.Contains(previous)) host.ActiveBoardTab = previous;
                SetStatus("The board was not added to the project.");
                return false;
            }
        }

        var entry = AddBoardToTarget(project, folder, tab);
        return SetStatusIfSaved(folder is null
            ? $"Added '{entry.Title}' to {project.Title}."
            : $"Added '{entry.Title}' to {project.Title} / {folder.Name}.");
    }

    /// <summary>
    /// Collects this tab's entry from every project except the target. If there are none, it
    /// returns true without asking. A refused confirmation changes nothing and names the first
    /// project that holds the board. Otherwise each entry is removed, and each project that
    /// actually lost one is notified, which leads to a save.
    /// </summary>
    private bool RemoveMembershipsFromOtherProjects(BoardProjectViewModel targetProject, BoardTabViewModel tab, bool requireConfirmation)
    {
        var existing = Projects
            .Where(project => !ReferenceEquals(project, targetProject))
            .Select(project => FindBoard(project, tab.Board.LocalDocumentId, tab.Board.FilePath))
            .Where(entry => entry is not null)
            .Cast<BoardProjectBoardViewModel>()
            .ToArray();
        if (existing.Length == 0) return true;
        if (requireConfirmation && !ConfirmRemoveBoardFromProject())
        {
            SetStatus($"Kept '{tab.Title}' in {existing[0].Project.Title}.");
            return false;
        }

        foreach (var entry in existing)
            if (RemoveFromCollections(entry.Project, entry)) entry.Project.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Switches to a matching open tab if there is one. If the file is missing, the entry's
    /// availability is refreshed instead of opening it. Otherwise the entry's title is queued for
    /// the tab that opening will create.
    /// </summary>
    private void SelectBoard(BoardProjectBoardViewModel? entry)
    {
        var host = _host; if (host is null || entry is null) return;
        var open = FindOpenTab(entry.LocalDocumentId, entry.Path);
        if (open is not null) { host.ActiveBoardTab = open; SetStatus($"Switched to '{open.Title}'."); return; }
        if (!File.Exists(entry.Path)) { entry.RefreshFileAvailability(); SetStatus($"Board file is missing: {entry.Path}"); return; }
        PrepareProjectBoardOpen(entry);
        host.OpenBoardFromPath(entry.Path);
    }

    private void RemoveBoard(BoardProjectBoardViewModel? entry)
        => RemoveBoardFromProject(entry, requireConfirmation: true);

    /// <summary>
    /// With neither preferredTopLevelIndex nor openIfClosed, only this entry is removed. With
    /// either, every entry in every project with the same identity is removed, so the board ends up
    /// standalone. Afterwards, an open tab is moved to the preferred strip slot. A closed board
    /// with openIfClosed is reopened from disk, and its slot is queued until the new tab appears.
    /// Returns false when nothing was removed or the index save failed; the board file itself is
    /// not touched.
    /// </summary>
    internal bool RemoveBoardFromProject(
        BoardProjectBoardViewModel? entry,
        bool requireConfirmation,
        int? preferredTopLevelIndex = null,
        bool openIfClosed = false)
    {
        if (entry is null || !Projects.Contains(entry.Project)) return false;
        if (requireConfirmation && !ConfirmRemoveBoardFromProject())
        {
            SetStatus($"Kept '{entry.Title}' in {entry.Project.Title}.");
            return false;
        }

        var open = FindOpenTab(entry.LocalDocumentId, entry.Path);
        var path = entry.Path;
        var title = entry.Title;
        var projectTitle = entry.Project.Title;
        var affectedEntries = preferredTopLevelIndex.HasValue || openIfClosed
            ? Projects
                .SelectMany(project => project.EnumerateBoards())
                .Where(candidate => BoardIdentityMatches(candidate, entry.LocalDocumentId, entry.Path))
                .ToArray()
            : new[] { entry };
        if (affectedEntries.Length == 0) return false;

        var changedProjects = new HashSet<BoardProjectViewModel>();
        foreach (var affected in affectedEntries)
            if (RemoveFromCollections(affected.Project, affected)) changedProjects.Add(affected.Project);
        if (changedProjects.Count == 0) return false;

        foreach (var project in changedProjects) project.NotifyChanged();
        RefreshPresentation();
        if (open is not null && preferredTopLevelIndex.HasValue)
        {
            MoveTopLevelObjectToIndex(open, preferredTopLevelIndex.Value);
        }
        else if (open is null && openIfClosed && File.Exists(path))
        {
            if (preferredTopLevelIndex.HasValue)
                _pendingStandaloneInsertions[NormalizePath(path)] = (preferredTopLevelIndex.Value, DateTime.UtcNow.AddSeconds(30));
            _host?.OpenBoardFromPath(path);
        }
        return SetStatusIfSaved($"Removed '{title}' from {projectTitle}. The .inref board was not deleted.");
    }

    /// <summary>
    /// Works only for entries marked missing. It reads the chosen .inref file to get its local
    /// document id, then hands Relink the full path, that id and the file name without extension.
    /// If reading fails, the entry is left unchanged and the error text is shown.
    /// </summary>
    private void RelinkBoard(BoardProjectBoardViewModel? entry)
    {
        if (entry?.IsMissing != true || !Projects.Contains(entry.Project)) return;

        var path = Environment.GetEnvironmentVariable(RelinkBoardPathEnvironmentVariable);

        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new OpenFileDialog
            {
                Title = $"Locate {entry.Title}",
                Filter = "InRef Package (*.inref)|*.inref",
                DefaultExt = ".inref",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }

        try
        {
            var normalized = Path.GetFullPath(path);
            var loaded = Services.InRefProjectFormat.Load(normalized);
            entry.Relink(normalized, loaded.LocalDocumentId, Path.GetFileNameWithoutExtension(normalized));
            RefreshPresentation();
            if (_lastSaveSucceeded) SetStatus($"Relinked '{entry.Title}'.");
        }
        catch (Exception exception)
        {
            AppLog.Warn("Projects", $"Could not relink '{entry.Title}': {exception.Message}");
            SetStatus($"Could not relink board: {exception.Message}");
        }
    }

    /// <summary>
    /// Opens the project's root folder through the shell; a failure is logged and reported in the
    /// status text rather than thrown.
    /// </summary>
    private void OpenProjectLocation(BoardProjectViewModel? project)
    {
        if (project is null || !Directory.Exists(project.RootPath)) return;
        try { Process.Start(new ProcessStartInfo(project.RootPath) { UseShellExecute = true }); }
        catch (Exception exception)
        {
            AppLog.Warn("Projects", $"Could not open project folder: {exception.Message}");
            SetStatus("Could not open the project folder.");
        }
    }

    /// <summary>
    /// Asks for confirmation only when the folder holds boards or subfolders. Its boards are
    /// appended to the parent's board list, or to the root list. Its child folders are handed to
    /// MoveFolder in their original order, with indexes counting up from the deleted folder's own
    /// position in its sibling list. The folder is then removed; board files stay where they are.
    /// </summary>
    private void DeleteFolder(BoardProjectFolderViewModel? folder)
    {
        if (folder is null || !IsKnownFolder(folder)) return;

        var boardCount = folder.Boards.Count; var folderCount = folder.ChildFolders.Count;
        if (boardCount > 0 || folderCount > 0)
        {
            var answer = MessageBox.Show($"Move the contents of '{folder.Name}' up one level and remove the folder?\n\n{boardCount} board{(boardCount == 1 ? "" : "s")}, {folderCount} folder{(folderCount == 1 ? "" : "s")}",
                "Remove project folder?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
        }

        var project = folder.Project;
        var parent = folder.ParentFolder;
        var originalIndex = (parent?.ChildFolders ?? project.RootFolders).IndexOf(folder);
        var targetBoards = parent?.Boards ?? project.RootBoards;
        // Saves are suppressed across the multi-step move, and the single NotifyChanged afterwards
        // reports the whole change at once.
        _suppressSaveDepth++;
        try
        {
            foreach (var child in folder.Boards.ToArray()) targetBoards.Add(child);
            folder.Boards.Clear(); parent?.RefreshCount();
            foreach (var child in folder.ChildFolders.ToArray()) project.MoveFolder(child, parent, originalIndex++);
            project.RemoveFolder(folder);
        }
        finally { _suppressSaveDepth--; }
        project.NotifyChanged();
        if (_lastSaveSucceeded) SetStatus($"Removed folder '{folder.Name}'. Board files were not deleted.");
    }

    /// <summary>
    /// Always asks first. The project is unhooked and dropped from Projects, the index is saved,
    /// and the strip is refreshed without a second metadata save; nothing here deletes project or
    /// board files.
    /// </summary>
    private void DeleteProject(BoardProjectViewModel? project)
    {
        if (!IsKnownProject(project)) return;
        var answer = MessageBox.Show($"Remove '{project!.Title}' from the top bar?\n\nIts {project.BoardCountText} and all .inref files will remain on disk.",
            "Remove project?", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        project.Changed -= OnProjectChanged;
        Projects.Remove(project);
        var saved = Save(); RefreshPresentation(saveMetadataChanges: false); Raise(nameof(Projects));
        if (saved) SetStatus($"Removed {project.Title}. Board files were not deleted.");
    }

    private void MoveBoard(BoardProjectMoveRequest? request)
    {
        if (!CanMoveBoard(request)) return;
        MoveProjectBoardToFolder(request!.Board, request.Folder);
    }

    /// <summary>
    /// The folder, when given, must belong to the board's project. Because AddToTarget appends,
    /// moving within the same list means moving to its end, so a board that is already last there
    /// returns false. With root boards [A, B, C], moving A to the root gives [B, C, A], while
    /// moving C returns false.
    /// </summary>
    internal bool MoveProjectBoardToFolder(BoardProjectBoardViewModel? board, BoardProjectFolderViewModel? folder)
    {
        if (board is null || !Projects.Contains(board.Project) ||
            folder is not null && (!ReferenceEquals(folder.Project, board.Project) || !board.Project.Folders.Contains(folder))) return false;
        var project = board.Project;
        var sourceCollection = FindBoardCollection(project, board);
        var targetCollection = folder?.Boards ?? project.RootBoards;
        if (sourceCollection is null) return false;
        if (ReferenceEquals(sourceCollection, targetCollection) && sourceCollection.IndexOf(board) == sourceCollection.Count - 1) return false;
        RemoveFromCollections(project, board);
        AddToTarget(project, folder, board);
        // Recounts every folder, since the board may have left a different folder from the one it
        // joined.
        foreach (var existingFolder in project.Folders) existingFolder.RefreshCount();
        project.NotifyChanged();
        if (!_lastSaveSucceeded) return false;
        SetStatus(folder is null ? $"Moved '{board.Title}' to the root of {project.Title}." : $"Moved '{board.Title}' to {project.Title} / {folder.Name}.");
        return true;
    }

    /// <summary>
    /// Requires two distinct known folders of the same project, and also that the project's own
    /// CanMoveFolder allows the target as a new parent.
    /// </summary>
    internal bool CanMoveProjectFolderToFolder(BoardProjectFolderViewModel? source, BoardProjectFolderViewModel? target)
        => source is not null && target is not null && !ReferenceEquals(source, target)
           && ReferenceEquals(source.Project, target.Project)
           && IsKnownFolder(source) && IsKnownFolder(target)
           && source.Project.CanMoveFolder(source, target);

    /// <summary>
    /// Appends the folder as the target's last child and expands the target chain. It returns false
    /// whenever the save that follows fails, even though the move itself has already happened.
    /// </summary>
    internal bool MoveProjectFolderToFolder(BoardProjectFolderViewModel? sourceFolder, BoardProjectFolderViewModel? targetFolder)
    {
        if (!CanMoveProjectFolderToFolder(sourceFolder, targetFolder)) return false;
        var source = sourceFolder!; var target = targetFolder!;
        if (!source.Project.MoveFolder(source, target, target.ChildFolders.Count)) return false;
        if (!_lastSaveSucceeded) return false;
        ExpandFolderPath(target);
        if (!_lastSaveSucceeded) return false;
        SetStatus($"Moved folder '{source.Name}' inside '{target.Name}'.");
        return true;
    }

    /// <summary>
    /// Appends the folder at the end of the root folder list. CanMoveProjectFolderToRoot needs a
    /// parent folder, so a folder that is already at the root cannot be moved here.
    /// </summary>
    internal bool MoveProjectFolderToRoot(BoardProjectFolderViewModel? folder)
    {
        if (!CanMoveProjectFolderToRoot(folder)) return false;
        var source = folder!; var project = source.Project;
        if (!project.MoveFolder(source, null, project.RootFolders.Count)) return false;
        if (!_lastSaveSucceeded) return false;
        SetStatus($"Moved folder '{source.Name}' to the root of {project.Title}.");
        return true;
    }

    internal bool CanMoveProjectFolderToRoot(BoardProjectFolderViewModel? folder) => IsKnownFolder(folder) && folder!.ParentFolder is not null;

    /// <summary>
    /// Resets every entry to closed and then marks it from a matching tab, choosing the active tab
    /// when several tabs match. A project is active when any of its boards is. All of this runs
    /// with saves suppressed; afterwards it saves once if metadata changed since the last
    /// successful save or the last save failed. Passing false for saveMetadataChanges skips that
    /// final save.
    /// </summary>
    private void RefreshPresentation(bool saveMetadataChanges = true)
    {
        using var refreshTiming = ColdStrokeTiming.Measure("ProjectOrganizer.RefreshPresentation");
        var host = _host; if (!_loaded || host is null) return;
        _suppressSaveDepth++;
        try
        {
            foreach (var project in Projects)
            {
                foreach (var entry in project.EnumerateBoards())
                {
                    entry.SetClosedPresentation();
                    var openTabs = FindOpenTabs(entry, host);
                    var open = openTabs.FirstOrDefault(tab => ReferenceEquals(tab, host.ActiveBoardTab)) ?? openTabs.FirstOrDefault();
                    if (open is not null)
                        entry.UpdateFromOpenTab(
                            open,
                            ReferenceEquals(open, host.ActiveBoardTab),
                            GetPendingProjectBoardTitle(entry, open));
                }
                project.IsActive = project.EnumerateBoards().Any(entry => entry.IsActive);
                project.RefreshCounts();
            }
            // Every host tab's IsActive is set here too, not only tabs that belong to projects.
            foreach (var tab in host.BoardTabs) tab.IsActive = ReferenceEquals(tab, host.ActiveBoardTab);
            using (ColdStrokeTiming.Measure("ProjectOrganizer.TopLevelTabs"))
                SynchronizeTopLevelTabs();
        }
        finally { _suppressSaveDepth--; }
        if (saveMetadataChanges && (_projectMetadataChangeRevision != _projectMetadataPersistedRevision || !_lastSaveSucceeded)) Save();
    }

    /// <summary>
    /// Returns true without writing while saves are suppressed or before Load. The revision is read
    /// before writing, so a change raised during the write still counts as unsaved. On failure it
    /// logs, sets the status, and leaves _lastSaveSucceeded false so the next refresh tries again.
    /// </summary>
    private bool Save()
    {
        if (_suppressSaveDepth > 0 || !_loaded) return true;
        using var saveTiming = ColdStrokeTiming.Measure("ProjectOrganizer.SaveIndex");
        try
        {
            var revision = _projectMetadataChangeRevision;
            _store.Save(CreateIndexDocument());
            _projectMetadataPersistedRevision = revision;
            _lastSaveSucceeded = true;
            return true;
        }
        catch (Exception exception)
        {
            _lastSaveSucceeded = false;
            AppLog.Warn("Projects", $"Could not save the board project index: {exception.Message}");
            SetStatus("Project organization could not be saved.");
            return false;
        }
    }

    /// <summary>
    /// Compares the host's tabs with the observed set. Gone tabs lose both handlers and their
    /// recorded path; new tabs gain both handlers and have their current normalized path recorded.
    /// </summary>
    private void SynchronizeTabSubscriptions()
    {
        if (_host is null) return;
        var current = _host.BoardTabs.ToHashSet();
        foreach (var removed in _observedTabs.Where(tab => !current.Contains(tab)).ToArray())
        {
            removed.PropertyChanged -= OnTabPropertyChanged;
            removed.Board.PropertyChanged -= OnTabPropertyChanged;
            _observedTabs.Remove(removed);
            _observedTabPaths.Remove(removed);
        }
        foreach (var added in current.Where(tab => !_observedTabs.Contains(tab)))
        {
            added.PropertyChanged += OnTabPropertyChanged;
            added.Board.PropertyChanged += OnTabPropertyChanged;
            _observedTabs.Add(added);
            _observedTabPaths[added] = NormalizePath(added.Board.FilePath);
        }
    }

    /// <summary>
    /// Removes both host subscriptions and all tab subscriptions and clears pending requests, so a
    /// detached host can no longer reach this instance through its events.
    /// </summary>
    private void DetachHost()
    {
        if (_host is not null)
        {
            _host.PropertyChanged -= OnHostPropertyChanged;
            _host.BoardTabs.CollectionChanged -= OnBoardTabsChanged;
        }
        foreach (var tab in _observedTabs) { tab.PropertyChanged -= OnTabPropertyChanged; tab.Board.PropertyChanged -= OnTabPropertyChanged; }
        _observedTabs.Clear();
        _observedTabPaths.Clear();
        ClearPendingProjectBoardOpenState();
        _host = null;
    }

    /// <summary>
    /// Ignored while this class is reordering host tabs itself. Otherwise it refreshes
    /// subscriptions and presentation. A Move from elsewhere is replayed into the strip. Pending
    /// standalone slots are applied last, after the refresh has added any new standalone tab to the
    /// strip.
    /// </summary>
    private void OnBoardTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        using var boardTabsTiming = ColdStrokeTiming.Measure("ProjectOrganizer.BoardTabsChanged");
        if (_synchronizingBoardOrder) return;
        SynchronizeProjectBoardOpenState();
        RefreshPresentation();
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
        {
            SynchronizeTopLevelBoardOrderFromHost();
        }
        ApplyPendingStandaloneInsertions();
        AddActiveBoardCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Refreshes when the active tab changes or the host reports its tab collection as changed.
    /// </summary>
    private void OnHostPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveBoardTab) || e.PropertyName == nameof(MainViewModel.BoardTabs))
        {
            using var hostBindingTiming = ColdStrokeTiming.Measure("ProjectOrganizer.HostTabBindings");
            RefreshPresentation();
        }
    }

    /// <summary>
    /// A FilePath change records the new path, which may schedule a pending title. When the path
    /// changed from one non-blank value to another, every project entry stored under the old path
    /// is updated from the tab so the membership follows the board. A LocalDocumentId change only
    /// refreshes and applies a pending slot. Title changes refresh unless CommitProjectBoardRename
    /// is writing them.
    /// </summary>
    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoardViewModel.FilePath) && sender is BoardViewModel board)
        {
            // For board properties the sender is the board, not the tab, so the tab is found
            // through its Board reference.
            var tab = _observedTabs.FirstOrDefault(existing => ReferenceEquals(existing.Board, board));
            if (tab is not null)
            {
                var previousPath = _observedTabPaths.GetValueOrDefault(tab, string.Empty);
                var currentPath = NormalizePath(board.FilePath);
                TrackProjectBoardPath(tab, currentPath);
                if (!string.IsNullOrWhiteSpace(previousPath) &&
                    !string.IsNullOrWhiteSpace(currentPath) &&
                    !string.Equals(previousPath, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var project in Projects)
                        FindBoardByPath(project, previousPath)?.UpdateFromOpenTab(
                            tab,
                            ReferenceEquals(tab, _host?.ActiveBoardTab));
                }
                RefreshPresentation();
                ApplyPendingStandaloneInsertion(tab);
            }
        }
        else if (e.PropertyName == nameof(BoardViewModel.LocalDocumentId) && sender is BoardViewModel identityBoard)
        {
            var identityTab = _observedTabs.FirstOrDefault(existing => ReferenceEquals(existing.Board, identityBoard));
            if (identityTab is not null)
            {
                RefreshPresentation();
                ApplyPendingStandaloneInsertion(identityTab);
            }
        }
        else if (e.PropertyName == nameof(BoardTabViewModel.Title) && _synchronizingProjectBoardTitles == 0)
        {
            RefreshPresentation();
        }
    }

    /// <summary>
    /// Each project change bumps the revision before saving, so a change made while saves are
    /// suppressed is still written by the next RefreshPresentation.
    /// </summary>
    private void OnProjectChanged(object? sender, EventArgs e)
    {
        _projectMetadataChangeRevision++;
        Save();
    }

    private bool IsKnownProject(BoardProjectViewModel? project)
        => project is not null && Projects.Contains(project);

    private bool IsKnownFolder(BoardProjectFolderViewModel? folder)
        => folder is not null && IsKnownProject(folder.Project) && folder.Project.Folders.Contains(folder);

    /// <summary>
    /// The board must sit in the root list or in one folder's list of a known project.
    /// </summary>
    private bool IsKnownBoard(BoardProjectBoardViewModel? board)
        => board is not null && IsKnownProject(board.Project)
           && FindBoardCollection(board.Project, board) is not null;

    private bool IsKnownProjectTarget(object? target)
    {
        var (project, folder) = ResolveTarget(target);
        return IsKnownProject(project) && (folder is null || IsKnownFolder(folder));
    }

    /// <summary>
    /// Applies the same rules as MoveProjectBoardToFolder, including the case where nothing would
    /// change: moving to the same list is allowed only when the board is not already last there.
    /// </summary>
    private bool CanMoveBoard(BoardProjectMoveRequest? request)
    {
        if (request is null || !IsKnownProject(request.Project) ||
            !ReferenceEquals(request.Board.Project, request.Project) || !IsKnownBoard(request.Board) ||
            (request.Folder is not null && (!ReferenceEquals(request.Folder.Project, request.Project) || !IsKnownFolder(request.Folder))))
            return false;
        var sourceCollection = FindBoardCollection(request.Project, request.Board);
        var destinationCollection = request.Folder?.Boards ?? request.Project.RootBoards;
        return sourceCollection is not null &&
               (!ReferenceEquals(sourceCollection, destinationCollection) ||
                sourceCollection.IndexOf(request.Board) != sourceCollection.Count - 1);
    }

    private void SetStatus(string message)
    {
        if (_host is not null) _host.StatusText = message;
    }

    /// <summary>
    /// Sets the status and returns true only when the last index save succeeded; otherwise it
    /// leaves the status alone so the save-failure message stays visible.
    /// </summary>
    private bool SetStatusIfSaved(string message)
    {
        if (!_lastSaveSucceeded) return false;
        SetStatus(message);
        return true;
    }

    /// <summary>
    /// Returns the first host tab whose identity matches, or null when there is no host or no
    /// match.
    /// </summary>
    private BoardTabViewModel? FindOpenTab(Guid localDocumentId, string? path)
        => _host?.BoardTabs.FirstOrDefault(tab => BoardIdentityMatches(localDocumentId, path, tab.Board.LocalDocumentId, tab.Board.FilePath));
    /// <summary>
    /// Moves any strip item, whether a standalone tab or a project, before or after the item under
    /// the pointer. It then updates the order of Projects and host tabs from the strip before
    /// saving. A failed save returns false, although the move itself stays.
    /// </summary>
    internal bool ReorderTopLevelTab(object? source, object? target, bool insertAfter)
    {
        if (source is null || target is null || ReferenceEquals(source, target)) return false;
        var sourceIndex = TopLevelTabs.IndexOf(source);
        var targetIndex = TopLevelTabs.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0) return false;

        // After removing the dragged tab, insert either immediately before or after
        // the tab that has the pointer.  This keeps dragging to the right-hand side
        // of a tab stable instead of moving the target one slot to the left.
        var destination = targetIndex + (insertAfter ? 1 : 0);
        // In [A, B, C, D, E], dropping B after D gives 3 + 1 - 1 = 3, and Move(1, 3) yields [A, C,
        // D, B, E]. Dropping B before D gives 2, which yields [A, C, B, D, E].
        if (sourceIndex < destination) destination--;
        // Dropping after the last item gives Count, which is clamped to the last valid index.
        destination = Math.Clamp(destination, 0, TopLevelTabs.Count - 1);

        if (sourceIndex == destination) return false;
        TopLevelTabs.Move(sourceIndex, destination);
        SynchronizeProjectOrderFromTopLevelTabs();
        SynchronizeBoardOrderFromTopLevelTabs();
        if (!Save()) return false;
        var description = source is BoardTabViewModel sourceBoard
            ? $"Moved '{sourceBoard.Title}' to tab slot {destination + 1}."
            : source is BoardProjectViewModel sourceProject
                ? $"Moved {sourceProject.Title} to tab slot {destination + 1}."
                : $"Moved tab to slot {destination + 1}.";
        SetStatus(description);
        return true;
    }
    /// <summary>
    /// Returns -1 for null or for an item that is not in the strip.
    /// </summary>
    internal int GetTopLevelIndex(object? item) => item is null ? -1 : TopLevelTabs.IndexOf(item);

    /// <summary>
    /// Drops source before or after target, even when target sits in another folder or at the root.
    /// Source is removed first, so within one list a target after it shifts down by one. For [A, B,
    /// C, D], dropping A after C gives sourceIndex 0, targetIndex 2 then 1, destination 2, and the
    /// result [B, C, A, D].
    /// </summary>
    internal bool ReorderProjectBoard(BoardProjectBoardViewModel? source, BoardProjectBoardViewModel? target, bool insertAfter)
    {
        if (source is null || target is null || ReferenceEquals(source, target) ||
            !ReferenceEquals(source.Project, target.Project) || !Projects.Contains(source.Project)) return false;
        var project = source.Project;
        var sourceCollection = FindBoardCollection(project, source);
        var targetCollection = FindBoardCollection(project, target);
        if (sourceCollection is null || targetCollection is null) return false;
        var sourceIndex = sourceCollection.IndexOf(source);
        var targetIndex = targetCollection.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0) return false;
        sourceCollection.RemoveAt(sourceIndex);
        int destination;
        if (ReferenceEquals(sourceCollection, targetCollection) && sourceIndex < targetIndex) targetIndex--;
        destination = Math.Clamp(targetIndex + (insertAfter ? 1 : 0), 0, targetCollection.Count);
        targetCollection.Insert(destination, source);
        // Recounts every folder, since the board may have left one folder and joined another.
        foreach (var containedFolder in project.Folders) containedFolder.RefreshCount();
        project.NotifyChanged();
        if (!_lastSaveSucceeded) return false;
        SetStatus($"Moved '{source.Title}' to position {destination + 1} in {project.Title}.");
        return true;
    }

    /// <summary>
    /// Asks MoveFolder to place source in target's parent list at target's index, or one past it
    /// when inserting after. The position shown in the status is read back from the sibling list
    /// once the move is done.
    /// </summary>
    internal bool ReorderProjectFolder(BoardProjectFolderViewModel? source, BoardProjectFolderViewModel? target, bool insertAfter)
    {
        if (!CanReorderProjectFolder(source, target)) return false;
        var folder = source!; var siblingDestination = target!; var project = folder.Project;
        var parent = siblingDestination.ParentFolder;
        var siblings = parent?.ChildFolders ?? project.RootFolders;
        var siblingIndex = siblings.IndexOf(siblingDestination);
        if (siblingIndex < 0 || !project.MoveFolder(folder, parent, siblingIndex + (insertAfter ? 1 : 0))) return false;
        if (!_lastSaveSucceeded) return false;
        var index = siblings.IndexOf(folder);
        SetStatus(parent is null ? $"Moved folder '{folder.Name}' to position {index + 1} in {project.Title}." : $"Moved folder '{folder.Name}' to position {index + 1} inside '{parent.Name}'.");
        return true;
    }

    /// <summary>
    /// Passes target's parent, which is null for the root, to the project's CanMoveFolder, because
    /// a reorder makes source a sibling of target.
    /// </summary>
    internal bool CanReorderProjectFolder(BoardProjectFolderViewModel? source, BoardProjectFolderViewModel? target)
        => source is not null && target is not null && !ReferenceEquals(source, target)
           && ReferenceEquals(source.Project, target.Project)
           && IsKnownFolder(source) && IsKnownFolder(target)
           && source.Project.CanMoveFolder(source, target.ParentFolder);

    /// <summary>
    /// Clamps the index into the strip, so index 10 in a four-item strip becomes 3. Host tab order
    /// is updated from the strip afterwards, even when nothing moved.
    /// </summary>
    private void MoveTopLevelObjectToIndex(object item, int index)
    {
        var oldIndex = TopLevelTabs.IndexOf(item);
        if (oldIndex < 0 || TopLevelTabs.Count == 0) return;
        var destination = Math.Clamp(index, 0, TopLevelTabs.Count - 1);
        if (oldIndex != destination) TopLevelTabs.Move(oldIndex, destination);
        SynchronizeBoardOrderFromTopLevelTabs();
    }

    /// <summary>
    /// Standalone tabs are host tabs that no project owns. Strip items that are neither such a tab
    /// nor a current project are removed, which is how a tab that joins a project leaves the strip.
    /// Missing standalone tabs are then appended in host order, and missing projects after them,
    /// while items already present keep their slots. Host tab order is updated only when the strip
    /// changed.
    /// </summary>
    private bool SynchronizeTopLevelTabs()
    {
        var host = _host;
        if (host is null) return false;
        bool changed = false;
        var validBoards = host.BoardTabs.Where(tab => FindOwningProject(tab) is null).Cast<object>().ToHashSet();
        var validProjects = Projects.Cast<object>().ToHashSet();
        foreach (var stale in TopLevelTabs.Where(item => !validBoards.Contains(item) && !validProjects.Contains(item)).ToArray())
        {
            TopLevelTabs.Remove(stale); changed = true;
        }
        foreach (var standalone in host.BoardTabs)
        {
            if (validBoards.Contains(standalone) && !TopLevelTabs.Contains(standalone)) { TopLevelTabs.Add(standalone); changed = true; }
        }
        foreach (var project in Projects)
        {
            if (!TopLevelTabs.Contains(project)) { TopLevelTabs.Add(project); changed = true; }
        }
        if (changed) SynchronizeBoardOrderFromTopLevelTabs();
        return changed;
    }

    /// <summary>
    /// Searches projects in list order, so a board that several projects list counts as belonging
    /// to the first of them.
    /// </summary>
    private BoardProjectViewModel? FindOwningProject(BoardTabViewModel tab)
        => Projects.FirstOrDefault(project => FindBoard(project, tab.Board.LocalDocumentId, tab.Board.FilePath) is not null);

    /// <summary>
    /// Works front to back: moving the i-th project found in the strip to index i never disturbs
    /// the projects already placed before it.
    /// </summary>
    private void SynchronizeProjectOrderFromTopLevelTabs()
    {
        var orderedProjects = TopLevelTabs.OfType<BoardProjectViewModel>().ToArray();
        for (var index = 0; index < orderedProjects.Length; index++)
        {
            var currentIndex = Projects.IndexOf(orderedProjects[index]);
            if (currentIndex >= 0 && currentIndex != index) Projects.Move(currentIndex, index);
        }
    }

    /// <summary>
    /// Keeps the host board-tab collection as close as possible to the public saved-document order.
    /// A nested project is expanded into the order of its current boards, so an indivisible
    /// drag of the project can update public order without scattering a multi-board project.
    /// </summary>
    private void SynchronizeBoardOrderFromTopLevelTabs()
    {
        var host = _host;
        if (host is null) return;
        // Each standalone tab takes its strip position, and each project contributes its open tabs
        // in their current host order; tabs placed by neither step keep their relative order at
        // the end.
        var desiredDocumentOrder = new List<BoardTabViewModel>(host.BoardTabs.Count);
        foreach (var item in TopLevelTabs)
        {
            if (item is BoardTabViewModel standalone)
            {
                desiredDocumentOrder.Add(standalone);
            }
            else if (item is BoardProjectViewModel project)
            {
                desiredDocumentOrder.AddRange(host.BoardTabs.Where(tab => ReferenceEquals(FindOwningProject(tab), project)));
            }
        }
        desiredDocumentOrder.AddRange(host.BoardTabs.Where(tab => !desiredDocumentOrder.Contains(tab)));

        var changed = false;
        _synchronizingBoardOrder = true;
        try
        {
            for (var destination = 0; destination < desiredDocumentOrder.Count; destination++)
            {
                var current = host.BoardTabs.IndexOf(desiredDocumentOrder[destination]);
                if (current >= 0 && current != destination)
                {
                    host.BoardTabs.Move(current, destination);
                    changed = true;
                }
            }
        }
        finally { _synchronizingBoardOrder = false; }
        // The host is told once after all the moves, not once for each move.
        if (changed) host.NotifyBoardTabCollectionChanged();
    }

    /// <summary>
    /// Replays a host-side board movement into the top-level tab order. Boards that belong to a
    /// project are mapped to that project so nested boards stay gathered.
    /// </summary>
    private void SynchronizeTopLevelBoardOrderFromHost()
    {
        var host = _host;
        if (host is null) return;
        // Maps each host tab to its owning project or to itself and drops duplicates, so host
        // order [t1 of P, s, t2 of P] becomes [P, s]. These objects are then written back into the
        // strip slots they already occupy, in the mapped order; strip items outside the mapping,
        // such as projects with no open tab, stay where they are.
        var mappedBoardOrder = host.BoardTabs
            .Select(tab => (object?)FindOwningProject(tab) ?? tab)
            .Distinct()
            .ToArray();
        var mappedBoards = mappedBoardOrder.ToHashSet();
        var current = TopLevelTabs.ToArray();
        var boardIndex = 0;
        for (var index = 0; index < current.Length; index++)
        {
            if (mappedBoards.Contains(current[index])) current[index] = mappedBoardOrder[boardIndex++];
        }
        // If some mapped object is not in the strip yet, the counts differ and the replay is
        // abandoned, leaving the strip unchanged.
        if (boardIndex != mappedBoardOrder.Length) return;
        for (var destination = 0; destination < current.Length; destination++)
        {
            var item = current[destination];
            var currentIndex = TopLevelTabs.IndexOf(item);
            if (currentIndex >= 0 && currentIndex != destination) TopLevelTabs.Move(currentIndex, destination);
        }
    }

    private void ApplyPendingStandaloneInsertions()
    {
        if (_host is null || _pendingStandaloneInsertions.Count == 0) return;
        foreach (var tab in _host.BoardTabs.ToArray()) ApplyPendingStandaloneInsertion(tab);
    }

    /// <summary>
    /// The request is removed as soon as a tab with that path is seen. The tab moves only if it is
    /// already in the strip and the deadline has not passed; otherwise the request is simply
    /// dropped.
    /// </summary>
    private void ApplyPendingStandaloneInsertion(BoardTabViewModel tab)
    {
        var path = NormalizePath(tab.Board.FilePath);
        if (string.IsNullOrWhiteSpace(path) || !_pendingStandaloneInsertions.Remove(path, out var request)) return;
        if (!TopLevelTabs.Contains(tab)) return;
        if (DateTime.UtcNow <= request.CreatedUtc) MoveTopLevelObjectToIndex(tab, request.Index);
    }

    /// <summary>
    /// Environment answers are compared ignoring case. Any other value, including an unset
    /// variable, falls through to the dialog.
    /// </summary>
    private static bool ConfirmRemoveBoardFromProject()
    {
        var answer = Environment.GetEnvironmentVariable(RemoveBoardResponseEnvironmentVariable);
        if (string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(answer, "remove", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(answer, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(answer, "cancel", StringComparison.OrdinalIgnoreCase))
            return false;

        return MessageBox.Show(
            "Do you want to remove board from project?",
            "Remove board from project?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Compares the normalized argument against each entry's Path as stored, ignoring case; a blank
    /// path matches nothing.
    /// </summary>
    private static BoardProjectBoardViewModel? FindBoardByPath(BoardProjectViewModel project, string? path)
    {
        var normalized = NormalizePath(path);
        return string.IsNullOrWhiteSpace(normalized)
            ? null
            : project.EnumerateBoards().FirstOrDefault(entry => string.Equals(entry.Path, normalized, StringComparison.OrdinalIgnoreCase));
    }
    private static BoardProjectBoardViewModel? FindBoard(BoardProjectViewModel project, Guid localDocumentId, string? path)
        => project.EnumerateBoards().FirstOrDefault(entry => BoardIdentityMatches(entry, localDocumentId, path));

    /// <summary>
    /// An empty document id never matches.
    /// </summary>
    private static BoardProjectBoardViewModel? FindBoardByDocumentId(BoardProjectViewModel project, Guid localDocumentId)
        => localDocumentId == Guid.Empty
            ? null
            : project.EnumerateBoards().FirstOrDefault(entry => entry.LocalDocumentId == localDocumentId);

    private static bool BoardIdentityMatches(BoardProjectBoardViewModel entry, Guid localDocumentId, string? path)
        => BoardIdentityMatches(entry.LocalDocumentId, entry.Path, localDocumentId, path);

    /// <summary>
    /// The path decides whenever both sides have one, so two different paths never match, even with
    /// equal ids. Only when either path is blank does the id decide, and an empty left id never
    /// matches. So an unsaved tab with a blank path matches an entry carrying the same non-empty
    /// id.
    /// </summary>
    private static bool BoardIdentityMatches(Guid leftLocalDocumentId, string? leftPath, Guid rightLocalDocumentId, string? rightPath)
    {
        var left = NormalizePath(leftPath);
        var right = NormalizePath(rightPath);
        if (!string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right))
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        return leftLocalDocumentId != Guid.Empty && leftLocalDocumentId == rightLocalDocumentId;
    }

    /// <summary>
    /// Removes the board from the root list or from the first folder list holding it, and refreshes
    /// that folder's count. Returns false when the board is in neither.
    /// </summary>
    private static bool RemoveFromCollections(BoardProjectViewModel project, BoardProjectBoardViewModel board)
    {
        if (project.RootBoards.Remove(board)) return true;
        foreach (var folder in project.Folders)
        {
            if (!folder.Boards.Remove(board)) continue;
            folder.RefreshCount();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the root list or the folder list that holds the board, or null when it is in
    /// neither.
    /// </summary>
    private static ObservableCollection<BoardProjectBoardViewModel>? FindBoardCollection(BoardProjectViewModel project, BoardProjectBoardViewModel board)
    {
        if (project.RootBoards.Contains(board)) return project.RootBoards;
        return project.Folders.Select(folder => folder.Boards).FirstOrDefault(boards => boards.Contains(board));
    }

    /// <summary>
    /// Always appends at the end of the target list; a folder target also has its count refreshed
    /// and its chain expanded, and the project's counts are updated in both cases.
    /// </summary>
    private static void AddToTarget(BoardProjectViewModel project, BoardProjectFolderViewModel? folder, BoardProjectBoardViewModel board)
    {
        if (folder is null) project.RootBoards.Add(board);
        else { folder.Boards.Add(board); folder.RefreshCount(); ExpandFolderPath(folder); }
        project.RefreshCounts();
    }

    private static void ExpandFolderPath(BoardProjectFolderViewModel? folder)
    {
        for (var current = folder; current is not null; current = current.ParentFolder)
            current.IsExpanded = true;
    }

    /// <summary>
    /// A folder resolves to its own project; any other object, or null, resolves to no target.
    /// </summary>
    private static (BoardProjectViewModel? Project, BoardProjectFolderViewModel? Folder) ResolveTarget(object? target)
        => target switch
        {
            BoardProjectViewModel project => (project, null),
            BoardProjectFolderViewModel folder => (folder.Project, folder),
            _ => (null, null)
        };

    /// <summary>
    /// Blank input yields an empty string, and a relative path resolves against the current
    /// directory. If GetFullPath throws, the trimmed text is returned as it is, so such paths only
    /// match when their text is equal.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try { return Path.GetFullPath(path.Trim()); }
        catch { return path.Trim(); }
    }

    private static string BuildUniqueBoardTitle(BoardProjectViewModel project)
    {
        var used = project.EnumerateBoards().Select(board => board.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1; string title;
        do title = $"Board {number++}";
        while (used.Contains(title));
        return title;
    }

    /// <summary>
    /// All folder view models are created before any is placed, so a child finds its parent
    /// whatever the record order; a parent id that matches no record places the folder at the root.
    /// ToDictionary throws on duplicate folder ids, which Load catches. Boards are added in
    /// ascending Order, and an unknown folder id puts the board at the root.
    /// </summary>
    private BoardProjectViewModel BuildProject(BoardProjectRecord record)
    {
        var project = new BoardProjectViewModel(record.Id, record.Title, record.ProjectFilePath, record.IconCatalogId);
        project.Changed += OnProjectChanged;
        var folders = record.Folders.ToDictionary(folderRecord => folderRecord.Id,
            folderRecord => new BoardProjectFolderViewModel(project, folderRecord.Id, folderRecord.Name, folderRecord.IsExpanded, folderRecord.IconCatalogId));
        foreach (var folderRecord in record.Folders)
        {
            var folder = folders[folderRecord.Id];
            var parent = folderRecord.ParentFolderId is { } parentId && folders.TryGetValue(parentId, out var parentFolder) ? parentFolder : null;
            project.AddFolder(folder, parent);
        }

        foreach (var boardRecord in record.Boards.OrderBy(board => board.Order))
        {
            var board = new BoardProjectBoardViewModel(project, boardRecord.Id, boardRecord.LocalDocumentId, boardRecord.Title,
                boardRecord.Path, boardRecord.IsManaged, boardRecord.IconCatalogId);
            if (boardRecord.FolderId is { } folderId && folders.TryGetValue(folderId, out var folder)) { folder.Boards.Add(board); folder.RefreshCount(); }
            else project.RootBoards.Add(board);
        }
        project.RefreshCounts();
        return project;
    }

    /// <summary>
    /// The root gets exactly one trailing separator, so a project at 'C:\Proj' does not claim
    /// 'C:\Projects\b.inref'. A path that GetFullPath cannot resolve counts as outside.
    /// </summary>
    private static bool IsWithinDirectory(string? path, string? directory)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(directory)) return false;
        try
        {
            var normalized = Path.GetFullPath(path);
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// Pinned (project, board) pairs read from the index on load. Each save prunes them to boards
    /// that still exist and writes the rest back; nothing in this class adds pins.
    /// </summary>
    private readonly HashSet<(Guid ProjectId, Guid BoardId)> _pinnedBoardIds = [];

    /// <summary>
    /// Refills the pin set on every load, so pins from an earlier load do not carry over.
    /// </summary>
    private IReadOnlyList<BoardProjectRecord> LoadProjectRecordsWithPins()
    {
        var document = _store.Load();
        _pinnedBoardIds.Clear();
        foreach (var pin in document.PinnedBoards) _pinnedBoardIds.Add((pin.ProjectId, pin.BoardId));
        return document.Projects;
    }

    /// <summary>
    /// Unlike FindOpenTab, this returns every matching tab so the caller can prefer the active one.
    /// </summary>
    private BoardTabViewModel[] FindOpenTabs(BoardProjectBoardViewModel board, MainViewModel host)
        => host.BoardTabs
            .Where(tab => BoardIdentityMatches(board, tab.Board.LocalDocumentId, tab.Board.FilePath))
            .ToArray();

    /// <summary>
    /// Prunes the pin set in place before building the document, so a board removed from its
    /// project loses its pin in memory as well as in the saved index.
    /// </summary>
    private BoardProjectIndexDocument CreateIndexDocument()
    {
        var currentBoards = Projects
            .SelectMany(project => project.EnumerateBoards(), (project, board) => (project.Id, board.Id))
            .ToHashSet();
        _pinnedBoardIds.IntersectWith(currentBoards);
        return new()
        {
            Projects = Projects.Select(project => project.ToRecord()).ToList(),
            PinnedBoards = _pinnedBoardIds.Select(pin => new BoardProjectPinRecord { ProjectId = pin.ProjectId, BoardId = pin.BoardId }).ToList()
        };
    }
}
