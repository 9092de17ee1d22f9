/*
 * Runs an end-to-end diagnostic of board linked folders from a command-line switch and writes a
 * JSON pass or fail report. TryRunFromArgs parses the switch and its options, creates a per-run
 * directory, calls Run, and turns any thrown exception into a failure report and exit code 1. Run
 * generates a real source tree of PNG files, then drives MainViewModel instances through phases in
 * a fixed order: rejected requests and undo/redo, watcher and explicit reconciliation,
 * preview-only save, offline reopen and re-save, Pack All with packed save, and a moved portable
 * reopen. Each phase leaves the source folder where the next one expects it. Every check goes
 * through Require, and async view-model calls are waited on by polling while the current thread's
 * WPF dispatcher is pumped.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Diagnostic Linked Folder coverage for discovery, external source binding, explicit and
/// automatic reconciliation, live identity through undo/redo, linked-member deletion
/// preservation, cached-preview save/reopen, stable re-save without preview proliferation,
/// mutable live source reads, production Pack All original staging, cooperative cancellation,
/// and portable offline reopen. Launch with:
///
/// --linked-folder-smoke [--out &lt;directory&gt;] [--report &lt;path&gt;]
/// </summary>
public static class LinkedFolderSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively and may appear anywhere in the argument list; only arguments
    /// after it are read as harness options.
    /// </summary>
    public const string CommandLineSwitch = "--linked-folder-smoke";

    /// <summary>
    /// Bounds each individual wait (task or condition), not the whole run, so a run with many waits
    /// can take far longer than 30 seconds in total.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns false only when the switch is absent, leaving exitCode at 0. When the switch is
    /// present it always returns true, with exitCode 0 on a passed run and 1 when any step threw.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null argument array is treated as empty, so FindIndex below returns -1 and the method
        // reports that it did not handle the arguments.
        var values = args ?? [];
        var switchIndex = Array.FindIndex(values, value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        var outputRoot = GeneratedArtifactPaths.Diagnostics("linked-folder-smoke");
        string? reportPath = null;
        // An option that is the last argument has no value and is ignored, so "--out" alone keeps
        // the default diagnostics root. Unknown arguments are skipped.
        for (int index = switchIndex + 1; index < values.Length; index++)
        {
            if (string.Equals(values[index], "--out", StringComparison.OrdinalIgnoreCase) && index + 1 < values.Length)
            {
                // The pre-increment consumes the value so the loop does not test it again as an
                // option name.
                outputRoot = Path.GetFullPath(values[++index]);
            }
            else if (string.Equals(values[index], "--report", StringComparison.OrdinalIgnoreCase) && index + 1 < values.Length)
            {
                reportPath = Path.GetFullPath(values[++index]);
            }
        }

        // Also normalizes the default root, which may not already be absolute.
        outputRoot = Path.GetFullPath(outputRoot);
        // The formatted text is a 15-character timestamp, a dash, and 32 GUID hex digits; slicing
        // to 24 keeps the timestamp, the dash and the first 8 hex digits, so two runs in the same
        // second still get distinct folders.
        var runDirectory = Path.Combine(outputRoot, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24]);
        // The default report goes inside the run directory; an explicit --report path is kept as
        // given and may lie outside it.
        reportPath ??= Path.Combine(runDirectory, "linked-folder-smoke-report.json");

        try
        {
            Directory.CreateDirectory(runDirectory);
            // Run either returns the success report object or throws on the first failed check, so
            // reaching WriteJson means every phase passed.
            var report = Run(runDirectory, reportPath);
            WriteJson(reportPath, report);
            Console.WriteLine($"LINKED FOLDER SMOKE PASSED: {reportPath}");
        }
        catch (Exception exception)
        {
            // The failure report is written to the same path a passed report would use, so a
            // caller can always read one file for the outcome.
            TryWriteFailureReport(reportPath, runDirectory, exception);
            Console.Error.WriteLine($"LINKED FOLDER SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Executes the phases strictly in sequence because later phases depend on file-system state
    /// left by earlier ones, such as the renamed and deleted fixtures and the saved preview board.
    /// Returns an anonymous object that WriteJson serializes; any failed requirement throws instead
    /// of returning.
    /// </summary>
    private static object Run(string runDirectory, string reportPath)
    {
        var sourceRoot = Path.Combine(runDirectory, "linked-source");
        var nestedRoot = Path.Combine(sourceRoot, "nested");
        // Sibling of the source root, used as the move target that makes every linked source file
        // unreachable during the offline phase.
        var offlineRoot = Path.Combine(runDirectory, "linked-source.offline");
        // Final resting place of the source folder during the portability phase, so the packed
        // board cannot fall back to live files.
        var retiredRoot = Path.Combine(runDirectory, "linked-source.retired");
        var previewBoardPath = Path.Combine(runDirectory, "linked-preview-only.inref");
        var packedBoardPath = Path.Combine(runDirectory, "linked-packed.inref");
        var movedRoot = Path.Combine(runDirectory, "moved");
        // The moved board sits in its own folder so reopening it cannot resolve media relative to
        // the original board location.
        var movedPackedPath = Path.Combine(movedRoot, "linked-packed-moved.inref");
        Directory.CreateDirectory(nestedRoot);

        // Each fixture has its own size and two checker colors so a decoded or refreshed image can
        // be told apart by its dimensions; the source tree starts with alpha and beta at the root
        // and gamma one level down.
        var alphaPath = WritePng(sourceRoot, "alpha.png", 96, 48, 0xFF3274B8, 0xFF8CC8FF);
        var betaPath = WritePng(sourceRoot, "beta.png", 48, 96, 0xFF2E8F72, 0xFF9DE7CC);
        var gammaPath = WritePng(nestedRoot, "gamma.png", 80, 40, 0xFF8B5CF6, 0xFFD8C3FF);
        // A non-image file in the linked root; the membership checks below expect exactly three
        // images, so importing this file would fail them.
        File.WriteAllText(Path.Combine(sourceRoot, "ignored.txt"), "not a board image", Encoding.UTF8);

        // These locals record which checks passed for the report; each is assigned only after the
        // Require calls of its phase have succeeded.
        Guid historyGroupId = Guid.Empty;
        Guid[] historyOrderedMemberIds = [];
        bool undoRemovedLinkedItems = false;
        bool redoRestoredLinkedItems = false;
        bool childDeletionBlocked = false;
        Guid groupId = Guid.Empty;
        Guid alphaId = Guid.Empty;
        Guid betaId = Guid.Empty;
        Guid gammaId = Guid.Empty;
        Guid watcherCreatedId = Guid.Empty;
        Guid deltaId = Guid.Empty;
        bool watcherCreated = false;
        bool watcherDeleted = false;
        string[] initialRelativePaths = [];
        int initialLinkedPreviewReferenceCount = 0;
        // Keyed by board item id; holds each cached preview's asset id, blob offset, blob length
        // and name from the first save, so the offline re-save can be compared against them.
        var initialPreviewByteRanges = new Dictionary<Guid, (string PreviewAssetId, long BlobOffset, long BlobLength, string OriginalName)>();
        bool undoRedoObservedOffline = false;
        int offlineUndoCount = 0;
        bool previewRangesRetained = false;
        int repeatedPreviewAssetsRetainedByteRange = 0;
        bool offlineResaveVerified = false;
        var groupOriginals = new Dictionary<Guid, string>();
        bool afterPackProductionMutation = false;
        bool afterPackMemberRebound = false;
        bool afterPackDocumentVerified = false;
        int afterPackDocumentVerifiedCount = 0;
        bool afterPackDisposeCancellationVerified = false;

        // Created without an initial board so the rejected-request checks and the first successful
        // link can verify that board creation depends on the request succeeding.
        using (var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false))
        {
            AssertZeroBoardLinkedFolderFailures(viewModel, runDirectory, sourceRoot);

            // Links the whole tree recursively at a fixed board point; WaitForTask pumps the
            // dispatcher until the link task completes or times out.
            var initial = WaitForTask(
                viewModel.LinkFoldersToBoardAsync(
                    new LinkedFolderRequest { FolderPaths = [sourceRoot], IncludeSubdirectories = true },
                    new Point(900, 620)),
                OperationTimeout,
                "linked-folder history creation");
            // Four added items means one group plus alpha, beta and nested gamma; the text file
            // contributes nothing.
            Require(initial.Success && initial.AddedItemCount == 4, $"The history fixture did not create one group plus three images: {initial.Message}");
            Require(viewModel.BoardTabs.Count == 1 && viewModel.HasOpenBoards, "A valid linked-folder request did not create exactly one first board.");
            var historyGroup = RequireSingleLinkedGroup(viewModel);
            historyGroupId = historyGroup.Id;
            var historyImages = RequireLinkedMembers(viewModel, historyGroupId, 3);
            // Member ids are sorted so the comparison after Redo does not depend on board order.
            historyOrderedMemberIds = [.. historyImages.Select(item => item.Id).Order()];

            // A single Undo must remove the group and all members together, showing the link was
            // recorded as one history step.
            viewModel.Undo();
            Require(viewModel.Board.Items.Count == 0, "One Undo did not remove the complete linked-folder creation.");
            Require(!viewModel.HasLinkedFolders, "The linked-folder state remained active after undoing its creation.");
            undoRemovedLinkedItems = true;

            viewModel.Redo();
            Require(viewModel.Board.Items.Count == 4, "One Redo did not restore the linked group and its three members.");
            var redoGroup = RequireSingleLinkedGroup(viewModel);
            // Redo must bring back the same group id rather than a freshly created group.
            Require(redoGroup.Id == historyGroupId, "Redo replaced the linked group identity.");
            var restoredImages = RequireLinkedMembers(viewModel, historyGroupId, 3);
            var redoIds = restoredImages.Select(item => item.Id).Order().ToArray();
            Require(redoIds.SequenceEqual(historyOrderedMemberIds), "Redo did not restore the original linked member identities.");
            // Restored members must still point at live files with no packed original, i.e. Redo
            // restored live links rather than converting them.
            Require(
                restoredImages.All(item => item.ParentId == historyGroupId && item.LinkedFolderGroupId == historyGroupId && item.IsLinkedFolderItem && File.Exists(item.Path) && string.IsNullOrWhiteSpace(item.PackedAssetId)),
                "Redo did not restore the original live external-link metadata.");

            viewModel.Board.ClearSelection();
            // A shape item with no source path is used as an ordinary, unlinked board object to
            // pair with a linked member in one selection.
            var unrelated = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 64, 64, false, false, false, null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Shape,
                Name = "Linked-member deletion guard"
            };
            viewModel.Board.Add(unrelated, markDirty: true);
            // RequireLinkedMembers sorts by relative path, so index 0 here is alpha.png (alpha,
            // beta, nested gamma).
            restoredImages[0].IsSelected = true;
            unrelated.IsSelected = true;
            viewModel.Board.UpdateSelection();
            // The mixed selection is a linked member plus the unrelated shape; the check below
            // expects the shape removed and the linked member kept.
            viewModel.Board.RemoveSelected();
            // Passing needs all three parts: the linked member still present, the unrelated shape
            // gone, and the group still holding exactly three members.
            Require(
                viewModel.Board.FindItem(restoredImages[0].Id) is not null && viewModel.Board.FindItem(unrelated.Id) is null && RequireLinkedMembers(viewModel, historyGroupId, 3).Length == 3,
                "A mixed selection bypassed the linked-child deletion guard.");
            childDeletionBlocked = true;
            redoRestoredLinkedItems = true;

            // Monitoring is stopped before the view model is disposed at the end of the using
            // block.
            viewModel.DisposeLinkedFolderMonitoring();
        }

        // This view model starts with a board that is cleared, so the link below is made into an
        // already open, empty board.
        using (var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            viewModel.Board.Clear();

            // Discover, create, decode, and bind this real nested tree. The ignored text file
            // must be outside the imported membership.
            var initial = WaitForTask(
                viewModel.LinkFoldersToBoardAsync(
                    new LinkedFolderRequest { FolderPaths = [sourceRoot], IncludeSubdirectories = true },
                    new Point(900, 620)),
                OperationTimeout,
                "initial linked-folder creation");
            Require(initial.Success, initial.Message);
            Require(initial.LinkedFolderCount == 1, "The link operation did not report one linked folder.");
            Require(initial.AddedItemCount == 4, "The link operation did not report one group plus three images.");
            Require(viewModel.HasLinkedFolders, "The board did not expose its linked-folder state.");

            var group = RequireSingleLinkedGroup(viewModel);
            groupId = group.Id;
            Require(group.Kind == ImageItemViewModel.BoardObjectKind.Group, "The linked folder was not represented by a Group object.");
            Require(string.Equals(group.Name, Path.GetFileName(sourceRoot), StringComparison.Ordinal), "The linked group name did not represent the source folder.");
            Require(PathsEqual(group.LinkedFolderPath, sourceRoot), "The linked group did not retain the absolute source root.");
            Require(group.LinkedFolderIncludeSubdirectories, "The linked group lost its include-subdirectories option.");
            // The group is expected to arrange its members automatically in a uniform grid.
            Require(group.GroupAutoArrange && group.GroupArrangementPattern == BoardArrangementPattern.UniformGrid, "The linked group did not use its production automatic grid layout.");
            Require(string.Equals(group.OutlinerTagText, "LINKED", StringComparison.OrdinalIgnoreCase), "The linked group did not expose its outliner link marker.");

            var images = RequireLinkedMembers(viewModel, groupId, 3);
            // Relative paths are normalized and sorted case-insensitively so the comparison below
            // is independent of separator style and discovery order.
            var relatives = images.Select(item => NormalizeRelative(item.LinkedFolderRelativePath)).Order(StringComparer.OrdinalIgnoreCase).ToArray();
            initialRelativePaths = relatives;
            Require(relatives.SequenceEqual([
                "alpha.png",
                "beta.png",
                NormalizeRelative(Path.Combine("nested", "gamma.png"))
            ], StringComparer.OrdinalIgnoreCase), "The initial linked-folder membership or relative paths were incorrect.");
            // Confirms the live state right after creation: image kind, parented to the group,
            // real source file, no packed original, and cached preview bytes already captured.
            AssertLiveMembers(images, groupId);
            alphaId = RequireMember(images, "alpha.png").Id;
            betaId = RequireMember(images, "beta.png").Id;
            gammaId = RequireMember(images, Path.Combine("nested", "gamma.png")).Id;

            // Written while monitoring is still active, so only the automatic watcher can add this
            // file; no explicit refresh is called before the wait.
            var automaticPath = WritePng(sourceRoot, "watcher-auto.png", 56, 56, 0xFFB45309, 0xFFFDE68A);
            // Polls the board until a member with this relative path appears, reporting the last
            // status text if the timeout expires.
            WaitForCondition(
                () => viewModel.Board.Items.Any(item => item.LinkedFolderGroupId == groupId && string.Equals(NormalizeRelative(item.LinkedFolderRelativePath), "watcher-auto.png", StringComparison.OrdinalIgnoreCase)),
                OperationTimeout,
                "automatic watcher create reconciliation",
                () => viewModel.StatusText);
            // The group now holds four members: the three fixtures plus the watcher file.
            var watcherMember = RequireMember(RequireLinkedMembers(viewModel, groupId, 4), "watcher-auto.png");
            watcherCreatedId = watcherMember.Id;
            watcherCreated = true;
            Require(PathsEqual(watcherMember.Path, automaticPath), "The watcher-created member did not resolve to its source file.");

            // Remove the watcher fixture, then stop monitoring so the remaining create/modify/
            // rename/delete kinds are covered by explicit refreshes.
            File.Delete(automaticPath);
            // Waits on the item id rather than the path, proving the same board item was removed
            // by the watcher.
            WaitForCondition(
                () => viewModel.Board.FindItem(watcherCreatedId) is null,
                OperationTimeout,
                "automatic watcher delete reconciliation",
                () => viewModel.StatusText);
            watcherDeleted = true;
            RequireLinkedMembers(viewModel, groupId, 3);
            // With monitoring stopped, the remaining file changes can only be reconciled by the
            // explicit refreshes, so their result counts belong to those calls.
            viewModel.DisposeLinkedFolderMonitoring();

            // Explicit refreshes cover one external operation of each kind.
            var deltaPath = WritePng(sourceRoot, "delta.png", 72, 72, 0xFFDA7B2D, 0xFFFFD39F);
            var created = RefreshExplicitly(viewModel, "created file reconciliation");
            // Exactly one added item means the refresh added delta.png and re-added nothing
            // already present.
            Require(created.Success && created.AddedItemCount == 1, $"Creating an image did not add exactly one member: {created.Message}");
            var delta = RequireMember(RequireLinkedMembers(viewModel, groupId, 4), "delta.png");
            deltaId = delta.Id;
            Require(PathsEqual(delta.Path, deltaPath), "The created member did not resolve to its source file.");

            viewModel.DisposeLinkedFolderMonitoring();
            var preModifyAlpha = viewModel.Board.FindItem(alphaId) ?? throw new InvalidDataException("The alpha member disappeared before modification.");
            // Captured before the rewrite so the refresh can be shown to have replaced the stamp.
            var oldStamp = preModifyAlpha.SourceStamp;
            WritePng(sourceRoot, "alpha.png", 128, 64, 0xFF164E8A, 0xFFB7E0FF);
            // Pushing the write time two seconds ahead makes the change visible even if the
            // rewrite finished within the same timestamp tick as the original write.
            File.SetLastWriteTimeUtc(alphaPath, DateTime.UtcNow.AddSeconds(2));
            var modified = RefreshExplicitly(viewModel, "modified file reconciliation");
            Require(modified.Success, modified.Message);
            // The alpha item must keep its id through a content change; a remove-and-add would
            // fail this lookup.
            var modifiedAlpha = viewModel.Board.FindItem(alphaId) ?? throw new InvalidDataException("Modifying an image replaced or removed its board identity.");
            // The rewrite changed alpha from 96 by 48 to 128 by 64, so these dimensions show the
            // refresh reloaded the image.
            Require(modifiedAlpha.PixelWidth == 128 && modifiedAlpha.PixelHeight == 64, "The modified image dimensions were not refreshed.");
            Require(modifiedAlpha.SourceStamp != oldStamp, "The modified image source stamp was not refreshed.");

            viewModel.DisposeLinkedFolderMonitoring();
            var renamedPath = Path.Combine(sourceRoot, "beta-renamed.png");
            // A rename within the root; the refresh must keep beta's id and update both its
            // relative and absolute paths.
            File.Move(betaPath, renamedPath);
            var renamed = RefreshExplicitly(viewModel, "renamed file reconciliation");
            Require(renamed.Success, renamed.Message);
            var renamedBeta = viewModel.Board.FindItem(betaId) ?? throw new InvalidDataException("Renaming an image did not preserve its board identity.");
            Require(string.Equals(NormalizeRelative(renamedBeta.LinkedFolderRelativePath), "beta-renamed.png", StringComparison.OrdinalIgnoreCase), "The renamed image did not update its relative path.");
            Require(PathsEqual(renamedBeta.Path, renamedPath), "The renamed image did not update its live source path.");

            viewModel.DisposeLinkedFolderMonitoring();
            // Deleting gamma leaves the nested folder empty; the refresh must report exactly one
            // removed item.
            File.Delete(gammaPath);
            var deleted = RefreshExplicitly(viewModel, "deleted file reconciliation");
            Require(deleted.Success && deleted.RemovedItemCount == 1, $"Deleting an image did not remove exactly one member: {deleted.Message}");
            Require(viewModel.Board.FindItem(gammaId) is null, "The deleted linked image remained on the board.");
            var afterDeletion = RequireLinkedMembers(viewModel, groupId, 3);
            // Delta is checked again because the rename and delete refreshes must not drop a
            // member added by an earlier refresh.
            Require(afterDeletion.Any(item => item.Id == deltaId), "The created linked image was lost during later reconciliation.");
            AssertLiveMembers(afterDeletion, groupId);
            viewModel.DisposeLinkedFolderMonitoring();

            // Save the live linked board; only cached previews may be embedded.
            viewModel.Board.FilePath = previewBoardPath;
            viewModel.SaveBoard();
            Require(File.Exists(previewBoardPath), $"The preview-only linked board was not saved: {viewModel.StatusText}");
            // A successful save must clear the dirty flag.
            Require(!viewModel.Board.IsDirty, "The preview-only linked board remained dirty after save.");
            var previewDocument = InRefProjectFormat.Load(previewBoardPath);
            var savedGroup = previewDocument.Items.Single(item => item.Id == groupId);
            Require(PathsEqual(savedGroup.LinkedFolderPath ?? string.Empty, sourceRoot), "The saved group lost its linked root.");
            Require(savedGroup.LinkedFolderIncludeSubdirectories is true, "The saved group lost its recursive-link setting.");
            var savedMembers = previewDocument.Items.Where(item => item.LinkedFolderGroupId == groupId).ToArray();
            Require(savedMembers.Length == 3, "The preview-only package did not contain all linked members.");
            // Asset catalog keyed case-insensitively by packed asset id, used to resolve each
            // member's preview reference.
            var previewAssets = previewDocument.PackedAssets.ToDictionary(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase);
            var initialSavedPreviewReferences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in savedMembers)
            {
                Require(member.ParentId == groupId, "A saved linked member was not parented to its group.");
                Require(!string.IsNullOrWhiteSpace(member.Path) && Path.IsPathRooted(member.Path), "A saved linked member did not retain an external source path.");
                // An empty PackedAssetId on the saved member means no original image was embedded;
                // only a preview may be stored before Pack All.
                Require(member.PackedMedia is not null && string.IsNullOrWhiteSpace(member.PackedMedia.PackedAssetId), "A live linked original was embedded before Pack All.");
                Require(!string.IsNullOrWhiteSpace(member.PackedMedia?.PreviewAssetId), "A live linked member did not save a cached preview reference.");
                var previewReference = member.PackedMedia!.PreviewAssetId!;
                initialSavedPreviewReferences.Add(previewReference);
                // The reference must resolve to an asset of Preview kind with a nonzero blob
                // length.
                Require(previewAssets.TryGetValue(previewReference, out var previewAsset)
                    && previewAsset.Kind == PackedAssetKind.Preview
                    && previewAsset.BlobLength > 0,
                    "A linked preview reference did not resolve to a stored preview blob.");
                var previewRecord = previewAssets[previewReference];
                // A nonzero offset and length show the preview was written into the package blob
                // rather than only listed in the catalog.
                Require(previewRecord.BlobOffset > 0 && previewRecord.BlobLength > 0, "A linked preview did not have a committed nonzero blob range.");
                // A preview name must not already carry a doubled preview suffix, which would show
                // preview names being derived from earlier preview names.
                Require(!previewRecord.OriginalName.Contains(".preview.preview.png", StringComparison.OrdinalIgnoreCase), "A linked preview name already contained repeated preview suffixes.");
                // Stored per member so the unchanged offline re-save can require the same id,
                // offset, length and name.
                initialPreviewByteRanges[member.Id] = (previewReference, previewRecord.BlobOffset, previewRecord.BlobLength, previewRecord.OriginalName);
            }

            initialLinkedPreviewReferenceCount = initialSavedPreviewReferences.Count;
            // Three distinct references for three members means each image has its own cached
            // preview.
            Require(initialLinkedPreviewReferenceCount == 3, "The preview-only package did not store one cached preview per linked image.");
            // Rechecks the in-memory items after save: still linked, still without a packed
            // original, still holding a preview id.
            Require(afterDeletion.All(item => item.IsLinkedFolderItem && string.IsNullOrWhiteSpace(item.PackedAssetId) && !string.IsNullOrWhiteSpace(item.PackedPreviewAssetId)), "Saving the linked board converted a live source into packed original media.");
        }

        // Move the source folder away, then reopen only from the cached board. One Undo must
        // restore a group edit even when the source is unavailable.
        Directory.Move(sourceRoot, offlineRoot);
        // Tracks whether the folder was moved back; the finally block restores it only if a
        // failure happened before that.
        var sourceRestored = false;
        try
        {
            // Four items are the group plus three members; OpenBoard waits until the board reports
            // this path and count.
            using (var offline = OpenBoard(previewBoardPath, expectedItemCount: 4))
            {
                var offlineGroup = RequireSingleLinkedGroup(offline);
                Require(offlineGroup.Id == groupId, "Preview-only reopen changed the linked group identity.");
                var offlineImages = RequireLinkedMembers(offline, groupId, 3);
                foreach (var member in offlineImages)
                {
                    Require(!File.Exists(member.Path), "The offline preview phase still had access to a source image.");
                    // A member whose file is gone must still not be marked missing when a cached
                    // preview exists in the package.
                    Require(!member.IsMissing, "A cached linked preview reopened as a missing board item.");
                    Require(string.IsNullOrWhiteSpace(member.PackedAssetId), "An offline linked member unexpectedly owned a packed original.");
                    // The preferred preview source must point into the board package, and
                    // AssertDecodes must produce a real image from it.
                    var preferred = member.GetPreferredPreviewSource();
                    Require(InRefPackageMediaSource.IsPackageMediaSource(preferred), "An offline linked member did not resolve its preview from the board package.");
                    AssertDecodes(preferred, $"cached preview for {member.Name}");
                }

                // Re-saving with the external source still absent must retain each cached
                // preview's identity and blob range.
                offline.DisposeLinkedFolderMonitoring();
                // The board is saved to the same path it was opened from, with no items changed.
                offline.SaveBoard();
                Require(!offline.Board.IsDirty, "The unchanged offline linked board remained dirty after re-save.");
                var stableDocument = InRefProjectFormat.Load(previewBoardPath);
                var stableAssets = stableDocument.PackedAssets.ToDictionary(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase);
                // Each entry carries the values recorded at the first save; the preview must keep
                // its id, blob offset, blob length and name.
                foreach (var (itemId, (initialPreviewReference, initialBlobOffset, initialBlobLength, initialName)) in initialPreviewByteRanges)
                {
                    Require(string.Equals(stableDocument.Items.Single(item => item.Id == itemId).PackedMedia?.PreviewAssetId, initialPreviewReference, StringComparison.OrdinalIgnoreCase),
                        "An unchanged linked member changed its preview asset identity.");
                    Require(stableAssets.TryGetValue(initialPreviewReference, out var resavedPreview), "An unchanged linked preview no longer resolved in the package catalog.");
                    // Reassigned by indexer after TryGetValue already succeeded; both yield the
                    // same catalog entry.
                    resavedPreview = stableAssets[initialPreviewReference];
                    Require(resavedPreview.BlobOffset > 0
                        && resavedPreview.BlobLength > 0
                        && resavedPreview.BlobOffset == initialBlobOffset
                        && resavedPreview.BlobLength == initialBlobLength,
                        $"Unchanged preview {initialPreviewReference} moved from {initialBlobOffset}:{initialBlobLength} to {resavedPreview.BlobOffset}:{resavedPreview.BlobLength} instead of retaining its blob range.");
                    Require(string.Equals(resavedPreview.OriginalName, initialName, StringComparison.Ordinal)
                        && !resavedPreview.OriginalName.Contains(".preview.preview.png", StringComparison.OrdinalIgnoreCase),
                        "An unchanged linked preview accumulated a repeated preview suffix.");
                    // Counts members whose preview passed every check; any failure throws before
                    // this line.
                    repeatedPreviewAssetsRetainedByteRange++;
                }

                // True only when all recorded previews were counted, three here.
                previewRangesRetained = repeatedPreviewAssetsRetainedByteRange == initialPreviewByteRanges.Count;
                offlineResaveVerified = true;

                // offlineImages is sorted by relative path (alpha, beta-renamed, delta), so this
                // is alpha's id.
                var historyMemberId = offlineImages[0].Id;
                var beforeMoveX = offlineGroup.X;
                // Moves the group 37 units so Undo has a real edit to revert while the source
                // folder is absent.
                offlineGroup.X += 37.0;
                // Confirms the assignment took effect before Undo is tested.
                Require(Math.Abs(offlineGroup.X - beforeMoveX) > 1.0, "The offline history fixture edit was not applied.");
                offline.Undo();
                var restoredGroup = offline.Board.FindItem(groupId) ?? throw new InvalidDataException("Offline Undo removed the linked-folder group.");
                // The 0.001 tolerance allows for floating-point rounding in the restored position.
                Require(Math.Abs(restoredGroup.X - beforeMoveX) < 0.001, "Offline Undo did not restore the linked-folder group edit.");
                var restoredMember = offline.Board.FindItem(historyMemberId) ?? throw new InvalidDataException("Offline Undo removed a linked-folder member.");
                // After Undo the member must still be linked and not missing, with its file absent
                // and no packed original.
                Require(restoredMember.IsLinkedFolderItem && !File.Exists(restoredMember.Path) && !restoredMember.IsMissing && string.IsNullOrWhiteSpace(restoredMember.PackedAssetId), "Offline Undo did not restore the live-link metadata with its cached preview.");
                AssertDecodes(restoredMember.GetPreferredPreviewSource(), $"offline history preview for {restoredMember.Name}");
                undoRedoObservedOffline = true;
                offlineUndoCount++;

                // Restore the source folder and reconnect every live link.
                Directory.Move(offlineRoot, sourceRoot);
                sourceRestored = true;
                // The explicit refresh reconnects members to the restored files.
                var reconnected = RefreshExplicitly(offline, "restored root reconciliation");
                Require(reconnected.Success, reconnected.Message);
                var liveImages = RequireLinkedMembers(offline, groupId, 3);
                Require(liveImages.All(item => File.Exists(item.Path) && !item.IsMissing), "Restoring the linked root did not reconnect every live image.");
                // SHA-256 hex of each source before packing; the packed blobs must later match
                // these exact bytes.
                groupOriginals = liveImages.ToDictionary(item => item.Id, item => HashFile(item.Path));
                // Recorded before Pack All so the original source path of a member can be found
                // after packing rebinds it.
                var beforeGroupPaths = liveImages.ToDictionary(item => item.Id, item => item.Path);

                // Pack All must reject an unavailable linked original without partial conversion.
                offline.DisposeLinkedFolderMonitoring();
                var failureMember = liveImages.Single(item => item.Id == alphaId);
                // Moving alpha aside makes one linked original unavailable while the other two
                // stay present.
                var heldPath = failureMember.Path + ".held";
                File.Move(failureMember.Path, heldPath);
                LinkedFolderOperationResult failed;
                try
                {
                    // The synchronous pack is expected to fail and report the missing source.
                    failed = offline.PackLinkedFoldersIntoBoard();
                }
                finally
                {
                    // The finally block moves alpha back even if the pack call throws, so the
                    // successful pack below finds all three originals.
                    File.Move(heldPath, failureMember.Path);
                }

                Require(!failed.Success && failed.FailureKind == LinkedFolderFailureKind.MissingSource, "Pack All did not reject an unavailable linked original.");
                Require(offline.HasLinkedFolders && RequireSingleLinkedGroup(offline).Id == groupId, "A rejected Pack All removed or replaced the linked group.");
                // Every member must still be linked with no packed original, so a rejected pack
                // changed nothing.
                Require(RequireLinkedMembers(offline, groupId, 3).All(item => string.IsNullOrWhiteSpace(item.PackedAssetId) && item.LinkedFolderGroupId is not null && !string.IsNullOrWhiteSpace(item.LinkedFolderRelativePath)), "A rejected Pack All partially converted linked members.");

                var packed = WaitForTask(offline.PackLinkedFoldersIntoBoardAsync(), OperationTimeout, "successful linked-folder pack");
                Require(packed.Success, packed.Message);
                // A successful pack leaves zero linked folders and reports the three images as
                // updated.
                Require(packed.LinkedFolderCount == 0 && packed.UpdatedItemCount == 3, "Pack All did not report all three linked images as converted.");
                Require(!offline.HasLinkedFolders, "Pack All left the board in a linked-folder state.");
                // The group remains on the board as an ordinary visual group without its linked
                // root or outliner marker.
                var unlinkedGroup = offline.Board.FindItem(groupId) ?? throw new InvalidDataException("Pack All removed the visual folder group.");
                Require(string.IsNullOrWhiteSpace(unlinkedGroup.LinkedFolderPath), "Pack All left an external root on the visual group.");
                Require(!string.Equals(unlinkedGroup.OutlinerTagText, "LINKED", StringComparison.OrdinalIgnoreCase), "Pack All left the linked outliner marker on the visual group.");
                // Members are found by parent rather than by linked group id, since packing no
                // longer marks them as linked.
                var packedImages = offline.Board.Items.Where(item => item.ParentId == groupId && item.Kind == ImageItemViewModel.BoardObjectKind.Image).ToArray();
                Require(packedImages.Length == 3, "Pack All changed the image membership count.");
                // Each image must be unlinked and hold a packed asset id before any save has
                // happened.
                Require(packedImages.All(item => !item.IsLinkedFolderItem && !string.IsNullOrWhiteSpace(item.PackedAssetId)), "Pack All did not prepare every image for original-media packing.");

                // Mutate the original source after Pack All; the staged snapshot must keep the
                // pre-mutation bytes.
                var afterPackImage = packedImages.Single(item => item.Id == alphaId);
                var afterPackStagedPath = afterPackImage.Path;
                // Looked up from the pre-pack map because afterPackImage.Path now refers to the
                // staged copy.
                var afterPackSourcePath = beforeGroupPaths[afterPackImage.Id];
                var sourceHashBeforeMutation = groupOriginals[afterPackImage.Id];
                // Overwrites alpha's source with different content at 160 by 80, and the write
                // time is then advanced four seconds.
                WritePng(Path.GetDirectoryName(afterPackSourcePath) ?? throw new InvalidDataException("The mutation source did not have a parent folder."), Path.GetFileName(afterPackSourcePath), 160, 80, 0xFF991B1B, 0xFFFCA5A5);
                File.SetLastWriteTimeUtc(afterPackSourcePath, DateTime.UtcNow.AddSeconds(4));
                Require(!string.Equals(HashFile(afterPackSourcePath), sourceHashBeforeMutation, StringComparison.OrdinalIgnoreCase), "The post-Pack source mutation did not change the live source bytes.");
                Require(!PathsEqual(afterPackImage.Path, afterPackSourcePath), "Pack All left the runtime image bound to its mutable external source.");
                // The staged file must still hash to the pre-mutation source bytes, proving Pack
                // All copied the original rather than reading it at save time.
                Require(File.Exists(afterPackImage.Path) && string.Equals(HashFile(afterPackImage.Path), sourceHashBeforeMutation, StringComparison.OrdinalIgnoreCase), "The immutable staged snapshot changed after its original source was mutated.");
                // A null result means the original is kept only as the staged file, not also as
                // bytes held in memory.
                Require(afterPackImage.GetPackedOriginalBytes() is null, "Pack All retained a duplicate full original in memory after staging it immutably.");
                afterPackProductionMutation = true;
                afterPackMemberRebound = true;

                // Saving to a fresh board path consumes the staged originals and rebinds every
                // member to packaged media.
                offline.Board.FilePath = packedBoardPath;
                offline.SaveBoard();
                Require(File.Exists(packedBoardPath), $"The packed linked-folder board was not saved: {offline.StatusText}");
                Require(packedImages.All(item => InRefPackageMediaSource.IsPackageMediaSource(item.Path) && !item.IsMissing), "Saving after Pack All did not rebind every live item to packaged media.");
                var packedDocument = InRefProjectFormat.Load(packedBoardPath);
                var packedAssetsById = packedDocument.PackedAssets.ToDictionary(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase);
                foreach (var item in packedImages)
                {
                    var savedItem = packedDocument.Items.Single(candidate => candidate.Id == item.Id);
                    // Packed members must carry no linked-group id, relative path or external path
                    // in the saved document.
                    Require(savedItem.LinkedFolderGroupId is null && string.IsNullOrWhiteSpace(savedItem.LinkedFolderRelativePath) && string.IsNullOrWhiteSpace(savedItem.Path), "A packed member retained linked-folder or external-path metadata.");
                    var assetId = savedItem.PackedMedia?.PackedAssetId;
                    Require(!string.IsNullOrWhiteSpace(assetId) && packedAssetsById.ContainsKey(assetId!), "A packed member did not reference an original image blob.");
                    var blobAsset = packedAssetsById[assetId!];
                    Require(blobAsset.Kind == PackedAssetKind.Image && blobAsset.BlobLength > 0, "A packed member's original image blob was empty or had the wrong kind.");
                    // The blob is compared to the hash taken before the mutation, so the saved
                    // original is the staged snapshot and not the changed file.
                    Require(string.Equals(HashBytes(InRefBlobStore.ReadBlob(packedBoardPath, blobAsset)), groupOriginals[item.Id], StringComparison.OrdinalIgnoreCase), "A packed original differed from its live linked source.");
                    afterPackDocumentVerifiedCount++;
                }
                afterPackDocumentVerified = true;

                // Stopping monitoring must also leave no pack stage file behind.
                offline.DisposeLinkedFolderMonitoring();
                // Disposing monitoring must delete the staged copy that Pack All created.
                Require(!File.Exists(afterPackStagedPath), "The linked-folder pack stage remained after its owning view model was disposed.");
                afterPackDisposeCancellationVerified = true;
            }
        }
        finally
        {
            // Runs only when a failure left the source moved away, so the folder is back in place
            // for inspection after a failed run.
            if (!sourceRestored && Directory.Exists(offlineRoot) && !Directory.Exists(sourceRoot))
            {
                Directory.Move(offlineRoot, sourceRoot);
            }
        }

        // Retire the source folder and reopen a moved copy of the packed board; it must render
        // entirely from its own package.
        Directory.Move(sourceRoot, retiredRoot);
        Directory.CreateDirectory(movedRoot);
        // A plain file copy in a different folder tests that the package needs no file next to the
        // original board path.
        File.Copy(packedBoardPath, movedPackedPath, overwrite: true);
        Require(!Directory.Exists(sourceRoot), "The portability phase did not make the linked source unavailable.");
        var movedImageCount = 0;
        // Four items again: the unlinked group and its three packed images.
        using (var moved = OpenBoard(movedPackedPath, expectedItemCount: 4))
        {
            // Reopening a packed board must not turn it back into a linked-folder board.
            Require(!moved.HasLinkedFolders, "The moved packed board reconstructed a live linked-folder state.");
            var movedGroup = moved.Board.FindItem(groupId) ?? throw new InvalidDataException("The moved packed board lost its visual group.");
            var movedImages = moved.Board.Items.Where(item => item.ParentId == movedGroup.Id && item.Kind == ImageItemViewModel.BoardObjectKind.Image).ToArray();
            Require(movedImages.Length == 3, "The moved packed board lost one or more images.");
            foreach (var image in movedImages)
            {
                // Each image's preferred source must be the package itself and must decode, with
                // the external folder gone.
                Require(InRefPackageMediaSource.IsPackageMediaSource(image.GetPreferredImageSource()), "A moved packed image did not resolve from the moved board package.");
                Require(!image.IsMissing, "A moved packed image reopened as missing.");
                AssertDecodes(image.GetPreferredImageSource(), $"moved packed image {image.Name}");
                movedImageCount++;
            }

            moved.DisposeLinkedFolderMonitoring();
        }

        // Fields set to true as literals are safe to hard-code: any failed check in their phase
        // throws before this return.
        return new
        {
            success = true,
            reportPath = Path.GetFullPath(reportPath),
            runDirectory = Path.GetFullPath(runDirectory),
            sourceRoot = Path.GetFullPath(sourceRoot),
            retiredSourceRoot = Path.GetFullPath(retiredRoot),
            previewBoardPath = Path.GetFullPath(previewBoardPath),
            packedBoardPath = Path.GetFullPath(packedBoardPath),
            movedPackedBoardPath = Path.GetFullPath(movedPackedPath),
            explicitReconciliation = new
            {
                createdSeen = true,
                modifiedSeen = true,
                renamedSeen = true,
                deletedSeen = true
            },
            watcherAutomaticCreateSeen = watcherCreated,
            watcherAutomaticDeleteSeen = watcherDeleted,
            historyReport = new
            {
                undoRemovedLinkedItems,
                redoRestoredLinkedItems,
                linkedChildDeletionBlocked = childDeletionBlocked,
                historyGroupId,
                historyMemberIds = historyOrderedMemberIds
            },
            initialGroupReport = new
            {
                groupId,
                initialLinkedMemberCount = initialRelativePaths.Length,
                initialGroupedMemberNames = initialRelativePaths,
                groupKind = ImageItemViewModel.BoardObjectKind.Group.ToString(),
                groupDisplaysLinkState = true
            },
            identityReport = new
            {
                watcherCreatedId,
                createdItemId = deltaId,
                modifiedItemId = alphaId,
                renamedItemId = betaId,
                deletedItemId = gammaId,
                finalMemberCount = 3
            },
            offlineReport = new
            {
                offlineReopenSucceeded = true,
                previewAssetsFound = initialLinkedPreviewReferenceCount,
                expectedPreviewAssets = 3,
                undoRedoObservedOffline,
                offlineUndoCount,
                previewRangesRetained,
                repeatedPreviewAssetsRetainedByteRange,
                offlineResaveVerified
            },
            afterPackReport = new
            {
                packSucceeded = true,
                packedMemberCount = groupOriginals.Count,
                documentVerificationCount = afterPackDocumentVerifiedCount,
                afterPackMemberRebound,
                documentVerified = afterPackDocumentVerified,
                afterPackProductionMutation,
                disposeCancellationVerified = afterPackDisposeCancellationVerified
            },
            portabilityReport = new
            {
                sourceRootUnavailable = !Directory.Exists(sourceRoot),
                movedImageCount
            }
        };
    }

    /// <summary>
    /// Monitoring is stopped after each refresh so the next file change is left for the next
    /// explicit refresh, keeping each call's added and removed counts tied to that call.
    /// </summary>
    private static LinkedFolderOperationResult RefreshExplicitly(MainViewModel viewModel, string description)
    {
        var result = WaitForTask(viewModel.RefreshLinkedFoldersAsync(), OperationTimeout, description);
        viewModel.DisposeLinkedFolderMonitoring();
        return result;
    }

    /// <summary>
    /// Opens the board in a new view model and waits until both the board path and item count
    /// match. On success the caller owns and disposes the view model; on timeout it is disposed
    /// here before the exception is rethrown.
    /// </summary>
    private static MainViewModel OpenBoard(string path, int expectedItemCount)
    {
        var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.OpenBoardFromPath(path);
        try
        {
            WaitForCondition(
                () => PathsEqual(viewModel.Board.FilePath ?? string.Empty, path) && viewModel.Board.Items.Count == expectedItemCount,
                OperationTimeout,
                $"opening {Path.GetFileName(path)}",
                () => viewModel.StatusText);
            return viewModel;
        }
        catch
        {
            viewModel.DisposeLinkedFolderMonitoring();
            viewModel.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Zero linked groups throws InvalidDataException; two or more make SingleOrDefault throw
    /// InvalidOperationException. Either way the run fails through the same catch.
    /// </summary>
    private static ImageItemViewModel RequireSingleLinkedGroup(MainViewModel viewModel)
        => viewModel.Board.Items.SingleOrDefault(item => item.IsLinkedFolderGroup)
            ?? throw new InvalidDataException("The board did not contain exactly one linked-folder group.");

    /// <summary>
    /// Returns image members of the group sorted by relative path case-insensitively, so index
    /// positions are stable for callers: the initial set is alpha, beta, nested gamma. Throws if
    /// the count differs from expectedCount.
    /// </summary>
    private static ImageItemViewModel[] RequireLinkedMembers(MainViewModel viewModel, Guid groupId, int expectedCount)
    {
        var members = viewModel.Board.Items
            .Where(item => item.LinkedFolderGroupId == groupId && item.Kind == ImageItemViewModel.BoardObjectKind.Image)
            .OrderBy(item => item.LinkedFolderRelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Require(members.Length == expectedCount, $"Expected {expectedCount} linked member(s), found {members.Length}.");
        return members;
    }

    /// <summary>
    /// Matches by normalized relative path, so separator style and a leading separator do not
    /// matter. A missing path throws InvalidDataException; two matches make SingleOrDefault throw
    /// InvalidOperationException.
    /// </summary>
    private static ImageItemViewModel RequireMember(IEnumerable<ImageItemViewModel> members, string relativePath)
    {
        var normalized = NormalizeRelative(relativePath);
        return members.SingleOrDefault(item => string.Equals(NormalizeRelative(item.LinkedFolderRelativePath), normalized, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"The linked member '{normalized}' was missing.");
    }

    /// <summary>
    /// Defines a live linked member: an image parented to its group, backed by an existing external
    /// file, with no packed original but a preview id and nonempty cached preview bytes.
    /// </summary>
    private static void AssertLiveMembers(IEnumerable<ImageItemViewModel> members, Guid groupId)
    {
        foreach (var member in members)
        {
            Require(member.Kind == ImageItemViewModel.BoardObjectKind.Image, "A linked folder member was not an image object.");
            Require(member.ParentId == groupId && member.LinkedFolderGroupId == groupId, "A linked folder member was not parented to its visual group.");
            Require(member.IsLinkedFolderItem, "A live member did not expose linked-folder identity.");
            Require(File.Exists(member.Path), "A live member did not resolve to an external source file.");
            Require(string.IsNullOrWhiteSpace(member.PackedAssetId), "A live member allocated a packed original before Pack All.");
            Require(!string.IsNullOrWhiteSpace(member.PackedPreviewAssetId), "A live member did not allocate a cached preview identity.");
            var preview = member.GetPackedPreviewBytes();
            Require(preview is { Length: > 0 }, "A live member did not capture cached preview bytes.");
        }
    }

    /// <summary>
    /// Decodes at width 64 and fails on zero dimensions or on the decoder's failure placeholder, so
    /// an unreadable source cannot pass as a valid image.
    /// </summary>
    private static void AssertDecodes(string source, string description)
    {
        var bitmap = WaitForTask(WicDecode.DecodeToWidthAsync(source, 64), OperationTimeout, description);
        Require(bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0, $"The {description} decoded with invalid dimensions.");
        Require(!WicDecode.IsFailurePlaceholder(bitmap), $"The {description} decoded as a failure placeholder.");
    }

    /// <summary>
    /// Polls completion and pumps the dispatcher in 20 ms slices until the deadline.
    /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
    /// AggregateException, which lets callers catch OperationCanceledException directly.
    /// </summary>
    private static T WaitForTask<T>(Task<T> task, TimeSpan timeout, string description)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException($"Timed out waiting for {description}.");
            }

            PumpDispatcher(TimeSpan.FromMilliseconds(20));
        }

        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Re-evaluates the condition after each 20 ms pump; the optional detail callback is read only
    /// on timeout and appended as the last status.
    /// </summary>
    private static void WaitForCondition(Func<bool> condition, TimeSpan timeout, string description, Func<string>? detail = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException($"Timed out waiting for {description}.{(detail is null ? string.Empty : $" Last status: {detail()}")}");
            }

            PumpDispatcher(TimeSpan.FromMilliseconds(20));
        }
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that a Background-priority timer ends after the interval,
    /// so queued work at higher priority, including continuations posted to this dispatcher, runs
    /// while the harness waits on the same thread.
    /// </summary>
    private static void PumpDispatcher(TimeSpan interval)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher) { Interval = interval };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Writes a BGRA checkerboard of 8-pixel cells alternating between two colors. For 96 by 48 the
    /// stride is 384 bytes and the buffer 18,432 bytes; pixel (9, 3) has cell sum 1 + 0 = 1, odd,
    /// so it takes secondArgb.
    /// </summary>
    private static string WritePng(string directory, string fileName, int width, int height, uint firstArgb, uint secondArgb)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        // checked turns an oversized width or height into an OverflowException instead of a
        // wrapped buffer size.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var value = (((x / 8) + (y / 8)) % 2 == 0) ? firstArgb : secondArgb;
                var offset = (y * stride) + (x * 4);
                // The ARGB value is split lowest byte first, so the bytes land in blue, green,
                // red, alpha order as Bgra32 expects.
                pixels[offset] = (byte)value;
                pixels[offset + 1] = (byte)(value >> 8);
                pixels[offset + 2] = (byte)(value >> 16);
                pixels[offset + 3] = (byte)(value >> 24);
            }
        }

        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(stream);
        return path;
    }

    private static string HashFile(string path) => HashBytes(File.ReadAllBytes(path));

    /// <summary>
    /// Produces 64 uppercase hex digits; callers still compare hashes case-insensitively.
    /// </summary>
    private static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// A null path becomes empty. On Windows, "/nested/gamma.png" becomes "\nested\gamma.png" and
    /// then "nested\gamma.png" once the leading separator is trimmed.
    /// </summary>
    private static string NormalizeRelative(string path)
        => (path ?? string.Empty).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

    /// <summary>
    /// Compares full paths case-insensitively with trailing separators removed. Path.GetFullPath
    /// throws on an empty string, so a null path that callers replaced with empty falls back to a
    /// plain comparison and equals only another empty string.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static void WriteJson(string path, object value)
    {
        // Creates the report folder when needed, which matters for a --report path outside the run
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Environment.CurrentDirectory);
        // Indented JSON written as UTF-8 without a byte-order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    /// <summary>
    /// Writes a failure report with the exception type, message and full text. Any error while
    /// writing it is swallowed so the caller still prints the original exception and sets exit code
    /// 1.
    /// </summary>
    private static void TryWriteFailureReport(string reportPath, string runDirectory, Exception exception)
    {
        try
        {
            WriteJson(reportPath, new
            {
                success = false,
                runDirectory = Path.GetFullPath(runDirectory),
                exceptionType = exception.GetType().FullName,
                message = exception.Message,
                detail = exception.ToString()
            });
        }
        catch
        {
            // The original failure remains the diagnostic result.
        }
    }

    /// <summary>
    /// Every assertion failure is an InvalidDataException, caught by TryRunFromArgs like any other
    /// exception.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }

    /// <summary>
    /// Requires three link requests on a view model with no board to leave no board tab open: an
    /// empty folder list fails as an invalid request, a nonexistent folder fails as missing, and an
    /// already cancelled token makes the task throw.
    /// </summary>
    private static void AssertZeroBoardLinkedFolderFailures(MainViewModel viewModel, string runDirectory, string sourceRoot)
    {
        var invalid = WaitForTask(
            viewModel.LinkFoldersToBoardAsync(new LinkedFolderRequest { FolderPaths = [] }, new Point(900, 620)),
            OperationTimeout,
            "invalid zero-board linked-folder request");
        Require(!invalid.Success && invalid.FailureKind == LinkedFolderFailureKind.InvalidRequest && viewModel.BoardTabs.Count == 0 && !viewModel.HasOpenBoards,
            "An invalid linked-folder request left a first board behind.");

        var missing = WaitForTask(
            viewModel.LinkFoldersToBoardAsync(new LinkedFolderRequest { FolderPaths = [Path.Combine(runDirectory, "missing-linked-source")] }, new Point(900, 620)),
            OperationTimeout,
            "missing zero-board linked-folder request");
        Require(!missing.Success && missing.FailureKind == LinkedFolderFailureKind.MissingFolder && viewModel.BoardTabs.Count == 0 && !viewModel.HasOpenBoards,
            "A missing linked folder left a first board behind.");

        // The token is cancelled before the request starts; the request must throw
        // OperationCanceledException, which WaitForTask rethrows unwrapped.
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        var cancelled = false;
        try
        {
            WaitForTask(
                viewModel.LinkFoldersToBoardAsync(new LinkedFolderRequest { FolderPaths = [sourceRoot], IncludeSubdirectories = true }, new Point(900, 620), cancellation.Token),
                OperationTimeout,
                "cancelled zero-board linked-folder request");
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }

        // cancelled stays false if the request completed without throwing, so a request that
        // ignored cancellation also fails this check.
        Require(cancelled && viewModel.BoardTabs.Count == 0 && !viewModel.HasOpenBoards,
            "A cancelled linked-folder request left a first board behind.");
    }
}
