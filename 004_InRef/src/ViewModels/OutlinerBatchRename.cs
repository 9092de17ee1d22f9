using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>Settings of the outliner's Batch Rename dialog; every change raises PropertyChanged so the preview follows.</summary>
public sealed class OutlinerBulkRenameOptions : ObservableObject
{
    private OutlinerBatchRenameNameSource _nameSource = OutlinerBatchRenameNameSource.ExistingName;
    private string _customName = string.Empty;
    private string _prefix = string.Empty;
    private string _suffix = string.Empty;
    private string _findText = string.Empty;
    private string _replaceText = string.Empty;
    private bool _applyNumbering;
    private int _startNumber = 1;
    private int _numberStep = 1;
    private int _numberPadding = 2;
    private string _numberSeparator = "_";
    private bool _ensureUniqueNames = true;

    public OutlinerBatchRenameNameSource NameSource { get => _nameSource; set => SetField(ref _nameSource, value); }
    public string CustomName { get => _customName; set => SetField(ref _customName, value ?? string.Empty); }
    public string Prefix { get => _prefix; set => SetField(ref _prefix, value ?? string.Empty); }
    public string Suffix { get => _suffix; set => SetField(ref _suffix, value ?? string.Empty); }
    public string FindText { get => _findText; set => SetField(ref _findText, value ?? string.Empty); }
    public string ReplaceText { get => _replaceText; set => SetField(ref _replaceText, value ?? string.Empty); }
    public bool ApplyNumbering { get => _applyNumbering; set => SetField(ref _applyNumbering, value); }
    public int StartNumber { get => _startNumber; set => SetField(ref _startNumber, value); }
    public int NumberStep { get => _numberStep; set => SetField(ref _numberStep, value); }
    public int NumberPadding { get => _numberPadding; set => SetField(ref _numberPadding, value); }
    public string NumberSeparator { get => _numberSeparator; set => SetField(ref _numberSeparator, value); }
    public bool EnsureUniqueNames { get => _ensureUniqueNames; set => SetField(ref _ensureUniqueNames, value); }
}

/// <summary>One row of a Batch Rename plan: the item, the names seen when the plan was made and the name it gets.</summary>
public sealed record OutlinerBatchRenamePreviewItem(
    ImageItemViewModel Item,
    string CurrentName,
    string SourceName,
    string ProposedName,
    bool IsSkipped)
{
    public bool WillRename => !IsSkipped && !string.Equals(CurrentName, ProposedName, StringComparison.Ordinal);
}

