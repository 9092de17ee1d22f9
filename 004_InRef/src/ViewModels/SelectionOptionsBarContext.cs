/*
 * Builds what the tool options bar shows for the current board selection or for a pending
 * placement, reading state from a MainViewModel. Item, Link and FeedbackNote are fixed when the
 * object is constructed. Titles, icons, the table editor session and the selection count are read
 * from the owner each time they are requested. Factory methods set up the placement and
 * table-editing variants, and the Is* flags derived from the chosen item decide which controls,
 * commands and details are offered. Commands route edits back to the owner, and the table resize
 * helpers change the row or column count and then the item's virtual size.
 */
using System.Windows.Input;
using System.Windows.Media;
using InRef.Foundation;
using InRef.Systems.Boards.Application;
using InRef.UI;

namespace InRef.ViewModels;

public sealed class SelectionOptionsBarContext : ObservableObject, IToolOptionsBarContent
{
    private readonly MainViewModel _owner;
    /// <summary>
    /// Placement mode and its kind are fixed at construction; an arrow placement sets the mode but
    /// leaves the kind null.
    /// </summary>
    private readonly bool _isPlacement;
    private readonly BoardItemPlacementKind? _placementKind;
    private bool _isExpanded;

    /// <summary>
    /// Describes the live board selection, with no override item or link.
    /// </summary>
    public SelectionOptionsBarContext(MainViewModel owner)
        : this(owner, null, null)
    {
    }

    private SelectionOptionsBarContext(
        MainViewModel owner,
        ImageItemViewModel? itemOverride,
        BoardLinkViewModel? linkOverride,
        bool isPlacement = false,
        BoardItemPlacementKind? placementKind = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _isPlacement = isPlacement;
        _placementKind = placementKind;
        // An override item wins. Otherwise the board's selected item is used only outside
        // placement and only when exactly one object is selected.
        Item = itemOverride ?? (!isPlacement && owner.Board.SelectionCount == 1 ? owner.Board.SelectedItem : null);
        Link = linkOverride ?? (!isPlacement && owner.Board.SelectionCount == 1 ? owner.Board.SelectedLink : null);
        // The feedback note is taken whenever the board reports one, whatever the selection count,
        // and it then wins in DetailsContent, SelectionCount and the title.
        FeedbackNote = !isPlacement && owner.Board.HasSelectedFeedbackNote
            ? owner.Board.SelectedFeedbackNote
            : null;
        // Each can-execute check reads Item when it is evaluated, so a context without a table or
        // code item leaves the matching commands disabled.
        EditCommand = new RelayCommand(EditPrimary, () => CanEditPrimary);
        CopyCodeCommand = new RelayCommand(CopyCode, () => Item?.HasCodeContent == true);
        AddTableRowCommand = new RelayCommand(AddTableRow, () => Item is { IsTable: true });
        AddTableColumnCommand = new RelayCommand(AddTableColumn, () => Item is { IsTable: true });
    }

    /// <summary>
    /// The item returned by TextPlacementStyle.For becomes the override, so the bar edits that item
    /// rather than a board selection.
    /// </summary>
    internal static SelectionOptionsBarContext ForTextPlacement(MainViewModel owner)
    {
        return new SelectionOptionsBarContext(
            owner,
            TextPlacementStyle.For(owner),
            null,
            isPlacement: true,
            placementKind: BoardItemPlacementKind.Text);
    }

    internal static SelectionOptionsBarContext ForItemPlacement(MainViewModel owner, BoardItemPlacementRequest request)
    {
        return new SelectionOptionsBarContext(
            owner,
            owner.PlacementDrafts.GetItem(request),
            null,
            isPlacement: true,
            placementKind: request.Kind);
    }

    internal static SelectionOptionsBarContext ForArrowPlacement(MainViewModel owner)
    {
        return new SelectionOptionsBarContext(owner, null, owner.PlacementDrafts.Arrow, isPlacement: true);
    }

    /// <summary>
    /// Throws when the owner has no active table editor session. The session's item becomes the
    /// override, and because isPlacement stays false the selection-based properties still apply.
    /// </summary>
    internal static SelectionOptionsBarContext ForTableEditing(MainViewModel owner)
    {
        TableEditorActionBarSession session = owner.ActiveTableEditorActionBar
            ?? throw new InvalidOperationException("A Table editor action-bar context requires an active session.");
        return new SelectionOptionsBarContext(owner, session.Item, null);
    }

