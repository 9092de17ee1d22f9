using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using static InRef.Models.BoardDocument;

namespace InRef.ViewModels
{
    /// <summary>
    /// Raster image editing: the brush values the paint tools read, entering and leaving edit mode
    /// on an image, stroke commits with their undo/redo patches, and the saved raster document.
    /// </summary>
    public sealed partial class MainViewModel
    {
        public double RasterBrushSizePx
        {
            get => _rasterBrushSizePx;
            set
            {
                // The largest size depends on the active sub-tool (for example 24 px for Laser).
                if (!SetField(ref _rasterBrushSizePx, ClampBrush(value, 0.5, RasterBrushMaximumSize))) return;
                OnRasterBrushSettingChanged();
            }
        }

        public uint RasterBrushColorArgb
        {
            get => _rasterBrushColorArgb;
            set
            {
                // A plain colour always replaces a gradient, even when the ARGB is unchanged.
                bool colorChanged = SetField(ref _rasterBrushColorArgb, value);
                bool gradientChanged = _rasterBrushGradientArgb is not null;
                if (!colorChanged && !gradientChanged) return;
                _rasterBrushGradientArgb = null;
                _rasterBrushColorBrush = null;
                Raise(nameof(RasterBrushGradientArgb));
                Raise(nameof(RasterBrushColorBrush));
                OnRasterBrushSettingChanged();
            }
        }

        public double RasterBrushOpacity
        {
            get => _rasterBrushOpacity;
            set { if (SetField(ref _rasterBrushOpacity, ClampBrush(value, 0.01, 1))) OnRasterBrushSettingChanged(); }
        }

        public double RasterBrushHardness
        {
            get => _rasterBrushHardness;
            set { if (SetField(ref _rasterBrushHardness, ClampBrush(value, 0, 1))) OnRasterBrushSettingChanged(); }
        }

        public double RasterBrushFlow
        {
            get => _rasterBrushFlow;
            set { if (SetField(ref _rasterBrushFlow, ClampBrush(value, 0.01, 1))) OnRasterBrushSettingChanged(); }
        }

        public double RasterBrushSmoothing
        {
            get => _rasterBrushSmoothing;
            set { if (SetField(ref _rasterBrushSmoothing, ClampBrush(value, 0, 1))) OnRasterBrushSettingChanged(); }
        }

        /// <summary>Null unless a gradient of at least two stops is active.</summary>
        public IReadOnlyList<uint>? RasterBrushGradientArgb => _rasterBrushGradientArgb;

        public Brush RasterBrushColorBrush
            => _rasterBrushColorBrush ??= _rasterBrushGradientArgb is { Count: >= 2 } gradient
                ? ColorGradientPaint.CreateBrush(gradient, new Point(0, .5), new Point(1, .5))
                : CreateBrush(_rasterBrushColorArgb);

        public void SetRasterBrushGradient(IEnumerable<uint>? values)
        {
            var normalized = ColorGradientPaint.Normalize(values);
            if (ColorGradientPaint.SequenceEquals(_rasterBrushGradientArgb, normalized)) return;
            _rasterBrushGradientArgb = normalized;
            _rasterBrushColorBrush = null;
            Raise(nameof(RasterBrushGradientArgb));
            Raise(nameof(RasterBrushColorBrush));
        }

        public bool IsRasterStrokeInProgress => _isRasterStrokeInProgress;

        /// <summary>
        /// A brush asset chosen while a stroke runs waits for the stroke to end, so it is applied
        /// here once the stroke is over.
        /// </summary>
        public void SetRasterStrokeInProgress(bool value)
        {
            if (!SetField(ref _isRasterStrokeInProgress, value, nameof(IsRasterStrokeInProgress))) return;
            if (!value) ApplyPendingRasterBrushPresetIfAny();
        }

        public bool IsRasterBrushActive => IsRasterImageEditMode && RasterPaintSubTool == RasterPaintSubToolKind.Brush;
        public bool IsRasterEraserActive => IsRasterImageEditMode && RasterPaintSubTool == RasterPaintSubToolKind.Eraser;
        public bool IsRasterSelectionActive => IsRasterImageEditMode && RasterPaintSubTool == RasterPaintSubToolKind.Selection;

        /// <summary>
        /// The bracket keys: the step grows with the size (1 px below 10 px, then a tenth of the
        /// size), so small brushes change finely and large ones quickly.
        /// </summary>
        public void AdjustRasterBrushSize(bool larger)
        {
            double current = RasterBrushSizePx;
            double step = current < 10 ? 1 : Math.Round(current * 0.1);
            RasterBrushSizePx = larger ? current + step : current - step;
        }

