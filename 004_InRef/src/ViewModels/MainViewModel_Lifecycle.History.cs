/*
 * Keeps per-board undo and redo history and decides which session-imported files are still
 * referenced. `HistoryCaptureTick` reads the board's ticket and posts a background dispatcher job.
 * That job builds a board document in small item and link batches, yielding to rendering once a
 * time budget is used. It then rewrites media references to packed assets, hashes the result off
 * the UI thread, and commits it onto the undo stack. `Ticket` and `CapturedTicket` tie each
 * capture to one board state, and any change of ticket, board or suppression abandons it.
 * `CaptureInProgress` and `CaptureRequested` fold overlapping requests into one follow-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Bridges;
using InRef.Services.Package;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns the candidates still referenced by open boards, any current, undo or redo snapshot,
    /// or the internal clipboard. Paths are normalized with `GetFullPath` and then looked up with
    /// the candidate set's own comparer, so candidates should be full paths.
    /// </summary>
    private HashSet<string> FindReferencedSessionImports(HashSet<string> candidates)
    {
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (candidates.Count == 0)
            return retained;

        foreach (var board in BoardTabs)
        foreach (var item in board.Board.Items)
        {
            RetainReference(item.Path);
            RetainReference(item.PackedSourcePathHint);
            RetainReference(item.PackedPreviewMaterializedPath);
            RetainReference(item.VideoUrl);
            RetainReference(item.VideoPosterPath);
            RetainReference(item.ModelPreviewPath);
            RetainReference(item.RasterDocument?.SourcePath);
        }

        // All boards' history stacks are walked inside `_historyLock`.
        lock (_historyLock)
        {
            foreach (var history in _historyByBoard.Values)
            {
                RetainSnapshot(history.Current?.Doc);
                foreach (var snapshot in history.Undo)
                    RetainSnapshot(snapshot.Doc);
                foreach (var snapshot in history.Redo)
                    RetainSnapshot(snapshot.Doc);
            }
        }

        try
        {
            // The clipboard can hold a flat item list, a selection envelope, or both, and paths
            // from each are retained.
            if (!string.IsNullOrWhiteSpace(_internalClipboardItemsJson))
                RetainClipboardPaths(JsonSerializer.Deserialize<List<ClipboardItem>>(
                    _internalClipboardItemsJson));
            if (!string.IsNullOrWhiteSpace(_internalClipboardSelectionJson))
                RetainClipboardPaths(JsonSerializer.Deserialize<ClipboardSelectionEnvelope>(
                    _internalClipboardSelectionJson)?.Items);
        }
        catch (JsonException)
        {
            // If a session-scoped clipboard cannot be parsed, retain its candidate
            // paths rather than deleting potentially referenced board media.
            retained.UnionWith(candidates);
        }

        return retained;

        // Blank or malformed paths are skipped rather than failing the whole scan.
        void RetainReference(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            try
            {
                var fullPath = Path.GetFullPath(path);
                if (candidates.Contains(fullPath))
                    retained.Add(fullPath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed historic path names no session file.
            }
        }

        void RetainSnapshot(BoardDocument? doc)
        {
            // A null document, null item list or null entry counts as holding no references.
            foreach (var dto in doc?.Items ?? [])
            {
                if (dto is null)
                    continue;
                RetainReference(dto.Path);
                RetainReference(dto.VideoUrl);
                RetainReference(dto.VideoPosterPath);
                RetainReference(dto.ModelPreviewPath);
                RetainReference(dto.TextFontSourcePath);
            }
        }

        void RetainClipboardPaths(IEnumerable<ClipboardItem>? items)
        {
            foreach (var item in items ?? [])
            {
                if (item is null)
                    continue;
                RetainReference(item.Path);
                RetainReference(item.VideoUrl);
                RetainReference(item.VideoPosterPath);
                RetainReference(item.ModelPreviewPath);
                RetainReference(item.TextFontSourcePath);
            }
        }
    }

    /// <summary>
    /// Replaces a history video's file path with a packed-asset reference. The DTO is left
    /// unchanged unless `HasUsableTransientAsset` confirms an asset for the item's `PackedAssetId`.
    /// On success `Path` is emptied and `VideoUrl` nulled, so the snapshot restores only from
    /// packed media. A blank poster id is stored as null, and any exception keeps the existing
    /// path.
    /// </summary>
    private void StabilizeHistoryVideoReference(
        ImageItemViewModel item,
        BoardDocument.BoardItemDto dto,
        BoardDocument doc,
        IDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        try
        {
            var assets = _packedVideoImportService.BuildAssetRecords(
                item,
                640,
                MainViewModel.DefaultMaterialAssetCardSize);
            if (!HasUsableTransientAsset(assets, item.PackedAssetId))
                return;

            AddPackedAssetsIfMissing(
                doc.PackedAssets,
                packedAssetsById,
                assets,
                "history video media");
            dto.PackedMedia = new PackedBoardMediaRef
            {
                PackedAssetId = item.PackedAssetId,
                PosterAssetId = string.IsNullOrWhiteSpace(item.PackedPosterAssetId)
                    ? null
                    : item.PackedPosterAssetId
            };
            dto.Path = string.Empty;
            dto.VideoUrl = null;
        }
        catch
        {
            // If the packed video cannot be copied into history, keep its existing path.
        }
    }

    /// <summary>
    /// There are three cases. A package media source is kept as the path with no packed reference.
    /// An unpacked item keeps its preferred source, or `item.Path` when that is blank. A packed
    /// item gets a packed reference only when the source file exists, assets were built and a
    /// content hash is set, and unlike video it keeps the file path as well.
    /// </summary>
    private void StabilizeHistoryAudioReference(
        ImageItemViewModel item,
        BoardDocument.BoardItemDto dto,
        BoardDocument doc,
        IDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        var preferredSource = item.GetPreferredAudioSource();
        if (InRefPackageMediaSource.IsPackageMediaSource(preferredSource))
        {
            dto.PackedMedia = null;
            dto.Path = preferredSource;
            return;
        }

        if (!item.HasPackedMedia)
        {
            dto.PackedMedia = null;
            dto.Path = string.IsNullOrWhiteSpace(preferredSource) ? item.Path : preferredSource;
            return;
        }

        try
        {
            var assets = _packedAudioImportService.BuildAssetRecords(item);
            var source = string.IsNullOrWhiteSpace(preferredSource) ? item.Path : preferredSource;
            if (!File.Exists(source) || assets.Count == 0 || string.IsNullOrWhiteSpace(item.PackedContentHash))
                return;

            AddPackedAssetsIfMissing(
                doc.PackedAssets,
                packedAssetsById,
                assets,
                "history audio media");
            dto.PackedMedia = new PackedBoardMediaRef
            {
                PackedAssetId = item.PackedAssetId
            };
            dto.Path = source;
        }
        catch
        {
            // If the packed audio cannot be copied into history, keep its existing path.
        }
    }

    /// <summary>
    /// Worst-case durations for diagnostics. Each only grows through `Math.Max` and is never reset
    /// here.
    /// </summary>
    internal double HistoryInitialDispatchMaxMilliseconds { get; private set; }
    internal double HistoryDtoBatchMaxMilliseconds { get; private set; }
    internal double HistoryIndexingMaxMilliseconds { get; private set; }
    internal double HistoryCommitMaxMilliseconds { get; private set; }

    internal double HistoryYieldSetupMaxMilliseconds { get; private set; }

    internal bool HasPendingHistoryCaptureForDiagnostics(BoardViewModel board)
    {
        // Pending means history is enabled, with either limit above zero, and the latest ticket
        // has not yet been captured.
        return TryGetHistoryState(board, out var history) &&
               (history.MaxUndo > 0 || history.MaxRedo > 0) &&
               Volatile.Read(ref history.CapturedTicket) != Volatile.Read(ref history.Ticket);
    }

    /// <summary>
    /// A transform-only change is tried first. Otherwise the full target document is applied with
    /// the current one as rollback, and a false result keeps the history entry and sets a status.
    /// If an exception is thrown, the current document is re-applied, and if that also fails the
    /// history is reset to the board's present state. Only a completed apply returns true.
    /// </summary>
    private bool TryApplyHistorySnapshot(
        BoardViewModel board,
        HistoryState history,
        HistorySnapshot current,
        HistorySnapshot target,
        string operation)
    {
        try
        {
            if (TryApplyTransformOnlyHistorySnapshot(board, current, target))
                return true;

            if (!ApplyHistoryDocument(target.Doc, board.FilePath, null, rollbackDocument: current.Doc))
            {
                StatusText = operation + " could not be completed. The board was restored and the history entry was kept.";
                return false;
            }

            RefreshAppliedHistorySnapshot(board, history, target);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("History", operation + " restore failed; restoring the current snapshot.", ex);
            if (ApplyHistoryDocument(current.Doc, board.FilePath, null, rollbackDocument: current.Doc))
            {
                RefreshAppliedHistorySnapshot(board, history, current);
            }
            else
            {
                ResetHistoryToCurrentState(board, false);
            }
            StatusText = operation + " could not be completed. The board was restored where possible.";
            return false;
        }
    }

    private void RefreshAppliedHistorySnapshot(
        BoardViewModel board,
        HistoryState history,
        HistorySnapshot appliedSnapshot)
    {
        // An unprotected board whose applied document has version 57 reuses the snapshot as it is.
        // Any other case rebuilds and rehashes the document from the board, so `Current` matches
        // what is shown. In both cases the board is dirty only when `SavedHash` exists and
        // differs.
        if (!board.IsBoardSecurityProtected && appliedSnapshot.Doc.Version == 57)
        {
            history.Current = appliedSnapshot;
            Volatile.Write(ref history.CapturedTicket, Volatile.Read(ref history.Ticket));
            board.IsDirty = history.SavedHash is not null &&
                            !string.Equals(appliedSnapshot.Hash, history.SavedHash, StringComparison.Ordinal);
            return;
        }

        var refreshedDoc = BuildHistoryDocument(board);
        var refreshedHash = ComputeDocHash(refreshedDoc);
        history.Current = new HistorySnapshot(refreshedDoc, refreshedHash);
        Volatile.Write(ref history.CapturedTicket, Volatile.Read(ref history.Ticket));
        board.IsDirty = history.SavedHash is not null &&
                        !string.Equals(refreshedHash, history.SavedHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds security settings from the snapshot but always takes admin protection, its verifier
    /// and the protected scopes from the active document, so undo cannot change them. Heading and
    /// watermark settings come from the active document only when their scope flag is set.
    /// </summary>
    private static BoardSecuritySettingsDocument MergeHistorySecurity(
        BoardSecuritySettingsDocument snapshot,
        BoardSecuritySettingsDocument active,
        BoardProtectedSettingScope scopesToPreserve)
    {
        var security = new BoardSecuritySettings();
        security.LoadFromDocument(snapshot);
        var merged = security.ToDocument();
        merged.AdminProtectionEnabled = active.AdminProtectionEnabled;
        merged.AdminPasswordVerifier = CloneAdminVerifier(active.AdminPasswordVerifier);
        merged.ProtectedScopes = active.ProtectedScopes?.ToList() ?? new List<string>();
        if ((scopesToPreserve & BoardProtectedSettingScope.HeadingWarning) != 0)
            CopyHeadingSecurity(active, merged);
        if ((scopesToPreserve & BoardProtectedSettingScope.Watermark) != 0)
            CopyWatermarkSecurity(active, merged);

        return merged;
    }

    private static BoardAdminPasswordVerifierDocument CloneAdminVerifier(
        BoardAdminPasswordVerifierDocument source)
    {
        // Copies the verifier so the merged document shares no instance with the active one; null
        // stays null.
        return source is null
            ? null
            : new BoardAdminPasswordVerifierDocument
            {
                Algorithm = source.Algorithm,
                Iterations = source.Iterations,
                SaltBase64 = source.SaltBase64,
                HashBase64 = source.HashBase64
            };
    }

    private static void CopyHeadingSecurity(
        BoardSecuritySettingsDocument source,
        BoardSecuritySettingsDocument target)
    {
        target.HeadingEnabled = source.HeadingEnabled;
        target.HeadingText = source.HeadingText;
        target.HeadingBackgroundArgb = source.HeadingBackgroundArgb;
        target.HeadingForegroundArgb = source.HeadingForegroundArgb;
        target.HeadingBorderArgb = source.HeadingBorderArgb;
    }

    private static void CopyWatermarkSecurity(
        BoardSecuritySettingsDocument source,
        BoardSecuritySettingsDocument target)
    {
        target.WatermarkEnabled = source.WatermarkEnabled;
        target.WatermarkMode = source.WatermarkMode;
        target.WatermarkText = source.WatermarkText;
        target.WatermarkOpacity = source.WatermarkOpacity;
        target.WatermarkScale = source.WatermarkScale;
        target.WatermarkPadding = source.WatermarkPadding;
        target.WatermarkAnchor = source.WatermarkAnchor;
        target.WatermarkBackgroundArgb = source.WatermarkBackgroundArgb;
        target.WatermarkForegroundArgb = source.WatermarkForegroundArgb;
        target.WatermarkBorderArgb = source.WatermarkBorderArgb;
        target.WatermarkPackedAssetId = source.WatermarkPackedAssetId;
        target.WatermarkOriginalFileName = source.WatermarkOriginalFileName;
    }

    private void HistoryCaptureTick(BoardViewModel board)
    {
        try
        {
            // A suppressed or unknown board, or a dispatcher that is shutting down, makes the tick
            // do nothing, and any exception is swallowed.
            if (!TryGetHistoryState(board, out var history) || history.Suppress)
                return;

            // The ticket is read now, so the posted capture is tied to the board state as of this
            // tick.
            var ticket = Volatile.Read(ref history.Ticket);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                var started = Stopwatch.GetTimestamp();
                // The async void call returns at its first await, so this timing covers only the
                // synchronous start of the capture.
                CaptureHistorySnapshotIncrementallyAsync(board, history, ticket);
                HistoryInitialDispatchMaxMilliseconds = Math.Max(
                    HistoryInitialDispatchMaxMilliseconds,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }));
        }
        catch
        {
        }
    }

    private async void CaptureHistorySnapshotIncrementallyAsync(
        BoardViewModel board,
        HistoryState history,
        int ticket)
    {
        // Only one capture runs per history. A tick that arrives during a capture sets
        // `CaptureRequested`, and the `finally` block then re-arms the capture timer for a single
        // run 250 ms later.
        if (Interlocked.CompareExchange(ref history.CaptureInProgress, 1, 0) != 0)
        {
            // Retain only one follow-up; repeated capture attempts are
            // coalesced into the same bounded worker.
            Interlocked.Exchange(ref history.CaptureRequested, 1);
            return;
        }

        try
        {
            if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
                return;

            // Limits are re-read from preferences on each capture and negative values become 0.
            // With both at 0 no snapshot is built.
            history.MaxUndo = Math.Max(0, UserPreferencesService.Current.UndoSteps);
            history.MaxRedo = Math.Max(0, UserPreferencesService.Current.RedoSteps);
            if (history.MaxUndo <= 0 && history.MaxRedo <= 0)
                return;

            var doc = await BuildHistoryDocumentIncrementallyAsync(board, history, ticket);
            if (doc is null)
                return;

            // Hashing runs in the background after the incremental document
            // snapshot so it does not block the dispatcher.
            var snapshot = await Task.Run(() =>
            {
                var hash = ComputeDocHash(doc);
                return new HistorySnapshot(doc, hash);
            });
            // Checked again because the ticket or board may have changed while hashing ran in the
            // background.
            if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
                return;

            var commitStarted = Stopwatch.GetTimestamp();
            CommitPreparedHistorySnapshot(board, history, snapshot);
            HistoryCommitMaxMilliseconds = Math.Max(
                HistoryCommitMaxMilliseconds,
                Stopwatch.GetElapsedTime(commitStarted).TotalMilliseconds);
        }
        catch
        {
        }
        finally
        {
            // The in-progress flag is cleared before the request flag is consumed, so the re-armed
            // capture can enter.
            Volatile.Write(ref history.CaptureInProgress, 0);
            if (Interlocked.Exchange(ref history.CaptureRequested, 0) != 0)
            {
                try { history.CaptureTimer.Change(250, Timeout.Infinite); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns null whenever the capture becomes stale. The board's collections are copied once,
    /// then turned into DTOs slice by slice, and later batches append only their `Items` and
    /// `Links` to the first batch's document.
    /// </summary>
    private async Task<BoardDocument> BuildHistoryDocumentIncrementallyAsync(
        BoardViewModel board,
        HistoryState history,
        int ticket)
    {
        if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
            return null;

        // Copy the current item/link collections to an array to avoid
        // enumerating them while later board work proceeds.
        var items = board.Items.ToArray();
        var links = board.Links.ToArray();
        // This fixed path is used only while building; `FilePath` is cleared after the loop.
        var historyPath = Path.Combine(Environment.CurrentDirectory, "board.history.json");
        var dispatcher = Dispatcher.CurrentDispatcher;
        BoardDocument doc = null;
        var itemOffset = 0;
        var linkOffset = 0;

        var yieldStarted = Stopwatch.GetTimestamp();
        // The loop always runs at least once, so an empty board still gets a document from the
        // first call.
        while (doc is null || itemOffset < items.Length || linkOffset < links.Length)
        {
            if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
                return null;

            // Use deliberately small DTO batches so each step stays bounded.
            var itemCount = Math.Min(HistoryCaptureItemSliceSize, items.Length - itemOffset);
            var linkCount = Math.Min(HistoryCaptureLinkSliceSize, links.Length - linkOffset);
            var itemBatch = itemCount == 0
                ? Array.Empty<ImageItemViewModel>()
                : new ArraySegment<ImageItemViewModel>(items, itemOffset, itemCount);
            var linkBatch = linkCount == 0
                ? Array.Empty<BoardLinkViewModel>()
                : new ArraySegment<BoardLinkViewModel>(links, linkOffset, linkCount);
            // Only the first call passes true for both first-batch arguments.
            var firstBatch = doc is null;
            var batchStarted = Stopwatch.GetTimestamp();
            var batch = BuildDocumentForPath(
                board,
                historyPath,
                true,
                null,
                itemBatch,
                linkBatch,
                firstBatch,
                firstBatch,
                false,
                false);
            HistoryDtoBatchMaxMilliseconds = Math.Max(
                HistoryDtoBatchMaxMilliseconds,
                Stopwatch.GetElapsedTime(batchStarted).TotalMilliseconds);

            if (doc is null)
            {
                doc = batch;
            }
            else
            {
                doc.Items.AddRange(batch.Items);
                doc.Links.AddRange(batch.Links);
            }

            itemOffset += itemCount;
            linkOffset += linkCount;

            // Give the dispatcher a bounded break after enough work has been
            // prepared.
            if (itemOffset < items.Length || linkOffset < links.Length)
            {
                // The budget counts time since the last yield, not per batch. No yield happens
                // after the final batch.
                if (Stopwatch.GetElapsedTime(yieldStarted).TotalMilliseconds >= HistoryCaptureSliceBudgetMilliseconds)
                {
                    await YieldHistoryCaptureAfterNextFrameAsync(dispatcher);
                    yieldStarted = Stopwatch.GetTimestamp();
                }
            }
        }

        var indexingStarted = Stopwatch.GetTimestamp();
        doc.FilePath = string.Empty;

        // Packed assets are indexed by id ignoring case and DTOs by `Id`; for duplicates the first
        // entry wins.
        var packedAssetsById = doc.PackedAssets
            .Where(asset => asset is not null && !string.IsNullOrWhiteSpace(asset.PackedAssetId))
            .GroupBy(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var dtoById = doc.Items
            .Where(dto => dto is not null)
            .GroupBy(dto => dto.Id)
            .ToDictionary(group => group.Key, group => group.First());
        // Selects only items whose media references may need rewriting: images with a raster
        // document, linked-folder, packed or collaboration media; local direct videos; and every
        // model and audio item.
        var mediaItems = items.Where(item => item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Image =>
                item.RasterDocument is not null ||
                item.IsLinkedFolderItem ||
                item.HasPackedMedia ||
                !string.IsNullOrWhiteSpace(item.CollaborationMaterializedPath),
            ImageItemViewModel.BoardObjectKind.Video =>
                item.VideoProvider == VideoProviderKind.DirectVideo &&
                item.VideoSourceKind == VideoSourceKind.LocalFile,
            ImageItemViewModel.BoardObjectKind.Model => true,
            ImageItemViewModel.BoardObjectKind.Audio => true,
            _ => false
        }).ToArray();
        HistoryIndexingMaxMilliseconds = Math.Max(
            HistoryIndexingMaxMilliseconds,
            Stopwatch.GetElapsedTime(indexingStarted).TotalMilliseconds);

        // Media rewriting uses the same slice size and time budget, and staleness is rechecked
        // after each yield.
        for (var offset = 0; offset < mediaItems.Length; offset += HistoryCaptureItemSliceSize)
        {
            if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
                return null;
            if (Stopwatch.GetElapsedTime(yieldStarted).TotalMilliseconds >= HistoryCaptureSliceBudgetMilliseconds)
            {
                await YieldHistoryCaptureAfterNextFrameAsync(dispatcher);
                yieldStarted = Stopwatch.GetTimestamp();
                if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
                    return null;
            }

            var count = Math.Min(HistoryCaptureItemSliceSize, mediaItems.Length - offset);
            StabilizeHistoryMediaReferences(
                board,
                doc,
                packedAssetsById,
                new ArraySegment<ImageItemViewModel>(mediaItems, offset, count),
                dtoById);
        }

        if (!CanContinueIncrementalHistoryCapture(board, history, ticket))
            return null;
        // The watermark reference is rewritten last, once item media is done.
        StabilizeHistoryWatermarkReference(board, doc, packedAssetsById);
        return doc;
    }

    /// <summary>
    /// Completes on the next `CompositionTarget.Rendering` callback or after a 100 ms fallback
    /// timer, whichever comes first. `Resume` runs its body once because of the `Interlocked`
    /// guard, and it unhooks both sources.
    /// </summary>
    private Task YieldHistoryCaptureAfterNextFrameAsync(Dispatcher dispatcher)
    {
        var setupStarted = Stopwatch.GetTimestamp();
        var completion = new TaskCompletionSource<object>();
        var resumeScheduled = 0;
        EventHandler rendering = null;
        DispatcherTimer fallback = null;
        rendering = (_, _) => Resume();
        fallback = new DispatcherTimer(
            DispatcherPriority.Background,
            dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        fallback.Tick += (_, _) => Resume();
        CompositionTarget.Rendering += rendering;
        fallback.Start();
        HistoryYieldSetupMaxMilliseconds = Math.Max(
            HistoryYieldSetupMaxMilliseconds,
            Stopwatch.GetElapsedTime(setupStarted).TotalMilliseconds);

        return completion.Task;

        void Resume()
        {
            if (Interlocked.Exchange(ref resumeScheduled, 1) != 0)
                return;

            // Rendering is the preferred wake-up source; the fallback timer
            // keeps a missing Rendering callback from leaving the capture waiting.
            CompositionTarget.Rendering -= rendering;
            fallback.Stop();
            completion.TrySetResult(null);
        }
    }

    /// <summary>
    /// Returns false once the capture is stale: history suppressed, ticket moved on or already
    /// captured, board no longer holding this history instance, or collaboration active.
    /// </summary>
    private bool CanContinueIncrementalHistoryCapture(
        BoardViewModel board,
        HistoryState history,
        int ticket)
    {
        // Reject boards that retired while the incremental capture was yielding.
        if (history.Suppress ||
            Volatile.Read(ref history.Ticket) != ticket ||
            Volatile.Read(ref history.CapturedTicket) == ticket ||
            !TryGetHistoryState(board, out var active) ||
            !ReferenceEquals(active, history) ||
            IsBoardCollaborationActive(board))
        {
            return false;
        }

        // During raster editing and latency-sensitive gestures, request
        // another capture for later instead of continuing now.
        if (ReferenceEquals(board, Board) &&
            (IsRasterImageEditMode || IsLatencySensitiveBoardGestureActive))
        {
            Interlocked.Exchange(ref history.CaptureRequested, 1);
            return false;
        }

        return true;
    }

    /// <summary>
    /// An unchanged hash only marks the ticket as captured. Otherwise the old current snapshot is
    /// pushed onto undo and trimmed to `MaxUndo`, or undo is cleared when that limit is 0. The new
    /// snapshot becomes current and redo is cleared. For example, with current A, new B and saved
    /// A, undo ends with A and the board becomes dirty.
    /// </summary>
    private static void CommitPreparedHistorySnapshot(
        BoardViewModel board,
        HistoryState history,
        HistorySnapshot snapshot)
    {
        var newHash = snapshot.Hash;
        if (history.Current is not null && history.Current.Hash == newHash)
        {
            Volatile.Write(ref history.CapturedTicket, Volatile.Read(ref history.Ticket));
            return;
        }

        if (history.Current is not null)
        {
            if (history.MaxUndo > 0)
            {
                history.Undo.Add(history.Current);
                TrimToMax(history.Undo, history.MaxUndo);
            }
            else
            {
                history.Undo.Clear();
            }
        }

        history.Current = snapshot;
        Volatile.Write(ref history.CapturedTicket, Volatile.Read(ref history.Ticket));
        history.Redo.Clear();

        // The first snapshot captured becomes the saved baseline, so that first capture leaves the
        // board clean.
        if (history.SavedHash is null)
            history.SavedHash = newHash;

        board.IsDirty = newHash != history.SavedHash;
    }
}
