/*
 * Draws the image, video and model cards on the board canvas: title bars with text colours chosen
 * for contrast, placeholders, the video play badge, cropped bitmaps, custom frames and strike
 * marks. DrawItem is the entry point. It first tries TryDrawRetainedImageItem, which renders a
 * plain image item into a per-item DrawingGroup held in _imageItemDrawingCache and replays it. Any
 * other item falls through to DrawItemCore. While a cached drawing is built,
 * _suppressSelectionRendering is set, so selection frames are drawn live on top of the replay and
 * never baked into it. GetVideoPlayBadgeRectWorld supplies the badge geometry to both drawing and
 * hit testing, so the two always agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using InRef.Controls;

using DrawingPoint = System.Windows.Point;
using DrawingSize = System.Windows.Size;
using InRef.Overlays;
using InRef.ViewModels;
using WinMouseButton = System.Windows.Input.MouseButton;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Paints a bar across the top of the card with the title-bar height. The two flags let a
    /// caller draw the background and the text in separate passes.
    /// </summary>
    private void DrawImageTitleBar(DrawingContext dc, MainViewModel vm, ImageItemViewModel item, Rect cardBounds,
        bool drawBackground = true,
        bool drawText = true)
    {
        // Converts an sRGB channel to linear light for the relative-luminance formula. For
        // example, 255 gives c = 1 and so 1.0, and 10 gives c ≈ 0.0392, which is at or below
        // 0.04045, so the result is c / 12.92 ≈ 0.00303.
        static double SrgbToLinear(byte v)
        {
            var c = v / 255.0;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // Weights the linear channels by how bright each appears, so white gives 1.0 and black
        // gives 0.
        static double Luminance(Color c)
        {
            var r = SrgbToLinear(c.R);
            var g = SrgbToLinear(c.G);
            var b = SrgbToLinear(c.B);
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }

        // Gives the contrast ratio regardless of argument order, from 1 for identical colours up
        // to (1 + 0.05) / (0 + 0.05) = 21 for white against black.
        static double Contrast(Color a, Color b)
        {
            var l1 = Luminance(a);
            var l2 = Luminance(b);
            var hi = Math.Max(l1, l2);
            var lo = Math.Min(l1, l2);
            return (hi + 0.05) / (lo + 0.05);
        }

        // A height of zero or less means title bars are off, and nothing is drawn.
        var barH = GetImageTitleBarHeightWorld();
        if (barH <= 0)
            return;

        var bar = new Rect(cardBounds.X, cardBounds.Y, cardBounds.Width, barH);
        // The item's frame colour replaces the theme background only when frames are enabled and
        // the ARGB is non-zero, because zero is the "no custom frame" value.
        var bg = GetThemeBrush("Brush.Board.PopupBg", _fallbackImageTitleBg);
        if (vm.ImageFramesEnabled && item.ImageFrameArgb != 0)
            bg = GetArgbBrush(item.ImageFrameArgb);

        if (drawBackground)
        {
            if (vm.ImageRoundedCorners)
            {
                // The radius is capped at 6, at half the bar width and at the bar height. For a
                // 100×20 bar, r = min(6, min(50, 20)) = 6. DrawRoundedRectangle rounds all four
                // corners, so the rectangle drawn next repaints everything below y + r and squares
                // off the bottom corners where the bar meets the image.
                var r = Math.Max(0.0, Math.Min(6.0, Math.Min(bar.Width * 0.5, bar.Height)));
                dc.DrawRoundedRectangle(bg, null, bar, r, r);
                if (bar.Height > r)
                    dc.DrawRectangle(bg, null, new Rect(bar.X, bar.Y + r, bar.Width, bar.Height - r));
            }
            else
            {
                dc.DrawRectangle(bg, null, bar);
            }
        }

        // Callers that want only the background stop here, before any text work.
        if (!drawText)
            return;

        // Null or whitespace labels fall back to the literal "Image".
        var title = item.ImageLabel ?? "";
        if (string.IsNullOrWhiteSpace(title))
            title = "Image";

        double padX = ImageTitleBarPadXWorld, padY = ImageTitleBarPadYWorld;
        // Width and height are clamped at zero because System.Windows.Rect rejects negative sizes,
        // and a card narrower than twice the padding would otherwise throw.
        var textRect = new Rect(bar.X + padX, bar.Y + padY, Math.Max(0, bar.Width - padX * 2), Math.Max(0, bar.Height - padY * 2));

        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        var fontSize = ImageTitleFontSizeWorld;

        var textBrush = GetThemeBrush("Brush.Board.PopupText", _fallbackImageTitleText);
        // The contrast check runs only on a solid background, because another brush has no single
        // colour to measure. In that case the theme text brush is used as is.
        var bgBrush = bg as SolidColorBrush;
        if (bgBrush is not null)
        {
            var white = Color.FromRgb(255, 255, 255);
            var black = Color.FromRgb(0, 0, 0);
            // Picks whichever of white or black contrasts more with the background. On a tie,
            // white wins.
            var accessible = Contrast(white, bgBrush.Color) >= Contrast(black, bgBrush.Color)
                ? GetArgbBrush(0xFFFFFFFF)
                : GetArgbBrush(0xFF000000);

            if (textBrush is SolidColorBrush sb)
            {
                // The theme text colour is kept only if it reaches a 4.5:1 ratio against the
                // background. Below that, or when the text brush is not solid, the better of white
                // or black is used.
                if (Contrast(sb.Color, bgBrush.Color) < 4.5)
                    textBrush = accessible;
            }
            else
            {
                textBrush = accessible;
            }
        }

        var solidTextBrush = textBrush as SolidColorBrush;
        // A text colour whose R+G+B sum is at most 384 counts as dark and gets a half-transparent
        // white shadow, and lighter text gets a stronger black one. Black text (sum 0) gets
        // 0x80FFFFFF, and white text (sum 765) gets 0xA0000000. A non-solid text brush also gets
        // the white shadow.
        var shadowArgb = solidTextBrush is null || solidTextBrush.Color.R + solidTextBrush.Color.G + solidTextBrush.Color.B <= 384
            ? 0x80FFFFFFu
            : 0xA0000000u;
        var shadowBrush = GetArgbBrush(shadowArgb);
        // GetMediaTitleText returns both the foreground text and the shadow text, laid out for the
        // padded box.
        var textEntry = GetMediaTitleText(item, title, fontSize, textRect.Width, textRect.Height,
            textBrush, shadowBrush, pixelsPerDip);
        var textToDraw = textEntry.Foreground;
        var shadow = textEntry.Shadow;
        // Centres the text vertically in the padded box. If the text is taller than the box, the
        // offset is clamped to zero so the text starts at the top instead of rising above the bar.
        var renderPos = new Point(textRect.X, textRect.Y + Math.Max(0, (textRect.Height - textToDraw.Height) * 0.5));
        // The shadow is drawn first, one unit down and right, so the foreground covers it.
        dc.DrawText(shadow, new Point(renderPos.X + 1, renderPos.Y + 1));
        dc.DrawText(textToDraw, renderPos);
    }

    /// <summary>
    /// A simpler title bar for video cards. It always uses the theme background, with no frame
    /// colour and no rounded corners. It passes no shadow brush and makes no contrast check. The
    /// label falls back from the display label to the provider label and then to "Video".
    /// </summary>
    private void DrawVideoTitleBar(DrawingContext dc, MainViewModel vm, ImageItemViewModel item, Rect cardBounds)
    {
        var barH = GetImageTitleBarHeightWorld();
        if (barH <= 0)
            return;

        var bar = new Rect(cardBounds.X, cardBounds.Y, cardBounds.Width, barH);
        var bg = GetThemeBrush("Brush.Board.PopupBg", _fallbackImageTitleBg);
        dc.DrawRectangle(bg, null, bar);

        var title = item.VideoDisplayLabel;
        if (string.IsNullOrWhiteSpace(title))
            title = item.VideoProviderLabel;
        if (string.IsNullOrWhiteSpace(title))
            title = "Video";

        double padX = ImageTitleBarPadXWorld, padY = ImageTitleBarPadYWorld;
        var textRect = new Rect(bar.X + padX, bar.Y + padY, Math.Max(0, bar.Width - padX * 2), Math.Max(0, bar.Height - padY * 2));
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        var fontSize = ImageTitleFontSizeWorld;
        var proof = GetThemeBrush("Brush.Board.PopupText", _fallbackImageTitleText);
        var textEntry = GetMediaTitleText(item, title, fontSize, textRect.Width, textRect.Height,
            proof, null, pixelsPerDip);
        var textToDraw = textEntry.Foreground;
        var renderPos = new Point(textRect.X, textRect.Y + Math.Max(0, (textRect.Height - textToDraw.Height) * 0.5));
        dc.DrawText(textToDraw, renderPos);
    }

    /// <summary>
    /// Fills the model card with a dark colour and centres a "Preview unavailable" message. Sizes
    /// are divided by WorldScale, floored at 0.001 to avoid dividing by zero, so they stay about
    /// the same on screen. The font never drops below 10 world units.
    /// </summary>
    private void DrawModelPlaceholder(DrawingContext dc, ImageItemViewModel item, Rect imageBounds)
    {
        dc.DrawRectangle(GetArgbBrush(0xFF1C1F26), null, imageBounds);
        var renderScale = Math.Max(0.001, WorldScale);
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        var unavailableText = new FormattedText(
            "Preview unavailable",
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"),
            Math.Max(10, 15.0 / renderScale),
            GetArgbBrush(0xDDFFFFFF),
            pixelsPerDip)
        {
            MaxTextWidth = Math.Max(0, imageBounds.Width - 24 / renderScale),
            TextAlignment = TextAlignment.Center,
            Trimming = TextTrimming.CharacterEllipsis
        };
        dc.DrawText(unavailableText, new Point(
            imageBounds.X + ImageTitleFontSizeWorld / renderScale,
            imageBounds.Y + (imageBounds.Height - unavailableText.Height) * 0.5));
    }

    /// <summary>
    /// The half-size of the centred badge is the larger of 10 screen-scaled units and 12% of the
    /// card's shorter side. For a 200×100 card at scale 1, that is max(10, 12) = 12, giving a 24×24
    /// badge. The provider label, or "Video" if there is none, is inset 8 scaled units from the
    /// bottom-left corner.
    /// </summary>
    private void DrawVideoPlaceholder(DrawingContext dc, ImageItemViewModel item, Rect imageBounds)
    {
        var chrome = GetThemeBrush("Brush.Board.PopupBg", _fallbackImageTitleBg);
        dc.DrawRectangle(chrome, null, imageBounds);
        var renderScale = Math.Max(0.001, WorldScale);
        var badgeSize = Math.Max(10.0 / renderScale, Math.Min(imageBounds.Width, imageBounds.Height) * 0.12);
        var center = new Point(imageBounds.X + imageBounds.Width * 0.5, imageBounds.Y + imageBounds.Height * 0.5);
        var badgeRect = new Rect(center.X - badgeSize, center.Y - badgeSize, badgeSize * 2.0, badgeSize * 2.0);
        var graySoft = GetThemeBrush("Brush.PanelBg2", _fallbackImageTitleBg);
        var grayLine = GetThemeBrush("Brush.BorderSoft", _fallbackImageTitleText);
        var grayText = GetThemeBrush("Brush.Icon", _fallbackImageTitleText);
        var outlinePen = BoardAudioRenderer.CreateRoundedIconPen(grayLine, Math.Max(0.75 / renderScale, 0.5));
        dc.DrawRoundedRectangle(graySoft, outlinePen, badgeRect, 6.0 / renderScale, 6.0 / renderScale);
        BoardAudioRenderer.DrawRasterIcon(dc, InRef.UI.Icons.ToolbarPlay, badgeRect, grayText, renderScale);

        var label = string.IsNullOrWhiteSpace(item.VideoProviderLabel) ? "Video" : item.VideoProviderLabel;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        var labelText = new FormattedText(
            label,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"),
            Math.Max(10, 14.0 / renderScale),
            GetThemeBrush("Brush.TextMuted", _fallbackImageTitleText),
            pixelsPerDip)
        {
            MaxTextWidth = Math.Max(0, imageBounds.Width - 16 / renderScale),
            Trimming = TextTrimming.CharacterEllipsis
        };
        var labelPos = new Point(
            imageBounds.X + 8 / renderScale,
            imageBounds.Bottom - labelText.Height - 8 / renderScale);
        dc.DrawText(labelText, labelPos);
    }

    /// <summary>
    /// Centres a badge whose width is min(64 / scale, 42% of width) and whose height is min(42 /
    /// scale, 36% of height). At scale 1, a 400×300 card gives 64×42 and a 100×100 card gives
    /// 42×36.
    /// </summary>
    private Rect GetVideoPlayBadgeRectWorld(Rect imageBounds)
    {
        var renderScale = Math.Max(0.001, WorldScale);
        var width = Math.Min(64.0 / renderScale, imageBounds.Width * 0.42);
        var height = Math.Min(42.0 / renderScale, imageBounds.Height * 0.36);
        return new Rect(imageBounds.X + (imageBounds.Width - width) * 0.5, imageBounds.Y + (imageBounds.Height - height) * 0.5, width, height);
    }

    /// <summary>
    /// Only a playable video that is present and supported can be hit. The badge rect is
    /// axis-aligned in the item's unrotated bounds, so a rotated item's point is first turned by
    /// the negative rotation around the card centre. Rotations of 0.0001 degrees or less count as
    /// none.
    /// </summary>
    private bool TryHitVideoPlayBadge(ImageItemViewModel item, Point world)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Video || item.IsMissing || item.IsUnsupported || !item.CanPlayVideo)
            return false;

        var bounds = item.WorldBounds;
        var badge = GetVideoPlayBadgeRectWorld(bounds);
        if (Math.Abs(item.Rotation) > 0.0001)
        {
            var center = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
            world = RotatePointAround(world, center, -item.Rotation);
        }

        return badge.Contains(world);
    }

    private void DrawVideoPlayBadge(DrawingContext dc, Rect imageBounds)
    {
        var badgeRect = GetVideoPlayBadgeRectWorld(imageBounds);
        var renderScale = Math.Max(0.001, WorldScale);
        var outlinePen = BoardAudioRenderer.CreateRoundedIconPen(GetThemeBrush("Brush.BorderSoft", _fallbackImageTitleText), Math.Max(0.75 / renderScale, 0.5));
        dc.DrawRoundedRectangle(GetThemeBrush("Brush.PanelBg2", _fallbackImageTitleBg), outlinePen, badgeRect,
            8.0 / renderScale, 8.0 / renderScale);
        BoardAudioRenderer.DrawRasterIcon(dc, InRef.UI.Icons.ToolbarPlay, badgeRect, GetThemeBrush("Brush.Icon", _fallbackImageTitleText), renderScale);
    }

    /// <summary>
    /// The crop uses normalised 0..1 coordinates. Any non-finite component, or a crop that
    /// collapses to about zero size, falls back to drawing the whole bitmap.
    /// </summary>
    private static void DrawCroppedBitmap(DrawingContext dc, BitmapSource bmp, Rect dst, Rect cropNorm)
    {
        if (bmp == null) return;

        var crop = cropNorm;
        if (!double.IsFinite(crop.X) || !double.IsFinite(crop.Y) ||
            !double.IsFinite(crop.Width) || !double.IsFinite(crop.Height))
        {
            dc.DrawImage(bmp, dst);
            return;
        }

        // The origin is clamped into the image, and the size is limited so the crop cannot run
        // past the right or bottom edge. A crop of (0.8, 0, 0.5, 1) becomes width 0.2.
        var x = Math.Clamp(crop.X, 0, 1);
        var y = Math.Clamp(crop.Y, 0, 1);
        var w = Math.Clamp(crop.Width, 0, 1 - x);
        var h = Math.Clamp(crop.Height, 0, 1 - y);
        if (w <= 0.00001 || h <= 0.00001)
        {
            dc.DrawImage(bmp, dst);
            return;
        }

        // A Viewbox relative to the bounding box selects the sub-region, and Fill stretches it
        // exactly onto dst.
        var brush = new ImageBrush(bmp)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new Rect(x, y, w, h)
        };
        // Freezing is attempted only when the bitmap is already frozen and the brush reports that
        // it can freeze.
        if (bmp.IsFrozen && brush.CanFreeze)
            brush.Freeze();
        dc.DrawRectangle(brush, null, dst);
    }

    /// <summary>
    /// An ARGB of zero means there is no custom frame. A positive per-item thickness overrides the
    /// shared default, and a non-positive result draws nothing. With rounded corners on, the radius
    /// is fixed at 6.
    /// </summary>
    private void DrawCustomImageFrame(DrawingContext dc, MainViewModel vm, ImageItemViewModel item, Rect cardBounds)
    {
        if (item.ImageFrameArgb == 0)
            return;

        var thickness = item.ImageFrameThicknessPx > 0 ? item.ImageFrameThicknessPx : ImageFrameThicknessScreenPx;
        if (thickness <= 0)
            return;

        var pen = new Pen(GetArgbBrush(item.ImageFrameArgb), thickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();

        if (vm.ImageRoundedCorners)
        {
            const double r = 6;
            dc.DrawRoundedRectangle(null, pen, cardBounds, r, r);
        }
        else
        {
            dc.DrawRectangle(null, pen, cardBounds);
        }
    }

    private void DrawImageStrikeOverlay(DrawingContext dc, Rect imageBounds)
    {
        // Draws a half-transparent grey wash over the image area.
        dc.DrawRectangle(GetArgbBrush(0x80808080), null, imageBounds);
    }

    private void DrawImageStrikeLine(DrawingContext dc, ImageItemViewModel item, Rect cardBounds)
    {
        // The strike line is one unit thicker than the frame, and never thinner than 1, so it
        // stays visible over the frame.
        var thickness = item.ImageFrameThicknessPx > 0 ? item.ImageFrameThicknessPx : ImageFrameThicknessScreenPx;
        var strokeThickness = Math.Max(1, thickness + 1);

        var pen = new Pen(GetArgbBrush(0xE0000000), strokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();

        // Negative-slope diagonal: bottom-left -> top-right.
        var p1 = new Point(cardBounds.X, cardBounds.Y + cardBounds.Height);
        var p2 = new Point(cardBounds.X + cardBounds.Width, cardBounds.Y);
        dc.DrawLine(pen, p1, p2);
    }

    /// <summary>
    /// Returns false to hand the item to DrawItemCore. That happens for any non-image kind, missing
    /// or unsupported images, items with a raster document, and tiled images. Returns true when the
    /// item was handled here, including when it was skipped for being off-canvas, off-screen or too
    /// small.
    /// </summary>
    private bool TryDrawRetainedImageItem(DrawingContext dc, MainViewModel vm, ImageItemViewModel item,
        ViewportState view, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        var isImageItem = item.Kind == ImageItemViewModel.BoardObjectKind.Image;
        if (!isImageItem || item.IsMissing || item.IsUnsupported || item.RasterDocument != null || item.UseTiles)
            return false;

        if (!IsCanvasItem(item))
            return true;

        var bounds = item.WorldBounds;
        var cardBounds = GetStrokeAwareVisualWorldAabb(item, vm.ImageFramesEnabled);
        if (!cardBounds.IntersectsWith(view.VisibleWorldRect))
            return true;

        // Measures the card's on-screen size as its longer side times the world-to-screen scale.
        // Cards under one pixel are skipped unless a selection frame still has to show.
        var cardScreenPixels = Math.Max(bounds.Width, bounds.Height) * view.WorldToScreenScale;
        var drawSelectionFrame = item.IsSelected && !_boxSelecting && !IsReferenceOverlayMode;
        if (cardScreenPixels < 1.0 && !drawSelectionFrame)
            return true;

        var img = item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails, vm.Board.Settings, view);
        // The context holds every input the cached drawing depends on. Anti-aliased rounded
        // corners are requested only when not navigating and at 16 px or more. The frame colour
        // applies only at 4 px or more. Any change in these inputs leads to a rebuild through
        // DrawItemCore.
        var cacheContext = new ImageItemDrawingCache.Context(
            bounds,
            img,
            System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip,
            vm.ImageRoundedCorners && !IsNavigationInteractionActive() && cardScreenPixels >= 16.0,
            vm.ImageRoundedCorners,
            vm.ImageFramesEnabled,
            vm.ImageFramesEnabled && item.ImageFrameArgb != 0 && cardScreenPixels >= 4.0,
            IsReferenceOverlayMode,
            vm.ImageLabelShowExtensions,
            item.ImageTitleVisible ? GetThemeBrush("Brush.Board.PopupBg", _fallbackImageTitleBg) : null,
            item.ImageTitleVisible ? GetThemeBrush("Brush.Board.PopupText", _fallbackImageTitleText) : null,
            CultureInfo.CurrentUICulture);
        var entry = _imageItemDrawingCache.GetOrCreate(item);
        if (!_imageItemDrawingCache.TryGet(entry, cacheContext, out var imageDrawing))
        {
            // The revision is recorded before the build. If it changes while the drawing is built,
            // the drawing is still shown this frame but not stored, so a drawing of out-of-date
            // state is not kept.
            var revisionBeforeBuild = entry.Revision;
            imageDrawing = new DrawingGroup();
            var previousSuppressSelectionRendering = _suppressSelectionRendering;
            try
            {
                // Selection is suppressed during the build so no selection frame ends up inside
                // the cached drawing. The finally block restores the caller's previous value even
                // if DrawItemCore throws.
                _suppressSelectionRendering = true;
                using (var itemDc = imageDrawing.Open())
                    DrawItemCore(itemDc, vm, item, view, childrenByParent, frameBoundsCache);
            }
            finally
            {
                _suppressSelectionRendering = previousSuppressSelectionRendering;
            }

            _imageItemDrawingBuildCount++;
            if (entry.Revision == revisionBeforeBuild)
                _imageItemDrawingCache.Store(entry, cacheContext, imageDrawing);
        }

        dc.DrawDrawing(imageDrawing);
        // The selection frame is drawn live over the replayed drawing, rotated about the card
        // centre to match the item. It is skipped when an enclosing build has suppression on. Pop
        // runs only when a transform was pushed.
        if (drawSelectionFrame && !_suppressSelectionRendering)
        {
            var itemRotated = Math.Abs(item.Rotation) > 0.0001;
            if (itemRotated)
                dc.PushTransform(new RotateTransform(item.Rotation, bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5));
            DrawSelectionFrame(dc, item, bounds, ReferenceEquals(vm.Board.SelectedItem, item));
            if (itemRotated)
                dc.Pop();
        }

        return true;
    }

    /// <summary>
    /// Returns the world-space axis-aligned box of everything the item paints. For images, the
    /// paint bounds include the title bar only when it is visible on a present, supported item, and
    /// they are rotated around the geometry centre rather than the paint centre. Text other than
    /// code blocks uses its effect paint bounds. Strokes are grown by half their world-space width.
    /// A 4 px stroke at scale 0.5 gives max(0.25, 2) × 0.5 = 1 on each side, and non-finite widths
    /// or scales fall back to small minimums.
    /// </summary>
    internal static Rect GetStrokeAwareVisualWorldAabb(ImageItemViewModel item, bool includeImageFrame = true)
    {
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
        {
            var geometryBounds = item.WorldBounds;
            var paintBounds = GetImageCardPaintBounds(item, item.ImageTitleVisible && !item.IsMissing && !item.IsUnsupported,
                includeImageFrame);
            if (Math.Abs(item.Rotation) <= 0.0001)
                return paintBounds;

            var pivot = new Point(
                geometryBounds.X + geometryBounds.Width * 0.5,
                geometryBounds.Y + geometryBounds.Height * 0.5);
            return ComputeRotatedAabbAroundPivot(paintBounds, pivot, item.Rotation);
        }

        var rotatedBounds = item.RotatedWorldAabb;
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Text && !item.IsCodeBlock)
            return TextBoxLayoutPolicy.GetEffectPaintBounds(item, rotatedBounds, item.Scale);

        if (item.Kind != ImageItemViewModel.BoardObjectKind.Stroke || rotatedBounds.IsEmpty)
            return rotatedBounds;

        var effectiveScale = double.IsFinite(item.Scale) ? Math.Max(0.0001, item.Scale) : 0.0001;
        var strokeWidth = double.IsFinite(item.StrokeWidthPx) ? Math.Max(0.1, item.StrokeWidthPx) : 0.1;
        var inflate = Math.Max(0.25, strokeWidth * effectiveScale) * 0.5;
        rotatedBounds.Inflate(inflate, inflate);
        return rotatedBounds;
    }

    private void DrawItem(DrawingContext dc, MainViewModel vm, ImageItemViewModel item, ViewportState view,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        // The retained cache is tried first, and only items it declines are drawn immediately.
        if (TryDrawRetainedImageItem(dc, vm, item, view, childrenByParent, frameBoundsCache))
            return;

        DrawItemCore(dc, vm, item, view, childrenByParent, frameBoundsCache);
    }
}
