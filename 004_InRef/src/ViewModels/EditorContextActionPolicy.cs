/*
 * Decides which join and rasterize context actions fit the board's current selection and supplies
 * their menu texts. GetJoinMode checks the whole selection and chooses stroke merge, shape group
 * or raster merge by the kind that every item shares. GetJoinDescription turns that mode into
 * text. Rasterizing needs exactly one selected item whose kind is in a fixed list and which isn't
 * locked in the Outliner.
 */
using System.Linq;

namespace InRef.ViewModels;

internal static class EditorContextActionPolicy
{
    /// <summary>
    /// Describes the one semantic join operation that is valid for the exact selected objects.
    /// The visibility check intentionally uses the Outliner's effective visibility so a manually hidden
    /// parent hides its descendants and prevents invisible raster detail from being baked.
    /// </summary>
    public static EditorContextJoinMode GetJoinMode(BoardViewModel board)
    {
        var selected = board.SelectedItems;
        // A join needs at least two items, and SelectedItems must agree with SelectionCount. If
        // any item is locked in the Outliner, the result is no join.
        if (selected.Count < 2
            || selected.Count != board.SelectionCount
            || selected.Any(board.IsOutlinerEffectivelyLocked))
        {
            return EditorContextJoinMode.None;
        }

        if (selected.All(item => item.Kind == ImageItemViewModel.BoardObjectKind.Stroke))
        {
            // Unlike true vector joins, a raster-pen join bakes the current pixels. A hidden
            // descendant therefore prevents a change to the visible result.
            return selected.All(item =>
                    !board.IsCanvasHierarchyEffectivelyLocked(item)
                    && board.IsOutlinerEffectivelyVisible(item))
                ? EditorContextJoinMode.StrokeMerge
                : EditorContextJoinMode.None;
        }

        // Shapes are grouped rather than baked, so they skip the canvas-lock and visibility checks
        // that the other modes make.
        if (selected.All(item => item.Kind == ImageItemViewModel.BoardObjectKind.Shape))
            return EditorContextJoinMode.ShapeGroup;

        // Every item must be an image that is unlocked on the canvas and effectively visible. An
        // image with a raster document qualifies even if it is missing or unsupported; otherwise
        // its source must be present and supported. Any selection that mixes kinds fails here and
        // gives None.
        return selected.All(item =>
                item.Kind == ImageItemViewModel.BoardObjectKind.Image
                && !board.IsCanvasHierarchyEffectivelyLocked(item)
                && board.IsOutlinerEffectivelyVisible(item)
                && (item.RasterDocument is not null || (!item.IsMissing && !item.IsUnsupported)))
            ? EditorContextJoinMode.RasterMerge
            : EditorContextJoinMode.None;
    }

    public static string GetJoinDescription(BoardViewModel board)
    {
        // The fallback text lists the joinable kinds for when GetJoinMode returns None.
        return GetJoinMode(board) switch
        {
            EditorContextJoinMode.StrokeMerge => "Join the selected strokes into one stroke.",
            EditorContextJoinMode.ShapeGroup => "Join the selected shapes into one grouped container.",
            EditorContextJoinMode.RasterMerge => "Join the selected images and raster brush strokes into one image.",
            _ => "Join selected images and raster brush strokes, vector strokes, or shapes of a compatible type."
        };
    }

    public static ImageItemViewModel? GetSingleRasterizableSelectionItem(BoardViewModel board)
    {
        var selected = board.SelectedItems;
        // Exactly one item must be selected, with the same count agreement check as GetJoinMode.
        if (selected.Count != 1 || selected.Count != board.SelectionCount)
            return null;

        var item = selected.First();
        return IsRasterizable(board, item) ? item : null;
    }

    public static string GetRasterizeSelectionDescription(BoardViewModel board)
    {
        var item = GetSingleRasterizableSelectionItem(board);
        // When nothing qualifies, the generic hint names the rasterizable kinds. Otherwise the
        // item's KindLabel is lower-cased, so a label of "Shape" yields "Convert the selected
        // shape into a baked image."
        return item is null
            ? "Convert one unlocked stroke, shape, text item, note, icon, or empty box into a baked image."
            : $"Convert the selected {item.KindLabel.ToLowerInvariant()} into a baked image.";
    }

    private static bool IsRasterizable(
        BoardViewModel board,
        ImageItemViewModel? item)
    {
        // Only the Outliner lock is checked here. Unlike joins, the canvas-hierarchy lock and
        // visibility are not considered.
        if (item is null || board.IsOutlinerEffectivelyLocked(item))
            return false;

        return item.Kind is ImageItemViewModel.BoardObjectKind.Text
            or ImageItemViewModel.BoardObjectKind.FlowBox
            or ImageItemViewModel.BoardObjectKind.Note
            or ImageItemViewModel.BoardObjectKind.Stroke
            or ImageItemViewModel.BoardObjectKind.Icon
            or ImageItemViewModel.BoardObjectKind.Shape
            or ImageItemViewModel.BoardObjectKind.Table
            or ImageItemViewModel.BoardObjectKind.Empty;
    }
}