    public MainViewModel Owner => _owner;
    /// <summary>
    /// Not cached; every read follows the owner's current selection or this context's placement
    /// kind.
    /// </summary>
    public string Title => IsPlacement ? ResolvePlacementTitle() : ResolveTitle(_owner);
    public ImageSource? IconData => IsPlacement ? ResolvePlacementIcon() : ResolveIcon(_owner);
    public ImageItemViewModel? Item { get; }
    public BoardLinkViewModel? Link { get; }
    public BoardFeedbackNoteViewModel? FeedbackNote { get; }

    /// <summary>
    /// Text placement has no details content; otherwise a feedback note wins over a link, and a
    /// link wins over an item.
    /// </summary>
    public object? DetailsContent => IsTextPlacement
        ? null
        : FeedbackNote ?? (object?)Link ?? Item;

    public bool IsPlacement => _isPlacement;
    public bool IsTextPlacement => _placementKind == BoardItemPlacementKind.Text;
    /// <summary>
    /// Placement, table editing and a feedback note each count as one object; only a plain
    /// selection reports the board's own count, so three selected items give 3 and make
    /// IsMultipleSelection true.
    /// </summary>
    public int SelectionCount => IsPlacement ? 1 : IsTableEditing ? 1 : FeedbackNote is null ? _owner.Board.SelectionCount : 1;
    public bool IsMultipleSelection => SelectionCount > 1;
    public bool IsSingleItem => Item is not null && SelectionCount == 1;
    public bool IsLink => Link is not null;
    public bool IsFeedbackNote => FeedbackNote is not null;
    public bool IsImage => Item?.IsImage == true;
    public bool IsText => Item?.IsRegularText == true;
    public bool IsCode => Item?.IsCodeBlock == true;
    public bool ShowCodeCopy => IsCode && !IsPlacement;
    public bool IsTable => Item?.IsTable == true;

    /// <summary>
    /// Returns the owner's active session only for a table item whose session refers to this same
    /// board and this same item by reference; a session open for another item yields null.
    /// </summary>
    public TableEditorActionBarSession? TableEditorActionBar
        => IsTable && ReferenceEquals(_owner.ActiveTableEditorActionBar?.Board, _owner.Board)
            && ReferenceEquals(_owner.ActiveTableEditorActionBar?.Item, Item)
          ? _owner.ActiveTableEditorActionBar
          : null;

    public bool IsTableEditing => TableEditorActionBar is not null;
    public object? TableEditorContent => TableEditorActionBar?.Content;
    public bool ShowTableSummaryControls => IsTable && !IsTableEditing;
    public bool IsNote => Item?.IsNote == true;
    public bool IsModel => Item?.IsModel == true;
    public bool IsShape => Item?.IsShape == true;
    public bool IsEmoji => Item?.IsIcon == true;
    public bool IsVideo => Item?.IsVideo == true;
    public bool IsAudio => Item?.IsAudio == true;
    public bool IsInteractive => Item?.IsInteractive == true;
    /// <summary>
    /// A gauge is interactive but not a checkbox; every other interactive style counts as a
    /// checkbox here.
    /// </summary>
    public bool IsCheckbox => IsInteractive && Item?.InteractiveStyle != ImageItemViewModel.InteractiveStyleKind.Gauge;
    /// <summary>
    /// Requires the board's only selected item to be this exact Item and its canvas hierarchy not
    /// to be locked, so a placement context never allows interactive edits.
    /// </summary>
    public bool CanEditInteractive => !IsPlacement && IsCheckbox && _owner.Board.SelectionCount == 1
        && ReferenceEquals(_owner.Board.SelectedItem, Item)
        && !_owner.Board.IsCanvasHierarchyEffectivelyLocked(Item);
    public bool IsGroup => Item?.IsGroup == true;
    public bool IsFrame => Item?.IsFrame == true;
    public bool IsFolder => Item?.IsFolder == true;
    public bool IsEmpty => Item?.IsEmpty == true;

