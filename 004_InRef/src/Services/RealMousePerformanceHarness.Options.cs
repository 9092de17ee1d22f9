/*
 * Declares two private immutable records nested in the partial harness class: one carries the
 * results of analysing displayed motion, the other carries the run settings plus four optional
 * init-only extras.
 */
using System.Collections.Generic;
using System.Windows;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    /// <summary>
    /// Because this is a positional record, generated equality compares the list properties by
    /// reference, not by their elements.
    /// </summary>
    private sealed record DisplayedMotionAnalysis(
        IReadOnlyList<double> EventTimesMs,
        IReadOnlyList<double> FrameGapsMs,
        double MaximumScaleRatioStep,
        int DirectionChangeCount,
        double MinimumScale,
        double MaximumScale);

    /// <summary>
    /// Every positional parameter must be passed to the constructor, while the properties below can
    /// be set only in an object initializer or a with-expression.
    /// </summary>
    private sealed record RealMousePerformanceOptions(
        string ImageFolder,
        RealMouseGesture Gesture,
        int ItemCount,
        int MoveCount,
        int InputIntervalMs,
        int ViewportWidth,
        int ViewportHeight,
        double WorldScale,
        int SettleMilliseconds,
        int TimeoutMs,
        double DragDistance,
        double DragWaveHeight,
        double MinimumProcessedInputRatio,
        double MaxRenderGapMs,
        double MaxInputToRenderP95Ms,
        double MaxReleaseHandlerMs,
        double MaxReleaseToPresentedFrameMs,
        int RasterSize,
        string ReportPath)
    {
        public int SelectedItemCount { get; init; } = 0;
        public bool SelectWithMouse { get; init; } = false;
        public int SelectionSettleMilliseconds { get; init; }
        /// <summary>
        /// Being nullable lets null mean no target rate, kept apart from an explicit zero.
        /// </summary>
        public double? TargetFps { get; init; } = null;
    }
}
