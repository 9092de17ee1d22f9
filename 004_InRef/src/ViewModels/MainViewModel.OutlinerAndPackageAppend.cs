/*
 * Adds outliner rename and command-refresh plumbing, selection duplication, and appending a board
 * package's content into the active board to the main view model. Duplication copies the selection
 * to the internal clipboard, reads that payload back, and pastes it beside the original.
 * AppendBoardFromPackageAsync checks the request, then unlocks and loads the package off the UI
 * thread. It classifies and quarantines external references, validates hierarchy, ids, links,
 * notes and placement, and copies embedded media in the background before
 * AppendLoadedBoardDocument does the merge. The destination tab is captured before the first await
 * and checked again after each background step, and a provisional board made only for this append
 * is closed when the append fails or throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The command is built lazily and cached in its field, which is what
        /// RaiseOutlinerCommandsChanged notifies. It can run only when a row is selected, that row
        /// is not already being renamed, and the Board does not report its item as effectively
        /// locked.
        /// </summary>
        public RelayCommand BeginRenameSelectedOutlinerCommand => _beginRenameSelectedOutlinerCommand ??= new RelayCommand(
            BeginRenameSelectedOutliner,
            () =>
            {
                OutlinerRowViewModel? row = Board.SelectedOutlinerRow;
                return row != null && !row.IsRenaming && !Board.IsOutlinerEffectivelyLocked(row.Item);
            });

        public string OutlinerPanelSummary => Board.OutlinerFilterSummary;

        public string OutlinerSelectionSummary => Board.SelectedOutlinerRow?.Item?.DisplayName ?? "No outliner item selected";

        /// <summary>
        /// Repeats the selection and lock guard, so a call made after the selection changed or
        /// became locked does nothing.
        /// </summary>
        private void BeginRenameSelectedOutliner()
        {
            OutlinerRowViewModel? row = Board.SelectedOutlinerRow;
            if (row == null || Board.IsOutlinerEffectivelyLocked(row.Item))
                return;
            Board.BeginOutlinerRename(row);
            StatusText = $"Renaming '{row.Item.DisplayName}'.";
        }

        /// <summary>
        /// Summary texts and command enablement are refreshed together, so the panel labels and
        /// buttons stay in step after an outliner change.
        /// </summary>
        private void RaiseOutlinerBindings()
        {
            Raise(nameof(OutlinerPanelSummary));
            Raise(nameof(OutlinerSelectionSummary));
            RaiseOutlinerCommandsChanged();
        }

        /// <summary>
        /// Each field stays null until its command is first requested, so the null-conditional call
        /// skips commands that no binding has created yet.
        /// </summary>
        private void RaiseOutlinerCommandsChanged()
        {
            _clearOutlinerFiltersCommand?.RaiseCanExecuteChanged();
            _toggleOutlinerSelectionOnlyCommand?.RaiseCanExecuteChanged();
            _toggleOutlinerLockedOnlyCommand?.RaiseCanExecuteChanged();
            _toggleOutlinerIssuesOnlyCommand?.RaiseCanExecuteChanged();
            _expandAllOutlinerCommand?.RaiseCanExecuteChanged();
            _collapseAllOutlinerCommand?.RaiseCanExecuteChanged();
            _beginRenameSelectedOutlinerCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Copying replaces the internal clipboard data as a side effect. Duplication reads that
        /// data back, so it only goes ahead when the native payload can be parsed from it.
        /// </summary>
        public void DuplicateSelectionWithOffset(double offsetX = 28, double offsetY = 28)
        {
            if (Board.SelectionCount <= 0)
                return;

            CopySelectionToClipboard();
            IDataObject? data = _internalClipboardData;
            if (data is null || !TryReadNativeClipboardPayload(data, out List<ClipboardItem> items, out List<ClipboardLink> links))
                return;

            // The bounds start at infinities. With no items they stay infinite and the finiteness
            // check below returns without pasting.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            foreach (ClipboardItem item in items)
            {
                // A non-positive scale counts as 1, and width and height are at least 1 before
                // scaling. For example, X=10, Y=20, W=200, H=100, Scale=0.5 spans 10..110 by
                // 20..70.
                double scale = item.Scale <= 0 ? 1 : item.Scale;
                double width = Math.Max(1, item.W) * scale;
                double height = Math.Max(1, item.H) * scale;
                minX = Math.Min(minX, item.X);
                minY = Math.Min(minY, item.Y);
                maxX = Math.Max(maxX, item.X + width);
                maxY = Math.Max(maxY, item.Y + height);
            }

            if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
                return;

            // The paste point is the centre of the copied bounds plus the offset. For bounds
            // 0..100 by 0..50 and the default 28, 28, the point is (78, 53).
            Point duplicateTarget = new(((minX + maxX) * 0.5) + offsetX, ((minY + maxY) * 0.5) + offsetY);
            PasteClipboardItemsAt(items, duplicateTarget, links);
            StatusText = links.Count == 0
                ? $"Duplicated {items.Count} item(s)."
                : $"Duplicated {items.Count} item(s) and {links.Count} link(s).";
        }

        public ImageItemViewModel CreateNamedOutlinerFolder(string folderName, ImageItemViewModel? contextItem = null) =>
            CreateOutlinerFolder(contextItem, folderName);

        /// <summary>
        /// When set, the append passes RequestExternalReferenceAccess a callback that always
        /// returns this value. When null, it passes null instead.
        /// </summary>
        internal bool? BoardPackageAppendExternalReferenceDecisionForDiagnostics { get; set; }

        public async Task<BoardPackageAppendResult> AppendBoardFromPackageAsync(
            string sourcePath,
            Point anchorWorld,
            CancellationToken cancellationToken = default)
        {
            // NaN or infinite drop coordinates are rejected like a blank path, before any file
            // access.
            if (string.IsNullOrWhiteSpace(sourcePath) || !double.IsFinite(anchorWorld.X) || !double.IsFinite(anchorWorld.Y))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidRequest, "The board package path or drop position is invalid.");

            string fullPath;
            // GetFullPath throws on malformed paths. Its message is carried into the rejection
            // text.
            try { fullPath = Path.GetFullPath(sourcePath); }
            catch (Exception ex) { return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidRequest, "The board package path is invalid: " + ex.Message); }
            if (!File.Exists(fullPath))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.MissingPackage, "The board package no longer exists: " + Path.GetFileName(fullPath));
            if (!InRefProjectFormat.IsPackagePath(fullPath))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidRequest, Path.GetFileName(fullPath) + " is not an InRef board package.");
            // Autosave checkpoints are refused by name, even when IsPackagePath accepted the path.
            if (Path.GetFileName(fullPath).EndsWith(".inref.autosave", StringComparison.OrdinalIgnoreCase))
            {
                return BoardPackageAppendResult.Rejected(
                    BoardPackageAppendFailureKind.InvalidRequest,
                    "Recovery checkpoints cannot be appended directly. Open or recover the checkpoint, save it as a normal .inref board, then drop that board.");
            }
            // A token that is already cancelled stops the append before any unlock prompt or
            // status change.
            if (cancellationToken.IsCancellationRequested)
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.Cancelled, "The board append was cancelled.");

            // A null here means no board was open when the append started. The checks after
            // loading depend on this snapshot.
            BoardTabViewModel? destinationTab = HasOpenBoards ? ActiveBoardTab : null;
            if (!TryPreparePackageOpen(fullPath, "append this board"))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.UnlockCancelled, "The board append was cancelled before the package was unlocked.");
            // Runs after a successful unlock and before loading, so media-source state held for
            // this path is dropped first.
            InRefPackageMediaSource.InvalidatePackage(fullPath);

            StatusText = "Appending " + Path.GetFileNameWithoutExtension(fullPath) + "...";
            BoardDocument sourceDocument;
            try
            {
                // Load runs on the thread pool. The token can only stop the task before it starts,
                // because Load itself does not receive it. ConfigureAwait(true) resumes on the
                // captured context, so the view-model work that follows stays on the UI thread.
                sourceDocument = await Task.Run(() => InRefPackageDocumentStore.Load(fullPath), cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.Cancelled, "The board append was cancelled.");
            }
            catch (Exception ex)
            {
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.ReadFailed, "The board package could not be read: " + ex.Message);
            }

            // The package's directory is the base used when quarantining references. It falls back
            // to an empty string when GetDirectoryName returns null.
            string packageDirectory = Path.GetDirectoryName(fullPath) ?? string.Empty;
            bool sourceExternalReferencesAllowed;
            BoardExternalReferenceAssessment sourceExternalReferenceAssessment;
            Dictionary<BoardItemDto, QuarantinedBoardItemReferences> quarantinedSourceReferences;
            try
            {
                // The assessment produced here is passed on to AppendLoadedBoardDocument, so it
                // must be filled before the merge.
                sourceExternalReferencesAllowed = RequestExternalReferenceAccess(
                    fullPath,
                    sourceDocument,
                    out sourceExternalReferenceAssessment,
                    BoardPackageAppendExternalReferenceDecisionForDiagnostics is { } preset
                        ? _ => preset
                        : null);
                quarantinedSourceReferences = BoardExternalReferencePolicy.QuarantineImportedReferences(
                    sourceDocument,
                    packageDirectory,
                    sourceExternalReferencesAllowed);
            }
            catch (Exception ex)
            {
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.ReadFailed,
                    "The board's external references could not be classified safely: " + ex.Message);
            }

            // By operator precedence, when no tab was captured the append is rejected if a board
            // has opened since. Otherwise it is rejected if the captured tab is no longer active
            // or has been closed.
            if (destinationTab == null ? HasOpenBoards : destinationTab != ActiveBoardTab || !BoardTabs.Contains(destinationTab))
            {
                return BoardPackageAppendResult.Rejected(
                    BoardPackageAppendFailureKind.DestinationChanged,
                    "The active board changed while the package was loading, so nothing was appended.");
            }

            // Null collections become empty lists, so the counts and validators below never see
            // null, except the hierarchy validator, which gets the raw Items.
            List<BoardItemDto> sourceItems = sourceDocument.Items ?? new List<BoardItemDto>();
            List<BoardLinkDto> sourceLinks = sourceDocument.Links ?? new List<BoardLinkDto>();
            List<FeedbackNoteDto> sourceNotes = sourceDocument.FeedbackNotes ?? new List<FeedbackNoteDto>();
            List<PackedAssetRecord> sourceAssets = sourceDocument.PackedAssets ?? new List<PackedAssetRecord>();
            BoardDocumentHierarchyValidationResult sourceHierarchyValidation = BoardDocumentHierarchyValidator.Validate(sourceDocument.Items);
            if (!sourceHierarchyValidation.IsValid)
            {
                BoardDocumentHierarchyIssue hierarchyIssue = sourceHierarchyValidation.FirstIssue!;
                return BoardPackageAppendResult.Rejected(
                    BoardPackageAppendFailureKind.InvalidDocument,
                    $"The source board has an unsafe hierarchy ({hierarchyIssue.Code}): {hierarchyIssue.Message} Nothing was appended.");
            }
            int preliminaryItemCount = sourceItems.Count;
            // Notes alone are enough to append. A package holding only links or assets, with no
            // items or notes, is reported as empty.
            if (preliminaryItemCount == 0 && sourceNotes.Count == 0)
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.EmptyBoard, Path.GetFileName(fullPath) + " contains no board content to append.");
            // This early limit check rejects oversized boards before any media is copied.
            // EnsureCanCreateBoardItems checks again before the merge.
            if (preliminaryItemCount > 0 && !CanStartBoardItemCreation(preliminaryItemCount))
            {
                return BoardPackageAppendResult.Rejected(
                    BoardPackageAppendFailureKind.BoardItemLimit,
                    $"The {CurrentEditionName} board item limit cannot fit this board's {preliminaryItemCount} objects. Nothing was added.");
            }

            // Structural package validation only runs for packed packages. The first
            // error-severity issue supplies the message.
            if (InRefPackageReader.IsPackedPackage(fullPath))
            {
                InRefPackageValidationReport report = InRefPackageValidator.Validate(fullPath);
                if (report.HasErrors)
                {
                    InRefPackageValidationIssue issue = report.Issues.First(issue => issue.Severity == InRefPackageValidationSeverity.Error);
                    return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument,
                        "The source board package failed validation (" + issue.Code + "): " + issue.Message);
                }
            }

            // The id map must be built first, because link validation resolves link endpoints
            // through it. Each validator that fails returns its own error text as the rejection
            // message.
            if (!TryBuildImportedItemIdMap(sourceItems, out Dictionary<Guid, Guid> itemIdMap, out string itemError))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, itemError);
            if (!TryValidateImportedLinks(sourceLinks, itemIdMap, out string linkError))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, linkError);
            if (!TryValidateImportedFeedbackNotes(sourceNotes, out string noteError))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, noteError);
            if (!TryCalculateImportedBoardTranslation(sourceItems, sourceLinks, sourceNotes, sourceAssets, anchorWorld, out Vector translation, out string translationError))
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, translationError);

            StatusText = "Copying embedded media from " + Path.GetFileNameWithoutExtension(fullPath) + "...";
            DetachedBoardAssets detachedAssets;
            try
            {
                // Any unresolved media reference fails the append through detachedAssets.Success.
                detachedAssets = await Task.Run(() => DetachReferencedBoardAssets(sourceDocument, fullPath, cancellationToken), cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.Cancelled, "The board append was cancelled.");
            }
            if (!detachedAssets.Success)
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, detachedAssets.Error);
            // Cancellation is checked again after detaching, because the copy can finish even
            // though the token was cancelled during it.
            if (cancellationToken.IsCancellationRequested)
                return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.Cancelled, "The board append was cancelled.");
            // Same destination check as above, repeated because the user may switch or close tabs
            // while media is copied.
            if (destinationTab == null ? HasOpenBoards : destinationTab != ActiveBoardTab || !BoardTabs.Contains(destinationTab))
            {
                return BoardPackageAppendResult.Rejected(
                    BoardPackageAppendFailureKind.DestinationChanged,
                    "The active board changed while the package was loading, so nothing was appended.");
            }

            // A provisional tab comes either from EnsureCanCreateBoardItems, when there are items,
            // or from NewBoardTabCommand for a notes-only append with no board open. Tracking it
            // lets a failed append remove it.
            BoardTabViewModel? provisionalTab = null;
            if (preliminaryItemCount > 0)
            {
                if (!EnsureCanCreateBoardItems(preliminaryItemCount, "append a board", out provisionalTab))
                    return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.BoardItemLimit, StatusText);
            }
            else if (!HasOpenBoards)
            {
                NewBoardTabCommand.Execute(null);
                if (!HasOpenBoards)
                    return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.AppendFailed, "A destination board could not be created.");
                provisionalTab = ActiveBoardTab;
            }

            // When no board was open at the start, the newly active tab becomes the destination.
            destinationTab ??= ActiveBoardTab;
            // The provisional tab's title is captured before the merge and handed to
            // ClosePristineProvisionalBoard together with the tab.
            string? expectedProvisionalTitle = provisionalTab?.Title;

            BoardPackageAppendResult appendResult;
            try
            {
                appendResult = AppendLoadedBoardDocument(
                    sourceDocument,
                    detachedAssets.AssetsById,
                    fullPath,
                    anchorWorld,
                    sourceExternalReferencesAllowed,
                    sourceExternalReferenceAssessment.ExternalReferences,
                    quarantinedSourceReferences,
                    cancellationToken);
            }
            catch
            {
                // The provisional board is cleaned up before the original exception is rethrown
                // unchanged.
                ClosePristineProvisionalBoard(provisionalTab, expectedProvisionalTitle);
                throw;
            }

            // A failed result also discards the provisional board. A successful result leaves it
            // open as the destination.
            if (!appendResult.Success)
                ClosePristineProvisionalBoard(provisionalTab, expectedProvisionalTitle);

            return appendResult;
        }
    }
}
