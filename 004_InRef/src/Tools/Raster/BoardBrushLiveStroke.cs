/*
 * Records a single brush drag as a list of pointer samples and paints each segment into a
 * one-layer raster document. The document covers a pixel-aligned world rectangle, the capacity
 * bounds, at a density in pixels per world unit that is capped by a pixel budget. AddSample grows
 * the content bounds first. When the content escapes the capacity, or the density must drop,
 * Rebuild allocates a larger bitmap and then either copies the old pixels and paints only the
 * newest segment, or replays every sample. In gradient mode, dabs are painted as white coverage
 * and recoloured afterwards along the axis from the first sample to the last. CreateCommitBitmap
 * crops the result to the painted area and reports its world bounds and density.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Tools.Raster
{
    /// <summary>
    /// Composites one in-progress board-brush pointer drag into a persistent raster layer.
    /// Unlike paint guides, each dab remains in its retained bitmap.
    /// </summary>
    internal sealed class BoardBrushLiveStroke
    {
        /// <summary>
        /// Pixel budget enforced by ResolveDensity through density = sqrt(budget / world area). For
        /// a 4000 by 4000 world area this gives sqrt(8e6 / 16e6) ≈ 0.707 pixels per unit.
        /// </summary>
        private const long MaximumPixelCount = 8L * 1000L * 1000L;
        /// <summary>
        /// Extra margin around each dab, measured in pixels at the authored density and converted
        /// to world units in IncludeDabBounds.
        /// </summary>
        private const int EdgePaddingPixels = 3;
        /// <summary>
        /// Margin in pixels added on every side when the first bitmap is built.
        /// </summary>
        private const int GrowthPaddingPixels = 64;
        /// <summary>
        /// Larger margin in pixels added only on the sides that need to grow during later rebuilds,
        /// so that a long drag rebuilds rarely.
        /// </summary>
        private const int DirectionalGrowthPaddingPixels = 1024;

        /// <summary>
        /// Every sample of the drag, kept so that Rebuild can replay them all and GetGradientAxis
        /// can read the first and last points.
        /// </summary>
        private readonly List<Sample> _samples = new();
        private readonly double _authoredDensity;
        private readonly double _diameterWorld;
        private readonly uint _colorArgb;
        private readonly List<uint> _gradientArgb;
        private readonly double _opacity;
        private readonly double _hardness;
        private readonly double _flow;
        private readonly RasterBrushTipMask _tipMask;
        private readonly double _spacing;
        private readonly double _angleDegrees;
        private readonly RasterBrushDynamics _dynamics;
        /// <summary>
        /// Union of the padded dab rectangles in world coordinates, meaning the area the stroke may
        /// have touched.
        /// </summary>
        private Rect _contentBounds = Rect.Empty;
        /// <summary>
        /// World rectangle covered by the current bitmap, snapped so its edges fall on whole pixels
        /// at _density.
        /// </summary>
        private Rect _capacityBounds = Rect.Empty;
        /// <summary>
        /// Padded rectangle that _density was last resolved for, which NeedsRebuild rechecks
        /// against the budget.
        /// </summary>
        private Rect _densityBounds = Rect.Empty;
        /// <summary>
        /// Current pixels per world unit, never above _authoredDensity.
        /// </summary>
        private double _density;
        /// <summary>
        /// Replaced with a new document on every rebuild.
        /// </summary>
        private RasterDocumentViewModel _document;
        /// <summary>
        /// Accumulated by OR over the results of PaintSample.
        /// </summary>
        private bool _hasPaint;

        public BoardBrushLiveStroke(
            double authoredDensity,
            double diameterWorld,
            uint colorArgb,
            IReadOnlyList<uint> gradientArgb,
            double opacity,
            double hardness,
            double flow,
            RasterBrushTipMask tipMask,
            double spacing,
            double angleDegrees,
            RasterBrushDynamics dynamics = null)
        {
            // Clamps every input to a working range so that later divisions and alpha arithmetic
            // stay finite.
            _authoredDensity = Math.Clamp(authoredDensity, 0.01, 32.0);
            _diameterWorld = Math.Max(0.001, diameterWorld);
            _colorArgb = colorArgb;
            _gradientArgb = ColorGradientPaint.Normalize(gradientArgb);
            _opacity = Math.Clamp(opacity, 0.0, 1.0);
            _hardness = Math.Clamp(hardness, 0.0, 1.0);
            _flow = Math.Clamp(flow, 0.01, 1.0);
            _tipMask = tipMask;
            _spacing = Math.Clamp(spacing, 0.04, 2.0);
            _angleDegrees = double.IsFinite(angleDegrees) ? angleDegrees : 0.0;
            // Uses a stroke instance made from the supplied dynamics, or default dynamics when
            // none is given.
            _dynamics = dynamics?.CreateStroke() ?? new RasterBrushDynamics();
            // The first Rebuild lowers this value if the first dab's bounds exceed the budget.
            _density = _authoredDensity;
        }

        /// <summary>
        /// Stays null until at least one segment has reported paint.
        /// </summary>
        public BitmapSource Bitmap => _hasPaint ? _document?.CompositeBitmap : null;
        /// <summary>
        /// This is the whole bitmap area, which is usually larger than the painted content.
        /// </summary>
        public Rect WorldBounds => _capacityBounds;
        public bool HasPaint => _hasPaint;
        public bool UsesAssetTip => _tipMask != null;
        public bool UsesGradient => _gradientArgb is { Count: >= 2 };

        /// <summary>
        /// Without a gradient, the bitmap is stretched over the capacity bounds. With a gradient,
        /// the bitmap's alpha masks a rectangle filled with a gradient brush laid out in absolute
        /// world coordinates, because the bitmap holds only white coverage.
        /// </summary>
        public void DrawPreview(DrawingContext drawingContext)
        {
            var live = Bitmap;
            if (live == null || _capacityBounds.IsEmpty)
            {
                return;
            }

            if (_gradientArgb is not { Count: >= 2 })
            {
                drawingContext.DrawImage(live, _capacityBounds);
                return;
            }

            var alpha = new ImageBrush(live) { Stretch = Stretch.Fill };
            // The mask brush is frozen only when both the bitmap and the brush allow it.
            if (live.IsFrozen && alpha.CanFreeze) alpha.Freeze();
            GetGradientAxis(_capacityBounds, out var start, out var end);
            var paint = ColorGradientPaint.CreateBrush(
                _gradientArgb,
                start,
                end,
                BrushMappingMode.Absolute);
            drawingContext.PushOpacityMask(alpha);
            drawingContext.DrawRectangle(paint, null, _capacityBounds);
            drawingContext.Pop();
        }

        /// <summary>Returns a lightweight preview that preserves source-over spacing instead of
        /// retaining one document command per interpolated dab.</summary>
        public BitmapSource CreatePreviewBitmap()
        {
            var live = Bitmap;
            if (live == null || _gradientArgb is not { Count: >= 2 })
            {
                return live;
            }

            // Converting to Bgra32 guarantees that bytes 0 to 3 of each pixel are blue, green, red
            // and alpha, which ApplyGradient relies on.
            var source = live.Format == PixelFormats.Bgra32
                ? live
                : new FormatConvertedBitmap(live, PixelFormats.Bgra32, null, 0);
            var stride = checked(source.PixelWidth * 4);
            var pixels = new byte[checked(stride * source.PixelHeight)];
            source.CopyPixels(pixels, stride, 0);
            ApplyGradient(pixels, source.PixelWidth, source.PixelHeight, stride, _capacityBounds);
            var preview = BitmapSource.Create(
                source.PixelWidth,
                source.PixelHeight,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            preview.Freeze();
            return preview;
        }

        public void AddSample(Point world, double pressure)
        {
            // Pressure is clamped here, so every stored sample has a pressure between 0.01 and 1.
            _samples.Add(new Sample(world, Math.Clamp(pressure, 0.01, 1.0)));
            // Content bounds must include the new dab before NeedsRebuild compares them with the
            // capacity.
            IncludeDabBounds(world);
            // Rebuild paints the new sample itself, either as the single newest segment after a
            // copy or as part of a full replay, so painting again here would double it.
            if (NeedsRebuild())
            {
                Rebuild();
                return;
            }

            // On the second sample, the capacity is extended toward the direction of motion, and
            // that rebuild paints the segment. If the motion is under one pixel, the code falls
            // through and paints normally.
            if (_samples.Count == 2 && TryReserveForwardCapacity())
            {
                return;
            }

            // Paints the segment from the previous sample to the new one.
            _hasPaint |= PaintSample(_samples.Count - 1);
        }

        /// <summary>
        /// Crops the capacity bitmap to the content bounds. Returns null, with empty world bounds,
        /// when nothing was painted or when the cropped area has no visible alpha.
        /// </summary>
        public BitmapSource CreateCommitBitmap(out Rect worldBounds, out double density)
        {
            using var timing = ColdStrokeTiming.Measure("Brush.CommitBitmap");
            worldBounds = Rect.Empty;
            density = _density;
            if (!_hasPaint || _document == null || _capacityBounds.IsEmpty)
            {
                return null;
            }

            var live = _document.CompositeBitmap;
            if (live.Format != PixelFormats.Bgra32) live = new FormatConvertedBitmap(live, PixelFormats.Bgra32, null, 0);
            var sourceWidth = live.PixelWidth;
            var sourceHeight = live.PixelHeight;
            // Converts the content bounds into a pixel rectangle relative to the capacity origin,
            // kept inside the bitmap and at least one pixel in size. For example, with content
            // left 10.2, capacity left 10 and density 2, floor(0.4) gives pixel 0.
            var left = Math.Clamp((int)Math.Floor((_contentBounds.Left - _capacityBounds.Left) * _density), 0, sourceWidth - 1);
            var top = Math.Clamp((int)Math.Floor((_contentBounds.Top - _capacityBounds.Top) * _density), 0, sourceHeight - 1);
            var right = Math.Clamp((int)Math.Ceiling((_contentBounds.Right - _capacityBounds.Left) * _density), left + 1, sourceWidth);
            var bottom = Math.Clamp((int)Math.Ceiling((_contentBounds.Bottom - _capacityBounds.Top) * _density), top + 1, sourceHeight);
            var width = right - left;
            var height = bottom - top;
            var stride = checked(width * 4);
            var pixels = new byte[checked(stride * height)];
            live.CopyPixels(new Int32Rect(left, top, width, height), pixels, stride, 0);
            var painted = false;
            // Scans only the alpha bytes, at offsets 3, 7, 11 and so on.
            for (var index = 3; index < pixels.Length; index += 4)
            {
                if (pixels[index] != 0)
                {
                    painted = true;
                    break;
                }
            }

            if (!painted)
            {
                return null;
            }

            // Rebuilt from the integer pixel rectangle, so these bounds can be slightly larger
            // than _contentBounds.
            worldBounds = new Rect(
                _capacityBounds.X + left / _density,
                _capacityBounds.Y + top / _density,
                width / _density,
                height / _density);
            if (_gradientArgb is { Count: >= 2 })
            {
                // The crop's bounds are used only as a fallback axis; when the first and last
                // samples differ, the gradient still runs between them.
                ApplyGradient(pixels, width, height, stride, worldBounds);
            }

            var bitmap = BitmapSource.Create(
                width,
                height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            bitmap.Freeze();
            density = _density;
            return bitmap;
        }

        private void IncludeDabBounds(Point point)
        {
            // Worked example: diameter 10, a round tip, scatter 0 and authored density 2 give a
            // half size of 10 × 0.5 + 3 / 2 = 6.5, so the dab rectangle is 13 by 13.
            var edgePadding = EdgePaddingPixels / _authoredDensity;
            // Asset tips use the larger factor √0.5 ≈ 0.707 of the diameter instead of 0.5.
            var maxDabs = _tipMask == null ? 0.5 : Math.Sqrt(0.5);
            var dynamicsPadding = _diameterWorld * (maxDabs + _dynamics.Scatter) + edgePadding;
            var dab = new Rect(
                point.X - dynamicsPadding,
                point.Y - dynamicsPadding,
                dynamicsPadding * 2.0,
                dynamicsPadding * 2.0);
            if (_contentBounds.IsEmpty)
            {
                _contentBounds = dab;
                return;
            }

            _contentBounds.Union(dab);
        }

        private bool NeedsRebuild()
        {
            // A rebuild is needed for the first sample, when no document exists yet, and whenever
            // the content has escaped the capacity.
            if (_document == null || _capacityBounds.IsEmpty ||
                !Contains(_capacityBounds, _contentBounds))
            {
                return true;
            }

            // Density can only shrink as the bounds grow, so a rebuild is also forced when the
            // bounds the present density was resolved for would now exceed the pixel budget. The
            // small tolerance keeps floating-point noise from triggering a rebuild on every sample.
            return ResolveDensity(_densityBounds) + 0.0001 < _density;
        }

        /// <summary>
        /// Uses the first two samples as the drag direction. Motion shorter than one pixel at the
        /// current density reserves nothing.
        /// </summary>
        private bool TryReserveForwardCapacity()
        {
            var direction = _samples[1].World - _samples[0].World;
            if (direction.Length * _density < 1.0)
            {
                return false;
            }

            Rebuild(direction);
            return true;
        }

        /// <summary>
        /// Builds a new bitmap that covers the old capacity plus the content, with padding on the
        /// chosen sides. Old pixels are kept by copying when possible; otherwise all samples are
        /// repainted.
        /// </summary>
        private void Rebuild(Vector? forwardDirection = null)
        {
            using var timing = ColdStrokeTiming.Measure("Brush.GrowBitmap");
            var previous = _document;
            var previousBounds = _capacityBounds;
            var previousDensity = _density;
            var paintedBefore = _hasPaint;
            var initialWorkspace = _capacityBounds.IsEmpty;
            // The first build pads all four sides. Later rebuilds pad only the sides the content
            // crossed.
            var extend = new
            {
                Left = initialWorkspace || _contentBounds.Left < _capacityBounds.Left,
                Top = initialWorkspace || _contentBounds.Top < _capacityBounds.Top,
                Right = initialWorkspace || _contentBounds.Right > _capacityBounds.Right,
                Bottom = initialWorkspace || _contentBounds.Bottom > _capacityBounds.Bottom,
            };
            // Adds the sides that face the forward direction. Both axes are extended when neither
            // component is below 0.75 of the other. For example, (10, -8) extends right and top,
            // while (10, -5) extends only right.
            if (!initialWorkspace && forwardDirection is Vector forward)
            {
                var horizontalMagnitude = Math.Abs(forward.X);
                var verticalMagnitude = Math.Abs(forward.Y);
                if (horizontalMagnitude >= verticalMagnitude * 0.75)
                {
                    extend = new
                    {
                        Left = extend.Left || forward.X < 0.0,
                        Top = extend.Top,
                        Right = extend.Right || forward.X > 0.0,
                        Bottom = extend.Bottom,
                    };
                }

                if (verticalMagnitude >= horizontalMagnitude * 0.75)
                {
                    extend = new
                    {
                        Left = extend.Left,
                        Top = extend.Top || forward.Y < 0.0,
                        Right = extend.Right,
                        Bottom = extend.Bottom || forward.Y > 0.0,
                    };
                }
            }

            // Keeps the old capacity inside the new bounds so its pixels can be copied without
            // clipping.
            var requiredBounds = initialWorkspace ? _contentBounds : Rect.Union(_capacityBounds, _contentBounds);
            // Density is resolved before padding so that the pixel margin can be converted into
            // world units, then resolved again after padding because the larger area may lower it
            // further.
            var density = ResolveDensity(requiredBounds);
            var growthPadding = initialWorkspace ? GrowthPaddingPixels : DirectionalGrowthPaddingPixels;
            // The padding is at least one diameter. For example, at density 2 a later rebuild pads
            // by max(10, 1024 / 2) = 512 world units for a 10-unit brush.
            var padding = Math.Max(_diameterWorld, growthPadding / density);
            var left = requiredBounds.Left - (extend.Left ? padding : 0.0);
            var top = requiredBounds.Top - (extend.Top ? padding : 0.0);
            var right = requiredBounds.Right + (extend.Right ? padding : 0.0);
            var bottom = requiredBounds.Bottom + (extend.Bottom ? padding : 0.0);
            requiredBounds = new Rect(left, top, right - left, bottom - top);
            _density = ResolveDensity(requiredBounds);
            _densityBounds = requiredBounds;
            _capacityBounds = AlignToPixels(
                requiredBounds,
                _density,
                out var width,
                out var height);
            // A fresh zeroed buffer starts fully transparent.
            var pixels = new byte[checked(width * height * 4)];
            var previousLayer = previous?.ActiveLayer;
            var copiedPixels = previousLayer != null && TryCopyExistingPixels(
                previousLayer,
                previousBounds,
                previousDensity,
                pixels,
                width,
                height);
            var layer = new RasterLayerViewModel(Guid.NewGuid(), "Live Brush Stroke", width, height, pixels);
            _document = new RasterDocumentViewModel(width, height, new[] { layer }, "Live Brush Stroke");
            // After a copy, the old paint and the dynamics state carry over, so only the newest
            // segment is painted.
            if (copiedPixels)
            {
                _hasPaint = paintedBefore;
                _hasPaint |= PaintSample(_samples.Count - 1);
                return;
            }

            // When a copy is not possible, for example after a density change, the whole stroke is
            // replayed from reset dynamics at the new density.
            _hasPaint = false;
            _dynamics.Reset();
            for (var index = 0; index < _samples.Count; index++)
            {
                _hasPaint |= PaintSample(index);
            }
        }

        /// <summary>
        /// A copy works only if the density is unchanged within 0.0001, the old origin falls on a
        /// whole-pixel offset within 0.001, and the whole old layer fits inside the new buffer.
        /// Rows are then copied one by one at that offset.
        /// </summary>
        private bool TryCopyExistingPixels(
            RasterLayerViewModel previousLayer,
            Rect previousBounds,
            double previousDensity,
            byte[] destination,
            int destinationWidth,
            int destinationHeight)
        {
            if (previousBounds.IsEmpty ||
                !double.IsFinite(previousDensity) ||
                Math.Abs(previousDensity - _density) > 0.0001)
            {
                return false;
            }

            var offsetX = (previousBounds.Left - _capacityBounds.Left) * _density;
            var offsetY = (previousBounds.Top - _capacityBounds.Top) * _density;
            var left = (int)Math.Round(offsetX);
            var top = (int)Math.Round(offsetY);
            if (Math.Abs(offsetX - left) > 0.001 ||
                Math.Abs(offsetY - top) > 0.001 ||
                left < 0 ||
                top < 0 ||
                left + previousLayer.PixelWidth > destinationWidth ||
                top + previousLayer.PixelHeight > destinationHeight)
            {
                return false;
            }

            var sourceStride = checked(previousLayer.PixelWidth * 4);
            var destinationStride = checked(destinationWidth * 4);
            for (var row = 0; row < previousLayer.PixelHeight; row++)
            {
                Buffer.BlockCopy(
                    previousLayer.Pixels,
                    row * sourceStride,
                    destination,
                    (row + top) * destinationStride + left * 4,
                    sourceStride);
            }

            return true;
        }

        /// <summary>
        /// Paints from the previous sample to this one in pixel coordinates. The first sample is
        /// painted as a zero-length segment at its own point.
        /// </summary>
        private bool PaintSample(int index)
        {
            if (_document == null || index < 0 || index >= _samples.Count)
            {
                return false;
            }

            var sample = _samples[index];
            var previous = index == 0 ? sample : _samples[index - 1];
            // For example, diameter 10, density 2 and pressure 0.5 with pressure size on give a
            // width of 10 pixels. The reference width is always the unscaled 20.
            return _document.PaintSegment(
                ToPixel(previous.World),
                ToPixel(sample.World),
                _diameterWorld * _density *
                    (_dynamics.PressureSize ? Math.Clamp(sample.Pressure, 0.1, 1.0) : 1.0),
                ResolveColor(sample.Pressure),
                false,
                _hardness,
                _flow,
                _tipMask,
                _spacing,
                _angleDegrees,
                null,
                1.0,
                directUpdate: true,
                dynamics: _dynamics,
                referenceWidth: _diameterWorld * _density);
        }

        /// <summary>
        /// For example, with capacity x 100 and density 2, world x 105 maps to pixel x 10.
        /// </summary>
        private Point ToPixel(Point world)
        {
            return new Point(
                (world.X - _capacityBounds.X) * _density,
                (world.Y - _capacityBounds.Y) * _density);
        }

        /// <summary>
        /// Gradient mode paints opaque white so that only the alpha carries coverage. Alpha is the
        /// authored alpha times opacity times optional pressure, and it is kept at least 1. For
        /// example, 255 × 0.5 × 0.4 gives 51.
        /// </summary>
        private uint ResolveColor(double pressure)
        {
            var source = _gradientArgb is { Count: >= 2 } ? uint.MaxValue : _colorArgb;
            var authoredAlpha = (source >> 24) & 255u;
            var alpha = (byte)Math.Clamp(
                Math.Round(authoredAlpha / 255.0 * _opacity *
                    (_dynamics.PressureOpacity ? Math.Clamp(pressure, 0.01, 1.0) : 1.0) * 255.0),
                1.0,
                255.0);
            return ((uint)alpha << 24) | (source & 0x00FFFFFFu);
        }

        /// <summary>
        /// Recolours each visible pixel by projecting its world centre onto the gradient axis,
        /// where progress = dot(p − start, axis) / |axis|².
        /// </summary>
        private void ApplyGradient(byte[] pixels, int width, int height, int stride, Rect worldBounds)
        {
            if (_gradientArgb is not { Count: >= 2 })
            {
                return;
            }

            GetGradientAxis(worldBounds, out var start, out var end);
            var axis = end - start;
            var axisLengthSquared = Math.Max(1e-6, axis.LengthSquared);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var index = y * stride + x * 4;
                    var alpha = pixels[index + 3];
                    if (alpha == 0)
                    {
                        continue;
                    }

                    var point = new Point(
                        worldBounds.X + (x + 0.5) / _density,
                        worldBounds.Y + (y + 0.5) / _density);
                    var progress = Vector.Multiply(point - start, axis) / axisLengthSquared;
                    var color = ColorGradientPaint.SampleArgb(_gradientArgb, progress);
                    pixels[index] = (byte)color;
                    pixels[index + 1] = (byte)(color >> 8);
                    pixels[index + 2] = (byte)(color >> 16);
                    // Multiplies the coverage by the gradient's alpha with rounding. For example,
                    // coverage 200 and gradient alpha 128 give (25600 + 127) / 255 = 100.
                    pixels[index + 3] = (byte)((alpha * ((color >> 24) & 255u) + 127u) / 255u);
                }
            }
        }

        /// <summary>
        /// Runs from the first sample to the last. Missing endpoints, or endpoints closer than
        /// 0.001 world units, fall back to a horizontal line through the middle of the bounds that
        /// is at least one unit long.
        /// </summary>
        private void GetGradientAxis(Rect fallbackBounds, out Point start, out Point end)
        {
            start = _samples.Count > 0
                ? _samples[0].World
                : new Point(fallbackBounds.Left, fallbackBounds.Top + fallbackBounds.Height * 0.5);
            end = _samples.Count > 1
                ? _samples[^1].World
                : new Point(fallbackBounds.Right, fallbackBounds.Top + fallbackBounds.Height * 0.5);
            if ((end - start).LengthSquared < 1e-6)
            {
                start = new Point(fallbackBounds.Left, fallbackBounds.Top + fallbackBounds.Height * 0.5);
                end = new Point(Math.Max(fallbackBounds.Left + 1.0, fallbackBounds.Right), start.Y);
            }
        }

        /// <summary>
        /// Takes the smallest of the authored density, 100000 pixels per side, and the pixel
        /// budget, then clamps it to between 0.01 and the authored density. Bounds with no positive
        /// area keep the authored density.
        /// </summary>
        private double ResolveDensity(Rect bounds)
        {
            var density = _authoredDensity;
            if (bounds.Width > 0.0 && bounds.Height > 0.0)
            {
                density = Math.Min(density, 100000.0 / bounds.Width);
                density = Math.Min(density, 100000.0 / bounds.Height);
                density = Math.Min(
                    density,
                    Math.Sqrt(MaximumPixelCount / (bounds.Width * bounds.Height)));
            }

            return Math.Clamp(double.IsFinite(density) ? density : 0.01, 0.01, _authoredDensity);
        }

        /// <summary>
        /// Snaps each edge outward to a multiple of 1 / density. For example, bounds from 0.3 to
        /// 5.1 at density 2 become 0 to 5.5, which is 11 pixels wide.
        /// </summary>
        private static Rect AlignToPixels(
            Rect bounds,
            double density,
            out int width,
            out int height)
        {
            var left = Math.Floor(bounds.Left * density) / density;
            var top = Math.Floor(bounds.Top * density) / density;
            var right = Math.Ceiling(bounds.Right * density) / density;
            var bottom = Math.Ceiling(bounds.Bottom * density) / density;
            width = Math.Max(1, (int)Math.Ceiling((right - left) * density));
            height = Math.Max(1, (int)Math.Ceiling((bottom - top) * density));
            return new Rect(left, top, width / density, height / density);
        }

        /// <summary>
        /// Edges may touch: sharing an edge still counts as contained.
        /// </summary>
        private static bool Contains(Rect outer, Rect inner)
        {
            return outer.Left <= inner.Left && outer.Top <= inner.Top &&
                   outer.Right >= inner.Right && outer.Bottom >= inner.Bottom;
        }

        private readonly record struct Sample(Point World, double Pressure);
    }
}
