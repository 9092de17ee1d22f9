/*
 * Takes images sent in by the browser bridge and drives the details inspector, with thin
 * forwarding members for performance metrics and raster brush settings. A browser import passes
 * through three steps: BrowserBridgeImageIngress validates and stages the request and calls back
 * with a checked path; the target board is then looked up on the dispatcher, the image is prepared
 * on a thread-pool task, and the result is committed back on the dispatcher. Errors along that
 * path are logged and returned as a failed BrowserBridgeImportResult with a user-facing message
 * instead of being thrown. The inspector side shares the _preferBoardDetails flag: DetailsContext
 * reads it to choose the object shown, and RefreshInspectorSurface rebuilds the titles and section
 * chips from that choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Services;
using InRef.Services.Bridges;
using InRef.Services.Package;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Builds the list of open boards reported to the browser bridge, one entry per tab in
        /// BoardTabs order, with a flag marking the active tab. BoardTabs and ActiveBoardTab are
        /// read on the dispatcher thread whenever one exists, so the bridge can call this from a
        /// background thread.
        /// </summary>
        private IReadOnlyList<BrowserBridgeBoard> SnapshotBridgeBoards()
        {
            // ToArray copies the list so the result does not stay lazily bound to BoardTabs after
            // the call. The flag uses reference equality against ActiveBoardTab, so a tab counts
            // as active only when it is that exact instance.
            IReadOnlyList<BrowserBridgeBoard> Snapshot() =>
                BoardTabs.Select(tab => new BrowserBridgeBoard(
                    tab.DocumentId,
                    tab.Title,
                    ReferenceEquals(tab, ActiveBoardTab))).ToArray();

            // With no running Application there is no dispatcher, and the snapshot is taken
            // directly on the calling thread.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // CheckAccess is false only off the dispatcher thread; in that case Invoke blocks the
            // caller until Snapshot has run on the UI thread and returns its array.
            if (dispatcher is not null && !dispatcher.CheckAccess())
                return dispatcher.Invoke<IReadOnlyList<BrowserBridgeBoard>>(Snapshot);

            return Snapshot();
        }

        /// <summary>
        /// Entry point for a browser image. The ingress validates and stages the request under the
        /// imports directory, then hands the checked path to ImportValidatedBrowserImageAsync.
        /// Anything that escapes is logged and turned into a failed result, so the bridge always
        /// gets an answer rather than an exception.
        /// </summary>
        private async Task<BrowserBridgeImportResult> ImportBrowserImageAsync(BrowserBridgeImport request)
        {
            try
            {
                // The CancellationToken.None argument means this import cannot be cancelled from
                // here. ConfigureAwait(false) lets the continuation run off the UI context,
                // because any UI work is sent to the dispatcher explicitly.
                return await BrowserBridgeImageIngress.ValidateStageAndImportAsync(
                    request,
                    GetImportsDir,
                    ImportValidatedBrowserImageAsync,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The real exception goes only to the log; the caller receives a generic message.
                AppLog.Error("BrowserBridge", "A browser image could not be staged safely.", ex);
                return new BrowserBridgeImportResult(false, "InRef could not store the image.");
            }
        }

        /// <summary>
        /// Runs after staging in three steps, each with its own failure message. First it finds the
        /// board on the UI thread, then it prepares the image on a worker thread, and last it
        /// commits the item on the UI thread.
        /// </summary>
        private async Task<BrowserBridgeImportResult> ImportValidatedBrowserImageAsync(
            BrowserBridgeImport request,
            string validatedPath)
        {
            // Without an Application dispatcher there is no UI thread to commit to, so the import
            // is refused before any work is done.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
                return new BrowserBridgeImportResult(false, "InRef is not ready to receive images.");

            // Holds the tab instance and its decode width, captured together on the UI thread.
            BrowserBridgeImportTargetSnapshot targetSnapshot;
            try
            {
                // BoardTabs is searched on the dispatcher with an ordinal match on DocumentId. The
                // preview decode width is read there as well, so the worker step below never
                // touches board settings.
                targetSnapshot = await dispatcher.InvokeAsync(() =>
                {
                    BoardTabViewModel target = BoardTabs.FirstOrDefault(
                        tab => string.Equals(tab.DocumentId, request.BoardId, StringComparison.Ordinal));
                    return target is null
                        ? null
                        : new BrowserBridgeImportTargetSnapshot(
                            target,
                            target.Board.Settings.PreviewDecodeWidth);
                });
            }
            catch (Exception ex)
            {
                AppLog.Error("BrowserBridge", "The target board could not be inspected for browser image import.", ex);
                return new BrowserBridgeImportResult(false, "InRef is not ready to receive images.");
            }

            // Null means no open tab had the requested board id when it was looked up.
            if (targetSnapshot is null)
                return new BrowserBridgeImportResult(false, "That board is no longer open. Refresh the InRef menu in Chrome.");

            InRefPackedImageInitialization initialization;
            try
            {
                // Preparation runs through Task.Run, so the decode work stays off the UI thread.
                // It is given the validated path, the target board's preview decode width and the
                // imports directory, and null for the two middle arguments as they stand.
                initialization = await Task.Run(() => _packedImageImportService.PreparePackedImageInitialization(
                    validatedPath,
                    null,
                    null,
                    targetSnapshot.PreviewDecodeWidth,
                    CancellationToken.None,
                    GetImportsDir())).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return new BrowserBridgeImportResult(false, "The browser image import was cancelled.");
            }
            catch (Exception ex)
            {
                AppLog.Error("BrowserBridge", "A browser image could not be prepared for import.", ex);
                return new BrowserBridgeImportResult(false, "InRef could not prepare the image.");
            }

            // The commit is marshalled back to the dispatcher, because it changes BoardTabs, the
            // active tab and the board's items.
            try
            {
                return await dispatcher.InvokeAsync(() =>
                    ImportBrowserImageOnUiThread(
                        request,
                        validatedPath,
                        targetSnapshot,
                        initialization));
            }
            catch (Exception ex)
            {
                AppLog.Error("BrowserBridge", "A prepared browser image could not be committed to the board.", ex);
                return new BrowserBridgeImportResult(false, "InRef could not store the image.");
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread and adds the prepared image to the board captured in
        /// targetSnapshot.
        /// </summary>
        private BrowserBridgeImportResult ImportBrowserImageOnUiThread(
            BrowserBridgeImport request,
            string validatedPath,
            BrowserBridgeImportTargetSnapshot targetSnapshot,
            InRefPackedImageInitialization initialization)
        {
            // The board is looked up again because tabs can change while the image is prepared on
            // the worker thread.
            BoardTabViewModel target = BoardTabs.FirstOrDefault(
                tab => string.Equals(tab.DocumentId, request.BoardId, StringComparison.Ordinal));
            // A reference check rather than an id check. For example, if the board was closed and
            // reopened under the same DocumentId, the lookup finds a new tab instance that differs
            // from targetSnapshot.Target, and the import is rejected.
            if (!ReferenceEquals(target, targetSnapshot.Target))
                return new BrowserBridgeImportResult(false, "That board is no longer open. Refresh the InRef menu in Chrome.");

            // The target tab becomes active before the item-limit check, so it stays active even
            // when the import is then refused.
            ActiveBoardTab = target;
            // Asks for room for exactly one new board item; the string describes the action to
            // EnsureCanCreateBoardItems.
            if (!EnsureCanCreateBoardItems(1, "add an image from the browser"))
                return new BrowserBridgeImportResult(false, "The active edition's board item limit has been reached.");

            // Declared outside the try so the catch can tell whether an item was already added and
            // must be taken back out.
            ImageItemViewModel item = null;
            try
            {
                // The image is placed at the world-space point under the centre of the current
                // viewport.
                item = AddImage(
                    validatedPath,
                    GetViewportCenterWorld());
                // The preview source is read before the packed initialization is applied. That way
                // the path cached by the streamer before the change is the one that gets
                // invalidated.
                string previewSource = item.GetPreferredPreviewSource();
                InRefImageImportService.ApplyPackedImageInitialization(item, initialization);
                if (!string.IsNullOrWhiteSpace(previewSource))
                    _streamer.InvalidateSourcePath(previewSource);
                _streamer.RaiseInvalidated();
                // The success message uses only the file name of the staged path, for example
                // "Added photo.png to Moodboard."
                string message = $"Added {Path.GetFileName(validatedPath)} to {target.Title}.";
                // The message is kept in StatusText and also shown as a transient status, and the
                // same text goes back to the browser.
                StatusText = message;
                ShowTransientStatus(message, 2200);
                return new BrowserBridgeImportResult(true, message);
            }
            catch (Exception ex)
            {
                // Rollback: if AddImage succeeded but a later step threw, the partly set-up item
                // is removed from the target board, so no half-initialized image stays behind.
                if (item is not null)
                    target.Board.Remove(item, true);
                AppLog.Error("BrowserBridge", "A browser image could not be stored.", ex);
                return new BrowserBridgeImportResult(false, "InRef could not store the image.");
            }
        }

        /// <summary>
        /// Raises change notifications for the three bridge properties first, then
        /// BrowserBridgeStateChanged, so listeners of that event read values that bindings have
        /// already seen change.
        /// </summary>
        private void NotifyBrowserBridgeStateChanged()
        {
            Raise(nameof(IsBrowserBridgeEnabled));
            Raise(nameof(IsBrowserBridgeRunning));
            Raise(nameof(BrowserBridgeStatus));
            BrowserBridgeStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clearing the field after Dispose makes a second call do nothing.
        /// </summary>
        private void DisposeBrowserBridge()
        {
            _browserBridge?.Dispose();
            _browserBridge = null;
        }

        /// <summary>
        /// The coordinator is created on first access. It is given this view model, the UI
        /// dispatcher and Raise, which lets it send property-change notifications back through this
        /// object.
        /// </summary>
        private EditorPerformanceCoordinator PerformanceCoordinator =>
            _performanceCoordinator ??= new EditorPerformanceCoordinator(
                this,
                _uiDispatcher,
                Raise);

        /// <summary>
        /// Performance and the three summaries read through to the coordinator state on every get
        /// and are not cached here.
        /// </summary>
        public EditorPerformanceState Performance => PerformanceCoordinator.State;
        public string PerformanceStatusSummary => Performance.StatusSummary;
        public string PerformanceOutlinerSummary => Performance.OutlinerSummary;
        public string PerformanceShellSummary => Performance.ShellSummary;

        /// <summary>
        /// Each method below only forwards to the coordinator, and each call creates the
        /// coordinator if it does not exist yet.
        /// </summary>
        private void QueueStreamerUiRefresh() => PerformanceCoordinator.QueueStreamerUiRefresh();

        public void ReportRenderedVisibleMediaCount(int renderedVisibleMediaCount)
            => PerformanceCoordinator.ReportRenderedVisibleMediaCount(renderedVisibleMediaCount);

        public void ReportPackedFastOpenMetrics(
            bool isActive,
            int visibleMediaCount,
            int priorityMediaCount,
            int previewOnlyMediaCount)
            => PerformanceCoordinator.ReportPackedFastOpenMetrics(
                isActive,
                visibleMediaCount,
                priorityMediaCount,
                previewOnlyMediaCount);

        private void InitializePerformanceState() => PerformanceCoordinator.Initialize();

        private void RefreshPerformanceState(bool immediate = false)
            => PerformanceCoordinator.Refresh(immediate);

        private void TrackWorkspaceRefreshMetric(double elapsedMs)
            => PerformanceCoordinator.TrackWorkspaceRefresh(elapsedMs);

        /// <summary>
        /// Uses the field directly, so if the coordinator was never created this does nothing and
        /// does not create one.
        /// </summary>
        private void DisposePerformanceCoordinator()
            => _performanceCoordinator?.Dispose();

        /// <summary>
        /// Both contexts are created on first access and receive this view model as their source.
        /// </summary>
        public PenBrushDetailsContext PenBrushDetails => _penBrushDetailsContext ??= new PenBrushDetailsContext(this);
        public ToolDetailsContext ToolDetails => _toolDetailsContext ??= new ToolDetailsContext(this);
        public ToolOptionsBarContext ToolOptionsBar => ToolDetails.OptionsBar;
        /// <summary>
        /// True whenever ToolDetailsCatalog resolves any tool other than None for the current
        /// state.
        /// </summary>
        public bool HasActiveToolDetails => ToolDetailsCatalog.ResolveActiveTool(this) != ToolDetailsId.None;
        public bool IsPenDetailsContextActive => !_preferBoardDetails && ShowSelectedStrokeBrushDetails;
        /// <summary>
        /// Chooses what the details panel shows, by priority. Tool details come first, but only
        /// while the options bar is hidden. Next comes the pen/brush context, when selection is
        /// preferred and stroke brush details are shown. Otherwise it is board details if board is
        /// preferred, or else the selected feedback note, link or item, in that order, with board
        /// details as the final fallback. Example: with board preferred and one image selected, the
        /// result is ActiveBoardTab.BoardDetails.
        /// </summary>
        public object DetailsContext
        {
            get
            {
                if (HasActiveToolDetails && !ToolOptionsBar.IsVisible)
                    return ToolDetails;
                if (!_preferBoardDetails && ShowSelectedStrokeBrushDetails)
                    return PenBrushDetails;
                return _preferBoardDetails
                    ? ActiveBoardTab.BoardDetails
                    : Board.SelectedFeedbackNote
                      ?? (object)Board.SelectedLink
                      ?? (object?)Board.SelectedItem
                      ?? ActiveBoardTab.BoardDetails;
            }
        }
        /// <summary>
        /// Switches the preference and refreshes the inspector at once, with no delay.
        /// </summary>
        public void PreferBoardDetails(){ _preferBoardDetails = true; RaiseDetailsInspectorBindings();}
        /// <summary>
        /// Does nothing when selection is already preferred. When a presentation delay is set, the
        /// refresh is queued and _boardPropertyRefreshNeedsSelectionInspector is set, so the queued
        /// refresh also rebuilds the inspector. Otherwise the refresh runs at once.
        /// </summary>
        public void PreferSelectionDetails()
        {
            if (!_preferBoardDetails)
                return;

            _preferBoardDetails = false;
            if (BoardInteractionPresentationDelay > TimeSpan.Zero)
            {
                _boardPropertyRefreshNeedsSelectionInspector = true;
                QueueBoardPropertyDependentRefresh(Board);
                return;
            }

            RaiseDetailsInspectorBindings();
        }

        /// <summary>
        /// With the arrow tool armed, the preference flag is cleared directly and the tool is
        /// turned off, without going through PreferSelectionDetails. This path therefore queues no
        /// inspector refresh of its own.
        /// </summary>
        internal void CompleteArrowPlacementPresentation()
        {
            if (ArrowToolEnabled)
            {
                _preferBoardDetails = false;
                ArrowToolEnabled = false;
                return;
            }

            PreferSelectionDetails();
        }

        public string InspectorContextTitle => _inspectorContextTitle;
        public string InspectorContextSubtitle => _inspectorContextSubtitle;
        public string InspectorSelectionSummary => _inspectorSelectionSummary;
        public int InspectorSectionCount => InspectorSections.Count;
        public bool IsInspectorShowingToolContext => HasActiveToolDetails;
        /// <summary>
        /// The three context flags are exclusive by construction. Tool wins whenever a tool is
        /// active; board applies when no tool is active and board is preferred or nothing is
        /// selected; selection is whatever remains. Exactly one of them is always true.
        /// </summary>
        public bool IsInspectorShowingBoardContext => !IsInspectorShowingToolContext && (_preferBoardDetails || !InspectorHasSelection);
        public bool IsInspectorShowingSelectionContext => !IsInspectorShowingToolContext && !IsInspectorShowingBoardContext;
        /// <summary>
        /// A selected feedback note counts as a selection even when SelectionCount is zero.
        /// </summary>
        public bool InspectorHasSelection => Board.SelectionCount > 0 || Board.HasSelectedFeedbackNote;
        /// <summary>
        /// Unlike InspectorHasSelection, this flag ignores feedback notes and counts only selected
        /// items.
        /// </summary>
        public bool InspectorCanFrameSelection => Board.SelectionCount > 0;
        public bool InspectorCanLockSelection => Board.SelectedItems.Any(x => !x.Locked);
        public bool InspectorCanUnlockSelection => Board.SelectedItems.Any(x => x.Locked);

        /// <summary>
        /// Can run when the inspector is not in board context, or when nothing is selected. It is
        /// disabled only while the board view is already shown over an existing selection.
        /// </summary>
        public RelayCommand ShowBoardInspectorCommand => _showBoardInspectorCommand ??= new RelayCommand(ShowBoardInspector, () => !IsInspectorShowingBoardContext || !InspectorHasSelection);
        /// <summary>
        /// Can run only when something is selected and the selection context is not already shown.
        /// </summary>
        public RelayCommand ShowSelectionInspectorCommand => _showSelectionInspectorCommand ??= new RelayCommand(ShowSelectionInspector, () => InspectorHasSelection && !IsInspectorShowingSelectionContext);
        public RelayCommand ExpandInspectorSectionsCommand => _expandInspectorSectionsCommand ??= new RelayCommand(() => SetAllInspectorSectionsExpanded(true));
        public RelayCommand CollapseInspectorSectionsCommand => _collapseInspectorSectionsCommand ??= new RelayCommand(() => SetAllInspectorSectionsExpanded(false));
        public RelayCommand LockInspectorSelectionCommand => _lockInspectorSelectionCommand ??= new RelayCommand(() => SetInspectorSelectionLockState(true), () => InspectorCanLockSelection);
        public RelayCommand UnlockInspectorSelectionCommand => _unlockInspectorSelectionCommand ??= new RelayCommand(() => SetInspectorSelectionLockState(false), () => InspectorCanUnlockSelection);
        /// <summary>
        /// Clears the selection, moves the inspector to the board, turns off any armed tool and
        /// refreshes the workspace commands. It is enabled only for item selections; a selected
        /// feedback note alone does not enable it.
        /// </summary>
        public RelayCommand ClearInspectorSelectionCommand => _clearInspectorSelectionCommand ??= new RelayCommand(() =>
        {
            Board.ClearSelection();
            PreferBoardDetails();
            DisarmActiveInspectorTool();
            RefreshInspectorWorkspaceCommands();
        }, () => Board.SelectionCount > 0);
        /// <summary>
        /// Enabled by InspectorHasSelection, so a feedback-note-only selection also enables
        /// framing.
        /// </summary>
        public RelayCommand FrameInspectorSelectionCommand => _frameInspectorSelectionCommand ??= new RelayCommand(FrameSelectionOrAll, () => InspectorHasSelection);

        /// <summary>
        /// Both Show handlers set the preference first and only then turn off the tool, so the tool
        /// context stops taking priority over the chosen view.
        /// </summary>
        private void ShowBoardInspector()
        {
            PreferBoardDetails();
            DisarmActiveInspectorTool();
            RefreshInspectorWorkspaceCommands();
        }

        private void ShowSelectionInspector()
        {
            PreferSelectionDetails();
            DisarmActiveInspectorTool();
            RefreshInspectorWorkspaceCommands();
        }

        /// <summary>
        /// The workspace command surface is rebuilt only when it has groups, and without
        /// auto-selecting a group.
        /// </summary>
        private void RefreshInspectorWorkspaceCommands()
        {
            if (WorkspaceCommandGroups.Count > 0)
                RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        }

        /// <summary>
        /// Turns off the tool the catalog reports as active by clearing its enable flag.
        /// RasterPaint has no flag to clear here, and None or any unlisted value matches no case
        /// and leaves everything as it is.
        /// </summary>
        private void DisarmActiveInspectorTool()
        {
            switch (ToolDetailsCatalog.ResolveActiveTool(this))
            {
                case ToolDetailsId.Pen:
                    PenToolEnabled = false;
                    break;
                case ToolDetailsId.Brush:
                    BoardBrushToolEnabled = false;
                    break;
                case ToolDetailsId.Eraser:
                    EraserToolEnabled = false;
                    break;
                case ToolDetailsId.Snip:
                    SnipToolEnabled = false;
                    break;
                case ToolDetailsId.Text:
                    TextToolEnabled = false;
                    break;
                case ToolDetailsId.Arrow:
                    ArrowToolEnabled = false;
                    break;
                case ToolDetailsId.RasterPaint:
                    break;
            }
        }

        /// <summary>
        /// Tool context sections are expanded or collapsed one by one. For any other context,
        /// InspectorLayout applies the state to all sections at once.
        /// </summary>
        private void SetAllInspectorSectionsExpanded(bool isExpanded)
        {
            if (DetailsContext is ToolDetailsContext tool)
            {
                foreach (ToolDetailsSectionViewModel section in tool.Sections)
                    section.IsExpanded = isExpanded;
                return;
            }

            InspectorLayout.SetAll(isExpanded);
        }

        /// <summary>
        /// Recomputes the inspector title, subtitle, selection summary and section chips from
        /// DetailsContext, then raises the bindings and command states.
        /// </summary>
        private void RefreshInspectorSurface()
        {
            object context = DetailsContext;
            // Must run before the switch, because the item subtitle reads
            // InspectorSelectionSummary, which returns this field. A feedback note wins over item
            // counts. Examples: one selected link gives "1 selected link", and three items give "3
            // selected items".
            _inspectorSelectionSummary = Board.SelectedFeedbackNote is not null
                ? "1 selected feedback note"
                : Board.SelectionCount > 0
                    ? Board.SelectionCount == 1
                        ? Board.SelectedLink is not null
                            ? "1 selected link"
                            : "1 selected item"
                        : $"{Board.SelectionCount} selected items"
                    : "No active selection";

            // Branches on the runtime type of the chosen context; each branch sets both text
            // fields and rebuilds the chips.
            switch (context)
            {
                case ToolDetailsContext tool:
                    _inspectorContextTitle = tool.Title;
                    _inspectorContextSubtitle = tool.Description;
                    RebuildInspectorSectionsForTool(tool);
                    break;
                case PenBrushDetailsContext pen:
                    _inspectorContextTitle = pen.Title;
                    _inspectorContextSubtitle = pen.Description;
                    RebuildInspectorSectionsForPen(pen);
                    break;
                case BoardDetailsViewModel board:
                    _inspectorContextTitle = string.IsNullOrWhiteSpace(board.Title) ? "Board Inspector" : board.Title;
                    _inspectorContextSubtitle = $"Board properties · {board.ItemCount} items · {board.LinkCount} links";
                    RebuildInspectorSectionsForBoard(board);
                    break;
                case ImageItemViewModel item:
                    string itemTitle = string.IsNullOrWhiteSpace(item.DisplayName) ? item.KindLabel : item.DisplayName;
                    _inspectorContextTitle = itemTitle;
                    _inspectorContextSubtitle = item.KindLabel + " inspector · " + InspectorSelectionSummary;
                    RebuildInspectorSectionsForItem(item);
                    break;
                case BoardLinkViewModel link:
                    _inspectorContextTitle = "Link Inspector";
                    _inspectorContextSubtitle = $"Link styling · {link.FromPort} → {link.ToPort}";
                    RebuildInspectorSectionsForLink();
                    break;
                case BoardFeedbackNoteViewModel feedback:
                    _inspectorContextTitle = feedback.Summary;
                    _inspectorContextSubtitle = "Feedback / " + feedback.StatusText + " / " + feedback.AssigneeName;
                    RebuildInspectorSectionsForFeedback(feedback);
                    break;
                // Reached for any other context type, including null, for instance when the active
                // tab has no board details.
                default:
                    _inspectorContextTitle = "Inspector";
                    _inspectorContextSubtitle = IsInspectorShowingBoardContext
                        ? "Board-level properties and diagnostics."
                        : "Selection properties and tools.";
                    RebuildInspectorSectionsFallback();
                    break;
            }

            // Bindings are raised only after all fields and InspectorSections are updated, so the
            // view reads one consistent state.
            RaiseInspectorBindings();
            RaiseInspectorCommandsChanged();
        }

        /// <summary>
        /// The child contexts are refreshed first so that HasActiveToolDetails and DetailsContext
        /// are evaluated on current state; only then is the surface rebuilt from the new context.
        /// </summary>
        private void RaiseDetailsInspectorBindings()
        {
            _toolDetailsContext?.Refresh();
            _toolDetailsContext?.OptionsBar.Refresh();
            _penBrushDetailsContext?.Refresh();
            Raise(nameof(HasActiveToolDetails));
            Raise(nameof(ToolOptionsBar));
            Raise(nameof(DetailsContext));
            Raise(nameof(IsPenDetailsContextActive));
            RefreshInspectorSurface();
        }

        private void RaiseInspectorBindings()
        {
            Raise(nameof(InspectorLayout));
            Raise(nameof(InspectorSections));
            Raise(nameof(InspectorContextTitle));
            Raise(nameof(InspectorContextSubtitle));
            Raise(nameof(InspectorSelectionSummary));
            Raise(nameof(InspectorSectionCount));
            Raise(nameof(IsInspectorShowingToolContext));
            Raise(nameof(IsInspectorShowingBoardContext));
            Raise(nameof(IsInspectorShowingSelectionContext));
            Raise(nameof(InspectorHasSelection));
            Raise(nameof(InspectorCanFrameSelection));
            Raise(nameof(InspectorCanLockSelection));
            Raise(nameof(InspectorCanUnlockSelection));
        }

        private void RaiseInspectorCommandsChanged()
        {
            _showBoardInspectorCommand?.RaiseCanExecuteChanged();
            _showSelectionInspectorCommand?.RaiseCanExecuteChanged();
            _expandInspectorSectionsCommand?.RaiseCanExecuteChanged();
            _collapseInspectorSectionsCommand?.RaiseCanExecuteChanged();
            _lockInspectorSelectionCommand?.RaiseCanExecuteChanged();
            _unlockInspectorSelectionCommand?.RaiseCanExecuteChanged();
            _clearInspectorSelectionCommand?.RaiseCanExecuteChanged();
            _frameInspectorSelectionCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Locks or unlocks the selected items that are not already in the requested state.
        /// Selection is read from Board.Items through IsSelected. If nothing changed, for example
        /// when locking a selection that is already fully locked, it returns without marking the
        /// board dirty or refreshing anything.
        /// </summary>
        private void SetInspectorSelectionLockState(bool isLocked)
        {
            var selected = Board.Items.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
                return;

            bool changed = false;
            foreach (var item in selected)
            {
                if (item.Locked == isLocked)
                    continue;

                item.Locked = isLocked;
                changed = true;
            }

            if (!changed)
                return;

            Board.MarkDirtyAndEdited();
            RefreshBoardDependentCommands();
            RaiseDetailsInspectorBindings();
            RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        }

        /// <summary>
        /// Board context always shows two chips, and the highlight follows whichever board tab is
        /// selected.
        /// </summary>
        private void RebuildInspectorSectionsForBoard(BoardDetailsViewModel board)
        {
            InspectorSections.Clear();
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "board.general",
                Title = "General",
                Description = board.IsDirty
                    ? "Board metadata · unsaved changes"
                    : "Board metadata",
                IsHighlighted = board.IsGeneralTabSelected
            });
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "board.view",
                Title = "View",
                Description = "Grid, snap, and decode settings",
                IsHighlighted = board.IsViewTabSelected
            });
        }

        /// <summary>
        /// The Brush chip is always present and highlighted; a Transform chip is added only while
        /// an existing stroke selection is being edited.
        /// </summary>
        private void RebuildInspectorSectionsForPen(PenBrushDetailsContext pen)
        {
            InspectorSections.Clear();
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "tool.pen.brush",
                Title = "Brush",
                Description = pen.BrushSummary,
                IsHighlighted = true
            });

            if (pen.IsEditingSelection)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "selection.stroke.transform",
                    Title = "Transform",
                    Description = pen.TransformSummary
                });
            }
        }

        /// <summary>
        /// One chip per tool section, in order. Count is read before Add runs, so only the first
        /// chip is highlighted: with three sections, the first is highlighted and the other two are
        /// not.
        /// </summary>
        private void RebuildInspectorSectionsForTool(ToolDetailsContext tool)
        {
            InspectorSections.Clear();
            foreach (ToolDetailsSectionViewModel section in tool.Sections)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = section.Id,
                    Title = section.Title,
                    Description = section.Summary,
                    IsHighlighted = InspectorSections.Count == 0
                });
            }
        }

        /// <summary>
        /// Overview always comes first and is highlighted. The other chips are added for each kind
        /// flag the item has, so one item can get several. For example, a group gets Appearance,
        /// Container and Segmentation, and a note gets Appearance, Text and Note, plus Transform
        /// after Overview whenever the transform pane is shown.
        /// </summary>
        private void RebuildInspectorSectionsForItem(ImageItemViewModel item)
        {
            InspectorSections.Clear();
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "item.overview",
                Title = "Overview",
                Description = item.KindLabel,
                IsHighlighted = true
            });
            if (ShowTransformPaneInDetails)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.transform",
                    Title = "Transform",
                    Description = $"X {item.X:0.#} · Y {item.Y:0.#}"
                });
            }

            if (item.IsImage)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.image",
                    Title = "Image",
                    Description = item.IsMissing ? "Missing source" : "Source and crop"
                });
            }

            if (item.IsModel)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.model",
                    Title = "3D Model",
                    Description = item.ModelStatusLabel
                });
            }

            if (item.IsAudio)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.audio",
                    Title = "Audio",
                    Description = item.AudioStatusLabel
                });
            }

            if (item.IsTable)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.table",
                    Title = "Table",
                    Description = item.TableSummary
                });
            }

            if (item.IsText || item.IsStroke || item.IsIcon || item.IsNote || item.IsFlowBox || item.IsShape || item.IsGroup || item.IsFrame)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.appearance",
                    Title = "Appearance",
                    Description = "Colour, opacity, and style"
                });
            }

            // Notes, flow boxes and icons get the Text chip even when HasTextStyleControls is
            // false.
            if (item.HasTextStyleControls || item.IsNote || item.IsFlowBox || item.IsIcon)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.text",
                    Title = "Text",
                    Description = "Text layout and content"
                });
            }

            if (item.IsGroup || item.IsFrame)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.container",
                    Title = "Container",
                    Description = "Grouping and hierarchy"
                });
            }

            if (item.IsFolder)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.folder",
                    Title = "Folder",
                    Description = "Outliner tint and presentation"
                });
            }

            if (item.IsGroup)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.segmentation",
                    Title = "Segmentation",
                    Description = "Shape slicing overlays"
                });
            }

            if (item.IsNote)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.note",
                    Title = "Note",
                    Description = "Sticky-note title"
                });
            }

            // Flow boxes and vector shapes both use the title "Shape" but have distinct ids, so
            // both can be told apart.
            if (item.IsFlowBox)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.flow",
                    Title = "Shape",
                    Description = "Legacy shape styling"
                });
            }

            if (item.IsShape)
            {
                InspectorSections.Add(new InspectorSectionChipViewModel
                {
                    Id = "item.shape",
                    Title = "Shape",
                    Description = "Vector preset and styling"
                });
            }
        }

        /// <summary>
        /// Links get a single fixed, highlighted chip, whatever the link's properties are.
        /// </summary>
        private void RebuildInspectorSectionsForLink()
        {
            InspectorSections.Clear();
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "link.style",
                Title = "Link",
                Description = "Colour and presentation",
                IsHighlighted = true
            });
        }

        private void RebuildInspectorSectionsForFeedback(BoardFeedbackNoteViewModel feedback)
        {
            InspectorSections.Clear();
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "feedback.note",
                Title = "Feedback",
                Description = feedback.StatusText,
                IsHighlighted = true
            });
        }

        /// <summary>
        /// Used by the default branch; it keeps the inspector from showing an empty section list.
        /// </summary>
        private void RebuildInspectorSectionsFallback()
        {
            InspectorSections.Clear();
            InspectorSections.Add(new InspectorSectionChipViewModel
            {
                Id = "fallback",
                Title = "Overview",
                Description = "Inspector surface ready",
                IsHighlighted = true
            });
        }


        internal string CurrentRasterBrushSettingsKey => _rasterBrushSettingsKey;
        /// <summary>
        /// Spacing and angle are stored in per-view-model runtime state from
        /// RasterBrushTipRuntimeState.For(this). Each setter passes the value through ClampBrush,
        /// with bounds 0.04 to 2 for spacing and -360 to 360 for angle, and then calls
        /// BrushDynamicsChanged.
        /// </summary>
        public double RasterBrushSpacing { get => RasterBrushTipRuntimeState.For(this).Spacing; set { RasterBrushTipRuntimeState.For(this).Spacing = ClampBrush(value, 0.04, 2); BrushDynamicsChanged(); } }
        public double RasterBrushAngle { get => RasterBrushTipRuntimeState.For(this).AngleDegrees; set { RasterBrushTipRuntimeState.For(this).AngleDegrees = ClampBrush(value, -360, 360); BrushDynamicsChanged(); } }
        /// <summary>
        /// Scatter and both jitters are read from Dynamics, and each is written through
        /// ChangeBrushDynamics with only its own named argument set.
        /// </summary>
        public double RasterBrushScatter { get => Dynamics.Scatter; set => ChangeBrushDynamics(scatter: value); }
        public double RasterBrushAngleJitter { get => Dynamics.AngleJitterDegrees; set => ChangeBrushDynamics(angleJitter: value); }
        public double RasterBrushSizeJitter { get => Dynamics.SizeJitter; set => ChangeBrushDynamics(sizeJitter: value); }
    }
}
