/*
 * Opens a board package from disk into the active board. It resolves the path and may swap in a
 * newer autosave. It then reads and validates the document on a worker thread and rebuilds each
 * item, link and board setting back on the UI thread. Each open takes a new value from
 * _openBoardTicket and checks it again after its awaits, so a later open makes an earlier one stop
 * before it changes the board further. Items are added inside a bulk-load scope that is disposed
 * in a finally block; after that, videos are reconciled, links are added and history is reset so
 * the opened state counts as saved. Progress is reported throughout, and timing milestones are
 * written to a trace file when one is configured.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Foundation;
using InRef.Collaboration;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using InRef.Models.Assets;
using InRef.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SkiaSharp;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{

    /// <summary>
    /// Returns at once on blank input. Exceptions inside the main try block become an "Open failed"
    /// status instead of propagating. Steps before that block, such as the autosave prompt and the
    /// package preflight, are outside that handler.
    /// </summary>
    private async Task OpenSpecificFileAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // PureRef scene paths go to a separate import and skip everything below, including
        // tracing, the autosave check and the package preflight.
        if (PureRefSceneImportService.IsPureRefScenePath(filePath))
        {
            await OpenPureRefSceneFromPathAsync(filePath).ConfigureAwait(true);
            return;
        }

        // The timer starts before any path checks, so each milestone's ms value is measured from
        // the start of the open. Tracing is active only when the INREF_OPEN_TRACE environment
        // variable names a file.
        var openPerformanceTimer = Stopwatch.StartNew();
        var openTracePath = Environment.GetEnvironmentVariable("INREF_OPEN_TRACE");
        TraceOpenMilestone("open-started");

        // Captures the timer and trace path and appends one line per milestone: a timestamp, the
        // label, the elapsed ms and, when count is 0 or more, the count. The default of -1 leaves
        // the count out, so a call with count 250 writes a line ending in "count=250", while
        // TraceOpenMilestone("open-failed") has no count.
        void TraceOpenMilestone(string label, int count = -1)
        {
            if (string.IsNullOrWhiteSpace(openTracePath))
                return;

            try
            {
                System.IO.File.AppendAllText(
                    openTracePath,
                    $"{DateTimeOffset.Now:O} {label} ms={openPerformanceTimer.ElapsedMilliseconds}{(count >= 0 ? $" count={count}" : string.Empty)}{Environment.NewLine}");
            }
            catch
            {
                // Opening traces are best-effort diagnostics only.
            }
        }

        // Falls back to the raw path when normalization returns null. The normalized path is the
        // board's identity: it becomes Board.FilePath, the recent-file entry and the name in every
        // status message.
        var normalizedPath = NormalizeRecentPath(filePath) ?? filePath;
        if (!File.Exists(normalizedPath))
        {
            // The missing path is dropped from the recent list, so a stale entry is not offered
            // again, and a warning shows for 2800 ms.
            RemoveRecentFile(normalizedPath);
            StatusText = $"File not found: {Path.GetFileName(normalizedPath)}";
            ShowTransientStatus("Recent file missing.", 2800, isWarning: true);
            return;
        }

        // The file that is actually read, which becomes the autosave path if the user accepts the
        // prompt below. Board.FilePath still gets normalizedPath, so the opened board keeps the
        // selected board's path rather than the autosave's.
        var chosen = normalizedPath;

        var autosavePath = GetPreferredAutosavePathForBoard(chosen);
        if (!string.IsNullOrWhiteSpace(autosavePath)
            && File.Exists(autosavePath))
        {
            try
            {
                var autosaveInfo = new FileInfo(autosavePath);
                var boardInfo = new FileInfo(chosen);
                // The prompt appears only when the autosave is strictly newer by UTC write time.
                // Equal timestamps keep the selected board without asking, and answering No does
                // the same.
                if (autosaveInfo.LastWriteTimeUtc > boardInfo.LastWriteTimeUtc)
                {
                    var result = MessageBox.Show(
                        $"A package autosave was found that is newer than the selected board.\n\nRestore autosave?\n\n{Path.GetFileName(autosavePath)}",
                        "Restore package autosave?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                        chosen = autosavePath;
                }
            }
            catch
            {
                // Timestamp comparison is opportunistic. Fall back to the selected path.
            }
        }

        // The preflight runs on the file that will be read. A false result stops the open before
        // the board or its tab has been touched.
        if (!TryPreparePackageOpen(chosen, "open this package"))
            return;

        // Called before the worker-thread read, which queries InRefPackageMediaSource for this
        // same path.
        InRefPackageMediaSource.InvalidatePackage(chosen);

        TraceOpenMilestone("package-preflight-complete");
        // Interlocked.Increment gives each open its own ticket, and Volatile.Read later sees
        // whether a newer open has started. For example, open A takes 5 and open B takes 6 while A
        // is still reading. When A resumes, 5 differs from 6, so A returns without touching the
        // board.
        var openTicket = Interlocked.Increment(ref _openBoardTicket);
        // The using declaration disposes the activity when the method exits, including on early
        // returns and caught failures. The activity starts at progress 0 with "Reading package".
        using var openActivity = BeginForegroundStatusActivity($"Opening {Path.GetFileName(normalizedPath)}", true, 0d, "Reading package");

        try
        {
            // Runs before the read and well before Board.Clear.
            PrepareForVideoBoardRestore();
            StatusText = $"Reading {Path.GetFileName(normalizedPath)}...";
            // Reading and parsing run on the thread pool. ConfigureAwait(true) resumes on the
            // calling context because every later step works on Board and view models.
            var doc = await Task.Run(() =>
            {
                // A packed package's index must open before the document is loaded. If it does not,
                // the throw lands in the catch below and reports "Open failed" with this message.
                // Legacy zip packages have no such index; Load reads them directly.
                if (InRefPackageReader.IsPackedPackage(chosen) && !InRefPackageMediaSource.TryGetOpenMediaSource(chosen, out _))
                    throw new InvalidDataException($"The package index could not be read safely: {chosen}");
                return InRefPackageDocumentStore.Load(chosen);
            }).ConfigureAwait(true);
            // A null document traces a count of 0 here, before the null check below turns it into
            // an error.
            TraceOpenMilestone("document-read-complete", doc?.Items?.Count ?? 0);
            // A superseded open returns silently, without a status message, before it modifies any
            // board state.
            if (openTicket != Volatile.Read(ref _openBoardTicket)) return;

            if (doc == null)
                throw new Exception("Failed to parse board");

            // Validation runs before the board is cleared, so a rejected document leaves the
            // current board as it was. Only the first issue is shown in the error.
            var validation = BoardDocumentHierarchyValidator.Validate(doc.Items);
            if (!validation.IsValid)
            {
                var issue = validation.FirstIssue;
                throw new InvalidDataException(
                    $"Unsafe board hierarchy ({issue.Code}): {issue.Message}");
            }

            // The trust decision and the evaluation are used three times later: to configure
            // access on the new board, to remember trust after a successful open, and to report
            // how many references were disconnected.
            var trustedExternalReferenceOpen = RequestExternalReferenceAccess(
                normalizedPath,
                doc,
                out var referenceEvaluation);
            // Board here is still the board that was active before EnsureFreshTabForPackageOpen.
            // If its pending Brush commits cannot be staged, the open stops and that board is
            // kept.
            if (!FlushPendingBoardBrushCommits(Board))
            {
                StatusText = "Open stopped because a Brush stroke could not be staged. Free space or fix access, then try again.";
                return;
            }
            EnsureFreshTabForPackageOpen();
            ConfigureExternalReferenceAccess(Board, trustedExternalReferenceOpen);
            // The read phase ends at 0.2, and item restoration fills the range from 0.2 to 0.8.
            openActivity?.Report(0.2,
                $"Opening {Path.GetFileName(normalizedPath)}",
                doc.Items.Count == 1 ? "Restoring 1 item" : $"Restoring {doc.Items.Count} items");

            Board.Clear();
            Board.RestoreLocalDocumentId(doc.LocalDocumentId);
            RestoreCollaborationCheckpoint(Board, doc);
            RestoreFeedbackNotes(Board, doc.FeedbackNotes);
            Board.FilePath = normalizedPath;
            SyncActiveTabTitleToFilePath();
            ActiveBoardTab.RestoreIcon(doc.BoardIconCatalogId);
            // Cleared after the metadata setters above, so the board starts clean whatever those
            // setters did.
            Board.IsDirty = false;
            Board.LoadColorPalette(doc.ColorPaletteArgb);
            Board.LoadColorGradientPalette(doc.ColorGradientPaletteArgb);
            Board.ViewBookmarks.Load(doc.ViewBookmarks);
            Board.RestoreViewCamera(doc.ViewCamera);
            // Relative references resolve against the folder of the selected board, even when the
            // bytes come from an accepted autosave stored elsewhere.
            var baseDir = Path.GetDirectoryName(Board.FilePath) ?? "";
            // Runs before the asset map is built and before any item is created, so every step
            // below works on the quarantined document.
            QuarantineDisallowedDocumentReferences(doc, baseDir);
            // Names the package that is actually read, which is the autosave when one was
            // accepted. The asset, font and media resolvers below take this value, not
            // normalizedPath.
            var chosenLocal = chosen;
            var packedAssetMap = BuildPackedAssetMap(doc);
            InRefPackageResourceLifecycle.RegisterCatalog(Board, chosenLocal, doc.PackedAssets);
            ApplyBoardDocumentPreferences(Board, doc, chosenLocal, packedAssetMap);
            TraceOpenMilestone("packed-asset-map-complete", packedAssetMap.Count);

            var restoredItemCount = 0;
            // The finally block below disposes this scope even when an item throws, with trace
            // milestones placed around the disposal.
            var bulkLoad = Board.BeginBulkLoad();
            try
            {
            foreach (var dto in doc.Items)
            {
                // A stored Kind of 0 is read as Image, so a DTO without a kind is restored as an
                // image.
                var kind = dto.Kind == default ? ImageItemViewModel.BoardObjectKind.Image : (ImageItemViewModel.BoardObjectKind)dto.Kind;
                // FlowBox items are built as Shapes. This flag carries the migration into the
                // shape colours, the default text "Step" and centred alignment further down.
                var flowBoxOpenOnly = kind == ImageItemViewModel.BoardObjectKind.FlowBox;
                // The original kind is kept in `kind` and still drives the default size and name
                // normalization; `runtimeKind` drives every other branch.
                var runtimeKind = BoardObjectKindCompatibility.NormalizeRuntimeKind(
                    flowBoxOpenOnly ? ImageItemViewModel.BoardObjectKind.Shape : kind);
                ImageItemViewModel item;
                if (runtimeKind == ImageItemViewModel.BoardObjectKind.Image)
                {
                    // Images come from a separate helper and receive only the overrides below. The
                    // large else block is skipped for them, but the outliner settings after it
                    // apply to every kind.
                    item = CreateRestoredImageItem(
                        dto,
                        chosenLocal,
                        baseDir,
                        packedAssetMap);

                    if (dto.ImageTitleVisible is { } imageTitleVisible)
                        item.ImageTitleVisible = imageTitleVisible;
                    // A stored frame colour of 0 is treated as absent, so the item keeps its own
                    // default frame colour.
                    if (dto.ImageFrameArgb is { } imageFrameArgb && imageFrameArgb != 0)
                        item.ImageFrameArgb = imageFrameArgb;
                    if (dto.ImageFrameThicknessPx is { } imageFrameThicknessPx)
                        item.ImageFrameThicknessPx = imageFrameThicknessPx;
                    if (dto.ImageStrikeThrough is { } imageStrikeThrough)
                        item.ImageStrikeThrough = imageStrikeThrough;
                    // The crop is applied only when all four coordinates are present; a partial
                    // set leaves the item uncropped.
                    if (dto.CropU0 is { } cropU0
                        && dto.CropV0 is { } cropV0
                        && dto.CropU1 is { } cropU1
                        && dto.CropV1 is { } cropV1)
                    {
                        item.SetCropNormalized(cropU0, cropV0, cropU1, cropV1);
                    }
                }
                else
                {
                    // The default size comes from the stored kind, not the runtime kind, and width
                    // and height fall back separately. For example, W=0 and H=120 gives the
                    // default width and a height of 120.
                    var defSize = GetDefaultItemSizeForKind(kind);
                    int w = dto.W > 0 ? dto.W : defSize.Width;
                    int h = dto.H > 0 ? dto.H : defSize.Height;

                    // Only Model and Audio resolve a file; every other kind gets an empty path.
                    var resolvedPath = runtimeKind switch
                    {
                        ImageItemViewModel.BoardObjectKind.Model => ResolveRestoredModelPath(dto, chosenLocal, baseDir, packedAssetMap),
                        ImageItemViewModel.BoardObjectKind.Audio => ResolveRestoredAudioPath(dto, chosenLocal, baseDir, packedAssetMap),
                        _ => string.Empty
                    };
                    var effectiveResolvedPath = resolvedPath;
                    var packageMediaSource = InRefPackageMediaSource.IsPackageMediaSource(effectiveResolvedPath);
                    var isMediaKind = runtimeKind is ImageItemViewModel.BoardObjectKind.Model or ImageItemViewModel.BoardObjectKind.Audio;
                    // Non-media kinds always count as available. Package media sources count as
                    // available without a disk check, and loose media files must exist on disk.
                    var hasFileAvailable = !isMediaKind
                        || packageMediaSource
                        || File.Exists(effectiveResolvedPath);
                    // An item is marked unsupported only when a loose file exists and its path
                    // fails the format check. A missing file is marked missing instead, and
                    // package sources are never flagged here.
                    var isUnsupported = (runtimeKind == ImageItemViewModel.BoardObjectKind.Model
                            && hasFileAvailable
                            && !packageMediaSource
                            && !IsSupportedModelPath(effectiveResolvedPath))
                        || (runtimeKind == ImageItemViewModel.BoardObjectKind.Audio
                            && hasFileAvailable
                            && !packageMediaSource
                            && !IsSupportedAudioPath(effectiveResolvedPath));
                    var unsupportedText = runtimeKind == ImageItemViewModel.BoardObjectKind.Audio
                        ? "Unsupported audio format"
                        : "Unsupported 3D model format";
                    // A FileStamp is read from disk only for loose media files that exist; every
                    // other case gets a zero stamp. An empty stored Id is replaced with a new
                    // Guid, so anything that referred to the empty id will not match this item.
                    item = new ImageItemViewModel(
                        resolvedPath,
                        hasFileAvailable && !packageMediaSource && isMediaKind
                            ? FileStamp.FromPath(effectiveResolvedPath)
                            : new FileStamp(0, 0),
                        w,
                        h,
                        isMissing: !hasFileAvailable,
                        isUnsupported: isUnsupported,
                        unsupportedReason: isUnsupported
                            ? unsupportedText
                            : null)
                    {
                        Id = dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
                        ParentId = dto.ParentId,
                        FolderId = dto.FolderId,

                        LinkedFolderPath = dto.LinkedFolderPath ?? string.Empty,
                        LinkedFolderIncludeSubdirectories = dto.LinkedFolderIncludeSubdirectories ?? true,
                        LinkedFolderGroupId = dto.LinkedFolderGroupId,
                        LinkedFolderRelativePath = dto.LinkedFolderRelativePath ?? string.Empty,
                    };
                    // The name is normalized against the stored kind, so a migrated FlowBox can
                    // still be named by its original kind.
                    item.Name = BoardObjectKindCompatibility.NormalizeRuntimeName(kind, dto.Name);

                    item.Kind = runtimeKind;
                    // Transform, lock and z-order values are copied exactly as stored, with no
                    // defaults or clamping.
                    item.X = dto.X; 
                    item.Y = dto.Y;
                    item.Scale = dto.Scale; 
                    item.Rotation = dto.Rotation; 
                    item.FlipHorizontal = dto.FlipHorizontal;
                    item.FlipVertical = dto.FlipVertical;
                    item.Z = dto.Z;
                    item.Locked = dto.Locked;

                    item.Opacity = dto.Opacity;
                    item.ImageWarp.CopyFrom(dto.ImageWarp);
                    
                    // Stroke and BrushStroke items receive the interactive DTO fields; plain
                    // Stroke also gets the dedicated stroke restore further down.
                    if (runtimeKind is ImageItemViewModel.BoardObjectKind.Stroke or ImageItemViewModel.BoardObjectKind.BrushStroke)
                        ApplyInteractiveDtoToItem(dto, item);
                    
                    // A stored tint is used only for kinds that support outliner tints. When that
                    // branch fails, Notes and folder kinds get fixed default tints, and other
                    // kinds keep their own default.
                    if (OutlinerItemKinds.SupportsOutlinerTint(runtimeKind) && dto.TintArgb is { } tintArgb)
                        item.TintArgb = tintArgb;
                    else if (runtimeKind == ImageItemViewModel.BoardObjectKind.Note)
                        item.TintArgb = 0xFFFFF59D;
                    else if (OutlinerItemKinds.IsFolder(runtimeKind))
                        item.TintArgb = 0xFF3B82F6;

                    if (runtimeKind is ImageItemViewModel.BoardObjectKind.Group
                        or ImageItemViewModel.BoardObjectKind.Folder)
                    {
                        // Group and Folder both take the stored fill gradient, which is passed
                        // through even when it is null.
                        item.SetTintGradient(dto.GroupFillGradientArgb);
                    }
                    
                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Group)
                    {
                        // Byte values are clamped into range, so an out-of-range value snaps to
                        // the nearest end. For example, a stored arrangement pattern of 9 becomes
                        // 5, and a shape of 7 becomes 2.
                        if (dto.GroupShape is { } groupShape)
                            item.GroupShape = (ImageItemViewModel.GroupShapeKind)Math.Clamp(groupShape, (byte)0, (byte)2);
                        if (dto.GroupTitleVisible is { } groupTitleVisible)
                            item.GroupTitleVisible = groupTitleVisible;
                        if (dto.GroupArrangementPattern is { } groupArrangementPattern)
                            item.GroupArrangementPattern = (BoardArrangementPattern)Math.Clamp(groupArrangementPattern, (byte)0, (byte)5);
                        if (dto.GroupArrangementSpacing is { } groupArrangementSpacing)
                            item.GroupArrangementSpacing = (BoardArrangementSpacing)Math.Clamp(groupArrangementSpacing, (byte)0, (byte)2);
                        if (dto.GroupAutoArrange is { } groupAutoArrange)
                            item.GroupAutoArrange = groupAutoArrange;
                        if (dto.GroupPolygon is { Count: > 0 })
                            item.SetGroupPolygonPoints(dto.GroupPolygon.Select(p => new System.Windows.Point(p.X, p.Y)));
                        // Segmentation (CG Groups Sys D0/D6).
                        if (dto.GroupSegEnabled is { } segEnabled)
                            item.GroupSegmentation.Enabled = segEnabled;
                        // GroupShape is set above before this check, so the Polar fallback sees
                        // the restored shape. It applies only when no mode is stored, segmentation
                        // is enabled and the shape is a circle.
                        if (dto.GroupSegMode is { } segMode)
                            item.GroupSegmentation.Mode = (GroupSegmentationSettings.SegmentationMode)Math.Clamp(segMode, (byte)0, (byte)1);
                        else if (dto.GroupSegEnabled == true && item.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
                            // Backward compat: honor the pre-0.0.8 flag for circles.
                            item.GroupSegmentation.Mode = GroupSegmentationSettings.SegmentationMode.Polar;
                        // Each division and style value replaces the segmentation default only
                        // when the DTO has it.
                        if (dto.GroupSegRectX1 is { } segRectX1) item.GroupSegmentation.RectDivX1 = segRectX1;
                        if (dto.GroupSegRectY1 is { } segRectY1) item.GroupSegmentation.RectDivY1 = segRectY1;
                        if (dto.GroupSegRectX2 is { } segRectX2) item.GroupSegmentation.RectDivX2 = segRectX2;
                        if (dto.GroupSegRectY2 is { } segRectY2) item.GroupSegmentation.RectDivY2 = segRectY2;
                        if (dto.GroupSegRings1 is { } segRings1) item.GroupSegmentation.Rings1 = segRings1;
                        if (dto.GroupSegRings2 is { } segRings2) item.GroupSegmentation.Rings2 = segRings2;
                        if (dto.GroupSegSectors1 is { } segSectors1) item.GroupSegmentation.Sectors1 = segSectors1;
                        if (dto.GroupSegSectors2 is { } segSectors2) item.GroupSegmentation.Sectors2 = segSectors2;
                        if (dto.GroupSegLineArgb is { } segLineArgb) item.GroupSegmentation.LineArgb = segLineArgb;
                        if (dto.GroupSegLineWidthPx is { } segLineWidthPx) item.GroupSegmentation.LineWidthPx = segLineWidthPx;
                        // The dash style is kept within 0 to 2.
                        if (dto.GroupSegDashStyle is { } segDashStyle)
                            item.GroupSegmentation.DashStyle = Math.Clamp(segDashStyle, (byte)0, (byte)2);
                    }

                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Shape)
                    {
                        // The shape colours fall back to the item's own flow colour defaults when
                        // the FlowBox DTO has none.
                        if (flowBoxOpenOnly)
                        {
                            // Legacy FlowBox frames migrate to flat Shape objects on open.
                            item.ShapePreset = MapLegacyFlowShapeToShapePreset(dto.FlowShape);
                            item.ShapeFillArgb = dto.FlowFillArgb ?? item.FlowFillArgb;
                            item.ShapeBorderArgb = dto.FlowBorderArgb ?? item.FlowBorderArgb;
                            item.TextColorArgb = dto.FlowTextArgb ?? item.FlowTextArgb;
                        }
                        else
                        {
                            // The preset is clamped to 0 to 12. The geometry data is then copied
                            // unconditionally, including null.
                            if (dto.ShapePreset is { } shapePreset)
                                item.ShapePreset = (ImageItemViewModel.ShapePresetKind)Math.Clamp(shapePreset, (byte)0, (byte)12);
                            if (dto.ShapeFillArgb is { } shapeFillArgb)
                                item.ShapeFillArgb = shapeFillArgb;
                            if (dto.ShapeBorderArgb is { } shapeBorderArgb)
                                item.ShapeBorderArgb = shapeBorderArgb;
                            if (dto.ShapeBorderWidthPx is { } shapeBorderWidthPx)
                                item.ShapeBorderWidthPx = shapeBorderWidthPx;
                            item.ShapeGeometryData = dto.ShapeGeometryData;
                        }
                    }
                    
                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Table)
                    {
                        // A table without stored dimensions restores as 3 by 3 with no header row.
                        item.SetTableData(
                            dto.TableRows ?? 3,
                            dto.TableColumns ?? 3,
                            dto.TableCells,
                            dto.TableHasHeaderRow ?? false,
                            dto.TableCellFillStyles,
                            dto.TableCellTextStyles);
                    }

                    if (runtimeKind is ImageItemViewModel.BoardObjectKind.Text
                        or ImageItemViewModel.BoardObjectKind.Note
                        or ImageItemViewModel.BoardObjectKind.Icon
                        or ImageItemViewModel.BoardObjectKind.Shape)
                    {
                        // Stored text wins. Otherwise a migrated FlowBox gets "Step", an Icon gets
                        // a star glyph and other kinds get an empty string.
                        item.TextContent = dto.Text ?? (flowBoxOpenOnly ? "Step" : (runtimeKind == ImageItemViewModel.BoardObjectKind.Icon ? "⭐" : ""));
                        if (runtimeKind == ImageItemViewModel.BoardObjectKind.Icon)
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
                        // A non-positive stored size falls back by kind: Shape 22, Icon 30, Note
                        // 18, and Text 28.
                        item.TextSize = dto.TextSize > 0
                            ? dto.TextSize
                            : (runtimeKind == ImageItemViewModel.BoardObjectKind.Shape
                                ? 22
                                : runtimeKind == ImageItemViewModel.BoardObjectKind.Icon
                                    ? 30
                                    : (runtimeKind == ImageItemViewModel.BoardObjectKind.Note ? 18 : 28));
                        // A stored alignment of 0 on a migrated FlowBox becomes Center, and Icons
                        // are always centred whatever was stored.
                        TextAlignment restoredTextAlignment = (TextAlignment)dto.TextAlign;
                        if ((dto.TextAlign == 0 && flowBoxOpenOnly) || runtimeKind == ImageItemViewModel.BoardObjectKind.Icon)
                            restoredTextAlignment = TextAlignment.Center;
                        item.TextAlignment = restoredTextAlignment;
                        if (runtimeKind == ImageItemViewModel.BoardObjectKind.Note)
                            item.NoteText = dto.NoteText;
                        if (runtimeKind == ImageItemViewModel.BoardObjectKind.Note)
                            item.NoteAutoFitText = dto.NoteAutoFitText ?? false;
                        // A missing vertical alignment gives Top, and stored values are clamped to
                        // the first three VerticalAlignment values.
                        if (runtimeKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note)
                            item.NoteVerticalAlignment = dto.NoteVerticalAlign is null
                                ? VerticalAlignment.Top
                                : (VerticalAlignment)Math.Clamp((int)dto.NoteVerticalAlign.Value, 0, 2);
                        
                    }

                    // Tables join Text and Shape here for fonts and text colour, although they are
                    // not part of the text-content block above. A blank stored family name keeps
                    // the item's default font.
                    if (runtimeKind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Table)
                    {
                        if (!string.IsNullOrWhiteSpace(dto.TextFontFamilyName))
                            item.TextFontFamilyName = dto.TextFontFamilyName;

                        item.TextFontAssetId = dto.TextFontAssetId;
                        // The font source is resolved through the same package path, base folder
                        // and asset map used for media.
                        item.TextFontSourcePath = ResolveRestoredTextFontSource(
                            dto,
                            chosenLocal,
                            baseDir,
                            packedAssetMap);

                        if (dto.TextColorArgb is { } textColorArgb)
                            item.TextColorArgb = textColorArgb;

                        if (runtimeKind == ImageItemViewModel.BoardObjectKind.Text)
                        {
                            item.CodeLanguage = dto.CodeLanguage ?? "plaintext";
                            // When no explicit flag is stored, an item is a code block exactly
                            // when a non-blank CodeLanguage was stored. The language itself
                            // defaults to "plaintext".
                            item.IsCodeBlock = dto.IsCodeBlock ?? !string.IsNullOrWhiteSpace(dto.CodeLanguage);
                            item.TextAutoSize = dto.TextAutoSize ?? true;
                            item.TextHyperlinks = dto.TextHyperlinks ?? [];
                            item.TextBold = dto.TextBold ?? false;
                            item.TextItalic = dto.TextItalic ?? false;
                            item.TextUnderline = dto.TextUnderline ?? false;
                            item.TextStrikethrough = dto.TextStrikethrough ?? false;
                            dto.TextEffects?.ApplyTo(item.TextEffects);
                            // A missing TextBoxEnabled depends on the document version. A version
                            // 3 document restores the frame as enabled, and a version 4 document
                            // restores it as disabled.
                            var restoreTextBoxFrame = doc.Version <= 3;
                            item.TextBoxEnabled = dto.TextBoxEnabled ?? restoreTextBoxFrame;
                            if (dto.TextBoxShape is { } textBoxShape)
                                item.TextBoxShape = (ImageItemViewModel.ShapePresetKind)textBoxShape;
                            if (dto.TextBoxBorderArgb is { } textBoxBorderArgb)
                                item.TextBoxBorderArgb = textBoxBorderArgb;
                            if (dto.TextBoxFillArgb is { } textBoxFillArgb)
                                item.TextBoxFillArgb = textBoxFillArgb;
                            if (dto.TextBoxFillKind is { } textBoxFillKind)
                                item.TextBoxFillKind = textBoxFillKind;
                            if (dto.TextBoxFillSecondaryArgb is { } textBoxFillSecondaryArgb)
                                item.TextBoxFillSecondaryArgb = textBoxFillSecondaryArgb;
                            if (dto.TextBoxThicknessPx is { } textBoxThicknessPx)
                                item.TextBoxThicknessPx = textBoxThicknessPx;
                            if (dto.TextBoxCornerRadiusPx is { } textBoxCornerRadiusPx)
                                item.TextBoxCornerRadiusPx = textBoxCornerRadiusPx;
                            if (dto.TextBoxPaddingPx is { } textBoxPaddingPx)
                                item.TextBoxPaddingPx = textBoxPaddingPx;
                        }
                    }

                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Video)
                    {
                        // The video settings from the DTO are applied first, then the packed-media
                        // helper runs on the same item.
                        ApplyVideoDtoToItem(dto, item);
                        ApplyPackedMediaToVideoItem(dto, item, chosenLocal, packedAssetMap);
                    }

                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Model)
                    {
                        // Restore the inspection partition independently of
                        // whether the file is currently available: a missing
                        // or unsupported .glb must still open into flythrough
                        // when the board recorded that user choice.
                        ApplyModelDtoToItem(dto, item, chosenLocal, baseDir, packedAssetMap);
                    }
                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Audio)
                    {
                        // The file watcher tracks the audio path only when File.Exists finds it at
                        // open time.
                        ApplyAudioDtoToItem(dto, item);
                        ApplyPackedMediaToAudioItem(dto, item, chosenLocal, packedAssetMap);
                        if (File.Exists(item.Path))
                            _watcher.Track(item.Path);
                    }

                    if (runtimeKind == ImageItemViewModel.BoardObjectKind.Stroke)
                    {
                        if (dto.StrokeColorArgb is { } strokeColorArgb)
                            item.StrokeColorArgb = strokeColorArgb;
                        item.SetStrokeGradient(dto.StrokeGradientArgb);
                        if (dto.StrokeWidthPx is { } strokeWidthPx)
                            item.StrokeWidthPx = strokeWidthPx;
                        if (dto.StrokeSmoothing is { } strokeSmoothing)
                            item.StrokeSmoothing = strokeSmoothing;
                        // Resolved after the stroke colour is restored, because the ink kind takes
                        // that colour as an input.
                        item.StrokeInkKind = ImageItemViewModel.ResolveStrokeInkKind(dto.StrokeInkKind, item.StrokeColorArgb);
                        if (dto.StrokeStraightLine is { } strokeStraightLine)
                            item.StrokeStraightLine = strokeStraightLine;
                        List<List<System.Windows.Point>>? restoredStrokePaths = null;
                        // Multi-path data takes precedence. Null or empty paths inside it are
                        // dropped, and the single StrokePoints list is used only when no path list
                        // is stored.
                        if (dto.StrokePaths is { Count: > 0 })
                        {
                            restoredStrokePaths = dto.StrokePaths
                                .Where(path => path?.Points is { Count: > 0 })
                                .Select(path => path.Points.Select(p => new System.Windows.Point(p.X, p.Y)).ToList())
                                .ToList();
                        }
                        else if (dto.StrokePoints is { Count: > 0 })
                        {
                            restoredStrokePaths = new List<List<System.Windows.Point>>
                            {
                                dto.StrokePoints.Select(p => new System.Windows.Point(p.X, p.Y)).ToList()
                            };
                        }

                        // Normalization returns paths in local space along with their minimum
                        // offset, and the item moves by that offset so the stroke keeps its world
                        // position. For example, a minimum of (10, -4) on an item at (100, 50)
                        // moves it to (110, 46). If normalization fails, the item gets no stroke
                        // paths.
                        if (restoredStrokePaths is not null
                            && TryNormalizeStrokeLocalPaths(
                                restoredStrokePaths,
                                out var normalizedStrokePaths,
                                out var strokeMinX,
                                out var strokeMinY,
                                out var strokeVirtualWidth,
                                out var strokeVirtualHeight))
                        {
                            if (strokeMinX != 0 || strokeMinY != 0)
                            {
                                item.X += strokeMinX;
                                item.Y += strokeMinY;
                            }

                            item.SetStrokeLocalPaths(normalizedStrokePaths);
                            item.SetVirtualPixelSize(strokeVirtualWidth, strokeVirtualHeight);
                        }
                    }
                }

                // Applied to every kind, images included. Missing flags default to visible,
                // selectable, unpinned and expanded.
                item.OutlinerSortIndex = dto.OutlinerSortIndex;
                item.OutlinerVisible = dto.OutlinerVisible ?? true;
                item.OutlinerSelectable = dto.OutlinerSelectable ?? true;
                item.OutlinerPinned = dto.OutlinerPinned ?? false;
                item.OutlinerExpanded = dto.OutlinerExpanded ?? true;
                item.OutlinerRowLabelArgb = dto.OutlinerRowLabelArgb;
                item.OutlinerTagText = dto.OutlinerTagText ?? string.Empty;
                
                // markDirty false keeps the freshly opened board clean, and autoAssignName false
                // keeps the stored or normalized names.
                Board.Add(item, markDirty: false, autoAssignName: false);
                restoredItemCount++;
                // Progress is reported every 1000 items as 0.2 + 0.6 × restored / total. For
                // example, 3000 of 6000 items gives 0.5.
                if (restoredItemCount % 1000 == 0)
                {
                    TraceOpenMilestone("items-restored", restoredItemCount);
                    var itemProgress = doc.Items.Count <= 0
                        ? 0.8
                        : 0.2 + (0.6 * restoredItemCount / doc.Items.Count);
                    openActivity?.Report(itemProgress,
                        $"Opening {Path.GetFileName(normalizedPath)}",
                        $"Restored {restoredItemCount} of {doc.Items.Count} items");
                }
            }

            // The hierarchy is rebuilt once, after every item exists, so a parent stored after its
            // child still resolves. This runs inside the bulk-load scope.
            Board.RebuildHierarchyFromItems();
            }
            finally
            {
                TraceOpenMilestone("bulk-finalize-started", restoredItemCount);
                bulkLoad.Dispose();
                TraceOpenMilestone("bulk-finalize-complete", restoredItemCount);
            }
            // Runs after the bulk-load scope is disposed. The returned count feeds the video
            // restore summary below.
            var restoredVideoCount = ReconcileVideoItemsAfterBoardRestore(Board);
            TraceOpenMilestone("video-reconcile-complete", restoredItemCount);

            // Links are cleared explicitly before the document's links are added.
            Board.Links.Clear();
            if (doc.Links != null)
            {
                foreach (var l in doc.Links)
                {
                    var link = new BoardLinkViewModel
                    {
                        Id = l.Id == Guid.Empty ? Guid.NewGuid() : l.Id,
                        FromId = l.FromId,
                        FromPort = (BoardLinkViewModel.Port)l.FromPort,
                        ToId = l.ToId,
                        ToPort = (BoardLinkViewModel.Port)l.ToPort
                    };

                    // Only the exact Free value restores a free endpoint; any other stored value,
                    // including unknown ones, becomes Attached.
                    link.FromEndpointKind = l.FromEndpointKind == (int)BoardLinkViewModel.EndpointKind.Free
                        ? BoardLinkViewModel.EndpointKind.Free
                        : BoardLinkViewModel.EndpointKind.Attached;
                    link.ToEndpointKind = l.ToEndpointKind == (int)BoardLinkViewModel.EndpointKind.Free
                        ? BoardLinkViewModel.EndpointKind.Free
                        : BoardLinkViewModel.EndpointKind.Attached;
                    // Missing world coordinates become 0.
                    link.FromWorldX = l.FromWorldX ?? 0;
                    link.FromWorldY = l.FromWorldY ?? 0;
                    link.ToWorldX = l.ToWorldX ?? 0;
                    link.ToWorldY = l.ToWorldY ?? 0;
                    // A missing style is read as 0 and used if 0 is a defined value, while an
                    // undefined number such as 42 falls back to Curved. The line pattern and tip
                    // style below follow the same rule.
                    link.Style = Enum.IsDefined(
                        typeof(BoardLinkViewModel.ArrowStyle),
                        l.Style ?? 0)
                        ? (BoardLinkViewModel.ArrowStyle)(l.Style ?? 0)
                        : BoardLinkViewModel.ArrowStyle.Curved;
                    link.LinePattern = Enum.IsDefined(
                        typeof(BoardLinkViewModel.ArrowLinePattern),
                        l.LinePattern ?? 0)
                        ? (BoardLinkViewModel.ArrowLinePattern)(l.LinePattern ?? 0)
                        : BoardLinkViewModel.ArrowLinePattern.Solid;
                    // A missing stroke width becomes 2 px.
                    link.StrokeWidthPx = l.StrokeWidthPx ?? 2d;
                    link.TipStyle = Enum.IsDefined(
                        typeof(BoardLinkViewModel.ArrowTipStyle),
                        l.TipStyle ?? 0)
                        ? (BoardLinkViewModel.ArrowTipStyle)(l.TipStyle ?? 0)
                        : BoardLinkViewModel.ArrowTipStyle.Arrow;
                    if (l.ColorArgb is { } linkColorArgb)
                        link.ColorArgb = linkColorArgb;
                    Board.AddLink(link, markDirty: false);
                }
            }

            // Counts inspectable Model items that are not material assets and whose preview path
            // does not meet the current preview contract.
            int legacyModelPreviewsUpdated = Board.Items.Count(item =>
                item.Kind == ImageItemViewModel.BoardObjectKind.Model
                && item.CanInspectModel
                && !item.IsMaterialAsset
                && !Model3DPreviewService.HasCurrentPreviewContract(item.ModelPreviewPath));
            if (legacyModelPreviewsUpdated > 0)
            {
                openActivity?.Report(0.86,
                    $"Opening {Path.GetFileName(normalizedPath)}",
                    legacyModelPreviewsUpdated == 1
                        ? "Updating 1 legacy 3D still"
                        : $"Updating {legacyModelPreviewsUpdated} legacy 3D stills");
                // The predicate lets the refresh stop when a newer open starts. The returned count
                // replaces the estimate and is used for the dirty mark and the status suffix.
                legacyModelPreviewsUpdated = await RefreshLegacyModelPreviewsAsync(
                    Board,
                    () => openTicket == Volatile.Read(ref _openBoardTicket)).ConfigureAwait(true);
                // A superseded open returns before the history reset and the recent-file update.
                if (openTicket != Volatile.Read(ref _openBoardTicket)) return;
            }

            Board.UpdateSelection();
            SaveCommand.RaiseCanExecuteChanged();
            PackProjectCommand.RaiseCanExecuteChanged();

            TraceOpenMilestone("history-reset-started", restoredItemCount);
            // The reset marks the restored state as saved. Refreshed previews mark the board dirty
            // only after it, so the saved mark set by the reset does not hide those changes.
            ResetHistoryToCurrentState(Board, markSaved: true);
            TraceOpenMilestone("history-reset-complete", restoredItemCount);
            if (legacyModelPreviewsUpdated > 0)
                Board.MarkDirtyAndEdited();

            // Monitoring starts only after every item, including linked-folder items, is on the
            // board.
            ActivateLinkedFolderMonitoring();

            // The selected board path is recorded, never the autosave path.
            AddRecentFile(normalizedPath);
            if (trustedExternalReferenceOpen && referenceEvaluation.HasExternalReferences)
            {
                // Trust is remembered only when the user trusted the references and there actually
                // were some.
                BoardExternalReferencePolicy.RememberTrusted(referenceEvaluation);
            }

            // Carry any path.json alias
            // file the user wrote next to the source .inrefp into the
            // destination folder so a subsequent Pack Project / Save As
            // from the just-opened package keeps the aliases without
            // the user having to copy the file by hand. Best-effort.
            CopyPackageAliasesAfterOpen(chosen, normalizedPath);

            // The package validation state and command surfaces are refreshed for the newly opened
            // package.
            InvalidateActivePackageValidationState();
            RefreshPackageCommandSurfaces();
            // Plain-language success message.
            var openStatusMessage = BuildPackageWorkflowStatusMessage(
                "Opened",
                normalizedPath);
            // The status gains a suffix only when stills were actually refreshed, with singular
            // wording for exactly one.
            if (legacyModelPreviewsUpdated > 0)
            {
                openStatusMessage += legacyModelPreviewsUpdated == 1
                    ? " · refreshed 1 legacy 3D still"
                    : $" · refreshed {legacyModelPreviewsUpdated} legacy 3D stills";
            }
            // Reports the count of disconnected references, formatted with N0 (for example 1,204),
            // only when they exist and were not trusted.
            if (!trustedExternalReferenceOpen && referenceEvaluation.HasExternalReferences)
            {
                openStatusMessage +=
                    $" · {referenceEvaluation.ExternalReferences.Count:N0} external reference(s) disconnected";
            }
            // The open message replaces StatusText only if StatusText is blank after the video
            // summary step; otherwise the existing text is what the transient status shows.
            ApplyVideoRestoreSummary(restoredVideoCount, openStatusMessage);
            if (string.IsNullOrWhiteSpace(StatusText))
                StatusText = openStatusMessage;
            // The success status shows for 1800 ms, compared with 3200 ms for a failure.
            ShowTransientStatus(StatusText, 1800);
            RefreshPerformanceState();
            // The activity reaches 1 here, just before it is disposed by the using declaration.
            openActivity?.Report(1, openStatusMessage, $"{restoredItemCount} items ready");
            TraceOpenMilestone("open-complete", restoredItemCount);
        }
        catch (Exception ex)
        {
            // Catches failures from the read, validation and restore steps. It only reports them
            // and does not undo any board changes made before the exception.
            TraceOpenMilestone("open-failed");
            StatusText = $"Open failed: {ex.Message}";
            ShowTransientStatus(StatusText, 3200, isWarning: true);
        }


    }
}