/// <summary>
/// Builds a detached rename plan (nothing is renamed while previewing) and applies an accepted plan
/// only while the board still matches it. Items are planned in outliner order, locked items are
/// skipped without using up a number, and with EnsureUniqueNames a name already taken gets "_01",
/// "_02", … .
/// </summary>
internal static class OutlinerBatchRenamePlanner
{
    public static IReadOnlyList<OutlinerBatchRenamePreviewItem> Build(
        BoardViewModel board,
        IEnumerable<ImageItemViewModel> items,
        OutlinerBulkRenameOptions options)
    {
        options ??= new OutlinerBulkRenameOptions();
        var boardItems = board.Items.ToList();
        var boardIndex = boardItems.Select((item, index) => (item, index)).ToDictionary(pair => pair.item.Id, pair => pair.index);
        var byId = boardItems.ToDictionary(item => item.Id);
        var targets = (items ?? [])
            .Where(item => item is not null && boardIndex.ContainsKey(item.Id))
            .DistinctBy(item => item.Id)
            .OrderBy(item => item.OutlinerSortIndex ?? int.MaxValue)
            .ThenBy(item => boardIndex[item.Id])
            .ToList();
        // Names are read before anything is planned, so a selected parent's new name never feeds its children.
        var snapshot = boardItems.ToDictionary(item => item.Id, item => item.Name ?? string.Empty);
        var renamedIds = targets.Where(item => !item.Locked).Select(item => item.Id).ToHashSet();
        var taken = new HashSet<string>(
            boardItems.Where(item => !renamedIds.Contains(item.Id)).Select(item => snapshot[item.Id]),
            StringComparer.OrdinalIgnoreCase);

        var plan = new List<OutlinerBatchRenamePreviewItem>(targets.Count);
        var number = options.StartNumber;
        foreach (var item in targets)
        {
            var currentName = snapshot[item.Id];
            var sourceName = ResolveSourceName(item, options, snapshot, byId);
            if (item.Locked)
            {
                plan.Add(new OutlinerBatchRenamePreviewItem(item, currentName, sourceName, currentName, true));
                continue;
            }

            var proposed = options.Prefix + Replace(sourceName, options) + options.Suffix;
            if (options.ApplyNumbering)
            {
                proposed += options.NumberSeparator + number.ToString("D" + Math.Clamp(options.NumberPadding, 1, 8), System.Globalization.CultureInfo.InvariantCulture);
                number += options.NumberStep;
            }

            if (options.EnsureUniqueNames && taken.Contains(proposed))
            {
                var candidate = proposed;
                for (var suffix = 1; taken.Contains(candidate); suffix++)
                    candidate = $"{proposed}_{suffix:D2}";
                proposed = candidate;
            }

            taken.Add(proposed);
            plan.Add(new OutlinerBatchRenamePreviewItem(item, currentName, sourceName, proposed, false));
        }

        return plan;
    }

    /// <summary>
    /// Applies the plan as a whole, or not at all (false) when an item left the board, became locked
    /// or was renamed since the preview, or when a new name is now taken by an item outside the plan.
    /// </summary>
    public static bool TryApply(BoardViewModel board, IReadOnlyList<OutlinerBatchRenamePreviewItem> plan, bool ensureUniqueNames, out int renamed)
    {
        renamed = 0;
        if (plan is null)
            return false;
        var onBoard = board.Items.ToHashSet();
        var changes = plan.Where(entry => entry.WillRename).ToList();
        foreach (var entry in changes)
        {
            if (!onBoard.Contains(entry.Item) || entry.Item.Locked || !string.Equals(entry.Item.Name ?? string.Empty, entry.CurrentName, StringComparison.Ordinal))
                return false;
        }

        if (ensureUniqueNames)
        {
            var planned = changes.Select(entry => entry.Item).ToHashSet();
            var taken = new HashSet<string>(board.Items.Where(item => !planned.Contains(item)).Select(item => item.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            if (changes.Any(entry => taken.Contains(entry.ProposedName)))
                return false;
        }

        using (board.BeginOutlinerBatchRenameMutation())
        {
            foreach (var entry in changes)
                entry.Item.Name = entry.ProposedName;
            board.CompleteOutlinerBatchRenameMutation();
        }

        renamed = changes.Count;
        return true;
    }

    private static string ResolveSourceName(
        ImageItemViewModel item,
        OutlinerBulkRenameOptions options,
        IReadOnlyDictionary<Guid, string> snapshot,
        IReadOnlyDictionary<Guid, ImageItemViewModel> byId) => options.NameSource switch
    {
        OutlinerBatchRenameNameSource.Custom => options.CustomName.Trim(),
        // A parent that is not on the board leaves the item's own name as the source.
        OutlinerBatchRenameNameSource.ParentName when item.ParentId is Guid parentId && byId.ContainsKey(parentId) => snapshot[parentId],
        OutlinerBatchRenameNameSource.ObjectType => item.KindLabel,
        _ => snapshot[item.Id]
    };

    private static string Replace(string name, OutlinerBulkRenameOptions options) =>
        string.IsNullOrEmpty(options.FindText)
            ? name
            : name.Replace(options.FindText, options.ReplaceText, StringComparison.OrdinalIgnoreCase);
}
