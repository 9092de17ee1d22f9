/*
 * Holds, inside the partial harness class, one immutable value that bundles a rapid board-stroke
 * run's settings, timing figures, undo and redo counts, verdict and nested probe results.
 */
using InRef.ViewModels;

using Microsoft.Web.WebView2.Core;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using InRef.Models.AssetLibrary;
using InRef.Controls;
using SkiaSharp;
using InRef.Collaboration;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    /// <summary>
    /// As a positional record, its constructor takes every value in the declared order, and the
    /// compiler adds value equality and copies made with "with". Nothing is computed here. Passed,
    /// Failures, UndoRedoPassed and the counts are stored exactly as passed in, so whoever builds
    /// the record must keep them consistent with each other.
    /// </summary>
    private sealed record RapidBoardStrokeReport(
        string ReportPath,
        DateTime CreatedUtc,
        string Gesture,
        string Fixture,
        int BoardItemCount,
        int BoardLinkCount,
        int RequestedStrokeCount,
        int MovesPerStroke,
        int InputIntervalMs,
        int StrokeGapMs,
        int CommittedStrokeCount,
        double MouseDownHandlerMaxMs,
        double MouseUpHandlerMaxMs,
        double CompositionGapMaxMs,
        double CompositionGapP95Ms,
        bool UndoRedoPassed,
        IReadOnlyList<int> UndoStrokeCounts,
        IReadOnlyList<int> RedoStrokeCounts,
        bool Passed,
        IReadOnlyList<string> Failures,
        IReadOnlyList<RapidStrokeSample> Strokes,
        IReadOnlyList<double> CompositionEventTimesMs,
        int ProcessedMouseMoveCount,
        int RenderedFrameCount,
        IReadOnlyList<double> BoardRenderEventTimesMs,
        IReadOnlyList<double> BoardRenderDurationsMs,
        BoardBrushFifoFlushResult BoardBrushFifoFlush,
        ColdStrokeProbeResult ColdStart,
        ColdStrokeGeometryResult FirstStrokeGeometry);
}
