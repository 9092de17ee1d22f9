/*
 * Checks that failed history operations leave no partial state. One check drives
 * HistoryStackTransition.TryApply with a rejecting predicate, a throwing predicate and an
 * accepting one, and compares both stacks after each. The other check gives
 * MainViewModel.ApplyHistoryDocument a document containing a null item and requires the board to
 * keep its earlier sentinel object.
 */
namespace InRef.Services;

using InRef.Models;
using InRef.ViewModels;

internal static class HistoryFailureAtomicityRegressionChecks
{
    internal static void Run()
    {
        VerifyStacksAreUnchangedWhenApplyFails();
        VerifyMalformedRestoreRollsBackBoard();
    }

    private static void VerifyStacksAreUnchangedWhenApplyFails()
    {
        var source = new List<string> { "target" };
        var destination = new List<string> { "existing" };

        // A predicate that returns false must make TryApply return false and leave both lists
        // exactly as they were.
        Require(!HistoryStackTransition.TryApply(source, destination, "current", 4, _ => false),
            "A rejected history target was reported as applied.");
        Require(source.SequenceEqual(new[] { "target" }) &&
            destination.SequenceEqual(new[] { "existing" }),
            "A rejected history target consumed or rewrote a stack.");

        // Only the injected InvalidOperationException is caught here. The stack comparison that
        // follows is the real assertion.
        try
        {
            HistoryStackTransition.TryApply<string>(
                source,
                destination,
                "current",
                4,
                _ => throw new InvalidOperationException("Injected apply failure"));
        }
        catch (InvalidOperationException)
        {
            // The stack transaction must have no side effects before the
            // exception propagates.
        }
        Require(source.SequenceEqual(new[] { "target" }) &&
            destination.SequenceEqual(new[] { "existing" }),
            "An exception while applying history consumed or rewrote a stack.");

        // An accepted transition is traced by the next check. "target" leaves the source, so the
        // source count becomes 0, and "current" is appended after "existing" in the destination.
        Require(HistoryStackTransition.TryApply(source, destination, "current", 2, _ => true),
            "A successful history transition was rejected.");
        Require(source.Count == 0 && destination.SequenceEqual(new[] { "existing", "current" }),
            "A successful history transition did not commit the expected stacks.");
    }

    private static void VerifyMalformedRestoreRollsBackBoard()
    {
        using var viewModel = new MainViewModel(true, true);
        viewModel.Board.Clear();
        // A text object with a known id, name and content, used as the board state that a failed
        // restore must preserve.
        var sentinel = new ImageItemViewModel(string.Empty, default, 48, 32, false, false, false)
        {
            Id = Guid.NewGuid(),
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            Name = "Rollback sentinel",
            TextContent = "Keep me"
        };
        viewModel.Board.Add(sentinel, markDirty: false, autoAssignName: false);

        // A single null item makes the document malformed, so the restore fails while reading
        // items.
        var malformedDocument = new BoardDocument
        {
            Items = new List<BoardDocument.BoardItemDto> { null! }
        };

        Require(!viewModel.ApplyHistoryDocument(malformedDocument, string.Empty),
            "A malformed history document was reported as restored.");
        // SingleOrDefault also throws if the restore left duplicate copies of the sentinel, so
        // duplicates fail the check as well.
        var restored = viewModel.Board.Items.SingleOrDefault(item => item.Id == sentinel.Id);
        Require(restored != null &&
            string.Equals(restored.Name, sentinel.Name, StringComparison.Ordinal) &&
            string.Equals(restored.TextContent, sentinel.TextContent, StringComparison.Ordinal),
            "A failed history restore did not roll the board back to its pre-restore snapshot.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
