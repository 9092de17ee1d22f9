/*
 * Wraps one board item as a row of the object outliner. It exposes bindable icon, visibility,
 * selectability and lock column states, badges, stats, tooltips and drop-preview flags. Most
 * values are computed on each read from the item or from BoardViewModel queries, so the row holds
 * no copies. The constructor subscribes to the item's PropertyChanged, and the handler re-raises
 * the row properties that depend on the changed item property. Dispose must be called to detach
 * that handler. Depth and HasChildren are fixed at construction, so a row describes one position
 * in the hierarchy. Rename, drop-preview, filter-match and context-ancestor state live only on the
 * row. RefreshProjectionPresentation raises a change with an empty name so bindings re-read every
 * property.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.Foundation;
using InRef.UI;

namespace InRef.ViewModels;

/// <summary>
/// Stable row wrapper for the visual object outliner. This wrapper only observes the item
/// and adds transient UI state.
/// </summary>
public sealed class OutlinerRowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Answers the column-state, effective-state, warning and stats queries for this row's item.
    /// </summary>
    private readonly BoardViewModel _board;
    private bool _isDisposed;
    /// <summary>
    /// Starts true so a row counts as matching until filtering sets it otherwise.
    /// </summary>
    private bool _isFilterMatch = true;
    private bool _isRenaming;
    private bool _showDropBefore;
    private bool _showDropAfter;
    private bool _showDropInside;
    private bool _isContextAncestor;

    public OutlinerRowViewModel(
        BoardViewModel board,
        ImageItemViewModel item,
        int depth,
        bool hasChildren)
    {
        _board = board;
        Item = item;
        Depth = depth;
        HasChildren = hasChildren;
        // Indent is 13 units per depth level, and the hierarchy guide sits 6 units left of that.
        // At depth 2 the indent is 26 and the guide is 20. At depth 0 the guide would be -6, but
        // HierarchyGuideVisibility collapses it.
        IndentMargin = new Thickness(depth * 13d, 0d, 0d, 0d);
        HierarchyGuideMargin = new Thickness((depth * 13d) - 6d, 0d, 0d, 0d);
        // The item now holds a reference to this row until Dispose removes the handler.
        item.PropertyChanged += OnItemPropertyChanged;
    }

    public ImageItemViewModel Item { get; }

    internal int ProjectionIndex { get; set; }

    public int Depth { get; }

    public bool HasChildren { get; }

    public Thickness IndentMargin { get; }

    public Thickness HierarchyGuideMargin { get; }

    public Visibility HierarchyGuideVisibility => Depth > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// For folders the icon also depends on OutlinerExpanded, which is why that property re-raises
    /// IconData.
    /// </summary>
    public ImageSource? IconData => IconFor(Item.Kind, Item.OutlinerExpanded);

    /// <summary>
    /// Null stands for a mixed state inside a folder, as GetColumnToolTip shows.
    /// </summary>
    public bool? VisibilityColumnState => _board.GetOutlinerVisibilityColumnState(Item);

    /// <summary>
    /// Only an explicit false shows the "off" icon; a mixed (null) state shows the normal icon.
    /// </summary>
    public ImageSource? VisibilityColumnIconData =>
        VisibilityColumnState == false ? Icons.ToolbarVisibilityOff : Icons.ToolbarVisibility;

    /// <summary>
    /// The inherited note is added when the board reports the item as not effectively visible.
    /// </summary>
    public string VisibilityColumnToolTip => GetColumnToolTip(
        "Visibility",
        VisibilityColumnState,
        !_board.IsOutlinerEffectivelyVisible(Item));

    public bool? SelectabilityColumnState => _board.GetOutlinerSelectabilityColumnState(Item);

    public ImageSource? SelectabilityColumnIconData =>
        SelectabilityColumnState == false ? Icons.ToolbarSelectableOff : Icons.ToolbarSelectable;

    public string SelectabilityColumnToolTip => GetColumnToolTip(
        "Selectable",
        SelectabilityColumnState,
        !_board.IsOutlinerEffectivelySelectable(Item));

    public bool? LockColumnState => _board.GetOutlinerLockColumnState(Item);

    public ImageSource? LockColumnIconData =>
        LockColumnState == false ? Icons.ToolbarLockOpen : Icons.ToolbarLockClosed;

    /// <summary>
    /// A lock counts as inherited only when the board reports the item as effectively locked while
    /// the item's own Locked flag is false.
    /// </summary>
    public string LockColumnToolTip => GetColumnToolTip(
        "Locked",
        LockColumnState,
        _board.IsOutlinerEffectivelyLocked(Item) && !Item.Locked);

    public bool HasWarning => _board.HasOutlinerIssue(Item);

    public Visibility WarningVisibility => HasWarning ? Visibility.Visible : Visibility.Collapsed;

    public ImageSource WarningIconData => Icons.Warning;

    public string WarningToolTip => _board.GetOutlinerWarningToolTip(Item);

    public bool HasLockedBadge => Item.Locked;

    public Visibility LockedBadgeVisibility => HasLockedBadge ? Visibility.Visible : Visibility.Collapsed;

    public ImageSource LockedBadgeIconData => Icons.LockClosed;

    public bool HasPinnedBadge => Item.OutlinerPinned;

    public Visibility PinnedBadgeVisibility => HasPinnedBadge ? Visibility.Visible : Visibility.Collapsed;

    public ImageSource PinnedBadgeIconData => Icons.ToolbarPin;

    public bool HasTagBadge => Item.HasOutlinerTags;

    public Visibility TagBadgeVisibility => HasTagBadge ? Visibility.Visible : Visibility.Collapsed;

    public ImageSource TagBadgeIconData => Icons.Tag;

    public string? TagToolTip => Item.OutlinerTagText;

    public bool HasRowLabelBadge => Item.HasOutlinerRowLabel;

    public Visibility RowLabelVisibility => HasRowLabelBadge ? Visibility.Visible : Visibility.Collapsed;

    public Brush RowLabelBrush => CreateRowLabelBrush(Item.OutlinerRowLabelArgb);

    /// <summary>
    /// For example, 0xFF3366CC gives "Row label #FF3366CC".
    /// </summary>
    public string RowLabelToolTip => HasRowLabelBadge
        ? $"Row label {FormatArgb(Item.OutlinerRowLabelArgb)}"
        : string.Empty;

    public string StatsText => _board.GetOutlinerStatsText(Item);

    /// <summary>
    /// Reads StatsText, so each check runs the board query again.
    /// </summary>
    public bool HasStatsText => !string.IsNullOrWhiteSpace(StatsText);

    public Visibility StatsVisibility => HasStatsText ? Visibility.Visible : Visibility.Collapsed;

    public string StatsToolTip => _board.GetOutlinerStatsToolTip(Item);

    public bool IsRenaming
    {
        get => _isRenaming;
        set => SetField(ref _isRenaming, value);
    }

    /// <summary>Transient row-level hover feedback for insert before.</summary>
    public bool ShowDropBefore
    {
        get => _showDropBefore;
        set
        {
            // SetField returns true only when the value actually changes, so the Visibility
            // notification fires only then. The same holds for the other drop flags.
            if (SetField(ref _showDropBefore, value))
            {
                Raise(nameof(DropBeforeVisibility));
            }
        }
    }

    /// <summary>Transient row-level hover feedback for insert after.</summary>
    public bool ShowDropAfter
    {
        get => _showDropAfter;
        set
        {
            if (SetField(ref _showDropAfter, value))
            {
                Raise(nameof(DropAfterVisibility));
            }
        }
    }

    /// <summary>Transient row-level hover feedback for make child.</summary>
    public bool ShowDropInside
    {
        get => _showDropInside;
        set
        {
            if (SetField(ref _showDropInside, value))
            {
                Raise(nameof(DropInsideVisibility));
            }
        }
    }

    public Visibility DropBeforeVisibility =>
        ShowDropBefore ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DropAfterVisibility =>
        ShowDropAfter ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DropInsideVisibility =>
        ShowDropInside ? Visibility.Visible : Visibility.Collapsed;

    public bool IsFilterMatch
    {
        get => _isFilterMatch;
        set
        {
            // EmphasizeFilterMatch is re-raised only when this flag changes. A change to the
            // board's active-filter state reaches the binding through
            // RefreshProjectionPresentation.
            if (SetField(ref _isFilterMatch, value))
            {
                Raise(nameof(EmphasizeFilterMatch));
            }
        }
    }

    public bool EmphasizeFilterMatch => _board.HasOutlinerActiveFilter && IsFilterMatch;

    public bool IsContextAncestor
    {
        get => _isContextAncestor;
        set => SetField(ref _isContextAncestor, value);
    }

    /// <summary>
    /// Checks run in a fixed order: missing, unsupported, video URL and then embed URL, model with
    /// a path, audio, gauge, interactive, plain path, and finally the display name. A video with
    /// neither URL falls through to its path or name.
    /// </summary>
    public string RowToolTip
    {
        get
        {
            if (Item.IsMissing)
            {
                return $"{Item.DisplayName}\nMissing source";
            }

            if (Item.IsUnsupported)
            {
                return $"{Item.DisplayName}\nUnsupported source";
            }

            if (Item.Kind == ImageItemViewModel.BoardObjectKind.Video)
            {
                if (!string.IsNullOrWhiteSpace(Item.VideoUrl))
                {
                    return Item.VideoUrl!;
                }

                if (!string.IsNullOrWhiteSpace(Item.VideoEmbedUrl))
                {
                    return Item.VideoEmbedUrl!;
                }
            }

            if (Item.Kind == ImageItemViewModel.BoardObjectKind.Model &&
                !string.IsNullOrWhiteSpace(Item.Path))
            {
                return $"{Item.Path}\n{Item.ModelStatusLabel}";
            }

            if (Item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
            {
                return $"{Item.AudioDisplayLabel}\n{Item.AudioRoleLabel} - {Item.AudioStatusLabel}";
            }

            if (Item.IsGauge)
            {
                return $"{Item.DisplayName}\n{Item.GaugeSummary}";
            }

            if (Item.Kind == ImageItemViewModel.BoardObjectKind.Interactive)
            {
                return $"{Item.DisplayName}\n{Item.InteractiveStyleDisplayName} · {Item.InteractiveStateDisplayName}";
            }

            if (!string.IsNullOrWhiteSpace(Item.Path))
            {
                return Item.Path!;
            }

            return Item.DisplayName;
        }
    }

    public void ClearDropPreview() => SetDropPreview(false, false, false);

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed. This covers
    /// board-level state that the item's own events do not report.
    /// </summary>
    internal void RefreshProjectionPresentation() => Raise(string.Empty);

    /// <summary>
    /// Each setter notifies only on change, so re-applying the current preview raises nothing.
    /// </summary>
    public void SetDropPreview(bool before, bool after, bool inside)
    {
        ShowDropBefore = before;
        ShowDropAfter = after;
        ShowDropInside = inside;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        Item.PropertyChanged -= OnItemPropertyChanged;
    }

    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Notifications that arrive after Dispose are ignored.
        if (_isDisposed)
        {
            return;
        }

        // Each group lists the item properties whose change affects certain row properties. Item
        // properties not listed raise nothing here.
        switch (e.PropertyName)
        {
            case nameof(ImageItemViewModel.TintPreviewBrush):
            case nameof(ImageItemViewModel.OutlinerExpanded):
            case nameof(ImageItemViewModel.TintArgb):
            case nameof(ImageItemViewModel.Kind):
                Raise(nameof(IconData));
                Raise(nameof(RowToolTip));
                break;
            case nameof(ImageItemViewModel.Name):
            case nameof(ImageItemViewModel.IsMissing):
            case nameof(ImageItemViewModel.IsUnsupported):
            // These changes raise the warning properties, whose values come from the board's issue
            // check for this item.
            case nameof(ImageItemViewModel.IsSelected):
                Raise(nameof(HasWarning));
                Raise(nameof(WarningVisibility));
                Raise(nameof(WarningToolTip));
                Raise(nameof(RowToolTip));
                break;
            case nameof(ImageItemViewModel.AudioStatusLabel):
            case nameof(ImageItemViewModel.Path):
            case nameof(ImageItemViewModel.AudioRole):
            case nameof(ImageItemViewModel.AudioDurationSeconds):
            case nameof(ImageItemViewModel.IsAudioPlaying):
            case nameof(ImageItemViewModel.IsAudioPlaybackActive):
                Raise(nameof(RowToolTip));
                break;
            // Table size and cell changes affect only the stats text, which the board computes
            // from the item.
            case nameof(ImageItemViewModel.TableColumnCount):
            case nameof(ImageItemViewModel.TableRowCount):
            case nameof(ImageItemViewModel.TableCells):
                Raise(nameof(StatsText));
                Raise(nameof(HasStatsText));
                Raise(nameof(StatsVisibility));
                Raise(nameof(StatsToolTip));
                break;
            // Interactive and gauge changes raise the stats properties and also RowToolTip,
            // because the tooltip shows the gauge summary or the interactive style and state.
            case nameof(ImageItemViewModel.InteractiveStyle):
            case nameof(ImageItemViewModel.GaugeStyle):
            case nameof(ImageItemViewModel.GaugeVotes):
            case nameof(ImageItemViewModel.InteractiveGaugeValue):
            case nameof(ImageItemViewModel.InteractiveIsOn):
                Raise(nameof(StatsText));
                Raise(nameof(HasStatsText));
                Raise(nameof(StatsVisibility));
                Raise(nameof(StatsToolTip));
                Raise(nameof(RowToolTip));
                break;
            // A lock change raises all three column states, since each comes from a board query on
            // this item.
            case nameof(ImageItemViewModel.Locked):
                Raise(nameof(HasLockedBadge));
                Raise(nameof(LockedBadgeVisibility));
                Raise(nameof(VisibilityColumnState));
                Raise(nameof(SelectabilityColumnState));
                Raise(nameof(LockColumnState));
                Raise(nameof(LockColumnIconData));
                Raise(nameof(LockColumnToolTip));
                break;
            // Visibility and selectability changes raise only their own column's state, icon and
            // tooltip.
            case nameof(ImageItemViewModel.OutlinerVisible):
                Raise(nameof(VisibilityColumnState));
                Raise(nameof(VisibilityColumnIconData));
                Raise(nameof(VisibilityColumnToolTip));
                break;
            case nameof(ImageItemViewModel.OutlinerSelectable):
                Raise(nameof(SelectabilityColumnState));
                Raise(nameof(SelectabilityColumnIconData));
                Raise(nameof(SelectabilityColumnToolTip));
                break;
            case nameof(ImageItemViewModel.OutlinerPinned):
                Raise(nameof(HasPinnedBadge));
                Raise(nameof(PinnedBadgeVisibility));
                break;
            case nameof(ImageItemViewModel.OutlinerTagText):
            case nameof(ImageItemViewModel.HasOutlinerTags):
                Raise(nameof(HasTagBadge));
                Raise(nameof(TagBadgeVisibility));
                Raise(nameof(TagToolTip));
                break;
            case nameof(ImageItemViewModel.OutlinerRowLabelArgb):
            case nameof(ImageItemViewModel.HasOutlinerRowLabel):
                Raise(nameof(HasRowLabelBadge));
                Raise(nameof(RowLabelVisibility));
                Raise(nameof(RowLabelBrush));
                Raise(nameof(RowLabelToolTip));
                break;
        }
    }

    /// <summary>
    /// The folder guard comes before Group, so an expanded folder shows the open-folder icon. Frame
    /// shares the Group icon, Interactive and Gauge share the check icon, and any unmatched kind
    /// shows the image icon.
    /// </summary>
    private static ImageSource? IconFor(ImageItemViewModel.BoardObjectKind kind, bool isExpanded) => kind switch
    {
        ImageItemViewModel.BoardObjectKind.Text => Icons.Text,
        ImageItemViewModel.BoardObjectKind.Note => Icons.Note,
        ImageItemViewModel.BoardObjectKind.Shape => Icons.Shape,
        ImageItemViewModel.BoardObjectKind.Video => Icons.ToolbarVideo,
        ImageItemViewModel.BoardObjectKind.Model => Icons.ToolMesh,
        ImageItemViewModel.BoardObjectKind.Audio => Icons.Audio,
        ImageItemViewModel.BoardObjectKind.Icon => Icons.ToolLibrary,
        ImageItemViewModel.BoardObjectKind.Empty => Icons.Empty,
        ImageItemViewModel.BoardObjectKind.Stroke => Icons.ToolbarStroke,
        ImageItemViewModel.BoardObjectKind.Frame => Icons.Group,
        ImageItemViewModel.BoardObjectKind.FlowBox => Icons.ToolShapes,
        ImageItemViewModel.BoardObjectKind.Table => Icons.Table,
        ImageItemViewModel.BoardObjectKind.Interactive => Icons.ToolbarCheck,
        ImageItemViewModel.BoardObjectKind.Gauge => Icons.ToolbarCheck,
        _ when OutlinerItemKinds.IsFolder(kind) => isExpanded ? Icons.FolderOpen : Icons.Folder,
        ImageItemViewModel.BoardObjectKind.Group => Icons.Group,
        _ => Icons.Image
    };

    /// <summary>
    /// For example, ("Visibility", false, true) gives "Visibility: off (affected by parent
    /// folder)". A null state gives "Visibility: mixed in folder" and drops the inherited note.
    /// </summary>
    private static string GetColumnToolTip(string label, bool? state, bool inheritedState)
    {
        var inheritedText = inheritedState ? " (affected by parent folder)" : string.Empty;
        return state switch
        {
            true => $"{label}{inheritedText}",
            false => $"{label}: off{inheritedText}",
            _ => $"{label}: mixed in folder"
        };
    }

    private static Brush CreateRowLabelBrush(uint? argb)
    {
        // Null and 0 both mean no label and give a transparent brush.
        if (!argb.HasValue || argb.Value == 0)
        {
            return Brushes.Transparent;
        }

        var value = argb.Value;
        // Unpacks 0xAARRGGBB, so 0x80FF0000 becomes a red at alpha 128.
        var a = (byte)((value >> 24) & 0xff);
        var r = (byte)((value >> 16) & 0xff);
        var g = (byte)((value >> 8) & 0xff);
        var b = (byte)(value & 0xff);
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Freezing makes the brush immutable, and a new one is built on every read of
        // RowLabelBrush.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Formats as 8 uppercase hex digits with leading zeros; null or 0 gives an empty string.
    /// </summary>
    private static string FormatArgb(uint? argb) => argb is null or 0
        ? string.Empty
        : $"#{argb.Value.ToString("X8", CultureInfo.InvariantCulture)}";
}
