/*
 * Copies the board selection to the clipboard, manages document tabs, runs background autosave
 * with startup recovery of untitled boards, keeps the recent-file list, and applies a loaded
 * document's settings to a board. Copy puts a versioned JSON envelope of items and links, plus an
 * items-only JSON format, on one data object, and keeps a copy in internal fields. Tab actions
 * change BoardTabs and then call a notify method that refreshes DocumentsState, raises property
 * changes and updates command state. Autosave runs per board: ScheduleAutosave bumps a ticket and
 * starts a timer, and AutosaveTick builds the document on the dispatcher, writes it, and
 * reschedules if edits arrived meanwhile. Untitled boards autosave to uniquely named files that
 * startup recovery can list, restore or delete.
 */
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using InRef.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds two private JSON formats for every selection, and for a single selection also one
    /// format other programs can read. The data object is kept internally even when the Windows
    /// clipboard cannot be set.
    /// </summary>
    public void CopySelectionToClipboard()
    {
        // Items are ordered by Z so that paste rebuilds them in the same stacking order,
        // whatever order they were selected in.
        var selectedRaw = Board.SelectedItems.OrderBy(v => v.Z).ToList();
        // An empty selection does nothing and shows no status.
        if (selectedRaw.Count == 0) return;

        // The id set is used to keep only links whose two ends are both selected.
        var selectionIds = selectedRaw.Select(v => v.Id).ToHashSet();

        try
        {
            // The closure shares the selection id set with every item conversion.
            var copy = new ClipboardCopyClosure { selectionIds = selectionIds };
            var items = selectedRaw.Select(copy.CreateClipboardItem).ToList();

            // A link is copied only if both of its ends are selected, so selecting A and B with
            // links A→B and B→C copies only A→B. Enum values are narrowed to bytes for the
            // payload.
            var links = Board.Links.Where(l => selectionIds.Contains(l.FromId) && selectionIds.Contains(l.ToId))
                .Select(l => new ClipboardLink
                {
                    Id = l.Id,
                    FromId = l.FromId,
                    ToId = l.ToId,
                    FromPort = (byte)l.FromPort,
                    ToPort = (byte)l.ToPort,
                    FromEndpointKind = (byte)l.FromEndpointKind,
                    ToEndpointKind = (byte)l.ToEndpointKind,
                    FromWorldX = l.FromWorldX,
                    FromWorldY = l.FromWorldY,
                    ToWorldX = l.ToWorldX,
                    ToWorldY = l.ToWorldY,
                    Style = (byte)l.Style,
                    LinePattern = (byte)l.LinePattern,
                    StrokeWidthPx = l.StrokeWidthPx,
                    TipStyle = (byte)l.TipStyle,
                    ColorArgb = l.ColorArgb
                })
                .ToList();

            // The items are serialized on their own as well, so the V1 format holds the items
            // without any links.
            var itemsJson = System.Text.Json.JsonSerializer.Serialize(items);
            var envelopeJson = System.Text.Json.JsonSerializer.Serialize(new ClipboardSelectionEnvelope
            {
                Version = 2,
                Items = items,
                Links = links
            });
            // Both private formats go on the same data object as any native format added below.
            var obj = new DataObject();
            obj.SetData(ClipboardFormat_InRefSelectionV2, envelopeJson);
            obj.SetData(ClipboardFormat_InRefItemsV1, itemsJson);

            // Only a single selection gets a native format. A multi-selection carries only the two
            // private formats.
            if (selectedRaw.Count == 1)
            {
                var v = selectedRaw[0];
                if ((v.Kind == ImageItemViewModel.BoardObjectKind.Image ||
                     v.Kind == ImageItemViewModel.BoardObjectKind.Model) &&
                    File.Exists(v.Path))
                {
                    // If the file drop cannot be added it is skipped, and the copy still succeeds
                    // with the private formats.
                    try { obj.SetData(DataFormats.FileDrop, new[] { v.Path }); } catch { }
                }
                else if (v.Kind == ImageItemViewModel.BoardObjectKind.Video)
                {
                    // VideoUrl is preferred and the embed URL is the fallback. If both are blank,
                    // no text is added.
                    var videoClipboard = !string.IsNullOrWhiteSpace(v.VideoUrl) ? v.VideoUrl : v.VideoEmbedUrl;
                    if (!string.IsNullOrWhiteSpace(videoClipboard))
                    {
                        obj.SetData(DataFormats.UnicodeText, videoClipboard);
                    }
                }
                else if (v.Kind == ImageItemViewModel.BoardObjectKind.Audio)
                {
                    // The audio file is offered only if the path returned by
                    // GetPreferredAudioSource exists on disk.
                    var preferredPath = v.GetPreferredAudioSource();
                    if (File.Exists(preferredPath))
                    {
                        try { obj.SetData(DataFormats.FileDrop, new[] { preferredPath }); } catch { }
                    }
                }
                else if (v.Kind == ImageItemViewModel.BoardObjectKind.Note)
                {
                    obj.SetData(DataFormats.UnicodeText, v.NoteTitleText);
                }
                else if (v.Kind == ImageItemViewModel.BoardObjectKind.Text ||
                         v.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ||
                         v.Kind == ImageItemViewModel.BoardObjectKind.Shape)
                {
                    // A null text content becomes an empty string, so these kinds always get a
                    // Unicode text format.
                    var plainText = v.TextContent ?? "";
                    obj.SetData(DataFormats.UnicodeText, plainText);
                    // Code blocks also get HTML, and the same editor metadata is set under two
                    // custom format names.
                    if (v.IsCodeBlock)
                    {
                        var codeHtml = CodeBlockClipboardParser.CreateCodeHtml(plainText, v.CodeLanguage);
                        obj.SetData(DataFormats.Html, codeHtml);
                        var editorMetadata = CodeBlockClipboardParser.CreateEditorMetadata(v.CodeLanguage);
                        obj.SetData("vscode-editor-data", editorMetadata);
                        obj.SetData("application/vnd.code.copyMetadata", editorMetadata);
                    }
                }
                else if (v.Kind == ImageItemViewModel.BoardObjectKind.Table)
                {
                    // A table is offered as tab-separated plain text, as CSV and as HTML.
                    obj.SetData(DataFormats.UnicodeText, v.ExportTableAsTsv());
                    obj.SetData(DataFormats.CommaSeparatedValue, v.ExportTableAsCsv());
                    obj.SetData(DataFormats.Html, ClipboardTableParser.CreateClipboardHtml(v.ExportTableAsHtml()));
                }
            }

            // The internal copy is stored before the system write, so it stays available if that
            // write fails.
            _internalClipboardData = obj;
            _internalClipboardUtc = DateTime.UtcNow;
            _internalClipboardItemsJson = itemsJson;
            _internalClipboardSelectionJson = envelopeJson;
            // A null sequence number marks that the Windows clipboard does not hold this copy.
            var systemClipboardUpdated = ClipboardUtil.TrySetDataObject(obj, true);
            _internalClipboardSequenceNumber = systemClipboardUpdated
                ? ClipboardUtil.TryGetSequenceNumber()
                : null;
            // For example, 3 items and 2 links give "Copied 3 item(s) and 2 link(s)." and links
            // are left out of the text when there are none.
            var itemsLabel = links.Count > 0
                ? $"{items.Count} item(s) and {links.Count} link(s)"
                : $"{items.Count} item(s)";
            StatusText = systemClipboardUpdated
                ? $"Copied {itemsLabel}."
                : $"Copied {itemsLabel}. (Windows clipboard busy; internal clipboard only)";
            // Success shows for 2200 ms. A failure shows for 3200 ms and is flagged as an error.
            ShowTransientStatus(StatusText, 2200);
        }
        catch (Exception ex)
        {
            StatusText = $"Copy failed: {ex.Message}";
            ShowTransientStatus(StatusText, 3200, isError: true);
        }
    }
    /// <summary>
    /// Each command is created on first access and cached in its field.
    /// RaiseBoardDocumentCommandsChanged only refreshes commands that already exist.
    /// </summary>
    public RelayCommand CloseActiveBoardTabCommand
        => _closeActiveBoardTabCommand ??= new RelayCommand(CloseActiveBoardTab, () => ActiveBoardTab != null && BoardTabs.Count > 0);
    public RelayCommand CloseOtherBoardTabsCommand
        => _closeOtherBoardTabsCommand ??= new RelayCommand(CloseOtherBoardTabs, () => ActiveBoardTab != null && BoardTabs.Count > 1);
    /// <summary>
    /// Whether moving left or right is allowed comes from CanMoveBoardTab with -1 or +1.
    /// </summary>
    public RelayCommand MoveActiveBoardTabLeftCommand
        => _moveActiveBoardTabLeftCommand ??= new RelayCommand(() => MoveBoardTabByOffset(ActiveBoardTab, -1), () => CanMoveBoardTab(ActiveBoardTab, -1));
    public RelayCommand MoveActiveBoardTabRightCommand
        => _moveActiveBoardTabRightCommand ??= new RelayCommand(() => MoveBoardTabByOffset(ActiveBoardTab, 1), () => CanMoveBoardTab(ActiveBoardTab, 1));
    public RelayCommand BeginRenameActiveBoardTabCommand
        => _beginRenameActiveBoardTabCommand ??= new RelayCommand(BeginRenameActiveBoardTab, () => ActiveBoardTab != null && !ActiveBoardTab.IsRenaming);

    /// <summary>
    /// These properties read DocumentsState. Their change notifications are raised by the two
    /// notify methods below.
    /// </summary>
    public int BoardTabCount => DocumentsState.BoardTabCount;
    public bool HasOpenBoards => BoardTabs.Count > 0;
    public int ActiveBoardTabIndex => DocumentsState.ActiveBoardTabIndex;
    public string ActiveBoardTabSummary => DocumentsState.ActiveBoardTabSummary;

    /// <summary>
    /// Used after the tab collection changes. Each refresh phase is timed under its own label
    /// inside an outer label.
    /// </summary>
    public void NotifyBoardTabCollectionChanged()
    {
        using (ColdStrokeTiming.Measure("BoardTabs.NotifyCollection"))
        {
            using (ColdStrokeTiming.Measure("BoardTabs.DocumentBindings"))
            {
                // DocumentsState is refreshed first so the properties raised next read current
                // values.
                DocumentsState.RefreshDocumentBindings();
            }
            using (ColdStrokeTiming.Measure("BoardTabs.HostBindings"))
            {
                Raise(nameof(BoardTabs));
                Raise(nameof(BoardTabCount));
                Raise(nameof(HasOpenBoards));
                Raise(nameof(ActiveBoardTabIndex));
                Raise(nameof(ActiveBoardTabSummary));
            }
            using (ColdStrokeTiming.Measure("BoardTabs.Commands"))
            {
                RaiseBoardDocumentCommandsChanged();
                RefreshWorkspaceCommandSurface(autoSelectGroup: false);
                RaiseWorkspaceCommandSurfaceBindings();
            }
        }
    }

    /// <summary>
    /// A lighter refresh for when only the active tab changes. It skips the BoardTabs and
    /// HasOpenBoards notifications and the timing.
    /// </summary>
    public void NotifyActiveBoardTabChanged()
    {
        DocumentsState.RefreshDocumentBindings();
        Raise(nameof(BoardTabCount));
        Raise(nameof(ActiveBoardTabIndex));
        Raise(nameof(ActiveBoardTabSummary));
        RaiseBoardDocumentCommandsChanged();
        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RaiseWorkspaceCommandSurfaceBindings();
    }

    /// <summary>
    /// Returns false and changes nothing if either tab is null, both are the same tab, either tab
    /// is missing, or they share an index.
    /// </summary>
    public bool ReorderBoardTab(BoardTabViewModel sourceTab, BoardTabViewModel targetTab)
    {
        if (sourceTab == null || targetTab == null || ReferenceEquals(sourceTab, targetTab))
            return false;

        var sourceIndex = BoardTabs.IndexOf(sourceTab);
        var targetIndex = BoardTabs.IndexOf(targetTab);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
            return false;

        // The source tab takes the target's index. With tabs [A,B,C], dropping A on C gives
        // [B,C,A] and the status reports slot 3.
        BoardTabs.Move(sourceIndex, targetIndex);
        StatusText = $"Moved '{sourceTab.Title}' to document slot {targetIndex + 1}.";
        NotifyBoardTabCollectionChanged();
        return true;
    }

    private void CloseActiveBoardTab()
    {
        CloseBoardTab(ActiveBoardTab);
    }

    private void CloseOtherBoardTabs()
    {
        // The tab to keep is read once, so every comparison and the count use the same tab.
        var keep = ActiveBoardTab;
        if (keep == null || BoardTabs.Count <= 1) return;

        // The array is a snapshot, so closing tabs does not change the sequence being looped over.
        var toClose = BoardTabs.Where(tab => !ReferenceEquals(tab, keep)).ToArray();
        // One confirmation covers all the tabs. Cancelling closes none of them.
        if (!BoardCloseGuard.ConfirmCloseAll(this, toClose)) return;

        // The returned scope lasts until the method returns and covers every CloseBoardTab call in
        // the loop. The status text uses the singular for one tab, for example "Closed 1 other
        // document tab."
        using var _ = BoardCloseGuard.SuppressConfirmedPrompts();
        foreach (var tab in toClose)
        {
            CloseBoardTab(tab);
        }

        StatusText = $"Closed {toClose.Length} other document tab" +
                     $"{(toClose.Length == 1 ? string.Empty : "s")}.";
    }

    /// <summary>
    /// The full collection notification runs so the rename command, which depends on IsRenaming,
    /// gets its enabled state refreshed.
    /// </summary>
    private void BeginRenameActiveBoardTab()
    {
        if (ActiveBoardTab == null) return;
        ActiveBoardTab.BeginRename();
        StatusText = $"Renaming '{ActiveBoardTab.Title}'.";
        NotifyBoardTabCollectionChanged();
    }

    /// <summary>
    /// A move is allowed only when the tab is in the collection and the new index stays in range.
    /// With 3 tabs, index 0 and delta -1 gives -1, so false; index 1 and delta +1 gives 2, so true.
    /// </summary>
    private bool CanMoveBoardTab(BoardTabViewModel tab, int delta)
    {
        if (tab == null || delta == 0) return false;
        var index = BoardTabs.IndexOf(tab);
        if (index < 0) return false;
        var next = index + delta;
        return next >= 0 && next < BoardTabs.Count;
    }

    /// <summary>
    /// The moved tab becomes active, and the status shows a one-based slot number.
    /// </summary>
    private void MoveBoardTabByOffset(BoardTabViewModel tab, int delta)
    {
        if (!CanMoveBoardTab(tab, delta) || tab == null) return;
        var index = BoardTabs.IndexOf(tab);
        var next = index + delta;
        BoardTabs.Move(index, next);
        ActiveBoardTab = tab;
        StatusText = $"Moved '{tab.Title}' to document slot {next + 1}.";
        NotifyBoardTabCollectionChanged();
    }

    private void RaiseBoardDocumentCommandsChanged()
    {
        _closeActiveBoardTabCommand?.RaiseCanExecuteChanged();
        _closeOtherBoardTabsCommand?.RaiseCanExecuteChanged();
        _moveActiveBoardTabLeftCommand?.RaiseCanExecuteChanged();
        _moveActiveBoardTabRightCommand?.RaiseCanExecuteChanged();
        _beginRenameActiveBoardTabCommand?.RaiseCanExecuteChanged();
    }
    public RelayCommand RecoverAutosavesCommand { get; }
    private static string GetPreferredAutosavePathForBoard(string boardPath)
        => InRefRecoverySnapshotStore.GetPreferredAutosavePath(boardPath);
    /// <summary>
    /// Uses LocalApplicationData\InRef\Autosaves and creates it if needed. On any failure it falls
    /// back to the current directory.
    /// </summary>
    private static string GetUntitledAutosaveRoot()
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef",
                "Autosaves");
            Directory.CreateDirectory(root);
            return root;
        }
        catch
        {
            try { Directory.CreateDirectory(Environment.CurrentDirectory); } catch { }
            return Environment.CurrentDirectory;
        }
    }

    /// <summary>
    /// The name joins a UTC yyyyMMdd_HHmmss stamp with a 32-hex-digit GUID, so two boards created
    /// in the same second get different files. The Untitled_ prefix and .inref.autosave suffix
    /// match the filter in GetUntitledAutosaveFiles.
    /// </summary>
    private static string CreateNewUntitledAutosavePath(DateTime createdUtc)
    {
        var stamp = createdUtc.ToString("yyyyMMdd_HHmmss");
        var name = $"Untitled_{stamp}_{Guid.NewGuid():N}.inref.autosave";
        return Path.Combine(GetUntitledAutosaveRoot(), name);
    }

    /// <summary>
    /// A saved board gets its path from the recovery store. An untitled board gets one path,
    /// created on first use and stored in its state, so later ticks overwrite the same file.
    /// </summary>
    private static string GetAutosavePathForBoard(string boardPath, AutosaveState st)
    {
        if (!string.IsNullOrWhiteSpace(boardPath))
            return InRefRecoverySnapshotStore.GetAutosavePathForBoard(boardPath);

        if (string.IsNullOrWhiteSpace(st.UntitledAutosavePath))
        {
            st.UntitledCreatedUtc = DateTime.UtcNow;
            st.UntitledAutosavePath = CreateNewUntitledAutosavePath(st.UntitledCreatedUtc);
        }

        return st.UntitledAutosavePath!;
    }

    /// <summary>
    /// Returns null when the board has no path or is not a package. It also returns null when the
    /// board path equals the autosave target, so a file never becomes its own base. Comparisons
    /// ignore case.
    /// </summary>
    private static string GetAutosaveBasePackagePath(string boardPath, string autosavePath)
    {
        if (string.IsNullOrWhiteSpace(boardPath)) return null!;
        if (!InRefProjectFormat.IsPackagePath(boardPath)) return null!;

        try
        {
            // After this line, an exception returns the full path instead of the path as passed
            // in.
            boardPath = Path.GetFullPath(boardPath);
            var autosaveFullPath = Path.GetFullPath(autosavePath);

            // If the active document is an autosave checkpoint, keep subsequent
            // checkpoints pointed at the original board package instead
            // of chaining checkpoint-to-checkpoint.
            if (InRefRecoverySnapshotStore.IsRecoveryPath(boardPath) &&
                File.Exists(boardPath) &&
                InRefPackageReader.IsPackedPackage(boardPath))
            {
                var meta = InRefPackageReader.ReadMetadata(boardPath);
                if (meta.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint)
                {
                    var resolved = InRefRecoverySnapshotStore.ResolveBasePackagePath(boardPath, meta);
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        var resolvedFull = Path.GetFullPath(resolved!);
                        if (!string.Equals(resolvedFull, autosaveFullPath, StringComparison.OrdinalIgnoreCase))
                            return resolvedFull;
                    }
                }
            }

            if (string.Equals(boardPath, autosaveFullPath, StringComparison.OrdinalIgnoreCase))
                return null!;

            return boardPath;
        }
        catch
        {
            return boardPath;
        }
    }

    /// <summary>
    /// The path is cleared from the state before the delete, so the state stops pointing at the
    /// file even if the delete fails. Errors are ignored.
    /// </summary>
    private void CleanupUntitledAutosave(BoardViewModel board)
    {
        try
        {
            if (!TryGetAutosaveState(board, out var st)) return;
            var path = st.UntitledAutosavePath;
            if (string.IsNullOrWhiteSpace(path)) return;
            st.UntitledAutosavePath = null;
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    private void ScheduleAutosave() => ScheduleAutosave(Board);

    /// <summary>
    /// Only dirty boards with autosave enabled are scheduled. The delay is clamped to 250–120000
    /// ms, so 50 becomes 250. Bumping the ticket lets a running tick notice edits made after it
    /// started.
    /// </summary>
    private void ScheduleAutosave(BoardViewModel board)
    {
        if (!UserPreferencesService.Current.AutoSaveEnabled) return;
        if (!board.IsDirty) return;

        int delay = UserPreferencesService.Current.AutoSaveDelayMs;
        delay = Math.Clamp(delay, 250, 120000);

        var st = EnsureAutosaveState(board);
        Interlocked.Increment(ref st.Ticket);
        st.Schedule(delay);
    }

    private void AutosaveTick(BoardViewModel board)
    {
        if (!TryGetAutosaveState(board, out var st)) return;
        // WriteInFlight allows only one write per board at a time. A tick that finds a write
        // running sets RerunRequested and leaves, and the running tick reschedules in its finally
        // block.
        if (Interlocked.CompareExchange(ref st.WriteInFlight, 1, 0) != 0)
        {
            Interlocked.Exchange(ref st.RerunRequested, 1);
            return;
        }

        // The ticket is read before the snapshot and compared again in the finally block.
        int captureTicket = st.Ticket;
        int delay = Math.Clamp(UserPreferencesService.Current.AutoSaveDelayMs, 250, 120000);
        try
        {
            if (!UserPreferencesService.Current.AutoSaveEnabled)
                return;
            if (!board.IsDirty)
                return;

            BoardDocument? doc = null;
            string? sourceBoardPath = null;
            string? autosave = null;
            var latencySensitiveGestureActive = false;

            // The document is built on the dispatcher so the board is read on the UI thread.
            // Results come back through the captured locals, and any early return leaves doc null.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Re-check preference + dirty at actual write time
                if (!UserPreferencesService.Current.AutoSaveEnabled)
                    return;
                if (!board.IsDirty)
                    return;
                // Defer while a latency-sensitive gesture is active on the current board.
                if (ReferenceEquals(board, Board) && IsLatencySensitiveBoardGestureActive)
                {
                    // The flag separates a deferral from the other early exits, because only a
                    // deferral reschedules here.
                    latencySensitiveGestureActive = true;
                    return;
                }

                sourceBoardPath = board.FilePath;
                autosave = GetAutosavePathForBoard(sourceBoardPath, st);
                if (string.IsNullOrWhiteSpace(autosave))
                    return;

                doc = BuildDocumentForPath(
                    board,
                    autosave);
            }, DispatcherPriority.Background);

            // Rescheduling here does not bump the ticket, and the return still runs the finally
            // block.
            if (latencySensitiveGestureActive)
            {
                st.Schedule(delay);
                return;
            }

            if (doc == null || string.IsNullOrWhiteSpace(autosave))
                return;

            // A failure to create the directory is ignored here. Anything Save then throws is
            // logged and shown by the catch below.
            try
            {
                var dir = Path.GetDirectoryName(autosave);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
            }
            catch { }

            var basePackagePath = GetAutosaveBasePackagePath(sourceBoardPath, autosave);
            // No prompt is allowed. If write options cannot be created this way, the tick ends
            // without writing or reporting.
            if (!TryCreateWriteOptionsForBoard(
                    sourceBoardPath,
                    InRefPackageSaveKind.AutosaveCheckpoint,
                    basePackagePath,
                    allowInteractiveUnlock: false,
                    out var packageOptions))
            {
                return;
            }

            InRefProjectFormat.Save(autosave, doc, packageOptions);
            RememberPackageWriteAlias(autosave, packageOptions);
            RunOptionalAutosaveAudit(autosave, packageOptions.SaveKind, sourceBoardPath, basePackagePath);
        }
        catch (Exception ex)
        {
            AppLog.Error("Autosave", "Autosave failed.", ex);
            // The error is logged at once. The status update is posted to the UI dispatcher
            // without waiting.
            Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                var message = $"Autosave failed: {ex.Message}";
                StatusText = message;
                ShowTransientStatus(message, 5000, isError: true);
            });
        }
        finally
        {
            // RerunRequested is read and cleared before WriteInFlight is released. A new tick is
            // scheduled only if a rerun was requested or the ticket changed, and only while this
            // state object still belongs to the board.
            var shouldRerun = Interlocked.Exchange(ref st.RerunRequested, 0) != 0;
            Interlocked.Exchange(ref st.WriteInFlight, 0);

            if (shouldRerun || st.Ticket != captureTicket)
            {
                if (TryGetAutosaveState(board, out var latest) && ReferenceEquals(latest, st))
                    st.Schedule(delay);
            }
        }
    }

    /// <summary>
    /// Lists top-level files in the autosave root whose names start with Untitled_ and end with an
    /// autosave suffix, newest first. Any error gives an empty list.
    /// </summary>
    private static IReadOnlyList<FileInfo> GetUntitledAutosaveFiles()
    {
        try
        {
            var root = GetUntitledAutosaveRoot();
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return Array.Empty<FileInfo>();

            return Directory.EnumerateFiles(root, "Untitled_*", SearchOption.TopDirectoryOnly)
                .Where(f =>
                    f.EndsWith(".inref.autosave", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".autosave", StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileInfo(f))
                .Where(fi => fi.Exists)
                .OrderByDescending(fi => fi.LastWriteTimeUtc)
                .ToList();
        }
        catch
        {
            return Array.Empty<FileInfo>();
        }
    }

    /// <summary>
    /// Checks the file system on every call, and only after recovery discovery has been allowed.
    /// </summary>
    private bool CanRecoverUntitledAutosaves()
    {
        // Commands can be queried before startup recovery discovery runs.
        return _allowRecoveryDiscovery && GetUntitledAutosaveFiles().Count > 0;
    }

    /// <summary>
    /// Menus are rebuilt only if they already exist.
    /// </summary>
    private void RefreshRecoveryCommandState()
    {
        RecoverAutosavesCommand.RaiseCanExecuteChanged();
        if (EditorMenuGroups.Count > 0)
            RefreshEditorMenus();
    }

    /// <summary>
    /// A Discard decision deletes every listed file. Any decision other than Discard or Restore
    /// leaves the files in place. Restore opens files oldest first, so the newest one ends up as
    /// the active tab. Errors are ignored.
    /// </summary>
    private void TryRestoreUntitledAutosavesOnStartup()
    {
        try
        {
            var files = GetUntitledAutosaveFiles();
            if (files.Count == 0)
            {
                StatusText = "No autosave recovery snapshots were found.";
                RefreshRecoveryCommandState();
                return;
            }

            var win = new AutosaveRecoveryWindow(files)
            {
                Owner = Application.Current?.MainWindow
            };

            win.ShowDialog();
            if (win.Decision == AutosaveRecoveryDecision.Discard)
            {
                foreach (var file in files)
                {
                    try { file.Delete(); } catch { }
                }

                RefreshRecoveryCommandState();
                return;
            }

            if (win.Decision != AutosaveRecoveryDecision.Restore)
                return;

            foreach (var file in files.OrderBy(f => f.LastWriteTimeUtc))
                RestoreUntitledAutosaveFile(file.FullName, file.LastWriteTime);

            RefreshRecoveryCommandState();
        }
        catch { }
    }

    /// <summary>
    /// If the file is missing or fails to load, the method returns before any tab is created. If
    /// ApplyHistoryDocument returns false, the new tab stays open with nothing more set.
    /// </summary>
    private void RestoreUntitledAutosaveFile(string autosavePath, DateTime lastWriteLocal)
    {
        try
        {
            if (!File.Exists(autosavePath))
                return;

            BoardDocument doc;
            try { doc = InRefProjectFormat.Load(autosavePath); }
            catch { return; }

            // The tab title uses the file's local last-write time, formatted yyyy-MM-dd HH:mm.
            var title = $"Recovered {lastWriteLocal:yyyy-MM-dd HH:mm}";
            var board = new BoardViewModel();
            var tab = new BoardTabViewModel(board, title);
            BoardTabs.Add(tab);
            ActiveBoardTab = tab;

            if (!ApplyHistoryDocument(doc, null, autosavePath, false))
                return;

            tab.Board.RestoreViewCamera(doc.ViewCamera);
            ResetHistoryToCurrentState(tab.Board, markSaved: false);
            var recoveryState = EnsureHistoryStateNoReset(tab.Board);
            // A fresh random marker is used as the saved hash, so the recovered state is not
            // treated as saved. Setting the untitled path means later autosaves overwrite this
            // same file, and cleanup deletes it.
            recoveryState.SavedHash = "UNSAVED_" + Guid.NewGuid().ToString("N");
            tab.Board.IsDirty = true;
            EnsureAutosaveState(tab.Board).UntitledAutosavePath = autosavePath;
            tab.Title = title;
            StatusText = "Recovered: " + Path.GetFileName(autosavePath);
        }
        catch { }
    }

    private static string NormalizeRecentPath(string path) => RecentFileStore.NormalizePath(path);

    /// <summary>
    /// The coordinator is created on the first refresh and reused after that.
    /// </summary>
    public void RefreshRecentFiles(bool pruneMissing)
        => (_recentFileValidationCoordinator ??= new RecentFileValidationCoordinator(
            _uiDispatcher,
            RecentFiles,
            RefreshMenusAfterRecentFilesChange)).Refresh(pruneMissing);

    private void DisposeRecentFileValidation() => _recentFileValidationCoordinator?.Dispose();

    private void AddRecentFile(string path)
    {
        RecentFileStore.Add(RecentFiles, path, RefreshMenusAfterRecentFilesChange);
    }

    private void RemoveRecentFile(string path)
    {
        RecentFileStore.Remove(RecentFiles, path, RefreshMenusAfterRecentFilesChange);
    }

    /// <summary>
    /// Menus are rebuilt only when the menu coordinator exists and has groups.
    /// </summary>
    private void RefreshMenusAfterRecentFilesChange()
    {
        if (_editorMenuCoordinator?.Groups.Count > 0)
            RefreshEditorMenus();
    }
    /// <summary>
    /// Copies stored settings onto the board and fixes bad values. HugeImageThreshold is clamped to
    /// 256–1048576. A SnapStep that is not finite or not above 0 becomes 10. A GridStep that is not
    /// finite or not above 0 hides the grid and sets the step to 10. GridStyle 1 means dots and
    /// ViewportOverride 1 means greyscale; any other value means lines or no override.
    /// </summary>
    private void ApplyBoardDocumentPreferences(
        BoardViewModel board,
        BoardDocument doc,
        string? packageSourcePath,
        IReadOnlyDictionary<string, InRef.Models.Assets.PackedAssetRecord>? packedAssetsById)
    {
        board.Settings.UseRelativePaths = doc.UseRelativePaths;
        board.Settings.HugeImageThreshold = Math.Clamp(doc.HugeImageThreshold, 256, 1048576);
        // Both decode widths go through QuantizePow2 on the board settings, not straight from the
        // document.
        board.Settings.PreviewDecodeWidth = board.Settings.QuantizePow2(doc.PreviewDecodeWidth);
        board.Settings.MaxLodDecodeWidth = board.Settings.QuantizePow2(doc.MaxLodDecodeWidth);
        board.Settings.SnapEnabled = doc.SnapEnabled;
        board.Settings.SnapStep = double.IsFinite(doc.SnapStep) && doc.SnapStep > 0 ? doc.SnapStep : 10.0;
        board.Settings.AutoParentOnDrop = doc.AutoParentOnDrop;
        board.Settings.ShowGrid = double.IsFinite(doc.GridStep) && doc.GridStep > 0;
        board.Settings.GridStep = board.Settings.ShowGrid ? doc.GridStep : 10.0;
        board.Settings.GridStyle = doc.GridStyle == 1
            ? BoardGridStyle.Dots
            : BoardGridStyle.Lines;
        board.Settings.ViewportOverride = doc.ViewportOverride == 1
            ? BoardViewportOverride.Greyscale
            : BoardViewportOverride.None;
        board.LoadSecurity(doc.Security);
        // Security is loaded before the watermark asset is restored from the package source or the
        // packed assets.
        RestoreBoardWatermarkRuntimeAsset(board, packageSourcePath, packedAssetsById);
        // The host properties are raised and the active tab's bindings refreshed so the UI shows
        // the new settings.
        Raise(nameof(ShowGrid));
        Raise(nameof(GridStyle));
        Raise(nameof(GridStyleIndex));
        Raise(nameof(SnapEnabled));
        Raise(nameof(GridStep));
        Raise(nameof(SnapStep));
        ActiveBoardTab?.RefreshViewportOverrideBinding();
        ActiveBoardTab?.BoardDetails.RefreshPersistedBoardSettingsBindings();
    }
}
