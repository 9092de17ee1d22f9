/*
 * Picks which tool options bar to show from the main view model's current tool state, and keeps a
 * bindable snapshot of that choice up to date. A static catalog holds an ordered list of
 * descriptors, and the first one whose predicate matches the owner wins, so list order sets
 * priority. ToolOptionsBarContext listens to the owner's PropertyChanged, re-resolves when a
 * relevant property name arrives, and raises change notifications for id, title, icon, automation
 * id, content and visibility. Content objects are kept across refreshes while the same
 * non-Selection descriptor, board and pending placement still apply, and are rebuilt otherwise.
 */
using InRef.Foundation;
using InRef.Systems.Boards.Application;
using System.ComponentModel;
using System.Windows.Media;

namespace InRef.ViewModels;

internal sealed record ToolDetailsDescriptor(
    ToolDetailsId Id,
    Func<string> Title,
    Func<string> Description,
    Func<string> Badge,
    Func<ImageSource> IconData,
    string? AutomationId,
    IReadOnlyList<ToolDetailsSectionViewModel> Sections);

/// <summary>
/// Describes one options bar. IsActive decides whether it applies to the owner, and Title, IconData
/// and Content are delegates evaluated against the owner on each refresh, so their values follow
/// the owner's current state. AutomationId is fixed per entry.
/// </summary>
internal sealed record ToolOptionsBarDescriptor(
    ToolDetailsId Id,
    Func<MainViewModel, bool> IsActive,
    Func<MainViewModel, string> Title,
    Func<MainViewModel, ImageSource> IconData,
    Func<MainViewModel, IToolOptionsBarContent?> Content,
    string AutomationId);

internal static class ToolOptionsBarCatalog
{
    /// <summary>
    /// Only changes to these owner property names, or a null or empty name, cause a refresh. A
    /// predicate or title that reads some other owner property is re-evaluated only when one of
    /// these changes. Names are compared ordinally.
    /// </summary>
    internal static readonly HashSet<string> RelevantOwnerProperties = new(StringComparer.Ordinal)
    {
        nameof(MainViewModel.PenToolEnabled),
        nameof(MainViewModel.PenHighlighter),
        nameof(MainViewModel.IsRasterImageEditMode),
        nameof(MainViewModel.BoardBrushToolEnabled),
        nameof(MainViewModel.RasterPaintSubTool),
        nameof(MainViewModel.EraserToolEnabled),
        nameof(MainViewModel.EraserDiameterPx),
        nameof(MainViewModel.SnipToolEnabled),
        nameof(MainViewModel.EyedropperToolEnabled),
        nameof(MainViewModel.TextToolEnabled),
        nameof(MainViewModel.PendingBoardItemPlacement),
        nameof(MainViewModel.ActiveTableEditorActionBar),
        nameof(MainViewModel.ArrowToolEnabled),
        nameof(MainViewModel.IsSelectionToolActive),
        nameof(MainViewModel.ShowSelectedStrokeBrushDetails)
    };

    /// <summary>
    /// Returns the first active entry, or null when none match, which leaves the bar hidden.
    /// Example: with the selection tool active and exactly one model item selected, the 3D Model
    /// entry matches before the general selection entry at the end of the list.
    /// </summary>
    internal static ToolOptionsBarDescriptor? Resolve(MainViewModel owner)
        => Descriptors.FirstOrDefault(descriptor => descriptor.IsActive(owner));

