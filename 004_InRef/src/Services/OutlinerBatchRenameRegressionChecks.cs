/*
 * Runs four regression scenarios against the batch-rename methods of BoardViewModel and throws
 * InvalidOperationException from Require at the first expectation that fails. Each scenario builds
 * its own board and adds ImageItemViewModel items inside BeginBulkLoad. It then calls
 * PreviewBatchRenameOutlinerItems, BatchRenameOutlinerItems or TryApplyBatchRenamePlan and checks
 * proposed names, display order, skip flags and applied counts. Items come from the Item helper,
 * which gives each a fresh Guid and an optional outliner sort index; the expected display order
 * follows that index. No state is shared between scenarios, so each one can be read and changed
 * alone.
 */
using InRef.ViewModels;

namespace InRef.Services;

internal static class OutlinerBatchRenameRegressionChecks
{
    /// <summary>
    /// Scenarios run in sequence, and the first failing Require stops the rest from running.
    /// </summary>
    internal static void Run()
    {
        VerifyParentPreviewIsDeterministicAndDetached();
        VerifyObjectTypeCollisionsAreAllocated();
        VerifyExistingNameReplaceAndMissingParentFallback();
        VerifyWhitespaceReplacementAndAcceptedPreview();
    }

    /// <summary>
    /// Checks three things: preview order comes from OutlinerSortIndex and not from selection
    /// order, building a preview leaves live names untouched, and a parent selected together with
    /// its child still gives its current name to the child's plan.
    /// </summary>
    private static void VerifyParentPreviewIsDeterministicAndDetached()
    {
        var board = new BoardViewModel();
        var parent = Item(ImageItemViewModel.BoardObjectKind.Model, "Hero");
        var first = Item(ImageItemViewModel.BoardObjectKind.Text, "Caption A", sortIndex: 10);
        var second = Item(ImageItemViewModel.BoardObjectKind.Text, "Caption B", sortIndex: 20);
        first.ParentId = parent.Id;
        second.ParentId = parent.Id;
        using (board.BeginBulkLoad())
        {
            board.Add(parent);
            board.Add(first);
            board.Add(second);
        }

        var options = new OutlinerBulkRenameOptions
        {
            NameSource = OutlinerBatchRenameNameSource.ParentName,
            Prefix = "SM_",
            Suffix = "_LOD",
            ApplyNumbering = true,
            StartNumber = 2,
            NumberStep = 3,
            NumberPadding = 2,
            NumberSeparator = "_"
        };
        var preview = board.PreviewBatchRenameOutlinerItems([first, second], options);
        // The same two items in reverse selection order must give the same item order, because
        // sort indexes 10 and 20 decide it.
        var reversed = board.PreviewBatchRenameOutlinerItems([second, first], options);
        Require(preview.Select(entry => entry.Item.Id).SequenceEqual(reversed.Select(entry => entry.Item.Id)),
            "Batch rename order changed with selection enumeration order.");
        // Worked example: "SM_" + "Hero" + "_LOD" + separator "_" + the padded number. StartNumber
        // 2 gives "02" for the item with sort 10, and step 3 gives 5, padded to "05", for the item
        // with sort 20.
        Require(preview.Select(entry => entry.ProposedName).SequenceEqual(["SM_Hero_LOD_02", "SM_Hero_LOD_05"]),
            "Parent naming did not apply prefix, suffix, start, step, and padding in display order.");
        Require(first.Name == "Caption A" && second.Name == "Caption B",
            "Generating a Batch Rename preview mutated object names.");
        // The parent is itself a rename target here, so the child's SourceName must be the
        // parent's name taken before any new name is planned.
        var selectedParentPreview = board.PreviewBatchRenameOutlinerItems([parent, first], options);
        Require(selectedParentPreview.Single(entry => entry.Item.Id == first.Id).SourceName == "Hero",
            "A selected child's parent source was not snapshotted before planning the parent's new name.");

        // Applying with the selection reversed must still produce the preview's names and report
        // exactly two changes.
        var renamed = board.BatchRenameOutlinerItems([second, first], options);
        Require(renamed == 2, $"Batch Rename applied {renamed} changes instead of 2.");
        Require(first.Name == "SM_Hero_LOD_02" && second.Name == "SM_Hero_LOD_05",
            "Batch Rename did not apply the detached preview plan.");
    }

