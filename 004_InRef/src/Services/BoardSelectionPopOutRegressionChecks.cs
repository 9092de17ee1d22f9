/*
 * Checks BoardSelectionPopOutResolver against real BoardViewModel instances without rendering
 * anything. One check builds a small hierarchy of group, frame, folder, images and text to test
 * nesting, Z order, Outliner-folder visibility, membership by object, and eligibility driven by
 * selection. The other loads 10,000 selected images to test ordering, de-duplication and early
 * exit at scale. Each check clears its board in a finally block. FirstSelectionOnly throws if read
 * past its first element, which shows that HasVisibleImage stops early.
 */
using System.Collections.Generic;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Non-rendering regression coverage for the shared board selection expansion
/// used by pop-out commands and the preview's explicit-object filter.
/// </summary>
internal static class BoardSelectionPopOutRegressionChecks {
    internal static void Run() {
        VerifyHierarchyVisibilityAndMembership();
        VerifyTenThousandImages();
    }

    private static void VerifyHierarchyVisibilityAndMembership() {
        var board = new BoardViewModel(false);
        try {
            // Frame, hidden and text are children of group, and nested and hiddenFolderChild are
            // children of frame. Nested is also placed in folder through FolderId. The Z values
            // are nested 1, hidden 2 and hiddenFolderChild 3.
            var group = NewItem(ImageItemViewModel.BoardObjectKind.Group);
            var frame = NewItem(ImageItemViewModel.BoardObjectKind.Frame, 0, group);
            var folder = NewItem(ImageItemViewModel.BoardObjectKind.Folder);
            var hidden = NewItem(ImageItemViewModel.BoardObjectKind.Image, 2, group);
            var nested = NewItem(ImageItemViewModel.BoardObjectKind.Image, 1, frame);
            nested.FolderId = folder.Id;
            var hiddenFolderChild = NewItem(ImageItemViewModel.BoardObjectKind.Image, 3, frame);
            hiddenFolderChild.OutlinerVisible = false;
            var text = NewItem(ImageItemViewModel.BoardObjectKind.Text, parent: group);

            // Outliner rebuild and item notifications are deferred until the using block is
            // disposed, so every resolver call below sees the finished board.
            using (board.BeginBulkLoad(deferOutlinerRebuild: true, deferItemNotifications: true)) {
                foreach (var item in new[] { group, frame, folder, hidden, nested, hiddenFolderChild, text })
                    board.Add(item, markDirty: false, autoAssignName: false);
            }

            // Group reaches frame, hidden and text, and frame reaches nested and
            // hiddenFolderChild. Text is not an image and hiddenFolderChild has OutlinerVisible
            // false, so both drop out. Nested is reached three ways but appears once, and the
            // result is ordered by Z as 1 then 2.
            Require(
                BoardSelectionPopOutResolver.Resolve(board, new[] { group, frame, hidden, nested, text })
                    .SequenceEqual(new[] { nested, hidden }),
                "Nested groups/frames must resolve visible images once, in Z order.");

            // A hidden Outliner folder remains an ancestor, so its descendant images
            // must not escape into a board-level pop-out selection.
            folder.OutlinerVisible = false;
            Require(
                BoardSelectionPopOutResolver.Resolve(board, new[] { group }).SequenceEqual(new[] { hidden }),
                "Images under a hidden Outliner folder must not enter a pop-out selection.");
            // Folder visibility is restored before the membership checks.
            folder.OutlinerVisible = true;

            // The clone carries hidden's Id but is never added to the board, so matching must be
            // by object, not by Id.
            var clone = NewItem();
            clone.Id = hidden.Id;
            Require(
                BoardSelectionPopOutResolver.Resolve(board, new[] { clone }).Count == 0,
                "A detached image sharing a board image's ID must not pass object membership.");
            // Both calls must return false, even the one whose later entry is a real board image.
            Require(
                !BoardSelectionPopOutResolver.HasVisibleImage(board, new[] { clone })
                    && !BoardSelectionPopOutResolver.HasVisibleImage(board, new[] { clone, hidden }),
                "Explicit command eligibility must preserve detached membership and duplicate-ID traversal semantics.");
            // Only group is yielded before the sequence throws. The call must therefore find a
            // visible image inside group and return without reading further.
            Require(
                BoardSelectionPopOutResolver.HasVisibleImage(board, FirstSelectionOnly(group)),
                "An explicit group context must stop at its first eligible descendant.");

            // Removing hidden leaves nested as the only candidate image under group for the
            // selection checks below.
            board.Remove(hidden, markDirty: false);
            Require(
                BoardSelectionPopOutResolver.Resolve(board, new[] { hidden }).Count == 0,
                "A removed image must not survive a subsequent pop-out resolution.");
            Require(
                BoardSelectionPopOutResolver.Resolve(board, Array.Empty<ImageItemViewModel>()).Count == 0,
                "An empty selection must remain empty.");

            // The overloads without a selection argument read the board's own selection, and
            // nothing is selected yet.
            Require(
                !BoardSelectionPopOutResolver.HasVisibleImage(board),
                "An empty board selection must disable pop-out commands.");
            text.IsSelected = true;
            Require(
                !BoardSelectionPopOutResolver.HasVisibleImage(board),
                "Selecting only a non-image must not enable pop-out commands.");
            group.IsSelected = true;
            Require(
                BoardSelectionPopOutResolver.HasVisibleImage(board),
                "A selected group with a nested visible image must enable pop-out commands.");
            // With group selected, hidden has been removed, nested is hidden by its folder, and
            // hiddenFolderChild is not visible, so no eligible image remains.
            folder.OutlinerVisible = false;
            Require(
                !BoardSelectionPopOutResolver.HasVisibleImage(board),
                "A selected group containing only hidden images must disable pop-out commands.");
            group.IsSelected = false;
            nested.IsSelected = true;
            Require(
                !BoardSelectionPopOutResolver.HasVisibleImage(board),
                "A selected image hidden by its Outliner folder must disable pop-out commands.");
            folder.OutlinerVisible = true;
            Require(
                BoardSelectionPopOutResolver.HasVisibleImage(board),
                "Restoring the selected image's folder visibility must enable pop-out commands.");
        } finally {
            // Clearing in finally keeps a failed check from leaving items on the board.
            board.Clear();
        }
    }

