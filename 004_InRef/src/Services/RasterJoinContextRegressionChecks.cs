/*
 * Regression checks for the Join context action on raster content; the first broken expectation
 * throws InvalidOperationException. The checks build in-memory boards of selected items and change
 * Locked, OutlinerVisible, folder membership, Kind or RasterDocument, then ask
 * EditorContextActionPolicy.GetJoinMode which join mode the current selection gets. The checks
 * also resolve the board context menu with Quick arrange allowed and not allowed, to confirm that
 * Join appears once, shows Ctrl+J and sits at the expected menu path. Most changes are reverted
 * before the next check, so each check starts again from the two-image selection.
 */
using InRef.Controls;
using InRef.Models;
using InRef.Shell;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Services;

internal static class RasterJoinContextRegressionChecks
{
    internal static void Run()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);

        // Passes only when the policy gives None for the current selection; reason completes the
        // failure message.
        static void RequireRejected(BoardViewModel current, string reason) =>
            Require(EditorContextActionPolicy.GetJoinMode(current) == EditorContextJoinMode.None,
                $"Raster Join admitted {reason}.");

        var firstImage = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Reference");
        var rasterStroke = AddSelectedItem(
            board,
            ImageItemViewModel.BoardObjectKind.Image,
            "Brush stroke",
            x: 120);
        // A raster document with no layers is what turns this second image into a raster brush
        // stroke here; its Kind stays Image.
        rasterStroke.RasterDocument = new RasterDocumentViewModel(100, 80, Array.Empty<RasterLayerViewModel>(), null, null, null);
        // Items were marked selected directly, so the board's selection state is refreshed before
        // the policy reads it.
        board.UpdateSelection();

        Require(
            EditorContextActionPolicy.GetJoinMode(board) == EditorContextJoinMode.RasterMerge,
            "Images and raster brush strokes were not admitted by the shared Join policy.");

        foreach (var canArrange in new[] { true, false })
        {
            // Join is expected in the menu even though the runtime passed by Resolve sets CanJoin
            // to false.
            var model = Resolve(board, canArrange);
            Require(
                model.ActionIds.Count(id => id == "board.context.join") == 1,
                "Join must appear exactly once whether or not Quick arrange is promoted.");
            var joinAction = model.Sections
                .SelectMany(section => section.Actions)
                .Single(action => action.Id == "board.context.join");
            Require(joinAction.GestureText == "Ctrl+J", "Join did not advertise its keyboard shortcut.");
            // Built with a no-op command callback; only the resulting item tree is inspected.
            var definition = BoardContextMenuDefinitionFactory.Create(
                model,
                _ => { });
            // With Quick arrange allowed, Join is expected under "Group & Parent"; without it,
            // Join is expected at the top level.
            if (canArrange)
            {
                Require(
                    model.ActionIds.Contains("board.context.arrange"),
                    "Quick arrange was lost while exposing Join.");
                RequireMenuPath(definition.Items, "Group & Parent", "Join selection");
            }
            else
            {
                RequireMenuPath(definition.Items, "Join selection");
            }
        }

        // A locked image and a hidden image must each block Join; each flag is reset before the
        // next check.
        firstImage.Locked = true;
        RequireRejected(board, "a locked image");
        firstImage.Locked = false;
        firstImage.OutlinerVisible = false;
        RequireRejected(board, "a hidden image");
        firstImage.OutlinerVisible = true;

        var folder = new ImageItemViewModel(
            path: string.Empty,
            stamp: default,
            pixelW: 32,
            pixelH: 32,
            isMissing: false,
            isUnsupported: false,
            useTiles: false,
            unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Folder,
            Name = "Image folder",
        };
        board.Add(folder, autoAssignName: false, markDirty: false);
        // Putting the first image into the folder checks that the folder's lock and visibility
        // also block Join for its contents.
        firstImage.FolderId = folder.Id;
        folder.Locked = true;
        RequireRejected(board, "an image inside a locked folder");
        folder.Locked = false;
        folder.OutlinerVisible = false;
        RequireRejected(board, "an image inside a hidden folder");
        folder.OutlinerVisible = true;

        // One vector stroke next to an image must be rejected. Once both items are strokes the
        // mode must be StrokeMerge, and once both are shapes it must be ShapeGroup, so the
        // existing modes are unchanged.
        rasterStroke.Kind = ImageItemViewModel.BoardObjectKind.Stroke;
        RequireRejected(board, "mixed vector strokes and images");
        firstImage.Kind = ImageItemViewModel.BoardObjectKind.Stroke;
        Require(
            EditorContextActionPolicy.GetJoinMode(board) == EditorContextJoinMode.StrokeMerge,
            "Raster Join changed the existing vector-stroke join mode.");

        (firstImage.Kind, rasterStroke.Kind) = (ImageItemViewModel.BoardObjectKind.Shape, ImageItemViewModel.BoardObjectKind.Shape);
        Require(
            EditorContextActionPolicy.GetJoinMode(board) == EditorContextJoinMode.ShapeGroup,
            "Raster Join changed the existing shape join mode.");

        (firstImage.Kind, rasterStroke.Kind) = (ImageItemViewModel.BoardObjectKind.Image, ImageItemViewModel.BoardObjectKind.Image);
        // Deselecting the raster stroke leaves a single selected image, which must not be
        // joinable.
        rasterStroke.IsSelected = false;
        board.UpdateSelection();
        RequireRejected(board, "a single image");

        // Run once with a missing image (false) and once with an unsupported image (true). Each is
        // rejected without a raster document and admitted as RasterMerge once one is assigned,
        // with no selection refresh in between.
        foreach (var loadedWithoutDocument in new[] { false, true })
        {
            var unreadableBoard = new BoardViewModel(loadOutlinerUiPreferences: false);
            AddSelectedItem(unreadableBoard, ImageItemViewModel.BoardObjectKind.Image, "Available");
            var unavailable = AddSelectedItem(
                unreadableBoard,
                ImageItemViewModel.BoardObjectKind.Image,
                "Unavailable",
                isMissing: !loadedWithoutDocument,
                isUnsupported: loadedWithoutDocument);
            unreadableBoard.UpdateSelection();
            Require(
                EditorContextActionPolicy.GetJoinMode(unreadableBoard) == EditorContextJoinMode.None,
                "Join admitted an unavailable image without editable raster content.");
            unavailable.RasterDocument = new RasterDocumentViewModel(
                100,
                80,
                Array.Empty<RasterLayerViewModel>(),
                null,
                null,
                null);
            Require(
                EditorContextActionPolicy.GetJoinMode(unreadableBoard) == EditorContextJoinMode.RasterMerge,
                "Join rejected an image whose raster document provides its content.");
        }
    }

    /// <summary>
    /// Builds a menu model for a context click on an item, with every runtime capability false
    /// except CanArrangeItems.
    /// </summary>
    private static BoardContextMenuModel Resolve(BoardViewModel board, bool canArrange)
    {
        var snapshot = BoardContextSelectionSnapshot.Capture(board, BoardContextTargetKind.Item);
        var runtime = new BoardContextRuntime(
            CanPaste: false,
            CanCreateItems: false,
            CanArrangeItems: canArrange,
            CanNormalizeImages: false,
            CanAlign: false,
            CanDistribute: false,
            CanJoin: false,
            CanRasterize: false,
            CanLock: false,
            CanUnlock: false,
            CanParent: false,
            CanClearParent: false,
            CanPopOut: false,
            IsVideoOpen: false,
            CanPlayVideo: false,
            CanOpenVideo: false,
            CanCopyVideoLink: false,
            CanRefreshVideo: false,
            IsModelOpen: false,
            CanInspectModel: false,
            IsAudioActive: false,
            IsAudioPlaying: false,
            CanPlayAudio: false);
        return BoardContextMenuResolver.Resolve(snapshot, runtime);
    }

    /// <summary>
    /// Creates an item with an empty path and 100 by 80 pixels, adds it without assigning a name or
    /// marking the board dirty, and marks it selected. Callers then call UpdateSelection before
    /// querying the policy.
    /// </summary>
    private static ImageItemViewModel AddSelectedItem(
        BoardViewModel board,
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        double x = 0,
        bool isMissing = false,
        bool isUnsupported = false)
    {
        var item = new ImageItemViewModel(
            path: string.Empty,
            stamp: default,
            pixelW: 100,
            pixelH: 80,
            isMissing: isMissing,
            isUnsupported: isUnsupported,
            useTiles: false,
            unsupportedReason: null)
        {
            Kind = kind,
            Name = name,
            X = x,
        };
        board.Add(item, autoAssignName: false, markDirty: false);
        item.IsSelected = true;
        return item;
    }

    /// <summary>
    /// Walks the menu tree one label at a time, matching each label ordinally at the current level
    /// and then descending into that item's Children. For example ("Group &amp; Parent", "Join
    /// selection") finds the group at the top level, then Join among its children.
    /// </summary>
    private static void RequireMenuPath(IReadOnlyList<EditorContextMenuItem> items, params string[] labels)
    {
        foreach (var label in labels)
        {
            var next = items.FirstOrDefault(item => string.Equals(item.Label, label, StringComparison.Ordinal));
            Require(next is not null, $"Missing menu path: {string.Join(" > ", labels)}.");
            items = next!.Children;
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
