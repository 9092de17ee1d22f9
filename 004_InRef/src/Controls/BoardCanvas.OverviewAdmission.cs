using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// The runtime runner's check of the cell-overview admission rule: compact embedded previews,
    /// which are cheap to decode, get more requests in flight than other previews.
    /// </summary>
    internal static void RunOverviewAdmissionRegressionChecks()
    {
        var compact = new ImageItemViewModel.ResolvedOverviewPreviewSource("compact", IsCompactEmbeddedPackagePreview: true);
        var expensive = new ImageItemViewModel.ResolvedOverviewPreviewSource("expensive", IsCompactEmbeddedPackagePreview: false);
        if (GetCellOverviewPendingLimit(compact) <= GetCellOverviewPendingLimit(expensive))
            throw new InvalidOperationException("Compact embedded previews must be admitted more freely than other previews.");
    }
}
