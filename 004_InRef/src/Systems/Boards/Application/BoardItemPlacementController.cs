/*
 * Holds at most one pending board-item placement between choosing an item and clicking the board,
 * and creates the item through the owning MainViewModel. Begin validates the request, abandons any
 * earlier model placement, leaves parenting mode and switches off the drawing tools, then stores
 * the request and raises the change callback. Commit consumes the pending request at a world
 * point, creates the item, applies drafts, optionally attaches it to a target, and sets status
 * text, while Cancel simply drops it. A model payload on a dropped or failed request is discarded
 * on the owner and completed with placed false; a successful commit completes it with true.
 */
using InRef.ViewModels;
using System;
using System.Windows;

namespace InRef.Systems.Boards.Application;

/// <summary>
/// Owns the pending create-on-click item while reusing MainViewModel's existing item factories and placement rules.
/// </summary>
public sealed class BoardItemPlacementController
{
    private readonly MainViewModel _owner;
    /// <summary>
    /// Invoked whenever Pending changes, either at once or deferred until after rendering.
    /// </summary>
    private readonly Action _pendingChanged;

    public BoardItemPlacementController(MainViewModel owner, Action pendingChanged)
    {
        _owner = owner;
        _pendingChanged = pendingChanged;
    }

    public BoardItemPlacementRequest? Pending { get; private set; }

    public bool Begin(BoardItemPlacementRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A Model request is accepted only with a payload whose item really is a model object;
        // otherwise nothing changes and false is returned.
        if (request.Kind == BoardItemPlacementKind.Model &&
            (request.ModelPlacement is null || request.ModelPlacement.Item.Kind != ImageItemViewModel.BoardObjectKind.Model))
            return false;

        // Feedback notes skip the board item limit here and again in Commit; the lowercased
        // display name builds the action text, for example "add 3d model".
        if (request.Kind != BoardItemPlacementKind.FeedbackNote &&
            !_owner.EnsureCanCreateBoardItems(1, $"add {request.DisplayName.ToLowerInvariant()}"))
            return false;

        // Only a previous model request needs cleanup, since its payload must be completed; any
        // other pending request is just replaced. Pending is cleared before the owner's discard
        // call runs.
        if (Pending?.ModelPlacement is { } previousModelPlacement)
        {
            Pending = null;
            _owner.DiscardPreparedModelPlacement(previousModelPlacement);
            previousModelPlacement.Complete(placed: false);
        }
        _owner.ParentingMode.Cancel(_owner, false);
        _owner.TextToolEnabled = false;
        _owner.PenToolEnabled = false;
        _owner.BoardBrushToolEnabled = false;
        _owner.ArrowToolEnabled = false;
        _owner.EraserToolEnabled = false;
        _owner.SnipToolEnabled = false;
        _owner.EyedropperToolEnabled = false;
        // Drafts are prepared before Pending is set and the callback fires, so listeners see the
        // prepared state.
        _owner.PlacementDrafts.Prepare(request);
        Pending = request;
        _pendingChanged();
        _owner.StatusText = request.Kind switch
        {
            BoardItemPlacementKind.Shape => "Shape: click for the default size or drag to draw · Esc cancels",
            BoardItemPlacementKind.Icon => "Icon: click for the default size or drag to draw · Esc cancels",
            BoardItemPlacementKind.Model => "3D model: click for the default size or drag to scale · Esc cancels",
            _ => $"{request.DisplayName}: click the board to place it · Esc cancels"
        };
        return true;
    }

    public bool Cancel(bool showStatus)
    {
        // Clear raises the change callback before the model payload is discarded; with nothing
        // pending, Cancel does nothing and returns false.
        var cancelled = Clear(notify: true);
        if (cancelled is null) return false;
        if (cancelled.ModelPlacement is { } modelPlacement)
        {
            _owner.DiscardPreparedModelPlacement(modelPlacement);
            modelPlacement.Complete(placed: false);
        }
        if (showStatus) _owner.StatusText = $"{cancelled.DisplayName} placement cancelled.";
        return true;
    }

