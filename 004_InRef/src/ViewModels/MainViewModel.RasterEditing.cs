/*
 * Exposes raster edit state derived from the active image item and the chosen paint sub-tool. The
 * sub-tool setter normalizes the value, raises the dependent bindings and updates the status text.
 */
using System.Security.Cryptography;
using InRef.Foundation;
using InRef.Models.AssetLibrary;
using InRef.Models;
using InRef.Services;
using InRef.Models.Assets;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel
    {
        public bool IsRasterImageEditMode => _activeRasterImageItem is not null;
        public bool IsOutlinerOrRasterExpanded => IsRasterImageEditMode || IsOutlinerExpanded;

        public ImageItemViewModel? ActiveRasterImageItem => _activeRasterImageItem;
        public RasterDocumentViewModel? ActiveRasterDocument => _activeRasterImageItem?.RasterDocument;

        public RasterPaintSubToolKind RasterPaintSubTool
        {
            get => _rasterPaintSubTool;
            set
            {
                // Values outside the enum fall back to Brush.
                var next = Enum.IsDefined(value) ? value : RasterPaintSubToolKind.Brush;
                // When unchanged, no bindings or status are touched.
                if (!SetField(ref _rasterPaintSubTool, next))
                    return;

                Raise(nameof(IsRasterSelectionActive));
                Raise(nameof(IsRasterBrushActive));
                Raise(nameof(IsRasterEraserActive));
                RaiseDrawingModeBindings();
                // Reassigns the current size so its setter runs again for the new sub-tool.
                RasterBrushSizePx = RasterBrushSizePx;
                RaiseToolSelectionBindings();
                StatusText = next == RasterPaintSubToolKind.Selection
                    ? "Select active. Select or transform board items without painting."
                    : next == RasterPaintSubToolKind.Eraser
                        ? "Raster eraser active. Paint to remove pixels from the current layer."
                        : "Raster brush active. Paint onto the current image layer.";
            }
        }
    }
}
