/*
 * Restores and embeds a board's watermark logo as a packed asset, and keeps packed asset records
 * unique by ID, with a content-hash check whenever an ID is shared. It also manages the board
 * tabs: creating them, reusing the "No board" placeholder tab, and closing them with cleanup.
 * Saving runs as a fixed sequence: staged Brush strokes are flushed, the document is built, write
 * options are resolved, the package is written and a required post-write audit runs. Only after
 * the audit passes does the board adopt the new path and saved state. Legacy flow-shape byte codes
 * are translated to current shape presets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using InRef.Services.Crypto;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel
    {
        /// <summary>
        /// Turns the board's watermark packed asset ID into a file on disk and hands it to the
        /// board's security settings. Encoded bytes held on the record take priority over reading
        /// from the package file. Any exception is logged as a warning instead of propagating, so a
        /// broken logo does not stop the rest of the restore.
        /// </summary>
        private void RestoreBoardWatermarkRuntimeAsset(
            BoardViewModel board,
            string packageSourcePath,
            IReadOnlyDictionary<string, InRef.Models.Assets.PackedAssetRecord> packedAssetsById)
        {
            string packedAssetId = board.Security.WatermarkPackedAssetId;
            InRef.Models.Assets.PackedAssetRecord record;
            // Returns quietly when there is no ID, when the ID is not in the lookup, or when the
            // lookup maps it to null.
            if (string.IsNullOrWhiteSpace(packedAssetId) ||
                !packedAssetsById.TryGetValue(packedAssetId, out record) ||
                record == null)
            {
                return;
            }
            try
            {
                // Choice order: a record with non-empty transient bytes is materialized from
                // memory. Otherwise, if the package file still exists, the asset is extracted to
                // the cache. Otherwise the result is an empty string, which skips the configure
                // step below.
                string materializedPath = record.TransientEncodedBytes != null && record.TransientEncodedBytes.Length > 0
                    ? MaterializeTransientPackedAsset(record)
                    : !string.IsNullOrWhiteSpace(packageSourcePath) && File.Exists(packageSourcePath)
                        ? _packedImageImportService.MaterializeAssetToCache(packageSourcePath, record)
                        : string.Empty;
                if (!string.IsNullOrWhiteSpace(materializedPath))
                {
                    // The same packed ID is passed along, so the runtime asset stays tied to the
                    // record it came from.
                    board.Security.ConfigureWatermarkRuntimeAsset(materializedPath, board.Security.WatermarkOriginalFileName, packedAssetId);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("BoardSecurity", $"Could not restore watermark logo asset '{packedAssetId}'.", ex);
            }
        }

        /// <summary>
        /// Embeds the watermark logo into the document being saved. It builds a standalone record
        /// from the runtime source path and/or the existing packed ID, adds it to the document's
        /// packed assets, and rewrites the document's ID and original file name from that record.
        /// The method does nothing when the document has no security section, or when both the
        /// source path and the ID are blank.
        /// </summary>
        private void AddBoardWatermarkAsset(BoardViewModel board, InRef.Models.BoardDocument doc)
        {
            var security = doc.Security;
            if (security == null)
            {
                return;
            }

            string sourcePath = board.Security.WatermarkRuntimeSourcePath;
            string packedAssetId = security.WatermarkPackedAssetId;
            if (string.IsNullOrWhiteSpace(sourcePath) && string.IsNullOrWhiteSpace(packedAssetId))
            {
                return;
            }

            var asset = _packedImageImportService.BuildStandaloneImageAssetRecord(sourcePath, packedAssetId, security.WatermarkOriginalFileName);
            if (asset == null)
            {
                // Failing to build the record throws, so the caller's save stops instead of
                // writing a package whose watermark points at nothing.
                throw new FileNotFoundException("The board watermark logo could not be embedded. Re-select the logo or clear it before saving.", sourcePath);
            }

            AddPackedAssetIfMissing(doc.PackedAssets, asset, "watermark logo");
            // The document adopts the record's ID and name, which can differ from the values read
            // from security above.
            security.WatermarkPackedAssetId = asset.PackedAssetId;
            security.WatermarkOriginalFileName = asset.OriginalName;
        }

        /// <summary>
        /// Linear-search variant: it finds an existing record by ID, ignoring case and skipping
        /// null entries, and adds the asset only when there is no match. A match is accepted
        /// without adding a duplicate only if both content hashes are non-empty, equal ignoring
        /// case, and the kinds agree. Any other match throws.
        /// </summary>
        private static void AddPackedAssetIfMissing(
            ICollection<InRef.Models.Assets.PackedAssetRecord> assets,
            InRef.Models.Assets.PackedAssetRecord asset,
            string role)
        {
            var existing = assets.FirstOrDefault(candidate =>
                candidate != null &&
                string.Equals(candidate.PackedAssetId, asset.PackedAssetId, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                assets.Add(asset);
                return;
            }

            // A packed asset ID is a reference identity. Sharing it is valid
            // only when both records describe the same stored content.
            if (string.IsNullOrWhiteSpace(existing.ContentHash) ||
                string.IsNullOrWhiteSpace(asset.ContentHash) ||
                !string.Equals(existing.ContentHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase) ||
                existing.Kind != asset.Kind)
            {
                throw new InvalidDataException($"Packed asset id '{asset.PackedAssetId}' is shared by the {role} and different content.");
            }
        }

        /// <summary>
        /// Dictionary-backed variant: lookup goes through assetsById, so case sensitivity follows
        /// that dictionary's comparer. A blank ID is rejected up front. Example: existing hash
        /// "AB12", new hash "ab12", same Kind, so the call is accepted and nothing is added.
        /// </summary>
        private static void AddPackedAssetIfMissing(
            ICollection<InRef.Models.Assets.PackedAssetRecord> assets,
            IDictionary<string, InRef.Models.Assets.PackedAssetRecord> assetsById,
            InRef.Models.Assets.PackedAssetRecord asset,
            string role)
        {
            if (string.IsNullOrWhiteSpace(asset.PackedAssetId))
            {
                throw new InvalidDataException($"The {role} has no packed asset id.");
            }

            InRef.Models.Assets.PackedAssetRecord existing;
            if (!assetsById.TryGetValue(asset.PackedAssetId, out existing))
            {
                // The list and the dictionary are updated together. The caller must pass a
                // dictionary that mirrors the list, or later lookups will miss records already in
                // it.
                assets.Add(asset);
                assetsById.Add(asset.PackedAssetId, asset);
                return;
            }

            if (string.IsNullOrWhiteSpace(existing.ContentHash) ||
                string.IsNullOrWhiteSpace(asset.ContentHash) ||
                !string.Equals(existing.ContentHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase) ||
                existing.Kind != asset.Kind)
            {
                throw new InvalidDataException($"Packed asset id '{asset.PackedAssetId}' is shared by the {role} and different or unverifiable content.");
            }
        }

        /// <summary>
        /// Null candidates are skipped. A conflict throws on the first bad candidate, and the
        /// candidates before it stay added.
        /// </summary>
        private static void AddPackedAssetsIfMissing(
            ICollection<InRef.Models.Assets.PackedAssetRecord> assets,
            IDictionary<string, InRef.Models.Assets.PackedAssetRecord> assetsById,
            IEnumerable<InRef.Models.Assets.PackedAssetRecord> candidates,
            string role)
        {
            foreach (var candidate in candidates)
            {
                if (candidate != null)
                {
                    AddPackedAssetIfMissing(assets, assetsById, candidate, role);
                }
            }
        }
        /// <summary>
        /// Lazily created placeholder tab shown when no board is open. CloseBoardTab activates it
        /// after removing the last real tab.
        /// </summary>
        private BoardTabViewModel EmptyWorkspaceTab =>
            _emptyWorkspaceTab ?? (_emptyWorkspaceTab = new BoardTabViewModel(new BoardViewModel(), "No board"));
        /// <summary>
        /// Titles come from the current tab count, so with two tabs open the new one is "Board 3".
        /// The placeholder is reused only while it is the active tab and is completely untouched:
        /// not dirty, no path, and no items, links or feedback notes.
        /// </summary>
        private void NewBoardTab()
        {
            string title = $"Board {BoardTabs.Count + 1}";
            // Because HasOpenBoards is false here and no path is set, reusing the placeholder
            // cannot hide anything the user made.
            bool reuseEmptyWorkspace = !HasOpenBoards
                && _emptyWorkspaceTab != null
                && object.ReferenceEquals(DocumentsState.ActiveBoardTab, _emptyWorkspaceTab)
                && !_emptyWorkspaceTab.Board.IsDirty
                && _emptyWorkspaceTab.Board.FilePath == null
                && _emptyWorkspaceTab.Board.Items.Count == 0
                && _emptyWorkspaceTab.Board.Links.Count == 0
                && _emptyWorkspaceTab.Board.FeedbackNotes.Count == 0;

            BoardTabViewModel tab;
            using (ColdStrokeTiming.Measure("NewBoard.Construct"))
            {
                if (reuseEmptyWorkspace)
                {
                    tab = _emptyWorkspaceTab;
                    // Clearing the field detaches the reused tab, so the next EmptyWorkspaceTab
                    // access builds a fresh placeholder instead of returning a real board.
                    _emptyWorkspaceTab = null;
                    tab.Title = title;
                }
                else
                {
                    tab = new BoardTabViewModel(new BoardViewModel(), title);
                }
            }
            using (ColdStrokeTiming.Measure("NewBoard.AddTab"))
                BoardTabs.Add(tab);
            using (ColdStrokeTiming.Measure("NewBoard.Activate"))
            {
                ActiveBoardTab = tab;
                // On reuse, ActiveBoardTab was already this same object, so dependent commands and
                // collaboration bindings are refreshed explicitly.
                if (reuseEmptyWorkspace)
                {
                    RefreshBoardDependentCommands();
                    RefreshCollaborationBindings();
                }
            }
            using (ColdStrokeTiming.Measure("NewBoard.History"))
                ResetHistoryToCurrentState(tab.Board, markSaved: true);
            using (ColdStrokeTiming.Measure("NewBoard.Status"))
                StatusText = "New board tab.";
        }
        /// <summary>
        /// With no open boards it just creates a tab. Otherwise the active board is kept for the
        /// incoming package only when it has no path, is not dirty, and has no items or links; in
        /// every other case a new tab is opened.
        /// </summary>
        private void EnsureFreshTabForPackageOpen()
        {
            if (!HasOpenBoards)
            {
                NewBoardTab();
                return;
            }

            var activeBoard = Board;
            bool shouldReuseCurrentTab =
                activeBoard.FilePath != null ||
                activeBoard.IsDirty ||
                activeBoard.Items.Count > 0 ||
                activeBoard.Links.Count > 0;
            if (shouldReuseCurrentTab)
            {
                // Open selects a new package into a fresh tab. The active
                // editable tab keeps its untitled/current-board state intact.
                NewBoardTab();
            }
        }

        /// <summary>
        /// Ignores anything that is not a tab in BoardTabs. BoardCloseGuard can cancel the close
        /// before any cleanup runs.
        /// </summary>
        private void CloseBoardTab(object param)
        {
            BoardTabViewModel tab = param as BoardTabViewModel;
            if (tab == null || !BoardTabs.Contains(tab))
            {
                return;
            }

            if (!BoardCloseGuard.ConfirmClose(this, tab))
            {
                return;
            }

            // Cleanup runs while the tab is still in BoardTabs and before the active tab changes.
            LeaveCollaborationForTabAsync(tab);
            ReleasePackageResources(tab.Board);
            InRefPackageKeyService.ForgetPasswordForPath(tab.Board.FilePath);
            ClearExternalReferenceAccess(tab.Board);
            CleanupUntitledAutosave(tab.Board);
            RemoveHistoryState(tab.Board);
            RemoveAutosaveState(tab.Board);
            ClearCollaborationCheckpoint(tab.Board);

            // The active state and index are captured before removal, because both change once the
            // tab leaves the list.
            bool closingActive = object.ReferenceEquals(tab, ActiveBoardTab);
            int closedIndex = BoardTabs.IndexOf(tab);
            // Closing the last tab leaves no real tab, so the placeholder is activated instead of
            // leaving ActiveBoardTab pointing at a removed tab.
            if (BoardTabs.Count <= 1)
            {
                BoardTabs.Remove(tab);
                ActiveBoardTab = EmptyWorkspaceTab;
                StatusText = "Closed board. No boards open.";
                return;
            }

            BoardTabs.Remove(tab);
            if (closingActive)
            {
                // Example: closing the active tab at index 2 of 3 leaves 2 tabs, and Math.Min(2,
                // 1) selects index 1, the new last tab. Closing index 0 selects the tab that slid
                // into index 0.
                int index = Math.Min(closedIndex, BoardTabs.Count - 1);
                ActiveBoardTab = BoardTabs[index];
            }
            StatusText = "Closed board tab.";
        }

        /// <summary>
        /// Replaces the active board's contents in place rather than opening a tab. It is refused
        /// when a staged Brush stroke cannot be flushed or while collaboration is active, and in
        /// both cases the board is left untouched.
        /// </summary>
        public void NewBoard()
        {
            if (!HasOpenBoards)
            {
                NewBoardTab();
                return;
            }
            if (!FlushPendingBoardBrushCommits(Board))
            {
                StatusText = "The new board was not created because a Brush stroke could not be staged.";
                return;
            }
            if (IsCollaborationActive)
            {
                StatusText = "Leave the shared board before replacing it with a new board.";
                return;
            }

            ReleasePackageResources(Board);
            InRefPackageKeyService.ForgetPasswordForPath(Board.FilePath);
            ClearExternalReferenceAccess(Board);
            CleanupUntitledAutosave(Board);
            PrepareForVideoBoardRestore();
            // After clearing, the board gets a new local document ID and a reset camera, so the
            // blank board is not treated as the previous document.
            Board.Clear();
            Board.ResetLocalDocumentId();
            Board.RestoreViewCamera(null);
            ClearCollaborationCheckpoint(Board);
            ResetHistoryToCurrentState(Board, markSaved: true);
            StatusText = "New board.";
            SaveCommand.RaiseCanExecuteChanged();
            PackProjectCommand.RaiseCanExecuteChanged();
            RefreshPackageCommandSurfaces();
        }

        /// <summary>
        /// Invalidates cached package media for every path that InRefPackageResourceLifecycle
        /// reports as unreferenced for this board against the open tabs.
        /// </summary>
        private void ReleasePackageResources(BoardViewModel board)
        {
            foreach (string retiredPath in InRefPackageResourceLifecycle.GetUnreferencedPaths(board, BoardTabs))
            {
                InRefPackageMediaSource.InvalidatePackage(retiredPath);
            }
        }

        /// <summary>
        /// If the test board file exists next to the executable, the dialog opens on that folder
        /// with the file preselected. Cancelling the dialog does nothing.
        /// </summary>
        public void OpenBoard()
        {
            string smokeBoard = Path.Combine(AppContext.BaseDirectory, "OPEN ME - 10000 File Selection Test.inref");
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Board files (*.inref;*.pur)|*.inref;*.pur|InRef Package (*.inref)|*.inref|PureRef Scene (*.pur)|*.pur|InRef Package Autosave (*.inref.autosave)|*.inref.autosave|All Files (*.*)|*.*",
                DefaultExt = ".inref"
            };
            if (File.Exists(smokeBoard))
            {
                dlg.InitialDirectory = AppContext.BaseDirectory;
                dlg.FileName = Path.GetFileName(smokeBoard);
            }
            if (dlg.ShowDialog() != true) return;

            OpenBoardFromPath(dlg.FileName);
        }

        /// <summary>
        /// Examples: null gives "board.inref"; "a.inref.json" gives "a.inref"; "scene.pur" gives
        /// "scene.inref"; a path ending in a separator has an empty file name and falls back to
        /// "board.inref".
        /// </summary>
        private static string BuildSuggestedPackageFileName(string currentPath)
        {
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                return "board.inref";
            }

            string fileName = Path.GetFileName(currentPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "board.inref";
            }

            if (fileName.EndsWith(".inref", StringComparison.OrdinalIgnoreCase))
            {
                return fileName;
            }

            if (fileName.EndsWith(".inref.json", StringComparison.OrdinalIgnoreCase))
            {
                return fileName.Substring(0, fileName.Length - ".json".Length);
            }

            return Path.GetFileNameWithoutExtension(fileName) + ".inref";
        }

        /// <summary>
        /// Example: ("Packed", a path ending in "x.inref") gives "Packed package: x.inref". A blank
        /// path or a blank file name uses "board.inref".
        /// </summary>
        private static string BuildPackageWorkflowStatusMessage(string verb, string path)
        {
            string fileName = string.IsNullOrWhiteSpace(path) ? "board.inref" : Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "board.inref";
            }

            return $"{verb} package: {fileName}";
        }

        /// <summary>
        /// An untitled board has no path, so it goes through Save As.
        /// </summary>
        public void SaveBoard()
        {
            if (Board.FilePath == null)
            {
                SaveBoardAs();
                return;
            }
            SaveToPath(Board.FilePath);
        }

        /// <summary>
        /// An explicit suggestion overrides the board's current path as the basis for the proposed
        /// file name.
        /// </summary>
        public void SaveBoardAs(string suggestedFileName = null)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "InRef Package (*.inref)|*.inref",
                DefaultExt = ".inref",
                AddExtension = true,
                FileName = BuildSuggestedPackageFileName(suggestedFileName ?? Board.FilePath)
            };
            if (dlg.ShowDialog() != true) return;
            SaveToPath(dlg.FileName);
        }

        /// <summary>
        /// Returns true only when the package is written, audited and adopted. Any exception is
        /// caught and turned into a "Save failed" status with a false result, so callers only need
        /// to check the return value.
        /// </summary>
        internal bool SaveToPath(string path, bool clearDirty = true)
        {
            try
            {
                BoardViewModel board = Board;
                if (board == null)
                {
                    return false;
                }
                if (!FlushPendingBoardBrushCommits(board))
                {
                    StatusText = "Save stopped because a Brush stroke could not be staged. Free space or fix access, then save again.";
                    return false;
                }
                // The pre-save path is captured before the board is rebound. Write options and the
                // audit use it as the package the board came from.
                string currentPackagePath = board.FilePath;
                var substitutionNotices = new List<string>();
                // Same flags as the one-argument overload, except that substitution notices are
                // collected here for the font fallback message.
                var doc = BuildDocumentForPath(
                    board,
                    path,
                    false,
                    substitutionNotices,
                    null,
                    null,
                    true,
                    true,
                    false,
                    true);
                InRefPackageWriteOptions writeOptions;
                // When no usable write options can be created, the method stops before anything is
                // written.
                if (!TryCreateWriteOptionsForBoard(currentPackagePath, InRefPackageSaveKind.Full, path, true, out writeOptions))
                {
                    return false;
                }

                InRefProjectFormat.Save(path, doc, writeOptions);
                RememberSavedExternalReferenceTrust(board, path, doc);
                RememberPackageWriteAlias(path, writeOptions);
                var writeAudit = RunRequiredPostWritePackageAudit(
                    path,
                    writeOptions.SaveKind,
                    currentPackagePath,
                    writeOptions.BasePackagePath);
                // This gate comes before the board is rebound or its path changes. On failure, the
                // board keeps pointing at its previous package, and its recoverable state is
                // preserved instead.
                if (!PackageWriteCommitPolicy.CanFinalizeBoardState(writeAudit))
                {
                    PreserveRecoverableBoardStateAfterWriteAuditFailure(board, writeAudit);
                    return false;
                }
                RebindBoardToSavedPackage(board, path, doc);

                board.FilePath = Path.GetFullPath(path);
                SyncActiveTabTitleToFilePath();
                SaveCommand.RaiseCanExecuteChanged();
                PackProjectCommand.RaiseCanExecuteChanged();
                // With clearDirty false, the path is still adopted, but the dirty flag, history
                // save mark and autosaves are all left as they were.
                if (clearDirty)
                {
                    board.IsDirty = false;
                    MarkHistorySaved(board);
                    CleanupUntitledAutosave(board);
                    InRefRecoverySnapshotStore.DeleteAutosavesForBoard(path);
                }
                AddRecentFile(path);
                InvalidateActivePackageValidationState();
                RefreshPackageCommandSurfaces();
                string statusText = writeAudit.BuildStatusMessage("Saved");
                if (substitutionNotices.Count > 0)
                {
                    foreach (string notice in substitutionNotices.Distinct(StringComparer.Ordinal))
                    {
                        AppLog.Warn("Fonts", notice);
                    }
                    // Logging removes duplicate notices, but this count uses the full list. For
                    // example, two identical notices are logged once while the status reports 2
                    // fonts.
                    int missingFonts = substitutionNotices.Count;
                    statusText += missingFonts == 1
                        ? " Font fallback: 1 custom font could not be embedded; no external font path was saved, so its text will use an installed family match or InRef's default font on another PC."
                        : $" Font fallback: {missingFonts} custom fonts could not be embedded; no external font paths were saved, so their text will use installed family matches or InRef's default font on another PC.";
                }
                StatusText = statusText;
                // The status stays visible longer when font fallbacks need explaining.
                ShowTransientStatus(statusText, substitutionNotices.Count > 0 ? 8000 : 2400);
                return true;
            }
            catch (Exception ex)
            {
                string failureText = "Save failed: " + ex.Message;
                StatusText = failureText;
                ShowTransientStatus(failureText, 3200);
                return false;
            }
        }

        /// <summary>
        /// Builds the active board's document with the same flag set as SaveToPath, but without
        /// collecting substitution notices.
        /// </summary>
        private BoardDocument BuildDocumentForPath(string path)
        {
            return BuildDocumentForPath(Board, path, false, null, null, null, true, true, false, true);
        }

        /// <summary>
        /// Codes 1 through 7 map to specific presets; for example, 3 gives Diamond. A null value, 0
        /// or any other value falls back to Rectangle.
        /// </summary>
        private static ImageItemViewModel.ShapePresetKind MapLegacyFlowShapeToShapePreset(byte? flowShape)
        {
            return flowShape == 1
                ? ImageItemViewModel.ShapePresetKind.RoundedRectangle
                : flowShape == 2
                    ? ImageItemViewModel.ShapePresetKind.Pill
                    : flowShape == 3
                        ? ImageItemViewModel.ShapePresetKind.Diamond
                        : flowShape == 4
                            ? ImageItemViewModel.ShapePresetKind.Parallelogram
                            : flowShape == 5
                                ? ImageItemViewModel.ShapePresetKind.Hexagon
                                : flowShape == 6
                                    ? ImageItemViewModel.ShapePresetKind.Document
                                    : flowShape == 7
                                        ? ImageItemViewModel.ShapePresetKind.Circle
                                        : ImageItemViewModel.ShapePresetKind.Rectangle;
        }
    }
}
