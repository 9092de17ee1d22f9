/*
 * Declares data holders nested in MainViewModel: a flat clipboard record for a board item, the
 * result of an image import, and the set of external folders a board may reference. ClipboardItem
 * carries properties for every item kind side by side, and most of them are nullable, so an absent
 * value stays distinct from zero, false or an empty list. PureRefImportResult is init-only and
 * reports an outcome. BoardExternalReferenceAccess pairs a case-insensitive root set with a single
 * permission flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using InRef.Models;
using SharpDX.Direct3D11;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    internal sealed partial class ClipboardItem
    {
        /// <summary>
        /// Kind starts at 1 and Path at an empty string, so a freshly built item has a kind and a
        /// non-null path before any property is copied in.
        /// </summary>
        public byte Kind { get; set; } = 1;
        public string Path { get; set; } = "";
        public int? TableRows { get; set; }
        public int? TableColumns { get; set; }
        public List<string>? TableCells { get; set; }
        public bool? TableHasHeaderRow { get; set; }
        public List<TableCellFillStyleEntry>? TableCellFillStyles { get; set; }
        public List<TableCellTextStyleEntry>? TableCellTextStyles { get; set; }
        public string? IconCatalogId { get; set; }
        public uint? IconPrimaryColorArgb { get; set; }
        public uint? IconSecondaryColorArgb { get; set; }
        public uint? IconTertiaryColorArgb { get; set; }
        public List<uint>? IconPrimaryGradientArgb { get; set; }
        public List<uint>? IconSecondaryGradientArgb { get; set; }
        public List<uint>? IconTertiaryGradientArgb { get; set; }
        public bool? IconIsMonochrome { get; set; }
        public uint? IconMonoColorArgb { get; set; }
        /// <summary>
        /// TextSize and TextAlign are not nullable, so an item built without them carries 0 here
        /// rather than a missing value.
        /// </summary>
        public double TextSize { get; set; }
        public byte TextAlign { get; set; }
        public string? NoteText { get; set; }
        public bool? NoteAutoFitText { get; set; }
        public byte? NoteVerticalAlign { get; set; }
        public string? TextFontFamilyName { get; set; }
        public string? TextFontSourcePath { get; set; }
        public string? TextFontAssetId { get; set; }
        public bool? TextAutoSize { get; set; }
        public List<TextHyperlinkSpan>? TextHyperlinks { get; set; }
        public uint? TextColorArgb { get; set; }
        public bool? TextBold { get; set; }
        public bool? TextItalic { get; set; }
        public bool? TextUnderline { get; set; }
        public bool? TextStrikethrough { get; set; }
        public TextEffectStyleDto? TextEffects { get; set; }
        public bool? TextBoxEnabled { get; set; }
        public byte? TextBoxShape { get; set; }
        public uint? TextBoxBorderArgb { get; set; }
        public uint? TextBoxFillArgb { get; set; }
        /// <summary>
        /// This reuses the table-cell fill kind, so a text box background is described with the
        /// same fill options as a table cell.
        /// </summary>
        public TableCellFillKind? TextBoxFillKind { get; set; }
        public uint? TextBoxFillSecondaryArgb { get; set; }
        public double? TextBoxThicknessPx { get; set; }
        public double? TextBoxCornerRadiusPx { get; set; }
        public double? TextBoxPaddingPx { get; set; }
        public uint? TintArgb { get; set; }
        public List<uint>? GroupFillGradientArgb { get; set; }
        public byte? GroupShape { get; set; }
        public bool? GroupTitleVisible { get; set; }
        public bool? GroupAutoArrange { get; set; }
        public byte? GroupArrangementPattern { get; set; }
        public byte? GroupArrangementSpacing { get; set; }
        public byte? FlowShape { get; set; }
        public uint? FlowFillArgb { get; set; }
        public uint? FlowBorderArgb { get; set; }
        public uint? FlowTextArgb { get; set; }
        public byte? ShapePreset { get; set; }
        public uint? ShapeFillArgb { get; set; }
        public uint? ShapeBorderArgb { get; set; }
        public double? ShapeBorderWidthPx { get; set; }
        public string? ShapeGeometryData { get; set; }
        public List<ClipboardPointDto>? GroupPolygon { get; set; }
        public bool? GroupSegEnabled { get; set; }
        public byte? GroupSegMode { get; set; }
        public bool? GroupSegRectX1 { get; set; }
        public bool? GroupSegRectY1 { get; set; }
        public bool? GroupSegRectX2 { get; set; }
        public bool? GroupSegRectY2 { get; set; }
        public int? GroupSegRings1 { get; set; }
        public int? GroupSegRings2 { get; set; }
        public int? GroupSegSectors1 { get; set; }
        public int? GroupSegSectors2 { get; set; }
        public uint? GroupSegLineArgb { get; set; }
        public double? GroupSegLineWidthPx { get; set; }
        public byte? GroupSegDashStyle { get; set; }
        public uint? StrokeColorArgb { get; set; }
        public List<uint>? StrokeGradientArgb { get; set; }
        public double? StrokeWidthPx { get; set; }
        public double? StrokeSmoothing { get; set; }
        public byte? StrokeInkKind { get; set; }
        public bool? StrokeStraightLine { get; set; }
        public List<ClipboardPointDto>? StrokePoints { get; set; }
        public List<ClipboardStrokePathDto>? StrokePaths { get; set; }
        /// <summary>
        /// The placement values from X through Opacity are plain doubles, ints and bools. Scale and
        /// Opacity default to 0, not 1, so an item that never sets them holds 0 for both.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Scale { get; set; }
        public double Rotation { get; set; }
        public ImageWarpTransform ImageWarp { get; set; }
        public bool FlipHorizontal { get; set; }
        public bool FlipVertical { get; set; }
        public int Z { get; set; }
        public bool Locked { get; set; }
        public double Opacity { get; set; }
        public bool? OutlinerVisible { get; set; }
        public bool? OutlinerSelectable { get; set; }
        public bool? OutlinerPinned { get; set; }
        public bool? OutlinerExpanded { get; set; }
        public uint? OutlinerRowLabelArgb { get; set; }
        public string? OutlinerTagText { get; set; }
    }

    /// <summary>
    /// Built with init-only properties, so its values are fixed once the object initializer
    /// finishes.
    /// </summary>
    public sealed class PureRefImportResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public int AddedImageCount { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a result built without ids still yields a list of count 0
        /// rather than null.
        /// </summary>
        public IReadOnlyList<Guid> CreatedItemIds { get; init; } = Array.Empty<Guid>();
    }

    private sealed class BoardExternalReferenceAccess
    {
        /// <summary>
        /// Compares with OrdinalIgnoreCase, so roots such as C:\Refs and c:\refs count as one
        /// entry. The property cannot be reassigned, but entries can still be added to the set
        /// after construction.
        /// </summary>
        public HashSet<string> ExplicitRoots { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool AllowPersistedExternalReferences { get; init; }
    }
}
