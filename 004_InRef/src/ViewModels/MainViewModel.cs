/*
 * Adds a resolved asset pack to the active board as one group that holds a title text, a
 * description text and one item per payload, and declares shared fields used elsewhere in the
 * class. AppendAssetPackAsync validates the request and item capacity first. It then snapshots the
 * board's items, selection, dirty flag and undo/redo state, and hands construction to
 * AppendPreparedAssetPackAsync inside a bulk-load scope while history capture is suppressed. On
 * success the group becomes the only selection and one history snapshot is committed. On
 * cancellation or any exception, the snapshots roll the board and its history back.
 */
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.Services.Bridges;
using InRef.Services.Package;
using InRef.Systems.Boards.Application;
using SysPoint = System.Windows.Point;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Collaboration.Application;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private const int AssetPackLayoutVersion = 1;
    /// <summary>
    /// Vertical bands of the pack header, stacked top to bottom inside the group's outer padding:
    /// title, gap, description, then a gap before the media grid. All four feed both the group
    /// height and the grid's top edge, so changing one moves the grid and resizes the group
    /// together.
    /// </summary>
    private const double AssetPackTitleHeight = 64.0;
    private const double AssetPackDescriptionHeight = 76.0;
    private const double AssetPackHeaderGap = 8.0;
    private const double AssetPackGridTopGap = 24.0;

    /// <summary>
    /// Determines whether the active board has enough item capacity for the
    /// provided pack. Invalid packs return false so UI controls can fail quietly.
    /// </summary>
    public bool CanAppendAssetPack(AssetPackAppendRequest? request)
        => TryPrepareAssetPackAppend(request, out var prepared, out _) &&
           CanStartBoardItemCreation(prepared.RequiredBoardItemCount);

    /// <summary>
    /// Atomically adds every payload from a resolved pack. The pack remains a group
    /// with title/description text. Packs with authored placements are placed by their
    /// recorded x/y locations; other resolved packs fall back to the deterministic
    /// square layout. Any failure rolls back the complete import.
    /// </summary>
    public async Task<AssetPackAppendResult> AppendAssetPackAsync(AssetPackAppendRequest request, AssetPackPlacementRequest? placement = null, CancellationToken cancellationToken = default)
    {
        // Checked before any work, so an already-cancelled call throws without touching the board
        // or creating anything that would need cleanup.
        cancellationToken.ThrowIfCancellationRequested();
        // Preparation failures return the rejection built by TryPrepareAssetPackAppend unchanged;
        // nothing has been created yet, so no rollback is needed.
        if (!TryPrepareAssetPackAppend(request, out var prepared, out var rejected))
            return rejected;

        // A missing placement becomes a default request, and normalisation may replace it with
        // another instance, so later code must use the normalised value rather than the caller's.
        placement ??= new AssetPackPlacementRequest();
        if (!AssetPackLayoutPlanner.TryNormalizePlacement(placement, out placement, out var placementError))
            return AssetPackAppendResult.Rejected(AssetPackAppendFailureKind.InvalidRequest, placementError, prepared.RequiredBoardItemCount);

        // The capacity check may hand back a provisional tab; its title is captured at once, and
        // every later path that does not complete the append passes both to
        // ClosePristineProvisionalBoard.
        if (!EnsureCanCreateBoardItems(prepared.RequiredBoardItemCount, "append an asset pack", out var provisionalTab))
            return AssetPackAppendResult.Rejected(AssetPackAppendFailureKind.BoardItemLimit, $"The {CurrentEditionName} board item limit cannot fit this pack's {prepared.RequiredBoardItemCount} objects. No item was added.", prepared.RequiredBoardItemCount);
        var provisionalTitle = provisionalTab?.Title;

        // The board is captured once; later code compares it with Board by reference to detect a
        // tab switch while awaits are pending.
        var board = Board;
        var history = EnsureHistoryState(board);
        // Any queued history capture is flushed before the history baseline is copied below, so
        // the copy follows capture work still pending for earlier edits.
        FlushHistoryCapture(board, history);
        // Suppress already set means history is being restored, and adding items now would
        // interleave with that restore, so the call is rejected and only the provisional tab is
        // handed off for closing.
        if (history.Suppress)
        {
            ClosePristineProvisionalBoard(provisionalTab, provisionalTitle);
            return AssetPackAppendResult.Rejected(AssetPackAppendFailureKind.BoardBusy, "The board is restoring history and cannot append a pack yet.", prepared.RequiredBoardItemCount);
        }

        // These values are taken before any change and passed unchanged to RollBackAssetPackAppend
        // on either failure path, so existing items, selection, primary item, selected link and
        // dirty flag can be restored.
        var originalItemIds = board.Items.Select(item => item.Id).ToHashSet();
        var selectedItemIds = board.SelectedItems.Select(item => item.Id).ToArray();
        var primaryItemId = board.SelectedItem?.Id;
        var selectedLinkId = board.SelectedLink?.Id;
        var wasDirty = board.IsDirty;
        var created = new List<ImageItemViewModel>(prepared.RequiredBoardItemCount);
        var previousSuppress = history.Suppress;
        var historyCurrent = history.Current;
        // Undo and redo are copied into arrays, so the baseline does not follow later changes to
        // the live collections; together with Current and SavedHash they let
        // RestoreAssetPackHistory reinstate the prior history.
        var historyUndo = history.Undo.ToArray();
        var historyRedo = history.Redo.ToArray();
        string? historySavedHash = history.SavedHash;
        // Set only after every step has succeeded; the finally block reads it to decide whether
        // the provisional tab is to be closed.
        var appendCompleted = false;

        try
        {
            // Stops the capture timer so no timed capture runs while items are being added; an
            // exception from Change is ignored and the append continues.
            try { history.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            // The complete append is one undo transaction. Suppressing per-item callbacks
            // prevents dozens of intermediate snapshots and keeps rollback exact.
            history.Suppress = true;
            ImageItemViewModel rootGroup;
            // Bulk loading defers derived per-item state; it is recalculated once when the scope ends.
            using (board.BeginBulkLoad())
            {
                // ConfigureAwait(true) resumes on the captured synchronization context, which the
                // board and view-model updates after the await depend on.
                rootGroup = await AppendPreparedAssetPackAsync(
                    board,
                    prepared,
                    placement,
                    created,
                    cancellationToken).ConfigureAwait(true);
            }
            // The await may let the active tab change; throwing here goes through the general
            // catch, which rolls everything back and reports ImportFailed.
            if (!ReferenceEquals(board, Board))
                throw new InvalidOperationException("The active board changed while the asset pack was being prepared.");
            // A cancellation that arrives after all items were added still undoes the whole pack,
            // because the cancellation handler rolls back before rethrowing.
            cancellationToken.ThrowIfCancellationRequested();
            // Selecting only the group lets the new pack be moved or deleted as one object.
            board.ReplaceSelectionWithSingleItem(rootGroup);
            // A single snapshot taken after every item exists makes the entire pack one undo step.
            CommitHistorySnapshot(board, history);
            var message = $"Added {prepared.Title} ({prepared.Payloads.Count} assets) as one organised pack.";
            StatusText = message;
            RefreshBoardDependentCommands();
            RaiseDetailsInspectorBindings();
            appendCompleted = true;
            // The returned ids follow creation order: group, title, description, then each payload
            // item in layout order.
            return AssetPackAppendResult.Completed(
                message,
                prepared.RequiredBoardItemCount,
                created.Select(item => item.Id).ToArray());
        }
        catch (OperationCanceledException)
        {
            // Cancellation rolls back like any other failure but is rethrown, so callers see
            // cancellation rather than a Rejected result.
            RollBackAssetPackAppend(board, originalItemIds, selectedItemIds, primaryItemId, selectedLinkId, wasDirty);
            RestoreAssetPackHistory(history, historyCurrent, historyUndo, historyRedo, historySavedHash);
            throw;
        }
        catch (Exception exception)
        {
            RollBackAssetPackAppend(board, originalItemIds, selectedItemIds, primaryItemId, selectedLinkId, wasDirty);
            RestoreAssetPackHistory(history, historyCurrent, historyUndo, historyRedo, historySavedHash);
            // Any other exception becomes a Rejected result carrying the exception message, after
            // the board and history are restored.
            return AssetPackAppendResult.Rejected(AssetPackAppendFailureKind.ImportFailed, "The pack could not be added and all of its board changes were rolled back: " + exception.Message, prepared.RequiredBoardItemCount);
        }
        finally
        {
            // Suppress returns to its value on entry, which the busy check earlier ensured was
            // false.
            history.Suppress = previousSuppress;
            // Only a completed append keeps the provisional tab; rollback paths hand it to
            // ClosePristineProvisionalBoard.
            if (!appendCompleted)
                ClosePristineProvisionalBoard(provisionalTab, provisionalTitle);
        }
    }

    private async Task<ImageItemViewModel> AppendPreparedAssetPackAsync(
        BoardViewModel board,
        PreparedAssetPackAppend prepared,
        AssetPackPlacementRequest placement,
        List<ImageItemViewModel> created,
        CancellationToken cancellationToken)
    {
        // A failed plan throws InvalidDataException, which the caller's general catch turns into a
        // rolled-back ImportFailed result.
        if (!AssetPackLayoutPlanner.TryCreate(
                prepared.Payloads.Select(payload => payload.Source).ToArray(),
                prepared.AuthoredFrame,
                placement,
                out var layout,
                out var message))
        {
            throw new InvalidDataException(message);
        }

        const double titleHeight = AssetPackTitleHeight;
        const double descriptionHeight = AssetPackDescriptionHeight;
        const double headerGap = AssetPackHeaderGap;
        // The content area is at least 480 wide, so the header text has room above a narrow grid.
        // Example: with ContentWidth 400, ContentHeight 300 and OuterPadding 16, groupContentWidth
        // is 480, groupWidth is 512, and groupHeight is 32+64+8+76+24+300 = 504.
        var groupContentWidth = Math.Max(480.0, layout.ContentWidth);
        var groupWidth = groupContentWidth + layout.OuterPadding * 2.0;
        var groupHeight = layout.OuterPadding * 2.0 + titleHeight + headerGap +
                          descriptionHeight + AssetPackGridTopGap + layout.ContentHeight;
        // The group is centred on the requested world point; continuing the example with centre
        // (0,0), groupLeft is -256 and groupTop is -252.
        var groupLeft = placement.CenterWorldX - groupWidth * 0.5;
        var groupTop = placement.CenterWorldY - groupHeight * 0.5;
        // The grid is centred horizontally in the content area and starts below the header. In the
        // example, gridLeft = -256+16+(480-400)/2 = -200 and gridTop = -252+16+64+8+76+24 = -64.
        var gridLeft = groupLeft + layout.OuterPadding + (groupContentWidth - layout.ContentWidth) * 0.5;
        var gridTop = groupTop + layout.OuterPadding + titleHeight + headerGap + descriptionHeight + AssetPackGridTopGap;

        // The group is inserted first. Its bounds are exact for the resolved
        // layout, so membership can be assigned while each child is loaded.
        var group = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0L, 0L),
            (int)Math.Ceiling(groupWidth),
            (int)Math.Ceiling(groupHeight),
            false,
            false,
            false,
            null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Group,
            Name = prepared.Title,
            X = groupLeft,
            Y = groupTop,
            Z = board.NextZ(),
            GroupTitleVisible = false
        };
        // The group is added before any child, so each SetParent call below targets an item
        // already on the board.
        board.Add(group);
        created.Add(group);

        // The title spans the full content width at the top-left of the padded area; it takes its
        // Z from NextZ right after the group.
        var title = CreateAssetPackTextItem(
            prepared.Title,
            prepared.Title + " title",
            groupLeft + layout.OuterPadding,
            groupTop + layout.OuterPadding,
            groupContentWidth,
            titleHeight,
            36.0,
            0xFFF4F7FBu,
            board.NextZ());
        // Each header text is added to the board before SetParent links it to the group.
        board.Add(title);
        board.SetParent(title, group);
        created.Add(title);

        // The description sits one title height plus the header gap below the title, at the same
        // left edge and width.
        var description = CreateAssetPackTextItem(
            prepared.Description,
            prepared.Title + " description",
            groupLeft + layout.OuterPadding,
            groupTop + layout.OuterPadding + titleHeight + headerGap,
            groupContentWidth,
            descriptionHeight,
            18.0,
            0xFFB9C2CFu,
            board.NextZ());
        board.Add(description);
        board.SetParent(description, group);
        created.Add(description);

        // Cancellation and board identity are rechecked for every payload, because model loading
        // awaits and the tab can change or close between items.
        foreach (var layoutItem in layout.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Besides still being active, the board must still belong to an open tab.
            if (!ReferenceEquals(board, Board) || !BoardTabs.Any(tab => ReferenceEquals(tab.Board, board)))
                throw new InvalidOperationException("The active board changed while the asset pack was being prepared.");
            // Layout items map back to payloads through PayloadIndex rather than through their
            // position in the layout list.
            var payload = prepared.Payloads[layoutItem.PayloadIndex];
            // Centre of the layout cell in world coordinates; the add calls receive it, and the
            // fallback layout recentres the item on it after scaling.
            var center = new SysPoint(gridLeft + layoutItem.X + layoutItem.Width * 0.5, gridTop + layoutItem.Y + layoutItem.Height * 0.5);
            ImageItemViewModel added;
            switch (payload.Source.Kind)
            {
                case AssetPackPayloadKind.Image:
                    added = AddImage(payload.FullPath, center, payload.Source.DisplayName);
                    break;
                case AssetPackPayloadKind.Video:
                    // Video items are built from metadata parsed during preparation; a video
                    // payload without that metadata throws, and the whole pack rolls back.
                    added = AddVideoFromParsedSource(
                        payload.Video ?? throw new InvalidDataException("Prepared video metadata was unavailable."),
                        center,
                        payload.Source.DisplayName);
                    break;
                case AssetPackPayloadKind.Model:
                    // Models are the only payloads loaded asynchronously; the continuation resumes
                    // on the captured context like the outer await.
                    added = await AddModelToBoardAsync(
                        board,
                        payload.FullPath,
                        center,
                        cancellationToken,
                        payload.Source.DisplayName).ConfigureAwait(true);
                    break;
                default:
                    // An unknown payload kind throws, which rolls back the whole pack rather than
                    // skipping that asset.
                    throw new NotSupportedException($"Unsupported pack payload kind: {payload.Source.Kind}");
            }
            // Authored placements take pixel size, scale and top-left corner from the planner;
            // positions are offsets from the grid origin, not centred in a cell.
            if (layout.UsesAuthoredPlacements)
            {
                AssetPackLayoutPlanner.GetAuthoredIntrinsicSize(
                    layoutItem,
                    out var authoredTargetWidth,
                    out var authoredTargetHeight,
                    out var authoredScale);
                added.SetVirtualPixelSize(authoredTargetWidth, authoredTargetHeight);
                added.Scale = authoredScale;
                added.X = gridLeft + layoutItem.X;
                added.Y = gridTop + layoutItem.Y;
            }
            else
            {
                // Fit within the deterministic square without distorting the media aspect and without cropping.
                added.Scale = Math.Clamp(
                    Math.Min(layoutItem.Width / Math.Max(1, added.PixelWidth), layoutItem.Height / Math.Max(1, added.PixelHeight)),
                    0.01,
                    100.0);
                // Otherwise the scale is the smaller of the width and height ratios, clamped to
                // 0.01–100, and the item is recentred on its cell. For a 200×200 cell and an
                // 800×400 image the scale is min(0.25, 0.5) = 0.25, and X becomes center.X −
                // 800×0.25×0.5 = center.X − 100. Max(1, …) keeps a zero pixel size from dividing
                // by zero.
                added.X = center.X - added.PixelWidth * added.Scale * 0.5;
                added.Y = center.Y - added.PixelHeight * added.Scale * 0.5;
            }
            // Each media item joins the group only after its final size and position are set, and
            // is then recorded in created.
            board.SetParent(added, group);
            created.Add(added);
        }

        return group;
    }

    /// <summary>
    /// Builds a left-aligned text item with its text box disabled. Width and height are rounded up
    /// to whole pixels, so 480.0 stays 480 and 480.2 becomes 481, while x and y stay exact doubles.
    /// </summary>
    private static ImageItemViewModel CreateAssetPackTextItem(
        string content,
        string name,
        double x,
        double y,
        double width,
        double height,
        double textSize,
        uint colorArgb,
        int z)
        => new(
            string.Empty,
            new FileStamp(0L, 0L),
            (int)Math.Ceiling(width),
            (int)Math.Ceiling(height),
            false,
            false,
            false,
            null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            Name = name,
            X = x,
            Y = y,
            Z = z,
            TextContent = content,
            TextSize = textSize,
            TextAlignment = TextAlignment.Left,
            TextBoxEnabled = false,
            TextColorArgb = colorArgb
        };

    internal const int DefaultMaterialAssetCardSize = 360;
    private const int LinkedFolderSchemaVersion = 1;
    // This cap keeps boards responsive and prevents an accidental folder select
    // from generating an unbounded number of item records.
    private const int MaximumLinkedFolderImages = 5000;
    /// <summary>
    /// World-unit sizes for linked folder tiles, the gap between them and the surrounding padding;
    /// the top padding is larger than the bottom padding.
    /// </summary>
    private const double LinkedFolderTileWorldSize = 220.0;
    private const double LinkedFolderTileGapWorld = 24.0;
    private const double LinkedFolderHorizontalPaddingWorld = 32.0;
    private const double LinkedFolderTopPaddingWorld = 54.0;
    private const double LinkedFolderBottomPaddingWorld = 32.0;
    private InRef.Services.AssetLibrary.LinkedFolderWatcher _linkedFolderWatcher;
    private bool _lastLinkedFolderRefreshWasAuthoritative;
    private DispatcherOperation? _boardPropertyRefreshOperation;
    private DispatcherDebouncer _boardPropertyRefreshDebouncer;
    private BoardViewModel? _boardPropertyRefreshBoard;
    private bool _boardPropertyRefreshNeedsSelectionInspector;
    private BoardViewModel? _lastBoardDrawingInteractionBoard;
    private long _lastBoardDrawingInteractionTick;
    private RelayCommand<BoardFeedbackNoteViewModel>? _toggleFeedbackNoteResolvedCommand;
    private RelayCommand<BoardFeedbackNoteViewModel>? _deleteFeedbackNoteCommand;
    private BoardPlacementDrafts _placementDrafts;
    private BoardItemPlacementController _boardItemPlacementController;
    /// <summary>
    /// Both internal clipboard format names end in a version tag, so items and selection data are
    /// written under separate, versioned formats.
    /// </summary>
    private const string ClipboardFormat_InRefItemsV1 = "InRef.BoardItems.v1";
    private const string ClipboardFormat_InRefSelectionV2 = "InRef.BoardSelection.v2";
    /// <summary>
    /// The internally placed clipboard object is kept together with its UTC time, an optional
    /// sequence number and the JSON for both formats.
    /// </summary>
    private IDataObject? _internalClipboardData;
    private DateTime _internalClipboardUtc;
    private uint? _internalClipboardSequenceNumber;
    private string? _internalClipboardItemsJson;
    private string? _internalClipboardSelectionJson;
    private SysPoint? _lastPointerWorld;
    private RelayCommand? _closeActiveBoardTabCommand;
    private RelayCommand? _closeOtherBoardTabsCommand;
    private RelayCommand? _moveActiveBoardTabLeftCommand;
    private RelayCommand? _moveActiveBoardTabRightCommand;
    private RelayCommand? _beginRenameActiveBoardTabCommand;
    private readonly bool _allowRecoveryDiscovery;
    private RecentFileValidationCoordinator _recentFileValidationCoordinator;
    private BoardTabViewModel? _emptyWorkspaceTab;
    /// <summary>
    /// History capture slice limits: 8 items and 16 links per slice, within a 2 millisecond budget.
    /// </summary>
    private const int HistoryCaptureItemSliceSize = 8;
    private const int HistoryCaptureLinkSliceSize = 16;
    private const double HistoryCaptureSliceBudgetMilliseconds = 2.0;
    private BrowserBridgeServer _browserBridge;
    private EditorPerformanceCoordinator _performanceCoordinator;
    private PenBrushDetailsContext _penBrushDetailsContext;
    private ToolDetailsContext _toolDetailsContext;
    private RelayCommand? _showBoardInspectorCommand;
    private RelayCommand? _showSelectionInspectorCommand;
    private RelayCommand? _expandInspectorSectionsCommand;
    private RelayCommand? _collapseInspectorSectionsCommand;
    private RelayCommand? _lockInspectorSelectionCommand;
    private RelayCommand? _unlockInspectorSelectionCommand;
    private RelayCommand? _clearInspectorSelectionCommand;
    private RelayCommand? _frameInspectorSelectionCommand;
    private LocalAssetBrushPreset _authoredRasterBrushPreset;
    private DispatcherTimer? _brushSettingsSaveTimer;
    private long _nextBoardBrushCommitSequence;
    private CancellationTokenSource? _rasterBrushLibraryCancellation;
    private LocalAssetLibraryEntry _selectedRasterBrushLibraryEntry;
    private RelayCommand? _refreshRasterBrushLibraryCommand;
    private bool _isRasterBrushLibraryLoading;
    private bool _rasterBrushSettingsLoaded;
    private bool _isApplyingRasterBrushPreset;
    private LocalAssetBrushPreset _pendingRasterBrushPreset;
    private bool _pendingRasterBrushPersistSelection;
    private int _rasterBrushLibraryTicket;
    private ImageItemViewModel? _activeRasterImageItem;
    private RasterPaintSubToolKind _rasterPaintSubTool;
    private List<uint>? _rasterBrushGradientArgb;
    private Brush? _rasterBrushColorBrush;
    private bool _rasterRestoreSidebarOpen;
    private int _rasterEntryTicket;
    private CancellationTokenSource? _rasterEntryCancellation;
    private long _rasterUndoBytes;
    private bool _isRasterStrokeInProgress;
    /// <summary>
    /// 335544320 bytes equals 320 × 1024 × 1024.
    /// </summary>
    private const long MaximumRasterUndoBytes = 335544320L;
    private RelayCommand? _exitRasterImageEditCommand;
    private RelayCommand? _addRasterLayerCommand;
    private RelayCommand? _deleteRasterLayerCommand;
    private RelayCommand? _duplicateRasterLayerCommand;
    private RelayCommand? _moveRasterLayerUpCommand;
    private RelayCommand? _moveRasterLayerDownCommand;
    private RelayCommand? _mergeRasterLayerDownCommand;
    private Func<string, CancellationToken, Task<string>>? _youtubeTitleResolverForDiagnostics;
    private int _videoTitleResolutionDisposed;
    internal const int DefaultModelCardWidth = 560;
    internal const int DefaultModelCardHeight = 368;
    private ImageItemViewModel? _activeModelItem;
    private Model3DRenderMode _activeModelRenderMode;
    private Model3DPbrMaterialResult _activeModelPreparedPbrMaterial;
    private int _activeModelMaterialRevision;
    private int _activeModelViewSettingsRevision;
    private long _modelPlacementIntentGeneration;
    private ModelPlacementIntent _activeModelPlacementIntent;
    private RelayCommand? _clearOutlinerFiltersCommand;
    private RelayCommand? _toggleOutlinerSelectionOnlyCommand;
    private RelayCommand? _toggleOutlinerLockedOnlyCommand;
    private RelayCommand? _toggleOutlinerIssuesOnlyCommand;
    private RelayCommand? _expandAllOutlinerCommand;
    private RelayCommand? _collapseAllOutlinerCommand;
    private RelayCommand? _beginRenameSelectedOutlinerCommand;
    private RelayCommand? _validatePackageCommand;
    private RelayCommand? _repairPackageCommand;
    private RelayCommand? _protectPackageCommand;
    private RelayCommand? _changePackagePasswordCommand;
    private RelayCommand? _removePackagePasswordCommand;
    private RelayCommand? _lockPackageForSessionCommand;
    private bool _packageCompactionRecommended;
    /// <summary>
    /// Upper bound on collaboration asset candidates handled in one viewport pass.
    /// </summary>
    private const int MaxCollaborationAssetCandidatesPerViewportPass = 256;
    private int _collaborationAssetCandidateCursor;
    private const string LocalDevelopmentProClaim = "inref-local-pro-development-claim-v1";
    private CollaborationOutboxStore _collaborationOutbox;
    private bool _collaborationBusy;
    private CollaborationPoint? _collaborationPointer;
    private RelayCommand? _openCollaborationCommand;
    private RelayCommand? _hostCollaborationCommand;
    private RelayCommand? _joinCollaborationCommand;
    private RelayCommand? _joinLocalDedicatedServerCommand;
    private RelayCommand? _leaveCollaborationCommand;
    private RelayCommand? _copyCollaborationInviteCommand;
    private LocalDedicatedServerDescriptor _localDedicatedServer;
    private bool _localDedicatedServerCheckBusy;
    private RelayCommand? _hostManagedCollaborationCommand;

    private readonly DiskCacheManager _diskCache;
    private readonly TilePyramidStore _tileStore;
    private readonly ImageStreamingManager _streamer;
    private readonly VideoThumbnailService _videoThumbnailService;
    private readonly FileChangeWatcher _watcher;
    private ViewportState? _lastViewport;
    private ViewportState? _requestGenerationViewport;
    private bool? _requestGenerationOverviewMode;
    private ViewportState? _viewportRequestOrderViewport;
    private bool? _viewportRequestOrderOverviewMode;
    private bool _viewportRequestOrderBuiltDuringInteraction;
    private int _viewportRequestCursor;
    /// <summary>
    /// Separate per-update and pending-request caps apply to normal, overview, packed overview and
    /// interactive external overview media requests; the interactive external limits are the
    /// smallest, at 4 new and 16 pending.
    /// </summary>
    private const int MaxNewMediaRequestsPerUpdate = 48;
    private const int MaxNewOverviewMediaRequestsPerUpdate = 32;
    private const int MaxPendingOverviewBitmapRequests = 192;
    private const int MaxNewPackedOverviewMediaRequestsPerUpdate = 40;
    private const int MaxPendingPackedOverviewBitmapRequests = 256;
    private const int MaxNewInteractiveExternalOverviewRequestsPerUpdate = 4;
    private const int MaxPendingInteractiveExternalOverviewRequests = 16;
    private readonly InRef.Services.Package.InRefPackageVideoPlaybackService _packedVideoPlaybackService;
    private readonly InRef.Services.Package.InRefAudioImportService _packedAudioImportService;
    private CancellationTokenSource? _pendingVideoPlaybackCancellation;
    // Auto-hides the status-bar toast after a few seconds.
    private DispatcherTimer? _toastTimer;
    // Auto-resets the status label after a transient action.
    private DispatcherTimer? _statusTransientTimer;
    private int _openBoardTicket;

    private bool _textToolEnabled;
    private bool _penToolEnabled;
    private bool _boardBrushToolEnabled;
    private bool _arrowToolEnabled;
    private bool _eraserToolEnabled;
    private bool _snipToolEnabled;
    private bool _eyedropperToolEnabled;
    private InRef.Services.EyedropperSamplingMode _eyedropperSamplingMode;
    private bool _isEyedropperScreenSampling;
    private List<uint>? _penGradientArgb;
    private Brush _penColorBrush;
    private uint _penColorBrushArgb;
    /// <summary>
    /// Lower bound for highlighter pen width, in pixels.
    /// </summary>
    public const double MinimumPenHighlighterWidthPx = 18.0;
    public const uint DefaultPenHighlighterColorArgb = 0x66FFE34D;
    private double _penSmoothing;
    private bool _penStraightLine;
    private bool _penHighlighter;
    private bool _rasterJoinInProgress;
    private EditorMenuCoordinator _editorMenuCoordinator;
    private int _statusBarRefreshSuppressionDepth;
    private bool _statusBarRefreshPending;
    private bool _statusBarSummaryRefreshPending;
    private int _statusBarRefreshQueued;
    private int _statusBarSummaryRefreshQueued;
    private bool _statusBarSystemInitialized;
    private TableEditorActionBarSession _activeTableEditorActionBar;
}
