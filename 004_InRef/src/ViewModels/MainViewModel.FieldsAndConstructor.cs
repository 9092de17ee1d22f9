/*
 * Holds the main view model's private state and builds the whole editor in its constructor. The
 * constructor first loads pen and eyedropper preferences, correcting bad stored values and saving
 * them back once. It then sizes the tile caches and builds the streaming, video and audio services
 * so that they share one disk cache. Next it subscribes to shell, document, theme and auth events
 * and creates every command, most of which act on `Board.SelectedItem` and are enabled by
 * selection checks. The initial tab is made active only after that, and the `Initialize*` steps
 * and the refreshes run last, once all fields and commands exist.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Shell;
using Microsoft.Win32;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Geom;
using InRef.Models;
using InRef.Models.AssetLibrary;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Services.Bridges;
using InRef.Services.Package;
using InRef.Systems.Boards.Application;
using InRef.Systems.Shell.Application;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    #region LinkedFolders
    /// <summary>
    /// Lock object kept next to the path set below; a plain `HashSet` is not thread-safe, so code
    /// that reaches the set from more than one thread needs a lock like this.
    /// </summary>
    private readonly object _linkedFolderPackStageGate = new();
    /// <summary>
    /// Paths compare case-insensitively, so "C:\Pack\a.png" and "c:\pack\A.PNG" are one entry and
    /// adding the second returns false.
    /// </summary>
    private readonly HashSet<string> _linkedFolderPackStagePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An initial and maximum count of 1 admits one holder at a time, an awaitable mutex that can
    /// be held across `await`, unlike `lock`.
    /// </summary>
    private readonly SemaphoreSlim _linkedFolderRefreshGate = new(1, 1);
    #endregion

    /// <summary>
    /// Notes currently observed for inspector details; a `HashSet` makes repeated adds of the same
    /// note a no-op.
    /// </summary>
    private readonly HashSet<BoardFeedbackNoteViewModel> _feedbackNotesObservedForDetails = [];
    /// <summary>
    /// Token source whose token can cancel clipboard paste work as a whole, independent of any
    /// single paste.
    /// </summary>
    private readonly CancellationTokenSource _clipboardPasteLifetime = new();
    /// <summary>
    /// The per-board tables below are keyed by the board view model object, so each open board has
    /// its own entry.
    /// </summary>
    private readonly Dictionary<BoardViewModel, BoardExternalReferenceAccess> _externalReferenceAccessByBoard = new();
    private readonly Dictionary<BoardViewModel, Dictionary<Guid, QuarantinedBoardItemReferences>> _quarantinedReferencesByBoard = new();
    private readonly Dictionary<BoardViewModel, HistoryState> _historyByBoard = new();
    /// <summary>
    /// Lock object paired with the history table above; `Dictionary` is not thread-safe on its own.
    /// </summary>
    private readonly object _historyLock = new();

    #region BrowserBridge
    private readonly BrowserBridgeCredentialTokenStore _browserBridgeTokenStore = new(null, "InRef/BrowserBridge/PairingToken/v1", null);
    /// <summary>
    /// Starts empty, and the constructor never assigns it directly.
    /// </summary>
    private string _browserBridgeToken = string.Empty;
    private string _browserBridgeCredentialWarning = string.Empty;
    #endregion

    #region InspectorPanel
    /// <summary>
    /// Only this class can change the status; it reads "Disabled" until something sets it.
    /// </summary>
    public string BrowserBridgeStatus { get; private set; } = "Disabled";
    private bool _preferBoardDetails = true;

    public InspectorPanelState InspectorLayout { get; } = new();
    public ObservableCollection<InspectorSectionChipViewModel> InspectorSections { get; } = [];

    /// <summary>
    /// Default inspector texts, shown until `RefreshInspectorSurface` runs at the end of the
    /// constructor and after.
    /// </summary>
    private string _inspectorContextTitle = "Board Inspector";
    private string _inspectorContextSubtitle = "Board-level properties and diagnostics.";
    private string _inspectorSelectionSummary = "No active selection";
    #endregion

    private string _rasterBrushSettingsKey = string.Empty;
    #region SessionImport
    /// <summary>
    /// Built from the `CreateDefault` factory when the field initializers run, before the
    /// constructor body.
    /// </summary>
    private readonly SessionImportDirectoryLifecycle _sessionImports = SessionImportDirectoryLifecycle.CreateDefault();
    #endregion

    private readonly List<PendingBoardBrushCommit> _pendingBoardBrushCommits = [];

    /// <summary>
    /// A count of 2 lets at most two packed-image preparations hold the gate at once; a third waits
    /// until one releases.
    /// </summary>
    private readonly SemaphoreSlim _packedImagePreparationGate = new(2, 2);
    private readonly CancellationTokenSource _packedImagePreparationLifetime = new();
    /// <summary>
    /// With a `byte` value the dictionary acts as a thread-safe set of keys; `TryAdd` returns false
    /// for a key that is already pending.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<PackedImagePreparationKey, byte> _pendingPackedImagePreparations = new();
    #region AssetLibrary
    private readonly ObservableCollection<LocalAssetLibraryEntry> _rasterBrushLibraryEntries = [];
    #endregion
    private string _activeRasterBrushSelectionKey = string.Empty;
    private string _activeRasterBrushName = string.Empty;
    /// <summary>
    /// Status text shown before the brush library is first loaded.
    /// </summary>
    private string _rasterBrushLibraryStatus = "Brush presets load when Brush is opened.";
    private string _pendingRasterBrushProviderId = string.Empty;
    private string _pendingRasterBrushAssetId = string.Empty;
    private string _pendingRasterBrushSourcePath = string.Empty;
    /// <summary>
    /// Default brush settings, used until other code changes them: 28 px size, full opacity and
    /// flow, 0.8 hardness, 0.2 smoothing.
    /// </summary>
    private double _rasterBrushSizePx = 28d;
    private double _rasterBrushOpacity = 1d;
    private double _rasterBrushHardness = 0.8d;
    private double _rasterBrushFlow = 1d;
    private double _rasterBrushSmoothing = 0.2d;
    /// <summary>
    /// ARGB layout: alpha 0xFF is fully opaque, and the RGB part 0xF2F2F2 is a light grey; the pen
    /// default on 147 uses the same value.
    /// </summary>
    private uint _rasterBrushColorArgb = 0xFFF2F2F2u;
    /// <summary>
    /// Undo is a `LinkedList` while redo is a `Stack`; a linked list can drop entries from its
    /// oldest end as well as its newest.
    /// </summary>
    private readonly LinkedList<RasterStrokeEdit> _rasterUndo = new();
    private readonly Stack<RasterStrokeEdit> _rasterRedo = new();
    #region YoutubeMetadata
    private readonly YouTubeVideoTitleService _youtubeVideoTitleService = new();
    /// <summary>
    /// Concurrent map from an item to its pending title lookup, so several threads can add or
    /// remove entries without a separate lock.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ImageItemViewModel, PendingVideoTitleResolution> _pendingVideoTitleResolutions = new();
    #endregion
    private readonly InRefFontImportService _packedFontImportService = new();
    private readonly Model3DPreviewService _model3DPreviewService = new();
    private readonly InRefModelImportService _packedModelImportService = new();
    #region ModelMaterialLibrary
    private readonly ModelMaterialLibraryService _modelMaterialLibrary = new();
    #endregion
    private bool _modelAutoOrbitEnabled = true;
    /// <summary>
    /// Material data keyed by item id, stored as `object`, so readers must cast it back to its
    /// concrete type.
    /// </summary>
    private readonly Dictionary<Guid, object> _pendingBoardModelMaterials = new();

    private string _packageStatusSummary = string.Empty;
    private string _packageValidationStateLabel = "Not validated";
    #region CollaborationSession
    /// <summary>
    /// Two-level table: per board, then per string key, one checkpoint state each.
    /// </summary>
    private readonly Dictionary<BoardViewModel, Dictionary<string, CollaborationClientCheckpointState>> _collaborationCheckpoints = [];
    private readonly Dictionary<BoardViewModel, CollaborationCheckpointDto> _quarantinedLegacyCollaborationCheckpoints = [];
    private readonly Dictionary<BoardViewModel, string> _collaborationCheckpointWarnings = [];
    private readonly Dictionary<BoardTabViewModel, CollaborationTabSession> _collaborationSessions = [];
    private readonly Dictionary<BoardTabViewModel, BoardCameraPresence> _collaborationCameras = [];
    private string _collaborationAssetCacheRoot = string.Empty;
    private string _collaborationClientInstanceId = string.Empty;
    private string _collaborationJoinText = string.Empty;
    private readonly Dictionary<BoardTabViewModel, CollaborationInviteLink> _collaborationShareInvitations = [];
    #endregion

    public EditorShellState Shell { get; } = new();

    public BoardParentingModeController ParentingMode { get; } = new();

    public EditorDocumentState DocumentsState { get; } = new();
    public EditorLayoutCoordinator LayoutCoordinator { get; } = new();
    public EditorThemeController ThemeController { get; } = new();
    /// <summary>
    /// The last "remove white background" choice of the AI variation dialogs, offered as the
    /// default the next time during this session.
    /// </summary>
    public bool AiVariationReferenceTransparent { get; set; }
    public EditorStartupState Startup { get; } = new();
    public BoardProjectOrganizerViewModel ProjectOrganizer { get; } = new();
    public ObservableCollection<RecentFileEntry> RecentFiles { get; } = [];
    /// <summary>
    /// Field initializers run on the thread that constructs the view model; without a WPF
    /// `Application`, `Application.Current` is null and the dispatcher of that constructing thread
    /// is used.
    /// </summary>
    private readonly Dispatcher _uiDispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    private bool _pinIconsToSelection = true;
    /// <summary>
    /// Only the first five catalog categories are exposed; `ToArray` takes them once per instance,
    /// so later catalog changes are not seen here.
    /// </summary>
    public IReadOnlyList<EmojiCatalog.EmojiCategory> EmojiCategories { get; }
        = EmojiCatalog.Categories.Take(5).ToArray();

    private readonly InRefImageImportService _packedImageImportService = new();
    private readonly InRefVideoImportService _packedVideoImportService = new();
    private readonly VideoPlaybackCoordinator _videoPlaybackCoordinator = new();
    private readonly AudioPlaybackCoordinator _audioPlaybackCoordinator = new();
    private readonly VideoOverlayState _videoOverlayState = new();

    private readonly Dictionary<BoardViewModel, AutosaveState> _autosaveByBoard = new();
    private readonly object _autosaveLock = new();

    private List<ImageItemViewModel> _viewportRequestOrder = [];
    /// <summary>
    /// Preference saves are debounced by 180 ms, so a burst of pen changes ends in one save after
    /// the last one.
    /// </summary>
    private readonly DispatcherDebouncer _penPreferencesSaveDebouncer = new(TimeSpan.FromMilliseconds(180));
    private readonly EraserOptionsState _eraserOptions = new();
    /// <summary>
    /// Default radius, replaced in the constructor by the stored value clamped to 1–64.
    /// </summary>
    private int _eyedropperAverageRadiusPx = 5;
    /// <summary>
    /// Pen defaults below apply only if preference loading throws before reaching them; otherwise
    /// the constructor overwrites them.
    /// </summary>
    private uint _penColorArgb = 0xFFF2F2F2u;
    private bool _penSmartColor = true;
    private uint _penHighlighterColorArgb = DefaultPenHighlighterColorArgb;
    private double _penWidthPx = 4d;
    private double _penHighlighterWidthPx = 18d;
    private bool _penHighlighterSmartSizing = true;
    private double _penJoinTolerancePx = 14d;
    private string _boardInteractionMode = string.Empty;
    private string _boardInteractionSummaryOverride = string.Empty;
    private readonly EditorStatusActionRegistry _statusActionRegistry = new();
    private readonly EditorStatusActivityTracker _statusActivities = new();
    private readonly List<IDisposable> _builtInStatusProviderLeases = [];

    public EditorWorkspaceState Workspace { get; } = new();
    public ObservableCollection<WorkspaceCommandGroupViewModel> WorkspaceCommandGroups { get; } = [];
    public ObservableCollection<WorkspaceCommandActionViewModel> ActiveWorkspaceCommandActions { get; } = [];
    private string _activeWorkspaceCommandGroupId = "File";
    private string _workspaceCommandContextTitle = "Workspace";
    private string _workspaceCommandContextSubtitle = "Command surface ready.";

    /// <summary>
    /// `suppressStartupRecovery` turns off recovery discovery and is passed on inverted to
    /// `RefreshRecentFiles`; `createInitialBoard` false starts on `EmptyWorkspaceTab` instead of a
    /// new "Board 1".
    /// </summary>
    public MainViewModel(bool suppressStartupRecovery = false, bool createInitialBoard = true)
    {
        _allowRecoveryDiscovery = !suppressStartupRecovery;

        // Any change in parenting mode republishes the board tool state, so tool UI follows the
        // mode.
        ParentingMode.StateChanged += (_, _) => PublishBoardToolStateChange();

        Shell.LoadFromPreferences();
        ThemeController.RefreshFromPreferences();
        // Any exception is swallowed by the catch below; fields set before the throw keep their
        // stored values, later ones keep their defaults, and the correction save is skipped.
        try
        {
            _penColorArgb = UserPreferencesService.Current.PenColorArgb;
            _penGradientArgb = ColorGradientPaint.Normalize(UserPreferencesService.Current.PenGradientArgb);
            _eyedropperSamplingMode = ParseEyedropperSamplingMode(
                UserPreferencesService.Current.EyedropperSamplingMode);
            // Out-of-range stored radii are clamped, not rejected: 0 becomes 1 and 100 becomes 64;
            // the clamped value is not written back.
            _eyedropperAverageRadiusPx = Math.Clamp(
                UserPreferencesService.Current.EyedropperAverageRadiusPx,
                1,
                64);
            _penSmartColor = UserPreferencesService.Current.PenSmartColor;
            // Pen width and join tolerance are taken as stored, with no range check here.
            _penWidthPx = UserPreferencesService.Current.PenWidthPx;
            bool preferencesDirty = false;
            // The stored colour is normalized; if normalizing changed it, the corrected value is
            // written back and marked for one save at the end.
            uint highlighterColor = NormalizePenHighlighterColorArgb(UserPreferencesService.Current.PenHighlighterColorArgb);
            _penHighlighterColorArgb = highlighterColor;
            if (UserPreferencesService.Current.PenHighlighterColorArgb != highlighterColor)
            {
                UserPreferencesService.Current.PenHighlighterColorArgb = highlighterColor;
                preferencesDirty = true;
            }
            double highlighterWidth = UserPreferencesService.Current.PenHighlighterWidthPx;
            // A width is rejected when it is NaN, infinite, below the minimum or above 512; only
            // rejected widths are written back.
            bool rejectedHighlighterWidth = !double.IsFinite(highlighterWidth) ||
                highlighterWidth < MinimumPenHighlighterWidthPx || highlighterWidth > 512d;
            // `Math.Clamp` returns NaN for a NaN input, so non-finite widths are first replaced by
            // the minimum; +Infinity therefore becomes the minimum, not 512.
            if (!double.IsFinite(highlighterWidth))
                highlighterWidth = MinimumPenHighlighterWidthPx;

            // Worked case: a stored 600 is finite but over the limit, so it clamps to 512,
            // `rejectedHighlighterWidth` is true and 512 is saved back.
            _penHighlighterWidthPx = Math.Clamp(highlighterWidth,
                MinimumPenHighlighterWidthPx, 512d);
            if (rejectedHighlighterWidth)
            {
                UserPreferencesService.Current.PenHighlighterWidthPx = _penHighlighterWidthPx;
                preferencesDirty = true;
            }
            _penHighlighterSmartSizing = UserPreferencesService.Current.PenHighlighterSmartSizing;
            double penSmoothing = UserPreferencesService.Current.PenSmoothing;
            // Only a stored smoothing within 0.0001 of 0.35 is reset to 0 and saved; every other
            // value, 0.35001 included, is kept as it is.
            if (Math.Abs(penSmoothing - 0.35d) < 0.0001d)
            {
                penSmoothing = 0d;
                UserPreferencesService.Current.PenSmoothing = 0d;
                preferencesDirty = true;
            }
            _penSmoothing = penSmoothing;
            // Straight-line mode always starts off; a stored true is flipped to false so the
            // corrected value is persisted too.
            _penStraightLine = false;
            if (UserPreferencesService.Current.PenStraightLine)
            {
                UserPreferencesService.Current.PenStraightLine = false;
                preferencesDirty = true;
            }
            _penHighlighter = UserPreferencesService.Current.PenHighlighter;
            _penJoinTolerancePx = UserPreferencesService.Current.PenJoinTolerancePx;
            // One `Save` call covers all corrections above and runs only when at least one stored
            // value was changed.
            if (preferencesDirty)
                UserPreferencesService.Save();
        }
        catch { /* Preferences are best-effort. */ }

        // Null, empty or whitespace paths are ignored, so a blank recent-file entry does nothing.
        OpenRecentFileCommand = new RelayCommand<string>(p =>
        {
            if (!string.IsNullOrWhiteSpace(p)) OpenBoardFromPath(p);
        });
        RefreshRecentFiles(!suppressStartupRecovery);
        Startup.RefreshQuarantineCount(LayoutCoordinator.QuarantinedLayoutCount);

        // Subscriptions follow the preference load, so loading does not raise these handlers for
        // this instance.
        Shell.PropertyChanged += OnShellStatePropertyChanged;
        DocumentsState.PropertyChanged += OnDocumentStatePropertyChanged;
        DocumentsState.ActiveBoardTabChanged += OnDocumentsActiveBoardTabChanged;
        ThemeController.PropertyChanged += OnThemeControllerPropertyChanged;
        // These two are static events; the publisher keeps a reference to this instance for as
        // long as the handler stays subscribed.
        InRef.Services.ThemeManager.ThemeApplied += OnThemeApplied;
        AuthSessionCoordinator.SessionStateChanged += OnAuthSessionStateChanged;

        BoardTabViewModel initialTab;
        // The initial tab is added before `CollectionChanged` is hooked on 520, so this add raises
        // no notification; 521 notifies once by hand instead.
        if (createInitialBoard) { initialTab = new BoardTabViewModel(new BoardViewModel(), "Board 1"); BoardTabs.Add(initialTab); }
        else initialTab = EmptyWorkspaceTab;

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Every cache below sits under LocalApplicationData, in "InRef\TileCache"; video
        // thumbnails use their own "InRef\VideoThumbnails" folder.
        string cacheRoot = Path.Combine(localAppData, "InRef", "TileCache");
        int cacheDiskGB;
        int cacheMemMB;
        // Stored sizes are clamped to 1–1024 GB of disk and 256–32768 MB of memory, so 0 GB
        // becomes 1 and 100 MB becomes 256; if reading throws, both fall back to 20 GB and 1536
        // MB.
        try
        {
            cacheDiskGB = Math.Clamp(UserPreferencesService.Current.CacheDiskGB, 1, 1024);
            cacheMemMB = Math.Clamp(UserPreferencesService.Current.CacheMemoryMB, 256, 32768);
        }
        catch
        {
            cacheDiskGB = 20;
            cacheMemMB = 1536;
        }
        // The `long` cast happens before the multiplications; 20 * 1024³ = 21,474,836,480, which
        // would overflow `int` (max 2,147,483,647).
        _diskCache = new DiskCacheManager(cacheRoot, maxCacheSizeBytes: (long)cacheDiskGB * 1024 * 1024 * 1024);
        // Video playback, audio import, the tile store and the streamer all get the same
        // `_diskCache`, so one size limit covers their files under `cacheRoot`.
        _packedVideoPlaybackService = new InRefPackageVideoPlaybackService(
            Path.Combine(cacheRoot, "packed-video-playback"), _diskCache);
        _packedAudioImportService = new InRefAudioImportService(
            Path.Combine(cacheRoot, "packed-audio-playback"), _diskCache);
        _tileStore = new TilePyramidStore(cacheRoot, _diskCache);
        // Two cores are left free, with the result kept in 6–12: 4 cores give 2 and clamp to 6, 10
        // give 8, and 16 give 14, clamped to 12.
        int fetchThreads = Math.Clamp(Environment.ProcessorCount - 2, 6, 12);
        // The memory budget is converted from MB to bytes: the fallback 1536 MB gives
        // 1,610,612,736 bytes for the bitmap cache.
        _streamer = new ImageStreamingManager(new UnifiedBitmapCache((long)cacheMemMB * 1024 * 1024), _tileStore, _diskCache, fetchThreads, _uiDispatcher);
        _videoThumbnailService = new VideoThumbnailService(
            Path.Combine(localAppData, "InRef", "VideoThumbnails"));

        // The watcher reports source-file changes through `OnSourceFileChanged`.
        _watcher = new FileChangeWatcher(OnSourceFileChanged);

        // Streamer invalidations queue a UI refresh, and a new video poster raises such an
        // invalidation, so thumbnails redraw through the same path.
        _streamer.Invalidated += QueueStreamerUiRefresh;
        _videoThumbnailService.PosterAvailable += () => _streamer.RaiseInvalidated();
        // Any playback property change re-raises both video properties and refreshes performance
        // telemetry, whichever property changed.
        _videoPlaybackCoordinator.PropertyChanged += (_, _) =>
        {
            Raise(nameof(VideoPlayback));
            Raise(nameof(VideoOverlayState));
            PerformanceCoordinator.RefreshTelemetry();
        };
        // Each audio change re-raises `AudioPlayback` and asks for a canvas redraw; an error
        // status and toast appear only when `LastError` itself changed and is not blank.
        _audioPlaybackCoordinator.PropertyChanged += (_, eventArgs) =>
        {
            Raise(nameof(AudioPlayback));
            BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
            if (eventArgs.PropertyName == nameof(AudioPlaybackCoordinator.LastError)
                && !string.IsNullOrWhiteSpace(_audioPlaybackCoordinator.LastError))
            {
                string message = $"Audio playback failed: {_audioPlaybackCoordinator.LastError}";
                StatusText = message;
                ShowTransientStatus(message, 3600, showToast: true);
            }
        };

        NewCommand = new RelayCommand(NewBoard);
        OpenCommand = new RelayCommand(OpenBoard);
        AppendBoardCommand = new RelayCommand(AppendBoard);
        // Save is enabled when a board is open and is either dirty or already has a file path;
        // Save As needs only an open board.
        SaveCommand = new RelayCommand(SaveBoard,
            () => HasOpenBoards && (Board.IsDirty || Board.FilePath != null));
        SaveAsCommand = new RelayCommand(() => SaveBoardAs(null), () => HasOpenBoards);
        NewBoardTabCommand = new RelayCommand(NewBoardTab);
        CloseBoardTabCommand = new RelayCommand<object>(CloseBoardTab);
        RecoverAutosavesCommand = new RelayCommand(TryRestoreUntitledAutosavesOnStartup, CanRecoverUntitledAutosaves);
        // Delete is also enabled when only a feedback note is selected, with no items selected.
        DeleteSelectedCommand = new RelayCommand(DeleteSelection,
            () => Board.SelectionCount > 0 || Board.HasSelectedFeedbackNote);
        CopyCommand = new RelayCommand(CopySelectionToClipboard, () => Board.SelectionCount > 0);
        PasteCommand = new RelayCommand(PasteFromClipboard);
        NormalizeSizeCommand = new RelayCommand(() => Board.NormalizeSizeSelected(),
            () => Board.CanNormalizeSelectedImages());
        ArrangeSelectionCommand = new RelayCommand(() => Board.ArrangeSelected(),
            () => Board.CanArrangeSelectedCanvasItems());
        JoinSelectedStrokesCommand = new RelayCommand(JoinSelection, CanJoinSelection);
        BringToFrontCommand = new RelayCommand(() => Board.BringToFrontSelected(), () => Board.SelectionCount > 0);
        SendToBackCommand = new RelayCommand(() => Board.SendToBackSelected(), () => Board.SelectionCount > 0);
        BringForwardCommand = new RelayCommand(() => Board.BringForwardSelected(), () => Board.SelectionCount > 0);
        SendBackwardCommand = new RelayCommand(() => Board.SendBackwardSelected(), () => Board.SelectionCount > 0);
        // Parenting needs at least two selected items and a non-null `SelectedItem` to parent them
        // to.
        ParentToActiveCommand = new RelayCommand(ParentSelectionToActive,
            () => Board.SelectionCount >= 2 && Board.SelectedItem != null);
        ClearParentCommand = new RelayCommand(ClearParentSelection, () => ParentingMode.CanClearSelection(Board));
        // Packing needs a board saved to a file that holds at least one item.
        PackProjectCommand = new RelayCommand(PackProject,
            () => Board.FilePath != null && Board.Items.Count > 0);
        ClearCacheCommand = new RelayCommand(ClearCaches);
        RunSegmentationSelfTestsCommand = new RelayCommand(() => GroupSegmentationSelfTests.Run());
        ClearLogCommand = new RelayCommand(() => AppLog.Clear());
        CopyLogCommand = new RelayCommand(() => ClipboardUtil.TrySetText(AppLog.GetSnapshotText(2000)));
        // Every item-creation command, including icon and group, shares the
        // `CanStartBoardItemCreation(1)` check.
        AddTextCommand = new RelayCommand(() => BeginBoardItemPlacement(BoardItemPlacementKind.Text),
            () => CanStartBoardItemCreation(1));
        AddNoteCommand = new RelayCommand(() => BeginBoardItemPlacement(BoardItemPlacementKind.Note),
            () => CanStartBoardItemCreation(1));
        AddTableCommand = new RelayCommand(() => BeginBoardItemPlacement(BoardItemPlacementKind.Table),
            () => CanStartBoardItemCreation(1));
        AddFlowBoxCommand = new RelayCommand(
            () => BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Rectangle, null, null, "Step"),
            () => CanStartBoardItemCreation(1));
        AddShapeCommand = new RelayCommand(
            () => BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Rectangle, null, null, null),
            () => CanStartBoardItemCreation(1));
        AddIconCommand = new RelayCommand(() => IconPickerRequested?.Invoke(this, EventArgs.Empty),
            () => CanStartBoardItemCreation(1));
        PickEmojiCommand = new RelayCommand<EmojiCatalog.IconEntry>(icon =>
        {
            if (icon != null) InsertOrUpdateIcon(icon);
        }, CanCreateIcon);
        // With a selection, the group is created from it at once; with none, group placement
        // starts instead.
        CreateGroupCommand = new RelayCommand(() =>
        {
            if (Board.SelectedItems.Count > 0)
            {
                CreateGroupFromSelection();
                return;
            }
            BeginBoardItemPlacement(BoardItemPlacementKind.Group);
        }, () => CanStartBoardItemCreation(1));
        ToggleSidebarCommand = new RelayCommand(ToggleSidebarPanel);
        ToggleOutlinerCommand = new RelayCommand(ToggleOutlinerPanel);
        SetTextAlignmentCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            // `&&` binds tighter than `||`, so this returns when the item is null or is none of
            // Text, Shape, FlowBox, Note or Icon.
            if (item == null
                || item.Kind != ImageItemViewModel.BoardObjectKind.Text
                && item.Kind != ImageItemViewModel.BoardObjectKind.Shape
                && item.Kind != ImageItemViewModel.BoardObjectKind.FlowBox
                && item.Kind != ImageItemViewModel.BoardObjectKind.Note
                && item.Kind != ImageItemViewModel.BoardObjectKind.Icon)
                return;

            System.Windows.TextAlignment alignment;
            // The parameter may be the enum itself or its name as text, such as "Center" from
            // XAML; any other value is ignored and the alignment is unchanged.
            if (param is System.Windows.TextAlignment typed)
                alignment = typed;
            else if (param is string text && Enum.TryParse(text, out System.Windows.TextAlignment parsed))
                alignment = parsed;
            else
                return;
            item.TextAlignment = alignment;
        });
        // Same pattern as text alignment, but only notes accept a vertical alignment.
        SetNoteVerticalAlignmentCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Note)
                return;

            System.Windows.VerticalAlignment alignment;
            if (param is System.Windows.VerticalAlignment typed)
                alignment = typed;
            else if (param is string text && Enum.TryParse(text, out System.Windows.VerticalAlignment parsed))
                alignment = parsed;
            else
                return;
            item.NoteVerticalAlignment = alignment;
        });
        // The tint and colour commands below accept a `uint`, an `int` taken as the same bits (-1
        // gives 0xFFFFFFFF) or a hex string; other parameter types do nothing.
        SetSelectedGroupTintCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Group)
                return;
            switch (param)
            {
                case uint argb: item.TintArgb = argb; break;
                case int signedArgb: item.TintArgb = (uint)signedArgb; break;
                case string hex: item.TintHex = hex; break;
            }
        });
        // Same parameter handling as the group tint, but only for notes.
        SetSelectedNoteTintCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Note)
                return;
            switch (param)
            {
                case uint argb: item.TintArgb = argb; break;
                case int signedArgb: item.TintArgb = (uint)signedArgb; break;
                case string hex: item.TintHex = hex; break;
            }
        });
        // The three flow-box commands below share this handling and differ only in which colour
        // they set: fill, border or text.
        SetSelectedFlowFillCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.FlowBox)
                return;
            switch (param)
            {
                case uint argb: item.FlowFillArgb = argb; break;
                case int signedArgb: item.FlowFillArgb = (uint)signedArgb; break;
                case string hex: item.FlowFillHex = hex; break;
            }
        });
        SetSelectedFlowBorderCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.FlowBox)
                return;
            switch (param)
            {
                case uint argb: item.FlowBorderArgb = argb; break;
                case int signedArgb: item.FlowBorderArgb = (uint)signedArgb; break;
                case string hex: item.FlowBorderHex = hex; break;
            }
        });
        SetSelectedFlowTextCommand = new RelayCommand<object>(param =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.FlowBox)
                return;
            switch (param)
            {
                case uint argb: item.FlowTextArgb = argb; break;
                case int signedArgb: item.FlowTextArgb = (uint)signedArgb; break;
                case string hex: item.FlowTextHex = hex; break;
            }
        });
        // The command is enabled only for polygon groups; after the reset the board is marked
        // dirty and edited.
        ResetSelectedGroupPolygonCommand = new RelayCommand(() =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || !item.IsGroupPolygon)
                return;
            item.ResetGroupPolygon(8);
            Board.MarkDirtyAndEdited();
        }, () => Board.SelectedItem?.IsGroupPolygon == true);
        ApplySelectedGroupSegmentationPresetCommand = new RelayCommand<string>(preset =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Group)
                return;

            // The mode follows the group's shape before the preset is read, so even an unknown or
            // blank preset still changes the mode.
            item.GroupSegmentation.Mode = item.IsGroupCircle
                ? GroupSegmentationSettings.SegmentationMode.Polar
                : GroupSegmentationSettings.SegmentationMode.RectGrid;
            GroupSegmentationSettings segmentation = item.GroupSegmentation;
            // Null becomes an empty string and surrounding spaces are trimmed, so " Rect_Halves "
            // matches; unknown names change nothing further.
            preset = (preset ?? string.Empty).Trim();
            switch (preset)
            {
                // A rect preset sets only the grid flags and a polar preset only the ring and
                // sector counts, whichever mode the shape chose above.
                case "Rect_None":
                    segmentation.Enabled = false;
                    segmentation.RectDivX1 = segmentation.RectDivY1 = segmentation.RectDivX2 = segmentation.RectDivY2 = false;
                    break;
                // Halves sets the first X and Y divisions; Quarters sets all four.
                case "Rect_Halves":
                    segmentation.Enabled = true;
                    segmentation.RectDivX1 = true;
                    segmentation.RectDivY1 = true;
                    segmentation.RectDivX2 = false;
                    segmentation.RectDivY2 = false;
                    break;
                case "Rect_Quarters":
                    segmentation.Enabled = true;
                    segmentation.RectDivX1 = true;
                    segmentation.RectDivY1 = true;
                    segmentation.RectDivX2 = true;
                    segmentation.RectDivY2 = true;
                    break;
                case "Polar_None":
                    segmentation.Enabled = false;
                    segmentation.Rings1 = segmentation.Rings2 = 0;
                    segmentation.Sectors1 = segmentation.Sectors2 = 0;
                    break;
                // Quadrants and Octants set the first sector count to 4 or 8 and clear the second,
                // leaving ring counts as they were.
                case "Polar_Quadrants":
                    segmentation.Enabled = true;
                    segmentation.Sectors1 = 4;
                    segmentation.Sectors2 = 0;
                    break;
                case "Polar_Octants":
                    segmentation.Enabled = true;
                    segmentation.Sectors1 = 8;
                    segmentation.Sectors2 = 0;
                    break;
            }
        });
        ResetSelectedGroupSegmentationCommand = new RelayCommand(() =>
        {
            ImageItemViewModel? item = Board.SelectedItem;
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Group)
                return;
            item.GroupSegmentation.Reset();
            // The mode is set after `Reset`, so the group ends with a mode matching its shape,
            // circle or not, whatever `Reset` leaves.
            item.GroupSegmentation.Mode = item.IsGroupCircle
                ? GroupSegmentationSettings.SegmentationMode.Polar
                : GroupSegmentationSettings.SegmentationMode.RectGrid;
            Board.MarkDirtyAndEdited();
        }, () => Board.SelectedItem?.Kind == ImageItemViewModel.BoardObjectKind.Group);

        // The active tab is set only after every command exists, so handlers that run on the
        // change can use them.
        DocumentsState.ActiveBoardTab = initialTab;
        BoardTabs.CollectionChanged += (_, _) => NotifyBoardTabCollectionChanged();
        NotifyBoardTabCollectionChanged();
        // The `Initialize*` steps run after the caches, services and commands above are built.
        InitializeWorkspaceFoundation();
        InitializePerformanceState();
        InitializeStatusBarSystem();
        InitializeBrowserBridge();
        InitializeCollaboration();

        // The final refreshes run after all setup, so the first published state reflects the
        // finished view model.
        NotifyActiveBoardTabChanged();
        RefreshInspectorSurface();
        RefreshStatusBarState();
    }
}
