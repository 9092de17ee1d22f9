/*
 * Tracks one live crop edit on a board image item. Begin captures the item's crop, position, pixel
 * size and size-override flag, plus the board's dirty flag, and opens an interactive position
 * batch on the board. From then on DraftNormalized holds the crop being edited. BeginDrag and
 * EndDrag bracket each handle drag, keeping the draft and pointer from the start of the drag as
 * the reference for later moves. RestoreOriginal writes the captured values back, and Clear resets
 * the flags, the handles and both references.
 */
using System;
using System.Windows;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Controls;

internal sealed class LiveCropSession
{
    public bool Active { get; private set; }
    public bool Dragging { get; private set; }
    public ImageItemViewModel? Item { get; private set; }
    /// <summary>
    /// Defaults to the whole image in normalized units until Begin replaces it.
    /// </summary>
    public Rect DraftNormalized { get; set; } = new Rect(0, 0, 1, 1);
    public LiveCropHandle DragHandle { get; private set; }
    public LiveCropHandle HoverHandle { get; set; } = LiveCropHandle.None;
    public Rect DragStartNormalized { get; private set; }
    public Point DragStartPoint { get; private set; }
    public Rect OriginalNormalized { get; private set; }
    public double OriginalX { get; private set; }
    public double OriginalY { get; private set; }
    public int OriginalPixelWidth { get; private set; }
    public int OriginalPixelHeight { get; private set; }
    public bool OriginalSizeOverride { get; private set; }
    public bool BoardWasDirty { get; private set; }
    public IDisposable? EditBatch { get; private set; }

    public void Begin(ImageItemViewModel item, BoardViewModel board)
    {
        Item = item;
        // The original and the draft start out as the same normalized rectangle.
        OriginalNormalized = LiveCropInteraction.Normalize(item.CropRectNormalized);
        DraftNormalized = OriginalNormalized;
        OriginalX = item.X;
        OriginalY = item.Y;
        OriginalPixelWidth = item.PixelWidth;
        OriginalPixelHeight = item.PixelHeight;
        OriginalSizeOverride = item.HasVirtualPixelSizeOverride;
        BoardWasDirty = board.IsDirty;
        EditBatch = board.BeginInteractivePositionBatch();
        Active = true;
    }

    public void BeginDrag(LiveCropHandle handle, Point normalizedPoint)
    {
        Dragging = true;
        DragHandle = handle;
        // The draft is copied here so the moves in this drag are measured from the crop as it
        // stood when the drag began.
        DragStartNormalized = DraftNormalized;
        DragStartPoint = normalizedPoint;
    }

    public void EndDrag()
    {
        Dragging = false;
        DragHandle = LiveCropHandle.None;
    }

    public void RestoreOriginal()
    {
        // Does nothing if Begin was never called or Clear has already dropped the item.
        if (Item == null)
            return;
        Item.RestoreVirtualPixelSizeState(OriginalPixelWidth, OriginalPixelHeight, OriginalSizeOverride);
        Item.X = OriginalX;
        Item.Y = OriginalY;
        Item.SetCropNormalized(OriginalNormalized);
    }

    public void Clear()
    {
        Active = false;
        Dragging = false;
        Item = null;
        DragHandle = LiveCropHandle.None;
        HoverHandle = LiveCropHandle.None;
        EditBatch = null;
    }
}
