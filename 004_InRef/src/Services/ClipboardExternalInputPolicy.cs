/*
 * Screens clipboard and drag-drop input before it reaches storage. It covers dropped file paths,
 * native clipboard JSON payloads, and images fetched from URLs or inline data. A dropped path is
 * kept only after a purely textual check and then a Win32 drive-type query on its root both
 * succeed. Native payloads are walked item by item, with running totals of geometry points and
 * raster PNG bytes shared across the whole payload. Items from an outside source have their source
 * references cleared in place. The download service handles inline data first, then unwraps search
 * URLs, then tries resolved candidates for pin URLs or the URL itself, and it deletes every file
 * it writes unless the decoder check accepts it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using InRef.Models;
using static InRef.ViewModels.BoardLinkViewModel;
using SkiaSharp;

namespace InRef.Services
{
    /// <summary>
    /// Centralizes decoded external input before it authorizes storage or side effects.
    /// Syntax validation refuses ambiguous or malformed input.
    /// </summary>
    internal static class ClipboardExternalInputPolicy
    {
        /// <summary>
        /// These are internal so other types can share them, as ClipboardImageDownloadService does
        /// with MaximumDownloadedImageBytes; 64 * 1024 * 1024 is 67,108,864.
        /// </summary>
        internal const int MaximumNativeClipboardJsonChars = 64 * 1024 * 1024;
        internal const int MaximumClipboardTextChars = 1024 * 1024;
        internal const int MaximumClipboardHtmlChars = 4 * 1024 * 1024;
        /// <summary>
        /// MaximumClipboardGeometryPoints (131,072) is both the largest single point collection and
        /// the running total across every item of one payload.
        /// </summary>
        internal const int MaximumClipboardItems = 512;
        internal const int MaximumClipboardLinks = 2_048;
        internal const int MaximumClipboardGeometryPoints = 128 * 1024;
        internal const int MaximumFileDropCount = 256;
        /// <summary>
        /// MaximumPathChars (4,096) also caps names, titles, tag text, group polygon point counts
        /// and hyperlink counts in the item check, and MaximumFileDropCount (256) caps stroke paths
        /// per item.
        /// </summary>
        internal const int MaximumPathChars = 4_096;
        internal const int MaximumUrlChars = 8_192;
        /// <summary>
        /// 64 MiB (67,108,864 bytes) bounds both remote downloads and decoded inline base64
        /// payloads in the download service.
        /// </summary>
        internal const long MaximumDownloadedImageBytes = 64 * 1024 * 1024;
        internal const int MaximumRedirects = 5;
        /// <summary>
        /// MaximumResponseHeadersLengthKb (64) is also used as the character limit for an item's
        /// CodeLanguage.
        /// </summary>
        internal const int MaximumResponseHeadersLengthKb = 64;

        /// <summary>
        /// With these options, System.Text.Json throws a JsonException when the JSON being
        /// deserialized nests deeper than 32 levels.
        /// </summary>
        internal static readonly System.Text.Json.JsonSerializerOptions ClipboardJsonOptions =
            new()
            {
                MaxDepth = 32
            };

        /// <summary>
        /// The private limits are 16,384 chars for URLs and hyperlink targets, 32,767 for
        /// serialized paths, and 100,000 table cells. Raster layers may total 50,331,648 PNG bytes
        /// per payload, and every world coordinate must lie within ±1e9.
        /// </summary>
        private const int MaximumClipboardStringChars = 16 * 1024;
        private const int MaximumSerializedPathChars = 32 * 1024 - 1;
        private const int MaximumClipboardTableCells = 100_000;
        private const int MaximumClipboardRasterBytes = 48 * 1024 * 1024;
        private const double MaximumClipboardCoordinate = 1_000_000_000d;

        /// <summary>
        /// These are the accepted Win32 GetDriveType return codes. Any other code, such as unknown
        /// 0, no-root 1 or network 4, makes TryNormalizeLocalFileDropPath fail.
        /// </summary>
        private const uint DriveRemovable = 2;
        private const uint DriveFixed = 3;
        private const uint DriveCdRom = 5;
        private const uint DriveRamdisk = 6;

        /// <summary>
        /// SetLastError is false, so no Win32 error is captured; a result outside the accepted
        /// codes is simply treated as a rejection.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern uint GetDriveType(string rootPathName);

        /// <summary>
        /// Returns only an explicit, newly materialized drive-root path. Network, UNC, device, relative,
        /// and alternate-data-stream syntax are rejected before OS metadata is consulted.
        /// </summary>
        internal static bool TryNormalizeLocalFileDropPath(string? candidate, out string normalized)
        {
            // The syntax check runs first and guarantees normalized starts with a drive letter, a
            // colon and a separator, so normalized[..3] is a root such as C:\ for the drive-type
            // query.
            if (!TryNormalizeLocalFileDropPathSyntax(candidate, out normalized))
                return false;

            try
            {
                if (IsAllowedLocalDriveType(GetDriveType(normalized[..3])))
                    return true;
            }
            catch
            {
                // Deliberately closed below. A caller must not retain an unverified path.
            }

            // Both the rejected-type path and the exception path land here, so the out value is
            // emptied in either case.
            normalized = string.Empty;
            return false;
        }

        /// <summary>
        /// Validates and newly materializes an explicit drive-root path.
        /// </summary>
        internal static bool TryNormalizeLocalFileDropPathSyntax(string? candidate, out string normalized)
        {
            // normalized is set empty up front so every early false return leaves it empty.
            normalized = string.Empty;
            // Tracing C:\Users\a.png: it is not blank, is under 4,096 chars, has no surrounding
            // whitespace and is at least 4 chars. It has a letter, colon and separator, no later
            // colon and no wildcard or quote character, so it passes. C:a.png fails the separator
            // test. C:\f.txt:s fails the later-colon test, because the search starts at index 2
            // and so skips the drive colon.
            if (string.IsNullOrWhiteSpace(candidate) ||
                candidate!.Length > MaximumPathChars ||
                !string.Equals(candidate, candidate.Trim(), StringComparison.Ordinal) ||
                candidate.Length < 4 ||
                !char.IsAsciiLetter(candidate[0]) ||
                candidate[1] != ':' ||
                candidate[2] is not ('\\' or '/') ||
                candidate.StartsWith(@"\\", StringComparison.Ordinal) ||
                candidate.StartsWith("//", StringComparison.Ordinal) ||
                candidate.IndexOf(':', 2) >= 0 ||
                candidate.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                return false;
            }

            // Both separators split components, and every component must pass IsSafePathComponent.
            // A doubled or trailing separator yields an empty component, so C:\a\\b and C:\a\ are
            // rejected, as is any . or .. segment.
            var components = candidate[3..].Split(['\\', '/'], StringSplitOptions.None);
            if (components.Length == 0 || Array.Exists(components, component => !IsSafePathComponent(component)))
                return false;

            try
            {
                // GetFullPath converts forward slashes to backslashes, so the result's length and
                // root are checked again. The root must still be the same drive letter, in either
                // case, followed by the directory separator; C:/x normalizes to C:\x and matches
                // C:\.
                normalized = Path.GetFullPath(candidate);
                if (normalized.Length > MaximumPathChars ||
                    normalized.StartsWith(@"\\", StringComparison.Ordinal) ||
                    !string.Equals(normalized[..3], $"{char.ToUpperInvariant(candidate[0])}:{Path.DirectorySeparatorChar}",
                        StringComparison.OrdinalIgnoreCase))
                {
                    normalized = string.Empty;
                    return false;
                }
                return true;
            }
            catch
            {
                // GetFullPath can throw on input it cannot normalize; any exception becomes a
                // plain rejection with an empty out value.
                normalized = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// This is a thin delegation, so clipboard callers reach URL validation through this class
        /// while PublicHttpFetchPolicy applies the rules.
        /// </summary>
        internal static bool TryValidatePublicHttpUri(string? candidate, out Uri? uri)
        {
            return PublicHttpFetchPolicy.TryValidateUri(candidate, out uri);
        }

        /// <summary>
        /// Only the removable, fixed, CD-ROM and RAM-disk codes pass.
        /// </summary>
        internal static bool IsAllowedLocalDriveType(uint driveType) =>
            driveType is DriveRemovable or DriveFixed or DriveCdRom or DriveRamdisk;

        internal static bool IsPublicAddress(System.Net.IPAddress address) =>
            PublicHttpFetchPolicy.IsPublicAddress(address);

        /// <summary>
        /// Validates native custom-clipboard JSON before it is used. Items from external sources
        /// have their source paths removed.
        /// </summary>
        internal static bool TryNormalizeNativeClipboardPayload(
            List<InRef.ViewModels.MainViewModel.ClipboardItem>? items,
            List<InRef.ViewModels.MainViewModel.ClipboardLink>? links,
            bool allowInternalPaths,
            out List<InRef.ViewModels.MainViewModel.ClipboardItem> normalizedItems,
            out List<InRef.ViewModels.MainViewModel.ClipboardLink> normalizedLinks)
        {
            // The out lists start as new empty lists, so a false return never hands back the
            // caller's lists.
            normalizedItems = [];
            normalizedLinks = [];
            // items must be non-null and hold 1 to 512 entries. A null links list passes here and
            // is replaced by an empty list below, while more than 2,048 links fails.
            if (items is not { Count: > 0 and <= MaximumClipboardItems } ||
                links is { Count: > MaximumClipboardLinks })
            {
                return false;
            }

            // These running totals are shared by every item through ref parameters, so the caps
            // apply to the whole payload. For example, two items with 70,000 stroke points each
            // pass on their own, but the second pushes the total to 140,000 and fails.
            int geometryPointCount = 0;
            long rasterByteCount = 0;
            foreach (var item in items)
            {
                // Each item is bounds-checked before its sources are cleared, and clearing changes
                // the item object itself. If a later item fails, the method still returns false
                // after earlier items have already been cleared.
                if (item is null || !IsClipboardItemWithinBounds(item, ref geometryPointCount, ref rasterByteCount))
                    return false;
                // Source fields are kept only when the caller passes allowInternalPaths; otherwise
                // path, asset and video fields are wiped.
                if (!allowInternalPaths)
                    QuarantineExternalClipboardSources(item);
            }

            links ??= [];
            foreach (var link in links)
            {
                // Links need finite coordinates within ±1e9. Optional pattern and tip values must
                // be defined enum members after casting, and an optional stroke width must lie
                // between 0.5 and 16.
                if (link is null ||
                    !IsFiniteCoordinate(link.FromWorldX) ||
                    !IsFiniteCoordinate(link.FromWorldY) ||
                    !IsFiniteCoordinate(link.ToWorldX) ||
                    !IsFiniteCoordinate(link.ToWorldY) ||
                    (link.LinePattern is { } linePattern && !Enum.IsDefined((ArrowLinePattern)linePattern)) ||
                    (link.StrokeWidthPx is { } strokeWidth && !IsFinite(strokeWidth, 0.5, 16d)) ||
                    (link.TipStyle is { } tipStyle && !Enum.IsDefined((ArrowTipStyle)tipStyle)))
                {
                    return false;
                }
            }

            // The same list instances are returned, carrying any in-place clearing done above.
            normalizedItems = items;
            normalizedLinks = links;
            return true;
        }

        /// <summary>
        /// Returns false at the first out-of-range field. Strings are checked for length and
        /// embedded NUL, doubles for finiteness and range, and point collections add their counts
        /// to the shared total.
        /// </summary>
        private static bool IsClipboardItemWithinBounds(
            InRef.ViewModels.MainViewModel.ClipboardItem item,
            ref int geometryPointCount,
            ref long rasterByteCount)
        {
            // Kind must be 1 to 17, and width and height 0 to 1,000,000. In the warp and effects
            // lines, && binds tighter than ||, so those limits apply only when the object is
            // present.
            if (item.Kind is < 1 or > 17 ||
                item.W is < 0 or > 1_000_000 ||
                item.H is < 0 or > 1_000_000 ||
                !IsFiniteCoordinate(item.X) ||
                !IsFiniteCoordinate(item.Y) ||
                !IsFinite(item.Scale, 0d, 10_000d) ||
                !IsFinite(item.Rotation, -1_000_000d, 1_000_000d) ||
                item.ImageWarp is { } warp && !warp.IsWithinSerializationLimits() ||
                !IsFinite(item.Opacity, 0d, 1d) ||
                !IsBounded(item.Path, MaximumSerializedPathChars) ||
                !IsBounded(item.ModelPreviewPath, MaximumSerializedPathChars) ||
                !IsModelMaterialWithinBounds(item.ModelMaterial) ||
                !IsBounded(item.VideoPosterPath, MaximumSerializedPathChars) ||
                !IsBounded(item.TextFontSourcePath, MaximumSerializedPathChars) ||
                !IsBounded(item.Name, MaximumPathChars) ||
                !IsBounded(item.Text, MaximumClipboardTextChars) ||
                !IsBounded(item.NoteText, MaximumClipboardTextChars) ||
                !IsBounded(item.CodeLanguage, MaximumResponseHeadersLengthKb) ||
                !IsBounded(item.VideoUrl, MaximumClipboardStringChars) ||
                !IsBounded(item.VideoEmbedUrl, MaximumClipboardStringChars) ||
                !IsBounded(item.VideoId, 1024) ||
                !IsBounded(item.VideoTitle, MaximumPathChars) ||
                !IsBounded(item.TextFontFamilyName, 1024) ||
                !IsBounded(item.TextFontAssetId, 1024) ||
                !IsBounded(item.IconCatalogId, 1024) ||
                !IsBounded(item.OutlinerTagText, MaximumPathChars) ||
                !IsBounded(item.ShapeGeometryData, 512 * 1024) ||
                !IsFinite(item.TextSize, 0d, 100_000d) ||
                !IsNullableFinite(item.VideoDurationSeconds, 0d, 100_000_000d) ||
                !IsNullableFinite(item.VideoLastPlaybackPositionSeconds, 0d, 100_000_000d) ||
                !IsNullableFinite(item.AudioDurationSeconds, 0d, 100_000_000d) ||
                !IsNullableFinite(item.AudioVolume, 0d, 10d) ||
                !IsNullableFinite(item.AudioLastPlaybackPositionSeconds, 0d, 100_000_000d) ||
                !IsNullableFinite(item.ModelYawDegrees, -1_000_000d, 1_000_000d) ||
                !IsNullableFinite(item.ModelPitchDegrees, -1_000_000d, 1_000_000d) ||
                !IsNullableFinite(item.ModelZoom, 0d, 10_000d) ||
                !IsNullableFinite(item.ModelOrbitLightAngleDegrees, -1_000_000d, 1_000_000d) ||
                item.ModelRenderMode is > 3 or < 0 ||
                !IsNullableFinite(item.ImageFrameThicknessPx, 0d, 100_000d) ||
                !IsNullableFinite(item.TextBoxThicknessPx, 0d, 100_000d) ||
                !IsNullableFinite(item.TextBoxCornerRadiusPx, 0d, 100_000d) ||
                !IsNullableFinite(item.TextBoxPaddingPx, 0d, 100_000d) ||
                item.TextBoxShape is < 0 or > 11 ||
                item.TextEffects is { } effects && !effects.IsWithinSerializationLimits() ||
                !IsNullableFinite(item.ShapeBorderWidthPx, 0d, 100_000d) ||
                !IsNullableFinite(item.GroupSegLineWidthPx, 0d, 100_000d) ||
                !IsNullableFinite(item.StrokeWidthPx, 0d, 100_000d) ||
                !IsNullableFinite(item.StrokeSmoothing, 0d, 1d) ||
                !IsNormalized(item.CropU0) ||
                !IsNormalized(item.CropV0) ||
                !IsNormalized(item.CropU1) ||
                !IsNormalized(item.CropV1) ||
                !ValidatePoints(item.GroupPolygon, MaximumPathChars, ref geometryPointCount) ||
                !ValidatePoints(item.StrokePoints, MaximumClipboardGeometryPoints, ref geometryPointCount) ||
                item.StrokePaths is { Count: > MaximumFileDropCount } ||
                !ValidateStrokePaths(item.StrokePaths, ref geometryPointCount) ||
                item.TableRows is not null and not (>= 0 and <= 1000) ||
                item.TableColumns is not null and not (>= 0 and <= 1000) ||
                (item.TableRows.HasValue && item.TableColumns.HasValue &&
                 (long)item.TableRows.Value * item.TableColumns.Value > MaximumClipboardTableCells) ||
                item.TableCells is { Count: > MaximumClipboardTableCells } ||
                item.TableCellFillStyles is { Count: > MaximumClipboardTableCells } ||
                item.TableCellTextStyles is { Count: > MaximumClipboardTableCells } ||
                item.TableCells?.Any(cell => !IsBounded(cell, 64 * 1024)) == true ||
                item.TableCellTextStyles?.Any(style =>
                    style is null || !IsBounded(style.FontFamilyName, 1024)) == true ||
                item.TextHyperlinks is { Count: > MaximumPathChars } ||
                item.TextHyperlinks?.Any(span =>
                    span is null ||
                    span.Start < 0 ||
                    span.Length < 0 ||
                    (long)span.Start + span.Length > (item.Text?.Length ?? 0) ||
                    !IsBounded(span.Target, MaximumClipboardStringChars)) == true)
            {
                // Table size is multiplied as a long so it cannot overflow: 300 by 300 gives
                // 90,000 cells and passes, while 1,000 by 1,000 gives 1,000,000 and fails. A
                // hyperlink span must end inside Text, so with a 10-character text, Start 8 and
                // Length 3 end at 11 and fail; a null Text counts as length 0.
                return false;
            }

            // Raster sides must be 1 to 32,768 pixels and the area at most 268,435,456. So 16,384
            // by 16,384 passes exactly while 32,768 by 32,768 fails, and layers must number 1 to
            // 128.
            if (item.RasterDocument is { } raster &&
                (raster.PixelWidth is < 1 or > 32 * 1024 ||
                 raster.PixelHeight is < 1 or > 32 * 1024 ||
                 (long)raster.PixelWidth * raster.PixelHeight > 256L * 1024 * 1024 ||
                 !IsBounded(raster.SourceName, MaximumPathChars) ||
                 !IsBounded(raster.ImportWarning, MaximumClipboardStringChars) ||
                 raster.Layers is not { Count: > 0 and <= 128 }))
            {
                return false;
            }

            // Layers are checked in a second pass so their count is already known to be within
            // range before iterating.
            if (item.RasterDocument is { } rasterForLayers)
            {
                foreach (var layer in rasterForLayers.Layers)
                {
                    if (layer is null ||
                        !IsBounded(layer.Name, MaximumPathChars) ||
                        !IsFinite(layer.Opacity, 0d, 1d) ||
                        layer.PngBytes is null)
                    {
                        return false;
                    }

                    // PNG byte lengths accumulate across every layer of every item. The
                    // 50,331,648-byte cap is tested after each addition, so checking stops at the
                    // first layer that crosses it.
                    rasterByteCount += layer.PngBytes.Length;
                    if (rasterByteCount > MaximumClipboardRasterBytes)
                        return false;
                }
            }

            // The result re-reads the shared total after all of this item's point collections have
            // been added.
            return geometryPointCount <= MaximumClipboardGeometryPoints;
        }

        /// <summary>
        /// Clears the fields that can name a local file, packed asset or video source, so pasted
        /// outside content keeps its geometry and styling without those references. Path becomes an
        /// empty string while the others become null.
        /// </summary>
        private static void QuarantineExternalClipboardSources(
            InRef.ViewModels.MainViewModel.ClipboardItem item)
        {
            item.Path = string.Empty;
            item.ModelPreviewPath = null;
            if (item.ModelMaterial is not null)
            {
                // The material is replaced by its Clone result before clearing, so
                // ClearExternalPaths and ClearPackedAssetIds act on that new object rather than on
                // the instance the item held before.
                item.ModelMaterial = item.ModelMaterial.Clone();
                item.ModelMaterial.ClearExternalPaths();
                item.ModelMaterial.ClearPackedAssetIds();
            }
            item.VideoPosterPath = null;
            item.TextFontSourcePath = null;
            item.TextFontAssetId = null;
            item.VideoUrl = null;
            item.VideoEmbedUrl = null;
            item.VideoId = null;
            item.VideoSourceKind = null;
            item.VideoProvider = null;
            item.VideoPlaybackHostKind = null;
        }

        /// <summary>
        /// A null material passes. Otherwise names, texture paths and asset ids are checked for
        /// length and NUL, parallax depth must be finite within 0 to 0.25, steps must be 4 to 64,
        /// and HasValidSurfaceResponse decides the rest.
        /// </summary>
        private static bool IsModelMaterialWithinBounds(InRef.Models.ModelMaterialSettings? material)
        {
            return material is null ||
                (IsBounded(material.Name, MaximumPathChars) &&
                 IsBounded(material.BaseColorPath, MaximumSerializedPathChars) &&
                 IsBounded(material.NormalPath, MaximumSerializedPathChars) &&
                 IsBounded(material.HeightPath, MaximumSerializedPathChars) &&
                 IsBounded(material.RoughnessPath, MaximumSerializedPathChars) &&
                 IsBounded(material.MetallicPath, MaximumSerializedPathChars) &&
                 IsBounded(material.EmissivePath, MaximumSerializedPathChars) &&
                 IsBounded(material.OpacityPath, MaximumSerializedPathChars) &&
                 IsBounded(material.AmbientOcclusionPath, MaximumSerializedPathChars) &&
                 IsBounded(material.BaseColorAssetId, MaximumPathChars) &&
                 IsBounded(material.NormalAssetId, MaximumPathChars) &&
                 IsBounded(material.HeightAssetId, MaximumPathChars) &&
                 IsBounded(material.RoughnessAssetId, MaximumPathChars) &&
                 IsBounded(material.MetallicAssetId, MaximumPathChars) &&
                 IsBounded(material.EmissiveAssetId, MaximumPathChars) &&
                 IsBounded(material.OpacityAssetId, MaximumPathChars) &&
                 IsBounded(material.AmbientOcclusionAssetId, MaximumPathChars) &&
                 double.IsFinite(material.ParallaxDepth) &&
                 material.ParallaxDepth is >= 0 and <= 0.25 &&
                 material.ParallaxSteps is >= 4 and <= 64 &&
                 material.HasValidSurfaceResponse());
        }

        /// <summary>
        /// A null collection passes. Each path must be non-null, and its Points may hold up to
        /// 131,072 points, but every path draws from the same payload-wide total.
        /// </summary>
        private static bool ValidateStrokePaths(
            IEnumerable<InRef.ViewModels.MainViewModel.ClipboardStrokePathDto?>? paths,
            ref int totalPointCount)
        {
            if (paths is null)
                return true;
            foreach (var path in paths)
            {
                if (path is null || !ValidatePoints(path.Points, MaximumClipboardGeometryPoints, ref totalPointCount))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Null collections pass. The count is added to the total before the per-point check, so a
        /// collection that overflows the total fails without its points being inspected; for
        /// example, 130,000 already counted plus 2,000 gives 132,000 against 131,072.
        /// </summary>
        private static bool ValidatePoints(
            IReadOnlyCollection<InRef.ViewModels.MainViewModel.ClipboardPointDto>? points,
            int perCollectionLimit,
            ref int totalPointCount)
        {
            if (points is null)
                return true;
            if (points.Count > perCollectionLimit)
                return false;
            totalPointCount += points.Count;
            return totalPointCount <= MaximumClipboardGeometryPoints &&
                   points.All(point => point is not null &&
                                       IsFiniteCoordinate(point.X) &&
                                       IsFiniteCoordinate(point.Y));
        }

        /// <summary>
        /// A coordinate must be finite and within ±1,000,000,000.
        /// </summary>
        private static bool IsFiniteCoordinate(double value) =>
            IsFinite(value, -MaximumClipboardCoordinate, MaximumClipboardCoordinate);

        /// <summary>
        /// double.IsFinite rejects NaN and both infinities, so the range comparisons only ever see
        /// real numbers.
        /// </summary>
        private static bool IsFinite(double value, double minimum, double maximum) =>
            double.IsFinite(value) && value >= minimum && value <= maximum;

        /// <summary>
        /// A null value means the optional field is absent and passes.
        /// </summary>
        private static bool IsNullableFinite(double? value, double minimum, double maximum) =>
            value is null || IsFinite(value.Value, minimum, maximum);

        private static bool IsNormalized(double? value) =>
            value is null || IsFinite(value.Value, 0d, 1d);

        /// <summary>
        /// Null passes, and a string with an embedded NUL character is rejected regardless of
        /// length.
        /// </summary>
        private static bool IsBounded(string? value, int maximumChars) =>
            value is null || (value.Length <= maximumChars && value.IndexOf('\0') < 0);

        /// <summary>
        /// Rejects components Windows handles specially: empty, dot segments, names over 255 chars,
        /// a trailing space or dot, reserved punctuation including colon, and any control
        /// character.
        /// </summary>
        private static bool IsSafePathComponent(string component)
        {
            if (string.IsNullOrEmpty(component) ||
                component is "." or ".." ||
                component.Length > 255 ||
                component.EndsWith(' ') ||
                component.EndsWith('.') ||
                component.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|', ':' }) >= 0 ||
                Array.Exists(component.ToCharArray(), char.IsControl))
            {
                return false;
            }

            // Reserved device names are compared on the part before the first dot, so nul.txt and
            // CON.tar.gz are rejected while CONFIG is allowed.
            var stem = component.Split('.', 2)[0];
            return !stem.Equals("CON", StringComparison.OrdinalIgnoreCase) &&
                   !stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) &&
                   !stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) &&
                   !stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) &&
                   !stem.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) &&
                   !stem.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) &&
                   !stem.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase) &&
                   !IsNumberedDevice(stem, "COM") &&
                   !IsNumberedDevice(stem, "LPT");
        }

        /// <summary>
        /// Matches exactly one digit from 1 to 9 after the prefix, so COM1 and lpt9 match while
        /// COM0 and COM10 do not.
        /// </summary>
        private static bool IsNumberedDevice(string value, string prefix) =>
            value.Length == prefix.Length + 1 &&
            value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
            value[^1] is >= '1' and <= '9';
    }

    internal static partial class ClipboardImageDownloadService
    {
        internal static HttpClient CreateHttpClient()
        {
            var client = PublicHttpFetchTransport.CreateHttpClient(TimeSpan.FromSeconds(25));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("InRef-Desktop/1.0");
            client.DefaultRequestHeaders.Accept.ParseAdd(
                "image/webp,image/png,image/jpeg,image/gif,image/bmp;q=0.9,*/*;q=0.1");
            return client;
        }

        internal static bool AreAllResolvedAddressesPublic(IReadOnlyCollection<System.Net.IPAddress> addresses)
        {
            return PublicHttpFetchPolicy.AreAllResolvedAddressesPublic(addresses);
        }

        /// <summary>
        /// Materializes an external remote image only after the shared fetch transport has proven a public
        /// destination, constrained response, and decodable bitmap.
        /// </summary>
        internal static async Task<string?> TryDownloadAsync(
            HttpClient client,
            string url,
            string destinationDirectory,
            CancellationToken cancellationToken)
        {
            // Inline data images are handled before any URL rewriting or network request, so this
            // branch never calls the HTTP transport.
            if (BrowserImageClipboardParser.TryGetInlineImage(url, out var inlineMediaType, out var inlineBase64))
            {
                // Browsers copy viewer-authored data URLs as inert document content, but the frozen clipboard
                // object is truthfully labeled local application data and may have no retrievable HTML.
                // InRef must stage these pixels through the same bounded decoder used for remote images.
                return await TryStageInlineImageAsync(
                    inlineMediaType,
                    inlineBase64,
                    destinationDirectory,
                    cancellationToken).ConfigureAwait(false);
            }

            // The unwrapped URL replaces the original for both the pin check and the direct
            // download below.
            if (BrowserImageClipboardParser.TryUnwrapSearchImageUrl(url, out var unwrappedUrl))
                url = unwrappedUrl;

            // A copied Pinterest pin is a SPA that ships full-resolution CDN URLs in its cached API response
            // (the public SPA path fails and bounces to a login redirect). Resolve the pin to its highest-res
            // image first. Each candidate re-validates through the shared public-origin barrier, so a malicious
            // captured URL can never steer the downloader to an internal host.
            if (PinterestPinImageResolver.IsPinUrl(url))
            {
                // Candidates are tried in the order the resolver returns them, and the first
                // accepted file wins. If none is accepted, or cancellation stops the loop, the
                // method returns null without downloading the pin URL itself.
                foreach (var resolved in await PinterestPinImageResolver.TryResolveAsync(
                             client,
                             url,
                             destinationDirectory,
                             cancellationToken).ConfigureAwait(false))
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    var resolvedImage = await TryDownloadImageAsync(
                        client,
                        resolved,
                        destinationDirectory,
                        cancellationToken).ConfigureAwait(false);
                    if (resolvedImage is not null)
                        return resolvedImage;
                }
                return null;
            }

            // Any other URL goes straight through the same download-and-verify path.
            return await TryDownloadImageAsync(client, url, destinationDirectory, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A case-insensitive set handed to the transport as the allowed response media types;
        /// image/jpg is listed alongside image/jpeg.
        /// </summary>
        private static readonly HashSet<string> AcceptedImageMediaTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "image/jpeg",
            "image/jpg",
            "image/png",
            "image/webp",
            "image/gif",
            "image/bmp"
        };

        /// <summary>
        /// The transport receives the byte cap, the media-type set and a file-name factory. The
        /// factory turns the response media type into a unique WebDrop_ name with a UTC timestamp
        /// and a 32-digit hex GUID. A null result means no file path came back.
        /// </summary>
        private static async Task<string?> TryDownloadImageAsync(
            HttpClient client,
            string url,
            string destinationDirectory,
            CancellationToken cancellationToken)
        {
            var result = await PublicHttpFetchTransport.TryDownloadAsync(
                client,
                url,
                ClipboardExternalInputPolicy.MaximumDownloadedImageBytes,
                AcceptedImageMediaTypes,
                mediaType => Path.Combine(
                    destinationDirectory,
                    $"WebDrop_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{MapImageExtension(mediaType)}"),
                cancellationToken).ConfigureAwait(false);
            if (result is null)
                return null;

            // accepted starts false, so the finally block deletes the file on rejection and also
            // when the check throws or is cancelled.
            var accepted = false;
            try
            {
                accepted = await IsSafeDownloadedImageAsync(result.FilePath, cancellationToken)
                    .ConfigureAwait(false);
                return accepted ? result.FilePath : null;
            }
            finally
            {
                if (!accepted)
                {
                    try
                    {
                        File.Delete(result.FilePath);
                    }
                    catch
                    {
                        // A file that cannot be removed is left behind.
                    }
                }
            }
        }

        /// <summary>
        /// Writes the pixels of an inline data image to the destination and keeps the file only when
        /// the bounded decoder accepts it, the same check a downloaded image passes.
        /// </summary>
        private static async Task<string?> TryStageInlineImageAsync(
            string mediaType,
            string base64,
            string destinationDirectory,
            CancellationToken cancellationToken)
        {
            byte[] bytes;
            try
            {
                // Surrounding whitespace is trimmed first, and malformed base64 returns null
                // before anything is written.
                bytes = Convert.FromBase64String(base64.Trim());
            }
            catch (FormatException)
            {
                return null;
            }
            // An empty decode, or one over 67,108,864 bytes, returns null with no file created.
            if (bytes.Length == 0 || bytes.Length > ClipboardExternalInputPolicy.MaximumDownloadedImageBytes)
                return null;

            // Uses the same naming scheme as downloads, with MapImageExtension mapping the
            // declared media type.
            var path = Path.Combine(
                destinationDirectory,
                $"WebDrop_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{MapImageExtension(mediaType)}");
            var accepted = false;
            try
            {
                // The directory is created before writing. A failed or cancelled write still runs
                // the finally block, which tries to remove any partial file, and the exception
                // then propagates to the caller.
                Directory.CreateDirectory(destinationDirectory);
                await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
                accepted = await IsSafeDownloadedImageAsync(path, cancellationToken).ConfigureAwait(false);
                return accepted ? path : null;
            }
            finally
            {
                if (!accepted)
                {
                    // Delete failures are ignored here, as they are for downloaded files.
                    try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Both staging paths call this on the written file. It passes 65,535 and the shared 64 MiB
        /// byte cap to BoundedImageIngressPolicy.IsSafeDecodedImageAsync and returns its verdict
        /// unchanged.
        /// </summary>
        internal static Task<bool> IsSafeDownloadedImageAsync(
            string path,
            CancellationToken cancellationToken)
        {
            return BoundedImageIngressPolicy.IsSafeDecodedImageAsync(
                path,
                cancellationToken,
                65_535,
                ClipboardExternalInputPolicy.MaximumDownloadedImageBytes);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so any other string, including null, yields .img.
        /// </summary>
        private static string MapImageExtension(string? mediaType) => mediaType switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            _ => ".img"
        };

    }
}
