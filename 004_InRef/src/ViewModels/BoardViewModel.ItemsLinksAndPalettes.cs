/*
 * Keeps the board's items, links and color palettes together and runs adds, removes and palette
 * changes through shared bookkeeping. Add registers an item, hooks its change events and then,
 * unless a bulk-load scope is open, marks the board dirty, re-arranges its group and rebuilds the
 * outliner rows. BeginBulkLoad and EndBulkLoad nest by a depth counter, so that follow-up work
 * runs once, when the outermost scope ends. Palette setters normalize their input first and
 * replace the stored lists only when the result differs. Link property changes either republish
 * the selection or mark the board dirty.
 */
using InRef.ViewModels;
using InRef.Services;
using InRef.Systems.Boards.Application;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Documents;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel : InRef.Foundation.ObservableObject, IColorPaletteHost
{
    /// <summary>
    /// Multi-select state: holds every <see cref="ImageItemViewModel"/> that the
    /// user currently has selected.
    /// </summary>
    private readonly HashSet<ImageItemViewModel> _selectedItems = new();

    /// <summary>
    /// Held as the concrete deferred collection because BeginBulkLoad calls DeferNotifications on
    /// it; Items exposes this same instance as a plain ObservableCollection.
    /// </summary>
    private readonly InRef.Foundation.DeferredObservableCollection<ImageItemViewModel> _items = new();

    public ObservableCollection<ImageItemViewModel> Items => _items;

    public IReadOnlyCollection<ImageItemViewModel> SelectedItems => _selectedItems;

    public ObservableCollection<BoardLinkViewModel> Links { get; } = new();
    public ObservableCollection<uint> ColorPaletteArgb { get; } = new();
    public List<List<uint>> ColorGradientPaletteArgb { get; } = new();
    public BoardSettings Settings { get; } = new();
    public BoardViewBookmarksViewModel ViewBookmarks { get; }

    /// <summary>
    /// Id-to-item lookup that WouldCreateCycle walks through when following ParentId chains; Clear
    /// empties it along with the other per-item maps below.
    /// </summary>
    private readonly Dictionary<Guid, ImageItemViewModel> _byId = new();
    private readonly Dictionary<Guid, Guid?> _parentById = new();
    private readonly Dictionary<Guid, List<ImageItemViewModel>> _childrenByParent = new();
    private readonly Dictionary<Guid, (double x, double y)> _lastPos = new();
    private readonly HashSet<Guid> _activeTranslationPropagation = new();
    private readonly BoardHierarchyTransformPropagation _hierarchyTransformPropagation = new();
    private readonly ObservableCollection<BoardFeedbackNoteViewModel> _feedbackNotes = new();
    private Guid _localDocumentId = Guid.NewGuid();

    private readonly HashSet<Guid> _pendingAutoArrangeGroupIds = new();
    private BoardArrangementSpacing _lastArrangementSpacing = BoardArrangementSpacing.Balanced;

    public BoardSecuritySettings Security { get; } = new();
    /// <summary>
    /// Keys compare ordinally, so names differing only in case count separately; the dirty flag
    /// starts true and the item count starts at -1, a value no real count can match.
    /// </summary>
    private readonly Dictionary<string, int> _outlinerIssueNameCounts = new(StringComparer.Ordinal);
    private bool _outlinerIssueNameCountsDirty = true;
    private int _outlinerIssueNameCountsItemCount = -1;
    /// <summary>
    /// Shared 70 ms debouncer: EndBulkLoad schedules deferred outliner rebuilds on it, and
    /// AddAndSelect checks IsPending to tell whether a rebuild was already queued.
    /// </summary>
    private readonly InRef.Services.DispatcherDebouncer _outlinerMutationDebouncer = new(
        TimeSpan.FromMilliseconds(70));
    private readonly InRef.Foundation.DeferredObservableCollection<OutlinerRowViewModel> _outlinerRows = new();

    private string _outlinerSearchInput = string.Empty;
    private string _outlinerSearchText = string.Empty;
    private string _outlinerFolderFilterText = string.Empty;
    private string _outlinerTagFilterText = string.Empty;
    private bool _outlinerShowImages = true;
    private bool _outlinerShowAudio = true;
    private bool _outlinerShowText = true;
    private bool _outlinerShowEmpty = true;
    private bool _outlinerShowFlow = true;
    private bool _outlinerShowGroups = true;
    private bool _outlinerShowNotes = true;
    private bool _outlinerShowStrokes = true;
    private bool _outlinerShowIcons = true;
    private bool _outlinerShowFolders = true;
    private readonly Dictionary<Guid, OutlinerRowViewModel> _outlinerRowByItemId = new();
    /// <summary>
    /// Keys ignore case, so names that differ only in case share one watermark; BigInteger values
    /// cannot overflow however high they grow.
    /// </summary>
    private readonly Dictionary<string, System.Numerics.BigInteger> _generatedNameHighWatermarks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds one entry per distinct item in outliner-row order; a later row for an id already seen
    /// is skipped, so an item listed twice yields only its first row's entry.
    /// </summary>
    public IReadOnlyList<CommandSearchCanvasEntry> BuildCommandSearchCanvasCatalog()
    {
        List<CommandSearchCanvasEntry> results = new();
        HashSet<Guid> seenIds = new();
        foreach (OutlinerRowViewModel row in OutlinerRows)
        {
            ImageItemViewModel item = row.Item;
            if (!seenIds.Add(item.Id))
            {
                continue;
            }

            string folderPath = GetOutlinerFolderPath(item);
            // Blank parts are dropped before joining, so DisplayName "Cat", Name "Cat", KindLabel
            // "Image" and an empty folder path give "Cat | Cat | Image"; repeated values are kept.
            // Notes contribute their title and other kinds their text content.
            string searchBlob = string.Join(" | ", new[]
            {
                item.DisplayName ?? string.Empty,
                item.Name ?? string.Empty,
                item.Path ?? string.Empty,
                item.Kind == ImageItemViewModel.BoardObjectKind.Note ? item.NoteTitleText : item.TextContent ?? string.Empty,
                item.Kind == ImageItemViewModel.BoardObjectKind.Table ? item.TableSearchText : string.Empty,
                item.OutlinerTagText ?? string.Empty,
                item.KindLabel ?? string.Empty,
                folderPath
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

            // With folder path "Refs/Faces" and KindLabel "Image" the subtitle is "Image ·
            // Refs/Faces"; with no folder path it is just the kind label.
            string subtitle = string.IsNullOrWhiteSpace(folderPath)
                ? item.KindLabel
                : item.KindLabel + " · " + folderPath;

            // The null fallback covers a null KindLabel when the folder path is blank, since the
            // subtitle is then that label unchanged.
            results.Add(new CommandSearchCanvasEntry(
                item.Id,
                item.DisplayName ?? string.Empty,
                subtitle ?? string.Empty,
                searchBlob));
        }

        return results;
    }

    /// <summary>
    /// Returns true whenever the link must be refused, not only for a true cycle. Example: for
    /// child A and new parent C with chain C→B→A, it visits C, then B, then A, and returns true at
    /// A. Reaching a root returns false. An unknown parent id, a parent kind that cannot take
    /// canvas children, or a revisited id (a loop already present) all return true.
    /// </summary>
    private bool WouldCreateCycle(ImageItemViewModel child, ImageItemViewModel newParent)
    {
        // Walk up from new parent — if we hit child, it's a cycle
        ImageItemViewModel current = newParent;
        HashSet<Guid> visited = new();
        while (visited.Add(current.Id))
        {
            if (current.Id == child.Id) return true;
            if (!current.ParentId.HasValue) return false;
            if (!_byId.TryGetValue(current.ParentId.Value, out ImageItemViewModel? p)) return true;
            if (!OutlinerItemKinds.SupportsCanvasParenting(p.Kind)) return true;
            current = p;
        }
        return true;
    }

    /// <summary>
    /// Explicit interface members hand out the same live collections, not copies.
    /// </summary>
    IEnumerable<uint> IColorPaletteHost.ColorPaletteArgb => ColorPaletteArgb;
    IEnumerable<IEnumerable<uint>> IColorPaletteHost.ColorGradientPaletteArgb => ColorGradientPaletteArgb;

    /// <summary>
    /// Public construction always tries to load the saved outliner UI preferences.
    /// </summary>
    public BoardViewModel() : this(true)
    {
    }

    /// <summary>
    /// Passing false skips loading saved preferences; everything else is set up the same way.
    /// </summary>
    internal BoardViewModel(bool loadOutlinerUiPreferences)
    {
        // Bookmark edits report back through MarkDirtyAndEdited, so they dirty the board and raise
        // Edited.
        ViewBookmarks = new BoardViewBookmarksViewModel(MarkDirtyAndEdited);
        _outlinerSearchDebouncer = new InRef.Services.DispatcherDebouncer(TimeSpan.FromMilliseconds(140));
        if (loadOutlinerUiPreferences)
        {
            TryLoadOutlinerUiPreferences();
        }

        // Null input makes normalization produce the defaults, and loading never marks the board
        // dirty.
        LoadColorPalette(null);
        LoadColorGradientPalette(null);
        // Security is subscribed to before SecurityState is built from it, and SecurityState is
        // then subscribed to as well.
        Security.PropertyChanged += OnSecurityPropertyChanged;
        SecurityState = new BoardSecurityState(Security);
        SecurityState.PropertyChanged += OnSecurityStatePropertyChanged;
    }

    /// <summary>
    /// Load and Set normalize the same way; only Set marks the board dirty and raises Edited when
    /// the palette actually changes.
    /// </summary>
    public void LoadColorPalette(IEnumerable<uint>? values)
    {
        ReplaceColorPalette(
            InRef.Services.ColorPaletteDefaults.Normalize(values, 32),
            markDirty: false);
    }

    public void SetColorPalette(IEnumerable<uint>? values)
    {
        ReplaceColorPalette(
            InRef.Services.ColorPaletteDefaults.Normalize(values, 32),
            markDirty: true);
    }

    public void LoadColorGradientPalette(IEnumerable<IEnumerable<uint>>? values)
    {
        ReplaceColorGradientPalette(
            InRef.Services.ColorPaletteDefaults.NormalizeGradients(
                values,
                24,
                8),
            markDirty: false);
    }

    public void SetColorGradientPalette(IEnumerable<IEnumerable<uint>>? values)
    {
        ReplaceColorGradientPalette(
            InRef.Services.ColorPaletteDefaults.NormalizeGradients(
                values,
                24,
                8),
            markDirty: true);
    }

    /// <summary>
    /// Returns false when normalization yields null or fewer than two stops, or when an equal
    /// gradient already exists. With 24 stored, the last one (index 23) is dropped and the new one
    /// is appended in its place, so the count stays 24.
    /// </summary>
    public bool AddColorGradientToPalette(IEnumerable<uint>? values)
    {
        List<uint>? gradient = InRef.Services.ColorGradientPaint.Normalize(values);
        if (gradient is null || gradient.Count < 2)
        {
            return false;
        }

        if (ColorGradientPaletteArgb.Any(existing => InRef.Services.ColorGradientPaint.SequenceEquals(existing, gradient)))
        {
            return false;
        }

        if (ColorGradientPaletteArgb.Count >= 24)
        {
            ColorGradientPaletteArgb.RemoveAt(ColorGradientPaletteArgb.Count - 1);
        }

        ColorGradientPaletteArgb.Add(gradient);
        MarkDirtyAndEdited();
        return true;
    }

    /// <summary>
    /// Restores both palettes; by default the board is not dirtied, so a reset while loading reads
    /// clean.
    /// </summary>
    public void ResetColorPaletteToDefaults(bool markDirty = false)
    {
        ReplaceColorPalette(InRef.Services.ColorPaletteDefaults.Normalize(null, 32), markDirty);
        ReplaceColorGradientPalette(
            InRef.Services.ColorPaletteDefaults.NormalizeGradients(
                null,
                24,
                8),
            markDirty);
    }

    /// <summary>
    /// Raised on every MarkDirty and MarkDirtyAndEdited call, even when the board was already
    /// dirty.
    /// </summary>
    public event Action? Edited;
    public event Action? SelectionPresentationChanged;

    public string? FilePath
    {
        get => _filePath;
        set => SetField(ref _filePath, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        set => SetField(ref _isDirty, value);
    }

    /// <summary>
    /// Order matters: items and links are unhooked before their collections are emptied, so no
    /// handler stays attached to discarded objects. Outliner rows are disposed before the row list
    /// is cleared.
    /// </summary>
    public void Clear()
    {
        ClearFeedbackNotes(false);
        ViewBookmarks.Clear(false);
        foreach (ImageItemViewModel item in Items)
        {
            UnhookItem(item);
        }

        foreach (BoardLinkViewModel l in Links)
        {
            UnhookLink(l);
        }

        Items.Clear();
        Links.Clear();
        foreach (OutlinerRowViewModel row in OutlinerRows)
        {
            row.Dispose();
        }

        OutlinerRows.Clear();
        SelectedOutlinerRow = null;
        _byId.Clear();
        _parentById.Clear();
        _childrenByParent.Clear();
        _lastPos.Clear();
        _activeTranslationPropagation.Clear();
        _selectedItems.Clear();
        _outlinerRowByItemId.Clear();
        _outlinerIssueNameCounts.Clear();
        // The dirty flag is set as well as the map being emptied, so the next lookup recounts
        // instead of trusting the empty map.
        InvalidateOutlinerIssueNameCounts();
        _generatedNameHighWatermarks.Clear();
        _nextOutlinerSortIndex = 0;
        _nextZ = 0;
        FilePath = null;
        LoadColorPalette(null);
        LoadColorGradientPalette(null);
        ResetSecurityToDefaults(markDirty: false);
        SecurityState.ResetSessionState();
        // Set after the palette and security resets, none of which mark dirty, so the emptied
        // board reads as unsaved-change free.
        IsDirty = false;

        // Reset transient UI state. Any pending outliner search/filter intent
        // belonged to the previous board.
        ClearSelection();
        UpdateSelection();
        IsOutlinerSearchPending = false;
        _outlinerSearchDebouncer.Cancel();
        _outlinerMutationDebouncer.Cancel();
        this.Raise(nameof(VisibleOutlinerRowCount));
        this.Raise(nameof(TotalOutlinerItemCount));
        this.Raise(nameof(OutlinerFilterSummary));
        this.Raise(nameof(OutlinerEmptyStateText));
        this.Raise(nameof(OutlinerPerformanceSummary));
    }

    /// <summary>
    /// The id, outliner defaults and generated name are fixed before HookItem, so changes made here
    /// never reach OnItemPropertyChanged.
    /// </summary>
    public void Add(ImageItemViewModel item, bool markDirty = true, bool autoAssignName = true)
    {
        EnsureValidId(item);
        EnsureOutlinerMetadataDefaults(item);
        if (autoAssignName)
        {
            EnsureGeneratedSceneItemName(item);
        }
        HookItem(item);
        Items.Add(item);
        RegisterItem(item);
        // Inside a bulk-load scope only flags are recorded; EndBulkLoad does the dirty marking,
        // selection update and outliner rebuild once for the whole batch. Group auto-arrange is
        // not run on this path.
        if (_bulkLoadDepth > 0)
        {
            if (markDirty)
            {
                _bulkLoadNeedsDirty = true;
            }
            _bulkLoadNeedsRefresh = true;
            return;
        }

        if (markDirty)
        {
            MarkDirty();
        }

        TryAutoArrangeGroup(item.ParentId);
        UpdateSelection();
        ValidateOutlinerFolderState(nameof(Add));
        RebuildOutlinerRows();
    }

    /// <summary>
    /// The selection is replaced only when no revision is given or the current SelectionRevision
    /// still equals it. Returns whether the new item was selected.
    /// </summary>
    internal bool AddAndSelect(
        ImageItemViewModel item,
        bool markDirty = true,
        bool autoAssignName = true,
        int? expectedSelectionRevision = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        bool atomicSelection = !expectedSelectionRevision.HasValue ||
            SelectionRevision == expectedSelectionRevision.Value;
        bool hadPendingOutlinerMutation = _outlinerMutationDebouncer.IsPending;

        // The bulk scope makes Add defer its outliner rebuild to the debouncer, while item
        // notifications still go out at once.
        using (BeginBulkLoad(deferOutlinerRebuild: true, deferItemNotifications: false))
        {
            Add(item, markDirty, autoAssignName);
            if (atomicSelection)
            {
                ClearSelection();
                item.IsSelected = true;
            }
        }

        // If no rebuild was queued before this call and the row could be appended directly, the
        // rebuild queued by the scope above is cancelled. If one was already pending it is left to
        // run, since it may hold other changes.
        if (!hadPendingOutlinerMutation && TryAppendInteractiveOutlinerRoot(item))
        {
            _outlinerMutationDebouncer.Cancel();
        }
        return atomicSelection;
    }

    /// <summary>
    /// Only the outermost scope defers item notifications. The rebuild-deferral flag is OR-ed in,
    /// so if any nested scope asks for it, the whole batch's rebuild is deferred.
    /// </summary>
    public IDisposable BeginBulkLoad(bool deferOutlinerRebuild = false, bool deferItemNotifications = true)
    {
        IDisposable? itemNotifications = _bulkLoadDepth == 0 && deferItemNotifications
            ? _items.DeferNotifications()
            : null;
        _bulkLoadDeferOutlinerRebuild |= deferOutlinerRebuild;
        _bulkLoadDepth++;
        return new BulkLoadScope(this, itemNotifications);
    }

    /// <summary>
    /// The depth never drops below zero, and only the call that brings it to zero does any work.
    /// </summary>
    private void EndBulkLoad()
    {
        if (_bulkLoadDepth > 0)
        {
            _bulkLoadDepth--;
        }

        if (_bulkLoadDepth > 0)
        {
            return;
        }

        // When nothing was added during the batch, the pending flags are simply discarded.
        if (!_bulkLoadNeedsRefresh)
        {
            _bulkLoadNeedsDirty = false;
            _bulkLoadDeferOutlinerRebuild = false;
            return;
        }

        // Flags are copied and reset before MarkDirty and the rebuild run, so a bulk load started
        // from those callbacks begins with clean flags.
        _bulkLoadNeedsRefresh = false;
        bool markDirty = _bulkLoadNeedsDirty;
        bool deferOutliner = _bulkLoadDeferOutlinerRebuild;
        _bulkLoadNeedsDirty = false;
        _bulkLoadDeferOutlinerRebuild = false;

        if (markDirty)
        {
            MarkDirty();
        }

        UpdateSelection();
        if (deferOutliner)
        {
            // Validation and rebuild wait 70 ms, coalescing with any other queued outliner
            // mutation.
            _outlinerMutationDebouncer.Debounce(() =>
            {
                ValidateOutlinerFolderState("BulkLoad");
                RebuildOutlinerRows();
            });
            return;
        }

        ValidateOutlinerFolderState("BulkLoad");
        RebuildOutlinerRows();
    }

    /// <summary>
    /// Items not on the board are ignored, so a second Remove of the same item does nothing.
    /// </summary>
    public void Remove(ImageItemViewModel item, bool markDirty = true)
    {
        if (!Items.Contains(item))
        {
            return;
        }

        // Capture item's parent ID before removal for targeted group re-layout.
        Guid? removedItemOldParentId = item.ParentId;

        // Detach feedback notes that were attached to the removed item.
        foreach (BoardFeedbackNoteViewModel note in FeedbackNotes.Where(note => note.ParentItemId == item.Id).ToArray())
        {
            note.ParentItemId = null;
        }

        // Folder delete semantics: deleting a folder leaves its children on the board.
        if (OutlinerItemKinds.IsFolder(item.Kind))
        {
            // A folder's members are moved out before the folder is unregistered, so they stay on
            // the board.
            RehomeFolderMembersOnDelete(item, null);
        }

        ViewBookmarks.Remove(item.Id, false);
        // Unhooking comes before unregistering and removal, so property changes made during
        // teardown are not handled as edits.
        UnhookItem(item);
        UnregisterItem(item);
        Items.Remove(item);

        // Uses the parent id captured before removal, so the old group is re-laid out.
        TryAutoArrangeGroup(removedItemOldParentId);

        if (markDirty)
        {
            MarkDirty();
        }

        UpdateSelection();
        ValidateOutlinerFolderState(nameof(Remove));
        RebuildOutlinerRows();
    }

    /// <summary>
    /// Passing false for updateSelection skips UpdateSelection; RemoveLink always runs it.
    /// </summary>
    public void AddLink(BoardLinkViewModel link, bool markDirty = true, bool updateSelection = true)
    {
        HookLink(link);
        Links.Add(link);
        if (markDirty)
        {
            MarkDirty();
        }

        if (updateSelection)
        {
            UpdateSelection();
        }
    }

    public void RemoveLink(BoardLinkViewModel link, bool markDirty = true)
    {
        UnhookLink(link);
        Links.Remove(link);
        if (markDirty)
        {
            MarkDirty();
        }

        UpdateSelection();
    }

    /// <summary>
    /// Sets IsDirty without checking it first and always raises Edited; MarkDirty below differs
    /// only by that check.
    /// </summary>
    public void MarkDirtyAndEdited()
    {
        IsDirty = true;
        Edited?.Invoke();
    }

    private void ReplaceColorPalette(IReadOnlyList<uint> colors, bool markDirty)
    {
        // Identical contents return early, so no collection events fire and the board is not
        // dirtied.
        if (ColorPaletteArgb.Count == colors.Count && ColorPaletteArgb.SequenceEqual(colors))
        {
            return;
        }

        ColorPaletteArgb.Clear();
        foreach (uint argb in colors)
        {
            ColorPaletteArgb.Add(argb);
        }

        if (markDirty)
        {
            MarkDirtyAndEdited();
        }
    }

    private void ReplaceColorGradientPalette(List<List<uint>> gradients, bool markDirty)
    {
        if (InRef.Services.ColorPaletteDefaults.GradientSequenceEquals(ColorGradientPaletteArgb, gradients))
        {
            return;
        }

        ColorGradientPaletteArgb.Clear();
        foreach (List<uint> gradient in gradients)
        {
            // Each gradient is copied, so the stored lists are not shared with the caller's lists.
            ColorGradientPaletteArgb.Add(gradient.ToList());
        }

        if (markDirty)
        {
            MarkDirtyAndEdited();
        }
    }

    private void MarkDirty()
    {
        if (!IsDirty)
        {
            IsDirty = true;
        }

        Edited?.Invoke();
    }

    private void HookItem(ImageItemViewModel it)
    {
        it.PropertyChanged += OnItemPropertyChanged;
    }

    private void UnhookItem(ImageItemViewModel it)
    {
        it.PropertyChanged -= OnItemPropertyChanged;
    }

    private void HookLink(BoardLinkViewModel l) => l.PropertyChanged += OnLinkPropertyChanged;
    private void UnhookLink(BoardLinkViewModel l) => l.PropertyChanged -= OnLinkPropertyChanged;

    /// <summary>
    /// Marks the board dirty when a link's endpoints or style change; selection
    /// changes only republish the selection.
    /// </summary>
    private void OnLinkPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Anything other than a link sender is ignored.
        if (sender is not BoardLinkViewModel link) return;

        // A selection highlight change is not a data edit, so it must not mark
        // the board dirty. While a selection update batch is open, the publish
        // is coalesced.
        if (e.PropertyName == nameof(BoardLinkViewModel.IsSelected))
        {
            if (_selectionUpdateBatchDepth > 0)
            {
                _selectionUpdateBatchPending = true;
            }
            else
            {
                PublishSelectionUpdate();
            }

            return;
        }

        switch (e.PropertyName)
        {
            case nameof(BoardLinkViewModel.FromEndpointKind):
            case nameof(BoardLinkViewModel.FromId):
            case nameof(BoardLinkViewModel.FromWorldX):
            case nameof(BoardLinkViewModel.FromWorldY):
            case nameof(BoardLinkViewModel.FromPort):
            case nameof(BoardLinkViewModel.ToEndpointKind):
            case nameof(BoardLinkViewModel.ToId):
            case nameof(BoardLinkViewModel.ToWorldX):
            case nameof(BoardLinkViewModel.ToWorldY):
            case nameof(BoardLinkViewModel.ToPort):
            case nameof(BoardLinkViewModel.Style):
            case nameof(BoardLinkViewModel.TipStyle):
            case nameof(BoardLinkViewModel.LinePattern):
            case nameof(BoardLinkViewModel.StrokeWidthPx):
            case nameof(BoardLinkViewModel.ColorArgb):
                // During an interactive position batch, dirtiness is only flagged; a selected link
                // also flags that the selection presentation needs refreshing. Property names not
                // listed fall through the switch with no effect.
                if (_interactivePositionBatchDepth > 0)
                {
                    _interactivePositionBatchDirty = true;
                    if (link.IsSelected)
                    {
                        _interactivePositionBatchSelectionPresentation = true;
                    }

                    return;
                }

                MarkDirty();
                break;
        }
    }
}
