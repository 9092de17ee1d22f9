namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    public sealed partial record RealMousePerformanceReport
    {
        /// <summary>
        /// Each value is a timestamp in milliseconds of a heartbeat event observed after the mouse
        /// button was released, kept in the order recorded.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<double> PostReleaseHeartbeatEventTimesMs { get => rlt; init => rlt = value; }
        /// <summary>
        /// Largest interval between consecutive post-release heartbeat times, so a single stall
        /// after release shows up even when the average gap looks fine.
        /// </summary>
        public double MaxPostReleaseHeartbeatGapMs { get => rlu; init => rlu = value; }
        /// <summary>
        /// Largest step between consecutive displayed world scales, taken as a ratio, which is why
        /// the value stays comparable at any zoom level.
        /// </summary>
        public double MaximumDisplayedScaleRatioStep { get => rlv; init => rlv = value; }
        /// <summary>
        /// Compared with InjectedDirectionChangeCount; more reversals on screen than were injected
        /// points to a zoom that overshoots or oscillates.
        /// </summary>
        public int DisplayedDirectionChangeCount { get => rlw; init => rlw = value; }
        public int InjectedDirectionChangeCount { get => rlx; init => rlx = value; }
        /// <summary>
        /// Queue and pending-bitmap counts are read once the gesture has finished, so a nonzero
        /// value means work was still outstanding at the end.
        /// </summary>
        public int FinalStreamQueueCount { get => rly; init => rly = value; }
        public int FinalPendingBitmapCount { get => rlz; init => rlz = value; }
        /// <summary>
        /// Passed and Failures are reported together; each entry in Failures is a readable reason
        /// behind a failing run.
        /// </summary>
        public bool Passed { get => rma; init => rma = value; }
        public System.Collections.Generic.IReadOnlyList<string> Failures { get => rmb; init => rmb = value; }
        public System.Collections.Generic.IReadOnlyList<double> InputEventTimesMs { get => rmc; init => rmc = value; }
        public System.Collections.Generic.IReadOnlyList<double> RenderEventTimesMs { get => rmd; init => rmd = value; }
        public System.Collections.Generic.IReadOnlyList<double> RenderDurationsMs { get => rme; init => rme = value; }
        public System.Collections.Generic.IReadOnlyList<double> ZoomPresentationEventTimesMs { get => rmf; init => rmf = value; }
        public System.Collections.Generic.IReadOnlyList<double> DisplayedWorldScales { get => rmg; init => rmg = value; }
        public System.Collections.Generic.IReadOnlyList<bool> ZoomAnimationActiveStates { get => rmh; init => rmh = value; }
        public bool FullUi { get => rmi; init => rmi = value; }
        public bool UiAutomationIsolated { get => rmj; init => rmj = value; }
        /// <summary>
        /// Null when the check was not made for this run, as opposed to false, which means the file
        /// was looked for and not found.
        /// </summary>
        public bool? BoardBrushFileExistsBeforeClose { get => rmk; init => rmk = value; }
        public bool ReleaseObservedFromMouseMove { get => rml; init => rml = value; }
        public double? OutlinerOffsetBeforeGesture { get => rmm; init => rmm = value; }
        public double? OutlinerOffsetAfterGesture { get => rmn; init => rmn = value; }
        public bool? FirstDragPacketApplied { get => rmo; init => rmo = value; }
        /// <summary>
        /// Sizes, DPI scale and startup timings describe the conditions of the run, so that timings
        /// from different runs can be compared.
        /// </summary>
        public bool PanCacheReadyAtPress { get => rmp; init => rmp = value; }
        public int RequestedSelectedItemCount { get => rmq; init => rmq = value; }
        public int SelectedItemCountAtPress { get => rmr; init => rmr = value; }
        public int SelectedItemCountAfterGesture { get => rms; init => rms = value; }
        public bool SelectionPreserved { get => rmt; init => rmt = value; }
        public bool SelectedWithMouse { get => rmu; init => rmu = value; }
        public int SelectionSettleMilliseconds { get => rmv; init => rmv = value; }
        public double? SelectionToPanDelayMs { get => rmw; init => rmw = value; }
        public double? SelectionToPresentedFrameMs { get => rmx; init => rmx = value; }
        public double? SelectionSetupElapsedMs { get => rmy; init => rmy = value; }
        public double? PanPressToPresentedFrameMs { get => rmz; init => rmz = value; }
        public double? PanFirstRenderDurationMs { get => rna; init => rna = value; }
        public System.Windows.Size StartCanvasSize { get => rnb; init => rnb = value; }
        public System.Windows.Size EndCanvasSize { get => rnc; init => rnc = value; }
        public double InputDpiScale { get => rnd; init => rnd = value; }
        public double InitialBoardRenderMs { get => rne; init => rne = value; }
        public double StartupToFirstBoardRenderMs { get => rnf; init => rnf = value; }
        public int InitialSceneSettleMilliseconds { get => rng; init => rng = value; }
        public NavigationFrameBudget.Assessment FrameBudget { get => rnh; init => rnh = value; }
    }
}