    /// <summary>
    /// Order is priority: specific tools and placements come first, stroke brush details come
    /// before the generic selection entry, and the generic selection entry is last as the fallback.
    /// Several entries share ToolDetailsId.Selection, so the id alone does not identify the entry.
    /// The Text entry matches either the text tool or a pending Text placement.
    /// </summary>
    private static readonly IReadOnlyList<ToolOptionsBarDescriptor> Descriptors =
    [
        new(
            ToolDetailsId.Selection,
            owner => owner.IsSelectionToolActive
                     && owner.Board.SelectionCount == 1
                     && owner.Board.SelectedItem is { IsModel: true },
            _ => "3D Model",
            _ => InRef.UI.Icons.ToolMesh,
            owner => new Model3DOptionsBarContext(owner),
            "ToolOptions.Model3D"),
        new(
            ToolDetailsId.Selection,
            owner => owner.ActiveTableEditorActionBar is { } session
                     && ReferenceEquals(session.Board, owner.Board),
            _ => "Table",
            _ => InRef.UI.Icons.ToolTable,
            owner => SelectionOptionsBarContext.ForTableEditing(owner),
            "ContextBar.Table.CellEditor"),
        new(
            ToolDetailsId.RasterPaint,
            owner => owner.IsRasterImageEditMode && owner.RasterPaintSubTool != RasterPaintSubToolKind.Selection,
            owner => "Image " + owner.DrawingModeName,
            owner => owner.DrawingModeIcon,
            owner => RasterBrushOptionsBarContext.For(owner),
            "ToolOptions.RasterPaint"),
        new(
            ToolDetailsId.Brush,
            owner => owner.BoardBrushToolEnabled,
            owner => owner.DrawingModeName,
            owner => owner.DrawingModeIcon,
            owner => RasterBrushOptionsBarContext.For(owner),
            "ToolOptions.Brush"),
        new(
            ToolDetailsId.Eraser,
            owner => owner.EraserToolEnabled,
            _ => "Eraser",
            _ => InRef.UI.Icons.ToolEraser,
            owner => new EraserOptionsBarContext(owner),
            "ToolOptions.Eraser"),
        new(
            ToolDetailsId.Eyedropper,
            owner => owner.EyedropperToolEnabled,
            _ => "Eyedropper",
            _ => InRef.UI.Icons.ToolEyedropper,
            owner => new EyedropperOptionsBarContext(owner),
            "ToolOptions.Eyedropper"),
        new(
            ToolDetailsId.Pen,
            owner => owner.PenToolEnabled,
            owner => owner.PenHighlighter ? "Highlighter" : "Pen",
            owner => owner.PenHighlighter ? InRef.UI.Icons.ToolHighlighter : InRef.UI.Icons.ToolPen,
            owner => owner.PenBrushDetails,
            "ToolOptions.Pen"),
        new(
            ToolDetailsId.Selection,
            owner => owner.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.CodeBlock,
            _ => "Code block",
            _ => InRef.UI.Icons.ToolCodeBlock,
            owner => SelectionOptionsBarContext.ForItemPlacement(owner, owner.PendingBoardItemPlacement),
            "ToolOptions.CodeBlock"),
        new(
            ToolDetailsId.Selection,
            owner => owner.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Note,
            _ => "Note",
            _ => InRef.UI.Icons.ToolNote,
            owner => SelectionOptionsBarContext.ForItemPlacement(owner, owner.PendingBoardItemPlacement),
            "ToolOptions.Note"),
        new(
            ToolDetailsId.Selection,
            owner => owner.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Table,
            _ => "Table",
            _ => InRef.UI.Icons.ToolTable,
            owner => SelectionOptionsBarContext.ForItemPlacement(owner, owner.PendingBoardItemPlacement),
            "ToolOptions.Table"),
        new(
            ToolDetailsId.Selection,
            owner => owner.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Shape,
            _ => "Shape",
            _ => InRef.UI.Icons.ToolShapes,
            owner => SelectionOptionsBarContext.ForItemPlacement(owner, owner.PendingBoardItemPlacement),
            "ToolOptions.Shape"),
        new(
            ToolDetailsId.Selection,
            owner => owner.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Group,
            _ => "Group",
            _ => InRef.UI.Icons.ToolGroup,
            owner => SelectionOptionsBarContext.ForItemPlacement(owner, owner.PendingBoardItemPlacement),
            "ToolOptions.Group"),
        new(
            ToolDetailsId.Arrow,
            owner => owner.ArrowToolEnabled,
            _ => "Arrow",
            _ => InRef.UI.Icons.ToolConnector,
            owner => SelectionOptionsBarContext.ForArrowPlacement(owner),
            "ToolOptions.Arrow"),
        new(
            ToolDetailsId.Text,
            owner => owner.TextToolEnabled || owner.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Text,
            _ => "Text",
            _ => InRef.UI.Icons.ToolText,
            owner => SelectionOptionsBarContext.ForTextPlacement(owner),
            "ToolOptions.Text"),
        new(
            ToolDetailsId.Selection,
            owner => owner.ShowSelectedStrokeBrushDetails,
            SelectionOptionsBarContext.ResolveTitle,
            SelectionOptionsBarContext.ResolveIcon,
            owner => owner.PenBrushDetails,
            "ContextBar.Stroke"),
        new(
            ToolDetailsId.Selection,
            owner => owner.IsSelectionToolActive
                     && (owner.Board.SelectionCount > 0 || owner.Board.HasSelectedFeedbackNote),
            SelectionOptionsBarContext.ResolveTitle,
            SelectionOptionsBarContext.ResolveIcon,
            owner => new SelectionOptionsBarContext(owner),
            "ContextBar.Selection")
    ];
}

