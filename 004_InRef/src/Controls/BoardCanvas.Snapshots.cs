using System.Windows;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// One box-selection update as measured by the selection performance harness: the time the
    /// update took, the resulting selection and candidate counts, the selection revisions it
    /// published, and the scene query figures behind it.
    /// </summary>
    internal readonly record struct SelectionPerformanceSnapshot(
        double SelectionMilliseconds,
        int SelectedItems,
        int CandidateItems,
        int SelectionRevisionDelta,
        bool SceneQueryCacheHit,
        int RawSceneCandidates,
        int SceneQueryResultCount);
}
