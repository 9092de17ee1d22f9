/*
 * Renders selected board images into one frozen bitmap, and draws and hit-tests audio cards. For a
 * join, Compose reads each source bitmap's pixel size and passes the sizes to Plan. Plan unions
 * the rotated world envelopes, picks a pixel density within fixed limits, and snaps the world
 * rectangle to whole pixels. Compose then maps that rectangle onto the bitmap's origin and draws
 * each source in Z order through DrawPixels. For audio, BoardAudioRenderer derives all card
 * rectangles from GetLayout, and drawing and both hit tests call it with the same bounds and world
 * scale, so clicks land on what was drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Joins images by drawing them into one RenderTargetBitmap whose size comes from Plan.
/// </summary>
internal static class RasterJoinRenderer
{
    /// <summary>
    /// Limit on either side of the output bitmap, in pixels, checked by Fits.
    /// </summary>
    internal const int MaximumPixelDimension = 16_384;
    /// <summary>
    /// Density is output pixels per world unit, and Plan keeps it between these two bounds.
    /// </summary>
    private const double MinimumDensity = 0.01d;
    private const double MaximumDensity = 100d;
    /// <summary>
    /// Limit on total output pixels (width times height), checked alongside the per-side limit, so
    /// 6000 x 6000 fits but 6001 x 6000 does not.
    /// </summary>
    private const double MaximumAggregatePixels = 36_000_000d;

    /// <summary>
    /// Throws ArgumentException if any entry has null Pixels, and an empty list fails inside Plan.
    /// Sizes come from the actual bitmaps, so the plan matches the pixels being drawn.
    /// </summary>
    internal static RasterJoinResult Compose(params IReadOnlyList<(ImageItemViewModel Item, BitmapSource Pixels)> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        var plannedSources = new (ImageItemViewModel, int, int)[sources.Count];
        for (var index = 0; index < sources.Count; index++)
        {
            var source = sources[index];
            if (source.Pixels is null)
            {
                throw new ArgumentException("Every joined image must have available pixels.", nameof(sources));
            }

            plannedSources[index] = (
                source.Item,
                source.Pixels.PixelWidth,
                source.Pixels.PixelHeight);
        }

        var plan = Plan(plannedSources);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var drawing = visual.RenderOpen())
        {
            // Scales world units by the density and shifts the world top-left to pixel (0,0). With
            // WorldBounds.X = 100 and density 2, world x 100 maps to 2 * 100 - 200 = 0.
            drawing.PushTransform(new MatrixTransform(
                plan.Density,
                0d,
                0d,
                plan.Density,
                -plan.WorldBounds.X * plan.Density,
                -plan.WorldBounds.Y * plan.Density));
            // Lower Z is drawn first, so higher Z ends up on top. OrderBy is stable, so equal Z
            // keeps the input order.
            foreach (var source in sources.OrderBy(source => source.Item.Z))
            {
                DrawPixels(drawing, source.Item, source.Pixels);
            }

            // Balances the PushTransform above.
            drawing.Pop();
        }

        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly
        // plan.PixelWidth by plan.PixelHeight pixels.
        var bitmap = new RenderTargetBitmap(
            plan.PixelWidth,
            plan.PixelHeight,
            96d,
            96d,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the result immutable so it can be shared across threads.
        bitmap.Freeze();

        return new RasterJoinResult(
            bitmap,
            plan.WorldBounds,
            plan.Density);
    }

    /// <summary>
    /// Works from sizes alone, so a plan needs no decoded pixels. Throws on null or empty input, on
    /// invalid items, or when the selection cannot fit even at MinimumDensity.
    /// </summary>
    internal static RasterJoinPlan Plan(IReadOnlyList<(ImageItemViewModel Item, int PixelWidth, int PixelHeight)> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0)
        {
            throw new ArgumentException("Select images or raster brush strokes to join.", nameof(sources));
        }

        // The output must contain the whole selected-image render envelope
        // (rotation included), but image-to-image spacing remains
        // unchanged. Images may be arbitrarily large and are
        // downscaled rather than rejected.
        var bounds = Rect.Empty;
        // Starting at MinimumDensity means the requested density is never below the lower bound.
        var requestedDensity = MinimumDensity;
        foreach (var source in sources)
        {
            ValidateSource(source.Item, source.PixelWidth, source.PixelHeight);
            var sourceBounds = source.Item.WorldBounds;
            var crop = GetCrop(source.Item);
            // This is the density that shows a source's cropped pixels one-to-one, taking the
            // larger axis. Example: a source 2000 px wide, with crop width 0.5, spread over 250
            // world units, needs 2000 * 0.5 / 250 = 4.
            requestedDensity = Math.Max(requestedDensity, Math.Max(
                (source.PixelWidth * crop.Width) / sourceBounds.Width,
                (source.PixelHeight * crop.Height) / sourceBounds.Height));
            var renderedBounds = sourceBounds;
            // A rotated item needs the axis-aligned box of its rect rotated about its centre, the
            // same pivot DrawPixels uses. A 100 x 50 rect rotated 90 degrees gives a 50 x 100 box
            // with the same centre.
            if (Math.Abs(source.Item.Rotation) > 0.0001)
            {
                renderedBounds = new RotateTransform(
                    source.Item.Rotation % 360d,
                    sourceBounds.X + (sourceBounds.Width * 0.5),
                    sourceBounds.Y + (sourceBounds.Height * 0.5)).TransformBounds(sourceBounds);
            }
            // Union with Rect.Empty yields the first rect, so the loop needs no special first
            // case.
            bounds.Union(renderedBounds);
        }

        if (!IsFiniteBounds(bounds))
        {
            throw new ArgumentException("The selected images have invalid board bounds.", nameof(sources));
        }

        // If the lowest density still breaks a limit, no density can work. For example, 2,000,000
        // world units wide at 0.01 needs 20,000 px, which exceeds 16,384.
        if (!Fits(bounds, MinimumDensity))
        {
            throw new InvalidOperationException(
                "The selection spans too much of the board to join. Move the images closer together or reduce their size.");
        }

        // Source resolution may be lower than viewport density. Never
        // synthesize unnecessary pixels; down-sample only when the output
        // would otherwise exceed the pixel limits.
        var density = Math.Min(MaximumDensity, requestedDensity);
        // Bisection keeps minimum fitting, which is guaranteed by the check above, and maximum not
        // fitting. Fits grows stricter as density rises, so 64 halvings converge and the result
        // always fits.
        if (!Fits(bounds, density))
        {
            var minimum = MinimumDensity;
            var maximum = density;
            for (var iteration = 0; iteration < 64; iteration++)
            {
                var midpoint = minimum + ((maximum - minimum) * 0.5d);
                if (Fits(bounds, midpoint))
                {
                    minimum = midpoint;
                }
                else
                {
                    maximum = midpoint;
                }
            }

            density = minimum;
        }

        // Ceiling covers the whole envelope, and Max(1) keeps a tiny envelope at least one pixel.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(bounds.Width * density));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(bounds.Height * density));

        // Snap the world rectangle after rounding to integral pixels. Only the
        // bottom/right edge may expand, preserving the top-left origin and the
        // source density contract.
        var worldBounds = new Rect(
            bounds.X,
            bounds.Y,
            pixelWidth / density,
            pixelHeight / density);
        // Dividing by the density or multiplying the origin for the translation in Compose can
        // overflow, so the snapped result is checked again.
        if (!IsFiniteBounds(worldBounds) ||
            !double.IsFinite(worldBounds.X * density) ||
            !double.IsFinite(worldBounds.Y * density))
        {
            throw new ArgumentException("The selected images have invalid board bounds.", nameof(sources));
        }

        return new RasterJoinPlan(
            worldBounds,
            pixelWidth,
            pixelHeight,
            density);
    }

    /// <summary>
    /// Rounds exactly as Plan does, so a density accepted here produces a bitmap within the limits.
    /// </summary>
    private static bool Fits(Rect bounds, double density)
    {
        var pixelWidth = Math.Max(1d, Math.Ceiling(bounds.Width * density));
        var pixelHeight = Math.Max(1d, Math.Ceiling(bounds.Height * density));
        return pixelWidth <= MaximumPixelDimension &&
            pixelHeight <= MaximumPixelDimension &&
            (pixelWidth * pixelHeight) <= MaximumAggregatePixels;
    }

    /// <summary>
    /// Rejects non-images, non-positive pixel sizes, non-finite or non-positive transform values,
    /// and crops outside the unit square.
    /// </summary>
    private static void ValidateSource(ImageItemViewModel item, int pixelWidth, int pixelHeight)
    {
        if (item is null || !item.IsImage || pixelWidth <= 0 || pixelHeight <= 0)
        {
            throw new ArgumentException("Every joined item must be an image with available pixels.");
        }

        if (!double.IsFinite(item.X) ||
            !double.IsFinite(item.Y) ||
            !double.IsFinite(item.Scale) ||
            item.Scale <= 0d ||
            item.PixelWidth <= 0 ||
            item.PixelHeight <= 0 ||
            !double.IsFinite(item.Rotation) ||
            !double.IsFinite(item.Opacity) ||
            !double.IsFinite(item.ImageWarp.SkewXDegrees) ||
            !double.IsFinite(item.ImageWarp.SkewYDegrees) ||
            !double.IsFinite(item.ImageWarp.PerspectiveXPercent) ||
            !double.IsFinite(item.ImageWarp.PerspectiveYPercent) ||
            !IsFiniteBounds(item.WorldBounds))
        {
            throw new ArgumentException("A selected image has invalid transform values.");
        }

        var crop = GetCrop(item);
        // Crop rects are normalized, so they must lie within 0..1 on both axes.
        if (!IsFiniteBounds(crop) || crop.X < 0 || crop.Y < 0 || crop.Right > 1 || crop.Bottom > 1)
        {
            throw new ArgumentException("A selected image has invalid crop bounds.");
        }
    }

    /// <summary>
    /// Right and Bottom are checked as well, because X + Width can overflow to infinity even when
    /// both parts are finite.
    /// </summary>
    private static bool IsFiniteBounds(Rect bounds)
    {
        return !bounds.IsEmpty &&
            bounds.Width > 0d &&
            bounds.Height > 0d &&
            double.IsFinite(bounds.X) &&
            double.IsFinite(bounds.Y) &&
            double.IsFinite(bounds.Width) &&
            double.IsFinite(bounds.Height) &&
            double.IsFinite(bounds.Right) &&
            double.IsFinite(bounds.Bottom);
    }

    /// <summary>
    /// An uncropped item is treated as the full unit rect, so density and brush code need no
    /// separate case.
    /// </summary>
    private static Rect GetCrop(ImageItemViewModel item)
    {
        if (!item.HasCrop)
        {
            return new Rect(0d, 0d, 1d, 1d);
        }

        return item.CropRectNormalized;
    }

    /// <summary>
    /// Pushes rotation, then reflection, then opacity, and pops them in reverse. Every push must be
    /// popped, or later sources would inherit this item's transform.
    /// </summary>
    private static void DrawPixels(
        DrawingContext drawing,
        ImageItemViewModel item,
        BitmapSource bitmap)
    {
        var bounds = item.WorldBounds;
        var rotated = Math.Abs(item.Rotation) > 0.0001;
        if (rotated)
        {
            // Rotates about the centre of WorldBounds, matching the envelope Plan computed.
            drawing.PushTransform(new RotateTransform(
                item.Rotation % 360d,
                bounds.X + (bounds.Width * 0.5),
                bounds.Y + (bounds.Height * 0.5)));
        }

        if (item.HasReflection)
        {
            // Pushed inside the rotation, so the reflection applies to the content before it is
            // rotated.
            drawing.PushTransform(item.CreateReflectionTransform());
        }

        drawing.PushOpacity(item.Opacity);
        if (item.ImageWarp.HasWarp)
        {
            // Keeps warped output inside the item's bounds. The Pop after the warp removes only
            // this clip.
            drawing.PushClip(new RectangleGeometry(bounds));
            ImageWarpRenderer.Draw(
                drawing,
                bitmap,
                bounds,
                GetCrop(item),
                item.ImageWarp.SkewXDegrees,
                item.ImageWarp.SkewYDegrees,
                item.ImageWarp.PerspectiveXPercent,
                item.ImageWarp.PerspectiveYPercent);
            drawing.Pop();
        }
        else if (item.HasCrop)
        {
            // Viewbox selects the normalized crop region of the bitmap, and Fill stretches that
            // region over the full bounds.
            var brush = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = GetCrop(item)
            };

            drawing.DrawRectangle(brush, null, bounds);
        }
        else
        {
            drawing.DrawImage(bitmap, bounds);
        }

        // Removes the opacity.
        drawing.Pop();
        if (item.HasReflection)
        {
            drawing.Pop();
        }

        if (rotated)
        {
            drawing.Pop();
        }
    }
}

/// <summary>
/// Draws an audio item as a card with a play button, title, status line, role chip and seek bar
/// with a waveform, and maps clicks back onto those parts.
/// </summary>
internal static class BoardAudioRenderer
{
    /// <summary>
    /// Card regions in the same coordinates as the bounds passed to GetLayout.
    /// </summary>
    private readonly record struct AudioCardLayout(
        Rect PlayButton,
        Rect SeekBar,
        Rect Content,
        Rect RoleChip);

    /// <summary>
    /// Most sizes are divided by the world scale so they stay constant once that scale is applied.
    /// At worldScale 2, a 12-unit corner radius becomes 6 world units.
    /// </summary>
    internal static void Draw(
        DrawingContext drawingContext,
        MainViewModel viewModel,
        ImageItemViewModel item,
        Rect bounds,
        double worldScale,
        double pixelsPerDip,
        Brush playButtonBackground,
        Brush playButtonBorder,
        Brush playIconBrush,
        Func<uint, Brush> getBrush)
    {
        // Clamping avoids division by zero or by a negative scale.
        var safeScale = Math.Max(0.001, worldScale);
        // The radius is also capped at 18% of the shorter side, so small cards keep a visible
        // straight edge.
        var radius = Math.Min(12d / safeScale, Math.Min(bounds.Width, bounds.Height) * 0.18d);
        var accent = item.AudioRole == AudioBoardRole.SoundEffect
            ? 0xFF35B9CEu
            : 0xFF9072F4u;

        // The border takes the accent colour while playback is active, and its width never drops
        // below 0.5.
        var border = new Pen(
            getBrush(item.IsAudioPlaybackActive ? accent : 0x804B5565u),
            Math.Max(0.75d / safeScale, 0.5d));
        border.Freeze();
        drawingContext.DrawRoundedRectangle(getBrush(0xF51B2028u), border, bounds, radius, radius);

        // The stripe is inset vertically by the corner radius so it stays off the rounded corners.
        // Max(0) handles cards shorter than two radii.
        var accentStripeWidth = Math.Min(5d / safeScale, bounds.Width * 0.025d);
        var accentStripe = new Rect(
            bounds.X,
            bounds.Y + radius,
            accentStripeWidth,
            Math.Max(0d, bounds.Height - (radius * 2d)));
        drawingContext.DrawRectangle(getBrush(accent), null, accentStripe);

        var layout = GetLayout(bounds, item, worldScale);
        // A playable item outlines the button in the accent colour. Otherwise the button uses the
        // passed border brush.
        var playPen = CreateRoundedIconPen(
            item.CanPlayAudio ? getBrush(accent) : playButtonBorder,
            Math.Max(0.9 / safeScale, 0.5));
        drawingContext.DrawRoundedRectangle(playButtonBackground, playPen, layout.PlayButton, 7d / safeScale, 7d / safeScale);
        DrawRasterIcon(
            drawingContext,
            item.IsAudioPlaying ? InRef.UI.Icons.ToolbarPause : InRef.UI.Icons.ToolbarPlay,
            layout.PlayButton,
            item.CanPlayAudio ? playIconBrush : playButtonBorder,
            safeScale);

        // The chip is skipped when GetLayout collapsed it to 1 unit or less.
        if (layout.RoleChip.Width > 1d && layout.RoleChip.Height > 1d)
        {
            drawingContext.DrawRoundedRectangle(
                getBrush(item.AudioRole == AudioBoardRole.SoundEffect ? 0x2635B9CEu : 0x269072F4u),
                null,
                layout.RoleChip,
                layout.RoleChip.Height * 0.5,
                layout.RoleChip.Height * 0.5);
            DrawText(
                drawingContext,
                item.AudioRole == AudioBoardRole.SoundEffect ? "SFX" : "MUSIC",
                layout.RoleChip,
                Math.Max(7d, 9d / safeScale),
                getBrush(accent),
                FontWeights.Bold,
                TextAlignment.Center,
                pixelsPerDip);
        }

        // The title stops 8/scale short of the role chip, or runs to the content edge when there
        // is no chip.
        var titleRight = layout.RoleChip.Width > 1d ? layout.RoleChip.X - (8d / safeScale) : layout.Content.Right;
        var titleBounds = new Rect(
            layout.Content.X,
            layout.Content.Y,
            Math.Max(1d, titleRight - layout.Content.X),
            Math.Max(1d, 24d / safeScale));
        DrawText(
            drawingContext,
            item.AudioDisplayLabel,
            titleBounds,
            Math.Max(10d, 14d / safeScale),
            getBrush(0xFFF4F6F8u),
            FontWeights.SemiBold,
            TextAlignment.Left,
            pixelsPerDip);

        var subtitleBounds = new Rect(
            layout.Content.X,
            titleBounds.Bottom + (2d / safeScale),
            Math.Max(1d, layout.Content.Width),
            Math.Max(1d, 18d / safeScale));
        // Only the item currently playing shows the live playback label. Others show their stored
        // status.
        var status = viewModel.AudioPlayback.IsActiveItem(item)
            ? viewModel.AudioPlayback.PlaybackStateLabel
            : item.AudioStatusLabel;
        // Missing or unsupported items show only the status label, with no format or duration.
        var subtitle = item.IsMissing || item.IsUnsupported
            ? item.AudioStatusLabel
            : $"{item.AudioFormatLabel}  |  {item.AudioDurationLabel}  |  {status}";
        DrawText(
            drawingContext,
            subtitle,
            subtitleBounds,
            Math.Max(8d, 10.5 / safeScale),
            getBrush(item.IsMissing || item.IsUnsupported ? 0xFFFFA66Bu : 0xFF98A2B2u),
            FontWeights.Normal,
            TextAlignment.Left,
            pixelsPerDip);

        // A collapsed seek bar means there is no room for either the waveform or the progress.
        if (layout.SeekBar.Width <= 1d)
        {
            return;
        }

        // The waveform is drawn first and rises above the seek bar, so it never covers the bar.
        DrawWaveform(drawingContext, item, layout.SeekBar, accent, worldScale, getBrush);
        drawingContext.DrawRoundedRectangle(
            getBrush(0xFF333B48u),
            null,
            layout.SeekBar,
            layout.SeekBar.Height * 0.5,
            layout.SeekBar.Height * 0.5);
        // The active item uses live progress. Others use last position over duration, clamped to
        // 0..1, so 30 s of 120 s gives 0.25. With no positive duration the progress is 0.
        var progress = viewModel.AudioPlayback.IsActiveItem(item)
            ? viewModel.AudioPlayback.Progress
            : ((item.AudioDurationSeconds.GetValueOrDefault() > 0d)
                ? Math.Clamp(
                    (item.AudioLastPlaybackPositionSeconds ?? 0d) / item.AudioDurationSeconds!.Value,
                    0d,
                    1d)
                : 0d);
        if (progress <= 0)
        {
            return;
        }

        var played = new Rect(
            layout.SeekBar.X,
            layout.SeekBar.Y,
            layout.SeekBar.Width * progress,
            layout.SeekBar.Height);
        drawingContext.DrawRoundedRectangle(getBrush(accent), null, played, played.Height * 0.5, played.Height * 0.5);
    }

    /// <summary>
    /// Returns false for non-audio or unplayable items. The result matches the drawn button when
    /// Draw received the item's WorldBounds and the same worldScale.
    /// </summary>
    internal static bool HitTestPlayButton(ImageItemViewModel item, Point worldPoint, double worldScale)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Audio || !item.CanPlayAudio)
        {
            return false;
        }

        var bounds = item.WorldBounds;
        var localPoint = item.WorldToContentPoint(worldPoint);
        return GetLayout(bounds, item, worldScale).PlayButton.Contains(localPoint);
    }

    internal static bool TryHitSeekBar(ImageItemViewModel item, Point worldPoint, double worldScale, out double fraction)
    {
        fraction = 0d;
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Audio || !item.CanPlayAudio)
        {
            return false;
        }

        var bounds = item.WorldBounds;
        var localPoint = item.WorldToContentPoint(worldPoint);
        var seekBar = GetLayout(bounds, item, worldScale).SeekBar;
        var hitBounds = seekBar;
        // The hit area grows 7/scale above and below the thin bar to make it easier to grab.
        hitBounds.Inflate(0d, 7d / Math.Max(0.001, worldScale));
        // The width check prevents division by zero below.
        if (!hitBounds.Contains(localPoint) || seekBar.Width <= 0)
        {
            return false;
        }

        // Example: a bar at X 100 with width 200, hit at x 150, gives (150 - 100) / 200 = 0.25.
        fraction = Math.Clamp((localPoint.X - seekBar.X) / seekBar.Width, 0d, 1d);
        return true;
    }

    /// <summary>
    /// The play button is a square centred on the left. The content column starts to its right and
    /// ends an inset from the right edge. The seek bar runs along the bottom, the role chip sits
    /// top-right, and the text area sits above the seek bar.
    /// </summary>
    private static AudioCardLayout GetLayout(Rect bounds, ImageItemViewModel item, double worldScale)
    {
        var safeScale = Math.Max(0.001, worldScale);
        // The inset is 14/scale, but at most 6% of the card width.
        var inset = Math.Min(14d / safeScale, bounds.Width * 0.06d);
        var chipHeight = Math.Max(1d, Math.Min(40d / safeScale, bounds.Height - (inset * 2d)));
        var chipBounds = new Rect(
            bounds.X + inset,
            bounds.Y + ((bounds.Height - chipHeight) * 0.5),
            chipHeight,
            chipHeight);

        // Prefers 9% of the card height, kept between 3/scale and 8/scale.
        var seekHeight = Math.Min(8d / safeScale, Math.Max(3d / safeScale, bounds.Height * 0.09d));
        var contentLeft = Math.Min(bounds.Right, chipBounds.Right + (14d / safeScale));
        // Keeps contentRight at or after contentLeft, so the derived widths are never negative.
        var contentRight = Math.Max(contentLeft, bounds.Right - inset);
        var seekBar = new Rect(
            contentLeft,
            bounds.Bottom - inset - seekHeight,
            Math.Max(0d, contentRight - contentLeft),
            seekHeight);
        var chipWidth = (item.AudioRole == AudioBoardRole.SoundEffect ? 72d : 50d) / safeScale;
        var chipTextHeight = Math.Min(20d / safeScale, bounds.Height * 0.20d);
        // The chip is right-aligned and narrowed to the content width when space is short.
        var roleChip = new Rect(
            Math.Max(contentLeft, contentRight - chipWidth),
            bounds.Y + inset,
            Math.Min(chipWidth, Math.Max(0d, contentRight - contentLeft)),
            chipTextHeight);
        var content = new Rect(
            contentLeft,
            bounds.Y + inset,
            Math.Max(0d, contentRight - contentLeft),
            Math.Max(0d, seekBar.Y - bounds.Y - (inset * 1.5d)));

        return new AudioCardLayout(chipBounds, seekBar, content, roleChip);
    }

    /// <summary>
    /// Draws decorative bars whose heights come from a seed per item, so the same item redraws the
    /// same pattern. String hash codes in .NET are randomized per process, so the pattern is stable
    /// only within a run.
    /// </summary>
    private static void DrawWaveform(
        DrawingContext drawingContext,
        ImageItemViewModel item,
        Rect seekBar,
        uint accent,
        double worldScale,
        Func<uint, Brush> getBrush)
    {
        if (seekBar.Width <= 2d || seekBar.Height <= 1d)
        {
            return;
        }

        var safeScale = Math.Max(0.001, worldScale);
        // Keeps the low three bytes of the accent and replaces its top byte with 0x26.
        var pen = new Pen(getBrush((accent & 0x00FFFFFFu) | 0x26000000u), Math.Max(1d / safeScale, 0.5d));
        pen.Freeze();
        var seed = item.PackedContentHash?.GetHashCode(StringComparison.Ordinal) ?? item.Id.GetHashCode();
        // Roughly one bar per 8 scaled units, clamped to 8..48. A bar 200 world units wide at
        // scale 1 gives 25 bars.
        var barCount = Math.Clamp((int)(seekBar.Width * safeScale / 8d), 8, 48);
        var top = seekBar.Y - (3d / safeScale);
        for (var index = 0; index < barCount; index++)
        {
            // unchecked lets the multiplication wrap. hash % 13 lies in -12..12, so heights range
            // from 5/scale to 17/scale.
            var hash = unchecked(seed + (index * 1103515245));
            var height = (5d + Math.Abs(hash % 13)) / safeScale;
            // Each bar sits at the centre of one of barCount equal slots.
            var x = seekBar.X + (seekBar.Width * (index + 0.5d)) / barCount;
            drawingContext.DrawLine(pen, new Point(x, top - height), new Point(x, top));
        }
    }

    /// <summary>
    /// Uses the image as an opacity mask, so the icon's shape is painted in the given brush.
    /// Returns without drawing for a null source or empty bounds.
    /// </summary>
    internal static void DrawRasterIcon(
        DrawingContext drawingContext,
        ImageSource? source,
        Rect bounds,
        Brush brush,
        double worldScale)
    {
        if (source is null || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // Keep the icon optically centred relative to the full rounded button.
        var iconSize = Math.Min(bounds.Width, bounds.Height) * 0.68;
        var iconLeft = bounds.X + ((bounds.Width - iconSize) * 0.5);
        var iconTop = bounds.Y + ((bounds.Height - iconSize) * 0.5);
        var iconBounds = new Rect(iconLeft, iconTop, iconSize, iconSize);
        var iconBrush = new ImageBrush(source)
        {
            Stretch = Stretch.Uniform,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };

        if (iconBrush.CanFreeze)
        {
            iconBrush.Freeze();
        }

        drawingContext.PushOpacityMask(iconBrush);
        drawingContext.DrawRectangle(brush, null, iconBounds);
        drawingContext.Pop();
    }

    /// <summary>
    /// Round caps and joins. The pen is frozen when possible so it can be reused cheaply.
    /// </summary>
    internal static Pen CreateRoundedIconPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        if (pen.CanFreeze)
        {
            pen.Freeze();
        }

        return pen;
    }

    /// <summary>
    /// Draws text on one FormattedText clipped to the bounds with an ellipsis, treating null as
    /// empty.
    /// </summary>
    private static void DrawText(
        DrawingContext drawingContext,
        string? text,
        Rect bounds,
        double fontSize,
        Brush brush,
        FontWeight weight,
        TextAlignment alignment,
        double pixelsPerDip)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var formattedText = new FormattedText(
            text ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            fontSize,
            brush,
            pixelsPerDip)
        {
            MaxTextWidth = Math.Max(1d, bounds.Width),
            MaxTextHeight = Math.Max(1d, bounds.Height),
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = alignment
        };

        // Centres the text vertically. Max(0) top-aligns text taller than the bounds instead of
        // shifting it upward.
        drawingContext.DrawText(
            formattedText,
            new Point(bounds.X, bounds.Y + Math.Max(0d, (bounds.Height - formattedText.Height) * 0.5d)));
    }
}
