using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

/// <summary>
/// One open board in the document tab strip: the board, its title and icon, inline rename state
/// and the tab's collaboration presence.
/// </summary>
public sealed class BoardTabViewModel : ObservableObject
{
    private string _title;
    private string _renameText = string.Empty;
    private bool _isRenaming;
    private bool _isActive;
    private bool _isPinned;
    private bool _isChoosingIcon;
    private string _iconCatalogId = BoardProjectBoardRecord.DefaultIconCatalogId;

    public BoardTabViewModel(BoardViewModel board, string title)
    {
        Board = board ?? throw new ArgumentNullException(nameof(board));
        _title = string.IsNullOrWhiteSpace(title) ? "Untitled" : title.Trim();
        BoardDetails = new BoardDetailsViewModel(this);
    }

    public BoardViewModel Board { get; }

    public BoardCollaborationViewModel Collaboration { get; } = new();

    /// <summary>The details panel shown for the board itself when nothing is selected.</summary>
    public BoardDetailsViewModel BoardDetails { get; }

    /// <summary>The viewport colour treatment; it is saved with the board, so a change dirties it.</summary>
    public BoardViewportOverride ViewportOverride
    {
        get => Board.Settings.ViewportOverride;
        set
        {
            if (Board.Settings.ViewportOverride == value)
                return;
            Board.Settings.ViewportOverride = value;
            Board.IsDirty = true;
            Raise();
        }
    }

    /// <summary>Re-reads ViewportOverride after the board's settings were replaced (a document load).</summary>
    public void RefreshViewportOverrideBinding() => Raise(nameof(ViewportOverride));

    /// <summary>The id the browser bridge names this board by; it follows the board's document id.</summary>
    public string DocumentId => Board.LocalDocumentId.ToString("N");

    public string Title
    {
        get => _title;
        set => SetField(ref _title, string.IsNullOrWhiteSpace(value) ? _title : value.Trim());
    }

    public string RenameText
    {
        get => _renameText;
        set => SetField(ref _renameText, value ?? string.Empty);
    }

    public bool IsRenaming
    {
        get => _isRenaming;
        private set => SetField(ref _isRenaming, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => SetField(ref _isPinned, value);
    }

    public bool IsChoosingIcon
    {
        get => _isChoosingIcon;
        set => SetField(ref _isChoosingIcon, value);
    }

    public string IconCatalogId => _iconCatalogId;

    public string IconGlyph => EmojiCatalog.FindById(IconCatalogId)?.Glyph ?? "📄";

    public void BeginRename()
    {
        RenameText = Title;
        IsRenaming = true;
    }

    /// <summary>A blank entry keeps the current title.</summary>
    public void CommitRename()
    {
        if (!IsRenaming)
            return;
        Title = RenameText;
        IsRenaming = false;
    }

    public void CancelRename()
    {
        RenameText = Title;
        IsRenaming = false;
    }

    /// <summary>The user's choice: the icon is saved with the board, so the board becomes dirty.</summary>
    public void AssignIcon(string? iconCatalogId)
    {
        if (SetIcon(iconCatalogId))
            Board.IsDirty = true;
    }

    /// <summary>Puts back an icon read from a document or project without dirtying the board.</summary>
    public void RestoreIcon(string? iconCatalogId) => SetIcon(iconCatalogId);

    private bool SetIcon(string? iconCatalogId)
    {
        var normalized = EmojiCatalog.FindById(iconCatalogId ?? string.Empty)?.Id ?? BoardProjectBoardRecord.DefaultIconCatalogId;
        if (!SetField(ref _iconCatalogId, normalized, nameof(IconCatalogId)))
            return false;
        Raise(nameof(IconGlyph));
        return true;
    }
}