    private static void VerifyTenThousandImages() {
        var board = new BoardViewModel(false);
        try {
            ImageItemViewModel[] expected;
            using (board.BeginBulkLoad(deferOutlinerRebuild: true, deferItemNotifications: true)) {
                // Deliberately descending Z, with every image selected.
                for (int i = 0; i < 10_000; i++) {
                    var image = NewItem(z: 10_000 - i);
                    image.IsSelected = true;
                    board.Add(image, markDirty: false, autoAssignName: false);
                }
            }

            // Sorted by ascending Z, expected[0] is the last image added, with Z 1.
            expected = board.Items.OrderBy(item => item.Z).ToArray();
            Require(
                BoardSelectionPopOutResolver.HasVisibleImage(board),
                "Selecting 10,000 visible images must enable pop-out commands.");
            // Only expected[0] may be read before the sequence throws.
            Require(
                BoardSelectionPopOutResolver.HasVisibleImage(board, FirstSelectionOnly(expected[0])),
                "Explicit image eligibility must not consume the rest of a large selection.");

            Require(
                BoardSelectionPopOutResolver.Resolve(board).SequenceEqual(expected),
                "Select-all must retain all 10,000 image references in Z order.");
            // Concat passes 20,000 entries, each image twice, and the result must be the same
            // 10,000 images.
            Require(
                BoardSelectionPopOutResolver.Resolve(board, board.Items.Concat(board.Items)).SequenceEqual(expected),
                "Repeated selections must not duplicate any of 10,000 images.");
            // Resolving must leave every IsSelected flag set.
            Require(
                board.Items.All(item => item.IsSelected),
                "Resolving a large pop-out selection must preserve board selection state.");
        } finally {
            board.Clear();
        }
    }

    private static IEnumerable<ImageItemViewModel> FirstSelectionOnly(ImageItemViewModel item) {
        yield return item;
        throw new InvalidOperationException("Pop-out eligibility unnecessarily consumed later selection items.");
    }

    /// <summary>
    /// Builds a detached 32 by 32 item without tiles. ParentId stays null when no parent is given.
    /// </summary>
    private static ImageItemViewModel NewItem(
        ImageItemViewModel.BoardObjectKind kind = ImageItemViewModel.BoardObjectKind.Image,
        int z = 0,
        ImageItemViewModel? parent = null) =>
        new(path: "", default, 32, 32, false) {
            Kind = kind,
            Name = "Pop-out fixture",
            Z = z,
            ParentId = parent?.Id
        };

    private static void Require(bool condition, string message) {
        if (!condition) throw new InvalidOperationException(message);
    }
}
