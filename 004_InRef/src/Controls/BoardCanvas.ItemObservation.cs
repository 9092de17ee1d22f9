/*
 * Keeps the canvas subscribed to the hooked board's items, links and feedback notes, and keeps its
 * observed-item sets in step with the board. The collection-change handlers attach or detach
 * per-object PropertyChanged handlers and track three item sets: all items, video items and
 * inline-playing video items. A Reset is handled by comparing the tracked set against the board's
 * current contents. Item changes can also cancel a live crop, mark the scene index dirty and
 * request a redraw. UnhookBoardItems undoes every subscription, and edit requests are deferred to
 * the dispatcher and rechecked when they run.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Detaches every handler attached for the current board and empties all tracked sets, so a
    /// later hook starts from nothing; calling it with no board hooked does nothing.
    /// </summary>
    private void UnhookBoardItems()
    {
        if (_hookedBoard is null)
        {
            return;
        }

        // The camera is remembered while _hookedBoard is still set, because the board reference is
        // cleared at the end of this method.
        RememberPresentedBoardViewCamera();
        _hookedBoard.PropertyChanged -= OnBoardViewCameraPropertyChanged;
        _hookedBoard.Items.CollectionChanged -= OnItemsChanged;
        _hookedBoard.Links.CollectionChanged -= OnLinksChanged;
        ((INotifyCollectionChanged)_hookedBoard.FeedbackNotes).CollectionChanged -= OnFeedbackNotesChanged;
        foreach (var item in _observedItems)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }
        _observedItems.Clear();
        _observedVideoItems.Clear();
        _observedInlinePlayingVideoItems.Clear();
        // Links have no tracked set, so their handlers are detached by walking the board's current
        // Links collection.
        foreach (var link in _hookedBoard.Links)
        {
            link.PropertyChanged -= OnLinkPropertyChanged;
        }
        foreach (var note in _observedFeedbackNotes)
        {
            note.PropertyChanged -= OnFeedbackNotePropertyChanged;
        }
        _observedFeedbackNotes.Clear();
        _hookedBoard = null;
    }

    /// <summary>
    /// Handles the board's item collection changes: cancels a crop whose item left, syncs the
    /// observed sets, then updates the scene index and redraws.
    /// </summary>
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset carries no OldItems, so in that case the crop item's presence is checked against
        // the board's items instead; with no board hooked the crop is cancelled.
        if (_liveCrop.Active && _liveCrop.Item is not null &&
            (e.Action != NotifyCollectionChangedAction.Reset
                ? e.OldItems?.Contains(_liveCrop.Item) ?? false
                : _hookedBoard is null || !_hookedBoard.Items.Contains(_liveCrop.Item)))
        {
            CancelLiveCropEdit(true);
        }

        // A Reset is diffed against the board's items: items no longer present are unsubscribed,
        // and items still present are kept, so each is subscribed only once.
        if (e.Action == NotifyCollectionChangedAction.Reset && _hookedBoard is not null)
        {
            MarkSceneIndexDirty();
            var current = new HashSet<ImageItemViewModel>(_hookedBoard.Items);
            // The stale items are copied into a list first because the loop removes them from
            // _observedItems while iterating.
            foreach (var item in _observedItems.Where(item => !current.Contains(item)).ToList())
            {
                item.PropertyChanged -= OnItemPropertyChanged;
                _observedItems.Remove(item);
                _observedVideoItems.Remove(item);
                _observedInlinePlayingVideoItems.Remove(item);
            }
            foreach (var item in current)
            {
                // Only text items newly observed here are auto-expanded, so text items that were
                // already observed before the Reset keep their bounds.
                if (ObserveItem(item) && item.Kind == ImageItemViewModel.BoardObjectKind.Text)
                {
                    AutoExpandTextBounds(item);
                }
            }
            RefreshLocalToolCursorForMediaOcclusionChange();
            RequestInvalidate();
            return;
        }
        if (e.OldItems is not null)
        {
            foreach (var item in e.OldItems.OfType<ImageItemViewModel>())
            {
                item.PropertyChanged -= OnItemPropertyChanged;
                _observedItems.Remove(item);
                _observedVideoItems.Remove(item);
                _observedInlinePlayingVideoItems.Remove(item);
            }
        }
        if (e.NewItems is not null)
        {
            foreach (var item in e.NewItems.OfType<ImageItemViewModel>())
            {
                ObserveItem(item);
                // Unlike the Reset branch, every added text item is auto-expanded, even when
                // ObserveItem returns false.
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Text)
                {
                    AutoExpandTextBounds(item);
                }
            }
        }
        // Only a single item appended at the end goes through the incremental path. For example,
        // with 5 items after the add, NewStartingIndex 4 qualifies, while an insert at index 2
        // marks the index dirty instead. The incremental add can also fail and fall back to the
        // dirty mark.
        var addedIncrementally =
            _hookedBoard is not null &&
            e.Action == NotifyCollectionChangedAction.Add &&
            e.OldItems is null &&
            e.NewItems?.Count == 1 &&
            e.NewStartingIndex == _hookedBoard.Items.Count - 1 &&
            e.NewItems[0] is ImageItemViewModel addedItem &&
            TryAddSceneItemIncrementally(_hookedBoard, addedItem);
        if (!addedIncrementally)
        {
            MarkSceneIndexDirty();
        }
        RefreshLocalToolCursorForMediaOcclusionChange();
        RequestInvalidate();
    }

    /// <summary>
    /// Starts inline editing after a dispatcher hop at Input priority; the kind and membership
    /// checks run when the callback fires, since the item may have left the board in the meantime.
    /// </summary>
    private void OnBoardTextEditRequested(ImageItemViewModel item)
    {
        base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (ViewModel is null ||
                (item.Kind is not (ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Shape) ||
                 !ViewModel.Board.Items.Contains(item)))
            {
                return;
            }
            StartInlineEdit(item, item.WorldBounds, false);
        });
    }

    /// <summary>
    /// Same deferral as the text edit request, limited to table items and opening the table editor.
    /// </summary>
    private void OnBoardTableEditRequested(ImageItemViewModel item)
    {
        base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (ViewModel is null ||
                item.Kind != ImageItemViewModel.BoardObjectKind.Table ||
                !ViewModel.Board.Items.Contains(item))
            {
                return;
            }
            StartTableEdit(item);
        });
    }

    /// <summary>
    /// Returns false when the item is already tracked, so its PropertyChanged handler is never
    /// attached twice; on success the video sets are also updated.
    /// </summary>
    private bool ObserveItem(ImageItemViewModel item)
    {
        if (!_observedItems.Add(item))
        {
            return false;
        }
        UpdateObservedVideoItem(item);
        item.PropertyChanged += OnItemPropertyChanged;
        return true;
    }

    /// <summary>
    /// Recomputes the item's membership in both video sets from its current kind and playback flag.
    /// A non-video item is removed from both sets, and a video that is not playing is removed from
    /// the inline-playing set.
    /// </summary>
    private void UpdateObservedVideoItem(ImageItemViewModel item)
    {
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Video)
        {
            _observedVideoItems.Add(item);
            if (item.IsInlineVideoPlaying)
            {
                _observedInlinePlayingVideoItems.Add(item);
            }
            else
            {
                _observedInlinePlayingVideoItems.Remove(item);
            }
        }
        else
        {
            _observedVideoItems.Remove(item);
            _observedInlinePlayingVideoItems.Remove(item);
        }
    }

    /// <summary>
    /// Returns false for a note already tracked, which keeps one handler per note.
    /// </summary>
    private bool ObserveFeedbackNote(BoardFeedbackNoteViewModel note)
    {
        if (!_observedFeedbackNotes.Add(note))
        {
            return false;
        }
        note.PropertyChanged += OnFeedbackNotePropertyChanged;
        return true;
    }

    /// <summary>
    /// Mirrors the item handler for feedback notes, without crop or scene-index work; a Reset is
    /// diffed against the board's notes.
    /// </summary>
    private void OnFeedbackNotesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset && _hookedBoard is not null)
        {
            var current = new HashSet<BoardFeedbackNoteViewModel>(_hookedBoard.FeedbackNotes);
            foreach (var note in _observedFeedbackNotes.Where(note => !current.Contains(note)).ToList())
            {
                note.PropertyChanged -= OnFeedbackNotePropertyChanged;
                _observedFeedbackNotes.Remove(note);
            }
            foreach (var note in current)
            {
                ObserveFeedbackNote(note);
            }
            RequestInvalidate();
            return;
        }
        if (e.OldItems is not null)
        {
            foreach (var note in e.OldItems.OfType<BoardFeedbackNoteViewModel>())
            {
                note.PropertyChanged -= OnFeedbackNotePropertyChanged;
                _observedFeedbackNotes.Remove(note);
            }
        }
        if (e.NewItems is not null)
        {
            foreach (var note in e.NewItems.OfType<BoardFeedbackNoteViewModel>())
            {
                ObserveFeedbackNote(note);
            }
        }
        RequestInvalidate();
    }

    /// <summary>
    /// Any change to a note's properties leads to a redraw.
    /// </summary>
    private void OnFeedbackNotePropertyChanged(object? sender, PropertyChangedEventArgs e) => RequestInvalidate();

    /// <summary>
    /// Swaps link handlers for the old and new lists in the event and always requests a redraw.
    /// </summary>
    private void OnLinksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (var link in e.OldItems.OfType<BoardLinkViewModel>())
            {
                link.PropertyChanged -= OnLinkPropertyChanged;
            }
        }
        if (e.NewItems is not null)
        {
            foreach (var link in e.NewItems.OfType<BoardLinkViewModel>())
            {
                link.PropertyChanged += OnLinkPropertyChanged;
            }
        }
        RequestInvalidate();
    }

    private void OnLinkPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the listed link properties trigger a redraw; any other property name is
        // ignored.
        switch (e.PropertyName)
        {
            case nameof(BoardLinkViewModel.IsSelected):
            case nameof(BoardLinkViewModel.FromWorldX):
            case nameof(BoardLinkViewModel.FromWorldY):
            case nameof(BoardLinkViewModel.FromId):
            case nameof(BoardLinkViewModel.ToPort):
            case nameof(BoardLinkViewModel.ToId):
            case nameof(BoardLinkViewModel.FromPort):
            case nameof(BoardLinkViewModel.ToWorldX):
            case nameof(BoardLinkViewModel.ToWorldY):
            case nameof(BoardLinkViewModel.TipStyle):
            case nameof(BoardLinkViewModel.FromEndpointKind):
            case nameof(BoardLinkViewModel.ToEndpointKind):
            case nameof(BoardLinkViewModel.Style):
            case nameof(BoardLinkViewModel.LinePattern):
            case nameof(BoardLinkViewModel.StrokeWidthPx):
            case nameof(BoardLinkViewModel.ColorArgb):
                RequestInvalidate();
                break;
        }
    }
}
