/*
 * Runs one native-mouse performance scenario against a board canvas and turns the recorded timings
 * into a pass/fail RealMousePerformanceReport. Run first builds a board: either an image corpus
 * laid out in a grid, or a dense vector fixture. It then shows a host window, arms the tool for
 * the gesture, renders the requested viewport, optionally selects items, and streams native input
 * from a sender task while the dispatcher is pumped. Small preview and Rendering handlers write
 * press, drag-threshold and first-pan-frame timings into locals they share with Run. After the
 * finally block releases the button, detaches handlers and closes the host, the canvas trace is
 * reduced to gaps and percentiles and checked against the option thresholds. The report passes
 * only when no failure text was collected.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using InRef.Models;
using InRef.Tools;
using InRef.Tools.Raster;
using InRef.ViewModels;
using InRef.Controls;

namespace InRef.Services;

/// <summary>
/// Injects native mouse-down, mouse-move, and mouse-up messages into the main
/// board presenter. Unlike direct PointerMoveUpdate calls, this includes:
/// visual hit testing, board pointer routing, drag math, render scheduling,
/// WPF background rendering, and composition to a presented frame.
/// </summary>
public static partial class RealMousePerformanceHarness
{
    /// <summary>
    /// With fullUi set, the scenario runs inside MousePerformanceWindow and uses its board and view
    /// model. Otherwise a BoardCanvas sits in a borderless window with a MainViewModel that this
    /// method owns and disposes. Setup problems throw: an empty or short corpus, an initial
    /// viewport that is never rendered, an obscured canvas, or a host that does not come to the
    /// foreground. Problems found once the gesture is measured are collected as failure strings and
    /// end up in the report.
    /// </summary>
    private static RealMousePerformanceReport Run(RealMousePerformanceOptions options, bool fullUi)
    {
        // Calls on uiTrace use the null-conditional operator, so a null trace from Start just
        // skips the phase marks.
        using var uiTrace = LocalUiPerformanceTrace.Start(options.ReportPath);
        // Dense vector fixture gestures build their own board content, so the image folder is
        // never enumerated for them and paths stays empty.
        var denseVectorFixture = UsesDenseVectorFixture(options.Gesture);
        // Files come from every subfolder and are filtered by extension. An ordinal
        // case-insensitive sort keeps the same corpus in the same order on every run before the
        // first ItemCount files are taken.
        var paths = denseVectorFixture
            ? []
            : Directory.EnumerateFiles(options.ImageFolder, "*", SearchOption.AllDirectories)
                .Where(path => SupportedExtensions.Contains(Path.GetExtension(path)))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(options.ItemCount)
                .Select(Path.GetFullPath)
                .ToList();
        if (!denseVectorFixture && paths.Count == 0)
        {
            throw new InvalidOperationException("The mouse performance folder contains no supported images.");
        }

        // A short corpus is rejected, not accepted, so a run asked for 10,000 items cannot quietly
        // measure 2,000.
        if (!denseVectorFixture && paths.Count < options.ItemCount)
        {
            throw new InvalidOperationException($"The mouse performance test requested {options.ItemCount:N0} unique images, but the folder contains only {paths.Count:N0}. " +
                                                "Pass a representative corpus or lower --items explicitly; silently shrinking this test can hide board-scale regressions.");
        }

        // Preferences for the run come from a profile scope tied to the report path plus
        // ".profile". The scope stays in place until Run returns.
        using var profileScope = UserPreferencesService.UseIsolatedProfileForDiagnostics(
            options.ReportPath + ".profile");
        // For the dense fixture the board item limit is raised to ItemCount + 1 for the whole run.
        // Image runs get a null scope, which a using declaration accepts and does nothing with.
        using var itemLimitScope = denseVectorFixture
            ? DiagnosticBoardItemLimitScope.Enter(options.ItemCount + 1)
            : null;
        var preferences = UserPreferencesService.Current;
        // Undo and redo depth are set on the current preferences before either window or view
        // model is constructed below.
        preferences.UndoSteps = 64;
        preferences.RedoSteps = 64;

        var window = fullUi
            ? new MousePerformanceWindow(true, true)
            {
                Width = options.ViewportWidth,
                Height = options.ViewportHeight,
                Left = 40,
                Top = 40,
                ShowActivated = true,
                ShowInTaskbar = false,
                Topmost = true,
                Title = "InRef full UI board interaction performance harness"
            }
            : null;
        using var ownedViewModel = window == null
            ? new MainViewModel(true, true)
            : null;
        // The full UI window supplies its own view model through DataContext, and the bare path
        // uses ownedViewModel. Having neither is treated as a setup error.
        var vm = window?.DataContext as MainViewModel
                 ?? ownedViewModel
                 ?? throw new InvalidOperationException("The full UI performance host has no view model.");
        var board = vm.Board;
        DenseVectorFixture? denseFixture = null;
        ImageItemViewModel target;
        if (denseVectorFixture)
        {
            // The dense fixture uses the same 150 by 120 world cell as the image grid below, and
            // it picks its own target.
            denseFixture = PopulateDenseVectorFixture(board, options.ItemCount, 150.0, 120.0);
            target = denseFixture.Target;
        }
        else
        {
            // The column count makes the grid roughly 16:9 in cells. For 1,000 paths, 1000 * 16 /
            // 9 = 1777.8, its square root is 42.2, so there are 43 columns and 24 rows (indices 0
            // to 23). Math.Max keeps at least one column.
            var columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(paths.Count * 16.0 / 9.0)));
            // Every add happens inside one bulk-load scope, which ends before the target is read
            // from the items.
            using (board.BeginBulkLoad())
            {
                for (var i = 0; i < paths.Count; i++)
                {
                    var path = paths[i];
                    var stamp = FileStamp.FromPath(path);
                    // Every image is declared as 1200 by 900 whatever its real size. That gives a
                    // scale of min(120 / 1200, 90 / 900) = 0.1, so each image fills 120 by 90 of
                    // its 150 by 120 cell.
                    var scale = Math.Min(120.0 / Math.Max(1, 1200), 90.0 / Math.Max(1, 900));
                    // X and Y come from the grid index: with 43 columns, item 100 lands in column
                    // 14, row 2, at (2100, 240). Z follows load order, and names are zero-padded
                    // to five digits.
                    board.Add(new ImageItemViewModel(path, stamp, 1200, 900)
                    {
                        X = (i % columns) * 150.0,
                        Y = (i / columns) * 120.0,
                        Scale = scale,
                        Z = i,
                        Name = $"Mouse perf {i + 1:00000}"
                    });
                }
            }
            // The target is the middle item by integer division: 1,000 items gives index 500, and
            // 7 gives index 3.
            target = board.Items[paths.Count / 2];
        }
        // These id snapshots are taken before any gesture. Later checks use them to find objects
        // the gesture created (brush images, shapes, arrows, laser leftovers). The item count also
        // feeds frame-budget eligibility.
        var initialBoardItemIds = board.Items.Select(item => item.Id).ToHashSet();
        var initialBoardLinkIds = board.Links.Select(link => link.Id).ToHashSet();
        RasterLayerViewModel? brushRaster = null;
        // Only the drawing gestures change the tool. Drag, pan, pen-less hover and wheel gestures
        // run with the view model's default pointer behaviour.
        if (options.Gesture is RealMouseGesture.PenDraw or RealMouseGesture.PenHover)
        {
            vm.PenToolEnabled = true;
        }
        else if (options.Gesture == RealMouseGesture.BoardBrushDraw)
        {
            ConfigureRasterBrushBenchmark(vm, options.TimeoutMs, waitForStagingWarmup: true);
        }
        else if (options.Gesture == RealMouseGesture.ImageBrushDraw)
        {
            // The image brush returns the raster layer it paints on. After the gesture, that layer
            // is the one checked for changed pixels.
            brushRaster = ConfigureImageBrushBenchmark(vm, target, options.RasterSize, options.TimeoutMs);
        }
        else if (options.Gesture == RealMouseGesture.ArrowDraw)
        {
            vm.ArrowToolEnabled = true;
        }
        else if (options.Gesture == RealMouseGesture.ShapeDraw)
        {
            vm.BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Star);
        }
        // A benchmark drawing sub-tool, when set, is selected after the gesture's tool, so it
        // applies on top of that choice.
        if (_drawingBenchmarkMode is { } benchmarkSubTool)
        {
            vm.SelectDrawingMode(benchmarkSubTool);
        }

        // The target's starting position is the reference for the final drag distance. It also
        // lets the move handler tell whether the threshold packet moved the item.
        var startX = target.X;
        var startY = target.Y;
        var targetBounds = target.RotatedWorldAabb;
        // The press point is in world units on the target's rotated bounds. Image brush presses
        // the centre, arrow presses the middle of the right edge, and every other gesture presses
        // horizontally centred, three quarters down. For bounds at (0, 0) sized 120 by 90, the
        // default point is (60, 67.5).
        var point = options.Gesture == RealMouseGesture.ImageBrushDraw
            ? new Point(targetBounds.Left + targetBounds.Width * 0.5,
                targetBounds.Top + targetBounds.Height * 0.5)
            : options.Gesture == RealMouseGesture.ArrowDraw
                ? new Point(targetBounds.Right,
                    targetBounds.Top + targetBounds.Height * 0.5)
                : new Point(targetBounds.Left + targetBounds.Width * 0.5,
                    targetBounds.Top + targetBounds.Height * 0.75);
        // In full UI mode the canvas is the one inside the window. Otherwise a focusable canvas
        // bound to vm is created at the viewport size.
        var canvas = window?.Board ?? new BoardCanvas
        {
            ViewModel = vm,
            Width = options.ViewportWidth,
            Height = options.ViewportHeight,
            Focusable = true
        };
        var host = window ?? new Window
        {
            Width = options.ViewportWidth,
            Height = options.ViewportHeight,
            Content = canvas,
            ShowActivated = true,
            ShowInTaskbar = false,
            Topmost = true,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Left = 40,
            Top = 40,
            Title = "InRef real mouse performance harness"
        };

        // Wheel-driven gestures ask the navigation trace to follow only wheel activity.
        var isZoomGesture = IsZoomGesture(options.Gesture);
        using var navigationTrace = NavigationAutomationTrace.Start(
            host, options.ReportPath, wheelOnly: isZoomGesture);

        List<string> failures = [];
        Rect inputScreenBounds = default;
        // senderOptions starts as a plain copy. It is replaced by a device-pixel copy just before
        // the gesture, once the canvas DPI is known.
        var senderOptions = options;
        BoardCanvas.RealMousePerformanceTrace trace = default;
        // Presented-input tracking applies to stroke-drawing gestures except the laser sub-tool.
        // Release tracking adds both brush gestures, and it later decides which MouseUp and
        // heartbeat checks run.
        var trackPresentedInput = IsStrokeDrawGesture(options.Gesture)
                                  && _drawingBenchmarkMode != RasterPaintSubToolKind.Laser;
        var tracksDrawingRelease = trackPresentedInput
                                   || options.Gesture is RealMouseGesture.ImageBrushDraw or RealMouseGesture.BoardBrushDraw;
        // The wheel plan is computed from the options alone. Only its direction-change count is
        // used, as the reference for the alternating zoom checks.
        var wheelPlan = AnalyzeSentWheelInputs(options);
        var inputCount = options.MoveCount;
        long initialPenCursorVisualUpdates = 0, finalPenCursorVisualUpdates = 0;
        // The locals from here on are written by the local handlers and by the try block, then
        // read after finally to build the report. Nullable ones stay null when their stage never
        // happened, for example no pan press on a drag run.
        var pendingAtPress = false;
        Guid? pendingIdAtPress = null;
        string? renderErrorAtPressOrFirstMove = null;
        double? pressPreparationMilliseconds = null;
        bool? brushBitmapAvailable = null, brushFileExistsBeforeClose = null;
        double? outlinerOffsetBeforeGesture = null, outlinerOffsetAfterGesture = null;
        CompositionHeartbeatAnalysis? postReleaseHeartbeat = null;
        Matrix cameraBefore = Matrix.Identity, cameraAfter = Matrix.Identity;
        var panCacheIsReady = false;
        var selectedIdsAtPress = new HashSet<Guid>();
        var selectedCountAtEnd = 0;
        var selectionPreserved = true;
        double? selectionToPanDelayMilliseconds = null;
        long? selectionStartedAt = null;
        long selectionRenderSequence = 0;
        double? selectionToPresentedFrameMilliseconds = null;
        double? selectionBatchElapsedMilliseconds = null;
        Size canvasSizeBeforeGesture = default, canvasSizeAfterGesture = default;
        var inputRasterScale = new DpiScale(1.0, 1.0);
        var mouseDownSent = false;
        long pressStarted = 0;
        double? pointerDownHandlerMs = null;
        long? panPressStarted = null;
        long panPressRenderSequence = 0;
        double? panPressToPresentedFrameMs = null;
        double? panFirstRenderDurationMs = null;
        double initialBoardRenderMs = 0, startupToInitialBoardRenderMs = 0;
        MouseEventArgs? firstDragPacket = null;
        bool? firstDragPacketApplied = null;
        Point? pressPoint = null;

        // This handler is registered on the host, so tunnelling delivers each press here before
        // the canvas handler. The timestamp it stores is the start point for pointerDownHandlerMs.
        // On a pan run, a middle-button press also stores the canvas render sequence, so the
        // Rendering handler can detect the first newer frame.
        void OnHostPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            pressStarted = Stopwatch.GetTimestamp();
            if (options.Gesture == RealMouseGesture.Pan && e.ChangedButton == MouseButton.Middle)
            {
                panPressStarted = pressStarted;
                panPressRenderSequence = canvas.LastRenderPerformance.Sequence;
            }
        }

        // The press point is kept in canvas coordinates for the drag-threshold test. The elapsed
        // time is how long the press took to tunnel from the host to the canvas.
        void OnCanvasPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            pressPoint = e.GetPosition(canvas);
            pointerDownHandlerMs = Stopwatch.GetElapsedTime(pressStarted).TotalMilliseconds;
        }

        // Runs on drag runs only, and only until a packet is captured. It keeps the first
        // left-button move whose offset from the press reaches the system drag distance on either
        // axis; with a threshold of 4 px, an offset of (3, 4) qualifies.
        void OnHostPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (options.Gesture != RealMouseGesture.Drag
                || firstDragPacket != null
                || pressPoint is not { } press
                || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var offset = e.GetPosition(canvas) - press;
            if (Math.Abs(offset.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(offset.Y) >= SystemParameters.MinimumVerticalDragDistance)
            {
                firstDragPacket = e;
            }
        }

        // For the threshold packet itself, the host handler has already stored that same event, so
        // the reference check skips it. The next distinct move then records once whether the
        // target had left its start position, meaning the threshold packet's own processing moved
        // the item.
        void OnCanvasPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (firstDragPacket != null
                && !ReferenceEquals(firstDragPacket, e)
                && !firstDragPacketApplied.HasValue)
            {
                firstDragPacketApplied = target.X != startX || target.Y != startY;
            }
        }

        // Attached only for pan runs, so selection and pan-press frame times are measured only
        // during pans. Each composition tick compares the canvas render sequence with the value
        // saved at selection start or at the pan press, and records the elapsed time the first
        // time it is exceeded.
        void OnRendering(object? sender, EventArgs e)
        {
            var performance = canvas.LastRenderPerformance;
            if (selectionStartedAt is { } selectionStart
                && !selectionToPresentedFrameMilliseconds.HasValue
                && performance.Sequence > selectionRenderSequence)
            {
                selectionToPresentedFrameMilliseconds = Stopwatch.GetElapsedTime(selectionStart).TotalMilliseconds;
            }

            if (panPressStarted is { } panStart
                && !panPressToPresentedFrameMs.HasValue
                && performance.Sequence > panPressRenderSequence)
            {
                panPressToPresentedFrameMs = Stopwatch.GetElapsedTime(panStart).TotalMilliseconds;
                panFirstRenderDurationMs = performance.RenderMilliseconds;
            }
        }

        // Each handler is stored in a delegate variable so that finally removes the same instances
        // it added.
        MouseButtonEventHandler hostPreviewMouseDown = OnHostPreviewMouseDown;
        MouseButtonEventHandler canvasPreviewMouseDown = OnCanvasPreviewMouseDown;
        MouseEventHandler hostPreviewMouseMove = OnHostPreviewMouseMove;
        MouseEventHandler canvasPreviewMouseMove = OnCanvasPreviewMouseMove;
        EventHandler rendering = OnRendering;
        // handledEventsToo is true, so the timing handlers still run when board code marks the
        // press or move as handled.
        host.AddHandler(Mouse.PreviewMouseDownEvent, hostPreviewMouseDown, true);
        canvas.AddHandler(Mouse.PreviewMouseDownEvent, canvasPreviewMouseDown, true);
        host.AddHandler(Mouse.PreviewMouseMoveEvent, hostPreviewMouseMove, true);
        canvas.AddHandler(Mouse.PreviewMouseMoveEvent, canvasPreviewMouseMove, true);
        if (options.Gesture == RealMouseGesture.Pan)
        {
            CompositionTarget.Rendering += rendering;
        }

        try
        {
            // Startup time covers showing and activating the host through to the first render at
            // the requested viewport.
            var startupStarted = Stopwatch.GetTimestamp();
            host.Show();
            host.Activate();
            canvas.Focus();
            SetForegroundWindow(new WindowInteropHelper(host).Handle);
            // Forcing layout here makes ActualWidth and ActualHeight valid for the viewport size
            // and the screen-bounds math below.
            host.UpdateLayout();
            var viewportSize = new Size(canvas.ActualWidth, canvas.ActualHeight);
            // The render sequence is saved before the viewport changes. The wait below needs both
            // a newer render and a tool world scale within 0.0005 of the request, so a frame from
            // before the change does not count.
            var renderBeforeInitialView = canvas.LastRenderPerformance.Sequence;
            canvas.SetPerformanceTestViewport(options.WorldScale, point, viewportSize, false);
            if (!PumpUntil(() =>
            {
                var performance = canvas.LastRenderPerformance;
                return performance.Sequence > renderBeforeInitialView
                       && Math.Abs(canvas.WorldScaleForTools - options.WorldScale) < 0.0005;
            }, options.TimeoutMs))
            {
                throw new InvalidOperationException("The requested initial board viewport was not rendered before the navigation timeout.");
            }
            initialBoardRenderMs = canvas.LastRenderPerformance.RenderMilliseconds;
            startupToInitialBoardRenderMs = Stopwatch.GetElapsedTime(startupStarted).TotalMilliseconds;
            // Keep validation behind an initial populated composition. The
            // measured press and wheel/direct-drag samples then start after WPF
            // has applied layout, styles, and scene visuals for the viewport.
            PumpFor(options.SettleMilliseconds);
            uiTrace?.Mark("settled");
            var hostHandle = new WindowInteropHelper(host).Handle;

            // One wheel range is one sender run: it passes only if the sender completes its events
            // and the navigation activity epoch then moves on from the value read before sending.
            bool SendWheelRange(int firstEvent, int lastEvent, string phaseName)
            {
                // An empty range passes without sending anything. This happens when the zoom-in
                // half would start past MoveCount.
                if (firstEvent > lastEvent)
                {
                    return true;
                }

                var initialActivityEpoch = canvas.PerformanceNavigationActivityEpoch;
                using var wheelCancellation = new CancellationTokenSource();
                // Each range gets its own cancellation source. Because the sender closure reads
                // inputScreenBounds when it runs, it sees the bounds assigned before the gesture
                // starts.
                var wheelSender = RunInputSender(() => SendWheel(
                    options, hostHandle, inputScreenBounds, firstEvent, lastEvent, wheelCancellation.Token));
                // The epoch check runs only if the sender finished cleanly, so a timed-out range
                // records one failure, not two.
                return SendDirect(wheelSender, lastEvent - firstEvent + 1, phaseName, wheelCancellation)
                    && ExpectNavigationActivity(initialActivityEpoch, canvas.PerformanceNavigationActivityEpoch, phaseName);
            }

            // The dispatcher is pumped while the sender streams, so each input is processed as it
            // arrives; a sender that overruns is cancelled and recorded as a failure.
            bool SendDirect(Task inputSender, int expectedEvents, string phaseName, CancellationTokenSource cancellation)
            {
                // The allowed time grows with the event count: with TimeoutMs 5000, 300 events and
                // an 8 ms interval, the limit is 5000 + 2400 = 7400 ms. On timeout the sender is
                // cancelled and given up to one more second to stop.
                if (!PumpUntil(() => inputSender.IsCompleted, options.TimeoutMs + expectedEvents * options.InputIntervalMs))
                {
                    cancellation.Cancel();
                    PumpUntil(() => inputSender.IsCompleted, 1_000);
                    failures.Add($"The {phaseName} input sender did not finish its {expectedEvents:N0} events before the timeout.");
                    return false;
                }

                // A faulted sender task reports its innermost exception message as the failure
                // text.
                if (inputSender.Exception?.GetBaseException() is { } senderError)
                {
                    failures.Add($"The {phaseName} input sender failed: {senderError.Message}");
                    return false;
                }

                return true;
            }

            // Any change of the epoch counts as activity. An epoch equal to its earlier value
            // records a failure.
            bool ExpectNavigationActivity(long before, long after, string phaseName)
            {
                if (after != before)
                {
                    return true;
                }

                failures.Add($"The {phaseName} did not register board navigation activity.");
                return false;
            }
            // Foreground is asserted again after settling, because injected native input goes to
            // whatever window holds the foreground.
            if (GetForegroundWindow() != hostHandle)
            {
                host.Activate();
                SetForegroundWindow(hostHandle);
            }

            var centerPoint = new Point(canvas.ActualWidth * 0.5, canvas.ActualHeight * 0.5);
            // The cursor is placed at the canvas centre, and the returned screen point is tested
            // with WindowFromPoint. GetAncestor with 2u asks for the root window, which must be
            // the host, or no input is sent.
            var center = PlaceCursorAtCanvasPoint(canvas, centerPoint);
            if (GetAncestor(WindowFromPoint(new NativeMousePoint((int)Math.Round(center.X), (int)Math.Round(center.Y))), 2u) != hostHandle)
            {
                throw new InvalidOperationException("The mouse performance canvas is obscured; no input was injected.");
            }
            if (isZoomGesture)
            {
                // Some activation paths do not promote the benchmark host to
                // the native foreground. Only a real foreground failure gets
                // one separate interaction before the steady wheel measurement.
                if (GetForegroundWindow() != hostHandle)
                {
                    // The middle press and release happen at the current cursor position, with
                    // zero offsets. A host that still is not foreground within one second stops
                    // the run.
                    MouseEvent(MouseEventMiddleDown, 0, 0, 0, UIntPtr.Zero);
                    PumpFor(25);
                    MouseEvent(MouseEventMiddleUp, 0, 0, 0, UIntPtr.Zero);
                    if (!PumpUntil(() => GetForegroundWindow() == hostHandle, 1000))
                    {
                        throw new InvalidOperationException("The verified board click did not activate the performance host; no wheel input was injected.");
                    }
                }

                // The cursor moves three pixels right of centre and back, with pumps in between.
                // This gives the canvas a real move at the measurement position before any wheel
                // event.
                SetCursorPos((int)Math.Round(center.X + 3), (int)Math.Round(center.Y));
                PumpFor(25);
                center = PlaceCursorAtCanvasPoint(canvas, centerPoint);
                // The setup movement is intentionally outside the measured
                // sample.
                PumpFor(500);
            }

            // Selection setup runs only when a selected-item count is requested. Its start time
            // and render sequence feed the Rendering handler on pan runs.
            if (options.SelectedItemCount > 0)
            {
                var selectionStarted = Stopwatch.GetTimestamp();
                selectionStartedAt = selectionStarted;
                selectionRenderSequence = canvas.LastRenderPerformance.Sequence;
                if (options.SelectWithMouse)
                {
                    // 0x0002u is the same press flag that non-pan gestures use below, and 0x0004u
                    // in the finally block is its matching release. The release is therefore sent
                    // even when the arm check throws.
                    MouseEvent(0x0002u, 0, 0, 0, UIntPtr.Zero);
                    try
                    {
                        // Success needs the canvas to have armed the target as its pending item
                        // and the target to be selected. The condition is checked again after
                        // pumping, and a miss throws.
                        if (!PumpUntil(() => canvas.PerformancePendingItemId == target.Id
                                             && target.IsSelected, options.TimeoutMs)
                            || canvas.PerformancePendingItemId != target.Id
                            || !target.IsSelected)
                        {
                            throw new InvalidOperationException("The selection click did not arm the expected board item.");
                        }
                    }
                    finally
                    {
                        MouseEvent(0x0004u, 0, 0, 0, UIntPtr.Zero);
                    }
                    // Let the ordinary item click finish before panning begins.
                    if (!PumpUntil(() => !canvas.PerformancePendingItemId.HasValue, options.TimeoutMs))
                    {
                        throw new InvalidOperationException("The selection release did not complete before panning.");
                    }
                }
                else
                {
                    // Programmatic selection replaces the selection with the target, then selects
                    // the items after it, wrapping past the end. With 1,000 items and a count of
                    // 3, target 999 also selects items 0 and 1. Asking for more than the board
                    // holds selects fewer, which the count check below reports.
                    using (board.BeginSelectionUpdateBatch())
                    {
                        board.ReplaceSelectionWithSingleItem(target);
                        var targetIndex = board.Items.IndexOf(target);
                        for (var i = 1; i < options.SelectedItemCount; i++)
                        {
                            board.Items[(targetIndex + i) % board.Items.Count].IsSelected = true;
                        }
                    }
                }

                // The setup time is measured before the optional settle pump, and the
                // selection-to-pan delay after it. The two differ by roughly
                // SelectionSettleMilliseconds.
                selectionBatchElapsedMilliseconds =
                    Stopwatch.GetElapsedTime(selectionStarted).TotalMilliseconds;
                if (options.SelectionSettleMilliseconds > 0)
                {
                    PumpFor(options.SelectionSettleMilliseconds);
                }

                selectionToPanDelayMilliseconds =
                    Stopwatch.GetElapsedTime(selectionStarted).TotalMilliseconds;
            }

            // The selected ids at the press are compared with the selection at the end to decide
            // whether it was preserved.
            selectedIdsAtPress = board.SelectedItems.Select(item => item.Id).ToHashSet();
            if (options.SelectedItemCount > 0 && selectedIdsAtPress.Count != options.SelectedItemCount)
            {
                failures.Add($"Selected-pan setup requested {options.SelectedItemCount:N0} items but selected {selectedIdsAtPress.Count:N0}.");
            }

            // The camera, canvas size, pan-cache readiness and DPI are captured just before input.
            // Camera distance and the size report are deltas against these values.
            cameraBefore = canvas.PerformanceCameraTransform;
            canvasSizeBeforeGesture = new Size(canvas.ActualWidth, canvas.ActualHeight);
            panCacheIsReady = canvas.PerformancePanCacheReady;
            inputRasterScale = VisualTreeHelper.GetDpi(canvas);
            inputScreenBounds = new Rect(
                canvas.PointToScreen(new Point(0, 0)),
                canvas.PointToScreen(new Point(canvas.ActualWidth, canvas.ActualHeight)));
            // Convert the fixture in one validated step. The separate-process
            // UIA host and external sender then share byte-identical native keys.
            senderOptions = options with
            {
                DragDistance = options.DragDistance * inputRasterScale.DpiScaleX,
                DragWaveHeight = options.DragWaveHeight * inputRasterScale.DpiScaleY,
                ViewportWidth = (int)(canvas.ActualWidth * inputRasterScale.DpiScaleX),
                ViewportHeight = (int)(canvas.ActualHeight * inputRasterScale.DpiScaleY)
            };
            PrepareCloneBenchmarkSource(center);

            // Every gesture except the wheel gestures and pen hover starts with a real press.
            // mouseDownSent is set before sending so that finally releases the button even if a
            // later step throws.
            if (!isZoomGesture && options.Gesture != RealMouseGesture.PenHover)
            {
                var buttonEvent = options.Gesture == RealMouseGesture.Pan ? 0x0020u : 0x0002u;
                // For the image brush, press preparation is timed from the press until the view
                // model reports a raster stroke in progress, or until the timeout.
                Stopwatch? brushStartStage = options.Gesture == RealMouseGesture.ImageBrushDraw
                    ? Stopwatch.StartNew() : null;
                mouseDownSent = true;
                MouseEvent(buttonEvent, 0, 0, 0, UIntPtr.Zero);
                if (brushStartStage is not null)
                {
                    if (!PumpUntil(() => brushRaster is not null && vm.IsRasterStrokeInProgress,
                            options.TimeoutMs))
                    {
                        failures.Add("The image brush MouseDown did not start a raster stroke.");
                    }
                    brushStartStage.Stop();
                    pressPreparationMilliseconds = brushStartStage.Elapsed.TotalMilliseconds;
                }
                // A 35 ms pump lets the press be handled before the foreground check. Losing the
                // foreground here throws, and finally still releases the button.
                PumpFor(35);
                if (GetForegroundWindow() != hostHandle)
                {
                    throw new InvalidOperationException("The drawing press did not activate the performance host; the input route was cancelled.");
                }
                // ??= keeps the first render error seen, so a later clean frame cannot hide an
                // error from the press.
                renderErrorAtPressOrFirstMove ??= canvas.LastRenderPerformance.RenderError;
                // A drag press must leave exactly one selected item, the target, with a pending
                // item drag armed for that same id. Each mismatch is recorded separately.
                if (options.Gesture == RealMouseGesture.Drag)
                {
                    if (!target.IsSelected || board.SelectedItems.Count != 1)
                    {
                        failures.Add($"Real mouse-down selected {board.SelectedItems.Count:N0} items instead of exactly one target.");
                    }

                    pendingAtPress = canvas.PerformancePendingItemDrag;
                    pendingIdAtPress = canvas.PerformancePendingItemId;
                    if (!pendingAtPress)
                    {
                        failures.Add("The real mouse-down did not arm an item drag.");
                    }
                    else if (pendingIdAtPress != target.Id)
                    {
                        failures.Add($"The real mouse-down armed item {pendingIdAtPress} instead of target {target.Id}.");
                    }
                }
            }

            // The render sequence saved here is the baseline for gestures without release
            // tracking, which need a newer render after the last input.
            var beforeRender = canvas.LastRenderPerformance.Sequence;
            outlinerOffsetBeforeGesture = GetOutlinerScrollOffset(window);
            uiTrace?.Mark("gesture");
            // The second flag is true only for non-wheel, non-hover gestures with no drawing
            // sub-tool selected.
            canvas.BeginRealMousePerformanceTracking(
                isZoomGesture,
                !isZoomGesture
                && options.Gesture != RealMouseGesture.PenHover
                && _drawingBenchmarkMode is null);
            // The pen-cursor count is a baseline, so the hover check later uses only updates made
            // during the gesture.
            initialPenCursorVisualUpdates = canvas.PerformancePenCursorVisualUpdateCount;
            if (options.Gesture == RealMouseGesture.Zoom)
            {
                // The first third of the events forms the phase labelled zoom-out, and the rest
                // form zoom-in. With 300 moves that is 1..100 and 101..300; with 2 moves it is
                // 1..1 and 2..2. Zoom-in is sent only if the first range passed.
                var splitInput = Math.Max(1, options.MoveCount / 3);
                if (SendWheelRange(1, splitInput, "zoom-out"))
                {
                    SendWheelRange(splitInput + 1, options.MoveCount, "zoom-in");
                }
            }
            else
            {
                // This epoch is compared only for wheel gestures other than Zoom. Those send all
                // events in one range, so activity is checked once after the final packet.
                var pumpBeforeGesture = canvas.PerformanceNavigationActivityEpoch;
                // An external process streams the fixture while this one owns
                // WPF and the canvas.
                var senderCancellation = new CancellationTokenSource();
                void SendWheelNative() => SendWheel(
                    options, hostHandle, inputScreenBounds, 1, options.MoveCount, senderCancellation.Token);
                void SendPenHoverNative() => SendHover(center, senderOptions, senderCancellation.Token);
                // Pan drags release the middle button and every other gesture the left one.
                void SendCursorPathNative() => SendDrag(center, senderOptions, hostHandle,
                    options.Gesture == RealMouseGesture.Pan ? MouseEventMiddleUp : MouseEventLeftUp,
                    senderCancellation.Token);
                try
                {
                    var sender = RunInputSender(isZoomGesture
                        ? SendWheelNative
                        : options.Gesture == RealMouseGesture.PenHover
                            ? SendPenHoverNative
                            : SendCursorPathNative);
                    // Navigation activity is checked only when the sender finished cleanly and the
                    // gesture is wheel-driven.
                    if (SendDirect(sender, options.MoveCount, "gesture", senderCancellation) && isZoomGesture)
                    {
                        ExpectNavigationActivity(pumpBeforeGesture,
                            canvas.PerformanceNavigationActivityEpoch, "final wheel packet");
                    }
                }
                finally
                {
                    senderCancellation.Dispose();
                }
            }

            // Drawing gestures must present a frame after their MouseUp handler. Other gestures,
            // except pen hover, only need any render newer than the pre-gesture baseline.
            if (tracksDrawingRelease)
            {
                if (!PumpUntil(() => canvas.PerformanceReleaseFrameObserved,
                        options.TimeoutMs))
                {
                    failures.Add("No board frame was presented after the drawing MouseUp handler completed.");
                }
            }
            else if (options.Gesture != RealMouseGesture.PenHover
                     && !PumpUntil(() => canvas.LastRenderPerformance.Sequence != beforeRender,
                         options.TimeoutMs))
            {
                failures.Add("No board render completed after the final injected input.");
            }

            // If the Board Brush job queue does not drain in time, the bitmap and file checks are
            // skipped. Those values stay null, and the committed-image check later fails on them.
            if (options.Gesture == RealMouseGesture.BoardBrushDraw
                && !PumpUntil(() => vm.JobQueueCount == 0, options.TimeoutMs))
            {
                failures.Add("The asynchronous Board Brush commit did not finish before the validation timeout.");
            }
            else if (options.Gesture == RealMouseGesture.BoardBrushDraw
                     && _drawingBenchmarkMode != RasterPaintSubToolKind.Laser)
            {
                // The first item not in the initial snapshot is taken as the stroke. Its file must
                // exist and it must yield a bitmap for the current visible world rectangle and
                // scale.
                var activeStroke = board.Items.FirstOrDefault(item => !initialBoardItemIds.Contains(item.Id));
                brushFileExistsBeforeClose = activeStroke != null && File.Exists(activeStroke.Path);
                brushBitmapAvailable = activeStroke?.GetBestBitmap(
                    vm.Streamer, vm.VideoThumbnails, board.Settings,
                    new ViewportState(canvas.GetVisibleWorldRect(), options.WorldScale)) != null;
                if (brushBitmapAvailable != true)
                {
                    failures.Add("The first published Board Brush frame had no bitmap during the live-to-streamed handoff.");
                }
            }

            // Release-tracked, pan and wheel gestures get a compositor heartbeat measurement. Only
            // the dense fixture passes a predicate based on the canvas navigation state.
            if (tracksDrawingRelease || options.Gesture == RealMouseGesture.Pan || isZoomGesture)
            {
                postReleaseHeartbeat = MeasureCompositionHeartbeat(
                    ReleaseTrackedPostReleaseObservationMilliseconds,
                    denseVectorFixture ? () => canvas.IsNavigationInteractionActiveForMedia : null);
            }
            else
            {
                PumpFor(DefaultPostGestureObservationMilliseconds);
            }

            renderErrorAtPressOrFirstMove ??= canvas.LastRenderPerformance.RenderError;
            finalPenCursorVisualUpdates = canvas.PerformancePenCursorVisualUpdateCount;
            outlinerOffsetAfterGesture = GetOutlinerScrollOffset(window);
            // Only stroke-drawing runs check the Outliner offset. Both readings must exist, and a
            // move of more than 0.01 is recorded.
            if (trackPresentedInput
                && outlinerOffsetBeforeGesture.HasValue && outlinerOffsetAfterGesture.HasValue
                && Math.Abs(outlinerOffsetBeforeGesture.Value - outlinerOffsetAfterGesture.Value) > 0.01)
            {
                failures.Add("Drawing moved the Outliner viewport during stroke publication.");
            }

            // Tracking ends inside the try block, so the returned trace holds only what happened
            // between the begin and end calls.
            trace = canvas.EndRealMousePerformanceTracking();
            cameraAfter = canvas.PerformanceCameraTransform;
            canvasSizeAfterGesture = new Size(canvas.ActualWidth, canvas.ActualHeight);
            selectedCountAtEnd = board.SelectedItems.Count;
            // Selection counts as preserved only when the same id set is selected at the end, not
            // just the same count.
            selectionPreserved = selectedIdsAtPress.SetEquals(
                board.SelectedItems.Select(item => item.Id));
        }
        finally
        {
            // Releases whichever button the press used, middle for pan and left otherwise, so a
            // failed run cannot leave it held down.
            if (mouseDownSent)
            {
                MouseEvent(options.Gesture == RealMouseGesture.Pan ? 0x0040u : 0x0004u, 0, 0, 0, UIntPtr.Zero);
            }

            // The board is marked clean before the handlers are detached and the host is closed.
            board.IsDirty = false;
            host.RemoveHandler(Mouse.PreviewMouseDownEvent, hostPreviewMouseDown);
            canvas.RemoveHandler(Mouse.PreviewMouseDownEvent, canvasPreviewMouseDown);
            host.RemoveHandler(Mouse.PreviewMouseMoveEvent, hostPreviewMouseMove);
            canvas.RemoveHandler(Mouse.PreviewMouseMoveEvent, canvasPreviewMouseMove);
            // Removing the Rendering handler on a non-pan run, where it was never added, does
            // nothing.
            CompositionTarget.Rendering -= rendering;
            host.Close();
        }

        // All metrics below use the trimmed trace.
        trace = TrimDrawingBenchmarkTrace(trace);
        // Zoom motion is derived from displayed scales and animation states, relative to the
        // requested starting scale. For wheel gestures its frame times and gaps replace the
        // ordinary presentation series.
        var zoomMotion = AnalyzeDisplayedMotion(trace.ZoomPresentationEventTimesMs,
            trace.DisplayedWorldScales, trace.ZoomAnimationActiveStates,
            options.WorldScale);
        IReadOnlyList<double> motionEventTimes = isZoomGesture
            ? zoomMotion.EventTimesMs
            : ActiveGesturePresentationTimes(trace.InputEventTimesMs, trace.RenderEventTimesMs);
        // These are gaps between consecutive processed inputs, and their p95 and maximum are
        // reported as the input-to-process figures.
        var inputToMove = ConsecutiveGaps(trace.InputEventTimesMs);
        IReadOnlyList<double> motionGaps = isZoomGesture
            ? zoomMotion.FrameGapsMs
            : ConsecutiveGaps(motionEventTimes);
        // One latency per processed input that found a following presentation. Its count divided
        // by processed inputs gives presentedInputRatio.
        var presentedInput = MatchInputsToNextRender(trace.InputEventTimesMs, motionEventTimes);
        // The drag distance is measured in world units on the target: a move from (0, 0) to (300,
        // 400) gives 500.
        var actualDistance = Math.Sqrt(Math.Pow(target.X - startX, 2) + Math.Pow(target.Y - startY, 2));
        var cameraDelta = new Vector(cameraAfter.OffsetX - cameraBefore.OffsetX,
            cameraAfter.OffsetY - cameraBefore.OffsetY);
        var cameraDistance = cameraDelta.Length;
        // For wheel gestures, inputs the trace marks as no-ops are removed from the expected
        // count. With 300 sent, 20 no-ops and 270 processed, the ratio is 270 / 280 = 0.964. Zero
        // expected inputs gives a ratio of 1.0.
        var noOpInputCount = isZoomGesture ? trace.NoOpWheelInputEventCount : 0;
        var sentInputCount = isZoomGesture ? Math.Max(0, inputCount - noOpInputCount) : inputCount;
        var processedRatio = sentInputCount == 0
            ? 1.0
            : trace.InputEventTimesMs.Count / (double)sentInputCount;

        // Each p95 comes from Percentile with 0.95, and each maximum is 0 for an empty series.
        var inputToProcessMilliseconds = Percentile(inputToMove, 0.95);
        var inputToProcessMaximumMilliseconds = inputToMove.Count == 0
            ? 0 : inputToMove.Max();
        var renderGapP95Milliseconds = Percentile(motionGaps, 0.95);
        var renderGapMaximumMilliseconds = motionGaps.Count == 0 ? 0 : motionGaps.Max();
        var inputToRenderP95Milliseconds = Percentile(presentedInput, 0.95);
        var inputToRenderMaximumMilliseconds = presentedInput.Count == 0 ? 0 : presentedInput.Max();
        var renderDurationP95Milliseconds = Percentile(trace.RenderDurationsMs, 0.95);
        var renderDurationMaximumMilliseconds = trace.RenderDurationsMs.Count == 0
            ? 0 : trace.RenderDurationsMs.Max();
        // With no processed inputs the presented ratio is 0, so that run fails the 0.99 check
        // below.
        var presentedInputRatio = trace.InputEventTimesMs.Count == 0 ? 0
            : presentedInput.Count / (double)trace.InputEventTimesMs.Count;

        double? releaseHandlerDurationMilliseconds = null;
        // The release handler duration stays null unless both the MouseUp time and the
        // handler-completion time were traced, and a negative difference is clamped to 0.
        if (trace.MouseUpEventTimeMs is { } releaseEventTime
            && trace.MouseUpHandlerCompletedTimeMs is { } releaseHandlerCompletedTime)
        {
            releaseHandlerDurationMilliseconds = Math.Max(0,
                releaseHandlerCompletedTime - releaseEventTime);
        }

        double? releaseToPresentedFrameMilliseconds = null;
        // The release-to-frame time uses the same MouseUp time and the first presented release
        // frame, with the same null and clamping rules.
        if (trace.MouseUpEventTimeMs is { } measuredReleaseEventTime
            && trace.ReleasePresentedFrameTimeMs is { } presentedReleaseTime)
        {
            releaseToPresentedFrameMilliseconds = Math.Max(0,
                presentedReleaseTime - measuredReleaseEventTime);
        }

        // A drag must move the target at least 75% of the requested distance in unscaled options
        // units: 400 requires 300.
        if (options.Gesture == RealMouseGesture.Drag
            && actualDistance < options.DragDistance * 0.75)
        {
            failures.Add($"The target moved only {actualDistance:0.0} px during a {options.DragDistance:0.0} px drag.");
        }

        // A pan uses the same 75% rule on the camera offset change, computed from the camera
        // before and after the gesture.
        if (options.Gesture == RealMouseGesture.Pan
            && cameraDistance < options.DragDistance * 0.75)
        {
            failures.Add($"The camera moved only {cameraDistance:0.0} px during a {options.DragDistance:0.0} px pan.");
        }

        if (options.Gesture == RealMouseGesture.Pan)
        {
            // A pan may not change the selected set or move the target more than 0.001.
            if (!selectionPreserved
                || actualDistance > 0.001)
            {
                failures.Add("Panning changed the selected items or moved the target item on the board.");
            }
        }

        if (options.Gesture == RealMouseGesture.Pan)
        {
            // The first pan frame after the press uses MaxReleaseToPresentedFrameMs as its limit.
            // A frame that was never observed also fails.
            if (!panPressToPresentedFrameMs.HasValue
                || panPressToPresentedFrameMs.Value > options.MaxReleaseToPresentedFrameMs)
            {
                failures.Add($"The first pan frame was not presented within {options.MaxReleaseToPresentedFrameMs:0.00} ms of the press " +
                             $"(observed {panPressToPresentedFrameMs:0.00} ms).");
            }
        }

        // Pen hover needs at least one cursor-visual update per processed move during the gesture.
        if (options.Gesture == RealMouseGesture.PenHover
            && finalPenCursorVisualUpdates - initialPenCursorVisualUpdates < trace.InputEventTimesMs.Count)
        {
            failures.Add($"The retained pen cursor updated only {finalPenCursorVisualUpdates - initialPenCursorVisualUpdates:N0} times " +
                         $"for {trace.InputEventTimesMs.Count:N0} processed pointer moves.");
        }

        // Pen drawing passes if any stroke item on the board has two or more local points, whether
        // or not it existed before the gesture.
        if (options.Gesture == RealMouseGesture.PenDraw
            && !board.Items.Any(item => item.Kind == ImageItemViewModel.BoardObjectKind.Stroke
                                        && item.StrokeLocalPoints is { Count: >= 2 }))
        {
            failures.Add("The real pen drag did not commit a stroke with at least two points.");
        }

        if (options.Gesture == RealMouseGesture.BoardBrushDraw
            && _drawingBenchmarkMode != RasterPaintSubToolKind.Laser)
        {
            var brushItems = board.Items.Where(item => !initialBoardItemIds.Contains(item.Id)).ToList();
            // Exactly one new item must exist, and it must be an image named "Brush Stroke" with a
            // non-blank path whose file existed before the host closed.
            if (brushItems.Count != 1
                || brushItems[0].Kind != ImageItemViewModel.BoardObjectKind.Image
                || !string.Equals(brushItems[0].Name, "Brush Stroke", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(brushItems[0].Path)
                || brushFileExistsBeforeClose != true)
            {
                failures.Add($"The real Board Brush drag committed {brushItems.Count:N0} valid persistent brush images instead of exactly one.");
            }
        }

        bool? imagePixelsChanged = brushRaster != null ? DrawingBenchmarkPixelsChanged(brushRaster) : null;
        // In laser mode any item missing from the initial snapshot is reported, because laser
        // strokes must leave nothing behind.
        if (_drawingBenchmarkMode == RasterPaintSubToolKind.Laser
            && board.Items.Any(item => !initialBoardItemIds.Contains(item.Id)))
        {
            failures.Add("Laser created persistent board objects.");
        }

        if (options.Gesture == RealMouseGesture.ImageBrushDraw && imagePixelsChanged != true)
        {
            failures.Add("The real image brush drag did not change the editable raster layer.");
        }

        if (options.Gesture == RealMouseGesture.ArrowDraw)
        {
            // Arrow and shape runs each require exactly one new link or item compared with the
            // initial snapshots.
            var newLinkCount = board.Links.Count(link => !initialBoardLinkIds.Contains(link.Id));
            if (newLinkCount != 1)
            {
                failures.Add($"The real Arrow drag committed {newLinkCount:N0} new links instead of exactly one.");
            }
        }

        if (options.Gesture == RealMouseGesture.ShapeDraw)
        {
            var newShapeCount = board.Items.Count(item => !initialBoardItemIds.Contains(item.Id));
            if (newShapeCount != 1)
            {
                failures.Add($"The real Shape drag committed {newShapeCount:N0} shapes instead of exactly one.");
            }
        }

        // A drawing release must show exactly one MouseUp, a handler within MaxReleaseHandlerMs, a
        // presented frame within MaxReleaseToPresentedFrameMs, and a post-release heartbeat whose
        // largest gap is within MaxRenderGapMs.
        if (tracksDrawingRelease)
        {
            if (trace.MouseUpEventCount != 1)
            {
                failures.Add($"Observed {trace.MouseUpEventCount:N0} tracked drawing MouseUp events instead of exactly one.");
            }

            if (!releaseHandlerDurationMilliseconds.HasValue)
            {
                failures.Add("The drawing MouseUp handler duration was not observed.");
            }
            else if (releaseHandlerDurationMilliseconds.Value > options.MaxReleaseHandlerMs)
            {
                failures.Add($"Drawing MouseUp handler {releaseHandlerDurationMilliseconds.Value:0.00} ms exceeds {options.MaxReleaseHandlerMs:0.00} ms.");
            }

            if (!releaseToPresentedFrameMilliseconds.HasValue)
            {
                failures.Add("No presented board frame was measured after the drawing MouseUp event.");
            }
            else if (releaseToPresentedFrameMilliseconds.Value > options.MaxReleaseToPresentedFrameMs)
            {
                failures.Add($"Drawing release-to-presented-frame {releaseToPresentedFrameMilliseconds.Value:0.00} ms exceeds {options.MaxReleaseToPresentedFrameMs:0.00} ms.");
            }

            if (postReleaseHeartbeat is { } releaseHeartbeat)
            {
                if (releaseHeartbeat.MaximumGapMs > options.MaxRenderGapMs)
                {
                    failures.Add($"Post-release compositor heartbeat gap {releaseHeartbeat.MaximumGapMs:0.00} ms exceeds " +
                                 $"{options.MaxRenderGapMs:0.00} ms during the " +
                                 $"{ReleaseTrackedPostReleaseObservationMilliseconds:N0} ms observation window.");
                }
            }
            else
            {
                failures.Add("The post-release compositor heartbeat observation was not captured.");
            }
        }

        // Zoom runs of 150 or more events must reach the scale extremes. The minimum may exceed
        // 0.005 by at most 1% (0.00505), and the maximum must be at least 31.9.
        if (options.Gesture == RealMouseGesture.Zoom && options.MoveCount >= 150)
        {
            if (zoomMotion.MinimumScale > 0.00505)
            {
                failures.Add($"Wheel route displayed only {zoomMotion.MinimumScale:0.#####} minimum scale instead of 0.005.");
            }

            if (zoomMotion.MaximumScale < 31.9)
            {
                failures.Add($"Wheel route displayed only {zoomMotion.MaximumScale:0.###} maximum scale instead of 32.");
            }
        }
        if (options.Gesture == RealMouseGesture.ZoomAlternate)
        {
            // At least max(3, planned changes - 1) displayed direction changes are required. Ten
            // planned changes require 9, and two require 3.
            var requiredDirectionChanges = Math.Max(3, wheelPlan.DirectionChangeCount - 1);
            if (zoomMotion.DirectionChangeCount < requiredDirectionChanges)
            {
                failures.Add($"Only {zoomMotion.DirectionChangeCount:N0} displayed zoom direction changes were observed; " +
                             $"required {requiredDirectionChanges:N0} for {wheelPlan.DirectionChangeCount:N0} injected changes.");
            }
            if (zoomMotion.MaximumScaleRatioStep > 1.0805)
            {
                failures.Add($"Maximum displayed zoom scale step {zoomMotion.MaximumScaleRatioStep:0.0000}x exceeds {AlternateMaximumDisplayedScaleRatioStep:0.00}x.");
            }
        }

        if (processedRatio < options.MinimumProcessedInputRatio)
        {
            failures.Add($"Only {processedRatio:P0} of injected motion inputs were processed.");
        }

        // Presentation frames must number at least max(2, ceil(20% of processed inputs)): 300
        // inputs need 60, and 5 inputs need 2.
        if (motionEventTimes.Count < Math.Max(2, (int)Math.Ceiling(trace.InputEventTimesMs.Count * 0.20)))
        {
            failures.Add($"Only {motionEventTimes.Count:N0} presentation frames were observed for {trace.InputEventTimesMs.Count:N0} processed inputs.");
        }

        if (presentedInputRatio < 0.99)
        {
            failures.Add($"Only {presentedInput.Count:N0}/{trace.InputEventTimesMs.Count:N0} processed inputs were followed by a measured presentation.");
        }

        if (renderGapMaximumMilliseconds > options.MaxRenderGapMs)
        {
            failures.Add($"Maximum presented render gap {renderGapMaximumMilliseconds:0.00} ms exceeds {options.MaxRenderGapMs:0.00} ms.");
        }

        if (inputToRenderP95Milliseconds > options.MaxInputToRenderP95Ms)
        {
            failures.Add($"Input-to-render p95 {inputToRenderP95Milliseconds:0.00} ms exceeds {options.MaxInputToRenderP95Ms:0.00} ms.");
        }

        // The render duration p95 must stay within 16.67 ms for every gesture.
        if (renderDurationP95Milliseconds > 16.67)
        {
            failures.Add($"Render duration p95 {renderDurationP95Milliseconds:0.00} ms exceeds 16.67 ms.");
        }

        // Brush gestures must not enter the full BoardCanvas renderer at all while the gesture is
        // being tracked.
        if ((options.Gesture is RealMouseGesture.ImageBrushDraw or RealMouseGesture.BoardBrushDraw)
            && trace.FullBoardRenderCountDuringGesture != 0)
        {
            failures.Add($"The {GestureName(options.Gesture)} gesture entered the full BoardCanvas renderer {trace.FullBoardRenderCountDuringGesture:N0} times.");
        }

        if (!string.IsNullOrWhiteSpace(renderErrorAtPressOrFirstMove))
        {
            failures.Add($"Board render failed during the gesture: {renderErrorAtPressOrFirstMove}");
        }

        if (options.Gesture == RealMouseGesture.Pan && !string.IsNullOrWhiteSpace(trace.PanCacheError))
        {
            failures.Add($"Retained pan rendering failed: {trace.PanCacheError}");
        }

        // A retained-frame hit is required only when the pan cache was ready at the press.
        if (options.Gesture == RealMouseGesture.Pan && panCacheIsReady && trace.PanTransformHitCount == 0)
        {
            failures.Add("The pan completed without presenting any retained compositor frame.");
        }

        // A drag fails when the threshold packet did not move the target, and also when no
        // following move was seen to check it.
        if (options.Gesture == RealMouseGesture.Drag && firstDragPacketApplied != true)
        {
            failures.Add("The threshold-crossing drag packet did not immediately move the selected item.");
        }

        NavigationFrameBudget.Assessment? frameBudget = null;
        if (options.Gesture == RealMouseGesture.Pan || isZoomGesture)
        {
            // Only pan and wheel runs are budgeted. Eligibility repeats the validity checks above,
            // so a run that is already invalid is not also judged on frame budget. It also
            // requires the initial item count to equal ItemCount.
            var budgetEligible = initialBoardItemIds.Count == options.ItemCount
                && processedRatio >= options.MinimumProcessedInputRatio
                && motionEventTimes.Count >= Math.Max(2, (int)Math.Ceiling(trace.InputEventTimesMs.Count * 0.20))
                && presentedInputRatio >= 0.99
                && string.IsNullOrWhiteSpace(renderErrorAtPressOrFirstMove)
                && (options.Gesture != RealMouseGesture.Pan
                    || (cameraDistance >= options.DragDistance * 0.75
                        && selectionPreserved
                        && actualDistance <= 0.001
                        && selectedIdsAtPress.Count == options.SelectedItemCount
                        && (options.SelectedItemCount == 0 || selectionToPresentedFrameMilliseconds.HasValue)
                        && panPressToPresentedFrameMs.HasValue
                        && string.IsNullOrWhiteSpace(trace.PanCacheError)
                        && (!panCacheIsReady || trace.PanTransformHitCount > 0)))
                && (options.Gesture != RealMouseGesture.Zoom
                    || (options.MoveCount >= 150
                        && zoomMotion.MinimumScale <= 0.00505
                        && zoomMotion.MaximumScale >= 31.9))
                && (options.Gesture != RealMouseGesture.ZoomAlternate
                    || zoomMotion.DirectionChangeCount >= Math.Max(3, wheelPlan.DirectionChangeCount - 1));

            // One-off intervals are added only when measured, in a fixed order: press handler,
            // first pan frame, first pan render, selection to frame, and selection setup.
            var frameIntervalsMs = new List<double>();
            if (pointerDownHandlerMs.HasValue)
                frameIntervalsMs.Add(pointerDownHandlerMs.Value);
            if (panPressToPresentedFrameMs.HasValue)
                frameIntervalsMs.Add(panPressToPresentedFrameMs.Value);
            if (panFirstRenderDurationMs.HasValue)
                frameIntervalsMs.Add(panFirstRenderDurationMs.Value);
            if (selectionToPresentedFrameMilliseconds.HasValue)
                frameIntervalsMs.Add(selectionToPresentedFrameMilliseconds.Value);
            if (selectionBatchElapsedMilliseconds.HasValue)
                frameIntervalsMs.Add(selectionBatchElapsedMilliseconds.Value);
            // The target rate defaults to 120 fps, and the second argument records whether it was
            // given explicitly. Budget failures are added only when the assessment reports itself
            // as enforced.
            frameBudget = NavigationFrameBudget.Evaluate(
                options.TargetFps ?? 120,
                options.TargetFps.HasValue,
                budgetEligible,
                trace.RenderDurationsMs,
                trace.InputEventTimesMs,
                presentedInput,
                motionGaps,
                postReleaseHeartbeat is { } budgetHeartbeat
                    ? NavigationHeartbeatGaps(budgetHeartbeat)
                    : [],
                frameIntervalsMs);
            if (frameBudget.Enforced)
                failures.AddRange(frameBudget.Failures);
        }

        // Passed is failures.Count == 0, taken here after every check has run. Raster size is
        // reported for both dimensions only on image brush runs.
        var report = new RealMousePerformanceReport(
            Path.GetFullPath(options.ReportPath),
            DateTime.UtcNow,
            options.ImageFolder,
            initialBoardItemIds.Count,
            GestureName(options.Gesture),
            options.ViewportWidth,
            options.ViewportHeight,
            options.WorldScale,
            zoomMotion.MinimumScale,
            zoomMotion.MaximumScale,
            target.Id,
            brushRaster is null ? null : options.RasterSize,
            brushRaster is null ? null : options.RasterSize,
            imagePixelsChanged,
            brushBitmapAvailable,
            denseFixture?.ShapeCount ?? 0,
            denseFixture?.LinkCount ?? 0,
            denseFixture?.WideDocumentShapeCount ?? 0,
            denseFixture?.TallDocumentShapeCount ?? 0,
            denseFixture?.CustomShapeCount ?? 0,
            inputCount,
            sentInputCount,
            noOpInputCount,
            trace.InputEventTimesMs.Count,
            processedRatio,
            motionEventTimes.Count,
            presentedInput.Count,
            presentedInputRatio,
            pendingAtPress,
            pendingIdAtPress,
            trace.DraggingInputEventCount,
            trace.DraggedItemId,
            trace.FullBoardRenderCountDuringGesture,
            trace.PanCacheBuildCount,
            trace.PanTransformHitCount,
            trace.PanTransformMissCount,
            trace.PanCacheError,
            options.InputIntervalMs,
            options.DragDistance,
            actualDistance,
            cameraDistance,
            inputToProcessMilliseconds,
            inputToProcessMaximumMilliseconds,
            renderGapP95Milliseconds,
            renderGapMaximumMilliseconds,
            inputToRenderP95Milliseconds,
            inputToRenderMaximumMilliseconds,
            renderDurationP95Milliseconds,
            renderDurationMaximumMilliseconds,
            pressPreparationMilliseconds,
            options.Gesture == RealMouseGesture.ImageBrushDraw
                ? RasterPaintTool.LastMouseDownHandlerMilliseconds
                : pointerDownHandlerMs,
            options.Gesture == RealMouseGesture.ImageBrushDraw
                ? RasterPaintTool.LastMouseDownPreparationMilliseconds
                : null,
            options.Gesture == RealMouseGesture.ImageBrushDraw
                ? RasterPaintTool.LastMouseDownPaintMilliseconds
                : null,
            trace.MouseUpEventCount,
            releaseHandlerDurationMilliseconds,
            releaseToPresentedFrameMilliseconds,
            options.MaxReleaseHandlerMs,
            options.MaxReleaseToPresentedFrameMs,
            postReleaseHeartbeat?.RenderingEventCount,
            postReleaseHeartbeat?.ObservationMilliseconds,
            postReleaseHeartbeat?.MaximumGapMs,
            postReleaseHeartbeat?.RenderingEventTimesMs ?? [],
            options.MaxRenderGapMs,
            zoomMotion.MaximumScaleRatioStep,
            zoomMotion.DirectionChangeCount,
            wheelPlan.DirectionChangeCount,
            vm.JobQueueCount,
            vm.Streamer.PendingBitmapCount,
            failures.Count == 0,
            failures,
            trace.InputEventTimesMs,
            motionEventTimes,
            trace.RenderDurationsMs,
            trace.ZoomPresentationEventTimesMs,
            trace.DisplayedWorldScales,
            trace.ZoomAnimationActiveStates)
        {
            // UiAutomationIsolated is always false here, and ReleaseObservedFromMouseMove is read
            // from the canvas after the host has closed.
            FullUi = fullUi,
            UiAutomationIsolated = false,
            BoardBrushFileExistsBeforeClose = brushFileExistsBeforeClose,
            ReleaseObservedFromMouseMove = canvas.PerformanceReleaseObservedFromMouseMove,
            OutlinerOffsetBeforeGesture = outlinerOffsetBeforeGesture,
            OutlinerOffsetAfterGesture = outlinerOffsetAfterGesture,
            FirstDragPacketApplied = firstDragPacketApplied,
            PanCacheReadyAtPress = panCacheIsReady,
            RequestedSelectedItemCount = options.SelectedItemCount,
            SelectedItemCountAtPress = selectedIdsAtPress.Count,
            SelectedItemCountAfterGesture = selectedCountAtEnd,
            SelectionPreserved = selectionPreserved,
            SelectionSettleMilliseconds = options.SelectionSettleMilliseconds,
            SelectedWithMouse = options.SelectWithMouse,
            SelectionToPanDelayMs = selectionToPanDelayMilliseconds,
            SelectionToPresentedFrameMs = selectionToPresentedFrameMilliseconds,
            SelectionSetupElapsedMs = selectionBatchElapsedMilliseconds,
            PanPressToPresentedFrameMs = panPressToPresentedFrameMs,
            PanFirstRenderDurationMs = panFirstRenderDurationMs,
            StartCanvasSize = canvasSizeBeforeGesture,
            EndCanvasSize = canvasSizeAfterGesture,
            InputDpiScale = inputRasterScale.DpiScaleX,
            InitialBoardRenderMs = initialBoardRenderMs,
            StartupToFirstBoardRenderMs = startupToInitialBoardRenderMs,
            InitialSceneSettleMilliseconds = options.SettleMilliseconds,
            FrameBudget = frameBudget
        };

        // Assertion failures are returned inside the report, not thrown, so callers decide how to
        // react to a failed run.
        return report;
    }
}
