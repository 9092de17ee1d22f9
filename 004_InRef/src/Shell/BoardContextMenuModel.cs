/*
 * Builds the data for a board context menu: a title, subtitle and icon key, a captured selection,
 * and sections that group action descriptors with their labels, gestures and flags.
 * BoardContextSelectionSnapshot.Capture reads the board once and freezes the selected items,
 * primary item, selected link, per-kind counts and the items not effectively locked, so later menu
 * logic queries these values instead of the live board.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using InRef.Controls;
using InRef.ViewModels;
using WpfPath = System.Windows.Shapes.Path;

namespace InRef.Shell;

internal sealed record BoardContextMenuModel(
    string Title,
    string Subtitle,
    string IconKey,
    BoardContextSelectionSnapshot Selection,
    IReadOnlyList<ContextActionSection> Sections)
{
    /// <summary>
    /// Flattens every section's actions in section order, then action order within each section;
    /// duplicate ids are kept.
    /// </summary>
    public IReadOnlyList<string> ActionIds =>
        [.. Sections.SelectMany(section => section.Actions).Select(action => action.Id)];
}

internal sealed record ContextActionSection(
    string Id,
    string Label,
    ContextActionLayout Layout,
    IReadOnlyList<ContextActionDescriptor> Actions);

internal sealed record ContextActionDescriptor(
    string Id,
    string Label,
    string Description,
    string IconKey,
    string GestureText = "",
    bool IsPromoted = false,
    bool IsDestructive = false,
    double IconRotation = 0);

internal sealed class BoardContextSelectionSnapshot
{
    private BoardContextSelectionSnapshot(
        IReadOnlyList<ImageItemViewModel> items,
        ImageItemViewModel primaryItem,
        BoardLinkViewModel link,
        IReadOnlyDictionary<ImageItemViewModel.BoardObjectKind, int> kindCounts,
        IReadOnlyList<ImageItemViewModel> effectivelyUnlockedItems)
    {
        Items = items;
        PrimaryItem = primaryItem;
        Link = link;
        KindCounts = kindCounts;
        EffectivelyUnlockedItems = effectivelyUnlockedItems;
    }

    public IReadOnlyList<ImageItemViewModel> Items { get; }
    public ImageItemViewModel PrimaryItem { get; }
    public BoardLinkViewModel Link { get; }
    public IReadOnlyDictionary<ImageItemViewModel.BoardObjectKind, int> KindCounts { get; }
    public IReadOnlyList<ImageItemViewModel> EffectivelyUnlockedItems { get; }
    /// <summary>
    /// Example: 5 selected items of which 3 are not effectively locked gives 5 - 3 = 2.
    /// </summary>
    public int EffectivelyLockedCount => Count - EffectivelyUnlockedItems.Count;
    public int Count => Items.Count;
    /// <summary>
    /// Capture passes no items for a link target, so IsEmpty and IsLink cannot both be true for a
    /// captured snapshot.
    /// </summary>
    public bool IsEmpty => Count == 0 && Link == null;
    public bool IsLink => Count == 0 && Link != null;
    public bool IsSingleItem => Count == 1;
    public bool IsMultipleItems => Count > 1;
    public bool IsHomogeneous => KindCounts.Count == 1;
    /// <summary>
    /// Needs exactly one kind among the selected items, and that kind must be Image.
    /// </summary>
    public bool AllImages => Count > 0 && KindCounts.Count == 1 && KindCounts.ContainsKey(ImageItemViewModel.BoardObjectKind.Image);
    public bool AllCanvasItems => Count > 0 && Items.All(item => item.ParticipatesInCanvas);
    public bool HasParents => Items.Any(item => item.ParentId.HasValue);
    /// <summary>
    /// Set only through the initializer in Capture.
    /// </summary>
    public bool HasChildren { get; private set; }

    public static BoardContextSelectionSnapshot Capture(
        BoardViewModel board,
        BoardContextTargetKind targetKind)
    {
        ArgumentNullException.ThrowIfNull(board);

        // Any target other than Item yields an empty selection, so all counts and kind groups are
        // zero.
        var selected = targetKind == BoardContextTargetKind.Item
            ? board.Items.Where(item => item.IsSelected).ToArray()
            : [];
        // Uses the board's SelectedItem only if it is among the selected items; otherwise takes
        // the first selected item in board order, or null.
        var primary = board.SelectedItem is not null && selected.Contains(board.SelectedItem)
            ? board.SelectedItem
            : selected.FirstOrDefault();
        var kindCounts = selected
            .GroupBy(item => item.Kind)
            .ToDictionary(group => group.Key, group => group.Count());
        // Hash set used for the parent lookup in HasChildren.
        var selectedIds = selected.Select(item => item.Id).ToHashSet();
        var effectivelyUnlocked = selected
            .Where(item => !board.IsOutlinerEffectivelyLocked(item))
            .ToArray();

        return new BoardContextSelectionSnapshot(
            selected,
            primary,
            targetKind == BoardContextTargetKind.Link ? board.SelectedLink : null,
            kindCounts,
            effectivelyUnlocked)
        {
            HasChildren = board.Items.Any(item => item.ParentId.HasValue && selectedIds.Contains(item.ParentId.Value)),
        };
    }
}
