/*
 * Small private helper classes of the view model, each holding captured values in public fields
 * and exposing methods that read them, for use as callbacks and predicates. The groups cover
 * converting stored points, appending a board package, collecting asset ids, applying
 * collaboration asset metadata, checking and committing a raster join, copying selected items to
 * the clipboard, matching tabs and preview assets, tracing a board open, and resuming after a
 * render pass. The caller must assign every field marked `null!` before calling any method, or the
 * first dereference throws. None of the classes locks its fields, so one instance should not be
 * shared across threads, except where RenderResumeClosure uses an interlocked flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Text.Json;
using System.Linq;
using Microsoft.Win32;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Controls;
using InRef.Services;
using InRef.Collaboration;
using InRef.Collaboration.Protocol;
using InRef.Collaboration.Infrastructure;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Channels;
using Point = System.Windows.Point;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Stateless conversions and accessors grouped on one instance. The class has no fields, so
        /// one instance can serve any number of callers.
        /// </summary>
        [Serializable]
        private sealed class SharedLambdas
        {
            /// <summary>
            /// Copies every stored point into a new list of WPF points, in order. An empty Points
            /// collection gives an empty list.
            /// </summary>
            internal List<Point> ToPointList(InRef.Models.BoardDocument.StrokePathDto path) =>
                path.Points.Select(p =>
                    new Point(p.X, p.Y)).ToList();

            internal Point ToPoint(InRef.Models.BoardDocument.Vec2Dto p) =>
                new Point(p.X, p.Y);

            /// <summary>
            /// Filters lazily, so the test runs when the result is enumerated, not when this is
            /// called. A point with NaN or infinity in either coordinate is dropped, and the rest
            /// keep their order.
            /// </summary>
            internal IEnumerable<Point> WhereFinite(List<Point> path) =>
                path.Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y));

            internal long? GetSequence(PendingBoardBrushCommit pending) =>
                pending.Sequence;

            internal Task<BoardBrushStagedFile?> GetStageTask(
                PendingBoardBrushCommit pending) =>
                pending.StageTask;

            /// <summary>
            /// Only tests for null. It says nothing about whether the task finished or faulted.
            /// </summary>
            internal bool HasStageTask(Task<BoardBrushStagedFile?> task) => task != null;
            internal bool IsWindowActive(Window window) => window.IsActive;
            /// <summary>
            /// Returns the top byte of a 32-bit ARGB value as a number from 0 to 255. For example,
            /// 0x80FF0000 shifted right by 24 is 0x80, which is 128.
            /// </summary>
            internal double GetAlpha(uint stop) => (stop >> 24) & 0xFF;
        }

        /// <summary>
        /// State for appending another board package file. The path, the owning view model and the
        /// token are read by each method. sourceDocument must be set, usually from LoadSource,
        /// before DetachAssets runs.
        /// </summary>
        private sealed class BoardPackageAppendClosure
        {
            public MainViewModel owner = null!;
            public string fullPath = null!;
            public BoardDocument? sourceDocument;
            public CancellationToken cancellationToken;
            /// <summary>
            /// Shows the message twice, as the persistent status text and as a transient status. A
            /// failure passes 4200 instead of 2600 as the duration argument and sets the third
            /// argument to true. The result is returned unchanged, so the call can sit at the end
            /// of a chain.
            /// </summary>
            internal BoardPackageAppendResult ReportResult(
                BoardPackageAppendResult result)
            {
                owner.StatusText = result.Message;
                owner.ShowTransientStatus(
                    result.Message,
                    result.Success ? 2600 : 4200,
                    !result.Success);
                return result;
            }

            internal BoardDocument LoadSource() =>
                InRefProjectFormat.Load(fullPath);

            /// <summary>
            /// The decision comes from the owner's diagnostics property, not from the assessment
            /// passed in. A null property value becomes false through GetValueOrDefault.
            /// </summary>
            internal bool GetExternalReferenceDecision(
                BoardExternalReferenceAssessment assessment) =>
                owner
                    .BoardPackageAppendExternalReferenceDecisionForDiagnostics
                    .GetValueOrDefault();

            /// <summary>
            /// Hands the loaded document, its file path and the cancellation token to the shared
            /// static helper. Cancellation and missing-document handling are left to that helper.
            /// </summary>
            internal DetachedBoardAssets DetachAssets() =>
                MainViewModel.DetachReferencedBoardAssets(
                    sourceDocument,
                    fullPath,
                    cancellationToken);
        }
        /// <summary>
        /// Builds a set of referenced ids while walking references breadth-first. The caller
        /// supplies both collections, and the queue holds ids that still need expanding.
        /// </summary>
        private sealed class ReferencedAssetCollector
        {
            public HashSet<string> referenced = null!;
            public Queue<string> pending = null!;
            /// <summary>
            /// Records an id without scheduling it for expansion, so its own references are not
            /// followed from here. Null, empty and whitespace-only ids are ignored.
            /// </summary>
            internal void AddReferenced(string id)
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    referenced.Add(id);
                }
            }

            /// <summary>
            /// HashSet.Add returns false for an id already seen. A duplicate is therefore never
            /// queued twice, which stops the walk from looping on cyclic references.
            /// </summary>
            internal void EnqueueReferenced(string id)
            {
                if (!string.IsNullOrWhiteSpace(id) &&
                    referenced.Add(id))
                {
                    pending.Enqueue(id);
                }
            }
        }
        /// <summary>
        /// Has the same add-versus-enqueue split as ReferencedAssetCollector, applied to a
        /// different pair of collections. Seed ids go through AddId, and ids found during traversal
        /// go through EnqueueId.
        /// </summary>
        private sealed class AssetIdCollector
        {
            public HashSet<string> ids = null!;
            public Queue<string> pending = null!;
            internal void AddId(string id)
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    ids.Add(id);
                }
            }

            internal void EnqueueId(string id)
            {
                if (!string.IsNullOrWhiteSpace(id) &&
                    ids.Add(id))
                {
                    pending.Enqueue(id);
                }
            }
        }
        /// <summary>
        /// Identifies one board item by tab and id. It keeps the source snapshot taken before
        /// asynchronous asset work, so a later step can check whether the item changed in the
        /// meantime.
        /// </summary>
        private sealed class CollaborationAssetClosure
        {
            public BoardTabViewModel tab = null!;
            public Guid itemId;
            public CollaborationAssetSourceSnapshot? snapshot;
            /// <summary>
            /// The item is looked up again by id instead of being held by reference, so a removed
            /// item gives null rather than a stale object. The snapshot is taken from the item
            /// found at the time of the call.
            /// </summary>
            internal CollaborationAssetSourceSnapshot? CaptureSnapshot()
            {
                ImageItemViewModel? item = tab.Board.Items.FirstOrDefault(
                    candidate => candidate.Id == itemId);
                return item is null
                    ? null
                    : CaptureCollaborationAssetSource(item);
            }

            internal bool MatchesItem(ImageItemViewModel candidate) =>
                candidate.Id == itemId;
        }
        /// <summary>
        /// Applies a collaboration asset descriptor to the item described by the linked
        /// CollaborationAssetClosure.
        /// </summary>
        private sealed class CollaborationAssetApplyClosure
        {
            public CollaborationAssetDescriptor descriptor = null!;
            public MainViewModel.CollaborationAssetClosure source = null!;
            /// <summary>
            /// Metadata is written only if the item still exists and its current source identity
            /// equals the snapshot's. This stops metadata built for an old image from landing on a
            /// replaced one. source.snapshot must be non-null whenever the item is found. The
            /// method returns true whether or not anything was applied.
            /// </summary>
            internal bool ApplyDescriptor()
            {
                ImageItemViewModel? item = source.tab.Board.Items.FirstOrDefault(candidate => candidate.Id == source.itemId);
                if (item is not null && MainViewModel.CollaborationAssetSourceStillMatches(item, source.snapshot!.SourceIdentity))
                {
                    MainViewModel.ApplyCollaborationAssetMetadata(item, descriptor);
                }

                return true;
            }
        }
        /// <summary>
        /// The context captured when a raster join of the selected items starts. Each field is
        /// compared against the live editor state to decide whether the join result may still be
        /// committed.
        /// </summary>
        private sealed class RasterJoinClosure
        {
            public CancellationToken cancellation;
            public MainViewModel owner = null!;
            public BoardTabViewModel tab = null!;
            public BoardViewModel board = null!;
            public int selectionRevision;
            public RasterJoinSourceState[] sources = null!;

            /// <summary>
            /// Every condition must hold. The token must not be cancelled, the tab must still be
            /// open and active, the board must still be current, and the selection revision must be
            /// unchanged. No raster stroke may be in progress, and the join mode must still be
            /// RasterMerge. Each source item must still be on the board and equal, by ==, to a
            /// fresh capture of its state. Any edit to a source item after capture makes the join
            /// stale.
            /// </summary>
            internal bool IsStillValid() =>
                !cancellation.IsCancellationRequested &&
                owner.BoardTabs.Contains(tab) &&
                ReferenceEquals(tab, owner.ActiveBoardTab) &&
                ReferenceEquals(board, owner.Board) &&
                board.SelectionRevision == selectionRevision &&
                !owner.IsRasterStrokeInProgress &&
                EditorContextActionPolicy.GetJoinMode(board) == EditorContextJoinMode.RasterMerge &&
                sources.All(source => board.Items.Contains(source.Item) &&
                                      source == RasterJoinSourceState.Capture(source.Item));

            /// <summary>
            /// The per-source half of IsStillValid. It can be used on its own when only the items,
            /// not the whole editor context, need checking.
            /// </summary>
            internal bool SourceStillMatches(MainViewModel.RasterJoinSourceState source) =>
                board.Items.Contains(source.Item) &&
                source == RasterJoinSourceState.Capture(source.Item);

            /// <summary>
            /// Sets the status message only when the reason is a board or selection change rather
            /// than an explicit cancellation. It always returns false, so callers can return its
            /// result directly as a failed join.
            /// </summary>
            internal bool ReportCancelled()
            {
                if (!cancellation.IsCancellationRequested)
                {
                    owner.StatusText = "Join cancelled because the board or selection changed.";
                }

                return false;
            }
        }
        /// <summary>
        /// Holds the finished join bitmap and the ids of the items that were merged, for the commit
        /// step.
        /// </summary>
        private sealed class RasterJoinCommitClosure
        {
            public RasterJoinResult result;
            public HashSet<Guid> sourceIds = null!;
            public MainViewModel.RasterJoinClosure join = null!;

            internal string SaveJoinedBitmap()
            {
                // Checks cancellation once more just before the PNG write, so a cancelled join
                // stops before writing the file.
                join.cancellation.ThrowIfCancellationRequested();
                return join.owner.SaveBitmapToPng(result.Bitmap, "Joined Image");
            }

            /// <summary>
            /// Finds items that hang under a merged source but are not merged themselves, such as a
            /// child image of a source. An item that is itself a source is excluded even if its
            /// parent is also a source.
            /// </summary>
            internal bool IsChildOfSource(ImageItemViewModel item) =>
                !sourceIds.Contains(item.Id) &&
                item.ParentId.HasValue && sourceIds.Contains(item.ParentId.Value);

            /// <summary>
            /// Matches feedback notes attached to any merged source item.
            /// </summary>
            internal bool IsNoteOnSource(BoardFeedbackNoteViewModel note) =>
                note.ParentItemId.HasValue &&
                sourceIds.Contains(note.ParentItemId.Value);
        }

        /// <summary>
        /// Turns selected board items into clipboard records. selectionIds holds the ids of
        /// everything being copied, so links between copied items can be kept.
        /// </summary>
        private sealed class ClipboardCopyClosure
        {
            public HashSet<Guid> selectionIds = null!;

            /// <summary>
            /// Copies the properties shared by all items, then adds fields by kind in a series of
            /// independent if blocks. A kind can therefore receive fields from more than one block;
            /// a Note, for instance, gets the text block and the note tint block.
            /// </summary>
            internal MainViewModel.ClipboardItem CreateClipboardItem(ImageItemViewModel i)
            {
                // ParentId and FolderId are kept only when that parent or folder is also selected,
                // so pasted items are not linked to objects outside the copy. For example, with
                // selection {A, B}, B under A keeps parent A, while B under C gets null.
                var cd = new ClipboardItem
                {
                    Id = i.Id,
                    ParentId = i.ParentId is { } parentImageId && selectionIds.Contains(parentImageId) ? parentImageId : null,
                    FolderId = i.FolderId is { } folderImageId && selectionIds.Contains(folderImageId) ? folderImageId : null,
                    Kind = (byte)i.Kind,
                    Path = i.Kind == ImageItemViewModel.BoardObjectKind.Model ? i.GetPreferredModelSource() : i.Path ?? "",
                    Name = i.Name,
                    W = i.PixelWidth,
                    H = i.PixelHeight,
                    X = i.X,
                    Y = i.Y,
                    Scale = i.Scale,
                    Rotation = i.Rotation,
                    FlipHorizontal = i.FlipHorizontal,
                    FlipVertical = i.FlipVertical,
                    ImageWarp = i.IsImage && i.ImageWarp.HasWarp ? i.ImageWarp.Clone() : null,
                    Z = i.Z,
                    Locked = i.Locked,
                    Opacity = i.Opacity,
                    OutlinerVisible = i.OutlinerVisible,
                    OutlinerSelectable = i.OutlinerSelectable,
                    OutlinerPinned = i.OutlinerPinned,
                    OutlinerExpanded = i.OutlinerExpanded,
                    OutlinerRowLabelArgb = i.OutlinerRowLabelArgb,
                    OutlinerTagText = string.IsNullOrWhiteSpace(i.OutlinerTagText) ? null : i.OutlinerTagText,
                };

                // Frame, title, strike-through and crop are set only when they differ from their
                // defaults, so unused fields stay unset in the clipboard record.
                if (i.Kind == ImageItemViewModel.BoardObjectKind.Image)
                {
                    cd.RasterDocument = MainViewModel.BuildClipboardRasterDocument(i.RasterDocument);
                    if (i.ImageTitleVisible)
                    {
                        cd.ImageTitleVisible = true;
                    }

                    if (i.ImageFrameArgb != 0)
                    {
                        cd.ImageFrameArgb = i.ImageFrameArgb;
                    }

                    if (i.ImageFrameThicknessPx > 0.0)
                    {
                        cd.ImageFrameThicknessPx = i.ImageFrameThicknessPx;
                    }
                    if (i.ImageStrikeThrough)
                    {
                        cd.ImageStrikeThrough = true;
                    }

                    if (i.HasCrop)
                    {
                        cd.CropU0 = i.CropU0;
                        cd.CropV0 = i.CropV0;
                        cd.CropU1 = i.CropU1;
                        cd.CropV1 = i.CropV1;
                    }
                }

                // Text, FlowBox, Note, Icon and Shape all carry text content, size and alignment.
                // The nested checks then add what only some of these kinds use.
                if (i.Kind is ImageItemViewModel.BoardObjectKind.Text
                    or ImageItemViewModel.BoardObjectKind.FlowBox
                    or ImageItemViewModel.BoardObjectKind.Note
                    or ImageItemViewModel.BoardObjectKind.Icon
                    or ImageItemViewModel.BoardObjectKind.Shape)
                {
                    cd.Text = i.TextContent ?? "";
                    cd.TextSize = i.TextSize;
                    cd.TextAlign = (byte)i.TextAlignment;
                    if (i.Kind == ImageItemViewModel.BoardObjectKind.Icon)
                    {
                        cd.IconCatalogId = i.IconCatalogId;
                        cd.IconPrimaryColorArgb = i.IconPrimaryColorArgb;
                        cd.IconSecondaryColorArgb = i.IconSecondaryColorArgb;
                        cd.IconTertiaryColorArgb = i.IconTertiaryColorArgb;
                        cd.IconPrimaryGradientArgb = i.HasIconPrimaryGradient ? i.IconPrimaryGradientArgb.ToList() : null;
                        cd.IconSecondaryGradientArgb = i.HasIconSecondaryGradient ? i.IconSecondaryGradientArgb.ToList() : null;
                        cd.IconTertiaryGradientArgb = i.HasIconTertiaryGradient ? i.IconTertiaryGradientArgb.ToList() : null;
                        cd.IconIsMonochrome = i.IconIsMonochrome;
                        cd.IconMonoColorArgb = i.IconMonoColorArgb;
                    }
                    if (i.Kind == ImageItemViewModel.BoardObjectKind.Note)
                    {
                        cd.NoteText = i.NoteTitleText;
                    }
                    if (i.Kind == ImageItemViewModel.BoardObjectKind.Note)
                    {
                        cd.NoteAutoFitText = i.NoteAutoFitText;
                    }
                    // Text and Note share vertical alignment. Text and Shape share the font and
                    // color fields inside the next block.
                    if (i.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note)
                    {
                        cd.NoteVerticalAlign = (byte)i.NoteVerticalAlignment;
                    }
                    if (i.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape)
                    {
                        cd.TextFontFamilyName = i.TextFontFamilyName;
                        cd.TextFontSourcePath = i.TextFontSourcePath;
                        cd.TextFontAssetId = i.TextFontAssetId;
                        cd.TextColorArgb = i.TextColorArgb;
                        if (i.Kind == ImageItemViewModel.BoardObjectKind.Text)
                        {
                            cd.IsCodeBlock = i.IsCodeBlock ? true : null;
                            cd.CodeLanguage = i.IsCodeBlock ? i.CodeLanguage : null;
                            cd.TextAutoSize = i.TextAutoSize;
                            // ToList takes a separate copy of the hyperlink sequence, so later
                            // edits to the source item do not change what is on the clipboard.
                            cd.TextHyperlinks = i.TextHyperlinks.ToList();
                            cd.TextBold = i.TextBold;
                            cd.TextItalic = i.TextItalic;
                            cd.TextUnderline = i.TextUnderline;
                            cd.TextStrikethrough = i.TextStrikethrough;
                            cd.TextEffects = TextEffectStyleDto.Capture(i.TextEffects);
                            cd.TextBoxEnabled = i.TextBoxEnabled;
                            cd.TextBoxShape = (byte)i.TextBoxShape;
                            cd.TextBoxBorderArgb = i.TextBoxBorderArgb;
                            cd.TextBoxFillArgb = i.TextBoxFillArgb;
                            cd.TextBoxFillKind = i.TextBoxFillKind;
                            cd.TextBoxFillSecondaryArgb = i.TextBoxFillSecondaryArgb;
                            cd.TextBoxThicknessPx = i.TextBoxThicknessPx;
                            cd.TextBoxCornerRadiusPx = i.TextBoxCornerRadiusPx;
                            cd.TextBoxPaddingPx = i.TextBoxPaddingPx;
                        }
                    }
                    // Notes store their tint through the same TintArgb and GroupFillGradientArgb
                    // fields that groups use.
                    if (i.Kind == ImageItemViewModel.BoardObjectKind.Note)
                    {
                        cd.TintArgb = i.TintArgb;
                        cd.GroupFillGradientArgb = i.HasTintGradient ? i.TintGradientArgb.ToList() : null;
                    }
                    if (i.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
                    {
                        cd.FlowShape = (byte)i.FlowShape;
                        cd.FlowFillArgb = i.FlowFillArgb;
                        cd.FlowBorderArgb = i.FlowBorderArgb;
                        cd.FlowTextArgb = i.FlowTextArgb;
                    }
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Shape)
                {
                    cd.ShapePreset = (byte)i.ShapePreset;
                    cd.ShapeFillArgb = i.ShapeFillArgb;
                    cd.ShapeBorderArgb = i.ShapeBorderArgb;
                    cd.ShapeBorderWidthPx = i.ShapeBorderWidthPx;
                    cd.ShapeGeometryData = i.ShapeGeometryData;
                }

                if (i.IsGauge)
                {
                    cd.GaugeStyle = (byte)i.GaugeStyle;
                    cd.GaugeVoteFields = i.ExportGaugeVoteFields();
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Interactive)
                {
                    cd.InteractiveStyle = (byte)i.InteractiveStyle;
                    cd.InteractiveIsOn = i.InteractiveIsOn;
                    cd.InteractiveGaugeValue = i.InteractiveGaugeValue;
                }

                // Tables also copy the font and text color fields, which the text block above sets
                // only for Text and Shape.
                if (i.Kind == ImageItemViewModel.BoardObjectKind.Table)
                {
                    cd.TableRows = i.TableRowCount;
                    cd.TableColumns = i.TableColumnCount;
                    cd.TableCells = i.CopyTableCells();
                    cd.TableHasHeaderRow = i.TableHasHeaderRow;
                    cd.TableCellFillStyles = i.CopyTableCellFillStyles();
                    cd.TableCellTextStyles = i.CopyTableCellTextStyles();
                    cd.TextFontFamilyName = i.TextFontFamilyName;
                    cd.TextFontSourcePath = i.TextFontSourcePath;
                    cd.TextFontAssetId = i.TextFontAssetId;
                    cd.TextColorArgb = i.TextColorArgb;
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Video)
                {
                    MainViewModel.CopyVideoItemToClipboard(i, cd);
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Model)
                {
                    cd.ModelPreviewPath = i.GetPreferredModelPreviewSource();
                    cd.ModelYawDegrees = i.ModelYawDegrees;
                    cd.ModelPitchDegrees = i.ModelPitchDegrees;
                    cd.ModelZoom = i.ModelZoom;
                    cd.ModelThreePointLightingEnabled = i.ModelThreePointLightingEnabled;
                    cd.ModelOrbitLightEnabled = i.ModelOrbitLightEnabled;
                    cd.ModelOrbitLightAngleDegrees = i.ModelOrbitLightAngleDegrees;
                    cd.ModelKeepInFrameEnabled = i.ModelKeepInFrameEnabled;
                    cd.ModelRenderMode = (byte)i.ModelRenderMode;
                    // The material is cloned, so later changes to the item's material do not reach
                    // the copied record.
                    cd.ModelMaterial = i.ModelMaterial.Clone();
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Audio)
                {
                    MainViewModel.CopyAudioItemToClipboard(i, cd);
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Group)
                {
                    cd.TintArgb = i.TintArgb;
                    cd.GroupFillGradientArgb = i.HasGroupFillGradient ? i.GroupFillGradientArgb.ToList() : null;
                    cd.GroupShape = (byte)i.GroupShape;
                    cd.GroupTitleVisible = i.GroupTitleVisible;
                    cd.GroupAutoArrange = i.GroupAutoArrange;
                    cd.GroupArrangementPattern = (byte)i.GroupArrangementPattern;
                    cd.GroupArrangementSpacing = (byte)i.GroupArrangementSpacing;
                    // Only a group with polygon points gets a GroupPolygon list. Other groups
                    // leave it null.
                    var polygon = i.GetGroupPolygonPoints();
                    if (polygon is not null)
                    {
                        cd.GroupPolygon = polygon.Select(p => new ClipboardPointDto { X = p.X, Y = p.Y }).ToList();
                    }
                    // Every segmentation setting is copied even when segmentation is disabled, so
                    // a pasted group keeps its full layout configuration.
                    cd.GroupSegEnabled = i.GroupSegmentation.Enabled;
                    cd.GroupSegMode = (byte)i.GroupSegmentation.Mode;
                    cd.GroupSegRectX1 = i.GroupSegmentation.RectDivX1;
                    cd.GroupSegRectY1 = i.GroupSegmentation.RectDivY1;
                    cd.GroupSegRectX2 = i.GroupSegmentation.RectDivX2;
                    cd.GroupSegRectY2 = i.GroupSegmentation.RectDivY2;
                    cd.GroupSegRings1 = i.GroupSegmentation.Rings1;
                    cd.GroupSegRings2 = i.GroupSegmentation.Rings2;
                    cd.GroupSegSectors1 = i.GroupSegmentation.Sectors1;
                    cd.GroupSegSectors2 = i.GroupSegmentation.Sectors2;
                    cd.GroupSegLineArgb = i.GroupSegmentation.LineArgb;
                    cd.GroupSegLineWidthPx = i.GroupSegmentation.LineWidthPx;
                    cd.GroupSegDashStyle = i.GroupSegmentation.DashStyle;
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Folder)
                {
                    cd.TintArgb = i.TintArgb;
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
                {
                    cd.FlowShape = (byte)i.FlowShape;
                }

                if (i.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
                {
                    cd.StrokeColorArgb = i.StrokeColorArgb;
                    cd.StrokeGradientArgb = i.HasStrokeGradient ? i.StrokeGradientArgb.ToList() : null;
                    cd.StrokeWidthPx = i.StrokeWidthPx;
                    cd.StrokeSmoothing = i.StrokeSmoothing;
                    cd.StrokeInkKind = (byte)i.StrokeInkKind;
                    cd.StrokeStraightLine = i.StrokeStraightLine;
                    // StrokePoints holds only the first path, while StrokePaths holds every path
                    // in order. Both are set only when at least one path exists.
                    var path = i.GetStrokeLocalPaths();
                    if (path is not null && path.Count > 0)
                    {
                        cd.StrokePoints = path[0].Select(p => new ClipboardPointDto {X = p.X, Y = p.Y}).ToList();
                        cd.StrokePaths = path.Select(path => new ClipboardStrokePathDto
                        {
                            Points = path.Select(p => new ClipboardPointDto { X = p.X, Y = p.Y }).ToList()
                        }).ToList();
                    }
                }

                return cd;
            }

            /// <summary>
            /// A link is copied only if each endpoint is either free or attached to a selected
            /// item. On top of that, the link itself must be selected, or one of its default-kind
            /// endpoints must be on a selected item. For example, with A and B selected, an
            /// unselected link from A to B is copied, but a link from A to an unselected item C is
            /// not.
            /// </summary>
            internal bool ShouldCopyLink(BoardLinkViewModel link) =>
                (link.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free ||
                 selectionIds.Contains(link.FromId)) &&
                (link.ToEndpointKind == BoardLinkViewModel.EndpointKind.Free ||
                 selectionIds.Contains(link.ToId)) &&
                (link.IsSelected ||
                 (link.FromEndpointKind == default &&
                  selectionIds.Contains(link.FromId)) ||
                 (link.ToEndpointKind == default &&
                  selectionIds.Contains(link.ToId)));
        }
        /// <summary>
        /// Finds the tab that displays a given board, compared by reference, not by value.
        /// </summary>
        private sealed class BoardTabMatch
        {
            public BoardViewModel board = null!;
            internal bool IsTabOfBoard(BoardTabViewModel tab) =>
                ReferenceEquals(tab.Board, board);
        }
        private sealed class PreviewAssetMatch
        {
            public ImageItemViewModel it = null!;
            /// <summary>
            /// Asset ids are compared without regard to case. A record of any kind other than
            /// Preview never matches, even when its id is equal.
            /// </summary>
            internal bool IsPreviewRecord(PackedAssetRecord record) =>
                record.Kind == PackedAssetKind.Preview &&
                string.Equals(record.PackedAssetId, it.PackedPreviewAssetId, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// State for one board-open operation: the chosen file, the optional trace output path, a
        /// timer and the ticket that identifies this open.
        /// </summary>
        private sealed class OpenBoardClosure
        {
            public string? openTracePath;
            public Stopwatch openPerformanceTimer = null!;
            public string? chosen;
            public int openTicket;
            public MainViewModel owner = null!;
            /// <summary>
            /// Appends one JSON object per line to the trace file, with elapsed milliseconds
            /// rounded to one decimal place, the stage name, the item count and the managed thread
            /// id. itemCount is -1 when the caller has none. With no trace path set, nothing is
            /// written.
            /// </summary>
            internal void Trace(
                string stage,
                int itemCount = -1)
            {
                if (string.IsNullOrWhiteSpace(openTracePath))
                {
                    return;
                }

                try
                {
                    string line = JsonSerializer.Serialize(
                        new
                        {
                            elapsedMs = Math.Round(
                                openPerformanceTimer.Elapsed.TotalMilliseconds,
                                1),
                            stage,
                            itemCount,
                            thread = Environment
                                .CurrentManagedThreadId
                        });
                    File.AppendAllText(
                        openTracePath,
                        line + Environment.NewLine);
                }
                catch
                {
                    // Diagnostics must never affect board loading.
                }
            }

            /// <summary>
            /// chosen must be set before this is called.
            /// </summary>
            internal BoardDocument LoadChosen() =>
                InRefProjectFormat.Load(chosen!);

            /// <summary>
            /// Each new open request changes the owner's ticket, so an older open sees a mismatch
            /// here and can stop. Volatile.Read gives a fresh value even when called from a
            /// background thread.
            /// </summary>
            internal bool IsCurrentTicket() =>
                openTicket ==
                Volatile.Read(in owner._openBoardTicket);
        }
        /// <summary>
        /// Completes a task once the next frame has rendered, or once the fallback timer ticks if
        /// no frame arrives. Both the rendering event and the timer call Resume, and only the first
        /// call has any effect.
        /// </summary>
        private sealed class RenderResumeClosure
        {
            public int resumeScheduled;
            public EventHandler rendering = null!;
            public System.Windows.Threading.DispatcherTimer fallback = null!;
            public System.Windows.Threading.Dispatcher dispatcher = null!;
            public TaskCompletionSource<object?> completion = null!;
            /// <summary>
            /// Interlocked.Exchange sets the flag to 1 and returns the previous value. The first
            /// caller sees 0 and goes on, and any later caller sees 1 and returns. The handler is
            /// removed and the timer stopped, so neither source fires again. The completion is
            /// queued at Background priority so it runs after pending work of higher priority on
            /// the dispatcher.
            /// </summary>
            internal void Resume()
            {
                if (Interlocked.Exchange(
                        ref resumeScheduled,
                        1) != 0)
                {
                    return;
                }

                CompositionTarget.Rendering -= rendering;
                fallback?.Stop();

                // A dispatcher that is shutting down will not run queued work, so the task is
                // completed at once instead of being left waiting.
                if (dispatcher.HasShutdownStarted ||
                    dispatcher.HasShutdownFinished)
                {
                    completion.TrySetResult(null);
                    return;
                }

                try
                {
                    dispatcher.BeginInvoke(
                        System.Windows.Threading
                            .DispatcherPriority
                            .Background,
                        new Action(
                            () => completion.TrySetResult(
                                null)));
                }
                catch (InvalidOperationException)
                {
                    completion.TrySetResult(null);
                }
            }

            internal void OnRendering(
                object? sender,
                EventArgs e) =>
                Resume();
            internal void OnFallbackTick(
                object? sender,
                EventArgs e) =>
                Resume();
        }
    }
}
