/*
 * Copies one board item's transferable style and pastes it onto a selection, keeping a separate
 * clipboard for each main view model. Every paste path first narrows the given targets to
 * distinct, non-null items still on the board, then drops any the outliner treats as locked. Copy
 * and paste report their outcome through the view model's status text. Paste also wraps its
 * changes in history commits and returns the clipboard's change counts.
 */
using InRef.Foundation;
using InRef.Systems.Boards.Application;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
}

internal static class BoardItemStyleClipboardCommands
{
    /// <summary>
    /// Keys are held weakly, so a clipboard lasts only as long as its view model. GetValue creates
    /// it on first use.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MainViewModel, BoardItemStyleClipboard> Clipboards = new();

    internal static bool CanCopyBoardItemStyle(this MainViewModel viewModel, ImageItemViewModel source) =>
        GetClipboard(viewModel).CanCopy(source);

    internal static bool CanPasteBoardItemStyle(
        this MainViewModel viewModel,
        IEnumerable<ImageItemViewModel> targets) =>
        GetClipboard(viewModel).CanPasteTo(GetUnlockedCurrentTargets(viewModel, targets));

    internal static bool CopyBoardItemStyle(this MainViewModel viewModel, ImageItemViewModel source)
    {
        var clipboard = GetClipboard(viewModel);
        if (!clipboard.Copy(source))
        {
            viewModel.StatusText = "This object has no transferable style.";
            return false;
        }

        viewModel.StatusText = $"Copied style from '{clipboard.SourceDisplayName}'.";
        return true;
    }

    internal static BoardItemStylePasteResult PasteBoardItemStyle(
        this MainViewModel viewModel,
        IEnumerable<ImageItemViewModel> targets)
    {
        var clipboard = GetClipboard(viewModel);
        if (!clipboard.HasStyle)
        {
            viewModel.StatusText = "Copy an object's style before pasting style.";
            // The default result reports zero changed and zero compatible targets.
            return default;
        }

        var currentTargets = GetCurrentTargets(viewModel, targets);
        var unlockedTargets = currentTargets
            .Where(target => !viewModel.Board.IsOutlinerEffectivelyLocked(target))
            .ToList();
        // Committing before the paste keeps any pending gesture separate from the paste. The
        // second commit runs only when something changed.
        viewModel.CommitBoardGestureHistory();
        var result = clipboard.PasteTo(unlockedTargets);
        // Messages are chosen in priority order. For example, with three targets, one locked and
        // the other two incompatible, ChangedCount and CompatibleCount are 0 and 3 > 2, so the
        // locked message is shown.
        if (result.ChangedCount > 0)
        {
            viewModel.CommitBoardGestureHistory();
            viewModel.StatusText = result.ChangedCount == 1
                ? "Pasted style to 1 object."
                : $"Pasted style to {result.ChangedCount} objects.";
        }
        else if (result.CompatibleCount > 0)
        {
            viewModel.StatusText = "The compatible selection already matches the copied style.";
        }
        else if (currentTargets.Count > unlockedTargets.Count)
        {
            viewModel.StatusText = "Paste Style skipped the locked selection.";
        }
        else
        {
            viewModel.StatusText = $"The copied {clipboard.SourceKindLabel.ToLowerInvariant()} style is not compatible with this selection.";
        }

        return result;
    }

    private static BoardItemStyleClipboard GetClipboard(MainViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        return Clipboards.GetValue(
            viewModel,
            _ => new BoardItemStyleClipboard());
    }

    private static List<ImageItemViewModel> GetUnlockedCurrentTargets(
        MainViewModel viewModel,
        IEnumerable<ImageItemViewModel> targets) =>
        GetCurrentTargets(viewModel, targets)
            .Where(target => !viewModel.Board.IsOutlinerEffectivelyLocked(target))
            .ToList();

    private static List<ImageItemViewModel> GetCurrentTargets(
        MainViewModel viewModel,
        IEnumerable<ImageItemViewModel> targets)
    {
        if (targets is null)
        {
            // A null sequence yields no targets instead of throwing.
            return [];
        }

        // The hash set gives quick membership tests. Null targets and targets no longer on the
        // board are dropped, and duplicates collapse to one entry.
        var currentItems = viewModel.Board.Items.ToHashSet();
        return targets
            .Where(target => target is not null && currentItems.Contains(target))
            .Distinct()
            .ToList();
    }
}
