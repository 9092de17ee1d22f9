/*
 * Holds the data shapes for a mouse performance harness: a window subclass that passes workspace
 * flags through to its base, a record that sums up a brush FIFO flush check, and a timing sample
 * for each stroke. RapidStrokeSample stores raw timestamps in milliseconds. Its computed
 * properties derive latencies by subtracting event times, and they give null when a timestamp they
 * need is absent.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using IOPath = System.IO.Path;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    public sealed partial record RealMousePerformanceReport
    {
    }

    private sealed class MousePerformanceWindow : MainWindow
    {
        /// <summary>
        /// Forwards both flags unchanged to MainWindow; createInitialBoard defaults to true.
        /// </summary>
        public MousePerformanceWindow(
            bool suppressUserWorkspaceState,
            bool createInitialBoard = true)
            : base(suppressUserWorkspaceState, createInitialBoard)
        {
        }
    }

    /// <summary>
    /// Passed is stored separately, and nothing here derives it from the other check fields.
    /// </summary>
    private sealed record BoardBrushFifoFlushResult(
        int AcceptedStrokeCount,
        int PendingBeforeFlush,
        int PendingAfterFlush,
        bool FlushSucceeded,
        bool PersistentItemsInFifoOrder,
        bool UndoRedoPassed,
        IReadOnlyList<string> PublishedFiles,
        IReadOnlyList<int> UndoStrokeCounts,
        IReadOnlyList<int> RedoStrokeCounts,
        bool Passed);

    private sealed class RapidStrokeSample
    {
        public int StrokeIndex { get; init; }
        public double InjectedMouseDownMs { get; set; }
        public double InjectedMouseUpMs { get; set; }
        /// <summary>
        /// Set only at construction, this is the base time for the down-side handler and
        /// composition latencies.
        /// </summary>
        public double MouseDownEventMs { get; init; }
        public double? MouseDownCompletedMs { get; set; }
        public double? MouseUpEventMs { get; set; }
        public double? MouseUpCompletedMs { get; set; }
        public double? FirstCompositionAfterMouseDownMs { get; set; }
        public double? FirstCompositionAfterMouseUpMs { get; set; }
        /// <summary>
        /// For example, a mouse-down event at 100 ms and a first composition at 116.5 ms give 16.5.
        /// The value stays null until a composition time is recorded.
        /// </summary>
        public double? MouseDownToFirstCompositionMs =>
            FirstCompositionAfterMouseDownMs is { } value
                ? value - MouseDownEventMs
                : null;
        /// <summary>
        /// Both the mouse-up event time and the composition time must be present; if either is
        /// missing the result is null.
        /// </summary>
        public double? MouseUpToFirstCompositionMs =>
            FirstCompositionAfterMouseUpMs is { } value && MouseUpEventMs is { } eventValue
                ? value - eventValue
                : null;
        public double? MouseDownHandlerMs =>
            MouseDownCompletedMs is { } value ? value - MouseDownEventMs : null;
        public double? MouseUpHandlerMs =>
            MouseUpCompletedMs is { } value && MouseUpEventMs is { } eventValue
                ? value - eventValue
                : null;
        /// <summary>
        /// Measured from injection rather than event receipt, so it spans the delay before the
        /// event arrived plus the handler's run time.
        /// </summary>
        public double? InjectedMouseDownToReadyMs =>
            MouseDownCompletedMs is { } value ? value - InjectedMouseDownMs : null;
        public double? PreviousInjectedMouseUpToReadyMs { get; set; }
        public bool ReadyAfterMouseDown { get; set; }
        public bool CompletionObservedAfterInputRoute { get; set; }
        public bool MouseUpCompletionObservedAfterInputRoute { get; set; }
        public Point? ObservedMouseDownWorld { get; set; }
        public Point? ObservedMouseUpWorld { get; set; }
        public Point? InjectedStartWorld { get; set; }
        public Point? InjectedEndWorld { get; set; }
        public Point? InjectedStartWorldAtMouseUp { get; set; }
        public double WorldScaleAtMouseDown { get; set; }
        public double BrushRadiusWorld { get; set; }
        public bool ReadyForNextStroke { get; set; }
        public int PendingBrushCommitsAfterMouseDown { get; set; }
        public int CommittedItemsAfterMouseUp { get; set; }
    }
}
