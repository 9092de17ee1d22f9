/*
 * Runs the image-save lifetime smoke checks, but only when the "--image-save-lifetime-smoke"
 * argument is present. Each check gets its own subfolder under an output root and writes one PASS
 * or FAIL line to report.txt and the console. Each check builds a MainViewModel with startup
 * recovery suppressed, then adds a generated frozen bitmap or a path to a file that does not
 * exist. It then saves and asserts on dirty state, missing flags, files on disk and entry into
 * raster editing. PumpFor and Await run the WPF dispatcher on the calling thread, so timer-driven
 * and async work can finish between steps.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

internal static class ImageSaveLifetimeRegressionChecks
{
    /// <summary>
    /// Returns false when the flag is absent, so the caller can go on with normal startup. Returns
    /// true once the checks have run, with exitCode set to 1 if any check threw.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!args.Contains("--image-save-lifetime-smoke"))
        {
            return false;
        }

        // Diagnostic stubs are configured before any view model is constructed by the checks
        // below.
        InRef.Services.Auth.AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();

        // A path is taken only when "--out" has a following argument; if "--out" is the last
        // argument, the default diagnostics folder is used instead.
        int outFlag = Array.IndexOf(args, "--out");
        string root = outFlag >= 0 && outFlag + 1 < args.Length
            ? Path.GetFullPath(args[outFlag + 1])
            : GeneratedArtifactPaths.Diagnostics("ImageSaveLifetime");
        Directory.CreateDirectory(root);

        (string Name, Action<string> Run)[] checks =
        [
            ("SavedAndMovedImageEditing", SavedAndMovedImageEditing),
            ("UndoAfterSaveRetainsImage", UndoAfterSaveRetainsImage),
            ("OtherBoardRetainsSharedImport", OtherBoardRetainsSharedImport),
            ("MissingOriginalCannotSilentlySave", MissingOriginalCannotSilentlySave),
            ("UpdateSavesEveryDirtyBoard", UpdateSavesEveryDirtyBoard),
            ("UpdateStopsWhenUntitledSaveCancelled", UpdateStopsWhenUntitledSaveCancelled),
            ("UpdateStopsWhenSaveFails", UpdateStopsWhenSaveFails),
        ];
        List<string> results = [];
        foreach (var check in checks)
        {
            // Each check is isolated, so an exception from one is recorded and the remaining
            // checks still run.
            try
            {
                string checkRoot = Path.Combine(root, check.Name);
                Directory.CreateDirectory(checkRoot);
                check.Run(checkRoot);
                results.Add("PASS: " + check.Name);
            }
            catch (Exception exception)
            {
                exitCode = 1;
                results.Add("FAIL: " + check.Name + " - " + exception);
            }
        }

        // Passed is derived as total minus FAIL lines, e.g. 7 checks with 2 failures gives "5
        // passed, 2 failed.". Both counts are taken before this summary line is added.
        results.Add($"Image save lifetime: {checks.Length - results.Count(line => line.StartsWith("FAIL:"))} passed, {results.Count(line => line.StartsWith("FAIL:"))} failed.");
        File.WriteAllLines(Path.Combine(root, "report.txt"), results);
        foreach (string line in results)
        {
            Console.WriteLine(line);
        }
        return true;
    }

    /// <summary>
    /// Builds a 32x24 Bgra32 image with every byte 208, then sets each fourth byte (alpha) to 255
    /// so it is opaque. The stride is 32*4 = 128 bytes per row. Freezing makes it read-only and
    /// usable from any thread.
    /// </summary>
    private static BitmapSource Fixture()
    {
        byte[] pixels = Enumerable.Repeat((byte)208, 32 * 24 * 4).ToArray();
        for (int offset = 3; offset < pixels.Length; offset += 4)
        {
            pixels[offset] = 255;
        }
        BitmapSource image = BitmapSource.Create(
            32,
            24,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            32 * 4);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Checks that the first board, saved and re-dirtied, and an untitled second board both end up
    /// clean and readable from disk. Saving must also leave the active tab unchanged.
    /// </summary>
    private static void UpdateSavesEveryDirtyBoard(string root)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        vm.AddBitmapAsImage(Fixture(), new Point(), "First reference");
        Require(vm.SaveToPath(Path.Combine(root, "first.inref"), clearDirty: true), vm.StatusText);
        BoardTabViewModel firstTab = vm.ActiveBoardTab;

        // Re-dirtying after the first save makes this board need saving again, this time through
        // its existing FilePath.
        vm.Board.IsDirty = true;
        vm.NewBoard();
        vm.AddBitmapAsImage(Fixture(), new Point(20, 20), "Second reference");
        BoardTabViewModel secondTab = vm.ActiveBoardTab;

        // The callback stands in for the Save As prompt and writes the untitled board to
        // second.inref.
        Require(BoardCloseGuard.SaveAllBeforeUpdate(vm, _ => vm.SaveToPath(Path.Combine(root, "second.inref"), clearDirty: true)), vm.StatusText);
        Require(vm.BoardTabs.All(tab => !tab.Board.IsDirty), "A board was left dirty before updating.");
        Require(ReferenceEquals(vm.ActiveBoardTab, secondTab), "Saving changed the active board.");
        Require(InRefProjectFormat.Load(firstTab.Board.FilePath!) is not null, "The first saved package could not be read.");
        Require(InRefProjectFormat.Load(secondTab.Board.FilePath!) is not null, "The second saved package could not be read.");
    }

    private static void UpdateStopsWhenUntitledSaveCancelled(string root)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        vm.AddBitmapAsImage(Fixture(), new Point(), "Unsaved reference");
        // A callback returning false models a cancelled Save As. The update must be refused and
        // the board must stay dirty.
        Require(!BoardCloseGuard.SaveAllBeforeUpdate(vm, _ => false), "Cancelled Save As allowed an update.");
        Require(vm.Board.IsDirty, "Cancelled Save As discarded the board's dirty state.");
    }

    private static void UpdateStopsWhenSaveFails(string root)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        // The image path does not exist, so saving through the board's FilePath is expected to
        // fail.
        vm.AddImage(Path.Combine(root, "missing.jpg"), new Point());
        vm.Board.FilePath = Path.Combine(root, "failed.inref");
        vm.Board.IsDirty = true;
        Require(!BoardCloseGuard.SaveAllBeforeUpdate(vm), "Failed save allowed an update.");
        Require(vm.Board.IsDirty, "Failed save discarded the board's dirty state.");
    }

    /// <summary>
    /// Imports an image, saves it, edits it and saves again, then copies the package elsewhere and
    /// deletes the original package. After the first view model is disposed, its temporary original
    /// must be gone. The moved copy must still restore the item in an editable, non-missing state.
    /// </summary>
    private static void SavedAndMovedImageEditing(string root)
    {
        string originalPackage = Path.Combine(root, "original.inref");
        string movedPackage = Path.Combine(root, "moved.inref");
        Guid itemId;
        string originalPath;

        using (MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true))
        {
            ImageItemViewModel item = vm.AddBitmapAsImage(Fixture(), new Point(), "Browser image");
            itemId = item.Id;
            originalPath = item.Path;
            Require(vm.SaveToPath(originalPackage, clearDirty: true), vm.StatusText);
            // Pumping 750 ms lets the watcher debounce run before IsMissing is checked.
            PumpFor(750);
            Require(!item.IsMissing, "Saved image was marked missing after watcher debounce.");
            Require(Await(vm.EnterRasterImageEditAsync(item)), vm.StatusText);
            vm.ExitRasterImageEditMode();
            Require(vm.SaveToPath(originalPackage, clearDirty: true), vm.StatusText);
            File.Copy(originalPackage, movedPackage, overwrite: true);
        }

        // Runs after the using block has disposed the first view model, which is what should
        // release the session's temporary original.
        File.Delete(originalPackage);
        Require(!File.Exists(originalPath), "The completed import session did not release its temporary original.");
        BoardDocument? loaded = InRefProjectFormat.Load(movedPackage);
        using MainViewModel opened = new(suppressStartupRecovery: true, createInitialBoard: true);
        opened.NewBoard();
        Require(opened.ApplyHistoryDocument(loaded!, movedPackage, movedPackage), "Moved package did not restore.");
        ImageItemViewModel restored = opened.Board.Items.Single(i => i.Id == itemId);
        Require(!restored.IsMissing && Await(opened.EnterRasterImageEditAsync(restored)), opened.StatusText);
    }

    private static void UndoAfterSaveRetainsImage(string root)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        ImageItemViewModel image = vm.AddBitmapAsImage(Fixture(), new Point(), "Clipboard history");
        // History is committed after each add, so the single Undo below removes only the shape.
        vm.CommitBoardGestureHistory();
        vm.AddShapeAtWorld(new Point(100, 100), ImageItemViewModel.ShapePresetKind.Rectangle);
        vm.CommitBoardGestureHistory();
        Require(vm.SaveToPath(Path.Combine(root, "history.inref"), clearDirty: true), vm.StatusText);
        PumpFor(750);

        // The undo happens after a save, and the restored image must still point at a usable file
        // rather than a deleted session path.
        vm.Undo();
        ImageItemViewModel restored = vm.Board.Items.Single(i => i.Id == image.Id);
        Require(!restored.IsMissing, "Undo restored a deleted session image path.");
        Require(Await(vm.EnterRasterImageEditAsync(restored)), vm.StatusText);
        vm.ExitRasterImageEditMode();
        vm.Redo();
        // Redo brings the shape back, giving the image plus the shape.
        Require(vm.Board.Items.Count == 2, "Redo failed to restore the second item.");
    }

    /// <summary>
    /// The second tab references the same imported file as the first, unsaved tab. Saving the
    /// second board must not delete a file the first still needs.
    /// </summary>
    private static void OtherBoardRetainsSharedImport(string root)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        ImageItemViewModel image = vm.AddBitmapAsImage(Fixture(), new Point(), "Shared clipboard image");
        BoardTabViewModel firstTab = vm.ActiveBoardTab;
        string originalPath = image.Path;
        vm.NewBoardTabCommand.Execute(null);
        Require(vm.BoardTabs.Count == 2 && firstTab.Board.Items.Contains(image), "The fixture did not retain its first board.");
        vm.AddImage(originalPath, new Point());
        Require(vm.SaveToPath(Path.Combine(root, "second.inref"), clearDirty: true), vm.StatusText);
        // Switches back to the first board before pumping, so any deferred cleanup runs while that
        // board is active.
        vm.ActiveBoardTab = firstTab;
        PumpFor(750);
        Require(File.Exists(originalPath), "Saving another board deleted an unsaved board's image.");
        Require(!image.IsMissing && Await(vm.EnterRasterImageEditAsync(image)), vm.StatusText);
    }

    /// <summary>
    /// The image points at a file that never existed. Saving must report failure and must leave no
    /// partial package behind.
    /// </summary>
    private static void MissingOriginalCannotSilentlySave(string root)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true, createInitialBoard: true);
        vm.AddImage(Path.Combine(root, "missing-original.png"), new Point());
        string package = Path.Combine(root, "must-not-save.inref");
        Require(!vm.SaveToPath(package, clearDirty: true), "Save reported success with a missing, unpacked image original.");
        Require(!File.Exists(package), "A failed image save wrote an incomplete package.");
    }

    /// <summary>
    /// Polls for up to 15 seconds, pumping the dispatcher in 10 ms slices, so continuations posted
    /// to this thread can run. A timeout throws through Require. GetResult rethrows any exception
    /// the task faulted with.
    /// </summary>
    private static bool Await(Task<bool> task)
    {
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        while (!task.IsCompleted && timer.ElapsedMilliseconds < 15000)
        {
            PumpFor(10);
        }
        Require(task.IsCompleted, "Image editing preparation timed out.");
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs a nested dispatcher frame until a one-shot Background-priority timer fires.
    /// Higher-priority queued work is processed first, and the call returns no earlier than the
    /// interval.
    /// </summary>
    private static void PumpFor(int milliseconds)
    {
        System.Windows.Threading.DispatcherFrame frame = new();
        System.Windows.Threading.DispatcherTimer timer = new(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(milliseconds),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// InvalidDataException is caught by the runner loop and turned into a FAIL line.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }
}
