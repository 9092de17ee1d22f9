/*
 * Runs a scripted performance check on a packed board file when the command line carries a
 * "--packed-board-perf" switch, and turns the measurements into a JSON report with a pass or fail
 * verdict and a process exit code. TryRunFromArgs parses the options, calls Run, checks the report
 * against fixed thresholds, and writes the file. Run opens the board in an offscreen 1920x1080
 * window, renders one fitted frame, then runs two phases. In the navigation phase a background
 * thread posts viewport changes at 120 Hz. In the settled phase each viewport change waits for its
 * own render. All canvas and view-model work stays on the calling thread's dispatcher, which
 * PumpUntil and PumpFor drive by hand; Percentile and MatchInputsToNextRender turn the recorded
 * timestamps into statistics.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

                                /// <summary>
                                /// Holds no state between calls; each run creates its own view
                                /// model, canvas and window and releases them before returning.
                                /// </summary>
                                internal static class PackedBoardPerformanceHarness
{
    /// <summary>
    /// Returns false only when the switch is absent, so normal startup can continue. Otherwise it
    /// returns true with exitCode 0 when every threshold passed, 2 when the report was written with
    /// failures, or 1 when anything threw (usage, number parsing, missing file, timeouts).
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The switch matches case-insensitively at any position; only its first occurrence counts,
        // and the board path must be the very next argument.
        var index = Array.FindIndex(args,
            arg => string.Equals(arg, "--packed-board-perf", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        try
        {
            // A missing board path throws into the catch below, which reports it on stderr with
            // exit code 1.
            if (index + 1 >= args.Length)
            {
                throw new ArgumentException(
                    "Usage: InRef.exe --packed-board-perf <board.inref> [--duration-ms 10000] [--sample-ms 250] [--report path.json]");
            }

            var packagePath = Path.GetFullPath(args[index + 1]);
            var durationMs = 10_000;
            var sampleMs = 250;
            var minimumNavigationReadyRatio = 0.5;
            var reportPath = GeneratedArtifactPaths.Diagnostics("packed-board-performance.json");

            // Options are read after the board path; the pre-increment in each test moves past the
            // option's value, so the loop resumes at the next token, and unrecognised tokens are
            // skipped.
            for (var i = index + 2; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--duration-ms", StringComparison.OrdinalIgnoreCase) &&
                    ++i < args.Length)
                {
                    // A value such as "500" is raised to 1,000; anything non-numeric makes
                    // int.Parse throw, giving exit code 1.
                    durationMs = Math.Clamp(int.Parse(args[i], System.Globalization.CultureInfo.InvariantCulture), 1_000, 120_000);
                    continue;
                }

                if (string.Equals(args[i], "--sample-ms", StringComparison.OrdinalIgnoreCase) &&
                    ++i < args.Length)
                {
                    sampleMs = Math.Clamp(int.Parse(args[i], System.Globalization.CultureInfo.InvariantCulture), 50, 5_000);
                    continue;
                }

                // The ratio is clamped to 0..1, so "1.5" demands that every image preview be ready
                // right after navigation.
                if (string.Equals(args[i], "--min-navigation-ready-ratio", StringComparison.OrdinalIgnoreCase) &&
                    ++i < args.Length)
                {
                    minimumNavigationReadyRatio = Math.Clamp(
                        double.Parse(args[i], System.Globalization.CultureInfo.InvariantCulture),
                        0,
                        1);
                    continue;
                }

                if (string.Equals(args[i], "--report", StringComparison.OrdinalIgnoreCase) &&
                    ++i < args.Length)
                {
                    reportPath = Path.GetFullPath(args[i]);
                }
            }

            var report = Run(packagePath, durationMs, sampleMs, reportPath);
            var failures = new List<string>();
            // Uses the image count, not the total item count. Example: 301 images at ratio 0.5
            // gives ceil(150.5) = 151 required ready previews.
            var populationNavigationShortfall = (int)Math.Ceiling(
                report.ImageItemCount * minimumNavigationReadyRatio);
            if (report.ReadyAfterPopulationNavigation < populationNavigationShortfall)
            {
                failures.Add($"Only {report.ReadyAfterPopulationNavigation:N0}/{report.ImageItemCount:N0} previews were ready during navigation; required {populationNavigationShortfall:N0} ({minimumNavigationReadyRatio:P0}).");
            }

            // Unlike the navigation check, the end of the run demands every image preview,
            // regardless of the ratio option.
            if (report.FinalReadyPreviewCount != report.ImageItemCount)
            {
                failures.Add($"Only {report.FinalReadyPreviewCount:N0}/{report.ImageItemCount:N0} previews were ready at the end of the run.");
            }

            if (report.RenderErrorCount != 0)
            {
                failures.Add($"{report.RenderErrorCount:N0} render samples failed.");
            }

            if (report.PersistentPreviewDecodeErrorCount != 0)
            {
                failures.Add($"Persistent preview decoding failed {report.PersistentPreviewDecodeErrorCount:N0} times.");
            }

            // The producer drops ticks while one is still queued, so a dispatcher that falls
            // behind lowers this ratio.
            if (report.PopulationNavigationProcessedTickRatio < 0.60)
            {
                failures.Add($"Only {report.PopulationNavigationProcessedTickRatio:P0} of generated navigation ticks were processed.");
            }

            // Requires one presentation per 25 ms of navigation, never fewer than 10, using
            // integer division: 5,000 ms needs 200 and 1,500 ms needs 60.
            var minimumNavigationPresentations = Math.Max(10, report.PopulationNavigationMilliseconds / 25);
            if (report.PopulationNavigationRenderCount < minimumNavigationPresentations)
            {
                failures.Add($"Only {report.PopulationNavigationRenderCount:N0} navigation presentations were observed; required {minimumNavigationPresentations:N0}.");
            }

            // An input counts as matched only when some render timestamp falls at or after it;
            // inputs after the last render stay unmatched.
            if (report.PopulationNavigationMatchedInputRatio < 0.99)
            {
                failures.Add($"Only {report.PopulationNavigationMatchedInputRatio:P0} of processed navigation inputs were followed by a measured presentation.");
            }

            if (report.PopulationNavigationInputGapP95Milliseconds > 20)
            {
                failures.Add($"Navigation input gap p95 {report.PopulationNavigationInputGapP95Milliseconds:0.00} ms exceeds 20.00 ms.");
            }

            if (report.PopulationNavigationInputGapMaxMilliseconds > 50)
            {
                failures.Add($"Navigation input gap max {report.PopulationNavigationInputGapMaxMilliseconds:0.00} ms exceeds 50.00 ms.");
            }

            // 16.67 ms and 33.33 ms equal one and two frames at 60 Hz; the same pair is applied
            // again to the settled-phase renders below.
            if (report.PopulationNavigationRenderP95Milliseconds > 16.67)
            {
                failures.Add($"Navigation render p95 {report.PopulationNavigationRenderP95Milliseconds:0.00} ms exceeds 16.67 ms.");
            }

            if (report.PopulationNavigationRenderMaxMilliseconds > 33.33)
            {
                failures.Add($"Navigation render max {report.PopulationNavigationRenderMaxMilliseconds:0.00} ms exceeds 33.33 ms.");
            }

            if (report.PopulationNavigationRenderGapP95Milliseconds > 20)
            {
                failures.Add($"Navigation presentation gap p95 {report.PopulationNavigationRenderGapP95Milliseconds:0.00} ms exceeds 20.00 ms.");
            }

            if (report.PopulationNavigationRenderGapMaxMilliseconds > 50)
            {
                failures.Add($"Navigation presentation gap max {report.PopulationNavigationRenderGapMaxMilliseconds:0.00} ms exceeds 50.00 ms.");
            }

            if (report.PopulationNavigationInputToRenderP95Milliseconds > 16.67)
            {
                failures.Add($"Navigation input-to-render p95 {report.PopulationNavigationInputToRenderP95Milliseconds:0.00} ms exceeds 16.67 ms.");
            }

            // Settled thresholds use only the per-sample render durations from the second phase,
            // not the navigation trace.
            if (report.RenderP95Milliseconds > 16.67)
            {
                failures.Add($"Settled route render p95 {report.RenderP95Milliseconds:0.00} ms exceeds 16.67 ms.");
            }

            if (report.RenderMaxMilliseconds > 33.33)
            {
                failures.Add($"Settled route render max {report.RenderMaxMilliseconds:0.00} ms exceeds 33.33 ms.");
            }

            // The record is copied with Passed and Failures set, so the written JSON lists every
            // threshold message.
            report = report with { Passed = failures.Count == 0, Failures = failures };
            // GetDirectoryName returns null for a root path, in which case the current directory
            // is created instead.
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath) ?? Environment.CurrentDirectory);
            File.WriteAllText(reportPath, JsonSerializer.Serialize(
                report,
                new JsonSerializerOptions { WriteIndented = true }));
            // Standard output carries only the report path; any exception text goes to standard
            // error instead.
            Console.WriteLine(reportPath);
            exitCode = report.Passed ? 0 : 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Throws on a missing file, an open that never completes, a board without usable images, or
    /// any render wait that times out. The finally block closes the window on every path, and the
    /// using declaration disposes the view model after that.
    /// </summary>
    private static PackedBoardPerformanceReport Run(
        string packagePath,
        int durationMs,
        int sampleMs,
        string reportPath)
    {
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException("Packed board was not found.", packagePath);
        }

        // The package is loaded once here only to count its items; that count is the signal that
        // the asynchronous open below has finished.
        var expectedItems = InRefProjectFormat.Load(packagePath).Items.Count;
        using var vm = new MainViewModel(suppressStartupRecovery: true);
        var canvas = new BoardCanvas
        {
            ViewModel = vm,
            Width = 1920,
            Height = 1080
        };
        // Placing the borderless, non-activated window at -32,000 keeps it off the visible desktop
        // while the canvas still lays out and renders at full 1920x1080.
        var window = new Window
        {
            Width = 1920,
            Height = 1080,
            Content = canvas,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Left = -32_000,
            Top = -32_000,
            Title = "InRef Packed Board Performance Harness"
        };

        // Open time covers showing the window, loading the board and rendering the first fitted
        // frame; the timer stops only after that frame is seen.
        var openTimer = Stopwatch.StartNew();
        window.Show();
        try
        {
            vm.OpenBoardFromPath(packagePath);
            // The open finishes asynchronously, so the dispatcher is pumped until the item count
            // matches, for up to two minutes.
            if (!PumpUntil(() => vm.Board.Items.Count == expectedItems, 120_000))
            {
                throw new TimeoutException(
                    $"Packed board open did not complete. Items {vm.Board.Items.Count:N0}/{expectedItems:N0}; status '{vm.StatusText}'.");
            }

            // Only present, supported images are kept; this list drives the bounds, every ready
            // count and the ImageItemCount in the report.
            var images = vm.Board.Items
                .Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                               !item.IsMissing &&
                               !item.IsUnsupported)
                .ToList();
            if (images.Count == 0)
            {
                throw new InvalidOperationException("Packed board contains no renderable images.");
            }

            var bounds = images[0].RotatedWorldAabb;
            for (var i = 1; i < images.Count; i++)
            {
                bounds = Rect.Union(bounds, images[i].RotatedWorldAabb);
            }

            // Fits the union of rotated bounds into the viewport with an 8% margin. Example:
            // bounds of 40,000 x 10,000 give min(0.048, 0.108) x 0.92 = 0.04416. Max(1.0, …)
            // avoids dividing by zero for empty bounds.
            var fitScale = Math.Clamp(Math.Min(
                1920.0 / Math.Max(1.0, bounds.Width),
                1080.0 / Math.Max(1.0, bounds.Height)) * 0.92, 0.005, 1.0);
            var center = new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);
            // Both the sequence and the viewport generation must move past their previous values,
            // so a frame rendered for an earlier viewport is never taken as this one.
            var prewarmSequence = canvas.LastRenderPerformance.Sequence;
            var prewarmGeneration = canvas.SetPerformanceTestViewport(
                fitScale,
                center,
                new Size(1920, 1080),
                navigationActive: false);
            if (!PumpUntil(() =>
                    canvas.LastRenderPerformance.Sequence > prewarmSequence &&
                    canvas.LastRenderPerformance.ViewportGeneration == prewarmGeneration, 10_000))
            {
                throw new TimeoutException("The fitted packed-board frame did not render during open.");
            }

            openTimer.Stop();

            // The navigation phase lasts half the duration, clamped to 1,500..5,000 ms: the
            // default 10,000 gives 5,000, and 2,000 gives 1,500.
            var populationNavigationMilliseconds = Math.Min(
                5_000,
                Math.Max(1_500, durationMs / 2));
            var navigationTimer = Stopwatch.StartNew();
            var navigationTickTimes = new List<double>();
            canvas.BeginRealMousePerformanceTracking();
            // Captured here on the UI thread; reading CurrentDispatcher on the producer thread
            // would return a different dispatcher for that thread.
            var navigationDispatcher = Dispatcher.CurrentDispatcher;
            // Set to 1 while one navigation action is queued. Shared between the producer and the
            // UI thread through Interlocked, it keeps at most one action in the queue, so ticks
            // arriving meanwhile are counted as sent but dropped.
            var navigationDispatchPending = 0;
            var navigationProducerComplete = 0;
            var navigationSentTickCount = 0;
            var lastNavigationGeneration = 0L;
            // Ticks are scheduled every 8.33 ms until the phase ends, about 600 ticks for a 5,000
            // ms phase.
            const double navigationCadenceMilliseconds = 1000d / 120d;
            var navigationProducer = RunNavigationProducer(() =>
            {
                for (var milliseconds = navigationCadenceMilliseconds;
                     milliseconds < populationNavigationMilliseconds;
                     milliseconds += navigationCadenceMilliseconds)
                {
                    // Busy-waits on the stopwatch until each tick's scheduled time. A producer
                    // that runs late does not wait at all, so missed ticks fire back to back and
                    // are mostly dropped by the pending flag.
                    while (navigationTimer.Elapsed.TotalMilliseconds < milliseconds)
                    {
                        Thread.SpinWait(100);
                    }

                    Interlocked.Increment(ref navigationSentTickCount);
                    // Exchange returns the previous flag value, so only the tick that changes it
                    // from 0 to 1 posts work.
                    if (Interlocked.Exchange(ref navigationDispatchPending, 1) != 1)
                    {
                        navigationDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                        {
                            // The flag is cleared before the viewport update, so a tick arriving
                            // during the update can queue the next action.
                            Interlocked.Exchange(ref navigationDispatchPending, 0);
                            // Tick times record when the dispatcher ran the action, not when the
                            // producer sent it; the input-gap and latency figures are built from
                            // these.
                            var processedAt = navigationTimer.Elapsed.TotalMilliseconds;
                            navigationTickTimes.Add(processedAt);
                            // Over the phase, scale swings ±25% around the fit through four sine
                            // cycles, while the centre pans ±2.5% of the bounds with three cycles
                            // in X and four in Y.
                            var phase = Math.Clamp(
                                processedAt / populationNavigationMilliseconds,
                                0,
                                1);
                            var navigationScale = Math.Clamp(
                                fitScale * (1 + 0.25 * Math.Sin(phase * Math.PI * 8)),
                                0.005,
                                1);
                            var navigationX = Math.Sin(phase * Math.PI * 6) * bounds.Width * 0.025;
                            var navigationY = Math.Cos(phase * Math.PI * 8) * bounds.Height * 0.025;
                            // Written only inside dispatcher actions and read by PumpUntil on the
                            // same thread, so it needs no interlocking.
                            lastNavigationGeneration = canvas.SetPerformanceTestViewport(
                                navigationScale,
                                new Point(center.X + navigationX, center.Y + navigationY),
                                new Size(1920, 1080),
                                navigationActive: true);
                        }));
                    }
                }

                // Published with Volatile.Write so the UI thread's polling loop sees completion.
                Volatile.Write(ref navigationProducerComplete, 1);
            });
            // Waits until the producer has finished and its last posted action has run, allowing
            // 10 seconds beyond the phase length.
            if (!PumpUntil(() =>
                    Volatile.Read(ref navigationProducerComplete) != 0 &&
                    Volatile.Read(ref navigationDispatchPending) == 0,
                populationNavigationMilliseconds + 10_000))
            {
                throw new TimeoutException("Input-priority population navigation did not complete.");
            }

            // Blocks briefly if the producer thread has not yet set the task result, and rethrows
            // any exception the producer raised.
            navigationProducer.GetAwaiter().GetResult();
            // A generation of 0 means no navigation action ever ran, so there is no render to wait
            // for.
            if (!PumpUntil(() =>
                    lastNavigationGeneration == 0 ||
                    (canvas.LastRenderPerformance.ViewportGeneration == lastNavigationGeneration &&
                     canvas.LastRenderPerformance.Sequence > prewarmSequence), 5_000))
            {
                throw new TimeoutException("The final packed-board navigation input was not followed by a render.");
            }

            // Tracking ends only after the final navigation render, so that render is part of the
            // trace.
            var navigationTrace = canvas.EndRealMousePerformanceTracking();
            // Readiness is captured now, before the settled phase gives streaming more time.
            var readyAfterPopulationNavigation = CountReadyPreviews(vm, images);
            // Differences between consecutive times are sorted ascending so Percentile and [^1]
            // give the p95 and the maximum. Example: ticks at 8.4, 16.8 and 30.0 give sorted gaps
            // 8.4 and 13.2.
            var navigationInputIntervals = navigationTickTimes
                .Zip(navigationTickTimes.Skip(1), (previous, current) => current - previous)
                .OrderBy(value => value)
                .ToArray();
            var navigationRenderIntervals = navigationTrace.RenderEventTimesMs
                .Zip(navigationTrace.RenderEventTimesMs.Skip(1), (previous, current) => current - previous)
                .OrderBy(value => value)
                .ToArray();
            var navigationInputToRender = MatchInputsToNextRender(
                    navigationTickTimes,
                    navigationTrace.RenderEventTimesMs)
                .OrderBy(value => value)
                .ToArray();
            // Ratios with a zero denominator become 0, which fails the 0.60 and 0.99 thresholds.
            var navigationProcessedTickRatio = navigationSentTickCount == 0
                ? 0
                : (double)navigationTickTimes.Count / navigationSentTickCount;
            var navigationMatchedInputRatio = navigationTickTimes.Count == 0
                ? 0
                : (double)navigationInputToRender.Length / navigationTickTimes.Count;
            // Each settled sample sets a viewport, waits up to 5 seconds for its render, records
            // counters, then pumps for sampleMs, so the number of samples depends on render time
            // as well as the interval.
            var samples = new List<PackedBoardPerformanceSample>();
            var sampler = Stopwatch.StartNew();
            while (sampler.ElapsedMilliseconds <= durationMs)
            {
                var phase = sampler.Elapsed.TotalMilliseconds / Math.Max(1, durationMs);
                // The first 60% of the run holds the fitted view. The last 40% zooms ±35% and pans
                // ±4%. Example: phase 0.8 gives zoomPhase 0.5, so sin(2π) = 0 keeps the fit scale
                // and X offset, while cos(3π) = -1 shifts Y by -4% of the bounds height.
                var fitStable = phase < 0.60;
                var zoomPhase = Math.Max(0, (phase - 0.6) / 0.4);
                var scale = fitStable
                    ? fitScale
                    : Math.Clamp(fitScale * (1 + 0.35 * Math.Sin(zoomPhase * Math.PI * 4)), 0.005, 1);
                var x = fitStable ? 0 : Math.Sin(zoomPhase * Math.PI * 4) * bounds.Width * 0.04;
                var y = fitStable ? 0 : Math.Cos(zoomPhase * Math.PI * 6) * bounds.Height * 0.04;
                var beforeSequence = canvas.LastRenderPerformance.Sequence;
                var generation = canvas.SetPerformanceTestViewport(
                    scale,
                    new Point(center.X + x, center.Y + y),
                    new Size(1920, 1080),
                    navigationActive: false);
                if (!PumpUntil(() =>
                        canvas.LastRenderPerformance.Sequence > beforeSequence &&
                        canvas.LastRenderPerformance.ViewportGeneration == generation, 5_000))
                {
                    throw new TimeoutException($"Packed-board sample {samples.Count + 1} did not render within 5 seconds.");
                }

                // Counted after each render, so placeholders are the images not yet ready at that
                // moment.
                var ready = CountReadyPreviews(vm, images);
                var performance = canvas.LastRenderPerformance;
                samples.Add(new PackedBoardPerformanceSample(
                    sampler.Elapsed.TotalMilliseconds,
                    scale,
                    ready,
                    images.Count - ready,
                    performance.RenderMilliseconds,
                    performance.StreamQueueCount,
                    performance.PendingBitmapCount,
                    performance.PrefetchCandidates,
                    performance.SceneQueryResultCount,
                    performance.CellOverviewVisibleCells,
                    performance.CellOverviewCellsBuilt,
                    performance.CellOverviewBitmapDraws,
                    performance.CellOverviewFallbackDraws,
                    performance.RenderError));
                PumpFor(sampleMs);
            }

            // A final 250 ms of pumping lets queued dispatcher work run before the final ready
            // count.
            PumpFor(250);
            var readyAfterResidentScenario = CountReadyPreviews(vm, images);
            // At most 128 unready images are described, which keeps the report bounded on large
            // boards.
            var missingPreviewDiagnostics = images
                .Where(item => !IsPreviewReady(vm, item))
                .Take(128)
                .Select(item => new MissingPreviewDiagnostic(
                    item.Id,
                    item.PackedOriginalName,
                    item.PackedExtension,
                    item.PixelWidth,
                    item.PixelHeight,
                    !string.IsNullOrWhiteSpace(item.PackedPreviewAssetId),
                    item.GetPreferredPreviewSource()))
                .ToArray();
            // Render durations from the settled samples, sorted for the percentile and maximum
            // lookups.
            var renderDurations = samples
                .Select(sample => sample.RenderMilliseconds)
                .OrderBy(value => value)
                .ToArray();
            // Arguments are positional and many share a type, so their order must follow the
            // record's parameter list exactly; a swap would still compile.
            return new PackedBoardPerformanceReport(
                Path.GetFullPath(reportPath),
                packagePath,
                expectedItems,
                images.Count,
                openTimer.Elapsed.TotalMilliseconds,
                durationMs,
                fitScale,
                populationNavigationMilliseconds,
                navigationSentTickCount,
                navigationTickTimes.Count,
                navigationProcessedTickRatio,
                navigationMatchedInputRatio,
                Percentile(navigationInputIntervals, 0.95),
                navigationInputIntervals.Length == 0 ? 0 : navigationInputIntervals[^1],
                navigationTrace.RenderDurationsMs.Count,
                Percentile(navigationTrace.RenderDurationsMs.OrderBy(value => value).ToArray(), 0.95),
                navigationTrace.RenderDurationsMs.Count == 0 ? 0 : navigationTrace.RenderDurationsMs.Max(),
                Percentile(navigationRenderIntervals, 0.95),
                navigationRenderIntervals.Length == 0 ? 0 : navigationRenderIntervals[^1],
                Percentile(navigationInputToRender, 0.95),
                navigationInputToRender.Length == 0 ? 0 : navigationInputToRender[^1],
                readyAfterPopulationNavigation,
                images.Count - readyAfterPopulationNavigation,
                readyAfterResidentScenario,
                images.Count - readyAfterResidentScenario,
                Percentile(renderDurations, 0.50),
                Percentile(renderDurations, 0.95),
                renderDurations.Length == 0 ? 0 : renderDurations[^1],
                samples.Count(sample => !string.IsNullOrWhiteSpace(sample.RenderError)),
                vm.Streamer.PersistentPreviewHitCount,
                vm.Streamer.PersistentPreviewWriteCount,
                vm.Streamer.PersistentPreviewDecodeErrorCount,
                vm.Streamer.RejectedBitmapRequestCount,
                samples)
            {
                MissingPreviewDiagnostics = missingPreviewDiagnostics
            };
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Runs the same cache lookup as the diagnostics for each image, once per call.
    /// </summary>
    private static int CountReadyPreviews(
        MainViewModel vm,
        IReadOnlyList<ImageItemViewModel> items)
    {
        var count = 0;
        foreach (var item in items)
        {
            if (IsPreviewReady(vm, item))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Target width is the board's decode width capped by the image's own width, and never below 1.
    /// Example: decode width 1024 and a 300-pixel image give 300, with 64 as the lower width passed
    /// to the cache; a 0-pixel image gives 1 for both.
    /// </summary>
    private static bool IsPreviewReady(MainViewModel vm, ImageItemViewModel item)
    {
        var sourcePath = item.GetPreferredPreviewSource();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return false;
        }

        var targetWidth = Math.Max(1, Math.Min(
            vm.Board.Settings.PreviewDecodeWidth,
            Math.Max(1, item.PixelWidth)));
        return vm.Streamer.Cache.TryGetBestPreview(
            sourcePath,
            Math.Min(64, targetWidth),
            targetWidth,
            out _);
    }

    /// <summary>
    /// Runs the producer on a dedicated background thread at above-normal priority and reports its
    /// end through a task. Being a background thread, it does not keep the process alive, and any
    /// exception it throws is stored in the task instead of crashing that thread.
    /// </summary>
    private static Task RunNavigationProducer(Action produce)
    {
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                produce();
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "InRef packed-board navigation producer",
            Priority = ThreadPriority.AboveNormal
        };
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// An empty Invoke at Background priority on the dispatcher's own thread makes it run all
    /// higher-priority queued work, such as input and render, before returning. The condition is
    /// checked once more after the loop, so the result reflects its state at the moment of return.
    /// </summary>
    private static bool PumpUntil(Func<bool> condition, int timeoutMs)
    {
        var timer = Stopwatch.StartNew();
        while (!condition() && timer.ElapsedMilliseconds < timeoutMs)
        {
            Dispatcher.CurrentDispatcher.Invoke(static () => { }, DispatcherPriority.Background);
            Thread.Sleep(1);
        }

        return condition();
    }

    /// <summary>
    /// Pumps the dispatcher for a fixed time without a condition; used for the sampling interval
    /// and the final settle period.
    /// </summary>
    private static void PumpFor(int milliseconds)
    {
        var timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < milliseconds)
        {
            Dispatcher.CurrentDispatcher.Invoke(static () => { }, DispatcherPriority.Background);
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Nearest-rank lookup on a list already sorted ascending; an empty list gives 0. Example: 20
    /// values at 0.95 give index ceil(19) - 1 = 18, the 19th smallest; 5 values at 0.50 give index
    /// 2, the median.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> ordered, double percentile)
    {
        if (ordered.Count == 0)
        {
            return 0;
        }

        var index = (int)Math.Ceiling(percentile * ordered.Count) - 1;
        return ordered[Math.Clamp(index, 0, ordered.Count - 1)];
    }

    /// <summary>
    /// A two-pointer walk that expects both lists in ascending order. The render index never moves
    /// back, so one render can answer several inputs; a render at exactly the input time gives
    /// latency 0. Example: inputs 10 and 18 with renders at 12 and 25 give latencies 2 and 7.
    /// </summary>
    private static IReadOnlyList<double> MatchInputsToNextRender(
        IReadOnlyList<double> inputTimes,
        IReadOnlyList<double> renderTimes)
    {
        var latencies = new List<double>(inputTimes.Count);
        var renderIndex = 0;
        foreach (var input in inputTimes)
        {
            while (renderIndex < renderTimes.Count && renderTimes[renderIndex] < input)
            {
                renderIndex++;
            }

            if (renderIndex < renderTimes.Count)
            {
                latencies.Add(Math.Max(0, renderTimes[renderIndex] - input));
            }
        }

        return latencies;
    }

    /// <summary>
    /// One settled-phase measurement; the full list is serialized into the report's Samples.
    /// </summary>
    private sealed record PackedBoardPerformanceSample(
        double ElapsedMilliseconds,
        double Scale,
        int ReadyPreviewCount,
        int PlaceholderCount,
        double RenderMilliseconds,
        int StreamQueueCount,
        int PendingBitmapCount,
        int PrefetchCandidateCount,
        int SceneQueryResultCount,
        int VisibleCellCount,
        int CellsBuilt,
        int BitmapDrawsWhileBuilding,
        int FallbackDrawsWhileBuilding,
        string RenderError);

    public sealed record MissingPreviewDiagnostic(
        Guid ItemId,
        string OriginalName,
        string Extension,
        int PixelWidth,
        int PixelHeight,
        bool HasPackedPreview,
        string PreferredPreviewSource);

    /// <summary>
    /// Serialized with System.Text.Json, so property names become the JSON keys. The init-only
    /// members are filled after construction, through the object initializer in Run and the
    /// with-expression in TryRunFromArgs.
    /// </summary>
    private sealed record PackedBoardPerformanceReport(
        string ReportPath,
        string PackagePath,
        int ExpectedItemCount,
        int ImageItemCount,
        double OpenMilliseconds,
        int DurationMilliseconds,
        double FitScale,
        int PopulationNavigationMilliseconds,
        int PopulationNavigationSentTickCount,
        int PopulationNavigationTickCount,
        double PopulationNavigationProcessedTickRatio,
        double PopulationNavigationMatchedInputRatio,
        double PopulationNavigationInputGapP95Milliseconds,
        double PopulationNavigationInputGapMaxMilliseconds,
        int PopulationNavigationRenderCount,
        double PopulationNavigationRenderP95Milliseconds,
        double PopulationNavigationRenderMaxMilliseconds,
        double PopulationNavigationRenderGapP95Milliseconds,
        double PopulationNavigationRenderGapMaxMilliseconds,
        double PopulationNavigationInputToRenderP95Milliseconds,
        double PopulationNavigationInputToRenderMaxMilliseconds,
        int ReadyAfterPopulationNavigation,
        int PlaceholdersAfterPopulationNavigation,
        int FinalReadyPreviewCount,
        int FinalPlaceholderCount,
        double RenderP50Milliseconds,
        double RenderP95Milliseconds,
        double RenderMaxMilliseconds,
        int RenderErrorCount,
        long PersistentPreviewHitCount,
        long PersistentPreviewWriteCount,
        long PersistentPreviewDecodeErrorCount,
        long RejectedBitmapRequestCount,
        IReadOnlyList<PackedBoardPerformanceSample> Samples)
    {
        // Stays false until TryRunFromArgs copies in the verdict after the thresholds are checked.
        public bool Passed { get; init; }

        public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

        public IReadOnlyList<MissingPreviewDiagnostic> MissingPreviewDiagnostics { get; init; } =
            Array.Empty<MissingPreviewDiagnostic>();
    }
}
