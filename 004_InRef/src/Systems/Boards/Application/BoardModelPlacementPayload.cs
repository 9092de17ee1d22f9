/*
 * Carries a 3D-model item and its destination board through a placement gesture that may arrive
 * before the item is ready. A gesture made too early is stored with QueueGesture, and
 * SetPreparedItem later swaps in the ready item and marks it prepared. Complete reports the
 * outcome to the completion callback at most once.
 */
using InRef.ViewModels;
using System;
using System.Windows;

namespace InRef.Systems.Boards.Application;

/// <summary>
/// Owns a complete 3D-model object through an interruptible placement gesture. A null completion is an explicit cancellation.
/// </summary>
public sealed class BoardModelPlacementPayload
{
    private System.Action<bool>? _completion;
    /// <summary>
    /// 0 until Complete first runs, then 1; it is changed only with Interlocked.
    /// </summary>
    private int _completed;

    internal BoardModelPlacementPayload(
        ImageItemViewModel item,
        BoardViewModel destinationBoard,
        bool deleteSourceOnCancel,
        System.Action<bool> completion,
        bool isPrepared = true)
    {
        Item = item ?? throw new System.ArgumentNullException(nameof(item));
        DestinationBoard = destinationBoard ?? throw new System.ArgumentNullException(nameof(destinationBoard));
        DeleteSourceOnCancel = deleteSourceOnCancel;
        _completion = completion;
        IsPrepared = isPrepared;
    }

    public ImageItemViewModel Item { get; private set; }
    public BoardViewModel DestinationBoard { get; }
    public bool DeleteSourceOnCancel { get; }
    internal bool IsPrepared { get; private set; }
    /// <summary>
    /// Only the latest queued gesture is kept, because each call overwrites the previous one.
    /// </summary>
    internal (Point Center, Rect? Bounds)? QueuedGesture { get; private set; }

    internal void QueueGesture(Point center, Rect? bounds) => QueuedGesture = (center, bounds);

    internal void SetPreparedItem(ImageItemViewModel item)
    {
        Item = item;
        IsPrepared = true;
    }

    internal void Complete(bool placed)
    {
        // The atomic swap lets only the first call through, even under concurrent calls; later
        // calls return without invoking anything.
        if (System.Threading.Interlocked.Exchange(ref _completed, 1) != 0)
            return;

        // Taking the callback out and nulling the field drops the reference before it is invoked.
        var completion = System.Threading.Interlocked.Exchange(ref _completion, null);
        completion?.Invoke(placed);
    }
}