        /// <summary>Clears the active layer as one undoable stroke.</summary>
        public void ClearActiveRasterLayer()
        {
            var document = ActiveRasterDocument;
            var layer = document?.ActiveLayer;
            if (document is null || layer is null) return;
            var capture = document.BeginStrokeCapture(layer.Id);
            if (capture is null)
            {
                StatusText = "Unlock and show the current layer before clearing it.";
                return;
            }

            var full = new Int32Rect(0, 0, layer.PixelWidth, layer.PixelHeight);
            capture.CaptureBefore(full);
            document.RestoreActiveLayerPixels(new byte[checked(layer.PixelWidth * layer.PixelHeight * 4)], commitsDocument: false);
            capture.CaptureAfter(full);
            CommitRasterStroke(document, capture);
            StatusText = $"Cleared {layer.Name}.";
        }

        /// <summary>Closes the stroke capture and records its patch for raster undo.</summary>
        internal void CommitRasterStroke(RasterDocumentViewModel document, RasterStrokeCapture capture)
        {
            var patch = document?.CompleteStrokeCapture(capture);
            if (patch is not null) PushRasterEdit(new RasterStrokeEdit(patch));
        }

        /// <summary>
        /// Records a change already made to a layer of the active document, given its pixels from
        /// before the change, as one whole-layer patch. The board's own dirty state is kept by the
        /// board history, so beforeDirty only documents the caller's state.
        /// </summary>
        internal void CommitRasterStroke(Guid layerId, byte[] before, bool beforeDirty)
        {
            var document = ActiveRasterDocument;
            var layer = document?.Layers.FirstOrDefault(candidate => candidate.Id == layerId);
            if (document is null || layer is null || before is null || before.Length != layer.Pixels.Length) return;
            var after = layer.CopyPixels();
            if (after.AsSpan().SequenceEqual(before)) return;
            var patch = new RasterStrokePatch(document, layer,
                [new RasterStrokeTilePatch(new Int32Rect(0, 0, layer.PixelWidth, layer.PixelHeight), (byte[])before.Clone(), after)]);
            // Applying the after side publishes the change as a document commit.
            document.ApplyStrokePatch(patch, RasterStrokePatchSide.After);
            PushRasterEdit(new RasterStrokeEdit(patch));
        }

        public bool UndoRasterEdit()
        {
            if (_rasterUndo.Last is not { } node) return false;
            var edit = node.Value;
            _rasterUndo.RemoveLast();
            if (!edit.Patch.Owner.ApplyStrokePatch(edit.Patch, RasterStrokePatchSide.Before))
            {
                _rasterUndoBytes -= edit.ByteCount;
                return false;
            }

            _rasterRedo.Push(edit);
            StatusText = "Undid raster stroke.";
            return true;
        }

        public bool RedoRasterEdit()
        {
            if (_rasterRedo.Count == 0) return false;
            var edit = _rasterRedo.Pop();
            if (!edit.Patch.Owner.ApplyStrokePatch(edit.Patch, RasterStrokePatchSide.After))
            {
                _rasterUndoBytes -= edit.ByteCount;
                return false;
            }

            _rasterUndo.AddLast(edit);
            StatusText = "Redid raster stroke.";
            return true;
        }

        /// <summary>
        /// A new edit drops the redo branch; the oldest edits go once undo and redo together hold
        /// more than MaximumRasterUndoBytes (the newest edit always stays).
        /// </summary>
        private void PushRasterEdit(RasterStrokeEdit edit)
        {
            while (_rasterRedo.Count > 0)
                _rasterUndoBytes -= _rasterRedo.Pop().ByteCount;
            _rasterUndo.AddLast(edit);
            _rasterUndoBytes += edit.ByteCount;
            while (_rasterUndoBytes > MaximumRasterUndoBytes && _rasterUndo.Count > 1)
            {
                _rasterUndoBytes -= _rasterUndo.First!.Value.ByteCount;
                _rasterUndo.RemoveFirst();
            }
        }

        private void ClearRasterHistory()
        {
            _rasterUndo.Clear();
            _rasterRedo.Clear();
            _rasterUndoBytes = 0;
        }

        public void RequestEnterRasterImageEdit(ImageItemViewModel item)
        {
            _ = EnterRasterImageEditAsync(item);
        }

