/*
 * Replaces the board selection with every item that draws on the canvas and is effectively visible
 * and selectable, and returns how many items were selected.
 */
using System;
using System.Linq;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardSelectionPolicy
{
    internal static int SelectAllVisibleSelectableCanvasItems(BoardViewModel board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // ToArray takes a snapshot of the matching items before ClearSelection runs, so the filter
        // is not evaluated again after the selection has changed.
        var selectableItems = board.Items
            .Where(item => OutlinerItemKinds.RendersOnBoardCanvas(item.Kind)
                && board.IsOutlinerEffectivelyVisible(item)
                && board.IsOutlinerEffectivelySelectable(item))
            .ToArray();

        board.ClearSelection();
        foreach (var item in selectableItems)
        {
            item.IsSelected = true;
        }

        board.UpdateSelection();
        return selectableItems.Length;
    }
}
