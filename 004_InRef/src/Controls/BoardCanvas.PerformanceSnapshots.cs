/*
 * Holds immutable value snapshots of rendering and overview counters for the board canvas, plus a
 * disposable scope that ends real mouse-release tracking. The snapshots only carry data. Disposing
 * the scope calls back into the owning canvas, so a using statement around tracked work ends
 * tracking on normal exit and on an exception.
 */
using System;
using System.Windows;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Each positional parameter becomes an init-only property, and two snapshots compare equal
    /// only when every field matches.
    /// </summary>
    public readonly record struct OverviewPresentationSnapshot(
        bool UsesCellOverview,
        int VisibleMediaCount,
        int ConfirmedReadyVisibleMediaCount,
        int UnconfirmedVisibleMediaCount,
        int VisibleCellCount,
        int FinalVisibleCellCount,
        int PartialVisibleCellCount,
        int EmptyVisibleCellCount,
        int DirtyVisibleCellCount,
        int PendingCompositionCount,
        int RetainedCellCount,
        int ComposedReadyMediaFragments);

    /// <summary>
    /// The constructor takes the core counters, and the members below are marked required, so every
    /// snapshot must set all of them in an object initializer or it will not compile.
    /// </summary>
    public readonly record struct RenderPerformanceSnapshot(
        long Sequence,
        long ViewportGeneration,
        double RenderMilliseconds,
        int TotalBoardItems,
        int PrefetchCandidates,
        int VisibleCandidates,
        int VisibleMediaItems,
        bool SceneQueryCacheHit,
        int FineCoordinatesVisited,
        int FineOccupiedCellsVisited,
        bool FineSparseScan,
        int CoarseCoordinatesVisited,
        int CoarseOccupiedCellsVisited,
        bool CoarseSparseScan,
        int OverflowItemsScanned,
        int RawSceneCandidates,
        long BitmapCacheBytes,
        int StreamQueueCount,
        int PendingBitmapCount)
    {
        public required double VisibleWorldLeft { get; init; }
        public required double VisibleWorldTop { get; init; }
        public required double VisibleWorldWidth { get; init; }
        public required double VisibleWorldHeight { get; init; }
        public required int SceneQueryResultCount { get; init; }
        public required int DirectVisibleItemCount { get; init; }
        public required double FirstQueryItemLeft { get; init; }
        public required double FirstQueryItemTop { get; init; }
        public required string RenderError { get; init; }
        public required string BenchmarkStage { get; init; }
        public required int CellOverviewVisibleCells { get; init; }
        public required int CellOverviewCellsBuilt { get; init; }
        public required int CellOverviewBitmapDraws { get; init; }
        public required int CellOverviewFallbackDraws { get; init; }
        public required int CellOverviewCacheEntries { get; init; }
        public required long DiscardedViewportJobs { get; init; }
        public required long RejectedBitmapRequests { get; init; }
        public required long PersistentPreviewHits { get; init; }
        public required long PersistentPreviewWrites { get; init; }
    }

    /// <summary>
    /// Because this is a struct, a using statement on it needs no heap allocation.
    /// </summary>
    private readonly struct RealMouseReleaseTrackingScope : IDisposable
    {
        private readonly BoardCanvas? _owner;

        public RealMouseReleaseTrackingScope(BoardCanvas owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // A default instance has a null owner, so the null-conditional call makes Dispose do
            // nothing in that case.
            _owner?.CompleteRealMouseReleaseTracking();
        }
    }
}