        /// <summary>Loads the image's editable raster document, then enters edit mode on it.</summary>
        public async Task<bool> EnterRasterImageEditAsync(ImageItemViewModel item)
        {
            var board = Board;
            if (!await EnsureRasterDocumentAsync(item).ConfigureAwait(true)) return false;
            // The image may have left the board, or the board changed, while it was loading.
            if (!ReferenceEquals(board, Board) || !Board.Items.Contains(item)) return false;
            EnterRasterImageEditCore(item);
            return true;
        }

        internal void EnterRasterImageEditCore(ImageItemViewModel item)
        {
            if (item?.RasterDocument is null || ReferenceEquals(_activeRasterImageItem, item)) return;
            if (_activeRasterImageItem is not null) ExitRasterImageEditMode();

            // Board tools (eyedropper, parenting, pending placements, the board brush) would
            // compete with the image cursor, so they are switched off.
            DeactivateConflictingTools(nameof(IsRasterImageEditMode));
            _activeRasterImageItem = item;
            ClearRasterHistory();
            // The layer stack lives in the sidebar; it is opened for the edit and closed again
            // on exit when it was closed before.
            _rasterRestoreSidebarOpen = !IsSidebarOpen;
            if (_rasterRestoreSidebarOpen) IsSidebarOpen = true;
            InitializeRasterBrushSettingsForEdit();
            InitializeRasterBrushLibraryForEdit();
            // The laser is a board-only mode.
            if (RasterPaintSubTool == RasterPaintSubToolKind.Laser) RasterPaintSubTool = RasterPaintSubToolKind.Brush;
            RaiseRasterEditModeBindings();
            StatusText = $"Editing {item.ImageLabel}. Paint on the current layer; Esc or a click outside the image finishes.";
        }

        public void ExitRasterImageEditMode()
        {
            // A pending entry is abandoned even when no image is being edited yet.
            Interlocked.Increment(ref _rasterEntryTicket);
            Interlocked.Exchange(ref _rasterEntryCancellation, null)?.Cancel();
            if (_activeRasterImageItem is null) return;

            var item = _activeRasterImageItem;
            SetRasterStrokeInProgress(false);
            _activeRasterImageItem = null;
            ClearRasterHistory();
            if (_rasterRestoreSidebarOpen)
            {
                _rasterRestoreSidebarOpen = false;
                IsSidebarOpen = false;
            }

            RaiseRasterEditModeBindings();
            StatusText = $"Finished editing {item.ImageLabel}.";
        }

        private void RaiseRasterEditModeBindings()
        {
            Raise(nameof(IsRasterImageEditMode));
            Raise(nameof(ActiveRasterImageItem));
            Raise(nameof(ActiveRasterDocument));
            Raise(nameof(IsOutlinerOrRasterExpanded));
            Raise(nameof(IsRasterBrushActive));
            Raise(nameof(IsRasterEraserActive));
            Raise(nameof(IsRasterSelectionActive));
            RaiseDrawingModeBindings();
            PublishBoardToolStateChange();
        }

