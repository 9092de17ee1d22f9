/*
 * Runs self-contained regression checks against the board view model and its input policies. Most
 * checks build a fresh BoardViewModel without loading Outliner UI preferences, add items inside a
 * bulk-load scope, then mutate items or the board and assert what the selection, Outliner rows,
 * warnings and command policies expose. Each expectation goes through Require, which throws
 * InvalidOperationException. The first failed expectation therefore aborts Run, and the checks
 * after it never execute. The concerns are ancestor-lock enforcement, Select All eligibility,
 * selection mirroring, duplicate-name counting, incremental row reuse and pointer-button
 * ownership.
 */
using System;
using System.Linq;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardInputPolicyRegressionChecks
{
    /// <summary>
    /// The local checks share no board or items, so their order only decides which failure surfaces
    /// first. A throw from any one of them skips every call after it.
    /// </summary>
    internal static void Run()
    {
        VerifyInheritedLocksGuardOutlinerMutations();
        OutlinerBatchRenameRegressionChecks.Run();
        VerifySelectAllReplacesSelectionAndHonorsPolicy();
        VerifySelectionQueriesFollowProjectionAndRemoval();
        VerifyDuplicateWarningsFollowNameAndMembershipChanges();
        VerifySmallHierarchyEditsPreserveOutlinerRows();
        VerifyPointerGestureOwnership();
    }

    /// <summary>
    /// The folder alone is locked, and the text item and both strokes are tied to it only through
    /// FolderId. Whatever blocks them here must come from the ancestor lock. The root-level
    /// "Unlocked" item is the control that must still be editable.
    /// </summary>
    private static void VerifyInheritedLocksGuardOutlinerMutations()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var lockedFolder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Locked folder");
        lockedFolder.Locked = true;
        var inheritedLocked = NewItem(ImageItemViewModel.BoardObjectKind.Text, "Inherited locked");
        inheritedLocked.FolderId = lockedFolder.Id;
        var unlocked = NewItem(ImageItemViewModel.BoardObjectKind.Text, "Unlocked");
        var firstStroke = NewItem(ImageItemViewModel.BoardObjectKind.Stroke, "Locked stroke A");
        var secondStroke = NewItem(ImageItemViewModel.BoardObjectKind.Stroke, "Locked stroke B");
        firstStroke.FolderId = lockedFolder.Id;
        secondStroke.FolderId = lockedFolder.Id;
        // The rows are read only after the using block has ended the bulk load, so the row lookup
        // relies on the projection existing by then.
        using (board.BeginBulkLoad())
        {
            board.Add(lockedFolder);
            board.Add(inheritedLocked);
            board.Add(unlocked);
            board.Add(firstStroke);
            board.Add(secondStroke);
        }

        var row = board.OutlinerRows.First(row => row.Item.Id == inheritedLocked.Id);
        board.BeginOutlinerRename(row);
        Require(board.OutlinerRenamingItemId is null,
            "An item under a locked folder entered Outliner rename mode.");

        // Unlocking the folder lets rename mode start. The lock is then restored before commit, so
        // the commit must fail on its own lock check rather than trust the earlier one.
        lockedFolder.Locked = false;
        board.BeginOutlinerRename(row);
        Require(board.OutlinerRenamingItemId == inheritedLocked.Id,
            "The unlocked control item did not enter Outliner rename mode.");

        lockedFolder.Locked = true;
        board.CommitOutlinerRename("Bypassed lock");
        Require(board.OutlinerRenamingItemId is null &&
                inheritedLocked.Name == "Inherited locked",
            "Outliner rename did not revalidate an ancestor lock at commit.");

        // The batch rename gets the locked child and the control with the prefix "Batch ". Only
        // one item may change, turning "Unlocked" into "Batch Unlocked".
        int renamed = board.BatchRenameOutlinerItems(
            [inheritedLocked, unlocked],
            new OutlinerBulkRenameOptions { Prefix = "Batch " });
        Require(renamed == 1,
            $"Batch Rename changed {renamed} items instead of only the unlocked item.");
        Require(inheritedLocked.Name == "Inherited locked",
            "Batch Rename changed an inherited-locked item.");
        Require(unlocked.Name == "Batch Unlocked",
            "Batch Rename did not change the unlocked control item.");

        // Selection is driven by setting IsSelected on items, followed by UpdateSelection so the
        // board picks up the flags before the policy queries run.
        board.ClearSelection();
        inheritedLocked.IsSelected = true;
        board.UpdateSelection();
        Require(EditorContextActionPolicy.GetSingleRasterizableSelectionItem(board) is null,
            "Rasterize admitted an item protected by an ancestor lock.");

        // A later check shows two selected strokes give StrokeMerge, so None here can only come
        // from the inherited lock.
        board.ClearSelection();
        firstStroke.IsSelected = true;
        secondStroke.IsSelected = true;
        board.UpdateSelection();
        Require(EditorContextActionPolicy.GetJoinMode(board) is EditorContextJoinMode.None,
            "Join admitted items protected by an ancestor lock.");
    }

    /// <summary>
    /// Four candidates cover the exclusions: an image marked not Outliner-selectable, an
    /// Outliner-hidden image, and a folder, beside one plain image. The hidden and non-selectable
    /// items and a link start out selected, so a count of exactly one proves Select All replaces
    /// the old selection instead of adding to it.
    /// </summary>
    private static void VerifySelectAllReplacesSelectionAndHonorsPolicy()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var visible = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Visible");
        var locked = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Not selectable");
        locked.OutlinerSelectable = false;
        var hidden = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Hidden");
        hidden.OutlinerVisible = false;
        var folder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Folder");
        using (board.BeginBulkLoad())
        {
            board.Add(visible);
            board.Add(locked);
            board.Add(hidden);
            board.Add(folder);
        }
        hidden.IsSelected = true;
        locked.IsSelected = true;
        // The link connects the visible and non-selectable items, and SetPrimaryLinkSelection
        // makes it the board's SelectedLink. Select All must clear both the flag and that
        // reference.
        var link = new BoardLinkViewModel
        {
            FromId = visible.Id,
            ToId = locked.Id,
            IsSelected = true
        };
        board.AddLink(link);
        board.SetPrimaryLinkSelection(link);
        board.UpdateSelection();

        int selected = BoardSelectionPolicy.SelectAllVisibleSelectableCanvasItems(board);
        Require(selected == 1,
            $"Select All admitted {selected} items instead of one eligible canvas item.");
        Require(visible.IsSelected,
            "Select All omitted the visible selectable canvas item.");
        Require(!locked.IsSelected,
            "Select All selected an effectively non-selectable item.");
        Require(!hidden.IsSelected,
            "Select All retained a previously selected hidden item.");
        Require(!folder.IsSelected,
            "Select All selected an Outliner-only folder.");
        Require(!link.IsSelected && board.SelectedLink is null,
            "Select All retained a previous link selection.");
    }

    /// <summary>
    /// Covers how Outliner row selection tracks board selection through bulk load, folder collapse,
    /// search filtering, batch selection order, removal and Clear.
    /// </summary>
    private static void VerifySelectionQueriesFollowProjectionAndRemoval()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var folder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Folder");
        var childStroke = NewItem(ImageItemViewModel.BoardObjectKind.Stroke, "Child stroke");
        childStroke.FolderId = folder.Id;
        // The child is selected before it joins the board, inside the bulk load, so the first
        // assertion proves preselected items still count for commands.
        childStroke.IsSelected = true;
        var rootStroke = NewItem(ImageItemViewModel.BoardObjectKind.Stroke, "Root stroke");

        using (board.BeginBulkLoad())
        {
            board.Add(folder);
            board.Add(childStroke);
            board.Add(rootStroke);
        }
        Require(ReferenceEquals(EditorContextActionPolicy.GetSingleRasterizableSelectionItem(board), childStroke),
            "A preselected item added during bulk load was omitted from command selection.");

        var selectedRow = board.GetSelectedOutlinerRows().Single();
        Require(ReferenceEquals(selectedRow.Item, childStroke),
            "The selected projected child was omitted.");
        // Collapsing hides the child's row but must not drop it from SelectedItems. Outliner
        // selection may only ever contain rows that are actually projected.
        folder.OutlinerExpanded = false;
        Require(!board.GetSelectedOutlinerRows().Any() && board.SelectedItems.Contains(childStroke),
            "Collapsing a folder changed board selection or exposed its hidden child in Outliner selection.");
        // Expanding rebuilds the child's row. The selected row must be the new instance present in
        // OutlinerRows, not the one captured before the collapse.
        folder.OutlinerExpanded = true;
        var rebuiltRow = board.GetSelectedOutlinerRows().Single();
        Require(!ReferenceEquals(rebuiltRow, selectedRow) && board.OutlinerRows.Contains(rebuiltRow),
            "Selection mirroring retained a disposed row after projection rebuild.");

        // The search "Root stroke" filters out the child row, yet Join must still see both
        // selected strokes and report StrokeMerge. Filters affect only Outliner rows, not command
        // selection.
        board.OutlinerSearchText = "Root stroke";
        Require(!board.GetSelectedOutlinerRows().Any() && board.SelectedItems.Contains(childStroke),
            "A search-hidden child leaked into Outliner selection or lost board selection.");
        rootStroke.IsSelected = true;
        Require(ReferenceEquals(board.GetSelectedOutlinerRows().Single().Item, rootStroke),
            "Filtered selection did not resolve the visible selected root.");
        Require(EditorContextActionPolicy.GetJoinMode(board) is EditorContextJoinMode.StrokeMerge,
            "A search filter incorrectly excluded a selected board item from Join.");
        board.ClearOutlinerSearch();

        // Projection order is folder, child, root, and the batch selects root first and child
        // second, the reverse of that order. GetSelectedOutlinerRows must still list them in
        // OutlinerRows order.
        using (board.BeginSelectionUpdateBatch())
        {
            board.ClearSelection();
            rootStroke.IsSelected = true;
            childStroke.IsSelected = true;
        }
        var selectedIds = board.GetSelectedOutlinerRows().Select(row => row.Item.Id);
        var projectedIds = board.OutlinerRows.Where(row => row.Item.IsSelected).Select(row => row.Item.Id);
        Require(selectedIds.SequenceEqual(projectedIds),
            "Outliner selection order changed when items were selected in reverse projection order.");

        // Removing the selected child must drop it from both the row selection and the rasterize
        // candidate, leaving only the root stroke.
        board.Remove(childStroke);
        Require(ReferenceEquals(board.GetSelectedOutlinerRows().Single().Item, rootStroke) &&
                ReferenceEquals(EditorContextActionPolicy.GetSingleRasterizableSelectionItem(board), rootStroke),
            "Removing a selected item left stale row or command selection state.");

        board.Clear();
        Require(!board.GetSelectedOutlinerRows().Any() &&
                EditorContextActionPolicy.GetJoinMode(board) is EditorContextJoinMode.None &&
                EditorContextActionPolicy.GetSingleRasterizableSelectionItem(board) is null,
            "Clearing the board retained stale command or Outliner selection state.");
    }

    /// <summary>
    /// Names are compared after trimming and ignoring case, so " Shared name " and "shared NAME"
    /// form one pair. The count includes the item itself. A lone name counts 1, and an item no
    /// longer on a cleared board counts 0.
    /// </summary>
    private static void VerifyDuplicateWarningsFollowNameAndMembershipChanges()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var first = NewItem(ImageItemViewModel.BoardObjectKind.Text, " Shared name ");
        var second = NewItem(ImageItemViewModel.BoardObjectKind.Text, "shared NAME");
        using (board.BeginBulkLoad())
        {
            board.Add(first);
            board.Add(second);
        }
        Require(board.GetOutlinerDuplicateNameCount(first) == 2 &&
                board.GetOutlinerWarningToolTip(second).Contains("Duplicate name (2)", StringComparison.Ordinal),
            "Duplicate warnings lost whitespace/case normalization.");

        second.Name = "Different";
        Require(board.GetOutlinerDuplicateNameCount(first) == 1 &&
                !board.HasOutlinerDuplicateNameIssue(second),
            "Renaming retained stale duplicate warnings.");
        second.Name = "SHARED NAME";
        Require(board.GetOutlinerDuplicateNameCount(first) == 2,
            "Renaming did not restore duplicate warnings.");
        board.Remove(second);
        Require(board.GetOutlinerDuplicateNameCount(first) == 1,
            "Removal retained a duplicate name.");
        board.Add(second);
        Require(board.GetOutlinerDuplicateNameCount(first) == 2,
            "Re-adding a name did not refresh duplicate warnings.");
        // With Name emptied, the display name comes from TextContent. Setting it to "Shared name"
        // must re-form the pair, and changing it must break the pair again.
        second.Name = string.Empty;
        second.TextContent = "Shared name";
        Require(board.GetOutlinerDuplicateNameCount(first) == 2,
            "A content-derived display name was omitted from duplicate warnings.");
        second.TextContent = "Changed text";
        Require(board.GetOutlinerDuplicateNameCount(first) == 1,
            "A display-name change retained stale duplicate warnings.");

        board.Clear();
        Require(board.GetOutlinerDuplicateNameCount(first) == 0,
            "Clearing the board retained cached names.");
        board.Add(first);
        Require(board.GetOutlinerDuplicateNameCount(first) == 1,
            "Reusing a cleared board retained stale counts.");
        board.Clear();
    }

    /// <summary>
    /// Adds 128 flat text items, then makes item 63 a child of item 64 through ParentId. The check
    /// expects the Outliner to patch only the affected rows. Every other row must remain the same
    /// instance captured by Id beforehand.
    /// </summary>
    private static void VerifySmallHierarchyEditsPreserveOutlinerRows()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        using (board.BeginBulkLoad())
            for (int index = 0; index < 128; index++)
                board.Add(NewItem(ImageItemViewModel.BoardObjectKind.Text, $"Item {index}"));

        var originalRows = board.OutlinerRows.ToDictionary(row => row.Item.Id);
        var moved = board.Items[63];
        var parent = board.Items[64];
        int resets = 0;
        // Only Reset notifications are counted. Add, remove or move notifications from the
        // incremental update are allowed, but any full reset fails the check.
        board.OutlinerRows.CollectionChanged += (_, args) =>
        {
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                resets++;
        };
        // The moved item is selected first, so its primary selection must survive the row update
        // and point at the moved item's current row.
        board.ReplaceSelectionWithSingleItem(moved);
        moved.ParentId = parent.Id;
        var movedRow = board.OutlinerRows.Single(row => ReferenceEquals(row.Item, moved));
        Require(movedRow.Depth == 1 &&
                board.OutlinerRows.Single(row => ReferenceEquals(row.Item, parent)).HasChildren,
            "Incremental Outliner projection did not update parent disclosure and child indentation.");
        Require(board.OutlinerRows
                .Where(row => !ReferenceEquals(row.Item, moved) && !ReferenceEquals(row.Item, parent))
                .All(row => ReferenceEquals(row, originalRows[row.Item.Id])),
            "A small hierarchy edit replaced unrelated Outliner rows.");
        Require(resets == 0 && moved.IsSelected && ReferenceEquals(board.SelectedOutlinerRow, movedRow),
            "A small hierarchy edit reset the entire list or lost its primary selection.");

        // Renaming a root item must update its DisplayName in place. The old row object stays in
        // OutlinerRows and no reset is raised.
        var renamed = board.OutlinerRows.Single(row => ReferenceEquals(row.Item, board.Items[0]));
        renamed.Item.Name = "Renamed";
        Require(board.OutlinerRows.Contains(renamed) &&
                renamed.Item.DisplayName == "Renamed" && resets == 0,
            "A simple rename discarded a reusable row or reset the list.");

        // Clearing ParentId must return the moved row to depth 0 and drop the parent's
        // HasChildren, still with zero resets.
        moved.ParentId = null;
        Require(board.OutlinerRows.Single(row => ReferenceEquals(row.Item, moved)).Depth == 0 &&
                !board.OutlinerRows.Single(row => ReferenceEquals(row.Item, parent)).HasChildren &&
                resets == 0,
            "Detaching a child did not restore the flat projection incrementally.");
        board.Clear();
    }

    /// <summary>
    /// The first argument is the button that owns the gesture, the second the button being
    /// released. Only a matching pair ends the gesture, for a left-owned gesture and a middle-owned
    /// pan alike.
    /// </summary>
    private static void VerifyPointerGestureOwnership()
    {
        Require(BoardPointerGesturePolicy.IsOwnerRelease(System.Windows.Input.MouseButton.Left,
                System.Windows.Input.MouseButton.Left),
            "A left-owned gesture did not recognize its owner release.");
        Require(!BoardPointerGesturePolicy.IsOwnerRelease(System.Windows.Input.MouseButton.Left,
                System.Windows.Input.MouseButton.Right),
            "A right-button release finalized a left-owned gesture.");
        Require(BoardPointerGesturePolicy.IsOwnerRelease(System.Windows.Input.MouseButton.Middle,
                System.Windows.Input.MouseButton.Middle),
            "A middle-owned pan did not recognize its owner release.");
        Require(!BoardPointerGesturePolicy.IsOwnerRelease(System.Windows.Input.MouseButton.Middle,
                System.Windows.Input.MouseButton.Left),
            "A left-button release finalized a middle-owned pan.");
    }

    /// <summary>
    /// Each call gets a new Guid, so items never collide on Id even when their names match. The
    /// constructor receives the same fixed arguments every time, and only Kind and Name vary
    /// between items.
    /// </summary>
    private static ImageItemViewModel NewItem(ImageItemViewModel.BoardObjectKind kind, string name) =>
        new("", default, 32, 32, false, false, false, null)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name
        };

    /// <summary>
    /// Throws InvalidOperationException with the given message when the condition is false, which
    /// is how every check reports failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