    /// <summary>
    /// True only for one item that none of the specific kind flags below claims.
    /// </summary>
    public bool IsGenericItem => IsSingleItem
        && !IsImage
        && !IsText
        && !IsCode
        && !IsTable
        && !IsNote
        && !IsModel
        && !IsShape
        && !IsEmoji
        && !IsVideo
        && !IsAudio
        && !IsCheckbox
        && !IsGroup
        && !IsFrame
        && !IsFolder
        && !IsEmpty;

    /// <summary>
    /// Hidden in placement and for regular text, tables and notes, even where CanEditPrimary is
    /// true.
    /// </summary>
    public bool ShowPrimaryAction => !IsPlacement && CanEditPrimary && !IsText && !IsTable && !IsNote;

    /// <summary>
    /// Falls back to 1 with no item. Setting it goes through ResizeTableRows, which ignores
    /// non-table items and non-finite values.
    /// </summary>
    public double TableRowCount
    {
        get => Item?.TableRowCount ?? 1;
        set => ResizeTableRows(value);
    }

    public double TableColumnCount
    {
        get => Item?.TableColumnCount ?? 1;
        set => ResizeTableColumns(value);
    }

    /// <summary>
    /// ShowExpandButton can be true while CanExpand is false, for example with several objects
    /// selected or with nothing in DetailsContent.
    /// </summary>
    public bool CanExpand => !IsTextPlacement && !IsCode && !IsTableEditing && DetailsContent is not null && !IsMultipleSelection;
    public bool ShowExpandButton => !IsTextPlacement && !IsCode && !IsTableEditing;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    /// <summary>
    /// Example: two selected objects give "2 objects". Otherwise the feedback note status is used,
    /// then the link's ports as "From to To", then the item's display name, then "Selection".
    /// </summary>
    public string SelectionSummary => IsMultipleSelection
        ? $"{SelectionCount} objects"
        : FeedbackNote?.StatusText
          ?? (Link is not null ? $"{Link.FromPort} to {Link.ToPort}" : Item?.DisplayName ?? "Selection");

    /// <summary>
    /// The or-patterns all test Item, so this reads as not in placement and Item being an image,
    /// text, note or table.
    /// </summary>
    public bool CanEditPrimary => !IsPlacement && Item is { IsImage: true } or { IsText: true } or { IsNote: true } or { IsTable: true };

    /// <summary>
    /// Arms are tried top to bottom, so an item flagged both as a code block and as text gets "Edit
    /// code", and an image gets "Edit pixels" before any later arm is checked.
    /// </summary>
    public string EditLabel => Item switch
    {
        null => "Edit",
        { IsImage: true } => "Edit pixels",
        { IsTable: true } => "Edit cells",
        { IsNote: true } => "Edit note",
        { IsCodeBlock: true } => "Edit code",
        { IsText: true } => "Edit text",
        _ => "Edit"
    };

    public ICommand EditCommand { get; }
    public ICommand CopyCodeCommand { get; }
    public ICommand AddTableRowCommand { get; }
    public ICommand AddTableColumnCommand { get; }

    /// <summary>
    /// An arrow placement has no kind, so it reaches the final line and becomes "Arrow" through its
    /// Link override; kinds without a case go through the same Link check.
    /// </summary>
    private string ResolvePlacementTitle()
    {
        if (_placementKind is not null)
        {
            return _placementKind.Value switch
            {
                BoardItemPlacementKind.Text => "Text",
                BoardItemPlacementKind.CodeBlock => "Code block",
                BoardItemPlacementKind.Note => "Note",
                BoardItemPlacementKind.Table => "Table",
                BoardItemPlacementKind.Shape => "Shape",
                BoardItemPlacementKind.Group => "Group",
                _ => Link is not null ? "Arrow" : "Placement"
            };
        }
        return Link is not null ? "Arrow" : "Placement";
    }

    /// <summary>
    /// Matches ResolvePlacementTitle case for case, with the connector icon for arrows and the
    /// select icon otherwise.
    /// </summary>
    private ImageSource ResolvePlacementIcon()
    {
        if (_placementKind is not null)
        {
            return _placementKind.Value switch
            {
                BoardItemPlacementKind.Text => Icons.ToolText,
                BoardItemPlacementKind.CodeBlock => Icons.ToolCodeBlock,
                BoardItemPlacementKind.Note => Icons.ToolNote,
                BoardItemPlacementKind.Table => Icons.ToolTable,
                BoardItemPlacementKind.Shape => Icons.ToolShapes,
                BoardItemPlacementKind.Group => Icons.ToolGroup,
                _ => Link is not null ? Icons.ToolConnector : Icons.ToolSelect
            };
        }
        return Link is not null ? Icons.ToolConnector : Icons.ToolSelect;
    }

