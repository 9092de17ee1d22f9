/*
 * Turns change notifications from board items and from the main view model into canvas reactions:
 * scene geometry and index updates, cache invalidation, tool and cursor syncing, and redraw
 * requests. Item geometry changes that arrive during a drag or transform are collected in a dirty
 * list, and FlushTransformSceneGeometry later applies them in one batch. Streamer callbacks use
 * Interlocked flags and Dispatcher.BeginInvoke, so they can be raised off the UI thread. Bursts of
 * these callbacks merge into one pump on a 16 ms background timer, which runs until no work is
 * left and then stops. ResetStreamingInvalidationPump clears all pump state.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Each branch below tests the property name on its own, so one notification can trigger
    /// several of them. For example, an X change can update geometry, pass through the auto-size
    /// block untouched, and still request a redraw at the end.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The video overlay is re-evaluated only when the item's kind or its inline playback state
        // changes, since those two decide whether the item is watched as a video.
        if (sender is ImageItemViewModel videoOverlayItem
            && (e.PropertyName == nameof(ImageItemViewModel.Kind)
                || e.PropertyName == nameof(ImageItemViewModel.IsInlineVideoPlaying)))
        {
            UpdateObservedVideoItem(videoOverlayItem);
        }

        // These rules apply only while a live crop is running on this exact item. Deselecting the
        // item commits the crop, and locking it cancels the crop. Other items' notifications never
        // touch the crop.
        if (_liveCrop.Active && ReferenceEquals(sender, _liveCrop.Item))
        {
            // The comparison uses == false rather than !, so a null crop item never counts as
            // deselected.
            if (e.PropertyName == nameof(ImageItemViewModel.IsSelected) && _liveCrop.Item?.IsSelected == false)
            {
                CommitLiveCropEdit();
            }
            else if (e.PropertyName == nameof(ImageItemViewModel.Locked) && _liveCrop.Item?.Locked == true)
            {
                CancelLiveCropEdit(true);
            }
        }

        switch (e.PropertyName)
        {
            // The properties in this group change an item's placement, size or outline, so the
            // item's scene geometry has to be recomputed.
            case nameof(ImageItemViewModel.X):
            case nameof(ImageItemViewModel.Y):
            case nameof(ImageItemViewModel.InteractionPosition):
            case nameof(ImageItemViewModel.Scale):
            case nameof(ImageItemViewModel.Rotation):
            case nameof(ImageItemViewModel.FlipHorizontal):
            case nameof(ImageItemViewModel.FlipVertical):
            case nameof(ImageItemViewModel.IsMissing):
            case nameof(ImageItemViewModel.IsUnsupported):
            case nameof(ImageItemViewModel.PixelWidth):
            case nameof(ImageItemViewModel.PixelHeight):
            case nameof(ImageItemViewModel.ImageFrameArgb):
            case nameof(ImageItemViewModel.ImageFrameThicknessPx):
            case nameof(ImageItemViewModel.ImageTitleVisible):
            case nameof(ImageItemViewModel.ImageStrikeThrough):
            case nameof(ImageItemViewModel.StrokeWidthPx):
                if (sender is ImageItemViewModel geometryItem)
                {
                    // Missing or unsupported status also changes what the item's cell overview
                    // shows. That overview is dropped only for items that already have scene
                    // membership.
                    if ((e.PropertyName == nameof(ImageItemViewModel.IsMissing)
                            || e.PropertyName == nameof(ImageItemViewModel.IsUnsupported))
                        && _sceneMembership.TryGetValue(geometryItem, out var membership))
                    {
                        InvalidateCellOverviewMembership(membership);
                    }
                    // While the item is publishing its interaction position, plain X or Y
                    // notifications skip the geometry update. This break leaves only the switch,
                    // not the method, so the auto-size block and the redraw check below still run.
                    if ((e.PropertyName is nameof(ImageItemViewModel.X)
                            or nameof(ImageItemViewModel.Y))
                        && geometryItem.IsPublishingInteractionPosition)
                    {
                        break;
                    }
                    // During an item drag, or a transform drag that has a target, updates are
                    // deferred instead of recomputed on every notification.
                    // FlushTransformSceneGeometry applies them later.
                    if (_draggingItem || (_transformDragging && _transformItem != null))
                    {
                        _transformSceneGeometryDirtyItems.Add(geometryItem);
                    }
                    else
                    {
                        UpdateSceneItemGeometry(geometryItem);
                    }
                }

                break;
            // A change in Z affects drawing order across items, not one item's geometry, so the
            // whole z-order is refreshed.
            case nameof(ImageItemViewModel.Z):
                UpdateSceneItemZOrder();
                break;
            case nameof(ImageItemViewModel.ParentId):
                // The incremental parent update is tried first. If it reports failure, the scene
                // index is marked dirty so that it is rebuilt instead.
                if (sender is ImageItemViewModel parentItem && !TryUpdateSceneItemParent(parentItem))
                {
                    MarkSceneIndexDirty();
                }
                break;
            // These properties change which index or grouping an item belongs to, so the scene
            // index is marked dirty rather than patched in place.
            case nameof(ImageItemViewModel.Kind):
            case nameof(ImageItemViewModel.OutlinerVisible):
            case nameof(ImageItemViewModel.FolderId):
            case nameof(ImageItemViewModel.GroupTitleVisible):
                MarkSceneIndexDirty();
                break;
            // These properties change the pixels behind an item's cached overview. Items without
            // scene membership are skipped here. SourceStamp and the packed asset properties are
            // not in the redraw list below, so for those properties this branch is the only place
            // a redraw is requested.
            case nameof(ImageItemViewModel.RasterCompositeBitmap):
            case nameof(ImageItemViewModel.SourceStamp):
            case nameof(ImageItemViewModel.Path):
            case nameof(ImageItemViewModel.CropU0):
            case nameof(ImageItemViewModel.CropU1):
            case nameof(ImageItemViewModel.CropV0):
            case nameof(ImageItemViewModel.CropV1):
            case nameof(ImageItemViewModel.VideoPosterPath):
            case nameof(ImageItemViewModel.ModelPreviewPath):
            case nameof(ImageItemViewModel.ModelPreviewBitmapOverride):
            case nameof(ImageItemViewModel.PackedPosterAssetId):
            case nameof(ImageItemViewModel.PackedPreviewAssetId):
            case nameof(ImageItemViewModel.PackedPreviewMaterializedPath):
            case nameof(ImageItemViewModel.PackedPosterMaterializedPath):
            case nameof(ImageItemViewModel.PackedPackagePath):
                if (sender is ImageItemViewModel cacheItem
                    && _sceneMembership.TryGetValue(cacheItem, out var cacheMembership))
                {
                    InvalidateCellOverviewMembership(cacheMembership);
                    RequestInvalidate();
                }
                break;
        }

        if (sender is ImageItemViewModel autoSizeItem)
        {
            switch (e.PropertyName)
            {
                // Any property that affects how text lays out can make the text box grow.
                case nameof(ImageItemViewModel.TextContent):
                case nameof(ImageItemViewModel.TextAutoSize):
                case nameof(ImageItemViewModel.TextBoxShape):
                case nameof(ImageItemViewModel.TextBoxEnabled):
                case nameof(ImageItemViewModel.TextSize):
                case nameof(ImageItemViewModel.TextBold):
                case nameof(ImageItemViewModel.TextItalic):
                case nameof(ImageItemViewModel.TextFontFamilyName):
                case nameof(ImageItemViewModel.TextFontSourcePath):
                case nameof(ImageItemViewModel.TextFontAssetId):
                case nameof(ImageItemViewModel.TextBoxThicknessPx):
                case nameof(ImageItemViewModel.TextBoxPaddingPx):
                    // Auto-expansion runs only for unlocked Text items, so locked text keeps its
                    // current bounds.
                    if (!autoSizeItem.Locked && autoSizeItem.Kind == ImageItemViewModel.BoardObjectKind.Text)
                    {
                        AutoExpandTextBounds(autoSizeItem, null);
                    }

                    break;
            }
        }

        // Every property that changes how an item looks ends in a redraw request. A property
        // missing from this list gets no redraw from this block, even if a branch above handled
        // it.
        if (e.PropertyName is nameof(ImageItemViewModel.X) or nameof(ImageItemViewModel.Y)
            or nameof(ImageItemViewModel.Z) or nameof(ImageItemViewModel.InteractionPosition)
            or nameof(ImageItemViewModel.Scale) or nameof(ImageItemViewModel.Rotation)
            or nameof(ImageItemViewModel.FlipHorizontal) or nameof(ImageItemViewModel.FlipVertical)
            or nameof(ImageItemViewModel.IsMissing) or nameof(ImageItemViewModel.IsUnsupported)
            or nameof(ImageItemViewModel.PixelWidth) or nameof(ImageItemViewModel.PixelHeight)
            or nameof(ImageItemViewModel.IsSelected) or nameof(ImageItemViewModel.Locked)
            or nameof(ImageItemViewModel.Opacity) or nameof(ImageItemViewModel.ImageFrameArgb)
            or nameof(ImageItemViewModel.ImageFrameThicknessPx) or nameof(ImageItemViewModel.ImageTitleVisible)
            or nameof(ImageItemViewModel.ImageLabel) or nameof(ImageItemViewModel.ImageStrikeThrough)
            or nameof(ImageItemViewModel.Name) or nameof(ImageItemViewModel.TintArgb)
            or nameof(ImageItemViewModel.Path) or nameof(ImageItemViewModel.VideoPosterPath)
            or nameof(ImageItemViewModel.CropU0) or nameof(ImageItemViewModel.CropU1)
            or nameof(ImageItemViewModel.CropV0) or nameof(ImageItemViewModel.CropV1)
            or nameof(ImageItemViewModel.OutlinerVisible) or nameof(ImageItemViewModel.OutlinerSelectable)
            or nameof(ImageItemViewModel.GroupTitleVisible)
            or nameof(ImageItemViewModel.GroupShape) or nameof(ImageItemViewModel.IconIsMonochrome)
            or nameof(ImageItemViewModel.IconPrimaryColorArgb) or nameof(ImageItemViewModel.IconSecondaryColorArgb)
            or nameof(ImageItemViewModel.IconTertiaryColorArgb) or nameof(ImageItemViewModel.IconMonoColorArgb)
            or nameof(ImageItemViewModel.IconPrimaryGradientArgb) or nameof(ImageItemViewModel.IconSecondaryGradientArgb)
            or nameof(ImageItemViewModel.IconTertiaryGradientArgb) or nameof(ImageItemViewModel.LinkedFolderPath)
            or nameof(ImageItemViewModel.ModelYawDegrees)
            or nameof(ImageItemViewModel.ModelPitchDegrees) or nameof(ImageItemViewModel.ModelZoom)
            or nameof(ImageItemViewModel.ModelRenderMode) or nameof(ImageItemViewModel.ModelOrbitLightEnabled)
            or nameof(ImageItemViewModel.ModelOrbitLightAngleDegrees)
            or nameof(ImageItemViewModel.ModelThreePointLightingEnabled)
            or nameof(ImageItemViewModel.ModelKeepInFrameEnabled) or nameof(ImageItemViewModel.ModelPreviewPath)
            or nameof(ImageItemViewModel.ModelPreviewBitmapOverride) or nameof(ImageItemViewModel.CodeLanguage)
            or nameof(ImageItemViewModel.IsCodeBlock)
            or nameof(ImageItemViewModel.StrokeColorArgb) or nameof(ImageItemViewModel.StrokeSmoothing)
            or nameof(ImageItemViewModel.StrokeGradientArgb) or nameof(ImageItemViewModel.HasStrokeGradient)
            or nameof(ImageItemViewModel.StrokeWidthPx)
            or nameof(ImageItemViewModel.ShapeBorderArgb) or nameof(ImageItemViewModel.ShapeBorderWidthPx)
            or nameof(ImageItemViewModel.ShapeFillArgb) or nameof(ImageItemViewModel.ShapePreset)
            or nameof(ImageItemViewModel.ShapeGeometryData)
            or nameof(ImageItemViewModel.TextContent) or nameof(ImageItemViewModel.TextAutoSize)
            or nameof(ImageItemViewModel.TextBoxShape) or nameof(ImageItemViewModel.TextSize)
            or nameof(ImageItemViewModel.TextBold) or nameof(ImageItemViewModel.TextItalic)
            or nameof(ImageItemViewModel.TextFontFamilyName) or nameof(ImageItemViewModel.TextFontSourcePath)
            or nameof(ImageItemViewModel.TextFontAssetId)
            or nameof(ImageItemViewModel.TextColorArgb) or nameof(ImageItemViewModel.TextAlignment)
            or nameof(ImageItemViewModel.TextUnderline) or nameof(ImageItemViewModel.TextStrikethrough)
            or nameof(ImageItemViewModel.TextBoxEnabled) or nameof(ImageItemViewModel.TextBoxFillArgb) or nameof(ImageItemViewModel.TextBoxFillSecondaryArgb) or nameof(ImageItemViewModel.TextBoxFillKind) or nameof(ImageItemViewModel.TextBoxBorderArgb)
            or nameof(ImageItemViewModel.TextBoxCornerRadiusPx) or nameof(ImageItemViewModel.TextBoxThicknessPx)
            or nameof(ImageItemViewModel.TextBoxPaddingPx)
            or nameof(ImageItemViewModel.FlowShape) or nameof(ImageItemViewModel.FlowShapeIndex)
            or nameof(ImageItemViewModel.FlowFillArgb) or nameof(ImageItemViewModel.FlowBorderArgb)
            or nameof(ImageItemViewModel.FlowTextArgb) or nameof(ImageItemViewModel.GroupShapeIndex)
            or nameof(ImageItemViewModel.GroupFillGradientArgb) or nameof(ImageItemViewModel.HasGroupFillGradient)
            or nameof(ImageItemViewModel.GroupPolygonPoints) or nameof(ImageItemViewModel.TableCells)
            or nameof(ImageItemViewModel.TableCellTextStyles) or nameof(ImageItemViewModel.TableCellFillStyles)
            or nameof(ImageItemViewModel.TableHasHeaderRow) or nameof(ImageItemViewModel.InteractiveStyle)
            or nameof(ImageItemViewModel.InteractiveGaugeValue) or nameof(ImageItemViewModel.InteractiveIsOn)
            or nameof(ImageItemViewModel.GaugeStyle) or nameof(ImageItemViewModel.GaugeVotes)
            or nameof(ImageItemViewModel.RasterCompositeBitmap)
            or nameof(ImageItemViewModel.VideoTitle) or nameof(ImageItemViewModel.VideoUrl)
            or nameof(ImageItemViewModel.VideoProvider)
            or nameof(ImageItemViewModel.IsInlineVideoPlaying)
            or nameof(ImageItemViewModel.NoteText) or nameof(ImageItemViewModel.NoteAutoFitText)
            or nameof(ImageItemViewModel.NoteVerticalAlignment)
            or nameof(ImageItemViewModel.TextEffects) or nameof(ImageItemViewModel.TextHyperlinks)
            or nameof(ImageItemViewModel.GroupSegmentation))
        {
            // The tool cursor is refreshed before the redraw request for properties that can
            // change whether media covers the pointer.
            if (IsMediaCursorOcclusionProperty(e.PropertyName))
            {
                RefreshLocalToolCursorForMediaOcclusionChange();
            }

            RequestInvalidate();
        }
    }

    /// <summary>
    /// Applies geometry updates that were deferred during a drag in one call. It does nothing when
    /// no items are waiting.
    /// </summary>
    private void FlushTransformSceneGeometry()
    {
        if (_transformSceneGeometryDirtyItems.Count == 0)
        {
            return;
        }

        UpdateSceneItemsGeometry(_transformSceneGeometryDirtyItems);
        // The list is cleared only after the update, so the next drag starts empty and no item is
        // updated twice.
        _transformSceneGeometryDirtyItems.Clear();
    }

    /// <summary>
    /// Property names from the main view model are sent to tool syncing, cursor refreshes and
    /// redraws. Unlisted names are ignored, apart from the call on the next line.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This runs for every property change before the switch, so an active transform is
        // cancelled before any tool sync below sees the new tool state. The hooked view model is
        // preferred, and ViewModel is the fallback.
        CancelTransformStateForActivatedBoardTool(e.PropertyName, _hookedVm ?? ViewModel);
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ShowGrid):
            case nameof(MainViewModel.GridStep):
            case nameof(MainViewModel.SnapEnabled):
            case nameof(MainViewModel.SnapStep):
            case nameof(MainViewModel.GridStyle):
            case nameof(MainViewModel.ImageRoundedCorners):
            case nameof(MainViewModel.ImageLabelShowExtensions):
            case nameof(MainViewModel.ImageFramesEnabled):
                // Of the grid and display settings, only ImageFramesEnabled changes the scene
                // index as well. The rest only need a cursor refresh and a redraw.
                if (e.PropertyName == nameof(MainViewModel.ImageFramesEnabled))
                {
                    MarkSceneIndexDirty();
                }
                // When no mouse position is known, null is passed, and force: true refreshes the
                // cursor even if it looks unchanged.
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RequestInvalidate();
                break;
            case nameof(MainViewModel.PenColorArgb):
            case nameof(MainViewModel.PenSmoothing):
            case nameof(MainViewModel.PenHighlighterColorArgb):
            case nameof(MainViewModel.PenGradientArgb):
            case nameof(MainViewModel.PenStraightLine):
            case nameof(MainViewModel.PenSmartColor):
            case nameof(MainViewModel.PenWidthPx):
            case nameof(MainViewModel.PenHighlighterWidthPx):
            case nameof(MainViewModel.PenHighlighterSmartSizing):
            case nameof(MainViewModel.PenHighlighter):
                // Pen settings change only the pending stroke preview and the cursor, so a
                // cursor-only invalidate is enough and the full scene is not redrawn.
                RefreshWaitingPenGesturePaint(_hookedVm ?? ViewModel);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RequestCursorOnlyInvalidate();
                break;
            case nameof(MainViewModel.RasterPaintSubTool):
            case nameof(MainViewModel.RasterBrushSizePx):
            case nameof(MainViewModel.RasterBrushHardness):
            case nameof(MainViewModel.RasterBrushOpacity):
                // A change of sub-tool changes the raster cursor itself, so that cursor is rebuilt
                // before the viewport cursor reads it. Size, hardness and opacity only need the
                // viewport refresh.
                if (e.PropertyName == nameof(MainViewModel.RasterPaintSubTool))
                {
                    RefreshRasterPaintCursorFromState();
                }
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RequestCursorOnlyInvalidate();
                break;
            // Entering or leaving raster edit mode changes which board tool is active, so the
            // tool, cursor and status are synced in that order before the redraw.
            case nameof(MainViewModel.IsRasterImageEditMode):
                SyncActiveBoardToolFromViewModel(_hookedVm ?? ViewModel);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            case nameof(MainViewModel.BoardBrushToolEnabled):
                // Only turning the brush on cancels a live crop. Turning it off leaves any crop as
                // it is.
                if ((_hookedVm ?? ViewModel)?.BoardBrushToolEnabled == true)
                {
                    CancelLiveCropEdit(true);
                }
                SyncActiveBoardToolFromViewModel(_hookedVm ?? ViewModel);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            // The eraser and pen handlers sync tool availability and status but do not refresh the
            // cursor here.
            case nameof(MainViewModel.EraserToolEnabled):
                SyncEraserToolAvailability(_hookedVm ?? ViewModel);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            // Snip availability is synced without any redraw or cursor refresh.
            case nameof(MainViewModel.SnipToolEnabled):
                SyncSnipToolAvailability(_hookedVm ?? ViewModel);
                break;
            case nameof(MainViewModel.EyedropperToolEnabled):
            case nameof(MainViewModel.EyedropperAverageRadiusPx):
            case nameof(MainViewModel.EyedropperMode):
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            case nameof(MainViewModel.PenToolEnabled):
                SyncPenToolAvailability(_hookedVm ?? ViewModel);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            case nameof(MainViewModel.TextToolEnabled):
                SyncActiveBoardToolFromViewModel(_hookedVm ?? ViewModel);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            // Once a placement is pending, any live crop and any queued pan cache priming are
            // cancelled before the tool is synced. When the placement clears, only the sync and
            // refresh steps run.
            case nameof(MainViewModel.PendingBoardItemPlacement):
                if ((_hookedVm ?? ViewModel)?.HasPendingBoardItemPlacement == true)
                {
                    CancelLiveCropEdit(true);
                    CancelPendingPanRenderCachePrime();
                }
                SyncActiveBoardToolFromViewModel(_hookedVm ?? ViewModel);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            // Only turning the arrow tool on cancels pan cache priming.
            case nameof(MainViewModel.ArrowToolEnabled):
                if ((_hookedVm ?? ViewModel)?.ArrowToolEnabled == true)
                {
                    CancelPendingPanRenderCachePrime();
                }
                SyncActiveBoardToolFromViewModel(_hookedVm ?? ViewModel);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                RefreshBoardInteractionStatus();
                RequestInvalidate();
                break;
            // Changing the active model item drops every cell overview and the pan render cache,
            // since the cached images can show the old model state.
            case nameof(MainViewModel.ActiveModelItem):
                ResetCellOverviews();
                ClearPanRenderCache();
                RefreshLocalToolCursorForMediaOcclusionChange();
                RequestInvalidate();
                break;
            // Video playback and overlay changes can only alter media occlusion of the pointer, so
            // only the tool cursor is refreshed.
            case nameof(MainViewModel.VideoPlayback):
            case nameof(MainViewModel.VideoOverlayState):
                RefreshLocalToolCursorForMediaOcclusionChange();
                break;
            // Switching tabs stops any smooth zoom animation and does nothing else here.
            case nameof(MainViewModel.ActiveBoardTab):
                StopSmoothZoomAnimation();
                break;
            // A replaced board invalidates zoom, crop and index state. Item handlers are rehooked
            // only when a view model is hooked, and the scene index stays marked dirty either way.
            case nameof(MainViewModel.Board):
                StopSmoothZoomAnimation();
                CancelLiveCropEdit(true);
                MarkSceneIndexDirty();
                if (_hookedVm != null)
                {
                    RehookBoardItems(_hookedVm);
                }
                RefreshLocalToolCursorForMediaOcclusionChange();
                RequestInvalidate();
                break;
        }
    }
    /// <summary>
    /// The request flag is set before the active flag is checked, so a pump that is about to stop
    /// will still see this request when it checks again in the tick. Exchange returns the previous
    /// value. For example, with two quick calls, the first changes the active flag from 0 to 1 and
    /// posts the pump start, while the second sees 1 and returns, so only one pump is started.
    /// </summary>
    private void OnStreamerInvalidated()
    {
        Interlocked.Exchange(ref _streamingInvalidateRequested, 1);

        if (Interlocked.Exchange(ref _streamingInvalidationActive, 1) == 1)
        {
            return;
        }

        // Background priority puts the pump start behind input and rendering work on the
        // dispatcher.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(StartStreamingInvalidationPump));
    }

    /// <summary>
    /// Empty or whitespace sources are not queued but still trigger an invalidation. TryAdd keeps a
    /// source already in the dictionary from being enqueued a second time.
    /// </summary>
    private void OnStreamerBitmapAvailable(string source)
    {
        if (!string.IsNullOrWhiteSpace(source) && _queuedBitmapAvailableSources.TryAdd(source, 0))
        {
            _pendingBitmapAvailableSources.Enqueue(source);
        }
        OnStreamerInvalidated();
    }

    /// <summary>
    /// Runs on the dispatcher. The timer is created once and then reused, and each tick is about 16
    /// ms apart.
    /// </summary>
    private void StartStreamingInvalidationPump()
    {
        if (_streamingInvalidationTimer == null)
        {
            _streamingInvalidationTimer = new DispatcherTimer(
                DispatcherPriority.Background,
                Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _streamingInvalidationTimer.Tick += OnStreamingInvalidationTick;
        }
        // Flushing before Start handles the first batch at once instead of waiting a full tick.
        FlushStreamingInvalidation();
        _streamingInvalidationTimer.Start();
    }

    /// <summary>
    /// Stops the timer and clears both flags, the pending source queue and the dedupe dictionary.
    /// The timer object is kept so a later pump can reuse it.
    /// </summary>
    private void ResetStreamingInvalidationPump()
    {
        _streamingInvalidationTimer?.Stop();
        Interlocked.Exchange(ref _streamingInvalidateRequested, 0);
        Interlocked.Exchange(ref _streamingInvalidationActive, 0);
        // TryDequeue is called until the queue is empty. The loop body is empty because the
        // dequeued values are thrown away.
        while (_pendingBitmapAvailableSources.TryDequeue(out _)) { }
        _queuedBitmapAvailableSources.Clear();
    }

    /// <summary>
    /// Each tick either flushes pending work or shuts the pump down.
    /// </summary>
    private void OnStreamingInvalidationTick(object? sender, EventArgs e)
    {
        // No request and no queued source means the pump can stop.
        if (Volatile.Read(ref _streamingInvalidateRequested) == 0 && _pendingBitmapAvailableSources.IsEmpty)
        {
            _streamingInvalidationTimer?.Stop();
            // A call that arrived between the check above and this line saw the active flag at 1
            // and returned without scheduling anything. Checking again after clearing the flag
            // catches that call, and OnStreamerInvalidated then restarts the pump.
            Interlocked.Exchange(ref _streamingInvalidationActive, 0);
            if (Volatile.Read(ref _streamingInvalidateRequested) != 0 || !_pendingBitmapAvailableSources.IsEmpty)
            {
                OnStreamerInvalidated();
            }
            return;
        }

        // Work is still pending, so it is flushed and the timer keeps running.
        FlushStreamingInvalidation();
    }
}