    /// <summary>
    /// The item named "Text" already holds the bare object-type name, so uniquified names must
    /// start at the _01 suffix, and the locked item must come back as skipped rather than renamed.
    /// </summary>
    private static void VerifyObjectTypeCollisionsAreAllocated()
    {
        var board = new BoardViewModel();
        var existing = Item(ImageItemViewModel.BoardObjectKind.Text, "Text");
        var first = Item(ImageItemViewModel.BoardObjectKind.Text, "One", sortIndex: 10);
        var second = Item(ImageItemViewModel.BoardObjectKind.Text, "Two", sortIndex: 20);
        var locked = Item(ImageItemViewModel.BoardObjectKind.Text, "Locked");
        locked.Locked = true;
        using (board.BeginBulkLoad())
        {
            board.Add(existing);
            board.Add(first);
            board.Add(second);
            board.Add(locked);
        }

        var options = new OutlinerBulkRenameOptions
        {
            NameSource = OutlinerBatchRenameNameSource.ObjectType,
            EnsureUniqueNames = true
        };
        // The locked item sits in the middle of the selection, yet second is still expected to get
        // Text_02.
        var preview = board.PreviewBatchRenameOutlinerItems([first, locked, second], options);
        Require(preview.Single(entry => entry.Item.Id == first.Id).ProposedName == "Text_01",
            "Object type naming did not avoid an existing name collision.");
        Require(preview.Single(entry => entry.Item.Id == second.Id).ProposedName == "Text_02",
            "Object type naming did not allocate deterministic sibling suffixes.");
        Require(preview.Single(entry => entry.Item.Id == locked.Id).IsSkipped,
            "Batch Rename preview did not mark a locked target as skipped.");
    }

    /// <summary>
    /// Checks that Find/Replace on the existing name ignores case ("WHEEL" matches "wheel_LOD"),
    /// and that parent-name sourcing keeps the current name when the parent id resolves to no item.
    /// </summary>
    private static void VerifyExistingNameReplaceAndMissingParentFallback()
    {
        var board = new BoardViewModel();
        var child = Item(ImageItemViewModel.BoardObjectKind.Image, "wheel_LOD");
        var orphan = Item(ImageItemViewModel.BoardObjectKind.Image, "Orphan");
        // A new random Guid that no board item has, so the parent lookup is bound to fail.
        orphan.ParentId = Guid.NewGuid();
        using (board.BeginBulkLoad())
        {
            board.Add(child);
            board.Add(orphan);
        }

        var replacePreview = board.PreviewBatchRenameOutlinerItems([child], new OutlinerBulkRenameOptions
        {
            FindText = "WHEEL",
            ReplaceText = "Tyre"
        });
        Require(replacePreview.Single().ProposedName == "Tyre_LOD",
            "Existing-name replacement was not case insensitive.");

        var parentPreview = board.PreviewBatchRenameOutlinerItems([orphan], new OutlinerBulkRenameOptions
        {
            NameSource = OutlinerBatchRenameNameSource.ParentName
        });
        Require(parentPreview.Single().ProposedName == "Orphan",
            "Parent naming did not fall back to the existing name for a missing parent.");
    }

    /// <summary>
    /// Checks literal-space replacement and that a plan becomes stale when its source name changes
    /// after the preview.
    /// </summary>
    private static void VerifyWhitespaceReplacementAndAcceptedPreview()
    {
        var board = new BoardViewModel();
        var item = Item(ImageItemViewModel.BoardObjectKind.Group, "Front Wheel");
        board.Add(item);
        var options = new OutlinerBulkRenameOptions { FindText = " ", ReplaceText = "_" };
        var preview = board.PreviewBatchRenameOutlinerItems([item], options);
        Require(preview.Single().ProposedName == "Front_Wheel", "Batch Rename did not replace literal spaces.");

        // Renaming the item after the preview must make TryApplyBatchRenamePlan return false,
        // report 0 applied and leave "Rear Wheel" as it is.
        item.Name = "Rear Wheel";
        Require(!board.TryApplyBatchRenamePlan(preview, ensureUniqueNames: true, out var staleApplied) && staleApplied == 0
            && item.Name == "Rear Wheel",
            "Batch Rename applied a preview after its source name changed.");
        // A new preview taken from the current name "Rear Wheel" must apply cleanly and give
        // "Rear_Wheel".
        var refreshed = board.PreviewBatchRenameOutlinerItems([item], options);
        Require(board.TryApplyBatchRenamePlan(refreshed, ensureUniqueNames: true, out var applied) && applied == 1
            && item.Name == "Rear_Wheel",
            "Batch Rename did not apply the accepted refreshed preview.");
    }

    /// <summary>
    /// Builds a test item with a fresh Guid, so ParentId links and Id lookups match exactly one
    /// item; only kind, name and sort index vary between scenarios.
    /// </summary>
    private static ImageItemViewModel Item(ImageItemViewModel.BoardObjectKind kind, string name, int? sortIndex = null)
        => new("", default, 32, 32, false, false, false, null)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
            OutlinerSortIndex = sortIndex
        };

    /// <summary>
    /// Turns a failed expectation into an InvalidOperationException that carries the scenario's
    /// message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
