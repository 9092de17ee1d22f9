/*
 * Declares init-only properties on a partial report record, so each value is set through an object
 * initializer when the record is created and cannot be reassigned afterwards.
 */
namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    public sealed partial record RealMousePerformanceReport
    {
        public bool FullUi { get; init; }
        public bool UiAutomationIsolated { get; init; }
        /// <summary>
        /// This is nullable, so a report can leave it as null, which stays distinct from a recorded
        /// false.
        /// </summary>
        public bool? BoardBrushFileExistsBeforeClose { get; init; }
        public bool ReleaseObservedFromMouseMove { get; init; }
        /// <summary>
        /// Both offsets are nullable doubles, so an unset offset reads as null rather than as a
        /// measured zero.
        /// </summary>
        public double? OutlinerOffsetBeforeGesture { get; init; }
        public double? OutlinerOffsetAfterGesture { get; init; }
        public bool? FirstDragPacketApplied { get; init; }
        public bool PanCacheReadyAtPress { get; init; }
        /// <summary>
        /// Non-nullable ints such as these default to 0 when an initializer omits them.
        /// </summary>
        public int RequestedSelectedItemCount { get; init; }
        public int SelectedItemCountAtPress { get; init; }
        public int SelectedItemCountAfterGesture { get; init; }
        public bool SelectionPreserved { get; init; }
        public bool SelectedWithMouse { get; init; }
        public int SelectionSettleMilliseconds { get; init; }
        /// <summary>
        /// These timings are nullable, so an absent value stays null instead of reading as 0 ms.
        /// </summary>
        public double? SelectionToPanDelayMs { get; init; }
        public double? SelectionToPresentedFrameMs { get; init; }
        public double? SelectionSetupElapsedMs { get; init; }
        public double? PanPressToPresentedFrameMs { get; init; }
        public double? PanFirstRenderDurationMs { get; init; }
        /// <summary>
        /// WPF's System.Windows.Size stores Width and Height as doubles.
        /// </summary>
        public System.Windows.Size StartCanvasSize { get; init; }
        public System.Windows.Size EndCanvasSize { get; init; }
        public double InputDpiScale { get; init; }
        public double InitialBoardRenderMs { get; init; }
        public double StartupToFirstBoardRenderMs { get; init; }
        public int InitialSceneSettleMilliseconds { get; init; }
        public NavigationFrameBudget.Assessment FrameBudget { get; init; }
    }
}
