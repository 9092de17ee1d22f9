/*
 * Opens and appends boards from .inref packages and PureRef .pur scenes, and converts stored file
 * references between board-relative and absolute form. A PureRef import first has a service export
 * the scene's embedded images into a folder under the imports directory. It then builds an image
 * item for each exported file, lays the items out in a compact grid centred on an anchor point,
 * and adds them to the board under suppressed history, recorded as a single snapshot. Any failure
 * after the export deletes the export folder, and failures after items reach the board roll back
 * selection, dirty state and history. AppendBoard and OpenBoardFromPath(Async) are the entry
 * points, and both pick the path by file type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Licensing;
using InRef.Services;
using InRef.Services.Licensing;
using InRef.Services.Package;
using InRef.Systems.Boards.Application;
using InRef.Windows;
using Microsoft.Win32;
using Application = System.Windows.Application;

using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Turns a stored reference into a usable path. Blank input gives an empty string, package
    /// media sources pass through unchanged, and anything else is resolved against boardDir. Any
    /// exception returns the stored text as-is, or empty for null, so a bad reference never throws
    /// out of a load.
    /// </summary>
    private string ResolvePath(string? storedPath, string boardDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(storedPath)) return string.Empty;
            if (InRefPackageMediaSource.IsPackageMediaSource(storedPath)) return storedPath;
            return ResolveBoardFileReference(storedPath, boardDir);
        }
        catch
        {
            return storedPath ?? string.Empty;
        }
    }

    /// <summary>
    /// Does the reverse of ResolvePath when saving. Only a rooted path on the same root as boardDir
    /// becomes relative, so "D:\Refs\a.png" with board directory "D:\Boards" becomes
    /// "..\Refs\a.png". Blank, package-source and already-relative inputs are returned unchanged.
    /// </summary>
    private static string MakeRelative(string? absolutePath, string boardDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(absolutePath)) return string.Empty;
            if (InRefPackageMediaSource.IsPackageMediaSource(absolutePath)) return absolutePath;
            if (!Path.IsPathRooted(absolutePath)) return absolutePath;
            var absRoot = Path.GetPathRoot(absolutePath);
            var dirRoot = Path.GetPathRoot(boardDir);
            // Roots are compared case-insensitively, so "c:\" matches "C:\". A path on another
            // drive, such as "E:\x.png" against "D:\Boards", has no relative form and stays
            // absolute.
            if (!string.Equals(absRoot, dirRoot, StringComparison.OrdinalIgnoreCase)) return absolutePath;
            return Path.GetRelativePath(boardDir, absolutePath);
        }
        catch
        {
            return absolutePath ?? string.Empty;
        }
    }

    /// <summary>
    /// Async void because it is a UI entry point. Only the PureRef branch has a result to show
    /// here, so only its failure message reaches StatusText.
    /// </summary>
    public async void AppendBoard()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Board files (*.inref;*.pur)|*.inref;*.pur|InRef Package (*.inref)|*.inref|PureRef Scene (*.pur)|*.pur|All Files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        // The anchor is captured before any await, so imported content centres on where the view
        // was when the dialog closed.
        var importAnchor = GetViewportCenterWorld();
        if (PureRefSceneImportService.IsPureRefScenePath(dlg.FileName))
        {
            var imported = await AppendPureRefSceneAsync(dlg.FileName, importAnchor).ConfigureAwait(true);
            if (!imported.Success) StatusText = imported.Message;
        }
        else
            await AppendBoardFromPackageAsync(dlg.FileName, importAnchor).ConfigureAwait(true);
    }

    /// <summary>
    /// Startup and file-open path: the scene always goes into a new tab at the world origin and
    /// cannot be cancelled.
    /// </summary>
    private async Task OpenPureRefSceneFromPathAsync(string sourcePath)
    {
        var imported = await ImportPureRefSceneAsync(sourcePath, new Point(0, 0), openInNewTab: true, CancellationToken.None).ConfigureAwait(true);
        // A failed import reports only through its result, so its message replaces the importing text.
        if (!imported.Success) StatusText = imported.Message;
    }

    /// <summary>
    /// Appends into the workspace that is active when the call starts, centred on anchorWorld, for
    /// example a drop position.
    /// </summary>
    public Task<PureRefImportResult> AppendPureRefSceneAsync(
        string sourcePath,
        Point anchorWorld,
        CancellationToken cancellationToken = default) =>
        ImportPureRefSceneAsync(sourcePath, anchorWorld, openInNewTab: false, cancellationToken);

    /// <summary>
    /// Reports every outcome through the returned result rather than by throwing. The steps run in
    /// order: validate, export, recheck the target tab, flush brush strokes, check item limits,
    /// pick the tab, check history, build the items, then commit them with rollback.
    /// </summary>
    private async Task<PureRefImportResult> ImportPureRefSceneAsync(
        string sourcePath,
        Point anchorWorld,
        bool openInNewTab,
        CancellationToken cancellationToken)
    {
        // A NaN or infinite anchor would make every arranged item position non-finite, so it is
        // rejected before any work starts.
        if (string.IsNullOrWhiteSpace(sourcePath) || !double.IsFinite(anchorWorld.X) || !double.IsFinite(anchorWorld.Y))
        {
            return new PureRefImportResult { Message = "The PureRef scene path or drop position is invalid." };
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(sourcePath);
        }
        catch (Exception ex)
        {
            return new PureRefImportResult { Message = $"The PureRef scene path is invalid: {ex.Message}" };
        }

        if (!File.Exists(fullPath))
        {
            return new PureRefImportResult { Message = $"The PureRef scene no longer exists: {Path.GetFileName(fullPath)}" };
        }

        if (!PureRefSceneImportService.IsPureRefScenePath(fullPath))
        {
            return new PureRefImportResult { Message = $"{Path.GetFileName(fullPath)} is not a PureRef scene." };
        }

        // An explicit canvas append keeps importing into the workspace that was active
        // when the import began. Startup opens always create a dedicated tab.
        var destinationTab = openInNewTab || !HasOpenBoards ? null : ActiveBoardTab;
        // The activity is disposed when the method exits, so it ends on every return path,
        // including the early failures below.
        using var activity = BeginForegroundStatusActivity(
            $"Importing {Path.GetFileName(fullPath)}",
            detail: "Reading embedded images directly from the PureRef scene");
        StatusText = $"Importing {Path.GetFileName(fullPath)}...";

        PureRefSceneExportResult exported;
        try
        {
            // From here on, every failed exit deletes exported.ExportDirectory so an abandoned
            // import leaves no image files behind.
            exported = await PureRefSceneImportService.ExportEditableImagesAsync(
                fullPath,
                GetImportsDir(),
                cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return new PureRefImportResult { Message = "The PureRef import was cancelled." };
        }
        catch (Exception error)
        {
            return new PureRefImportResult { Message = $"PureRef import failed: {error.Message}" };
        }

        // The foreground UI is awaiting, but the workspace list itself can be changed
        // only from the dispatcher. Verify that the original drop target still exists
        // before any canvas item is committed.
        if (!openInNewTab && destinationTab is not null &&
            (!HasOpenBoards || !ReferenceEquals(destinationTab, ActiveBoardTab)))
        {
            PureRefSceneImportService.DeleteDirectoryBestEffort(exported.ExportDirectory);
            return new PureRefImportResult
            {
                Message = "The active board changed while PureRef was exporting. Nothing was appended."
            };
        }

        if (HasOpenBoards)
        {
            // Pending brush strokes on the receiving board are flushed before any items are added.
            // A new-tab open has no tab yet, so the currently active Board is flushed instead.
            var pendingBrushTarget = openInNewTab ? Board : destinationTab?.Board ?? Board;
            if (!FlushPendingBoardBrushCommits(pendingBrushTarget))
            {
                PureRefSceneImportService.DeleteDirectoryBestEffort(exported.ExportDirectory);
                return new PureRefImportResult
                {
                    Message = "The PureRef import was stopped because a Brush stroke could not be staged."
                };
            }
        }

        // A new-tab open is checked as 0 existing items plus the exported count, because its
        // images land in an empty tab. An append goes through EnsureCanCreateBoardItems, and its
        // failure returns whatever StatusText holds after that check.
        var canCreateItems = openInNewTab
            ? LicensingFeatureGateService.EvaluateBoardItemCreation(0, exported.ImagePaths.Count).Allowed
            : EnsureCanCreateBoardItems(exported.ImagePaths.Count, "import a PureRef scene");
        if (!canCreateItems)
        {
            PureRefSceneImportService.DeleteDirectoryBestEffort(exported.ExportDirectory);
            if (openInNewTab)
            {
                // The decision is evaluated again only to build the limit message, which is shown
                // as a toast for 10000 ms.
                var openLimitDecision = LicensingFeatureGateService.EvaluateBoardItemCreation(0, exported.ImagePaths.Count);
                StatusText = LicensingFeatureGateService.BuildBoardItemLimitMessage(openLimitDecision, "import a PureRef scene");
                ShowTransientStatus(StatusText, 10000);
            }
            return new PureRefImportResult { Message = StatusText };
        }

        // If no board was open when an append started, the target falls back to whichever tab is
        // active now.
        destinationTab ??= ActiveBoardTab;
        if (openInNewTab)
        {
            // Startup can restore the canonical empty workspace while the PureRef export
            // is unwinding. Never append an imported image to that empty tab.
            EnsureFreshTabForPackageOpen();
            // The tab is titled after the scene file, so "moodboard.pur" gives "moodboard".
            ActiveBoardTab!.Title = Path.GetFileNameWithoutExtension(fullPath);
            destinationTab = ActiveBoardTab;
        }

        var board = destinationTab!.Board;
        // A pending capture is flushed so that the state saved for rollback is complete. A board
        // whose history is mid-restore (Suppress already set) refuses the import rather than
        // mixing with the restore.
        var history = EnsureHistoryState(board);
        FlushHistoryCapture(board, history);
        if (history.Suppress)
        {
            PureRefSceneImportService.DeleteDirectoryBestEffort(exported.ExportDirectory);
            return new PureRefImportResult { Message = "The board is restoring history and cannot import a PureRef scene yet." };
        }

        // Items are built before the board is touched, so a decode failure leaves the board
        // unchanged. Z values continue upward from NextZ in export order: with NextZ at 40, three
        // images get 40, 41 and 42.
        var items = new List<ImageItemViewModel>(exported.ImagePaths.Count);
        try
        {
            foreach (var imagePath in exported.ImagePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                items.Add(CreatePureRefImportedImage(board, imagePath, board.NextZ() + items.Count));
            }

            ArrangePureRefImportedImages(items, anchorWorld);
        }
        catch (Exception error)
        {
            PureRefSceneImportService.DeleteDirectoryBestEffort(exported.ExportDirectory);
            return new PureRefImportResult
            {
                Message = $"The exported PureRef images could not be prepared: {error.Message}"
            };
        }

        // Selection, dirty flag and history stacks are copied to arrays so the catch block can
        // restore the exact pre-import state.
        var previousSelectedIds = board.SelectedItems
            .Select(item => item.Id)
            .ToArray();
        var previousSelectedItemId = board.SelectedItem?.Id;
        var previousSelectedLinkId = board.SelectedLink?.Id;
        var previousSelectedFeedbackId = board.SelectedFeedbackNote?.Id;
        var previousDirty = board.IsDirty;
        var previousSuppress = history.Suppress;
        var previousCurrent = history.Current;
        var previousUndo = history.Undo.ToArray();
        var previousRedo = history.Redo.ToArray();
        var previousSavedHash = history.SavedHash;

        try
        {
            // Stopping the capture timer and setting Suppress keeps each Add from being recorded,
            // so CommitHistorySnapshot records the whole import as one undo step. Any error from
            // changing the timer is ignored.
            try { history.CaptureTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            history.Suppress = true;

            // The adds run inside a bulk-load scope. autoAssignName is false so each item keeps
            // the file-derived name set when it was created.
            using (var _bulk = board.BeginBulkLoad())
                foreach (var image in items)
                    board.Add(image, autoAssignName: false);
            // A cancellation noticed after the adds throws into the catch, which removes the items
            // that were just added.
            cancellationToken.ThrowIfCancellationRequested();
            // Inside one selection batch, the previous selection is replaced by exactly the
            // imported items, and the first item then becomes primary.
            using (var _selBatch = board.BeginSelectionUpdateBatch())
            {
                board.ClearSelection();
                foreach (var image in items)
                    image.IsSelected = true;
            }
            if (items.Count > 0)
                board.SetPrimarySelection(items[0]);

            board.MarkDirtyAndEdited();
            CommitHistorySnapshot(board, history);
            // Set again after the snapshot commit, so the board reads as unsaved once the import
            // is done.
            board.IsDirty = true;
            foreach (var image in items)
                _watcher.Track(image.Path);

            if (openInNewTab)
            {
                // Only a scene opened into its own tab is added to the recent files.
                AddRecentFile(fullPath);
            }

            RefreshBoardDependentCommands();
            RaiseDetailsInspectorBindings();
            RefreshPerformanceState(immediate: true);

            // A known scene version is inserted with a leading space, giving for example "PureRef
            // 2.0 scene". When no version is known, nothing is inserted.
            var sceneNote = string.IsNullOrWhiteSpace(exported.SceneVersion)
                ? string.Empty
                : $" {exported.SceneVersion}";
            var action = openInNewTab ? "Opened" : "Appended";
            // Counts use N0 formatting, so 1250 images read as "1,250 editable images".
            var summary = items.Count switch
            {
                0 => $"{action} empty PureRef{sceneNote} scene '{Path.GetFileNameWithoutExtension(fullPath)}'.",
                1 => $"{action} 1 editable image from PureRef{sceneNote} scene '{Path.GetFileNameWithoutExtension(fullPath)}'.",
                _ => $"{action} {items.Count:N0} editable images from PureRef{sceneNote} scene '{Path.GetFileNameWithoutExtension(fullPath)}' in a compact grid."
            };
            activity.Report(1, summary, detail: items.Count == 1 ? "1 image ready" : $"{items.Count:N0} images ready");
            return new PureRefImportResult
            {
                Success = true,
                Message = summary,
                AddedImageCount = items.Count,
                CreatedItemIds = items.Select(item => item.Id).ToArray()
            };
        }
        catch (Exception error)
        {
            // Only images were added, so the link and note collections are empty. Selection and
            // dirty state go back to the values captured before the commit.
            RollBackBoardPackageAppend(
                board,
                items,
                [],
                [],
                previousSelectedIds,
                previousSelectedItemId,
                previousSelectedLinkId,
                previousSelectedFeedbackId,
                previousDirty);
            RestoreAssetPackHistory(
                history,
                previousCurrent,
                previousUndo,
                previousRedo,
                previousSavedHash);
            PureRefSceneImportService.DeleteDirectoryBestEffort(exported.ExportDirectory);
            var message = error is OperationCanceledException
                ? "The PureRef import was cancelled and all partial changes were rolled back."
                : $"The PureRef scene could not be imported and all partial changes were rolled back: {error.Message}";
            return new PureRefImportResult { Message = message };
        }
        finally
        {
            // Runs on every path out of the commit block. Because a board that was already
            // suppressed returned earlier, this normally clears Suppress again.
            history.Suppress = previousSuppress;
        }
    }

    /// <summary>
    /// An unreadable file throws InvalidDataException, which the caller catches before deleting the
    /// export folder. The starting scale caps the long edge at 480: a 1920×1080 image gets 0.25 and
    /// shows at 480×270, while a 300×200 image keeps 1. Images whose long edge is above
    /// HugeImageThreshold are flagged as huge.
    /// </summary>
    private ImageItemViewModel CreatePureRefImportedImage(BoardViewModel board, string path, int z)
    {
        if (!WicDecode.TryReadPixelSize(path, out var width, out var height, out var decodeError))
        {
            throw new InvalidDataException(
                $"{Path.GetFileName(path)} is not a readable exported image.",
                decodeError);
        }

        var longEdge = Math.Max(width, height);
        var initialScale = longEdge > 480 ? 480d / longEdge : 1d;
        var image = new ImageItemViewModel(
            path,
            FileStamp.FromPath(path),
            width,
            height,
            longEdge > board.Settings.HugeImageThreshold,
            false,
            false,
            null)
        {
            Id = Guid.NewGuid(),
            Name = Path.GetFileNameWithoutExtension(path),
            Scale = initialScale,
            Z = z
        };

        // A dedicated chunk is created for every PureRef child image. This writes
        // only its own InRef package; the original .pur file is never rewritten.
        _packedImageImportService.InitializePackedImage(
            image,
            path,
            board.Settings.PreviewDecodeWidth,
            GetImportsDir());
        return image;
    }

    /// <summary>
    /// Plans a compact grid from each item's scaled size, with every side at least 1. It then
    /// shifts the whole grid so the centre of its union bounds lands on the anchor. Example: with
    /// bounds of 0,0 to 1000×600 and an anchor at (500,500), every item moves by (0,200).
    /// </summary>
    private static void ArrangePureRefImportedImages(
        IReadOnlyList<ImageItemViewModel> items,
        Point anchorWorld)
    {
        // An empty list returns early. The planner's positions are keyed by item Id, so each
        // lookup below matches its own unit.
        if (items.Count == 0) return;

        var units = items
            .Select(item => new BoardArrangementLayoutUnit(
                item.Id,
                Math.Max(1d, item.PixelWidth * item.Scale),
                Math.Max(1d, item.PixelHeight * item.Scale)))
            .ToArray();
        var positions = BoardArrangementPlanner.Plan(
            units,
            new Rect(0, 0, 1, 1),
            BoardArrangementPattern.CompactGrid,
            BoardArrangementSpacing.Balanced);

        Rect? bounds = null;
        foreach (var unit in units)
        {
            var position = positions[unit.Id];
            var rect = new Rect(position.X, position.Y, unit.Width, unit.Height);
            bounds = bounds is { } existing ? Rect.Union(existing, rect) : rect;
        }

        var allocatedBounds = bounds ?? Rect.Empty;
        var deltaX = anchorWorld.X - (allocatedBounds.Left + allocatedBounds.Width * 0.5);
        var deltaY = anchorWorld.Y - (allocatedBounds.Top + allocatedBounds.Height * 0.5);
        foreach (var item in items)
        {
            var position = positions[item.Id];
            item.X = position.X + deltaX;
            item.Y = position.Y + deltaY;
        }
    }

    /// <summary>
    /// Async void wrapper for callers that cannot await. Errors from either open path are caught
    /// inside OpenBoardFromPathAsync.
    /// </summary>
    public async void OpenBoardFromPath(string filePath) => await OpenBoardFromPathAsync(filePath).ConfigureAwait(true);

    /// <summary>Completes when this open has finished, so several files can open one after another.</summary>
    internal async Task OpenBoardFromPathAsync(string filePath)
    {
        // A missing file is ignored without a message. The extension is lowercased first, so
        // ".PUR" is accepted.
        if (!File.Exists(filePath)) return;
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is not ".inref" and not ".pur")
        {
            ShowTransientStatus($"Unsupported board type: {Path.GetFileName(filePath)}. Open an .inref package or a .pur scene.", 3200, showToast: true, isWarning: true);
            return;
        }
        // A file that is already open just activates its existing tab instead of opening a second
        // copy.
        if (TryResolveOpenTab(filePath, out var existingTab))
        {
            ActiveBoardTab = existingTab;
            return;
        }
        try
        {
            if (PureRefSceneImportService.IsPureRefScenePath(filePath))
            {
                await OpenPureRefSceneFromPathAsync(filePath).ConfigureAwait(true);
                return;
            }
            // Packed packages and legacy zip packages both open through the package open path,
            // which reads either form.
            await OpenSpecificFileAsync(filePath).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // An exception from either open path becomes the status text instead of escaping the
            // caller.
            StatusText = $"Load failed: {ex.Message}";
        }
    }
}
