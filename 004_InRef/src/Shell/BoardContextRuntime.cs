/*
 * Takes one snapshot of which board context actions are available by combining the view model's
 * command and query state with a selection snapshot computed beforehand. Capture narrows the
 * selection to a single item and, by that item's kind, to a video, model or audio item, so each
 * media flag can only be true for that one item. Join and rasterize are refused when any selected
 * item is effectively locked, while lock needs only one effectively unlocked item.
 */
using System;
using System.Linq;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Shell;

/// <summary>
/// Each flag holds one availability answer worked out at capture time, so a later change to the
/// board or selection is not reflected until Capture runs again; the two style flags default to
/// false when a caller leaves them out.
/// </summary>
internal sealed record BoardContextRuntime(
    bool CanPaste,
    bool CanCreateItems,
    bool CanArrangeItems,
    bool CanNormalizeImages,
    bool CanAlign,
    bool CanDistribute,
    bool CanJoin,
    bool CanRasterize,
    bool CanLock,
    bool CanUnlock,
    bool CanParent,
    bool CanClearParent,
    bool CanPopOut,
    bool IsVideoOpen,
    bool CanPlayVideo,
    bool CanOpenVideo,
    bool CanCopyVideoLink,
    bool CanRefreshVideo,
    bool IsModelOpen,
    bool CanInspectModel,
    bool IsAudioActive,
    bool IsAudioPlaying,
    bool CanPlayAudio,
    bool CanCopyStyle = false,
    bool CanPasteStyle = false)
{
    public static BoardContextRuntime Capture(MainViewModel vm, BoardContextSelectionSnapshot selection)
    {
        // Both arguments are required because every flag below reads from one or the other.
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(selection);

        // Any selection that is not exactly one item leaves singleItem null, so every video, model
        // and audio flag comes out false; the style copy check uses PrimaryItem directly instead.
        ImageItemViewModel? singleItem = selection.IsSingleItem
            ? selection.PrimaryItem
            : null;
        // Because Kind can equal only one value, at most one of videoItem, modelItem and audioItem
        // is set.
        ImageItemViewModel? videoItem =
            singleItem?.Kind == ImageItemViewModel.BoardObjectKind.Video
                ? singleItem
                : null;
        ImageItemViewModel? modelItem =
            singleItem?.Kind == ImageItemViewModel.BoardObjectKind.Model
                ? singleItem
                : null;
        ImageItemViewModel? audioItem =
            singleItem?.Kind == ImageItemViewModel.BoardObjectKind.Audio
                ? singleItem
                : null;

        // With &&, the selection check runs first and the view model is queried only if it passes;
        // for example, two selected items with one effectively locked give a locked count of 1, so
        // CanJoin and CanRasterize are false without calling the view model.
        return new BoardContextRuntime(
            CanPaste: vm.PasteCommand.CanExecute(null),
            CanCreateItems: vm.AddTextCommand.CanExecute(null),
            CanArrangeItems: vm.Board.CanArrangeSelectedCanvasItems(),
            CanNormalizeImages: vm.Board.CanNormalizeSelectedImages(),
            CanAlign: vm.Board.CanAlignSelectedCanvasItems(),
            CanDistribute: vm.Board.CanDistributeSelectedCanvasItems(),
            CanJoin: selection.EffectivelyLockedCount == 0 && vm.CanJoinSelection(),
            CanRasterize: selection.EffectivelyLockedCount == 0 && vm.CanRasterizeSelection(),
            CanLock: selection.EffectivelyUnlockedItems.Count > 0 && vm.InspectorCanLockSelection,
            CanUnlock: selection.Items.Any(item => item.Locked) && vm.InspectorCanUnlockSelection,
            CanParent: selection.IsMultipleItems &&
                       selection.AllCanvasItems &&
                       vm.ParentToActiveCommand.CanExecute(null),
            CanClearParent: selection.HasParents && vm.ClearParentCommand.CanExecute(null),
            CanPopOut: BoardSelectionPopOutResolver.HasVisibleImage(
                vm.Board,
                selection.Items),
            IsVideoOpen: videoItem is not null &&
                         (vm.IsVideoPlayerOpenFor(videoItem) ||
                          vm.VideoPlayback.IsActiveItem(videoItem)),
            CanPlayVideo: videoItem?.CanPlayVideo ?? false,
            CanOpenVideo: videoItem is not null && vm.CanOpenVideoExternally(videoItem),
            CanCopyVideoLink: videoItem is not null && vm.CanCopyVideoUrl(videoItem),
            CanRefreshVideo: videoItem is not null && vm.CanRefreshVideoPoster(videoItem),
            IsModelOpen: modelItem is not null && vm.IsModelInspectorOpenFor(modelItem),
            CanInspectModel: modelItem?.CanInspectModel ?? false,
            IsAudioActive: audioItem is not null && vm.IsAudioPlaybackActiveFor(audioItem),
            IsAudioPlaying: audioItem?.IsAudioPlaying ?? false,
            CanPlayAudio: audioItem?.CanPlayAudio ?? false,
            CanCopyStyle: BoardItemStyleClipboardCommands.CanCopyBoardItemStyle(
                vm,
                selection.PrimaryItem),
            CanPasteStyle: BoardItemStyleClipboardCommands.CanPasteBoardItemStyle(
                vm,
                selection.EffectivelyUnlockedItems));
    }
}
