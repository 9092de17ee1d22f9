/*
 * Rebuilds the live board in place from a BoardDocument snapshot and reports whether that worked.
 * It can first keep the security settings that are still locked on the current board. It then
 * works out the file, base-directory and package paths used to resolve media, clears the board and
 * reloads document-level state and preferences. Next it recreates every item inside one bulk-load
 * scope and rebuilds the hierarchy, then reconciles video items and re-adds links. It finishes by
 * refreshing selection, commands, inspectors and performance state. Any exception is logged and
 * turns into a false result, and nothing that was already applied is rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using Point = System.Windows.Point;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// preserveFilePath, when given, replaces the board's current path. sourcePackagePath, when
    /// given, is the package that media is resolved against. preserveActiveSecurityBoundary keeps
    /// any security scopes that are locked on the current board. Returns true only when every step
    /// below finished without throwing.
    /// </summary>
    private bool TryApplyHistoryDocumentCore(BoardDocument doc, string? preserveFilePath, string? sourcePackagePath, bool preserveActiveSecurityBoundary)
        {
            try
            {
                // These three stay null or None unless the active security boundary is preserved,
                // so by default the document's own security is applied unchanged.
                BoardSecuritySettingsDocument? protectedSecurity = null;
                var protectedScopes = BoardProtectedSettingScope.None;
                string? activeWatermarkRuntimeSource = null;
                var incomingSecurity = doc.Security;
                // The current security is captured here, before Board.Clear and the preference
                // load below replace the board's state.
                if (preserveActiveSecurityBoundary)
                {
                    protectedSecurity = Board.Security.ToDocument();
                    // Scopes count as protected only while the board is protected and not
                    // unlocked. An unlocked board yields None, so the merge below locks nothing.
                    protectedScopes = Board.IsBoardSecurityProtected && !Board.IsBoardSecurityUnlocked
                        ? Board.SecurityState.EffectiveProtectedScopes
                        : BoardProtectedSettingScope.None;
                    // The watermark runtime source is kept only when the Watermark flag is among
                    // the protected scopes. It is tested with a bitwise AND because the scopes are
                    // combined flags.
                    activeWatermarkRuntimeSource = (protectedScopes & BoardProtectedSettingScope.Watermark) != 0
                        ? Board.Security.WatermarkRuntimeSourcePath
                        : null;
                    // The merged result is used only while preferences are applied. The document's
                    // own Security value is put back afterwards.
                    incomingSecurity = MergeHistorySecurity(doc.Security, protectedSecurity, protectedScopes);
                }

                // An explicit preserveFilePath wins over the board's current path, and both may be
                // null.
                var targetPath = preserveFilePath ?? Board.FilePath;
                // Relative media paths are resolved against this folder, for example a target of
                // C:\boards\a.inref gives C:\boards. It falls back to empty when there is no path
                // or GetDirectoryName returns null.
                var baseDir = string.IsNullOrWhiteSpace(targetPath) ? string.Empty : Path.GetDirectoryName(targetPath) ?? string.Empty;
                // The package path falls back in order: the explicit sourcePackagePath, then the
                // document's FilePath, then targetPath, then an empty string.
                var packageSourcePath = string.IsNullOrWhiteSpace(sourcePackagePath)
                    ? doc.FilePath ?? targetPath ?? string.Empty
                    : sourcePackagePath!;
                // The packed-asset map is built once and passed to every resolver below.
                var packedAssets = BuildPackedAssetMap(doc);
                // The package catalog is registered only for a recognised package path whose
                // document lists packed assets. Registration happens before any item below
                // resolves packed media.
                if (!string.IsNullOrWhiteSpace(packageSourcePath) &&
                    InRefProjectFormat.IsPackagePath(packageSourcePath) &&
                    doc.PackedAssets.Count > 0)
                {
                    InRefPackageResourceLifecycle.RegisterCatalog(Board, packageSourcePath, doc.PackedAssets);
                }

                // Runs before Board.Clear, so the video preparation happens while the old items
                // still exist.
                PrepareForVideoBoardRestore();
                Board.Clear();
                Board.RestoreLocalDocumentId(doc.LocalDocumentId);
                RestoreFeedbackNotes(Board, doc.FeedbackNotes);
                // The file path is assigned before the tab title sync and icon restore run.
                Board.FilePath = targetPath;
                SyncActiveTabTitleToFilePath();
                ActiveBoardTab.RestoreIcon(doc.BoardIconCatalogId);
                // The board is marked clean here, before preferences and items are applied.
                Board.IsDirty = false;
                Board.LoadColorPalette(doc.ColorPaletteArgb);
                Board.LoadColorGradientPalette(doc.ColorGradientPaletteArgb);
                Board.ViewBookmarks.Load(doc.ViewBookmarks);
                // The document's security is swapped for the merged value only for the duration of
                // the preferences call. The finally block puts the original back even if that call
                // throws, so the snapshot object itself is left as it was.
                var restoredSecurity = doc.Security;
                doc.Security = incomingSecurity;
                try
                {
                    ApplyBoardDocumentPreferences(Board, doc, packageSourcePath, packedAssets);
                }
                finally
                {
                    doc.Security = restoredSecurity;
                }
                // This is set only when the watermark scope was protected. It re-applies the
                // current board's runtime watermark asset after preferences, so the asset the
                // document carries does not replace it.
                if (!string.IsNullOrWhiteSpace(activeWatermarkRuntimeSource))
                {
                    Board.Security.ConfigureWatermarkRuntimeAsset(
                        activeWatermarkRuntimeSource!,
                        protectedSecurity?.WatermarkOriginalFileName,
                        protectedSecurity?.WatermarkPackedAssetId);
                }

                // Every item is added and the hierarchy is rebuilt inside this bulk-load scope,
                // which is disposed before video reconciliation and link restore.
                using (Board.BeginBulkLoad())
                {
                    foreach (var it in doc.Items)
                    {
                        // A stored Kind of 0 is read as Image, so an item saved with Kind 0
                        // follows the image branch below.
                        var boardKind = (ImageItemViewModel.BoardObjectKind)(it.Kind == 0 ? (byte)ImageItemViewModel.BoardObjectKind.Image : it.Kind);
                        // A legacy FlowBox is shown as a Shape. The original boardKind is still
                        // used for default sizes, names and the legacy mapping further down.
                        var isLegacyFlowBox = boardKind == ImageItemViewModel.BoardObjectKind.FlowBox;
                        var displayKind = BoardObjectKindCompatibility.NormalizeRuntimeKind(
                            isLegacyFlowBox ? ImageItemViewModel.BoardObjectKind.Shape : boardKind);
                        ImageItemViewModel obj;
                        if (displayKind != ImageItemViewModel.BoardObjectKind.Image)
                        {
                            // Default sizes come from the stored kind and fill in only a
                            // non-positive side. For example, W 0 and H 120 give the kind's
                            // default width with a height of 120.
                            var size = GetDefaultItemSizeForKind(boardKind);
                            var w = it.W > 0 ? it.W : size.Item1;
                            var h = it.H > 0 ? it.H : size.Item2;
                            // Only Model and Audio items resolve a file path. Every other
                            // non-image kind is built with an empty path.
                            var pathWasPresentInDtoOrPackage = displayKind switch
                            {
                                ImageItemViewModel.BoardObjectKind.Model => ResolveRestoredModelPath(it, packageSourcePath, baseDir, packedAssets),
                                ImageItemViewModel.BoardObjectKind.Audio => ResolveRestoredAudioPath(it, packageSourcePath, baseDir, packedAssets),
                                _ => string.Empty
                            };
                            var resolvedPath = pathWasPresentInDtoOrPackage;
                            // Package media sources skip the on-disk existence check. So an item
                            // counts as missing only when its kind needs a path, the path is not
                            // package media, and File.Exists fails.
                            var isPackageMedia = InRefPackageMediaSource.IsPackageMediaSource(resolvedPath);
                            var requiresPath = displayKind is ImageItemViewModel.BoardObjectKind.Model or ImageItemViewModel.BoardObjectKind.Audio;
                            var missing = requiresPath && !isPackageMedia && !File.Exists(resolvedPath);
                            // The format check runs only on a path that exists on disk, so a
                            // missing file is reported as missing rather than as unsupported.
                            var unsupportedModel = displayKind == ImageItemViewModel.BoardObjectKind.Model && !missing && !isPackageMedia && !IsSupportedModelPath(resolvedPath);
                            var unsupportedAudio = displayKind == ImageItemViewModel.BoardObjectKind.Audio && !missing && !isPackageMedia && !IsSupportedAudioPath(resolvedPath);
                            var unsupportedMessage = displayKind == ImageItemViewModel.BoardObjectKind.Audio
                                ? "Unsupported audio format"
                                : "Unsupported 3D model format";

                            // A FileStamp is read only from a real, existing file; every other
                            // case gets a zero stamp. An empty stored Id is replaced with a new
                            // Guid, and null outliner flags fall back to visible, selectable,
                            // unpinned and expanded.
                            obj = new ImageItemViewModel(
                                resolvedPath,
                                requiresPath && !isPackageMedia && !missing ? FileStamp.FromPath(resolvedPath) : new FileStamp(0L, 0L),
                                w,
                                h,
                                isMissing: missing,
                                isUnsupported: unsupportedModel || unsupportedAudio,
                                unsupportedReason: unsupportedModel || unsupportedAudio ? unsupportedMessage : null)
                            {
                                Id = it.Id == Guid.Empty ? Guid.NewGuid() : it.Id,
                                ParentId = it.ParentId,
                                FolderId = it.FolderId,
                                LinkedFolderPath = it.LinkedFolderPath ?? string.Empty,
                                LinkedFolderIncludeSubdirectories = it.LinkedFolderIncludeSubdirectories ?? true,
                                LinkedFolderGroupId = it.LinkedFolderGroupId,
                                LinkedFolderRelativePath = it.LinkedFolderRelativePath ?? string.Empty,
                                Name = BoardObjectKindCompatibility.NormalizeRuntimeName(boardKind, it.Name),
                                OutlinerSortIndex = it.OutlinerSortIndex,
                                OutlinerVisible = it.OutlinerVisible ?? true,
                                OutlinerSelectable = it.OutlinerSelectable ?? true,
                                OutlinerPinned = it.OutlinerPinned ?? false,
                                OutlinerExpanded = it.OutlinerExpanded ?? true,
                                OutlinerRowLabelArgb = it.OutlinerRowLabelArgb,
                                OutlinerTagText = it.OutlinerTagText ?? string.Empty,
                            };
                            // Kind and the transform are assigned after construction, ahead of the
                            // kind-specific blocks that depend on them.
                            obj.Kind = displayKind;
                            obj.X = it.X;
                            obj.Y = it.Y;
                            obj.Scale = it.Scale;
                            obj.Rotation = it.Rotation;
                            obj.FlipHorizontal = it.FlipHorizontal;
                            obj.FlipVertical = it.FlipVertical;
                            obj.Z = it.Z;
                            obj.Locked = it.Locked;
                            obj.Opacity = it.Opacity;
                            obj.ImageWarp.CopyFrom(it.ImageWarp);
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Interactive)
                            {
                                ApplyInteractiveDtoToItem(it, obj);
                            }
                            // A stored tint applies only to kinds that support outliner tinting.
                            // Without one, Notes and Folders get fixed default tints and other
                            // kinds keep the constructor's value.
                            if (OutlinerItemKinds.SupportsOutlinerTint(displayKind) && it.TintArgb.HasValue)
                            {
                                obj.TintArgb = it.TintArgb.Value;
                            }
                            else if (displayKind == ImageItemViewModel.BoardObjectKind.Note)
                            {
                                obj.TintArgb = 0xFFFFF59Du;
                            }
                            else if (displayKind == ImageItemViewModel.BoardObjectKind.Folder)
                            {
                                obj.TintArgb = 0xFF3B82F6u;
                            }
                            // Both groups and shapes take the stored fill gradient.
                            if (displayKind is ImageItemViewModel.BoardObjectKind.Group or ImageItemViewModel.BoardObjectKind.Shape)
                            {
                                obj.SetTintGradient(it.GroupFillGradientArgb);
                            }
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Group)
                            {
                                // Group enum values are clamped before the cast, so a stored
                                // GroupShape of 7 becomes 2 and a negative value becomes 0.
                                if (it.GroupShape.HasValue)
                                {
                                    obj.GroupShape = (ImageItemViewModel.GroupShapeKind)(byte)Math.Clamp((int)it.GroupShape.Value, 0, 2);
                                }
                                if (it.GroupTitleVisible.HasValue)
                                {
                                    obj.GroupTitleVisible = it.GroupTitleVisible.Value;
                                }
                                if (it.GroupArrangementPattern.HasValue)
                                {
                                    obj.GroupArrangementPattern = (BoardArrangementPattern)(byte)Math.Clamp((int)it.GroupArrangementPattern.Value, 0, 5);
                                }
                                if (it.GroupArrangementSpacing.HasValue)
                                {
                                    obj.GroupArrangementSpacing = (BoardArrangementSpacing)(byte)Math.Clamp((int)it.GroupArrangementSpacing.Value, 0, 2);
                                }
                                if (it.GroupAutoArrange.HasValue)
                                {
                                    obj.GroupAutoArrange = it.GroupAutoArrange.Value;
                                }
                                // A polygon is applied only when it has at least one point; null
                                // or empty keeps the default outline.
                                if ((it.GroupPolygon?.Count ?? 0) > 0)
                                {
                                    obj.SetGroupPolygonPoints(it.GroupPolygon!.Select(p => new Point(p.X, p.Y)));
                                }
                                if (it.GroupSegEnabled.HasValue)
                                {
                                    obj.GroupSegmentation.Enabled = it.GroupSegEnabled.Value;
                                }
                                // A stored mode wins, clamped to 0..1. Otherwise an enabled
                                // segmentation on a circle group defaults to Polar, which relies
                                // on GroupShape having been set above.
                                if (it.GroupSegMode.HasValue)
                                {
                                    obj.GroupSegmentation.Mode = (GroupSegmentationSettings.SegmentationMode)(byte)Math.Clamp((int)it.GroupSegMode.Value, 0, 1);
                                }
                                else if (it.GroupSegEnabled == true && obj.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
                                {
                                    obj.GroupSegmentation.Mode = GroupSegmentationSettings.SegmentationMode.Polar;
                                }
                                // Each division, ring, sector and line setting overrides the
                                // segmentation default only when it was stored.
                                if (it.GroupSegRectX1.HasValue)
                                {
                                    obj.GroupSegmentation.RectDivX1 = it.GroupSegRectX1.Value;
                                }
                                if (it.GroupSegRectY1.HasValue)
                                {
                                    obj.GroupSegmentation.RectDivY1 = it.GroupSegRectY1.Value;
                                }
                                if (it.GroupSegRectX2.HasValue)
                                {
                                    obj.GroupSegmentation.RectDivX2 = it.GroupSegRectX2.Value;
                                }
                                if (it.GroupSegRectY2.HasValue)
                                {
                                    obj.GroupSegmentation.RectDivY2 = it.GroupSegRectY2.Value;
                                }
                                if (it.GroupSegRings1.HasValue)
                                {
                                    obj.GroupSegmentation.Rings1 = it.GroupSegRings1.Value;
                                }
                                if (it.GroupSegRings2.HasValue)
                                {
                                    obj.GroupSegmentation.Rings2 = it.GroupSegRings2.Value;
                                }
                                if (it.GroupSegSectors1.HasValue)
                                {
                                    obj.GroupSegmentation.Sectors1 = it.GroupSegSectors1.Value;
                                }
                                if (it.GroupSegSectors2.HasValue)
                                {
                                    obj.GroupSegmentation.Sectors2 = it.GroupSegSectors2.Value;
                                }
                                if (it.GroupSegLineArgb.HasValue)
                                {
                                    obj.GroupSegmentation.LineArgb = it.GroupSegLineArgb.Value;
                                }
                                if (it.GroupSegLineWidthPx.HasValue)
                                {
                                    obj.GroupSegmentation.LineWidthPx = it.GroupSegLineWidthPx.Value;
                                }
                                if (it.GroupSegDashStyle.HasValue)
                                {
                                    // The dash style is clamped to 0..2, so 5 becomes 2.
                                    obj.GroupSegmentation.DashStyle = (byte)Math.Clamp((int)it.GroupSegDashStyle.Value, 0, 2);
                                }
                            }
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Shape)
                            {
                                // Legacy FlowBox colours map onto shape colours. A missing stored
                                // colour falls back to the item's current flow colour value.
                                if (isLegacyFlowBox)
                                {
                                    obj.ShapePreset = MapLegacyFlowShapeToShapePreset(it.FlowShape);
                                    obj.ShapeFillArgb = it.FlowFillArgb ?? obj.FlowFillArgb;
                                    obj.ShapeBorderArgb = it.FlowBorderArgb ?? obj.FlowBorderArgb;
                                    obj.TextColorArgb = it.FlowTextArgb ?? obj.FlowTextArgb;
                                }
                                else
                                {
                                    if (it.ShapePreset.HasValue)
                                    {
                                        // The shape preset is clamped to 0..12, so 20 becomes 12.
                                        obj.ShapePreset = (ImageItemViewModel.ShapePresetKind)(byte)Math.Clamp((int)it.ShapePreset.Value, 0, 12);
                                    }

                                    if (it.ShapeFillArgb.HasValue)
                                    {
                                        obj.ShapeFillArgb = it.ShapeFillArgb.Value;
                                    }

                                    if (it.ShapeBorderArgb.HasValue)
                                    {
                                        obj.ShapeBorderArgb = it.ShapeBorderArgb.Value;
                                    }

                                    if (it.ShapeBorderWidthPx.HasValue)
                                    {
                                        obj.ShapeBorderWidthPx = it.ShapeBorderWidthPx.Value;
                                    }
                                    // Geometry data is copied as stored, including null, while the
                                    // other shape fields change only when a value is present.
                                    obj.ShapeGeometryData = it.ShapeGeometryData;
                                }
                            }
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Table)
                            {
                                // A table with no stored size becomes 3 by 3, and one with no
                                // stored header flag has no header row.
                                obj.SetTableData(
                                    it.TableRows ?? 3,
                                    it.TableColumns ?? 3,
                                    it.TableCells,
                                    it.TableHasHeaderRow ?? false,
                                    it.TableCellFillStyles,
                                    it.TableCellTextStyles);
                            }

                            if (displayKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Icon or ImageItemViewModel.BoardObjectKind.Shape)
                            {
                                // Default text is "Step" for legacy FlowBoxes, a star for icons
                                // and empty for everything else. It is used only when no text was
                                // stored.
                                obj.TextContent = it.Text ?? (isLegacyFlowBox ? "Step" : (displayKind == ImageItemViewModel.BoardObjectKind.Icon ? "⭐" : ""));
                                if (displayKind == ImageItemViewModel.BoardObjectKind.Icon)
                                {
                                    obj.IconCatalogId = it.IconCatalogId;
                                    obj.ApplyIconTintState(
                                        it.IconPrimaryColorArgb,
                                        it.IconSecondaryColorArgb,
                                        it.IconTertiaryColorArgb,
                                        it.IconIsMonochrome,
                                        it.IconMonoColorArgb,
                                        it.IconPrimaryGradientArgb,
                                        it.IconSecondaryGradientArgb,
                                        it.IconTertiaryGradientArgb);
                                }
                                // A non-positive stored size picks a per-kind default: 22 for
                                // Shape, 24 for Icon, 18 for Note and 28 for Text.
                                obj.TextSize = it.TextSize > 0
                                    ? it.TextSize
                                    : (displayKind == ImageItemViewModel.BoardObjectKind.Shape ? 22.0
                                        : displayKind == ImageItemViewModel.BoardObjectKind.Icon ? 24.0
                                        : displayKind == ImageItemViewModel.BoardObjectKind.Note ? 18.0 : 28.0);
                                // Legacy FlowBoxes stored with alignment 0 are centred, and icons
                                // are always centred whatever was stored.
                                var restoredAlign = (TextAlignment)it.TextAlign;
                                if ((it.TextAlign == 0 && isLegacyFlowBox) || displayKind == ImageItemViewModel.BoardObjectKind.Icon)
                                {
                                    restoredAlign = TextAlignment.Center;
                                }
                                obj.TextAlignment = restoredAlign;
                                // Only notes carry NoteText and the auto-fit flag, and auto-fit
                                // defaults to off.
                                if (displayKind == ImageItemViewModel.BoardObjectKind.Note)
                                {
                                    obj.NoteText = it.NoteText;
                                }
                                if (displayKind == ImageItemViewModel.BoardObjectKind.Note)
                                {
                                    obj.NoteAutoFitText = it.NoteAutoFitText ?? false;
                                }
                                if (displayKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note)
                                {
                                    // Vertical alignment applies to text and notes. It is clamped
                                    // to 0..2 and is 0 when absent.
                                    obj.NoteVerticalAlignment = (System.Windows.VerticalAlignment)(it.NoteVerticalAlign.HasValue ? Math.Clamp((int)it.NoteVerticalAlign.Value, 0, 2) : 0);
                                }
                            }
                            if (displayKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Table)
                            {
                                // A blank stored family name keeps the item's current font family,
                                // while the asset id and source path are always overwritten.
                                if (!string.IsNullOrWhiteSpace(it.TextFontFamilyName))
                                {
                                    obj.TextFontFamilyName = it.TextFontFamilyName;
                                }
                                obj.TextFontAssetId = it.TextFontAssetId;
                                obj.TextFontSourcePath = ResolveRestoredTextFontSource(it, packageSourcePath, baseDir, packedAssets);
                                if (it.TextColorArgb.HasValue)
                                {
                                    obj.TextColorArgb = it.TextColorArgb.Value;
                                }
                                if (displayKind == ImageItemViewModel.BoardObjectKind.Text)
                                {
                                    // With no stored language the text is plaintext. The
                                    // code-block flag then defaults to whether a language was
                                    // stored, so a stored language alone makes the item a code
                                    // block.
                                    obj.CodeLanguage = it.CodeLanguage ?? "plaintext";
                                    obj.IsCodeBlock = it.IsCodeBlock ?? !string.IsNullOrWhiteSpace(it.CodeLanguage);
                                    obj.TextAutoSize = it.TextAutoSize ?? true;
                                    obj.TextHyperlinks = it.TextHyperlinks ?? new List<InRef.Models.TextHyperlinkSpan>();
                                    obj.TextBold = it.TextBold ?? false;
                                    obj.TextItalic = it.TextItalic ?? false;
                                    obj.TextUnderline = it.TextUnderline ?? false;
                                    obj.TextStrikethrough = it.TextStrikethrough ?? false;
                                    it.TextEffects?.ApplyTo(obj.TextEffects);
                                    // Without a stored flag, documents of Version 3 or lower get a
                                    // text box and later versions do not. For example, Version 3
                                    // gives true and Version 4 gives false.
                                    obj.TextBoxEnabled = it.TextBoxEnabled ?? doc.Version <= 3;
                                    if (it.TextBoxShape.HasValue)
                                    {
                                        obj.TextBoxShape = (ImageItemViewModel.ShapePresetKind)it.TextBoxShape.Value;
                                    }
                                    if (it.TextBoxBorderArgb.HasValue)
                                    {
                                        obj.TextBoxBorderArgb = it.TextBoxBorderArgb.Value;
                                    }
                                    if (it.TextBoxFillArgb.HasValue)
                                    {
                                        obj.TextBoxFillArgb = it.TextBoxFillArgb.Value;
                                    }
                                    if (it.TextBoxFillKind.HasValue)
                                    {
                                        obj.TextBoxFillKind = it.TextBoxFillKind.Value;
                                    }
                                    if (it.TextBoxFillSecondaryArgb.HasValue)
                                    {
                                        obj.TextBoxFillSecondaryArgb = it.TextBoxFillSecondaryArgb.Value;
                                    }
                                    if (it.TextBoxThicknessPx.HasValue)
                                    {
                                        obj.TextBoxThicknessPx = it.TextBoxThicknessPx.Value;
                                    }
                                    if (it.TextBoxCornerRadiusPx.HasValue)
                                    {
                                        obj.TextBoxCornerRadiusPx = it.TextBoxCornerRadiusPx.Value;
                                    }
                                    if (it.TextBoxPaddingPx.HasValue)
                                    {
                                        obj.TextBoxPaddingPx = it.TextBoxPaddingPx.Value;
                                    }
                                }
                            }
                            // Video settings come from the DTO first and are then overlaid with
                            // packed media from the package.
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Video)
                            {
                                ApplyVideoDtoToItem(it, obj);
                                ApplyPackedMediaToVideoItem(it, obj, packageSourcePath, packedAssets);
                            }
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Model)
                            {
                                ApplyModelDtoToItem(it, obj, packageSourcePath, baseDir, packedAssets);
                            }
                            // Audio follows the same DTO-then-packed-media order, and only a path
                            // that exists as a file on disk is handed to the watcher.
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Audio)
                            {
                                ApplyAudioDtoToItem(it, obj);
                                ApplyPackedMediaToAudioItem(it, obj, packageSourcePath, packedAssets);
                                if (File.Exists(obj.Path))
                                {
                                    _watcher.Track(obj.Path);
                                }
                            }
                            if (displayKind == ImageItemViewModel.BoardObjectKind.Stroke)
                            {
                                if (it.StrokeColorArgb.HasValue)
                                {
                                    obj.StrokeColorArgb = it.StrokeColorArgb.Value;
                                }
                                obj.SetStrokeGradient(it.StrokeGradientArgb);
                                if (it.StrokeWidthPx.HasValue)
                                {
                                    obj.StrokeWidthPx = it.StrokeWidthPx.Value;
                                }
                                if (it.StrokeSmoothing.HasValue)
                                {
                                    obj.StrokeSmoothing = it.StrokeSmoothing.Value;
                                }
                                // The ink kind is resolved after the colour has been set, because
                                // it takes the item's current StrokeColorArgb.
                                obj.StrokeInkKind = ImageItemViewModel.ResolveStrokeInkKind(it.StrokeInkKind, obj.StrokeColorArgb);
                                if (it.StrokeStraightLine.HasValue)
                                {
                                    obj.StrokeStraightLine = it.StrokeStraightLine.Value;
                                }
                                List<List<System.Windows.Point>>? points = null;
                                // Multi-path StrokePaths take precedence, with null or empty paths
                                // dropped. Otherwise a single StrokePoints list becomes one path.
                                if (it.StrokePaths is { Count: > 0 })
                                {
                                    points = it.StrokePaths
                                        .Where(path => path?.Points is { Count: > 0 })
                                        .Select(path => path!.Points!.Select(p => new System.Windows.Point(p.X, p.Y)).ToList())
                                        .ToList();
                                }
                                else if (it.StrokePoints is { Count: > 0 })
                                {
                                    points = new List<List<System.Windows.Point>>
                                    {
                                        it.StrokePoints.Select(p => new System.Windows.Point(p.X, p.Y)).ToList()
                                    };
                                }
                                if (points != null && it.W > 0 && it.H > 0)
                                {
                                    // Strokes with stored bounds already hold box-local paths.
                                    obj.SetStrokeLocalPaths(points
                                        .Select(path => path.Where(point =>
                                            double.IsFinite(point.X) &&
                                            double.IsFinite(point.Y))));
                                }
                                else if (points != null &&
                                    TryNormalizeStrokeLocalPaths(
                                        points,
                                        out var normalizedPaths,
                                        out var deltaX,
                                        out var deltaY,
                                        out var virtualW,
                                        out var virtualH))
                                {
                                    if (deltaX != 0.0 || deltaY != 0.0)
                                    {
                                        obj.X += deltaX;
                                        obj.Y += deltaY;
                                    }
                                    obj.SetStrokeLocalPaths(normalizedPaths);
                                    obj.SetVirtualPixelSize(virtualW, virtualH);
                                }
                            }
                        }
                        else
                        {
                            // Image items come from CreateRestoredImageItem. Their outliner fields
                            // are set here because the other branch sets them in its object
                            // initializer.
                            obj = CreateRestoredImageItem(it, packageSourcePath, baseDir, packedAssets);
                            obj.OutlinerSortIndex = it.OutlinerSortIndex;
                            obj.OutlinerVisible = it.OutlinerVisible ?? true;
                            obj.OutlinerSelectable = it.OutlinerSelectable ?? true;
                            obj.OutlinerPinned = it.OutlinerPinned ?? false;
                            obj.OutlinerExpanded = it.OutlinerExpanded ?? true;
                            obj.OutlinerRowLabelArgb = it.OutlinerRowLabelArgb;
                            obj.OutlinerTagText = it.OutlinerTagText ?? string.Empty;
                            if (it.ImageTitleVisible.HasValue)
                            {
                                obj.ImageTitleVisible = it.ImageTitleVisible.Value;
                            }
                            // A frame colour of 0 is treated as unset and keeps the item's current
                            // frame colour.
                            if (it.ImageFrameArgb is { } frameArgb && frameArgb != 0)
                            {
                                obj.ImageFrameArgb = frameArgb;
                            }
                            if (it.ImageFrameThicknessPx.HasValue)
                            {
                                obj.ImageFrameThicknessPx = it.ImageFrameThicknessPx.Value;
                            }
                            if (it.ImageStrikeThrough.HasValue)
                            {
                                obj.ImageStrikeThrough = it.ImageStrikeThrough.Value;
                            }
                            // Cropping is applied only when all four normalized corners were
                            // stored; a partial set is ignored.
                            if (it.CropU0.HasValue && it.CropV0.HasValue && it.CropU1.HasValue && it.CropV1.HasValue)
                            {
                                obj.SetCropNormalized(it.CropU0.Value, it.CropV0.Value, it.CropU1.Value, it.CropV1.Value);
                            }
                        }
                        // autoAssignName is false, so the names restored above are kept.
                        Board.Add(obj, autoAssignName: false);
                    }

                    // The hierarchy is rebuilt once every item exists, so a ParentId can point at
                    // an item that appears later in the list.
                    Board.RebuildHierarchyFromItems();
                }

                // Video reconciliation runs after the bulk-load scope has ended. Its summary is
                // reported at the end.
                var videoRestoreSummary = ReconcileVideoItemsAfterBoardRestore(Board);

                // Links are cleared and rebuilt from the document, and a null link list leaves the
                // board with none.
                Board.Links.Clear();
                if (doc.Links != null)
                {
                    foreach (var l in doc.Links)
                    {
                        // Only the exact Free value restores a free endpoint, and any other number
                        // becomes Attached. Style, pattern and tip values that are not defined in
                        // their enums fall back to default, so a stored Style of 99 becomes the
                        // default style. A missing width becomes 2.0 and missing world coordinates
                        // become 0.
                        var link = new BoardLinkViewModel
                        {
                            Id = l.Id == Guid.Empty ? Guid.NewGuid() : l.Id,
                            FromId = l.FromId,
                            FromPort = (BoardLinkViewModel.Port)l.FromPort,
                            ToId = l.ToId,
                            ToPort = (BoardLinkViewModel.Port)l.ToPort,
                            FromEndpointKind = l.FromEndpointKind == (int)BoardLinkViewModel.EndpointKind.Free
                                ? BoardLinkViewModel.EndpointKind.Free
                                : BoardLinkViewModel.EndpointKind.Attached,
                            ToEndpointKind = l.ToEndpointKind == (int)BoardLinkViewModel.EndpointKind.Free
                                ? BoardLinkViewModel.EndpointKind.Free
                                : BoardLinkViewModel.EndpointKind.Attached,
                            FromWorldX = l.FromWorldX ?? 0,
                            FromWorldY = l.FromWorldY ?? 0,
                            ToWorldX = l.ToWorldX ?? 0,
                            ToWorldY = l.ToWorldY ?? 0,
                            Style = Enum.IsDefined(typeof(BoardLinkViewModel.ArrowStyle), l.Style ?? 0)
                                ? (BoardLinkViewModel.ArrowStyle)(l.Style ?? 0)
                                : default,
                            LinePattern = Enum.IsDefined(typeof(BoardLinkViewModel.ArrowLinePattern), l.LinePattern ?? 0)
                                ? (BoardLinkViewModel.ArrowLinePattern)(l.LinePattern ?? 0)
                                : default,
                            StrokeWidthPx = l.StrokeWidthPx ?? 2.0,
                            TipStyle = Enum.IsDefined(typeof(BoardLinkViewModel.ArrowTipStyle), l.TipStyle ?? 0)
                                ? (BoardLinkViewModel.ArrowTipStyle)(l.TipStyle ?? 0)
                                : default,
                        };
                        // A link keeps its default colour unless one was stored.
                        if (l.ColorArgb.HasValue)
                        {
                            link.ColorArgb = l.ColorArgb.Value;
                        }
                        // Selection updates are suppressed for each link and done once after the
                        // loop.
                        Board.AddLink(link, updateSelection: false);
                    }
                }

                // These refreshes run only after every item and link exists, so bindings and
                // commands see the complete board.
                Board.UpdateSelection();
                ActivateLinkedFolderMonitoring();
                RefreshBoardDependentCommands();
                RaiseDetailsInspectorBindings();
                // The status text names the file when there is a target path and uses a generic
                // label otherwise.
                ApplyVideoRestoreSummary(videoRestoreSummary,
                    string.IsNullOrWhiteSpace(targetPath) ? "Restored board" : $"Restored: {Path.GetFileName(targetPath)}");
                RefreshPerformanceState(immediate: true);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged under History and turns into false.
                // Changes made before the failure stay on the board.
                AppLog.Error("History", "Could not apply a history document.", ex);
                return false;
            }
        }
}
