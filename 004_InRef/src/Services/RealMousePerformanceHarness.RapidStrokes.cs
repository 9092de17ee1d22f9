/*
 * Drives a WPF board with real, injected mouse strokes and checks both the timing and the result.
 * RunRapidBoardStrokes builds either the full application window or a bare canvas in a borderless
 * window. It then hooks preview and handled mouse events, input post-processing and composition
 * rendering, so each stroke's timestamps land in a RapidStrokeSample. The injection loop given to
 * RunInputSender and the UI-thread handlers share one stopwatch and the per-stroke injected point
 * and time arrays: the loop writes the injected times and the handlers read them. Once every
 * release has completed, the handlers are removed. Undo/redo, the Board Brush FIFO flush and the
 * first stroke's geometry (FirstStrokeGeometry) are then checked before the report is built.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    /// <summary>
    /// Injects strokeCount rapid pen or Board Brush strokes, each gapMs after the previous release,
    /// and measures when each stroke's press and release were handled and first composed. Then the
    /// board must have kept every earlier item and exactly its links, undo and redo must walk the
    /// strokes one at a time, and the queued Board Brush FIFO flush is checked on the same board.
    /// </summary>
    private static RapidBoardStrokeReport RunRapidBoardStrokes(RealMousePerformanceOptions options, bool fullUi, int strokeCount, int gapMs)
    {
        // Disposed when the method returns; BeginGesture is called just before tracking starts,
        // and Complete is called after the undo/redo checks with the first-press-to-render time.
        using var coldProbe = new ColdStrokeProbeObservation();
        // In full-UI mode the window's DataContext supplies the view model and its Board supplies
        // the canvas; otherwise this is null and a bare canvas and host are built below.
        var window = fullUi
            ? new MousePerformanceWindow(true, true)
            {
                Width = options.ViewportWidth, Height = options.ViewportHeight, Left = 40, Top = 40,
                ShowActivated = true, ShowInTaskbar = false, Topmost = true,
                Title = "InRef full UI rapid stroke harness"
            }
            : null;
        // Created, and disposed at the end, only when there is no window.
        using var ownedViewModel = window == null ? new MainViewModel(true, true) : null;
        // Uses the window's view model first, then the owned one; the throw can only happen in
        // full-UI mode when the DataContext is not a MainViewModel.
        var vm = window?.DataContext as MainViewModel
                 ?? ownedViewModel
                 ?? throw new InvalidOperationException("The full UI rapid-stroke host has no view model.");
        // Reassigned from vm.Board in both completion handlers, so the later checks use whichever
        // board the view model held when input was handled.
        var board = vm.Board;
        // Any gesture other than PenDraw is treated as the raster Board Brush, set up with a wait
        // for staging warmup bounded by TimeoutMs.
        if (options.Gesture == RealMouseGesture.PenDraw)
            vm.PenToolEnabled = true;
        else
            ConfigureRasterBrushBenchmark(vm, options.TimeoutMs, waitForStagingWarmup: true);
        var canvas = window?.Board ?? new BoardCanvas
        {
            ViewModel = vm, Width = options.ViewportWidth, Height = options.ViewportHeight, Focusable = true
        };
        // The bare canvas gets a borderless, topmost, non-resizable window at 40,40, so the
        // injected screen coordinates land on it.
        var host = window ?? new Window
        {
            Width = options.ViewportWidth, Height = options.ViewportHeight, Content = canvas, ShowActivated = true,
            ShowInTaskbar = false, Topmost = true, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Left = 40, Top = 40, Title = "InRef rapid stroke harness"
        };

        var failures = new List<string>();
        var timer = Stopwatch.StartNew();
        var samples = new List<RapidStrokeSample>();
        var renderingTimes = new List<double>();
        // New strokes are found as items whose ids are not in this snapshot; committed counts,
        // undo/redo counts and the geometry check all depend on it.
        var initialIds = board.Items.Select(item => item.Id).ToHashSet();
        var initialLinks = board.Links.Select(link => link.Id).ToHashSet();
        // The four arrays below are indexed by stroke and filled by the injection loop; their
        // times share the handlers' stopwatch, so differences are direct latencies.
        var injectedStarts = new Point[strokeCount];
        var injectedEnds = new Point[strokeCount];
        var injectedDownTimes = new double[strokeCount];
        var injectedUpTimes = new double[strokeCount];
        // The stroke currently being tracked, shared by every handler and replaced on each tracked
        // left press.
        RapidStrokeSample? activeSample = null;
        MouseButtonEventArgs? activeDownEvent = null, activeUpEvent = null;
        // Gates every handler; it is set only just before injection and cleared once all releases
        // are done, so settling input and frames are not recorded.
        var tracked = false;

        void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // StrokeIndex is 1-based from the sample count, so the third press gets index 3 and
            // maps to slot 2 of the injected arrays.
            if (!tracked || e.ChangedButton != MouseButton.Left)
                return;
            activeSample = new RapidStrokeSample
            {
                StrokeIndex = samples.Count + 1,
                MouseDownEventMs = timer.Elapsed.TotalMilliseconds
            };
            // Kept so OnPostProcessInput can match the routed item by reference and
            // CompleteMouseDown can read the press position.
            activeDownEvent = e;
            activeUpEvent = null;
            samples.Add(activeSample);
        }

        // Registered with handledEventsToo, so it still runs when the canvas has already marked
        // the press handled.
        void OnMouseDownHandled(object sender, MouseButtonEventArgs e)
        {
            if (tracked && e.ChangedButton == MouseButton.Left && activeSample != null)
                CompleteMouseDown(activeSample);
        }

        void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!tracked || e.ChangedButton != MouseButton.Left || activeSample == null)
                return;
            activeUpEvent = e;
            activeSample.MouseUpEventMs = timer.Elapsed.TotalMilliseconds;
            activeSample.ObservedMouseUpWorld = canvas.ScreenToWorld(e.GetPosition(canvas));
            var index = activeSample.StrokeIndex - 1;
            // Maps the same injected screen start again at release; if the viewport moved during
            // the stroke, this differs from InjectedStartWorld and FirstStrokeGeometry flags it.
            if (index < injectedStarts.Length)
                activeSample.InjectedStartWorldAtMouseUp = canvas.ScreenToWorld(canvas.PointFromScreen(injectedStarts[index]));
        }

        void OnMouseUpHandled(object sender, MouseButtonEventArgs e)
        {
            if (tracked && e.ChangedButton == MouseButton.Left && activeSample != null)
                CompleteMouseUp(activeSample);
        }

        // In full-UI mode, completion is also recorded once the routed input item for the tracked
        // down or up event leaves the input manager. The HasValue checks let the first path win.
        void OnPostProcessInput(object sender, ProcessInputEventArgs e)
        {
            if (!tracked || !fullUi || activeSample is not { } sample)
                return;
            if (!sample.MouseDownCompletedMs.HasValue && ReferenceEquals(e.StagingItem.Input, activeDownEvent))
            {
                sample.CompletionObservedAfterInputRoute = true;
                CompleteMouseDown(sample);
            }

            if (!sample.MouseUpCompletedMs.HasValue && ReferenceEquals(e.StagingItem.Input, activeUpEvent))
            {
                sample.MouseUpCompletionObservedAfterInputRoute = true;
                CompleteMouseUp(sample);
            }
        }

        void CompleteMouseDown(RapidStrokeSample sample)
        {
            board = vm.Board;
            sample.MouseDownCompletedMs = timer.Elapsed.TotalMilliseconds;
            // Records whether the tool had actually entered its drawing state by the time the
            // press was handled.
            sample.ReadyAfterMouseDown = options.Gesture == RealMouseGesture.PenDraw ? vm.IsPenDrawingActive : vm.IsRasterStrokeInProgress;
            sample.PendingBrushCommitsAfterMouseDown = vm.PendingBoardBrushCommitCount(board);
            sample.ObservedMouseDownWorld = canvas.ScreenToWorld(activeDownEvent!.GetPosition(canvas));
            sample.WorldScaleAtMouseDown = canvas.WorldScaleForTools;
            // The tool width is in screen pixels; halving it and dividing by the world scale gives
            // the world radius. The 0.005 floor keeps a near-zero scale from blowing it up.
            sample.BrushRadiusWorld = (options.Gesture == RealMouseGesture.PenDraw ? vm.PenWidthPx : vm.RasterBrushSizePx)
                                      / (2.0 * Math.Max(0.005, sample.WorldScaleAtMouseDown));
            var index = sample.StrokeIndex - 1;
            // More strokes can be observed than were injected, so only matched indexes map points.
            if (index < injectedStarts.Length)
            {
                sample.InjectedMouseDownMs = injectedDownTimes[index];
                sample.InjectedStartWorld = canvas.ScreenToWorld(canvas.PointFromScreen(injectedStarts[index]));
                sample.InjectedEndWorld = canvas.ScreenToWorld(canvas.PointFromScreen(injectedEnds[index]));
                if (index > 0)
                    sample.PreviousInjectedMouseUpToReadyMs = sample.MouseDownCompletedMs - injectedUpTimes[index - 1];
            }
        }

        void CompleteMouseUp(RapidStrokeSample sample)
        {
            board = vm.Board;
            sample.MouseUpCompletedMs = timer.Elapsed.TotalMilliseconds;
            // Math.Min clamps extra presses to the last injected release: with strokeCount 5, a
            // sixth sample reads slot 4.
            sample.InjectedMouseUpMs = injectedUpTimes[Math.Min(sample.StrokeIndex, strokeCount) - 1];
            sample.ReadyForNextStroke = !vm.IsPenDrawingActive && !vm.IsRasterStrokeInProgress;
            // A net count relative to the snapshot, so it would also shrink if an earlier item
            // disappeared.
            sample.CommittedItemsAfterMouseUp = board.Items.Count - initialIds.Count;
        }

        // Each frame's time is logged, and each sample takes the first frame after its press and
        // after its release completed, once only.
        void OnRendering(object? sender, EventArgs e)
        {
            if (!tracked)
                return;
            var milliseconds = timer.Elapsed.TotalMilliseconds;
            renderingTimes.Add(milliseconds);
            foreach (var sample in samples)
            {
                if (sample.MouseDownCompletedMs.HasValue && !sample.FirstCompositionAfterMouseDownMs.HasValue)
                    sample.FirstCompositionAfterMouseDownMs = milliseconds;
                if (sample.MouseUpCompletedMs.HasValue && !sample.FirstCompositionAfterMouseUpMs.HasValue)
                    sample.FirstCompositionAfterMouseUpMs = milliseconds;
            }
        }

        // Stored in locals so the exact delegate instances added here can be removed in the
        // finally block.
        MouseButtonEventHandler previewDown = OnPreviewMouseDown, downHandled = OnMouseDownHandled;
        MouseButtonEventHandler previewUp = OnPreviewMouseUp, upHandled = OnMouseUpHandled;
        ProcessInputEventHandler postProcessInput = OnPostProcessInput;
        EventHandler rendering = OnRendering;
        // Preview handlers sit on the host and completion handlers on the canvas, all registered
        // with handledEventsToo set to true.
        host.AddHandler(Mouse.PreviewMouseDownEvent, previewDown, true);
        canvas.AddHandler(Mouse.MouseDownEvent, downHandled, true);
        host.AddHandler(Mouse.PreviewMouseUpEvent, previewUp, true);
        canvas.AddHandler(Mouse.MouseUpEvent, upHandled, true);
        InputManager.Current.PostProcessInput += postProcessInput;
        CompositionTarget.Rendering += rendering;
        BoardCanvas.RealMousePerformanceTrace trace = default;
        var committedStrokes = 0;
        double? firstPressToBoardRenderMs = null;
        try
        {
            host.Show();
            host.Activate();
            canvas.Focus();
            // The handle is used both here and by the injection loop's foreground check.
            var handle = new WindowInteropHelper(host).Handle;
            SetForegroundWindow(handle);
            // Injection points are computed only after the first render, so the canvas has its
            // layout and screen mapping.
            if (!PumpUntil(() => canvas.LastRenderPerformance.Sequence > 0, options.TimeoutMs))
                throw new InvalidOperationException("The rapid-stroke board never rendered.");
            PumpFor(options.SettleMilliseconds);
            var canvasSize = new Size(canvas.ActualWidth, canvas.ActualHeight);
            // Screen points from PointToScreen are physical pixels, so the drag distance is scaled
            // by DPI; e.g. 200 at 150 % becomes 300 pixels.
            var distance = options.DragDistance * VisualTreeHelper.GetDpi(canvas).DpiScaleX;
            // Stroke start rows are spread evenly over half the height from a quarter down;
            // Math.Max stops a divide by zero when there is a single stroke.
            for (var i = 0; i < strokeCount; i++)
            {
                // Example: five strokes on an 800-high canvas start at rows 200, 300, 400, 500 and
                // 600, all at 30 % of the width.
                injectedStarts[i] = canvas.PointToScreen(new Point(canvasSize.Width * 0.3,
                    canvasSize.Height * (0.25 + 0.5 * i / Math.Max(1, strokeCount - 1))));
                injectedEnds[i] = new Point(injectedStarts[i].X + distance, injectedStarts[i].Y);
            }

            using var cancellation = new CancellationTokenSource();
            coldProbe.BeginGesture();
            canvas.BeginRealMousePerformanceTracking(false, true);
            tracked = true;
            var firstPressSequence = canvas.LastRenderPerformance.Sequence;
            var sender = RunInputSender(() =>
            {
                // Strokes are injected one after another; each waits for the previous release plus
                // gapMs. The first stroke is exempt from the foreground check; from the second on,
                // losing focus throws instead of sending clicks to another window.
                for (var i = 0; i < strokeCount && !cancellation.IsCancellationRequested; i++)
                {
                    if (i > 0)
                        RequireForeground(handle);
                    SetCursorPos((int)Math.Round(injectedStarts[i].X), (int)Math.Round(injectedStarts[i].Y));
                    // Stamped immediately before the press is sent, so handler latency includes
                    // the OS input path.
                    injectedDownTimes[i] = timer.Elapsed.TotalMilliseconds;
                    MouseEvent(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
                    var down = timer.Elapsed.TotalMilliseconds;
                    for (var move = 1; move <= options.MoveCount && !cancellation.IsCancellationRequested; move++)
                    {
                        // Each move is scheduled from the press, not from the previous move, so a
                        // slow step does not push back the later ones.
                        WaitUntil(timer, down + move * (double)options.InputIntervalMs, cancellation.Token);
                        // t runs from 1/MoveCount up to 1, so the last move lands exactly on the
                        // end point, since the sine is zero there.
                        var t = move / (double)options.MoveCount;
                        // Right by distance along one sine period of 8 pixels vertically.
                        SetCursorPos((int)Math.Round(injectedStarts[i].X + distance * t),
                            (int)Math.Round(injectedStarts[i].Y + Math.Sin(t * Math.PI * 2.0) * 8.0));
                    }

                    injectedUpTimes[i] = timer.Elapsed.TotalMilliseconds;
                    MouseEvent(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
                    // The gap is measured from this release, and the wait ends early if
                    // cancellation is requested.
                    WaitUntil(timer, injectedUpTimes[i] + gapMs, cancellation.Token);
                }
            });
            // Example: TimeoutMs 10000 with five strokes of 20 moves at 8 ms plus a 100 ms gap
            // gives 10000 + 5 × 260 = 11300 ms.
            var sendTimeout = options.TimeoutMs + strokeCount * (options.MoveCount * options.InputIntervalMs + gapMs);
            if (!PumpUntil(() => sender.IsCompleted, sendTimeout))
            {
                // Cancelling ends the loop's waits; up to one more second is pumped to let it
                // finish.
                cancellation.Cancel();
                PumpUntil(() => sender.IsCompleted, 1_000);
                failures.Add("The rapid-stroke sender did not finish before the timeout.");
            }
            else if (sender.Exception?.GetBaseException() is { } senderError)
            {
                failures.Add("The rapid-stroke sender failed: " + senderError.Message);
            }

            // Done only when every expected stroke has a sample and each has completed its mouse-up.
            if (!PumpUntil(() => samples.Count == strokeCount && samples.All(sample => sample.MouseUpCompletedMs.HasValue), options.TimeoutMs))
                failures.Add($"Only {samples.Count(sample => sample.MouseUpCompletedMs.HasValue):N0}/{strokeCount:N0} strokes completed their mouse-up.");
            // Cleared before ending the trace, so no new samples or frames are recorded after the
            // strokes.
            tracked = false;
            trace = canvas.EndRealMousePerformanceTracking();
            if (samples.FirstOrDefault()?.MouseDownCompletedMs is { } firstDownCompleted)
            {
                // A render counts only if it came at or after the first completed mouse-down and
                // took a measurable time.
                var firstRender = trace.RenderEventTimesMs.Where((value, index) =>
                    value >= firstDownCompleted && trace.RenderDurationsMs[index] > 0.0).Cast<double?>().FirstOrDefault();
                // Null when no render qualifies or the injected time is missing; e.g. an injected
                // press at 100 ms and a first qualifying render at 145 ms gives 45 ms.
                firstPressToBoardRenderMs = firstRender - samples[0].InjectedMouseDownMs;
            }

            // Item counts are taken only after the queued brush commits and any pending history
            // capture have drained.
            if (!PumpUntil(() => vm.PendingBoardBrushCommitCount(board) == 0, options.TimeoutMs))
                failures.Add("Queued Board Brush commits did not drain after the rapid strokes.");
            if (!PumpUntil(() => !vm.HasPendingHistoryCaptureForDiagnostics(board), options.TimeoutMs))
                failures.Add("A history capture was still pending after the rapid strokes.");
            committedStrokes = board.Items.Count(item => !initialIds.Contains(item.Id));
            // Strokes may add items but must not remove existing ones, and the links must stay
            // exactly the same.
            if (!initialIds.IsSubsetOf(board.Items.Select(item => item.Id).ToHashSet())
                || !initialLinks.SetEquals(board.Links.Select(link => link.Id)))
                failures.Add("The rapid strokes removed an earlier board item or changed the links.");
        }
        finally
        {
            // Also cleared here, so handlers stay inert if the try block exits by an exception.
            tracked = false;
            host.RemoveHandler(Mouse.PreviewMouseDownEvent, previewDown);
            canvas.RemoveHandler(Mouse.MouseDownEvent, downHandled);
            host.RemoveHandler(Mouse.PreviewMouseUpEvent, previewUp);
            canvas.RemoveHandler(Mouse.MouseUpEvent, upHandled);
            InputManager.Current.PostProcessInput -= postProcessInput;
            CompositionTarget.Rendering -= rendering;
        }

        // Undo removes the strokes one at a time and redo restores them, links untouched.
        var undoCounts = new List<int>();
        var redoCounts = new List<int>();
        // With three strokes, the expected counts after each undo are 2, 1 and 0, and after each
        // redo 1, 2 and 3.
        for (var step = 0; step < committedStrokes; step++)
        {
            vm.Undo();
            undoCounts.Add(board.Items.Count(item => !initialIds.Contains(item.Id)));
        }

        for (var step = 0; step < committedStrokes; step++)
        {
            vm.Redo();
            redoCounts.Add(board.Items.Count(item => !initialIds.Contains(item.Id)));
        }

        var undoRedoPassed = undoCounts.SequenceEqual(Enumerable.Range(0, committedStrokes).Reverse())
                             && redoCounts.SequenceEqual(Enumerable.Range(1, committedStrokes))
                             && initialLinks.SetEquals(board.Links.Select(link => link.Id));
        // Runs on the same view model and board after redo has restored every stroke.
        var fifo = CheckBoardBrushFifoFlush(vm, board);
        var geometry = FirstStrokeGeometry(samples.FirstOrDefault(), board, initialIds);
        // The first-press-to-render time passed here is null if no render qualified.
        var coldStart = coldProbe.Complete(fullUi, false, options.SettleMilliseconds, firstPressToBoardRenderMs);
        board.IsDirty = false;
        host.Close();

        // A missing handler time becomes positive infinity, so that stroke exceeds any limit
        // below.
        var downHandlers = samples.Select(sample => sample.MouseDownHandlerMs ?? double.PositiveInfinity).ToArray();
        var upHandlers = samples.Select(sample => sample.MouseUpHandlerMs ?? double.PositiveInfinity).ToArray();
        var compositionGaps = ConsecutiveGaps(renderingTimes);
        if (committedStrokes != strokeCount)
            failures.Add($"{committedStrokes:N0} strokes were committed instead of {strokeCount:N0}.");
        // DefaultIfEmpty yields 0 when there are no samples, so Max does not throw; both press and
        // release use the MaxReleaseHandlerMs limit.
        if (downHandlers.DefaultIfEmpty().Max() > options.MaxReleaseHandlerMs)
            failures.Add($"A stroke mouse-down handler took {downHandlers.Max():0.00} ms (limit {options.MaxReleaseHandlerMs:0.00} ms).");
        if (upHandlers.DefaultIfEmpty().Max() > options.MaxReleaseHandlerMs)
            failures.Add($"A stroke mouse-up handler took {upHandlers.Max():0.00} ms (limit {options.MaxReleaseHandlerMs:0.00} ms).");
        if (compositionGaps.DefaultIfEmpty().Max() > options.MaxRenderGapMs)
            failures.Add($"A composition gap of {compositionGaps.Max():0.00} ms exceeds {options.MaxRenderGapMs:0.00} ms.");
        if (!undoRedoPassed)
            failures.Add("Undo and redo did not walk the rapid strokes one at a time.");
        if (!fifo.Passed)
            failures.Add("The queued Board Brush FIFO flush failed.");
        if (!geometry.Passed)
            failures.Add(geometry.Failure);

        // Passes when no failure was recorded; null trace lists are reported as zero counts and
        // empty lists.
        return new RapidBoardStrokeReport(
            Path.GetFullPath(options.ReportPath), DateTime.UtcNow, GestureName(options.Gesture), "rapid-strokes",
            board.Items.Count, board.Links.Count, strokeCount, options.MoveCount, options.InputIntervalMs, gapMs,
            committedStrokes, downHandlers.DefaultIfEmpty().Max(), upHandlers.DefaultIfEmpty().Max(),
            compositionGaps.DefaultIfEmpty().Max(), Percentile(compositionGaps, 0.95), undoRedoPassed, undoCounts,
            redoCounts, failures.Count == 0, failures, samples, renderingTimes, trace.InputEventTimesMs?.Count ?? 0,
            trace.RenderEventTimesMs?.Count ?? 0, trace.RenderEventTimesMs ?? [], trace.RenderDurationsMs ?? [],
            fifo, coldStart, geometry);
    }

    /// <summary>
    /// The first stroke must start and end where it was injected, within its brush radius plus two
    /// world pixels, and the viewport must not have moved under it.
    /// </summary>
    private static ColdStrokeGeometryResult FirstStrokeGeometry(RapidStrokeSample? sample, BoardViewModel board, HashSet<Guid> initialIds)
    {
        // All four points are set only for samples whose index matched an injected stroke.
        if (sample is not { InjectedStartWorld: { } start, InjectedEndWorld: { } end, ObservedMouseDownWorld: { } down, ObservedMouseUpWorld: { } up })
            return new ColdStrokeGeometryResult(false, "The first stroke's injected and observed endpoints were not recorded.");
        // The first item missing from the snapshot, in board order, is taken as the first stroke's
        // item.
        var item = board.Items.FirstOrDefault(candidate => !initialIds.Contains(candidate.Id));
        // Example: a brush radius of 6 at scale 0.5 gives 6 + 2 / 0.5 = 10 world units.
        var tolerance = sample.BrushRadiusWorld + 2.0 / Math.Max(0.005, sample.WorldScaleAtMouseDown);
        var startError = (down - start).Length;
        var endError = (up - end).Length;
        // False when no remapped start was recorded; otherwise a drift above half a world unit
        // counts as a moved viewport.
        var mappingChanged = sample.InjectedStartWorldAtMouseUp is { } remapped && (remapped - start).Length > 0.5;
        var passed = item is not null && startError <= tolerance && endError <= tolerance && !mappingChanged;
        return new ColdStrokeGeometryResult(
            passed,
            passed ? string.Empty : $"The first stroke missed its injected endpoints (start {startError:0.0}, end {endError:0.0}, tolerance {tolerance:0.0} world px).",
            item?.Id,
            item?.Kind.ToString(),
            InjectedChordWorld: (end - start).Length,
            ObservedChordWorld: (up - down).Length,
            StartErrorWorld: startError,
            EndErrorWorld: endError,
            EndpointToleranceWorld: tolerance,
            ActualStartWorld: down,
            ActualEndWorld: up,
            ViewportMappingChangedDuringStroke: mappingChanged);
    }
}
