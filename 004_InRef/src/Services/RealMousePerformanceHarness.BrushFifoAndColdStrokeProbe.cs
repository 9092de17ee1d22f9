/*
 * Runs two kinds of harness checks. The first queues three synthetic brush bitmaps through the
 * main view model and flushes them. It then checks that they became three image items at the
 * expected places, and that undo and redo step through them one by one without touching links. The
 * second part is a cold-stroke probe observer. While a gesture runs, it records 8 ms dispatcher
 * ticks, per-frame render times and timing scopes for each dispatcher operation. Complete then
 * stops all of these and turns them into a result with the largest tick gaps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    /// <summary>
    /// Reports the brush queue count, pending counts around the flush, the commit checks and the
    /// undo/redo counts. Passed is true only when every one of them matches the expected value for
    /// three strokes.
    /// </summary>
    private static BoardBrushFifoFlushResult CheckBoardBrushFifoFlush(MainViewModel vm, BoardViewModel board)
    {
        // Snapshots the existing IDs so that only items added by this check are counted, both here
        // and in the undo/redo steps.
        var beforeIds = board.Items.Select(item => item.Id).ToHashSet();
        var beforeLinks = board.Links.Select(link => link.Id).ToHashSet();

        int AddedItemCount() => board.Items.Count(item => !beforeIds.Contains(item.Id));
        bool LinksUnchanged() => beforeLinks.SetEquals(board.Links.Select(link => link.Id));

        // Passes the current item count plus the three strokes this check adds, and holds that
        // scope until the method returns.
        using var diagnosticLimit = DiagnosticBoardItemLimitScope.Enter(beforeIds.Count + 3);
        var queued = 0;
        for (var stroke = 0; stroke < 3; stroke++)
        {
            // Each 12x12 Bgra32 buffer has a 48-byte stride. Writing 255 at offset stroke makes
            // stroke 0 opaque blue, stroke 1 green and stroke 2 red.
            var pixels = new byte[12 * 12 * 4];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i + stroke] = 255;
                pixels[i + 3] = 255;
            }
            var image = BitmapSource.Create(12, 12, 96, 96, PixelFormats.Bgra32, null, pixels, 12 * 4);
            // Freezing makes the bitmap immutable, so WPF lets it be used from other threads.
            image.Freeze();
            // Strokes land at X 100000, 100024 and 100048, each 24 apart. A stroke counts as
            // queued only when the view model accepts it.
            if (vm.QueueBoardBrushBitmap(image, new Rect(100000 + stroke * 24, 100000, 12, 12), 1.0))
                queued++;
        }

        // The expected values are 3 pending before the flush and 0 after it.
        var pendingBeforeFlush = vm.PendingBoardBrushCommitCount(board);
        var flushed = vm.FlushPendingBoardBrushCommits(board);
        var pendingAfterFlush = vm.PendingBoardBrushCommitCount(board);
        // Sorting by Z puts item index i at X 100000 + i*24 in the check below, so Z order must
        // follow queue order.
        var committed = board.Items
            .Where(item => !beforeIds.Contains(item.Id))
            .OrderBy(item => item.Z)
            .ToArray();
        var committedIds = committed.Select(item => item.Id).ToHashSet();
        var committedPaths = committed.Select(item => item.Path).ToArray();
        var allCommitted = committed.Length == 3
            && committed.Select((item, index) => item.Kind == ImageItemViewModel.BoardObjectKind.Image
                && item.Name == "Brush Stroke"
                && File.Exists(item.Path)
                && Math.Abs(item.X - (100000 + index * 24)) < 0.001
                && Math.Abs(item.Y - 100000) < 0.001)
            .All(value => value);

        var undoCounts = new List<int>();
        var redoCounts = new List<int>();
        var roundTripRestored = true;
        // Each undo should remove one stroke, leaving 2, 1 and then 0 added items. The &= keeps
        // any failed step false.
        for (var step = 1; step <= 3; step++)
        {
            vm.Undo();
            undoCounts.Add(AddedItemCount());
            roundTripRestored &= undoCounts[^1] == 3 - step && LinksUnchanged();
        }

        // Redo should bring the count back through 1, 2 and 3.
        for (var step = 1; step <= 3; step++)
        {
            vm.Redo();
            redoCounts.Add(AddedItemCount());
            roundTripRestored &= redoCounts[^1] == step && LinksUnchanged();
        }

        // Requires that redo restores the same item IDs, not new copies.
        roundTripRestored &= committedIds.SetEquals(
            board.Items.Where(item => !beforeIds.Contains(item.Id)).Select(item => item.Id));
        var passed = queued == 3
            && pendingBeforeFlush == 3
            && pendingAfterFlush == 0
            && flushed
            && allCommitted
            && roundTripRestored;
        return new BoardBrushFifoFlushResult(queued, pendingBeforeFlush, pendingAfterFlush, flushed, allCommitted,
            roundTripRestored, committedPaths, undoCounts, redoCounts, passed);
    }

    /// <summary>
    /// The comparer ignores case, so ".PNG" and ".png" both match.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".tif", ".tiff", ".tga", ".targa"
    };

    /// <summary>
    /// Every field except Passed and Failure has a default, so a failure can be reported with just
    /// those two.
    /// </summary>
    private sealed record ColdStrokeGeometryResult(
        bool Passed,
        string Failure,
        Guid? ItemId = null,
        string Kind = null,
        int PenPointCount = 0,
        int PaintedPixelCount = 0,
        double InjectedChordWorld = 0,
        double ObservedChordWorld = 0,
        double CommittedSpanWorld = 0,
        double CommittedPathLengthWorld = 0,
        double CoverageOfInjectedChord = 0,
        double QueuedPressDisplacementWorld = 0,
        double StartErrorWorld = 0,
        double EndErrorWorld = 0,
        double EndpointToleranceWorld = 0,
        double MinimumRequiredSpanWorld = 0,
        Point? ActualStartWorld = null,
        Point? ActualEndWorld = null,
        Rect? RasterInkWorldBounds = null,
        bool ViewportMappingChangedDuringStroke = false);

    private sealed partial class ColdStrokeProbeObservation : IDisposable
    {
        private readonly Stopwatch _watch;
        private readonly ShutdownMode _previousShutdownMode;
        private readonly DispatcherTimer _dispatcherTimer;
        private readonly List<double> _dispatcherTimes;
        private readonly List<double> _compositionTimes;
        private readonly DispatcherHooks _dispatcherHooks;
        /// <summary>
        /// Maps each dispatcher operation seen while tracking to its open timing scope.
        /// </summary>
        private readonly Dictionary<DispatcherOperation, ColdStrokeTiming.Scope> _dispatcherOperations;
        private bool _operationTracking;
        private bool _completed;
        private double _gestureStart;

        internal ColdStrokeProbeObservation()
        {
            _watch = Stopwatch.StartNew();
            _previousShutdownMode = Application.Current.ShutdownMode;
            // Seeded with 0 so that the first tick gap is measured from construction.
            _dispatcherTimes = [0];
            _compositionTimes = [];
            _dispatcherHooks = Dispatcher.CurrentDispatcher.Hooks;
            _dispatcherOperations = [];
            // With explicit shutdown, closing windows during the probe does not end the
            // application.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ColdStrokeTiming.Start();
            // An 8 ms Normal-priority tick. A long gap between ticks shows how long the dispatcher
            // was busy.
            _dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(8.0)
            };
            _dispatcherTimer.Tick += OnDispatcherTick;
            CompositionTarget.Rendering += OnRendering;
            _dispatcherTimer.Start();
        }

        /// <summary>
        /// The dispatcher hooks are attached only here, so operations that run before the gesture
        /// get no timing scope.
        /// </summary>
        internal void BeginGesture()
        {
            _gestureStart = _watch.Elapsed.TotalMilliseconds;
            _operationTracking = true;
            _dispatcherHooks.OperationStarted += OnOperationStarted;
            _dispatcherHooks.OperationCompleted += OnOperationCompleted;
        }

        private void OnOperationStarted(object sender, DispatcherHookEventArgs args)
        {
            if (!_operationTracking)
                return;
            var owner = "unknown";
            try
            {
                // Reflection reads the operation's callback so the scope can be named after its
                // declaring type and method. If the read fails, the owner stays "unknown".
                if (DispatcherOperationCallbackField?.GetValue(args.Operation) is Delegate callback)
                    owner = (callback.Method.DeclaringType?.FullName ?? "global") + "." + callback.Method.Name;
            }
            catch (Exception) { }
            _dispatcherOperations[args.Operation] = ColdStrokeTiming.Measure(
                $"Dispatcher.{args.Operation.Priority}.{owner}", 1.0);
        }

        private void OnOperationCompleted(object sender, DispatcherHookEventArgs args)
        {
            // Remove succeeds only for operations that have a scope, so each scope is disposed at
            // most once.
            if (_dispatcherOperations.Remove(args.Operation, out var scope))
                scope.Dispose();
        }

        private void StopOperationTracking()
        {
            _operationTracking = false;
            _dispatcherHooks.OperationStarted -= OnOperationStarted;
            _dispatcherHooks.OperationCompleted -= OnOperationCompleted;
            _dispatcherOperations.Clear();
        }

        internal ColdStrokeProbeResult Complete(bool fullUi, bool welcomeStart, int settleMilliseconds,
            double? firstPressToBoardRenderMs)
        {
            // All sources are stopped before ColdStrokeTiming.Stop collects its samples.
            _dispatcherTimer.Stop();
            CompositionTarget.Rendering -= OnRendering;
            StopOperationTracking();
            var samples = ColdStrokeTiming.Stop();
            _completed = true;
            // The gesture window is the ticks from the gesture start, bracketed by the start time
            // and the current time. This catches stalls at either edge. For example, start 500,
            // ticks 498, 508 and 530, and now 540 give 500, 508, 530, 540, with neighbor gaps of
            // 8, 22 and 10.
            var strokeDispatcher = _dispatcherTimes.Where(value => value >= _gestureStart).ToList();
            strokeDispatcher.Insert(0, _gestureStart);
            strokeDispatcher.Add(_watch.Elapsed.TotalMilliseconds);
            return new ColdStrokeProbeResult(
                fullUi,
                welcomeStart,
                settleMilliseconds,
                _gestureStart,
                _watch.Elapsed.TotalMilliseconds,
                ConsecutiveGaps(_dispatcherTimes).DefaultIfEmpty().Max(),
                ConsecutiveGaps(strokeDispatcher).DefaultIfEmpty().Max(),
                _dispatcherTimes.ToArray(),
                _compositionTimes.ToArray(),
                samples,
                firstPressToBoardRenderMs);
        }

        private void OnDispatcherTick(object sender, EventArgs args)
        {
            // Times are milliseconds since construction, the same clock used for the gesture
            // start.
            _dispatcherTimes.Add(_watch.Elapsed.TotalMilliseconds);
        }

        private void OnRendering(object sender, EventArgs args)
        {
            _compositionTimes.Add(_watch.Elapsed.TotalMilliseconds);
        }
    }
}