    public ImageItemViewModel? Commit(
        Point centerWorld,
        ImageItemViewModel? noteParentTarget = null,
        Rect? shapeBoundsWorld = null,
        bool deferPresentationNotification = false)
    {
        var request = Pending;
        if (request is null) return null;
        // The limit is checked again at click time because the check in Begin may no longer hold;
        // on failure the request is dropped and the limit is reported.
        if (request.Kind != BoardItemPlacementKind.FeedbackNote &&
            !_owner.CanCreateBoardItems(1))
        {
            Clear(notify: true);
            if (request.ModelPlacement is { } cancelledModelPlacement)
            {
                _owner.DiscardPreparedModelPlacement(cancelledModelPlacement);
                cancelledModelPlacement.Complete(placed: false);
            }
            _owner.StatusText =
                $"Cannot add {request.DisplayName.ToLowerInvariant()}. The {_owner.CurrentEditionName} board item limit of {_owner.CurrentBoardItemLimit} has been reached.";
            return null;
        }
        var modelPlacement = request.ModelPlacement;
        // While the model is still being prepared, the click or drag is stored on the payload and
        // Pending stays set, so the placement remains active.
        if (modelPlacement is not null && !modelPlacement.IsPrepared)
        {
            modelPlacement.QueueGesture(centerWorld, shapeBoundsWorld);
            _owner.StatusText = $"Preparing {modelPlacement.Item.DisplayName}… Placement position saved.";
            return null;
        }

        // With deferred notification, Pending is cleared silently and the callback runs only after
        // the next rendering pass.
        Clear(notify: !deferPresentationNotification);
        if (deferPresentationNotification) NotifyPendingChangedAfterPresentedFrame();
        // A feedback note is created on the owner but no item is returned to the caller.
        if (request.Kind == BoardItemPlacementKind.FeedbackNote)
        {
            _owner.CreateFeedbackNoteAt(centerWorld, string.Empty);
            return null;
        }
        // Unknown kinds and a Model request without a payload fall to null and take the failure
        // path below.
        var item = request.Kind switch
        {
            BoardItemPlacementKind.Text => _owner.AddTextAtWorld(centerWorld),
            BoardItemPlacementKind.CodeBlock => _owner.AddCodeBlockAtWorld(centerWorld, string.Empty, "plaintext"),
            BoardItemPlacementKind.Note => _owner.AddNoteAtWorld(centerWorld),
            BoardItemPlacementKind.Table => CreateTable(centerWorld),
            BoardItemPlacementKind.Shape => _owner.AddPreparedShapePlacement(request, centerWorld, shapeBoundsWorld),
            BoardItemPlacementKind.Icon => CreateIcon(request, centerWorld, shapeBoundsWorld),
            BoardItemPlacementKind.Group => _owner.CreateGroupAtWorld(centerWorld, _owner.PlacementDrafts.Group.Name),
            BoardItemPlacementKind.Model when request.ModelPlacement is { } modelPayload => _owner.CommitPreparedModelPlacement(
                modelPayload,
                centerWorld,
                shapeBoundsWorld),
            BoardItemPlacementKind.Interactive => _owner.AddInteractiveAtWorld(centerWorld, request.InteractiveStyle),
            BoardItemPlacementKind.Gauge => _owner.AddGaugeAtWorld(centerWorld, request.GaugeStyle),
            _ => null
        };
        // Pending is already cleared here, so a failed creation just releases any model payload
        // and returns null without setting status.
        if (item is null)
        {
            if (request.ModelPlacement is { } failedModelPlacement)
            {
                _owner.DiscardPreparedModelPlacement(failedModelPlacement);
                failedModelPlacement.Complete(placed: false);
            }
            return null;
        }
        // Shape and Model items get their size from the prepared request or payload, so drafts are
        // applied only to the other kinds.
        if (request.Kind != BoardItemPlacementKind.Shape && request.Kind != BoardItemPlacementKind.Model)
            _owner.PlacementDrafts.ApplyTo(request.Kind, item, centerWorld);

        // Only notes and interactive items are offered to the target, and they count as attached
        // only if auto-parenting succeeds.
        var attachedToNote = (request.Kind == BoardItemPlacementKind.Note || request.Kind == BoardItemPlacementKind.Interactive) &&
            noteParentTarget is not null &&
            _owner.Board.TryAutoParentInteractedItems([item], noteParentTarget);
        // The note is centred on the target's visible top-right corner; for a 100×60 note and an
        // anchor at (500, 200), X becomes 450 and Y becomes 170.
        if (attachedToNote && request.Kind == BoardItemPlacementKind.Note)
        {
            var attachmentAnchor = GetVisualTopRight(noteParentTarget!);
            var noteBounds = item.WorldBounds;
            item.X = attachmentAnchor.X - noteBounds.Width * 0.5;
            item.Y = attachmentAnchor.Y - noteBounds.Height * 0.5;
        }
        if (request.Kind == BoardItemPlacementKind.Text ||
            request.Kind == BoardItemPlacementKind.CodeBlock ||
            request.Kind == BoardItemPlacementKind.Note)
            _owner.RequestBoardTextEdit(item);
        if (request.Kind == BoardItemPlacementKind.Table)
            _owner.RequestBoardTableEdit(item);
        request.ModelPlacement?.Complete(placed: true);
        _owner.StatusText = attachedToNote
            ? request.Kind == BoardItemPlacementKind.Note
                ? $"Note placed and parented to {noteParentTarget!.DisplayName}."
                : $"{request.DisplayName} attached to {noteParentTarget!.DisplayName}."
            : request.Kind == BoardItemPlacementKind.Model
                ? $"{item.DisplayName} placed."
                : $"{request.DisplayName} placed.";
        return item;
    }

