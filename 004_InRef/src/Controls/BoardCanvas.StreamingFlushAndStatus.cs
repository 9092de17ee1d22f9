/*
 * Drains queued bitmap-available notifications on the UI thread in small, time-bounded batches,
 * and maps the canvas's current tool and gesture state to a status id and message on the view
 * model. FlushStreamingInvalidation clears a request flag, publishes sources until a count cap, an
 * empty queue or about one millisecond stops it, and raises the flag again if sources remain,
 * before asking for a redraw. Each dequeued source is also removed from a companion dictionary so
 * the two collections stay in step. RefreshBoardInteractionStatus tests states in a fixed priority
 * order, so the first matching branch decides the status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    private void FlushStreamingInvalidation()
    {
        // Skip publishing while navigation or a retained gesture is active.
        if (IsNavigationInteractionActive() || IsRetainedToolOverlayGestureActive)
        {
            return;
        }

        // The flag is cleared before draining, not after, so a request raised while the loop runs
        // stays set.
        Interlocked.Exchange(ref _streamingInvalidateRequested, 0);

        // Keep UI-thread publication time bounded. The rest wait for the next flush.
        var published = 0;
        var durationStart = Stopwatch.GetTimestamp();
        // The elapsed check runs after each publish, so a non-empty queue yields at least one
        // notification per flush when the cap is positive. If each notification takes about 0.4
        // ms, the third one brings the total to 1.2 ms and ends the loop.
        while (published < MaxStreamingNotificationsPerTick
            && _pendingBitmapAvailableSources.TryDequeue(out var source))
        {
            _queuedBitmapAvailableSources.TryRemove(source, out _);
            NotifyCellOverviewBitmapAvailable(source);
            published++;
            if (Stopwatch.GetElapsedTime(durationStart).TotalMilliseconds >= 1d)
            {
                break;
            }
        }

        // Leftover sources, including any enqueued during the loop, raise the flag again so a
        // later flush continues the backlog.
        if (!_pendingBitmapAvailableSources.IsEmpty)
        {
            Interlocked.Exchange(ref _streamingInvalidateRequested, 1);
        }

        // A redraw is requested even when nothing was published.
        RequestInvalidate();
    }

    private void RefreshBoardInteractionStatus()
    {
        // Without a view model there is nowhere to report status, so nothing is done.
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // Crop is tested first, so an active crop hides every other state.
        if (_liveCrop.Active)
        {
            viewModel.SetBoardInteractionStatus(_liveCrop.Dragging ? "crop-dragging" : "crop-ready",
                _liveCrop.Dragging ? "Adjusting crop frame" : "Drag the crop frame or drag inside it to reposition");
        }
        else if (viewModel.PendingBoardItemPlacement is { } pendingPlacement)
        {
            // A sized placement drag reports drawing or scaling and skips the ready message.
            if (IsSizedItemPlacementDragActive)
            {
                viewModel.SetBoardInteractionStatus(
                    "item-placement-drawing",
                    pendingPlacement.Kind == Systems.Boards.Application.BoardItemPlacementKind.Model
                        ? "Scaling 3D model"
                        : "Drawing shape");
                return;
            }

            // Kinds other than Shape and Model fall back to the plain click hint.
            var ready = pendingPlacement.Kind switch
            {
                Systems.Boards.Application.BoardItemPlacementKind.Shape =>
                    "click for the default size or drag to draw",
                Systems.Boards.Application.BoardItemPlacementKind.Model =>
                    "click for the default size or drag to scale",
                _ => "click the board"
            };
            viewModel.SetBoardInteractionStatus("item-placement-ready",
                $"Place {pendingPlacement.DisplayName} · {ready} · Esc cancels");
        }
        else if (viewModel.ParentingMode.IsActive)
        {
            viewModel.SetBoardInteractionStatus("parent-target-ready", viewModel.ParentingMode.InteractionStatus);
        }
        else if (_draggingLink)
        {
            viewModel.SetBoardInteractionStatus("arrow-dragging", "Drawing arrow");
        }
        else if (_snipDragging)
        {
            viewModel.SetBoardInteractionStatus("snip-dragging", "Selecting a board area");
        }
        else if (IsPenDrawing)
        {
            viewModel.SetBoardInteractionStatus("pen-drawing", "Drawing with Pen");
        }
        else if (IsPenPolylineActive)
        {
            viewModel.SetBoardInteractionStatus("pen-polyline", "Chaining line segments");
        }
        else if (_eraserDragging)
        {
            viewModel.SetBoardInteractionStatus("eraser-erasing", "Erasing strokes");
        }
        else if (viewModel.BoardBrushToolEnabled)
        {
            viewModel.SetBoardInteractionStatus("brush-ready", "Brush tool active");
        }
        else if (viewModel.SnipToolEnabled)
        {
            viewModel.SetBoardInteractionStatus("snip-ready", "Snip tool active");
        }
        else if (_eyedropperGradientDragging)
        {
            viewModel.SetBoardInteractionStatus("eyedropper-gradient-dragging", "Drag to set gradient direction · release to create");
        }
        else if (viewModel.EyedropperToolEnabled)
        {
            // The id is the eyedropper mode's enum name in lower case, and no message text is
            // passed.
            viewModel.SetBoardInteractionStatus("eyedropper-" + viewModel.EyedropperMode.ToString().ToLowerInvariant(), null);
        }
        else if (viewModel.EraserToolEnabled)
        {
            viewModel.SetBoardInteractionStatus("eraser-ready", "Eraser tool active");
        }
        else if (viewModel.PenToolEnabled)
        {
            viewModel.SetBoardInteractionStatus("pen-ready", "Pen tool active");
        }
        else if (viewModel.ArrowToolEnabled)
        {
            viewModel.SetBoardInteractionStatus("arrow-ready", "Arrow tool active");
        }
        else if (viewModel.TextToolEnabled)
        {
            viewModel.SetBoardInteractionStatus("text-ready", "Text tool active");
        }
        else if (_draggingItem)
        {
            // Enabled tools are tested before this branch, so an item drag while a tool is enabled
            // shows that tool's status instead. Auto-parent feedback is shown only when a kind, a
            // target and at least one preview root are all present.
            if (_autoParentFeedbackKind != AutoParentFeedbackKind.None && _autoParentFeedbackTarget is not null
                && _autoParentPreviewRoots is { Count: > 0 } previewRoots)
            {
                // One root shows its kind label; three roots give "3 objects".
                var count = previewRoots.Count == 1 ? previewRoots[0].KindLabel : $"{previewRoots.Count} objects";
                var target = _autoParentFeedbackTarget.DisplayName;
                switch (_autoParentFeedbackKind)
                {
                    case AutoParentFeedbackKind.Attach:
                        viewModel.SetBoardInteractionStatus("auto-parent-ready", $"Release to attach {count} to {target} - hold Alt to keep separate");
                        break;
                    case AutoParentFeedbackKind.Detach:
                        viewModel.SetBoardInteractionStatus("auto-unparent-ready", $"Release to detach {count} from {target} - hold Alt to keep linked");
                        break;
                    // Any feedback kind other than None, Attach or Detach is reported as already
                    // linked.
                    default:
                        viewModel.SetBoardInteractionStatus("auto-parent-linked", $"{count} is linked to {target} - move clear of it to detach");
                        break;
                }
            }
            else if (viewModel.Board.Settings.AutoParentOnDrop)
            {
                viewModel.SetBoardInteractionStatus("item-dragging", "Moving selection - place it clearly over an object to attach; hold Alt to keep separate");
            }
            else
            {
                viewModel.SetBoardInteractionStatus("item-dragging", "Moving selection");
            }
        }
        else if (_transformMode != TransformMode.None)
        {
            // Mode id and summary come from the transform mode's name and whether a transform drag
            // is under way.
            var structured = Tools.Transform.BoardTransformStatusText.Describe(_transformMode.ToString(), _transformDragging);
            viewModel.SetBoardInteractionStatus(structured.ModeId, structured.Summary);
        }
        else
        {
            // Passing nulls clears the status when no state applies.
            viewModel.SetBoardInteractionStatus(null, null);
        }
    }
}
