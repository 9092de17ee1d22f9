/*
 * Runs a fixed list of raster-join smoke checks when the command-line switch is present, then
 * writes JSON and text reports and returns a process exit code. Each check builds its own
 * fixtures, either with MakeRaster or with NewPair inside a fresh MainViewModel. It then calls
 * RasterJoinRenderer directly or goes through the editor's JoinSelectedRasterImagesAsync. A failed
 * condition throws InvalidOperationException from Require, which TryRunFromArgs catches per case
 * so later cases still run. Wait pumps the current dispatcher while a task runs, so the async join
 * paths can complete on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static class RasterJoinRegressionChecks
{
    public const string CommandLineSwitch = "--raster-join-smoke";

    /// <summary>
    /// Returns false without doing anything, and leaves exitCode at 0, when the switch is absent.
    /// Otherwise it runs every case and returns true. exitCode is 1 if any case failed.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Treats a null argument array like an empty one, so the search below simply finds no
        // switch.
        args ??= [];
        int switchIndex = Array.FindIndex(args, value => string.Equals(
            value,
            CommandLineSwitch,
            StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        // The argument right after the switch is used as the output folder unless it starts with
        // "--". For example, "--raster-join-smoke out" writes to the full path of "out" under the
        // current directory, while "--raster-join-smoke --verbose" falls back to the generated
        // diagnostics folder.
        string directory = Path.GetFullPath(switchIndex + 1 < args.Length &&
            !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[switchIndex + 1]
            : GeneratedArtifactPaths.Diagnostics("raster-join-smoke"));
        Directory.CreateDirectory(directory);
        // Held by a using declaration for the rest of the method, so it is disposed only after all
        // cases have run and both reports are written.
        using var preferenceScope = UserPreferencesService.PreserveCurrentForDiagnostics();

        List<CaseResult> results = [];
        // Cases run in this order and share the output directory. A case that throws is recorded
        // as failed and the loop moves on to the next one.
        foreach ((string name, Action check) in new (string Name, Action Check)[]
        {
            ("AlphaAndZOrder", () => CheckAlphaAndZOrder(directory)),
            ("RotationCropAndBakedFlip", CheckRotationCropAndBakedFlip),
            ("LiveRasterSourceRemainsEditable", CheckLiveRasterSourceRemainsEditable),
            ("BrushImageJoinHistoryAndPortablePackage", () => CheckJoinHistoryAndPackage(directory)),
            ("MissingSourceIsAtomic", CheckMissingSourceIsAtomic),
            ("LockedImageIsAtomic", () => CheckLockedSourceIsAtomic(false)),
            ("LockedAncestorIsAtomic", () => CheckLockedSourceIsAtomic(true)),
            ("InvalidRenderGeometryIsAtomic", CheckInvalidRenderGeometryIsAtomic),
            ("OutputAllocationIsBounded", CheckOutputAllocationIsBounded),
            ("ChangedSelectionCancelsStagedJoin", () => CheckAsyncCancellation(false)),
            ("DisposedEditorCancelsStagedJoin", () => CheckAsyncCancellation(true))
        })
        {
            try
            {
                check();
                results.Add(new CaseResult(name, true, null));
            }
            catch (Exception exception)
            {
                // The report keeps the full exception text with its stack trace, while standard
                // error gets only the message.
                results.Add(new CaseResult(name, false, exception.ToString()));
                Console.Error.WriteLine($"RASTER JOIN SMOKE FAILURE: {name}: {exception.Message}");
            }
        }

        // With the eleven cases listed above and two failures, the summary reads "9/11 passed, 2
        // failed."
        int failed = results.Count(result => !result.Passed);
        string summary = $"RASTER JOIN SMOKE: {results.Count - failed}/{results.Count} passed, {failed} failed.";
        // Any earlier report with the same name in the directory is overwritten. A passing case is
        // serialized with a null Error.
        File.WriteAllText(
            Path.Combine(directory, "raster-join-smoke.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                CompletedAt = DateTime.UtcNow,
                Passed = failed == 0,
                Summary = summary,
                Cases = results
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Writes the summary line and then one line per case. A failed case's line carries the
        // full exception text, which can span several lines.
        File.WriteAllText(
            Path.Combine(directory, "raster-join-smoke.txt"),
            summary + Environment.NewLine +
            string.Join(Environment.NewLine, results.Select(result =>
                (result.Passed ? "PASS" : "FAIL") + $" {result.Name}" +
                (result.Error == null ? "" : $": {result.Error}"))));
        Console.WriteLine(summary);
        Console.WriteLine(failed == 0 ? "RASTER JOIN SMOKE PASSED" : "RASTER JOIN SMOKE FAILED");
        exitCode = failed == 0 ? 0 : 1;
        return true;
    }

    /// <summary>
    /// The two rasters overlap on x 12..24, so the union must span x 0..36. The upper item is
    /// passed first, so the overlap check expects Z 10 below Z 20. Half-opaque blue over opaque red
    /// gives about (A255, R127, G0, B128). The blue-only region at x 30 must stay half transparent
    /// at alpha 128.
    /// </summary>
    private static void CheckAlphaAndZOrder(string directory)
    {
        ImageItemViewModel lower = MakeRaster("Red image", 24, 16, Colors.Red, 0, 0, 10);
        ImageItemViewModel upper = MakeRaster("Blue brush stroke", 24, 16, Colors.Blue, 12, 0, 20);
        upper.Opacity = 0.5;
        RasterJoinResult result = RasterJoinRenderer.Compose((upper, upper.RasterCompositeBitmap), (lower, lower.RasterCompositeBitmap));
        RequireRect(result.WorldBounds, new Rect(0, 0, 36, 16), "The union moved or clipped an image.");
        RequirePixel(result.Bitmap, 4, 8, Colors.Red, "The uncovered lower image changed.", 2);
        RequirePixel(result.Bitmap, 18, 8, Color.FromArgb(255, 127, 0, 128), "Opacity or board stacking order changed the overlap.", 3);
        RequirePixel(result.Bitmap, 30, 8, Color.FromArgb(128, 0, 0, 255), "The transparent brush edge became opaque.", 3);
        WritePng(Path.Combine(directory, "alpha-and-z-order.png"), result.Bitmap);
    }

    private static void CheckRotationCropAndBakedFlip()
    {
        // The left half of the source is blue and the right half is red, so the colour at a sample
        // point shows which source columns were used.
        BitmapSource source = MakeSplitBitmap(32, 16, Colors.Blue, Colors.Red);
        ImageItemViewModel item = MakeRaster("Flipped cropped rotated image", 32, 16, Colors.Transparent, 10, 20, 1);
        item.SetCropNormalized(0.5, 0, 1, 1);
        item.Rotation = 90;
        RasterJoinResult result = RasterJoinRenderer.Compose((item, source));
        // The item centre is (10+16, 20+8) = (26, 28). Rotating the 32x16 footprint by 90 degrees
        // gives a 16x32 box around that centre, x 18..34 and y 12..44. The crop is expected to
        // leave this extent unchanged.
        RequireRect(result.WorldBounds, new Rect(18, 12, 16, 32), "Rotation did not use the image centre and complete rotated extent.");
        // Samples are taken at fractions of the output bitmap size rather than at world
        // coordinates, so they do not depend on the output pixel density.
        RequirePixel(result.Bitmap, result.Bitmap.PixelWidth / 2, result.Bitmap.PixelHeight / 2, Colors.Red, "The crop or baked image flip selected the wrong source half.");
        RequirePixel(result.Bitmap, result.Bitmap.PixelWidth / 2, result.Bitmap.PixelHeight / 4, Colors.Red, "The cropped pixels did not fill the rotated image.");
        item.ResetCrop();
        // Without the crop, a clockwise quarter turn is expected to put the source's left (blue)
        // half at the top and its right (red) half at the bottom.
        RasterJoinResult full = RasterJoinRenderer.Compose((item, source));
        RequirePixel(full.Bitmap, full.Bitmap.PixelWidth / 2, full.Bitmap.PixelHeight / 4, Colors.Blue, "The upper part of the clockwise rotation used the wrong source pixels.");
        RequirePixel(full.Bitmap, full.Bitmap.PixelWidth / 2, full.Bitmap.PixelHeight * 3 / 4, Colors.Red, "The lower part of the clockwise rotation used the wrong source pixels.");
    }

    /// <summary>
    /// Checks that composing from an item's live composite bitmap neither freezes nor alters it.
    /// The joined result must also stay a separate pixel copy after the source is repainted.
    /// </summary>
    private static void CheckLiveRasterSourceRemainsEditable()
    {
        ImageItemViewModel item = MakeRaster("Live raster", 16, 16, Colors.Green, 0, 0, 1);
        BitmapSource source = item.RasterCompositeBitmap;
        byte[] before = ReadPixels(source);
        RasterJoinResult result = RasterJoinRenderer.Compose((item, source));
        Require(!source.IsFrozen, "Joining froze a live raster composite owned by the source document.");
        Require(ReadPixels(source).SequenceEqual(before), "Compositing changed the original source pixels.");
        // Replaces the whole active layer with yellow. The composite must follow the edit, but the
        // earlier join result must keep its green pixels.
        item.RasterDocument!.RestoreActiveLayerPixels(SolidPixels(16, 16, Colors.Yellow), true);
        RequirePixel(item.RasterCompositeBitmap, 8, 8, Colors.Yellow, "The source raster document could no longer be edited after composition.", 2);
        RequirePixel(result.Bitmap, 8, 8, Colors.Green, "The joined output retained a live reference to the source instead of a pixel snapshot.", 2);
    }

    /// <summary>
    /// Runs the full editor path on a real board. It joins a file-backed image with a Brush stroke
    /// under a shared group and folder, with a child, a link and a feedback note attached. It then
    /// checks one-step Undo and Redo, then saving, moving and reopening the package after the
    /// original image file is renamed away, and finally painting and saving the joined layer again.
    /// </summary>
    private static void CheckJoinHistoryAndPackage(string directory)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        // Removes the items of the initial board so the item counts checked below include only
        // this fixture.
        vm.Board.Clear();
        string imagePath = Path.Combine(directory, "source-image.png");
        WritePng(imagePath, SolidBitmap(24, 16, Colors.Red));
        ImageItemViewModel imageItem = new(imagePath, FileStamp.FromPath(imagePath), 24, 16)
        {
            Name = "Imported image",
            X = 0,
            Y = 0,
            Z = 10,
            ImageTitleVisible = false,
            ImageFrameArgb = 0
        };
        vm.Board.Add(imageItem, markDirty: true, autoAssignName: false);
        // Add the actual single-stroke paint path, not only a lower-level
        // raster fixture: this verifies the selected transform/opacity and
        // its restored committed world are joined together.
        ImageItemViewModel brush = vm.AddBoardBrushBitmap(
            SolidBitmap(24, 16, Colors.Blue), new Rect(12, 0, 24, 16), 1)
            ?? throw new InvalidOperationException("The real board Brush commit did not publish a fixture stroke.");
        brush.Z = 20;
        brush.Opacity = 0.5;
        // The group and folder are assigned to both selected items, so the join has one common
        // group and folder to carry over.
        ImageItemViewModel group = new(string.Empty, default, 64, 48)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Group,
            Name = "Common group"
        };
        ImageItemViewModel folder = new(string.Empty, default, 10, 10)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Folder,
            Name = "Common folder"
        };
        vm.Board.Add(group, true, false);
        vm.Board.Add(folder, true, false);
        imageItem.ParentId = brush.ParentId = group.Id;
        imageItem.FolderId = brush.FolderId = folder.Id;
        // The sentinel is never selected. It is a child of the image, so the join must re-parent
        // it onto the new item instead of removing it.
        ImageItemViewModel sentinel = new(string.Empty, default, 10, 10)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            Name = "Unselected sentinel",
            X = -60,
            Y = -60,
            ParentId = imageItem.Id
        };
        vm.Board.Add(sentinel, true, false);
        BoardLinkViewModel link = new() { FromId = brush.Id, ToId = sentinel.Id };
        vm.Board.AddLink(link, true, true);
        BoardFeedbackNoteViewModel feedback = new()
        {
            Body = "Keep this feedback",
            ParentItemId = imageItem.Id
        };
        vm.Board.AddFeedbackNote(feedback, true);
        Select(vm, imageItem, brush);
        // Commits the fixture setup as its own history step. The single Undo after the join is
        // then expected to land exactly on this state.
        vm.CommitBoardGestureHistory();

        Guid[] originalIds = vm.Board.Items.Select(item => item.Id).OrderBy(id => id).ToArray();
        byte[] originalImageBytes = File.ReadAllBytes(imagePath);
        byte[] originalBrushBytes = File.ReadAllBytes(brush.Path);
        Require(Wait(vm.JoinSelectedRasterImagesAsync()), "Joining an imported image and a real Brush stroke failed: " + vm.StatusText);
        // Before the join the board holds five items: image, brush, group, folder and sentinel.
        // Replacing the two selected items with one leaves four.
        Require(vm.Board.Items.Count == 4 && vm.Board.Items.Contains(sentinel), "The join did not replace exactly the selected items.");
        ImageItemViewModel joined = vm.Board.SelectedItems.Single();
        Guid joinedId = joined.Id;
        Require(joined.IsImage && joined.RasterDocument is { Layers.Count: 1 }, "The joined item did not contain an editable flattened raster layer.");
        Require(!originalIds.Contains(joinedId), "The joined item reused a source identity.");
        Require(joined.ParentId == group.Id && joined.FolderId == folder.Id &&
            sentinel.ParentId == joinedId && link.FromId == joinedId && link.ToId == sentinel.Id &&
            feedback.ParentItemId == joinedId, "Joining lost the common group/folder or detached children, links, or feedback.");
        // These values match the renderer-level alpha check: the union spans x 0..36, and the
        // overlap at (18, 8) is half-opaque blue over red.
        RequireRect(joined.WorldBounds, new Rect(0, 0, 36, 16), "The production join changed the board footprint.");
        RequirePixel(joined.RasterCompositeBitmap, 18, 8, Color.FromArgb(255, 127, 0, 128), "The production join lost alpha composition.", 3);
        byte[] joinedPixels = ReadPixels(joined.RasterCompositeBitmap);
        Require(File.ReadAllBytes(imagePath).SequenceEqual(originalImageBytes) &&
            File.ReadAllBytes(brush.Path).SequenceEqual(originalBrushBytes), "Joining modified an original image or Brush source file.");

        vm.Undo();
        Require(vm.Board.Items.Select(item => item.Id).OrderBy(id => id).SequenceEqual(originalIds),
            "One Undo did not restore the complete original item identity set.");
        ImageItemViewModel restoredBrush = vm.Board.Items.Single(item => item.Id == brush.Id);
        Require(Math.Abs(restoredBrush.Opacity - 0.5) < 0.00001 && restoredBrush.X == 12,
            "Undo did not restore the original Brush transform and opacity.");
        Require(vm.Board.Items.Single(item => item.Id == sentinel.Id).ParentId == imageItem.Id &&
            vm.Board.Links.Single(item => item.Id == link.Id).FromId == brush.Id &&
            vm.Board.FeedbackNotes.Single(item => item.Id == feedback.Id).ParentItemId == imageItem.Id,
            "Undo did not restore the original child, link, and feedback attachments.");
        vm.Redo();
        joined = vm.Board.Items.Single(item => item.Id == joinedId);
        Require(vm.Board.Items.Count == 4 && joined.RasterCompositeBitmap is { } &&
            ReadPixels(joined.RasterCompositeBitmap).SequenceEqual(joinedPixels),
            "One Redo did not restore the complete joined raster and its pixels.");

        string savedPath = Path.Combine(directory, "joined-board.inref");
        Require(vm.SaveToPath(savedPath, clearDirty: true), "The joined board failed to save: " + vm.StatusText);
        Require(!InRefPackageValidator.Validate(savedPath, true).HasErrors, "The joined package contains invalid or missing packed assets.");
        string portableDirectory = Path.Combine(directory, "portable");
        Directory.CreateDirectory(portableDirectory);
        string portablePath = Path.Combine(portableDirectory, "joined-board.inref");
        // Release every mapping of the generic extracted-package cache before
        // replacing the container, so the next validation extracts the newly
        // copied container instead of reusing that cache.
        InRefPackageMediaSource.InvalidatePackage(savedPath);
        File.Move(savedPath, portablePath, overwrite: true);
        // Renames the source image so it cannot be read at its original path. Any pixels the
        // reopened board shows must then come from inside the package.
        File.Move(imagePath, imagePath + ".retired", overwrite: true);
        InRefPackageMediaSource.InvalidatePackage(portablePath);
        using MainViewModel reopened = new(suppressStartupRecovery: true, createInitialBoard: true);
        // Loads the moved package into a separate editor instance, so nothing cached in the first
        // view model can supply the result.
        reopened.ApplyHistoryDocument(InRefProjectFormat.Load(portablePath), portablePath, portablePath, false, null);
        ImageItemViewModel reopenedItem = reopened.Board.Items.Single(item => item.Id == joinedId);
        Require(reopenedItem.ParentId == group.Id && reopenedItem.FolderId == folder.Id &&
            reopened.Board.Items.Single(item => item.Id == sentinel.Id).ParentId == joinedId &&
            reopened.Board.Links.Single(item => item.Id == link.Id).FromId == joinedId &&
            reopened.Board.FeedbackNotes.Single(item => item.Id == feedback.Id).ParentItemId == joinedId,
            "The moved package lost the joined hierarchy or content attachments.");
        Require(reopenedItem.RasterDocument is not null &&
            reopenedItem.RasterCompositeBitmap is not null &&
            ReadPixels(reopenedItem.RasterCompositeBitmap).SequenceEqual(joinedPixels),
            "Moving the package and retiring the original image lost joined raster pixels.");
        Require(Wait(reopened.EnterRasterImageEditAsync(reopenedItem)),
            "The joined raster could not enter Brush editing after package reopen.");
        byte[] editedPixels = reopenedItem.RasterDocument!.CaptureActiveLayerPixels();
        // Works out the BGRA byte offset of pixel (18, 8) in the active layer. For a layer 36
        // pixels wide it is (8*36+18)*4 = 1224. The four writes then set B=0, G=255, R=255, A=255,
        // which is opaque yellow.
        int editedOffset = (8 * reopenedItem.RasterDocument.PixelWidth + 18) * 4;
        editedPixels[editedOffset] = 0;
        editedPixels[editedOffset + 1] = 255;
        editedPixels[editedOffset + 2] = 255;
        editedPixels[editedOffset + 3] = 255;
        reopenedItem.RasterDocument.RestoreActiveLayerPixels(editedPixels, true);
        RequirePixel(reopenedItem.RasterCompositeBitmap, 18, 8, Colors.Yellow, "The reopened joined layer could not be painted.");
        reopened.ExitRasterImageEditMode();
        string reusedPath = Path.Combine(portableDirectory, "edited-joined-board.inref");
        Require(reopened.SaveToPath(reusedPath, clearDirty: true), "The edited joined raster failed to save.");
        using MainViewModel reused = new(suppressStartupRecovery: true, createInitialBoard: true);
        // A third editor reloads the re-saved package, so the painted pixel must come from the
        // saved file.
        reused.ApplyHistoryDocument(InRefProjectFormat.Load(reusedPath), reusedPath, reusedPath, false, null);
        RequirePixel(reused.Board.Items.Single(item => item.Id == joinedId).RasterCompositeBitmap,
            18, 8, Colors.Yellow, "The edited joined layer did not survive another package save/reload.");
        vm.Board.IsDirty = reopened.Board.IsDirty = reused.Board.IsDirty = false;
    }

    /// <summary>
    /// A second item with no raster document must make the whole join fail. Nothing on the board
    /// may change.
    /// </summary>
    private static void CheckMissingSourceIsAtomic()
    {
        using MainViewModel vm = NewPair(out ImageItemViewModel first, out ImageItemViewModel second);
        second.RasterDocument = null;
        RequireRejectedWithoutMutation(vm, first, second, "An image without source pixels was joined.");
    }

    /// <summary>
    /// Locks either the second item itself or a new group that becomes its parent. Both cases must
    /// reject the join without changes.
    /// </summary>
    private static void CheckLockedSourceIsAtomic(bool ancestor)
    {
        using MainViewModel vm = NewPair(out ImageItemViewModel first, out ImageItemViewModel second);
        if (ancestor)
        {
            var parent = new ImageItemViewModel(string.Empty, default, 10, 10)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Group,
                Name = "Locked parent",
                Locked = true
            };
            vm.Board.Add(parent, true, false);
            second.ParentId = parent.Id;
        }
        else second.Locked = true;
        RequireRejectedWithoutMutation(vm, first, second,
            ancestor ? "A raster inside a locked ancestor was joined." : "A locked raster was joined.");
    }

    private static void CheckInvalidRenderGeometryIsAtomic()
    {
        using MainViewModel vm = NewPair(out ImageItemViewModel first, out ImageItemViewModel second);
        // Moves the second item far from the first, so that together they no longer form a valid
        // render footprint.
        second.X = 2_000_000; // Finite, but not a valid board render footprint.
        RequireRejectedWithoutMutation(vm, first, second, "An invalid render footprint was accepted.");
    }

    /// <summary>
    /// A 20,000 by 10,000 footprint is 200,000,000 pixels. That is about 5.6 times the
    /// 36,000,000-pixel cap and wider than the 16,384 side limit, so the plan must choose a density
    /// below 1. A density near 0.42 would fit, at roughly 8,400 by 4,200 pixels.
    /// </summary>
    private static void CheckOutputAllocationIsBounded()
    {
        // The model need not expose a mutable bitmap to exercise output
        // planning; only the finite render footprint is used by the plan.
        ImageItemViewModel item = new(string.Empty, default, 20_000, 10_000);
        RasterJoinPlan plan = RasterJoinRenderer.Plan(new[] { (item, 20_000, 10_000) });
        Require(plan.PixelWidth <= 16384 &&
            plan.PixelHeight <= 16384 &&
            (long)plan.PixelWidth * plan.PixelHeight <= 36_000_000L,
            "A high-resolution source produced an output plan outside the allocation limits.");
        Require(plan.Density < 1 && plan.Density >= 0.01,
            "An oversized image was not downsampled within the board scale range.");
    }

    private static void CheckAsyncCancellation(bool dispose)
    {
        // Not held by a using declaration, because the dispose case disposes the editor while the
        // join is pending. The finally block disposes it only in the other case.
        MainViewModel vm = NewPair(out ImageItemViewModel first, out ImageItemViewModel second);
        try
        {
            // The board is captured before any disposal so its items and selection can still be
            // inspected afterwards.
            BoardViewModel board = vm.Board;
            ImageItemViewModel[] originalItems = board.Items.ToArray();
            Task<bool> pending = vm.JoinSelectedRasterImagesAsync();
            // The join must still be pending after its synchronous part. If it were not, the
            // change of selection or disposal below would come too late to test cancellation.
            Require(!pending.IsCompleted, "The fixture did not reach asynchronous Join staging.");
            if (dispose) vm.Dispose();
            else board.ReplaceSelectionWithSingleItem(first);
            // Wait pumps the dispatcher until the pending join finishes. It must finish with
            // false, not with a joined item.
            Require(!Wait(pending), dispose
                ? "A disposed editor completed a pending Join."
                : "A changed selection completed a stale pending Join.");
            Require(board.Items.SequenceEqual(originalItems) && board.Items.Contains(first) && board.Items.Contains(second),
                "Cancelling a staged Join removed or replaced the original items.");
            if (!dispose) Require(board.SelectedItems.Count == 1 && board.SelectedItems.Single() == first,
                "The cancelled Join overwrote the user's newer selection.");
            board.IsDirty = false;
        }
        finally
        {
            if (!dispose) vm.Dispose();
        }
    }

    /// <summary>
    /// Snapshots the items, the sorted selected IDs and the first item's pixels, then runs the join
    /// and requires it to fail. Every snapshot must still match afterwards.
    /// </summary>
    private static void RequireRejectedWithoutMutation(MainViewModel vm,
        ImageItemViewModel first, ImageItemViewModel second, string failure)
    {
        ImageItemViewModel[] items = vm.Board.Items.ToArray();
        Guid[] selected = vm.Board.SelectedItems.Select(item => item.Id).OrderBy(id => id).ToArray();
        byte[] pixels = ReadPixels(first.RasterCompositeBitmap);
        // Clears the dirty flag first, so any change made by the rejected join shows up as a dirty
        // board.
        vm.Board.IsDirty = false;
        Require(!Wait(vm.JoinSelectedRasterImagesAsync()), failure);
        Require(vm.Board.Items.SequenceEqual(items) &&
            vm.Board.Items.Contains(first) && vm.Board.Items.Contains(second) &&
            vm.Board.SelectedItems.Select(item => item.Id).OrderBy(id => id).SequenceEqual(selected) &&
            ReadPixels(first.RasterCompositeBitmap).SequenceEqual(pixels) &&
            !vm.Board.IsDirty, "A rejected join changed source objects, pixels, selection, or the dirty state.");
    }

    /// <summary>
    /// Creates an editor holding two overlapping 16x16 rasters, red at x 0 and blue at x 8. Both
    /// are selected and the red one is primary. The caller owns the returned view model and must
    /// dispose it.
    /// </summary>
    private static MainViewModel NewPair(out ImageItemViewModel first, out ImageItemViewModel second)
    {
        MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        vm.Board.Clear();
        first = MakeRaster("First raster", 16, 16, Colors.Red, 0, 0, 1);
        second = MakeRaster("Second raster", 16, 16, Colors.Blue, 8, 0, 2);
        vm.Board.Add(first, true, false);
        vm.Board.Add(second, true, false);
        Select(vm, first, second);
        return vm;
    }

    /// <summary>
    /// Clears the old selection, marks each given item selected and makes the first one primary. An
    /// empty argument list throws at items[0].
    /// </summary>
    private static void Select(MainViewModel vm, params ImageItemViewModel[] items)
    {
        vm.Board.ClearSelection();
        foreach (ImageItemViewModel item in items) item.IsSelected = true;
        vm.Board.SetPrimarySelection(items[0]);
    }

    /// <summary>
    /// Builds an item with no file path whose pixels come only from a raster document created from
    /// a solid bitmap.
    /// </summary>
    private static ImageItemViewModel MakeRaster(string name, int width, int height, Color color,
        double x, double y, int z)
    {
        BitmapSource bitmap = SolidBitmap(width, height, color);
        return new ImageItemViewModel(string.Empty, default, width, height)
        {
            Name = name,
            X = x,
            Y = y,
            Z = z,
            ImageTitleVisible = false,
            ImageFrameArgb = 0,
            RasterDocument = RasterDocumentViewModel.FromBitmap(bitmap, name)
        };
    }

    private static BitmapSource SolidBitmap(int width, int height, Color color)
    {
        // Uses 96 DPI and a stride of four bytes per pixel. Freezing makes the bitmap immutable.
        BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, SolidPixels(width, height, color), width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private static byte[] SolidPixels(int width, int height, Color color)
    {
        // Bytes are written in BGRA order to match Bgra32; a 16x16 bitmap takes 1024 bytes. The
        // checked product throws OverflowException instead of wrapping for very large sizes.
        byte[] pixels = new byte[checked(width * height * 4)];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = color.B; pixels[i + 1] = color.G; pixels[i + 2] = color.R; pixels[i + 3] = color.A;
        }
        return pixels;
    }

    private static BitmapSource MakeSplitBitmap(int width, int height, Color left, Color right)
    {
        byte[] pixels = SolidPixels(width, height, left);
        // Columns from width/2 up to the end get the right colour. For a width of 32 that is
        // columns 16..31, and for an odd width such as 5 the right side gets three columns.
        for (int y = 0; y < height; y++)
            for (int x = width / 2; x < width; x++)
            {
                int offset = (y * width + x) * 4;
                pixels[offset] = right.B; pixels[offset + 1] = right.G; pixels[offset + 2] = right.R; pixels[offset + 3] = right.A;
            }
        BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private static byte[] ReadPixels(BitmapSource bitmap)
    {
        // Converts any other format to Bgra32, so callers can always address a pixel as
        // (y*width+x)*4 with bytes in B, G, R, A order.
        BitmapSource source = bitmap.Format == System.Windows.Media.PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        byte[] pixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return pixels;
    }

    /// <summary>
    /// Reads the whole bitmap on each call and compares every channel within the tolerance. For
    /// example, pixel (4, 8) in a 24-pixel-wide bitmap starts at byte (8*24+4)*4 = 784.
    /// </summary>
    private static void RequirePixel(BitmapSource bitmap, int x, int y, Color expected, string failure, int tolerance = 2)
    {
        byte[] pixels = ReadPixels(bitmap);
        int offset = (y * bitmap.PixelWidth + x) * 4;
        Color actual = Color.FromArgb(pixels[offset + 3], pixels[offset + 2], pixels[offset + 1], pixels[offset]);
        Require(Math.Abs(actual.A - expected.A) <= tolerance && Math.Abs(actual.R - expected.R) <= tolerance &&
            Math.Abs(actual.G - expected.G) <= tolerance && Math.Abs(actual.B - expected.B) <= tolerance,
            failure + $" Expected {expected}, found {actual} at ({x},{y}).");
    }

    /// <summary>
    /// Position and size must each match within 1e-4 board units.
    /// </summary>
    private static void RequireRect(Rect actual, Rect expected, string failure)
    {
        Require(Math.Abs(actual.X - expected.X) < 1e-4 && Math.Abs(actual.Y - expected.Y) < 1e-4 &&
            Math.Abs(actual.Width - expected.Width) < 1e-4 && Math.Abs(actual.Height - expected.Height) < 1e-4,
            failure + $" Expected {expected}, found {actual}.");
    }

    /// <summary>
    /// File.Create overwrites an existing file at the path.
    /// </summary>
    private static void WritePng(string path, BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Waits up to 30 seconds. Instead of blocking the thread, it pushes a nested dispatcher frame
    /// that a background timer ends after 20 ms, then checks the task again. If the task's
    /// continuations are posted to this thread's dispatcher, blocking would stop them from running.
    /// </summary>
    private static T Wait<T>(Task<T> task)
    {
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("The raster join operation timed out.");
            var frame = new System.Windows.Threading.DispatcherFrame();
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background,
                System.Windows.Threading.Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(20)
            };
            // Stopping the timer inside its own tick means each frame ends once. A new timer and
            // frame are created on the next pass of the loop.
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        // GetResult rethrows the task's original exception rather than wrapping it in an
        // AggregateException, so the case report shows the real failure.
        return task.GetAwaiter().GetResult();
    }

    private static void Require(bool condition, string message)
    {
        // The exception ends the current case, and the loop in TryRunFromArgs records it as a
        // failure.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// One report entry per case. Error holds the full exception text for a failed case and is null
    /// when the case passed.
    /// </summary>
    private sealed record CaseResult(string Name, bool Passed, string Error);
}
