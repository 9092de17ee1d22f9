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
    /// Builds the document record for saving the board to path. itemSubset and linkSubset narrow
    /// what is written; when null, every board item and link is included. fontPortabilityWarnings
    /// may be null, in which case font problems are dropped silently. Packaging only happens when
    /// path is a package path; otherwise media stays as file paths.
    /// </summary>
    private InRef.Models.BoardDocument BuildDocumentForPath(BoardViewModel board, string path, bool forceAbsolutePaths = false, System.Collections.Generic.ICollection<string> fontPortabilityWarnings = null, System.Collections.Generic.IEnumerable<ImageItemViewModel> itemSubset = null, System.Collections.Generic.IEnumerable<BoardLinkViewModel> linkSubset = null, bool includeFeedbackNotes = true, bool includeViewBookmarks = true, bool readyOnlyExternalImages = false, bool includeViewCamera = false)
    {
        // Base directory for relative media paths. GetDirectoryName returns null for a root or
        // empty path, so this falls back to an empty string rather than failing.
        string str = Path.GetDirectoryName(path) ?? "";
        // Colour palettes and gradients are copied with ToList, so later edits to the board's
        // lists do not change the saved document.
        BoardDocument doc = new BoardDocument()
        {
            FilePath = path,
            Version = 57,
            LocalDocumentId = board.LocalDocumentId,
            BoardIconCatalogId = BoardTabs.FirstOrDefault<BoardTabViewModel>((System.Func<BoardTabViewModel, bool>) (tab => (object) tab.Board == (object) board))?.IconCatalogId,
            Items = new System.Collections.Generic.List<BoardDocument.BoardItemDto>(),
            Links = new System.Collections.Generic.List<BoardDocument.BoardLinkDto>(),
            ViewBookmarks = includeViewBookmarks ? board.ViewBookmarks.CaptureDtos() : new System.Collections.Generic.List<BoardDocument.ViewBookmarkDto>(),
            ViewCamera = includeViewCamera ? board.CaptureViewCamera() : null,
            PackedAssets = new System.Collections.Generic.List<PackedAssetRecord>(),
            ColorPaletteArgb = board.ColorPaletteArgb.ToList<uint>(),
            ColorGradientPaletteArgb = board.ColorGradientPaletteArgb.Select<System.Collections.Generic.List<uint>, System.Collections.Generic.List<uint>>((System.Func<System.Collections.Generic.List<uint>, System.Collections.Generic.List<uint>>) (gradient => gradient.ToList<uint>())).ToList<System.Collections.Generic.List<uint>>(),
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
        // Optional sections run before packing. Any assets they add to doc.PackedAssets are
        // indexed by the loop below, so item assets that share an id are not added twice.
        if (includeFeedbackNotes)
            CaptureFeedbackNotes(board, doc);
        this.CaptureCollaborationCheckpoint(board, doc);
        // flag1 is true when the target is a package. Every embedding branch below depends on it,
        // and so does clearing the external paths.
        bool flag1 = InRefProjectFormat.IsPackagePath(path);
        // The watermark asset is added before bestByName is built, so it is indexed with the other
        // assets already present.
        if (flag1)
            this.AddBoardWatermarkAsset(board, doc);
        // Index of packed assets by id, case-insensitive. Dictionary.Add throws on a duplicate
        // key, so assets already in the document must have unique ids when compared without case.
        // Entries that are null or have blank ids are skipped and never indexed.
        Dictionary<string, PackedAssetRecord> bestByName = new Dictionary<string, PackedAssetRecord>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
        foreach (PackedAssetRecord packedAsset in doc.PackedAssets)
        {
            if (!string.IsNullOrWhiteSpace(packedAsset?.PackedAssetId))
                bestByName.Add(packedAsset.PackedAssetId, packedAsset);
        }
        // Items are written in the order they are enumerated, so the subset's order, or the
        // board's, is the order saved.
        foreach (ImageItemViewModel it in itemSubset ?? board.Items)
        {
            PackedBoardMediaRef packedBoardMediaRef = (PackedBoardMediaRef) null;
            BoardDocument.RasterDocumentDto rasterDocumentDto = (BoardDocument.RasterDocumentDto) null;
            // flag2 marks an image that comes from a linked folder. Only its preview is packed,
            // and its path always stays absolute.
            bool flag2 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.IsLinkedFolderItem;
            // flag3 marks the text-bearing kinds (Text, Shape, Table), which are the only ones
            // that carry font data.
            bool flag3 = it.Kind == ImageItemViewModel.BoardObjectKind.Text || it.Kind == ImageItemViewModel.BoardObjectKind.Shape || it.Kind == ImageItemViewModel.BoardObjectKind.Table;
            string str1 = flag3 ? it.TextFontSourcePath : (string) null;
            string str2 = flag3 ? it.TextFontAssetId : (string) null;
            // In a package the font source path and asset id start out cleared. The record then
            // holds either a freshly built embedded asset or only the family name, never an
            // external font path.
            if (flag1 & flag3)
            {
                str2 = (string) null;
                str1 = (string) null;
                // A null record means the font cannot be embedded, and the reason is in
                // assessment.Message.
                PackedAssetRecord record = this._packedFontImportService.BuildAssetRecord(it, board.FilePath, out FontEmbeddingAssessment assessment);
                if (record != null)
                {
                    AddPackedAssetIfMissing((ICollection<PackedAssetRecord>) doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, record, "font");
                    // The item refers to the font by the id of the asset it just built, not by any
                    // asset id it had before.
                    str2 = record.PackedAssetId;
                }
                else if (!string.IsNullOrWhiteSpace(it.TextFontSourcePath))
                {
                    string name = string.IsNullOrWhiteSpace(it.Name) ? "Untitled text-bearing item" : it.Name.Trim();
                    fontPortabilityWarnings?.Add($"Text-bearing item '{name}' uses '{it.TextFontFamilyName}'. {assessment.Message} The package retained only the family name and did not serialize the external font path.");
                }
            }
            // The linked-folder branch comes before the general Image branch, so a linked-folder
            // image never gets its original packed.
            if (flag1 & flag2)
            {
                PackedAssetRecord packedAsset = this._packedImageImportService.BuildLinkedFolderPreviewRecord(it, board.Settings.PreviewDecodeWidth);
                if (packedAsset != null)
                {
                    AddPackedAssetIfMissing((ICollection<PackedAssetRecord>) doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, packedAsset, "linked-folder preview");
                    // PackedAssetId is left empty on purpose. The check after this chain then
                    // treats the item as unpacked and keeps its absolute Path, while the preview
                    // is still embedded.
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = string.Empty,
                        PreviewAssetId = packedAsset.PackedAssetId
                    };
                }
            }
            else if (flag1 && it.Kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                // When readyOnlyExternalImages is true, an empty result is allowed and the item
                // falls back to its path. Otherwise a missing original stops the whole save.
                System.Collections.Generic.List<PackedAssetRecord> collection = this._packedImageImportService.BuildAssetRecords(it, board.Settings.PreviewDecodeWidth, readyOnlyExternalImages);
                if (collection.Count == 0 && !readyOnlyExternalImages)
                    throw new IOException($"The original image for '{it.ImageLabel}' is unavailable. Relink or remove it before saving the board.");
                if (collection.Count > 0)
                {
                    if (it.RasterDocument != null)
                    {
                        AddPackedAssetsIfMissing(doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, (IEnumerable<PackedAssetRecord>) collection, "editable raster media");
                        // The raster document is only serialized alongside packed media. A
                        // non-package save does not write it from here.
                        rasterDocumentDto = BuildRasterDocumentDto(it.RasterDocument);
                    }
                    else
                        AddPackedAssetsIfMissing(doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, (IEnumerable<PackedAssetRecord>) collection, "image media");
                    // The preview id is written only if this batch really holds a Preview record
                    // with that id (case-insensitive). This keeps a stale preview id on the item
                    // from being saved.
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId,
                        PreviewAssetId = collection.Any<PackedAssetRecord>((System.Func<PackedAssetRecord, bool>) (record => record.Kind == PackedAssetKind.Preview && string.Equals(record.PackedAssetId, it.PackedPreviewAssetId, StringComparison.OrdinalIgnoreCase))) ? it.PackedPreviewAssetId : (string) null
                    };
                }
            }
            else if (flag1 && it.Kind == ImageItemViewModel.BoardObjectKind.Video)
            {
                // 640 is the width the video service is given for poster work. A video with no
                // records produced keeps no packed reference and stays external.
                System.Collections.Generic.List<PackedAssetRecord> records = this._packedVideoImportService.BuildAssetRecords(it, 640, DefaultMaterialAssetCardSize);
                if (records.Count > 0)
                {
                    AddPackedAssetsIfMissing(doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, (IEnumerable<PackedAssetRecord>) records, "video media");
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId,
                        PosterAssetId = string.IsNullOrWhiteSpace(it.PackedPosterAssetId) ? (string) null : it.PackedPosterAssetId
                    };
                }
            }
            else if (flag1 && it.Kind == ImageItemViewModel.BoardObjectKind.Model)
            {
                System.Collections.Generic.List<PackedAssetRecord> records = this._packedModelImportService.BuildAssetRecords(it);
                if (records.Count > 0)
                {
                    AddPackedAssetsIfMissing(doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, (IEnumerable<PackedAssetRecord>) records, "3D model media");
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId,
                        PreviewAssetId = string.IsNullOrWhiteSpace(it.PackedPreviewAssetId) ? (string) null : it.PackedPreviewAssetId
                    };
                }
            }
            else if (flag1 && it.Kind == ImageItemViewModel.BoardObjectKind.Audio)
            {
                System.Collections.Generic.List<PackedAssetRecord> records = this._packedAudioImportService.BuildAssetRecords(it);
                if (records.Count > 0)
                {
                    AddPackedAssetsIfMissing(doc.PackedAssets, (IDictionary<string, PackedAssetRecord>) bestByName, (IEnumerable<PackedAssetRecord>) records, "audio media");
                    packedBoardMediaRef = new PackedBoardMediaRef()
                    {
                        PackedAssetId = it.PackedAssetId
                    };
                }
            }
            // flag4 marks the kinds whose Path field is saved. Video is left out: its source is
            // written through VideoUrl and VideoPosterPath instead.
            ImageItemViewModel.BoardObjectKind kind = it.Kind;
            bool flag4 = kind == ImageItemViewModel.BoardObjectKind.Image || kind == ImageItemViewModel.BoardObjectKind.Model || kind == ImageItemViewModel.BoardObjectKind.Audio;
            string key2;
            // The item's file path is written only when the item has no packed asset id. Packed
            // items get an empty Path, so the package never refers back to the source file.
            if (!flag1 || packedBoardMediaRef == null || string.IsNullOrWhiteSpace(packedBoardMediaRef.PackedAssetId))
            {
                if (!flag4)
                    key2 = string.Empty;
                else if (forceAbsolutePaths | flag2 || readyOnlyExternalImages && it.Kind == ImageItemViewModel.BoardObjectKind.Image)
                    key2 = it.Path;
                else if (!board.Settings.UseRelativePaths)
                    key2 = it.Path;
                else
                    key2 = MakeRelative(it.Path, str);
            }
            else
                key2 = string.Empty;
            string str3 = key2;
            ModelMaterialSettings modelMaterial = (ModelMaterialSettings) null;
            if (it.Kind == ImageItemViewModel.BoardObjectKind.Model)
            {
                // The material is cloned, so clearing external paths for a package does not change
                // the live item's material.
                modelMaterial = it.ModelMaterial.Clone();
                if (flag1)
                    modelMaterial.ClearExternalPaths();
            }
            System.Collections.Generic.List<BoardDocument.BoardItemDto> items1 = doc.Items;
            BoardDocument.BoardItemDto boardItemDto1 = new BoardDocument.BoardItemDto();
            boardItemDto1.PackedMedia = packedBoardMediaRef;
            boardItemDto1.RasterDocument = rasterDocumentDto;
            boardItemDto1.Id = it.Id;
            boardItemDto1.ParentId = it.ParentId;
            boardItemDto1.FolderId = it.FolderId;
            // Folder settings are written only for the linked-folder group. Child items write only
            // their group id and relative path.
            boardItemDto1.LinkedFolderPath = it.IsLinkedFolderGroup ? it.LinkedFolderPath : (string) null;
            boardItemDto1.LinkedFolderIncludeSubdirectories = it.IsLinkedFolderGroup ? new bool?(it.LinkedFolderIncludeSubdirectories) : new bool?();
            boardItemDto1.LinkedFolderGroupId = it.IsLinkedFolderItem ? it.LinkedFolderGroupId : new System.Guid?();
            boardItemDto1.LinkedFolderRelativePath = it.IsLinkedFolderItem ? it.LinkedFolderRelativePath : (string) null;
            boardItemDto1.Name = it.Name;
            boardItemDto1.OutlinerSortIndex = it.OutlinerSortIndex;
            boardItemDto1.OutlinerVisible = new bool?(it.OutlinerVisible);
            boardItemDto1.OutlinerSelectable = new bool?(it.OutlinerSelectable);
            boardItemDto1.OutlinerPinned = new bool?(it.OutlinerPinned);
            boardItemDto1.OutlinerExpanded = new bool?(it.OutlinerExpanded);
            boardItemDto1.OutlinerRowLabelArgb = it.OutlinerRowLabelArgb;
            boardItemDto1.OutlinerTagText = string.IsNullOrWhiteSpace(it.OutlinerTagText) ? (string) null : it.OutlinerTagText;
            boardItemDto1.Kind = (byte) it.Kind;
            boardItemDto1.GaugeStyle = it.IsGauge ? new byte?((byte) it.GaugeStyle) : new byte?();
            boardItemDto1.GaugeVoteFields = it.IsGauge ? it.ExportGaugeVoteFields() : null;
            boardItemDto1.InteractiveStyle = it.Kind == ImageItemViewModel.BoardObjectKind.Interactive ? new byte?((byte) it.InteractiveStyle) : new byte?();
            boardItemDto1.InteractiveGaugeValue = it.Kind == ImageItemViewModel.BoardObjectKind.Interactive ? new double?(it.InteractiveGaugeValue) : new double?();
            boardItemDto1.InteractiveIsOn = it.Kind == ImageItemViewModel.BoardObjectKind.Interactive ? new bool?(it.InteractiveIsOn) : new bool?();
            boardItemDto1.TintArgb = OutlinerItemKinds.SupportsOutlinerTint(it.Kind) ? new uint?(it.TintArgb) : new uint?();
            BoardDocument.BoardItemDto boardItemDto2 = boardItemDto1;
            ImageItemViewModel.BoardObjectKind kind1;
            int num1;
            // num1 is true only for Shape and VectorPath. These are the only kinds whose fill
            // gradient is saved, and only when a gradient is set.
            if (it.Kind != ImageItemViewModel.BoardObjectKind.Shape)
            {
                kind1 = it.Kind;
                num1 = kind1 == ImageItemViewModel.BoardObjectKind.VectorPath ? 1 : 0;
            }
            else
                num1 = 1;
            boardItemDto2.GroupFillGradientArgb = (num1 != 0 && it.HasTintGradient ? it.TintGradientArgb.ToList<uint>() : (System.Collections.Generic.List<uint>) null);
            // Image title, frame and strike flags are written as null unless they are set or
            // non-zero, so the defaults are left out of the record.
            boardItemDto1.ImageTitleVisible = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageTitleVisible ? new bool?(true) : new bool?();
            boardItemDto1.ImageFrameArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageFrameArgb != 0U ? new uint?(it.ImageFrameArgb) : new uint?();
            boardItemDto1.ImageFrameThicknessPx = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageFrameThicknessPx > 0.0 ? new double?(it.ImageFrameThicknessPx) : new double?();
            boardItemDto1.ImageStrikeThrough = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.ImageStrikeThrough ? new bool?(true) : new bool?();
            // The four crop values are written together or not at all, depending on HasCrop.
            boardItemDto1.CropU0 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropU0) : new double?();
            boardItemDto1.CropV0 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropV0) : new double?();
            boardItemDto1.CropU1 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropU1) : new double?();
            boardItemDto1.CropV1 = it.Kind == ImageItemViewModel.BoardObjectKind.Image && it.HasCrop ? new double?(it.CropV1) : new double?();
            boardItemDto1.GroupShape = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupShape) : new byte?();
            boardItemDto1.GroupTitleVisible = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupTitleVisible) : new bool?();
            boardItemDto1.GroupAutoArrange = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupAutoArrange) : new bool?();
            boardItemDto1.GroupArrangementPattern = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupArrangementPattern) : new byte?();
            boardItemDto1.GroupArrangementSpacing = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupArrangementSpacing) : new byte?();
            boardItemDto1.FlowShape = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new byte?((byte) it.FlowShape) : new byte?();
            boardItemDto1.ShapePreset = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new byte?((byte) it.ShapePreset) : new byte?();
            boardItemDto1.ShapeFillArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new uint?(it.ShapeFillArgb) : new uint?();
            boardItemDto1.ShapeBorderArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new uint?(it.ShapeBorderArgb) : new uint?();
            boardItemDto1.ShapeBorderWidthPx = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? new double?(it.ShapeBorderWidthPx) : new double?();
            boardItemDto1.ShapeGeometryData = it.Kind == ImageItemViewModel.BoardObjectKind.Shape ? it.ShapeGeometryData : (string) null;
            boardItemDto1.TableRows = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? new int?(it.TableRowCount) : new int?();
            boardItemDto1.TableColumns = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? new int?(it.TableColumnCount) : new int?();
            boardItemDto1.TableCells = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? it.CopyTableCells() : (System.Collections.Generic.List<string>) null;
            boardItemDto1.TableHasHeaderRow = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? new bool?(it.TableHasHeaderRow) : new bool?();
            boardItemDto1.TableCellFillStyles = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? it.CopyTableCellFillStyles() : null;
            boardItemDto1.TableCellTextStyles = it.Kind == ImageItemViewModel.BoardObjectKind.Table ? it.CopyTableCellTextStyles() : null;
            boardItemDto1.FlowFillArgb = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new uint?(it.FlowFillArgb) : new uint?();
            boardItemDto1.FlowBorderArgb = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new uint?(it.FlowBorderArgb) : new uint?();
            boardItemDto1.FlowTextArgb = it.Kind == ImageItemViewModel.BoardObjectKind.FlowBox ? new uint?(it.FlowTextArgb) : new uint?();
            // Polygon points are written only for polygon-shaped groups. Any other group shape
            // saves null even if points exist.
            boardItemDto1.GroupPolygon = it.Kind == ImageItemViewModel.BoardObjectKind.Group && it.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon ? it.GroupPolygonPoints.Select<MediaPoint, BoardDocument.Vec2Dto>((System.Func<MediaPoint, BoardDocument.Vec2Dto>) (p => new BoardDocument.Vec2Dto()
            {
                X = p.X,
                Y = p.Y
            })).ToList<BoardDocument.Vec2Dto>() : (System.Collections.Generic.List<BoardDocument.Vec2Dto>) null;
            boardItemDto1.GroupSegEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.Enabled) : new bool?();
            boardItemDto1.GroupSegMode = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?((byte) it.GroupSegmentation.Mode) : new byte?();
            boardItemDto1.GroupSegRectX1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivX1) : new bool?();
            boardItemDto1.GroupSegRectY1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivY1) : new bool?();
            boardItemDto1.GroupSegRectX2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivX2) : new bool?();
            boardItemDto1.GroupSegRectY2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new bool?(it.GroupSegmentation.RectDivY2) : new bool?();
            boardItemDto1.GroupSegRings1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Rings1) : new int?();
            boardItemDto1.GroupSegRings2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Rings2) : new int?();
            boardItemDto1.GroupSegSectors1 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Sectors1) : new int?();
            boardItemDto1.GroupSegSectors2 = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new int?(it.GroupSegmentation.Sectors2) : new int?();
            boardItemDto1.GroupSegLineArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new uint?(it.GroupSegmentation.LineArgb) : new uint?();
            boardItemDto1.GroupSegLineWidthPx = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new double?(it.GroupSegmentation.LineWidthPx) : new double?();
            boardItemDto1.GroupSegDashStyle = it.Kind == ImageItemViewModel.BoardObjectKind.Group ? new byte?(it.GroupSegmentation.DashStyle) : new byte?();
            boardItemDto1.Path = str3;
            // The source stamp (last write time and size) is saved for every item. This includes
            // packed items, whose Path is empty.
            boardItemDto1.LastWriteTicks = it.SourceStamp.LastWriteTicks;
            boardItemDto1.FileSize = it.SourceStamp.FileSize;
            boardItemDto1.VideoSourceKind = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new byte?((byte) it.VideoSourceKind) : new byte?();
            boardItemDto1.VideoProvider = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new byte?((byte) it.VideoProvider) : new byte?();
            boardItemDto1.VideoPlaybackHostKind = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new byte?((byte) it.VideoPlaybackHostKind) : new byte?();
            // A direct local video file that was packed has its URL dropped, because the asset
            // replaces it. Remote or provider videos keep their URL even inside a package.
            boardItemDto1.VideoUrl = it.Kind == ImageItemViewModel.BoardObjectKind.Video && (!flag1 || packedBoardMediaRef == null || it.VideoProvider != VideoProviderKind.DirectVideo || it.VideoSourceKind != VideoSourceKind.LocalFile) && !string.IsNullOrWhiteSpace(it.VideoUrl) ? it.VideoUrl : (string) null;
            boardItemDto1.VideoEmbedUrl = it.Kind == ImageItemViewModel.BoardObjectKind.Video && !string.IsNullOrWhiteSpace(it.VideoEmbedUrl) ? it.VideoEmbedUrl : (string) null;
            boardItemDto1.VideoId = it.Kind == ImageItemViewModel.BoardObjectKind.Video && !string.IsNullOrWhiteSpace(it.VideoId) ? it.VideoId : (string) null;
            // The external poster path is kept unless a packed poster asset takes its place.
            boardItemDto1.VideoPosterPath = it.Kind == ImageItemViewModel.BoardObjectKind.Video && (!flag1 || packedBoardMediaRef == null || string.IsNullOrWhiteSpace(it.PackedPosterAssetId)) && !string.IsNullOrWhiteSpace(it.VideoPosterPath) ? it.VideoPosterPath : (string) null;
            boardItemDto1.VideoTitle = it.Kind == ImageItemViewModel.BoardObjectKind.Video && !string.IsNullOrWhiteSpace(it.VideoTitle) ? it.VideoTitle : (string) null;
            boardItemDto1.VideoDurationSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? it.VideoDurationSeconds : new double?();
            boardItemDto1.VideoAllowAutoplay = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new bool?(it.VideoAllowAutoplay) : new bool?();
            boardItemDto1.VideoMuted = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new bool?(it.VideoMuted) : new bool?();
            boardItemDto1.VideoLoop = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? new bool?(it.VideoLoop) : new bool?();
            boardItemDto1.VideoLastPlaybackPositionSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Video ? it.VideoLastPlaybackPositionSeconds : new double?();
            boardItemDto1.VideoTimestamps = it.Kind == ImageItemViewModel.BoardObjectKind.Video && it.VideoTimestamps.Count > 0 ? it.VideoTimestamps.Select<VideoTimestampMarker, BoardDocument.VideoTimestampDto>((System.Func<VideoTimestampMarker, BoardDocument.VideoTimestampDto>) (marker => new BoardDocument.VideoTimestampDto()
            {
                Id = marker.Id,
                Seconds = marker.Seconds,
                Label = marker.Label
            })).ToList<BoardDocument.VideoTimestampDto>() : (System.Collections.Generic.List<BoardDocument.VideoTimestampDto>) null;
            boardItemDto1.AudioRole = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? new byte?((byte) it.AudioRole) : new byte?();
            boardItemDto1.AudioDurationSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? it.AudioDurationSeconds : new double?();
            boardItemDto1.AudioVolume = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? new double?(it.AudioVolume) : new double?();
            boardItemDto1.AudioLoop = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? new bool?(it.AudioLoop) : new bool?();
            boardItemDto1.AudioLastPlaybackPositionSeconds = it.Kind == ImageItemViewModel.BoardObjectKind.Audio ? it.AudioLastPlaybackPositionSeconds : new double?();
            // In a package, the external model preview path is dropped whenever a packed reference
            // exists, even if that reference has no preview id.
            boardItemDto1.ModelPreviewPath = it.Kind == ImageItemViewModel.BoardObjectKind.Model && (!flag1 || packedBoardMediaRef == null) && !string.IsNullOrWhiteSpace(it.ModelPreviewPath) ? it.ModelPreviewPath : (string) null;
            boardItemDto1.ModelYawDegrees = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelYawDegrees) : new double?();
            boardItemDto1.ModelPitchDegrees = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelPitchDegrees) : new double?();
            boardItemDto1.ModelZoom = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelZoom) : new double?();
            boardItemDto1.ModelThreePointLightingEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new bool?(it.ModelThreePointLightingEnabled) : new bool?();
            boardItemDto1.ModelOrbitLightEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new bool?(it.ModelOrbitLightEnabled) : new bool?();
            boardItemDto1.ModelOrbitLightAngleDegrees = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new double?(it.ModelOrbitLightAngleDegrees) : new double?();
            boardItemDto1.ModelKeepInFrameEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new bool?(it.ModelKeepInFrameEnabled) : new bool?();
            boardItemDto1.ModelRenderMode = it.Kind == ImageItemViewModel.BoardObjectKind.Model ? new byte?((byte) it.ModelRenderMode) : new byte?();
            boardItemDto1.ModelMaterial = modelMaterial;
            // Images save W and H as 0 unless they have a virtual pixel size override or come from
            // a linked folder. All other kinds, including Model and Audio, always save their pixel
            // size. A zero size presumably means the size is worked out from the media.
            bool widthFromPixels = !flag4 || it.Kind == ImageItemViewModel.BoardObjectKind.Model || it.Kind == ImageItemViewModel.BoardObjectKind.Audio;
            boardItemDto1.W = widthFromPixels || it.Kind == ImageItemViewModel.BoardObjectKind.Image && (it.HasVirtualPixelSizeOverride || flag2) ? it.PixelWidth : 0;
            bool heightFromPixels = !flag4 || it.Kind == ImageItemViewModel.BoardObjectKind.Model || it.Kind == ImageItemViewModel.BoardObjectKind.Audio;
            boardItemDto1.H = heightFromPixels || it.Kind == ImageItemViewModel.BoardObjectKind.Image && (it.HasVirtualPixelSizeOverride || flag2) ? it.PixelHeight : 0;
            BoardDocument.BoardItemDto boardItemDto5 = boardItemDto1;
            int num8;
            // Body text, text size and alignment are saved only for Text, FlowBox, Note, Icon and
            // Shape. Other kinds save null, 0 and 0, even when they are text-bearing, such as
            // Table.
            switch (it.Kind)
            {
                case ImageItemViewModel.BoardObjectKind.Text:
                case ImageItemViewModel.BoardObjectKind.FlowBox:
                case ImageItemViewModel.BoardObjectKind.Note:
                case ImageItemViewModel.BoardObjectKind.Icon:
                case ImageItemViewModel.BoardObjectKind.Shape:
                    num8 = 1;
                    break;
                default:
                    num8 = 0;
                    break;
            }
            string str4 = num8 != 0 ? it.TextContent : (string) null;
            boardItemDto5.Text = str4;
            boardItemDto1.IsCodeBlock = it.Kind == ImageItemViewModel.BoardObjectKind.Text && it.IsCodeBlock ? new bool?(true) : new bool?();
            boardItemDto1.CodeLanguage = it.Kind == ImageItemViewModel.BoardObjectKind.Text && it.IsCodeBlock ? it.CodeLanguage : (string) null;
            boardItemDto1.IconCatalogId = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? it.IconCatalogId : (string) null;
            boardItemDto1.IconPrimaryColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconPrimaryColorArgb) : new uint?();
            boardItemDto1.IconSecondaryColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconSecondaryColorArgb) : new uint?();
            boardItemDto1.IconTertiaryColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconTertiaryColorArgb) : new uint?();
            boardItemDto1.IconPrimaryGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon && it.HasIconPrimaryGradient ? it.IconPrimaryGradientArgb.ToList<uint>() : (System.Collections.Generic.List<uint>) null;
            boardItemDto1.IconSecondaryGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon && it.HasIconSecondaryGradient ? it.IconSecondaryGradientArgb.ToList<uint>() : (System.Collections.Generic.List<uint>) null;
            boardItemDto1.IconTertiaryGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon && it.HasIconTertiaryGradient ? it.IconTertiaryGradientArgb.ToList<uint>() : (System.Collections.Generic.List<uint>) null;
            boardItemDto1.IconIsMonochrome = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new bool?(it.IconIsMonochrome) : new bool?();
            boardItemDto1.IconMonoColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Icon ? new uint?(it.IconMonoColorArgb) : new uint?();
            BoardDocument.BoardItemDto boardItemDto6 = boardItemDto1;
            ImageItemViewModel.BoardObjectKind kind2 = it.Kind;
            int num9;
            switch (kind2)
            {
                case ImageItemViewModel.BoardObjectKind.Text:
                case ImageItemViewModel.BoardObjectKind.FlowBox:
                case ImageItemViewModel.BoardObjectKind.Note:
                case ImageItemViewModel.BoardObjectKind.Icon:
                case ImageItemViewModel.BoardObjectKind.Shape:
                    num9 = 1;
                    break;
                default:
                    num9 = 0;
                    break;
            }
            double num10 = num9 != 0 ? it.TextSize : 0.0;
            boardItemDto6.TextSize = num10;
            BoardDocument.BoardItemDto boardItemDto7 = boardItemDto1;
            kind2 = it.Kind;
            int num11;
            switch (kind2)
            {
                case ImageItemViewModel.BoardObjectKind.Text:
                case ImageItemViewModel.BoardObjectKind.FlowBox:
                case ImageItemViewModel.BoardObjectKind.Note:
                case ImageItemViewModel.BoardObjectKind.Icon:
                case ImageItemViewModel.BoardObjectKind.Shape:
                    num11 = 1;
                    break;
                default:
                    num11 = 0;
                    break;
            }
            int num12 = num11 != 0 ? (int) it.TextAlignment : 0;
            boardItemDto7.TextAlign = (byte) num12;
            boardItemDto1.NoteText = it.Kind == ImageItemViewModel.BoardObjectKind.Note ? it.NoteText : (string) null;
            boardItemDto1.NoteAutoFitText = it.Kind == ImageItemViewModel.BoardObjectKind.Note ? new bool?(it.NoteAutoFitText) : new bool?();
            BoardDocument.BoardItemDto boardItemDto8 = boardItemDto1;
            int num13;
            // Vertical alignment is saved for both Text and Note. It is read from the note
            // property in both cases.
            if (it.Kind != ImageItemViewModel.BoardObjectKind.Text)
            {
                kind = it.Kind;
                num13 = kind == ImageItemViewModel.BoardObjectKind.Note ? 1 : 0;
            }
            else
                num13 = 1;
            byte? nullable = num13 != 0 ? new byte?((byte) it.NoteVerticalAlignment) : new byte?();
            boardItemDto8.NoteVerticalAlign = nullable;
            // The font family name is always kept for text-bearing kinds, so a package that cannot
            // embed the font still names it.
            boardItemDto1.TextFontFamilyName = flag3 ? it.TextFontFamilyName : (string) null;
            boardItemDto1.TextFontSourcePath = str1;
            boardItemDto1.TextFontAssetId = str2;
            boardItemDto1.TextAutoSize = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextAutoSize) : new bool?();
            boardItemDto1.TextHyperlinks = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? it.TextHyperlinks.ToList<TextHyperlinkSpan>() : (System.Collections.Generic.List<TextHyperlinkSpan>) null;
            boardItemDto1.TextColorArgb = flag3 ? new uint?(it.TextColorArgb) : new uint?();
            boardItemDto1.TextBold = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextBold) : new bool?();
            boardItemDto1.TextItalic = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextItalic) : new bool?();
            boardItemDto1.TextUnderline = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextUnderline) : new bool?();
            boardItemDto1.TextStrikethrough = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextStrikethrough) : new bool?();
            boardItemDto1.TextEffects = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? TextEffectStyleDto.Capture(it.TextEffects) : (TextEffectStyleDto) null;
            boardItemDto1.TextBoxEnabled = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new bool?(it.TextBoxEnabled) : new bool?();
            boardItemDto1.TextBoxShape = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new byte?((byte) it.TextBoxShape) : new byte?();
            boardItemDto1.TextBoxBorderArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new uint?(it.TextBoxBorderArgb) : new uint?();
            boardItemDto1.TextBoxFillArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new uint?(it.TextBoxFillArgb) : new uint?();
            boardItemDto1.TextBoxFillKind = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new TableCellFillKind?(it.TextBoxFillKind) : new TableCellFillKind?();
            boardItemDto1.TextBoxFillSecondaryArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new uint?(it.TextBoxFillSecondaryArgb) : new uint?();
            boardItemDto1.TextBoxThicknessPx = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new double?(it.TextBoxThicknessPx) : new double?();
            boardItemDto1.TextBoxCornerRadiusPx = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new double?(it.TextBoxCornerRadiusPx) : new double?();
            boardItemDto1.TextBoxPaddingPx = it.Kind == ImageItemViewModel.BoardObjectKind.Text ? new double?(it.TextBoxPaddingPx) : new double?();
            boardItemDto1.StrokeColorArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new uint?(it.StrokeColorArgb) : new uint?();
            boardItemDto1.StrokeGradientArgb = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke && it.HasStrokeGradient ? it.StrokeGradientArgb.ToList<uint>() : (System.Collections.Generic.List<uint>) null;
            boardItemDto1.StrokeWidthPx = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new double?(it.StrokeWidthPx) : new double?();
            boardItemDto1.StrokeSmoothing = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new double?(it.StrokeSmoothing) : new double?();
            boardItemDto1.StrokeInkKind = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new byte?((byte) it.StrokeInkKind) : new byte?();
            boardItemDto1.StrokeStraightLine = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? new bool?(it.StrokeStraightLine) : new bool?();
            // Stroke point and path data are built only for strokes. Every other kind saves null
            // here.
            boardItemDto1.StrokePoints = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? BuildBoardStrokePointsDto(it) : null;
            boardItemDto1.StrokePaths = it.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? BuildBoardStrokePathsDto(it) : null;
            boardItemDto1.X = it.X;
            boardItemDto1.Y = it.Y;
            boardItemDto1.Scale = it.Scale;
            boardItemDto1.Rotation = it.Rotation;
            boardItemDto1.FlipHorizontal = it.FlipHorizontal;
            boardItemDto1.FlipVertical = it.FlipVertical;
            // A warp is saved only for images that actually have one, as a clone, so the saved
            // document does not share the live warp object.
            boardItemDto1.ImageWarp = !it.IsImage || !it.ImageWarp.HasWarp ? null : it.ImageWarp.Clone();
            boardItemDto1.Z = it.Z;
            boardItemDto1.Locked = it.Locked;
            boardItemDto1.Opacity = it.Opacity;
            BoardDocument.BoardItemDto boardItemDto9 = boardItemDto1;
            items1.Add(boardItemDto9);
        }
        // Links are written exactly as given. Nothing here checks that FromId and ToId belong to
        // items included in this document, so a subset of links may refer to items that are not in
        // the subset.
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
        // This runs last, after all items and links are in the document, so it sees the finished
        // item list.
        this.RestoreQuarantinedReferencesForPersistence(board, doc);
        return doc;
    }
}
