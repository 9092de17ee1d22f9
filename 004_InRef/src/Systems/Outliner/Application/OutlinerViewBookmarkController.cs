using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Systems.Outliner.Application;

/// <summary>
/// Routes outliner bookmark editing commands through the canvas camera and board state owners.
/// It owns no UI layout and exposes only commands/queries needed by the outliner row UI.
/// </summary>
public sealed class OutlinerViewBookmarkController
{
    private readonly BoardCanvas _canvas;

    public OutlinerViewBookmarkController(BoardCanvas canvas) => _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));

    public bool CanCycleViewBookmarks => _canvas.ViewModel?.Board.ViewBookmarks.HasItems == true && _canvas.CanActivateViewBookmark();

    public BoardViewBookmarkViewModel? CreateViewBookmarkFromCurrentView()
    {
        var viewModel = _canvas.ViewModel;
        // Null when there is no board or the camera cannot be captured; no bookmark or marker is
        // created in either case.
        if (viewModel is null || !_canvas.TryCaptureViewBookmarkCamera(out var camera)) return null;
        var bookmark = viewModel.Board.ViewBookmarks.Add(camera);
        // A null bookmark means the collection refused the add, so no marker is placed and the cap
        // message is shown instead.
        if (bookmark is null)
        {
            viewModel.StatusText = $"A board can hold up to {64} view bookmarks.";
            return null;
        }

        var marker = CreateMarker(viewModel, bookmark);
        viewModel.StatusText = $"Bookmark placed: {marker.Name} · double-click it in the outliner to return";
        return bookmark;
    }

    /// <summary>
    /// A bookmark is a real board object: a waypoint icon anchored at the framed
    /// region. It is pinned in the outliner, tagged ("bookmark") and selected
    /// once placed.
    /// </summary>
    private static ImageItemViewModel CreateMarker(MainViewModel viewModel, BoardViewBookmarkViewModel bookmark)
    {
        // The marker scales inversely with the bookmark zoom so it stays a constant size on
        // screen. At zoom 2 the scale is 0.5, so the 64-unit glyph covers 32 board units. The
        // clamp keeps extreme zooms from making it vanishingly small or enormous.
        var logicalDiameter = System.Math.Clamp(1.0 / bookmark.ZoomScale, 0.05, 20.0);
        // The marker shares the bookmark's Id; focusing and TryFocusBookmarkObject find one from
        // the other through it.
        var marker = new ImageItemViewModel(string.Empty, default, 64, 64, false, false, false)
        {
            Id = bookmark.Id,
            Kind = ImageItemViewModel.BoardObjectKind.Icon,
            Name = bookmark.Name,
            X = bookmark.CenterX - (64.0 * logicalDiameter / 2.0),
            Y = bookmark.CenterY - (64.0 * logicalDiameter / 2.0),
            Z = viewModel.Board.NextZ(),
            Scale = logicalDiameter,
            OutlinerPinned = true,
            OutlinerTagText = "bookmark, waypoint",
        };
        // Flag is a catalog glyph.
        marker.TextContent = "🚩";
        marker.IconCatalogId = "flag";
        marker.ResetIconTintToCatalogDefaults();
        marker.TextSize = 44.0;
        marker.TextAlignment = System.Windows.TextAlignment.Center;
        marker.TextBoxEnabled = false;
        // Added before it is selected, because the selection replacement targets an item already
        // on the board.
        viewModel.Board.Add(marker);
        viewModel.Board.ReplaceSelectionWithSingleItem(marker);
        return marker;
    }

    public bool UpdateViewBookmarkFromCurrentView(BoardViewBookmarkViewModel bookmark)
    {
        var viewModel = _canvas.ViewModel;
        // Returns true even when the camera already matched, so callers can tell a no-op apart
        // from a failed capture.
        if (viewModel is null || bookmark is null || !_canvas.TryCaptureViewBookmarkCamera(out var camera)) return false;
        var updated = viewModel.Board.ViewBookmarks.Update(bookmark.Id, camera);
        viewModel.Board.ViewBookmarks.SetActive(bookmark.Id);
        viewModel.StatusText = updated
            ? $"Updated view bookmark: {bookmark.Name} · {bookmark.ZoomText} zoom"
            : $"View bookmark already matches this view: {bookmark.Name}";
        return true;
    }

    public bool TryFocusViewBookmark(BoardViewBookmarkViewModel bookmark)
    {
        var viewModel = _canvas.ViewModel;
        // A zero-sized canvas has no viewport to frame, so focus is refused before the camera is
        // touched.
        if (viewModel is null || bookmark is null || !_canvas.CanActivateViewBookmark() || _canvas.ActualWidth <= 0.0 || _canvas.ActualHeight <= 0.0) return false;
        // Prefer the marker's live position so the camera lands on it exactly.
        // Fall back to the captured centre for bookmarks whose marker was deleted.
        var marker = viewModel.Board.Items.FirstOrDefault(item => item.Id == bookmark.Id);
        // The centre is the marker origin plus half its scaled size, the inverse of the offset
        // CreateMarker applied.
        var liveCamera = marker is null ? bookmark.Camera : new BoardCameraPresence(
            marker.X + (marker.PixelWidth * marker.Scale / 2.0),
            marker.Y + (marker.PixelHeight * marker.Scale / 2.0),
            bookmark.ZoomScale);
        if (!BoardViewBookmarkViewModel.TryNormalizeCamera(liveCamera, out var camera)) return false;
        // Following a collaborator would pull the camera straight back, so following stops before
        // the jump.
        if (viewModel.ActiveBoardTab.Collaboration.IsFollowing) viewModel.StopFollowingCollaboration(CollaborationFollowChangeReason.LocalInput);
        _canvas.ApplyCollaborationCamera(camera, true);
        viewModel.Board.ViewBookmarks.SetActive(bookmark.Id);
        var itemName = marker?.DisplayName ?? bookmark.Name;
        viewModel.StatusText = $"Bookmark: {itemName} · {bookmark.ZoomText} zoom · Tab for next";
        return true;
    }

    /// <summary>Focuses the bookmark behind this outliner object; false when it is not one.</summary>
    public bool TryFocusBookmarkObject(ImageItemViewModel item)
    {
        if (item is null) return false;
        var bookmark = _canvas.ViewModel?.Board.ViewBookmarks.Find(item.Id);
        return bookmark is not null && TryFocusViewBookmark(bookmark);
    }

    public bool TryCycleViewBookmark(bool reverse = false)
    {
        // Null when there are no bookmarks; cycling then does nothing and returns false.
        var bookmark = _canvas.ViewModel?.Board.ViewBookmarks.GetAdjacent(reverse);
        return bookmark is not null && TryFocusViewBookmark(bookmark);
    }
}