/// <summary>
/// Bindable view of the currently resolved options bar. It subscribes to the owner in the
/// constructor and stays subscribed until Dispose.
/// </summary>
public sealed class ToolOptionsBarContext : ObservableObject, IDisposable
{
    private readonly MainViewModel _owner;
    private ToolDetailsId _toolId;
    private string _title = string.Empty;
    private ImageSource? _iconData;
    private IToolOptionsBarContent? _content;
    /// <summary>
    /// This field and the next two form the key of the last refresh. They are compared by reference
    /// to decide whether _content can be kept.
    /// </summary>
    private ToolOptionsBarDescriptor? _contentDescriptor;
    private object? _contentBoard;
    private object? _contentPlacement;
    private string _automationId = "ToolOptions.None";
    private bool _disposed;

    public ToolOptionsBarContext(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _owner.PropertyChanged += OnOwnerPropertyChanged;
        // Initial resolve so that the properties hold values before the first binding reads them.
        Refresh();
    }

    public ToolDetailsId ToolId => _toolId;
    public string Title => _title;
    public ImageSource? IconData => _iconData;
    public string AutomationId => _automationId;
    /// <summary>
    /// Example: the title "Eraser" gives "Eraser options", while an empty or whitespace title gives
    /// "Tool options".
    /// </summary>
    public string AutomationName => string.IsNullOrWhiteSpace(_title) ? "Tool options" : _title + " options";
    public IToolOptionsBarContent? Content => _content;
    /// <summary>
    /// A matched descriptor whose content delegate returns null still sets the id and title but
    /// leaves the bar hidden.
    /// </summary>
    public bool IsVisible => _content is not null;

    /// <summary>
    /// Passes straight through to the owner's eraser diameter. Its change notification comes from
    /// OnOwnerPropertyChanged.
    /// </summary>
    public double DiameterPx
    {
        get => _owner.EraserDiameterPx;
        set => _owner.EraserDiameterPx = value;
    }

    public void Refresh()
    {
        // After Dispose, refreshes do nothing, so late calls build no new content.
        if (_disposed)
        {
            return;
        }

        var descriptor = ToolOptionsBarCatalog.Resolve(_owner);
        // Content is kept only when the descriptor instance, board and pending placement are all
        // the same references as at the last refresh and the entry is not a Selection one.
        // Selection entries get new content on every refresh. Example: toggling PenHighlighter
        // keeps the Pen descriptor, board and placement, so the pen content is kept and only the
        // title and icon change.
        var content = descriptor is not null
            && descriptor.Id != ToolDetailsId.Selection
            && ReferenceEquals(descriptor, _contentDescriptor)
            && ReferenceEquals(_owner.Board, _contentBoard)
            && ReferenceEquals(_owner.PendingBoardItemPlacement, _contentPlacement)
                ? _content
                : descriptor?.Content(_owner);

        // The key is stored even when no descriptor matched, so the next refresh compares against
        // this state.
        _contentDescriptor = descriptor;
        _contentBoard = _owner.Board;
        _contentPlacement = _owner.PendingBoardItemPlacement;

        SetField(ref _toolId, descriptor?.Id ?? ToolDetailsId.None);
        // AutomationName is derived from the title, so it is raised only when the title setter
        // reports a change.
        if (SetField(ref _title, descriptor?.Title(_owner) ?? string.Empty))
        {
            Raise(nameof(AutomationName));
        }
        SetField(ref _iconData, descriptor?.IconData(_owner));
        SetField(ref _automationId, descriptor?.AutomationId ?? "ToolOptions.None");
        // IsVisible is computed from _content, so its value is captured before the swap and raised
        // separately only when visibility actually flips, for example from some content to null.
        var wasVisible = IsVisible;
        SetField(ref _content, content);
        if (wasVisible != IsVisible)
        {
            Raise(nameof(IsVisible));
        }
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A diameter change only re-raises DiameterPx and returns without a refresh, so the eraser
        // content is not rebuilt for it.
        if (e.PropertyName == nameof(MainViewModel.EraserDiameterPx))
        {
            Raise(nameof(DiameterPx));
            return;
        }

        // A null or empty property name means that all owner properties may have changed, so a
        // full refresh is done.
        if (string.IsNullOrEmpty(e.PropertyName)
            || ToolOptionsBarCatalog.RelevantOwnerProperties.Contains(e.PropertyName))
        {
            Refresh();
        }
    }

    /// <summary>
    /// Can be called more than once. Unsubscribing removes the owner's reference to this handler,
    /// and the cached key and content fields are cleared without raising change notifications.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _owner.PropertyChanged -= OnOwnerPropertyChanged;
        _content = null;
        _contentDescriptor = null;
        _contentBoard = null;
        _contentPlacement = null;
    }
}
