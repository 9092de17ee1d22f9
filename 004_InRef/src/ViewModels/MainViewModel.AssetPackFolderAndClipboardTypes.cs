/*
 * Holds one helper that reports whether the board's current selection is a group, plus the private
 * and internal data shapes used by asset-pack appends, linked-folder packing and scanning, stroke
 * joining, and clipboard copy. The asset-pack and linked-folder types are immutable carriers built
 * with init-only or positional members. The clipboard types are mutable property bags: an envelope
 * holds lists of items and links, and items can nest raster documents, layers and point lists.
 * Apart from the helper, these types hold data and run no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using InRef.Collaboration;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reads Board.SelectedItem once into a local, so the null check and the Kind comparison look
    /// at the same object.
    /// </summary>
    private bool IsSelectedItemGroup()
    {
        ImageItemViewModel? selected = Board.SelectedItem;
        // With no selection the answer is false, not an exception.
        if (selected == null)
        {
            return false;
        }

        return selected.Kind == ImageItemViewModel.BoardObjectKind.Group;
    }

    /// <summary>
    /// Couples a resolved asset-pack payload with its full path and an input index; Video stays
    /// null when no video descriptor is attached.
    /// </summary>
    private sealed class PreparedAssetPackPayload
    {
        public required Models.AssetLibrary.ResolvedAssetPackPayload Source { get; init; }
        public required string FullPath { get; init; }
        public required int InputIndex { get; init; }
        public VideoSourceDescriptor? Video { get; init; }
    }

    /// <summary>
    /// Describes one asset-pack append as a whole: title, description, a read-only payload list and
    /// an optional authored frame, with RequiredBoardItemCount carried as a plain required number.
    /// </summary>
    private sealed class PreparedAssetPackAppend
    {
        public required string Title { get; init; }
        public required string Description { get; init; }
        public required IReadOnlyList<PreparedAssetPackPayload> Payloads { get; init; }
        public Models.AssetLibrary.AssetPackAuthoredFrame? AuthoredFrame { get; init; }
        public required int RequiredBoardItemCount { get; init; }
    }

    /// <summary>
    /// Positional record, so captures compare by value, except the PreviewBytes array, which record
    /// equality compares by reference, not by content.
    /// </summary>
    private sealed record LinkedFolderImageCapture(
        string FullPath,
        FileStamp Stamp,
        int PixelWidth,
        int PixelHeight,
        bool IsMissing,
        bool IsUnsupported,
        string UnsupportedReason,
        byte[] PreviewBytes);

    /// <summary>
    /// Positional record naming one item by Guid together with its source path, relative path and
    /// the two packed asset ids.
    /// </summary>
    private sealed record LinkedFolderPackCaptureRequest(
        Guid ItemId,
        string SourcePath,
        string RelativePath,
        string PackedAssetId,
        string PackedPreviewAssetId);

    /// <summary>
    /// Every member is required, so the compiler rejects any object initializer that leaves one
    /// out; the snapshot mirrors an item's packed data, linked-folder data and source stamp in one
    /// immutable object.
    /// </summary>
    private sealed class LinkedFolderPackItemSnapshot
    {
        public required ImageItemViewModel Item { get; init; }
        public required string PackedAssetId { get; init; }
        public required string PackedPreviewAssetId { get; init; }
        public required string PackedOriginalName { get; init; }
        public required string PackedMimeType { get; init; }
        public required string PackedExtension { get; init; }
        public required string PackedContentHash { get; init; }
        public required string PackedSourcePathHint { get; init; }
        public required string PackedPackagePath { get; init; }
        public required string PackedPreviewMaterializedPath { get; init; }
        public required byte[] PackedOriginalBytes { get; init; }
        public required byte[] PackedPreviewBytes { get; init; }
        /// <summary>
        /// Required but nullable, so callers must assign it explicitly, even when the value is
        /// null.
        /// </summary>
        public required Guid? LinkedFolderGroupId { get; init; }
        public required string LinkedFolderRelativePath { get; init; }
        public required string Path { get; init; }
        public required FileStamp SourceStamp { get; init; }
        public required int PixelWidth { get; init; }
        public required int PixelHeight { get; init; }
        public required bool UseTiles { get; init; }
        public required bool IsMissing { get; init; }
        public required bool IsUnsupported { get; init; }
        public required string UnsupportedReason { get; init; }
    }

    /// <summary>
    /// Per-group counterpart of the item snapshot: the group view model with its linked folder
    /// path, subdirectory flag and outliner tag text.
    /// </summary>
    private sealed class LinkedFolderPackGroupSnapshot
    {
        public required ImageItemViewModel Group { get; init; }
        public required string LinkedFolderPath { get; init; }
        public required bool IncludeSubdirectories { get; init; }
        public required string OutlinerTagText { get; init; }
    }

    /// <summary>
    /// One discovered file: absolute path, path relative to the scan root, and its stamp.
    /// </summary>
    private sealed record LinkedFolderFile(string FullPath, string RelativePath, FileStamp Stamp);

    /// <summary>
    /// Only RootPath is required; a scan built with just a root reads as not authoritative, not
    /// truncated, with an empty error and an empty file list rather than nulls.
    /// </summary>
    private sealed class LinkedFolderScan
    {
        public required string RootPath { get; init; }
        public bool IsAuthoritative { get; init; }
        public bool WasTruncated { get; init; }
        public string Error { get; init; } = string.Empty;
        public IReadOnlyList<LinkedFolderFile> Files { get; init; } = Array.Empty<LinkedFolderFile>();
    }

    /// <summary>
    /// Pairs a board item with a read-only list of points.
    /// </summary>
    private sealed record StrokeJoinSegment(ImageItemViewModel Item, IReadOnlyList<Point> Points);

    /// <summary>
    /// Top-level clipboard payload; Items and Links start as empty lists, so they are never null
    /// unless a setter assigns null.
    /// </summary>
    private sealed class ClipboardSelectionEnvelope
    {
        /// <summary>
        /// Version is 2 unless a setter assigns another value.
        /// </summary>
        public int Version { get; set; } = 2;
        public List<ClipboardItem> Items { get; set; } = new();
        public List<ClipboardLink> Links { get; set; } = new();
    }

    internal sealed class ClipboardLink
    {
        /// <summary>
        /// Nullable, unlike FromId and ToId, which are plain Guids that default to Guid.Empty when
        /// unset.
        /// </summary>
        public Guid? Id { get; set; }
        public Guid FromId { get; set; }
        public byte FromPort { get; set; }
        public Guid ToId { get; set; }
        public byte ToPort { get; set; }
        public byte FromEndpointKind { get; set; }
        public byte ToEndpointKind { get; set; }
        public double FromWorldX { get; set; }
        public double FromWorldY { get; set; }
        public double ToWorldX { get; set; }
        public double ToWorldY { get; set; }
        public byte Style { get; set; }
        /// <summary>
        /// Nullable style fields leave a value unset, as distinct from zero.
        /// </summary>
        public byte? LinePattern { get; set; }
        public double? StrokeWidthPx { get; set; }
        public byte? TipStyle { get; set; }
        /// <summary>
        /// Links whose colour is never assigned keep this fixed ARGB value.
        /// </summary>
        public uint ColorArgb { get; set; } = 0xDCE6E6E6u;
    }

    internal sealed class ClipboardPointDto
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    internal sealed class ClipboardStrokePathDto
    {
        /// <summary>
        /// Nullable, so a stroke path may carry no point list at all.
        /// </summary>
        public List<ClipboardPointDto>? Points { get; set; }
    }

    /// <summary>
    /// Flat copy of a raster document: size, source name, warning, filter preset with hue,
    /// saturation and lightness, and an ordered layer list that starts empty.
    /// </summary>
    internal sealed class ClipboardRasterDocument
    {
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public string? SourceName { get; set; }
        public string? ImportWarning { get; set; }
        public byte FilterPreset { get; set; }
        public double HueDegrees { get; set; }
        public double Saturation { get; set; }
        public double Lightness { get; set; }
        public List<ClipboardRasterLayer> Layers { get; set; } = new();
    }

    internal sealed class ClipboardRasterLayer
    {
        public string? Name { get; set; }
        public bool IsLocked { get; set; }
        public byte BlendMode { get; set; }
        /// <summary>
        /// Defaults to visible at full opacity (1.0), so a layer with neither value set shows
        /// fully.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        public double Opacity { get; set; } = 1d;
        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public byte[] PngBytes { get; set; } = Array.Empty<byte>();
    }

    internal sealed partial class ClipboardItem
    {
        /// <summary>
        /// Almost every member is nullable, so one shape can carry group, gauge, video, audio,
        /// model, image, raster and text items, with unused fields left null.
        /// </summary>
        public Guid? Id { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? FolderId { get; set; }
        public byte? InteractiveStyle { get; set; }
        public bool? InteractiveIsOn { get; set; }
        public double? InteractiveGaugeValue { get; set; }
        public byte? GaugeStyle { get; set; }
        /// <summary>
        /// Gauge fields are kept as raw JsonElement values keyed by name, not bound to a typed
        /// shape.
        /// </summary>
        public Dictionary<string, JsonElement>? GaugeVoteFields { get; set; }
        public string? Name { get; set; }
        public byte? VideoSourceKind { get; set; }
        public byte? VideoProvider { get; set; }
        public byte? VideoPlaybackHostKind { get; set; }
        public string? VideoUrl { get; set; }
        public string? VideoEmbedUrl { get; set; }
        public string? VideoId { get; set; }
        public string? VideoPosterPath { get; set; }
        public string? VideoTitle { get; set; }
        public double? VideoDurationSeconds { get; set; }
        public bool? VideoAllowAutoplay { get; set; }
        public bool? VideoMuted { get; set; }
        public bool? VideoLoop { get; set; }
        public double? VideoLastPlaybackPositionSeconds { get; set; }
        public List<VideoTimestampMarker>? VideoTimestamps { get; set; }
        public byte? AudioRole { get; set; }
        public double? AudioDurationSeconds { get; set; }
        public double? AudioVolume { get; set; }
        public bool? AudioLoop { get; set; }
        public double? AudioLastPlaybackPositionSeconds { get; set; }
        public string? ModelPreviewPath { get; set; }
        public double? ModelYawDegrees { get; set; }
        public double? ModelPitchDegrees { get; set; }
        public double? ModelZoom { get; set; }
        public bool? ModelThreePointLightingEnabled { get; set; }
        public bool? ModelOrbitLightEnabled { get; set; }
        public double? ModelOrbitLightAngleDegrees { get; set; }
        public bool? ModelKeepInFrameEnabled { get; set; }
        public byte? ModelRenderMode { get; set; }
        public ModelMaterialSettings? ModelMaterial { get; set; }
        public bool? ImageTitleVisible { get; set; }
        public uint? ImageFrameArgb { get; set; }
        public double? ImageFrameThicknessPx { get; set; }
        public bool? ImageStrikeThrough { get; set; }
        public ClipboardRasterDocument? RasterDocument { get; set; }
        /// <summary>
        /// The four crop coordinates are independent nullables; nothing here checks their ranges or
        /// that they are set together.
        /// </summary>
        public double? CropU0 { get; set; }
        public double? CropV0 { get; set; }
        public double? CropU1 { get; set; }
        public double? CropV1 { get; set; }
        /// <summary>
        /// W and H are non-nullable, so an item that never sets them carries 0 for both.
        /// </summary>
        public int W { get; set; }
        public int H { get; set; }
        public string? Text { get; set; }
        public bool? IsCodeBlock { get; set; }
        public string? CodeLanguage { get; set; }
    }
}