    /// <summary>
    /// Checks run in order: a feedback note, then several selected objects (three give "3
    /// selected"), then a link, then the single item. Within the switch the first matching arm
    /// decides, so a highlighter stroke is named before other strokes, and an item that matches no
    /// arm uses its own KindLabel.
    /// </summary>
    public static string ResolveTitle(MainViewModel owner)
    {
        if (owner.Board.HasSelectedFeedbackNote)
        {
            return "Feedback note";
        }

        if (owner.Board.SelectionCount > 1)
        {
            return $"{owner.Board.SelectionCount} selected";
        }

        if (owner.Board.SelectedLink is not null)
        {
            return "Arrow";
        }

        return owner.Board.SelectedItem switch
        {
            null => "Selection",
            { IsStroke: true } stroke when IsHighlighterStroke(stroke) => "Highlighter stroke",
            { IsStroke: true } => "Pen stroke",
            { IsCodeBlock: true } => "Code",
            { IsModel: true } => "Mesh",
            { IsIcon: true } => "Emoji",
            { IsImage: true } => "Image",
            { IsText: true } => "Text",
            { IsTable: true } => "Table",
            { IsNote: true } => "Note",
            { IsShape: true } => "Shape",
            { IsVideo: true } => "Video",
            { IsAudio: true } => "Audio",
            { IsInteractive: true, InteractiveStyle: ImageItemViewModel.InteractiveStyleKind.Gauge } => "Gauge",
            { IsInteractive: true } => "Checkbox",
            { IsFrame: true } => "Frame",
            { IsGroup: true } => "Group",
            { IsFolder: true } => "Folder",
            { IsEmpty: true } => "Empty",
            { } item => item.KindLabel
        };
    }

    /// <summary>
    /// Uses the same order as ResolveTitle, but frames and groups share the group icon, gauges and
    /// checkboxes share the check icon, and unmatched items fall back to the select icon.
    /// </summary>
    public static ImageSource ResolveIcon(MainViewModel owner)
    {
        if (owner.Board.HasSelectedFeedbackNote)
        {
            return Icons.ToolFeedbackNote;
        }

        if (owner.Board.SelectionCount > 1)
        {
            return Icons.ToolGroup;
        }

        if (owner.Board.SelectedLink is not null)
        {
            return Icons.ToolConnector;
        }

        return owner.Board.SelectedItem switch
        {
            null => Icons.ToolSelect,
            { IsStroke: true } stroke when IsHighlighterStroke(stroke) => Icons.ToolHighlighter,
            { IsStroke: true } => Icons.ToolPen,
            { IsCodeBlock: true } => Icons.ToolCodeBlock,
            { IsModel: true } => Icons.ToolMesh,
            { IsIcon: true } => Icons.ToolLibrary,
            { IsImage: true } => Icons.Image,
            { IsText: true } => Icons.ToolText,
            { IsTable: true } => Icons.ToolTable,
            { IsNote: true } => Icons.ToolNote,
            { IsShape: true } => Icons.ToolShapes,
            { IsVideo: true } => Icons.ToolbarVideo,
            { IsAudio: true } => Icons.ToolbarAudio,
            { IsInteractive: true } => Icons.ToolbarCheck,
            { IsFrame: true } or { IsGroup: true } => Icons.ToolGroup,
            { IsFolder: true } => Icons.ToolbarFolder,
            { IsEmpty: true } => Icons.ToolbarEmpty,
            _ => Icons.ToolSelect
        };
    }

    private static bool IsHighlighterStroke(ImageItemViewModel stroke)
    {
        return stroke.StrokeInkKind == ImageItemViewModel.PenStrokeInkKind.Highlighter;
    }

    /// <summary>
    /// Refuses styles whose integer value lies outside 0 to 6. Item is non-null once
    /// CanEditInteractive holds, because IsInteractive is false for a null Item.
    /// </summary>
    public bool TrySetInteractiveStyle(ImageItemViewModel.InteractiveStyleKind style)
    {
        if (!CanEditInteractive || (int)style is < 0 or > 6)
        {
            return false;
        }

        Item!.InteractiveStyle = style;
        return true;
    }

