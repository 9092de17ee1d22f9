/*
 * Places clipboard items, and optionally the links between them, on the board so that the centre
 * of their combined bounding box lands on a world-space anchor. Each item is rebuilt as a fresh
 * view model according to its kind, with per-kind defaults filling any missing or non-positive
 * fields. All items are added selected, stacked in order above the existing content, inside one
 * bulk-load scope. A second pass then restores parent and folder relations among the pasted items,
 * using only ids that occur once in the payload. Links are recreated last, remapped to the new
 * item ids, and the outcome is reported in the status text whether the paste succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns quietly when the list is null or empty, or when EnsureCanCreateBoardItems refuses
    /// the count. The links argument is optional, and only links whose attached endpoints resolve
    /// to items pasted in this call are recreated.
    /// </summary>
    private void PasteClipboardItemsAt(List<ClipboardItem> items, Point anchorWorld, IReadOnlyList<ClipboardLink>? links = null)
    {
        if (items == null || items.Count == 0) return;
        if (!EnsureCanCreateBoardItems(items.Count, "paste items")) return;
        try
        {
            // The using declaration keeps the bulk-load scope open until the try block exits,
            // including the early return below and any exception. The second argument is true only
            // when more than 8 items are pasted.
            using var _ = Board.BeginBulkLoad(true, items.Count > 8);
            Board.ClearSelection();
            // The bounds start at opposite infinities so that the first item sets all four of
            // them.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var item in items)
            {
                // A non-positive Scale counts as 1, and width and height are floored at 1 before
                // scaling. For example, W=0, H=50, Scale=0 gives w=1 and h=50. X and Y are used as
                // the unscaled top-left corner.
                double scale = item.Scale <= 0 ? 1 : item.Scale;
                double w = System.Math.Max(1, item.W) * scale;
                double h = System.Math.Max(1, item.H) * scale;
                minX = System.Math.Min(minX, item.X);
                minY = System.Math.Min(minY, item.Y);
                maxX = System.Math.Max(maxX, item.X + w);
                maxY = System.Math.Max(maxY, item.Y + h);
            }
            // A NaN or infinite coordinate makes the bounds non-finite, so nothing is added and no
            // status is shown.
            if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY)) return;
            // Example: items spanning x 100..300 with the anchor at x=500 give centerX=200 and
            // deltaX=300. Every item and every link endpoint is shifted by that same delta, which
            // keeps their relative layout.
            double centerX = (minX + maxX) * 0.5;
            double centerY = (minY + maxY) * 0.5;
            double deltaX = anchorWorld.X - centerX;
            double deltaY = anchorWorld.Y - centerY;
            // The starting Z comes from the board and is post-incremented per item, so list order
            // becomes stacking order.
            int z = Board.NextZ();
            // Counts every non-empty source Id. Only ids that occur exactly once are kept (next
            // step), so an Id repeated in the payload never resolves a parent, folder or link
            // endpoint.
            var copiedGuidCounts = new Dictionary<Guid, int>();
            foreach (var item in items)
            {
                if (!item.Id.HasValue || item.Id.Value == Guid.Empty) continue;
                copiedGuidCounts[item.Id.Value] = copiedGuidCounts.TryGetValue(item.Id.Value, out int count) ? count + 1 : 1;
            }
            var copiedGuids = copiedGuidCounts.Where(static kvp => kvp.Value == 1).Select(static kvp => kvp.Key).ToHashSet();
            // pastedById maps unique source ids to the new view models, and pastedMap keeps every
            // source/result pair in order for the hierarchy pass.
            var pastedById = new Dictionary<Guid, ImageItemViewModel>();
            var pastedMap = new List<(ClipboardItem Source, ImageItemViewModel Pasted)>(items.Count);
            foreach (var it in items)
            {
                // A Kind of 0 is read as kind value 1; the value is cast through byte into the
                // enum.
                var sourceKind = (ImageItemViewModel.BoardObjectKind)(byte)(it.Kind != 0 ? it.Kind : 1);
                // Source FlowBox items are rebuilt as Shape, but the isLegacyFlowBox flag keeps
                // their own defaults and maps their flow colours and flow shape onto shape
                // properties.
                bool isLegacyFlowBox = sourceKind == ImageItemViewModel.BoardObjectKind.FlowBox;
                var kind = BoardObjectKindCompatibility.NormalizeRuntimeKind(isLegacyFlowBox
                    ? ImageItemViewModel.BoardObjectKind.Shape
                    : sourceKind);
                ImageItemViewModel pasted;
                // These four kinds share one constructor path. A non-positive W or H picks a
                // per-kind default: legacy flow box 260x120, Shape 220x140, Icon 72x72, Note
                // 320x220, and Text 320x80.
                if (kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Icon or ImageItemViewModel.BoardObjectKind.Shape)
                {
                    int w = it.W > 0 ? it.W : kind switch
                    {
                        ImageItemViewModel.BoardObjectKind.Shape => isLegacyFlowBox ? 260 : 220,
                        ImageItemViewModel.BoardObjectKind.Icon => 72,
                        _ => 320,
                    };
                    int h = it.H > 0 ? it.H : kind switch
                    {
                        ImageItemViewModel.BoardObjectKind.Icon => 72,
                        ImageItemViewModel.BoardObjectKind.Shape => isLegacyFlowBox ? 120 : 140,
                        ImageItemViewModel.BoardObjectKind.Note => 220,
                        _ => 80,
                    };
                    // The item is built with an empty path and a zero FileStamp, and its position
                    // is shifted by the paste delta.
                    pasted = new ImageItemViewModel("", new Models.FileStamp(0, 0), w, h, false, false, false, null)
                    {
                        Kind = kind,
                        Name = BoardObjectKindCompatibility.NormalizeRuntimeName(sourceKind, it.Name),
                        X = it.X + deltaX,
                        Y = it.Y + deltaY,
                    };
                    // A null Text falls back to "Step" for legacy flow boxes, a star glyph for
                    // icons, and an empty string for the rest.
                    pasted.TextContent = it.Text ?? (isLegacyFlowBox ? "Step" : kind == ImageItemViewModel.BoardObjectKind.Icon ? "⭐" : "");
                    // A non-positive TextSize picks a per-kind default: 22 for Shape, 48 for Icon,
                    // 18 for Note, and 28 otherwise.
                    pasted.TextSize = it.TextSize > 0 ? it.TextSize : kind switch
                    {
                        ImageItemViewModel.BoardObjectKind.Shape => 22,
                        ImageItemViewModel.BoardObjectKind.Icon => 48,
                        ImageItemViewModel.BoardObjectKind.Note => 18,
                        _ => 28,
                    };
                    // Icons are always centred. Legacy flow boxes are centred only when their
                    // stored alignment is 0; every other case casts the stored integer directly.
                    pasted.TextAlignment = (TextAlignment)((isLegacyFlowBox && it.TextAlign == 0) || kind == ImageItemViewModel.BoardObjectKind.Icon ? (int)TextAlignment.Center : it.TextAlign);
                    if (kind == ImageItemViewModel.BoardObjectKind.Icon)
                    {
                        pasted.IconCatalogId = it.IconCatalogId;
                        pasted.TextBoxEnabled = false;
                        pasted.ApplyIconTintState(it.IconPrimaryColorArgb, it.IconSecondaryColorArgb, it.IconTertiaryColorArgb, it.IconIsMonochrome, it.IconMonoColorArgb, it.IconPrimaryGradientArgb, it.IconSecondaryGradientArgb, it.IconTertiaryGradientArgb);
                    }
                    // A null NoteText falls back to the note's NoteTitleText, which is read only
                    // after TextContent has been assigned above.
                    if (kind == ImageItemViewModel.BoardObjectKind.Note) pasted.NoteText = it.NoteText ?? pasted.NoteTitleText;
                    if (kind == ImageItemViewModel.BoardObjectKind.Note) pasted.NoteAutoFitText = it.NoteAutoFitText ?? false;
                    if (kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note)
                    {
                        // A null alignment reads as 0, and values are clamped to 0..2, so a stored
                        // 5 becomes 2.
                        pasted.NoteVerticalAlignment = (VerticalAlignment)Math.Clamp((int)(it.NoteVerticalAlign ?? 0), 0, 2);
                    }
                    if (kind == ImageItemViewModel.BoardObjectKind.Shape)
                    {
                        if (isLegacyFlowBox)
                        {
                            // Each legacy flow colour that is null falls back to the new item's
                            // own Flow* default value.
                            pasted.ShapePreset = MapLegacyFlowShapeToShapePreset(it.FlowShape);
                            pasted.ShapeFillArgb = it.FlowFillArgb ?? pasted.FlowFillArgb;
                            pasted.ShapeBorderArgb = it.FlowBorderArgb ?? pasted.FlowBorderArgb;
                            pasted.TextColorArgb = it.FlowTextArgb ?? pasted.FlowTextArgb;
                        }
                        else
                        {
                            // The preset is clamped to 0..12, so a stored 20 becomes 12. Fill,
                            // border and width keep their defaults when absent.
                            if (it.ShapePreset.HasValue) pasted.ShapePreset = (ImageItemViewModel.ShapePresetKind)(byte)Math.Clamp((int)it.ShapePreset.Value, 0, 12);
                            if (it.ShapeFillArgb.HasValue) pasted.ShapeFillArgb = it.ShapeFillArgb.Value;
                            if (it.ShapeBorderArgb.HasValue) pasted.ShapeBorderArgb = it.ShapeBorderArgb.Value;
                            if (it.ShapeBorderWidthPx.HasValue) pasted.ShapeBorderWidthPx = it.ShapeBorderWidthPx.Value;
                            // The geometry data is assigned even when null, so a payload without
                            // it leaves the pasted shape with none.
                            pasted.ShapeGeometryData = it.ShapeGeometryData;
                        }
                    }
                    if (kind == ImageItemViewModel.BoardObjectKind.Text || kind == ImageItemViewModel.BoardObjectKind.Shape)
                    {
                        // Clipboard text-styling round-trips: without these, copy/paste would silently drop any font or color the author picked.
                        if (!string.IsNullOrWhiteSpace(it.TextFontFamilyName)) pasted.TextFontFamilyName = it.TextFontFamilyName;
                        // The font source path and asset id are copied even when null, while the
                        // family name is replaced only when it is non-blank.
                        pasted.TextFontSourcePath = it.TextFontSourcePath;
                        pasted.TextFontAssetId = it.TextFontAssetId;
                        if (it.TextColorArgb.HasValue) pasted.TextColorArgb = it.TextColorArgb.Value;
                    }
                    if (kind == ImageItemViewModel.BoardObjectKind.Text)
                    {
                        // A null CodeLanguage becomes "plaintext". A null IsCodeBlock is inferred
                        // from the payload's own language, not the defaulted one, so a payload
                        // without a language is not a code block.
                        pasted.CodeLanguage = it.CodeLanguage ?? "plaintext";
                        pasted.IsCodeBlock = it.IsCodeBlock ?? !string.IsNullOrWhiteSpace(it.CodeLanguage);
                        // Round-trip the per-text-block fit flag. Older
                        // clipboard / DTO payloads have null here; default to `true` so
                        // the paste preserves the runtime default for that kind.
                        pasted.TextAutoSize = it.TextAutoSize ?? true;
                        // Null hyperlinks become an empty list, so the property is never null
                        // after paste.
                        pasted.TextHyperlinks = (IReadOnlyList<TextHyperlinkSpan>?)it.TextHyperlinks ?? Array.Empty<TextHyperlinkSpan>();
                        // Each style flag is true only when the payload explicitly says true; null
                        // and false both clear it.
                        pasted.TextBold = it.TextBold == true;
                        pasted.TextItalic = it.TextItalic == true;
                        pasted.TextUnderline = it.TextUnderline == true;
                        pasted.TextStrikethrough = it.TextStrikethrough == true;
                        // Effects are applied only when present; otherwise the new item keeps its
                        // own effect settings.
                        it.TextEffects?.ApplyTo(pasted.TextEffects);
                        // Each text-box setting overrides the default only when the payload has a
                        // value.
                        if (it.TextBoxEnabled.HasValue) pasted.TextBoxEnabled = it.TextBoxEnabled.Value;
                        if (it.TextBoxShape.HasValue) pasted.TextBoxShape = (ImageItemViewModel.ShapePresetKind)it.TextBoxShape.Value;
                        if (it.TextBoxBorderArgb.HasValue) pasted.TextBoxBorderArgb = it.TextBoxBorderArgb.Value;
                        if (it.TextBoxFillArgb.HasValue) pasted.TextBoxFillArgb = it.TextBoxFillArgb.Value;
                        if (it.TextBoxFillKind.HasValue) pasted.TextBoxFillKind = it.TextBoxFillKind.Value;
                        if (it.TextBoxFillSecondaryArgb.HasValue) pasted.TextBoxFillSecondaryArgb = it.TextBoxFillSecondaryArgb.Value;
                        if (it.TextBoxThicknessPx.HasValue) pasted.TextBoxThicknessPx = it.TextBoxThicknessPx.Value;
                        if (it.TextBoxCornerRadiusPx.HasValue) pasted.TextBoxCornerRadiusPx = it.TextBoxCornerRadiusPx.Value;
                        if (it.TextBoxPaddingPx.HasValue) pasted.TextBoxPaddingPx = it.TextBoxPaddingPx.Value;
                    }
                    if (kind == ImageItemViewModel.BoardObjectKind.Note)
                    {
                        // A null tint gives notes a fixed default ARGB. The gradient is read from
                        // the payload's GroupFillGradientArgb field.
                        pasted.TintArgb = it.TintArgb ?? 0xFFFFF59Du;
                        pasted.SetTintGradient(it.GroupFillGradientArgb);
                    }
                }
                else if (kind == ImageItemViewModel.BoardObjectKind.Image)
                {
                    // A helper builds image items at the shifted position, and a null payload name
                    // keeps the helper's name.
                    pasted = CreateClipboardImageItem(it, it.X + deltaX, it.Y + deltaY);
                    pasted.Name = it.Name ?? pasted.Name;
                    var restoredRasterDocument = RestoreClipboardRasterDocument(it.RasterDocument);
                    if (restoredRasterDocument != null)
                    {
                        // A RasterDocument's bitmap width/height are final device pixels while X/Y/W/H below are logical board coordinates.
                        // Preserve that relationship explicitly so pasting an edited raster cannot create a 1:1 rendering mismatch.
                        pasted.RasterDocument = restoredRasterDocument;
                        // UpdateSource keeps the current path and sets the source size to the
                        // restored raster's pixel dimensions.
                        pasted.UpdateSource(pasted.Path, new FileStamp(0, 0), restoredRasterDocument.PixelWidth, restoredRasterDocument.PixelHeight, false, false, false, null);
                    }
                    if (it.ImageTitleVisible.HasValue) pasted.ImageTitleVisible = it.ImageTitleVisible.Value;
                    // A frame colour of 0 is treated like an absent one and leaves the default
                    // frame colour in place.
                    if (it.ImageFrameArgb.HasValue && it.ImageFrameArgb.Value != 0u)
                        pasted.ImageFrameArgb = it.ImageFrameArgb.Value;
                    if (it.ImageFrameThicknessPx.HasValue) pasted.ImageFrameThicknessPx = it.ImageFrameThicknessPx.Value;
                    if (it.ImageStrikeThrough.HasValue) pasted.ImageStrikeThrough = it.ImageStrikeThrough.Value;
                    // The crop is applied only when all four normalized coordinates are present; a
                    // partial crop is ignored.
                    if (it.CropU0.HasValue && it.CropV0.HasValue && it.CropU1.HasValue && it.CropV1.HasValue)
                        pasted.SetCropNormalized(it.CropU0.Value, it.CropV0.Value, it.CropU1.Value, it.CropV1.Value);
                }
                else if (kind == ImageItemViewModel.BoardObjectKind.Model)
                {
                    // Model, video and audio items follow the same helper pattern as images:
                    // shifted position, and the payload name when it is non-null.
                    pasted = CreateClipboardModelItem(it, it.X + deltaX, it.Y + deltaY);
                    pasted.Name = it.Name ?? pasted.Name;
                }
                else if (kind == ImageItemViewModel.BoardObjectKind.Video)
                {
                    pasted = CreateClipboardVideoItem(it, it.X + deltaX, it.Y + deltaY);
                    pasted.Name = it.Name ?? pasted.Name;
                }
                else if (kind == ImageItemViewModel.BoardObjectKind.Audio)
                {
                    pasted = CreateClipboardAudioItem(it, it.X + deltaX, it.Y + deltaY);
                    pasted.Name = it.Name ?? pasted.Name;
                }
                else if (kind == ImageItemViewModel.BoardObjectKind.Stroke)
                {
                    // Strokes without a positive size default to 256x256.
                    var w = it.W > 0 ? it.W : 256;
                    var h = it.H > 0 ? it.H : 256;
                    pasted = new ImageItemViewModel("", new Models.FileStamp(0, 0), w, h, false, false, false, null)
                    {
                        Kind = kind,
                        Name = it.Name ?? "",
                        X = it.X + deltaX,
                        Y = it.Y + deltaY,
                    };
                    // The colour is assigned before the ink kind is resolved, because the resolver
                    // reads pasted.StrokeColorArgb.
                    if (it.StrokeColorArgb.HasValue)
                        pasted.StrokeColorArgb = it.StrokeColorArgb.Value;
                    // Preserve the gradient end stop through copy/paste.
                    pasted.SetStrokeGradient(it.StrokeGradientArgb);
                    if (it.StrokeWidthPx.HasValue) pasted.StrokeWidthPx = it.StrokeWidthPx.Value;
                    if (it.StrokeSmoothing.HasValue) pasted.StrokeSmoothing = it.StrokeSmoothing.Value;
                    // Pens preserve their advanced ink kind.
                    pasted.StrokeInkKind = ImageItemViewModel.ResolveStrokeInkKind(it.StrokeInkKind, pasted.StrokeColorArgb);
                    if (it.StrokeStraightLine.HasValue) pasted.StrokeStraightLine = it.StrokeStraightLine.Value;
                    // Multi-part strokes serialise their `StrokePaths` list; single-path payloads fall back to `StrokePoints`.
                    List<List<System.Windows.Point>>? sourceStrokePaths = null;
                    // StrokePaths takes precedence over StrokePoints. Paths with null or empty
                    // point lists are dropped, and single-path payloads are wrapped as a
                    // one-element list.
                    if (it.StrokePaths != null && it.StrokePaths.Count > 0)
                    {
                        sourceStrokePaths = it.StrokePaths
                            .Where(path => path?.Points != null && path.Points.Count > 0)
                            .Select(path => path.Points.Select(v => new System.Windows.Point(v.X, v.Y)).ToList())
                            .ToList();
                    }
                    else if (it.StrokePoints != null && it.StrokePoints.Count > 0)
                    {
                        sourceStrokePaths = new List<List<System.Windows.Point>>
                        {
                            it.StrokePoints.Select(v => new System.Windows.Point(v.X, v.Y)).ToList(),
                        };
                    }
                    // On success, the returned offset is added to the item position, and the
                    // normalized paths and size replace the payload ones. On failure, or when
                    // there are no points, the item keeps the payload size and position and gets
                    // no paths.
                    if (sourceStrokePaths != null && TryNormalizeStrokeLocalPaths(
                        sourceStrokePaths,
                        out var normalizedLocalStrokePaths,
                        out var offsetX,
                        out var offsetY,
                        out var normalizedWidth,
                        out var normalizedHeight))
                    {
                        if (offsetX != 0.0 || offsetY != 0.0)
                        {
                            pasted.X += offsetX;
                            pasted.Y += offsetY;
                        }

                        pasted.SetStrokeLocalPaths(normalizedLocalStrokePaths);
                        pasted.SetVirtualPixelSize(normalizedWidth, normalizedHeight);
                    }
                }
                else
                {
                    // Any other kind starts from GetDefaultItemSizeForKind, overridden per axis by
                    // a positive W or H.
                    var dims = GetDefaultItemSizeForKind(kind);
                    int itemW = it.W > 0 ? it.W : dims.Width;
                    int itemH = it.H > 0 ? it.H : dims.Height;
                    pasted = new ImageItemViewModel("", new Models.FileStamp(0, 0), itemW, itemH, false, false, false, null)
                    {
                        Kind = kind,
                        Name = BoardObjectKindCompatibility.NormalizeRuntimeName(sourceKind, it.Name),
                        X = it.X + deltaX,
                        Y = it.Y + deltaY
                    };
                    // Each group enum is clamped before casting: shape to 0..2, arrangement
                    // pattern to 0..5, and spacing to 0..2.
                    if (kind == ImageItemViewModel.BoardObjectKind.Group)
                    {
                        if (it.TintArgb.HasValue) pasted.TintArgb = it.TintArgb.Value;
                        pasted.SetGroupFillGradient(it.GroupFillGradientArgb);
                        if (it.GroupShape.HasValue) pasted.GroupShape = (ImageItemViewModel.GroupShapeKind)(byte)Math.Clamp((int)it.GroupShape.Value, 0, 2);
                        if (it.GroupTitleVisible.HasValue) pasted.GroupTitleVisible = it.GroupTitleVisible.Value;
                        if (it.GroupArrangementPattern.HasValue) pasted.GroupArrangementPattern = (BoardArrangementPattern)(byte)Math.Clamp((int)it.GroupArrangementPattern.Value, 0, 5);
                        if (it.GroupArrangementSpacing.HasValue) pasted.GroupArrangementSpacing = (BoardArrangementSpacing)(byte)Math.Clamp((int)it.GroupArrangementSpacing.Value, 0, 2);
                        if (it.GroupAutoArrange.HasValue) pasted.GroupAutoArrange = it.GroupAutoArrange.Value;
                        // A polygon is applied only with at least three points; shorter lists keep
                        // the default outline.
                        if (it.GroupPolygon is { Count: >= 3 })
                        {
                            pasted.SetGroupPolygonPoints(it.GroupPolygon.Select(v => new System.Windows.Point(v.X, v.Y)));
                        }
                        if (it.GroupSegEnabled.HasValue) pasted.GroupSegmentation.Enabled = it.GroupSegEnabled.Value;
                        // An explicit mode is clamped to 0..1. Without one, enabled segmentation
                        // on a circle group defaults to Polar. GroupShape was already set above,
                        // so this check sees the pasted shape.
                        if (it.GroupSegMode.HasValue)
                            pasted.GroupSegmentation.Mode = (GroupSegmentationSettings.SegmentationMode)(byte)Math.Clamp((int)it.GroupSegMode.Value, 0, 1);
                        else if (it.GroupSegEnabled == true && pasted.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
                            pasted.GroupSegmentation.Mode = GroupSegmentationSettings.SegmentationMode.Polar;
                        if (it.GroupSegRectX1.HasValue) pasted.GroupSegmentation.RectDivX1 = it.GroupSegRectX1.Value;
                        if (it.GroupSegRectY1.HasValue) pasted.GroupSegmentation.RectDivY1 = it.GroupSegRectY1.Value;
                        if (it.GroupSegRectX2.HasValue) pasted.GroupSegmentation.RectDivX2 = it.GroupSegRectX2.Value;
                        if (it.GroupSegRectY2.HasValue) pasted.GroupSegmentation.RectDivY2 = it.GroupSegRectY2.Value;
                        if (it.GroupSegRings1.HasValue) pasted.GroupSegmentation.Rings1 = it.GroupSegRings1.Value;
                        if (it.GroupSegRings2.HasValue) pasted.GroupSegmentation.Rings2 = it.GroupSegRings2.Value;
                        if (it.GroupSegSectors1.HasValue) pasted.GroupSegmentation.Sectors1 = it.GroupSegSectors1.Value;
                        if (it.GroupSegSectors2.HasValue) pasted.GroupSegmentation.Sectors2 = it.GroupSegSectors2.Value;
                        if (it.GroupSegLineArgb.HasValue) pasted.GroupSegmentation.LineArgb = it.GroupSegLineArgb.Value;
                        if (it.GroupSegLineWidthPx.HasValue) pasted.GroupSegmentation.LineWidthPx = it.GroupSegLineWidthPx.Value;
                        // The dash style is clamped to 0..2 before being stored as a byte.
                        if (it.GroupSegDashStyle.HasValue) pasted.GroupSegmentation.DashStyle = (byte)Math.Clamp((int)it.GroupSegDashStyle.Value, 0, 2);
                    }
                    else if (OutlinerItemKinds.IsFolder(kind))
                    {
                        // Folders with no tint get a fixed default ARGB value.
                        pasted.TintArgb = it.TintArgb ?? 0xFF3B82F6u;
                    }
                    else if (kind == ImageItemViewModel.BoardObjectKind.Table)
                    {
                        // Missing table dimensions default to 3 rows by 3 columns, with a header
                        // row unless the payload says otherwise.
                        pasted.SetTableData(it.TableRows ?? 3, it.TableColumns ?? 3, it.TableCells, it.TableHasHeaderRow ?? true, it.TableCellFillStyles, it.TableCellTextStyles);
                    }
                    if (pasted.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
                    {
                        if (it.FlowShape.HasValue) pasted.FlowShape = (ImageItemViewModel.FlowBoxShapeKind)(byte)Math.Clamp((int)it.FlowShape.Value, 0, 7);
                    }
                    if (pasted.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
                    {
                        if (it.FlowFillArgb.HasValue) pasted.FlowFillArgb = it.FlowFillArgb.Value;
                        if (it.FlowBorderArgb.HasValue) pasted.FlowBorderArgb = it.FlowBorderArgb.Value;
                        if (it.FlowTextArgb.HasValue) pasted.FlowTextArgb = it.FlowTextArgb.Value;
                    }
                    if (pasted.Kind == ImageItemViewModel.BoardObjectKind.Shape)
                    {
                        if (it.ShapePreset.HasValue)
                            pasted.ShapePreset = (ImageItemViewModel.ShapePresetKind)(byte)Math.Clamp((int)it.ShapePreset.Value, 0, 12);
                        if (it.ShapeFillArgb.HasValue) pasted.ShapeFillArgb = it.ShapeFillArgb.Value;
                        if (it.ShapeBorderArgb.HasValue) pasted.ShapeBorderArgb = it.ShapeBorderArgb.Value;
                        if (it.ShapeBorderWidthPx.HasValue) pasted.ShapeBorderWidthPx = it.ShapeBorderWidthPx.Value;
                        pasted.ShapeGeometryData = it.ShapeGeometryData;
                    }
                    if (kind == ImageItemViewModel.BoardObjectKind.Table)
                    {
                        // Text styling round-trips through cut/copy/paste so the follower starts with the
                        // same font + colour the source table had, instead of falling back to the defaults.
                        if (!string.IsNullOrWhiteSpace(it.TextFontFamilyName)) pasted.TextFontFamilyName = it.TextFontFamilyName;
                        pasted.TextFontSourcePath = it.TextFontSourcePath;
                        pasted.TextFontAssetId = it.TextFontAssetId;
                        if (it.TextColorArgb.HasValue) pasted.TextColorArgb = it.TextColorArgb.Value;
                    }
                }
                // Gauges, and interactive items with style 7, are configured through
                // ApplyInteractiveDtoToItem. They get a BoardItemDto carrying only the kind,
                // style, gauge value, gauge style and vote fields.
                if (kind == ImageItemViewModel.BoardObjectKind.Gauge
                    || (kind == ImageItemViewModel.BoardObjectKind.Interactive && it.InteractiveStyle == 7))
                {
                    ApplyInteractiveDtoToItem(new Models.BoardDocument.BoardItemDto
                    {
                        Kind = (byte)kind,
                        InteractiveStyle = it.InteractiveStyle,
                        InteractiveGaugeValue = it.InteractiveGaugeValue,
                        GaugeStyle = it.GaugeStyle,
                        GaugeVoteFields = it.GaugeVoteFields
                    }, pasted);
                }
                else if (kind == ImageItemViewModel.BoardObjectKind.Interactive)
                {
                    // Other interactive items normalize their style, with null read as 0. IsOn
                    // defaults to false and the gauge value to 0.5.
                    pasted.InteractiveStyle = ImageItemViewModel.NormalizeInteractiveStyle((ImageItemViewModel.InteractiveStyleKind)(it.InteractiveStyle ?? 0));
                    pasted.InteractiveIsOn = it.InteractiveIsOn == true;
                    pasted.InteractiveGaugeValue = it.InteractiveGaugeValue ?? 0.5;
                }
                // These properties apply to every kind. Scale uses the same non-positive-becomes-1
                // rule as the bounding-box pass.
                pasted.Scale = it.Scale <= 0 ? 1 : it.Scale;
                pasted.Rotation = it.Rotation;
                pasted.FlipHorizontal = it.FlipHorizontal;
                pasted.FlipVertical = it.FlipVertical;
                pasted.ImageWarp.CopyFrom(it.ImageWarp);
                pasted.Locked = it.Locked;
                pasted.Opacity = it.Opacity;
                // Outliner visibility, selectability and expansion default to true when null,
                // pinning defaults to false, and the tag text defaults to empty.
                pasted.OutlinerVisible = it.OutlinerVisible ?? true;
                pasted.OutlinerSelectable = it.OutlinerSelectable ?? true;
                // Extended org-chart attributes. Older clipboard payloads keep their 0/true/null defaults.
                pasted.OutlinerPinned = it.OutlinerPinned == true;
                pasted.OutlinerExpanded = it.OutlinerExpanded ?? true;
                pasted.OutlinerRowLabelArgb = it.OutlinerRowLabelArgb;
                pasted.OutlinerTagText = it.OutlinerTagText ?? string.Empty;
                // Each item takes the next Z and is marked selected before it is added. The
                // selection was cleared at the start, so afterwards exactly the pasted items are
                // selected.
                pasted.Z = z++;
                pasted.IsSelected = true;
                Board.Add(pasted, true, true);
                pastedMap.Add((it, pasted));
                // Only ids that occurred once are registered, so duplicates cannot be targeted by
                // parent, folder or link lookups.
                if (it.Id.HasValue && copiedGuids.Contains(it.Id.Value)) pastedById[it.Id.Value] = pasted;
            }
            // Relations are set only after every item exists, so a child can name a parent that
            // appears later in the list. A ParentId or FolderId that is outside the paste or
            // duplicated gets no SetParent or SetFolder call.
            using (Board.BeginHierarchyMutationBatch(false))
            {
                foreach (var pair in pastedMap)
                {
                    var it = pair.Source;
                    var sp = pair.Pasted;
                    if (it.ParentId.HasValue)
                    {
                        var parentGuid = it.ParentId.Value;
                        if (pastedById.TryGetValue(parentGuid, out var parent)) Board.SetParent(sp, parent);
                    }
                    if (it.FolderId.HasValue)
                    {
                        var folderGuid = it.FolderId.Value;
                        if (pastedById.TryGetValue(folderGuid, out var folder)) Board.SetFolder(sp, folder);
                    }
                }
            }
            int pastedLinks = 0;
            if (links != null && links.Count > 0)
            {
                foreach (var l in links)
                {
                    // Any endpoint byte other than Free is treated as Attached.
                    var fromKind = l.FromEndpointKind == (byte)BoardLinkViewModel.EndpointKind.Free
                        ? BoardLinkViewModel.EndpointKind.Free
                        : BoardLinkViewModel.EndpointKind.Attached;
                    var toKind = l.ToEndpointKind == (byte)BoardLinkViewModel.EndpointKind.Free
                        ? BoardLinkViewModel.EndpointKind.Free
                        : BoardLinkViewModel.EndpointKind.Attached;
                    // Skip links whose attached endpoints were dropped from the paste;
                    // free endpoints are independent and always restore.
                    if (fromKind == BoardLinkViewModel.EndpointKind.Attached && !pastedById.ContainsKey(l.FromId)) continue;
                    // An attached endpoint whose source id is not in pastedById, because it is
                    // missing or duplicated, drops the whole link.
                    if (toKind == BoardLinkViewModel.EndpointKind.Attached && !pastedById.ContainsKey(l.ToId)) continue;
                    var newLink = new BoardLinkViewModel
                    {
                        FromEndpointKind = fromKind,
                        ToEndpointKind = toKind,
                        FromId = fromKind == BoardLinkViewModel.EndpointKind.Attached ? pastedById[l.FromId].Id : Guid.Empty,
                        ToId = toKind == BoardLinkViewModel.EndpointKind.Attached ? pastedById[l.ToId].Id : Guid.Empty,
                        FromPort = (BoardLinkViewModel.Port)(byte)(Enum.IsDefined(typeof(BoardLinkViewModel.Port), l.FromPort) ? l.FromPort : 1),
                        ToPort = (BoardLinkViewModel.Port)(byte)(Enum.IsDefined(typeof(BoardLinkViewModel.Port), l.ToPort) ? l.ToPort : 0),
                        FromWorldX = l.FromWorldX + deltaX,
                        FromWorldY = l.FromWorldY + deltaY,
                        ToWorldX = l.ToWorldX + deltaX,
                        ToWorldY = l.ToWorldY + deltaY,
                        Style = (BoardLinkViewModel.ArrowStyle)(byte)(Enum.IsDefined(typeof(BoardLinkViewModel.ArrowStyle), l.Style) ? l.Style : 0),
                        // Preserve the line-pattern + tip-style on paste.
                        LinePattern = (BoardLinkViewModel.ArrowLinePattern)(byte)(Enum.IsDefined(typeof(BoardLinkViewModel.ArrowLinePattern), l.LinePattern.GetValueOrDefault()) ? l.LinePattern.GetValueOrDefault() : 0),
                        StrokeWidthPx = l.StrokeWidthPx ?? 2.0,
                        TipStyle = (BoardLinkViewModel.ArrowTipStyle)(byte)(Enum.IsDefined(typeof(BoardLinkViewModel.ArrowTipStyle), l.TipStyle.GetValueOrDefault()) ? l.TipStyle.GetValueOrDefault() : 0),
                        ColorArgb = l.ColorArgb
                    };
                    // Each added link is counted, and the count feeds the status message.
                    Board.AddLink(newLink, true, true);
                    pastedLinks++;
                }
            }
            // Example: 3 items and 2 recreated links give "Pasted 3 item(s) and 2 link(s)."; the
            // link clause is omitted when none were recreated.
            var status = pastedLinks == 0
                ? $"Pasted {items.Count} item(s)."
                : $"Pasted {items.Count} item(s) and {pastedLinks} link(s).";
            StatusText = status;
            // A success message is passed a duration argument of 2200 with a false flag, while a
            // failure uses 3200 with a true flag.
            ShowTransientStatus(status, 2200, false, null);
        }
        catch (Exception ex)
        {
            // Any exception thrown during the paste is caught here, and its message is shown in
            // both the status text and the transient status.
            var status = $"Paste failed: {ex.Message}";
            StatusText = status;
            ShowTransientStatus(status, 3200, true, null);
        }
    }
}
