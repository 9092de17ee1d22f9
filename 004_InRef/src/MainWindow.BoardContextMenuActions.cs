/*
 * Turns a board context-menu click into the matching board action, chosen by the string id of the
 * menu entry. The handler closes the open menu first, then reads the selection's primary item once
 * so that per-item actions all target it. Most ids forward to a view-model command or method, to
 * an operation on the board control, or to a helper on this window. Ids that match no case do
 * nothing. The private types at the end keep their declared field order for native interop and
 * follow the Win32 POINT, RECT, MINMAXINFO and MONITORINFO layouts.
 */
using System.Runtime.InteropServices;
using System.Windows;
using InRef.Shell;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;
namespace InRef;

public partial class MainWindow : Window
{
    /// <summary>
    /// The handler is async void because only the refresh-model branch awaits. At that await,
    /// control goes back to the caller, and the rest of the method runs after the preview refresh
    /// finishes. Ids are compared as exact strings, so a menu entry whose id differs by even one
    /// character matches no case and does nothing.
    /// </summary>
    private async void BoardContextMenuAction_OnClick(BoardContextMenuModel model, string actionId)
    {
        // The menu is closed before any branch runs. Actions that open editors, dialogs or
        // placement modes therefore start with no menu still showing.
        CloseOpenContextMenu();
        // PrimaryItem is nullable. The kind-guarded branches below test it with property patterns,
        // which also fail on null. Every other branch passes it on unchanged.
        ImageItemViewModel? imageItem = model.Selection.PrimaryItem;
        switch (actionId)
        {
            case "board.context.paste":
                Execute(_vm.PasteCommand);
                break;
            case "board.context.add-text":
                // If no world point was prepared, the item goes at the board's visible centre. For
                // example, an 800x600 board uses screen point (400, 300), and ScreenToWorld
                // converts that into board coordinates. After the text item is added, its editor
                // is requested so the user can type straight away.
                var addedTextItem = _vm.AddTextAtWorld(_preparedBoardContextWorld ?? Board.ScreenToWorld(new Point(Board.ActualWidth * 0.5, Board.ActualHeight * 0.5)));
                _vm.RequestBoardTextEdit(addedTextItem);
                break;
            case "board.context.add-code-block":
                // A code block is not placed here. Instead, a placement mode starts, which differs
                // from text and tables, which are added at a point immediately.
                _vm.BeginBoardItemPlacement(BoardItemPlacementKind.CodeBlock);
                break;
            case "board.context.add-note":
                Execute(_vm.AddNoteCommand);
                break;
            case "board.context.add-feedback":
                // The feedback note uses the same placement fallback and starts with empty text.
                _vm.CreateFeedbackNoteAt(_preparedBoardContextWorld ?? Board.ScreenToWorld(new Point(Board.ActualWidth * 0.5, Board.ActualHeight * 0.5)), "");
                break;
            case "board.context.add-table":
                // The table uses the same placement rule as text. An edit request follows at once
                // for the new table.
                var addedTableItem = _vm.AddTableAtWorld(_preparedBoardContextWorld ?? Board.ScreenToWorld(new Point(Board.ActualWidth * 0.5, Board.ActualHeight * 0.5)));
                _vm.RequestBoardTableEdit(addedTableItem);
                break;
            case "board.context.add-shape":
                Execute(_vm.AddShapeCommand);
                break;
            case "board.context.add-icon":
                Execute(_vm.AddIconCommand);
                break;
            case "board.context.add-mesh":
                _vm.ImportModels();
                break;
            case "board.context.arrange":
                // The plain "arrange" id and "arrange-compact" both apply the compact grid with
                // the same status message.
                ArrangeSelection(BoardArrangementPattern.CompactGrid, "Arranged items in a compact grid.");
                break;
            case "board.context.arrange-compact":
                ArrangeSelection(BoardArrangementPattern.CompactGrid, "Arranged items in a compact grid.");
                break;
            case "board.context.arrange-grid":
                ArrangeSelection(BoardArrangementPattern.UniformGrid, "Arranged items in a uniform grid.");
                break;
            case "board.context.arrange-row":
                ArrangeSelection(BoardArrangementPattern.HorizontalRow, "Arranged items in a horizontal row.");
                break;
            case "board.context.arrange-column":
                ArrangeSelection(BoardArrangementPattern.VerticalColumn, "Arranged items in a vertical column.");
                break;
            case "board.context.arrange-masonry":
                ArrangeSelection(BoardArrangementPattern.Masonry, "Arranged items in a masonry layout.");
                break;
            case "board.context.arrange-radial":
                ArrangeSelection(BoardArrangementPattern.Radial, "Arranged items in a radial layout.");
                break;
            case "board.context.arrange-tight":
                // These three ids change only the spacing, not the pattern; their status messages
                // say the arrangement is reapplied.
                ArrangeSelectionSpacing(BoardArrangementSpacing.Tight, "Reapplied the arrangement with tight spacing.");
                break;
            case "board.context.arrange-balanced":
                ArrangeSelectionSpacing(BoardArrangementSpacing.Balanced, "Reapplied the arrangement with balanced spacing.");
                break;
            case "board.context.arrange-airy":
                ArrangeSelectionSpacing(BoardArrangementSpacing.Airy, "Reapplied the arrangement with airy spacing.");
                break;
            case "board.context.normalize":
                // Normalize calls the board directly and sets the status text here, whereas the
                // helpers above receive their message as an argument.
                _vm.Board.NormalizeSizeSelected();
                _vm.StatusText = "Normalized selected image sizes.";
                break;
            case "board.context.align-left":
                AlignSelection(BoardSelectionAlignment.Left, "Aligned selection left.");
                break;
            case "board.context.align-center":
                AlignSelection(BoardSelectionAlignment.HorizontalCenter, "Aligned selection to horizontal centre.");
                break;
            case "board.context.align-right":
                AlignSelection(BoardSelectionAlignment.Right, "Aligned selection right.");
                break;
            case "board.context.align-top":
                AlignSelection(BoardSelectionAlignment.Top, "Aligned selection to the top.");
                break;
            case "board.context.align-middle":
                AlignSelection(BoardSelectionAlignment.VerticalCenter, "Aligned selection to vertical centre.");
                break;
            case "board.context.align-bottom":
                AlignSelection(BoardSelectionAlignment.Bottom, "Aligned selection to the bottom.");
                break;
            case "board.context.distribute-horizontal":
                DistributeSelection(BoardSelectionDistribution.Horizontal, "Distributed selection horizontally.");
                break;
            case "board.context.distribute-vertical":
                DistributeSelection(BoardSelectionDistribution.Vertical, "Distributed selection vertically.");
                break;
            case "board.context.edit-text":
                // editName false here and true for rename: the same inline editor is opened in its
                // two modes.
                Board.BeginContextInlineEdit(imageItem, editName: false);
                break;
            case "board.context.edit-table":
                // The table editor is opened on the primary item only, even when several items are
                // selected.
                Board.BeginContextTableEdit(imageItem);
                break;
            case "board.context.edit-layers":
                _vm.RequestEnterRasterImageEdit(imageItem);
                break;
            case "board.context.adjust-image":
                // This call is not awaited, so the switch finishes while the adjustments work is
                // still running. The same holds for the AI image workflow below.
                OpenImageAdjustmentsAsync(imageItem);
                break;
            case "board.context.generate-ai-image":
                AiImageVariationWorkflow.RunAsync(this, _vm, imageItem);
                break;
            case "board.context.rename":
                Board.BeginContextInlineEdit(imageItem, editName: true);
                break;
            // The mirror and crop ids have no "context." segment. They must be matched exactly as
            // written here.
            case "board.mirror_horizontal":
                Board.MirrorSelected(horizontal: true);
                break;
            case "board.mirror_vertical":
                Board.MirrorSelected(horizontal: false);
                break;
            case "board.crop_selection":
                Board.BeginCropForSelection();
                break;
            case "board.reset_crop_selection":
                Board.ResetCropForSelection();
                break;
            case "board.context.copy-style":
                // Copy takes its style from the primary item alone. Paste, in the next case,
                // applies it to every item in the selection.
                BoardItemStyleClipboardCommands.CopyBoardItemStyle(_vm, imageItem);
                break;
            case "board.context.paste-style":
                BoardItemStyleClipboardCommands.PasteBoardItemStyle(_vm, model.Selection.Items);
                break;
            case "board.context.show-image-title":
                SetSelectedImageTitlesVisible(visible: true);
                break;
            case "board.context.hide-image-title":
                SetSelectedImageTitlesVisible(visible: false);
                break;
            case "board.context.add-border":
                AddBorderToSelectedImages();
                break;
            case "board.context.remove-border":
                RemoveBorderFromSelectedImages();
                break;
            case "board.context.send-to-blender":
                SendSelectedImagesToBlender();
                break;
            case "board.context.rasterize":
                RasterizeSelectedItem();
                break;
            case "board.context.toggle-audio":
                // The property pattern checks both that the item is not null and that it is audio
                // before playback is toggled.
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Audio })
                {
                    _vm.ToggleAudioPlayback(imageItem);
                }
                break;
            case "board.context.stop-audio":
                // Playback is stopped only when it is active for this item, so a context menu on
                // one audio item never stops another item's playback.
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Audio } && _vm.IsAudioPlaybackActiveFor(imageItem))
                {
                    _vm.StopActiveAudioPlayback();
                }
                break;
            case "board.context.join":
                _vm.JoinSelection();
                break;
            case "board.context.duplicate":
                DuplicateSelectedBoardItems();
                break;
            case "board.context.batch-rename":
                // Batch rename receives the whole selection, not just the primary item.
                BatchRenameContextBoardItems(model.Selection.Items);
                break;
            case "board.context.select-children":
                SelectContextChildren(imageItem);
                break;
            case "board.context.create-group":
                Execute(_vm.CreateGroupCommand);
                break;
            case "board.context.parent":
                Execute(_vm.ParentToActiveCommand);
                break;
            case "board.context.clear-parent":
                Execute(_vm.ClearParentCommand);
                break;
            case "board.context.send-to-back":
                Execute(_vm.SendToBackCommand);
                break;
            case "board.context.send-backward":
                Execute(_vm.SendBackwardCommand);
                break;
            case "board.context.bring-forward":
                Execute(_vm.BringForwardCommand);
                break;
            case "board.context.bring-to-front":
                Execute(_vm.BringToFrontCommand);
                break;
            case "board.context.copy":
                Execute(_vm.CopyCommand);
                break;
            case "board.context.toggle-video":
                // Each video action checks the kind on its own, so opening the menu on a non-video
                // item makes these ids do nothing.
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Video })
                {
                    _vm.ToggleVideoPlayback(imageItem);
                }
                break;
            case "board.context.open-video":
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Video })
                {
                    _vm.OpenVideoExternally(imageItem);
                }
                break;
            case "board.context.copy-video-link":
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Video })
                {
                    _vm.CopyVideoUrlToClipboard(imageItem);
                }
                break;
            case "board.context.refresh-video":
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Video })
                {
                    // announce: true is passed here, so this refresh runs with announcing enabled.
                    _vm.RefreshVideoPoster(imageItem, announce: true);
                }
                break;
            case "board.context.toggle-model":
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Model })
                {
                    // One id serves as both open and close: if the inspector is already showing
                    // this model, it closes; otherwise it opens for the model.
                    if (_vm.IsModelInspectorOpenFor(imageItem))
                    {
                        _vm.RequestCloseActiveModelInspection();
                    }
                    else
                    {
                        _vm.RequestInspectModel(imageItem);
                    }
                }
                break;
            case "board.context.refresh-model":
                if (imageItem is { Kind: ImageItemViewModel.BoardObjectKind.Model })
                {
                    // This is the only awaited call in the handler. Work after it resumes once the
                    // refresh completes.
                    await _vm.RefreshModelPreviewAsync(imageItem);
                }
                break;
            case "board.context.lock":
                Execute(_vm.LockInspectorSelectionCommand);
                break;
            case "board.context.unlock":
                Execute(_vm.UnlockInspectorSelectionCommand);
                break;
            case "board.context.delete":
                Execute(_vm.DeleteSelectedCommand);
                break;
            case "board.context.frame-view":
                // An empty selection, or one that is a link, frames everything through the board.
                // Any other selection goes to the view model's frame method.
                if (model.Selection.IsEmpty || model.Selection.IsLink)
                {
                    Board.FrameAll();
                }
                else
                {
                    _vm.FrameSelectionOrAll();
                }
                break;
            case "board.context.zoom-actual":
                Board.Zoom1To1();
                break;
            case "board.context.pop-out":
                PopOutBoardWorkspace();
                break;
        }
    }

    private enum ToolRailSnapEdge
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// Two 32-bit integers, x then y. Sequential layout keeps this order when the struct is
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// Four edges in Win32 order: left, top, right, bottom. Width is right minus left; for example,
    /// left 0 and right 1920 give 1920.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Five POINT fields in Win32 order. Reordering or removing any of them would shift every later
    /// field when the struct is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    /// <summary>
    /// Under Win32 rules, cbSize must hold the struct's size before the struct is passed to
    /// GetMonitorInfo. rcWork is the monitor rectangle without areas such as the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }
}