        /// <summary>
        /// Gives the image an editable raster document decoded at full resolution from its
        /// preferred source (a Photoshop file keeps its layers). True when the item has one.
        /// </summary>
        public async Task<bool> EnsureRasterDocumentAsync(ImageItemViewModel item)
        {
            if (item is null) return false;
            if (item.RasterDocument is not null) return true;
            if (item.Kind != ImageItemViewModel.BoardObjectKind.Image)
            {
                StatusText = "Only images can be edited as raster layers.";
                return false;
            }

            string source = item.GetPreferredImageSource();
            if (string.IsNullOrWhiteSpace(source))
            {
                StatusText = $"{item.ImageLabel} has no image file to edit.";
                return false;
            }

            int ticket = Interlocked.Increment(ref _rasterEntryTicket);
            var cancellation = new CancellationTokenSource();
            Interlocked.Exchange(ref _rasterEntryCancellation, cancellation)?.Cancel();
            RasterDocumentViewModel document;
            try
            {
                StatusText = $"Opening {item.ImageLabel} for editing...";
                bool packaged = InRefPackageMediaSource.IsPackageMediaSource(source);
                string extension = InRefPackageMediaSource.GetLogicalExtension(source).ToLowerInvariant();
                if (extension is ".psd" or ".psb")
                {
                    if (packaged)
                    {
                        if (!InRefPackageMediaSource.TryReadBytes(source, out var bytes, out _))
                            throw new FileNotFoundException("The packed Photoshop document could not be read.");
                        document = await Task.Run(
                            () => PhotoshopDocumentDecoder.Decode(new MemoryStream(bytes, writable: false), item.ImageLabel, source, cancellation.Token),
                            cancellation.Token).ConfigureAwait(true);
                    }
                    else
                    {
                        document = await PhotoshopDocumentDecoder.DecodeAsync(source, cancellation.Token).ConfigureAwait(true);
                    }
                }
                else
                {
                    BitmapSource bitmap;
                    if (packaged)
                    {
                        if (!InRefPackageMediaSource.TryReadBytes(source, out var bytes, out _))
                            throw new FileNotFoundException("The packed image could not be read.");
                        bitmap = await WicDecode.DecodeFromBytesAsync(bytes, cancellation.Token).ConfigureAwait(true);
                    }
                    else
                    {
                        bitmap = await WicDecode.DecodeFullAsync(source, cancellation.Token).ConfigureAwait(true);
                    }

                    if (bitmap is null || WicDecode.IsFailurePlaceholder(bitmap))
                        throw new InvalidDataException("The image could not be decoded.");
                    document = RasterDocumentViewModel.FromBitmap(bitmap, "Background", item.ImageLabel, source);
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                if (ticket == _rasterEntryTicket)
                    StatusText = $"Could not open {item.ImageLabel} for editing: {exception.Message}";
                AppLog.Warn("RasterEditing", "Could not build the raster document for " + item.ImageLabel + ".", exception);
                return false;
            }
            finally
            {
                Interlocked.CompareExchange(ref _rasterEntryCancellation, null, cancellation);
                cancellation.Dispose();
            }

            // A newer entry or an exit superseded this one while it decoded.
            if (ticket != _rasterEntryTicket) return false;
            item.RasterDocument ??= document;
            return true;
        }

        /// <summary>
        /// A board-history entry for an edited image carries its raster document: the flattened
        /// composite, preview and layer PNGs as in-memory assets and the document itself. Returns
        /// false for an image without a raster document, or when its assets could not be built.
        /// </summary>
        private bool TryStabilizeHistoryRasterReference(
            BoardViewModel board,
            ImageItemViewModel item,
            BoardDocument.BoardItemDto dto,
            BoardDocument doc,
            IDictionary<string, PackedAssetRecord> packedAssetsById)
        {
            var raster = item.RasterDocument;
            if (raster is null) return false;
            try
            {
                var records = _packedImageImportService.BuildRasterAssetRecords(item, board.Settings.PreviewDecodeWidth);
                if (records.Count == 0) return false;
                AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, records, "history raster media");
                dto.PackedMedia = new PackedBoardMediaRef
                {
                    PackedAssetId = item.PackedAssetId,
                    PreviewAssetId = string.IsNullOrWhiteSpace(item.PackedPreviewAssetId) ? null : item.PackedPreviewAssetId
                };
                // The restore reads the layers from the embedded assets, not from a file.
                dto.Path = string.Empty;
                dto.RasterDocument = BuildRasterDocumentDto(raster);
                return true;
            }
            catch (Exception exception)
            {
                AppLog.Warn("RasterEditing", "Could not capture the raster document for board history.", exception);
                return false;
            }
        }

        /// <summary>
        /// The saved form of a raster document. Layer pixels are referenced by the asset ids the
        /// package writer gave the layers.
        /// </summary>
        private static RasterDocumentDto BuildRasterDocumentDto(RasterDocumentViewModel raster)
        {
            return new RasterDocumentDto
            {
                Version = RasterDocumentDto.CurrentVersion,
                PixelWidth = raster.PixelWidth,
                PixelHeight = raster.PixelHeight,
                SourceName = string.IsNullOrWhiteSpace(raster.SourceName) ? null : raster.SourceName,
                OriginalSourceAssetId = string.IsNullOrWhiteSpace(raster.OriginalSourceAssetId) ? null : raster.OriginalSourceAssetId,
                ImportWarning = string.IsNullOrWhiteSpace(raster.ImportWarning) ? null : raster.ImportWarning,
                FilterPreset = (byte)raster.FilterPreset,
                HueDegrees = raster.HueDegrees,
                Saturation = raster.Saturation,
                Lightness = raster.Lightness,
                Layers = raster.Layers.Select(layer => new RasterLayerDto
                {
                    Id = layer.Id,
                    Name = layer.Name,
                    IsVisible = layer.IsVisible,
                    Opacity = layer.Opacity,
                    IsLocked = layer.IsLocked,
                    BlendMode = (byte)layer.BlendMode,
                    PixelAssetId = layer.PixelAssetId
                }).ToList()
            };
        }
    }
}
