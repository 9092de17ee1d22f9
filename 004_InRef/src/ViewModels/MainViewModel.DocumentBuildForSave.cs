/*
 * Turns a board view model into a BoardDocument ready to be written to a given path. Board-level
 * settings, palettes, bookmarks and security go in first. Then each item, or a subset the caller
 * passes, becomes a BoardItemDto, and each link becomes a BoardLinkDto. When the target is a
 * package, the font, image, video, model and audio asset records are gathered into
 * doc.PackedAssets through a case-insensitive index, and external paths are left empty wherever
 * media was packed. A kind-specific DTO field is filled only for items of that kind and is
 * otherwise left null or zero. Quarantined references are restored in the last step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Foundation;
using InRef.Services;
using MediaPoint = System.Windows.Point;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds the document without writing anything. A null itemSubset or linkSubset means every
    /// item or link on the board. fontPortabilityWarnings may be null, in which case font warnings
    /// are dropped. readyOnlyExternalImages lets a package image that yields no asset records be
    /// saved by its absolute path instead of throwing. Any other package image with no records
    /// aborts the whole build with an IOException. The camera is captured only when
    /// includeViewCamera is set, and bookmarks and feedback notes only when their flags are set.
    /// </summary>
    private InRef.Models.BoardDocument BuildDocumentForPath(BoardViewModel board, string path, bool forceAbsolutePaths = false, System.Collections.Generic.ICollection<string> fontPortabilityWarnings = null, System.Collections.Generic.IEnumerable<ImageItemViewModel> itemSubset = null, System.Collections.Generic.IEnumerable<BoardLinkViewModel> linkSubset = null, bool includeFeedbackNotes = true, bool includeViewBookmarks = true, bool readyOnlyExternalImages = false, bool includeViewCamera = false)
    {
        // Relative media paths are computed against the folder of the target file, not the board's
        // current file, so saving to another folder re-bases them. GetDirectoryName gives null for
        // a root path, and the empty string stands in for it in that case.
        string mediaBaseDirectory = Path.GetDirectoryName(path) ?? "";
        // Version is written as the fixed value 57. The icon comes from the first tab showing this
        // board and is null when no tab shows it. Each palette list and each gradient list is
        // copied with ToList. A hidden grid saves step 0. A shown grid, like the snap step, is
        // clamped to at least 0.001, so a step of 0 or -5 is saved as 0.001. The snap step is
        // clamped even when snapping is off. Enum settings are stored as bytes.
        BoardDocument doc = new BoardDocument()
        {
            FilePath = path,
            Version = 57,
            LocalDocumentId = board.LocalDocumentId,
            BoardIconCatalogId = BoardTabs.FirstOrDefault<BoardTabViewModel>(tab => tab.Board == board)?.IconCatalogId,
            Items = new System.Collections.Generic.List<BoardDocument.BoardItemDto>(),
            Links = new System.Collections.Generic.List<BoardDocument.BoardLinkDto>(),
            ViewBookmarks = includeViewBookmarks ? board.ViewBookmarks.CaptureDtos() : new System.Collections.Generic.List<BoardDocument.ViewBookmarkDto>(),
            ViewCamera = includeViewCamera ? board.CaptureViewCamera() : null,
            PackedAssets = new System.Collections.Generic.List<PackedAssetRecord>(),
            ColorPaletteArgb = board.ColorPaletteArgb.ToList<uint>(),
            ColorGradientPaletteArgb = board.ColorGradientPaletteArgb.Select<System.Collections.Generic.List<uint>, System.Collections.Generic.List<uint>>(gradient => gradient.ToList<uint>()).ToList<System.Collections.Generic.List<uint>>(),
            Security = board.Security.ToDocument(),
            UseRelativePaths = board.Settings.UseRelativePaths,
            HugeImageThreshold = board.Settings.HugeImageThreshold,
            PreviewDecodeWidth = board.Settings.PreviewDecodeWidth,
            MaxLodDecodeWidth = board.Settings.MaxLodDecodeWidth,
            GridStep = board.Settings.ShowGrid ? System.Math.Max(0.001, board.Settings.GridStep) : 0.0,
            GridStyle = (byte) board.Settings.GridStyle,
            SnapEnabled = board.Settings.SnapEnabled,
            SnapStep = System.Math.Max(0.001, board.Settings.SnapStep),
            ViewportOverride = (byte) board.Settings.ViewportOverride,
            AutoParentOnDrop = board.Settings.AutoParentOnDrop
        };
        // Feedback notes are skipped entirely when the caller passes includeFeedbackNotes false.
        if (includeFeedbackNotes)
            CaptureFeedbackNotes(board, doc);
        // The collaboration checkpoint is captured for every save, whatever the flags, before any
        // packed media is added.
        this.CaptureCollaborationCheckpoint(board, doc);
        // isPackage is true when the target is a package. Every embedding branch below depends on it,
        // and so does clearing the external paths.
        bool isPackage = InRefProjectFormat.IsPackagePath(path);
        // The watermark asset is added before packedAssetsById is built, so it is indexed with the other
        // assets already present.
        if (isPackage)
            this.AddBoardWatermarkAsset(board, doc);
        // Lookups ignore case, so two ids that differ only in letter case count as one asset in
        // this index.
        Dictionary<string, PackedAssetRecord> packedAssetsById = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
        // Records with a null or blank id stay in doc.PackedAssets but are not indexed.
        // Dictionary.Add throws ArgumentException if two records already present share an id
        // ignoring case.
        foreach (PackedAssetRecord packedAsset in doc.PackedAssets)
        {
            if (!string.IsNullOrWhiteSpace(packedAsset?.PackedAssetId))
                packedAssetsById.Add(packedAsset.PackedAssetId, packedAsset);
        }
        // Items are written in the order this sequence yields them. Only the items enumerated here
        // end up in doc.Items.
        foreach (ImageItemViewModel it in itemSubset ?? board.Items)
        {
            // Both start null for each item. A null packedBoardMediaRef later means "not packed",
            // which decides whether paths, URLs and preview paths are kept.
            PackedBoardMediaRef packedBoardMediaRef = null;
            BoardDocument.RasterDocumentDto rasterDocumentDto = null;
            // isLinkedFolderImage marks an image that comes from a linked folder. Only its preview is packed,
            // and its path always stays absolute.
            bool isLinkedFolderImage = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.IsLinkedFolderItem;
            // isTextBearing marks the text-bearing kinds (Text, Shape, Table), which are the only ones
            // that carry font data.
            bool isTextBearing = it.Kind == ImageItemViewModel.BoardObjectKind.Text || it.Kind == ImageItemViewModel.BoardObjectKind.Shape || it.Kind == ImageItemViewModel.BoardObjectKind.Table;
            // These hold null for every kind that is not text-bearing. In a non-package save the
            // item's own source path and asset id pass through unchanged.
            string fontSourcePath = isTextBearing ? it.TextFontSourcePath : null;
            string fontAssetId = isTextBearing ? it.TextFontAssetId : null;
            // In a package, both font fields are cleared first, so an external font path is never
            // serialized. Only an asset id from a freshly built record can replace them.
            if (isPackage & isTextBearing)
            {
                fontAssetId = null;
                fontSourcePath = null;
                // The record is built against board.FilePath, the board's current file, not the
                // target path. assessment carries the message used in the warning below.
                PackedAssetRecord record = this._packedFontImportService.BuildAssetRecord(it, board.FilePath, out FontEmbeddingAssessment assessment);
                if (record != null)
                {
                    // The record goes into the shared list and index, and the item then refers to
                    // the font by the record's PackedAssetId.
                    AddPackedAssetIfMissing(doc.PackedAssets, packedAssetsById, record, "font");
                    fontAssetId = record.PackedAssetId;
                }
                else if (!string.IsNullOrWhiteSpace(it.TextFontSourcePath))
                {
                    // An unnamed or blank-named item is reported as "Untitled text-bearing item".
                    // Other names are trimmed.
                    string name = string.IsNullOrWhiteSpace(it.Name) ? "Untitled text-bearing item" : it.Name.Trim();
                    // A warning is added only when no record was built but the item had a font
                    // source path, and only if the caller supplied a collection. An item using a
                    // family with no source path produces no warning.
                    fontPortabilityWarnings?.Add($"Text-bearing item '{name}' uses '{it.TextFontFamilyName}'. {assessment.Message} The package retained only the family name and did not serialize the external font path.");
                }
            }
            // Because the branches below are else-if, linked-folder images never reach the
            // full-image packing branch. For them only a preview is ever packed.
            if (isPackage & isLinkedFolderImage)
            {
                // The preview is built at the board's PreviewDecodeWidth. A null record leaves the
                // item unpacked.
                PackedAssetRecord packedAsset = this._packedImageImportService.BuildLinkedFolderPreviewRecord(it, board.Settings.PreviewDecodeWidth);
                if (packedAsset != null)
                {
                    AddPackedAssetIfMissing(doc.PackedAssets, packedAssetsById, packedAsset, "linked-folder preview");
                    // PackedAssetId is set empty on purpose. The path check below treats a blank
                    // PackedAssetId as unpacked, so a linked-folder image still saves its absolute
                    // path alongside the packed preview.
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = string.Empty,
                        PreviewAssetId = packedAsset.PackedAssetId
                    };
                }
            }
            else if (isPackage && it.Kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                // The readyOnlyExternalImages flag is passed through, so the service itself may
                // return no records for an external image.
                System.Collections.Generic.List<PackedAssetRecord> collection = this._packedImageImportService.BuildAssetRecords(it, board.Settings.PreviewDecodeWidth, readyOnlyExternalImages);
                // An empty result with readyOnlyExternalImages false stops the save for the whole
                // board. With the flag true, the item keeps no packed media and falls through to
                // the absolute-path case below.
                if (collection.Count == 0 && !readyOnlyExternalImages)
                    throw new IOException($"The original image for '{it.ImageLabel}' is unavailable. Relink or remove it before saving the board.");
                if (collection.Count > 0)
                {
                    // Editable raster images add the same records under a different label and also
                    // carry a raster document DTO.
                    if (it.RasterDocument != null)
                    {
                        AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, collection, "editable raster media");
                        rasterDocumentDto = BuildRasterDocumentDto(it.RasterDocument);
                    }
                    else
                        AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, collection, "image media");
                    // The main id comes from the item itself, not from the records. The preview id
                    // is kept only if this collection holds a Preview-kind record with that id,
                    // compared ignoring case. Otherwise it is saved as null.
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId,
                        PreviewAssetId = collection.Any<PackedAssetRecord>(record => record.Kind == PackedAssetKind.Preview && string.Equals(record.PackedAssetId, it.PackedPreviewAssetId, StringComparison.OrdinalIgnoreCase)) ? it.PackedPreviewAssetId : null
                    };
                }
            }
            else if (isPackage && it.Kind == ImageItemViewModel.BoardObjectKind.Video)
            {
                // Video records are built with a width of 640 and the default card size. A video
                // with no records keeps no packed reference, so its URL and poster path are saved
                // below.
                System.Collections.Generic.List<PackedAssetRecord> records = this._packedVideoImportService.BuildAssetRecords(it, 640, DefaultMaterialAssetCardSize);
                if (records.Count > 0)
                {
                    AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, records, "video media");
                    // A blank poster id is stored as null, so the poster path check further down
                    // keeps the external poster path.
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId,
                        PosterAssetId = string.IsNullOrWhiteSpace(it.PackedPosterAssetId) ? null : it.PackedPosterAssetId
                    };
                }
            }
            else if (isPackage && it.Kind == ImageItemViewModel.BoardObjectKind.Model)
            {
                // A model with no records stays unpacked, and its preview path is then saved
                // below.
                System.Collections.Generic.List<PackedAssetRecord> records = this._packedModelImportService.BuildAssetRecords(it);
                if (records.Count > 0)
                {
                    AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, records, "3D model media");
                    // A blank preview id is stored as null rather than empty.
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId,
                        PreviewAssetId = string.IsNullOrWhiteSpace(it.PackedPreviewAssetId) ? null : it.PackedPreviewAssetId
                    };
                }
            }
            else if (isPackage && it.Kind == ImageItemViewModel.BoardObjectKind.Audio)
            {
                // Audio references only its main asset. No preview or poster id is recorded.
                System.Collections.Generic.List<PackedAssetRecord> records = this._packedAudioImportService.BuildAssetRecords(it);
                if (records.Count > 0)
                {
                    AddPackedAssetsIfMissing(doc.PackedAssets, packedAssetsById, records, "audio media");
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId
                    };
                }
            }
            // savesPath marks the kinds whose Path field is saved. Video is left out: its source is
            // written through VideoUrl and VideoPosterPath instead.
            ImageItemViewModel.BoardObjectKind kind = it.Kind;
            // Only these three kinds can receive a non-empty Path. The same flag also drives the W
            // and H rules below.
            bool savesPath = kind == ImageItemViewModel.BoardObjectKind.Image || kind == ImageItemViewModel.BoardObjectKind.Model || kind == ImageItemViewModel.BoardObjectKind.Audio;
            string savedPath;
            // Media packed with a non-blank main id saves an empty path. Every non-package save
            // takes this branch.
            if (!isPackage || packedBoardMediaRef == null || string.IsNullOrWhiteSpace(packedBoardMediaRef.PackedAssetId))
            {
                // Inside this branch, kinds without a saved path get an empty string.
                // Forced-absolute saves, linked-folder images and images saved with
                // readyOnlyExternalImages keep it.Path as it is. Everything else is absolute
                // unless the board uses relative paths, in which case it is made relative to the
                // target's folder.
                if (!savesPath)
                    savedPath = string.Empty;
                else if (forceAbsolutePaths | isLinkedFolderImage || readyOnlyExternalImages && it.Kind == ImageItemViewModel.BoardObjectKind.Image)
                    savedPath = it.Path;
                else if (!board.Settings.UseRelativePaths)
                    savedPath = it.Path;
                else
                    savedPath = MakeRelative(it.Path, mediaBaseDirectory);
            }
            else
                savedPath = string.Empty;
            // Models only. The material is cloned, and in packages ClearExternalPaths runs on the
            // clone instead of on it.ModelMaterial.
            ModelMaterialSettings modelMaterial = null;
            if (it.Kind == ImageItemViewModel.BoardObjectKind.Model)
            {
                modelMaterial = it.ModelMaterial.Clone();
                if (isPackage)
                    modelMaterial.ClearExternalPaths();
            }
            // Most fields below follow one rule: the value is written for the matching kind and
            // left null otherwise, since new T?() is null.
            BoardDocument.BoardItemDto itemDto = new BoardDocument.BoardItemDto();
            itemDto.PackedMedia = packedBoardMediaRef;
            itemDto.RasterDocument = rasterDocumentDto;
            itemDto.Id = it.Id;
            itemDto.ParentId = it.ParentId;
            itemDto.FolderId = it.FolderId;
            // Folder path and subfolder flag belong to linked-folder groups. Group id and relative
            // path belong to the items inside one.
            itemDto.LinkedFolderPath = it.IsLinkedFolderGroup ? it.LinkedFolderPath : null;
            itemDto.LinkedFolderIncludeSubdirectories = it.IsLinkedFolderGroup ? new bool?(it.LinkedFolderIncludeSubdirectories) : new bool?();
            itemDto.LinkedFolderGroupId = it.IsLinkedFolderItem ? it.LinkedFolderGroupId : new System.Guid?();
            itemDto.LinkedFolderRelativePath = it.IsLinkedFolderItem ? it.LinkedFolderRelativePath : null;
            itemDto.Name = it.Name;
            itemDto.OutlinerSortIndex = it.OutlinerSortIndex;
            // These outliner flags are written as non-null for every kind.
            itemDto.OutlinerVisible = new bool?(it.OutlinerVisible);
            itemDto.OutlinerSelectable = new bool?(it.OutlinerSelectable);
            itemDto.OutlinerPinned = new bool?(it.OutlinerPinned);
            itemDto.OutlinerExpanded = new bool?(it.OutlinerExpanded);
            itemDto.OutlinerRowLabelArgb = it.OutlinerRowLabelArgb;
            // A blank or whitespace tag is saved as null.
            itemDto.OutlinerTagText = string.IsNullOrWhiteSpace(it.OutlinerTagText) ? null : it.OutlinerTagText;
            itemDto.Kind = (byte) it.Kind;
            // Gauge style and vote fields depend on IsGauge, not on a kind.
            itemDto.GaugeStyle = it.IsGauge ? new byte?((byte) it.GaugeStyle) : new byte?();
            itemDto.GaugeVoteFields = it.IsGauge ? it.ExportGaugeVoteFields() : null;
            // The three interactive fields are written only for the Interactive kind.
            itemDto.InteractiveStyle = it.Kind == ImageItemViewModel.BoardObjectKind.Interactive ? new byte?((byte) it.InteractiveStyle) : new byte?();
            itemDto.InteractiveGaugeValue = it.Kind == ImageItemViewModel.BoardObjectKind.Interactive ? new double?(it.InteractiveGaugeValue) : new double?();
            itemDto.InteractiveIsOn = it.Kind == ImageItemViewModel.BoardObjectKind.Interactive ? new bool?(it.InteractiveIsOn) : new bool?();
            // Tint is kept only for kinds that OutlinerItemKinds reports as supporting it.
            itemDto.TintArgb = OutlinerItemKinds.SupportsOutlinerTint(it.Kind) ? new uint?(it.TintArgb) : new uint?();
            int savesFillGradient;
            // savesFillGradient is true only for Shape and VectorPath. These are the only kinds whose fill
            // gradient is saved, and only when a gradient is set.
            if (it.Kind != ImageItemViewModel.BoardObjectKind.Shape)
            {
                // Stored as 1 or 0 and tested against 0 below.
                savesFillGradient = it.Kind == ImageItemViewModel.BoardObjectKind.VectorPath ? 1 : 0;
            }
            else
                savesFillGradient = 1;
            // The gradient is copied into a new list and is null when there is no gradient or the
            // kind is neither Shape nor VectorPath.
            itemDto.GroupFillGradientArgb = (savesFillGradient != 0 && it.HasTintGradient ? it.TintGradientArgb.ToList<uint>() : null);
            // These image flags are saved only when they differ from the default: true, a non-zero
            // frame colour, a positive thickness, strike-through on. Defaults leave the field
            // null.
            itemDto.ImageTitleVisible = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageTitleVisible ? new bool?(true) : new bool?();
            itemDto.ImageFrameArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageFrameArgb != 0U ? new uint?(it.ImageFrameArgb) : new uint?();
            itemDto.ImageFrameThicknessPx = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageFrameThicknessPx > 0.0 ? new double?(it.ImageFrameThicknessPx) : new double?();
            itemDto.ImageStrikeThrough = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageStrikeThrough ? new bool?(true) : new bool?();
            // All four crop bounds are written together, and only for images where HasCrop is
            // true.
            itemDto.CropU0 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropU0) : new double?();
            itemDto.CropV0 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropV0) : new double?();
            itemDto.CropU1 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropU1) : new double?();
            itemDto.CropV1 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropV1) : new double?();
            // The next five group settings are written only for groups. The cast to byte assumes
            // each enum value fits in a byte.
            itemDto.GroupShape = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupShape) : new byte?();
            itemDto.GroupTitleVisible = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupTitleVisible) : new bool?();
            itemDto.GroupAutoArrange = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupAutoArrange) : new bool?();
            itemDto.GroupArrangementPattern = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupArrangementPattern) : new byte?();
            itemDto.GroupArrangementSpacing = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupArrangementSpacing) : new byte?();
            // FlowShape and the Flow colours further down apply only to FlowBox items.
            itemDto.FlowShape = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new byte?((byte) it.FlowShape) : new byte?();
            // Shape preset, colours, border width and geometry data apply only to Shape items.
            itemDto.ShapePreset = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new byte?((byte) it.ShapePreset) : new byte?();
            itemDto.ShapeFillArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new uint?(it.ShapeFillArgb) : new uint?();
            itemDto.ShapeBorderArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new uint?(it.ShapeBorderArgb) : new uint?();
            itemDto.ShapeBorderWidthPx = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new double?(it.ShapeBorderWidthPx) : new double?();
            itemDto.ShapeGeometryData = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? it.ShapeGeometryData : null;
            // Row and column counts and the three copied cell collections apply only to tables.
            itemDto.TableRows = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? new int?(it.TableRowCount) : new int?();
            itemDto.TableColumns = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? new int?(it.TableColumnCount) : new int?();
            itemDto.TableCells = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? it.CopyTableCells() : null;
            itemDto.TableHasHeaderRow = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? new bool?(it.TableHasHeaderRow) : new bool?();
            itemDto.TableCellFillStyles = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? it.CopyTableCellFillStyles() : null;
            itemDto.TableCellTextStyles = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? it.CopyTableCellTextStyles() : null;
            itemDto.FlowFillArgb = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new uint?(it.FlowFillArgb) : new uint?();
            itemDto.FlowBorderArgb = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new uint?(it.FlowBorderArgb) : new uint?();
            itemDto.FlowTextArgb = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new uint?(it.FlowTextArgb) : new uint?();
            // Points are saved only for polygon-shaped groups. Each point is converted into a
            // Vec2Dto, and any other group shape saves null.
            itemDto.GroupPolygon = it.Kind == ImageItemViewModel.BoardObjectKind.Group && it.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon ? it.GroupPolygonPoints.Select<MediaPoint, BoardDocument.Vec2Dto>(p => new BoardDocument.Vec2Dto()
            {
                X = p.X,
                Y = p.Y
            }).ToList<BoardDocument.Vec2Dto>() : null;
            // All thirteen segmentation values are written for every group, whether segmentation
            // is enabled or not.
            itemDto.GroupSegEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.Enabled) : new bool?();
            itemDto.GroupSegMode = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupSegmentation.Mode) : new byte?();
            itemDto.GroupSegRectX1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivX1) : new bool?();
            itemDto.GroupSegRectY1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivY1) : new bool?();
            itemDto.GroupSegRectX2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivX2) : new bool?();
            itemDto.GroupSegRectY2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivY2) : new bool?();
            itemDto.GroupSegRings1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Rings1) : new int?();
            itemDto.GroupSegRings2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Rings2) : new int?();
            itemDto.GroupSegSectors1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Sectors1) : new int?();
            itemDto.GroupSegSectors2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Sectors2) : new int?();
            itemDto.GroupSegLineArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new uint?(it.GroupSegmentation.LineArgb) : new uint?();
            itemDto.GroupSegLineWidthPx = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new double?(it.GroupSegmentation.LineWidthPx) : new double?();
            itemDto.GroupSegDashStyle = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?(it.GroupSegmentation.DashStyle) : new byte?();
            // The path chosen above is written here. It is empty for packed media and for kinds
            // without a saved path.
            itemDto.Path = savedPath;
            // The source stamp is copied for every kind.
            itemDto.LastWriteTicks = it.SourceStamp.LastWriteTicks;
            itemDto.FileSize = it.SourceStamp.FileSize;
            // Source kind, provider and host kind are the video fields that are always written for
            // videos.
            itemDto.VideoSourceKind = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new byte?((byte) it.VideoSourceKind) : new byte?();
            itemDto.VideoProvider = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new byte?((byte) it.VideoProvider) : new byte?();
            itemDto.VideoPlaybackHostKind = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new byte?((byte) it.VideoPlaybackHostKind) : new byte?();
            // The URL is dropped only when a package holds the video as a packed DirectVideo from
            // a LocalFile. A packed streamed video keeps its URL. A blank URL is always saved as
            // null.
            itemDto.VideoUrl = it.Kind == ImageItemViewModel.BoardObjectKind.Video && (!isPackage || packedBoardMediaRef == null || it.VideoProvider != VideoProviderKind.DirectVideo || it.VideoSourceKind != VideoSourceKind.LocalFile) && !string.IsNullOrWhiteSpace(it.VideoUrl) ? it.VideoUrl : null;
            // The embed URL and the video id are saved whenever they are non-blank, packed or not.
            itemDto.VideoEmbedUrl = it.Kind == ImageItemViewModel.BoardObjectKind.Video && !string.IsNullOrWhiteSpace(it.VideoEmbedUrl) ? it.VideoEmbedUrl : null;
            itemDto.VideoId = it.Kind == ImageItemViewModel.BoardObjectKind.Video && !string.IsNullOrWhiteSpace(it.VideoId) ? it.VideoId : null;
            // The poster path is dropped only when the video is packed and has a poster asset id.
            // Otherwise a non-blank path is kept.
            itemDto.VideoPosterPath = it.Kind == ImageItemViewModel.BoardObjectKind.Video && (!isPackage || packedBoardMediaRef == null || string.IsNullOrWhiteSpace(it.PackedPosterAssetId)) && !string.IsNullOrWhiteSpace(it.VideoPosterPath) ? it.VideoPosterPath : null;
            itemDto.VideoTitle = it.Kind == ImageItemViewModel.BoardObjectKind.Video && !string.IsNullOrWhiteSpace(it.VideoTitle) ? it.VideoTitle : null;
            itemDto.VideoDurationSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? it.VideoDurationSeconds : new double?();
            itemDto.VideoAllowAutoplay = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new bool?(it.VideoAllowAutoplay) : new bool?();
            itemDto.VideoMuted = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new bool?(it.VideoMuted) : new bool?();
            itemDto.VideoLoop = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new bool?(it.VideoLoop) : new bool?();
            itemDto.VideoLastPlaybackPositionSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? it.VideoLastPlaybackPositionSeconds : new double?();
            // A video with no timestamps saves null rather than an empty list. Each marker's id,
            // seconds and label are copied.
            itemDto.VideoTimestamps = it.Kind == ImageItemViewModel.BoardObjectKind.Video && it.VideoTimestamps.Count > 0 ? it.VideoTimestamps.Select<VideoTimestampMarker, BoardDocument.VideoTimestampDto>(marker => new BoardDocument.VideoTimestampDto()
            {
                Id = marker.Id,
                Seconds = marker.Seconds,
                Label = marker.Label
            }).ToList<BoardDocument.VideoTimestampDto>() : null;
            // Audio role, volume and loop are always written for audio. Duration and last position
            // pass through as nullable values.
            itemDto.AudioRole = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? new byte?((byte) it.AudioRole) : new byte?();
            itemDto.AudioDurationSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? it.AudioDurationSeconds : new double?();
            itemDto.AudioVolume = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? new double?(it.AudioVolume) : new double?();
            itemDto.AudioLoop = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? new bool?(it.AudioLoop) : new bool?();
            itemDto.AudioLastPlaybackPositionSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? it.AudioLastPlaybackPositionSeconds : new double?();
            // Any packed reference in a package drops the external preview path, even when no
            // preview asset id was recorded.
            itemDto.ModelPreviewPath = it.Kind == ImageItemViewModel.BoardObjectKind.Model && (!isPackage || packedBoardMediaRef == null) && !string.IsNullOrWhiteSpace(it.ModelPreviewPath) ? it.ModelPreviewPath : null;
            // The camera angles, zoom, lighting and render mode are written for every model.
            itemDto.ModelYawDegrees = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelYawDegrees) : new double?();
            itemDto.ModelPitchDegrees = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelPitchDegrees) : new double?();
            itemDto.ModelZoom = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelZoom) : new double?();
            itemDto.ModelThreePointLightingEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new bool?(it.ModelThreePointLightingEnabled) : new bool?();
            itemDto.ModelOrbitLightEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new bool?(it.ModelOrbitLightEnabled) : new bool?();
            itemDto.ModelOrbitLightAngleDegrees = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelOrbitLightAngleDegrees) : new double?();
            itemDto.ModelKeepInFrameEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new bool?(it.ModelKeepInFrameEnabled) : new bool?();
            itemDto.ModelRenderMode = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new byte?((byte) it.ModelRenderMode) : new byte?();
            // The material is null for non-model kinds, and for packages it is the clone with
            // external paths cleared.
            itemDto.ModelMaterial = modelMaterial;
            // widthFromPixels is true for every kind except Image, because !savesPath covers all
            // the others and Model and Audio are listed.
            bool widthFromPixels = !savesPath || it.Kind == ImageItemViewModel.BoardObjectKind.Model || it.Kind == ImageItemViewModel.BoardObjectKind.Audio;
            // Plain images save W as 0. Images with a virtual pixel size or from a linked folder
            // save PixelWidth. For example, a 800x600 photo with no override saves W=0, H=0.
            itemDto.W = widthFromPixels || it.Kind == ImageItemViewModel.BoardObjectKind.Image && (it.HasVirtualPixelSizeOverride || isLinkedFolderImage) ? it.PixelWidth : 0;
            // heightFromPixels follows the same rule as the width flag above.
            bool heightFromPixels = !savesPath || it.Kind == ImageItemViewModel.BoardObjectKind.Model || it.Kind == ImageItemViewModel.BoardObjectKind.Audio;
            itemDto.H = heightFromPixels || it.Kind == ImageItemViewModel.BoardObjectKind.Image && (it.HasVirtualPixelSizeOverride || isLinkedFolderImage) ? it.PixelHeight : 0;
            // Text is saved only for these five kinds. Tables carry their text through TableCells
            // instead.
            int savesText;
            switch (it.Kind)
            {
                case ImageItemViewModel.BoardObjectKind.Text:
                case ImageItemViewModel.BoardObjectKind.FlowBox:
                case ImageItemViewModel.BoardObjectKind.Note:
                case ImageItemViewModel.BoardObjectKind.Icon:
                case ImageItemViewModel.BoardObjectKind.Shape:
                    // Stored as 1 or 0 and tested against 0 below.
                    savesText = 1;
                    break;
                default:
                    savesText = 0;
                    break;
            }
            // Text is null for every kind not listed above.
            itemDto.Text = savesText != 0 ? it.TextContent : null;
            // A code block flag and its language are saved only for Text items that are code
            // blocks. Otherwise both are null.
            itemDto.IsCodeBlock = it.Kind == ImageItemViewModel.BoardObjectKind.Text && it.IsCodeBlock ? new bool?(true) : new bool?();
            itemDto.CodeLanguage = it.Kind == ImageItemViewModel.BoardObjectKind.Text && it.IsCodeBlock ? it.CodeLanguage : null;
            // The icon id, the three colours, the monochrome flag and the mono colour are written
            // for every icon.
            itemDto.IconCatalogId = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? it.IconCatalogId : null;
            itemDto.IconPrimaryColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconPrimaryColorArgb) : new uint?();
            itemDto.IconSecondaryColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconSecondaryColorArgb) : new uint?();
            itemDto.IconTertiaryColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconTertiaryColorArgb) : new uint?();
            // Each icon gradient is copied only when that layer has one. Otherwise it is null.
            itemDto.IconPrimaryGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon && it.HasIconPrimaryGradient ? it.IconPrimaryGradientArgb.ToList<uint>() : null;
            itemDto.IconSecondaryGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon && it.HasIconSecondaryGradient ? it.IconSecondaryGradientArgb.ToList<uint>() : null;
            itemDto.IconTertiaryGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon && it.HasIconTertiaryGradient ? it.IconTertiaryGradientArgb.ToList<uint>() : null;
            itemDto.IconIsMonochrome = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new bool?(it.IconIsMonochrome) : new bool?();
            itemDto.IconMonoColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconMonoColorArgb) : new uint?();
            // This uses the same five kinds as the text rule above.
            int savesTextSize;
            switch (it.Kind)
            {
                case ImageItemViewModel.BoardObjectKind.Text:
                case ImageItemViewModel.BoardObjectKind.FlowBox:
                case ImageItemViewModel.BoardObjectKind.Note:
                case ImageItemViewModel.BoardObjectKind.Icon:
                case ImageItemViewModel.BoardObjectKind.Shape:
                    savesTextSize = 1;
                    break;
                default:
                    savesTextSize = 0;
                    break;
            }
            // Other kinds save a text size of 0, not null.
            itemDto.TextSize = savesTextSize != 0 ? it.TextSize : 0.0;
            // This again uses the same five kinds as the text rule.
            int savesTextAlign;
            switch (it.Kind)
            {
                case ImageItemViewModel.BoardObjectKind.Text:
                case ImageItemViewModel.BoardObjectKind.FlowBox:
                case ImageItemViewModel.BoardObjectKind.Note:
                case ImageItemViewModel.BoardObjectKind.Icon:
                case ImageItemViewModel.BoardObjectKind.Shape:
                    savesTextAlign = 1;
                    break;
                default:
                    savesTextAlign = 0;
                    break;
            }
            // Other kinds save alignment 0. Listed kinds cast their alignment to byte.
            itemDto.TextAlign = (byte) (savesTextAlign != 0 ? (int) it.TextAlignment : 0);
            // Note text and auto-fit apply only to Note items.
            itemDto.NoteText = it.Kind == ImageItemViewModel.BoardObjectKind.Note ? it.NoteText : null;
            itemDto.NoteAutoFitText = it.Kind == ImageItemViewModel.BoardObjectKind.Note ? new bool?(it.NoteAutoFitText) : new bool?();
            // Vertical alignment is saved for Text and Note. Both read NoteVerticalAlignment.
            int savesVerticalAlign;
            if (it.Kind != ImageItemViewModel.BoardObjectKind.Text)
            {
                savesVerticalAlign = it.Kind == ImageItemViewModel.BoardObjectKind.Note ? 1 : 0;
            }
            else
                savesVerticalAlign = 1;
            // Kinds other than Text and Note save null.
            itemDto.NoteVerticalAlign = savesVerticalAlign != 0 ? new byte?((byte) it.NoteVerticalAlignment) : new byte?();
            // The family name is always kept for text-bearing kinds. The source path and asset id
            // come from the font handling above, so in packages the path is always null.
            itemDto.TextFontFamilyName = isTextBearing ? it.TextFontFamilyName : null;
            itemDto.TextFontSourcePath = fontSourcePath;
            itemDto.TextFontAssetId = fontAssetId;
            itemDto.TextAutoSize = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextAutoSize) : new bool?();
            // Hyperlinks are copied into a new list for Text items.
            itemDto.TextHyperlinks = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? it.TextHyperlinks.ToList<TextHyperlinkSpan>() : null;
            // Text colour applies to every text-bearing kind, including Shape and Table.
            itemDto.TextColorArgb = isTextBearing ? new uint?(it.TextColorArgb) : new uint?();
            // The style flags, effects and text-box settings that follow apply only to Text items.
            itemDto.TextBold = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextBold) : new bool?();
            itemDto.TextItalic = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextItalic) : new bool?();
            itemDto.TextUnderline = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextUnderline) : new bool?();
            itemDto.TextStrikethrough = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextStrikethrough) : new bool?();
            // Effects are captured through TextEffectStyleDto.Capture, not copied by reference.
            itemDto.TextEffects = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? TextEffectStyleDto.Capture(it.TextEffects) : null;
            itemDto.TextBoxEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextBoxEnabled) : new bool?();
            itemDto.TextBoxShape = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new byte?((byte) it.TextBoxShape) : new byte?();
            itemDto.TextBoxBorderArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new uint?(it.TextBoxBorderArgb) : new uint?();
            itemDto.TextBoxFillArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new uint?(it.TextBoxFillArgb) : new uint?();
            itemDto.TextBoxFillKind = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new TableCellFillKind?(it.TextBoxFillKind) : new TableCellFillKind?();
            itemDto.TextBoxFillSecondaryArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new uint?(it.TextBoxFillSecondaryArgb) : new uint?();
            itemDto.TextBoxThicknessPx = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new double?(it.TextBoxThicknessPx) : new double?();
            itemDto.TextBoxCornerRadiusPx = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new double?(it.TextBoxCornerRadiusPx) : new double?();
            itemDto.TextBoxPaddingPx = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new double?(it.TextBoxPaddingPx) : new double?();
            // All stroke fields apply only to Stroke items. The gradient is copied only when there
            // is one.
            itemDto.StrokeColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new uint?(it.StrokeColorArgb) : new uint?();
            itemDto.StrokeGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke && it.HasStrokeGradient ? it.StrokeGradientArgb.ToList<uint>() : null;
            itemDto.StrokeWidthPx = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new double?(it.StrokeWidthPx) : new double?();
            itemDto.StrokeSmoothing = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new double?(it.StrokeSmoothing) : new double?();
            itemDto.StrokeInkKind = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new byte?((byte) it.StrokeInkKind) : new byte?();
            itemDto.StrokeStraightLine = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new bool?(it.StrokeStraightLine) : new bool?();
            // Points and paths are each built by their own helper.
            itemDto.StrokePoints = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? BuildBoardStrokePointsDto(it) : null;
            itemDto.StrokePaths = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? BuildBoardStrokePathsDto(it) : null;
            // Position, scale, rotation, flips, Z, lock and opacity are written for every kind.
            itemDto.X = it.X;
            itemDto.Y = it.Y;
            itemDto.Scale = it.Scale;
            itemDto.Rotation = it.Rotation;
            itemDto.FlipHorizontal = it.FlipHorizontal;
            itemDto.FlipVertical = it.FlipVertical;
            // A warp is saved as a clone, and only for images that actually have one. Otherwise it
            // is null.
            itemDto.ImageWarp = !it.IsImage || !it.ImageWarp.HasWarp ? null : it.ImageWarp.Clone();
            itemDto.Z = it.Z;
            itemDto.Locked = it.Locked;
            itemDto.Opacity = it.Opacity;
            // Each DTO is added after all of its fields are set.
            doc.Items.Add(itemDto);
        }
        // Links come from linkSubset when given, otherwise from every board link. They are not
        // filtered against the items written above. Every field is written as a non-null value,
        // with enums cast to byte.
        foreach (BoardLinkViewModel link in linkSubset ?? board.Links)
            doc.Links.Add(new BoardDocument.BoardLinkDto()
            {
                Id = link.Id,
                FromId = link.FromId,
                FromPort = (byte) link.FromPort,
                ToId = link.ToId,
                ToPort = (byte) link.ToPort,
                FromEndpointKind = new byte?((byte) link.FromEndpointKind),
                ToEndpointKind = new byte?((byte) link.ToEndpointKind),
                FromWorldX = new double?(link.FromWorldX),
                FromWorldY = new double?(link.FromWorldY),
                ToWorldX = new double?(link.ToWorldX),
                ToWorldY = new double?(link.ToWorldY),
                Style = new byte?((byte) link.Style),
                LinePattern = new byte?((byte) link.LinePattern),
                StrokeWidthPx = new double?(link.StrokeWidthPx),
                TipStyle = new byte?((byte) link.TipStyle),
                ColorArgb = new uint?(link.ColorArgb)
            });
        // This step runs last, after all items and links are in the document and before it is
        // returned.
        this.RestoreQuarantinedReferencesForPersistence(board, doc);
        // The caller receives a finished document.
        return doc;
    }
}
