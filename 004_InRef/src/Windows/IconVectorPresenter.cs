/*
 * Draws a catalog icon as vector artwork, looking the catalog entry up by id first and then by
 * glyph, and laying any per-instance colors over that entry's default palette. Every property uses
 * AffectsRender metadata, so any change schedules OnRender, and a DPI change forces a redraw too.
 * With CachePreview on and no color, gradient or monochrome override, renders up to 128 device
 * pixels per side are rasterized once into a frozen bitmap and reused from a per-thread
 * dictionary. Otherwise the artwork is drawn straight into the render context on every pass.
 */
using InRef.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace InRef.Windows;

public sealed class IconVectorPresenter : FrameworkElement
{
    /// <summary>
    /// ThreadStatic gives each UI thread its own dictionary, so no locking is needed. It is created
    /// lazily in OnRender because a ThreadStatic initializer would run on only one thread. Keys are
    /// catalog id, glyph, logical size and DPI.
    /// </summary>
    [System.ThreadStatic]
    private static Dictionary<(string CatalogId, string Glyph, WpfSize Size, DpiScale Dpi), BitmapSource>? _previews;

    public static readonly DependencyProperty CachePreviewProperty =
        DependencyProperty.Register(nameof(CachePreview), typeof(bool), typeof(IconVectorPresenter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool CachePreview { get => (bool)GetValue(CachePreviewProperty); set => SetValue(CachePreviewProperty, value); }

    /// <summary>
    /// DPI feeds both the pixel size and the cache key, so a move to a monitor with another scale
    /// has to redraw or the image made for the old scale stays on screen.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        InvalidateVisual();
    }
    /// <summary>
    /// A null default plus AffectsRender means that setting any property registered with this
    /// metadata schedules a new OnRender.
    /// </summary>
    private static FrameworkPropertyMetadata CreateRenderMetadata() =>
        new(null, FrameworkPropertyMetadataOptions.AffectsRender);

    public static readonly DependencyProperty CatalogIdProperty =
        DependencyProperty.Register(nameof(CatalogId), typeof(string), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty PrimaryArgbProperty =
        DependencyProperty.Register(nameof(PrimaryArgb), typeof(uint?), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty SecondaryArgbProperty =
        DependencyProperty.Register(nameof(SecondaryArgb), typeof(uint?), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty TertiaryArgbProperty =
        DependencyProperty.Register(nameof(TertiaryArgb), typeof(uint?), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty PrimaryGradientArgbProperty =
        DependencyProperty.Register(nameof(PrimaryGradientArgb), typeof(IReadOnlyList<uint>), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty SecondaryGradientArgbProperty =
        DependencyProperty.Register(nameof(SecondaryGradientArgb), typeof(IReadOnlyList<uint>), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty TertiaryGradientArgbProperty =
        DependencyProperty.Register(nameof(TertiaryGradientArgb), typeof(IReadOnlyList<uint>), typeof(IconVectorPresenter), CreateRenderMetadata());
    public static readonly DependencyProperty IsMonochromeProperty =
        DependencyProperty.Register(nameof(IsMonochrome), typeof(bool), typeof(IconVectorPresenter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MonoArgbProperty =
        DependencyProperty.Register(nameof(MonoArgb), typeof(uint?), typeof(IconVectorPresenter), CreateRenderMetadata());

    public string? CatalogId { get => (string?)GetValue(CatalogIdProperty); set => SetValue(CatalogIdProperty, value); }
    public string? Glyph { get => (string?)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public uint? PrimaryArgb { get => (uint?)GetValue(PrimaryArgbProperty); set => SetValue(PrimaryArgbProperty, value); }
    public uint? SecondaryArgb { get => (uint?)GetValue(SecondaryArgbProperty); set => SetValue(SecondaryArgbProperty, value); }
    public uint? TertiaryArgb { get => (uint?)GetValue(TertiaryArgbProperty); set => SetValue(TertiaryArgbProperty, value); }
    public IReadOnlyList<uint>? PrimaryGradientArgb { get => (IReadOnlyList<uint>?)GetValue(PrimaryGradientArgbProperty); set => SetValue(PrimaryGradientArgbProperty, value); }
    public IReadOnlyList<uint>? SecondaryGradientArgb { get => (IReadOnlyList<uint>?)GetValue(SecondaryGradientArgbProperty); set => SetValue(SecondaryGradientArgbProperty, value); }
    public IReadOnlyList<uint>? TertiaryGradientArgb { get => (IReadOnlyList<uint>?)GetValue(TertiaryGradientArgbProperty); set => SetValue(TertiaryGradientArgbProperty, value); }
    public bool IsMonochrome { get => (bool)GetValue(IsMonochromeProperty); set => SetValue(IsMonochromeProperty, value); }
    public uint? MonoArgb { get => (uint?)GetValue(MonoArgbProperty); set => SetValue(MonoArgbProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // The glyph lookup runs only when the id lookup yields null. If both fail, entry stays
        // null and drawing still goes ahead with the raw glyph and CatalogId.
        var entry = EmojiCatalog.FindById(CatalogId) ?? EmojiCatalog.FindByGlyph(Glyph);
        var palette = IconVectorArtwork.GetDefaultPalette(entry);
        // Each color falls back to the default palette on its own, so setting only PrimaryArgb
        // keeps the default secondary and tertiary colors. Gradients have no fallback and pass
        // through as given, possibly null.
        var renderPalette = new IconTintPalette(
            PrimaryArgb ?? palette.PrimaryArgb,
            SecondaryArgb ?? palette.SecondaryArgb,
            TertiaryArgb ?? palette.TertiaryArgb,
            IsMonochrome,
            MonoArgb ?? palette.MonoArgb,
            PrimaryGradientArgb,
            SecondaryGradientArgb,
            TertiaryGradientArgb);
        // A non-blank Glyph property wins over the entry's glyph, even when the entry was found by
        // id.
        var glyph = !string.IsNullOrWhiteSpace(Glyph) ? Glyph : entry?.Glyph;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Pixel size rounds up: a 20-unit width at 150% scaling gives 30 pixels, and a 21-unit
        // width gives 31.5, which becomes 32.
        var pixelWidth = System.Math.Ceiling(RenderSize.Width * dpi.DpiScaleX);
        var pixelHeight = System.Math.Ceiling(RenderSize.Height * dpi.DpiScaleY);
        // The cache key holds no palette values, so only fully default-colored renders may share a
        // bitmap; any override here would otherwise pick up another instance's colors. Zero-sized
        // elements skip the cache, and the 128 limit keeps each cached bitmap small.
        if (CachePreview
            && PrimaryArgb is null && SecondaryArgb is null && TertiaryArgb is null
            && PrimaryGradientArgb is null && SecondaryGradientArgb is null && TertiaryGradientArgb is null
            && !IsMonochrome && MonoArgb is null
            && pixelWidth > 0 && pixelHeight > 0 && pixelWidth <= 128 && pixelHeight <= 128)
        {
            var cache = _previews ??= new();
            // The same icon at 24x24 on a 100% monitor and on a 150% monitor produces two separate
            // entries, because RenderSize is logical and dpi tells the scales apart.
            var cacheKey = (entry?.Id ?? CatalogId ?? string.Empty, glyph ?? string.Empty, RenderSize, dpi);
            if (!cache.TryGetValue(cacheKey, out var preview))
            {
                var visual = new DrawingVisual();
                using (var cachedContext = visual.RenderOpen())
                    IconVectorArtwork.Draw(cachedContext, glyph, entry?.Id ?? CatalogId, new Rect(RenderSize), renderPalette);
                // Giving the bitmap 96 times the scale as its DPI makes its unit size match
                // RenderSize again. For example, 30 pixels at 144 DPI gives 20 units, or slightly
                // more when the ceiling rounded up.
                var bitmap = new RenderTargetBitmap(
                    (int)pixelWidth,
                    (int)pixelHeight,
                    96.0 * dpi.DpiScaleX,
                    96.0 * dpi.DpiScaleY,
                    PixelFormats.Pbgra32);
                bitmap.Render(visual);
                // Freezing makes the bitmap read-only so it can be drawn again on later renders.
                bitmap.Freeze();
                // Once the dictionary holds 1024 entries, it removes whichever key enumeration
                // yields first before adding the new one.
                if (cache.Count >= 1024) cache.Remove(cache.Keys.First());
                preview = cache[cacheKey] = bitmap;
            }
            // The preview is drawn at its own unit size from the origin, and the return skips the
            // vector path below.
            drawingContext.DrawImage(preview, new Rect(0, 0, preview.Width, preview.Height));
            return;
        }
        // Overrides, monochrome, large sizes and a turned-off cache all end up here, drawing the
        // vector art directly into the element's bounds on each render.
        IconVectorArtwork.Draw(
            drawingContext,
            glyph,
            entry?.Id ?? CatalogId,
            new Rect(0, 0, RenderSize.Width, RenderSize.Height),
            renderPalette);
    }
}
