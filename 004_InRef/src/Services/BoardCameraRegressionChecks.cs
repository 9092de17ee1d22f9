/*
 * Runs a command-line smoke check of board camera behaviour against a real MainViewModel and
 * BoardCanvas, then writes a pass or fail line to result.txt in an output directory.
 * TryRunFromArgs looks for the switch and picks the directory. Run then isolates the user profile
 * and the project index, and runs the two verification passes in order. Each pass builds its own
 * host and canvas, lays the canvas out synchronously by pumping the dispatcher, and drives tab
 * switches, zoom, resize, save and reopen. After each step it compares the captured camera within
 * a tolerance, and any mismatch throws an InvalidOperationException that the top level catches.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services.Auth;
using InRef.ViewModels;

namespace InRef.Services;

public static class BoardCameraRegressionChecks
{
    public const string CommandLineSwitch = "--board-camera-smoke";

    /// <summary>
    /// Returns false when the switch is absent, so normal startup can continue. Otherwise it
    /// returns true, with exitCode set to 0 on pass and 1 on any exception from the checks.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is searched as an empty one, and the switch is matched
        // case-insensitively.
        int commandIndex = Array.FindIndex(args ?? Array.Empty<string>(), argument =>
            string.Equals(argument, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (commandIndex < 0) return false;

        // The argument after the switch is the output directory unless it starts with "--". For
        // example, "--board-camera-smoke out" uses the full path of out, while
        // "--board-camera-smoke --x" gets a generated folder named from the process id and a fresh
        // GUID.
        string outputDirectory = commandIndex + 1 < args!.Length &&
                                 !args[commandIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[commandIndex + 1])
            : GeneratedArtifactPaths.Diagnostics($"board-camera-smoke-{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(outputDirectory);

        try
        {
            Run(outputDirectory);
            File.WriteAllText(
                Path.Combine(outputDirectory, "result.txt"),
                "BOARD CAMERA SMOKE PASSED: board switching, zoom interruption, resize, rebind, deferred layout, same-board restore/reset, navigation dirty boundary, package save/reopen, and history exclusion.");
            Console.WriteLine("BOARD CAMERA SMOKE PASSED: board switching, zoom interruption, resize, rebind, deferred layout, same-board restore/reset, navigation dirty boundary, package save/reopen, and history exclusion.");
            Console.WriteLine(outputDirectory);
        }
        catch (Exception exception)
        {
            // The message embeds the full exception text, including the stack, so the failing
            // check and context string show in result.txt.
            string message = $"BOARD CAMERA SMOKE FAILED: {exception}";
            File.WriteAllText(Path.Combine(outputDirectory, "result.txt"), message);
            Console.Error.WriteLine(message);
            exitCode = 1;
        }

        return true;
    }

    public static void Run(string outputDirectory)
    {
        // The isolated profile lives under the output directory and is disposed when Run returns,
        // after the project index variable has been restored.
        using var disposableProfile = UserPreferencesService.UseIsolatedProfileForDiagnostics(
            Path.Combine(outputDirectory, "profile"));

        // The previous value is kept so the finally block can put it back. Meanwhile the project
        // index points at an empty index file that is saved before the variable is set.
        string? previousProjectIndexPath = Environment.GetEnvironmentVariable("INREF_PROJECT_INDEX_PATH");
        string projectIndexPath = Path.Combine(outputDirectory, "board-projects.json");
        new BoardProjectIndexStore(projectIndexPath).Save(new BoardProjectIndexDocument());
        Environment.SetEnvironmentVariable("INREF_PROJECT_INDEX_PATH", projectIndexPath);
        try
        {
            AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
            // Autosave is turned off so the only writes during the checks are the explicit
            // SaveToPath call.
            UserPreferencesService.Current.AutoSaveEnabled = false;

            VerifySwitchingAndPersistence(outputDirectory);
            VerifyDeferredLayoutAndNormalization();
        }
        finally
        {
            Environment.SetEnvironmentVariable("INREF_PROJECT_INDEX_PATH", previousProjectIndexPath);
        }
    }

    private static void VerifySwitchingAndPersistence(string outputDirectory)
    {
        // createInitialBoard is false, so the first tab comes from the command and the host starts
        // with no board of its own.
        using var host = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false);
        host.NewBoardTabCommand.Execute(null);
        var canvas = new BoardCanvas();
        // The canvas is laid out at 800x600 before binding, so camera captures use a non-zero
        // viewport.
        LayoutCanvas(canvas, 800d, 600d);
        canvas.ViewModel = host;

        try
        {
            BoardTabViewModel firstTab = host.ActiveBoardTab;
            var firstCamera = new BoardCameraPresence(12345.625d, -9876.5d, 2.75d);
            var secondCamera = new BoardCameraPresence(-321.25d, 765.125d, 0.35d);
            // Counts Edited events from both boards, and it must still be zero after pure
            // navigation, restore and clear.
            int editPulses = 0;
            firstTab.Board.Edited += () => editPulses++;

            ApplyCamera(canvas, firstCamera);

            host.NewBoardTabCommand.Execute(null);
            BoardTabViewModel secondTab = host.ActiveBoardTab;
            Require(!ReferenceEquals(firstTab, secondTab), "The new-board command did not create a distinct board.");
            secondTab.Board.Edited += () => editPulses++;
            RequireDefaultCamera(canvas, "new board");
            ApplyCamera(canvas, secondCamera);

            host.ActiveBoardTab = firstTab;
            RequireCamera(firstCamera, canvas.CaptureCollaborationCamera(), "first board after switching back");

            host.ActiveBoardTab = secondTab;
            RequireCamera(secondCamera, canvas.CaptureCollaborationCamera(), "second board after switching back");

            // ZoomAtScreenPoint returns true when a smooth zoom is queued. The camera captured
            // mid-animation must survive switching away and back, which means the pending
            // animation must not keep moving it.
            Require(canvas.ZoomAtScreenPoint(240d, new Point(610d, 155d)),
                "The wheel fixture did not queue smooth zoom.");
            BoardCameraPresence interruptedCamera = canvas.CaptureCollaborationCamera();
            host.ActiveBoardTab = firstTab;
            host.ActiveBoardTab = secondTab;
            RequireCamera(interruptedCamera, canvas.CaptureCollaborationCamera(), "interrupted wheel zoom");

            // After resizing to 1440x900, returning to the first board must give back the exact
            // stored center and scale, not values recomputed for the new viewport.
            LayoutCanvas(canvas, 1440d, 900d);
            host.ActiveBoardTab = firstTab;
            RequireCamera(firstCamera, canvas.CaptureCollaborationCamera(), "return at a different viewport size");

            // Unbinding and rebinding the view model, then raising Loaded by hand, must both leave
            // the first board's camera untouched.
            canvas.ViewModel = null;
            canvas.ViewModel = host;
            RequireCamera(firstCamera, canvas.CaptureCollaborationCamera(), "canvas view-model rebind");
            canvas.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            RequireCamera(firstCamera, canvas.CaptureCollaborationCamera(), "canvas reload");
            Require(!firstTab.Board.IsDirty && !secondTab.Board.IsDirty && editPulses == 0,
                "Camera navigation or board switching became an authored edit.");

            string savedPath = Path.Combine(outputDirectory, "first-board.inref");
            Require(host.SaveToPath(savedPath, clearDirty: true),
                "The real save path failed: " + host.StatusText);
            BoardDocument savedDocument = InRefProjectFormat.Load(savedPath);
            RequireCamera(firstCamera, CameraFromDto(savedDocument.ViewCamera),
                "saved package");
            // Round-trips the loaded document through default System.Text.Json settings to confirm
            // the camera DTO survives plain serialization.
            BoardDocument jsonRoundTripped = JsonSerializer.Deserialize<BoardDocument>(
                JsonSerializer.Serialize(savedDocument)) ?? throw new InvalidOperationException(
                    "Saved camera JSON did not deserialize.");
            RequireCamera(firstCamera, CameraFromDto(jsonRoundTripped.ViewCamera),
                "document JSON round-trip");

            // Finds the non-public BuildDocumentForPath overload that has more than two parameters
            // and takes a BoardViewModel first. Single throws if no overload, or more than one,
            // matches.
            var openDocumentCapture = typeof(MainViewModel).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Single(method => method.Name == "BuildDocumentForPath" &&
                                  method.GetParameters().Length > 2 &&
                                  method.GetParameters()[0].ParameterType == typeof(BoardViewModel));
            // Every parameter starts at its declared default, so only the board and path are
            // overridden and any optional flags keep their default behaviour.
            object?[] openArguments = openDocumentCapture.GetParameters()
                .Select(parameter => parameter.DefaultValue)
                .ToArray();
            openArguments[0] = firstTab.Board;
            openArguments[1] = Path.Combine(outputDirectory, "history.inref");
            BoardDocument historyDocument = (BoardDocument)(openDocumentCapture.Invoke(host, openArguments) ??
                                                             throw new InvalidOperationException("The history document capture returned no document."));
            Require(historyDocument.ViewCamera == null,
                "Default history capture includes transient navigation state.");

            // Restoring into the active board must update the canvas at once. Clear must keep that
            // camera, and NewBoard must reset the view to the default.
            var reopenedCamera = new BoardCameraPresence(85.5d, -440.25d, 5.5d);
            firstTab.Board.RestoreViewCamera(ToDto(reopenedCamera));
            RequireCamera(reopenedCamera, canvas.CaptureCollaborationCamera(), "restore into the active board instance");
            firstTab.Board.Clear();
            RequireCamera(reopenedCamera, canvas.CaptureCollaborationCamera(), "history-compatible board clear");
            host.NewBoard();
            RequireDefaultCamera(canvas, "new document in an existing board instance");
            Require(!firstTab.Board.IsDirty && editPulses == 0,
                "Camera restore or board clear raised an authored edit.");

            // A fresh empty tab gets a different camera before the saved file is opened, so a
            // matching camera can only come from the package.
            host.NewBoardTabCommand.Execute(null);
            BoardTabViewModel reopenTab = host.ActiveBoardTab;
            ApplyCamera(canvas, secondCamera);
            host.OpenBoardFromPath(savedPath);
            // Opening completes asynchronously, so the dispatcher is pumped until the status
            // reports failure or the document id, full path and camera all match, for up to 15
            // seconds.
            PumpUntil(() => host.StatusText.StartsWith("Open failed:", StringComparison.Ordinal) ||
                            host.Board.LocalDocumentId == savedDocument.LocalDocumentId &&
                            string.Equals(host.Board.FilePath, Path.GetFullPath(savedPath), StringComparison.OrdinalIgnoreCase) &&
                            CamerasMatch(firstCamera, canvas.CaptureCollaborationCamera()),
                TimeSpan.FromSeconds(15d), () => "Timed out waiting for the package reopen to restore its document and camera. Status: " + host.StatusText);
            Require(!host.StatusText.StartsWith("Open failed:", StringComparison.Ordinal),
                "The real package reopen path failed: " + host.StatusText);
            Require(reopenTab == host.ActiveBoardTab,
                "Package reopen unexpectedly replaced its reusable empty tab.");
            RequireCamera(firstCamera, canvas.CaptureCollaborationCamera(), "package reopened into an existing board instance");
            Require(!host.Board.IsDirty, "Restoring a saved camera dirtied the reopened board.");
        }
        finally
        {
            // Unbinding in finally stops the canvas from tracking the host before the host is
            // disposed.
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Restores a camera into a board before the canvas has ever had a size, then checks that it is
    /// applied at the first non-zero layout. It also checks that out-of-range, NaN and missing
    /// cameras are normalized without marking the board edited.
    /// </summary>
    private static void VerifyDeferredLayoutAndNormalization()
    {
        using var host = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false);
        host.NewBoardTabCommand.Execute(null);
        BoardTabViewModel tab = host.ActiveBoardTab;
        var cameraA = new BoardCameraPresence(-8888.875d, 4321.125d, 0.125d);
        tab.Board.RestoreViewCamera(ToDto(cameraA));

        // This canvas is bound but not yet laid out, so its actual size is still zero.
        var canvas = new BoardCanvas { ViewModel = host };
        try
        {
            host.NewBoardTabCommand.Execute(null);
            host.ActiveBoardTab = tab;
            // Before layout, the board's stored ViewCamera is read directly. A null value becomes
            // the default struct, which would fail the comparison.
            RequireCamera(cameraA, tab.Board.ViewCamera ?? default, "saved board while switching before initial layout");
            LayoutCanvas(canvas, 1024d, 768d);
            RequireCamera(cameraA, canvas.CaptureCollaborationCamera(), "first non-zero viewport layout");
            canvas.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            RequireCamera(cameraA, canvas.CaptureCollaborationCamera(), "loaded event after deferred restore");

            int editPulses = 0;
            tab.Board.Edited += () => editPulses++;
            tab.Board.RestoreViewCamera(new BoardDocument.ViewCameraDto
            {
                CenterX = 100d,
                CenterY = -50d,
                WorldToScreenScale = 100d
            });
            // A persisted scale of 100 is expected to clamp to 32 while the center is kept as
            // given.
            RequireCamera(new BoardCameraPresence(100d, -50d, 32d), canvas.CaptureCollaborationCamera(),
                "clamped persisted zoom");

            tab.Board.RestoreViewCamera(new BoardDocument.ViewCameraDto
            {
                CenterX = double.NaN,
                CenterY = 0d,
                WorldToScreenScale = 1d
            });
            // A NaN in any component makes the whole camera fall back to the default.
            RequireDefaultCamera(canvas, "invalid persisted camera");

            // cameraA is set first so that the reset caused by the legacy document, whose
            // ViewCamera deserializes as null, is observable.
            tab.Board.RestoreViewCamera(ToDto(cameraA));
            var legacyDocument = JsonSerializer.Deserialize<BoardDocument>("{\"Version\":1}")
                ?? throw new InvalidOperationException("The legacy document fixture did not deserialize.");
            tab.Board.RestoreViewCamera(legacyDocument.ViewCamera);
            RequireDefaultCamera(canvas, "legacy document without a camera");
            Require(!tab.Board.IsDirty && editPulses == 0,
                "Camera normalization dirtied the board.");
        }
        finally
        {
            canvas.ViewModel = null;
        }
    }

    private static BoardDocument.ViewCameraDto ToDto(BoardCameraPresence camera)
        => new()
        {
            CenterX = camera.CenterX,
            CenterY = camera.CenterY,
            WorldToScreenScale = camera.WorldToScreenScale
        };

    private static BoardCameraPresence CameraFromDto(BoardDocument.ViewCameraDto? camera)
    {
        Require(camera != null, "The persisted camera is absent.");
        return new BoardCameraPresence(camera!.CenterX, camera.CenterY, camera.WorldToScreenScale);
    }

    private static void ApplyCamera(BoardCanvas canvas, BoardCameraPresence camera)
    {
        // The capture right after applying the camera verifies that the fixture took effect
        // exactly, so later mismatches point at switching rather than setup.
        canvas.ApplyCollaborationCamera(camera, false);
        RequireCamera(camera, canvas.CaptureCollaborationCamera(), "camera fixture");
    }

    private static void RequireDefaultCamera(BoardCanvas canvas, string context)
    {
        // The default view centers half the viewport minus (200, 150) at scale 1. At 800x600 that
        // is (200, 150).
        RequireCamera(new BoardCameraPresence(
                          canvas.ActualWidth * 0.5d - 200d,
                          canvas.ActualHeight * 0.5d - 150d,
                          1d),
                      canvas.CaptureCollaborationCamera(),
                      context);
    }

    /// <summary>
    /// Measure, Arrange and UpdateLayout run layout synchronously. Pumping then lets queued
    /// dispatcher work, such as deferred camera application, finish before the size is checked.
    /// </summary>
    private static void LayoutCanvas(BoardCanvas canvas, double width, double height)
    {
        var size = new Size(width, height);
        canvas.Measure(size);
        canvas.Arrange(new Rect(new Point(), size));
        canvas.UpdateLayout();
        PumpDispatcher();
        Require(NearlyEqual(canvas.ActualWidth, width) && NearlyEqual(canvas.ActualHeight, height),
            "The board camera fixture did not receive its requested viewport size.");
    }

    private static void PumpUntil(Func<bool> completed, TimeSpan timeout, Func<string> timeoutMessage)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (!completed() && timer.Elapsed < timeout)
        {
            PumpDispatcher();
            System.Threading.Thread.Sleep(10);
        }

        // The condition is checked once more after the loop, so a state reached during the final
        // pump still counts as success.
        Require(completed(), timeoutMessage());
    }

    private static void PumpDispatcher()
    {
        // The nested frame exits only when an ApplicationIdle callback runs, which happens after
        // all higher-priority queued work has been processed.
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
            new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    private static void RequireCamera(BoardCameraPresence expected, BoardCameraPresence actual, string context)
    {
        Require(CamerasMatch(expected, actual),
            $"The {context} camera changed: expected ({expected.CenterX}, {expected.CenterY}, {expected.WorldToScreenScale}); " +
            $"actual ({actual.CenterX}, {actual.CenterY}, {actual.WorldToScreenScale}).");
    }

    private static bool CamerasMatch(BoardCameraPresence expected, BoardCameraPresence actual)
        => NearlyEqual(expected.CenterX, actual.CenterX) &&
           NearlyEqual(expected.CenterY, actual.CenterY) &&
           NearlyEqual(expected.WorldToScreenScale, actual.WorldToScreenScale);

    /// <summary>
    /// Uses a relative tolerance of 1e-10 times the larger magnitude, with a floor of 1. For
    /// example, 12345.625 allows about 1.2e-6, while values near zero allow 1e-10.
    /// </summary>
    private static bool NearlyEqual(double left, double right)
        => Math.Abs(left - right) <= Math.Max(1d, Math.Max(Math.Abs(left), Math.Abs(right))) * 1e-10d;

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
