/*
 * Merges a separately loaded board document into the current board, placing it at a chosen world
 * point, and rejects anything it cannot add whole. Work runs in three phases. Validation helpers
 * check the package, the item limit, item and link references, notes, packed-asset ids and the
 * translation, and can reject before anything is built. Source DTOs are then turned into new view
 * models with fresh ids, shifted coordinates and re-ranked Z and outliner order, still off the
 * board. The last phase adds them in one bulk load with history capture suppressed and commits one
 * history snapshot. It also registers quarantine and grants external roots; a failure or
 * cancellation there removes everything and restores the saved selection, dirty flag and undo/redo
 * stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using InRef.Foundation;
using Microsoft.Win32;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Applies a fully loaded, independent board package at an explicit world anchor. Source IDs
    /// are mapped one-to-one; host package identity, trust, collaboration, persistence, and UI
    /// selection state are intentionally not accepted from the source document.
    /// </summary>
    private BoardPackageAppendResult AppendLoadedBoardDocument(
        BoardDocument sourceDocument,
        IReadOnlyDictionary<string, PackedAssetRecord> detachedAssetsById,
        string sourcePath,
        Point anchorWorld,
        bool sourceExternalReferencesAllowed,
        IReadOnlyList<string> sourceExternalReferences,
        IReadOnlyDictionary<BoardDocument.BoardItemDto, QuarantinedBoardItemReferences> quarantinedSourceReferences,
        CancellationToken cancellationToken)
    {
        // A null document or null collections become empty lists, so the emptiness check below
        // rejects a null document as EmptyBoard instead of throwing.
        IReadOnlyList<BoardDocument.BoardItemDto> sourceItems = sourceDocument?.Items
            ?? new List<BoardDocument.BoardItemDto>();
        IReadOnlyList<BoardDocument.BoardLinkDto> sourceLinks = sourceDocument?.Links
            ?? new List<BoardDocument.BoardLinkDto>();
        IReadOnlyList<BoardDocument.FeedbackNoteDto> sourceNotes = sourceDocument?.FeedbackNotes
            ?? new List<BoardDocument.FeedbackNoteDto>();
        IReadOnlyList<PackedAssetRecord> sourcePackedAssets = sourceDocument?.PackedAssets
            ?? new List<PackedAssetRecord>();

        // Only packed packages get structural validation, and only the first error-severity issue
        // is reported to the user.
        if (InRefPackageReader.IsPackedPackage(sourcePath))
        {
            InRefPackageValidationReport packageValidation =
                InRefPackageValidator.Validate(sourcePath);
            if (packageValidation.HasErrors)
            {
                InRefPackageValidationIssue firstIssue = packageValidation.Issues.First(static issue =>
                    issue.Severity == InRefPackageValidationSeverity.Error);
                return BoardPackageAppendResult.Rejected(
                    BoardPackageAppendFailureKind.InvalidDocument,
                    $"The source board package failed validation ({firstIssue.Code}): {firstIssue.Message}");
            }
        }

        // A board holding only links, with no items or notes, counts as empty. This check also
        // guarantees the selection step later has at least one item or note to select.
        if (sourceItems.Count == 0 && sourceNotes.Count == 0)
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.EmptyBoard,
                $"{Path.GetFileName(sourcePath)} contains no board content to append.");

        // The limit is checked against the whole item count up front, so the append either fits
        // completely or adds nothing.
        if (sourceItems.Count > 0 && !CanCreateBoardItems(sourceItems.Count))
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.BoardItemLimit,
                $"The {CurrentEditionName} board item limit cannot fit this board's {sourceItems.Count} objects. Nothing was added.");

        if (!TryBuildImportedItemIdMap(sourceItems, out var importedIdBySourceId, out string mapError))
            return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, mapError);

        if (!TryValidateImportedLinks(sourceLinks, importedIdBySourceId, out string linkError))
            return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, linkError);

        if (!TryValidateImportedFeedbackNotes(sourceNotes, out string noteError))
            return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, noteError);

        if (!TryValidatePackedAssetCompatibility(sourceDocument, detachedAssetsById, out string assetError))
            return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.PackedAssetCollision, assetError);

        // The translation is worked out from all items, links, notes and packed assets together,
        // so the whole source board moves as one rigid block toward the anchor.
        if (!TryCalculateImportedBoardTranslation(sourceItems, sourceLinks, sourceNotes, sourcePackedAssets, anchorWorld, out Vector worldTranslation, out string translationError))
            return BoardPackageAppendResult.Rejected(BoardPackageAppendFailureKind.InvalidDocument, translationError);

        BoardViewModel targetBoard = Board;
        HistoryState history = EnsureHistoryState(targetBoard);
        // Pending history capture is flushed first, so the append becomes its own snapshot and is
        // not merged with an earlier edit.
        FlushHistoryCapture(targetBoard, history);
        if (history.Suppress)
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.BoardBusy,
                "The board is restoring history and cannot append another board yet.");

        if (cancellationToken.IsCancellationRequested)
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.Cancelled,
                "The board append was cancelled before any item was added.");

        // A path without a directory part yields an empty source directory, which is then used to
        // resolve relative references.
        string sourceDirectory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        string payloadRoot = string.Empty;
        List<ImageItemViewModel> appendedItems = [];
        List<BoardLinkViewModel> appendedLinks = [];
        List<BoardFeedbackNoteViewModel> appendedNotes = [];
        // Keyed by the new item id, because quarantine is registered against items after they are
        // on the board.
        Dictionary<Guid, QuarantinedBoardItemReferences> appendedQuarantinedReferences = [];

        // Nothing in this block touches the board. A failure here simply returns a rejection, and
        // no rollback is needed.
        try
        {
            int nextZ = targetBoard.NextZ();
            // Ranks source items by Z, breaking ties by file order, so stacking order is kept
            // above the current board. For example, Z values 5, 2, 5 at file positions 0, 1, 2
            // give ranks 1, 0, 2, and with nextZ 10 the items become 11, 10, 12.
            Dictionary<int, int> fileOrderRank = sourceItems
                .Select((item, index) => (Item: item, SourceFileOrder: index))
                .OrderBy(entry => entry.Item.Z)
                .ThenBy(entry => entry.SourceFileOrder)
                .Select((entry, rank) => new { entry.SourceFileOrder, Rank = rank })
                .ToDictionary(entry => entry.SourceFileOrder, entry => entry.Rank);

            // The new outliner block starts just past the largest existing index. Existing indexes
            // 0 and 3 give base 4; a board with no indexed items gives -1 + 1 = 0.
            int importedOutlinerBase = targetBoard.Items
                .Where(item => item.OutlinerSortIndex.HasValue)
                .Select(item => item.OutlinerSortIndex!.Value)
                .DefaultIfEmpty(-1)
                .Max() + 1;
            // Items without an outliner index sort as int.MaxValue, so they follow all indexed
            // items in file order, yet still receive consecutive ranks.
            Dictionary<int, int> outlinerRank = sourceItems
                .Select((item, index) => (Item: item, SourceFileOrder: index, Sort: item.OutlinerSortIndex ?? int.MaxValue))
                .OrderBy(entry => entry.Sort)
                .ThenBy(entry => entry.SourceFileOrder)
                .Select((entry, rank) => new { entry.SourceFileOrder, Rank = rank })
                .ToDictionary(entry => entry.SourceFileOrder, entry => entry.Rank);

            for (int sourceFileOrder = 0; sourceFileOrder < sourceItems.Count; sourceFileOrder++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                BoardDocument.BoardItemDto dto = sourceItems[sourceFileOrder];
                Guid sourceId = dto.Id;
                // The DTO is changed in place. An item with an empty id has no map entry and gets
                // a fresh Guid, so no other source item can refer to it.
                dto.Id = sourceId == Guid.Empty
                    ? Guid.NewGuid()
                    : importedIdBySourceId[sourceId];
                dto.ParentId = RemapOptionalImportedItemId(dto.ParentId, importedIdBySourceId);
                dto.FolderId = RemapOptionalImportedItemId(dto.FolderId, importedIdBySourceId);
                dto.LinkedFolderGroupId = RemapOptionalImportedItemId(dto.LinkedFolderGroupId, importedIdBySourceId);
                // Raster layers always get new ids, so layer identity never clashes with layers
                // already on the board.
                foreach (BoardDocument.RasterLayerDto rasterLayer in dto.RasterDocument?.Layers ?? Enumerable.Empty<BoardDocument.RasterLayerDto>())
                    rasterLayer.Id = Guid.NewGuid();
                dto.X += worldTranslation.X;
                dto.Y += worldTranslation.Y;
                // checked turns an int overflow into an OverflowException. The general catch below
                // turns that into an InvalidDocument rejection before the board is changed.
                dto.Z = checked(nextZ + fileOrderRank[sourceFileOrder]);
                dto.OutlinerSortIndex = checked(importedOutlinerBase + outlinerRank[sourceFileOrder]);
                BoardExternalReferencePolicy.NormalizeImportedReferences(
                    dto,
                    sourceDirectory,
                    sourceExternalReferencesAllowed);
                // Quarantine found for the source DTO is carried over under the item's new id.
                if (quarantinedSourceReferences.TryGetValue(dto, out QuarantinedBoardItemReferences? sourceQuarantine))
                    appendedQuarantinedReferences[dto.Id] = sourceQuarantine;

                ImageItemViewModel imported = CreateRestoredBoardItem(
                    dto,
                    sourceDocument.Version,
                    payloadRoot,
                    sourceDirectory,
                    detachedAssetsById,
                    false);
                // Only video items pass through the extra video normalization step after restore.
                if (imported.Kind == ImageItemViewModel.BoardObjectKind.Video)
                    NormalizeRestoredVideoItem(imported);
                ApplyDetachedImportedAssetOwnership(dto, imported, detachedAssetsById);

                appendedItems.Add(imported);
            }

            // Every link gets a fresh id. Attached endpoints can be indexed directly because
            // TryValidateImportedLinks already confirmed that their source ids are in the map.
            foreach (BoardDocument.BoardLinkDto sourceLink in sourceLinks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Any stored endpoint kind other than Free is treated as Attached. This matches
                // how TryValidateImportedLinks classified the same link.
                BoardLinkViewModel.EndpointKind fromKind = (BoardLinkViewModel.EndpointKind?)sourceLink.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free
                    ? BoardLinkViewModel.EndpointKind.Free
                    : BoardLinkViewModel.EndpointKind.Attached;
                BoardLinkViewModel.EndpointKind toKind = (BoardLinkViewModel.EndpointKind?)sourceLink.ToEndpointKind == BoardLinkViewModel.EndpointKind.Free
                    ? BoardLinkViewModel.EndpointKind.Free
                    : BoardLinkViewModel.EndpointKind.Attached;
                // Missing free-end coordinates default to 0 before translation, and missing or
                // undefined style values fall back to defaults. For example, a stored Style of 99
                // is not defined, so the link becomes Curved.
                BoardLinkViewModel imported = new()
                {
                    Id = Guid.NewGuid(),
                    FromId = fromKind == BoardLinkViewModel.EndpointKind.Attached
                        ? importedIdBySourceId[sourceLink.FromId]
                        : RemapImportedItemIdOrEmpty(sourceLink.FromId, importedIdBySourceId),
                    FromPort = (BoardLinkViewModel.Port)sourceLink.FromPort,
                    ToId = toKind == BoardLinkViewModel.EndpointKind.Attached
                        ? importedIdBySourceId[sourceLink.ToId]
                        : RemapImportedItemIdOrEmpty(sourceLink.ToId, importedIdBySourceId),
                    ToPort = (BoardLinkViewModel.Port)sourceLink.ToPort,
                    FromEndpointKind = fromKind,
                    ToEndpointKind = toKind,
                    FromWorldX = (sourceLink.FromWorldX ?? 0d) + worldTranslation.X,
                    FromWorldY = (sourceLink.FromWorldY ?? 0d) + worldTranslation.Y,
                    ToWorldX = (sourceLink.ToWorldX ?? 0d) + worldTranslation.X,
                    ToWorldY = (sourceLink.ToWorldY ?? 0d) + worldTranslation.Y,
                    Style = Enum.IsDefined(typeof(BoardLinkViewModel.ArrowStyle), sourceLink.Style ?? 0)
                        ? (BoardLinkViewModel.ArrowStyle)(sourceLink.Style ?? 0)
                        : BoardLinkViewModel.ArrowStyle.Curved,
                    LinePattern = Enum.IsDefined(typeof(BoardLinkViewModel.ArrowLinePattern), sourceLink.LinePattern ?? 0)
                        ? (BoardLinkViewModel.ArrowLinePattern)(sourceLink.LinePattern ?? 0)
                        : BoardLinkViewModel.ArrowLinePattern.Solid,
                    StrokeWidthPx = sourceLink.StrokeWidthPx ?? 2.0d,
                    TipStyle = Enum.IsDefined(typeof(BoardLinkViewModel.ArrowTipStyle), sourceLink.TipStyle ?? 0)
                        ? (BoardLinkViewModel.ArrowTipStyle)(sourceLink.TipStyle ?? 0)
                        : BoardLinkViewModel.ArrowTipStyle.Arrow
                };
                // Color is copied only when stored; otherwise the view model keeps its own default
                // color.
                if (sourceLink.ColorArgb.HasValue)
                    imported.ColorArgb = sourceLink.ColorArgb.Value;

                appendedLinks.Add(imported);
            }

            foreach (BoardDocument.FeedbackNoteDto sourceNote in sourceNotes)
            {
                cancellationToken.ThrowIfCancellationRequested();

                BoardFeedbackNoteViewModel imported = CreateRestoredFeedbackNote(
                    sourceNote,
                    worldTranslation.X,
                    worldTranslation.Y);
                // A note whose parent is missing or unmapped is kept but left unparented, unlike
                // items and links, which reject the whole append in that case.
                imported.ParentItemId = sourceNote.ParentItemId.HasValue &&
                                        importedIdBySourceId.TryGetValue(sourceNote.ParentItemId.Value, out Guid importedParentId)
                    ? importedParentId
                    : null;
                appendedNotes.Add(imported);
            }
        }
        catch (OperationCanceledException)
        {
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.Cancelled,
                "The board append was cancelled before any item was added.");
        }
        catch (Exception ex)
        {
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.InvalidDocument,
                $"The board could not be prepared for append: {ex.Message}");
        }

        // Selection, dirty flag and history are captured before any board change, so either catch
        // block can put the board back exactly as it was.
        Guid[] previousItemIds = targetBoard.SelectedItems.Select(item => item.Id).ToArray();
        Guid? previousPrimaryItemId = targetBoard.SelectedItem?.Id;
        Guid? previousLinkId = targetBoard.SelectedLink?.Id;
        Guid? previousNoteId = targetBoard.SelectedFeedbackNote?.Id;
        bool previousDirty = targetBoard.IsDirty;
        bool previousSuppress = history.Suppress;
        HistorySnapshot preservedHistoryCurrent = history.Current;
        HistorySnapshot[] preservedUndoEntries = history.Undo.ToArray();
        HistorySnapshot[] preservedRedoEntries = history.Redo.ToArray();
        string preservedHistorySavedHash = history.SavedHash;
        // Recorded up front so a rollback knows whether linked-folder watchers need refreshing
        // after the appended groups are removed.
        bool appendedLinkedFolderGroup = appendedItems.Any(item => item.IsLinkedFolderGroup);
        // Stays empty unless roots are actually granted, so the revoke call in the catch blocks is
        // harmless when granting never happened.
        IReadOnlyList<string> grantedExternalRoots = Array.Empty<string>();
        bool appliedQuarantine = false;

        try
        {
            // The pending capture timer is stopped and any failure doing so is ignored. With
            // Suppress set, no automatic snapshot can fire halfway through the append.
            try { history.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            history.Suppress = true;

            using (targetBoard.BeginBulkLoad())
            {
                foreach (ImageItemViewModel item in appendedItems)
                    targetBoard.Add(item, markDirty: false, autoAssignName: false);

                // The hierarchy is rebuilt only after every item is added, so parents and folders
                // that come later in file order still resolve.
                targetBoard.RebuildHierarchyFromItems();

                foreach (BoardLinkViewModel link in appendedLinks)
                    targetBoard.AddLink(link, markDirty: false);

                foreach (BoardFeedbackNoteViewModel note in appendedNotes)
                    targetBoard.AddFeedbackNote(note, markDirty: false);
            }

            // A cancellation after the bulk load is still honoured, and the catch block below
            // undoes the items, links and notes already added.
            cancellationToken.ThrowIfCancellationRequested();
            using (targetBoard.BeginSelectionUpdateBatch())
            {
                targetBoard.ClearSelection();
                foreach (ImageItemViewModel item in appendedItems)
                    item.IsSelected = true;
            }

            // With no items, at least one note must exist, because empty source boards were
            // rejected earlier; this makes appendedNotes[0] valid.
            if (appendedItems.Count > 0)
                targetBoard.SetPrimarySelection(appendedItems[0]);
            else
                targetBoard.SelectFeedbackNote(appendedNotes[0]);

            // Marking the board edited before committing makes the whole append one undo step.
            targetBoard.MarkDirtyAndEdited();
            CommitHistorySnapshot(targetBoard, history);
            RegisterQuarantinedReferences(targetBoard, appendedQuarantinedReferences);
            appliedQuarantine = appendedQuarantinedReferences.Count > 0;
            // Dirty is set again after the snapshot commit and quarantine registration, so the
            // board ends dirty whatever those calls did to the flag.
            targetBoard.IsDirty = true;

            // External roots are granted only when the caller allowed source references and some
            // were listed.
            if (sourceExternalReferencesAllowed && sourceExternalReferences.Count > 0)
                grantedExternalRoots = GrantExplicitExternalRoots(targetBoard, sourceExternalReferences);

            foreach (ImageItemViewModel item in appendedItems)
            {
                // Only files that exist and are not linked-folder items are tracked by the
                // watcher; items inside linked folders are handled by folder monitoring instead.
                if (!item.IsLinkedFolderItem && File.Exists(item.Path))
                    _watcher.Track(item.Path);

                if (item.Kind == ImageItemViewModel.BoardObjectKind.Video &&
                    item.CanPlayVideo &&
                    !item.HasVideoPoster)
                {
                    _videoThumbnailService.EnsurePosterAvailable(item);
                }
            }

            string message = BuildBoardAppendMessage(
                Path.GetFileNameWithoutExtension(sourcePath),
                appendedItems.Count,
                appendedLinks.Count,
                appendedNotes.Count);
            RefreshBoardDependentCommands();
            RaiseDetailsInspectorBindings();
            RefreshPerformanceState(immediate: true);

            // The result is built before linked-folder monitoring is activated, so it reports the
            // ids exactly as appended.
            BoardPackageAppendResult result = BoardPackageAppendResult.Completed(
                message,
                appendedItems.Select(item => item.Id).ToArray(),
                appendedLinks.Select(link => link.Id).ToArray(),
                appendedNotes.Select(note => note.Id).ToArray());

            ActivateAppendedLinkedFolderMonitoring(appendedItems);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Undo runs in reverse order: quarantine, granted roots, board contents and selection,
            // watchers, and finally the saved undo/redo stacks and saved hash.
            if (appliedQuarantine)
                RemoveQuarantinedReferences(targetBoard, appendedQuarantinedReferences.Keys);
            RevokeExplicitExternalRoots(targetBoard, grantedExternalRoots);
            RollBackBoardPackageAppend(
                targetBoard,
                appendedItems,
                appendedLinks,
                appendedNotes,
                previousItemIds,
                previousPrimaryItemId,
                previousLinkId,
                previousNoteId,
                previousDirty);
            if (appendedLinkedFolderGroup)
                RefreshLinkedFolderWatchers();
            RestoreAssetPackHistory(history, preservedHistoryCurrent, preservedUndoEntries, preservedRedoEntries, preservedHistorySavedHash);
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.Cancelled,
                "The board append was cancelled and all partial changes were rolled back.");
        }
        catch (Exception ex)
        {
            if (appliedQuarantine)
                RemoveQuarantinedReferences(targetBoard, appendedQuarantinedReferences.Keys);
            RevokeExplicitExternalRoots(targetBoard, grantedExternalRoots);
            RollBackBoardPackageAppend(
                targetBoard,
                appendedItems,
                appendedLinks,
                appendedNotes,
                previousItemIds,
                previousPrimaryItemId,
                previousLinkId,
                previousNoteId,
                previousDirty);
            if (appendedLinkedFolderGroup)
                RefreshLinkedFolderWatchers();
            RestoreAssetPackHistory(history, preservedHistoryCurrent, preservedUndoEntries, preservedRedoEntries, preservedHistorySavedHash);
            return BoardPackageAppendResult.Rejected(
                BoardPackageAppendFailureKind.AppendFailed,
                $"The board could not be appended and all partial changes were rolled back: {ex.Message}");
        }
        finally
        {
            // Suppress goes back to its value from before the apply phase on success, cancellation
            // and failure alike.
            history.Suppress = previousSuppress;
        }
    }

    /// <summary>
    /// Two passes are needed. The first gives each non-empty source id a fresh Guid and rejects
    /// null items and duplicate ids. The second passes over the items again and checks that every
    /// parent, folder and linked-folder group reference points to an id in the map.
    /// </summary>
    private static bool TryBuildImportedItemIdMap(
        IReadOnlyList<BoardDocument.BoardItemDto> items,
        out Dictionary<Guid, Guid> importedIdBySourceId,
        out string error)
    {
        importedIdBySourceId = new Dictionary<Guid, Guid>();
        error = string.Empty;

        foreach (BoardDocument.BoardItemDto item in items)
        {
            if (item is null)
            {
                error = "The source board contains an invalid null item.";
                return false;
            }

            // Items with an empty id are skipped, not rejected, so any number of them may appear.
            // A second item with an already seen id makes TryAdd fail; for example, two items both
            // with id X reject the board.
            if (item.Id != Guid.Empty && !importedIdBySourceId.TryAdd(item.Id, Guid.NewGuid()))
            {
                error = $"The source board contains duplicate item id '{item.Id}'. Nothing was appended.";
                return false;
            }
        }

        foreach (BoardDocument.BoardItemDto item in items)
        {
            // The check runs against the complete map, so a reference to an item later in the file
            // is accepted. A reference to an empty id is always missing.
            if (item.ParentId.HasValue && !importedIdBySourceId.ContainsKey(item.ParentId.Value))
            {
                error = $"The source board item '{item.Id}' refers to missing parent '{item.ParentId.Value}'. Nothing was appended.";
                return false;
            }

            if (item.FolderId.HasValue && !importedIdBySourceId.ContainsKey(item.FolderId.Value))
            {
                error = $"The source board item '{item.Id}' refers to missing folder '{item.FolderId.Value}'. Nothing was appended.";
                return false;
            }

            if (item.LinkedFolderGroupId.HasValue && !importedIdBySourceId.ContainsKey(item.LinkedFolderGroupId.Value))
            {
                error = $"The source board item '{item.Id}' refers to missing linked-folder group '{item.LinkedFolderGroupId.Value}'. Nothing was appended.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each link is checked according to its endpoint kinds: a free end needs finite world
    /// coordinates, and an attached end needs its item id in the map.
    /// </summary>
    private static bool TryValidateImportedLinks(
        IReadOnlyList<BoardDocument.BoardLinkDto> links,
        IReadOnlyDictionary<Guid, Guid> importedIdBySourceId,
        out string error)
    {
        error = string.Empty;
        foreach (BoardDocument.BoardLinkDto link in links)
        {
            if (link is null)
            {
                error = "The source board contains an invalid null link.";
                return false;
            }

            bool freeStart = link.FromEndpointKind == (byte)BoardLinkViewModel.EndpointKind.Free;
            bool freeEnd = link.ToEndpointKind == (byte)BoardLinkViewModel.EndpointKind.Free;
            // A null or non-finite coordinate, such as NaN or infinity, on a free end rejects the
            // board, because the append loop would otherwise place the end at a meaningless point.
            if (freeStart && (link.FromWorldX is null || link.FromWorldY is null ||
                              !double.IsFinite(link.FromWorldX.Value) || !double.IsFinite(link.FromWorldY.Value)))
            {
                error = "A source-board link has an invalid free start point. Nothing was appended.";
                return false;
            }
            if (freeEnd && (link.ToWorldX is null || link.ToWorldY is null ||
                            !double.IsFinite(link.ToWorldX.Value) || !double.IsFinite(link.ToWorldY.Value)))
            {
                error = "A source-board link has an invalid free end point. Nothing was appended.";
                return false;
            }
            // Attached ends are checked here so the append loop can index the map directly without
            // a lookup failure.
            if (!freeStart && !importedIdBySourceId.ContainsKey(link.FromId))
            {
                error = $"A source-board link refers to missing item '{link.FromId}'. Nothing was appended.";
                return false;
            }
            if (!freeEnd && !importedIdBySourceId.ContainsKey(link.ToId))
            {
                error = $"A source-board link refers to missing item '{link.ToId}'. Nothing was appended.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks packed assets in three steps: source catalog consistency, source completeness, then
    /// compatibility with the assets already on the current board. Only ids the source content
    /// actually refers to are compared.
    /// </summary>
    private bool TryValidatePackedAssetCompatibility(
        BoardDocument sourceDocument,
        IReadOnlyDictionary<string, PackedAssetRecord> detachedAssetsById,
        out string error)
    {
        error = string.Empty;
        HashSet<string> referencedPackedAssetIds = CollectReferencedPackedAssetIds(sourceDocument);
        // A source board that references no packed assets needs no catalog checks at all.
        if (referencedPackedAssetIds.Count == 0)
            return true;

        // Ids are compared case-insensitively, so "Abc" and "ABC" are the same asset id both here
        // and in the destination check.
        var sourceCatalogById = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (PackedAssetRecord record in sourceDocument.PackedAssets ?? new List<PackedAssetRecord>())
        {
            if (record is null || string.IsNullOrWhiteSpace(record.PackedAssetId))
                continue;
            // A repeated catalog id is always rejected. The message says whether the rows describe
            // the same content or different content under one id.
            if (sourceCatalogById.TryGetValue(record.PackedAssetId, out PackedAssetRecord? existingRecord))
            {
                error = PackedAssetIdentityMatches(existingRecord, record)
                    ? $"The source package contains duplicate catalog rows for packed asset id '{record.PackedAssetId}'."
                    : $"The source package reuses packed asset id '{record.PackedAssetId}' for different content.";
                return false;
            }
            sourceCatalogById.Add(record.PackedAssetId, record);
        }

        foreach (string packedAssetId in referencedPackedAssetIds)
        {
            // Every referenced id needs both a catalog row and detached asset data; either one
            // missing rejects the board.
            if (!sourceCatalogById.ContainsKey(packedAssetId) ||
                !detachedAssetsById.ContainsKey(packedAssetId))
            {
                error = $"The source package is missing referenced packed asset '{packedAssetId}'.";
                return false;
            }
        }

        // The current board's inventory is requested only for the referenced ids, and a failure
        // there passes its error straight back.
        if (!TryBuildReadOnlyDestinationPackedAssetInventory(
                referencedPackedAssetIds,
                out IReadOnlyList<PackedAssetRecord> destinationAssets,
                out error))
            return false;

        if (destinationAssets.Count == 0)
            return true;

        var destinationById =
            new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (PackedAssetRecord record in destinationAssets)
        {
            if (record is null || string.IsNullOrWhiteSpace(record.PackedAssetId))
                continue;
            // Repeated destination rows are tolerated when their identities match. Only rows that
            // conflict under one id reject the board.
            if (destinationById.TryAdd(record.PackedAssetId, record))
                continue;
            if (!PackedAssetIdentityMatches(destinationById[record.PackedAssetId], record))
            {
                error = $"The current board already contains conflicting packed asset id '{record.PackedAssetId}'.";
                return false;
            }
        }

        // A referenced id that also exists on the current board must describe the same content as
        // the detached source record. Ids not yet on the board pass freely.
        foreach (string referencedPackedAssetId in referencedPackedAssetIds)
        {
            if (destinationById.TryGetValue(referencedPackedAssetId, out PackedAssetRecord? destinationRecord) &&
                !PackedAssetIdentityMatches(detachedAssetsById[referencedPackedAssetId], destinationRecord))
            {
                error = $"The source package uses packed asset id '{referencedPackedAssetId}' for different content than the current board. Nothing was appended.";
                return false;
            }
        }

        return true;
    }
}