    /// <summary>
    /// Rotation is in degrees. For bounds (0, 0, 100, 50) rotated 90°, the center is (50, 25), the
    /// offset is (50, −25), and the result is (75, 75).
    /// </summary>
    private static Point GetVisualTopRight(ImageItemViewModel target)
    {
        // Rotate the top-right corner of the visible bounds around their center.
        var bounds = target.WorldBounds;
        // Near-zero rotation returns the unrotated corner without any trigonometry.
        if (Math.Abs(target.Rotation) < 0.0001) return bounds.TopRight;
        var center = new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);
        var radians = target.Rotation * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var offsetX = bounds.Right - center.X;
        var offsetY = bounds.Top - center.Y;
        return new Point(
            center.X + offsetX * cos - offsetY * sin,
            center.Y + offsetX * sin + offsetY * cos);
    }

    private ImageItemViewModel CreateTable(Point centerWorld)
    {
        var draft = _owner.PlacementDrafts.Table;
        return _owner.AddTableAtWorld(centerWorld, draft.TableRowCount, draft.TableColumnCount,
            draft.TableCells, draft.TableHasHeaderRow);
    }

    private ImageItemViewModel CreateIcon(
        BoardItemPlacementRequest request,
        Point centerWorld,
        Rect? worldBounds)
    {
        var item = _owner.AddIconAtWorld(
            centerWorld,
            request.IconGlyph,
            request.IconCatalogId,
            request.IconName,
            worldBounds);
        // The icon is added to the recent list only when its catalog id resolves; the item is
        // created either way.
        var icon = Services.EmojiCatalog.FindById(request.IconCatalogId);
        if (icon is not null) Services.EmojiCatalog.RememberRecent(icon);
        return item;
    }

    /// <summary>
    /// Returns the request that was pending, or null, so callers can clean up its payload after
    /// Pending is already null.
    /// </summary>
    private BoardItemPlacementRequest? Clear(bool notify = true)
    {
        var previous = Pending;
        if (previous is null) return null;
        Pending = null;
        if (notify) _pendingChanged();
        return previous;
    }

    private void NotifyPendingChangedAfterPresentedFrame()
    {
        // Notify once after the next frame has been presented.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // When there is no dispatcher or it is shutting down, no frame will come, so the callback
        // runs at once.
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            _pendingChanged();
            return;
        }
        // The handler is declared before it is assigned so the lambda can unsubscribe itself,
        // which makes it fire on only one Rendering event.
        EventHandler? rendering = null;
        rendering = (_, _) =>
        {
            System.Windows.Media.CompositionTarget.Rendering -= rendering;
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
            // Posting at Background priority lets work queued at higher priority run before the
            // callback.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, _pendingChanged);
        };
        System.Windows.Media.CompositionTarget.Rendering += rendering;
    }
}
