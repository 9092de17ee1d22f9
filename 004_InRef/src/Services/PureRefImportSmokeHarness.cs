/*
 * Runs a headless smoke test of PureRef scene import when the command line carries the smoke flag,
 * and reports the outcome through an exit code, a console line and a JSON report. It appends the
 * scene to a fresh MainViewModel and pumps the WPF dispatcher until the async import finishes,
 * then checks the board items. It then undoes the append, reopens the scene as a board, and uses a
 * polling timer to wait for that open to settle before checking again. Session directories
 * gathered from item paths in both passes are deleted after the report is written. Any failed
 * check throws, which becomes exit code 1 and a stderr message.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using InRef.Shell;
using InRef.ViewModels;

namespace InRef.Services;

internal static class PureRefImportSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in args; the two arguments after it are the scene path
    /// and the report path.
    /// </summary>
    private const string Flag = "--pureref-import-smoke";

    /// <summary>
    /// Returns false only when the flag is absent, so the caller can carry on with normal startup.
    /// When the flag is present it returns true even on failure, with exitCode 0 on a pass and 1 on
    /// any exception.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        var index = Array.FindIndex(args, argument =>
            string.Equals(argument, Flag, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return false;
        try
        {
            // For example, args ["--pureref-import-smoke", "a.pur"] give index 0, and 0 + 2 >= 2,
            // so the usage error is thrown.
            if (index + 2 >= args.Length)
                throw new ArgumentException("Usage: InRef.exe --pureref-import-smoke <scene.pur> <report.json>");
            var scenePath = Path.GetFullPath(args[index + 1]);
            var reportPath = Path.GetFullPath(args[index + 2]);
            var reportDirectory = Path.GetDirectoryName(reportPath);
            // GetDirectoryName can return null or empty, for instance for a root path, so the
            // directory is created only when one is present.
            if (!string.IsNullOrWhiteSpace(reportDirectory))
                Directory.CreateDirectory(reportDirectory);
            using var vm = new MainViewModel(true, true);
            var importTask = vm.AppendPureRefSceneAsync(scenePath, new System.Windows.Point(250, 175));
            // Blocking on the task here would stop the dispatcher from running any work the import
            // posts to it. Instead PushFrame pumps messages until the continuation posts a
            // Send-priority callback that clears frame.Continue.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var frame = new DispatcherFrame();
            // ContinueWith runs whether the task succeeds or faults, so a faulted import still
            // ends the frame, and GetResult below then rethrows its exception.
            _ = importTask.ContinueWith(_ =>
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => frame.Continue = false)),
                TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            var result = importTask.GetAwaiter().GetResult();
            Require(result.Success, result.Message);
            Require(result.AddedImageCount > 0, "The PureRef scene did not produce editable images.");
            // The view model starts with an empty board, so the item count must equal the reported
            // added count.
            Require(vm.Board.Items.Count == result.AddedImageCount, "The reported import count does not match the board.");
            Require(vm.Board.Items.All(item => item.Kind == ImageItemViewModel.BoardObjectKind.Image), "A PureRef export produced a non-image board item.");
            Require(vm.Board.Items.All(item => File.Exists(item.Path)), "An imported image was not retained in session storage.");
            Require(vm.Board.Items.All(item => !string.IsNullOrWhiteSpace(item.PackedAssetId)), "An imported image was not prepared for portable package saving.");
            Require(vm.Board.Items.All(item => double.IsFinite(item.X) && double.IsFinite(item.Y) && item.Scale > 0),
                "An imported image has an invalid layout.");
            if (vm.Board.Items.Count > 1)
            {
                // Positions are rounded to 3 decimals before comparison. For example, (10.0001, 5)
                // and (10.0004, 5) both become (10, 5) and count as one point.
                var distinctPositions = vm.Board.Items
                    .Select(item => (X: Math.Round(item.X, 3), Y: Math.Round(item.Y, 3)))
                    .Distinct()
                    .Count();
                Require(distinctPositions > 1, "Multiple imported images were stacked at one point.");
            }

            // Collected before Undo, because Undo empties the board and these paths would no
            // longer be reachable. The set ignores case, so a directory is not listed twice.
            var sessionDirectories = vm.Board.Items
                .Select(item => Path.GetDirectoryName(item.Path))
                .Where(directory => !string.IsNullOrWhiteSpace(directory))
                .Select(directory => directory!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var importedCount = vm.Board.Items.Count;
            var version = PureRefSceneImportService.TryReadSceneVersion(scenePath);
            vm.Undo();
            Require(vm.Board.Items.Count == 0, "PureRef append was not one undoable board edit.");
            // Completion of the open is detected from the board and status text, polled every 50
            // ms while the nested frame pumps.
            var openDeadline = DateTime.UtcNow.AddMinutes(2);
            var openFrame = new DispatcherFrame();
            var openTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(50),
            };
            openTimer.Tick += (_, _) =>
            {
                // The wait stops when the board holds the imported count and the status starts
                // with "Opened", when the status mentions "failed", or after two minutes. A
                // failure or timeout still ends the frame, and the count check that follows then
                // fails with the status text.
                if ((vm.Board.Items.Count == importedCount && vm.StatusText.StartsWith("Opened", StringComparison.Ordinal))
                    || vm.StatusText.Contains("failed", StringComparison.OrdinalIgnoreCase)
                    || DateTime.UtcNow >= openDeadline)
                {
                    openTimer.Stop();
                    openFrame.Continue = false;
                }
            };
            openTimer.Start();
            vm.OpenBoardFromPath(scenePath);
            System.Windows.Threading.Dispatcher.PushFrame(openFrame);
            Require(vm.Board.Items.Count == importedCount, "PureRef open did not restore the expected images: " + vm.StatusText);
            Require(vm.Board.FilePath is null, "Opening a PureRef scene incorrectly treated the foreign file as an InRef save target.");
            Require(vm.Board.IsDirty, "Opening a converted PureRef scene did not require an InRef save.");
            Require(string.Equals(vm.ActiveBoardTab?.Title, Path.GetFileNameWithoutExtension(scenePath), StringComparison.Ordinal),
                "The imported PureRef tab did not retain the scene name.");
            // The open may store images in other session directories, so these are added to the
            // set for cleanup.
            foreach (var directory in vm.Board.Items
                         .Select(item => Path.GetDirectoryName(item.Path))
                         .Where(directory => !string.IsNullOrWhiteSpace(directory))
                         .Select(directory => directory!))
            {
                sessionDirectories.Add(directory);
            }

            // The boolean flags are constant true because this point is reached only after every
            // check has passed.
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new
            {
                Success = true,
                ScenePath = scenePath,
                SceneVersion = version,
                AddedImageCount = importedCount,
                UndoRestoredBoard = true,
                OpenedWithoutFabricatedDirectory = true,
                Message = result.Message,
            }, new JsonSerializerOptions { WriteIndented = true }));
            // Cleanup runs only on the passing path, after the report has been written.
            foreach (var directory in sessionDirectories)
            {
                PureRefSceneImportService.DeleteDirectoryBestEffort(directory);
            }

            Console.WriteLine($"PUREF IMPORT SMOKE PASSED: {importedCount} images");
        }
        catch (Exception error)
        {
            exitCode = 1;
            Console.Error.WriteLine("PUREF IMPORT SMOKE FAILED: " + error);
        }
        return true;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
