/*
 * Keeps the main view model in step with shell, document, theme and sign-in state, shows timed
 * status and toast messages, tears down owned services on Dispose, exposes the board's grid and
 * snap settings, and keeps the board tools mutually exclusive. Shell and document objects raise
 * their own property changes, and the handlers here re-raise the same names, so the wrapper
 * properties below never raise for themselves. Turning a tool on runs DeactivateConflictingTools,
 * which clears the other tools' backing fields directly, and then PublishBoardToolStateChange
 * refreshes every derived binding. Status and toast messages each reuse a single DispatcherTimer
 * that is restarted per message. Eyedropper sampling awaits a screen pick and then writes the
 * result into the pen colour or gradient.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using static InRef.Models.BoardDocument;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Systems.Boards;
using InRef.Systems.Boards.Application;
using InRef.Systems.Outliner;
using InRef.Collaboration.Protocol;
using Microsoft.Win32;
using System.Threading.Channels;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Chooses how a history snapshot DTO refers to a 3D model. A non-packed item whose file exists
    /// on disk is stored by path. Otherwise the item's packed records are built, and when the
    /// usability check passes they are added to the document and the DTO points at the packed asset
    /// with an empty path. If that check fails, the DTO is left as it was. Any exception falls back
    /// to the external path with no packed media.
    /// </summary>
    private void StabilizeHistoryModelReference(
        ImageItemViewModel item,
        BoardItemDto dto,
        BoardDocument doc,
        IDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        // A materialized copy of packed media wins over the item's own path. For example, a
        // whitespace PackedModelMaterializedPath falls through to item.Path.
        string externalPath = !string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
            ? item.PackedModelMaterializedPath!
            : item.Path;

        // Packed items never take this shortcut, even when their materialized file exists. They
        // always go through record building, so the snapshot carries the packed data itself.
        if (!item.HasPackedMedia &&
            !string.IsNullOrWhiteSpace(externalPath) &&
            File.Exists(externalPath))
        {
            dto.Path = externalPath;
            dto.PackedMedia = null;
            return;
        }

        try
        {
            List<PackedAssetRecord> packed = _packedModelImportService.BuildAssetRecords(item);
            if (HasUsableTransientAsset(packed, item.PackedAssetId))
            {
                // The id lookup passed in by the caller is used alongside the document's list, so
                // the add can tell which records are already present.
                AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, packed, "history 3D model media");
                dto.PackedMedia = new PackedBoardMediaRef
                {
                    PackedAssetId = item.PackedAssetId,
                    PreviewAssetId = string.IsNullOrWhiteSpace(item.PackedPreviewAssetId)
                        ? null
                        : item.PackedPreviewAssetId
                };
                // The path is emptied so that a reload resolves the model only through the packed
                // media reference.
                dto.Path = string.Empty;
            }
        }
        catch
        {
            // Any failure while building records leaves the DTO pointing at the external path,
            // whether or not that file still exists.
            dto.Path = externalPath;
            dto.PackedMedia = null;
        }
    }
    /// <summary>
    /// Forwards each shell property name unchanged, because this view model exposes same-named
    /// wrappers. Five layout properties also refresh the workspace command surface, the bindings
    /// and the performance state. Three of those five also sync a workspace panel, while auto-hide
    /// and status-bar visibility only trigger the refreshes.
    /// </summary>
    private void OnShellStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or blank name is the "everything changed" form of the event. It is ignored here
        // rather than forwarded.
        if (string.IsNullOrWhiteSpace(e.PropertyName))
            return;

        Raise(e.PropertyName);

        if (e.PropertyName == nameof(EditorShellState.IsSidebarOpen) ||
            e.PropertyName == nameof(EditorShellState.IsAutoHideUiEnabled) ||
            e.PropertyName == nameof(EditorShellState.IsStatusBarVisible) ||
            e.PropertyName == nameof(EditorShellState.IsOutlinerExpanded) ||
            e.PropertyName == nameof(EditorShellState.IsConsoleOpen))
        {
            // Maps a shell flag to its workspace panel id. The value is read back through the
            // wrapper property, which returns the shell's current state.
            if (e.PropertyName == nameof(EditorShellState.IsSidebarOpen))
                Workspace.SetPanelOpen("Panel.Sidebar", IsSidebarOpen);
            else if (e.PropertyName == nameof(EditorShellState.IsOutlinerExpanded))
                Workspace.SetPanelOpen("Panel.Outliner", IsOutlinerExpanded);
            else if (e.PropertyName == nameof(EditorShellState.IsConsoleOpen))
                Workspace.SetPanelOpen("Panel.Console", IsConsoleOpen);

            RefreshWorkspaceCommandSurface(autoSelectGroup: false);
            RaiseWorkspaceBindings();
            RefreshPerformanceState(false);
            // Returning here skips the transform-pane check, since the five layout names never
            // match it.
            return;
        }

        // This property only affects the details inspector, so no workspace refresh is needed.
        if (e.PropertyName == nameof(EditorShellState.ShowTransformPaneInDetails))
            RaiseDetailsInspectorBindings();
    }

    /// <summary>
    /// Some document property names differ from the view model's names, so the matching view model
    /// name is raised first. A BoardTabCount change raises both BoardTabs and BoardTabCount.
    /// </summary>
    private void OnDocumentStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.PropertyName))
            return;

        if (e.PropertyName == nameof(EditorDocumentState.ActiveBoardTab))
            Raise(nameof(ActiveBoardTab));
        else if (e.PropertyName == nameof(EditorDocumentState.BoardTabCount))
            Raise(nameof(BoardTabs));

        Raise(e.PropertyName);
        RefreshPerformanceState(false);
    }

    /// <summary>
    /// A change to no tab is ignored. When there was no previous tab, the new tab is passed as both
    /// old and new. Any pending item placement is cancelled first, so it cannot land on the newly
    /// active board.
    /// </summary>
    private void OnDocumentsActiveBoardTabChanged(object? sender, EditorDocumentState.ActiveBoardTabChangedEventArgs e)
    {
        if (e.NewTab == null)
            return;

        CancelBoardItemPlacement(false);
        OnActiveBoardTabChanged(e.OldTab ?? e.NewTab, e.NewTab);
    }

    private void OnThemeControllerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.PropertyName))
            return;

        Raise(e.PropertyName);
    }

    /// <summary>
    /// The stored pen brush is cleared before PenColorBrush is raised, so bindings re-reading it
    /// pick up the new theme. The canvas event asks the view to redraw with the new colours.
    /// </summary>
    private void OnThemeApplied(object? sender, EventArgs e)
    {
        _penColorBrush = null;
        Raise(nameof(PenColorBrush));
        RaiseActivePenStyleBindings();
        RefreshStatusBarState();
        BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
    }

    public ImageStreamingManager Streamer => _streamer;
    public VideoThumbnailService VideoThumbnails => _videoThumbnailService;
    public VideoPlaybackCoordinator VideoPlayback => _videoPlaybackCoordinator;
    public AudioPlaybackCoordinator AudioPlayback => _audioPlaybackCoordinator;
    public VideoOverlayState VideoOverlayState => _videoOverlayState;

    /// <summary>
    /// The cache and queue figures are read live from the streamer and the disk cache on each get.
    /// Nothing here raises change notifications for them.
    /// </summary>
    public long CacheBytes => _streamer.Cache.CurrentBytes;
    public long CacheBudgetBytes => _streamer.Cache.BudgetBytes;
    public long DiskCacheMaxBytes => _diskCache.MaxBytes;
    public int JobQueueCount => _streamer.QueueCount;

    /// <summary>
    /// Change notifications for these shell-backed properties arrive through
    /// OnShellStatePropertyChanged, which forwards the shell's property names.
    /// </summary>
    public string StatusText
    {
        get => Shell.StatusText;
        set => Shell.StatusText = value;
    }

    public string ToastText
    {
        get => Shell.ToastText;
        set => Shell.ToastText = value;
    }

    public bool IsToastVisible
    {
        get => Shell.IsToastVisible;
        set => Shell.IsToastVisible = value;
    }

    /// <summary>
    /// Tone priority is isError, then isWarning, then keyword inference. The duration is clamped to
    /// 400–10000 ms, so 100 becomes 400 and 20000 becomes 10000. One timer is created lazily and
    /// reused. Stopping it before setting the interval restarts the countdown, so a newer message
    /// gets its full time. The handler is detached before it is attached, so repeated calls never
    /// stack up multiple Tick handlers. The toast duration defaults to the status duration.
    /// </summary>
    private void ShowTransientStatus(
        string message,
        int durationMs = 2200,
        bool showToast = false,
        int? toastDurationMs = null,
        bool isWarning = false,
        bool isError = false)
    {
        // A null message becomes empty. A blank message clears any current transient status
        // instead of showing one.
        string cleanMessage = (message ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(cleanMessage))
        {
            ClearTransientStatus();
            return;
        }

        Shell.ShowTransientStatus(cleanMessage, isError ? EditorStatusMessageTone.Error : isWarning ? EditorStatusMessageTone.Warning : InferTransientStatusTone(cleanMessage));

        _statusTransientTimer ??= new DispatcherTimer();
        _statusTransientTimer.Stop();
        _statusTransientTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(durationMs, 400, 10000));
        _statusTransientTimer.Tick -= OnStatusTransientTimerTick;
        _statusTransientTimer.Tick += OnStatusTransientTimerTick;
        _statusTransientTimer.Start();

        if (showToast)
            ShowToast(cleanMessage, toastDurationMs ?? durationMs);
    }

    /// <summary>
    /// Matches keywords case-insensitively, and the order of the checks decides the result. "font
    /// fallback failed" is a Warning because that check runs first. "Saved, but 2 files missing" is
    /// an Error, because error words are checked before success prefixes. "Nothing to paste" is a
    /// Warning, and "Copied 3 items" is a Success. Success is recognised only as a prefix, while
    /// every other category matches anywhere in the text.
    /// </summary>
    private static EditorStatusMessageTone InferTransientStatusTone(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return EditorStatusMessageTone.Neutral;

        // The message is trimmed again because the method is static and may get untrimmed input.
        // Leading spaces would otherwise defeat the StartsWith checks.
        string text = message.Trim().ToLowerInvariant();
        if (text.Contains("font fallback"))
            return EditorStatusMessageTone.Warning;

        if (text.Contains("failed") ||
            text.Contains("missing") ||
            text.Contains("could not") ||
            text.Contains("error") ||
            text.Contains("invalid"))
        {
            return EditorStatusMessageTone.Error;
        }

        if (text.Contains("nothing to") ||
            text.Contains("empty") ||
            text.Contains("unsupported"))
        {
            return EditorStatusMessageTone.Warning;
        }

        if (text.StartsWith("saved") ||
            text.StartsWith("opened") ||
            text.StartsWith("recovered") ||
            text.StartsWith("joined") ||
            text.StartsWith("copied") ||
            text.StartsWith("pasted") ||
            text.StartsWith("deleted") ||
            text.StartsWith("added") ||
            text.StartsWith("updated") ||
            text.StartsWith("packed") ||
            text.StartsWith("cache cleared") ||
            text.StartsWith("parented") ||
            text.StartsWith("cleared parent"))
        {
            return EditorStatusMessageTone.Success;
        }

        return EditorStatusMessageTone.Neutral;
    }

    /// <summary>
    /// The timer may not exist yet, so the stop uses a null-conditional call before the shell state
    /// is cleared.
    /// </summary>
    private void ClearTransientStatus()
    {
        try { _statusTransientTimer?.Stop(); } catch { }
        Shell.ClearTransientStatus();
    }

    /// <summary>
    /// Blocking status always uses the error tone and starts no timer. It stays until
    /// ClearBlockingStatus is called.
    /// </summary>
    private void ShowBlockingStatus(string message)
    {
        Shell.ShowBlockingStatus(message, EditorStatusMessageTone.Error);
    }

    private void ClearBlockingStatus()
    {
        Shell.ClearBlockingStatus();
    }

    /// <summary>
    /// Stopping the timer in its own tick makes it fire once per message, not repeatedly.
    /// </summary>
    private void OnStatusTransientTimerTick(object? sender, EventArgs e)
    {
        try { _statusTransientTimer?.Stop(); } catch { }
        Shell.ClearTransientStatus();
    }

    /// <summary>
    /// A null message becomes empty. A blank message hides the toast and starts no timer. Otherwise
    /// the toast follows the same clamped, restart-on-each-call timer pattern as the transient
    /// status.
    /// </summary>
    private void ShowToast(string message, int durationMs = 2200)
    {
        ToastText = message ?? "";
        IsToastVisible = !string.IsNullOrWhiteSpace(ToastText);

        if (!IsToastVisible)
            return;

        _toastTimer ??= new DispatcherTimer();
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(durationMs, 400, 10000));
        _toastTimer.Tick -= OnToastTimerTick;
        _toastTimer.Tick += OnToastTimerTick;
        _toastTimer.Start();
    }

    private void OnToastTimerTick(object? sender, EventArgs e)
    {
        try { _toastTimer?.Stop(); } catch { }
        IsToastVisible = false;
    }

    /// <summary>
    /// Account bindings are enforced before the edition, limit and usage properties are raised.
    /// That way every refresh after it reads the new session's state.
    /// </summary>
    private void OnAuthSessionStateChanged(object? sender, EventArgs e)
    {
        EnforceManagedCollaborationAccountBindings();
        Raise(nameof(CurrentEditionName));
        Raise(nameof(CurrentBoardItemLimit));
        Raise(nameof(CurrentBoardItemUsageSummary));
        RefreshBoardDependentCommands();
        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RefreshStatusBarState();
        RefreshCollaborationBindings();
    }

    /// <summary>
    /// Each teardown step sits in its own try/catch, so one failing step does not stop the rest.
    /// Background lifetimes are cancelled first, so pending packing and paste work stop before the
    /// services they use are disposed.
    /// </summary>
    public void Dispose()
    {
        try { _packedImagePreparationLifetime.Cancel(); } catch { }
        try { _clipboardPasteLifetime.Cancel(); } catch { }
        try { DisposePendingBoardBrushCommits(); } catch { }
        try { ProjectOrganizer.Dispose(); } catch { }
        try { DisposeCollaboration(); } catch { }
        try { DisposeVideoTitleResolution(); } catch { }
        try { StopActiveVideoPlayback(false); } catch { }
        try { DisposeBrowserBridge(); } catch { }
        try { DisposeStatusBarSystem(); } catch { }
        try { DisposePerformanceCoordinator(); } catch { }
        try { UnhookBoardVm(Board); } catch { }
        try { _penBrushDetailsContext?.Dispose(); } catch { }
        _penBrushDetailsContext = null;
        try { _toolDetailsContext?.Dispose(); } catch { }
        _toolDetailsContext = null;
        // Flushing before disposing the debouncer writes any pending preference save instead of
        // dropping it.
        try { _penPreferencesSaveDebouncer.Flush(); } catch { }
        try { _penPreferencesSaveDebouncer.Dispose(); } catch { }
        try { DisposeRasterBrushLibrary(); } catch { }
        try { DisposeLinkedFolderMonitoring(); } catch { }

        try
        {
            // Iterates under the history lock so the dictionary is not changed mid-loop by code
            // taking the same lock. Each history is disposed on its own, so one failure does not
            // skip the others.
            lock (_historyLock)
            {
                foreach (var history in _historyByBoard.Values)
                {
                    try { history.Dispose(); } catch { }
                }

                _historyByBoard.Clear();
            }
        }
        catch
        {
        }

        try
        {
            lock (_autosaveLock)
            {
                foreach (var autosave in _autosaveByBoard.Values)
                {
                    try { autosave.Dispose(); } catch { }
                }

                _autosaveByBoard.Clear();
            }
        }
        catch
        {
        }

        // Unsubscribing drops the event sources' references to this instance, so they no longer
        // call into it after disposal.
        try { AuthSessionCoordinator.SessionStateChanged -= OnAuthSessionStateChanged; } catch { }
        try { ThemeManager.ThemeApplied -= OnThemeApplied; } catch { }

        DisposeRecentFileValidation();
        _watcher.Dispose();
        _audioPlaybackCoordinator.Dispose();
        _packedAudioImportService.Dispose();
        _packedVideoPlaybackService.Dispose();
        _videoThumbnailService.Dispose();
        _streamer.Dispose();
        _diskCache.Dispose();
        // Package media sources are invalidated after the streamer and disk cache are gone, so no
        // later read can reuse package data.
        InRef.Services.Package.InRefPackageMediaSource.InvalidateAllPackages();
        try { _sessionImports.Dispose(); } catch { }
    }

    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand AppendBoardCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand SaveAsCommand { get; }
    public RelayCommand DeleteSelectedCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand PasteCommand { get; }
    public RelayCommand NormalizeSizeCommand { get; }
    public RelayCommand ArrangeSelectionCommand { get; }
    public RelayCommand JoinSelectedStrokesCommand { get; }
    public RelayCommand BringToFrontCommand { get; }
    public RelayCommand SendToBackCommand { get; }
    public RelayCommand BringForwardCommand { get; }
    public RelayCommand SendBackwardCommand { get; }

    public RelayCommand ParentToActiveCommand { get; }
    public RelayCommand ClearParentCommand { get; }

    public RelayCommand PackProjectCommand { get; }
    public RelayCommand ClearCacheCommand { get; }
    public RelayCommand RunSegmentationSelfTestsCommand { get; }
    /// <summary>
    /// Returns the log's live list, so the entries the caller sees grow as the log is written.
    /// </summary>
    public IReadOnlyList<AppLog.Entry> LogEntries => AppLog.Entries;

    public bool IsConsoleOpen
    {
        get => Shell.IsConsoleOpen;
        set => Shell.IsConsoleOpen = value;
    }

    public bool IsSidebarOpen
    {
        get => Shell.IsSidebarOpen;
        set => Shell.IsSidebarOpen = value;
    }

    public bool IsAutoHideUiEnabled
    {
        get => Shell.IsAutoHideUiEnabled;
        set => Shell.IsAutoHideUiEnabled = value;
    }

    /// <summary>
    /// The combined outliner-or-raster flag depends on this value, so it is raised alongside the
    /// shell update.
    /// </summary>
    public bool IsOutlinerExpanded
    {
        get => Shell.IsOutlinerExpanded;
        set
        {
            Shell.IsOutlinerExpanded = value;
            Raise(nameof(IsOutlinerOrRasterExpanded));
        }
    }

    public bool ImageRoundedCorners
    {
        get => Shell.ImageRoundedCorners;
        set => Shell.ImageRoundedCorners = value;
    }

    public bool ImageLabelShowExtensions
    {
        get => Shell.ImageLabelShowExtensions;
        set => Shell.ImageLabelShowExtensions = value;
    }

    public bool ImageFramesEnabled
    {
        get => Shell.ImageFramesEnabled;
        set => Shell.ImageFramesEnabled = value;
    }

    public bool ShowTransformPaneInDetails
    {
        get => Shell.ShowTransformPaneInDetails;
        set => Shell.ShowTransformPaneInDetails = value;
    }

    public bool DebugSegmentationDrawClip
    {
        get => Shell.DebugSegmentationDrawClip;
        set => Shell.DebugSegmentationDrawClip = value;
    }

    public bool DebugSegmentationShowHoverLabel
    {
        get => Shell.DebugSegmentationShowHoverLabel;
        set => Shell.DebugSegmentationShowHoverLabel = value;
    }

    /// <summary>
    /// Grid and snap settings live on the active board, not the shell. Each setter is a no-op when
    /// the value is unchanged, so re-applying the same value does not mark the board dirty or
    /// edited.
    /// </summary>
    public bool ShowGrid
    {
        get => Board.Settings.ShowGrid;
        set
        {
            if (Board.Settings.ShowGrid == value)
                return;

            Board.Settings.ShowGrid = value;
            Board.MarkDirtyAndEdited();
            Raise(nameof(ShowGrid));
        }
    }

    public bool SnapEnabled
    {
        get => Board.Settings.SnapEnabled;
        set
        {
            if (Board.Settings.SnapEnabled == value)
                return;

            Board.Settings.SnapEnabled = value;
            Board.MarkDirtyAndEdited();
            Raise(nameof(SnapEnabled));
            // Snap state appears in the status bar, so it is refreshed too.
            RefreshStatusBarState();
        }
    }

    public double GridStep
    {
        get => Board.Settings.GridStep;
        set
        {
            // The step is floored at 0.001, so 0 or a negative input becomes 0.001. Changes under
            // 1e-9 are treated as equal, so setting 10.0000000001 when the step is 10 does
            // nothing.
            double next = Math.Max(0.001, value);
            if (Math.Abs(Board.Settings.GridStep - next) < 1e-9)
                return;

            Board.Settings.GridStep = next;
            Board.MarkDirtyAndEdited();
            Raise(nameof(GridStep));
        }
    }

    public BoardGridStyle GridStyle
    {
        get => Board.Settings.GridStyle;
        set
        {
            // Any value other than Dots, including an undefined enum value, is stored as Lines.
            BoardGridStyle next = value == BoardGridStyle.Dots
                ? BoardGridStyle.Dots
                : BoardGridStyle.Lines;

            if (Board.Settings.GridStyle == next)
                return;

            Board.Settings.GridStyle = next;
            Board.MarkDirtyAndEdited();
            Raise(nameof(GridStyle));
            // The index view of the style is raised too, so controls bound to either form stay in
            // step.
            Raise(nameof(GridStyleIndex));
        }
    }

    /// <summary>
    /// The getter returns the enum's underlying value. The setter treats only 1 as Dots, so 0, -1
    /// or 5 all select Lines.
    /// </summary>
    public int GridStyleIndex
    {
        get => (int)GridStyle;
        set => GridStyle = value == 1 ? BoardGridStyle.Dots : BoardGridStyle.Lines;
    }

    public double SnapStep
    {
        get => Board.Settings.SnapStep;
        set
        {
            // Uses the same 0.001 floor and 1e-9 equality tolerance as GridStep.
            double next = Math.Max(0.001, value);
            if (Math.Abs(Board.Settings.SnapStep - next) < 1e-9)
                return;

            Board.Settings.SnapStep = next;
            Board.MarkDirtyAndEdited();
            Raise(nameof(SnapStep));
        }
    }

    private void SchedulePenPreferencesSave()
    {
        // Collapse repeated preference writes into one debounced save.
        _penPreferencesSaveDebouncer.Debounce(UserPreferencesService.Save);
    }

    /// <summary>
    /// True when any tool flag is on, an item placement is pending, parenting is active, or a board
    /// interaction mode string is set.
    /// </summary>
    public bool HasActiveBoardTool =>
        IsRasterImageEditMode ||
        TextToolEnabled ||
        PenToolEnabled ||
        BoardBrushToolEnabled ||
        ArrowToolEnabled ||
        EraserToolEnabled ||
        SnipToolEnabled ||
        EyedropperToolEnabled ||
        HasPendingBoardItemPlacement ||
        ParentingMode.IsActive ||
        !string.IsNullOrWhiteSpace(_boardInteractionMode);

    /// <summary>
    /// In raster edit mode, the answer comes only from the raster selection state. On the board it
    /// is true when no tool, placement or parenting is active. The interaction mode string is not
    /// checked, so this and HasActiveBoardTool can both be true.
    /// </summary>
    public bool IsSelectionToolActive
    {
        get
        {
            if (IsRasterImageEditMode)
            {
                return IsRasterSelectionActive;
            }

            return !TextToolEnabled &&
                   !PenToolEnabled &&
                   !BoardBrushToolEnabled &&
                   !ArrowToolEnabled &&
                   !EraserToolEnabled &&
                   !SnipToolEnabled &&
                   !EyedropperToolEnabled &&
                   !HasPendingBoardItemPlacement &&
                   !ParentingMode.IsActive;
        }
    }

    /// <summary>
    /// In raster edit mode, only the paint sub-tool changes. On the board, placement and parenting
    /// are cancelled first, then each tool flag is cleared through its setter, which raises its own
    /// notifications. The final raise covers derived flags once more after every flag is off.
    /// </summary>
    public void ActivateSelectionTool()
    {
        if (IsRasterImageEditMode)
        {
            RasterPaintSubTool = RasterPaintSubToolKind.Selection;
            return;
        }

        CancelBoardItemPlacement(false);
        ParentingMode.Cancel(this, false);

        TextToolEnabled = false;
        PenToolEnabled = false;
        BoardBrushToolEnabled = false;
        ArrowToolEnabled = false;
        EraserToolEnabled = false;
        SnipToolEnabled = false;
        EyedropperToolEnabled = false;

        StatusText = "Select tool active.";
        RaiseToolSelectionBindings();
    }

    /// <summary>
    /// These are all the derived tool flags that depend on the individual tool states.
    /// </summary>
    private void RaiseToolSelectionBindings()
    {
        Raise(nameof(HasActiveBoardTool));
        Raise(nameof(IsSelectionToolActive));
        Raise(nameof(IsPenToolGroupActive));
        Raise(nameof(IsPrimaryPenControlActive));
        Raise(nameof(IsTextToolGroupActive));
        Raise(nameof(IsPrimaryTextControlActive));
        Raise(nameof(IsNoteToolGroupActive));
        Raise(nameof(IsPrimaryNoteControlActive));
        Raise(nameof(IsSnipToolGroupActive));
        Raise(nameof(IsPrimarySnipControlActive));
        Raise(nameof(IsEyedropperSubToolActive));
    }

    /// <summary>
    /// The command surface is refreshed only once its groups exist, so tool changes during setup do
    /// not build it early.
    /// </summary>
    private void PublishBoardToolStateChange()
    {
        RaiseToolSelectionBindings();
        RefreshStatusBarState();
        RaiseDetailsInspectorBindings();

        if (WorkspaceCommandGroups.Count > 0)
            RefreshWorkspaceCommandSurface(autoSelectGroup: false);
    }

    /// <summary>
    /// Clears the other tools by writing their backing fields, not their setters. Going through the
    /// setters would recurse into this method and publish once per tool. Each cleared tool raises
    /// the same extra bindings its own setter would raise when turned off. Placement is always
    /// cancelled, and parenting is spared only when it is the active property.
    /// </summary>
    private void DeactivateConflictingTools(string activeProperty)
    {
        CancelBoardItemPlacement(false);

        if (activeProperty != nameof(ParentingMode) && ParentingMode.IsActive)
        {
            ParentingMode.Cancel(this, false);
        }

        if (activeProperty != nameof(TextToolEnabled) && _textToolEnabled)
        {
            _textToolEnabled = false;
            Raise(nameof(TextToolEnabled));
        }

        if (activeProperty != nameof(PenToolEnabled) && _penToolEnabled)
        {
            _penToolEnabled = false;
            Raise(nameof(PenToolEnabled));
            RaiseBrushDetailsStateBindings();
            RaisePenSubToolStateBindings();
        }

        if (activeProperty != nameof(ArrowToolEnabled) && _arrowToolEnabled)
        {
            _arrowToolEnabled = false;
            Raise(nameof(ArrowToolEnabled));
        }

        if (activeProperty != nameof(EraserToolEnabled) && _eraserToolEnabled)
        {
            _eraserToolEnabled = false;
            Raise(nameof(EraserToolEnabled));
        }

        if (activeProperty != nameof(SnipToolEnabled) && _snipToolEnabled)
        {
            _snipToolEnabled = false;
            Raise(nameof(SnipToolEnabled));
        }

        if (activeProperty != nameof(EyedropperToolEnabled) && _eyedropperToolEnabled)
        {
            _eyedropperToolEnabled = false;
            Raise(nameof(EyedropperToolEnabled));
        }

        if (activeProperty != nameof(BoardBrushToolEnabled) && _boardBrushToolEnabled)
        {
            _boardBrushToolEnabled = false;
            Raise(nameof(BoardBrushToolEnabled));
            // Turning the board brush off keeps its preferences, just as its own setter does on
            // its off branch.
            PersistRasterBrushPreferences();
            RaisePenSubToolStateBindings();
        }
    }

    /// <summary>
    /// The code-block placement counts as part of the text tool group.
    /// </summary>
    public bool IsTextToolGroupActive => TextToolEnabled || IsCodeBlockPlacementActive;

    /// <summary>
    /// Unchecking while a code-block placement is active turns the text tool on instead of off. For
    /// example, a value of false with IsCodeBlockPlacementActive true sets TextToolEnabled to true.
    /// </summary>
    public bool IsPrimaryTextControlActive
    {
        get => TextToolEnabled;
        set
        {
            if (value || IsCodeBlockPlacementActive)
            {
                TextToolEnabled = true;
                return;
            }

            TextToolEnabled = false;
        }
    }

    public bool TextToolEnabled
    {
        get => _textToolEnabled;
        set
        {
            if (_textToolEnabled == value)
                return;

            // The field is set and raised before other tools are cleared. The status hint is shown
            // only when the tool is being turned on.
            _textToolEnabled = value;
            Raise(nameof(TextToolEnabled));
            Raise(nameof(IsPrimaryTextControlActive));
            if (value)
            {
                DeactivateConflictingTools(nameof(TextToolEnabled));
                StatusText = "Text tool: click to place text or edit existing text.";
            }
            PublishBoardToolStateChange();
        }
    }

    public bool IsNoteToolGroupActive => IsNotePlacementActive || IsFeedbackNotePlacementActive;

    /// <summary>
    /// Checking it, or unchecking it while a feedback note placement is active, begins a plain Note
    /// placement. Unchecking cancels only an active plain note placement.
    /// </summary>
    public bool IsPrimaryNoteControlActive
    {
        get => IsNotePlacementActive;
        set
        {
            if (value || IsFeedbackNotePlacementActive)
            {
                BeginBoardItemPlacement(BoardItemPlacementKind.Note);
                return;
            }

            if (IsNotePlacementActive)
                CancelBoardItemPlacement(false);
        }
    }
    public bool IsStatusBarVisible
    {
        get => Shell.IsStatusBarVisible;
        set => Shell.IsStatusBarVisible = value;
    }

    /// <summary>
    /// The board brush and the eraser count as part of the pen group.
    /// </summary>
    public bool IsPenToolGroupActive =>
        PenToolEnabled ||
        BoardBrushToolEnabled ||
        EraserToolEnabled;

    /// <summary>
    /// Checking it selects the freehand pen sub-tool. Unchecking turns the pen off only when
    /// freehand is the active sub-tool, so unchecking while the eraser is active does nothing.
    /// </summary>
    public bool IsPrimaryPenControlActive
    {
        get => IsPenFreehandSubToolActive;
        set
        {
            if (value)
            {
                SelectPenSubTool(false);
                return;
            }

            if (IsPenFreehandSubToolActive)
                PenToolEnabled = false;
        }
    }

    public bool PenToolEnabled
    {
        get => _penToolEnabled;
        set
        {
            if (_penToolEnabled == value)
                return;

            _penToolEnabled = value;
            Raise(nameof(PenToolEnabled));
            Raise(nameof(IsPrimaryPenControlActive));
            RaiseBrushDetailsStateBindings();
            RaisePenSubToolStateBindings();

            if (value)
                DeactivateConflictingTools(nameof(PenToolEnabled));

            PublishBoardToolStateChange();
        }
    }

    /// <summary>
    /// Unlike the other tool setters, this one clears conflicting tools before setting its own
    /// field. Turning it on switches the raster sub-tool to Brush and loads brush settings and the
    /// library. Turning it off saves the brush preferences.
    /// </summary>
    public bool BoardBrushToolEnabled
    {
        get => _boardBrushToolEnabled;
        set
        {
            if (_boardBrushToolEnabled == value)
                return;

            if (value)
                DeactivateConflictingTools(nameof(BoardBrushToolEnabled));

            _boardBrushToolEnabled = value;
            Raise(nameof(BoardBrushToolEnabled));
            RaisePenSubToolStateBindings();

            if (value)
            {
                RasterPaintSubTool = RasterPaintSubToolKind.Brush;
                InitializeRasterBrushSettingsForEdit();
                InitializeRasterBrushLibraryForEdit();
                StatusText = "Brush active. Drag to paint persistent raster strokes on the board.";
            }
            else
            {
                PersistRasterBrushPreferences();
            }

            PublishBoardToolStateChange();
        }
    }

    public bool ArrowToolEnabled
    {
        get => _arrowToolEnabled;
        set
        {
            if (_arrowToolEnabled == value)
                return;

            if (value)
            {
                // Access the lazy draft before changing the mode.
                _ = ArrowPlacementDraft;
            }

            // Conflicting tools are cleared only on activation. Turning the arrow off leaves other
            // tools as they are.
            _arrowToolEnabled = value;
            Raise(nameof(ArrowToolEnabled));
            if (value)
                DeactivateConflictingTools(nameof(ArrowToolEnabled));
            PublishBoardToolStateChange();
        }
    }

    public bool EraserToolEnabled
    {
        get => _eraserToolEnabled;
        set
        {
            if (_eraserToolEnabled == value)
                return;

            _eraserToolEnabled = value;
            Raise(nameof(EraserToolEnabled));
            if (value)
                DeactivateConflictingTools(nameof(EraserToolEnabled));
            // Pen sub-tool bindings are raised whether the eraser turns on or off, because the
            // eraser counts as a pen sub-tool.
            RaisePenSubToolStateBindings();
            PublishBoardToolStateChange();
        }
    }

    public double EraserDiameterPx
    {
        get => _eraserOptions.DiameterPx;
        set
        {
            // When SetDiameter reports false, neither a notification nor a preference save
            // follows.
            if (!_eraserOptions.SetDiameter(value))
                return;

            Raise(nameof(EraserDiameterPx));SchedulePenPreferencesSave();
        }
    }

    public bool IsSnipToolGroupActive => SnipToolEnabled || EyedropperToolEnabled;

    /// <summary>
    /// Mirrors the text control: unchecking while the eyedropper is active turns the snip tool on
    /// instead of off.
    /// </summary>
    public bool IsPrimarySnipControlActive
    {
        get => SnipToolEnabled;
        set
        {
            if (value || EyedropperToolEnabled)
            {
                SnipToolEnabled = true;
                return;
            }

            SnipToolEnabled = false;
        }
    }

    public bool SnipToolEnabled
    {
        get => _snipToolEnabled;
        set
        {
            if (_snipToolEnabled == value)
                return;

            _snipToolEnabled = value;
            Raise(nameof(SnipToolEnabled));
            if (value)
            {
                DeactivateConflictingTools(nameof(SnipToolEnabled));
            }
            PublishBoardToolStateChange();
        }
    }

    /// <summary>Which eyedropper mode the next screen sample uses; persisted in user preferences.</summary>
    public EyedropperSamplingMode EyedropperMode
    {
        get => _eyedropperSamplingMode;
        set
        {
            // Undefined enum values fall back to the enum's default before they are stored.
            EyedropperSamplingMode normalized = Enum.IsDefined(value)
                ? value
                : default;
            // SetField returning false means nothing changed, so no preference write or status
            // refresh happens.
            if (!SetField(ref _eyedropperSamplingMode, normalized))
                return;

            // The mode is stored in preferences by its enum name.
            InRef.Services.UserPreferencesService.Current.EyedropperSamplingMode = normalized.ToString();
            SchedulePenPreferencesSave();
            RefreshStatusBarState();
        }
    }

    /// <summary>Radius in pixels of the region an Average-mode sample averages, clamped to 1–64.</summary>
    public int EyedropperAverageRadiusPx
    {
        get => _eyedropperAverageRadiusPx;
        set
        {
            // Out-of-range values are clamped, so 0 becomes 1 and 100 becomes 64.
            int normalized = Math.Clamp(value, 1, 64);
            if (!SetField(ref _eyedropperAverageRadiusPx, normalized))
                return;

            InRef.Services.UserPreferencesService.Current.EyedropperAverageRadiusPx = normalized;
            SchedulePenPreferencesSave();
            RefreshStatusBarState();
        }
    }

    /// <summary>Adjusts the averaging radius by <paramref name="delta"/> px, clamped to 1–64.</summary>
    public void AdjustEyedropperAverageRadius(int delta)
    {
        // The sum is clamped, so a radius of 63 with a delta of +5 gives 68, which is stored as
        // 64.
        EyedropperAverageRadiusPx = Math.Clamp(EyedropperAverageRadiusPx + delta, 1, 64);
    }

    public bool IsEyedropperScreenSampling
    {
        get => _isEyedropperScreenSampling;
        // Only the sampling method below sets this flag. Bindings can observe it while a pick is
        // in progress.
        private set => SetField(ref _isEyedropperScreenSampling, value);
    }

    /// <summary>
    /// Runs one screen sample using the current mode + radius, then applies the result.
    /// Re-entrancy-safe via <see cref="IsEyedropperScreenSampling"/>.
    /// </summary>
    public async Task<bool> SampleEyedropperFromScreenAsync()
    {
        // A second call during a pick returns false at once and leaves the status text alone.
        if (IsEyedropperScreenSampling)
            return false;

        IsEyedropperScreenSampling = true;
        // The prompt matches the mode. Any mode other than Average and Gradient gets the
        // single-pixel prompt.
        StatusText = EyedropperMode switch
        {
            EyedropperSamplingMode.Average => $"Click anywhere to average a {EyedropperAverageRadiusPx} px radius · Esc cancels.",
            EyedropperSamplingMode.Gradient => "Drag anywhere across a colour transition · Esc cancels.",
            _ => "Click anywhere to sample one pixel · Esc cancels.",
        };

        try
        {
            InRef.Services.ScreenColorSample? sample = await InRef.Services.ColorPickerService.PickScreenSampleAsync(
                EyedropperMode,
                EyedropperAverageRadiusPx);
            // A null sample means the pick produced no result. The status returns to the ready
            // hint and the call reports false.
            if (sample == null)
            {
                StatusText = "Eyedropper ready · click the board or use Sample for anywhere.";
                return false;
            }

            ApplyEyedropperSample(sample);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or OverflowException)
        {
            // Only these three exception types become a status message. Any other exception
            // propagates after the finally block resets the flag.
            StatusText = "Could not sample the screen: " + ex.Message;
            return false;
        }
        finally
        {
            // The flag is reset on success, on an empty pick and on any exception, so the next
            // sample can start.
            IsEyedropperScreenSampling = false;
        }
    }

    /// <summary>Applies a screen colour sample to the pen colour or gradient.</summary>
    public void ApplyEyedropperSample(InRef.Services.ScreenColorSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // The mode is taken from the sample, which also persists it through the EyedropperMode
        // setter. An Average sample with a positive radius adopts that radius too.
        EyedropperMode = sample.Mode;
        if (sample.Mode == InRef.Services.EyedropperSamplingMode.Average &&
            sample.RadiusPx > 0)
        {
            EyedropperAverageRadiusPx = sample.RadiusPx;
        }

        // A gradient is applied only if normalising leaves at least two stops. The pen colour
        // becomes the first stop. A gradient sample with fewer stops falls through to the
        // solid-colour path using sample.Color.
        if (sample.Mode == InRef.Services.EyedropperSamplingMode.Gradient &&
            InRef.Services.ColorGradientPaint.Normalize(sample.GradientArgb) is { Count: >= 2 } gradient)
        {
            PenColorArgb = gradient[0];
            SetPenGradient(gradient);
            StatusText = $"Sampled {gradient.Count}-stop gradient · use + to save it.";
            return;
        }

        System.Windows.Media.Color rgb = sample.Color;
        rgb.A = 255; // colour picking never carries alpha
        // Packs the colour as ARGB. For example, R=0x12, G=0x34, B=0x56 with alpha forced to 255
        // gives 0xFF123456.
        PenColorArgb = (uint)rgb.A << 24 | (uint)rgb.R << 16 | (uint)rgb.G << 8 | rgb.B;
        // Masking with 0xFFFFFF drops the alpha byte, so 0xFF123456 is shown as #123456.
        StatusText = sample.Mode == InRef.Services.EyedropperSamplingMode.Average
            ? $"Sampled #{PenColorArgb & 0xFFFFFFu:X6} from a {EyedropperAverageRadiusPx} px radius."
            : $"Sampled #{PenColorArgb & 0xFFFFFFu:X6}.";
    }

}
