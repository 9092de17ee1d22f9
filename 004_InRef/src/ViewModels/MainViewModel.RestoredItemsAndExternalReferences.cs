/*
 * Rebuilds board items from saved DTOs and decides which file references outside a board's folder
 * may be used. CreateRestoredBoardItem maps the stored kind to a runtime kind and sends images
 * down a separate path. For every other kind it resolves media paths, derives the missing and
 * unsupported flags, builds the view model, applies settings for that kind, and applies outliner
 * state last. External-reference access is stored per board in _externalReferenceAccessByBoard,
 * and ResolveBoardFileReference and QuarantineDisallowedDocumentReferences read the entry for the
 * current Board, so access should be configured for that board before they run. Quarantined
 * references are kept per board and item id, so they can be written back into the document when it
 * is saved.
 */
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using System.IO;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds one runtime item from a saved DTO. documentVersion only sets the text-box default for
    /// Text items. trackSourceChanges is passed to image creation and decides whether an existing
    /// audio file is watched.
    /// </summary>
    private ImageItemViewModel CreateRestoredBoardItem(
        InRef.Models.BoardDocument.BoardItemDto dto,
        int documentVersion,
        string packageSourcePath,
        string boardDirectory,
        IReadOnlyDictionary<string, Models.Assets.PackedAssetRecord> packedAssetsById,
        bool trackSourceChanges = true)
    {
        // A stored Kind of 0 is read as Image, so DTOs with no kind restore as images.
        ImageItemViewModel.BoardObjectKind kind = (ImageItemViewModel.BoardObjectKind)(dto.Kind != 0 ? dto.Kind : (byte)ImageItemViewModel.BoardObjectKind.Image);
        // FlowBox items are migrated to Shape. This flag later selects the legacy preset and
        // colour mapping, the "Step" default text and centred alignment.
        bool forceMigrateLegacyFlowBox = kind == ImageItemViewModel.BoardObjectKind.FlowBox;
        // When migrating, Shape is normalized instead of the stored FlowBox kind.
        ImageItemViewModel.BoardObjectKind normalizedKind = BoardObjectKindCompatibility.NormalizeRuntimeKind(
            forceMigrateLegacyFlowBox ? ImageItemViewModel.BoardObjectKind.Shape : kind);
        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Image)
        {
            // Images return early from this block. They get only these image-specific fields and
            // outliner state, none of the shared setup below.
            var imageItem = CreateRestoredImageItem(dto, packageSourcePath, boardDirectory, packedAssetsById, trackSourceChanges);
            if (dto.ImageTitleVisible is bool restoredImageTitleVisible)
            {
                imageItem.ImageTitleVisible = restoredImageTitleVisible;
            }

            // A zero frame colour is skipped, so the item keeps its own default frame colour.
            if (dto.ImageFrameArgb is uint restoredImageFrameArgb && restoredImageFrameArgb != 0)
            {
                imageItem.ImageFrameArgb = restoredImageFrameArgb;
            }

            if (dto.ImageFrameThicknessPx is double restoredImageFrameThicknessPx)
            {
                imageItem.ImageFrameThicknessPx = restoredImageFrameThicknessPx;
            }

            if (dto.ImageStrikeThrough is bool restoredStrikeThrough)
            {
                imageItem.ImageStrikeThrough = restoredStrikeThrough;
            }

            // The crop is applied only when all four edges are present; a partial crop is ignored.
            if (dto.CropU0 is double u0 && dto.CropV0 is double v0 &&
                dto.CropU1 is double u1 && dto.CropV1 is double v1)
            {
                imageItem.SetCropNormalized(u0, v0, u1, v1);
            }

            ApplyRestoredOutlinerState(dto, imageItem);
            return imageItem;
        }

        // The default size uses the raw stored kind, not the normalized one. A non-positive stored
        // W or H falls back to it, so W=0 takes the default width.
        var defaultSize = GetDefaultItemSizeForKind(kind);
        int width = dto.W > 0 ? dto.W : defaultSize.Width;
        int height = dto.H > 0 ? dto.H : defaultSize.Height;
        // Only Model and Audio items carry a stored file path; every other kind gets an empty
        // path.
        string storedPath = normalizedKind switch
        {
            ImageItemViewModel.BoardObjectKind.Model => ResolveRestoredModelPath(dto, packageSourcePath, boardDirectory, packedAssetsById),
            ImageItemViewModel.BoardObjectKind.Audio => ResolveRestoredAudioPath(dto, packageSourcePath, boardDirectory, packedAssetsById),
            _ => string.Empty
        };
        // Kinds other than Model and Audio always count as available. Model and Audio count as
        // available when the path is package media or exists on disk. If the resolved path is
        // empty, File.Exists returns false and the item is marked missing.
        bool fileAvailable = !(normalizedKind is ImageItemViewModel.BoardObjectKind.Model or ImageItemViewModel.BoardObjectKind.Audio)
            || Services.Package.InRefPackageMediaSource.IsPackageMediaSource(storedPath) || File.Exists(storedPath);
        // The format check runs only for on-disk files outside a package. Package media and
        // missing files are never flagged as unsupported.
        bool unsupported = normalizedKind == ImageItemViewModel.BoardObjectKind.Model && fileAvailable && !Services.Package.InRefPackageMediaSource.IsPackageMediaSource(storedPath) && !IsSupportedModelPath(storedPath)
            || normalizedKind == ImageItemViewModel.BoardObjectKind.Audio && fileAvailable && !Services.Package.InRefPackageMediaSource.IsPackageMediaSource(storedPath) && !IsSupportedAudioPath(storedPath);
        // This text is passed as the reason only when unsupported is true.
        string missingFileLabel = normalizedKind == ImageItemViewModel.BoardObjectKind.Audio
            ? "Unsupported audio format"
            : "Unsupported 3D model format";
        // A file stamp is read from disk only for available, non-package Model and Audio files;
        // all others get a zero stamp. An empty Id gets a fresh Guid, and a missing subdirectory
        // flag defaults to true.
        var item = new ImageItemViewModel(
            path: storedPath,
            stamp: fileAvailable && !Services.Package.InRefPackageMediaSource.IsPackageMediaSource(storedPath) && (normalizedKind == ImageItemViewModel.BoardObjectKind.Model || normalizedKind == ImageItemViewModel.BoardObjectKind.Audio)
                ? FileStamp.FromPath(storedPath)
                : new FileStamp(0L, 0L),
            pixelW: width,
            pixelH: height,
            isMissing: !fileAvailable,
            isUnsupported: unsupported,
            unsupportedReason: unsupported ? missingFileLabel : null)
        {
            Id = dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
            ParentId = dto.ParentId,
            FolderId = dto.FolderId,
            LinkedFolderPath = dto.LinkedFolderPath ?? string.Empty,
            LinkedFolderIncludeSubdirectories = dto.LinkedFolderIncludeSubdirectories ?? true,
            LinkedFolderGroupId = dto.LinkedFolderGroupId,
            LinkedFolderRelativePath = dto.LinkedFolderRelativePath ?? string.Empty,
            Name = BoardObjectKindCompatibility.NormalizeRuntimeName(kind, dto.Name),
            Kind = normalizedKind,
            X = dto.X,
            Y = dto.Y,
            Scale = dto.Scale,
            Rotation = dto.Rotation,
            FlipHorizontal = dto.FlipHorizontal,
            FlipVertical = dto.FlipVertical,
            Z = dto.Z,
            Locked = dto.Locked,
            Opacity = dto.Opacity,
        };
        // The image warp is copied for every non-image kind.
        item.ImageWarp.CopyFrom(dto.ImageWarp);
        // Interactive DTO state is applied only to Table and Chart items.
        if (normalizedKind is ImageItemViewModel.BoardObjectKind.Table or ImageItemViewModel.BoardObjectKind.Chart)
        {
            ApplyInteractiveDtoToItem(dto, item);
        }

        // A stored tint wins when the kind supports tint. Otherwise Notes and folder kinds get
        // fixed default ARGB values, and other kinds keep their constructor tint.
        if (OutlinerItemKinds.SupportsOutlinerTint(normalizedKind) && dto.TintArgb is { } restoredTint)
        {
            item.TintArgb = restoredTint;
        }
        else if (normalizedKind == ImageItemViewModel.BoardObjectKind.Note)
        {
            item.TintArgb = 0xFFFFF59D;
        }
        else if (OutlinerItemKinds.IsFolder(normalizedKind))
        {
            item.TintArgb = 0xFF3B82F6;
        }

        if (normalizedKind is ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Icon)
        {
            // The stored gradient is passed as is, including when it is null.
            item.SetTintGradient(dto.GroupFillGradientArgb);
        }

        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Group)
        {
            if (dto.GroupShape is { } restoredGroupShape)
            {
                // Stored enum bytes are clamped into the enum's range, so an out-of-range value
                // such as 200 becomes Polygon instead of an undefined shape.
                item.GroupShape = (ImageItemViewModel.GroupShapeKind)(byte)Math.Clamp((int)restoredGroupShape, (int)ImageItemViewModel.GroupShapeKind.Square, (int)ImageItemViewModel.GroupShapeKind.Polygon);
            }

            if (dto.GroupTitleVisible is bool restoredGroupTitleVisible)
            {
                item.GroupTitleVisible = restoredGroupTitleVisible;
            }

            if (dto.GroupArrangementPattern is { } restoredPattern)
            {
                item.GroupArrangementPattern = (BoardArrangementPattern)(byte)Math.Clamp((int)restoredPattern, (int)BoardArrangementPattern.CompactGrid, (int)BoardArrangementPattern.Radial);
            }

            if (dto.GroupArrangementSpacing is { } restoredSpacing)
            {
                item.GroupArrangementSpacing = (BoardArrangementSpacing)(byte)Math.Clamp((int)restoredSpacing, (int)BoardArrangementSpacing.Tight, (int)BoardArrangementSpacing.Airy);
            }

            if (dto.GroupAutoArrange is bool restoredAutoArrange)
            {
                item.GroupAutoArrange = restoredAutoArrange;
            }

            // Polygon points are applied only when at least one point was saved.
            if (dto.GroupPolygon is { Count: > 0 } restoredPolygon)
            {
                item.SetGroupPolygonPoints(restoredPolygon.Select(point => new System.Windows.Point(point.X, point.Y)));
            }

            if (dto.GroupSegEnabled is bool restoredSegEnabled)
            {
                item.GroupSegmentation.Enabled = restoredSegEnabled;
            }

            // An explicit mode wins. Without one, an enabled segmentation on a Circle group
            // defaults to Polar. This reads GroupShape, so the shape must be restored first.
            if (dto.GroupSegMode is { } restoredSegMode)
            {
                item.GroupSegmentation.Mode = (GroupSegmentationSettings.SegmentationMode)(byte)Math.Clamp((int)restoredSegMode, (int)GroupSegmentationSettings.SegmentationMode.RectGrid, (int)GroupSegmentationSettings.SegmentationMode.Polar);
            }
            else if (dto.GroupSegEnabled == true && item.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
            {
                item.GroupSegmentation.Mode = GroupSegmentationSettings.SegmentationMode.Polar;
            }
            if (dto.GroupSegRectX1 is bool rx1) item.GroupSegmentation.RectDivX1 = rx1;
            if (dto.GroupSegRectY1 is bool ry1) item.GroupSegmentation.RectDivY1 = ry1;
            if (dto.GroupSegRectX2 is bool rx2) item.GroupSegmentation.RectDivX2 = rx2;
            if (dto.GroupSegRectY2 is bool ry2) item.GroupSegmentation.RectDivY2 = ry2;
            if (dto.GroupSegRings1 is int distRings1) item.GroupSegmentation.Rings1 = distRings1;
            if (dto.GroupSegRings2 is int distRings2) item.GroupSegmentation.Rings2 = distRings2;
            if (dto.GroupSegSectors1 is int distSectors1) item.GroupSegmentation.Sectors1 = distSectors1;
            if (dto.GroupSegSectors2 is int distSectors2) item.GroupSegmentation.Sectors2 = distSectors2;
            if (dto.GroupSegLineArgb is { } segLine) item.GroupSegmentation.LineArgb = segLine;
            if (dto.GroupSegLineWidthPx is double segLineWidth) item.GroupSegmentation.LineWidthPx = segLineWidth;
            // Dash style is clamped to 0..2.
            if (dto.GroupSegDashStyle is { } segDash) item.GroupSegmentation.DashStyle = (byte)Math.Clamp((int)segDash, 0, 2);
        }

        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Shape)
        {
            if (forceMigrateLegacyFlowBox)
            {
                // For migrated flow boxes the preset comes from the legacy flow shape, and each
                // missing colour falls back to the item's current Flow* value.
                item.ShapePreset = MapLegacyFlowShapeToShapePreset(dto.FlowShape);
                item.ShapeFillArgb = dto.FlowFillArgb ?? item.FlowFillArgb;
                item.ShapeBorderArgb = dto.FlowBorderArgb ?? item.FlowBorderArgb;
                item.TextColorArgb = dto.FlowTextArgb ?? item.FlowTextArgb;
            }
            else
            {
                if (dto.ShapePreset is { } restoredPreset)
                {
                    // Presets are clamped to 0..12.
                    item.ShapePreset = (ImageItemViewModel.ShapePresetKind)(byte)Math.Clamp((int)restoredPreset, 0, 12);
                }

                if (dto.ShapeFillArgb is { } fill)
                {
                    item.ShapeFillArgb = fill;
                }

                if (dto.ShapeBorderArgb is { } border)
                {
                    item.ShapeBorderArgb = border;
                }

                if (dto.ShapeBorderWidthPx is { } borderWidth)
                {
                    item.ShapeBorderWidthPx = borderWidth;
                }

                // Geometry data is assigned even when it is null.
                item.ShapeGeometryData = dto.ShapeGeometryData;
            }
        }

        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Table)
        {
            // A table with no stored dimensions restores as 3×3 with no header row.
            item.SetTableData(
                dto.TableRows ?? 3,
                dto.TableColumns ?? 3,
                dto.TableCells,
                dto.TableHasHeaderRow ?? false,
                dto.TableCellFillStyles,
                dto.TableCellTextStyles);
        }

        if (normalizedKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Icon or ImageItemViewModel.BoardObjectKind.Shape)
        {
            // Missing text defaults to "Step" for migrated flow boxes, a star glyph for Icons, and
            // empty for the rest.
            item.TextContent = dto.Text ?? (forceMigrateLegacyFlowBox ? "Step" : (normalizedKind == ImageItemViewModel.BoardObjectKind.Icon ? "⭐" : string.Empty));
            if (normalizedKind == ImageItemViewModel.BoardObjectKind.Icon)
            {
                item.IconCatalogId = dto.IconCatalogId;
                item.ApplyIconTintState(
                    dto.IconPrimaryColorArgb,
                    dto.IconSecondaryColorArgb,
                    dto.IconTertiaryColorArgb,
                    dto.IconIsMonochrome,
                    dto.IconMonoColorArgb,
                    dto.IconPrimaryGradientArgb,
                    dto.IconSecondaryGradientArgb,
                    dto.IconTertiaryGradientArgb);
            }
            // A non-positive size falls back by kind: Shape 22, Icon 48, Note 18, Text 28. A Note
            // saved with TextSize 0 therefore restores at 18.
            item.TextSize = dto.TextSize > 0d ? dto.TextSize : normalizedKind == ImageItemViewModel.BoardObjectKind.Shape ? 22d : normalizedKind == ImageItemViewModel.BoardObjectKind.Icon ? 48d : normalizedKind == ImageItemViewModel.BoardObjectKind.Note ? 18d : 28d;
            var restoredTextAlignment = (System.Windows.TextAlignment)dto.TextAlign;
            // Because && binds tighter than ||, Icons are always centred. Migrated flow boxes are
            // centred only when the stored value is Left, and other items keep the stored value.
            item.TextAlignment = dto.TextAlign == (byte)System.Windows.TextAlignment.Left && forceMigrateLegacyFlowBox || normalizedKind == ImageItemViewModel.BoardObjectKind.Icon
                ? System.Windows.TextAlignment.Center
                : restoredTextAlignment;
            if (normalizedKind == ImageItemViewModel.BoardObjectKind.Note)
            {
                item.NoteText = dto.NoteText;
            }

            if (normalizedKind == ImageItemViewModel.BoardObjectKind.Note)
            {
                item.NoteAutoFitText = dto.NoteAutoFitText ?? false;
            }

            if (normalizedKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note)
            {
                // Vertical alignment is clamped between Top and Bottom and defaults to Top when
                // absent.
                item.NoteVerticalAlignment = dto.NoteVerticalAlign.HasValue
                    ? (System.Windows.VerticalAlignment)Math.Clamp((int)dto.NoteVerticalAlign.Value, (int)System.Windows.VerticalAlignment.Top, (int)System.Windows.VerticalAlignment.Bottom)
                    : System.Windows.VerticalAlignment.Top;
            }
        }

        // For migrated shapes, the flow text colour set above is overwritten here when the DTO
        // also carries TextColorArgb.
        if (normalizedKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Table)
        {
            if (!string.IsNullOrWhiteSpace(dto.TextFontFamilyName))
            {
                item.TextFontFamilyName = dto.TextFontFamilyName;
            }

            item.TextFontAssetId = dto.TextFontAssetId;
            // The font source goes through the same package and board-directory resolution as
            // other restored assets.
            item.TextFontSourcePath = ResolveRestoredTextFontSource(dto, packageSourcePath, boardDirectory, packedAssetsById);

            if (dto.TextColorArgb is { } textColor)
            {
                item.TextColorArgb = textColor;
            }

            if (normalizedKind == ImageItemViewModel.BoardObjectKind.Text)
            {
                item.CodeLanguage = dto.CodeLanguage ?? "plaintext";
                // When the flag is absent, the item counts as a code block if a language was
                // stored. This checks the raw DTO value, not the "plaintext" default.
                item.IsCodeBlock = dto.IsCodeBlock ?? !string.IsNullOrWhiteSpace(dto.CodeLanguage);
                item.TextAutoSize = dto.TextAutoSize ?? true;
                item.TextHyperlinks = dto.TextHyperlinks ?? [];
                item.TextBold = dto.TextBold ?? false;
                item.TextItalic = dto.TextItalic ?? false;
                item.TextUnderline = dto.TextUnderline ?? false;
                item.TextStrikethrough = dto.TextStrikethrough ?? false;
                dto.TextEffects?.ApplyTo(item.TextEffects);
                // When unset, the text box is enabled for documents of version 3 or lower and
                // disabled after that: version 3 gives true, version 4 gives false.
                item.TextBoxEnabled = dto.TextBoxEnabled ?? documentVersion <= 3;
                if (dto.TextBoxShape is byte textBoxShape)
                {
                    item.TextBoxShape = (ImageItemViewModel.ShapePresetKind)textBoxShape;
                }
                if (dto.TextBoxBorderArgb is { } textBoxBorder)
                {
                    item.TextBoxBorderArgb = textBoxBorder;
                }
                if (dto.TextBoxFillArgb is { } textBoxFill)
                {
                    item.TextBoxFillArgb = textBoxFill;
                }
                if (dto.TextBoxFillKind is { } textBoxFillKind)
                {
                    item.TextBoxFillKind = textBoxFillKind;
                }
                if (dto.TextBoxFillSecondaryArgb is { } textBoxFillSecondary)
                {
                    item.TextBoxFillSecondaryArgb = textBoxFillSecondary;
                }
                if (dto.TextBoxThicknessPx is double textBoxThickness)
                {
                    item.TextBoxThicknessPx = textBoxThickness;
                }
                if (dto.TextBoxCornerRadiusPx is double textBoxRadius)
                {
                    item.TextBoxCornerRadiusPx = textBoxRadius;
                }
                if (dto.TextBoxPaddingPx is double textBoxPadding)
                {
                    item.TextBoxPaddingPx = textBoxPadding;
                }
            }
        }

        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Video)
        {
            // Video settings come from the DTO first, then packed media is applied over them.
            ApplyVideoDtoToItem(dto, item);
            ApplyPackedMediaToVideoItem(dto, item, packageSourcePath, packedAssetsById);
        }
        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Model)
        {
            ApplyModelDtoToItem(dto, item, packageSourcePath, boardDirectory, packedAssetsById);
        }
        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Audio)
        {
            ApplyAudioDtoToItem(dto, item);
            // Packed media is applied before the watch check, so the check sees the final
            // item.Path.
            ApplyPackedMediaToAudioItem(dto, item, packageSourcePath, packedAssetsById);
            // The file is watched only when tracking is on and the final path exists on disk.
            if (trackSourceChanges && File.Exists(item.Path))
            {
                _watcher.Track(item.Path);
            }
        }

        if (normalizedKind == ImageItemViewModel.BoardObjectKind.Stroke)
        {
            if (dto.StrokeColorArgb is { } strokeColor)
            {
                item.StrokeColorArgb = strokeColor;
            }
            // The stroke gradient is set from the DTO even when it is null.
            item.SetStrokeGradient(dto.StrokeGradientArgb);
            if (dto.StrokeWidthPx is double strokeWidth)
            {
                item.StrokeWidthPx = strokeWidth;
            }
            if (dto.StrokeSmoothing is double strokeSmoothing)
            {
                item.StrokeSmoothing = strokeSmoothing;
            }
            // The ink kind is resolved from the stored value and the final stroke colour, so it
            // has to follow the colour assignment.
            item.StrokeInkKind = ImageItemViewModel.ResolveStrokeInkKind(dto.StrokeInkKind, item.StrokeColorArgb);
            if (dto.StrokeStraightLine is bool strokeStraight)
            {
                item.StrokeStraightLine = strokeStraight;
            }

            List<List<System.Windows.Point>>? restoredPaths = null;
            // The multi-path form is preferred, and paths with no points are dropped. Otherwise a
            // legacy single point list becomes one path.
            if (dto.StrokePaths is { Count: > 0 })
            {
                restoredPaths = dto.StrokePaths
                    .Where(path => path?.Points is { Count: > 0 })
                    .Select(path => path.Points!.Select(point => new System.Windows.Point(point.X, point.Y)).ToList())
                    .ToList();
            }
            else if (dto.StrokePoints is { Count: > 0 })
            {
                restoredPaths = [dto.StrokePoints.Select(point => new System.Windows.Point(point.X, point.Y)).ToList()];
            }

            // The bounding-box minimum of the normalized paths is added to the item position. With
            // X=100 and minX=20, X becomes 120. The virtual pixel size is set from the normalized
            // bounds.
            if (restoredPaths is not null && TryNormalizeStrokeLocalPaths(restoredPaths, out var localPaths, out double minX, out double minY, out int pixelWidth, out int pixelHeight))
            {
                item.X += minX;
                item.Y += minY;
                item.SetStrokeLocalPaths(localPaths);
                item.SetVirtualPixelSize(pixelWidth, pixelHeight);
            }
        }

        // Outliner state is applied last for every non-image kind, as it is for images.
        ApplyRestoredOutlinerState(dto, item);
        return item;
    }

    /// <summary>
    /// Missing outliner flags default to visible, selectable and expanded, and not pinned; a
    /// missing tag becomes empty text.
    /// </summary>
    private static void ApplyRestoredOutlinerState(InRef.Models.BoardDocument.BoardItemDto dto, ImageItemViewModel item)
    {
        item.OutlinerSortIndex = dto.OutlinerSortIndex;
        item.OutlinerVisible = dto.OutlinerVisible ?? true;
        item.OutlinerSelectable = dto.OutlinerSelectable ?? true;
        item.OutlinerPinned = dto.OutlinerPinned ?? false;
        item.OutlinerExpanded = dto.OutlinerExpanded ?? true;
        item.OutlinerRowLabelArgb = dto.OutlinerRowLabelArgb;
        item.OutlinerTagText = dto.OutlinerTagText ?? string.Empty;
    }

    /// <summary>
    /// Returns true when the board has no external references or the assessment is already trusted.
    /// Otherwise the answer comes from decisionOverride; if that is absent or returns null, a
    /// Yes/No dialog asks. The out assessment is set in every case.
    /// </summary>
    private bool RequestExternalReferenceAccess(string boardPath, Models.BoardDocument document, out Services.BoardExternalReferenceAssessment assessment, Func<Services.BoardExternalReferenceAssessment, bool>? decisionOverride = null)
    {
        assessment = Services.BoardExternalReferencePolicy.Assess(boardPath, document);
        if (!assessment.HasExternalReferences || Services.BoardExternalReferencePolicy.IsTrusted(assessment))
        {
            return true;
        }

        // The preview lists at most three references. With 5 references, remaining is 5 − 3 = 2
        // and an "and 2 more" line is added.
        string preview = string.Join(Environment.NewLine, assessment.ExternalReferences.Take(3).Select(path => "  • " + path));
        int remaining = assessment.ExternalReferences.Count - Math.Min(3, assessment.ExternalReferences.Count);
        if (remaining > 0)
        {
            preview += Environment.NewLine + $"  • and {remaining:N0} more";
        }

        bool? allow = decisionOverride?.Invoke(assessment);
        if (allow is null)
        {
            try
            {
                // The dialog's default button is No, so dismissing it declines.
                allow = System.Windows.MessageBox.Show(
                    "This board contains references outside its own folder. Allowing them can access local, network, or device paths and can start linked-folder monitoring.\n\n" + preview + "\n\nAllow these exact external references for this board? Choose No to open with external media and linked folders disconnected.",
                    "Allow external board references?",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
            }
            catch
            {
                // If the dialog throws, the references are declined.
                allow = false;
            }
        }

        if (allow != true)
        {
            return false;
        }

        // Trust is recorded only after an explicit approval.
        Services.BoardExternalReferencePolicy.RememberTrusted(assessment);
        return true;
    }

    /// <summary>
    /// Replaces any earlier access entry for the board; ExplicitRoots keeps its default.
    /// </summary>
    private void ConfigureExternalReferenceAccess(BoardViewModel board, bool allowPersistedReferences)
        => _externalReferenceAccessByBoard[board] = new BoardExternalReferenceAccess
        {
            AllowPersistedExternalReferences = allowPersistedReferences
        };

    /// <summary>
    /// A null board is ignored. Otherwise both the access entry and the quarantined references for
    /// the board are dropped.
    /// </summary>
    private void ClearExternalReferenceAccess(BoardViewModel? board)
    {
        if (board is null)
        {
            return;
        }

        _externalReferenceAccessByBoard.Remove(board);
        _quarantinedReferencesByBoard.Remove(board);
    }

    /// <summary>
    /// Checks against the access of the current Board, not a board passed in. A reference that is
    /// not allowed resolves to an empty string.
    /// </summary>
    private string ResolveBoardFileReference(string storedPath, string boardDirectory)
    {
        var access = GetExternalReferenceAccess(Board);
        return Services.BoardExternalReferencePolicy.IsReferenceAllowed(
            storedPath,
            boardDirectory,
            access.AllowPersistedExternalReferences,
            access.ExplicitRoots,
            out string resolved)
                ? resolved
                : string.Empty;
    }

    /// <summary>
    /// The result is stored under the current Board only when something was quarantined. It
    /// replaces any earlier map for that board.
    /// </summary>
    private void QuarantineDisallowedDocumentReferences(Models.BoardDocument document, string boardDirectory)
    {
        var access = GetExternalReferenceAccess(Board);
        var references = Services.BoardExternalReferencePolicy.QuarantineDocumentReferences(
            document,
            boardDirectory,
            access.AllowPersistedExternalReferences,
            access.ExplicitRoots);
        if (references.Count > 0)
        {
            _quarantinedReferencesByBoard[Board] = references;
        }
    }

    /// <summary>
    /// Merges into the board's existing map and creates the map when needed. A repeated item id
    /// overwrites its earlier entry, and empty input creates no entry.
    /// </summary>
    private void RegisterQuarantinedReferences(
        BoardViewModel board,
        IReadOnlyDictionary<Guid, Services.QuarantinedBoardItemReferences> references)
    {
        if (references.Count == 0)
        {
            return;
        }

        if (!_quarantinedReferencesByBoard.TryGetValue(board, out var byItem))
        {
            byItem = [];
            _quarantinedReferencesByBoard[board] = byItem;
        }

        foreach (var item in references)
        {
            byItem[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// The board's entry is removed once its last item is gone, so no empty maps are kept.
    /// </summary>
    private void RemoveQuarantinedReferences(BoardViewModel board, IEnumerable<Guid> itemIds)
    {
        if (!_quarantinedReferencesByBoard.TryGetValue(board, out var byItem))
        {
            return;
        }

        foreach (var itemId in itemIds)
        {
            byItem.Remove(itemId);
        }

        if (byItem.Count == 0)
        {
            _quarantinedReferencesByBoard.Remove(board);
        }
    }

    /// <summary>
    /// A null or whitespace value is returned unchanged and is not resolved.
    /// </summary>
    private string? ResolveOptionalBoardFileReference(string? value, string boardDirectory)
        => string.IsNullOrWhiteSpace(value) ? value : ResolveBoardFileReference(value, boardDirectory);

    /// <summary>
    /// References are not restored when the file name is board.history.json (any letter case). For
    /// other files, the quarantined references are put back into the document before it is
    /// persisted.
    /// </summary>
    private void RestoreQuarantinedReferencesForPersistence(BoardViewModel board, Models.BoardDocument document)
    {
        if (string.Equals(Path.GetFileName(document.FilePath), "board.history.json", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_quarantinedReferencesByBoard.TryGetValue(board, out var byItem))
        {
            Services.BoardExternalReferencePolicy.RestoreQuarantinedReferences(document, byItem);
        }
    }
}