    /// <summary>
    /// Returns false without calling the owner when editing is not allowed; otherwise the owner's
    /// result is returned.
    /// </summary>
    public bool TryToggleInteractiveState()
    {
        return CanEditInteractive && _owner.ToggleInteractiveState(Item!);
    }

    /// <summary>
    /// Image is tested first, so an item flagged as both image and table opens the pixel editor;
    /// text and notes share the text edit request.
    /// </summary>
    private void EditPrimary()
    {
        if (Item is null)
        {
            return;
        }

        if (Item.IsImage)
        {
            _owner.RequestEnterRasterImageEdit(Item);
        }
        else if (Item.IsTable)
        {
            _owner.RequestBoardTableEdit(Item);
        }
        else if (Item.IsText)
        {
            _owner.RequestBoardTextEdit(Item);
        }
        else if (Item.IsNote)
        {
            _owner.RequestBoardTextEdit(Item);
        }
    }

    private void CopyCode()
    {
        if (Item is { IsCodeBlock: true } item)
        {
            _owner.CopyCodeBlockText(item);
        }
    }

    /// <summary>
    /// Asks for one more row than now; the 200-row cap in ResizeTableRows leaves a table that
    /// already has 200 rows unchanged.
    /// </summary>
    private void AddTableRow()
    {
        if (Item is not { IsTable: true } item)
        {
            return;
        }

        ResizeTableRows(item.TableRowCount + 1);
    }

    private void AddTableColumn()
    {
        if (Item is not { IsTable: true } item)
        {
            return;
        }

        ResizeTableColumns(item.TableColumnCount + 1);
    }

    /// <summary>
    /// Clamps and rounds the request, then adds or removes rows one at a time at the current last
    /// index until the count matches. It then changes the item height by 38 per row added or
    /// removed, never going below 60.
    /// </summary>
    private void ResizeTableRows(double requestedCount)
    {
        if (Item is not { IsTable: true } item || !double.IsFinite(requestedCount))
        {
            return;
        }

        // Example: 3.5 becomes 4, 0 becomes 1 and 250 becomes 200; AwayFromZero rounds 2.5 up to 3
        // instead of to the even 2.
        int target = (int)Math.Round(Math.Clamp(requestedCount, 1d, 200d), MidpointRounding.AwayFromZero);
        int originalRows = item.TableRowCount;
        while (item.TableRowCount < target)
        {
            item.AddTableRow(item.TableRowCount - 1);
        }
        while (item.TableRowCount > target)
        {
            item.RemoveTableRow(item.TableRowCount - 1);
        }
        // Example: going from 2 to 4 rows on a table 100 high sets the height to 176; going back
        // from 4 to 1 gives 176 - 114 = 62.
        int changedRows = item.TableRowCount - originalRows;
        if (changedRows != 0)
        {
            item.SetVirtualPixelSize(item.PixelWidth, Math.Max(60, item.PixelHeight + changedRows * 38));
        }
        // Runs even when the count did not change, so a clamped request still announces
        // TableRowCount; a non-finite request returns above and does not reach it.
        Raise(nameof(TableRowCount));
    }

    private void ResizeTableColumns(double requestedCount)
    {
        if (Item is not { IsTable: true } item || !double.IsFinite(requestedCount))
        {
            return;
        }

        // Same rounding as for rows, with a cap of 50 columns.
        int target = (int)Math.Round(Math.Clamp(requestedCount, 1d, 50d), MidpointRounding.AwayFromZero);
        int originalColumns = item.TableColumnCount;
        while (item.TableColumnCount < target)
        {
            item.AddTableColumn(item.TableColumnCount - 1);
        }
        while (item.TableColumnCount > target)
        {
            item.RemoveTableColumn(item.TableColumnCount - 1);
        }
        int changedColumns = item.TableColumnCount - originalColumns;
        // Each column changes the width by 150, with a floor of 160; for example, going from 3 to
        // 5 columns on a table 400 wide gives 700.
        if (changedColumns != 0)
        {
            item.SetVirtualPixelSize(Math.Max(160, item.PixelWidth + changedColumns * 150), item.PixelHeight);
        }
        Raise(nameof(TableColumnCount));
    }
}
