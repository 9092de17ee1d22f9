/*
 * Draws catalog icons as tinted vector geometry into a WPF DrawingContext, and falls back to
 * drawing the glyph as text when no shapes load. Draw resolves the glyph, preferring the catalog
 * entry's own glyph, and gets layers from GetLayers. It then fits them into the target rectangle
 * with one uniform scale and a centring transform, and paints either a single mono brush or three
 * palette channels. BuildLayers splits the union of the loaded shapes into shadow and glint
 * regions, using nested figures where it can and fixed curved masks otherwise. Layers and solid
 * brushes live in process-wide concurrent caches, and palettes are normalized to opaque colours
 * before painting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.Services;
using InRef.Systems.Tools.Text;

namespace InRef.Services;

/// <summary>
/// Runtime renderer for the app's catalog of icons.
///
/// The catalog keeps emoji as stable identifiers and search names. Artwork comes from Fluent Emoji shapes, which are
/// split into a body, a shadow layer and a glint layer and tinted from a palette. Gradient paints are mapped onto the
/// bounds of each drawing.
/// </summary>
public static class IconVectorArtwork
{
    /// <summary>
    /// Body is the union of every loaded shape; Secondary and Tertiary are the regions painted over
    /// it in the matching palette channels. When the body is empty, all four members hold that same
    /// empty geometry.
    /// </summary>
    private sealed record IconVectorLayers(
        Geometry Body,
        Geometry Primary,
        Geometry Secondary,
        Geometry Tertiary);

    /// <summary>
    /// Keyed by catalog id, ignoring case. Entries are never evicted, so its size is bounded by the
    /// catalog.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IconVectorLayers> LayerCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the first text element of an arbitrary glyph. LegacyLayerCacheOrder records
    /// insertion order so the oldest entries are dropped once the count passes
    /// LegacyLayerCacheCapacity.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IconVectorLayers> LegacyLayerCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentQueue<string> LegacyLayerCacheOrder = new();

    /// <summary>
    /// Keyed by the colour after ForceOpaque, so two inputs that differ only in alpha share one
    /// brush.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, SolidColorBrush> BrushCache = new();
    private static readonly ConcurrentQueue<uint> BrushCacheOrder = new();
    private const int BrushCacheCapacity = 512;
    private const int LegacyLayerCacheCapacity = 128;
    /// <summary>
    /// Full alpha with zero RGB, used both as the alpha mask and as opaque black.
    /// </summary>
    private const uint OpaqueMask = 0xFF00_0000;

    /// <summary>
    /// Id substrings are tested in order and the first match wins, so "heart-fire" takes the heart
    /// colour. Only when no substring matches does the category pick the colour, by exact
    /// case-sensitive match. A null entry ends up with the final default value.
    /// </summary>
    public static IconTintPalette GetDefaultPalette(EmojiCatalog.IconEntry entry)
    {
        string id = entry?.Id ?? string.Empty;
        string category = entry?.CategoryId ?? string.Empty;
        uint primary = id switch
        {
            _ when id.Contains("heart", StringComparison.OrdinalIgnoreCase) => 0xFFE5_484D,
            _ when id.Contains("fire", StringComparison.OrdinalIgnoreCase) => 0xFFF0_4438,
            _ when id.Contains("warning", StringComparison.OrdinalIgnoreCase) => 0xFFF5_A524,
            _ when id.Contains("check", StringComparison.OrdinalIgnoreCase) => 0xFF30_A46C,
            _ when id.Contains("cross", StringComparison.OrdinalIgnoreCase) ||
                   id.Contains("stop", StringComparison.OrdinalIgnoreCase) ||
                   id.Contains("red-circle", StringComparison.OrdinalIgnoreCase) => 0xFFE5_484D,
            _ when id.Contains("star", StringComparison.OrdinalIgnoreCase) ||
                   id.Contains("trophy", StringComparison.OrdinalIgnoreCase) ||
                   id.Contains("crown", StringComparison.OrdinalIgnoreCase) => 0xFFF2_B84B,
            _ => category switch
            {
                "status" => 0xFF30_A46C,
                "actions" => 0xFF4A_8FF7,
                "arrows" => 0xFF4A_8FF7,
                "files" => 0xFFF2_B84B,
                "media" => 0xFF8E_6CEF,
                "communication" => 0xFF2F_9ECB,
                "people" => 0xFFD9_9058,
                "places" => 0xFF3E_AD78,
                "objects" => 0xFF71_8096,
                "nature" => 0xFF42_A66A,
                "shapes" => 0xFFD6_5DB1,
                _ => 0xFF5B_8DEF
            }
        };

        // The secondary colour is a darker shade used for the shadow layer, the tertiary a lighter one for the glint.
        uint secondary = Blend(primary, 0xFF11_1827, 0.30);
        // Example for one channel of 0xFFE5_484D toward white: red 229 + (255 − 229) × 0.32 =
        // 237.32, which rounds to 237.
        uint tertiary = Blend(primary, 0xFFFF_FFFF, 0.32);
        // The default is never monochrome, its mono colour is opaque black, and it carries no
        // gradients.
        return new IconTintPalette(
            primary,
            secondary,
            tertiary,
            false,
            OpaqueMask,
            null,
            null,
            null);
    }

    /// <summary>
    /// Forces full alpha on every solid channel and gradient stop, and snaps the mono colour to
    /// pure black or white.
    /// </summary>
    public static IconTintPalette NormalizePalette(IconTintPalette palette)
        => new(
            ForceOpaque(palette.PrimaryArgb),
            ForceOpaque(palette.SecondaryArgb),
            ForceOpaque(palette.TertiaryArgb),
            palette.IsMonochrome,
            NormalizeMono(palette.MonoArgb),
            NormalizeGradient(palette.PrimaryGradientArgb),
            NormalizeGradient(palette.SecondaryGradientArgb),
            NormalizeGradient(palette.TertiaryGradientArgb));

    public static List<uint>? NormalizeGradient(IEnumerable<uint>? values)
    {
        List<uint>? colors = ColorGradientPaint.Normalize(values);
        // A null result from ColorGradientPaint.Normalize stays null, so callers fall back to the
        // solid colour.
        return colors is null ? null : colors.Select(ForceOpaque).ToList();
    }

    /// <summary>
    /// Uses Rec. 709 luma weights with the threshold at half of 255. Example: 0xFF80_8080 gives
    /// luminance 128, which is at least 127.5, so the result is white.
    /// </summary>
    public static uint NormalizeMono(uint argb)
    {
        Color color = ToColor(ForceOpaque(argb));
        double luminance = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
        return luminance >= 127.5 ? 0xFFFF_FFFF : OpaqueMask;
    }

    /// <summary>
    /// Solid brushes are frozen so they can be shared across threads and stay valid after they are
    /// evicted from the cache.
    /// </summary>
    public static Brush GetBrush(uint argb)
    {
        uint color = ForceOpaque(argb);
        if (BrushCache.TryGetValue(color, out SolidColorBrush? existing))
            return existing;

        var brush = new SolidColorBrush(ToColor(color));
        brush.Freeze();
        // A failed add means another thread stored this colour first. Its brush is returned so
        // that callers share one instance.
        if (!BrushCache.TryAdd(color, brush))
        {
            return BrushCache.TryGetValue(color, out SolidColorBrush? raced) ? raced : brush;
        }

        BrushCacheOrder.Enqueue(color);
        // Evicts in first-in order until the count is back at BrushCacheCapacity.
        while (BrushCache.Count > BrushCacheCapacity && BrushCacheOrder.TryDequeue(out uint old))
            BrushCache.TryRemove(old, out _);
        return brush;
    }

    /// <summary>
    /// Gradient brushes are built fresh on each call and are not cached. They run left to right
    /// across whatever shape they fill. With fewer than two colours after normalization, the solid
    /// brush is used instead.
    /// </summary>
    public static Brush GetBrush(uint argb, IReadOnlyList<uint>? gradientArgb)
    {
        var colors = NormalizeGradient(gradientArgb);
        return colors is { Count: >= 2 }
            ? ColorGradientPaint.CreateBrush(
                colors,
                new Point(0, .5),
                new Point(1, .5),
                BrushMappingMode.RelativeToBoundingBox,
                1)
            : GetBrush(argb);
    }

    public static bool HasVectorGeometry(string? glyph, string? catalogId = null)
    {
        if (string.IsNullOrWhiteSpace(glyph))
            return false;

        // Builds and caches the layers as a side effect. An empty body means no shapes loaded for
        // the glyph.
        return !GetLayers(glyph, catalogId).Body.Bounds.IsEmpty;
    }

    public static void Draw(
        DrawingContext drawingContext,
        string? glyph,
        string? catalogId,
        Rect bounds,
        IconTintPalette palette,
        double opacity = 1)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);

        // A degenerate target rectangle draws nothing at all, not even the text fallback.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        EmojiCatalog.IconEntry? entry = EmojiCatalog.FindById(catalogId);
        // A known catalog id overrides the passed glyph. GetLayers then sees a matching glyph and
        // uses the id-keyed cache.
        string fallbackGlyph = entry?.Glyph ?? NormalizeFallbackGlyph(glyph);
        IconVectorLayers layers = GetLayers(fallbackGlyph, entry?.Id);
        Geometry artwork = layers.Body;
        if (artwork.Bounds.IsEmpty)
        {
            DrawFallbackText(drawingContext, fallbackGlyph, bounds, palette, opacity);
            return;
        }

        Rect contentBounds = artwork.Bounds;
        // The margin is 5.5% of the shorter side, with a minimum of 0.5. Example: a 32×32 target
        // gets an inset of 1.76, leaving 28.48 square.
        double inset = Math.Max(0.5, Math.Min(bounds.Width, bounds.Height) * 0.055);
        Rect available = new(
            bounds.X + inset,
            bounds.Y + inset,
            Math.Max(1, bounds.Width - inset * 2),
            Math.Max(1, bounds.Height - inset * 2));
        // Taking the smaller ratio keeps the aspect ratio, so the artwork touches the inset edges
        // along one axis only.
        double scale = Math.Min(available.Width / contentBounds.Width, available.Height / contentBounds.Height);
        // Degenerate content bounds can make the ratio infinite or NaN, and then nothing is drawn.
        if (!double.IsFinite(scale) || scale <= 0)
            return;

        // Centres the scaled content in the free space, then subtracts the content's own origin so
        // geometry drawn at contentBounds.X lands at the left of the centred box.
        double x = available.X + (available.Width - contentBounds.Width * scale) * .5 - contentBounds.X * scale;
        double y = available.Y + (available.Height - contentBounds.Height * scale) * .5 - contentBounds.Y * scale;
        IconTintPalette normalized = NormalizePalette(palette);
        // Opacity is pushed only below 1, and the matching Pop at the end uses the same test so
        // the push/pop stack stays balanced.
        if (opacity < 1)
            drawingContext.PushOpacity(Math.Clamp(opacity, 0, 1));
        drawingContext.PushTransform(new MatrixTransform(scale, 0, 0, scale, x, y));

        if (normalized.IsMonochrome)
        {
            drawingContext.DrawGeometry(GetBrush(normalized.MonoArgb), null, artwork);
        }
        else
        {
            DrawRgbVector(drawingContext, layers, normalized);
        }

        // Removes the transform, which was pushed last, before the optional opacity.
        drawingContext.Pop();
        if (opacity < 1)
            drawingContext.Pop();
    }

    /// <summary>
    /// The whole body is painted in the primary channel first so that any area outside the two
    /// overlays shows the primary colour. Secondary and tertiary are then drawn over it, and that
    /// order decides which colour is visible.
    /// </summary>
    private static void DrawRgbVector(DrawingContext drawingContext, IconVectorLayers layers, IconTintPalette palette)
    {
        Rect artworkBounds = layers.Body.Bounds;
        drawingContext.DrawGeometry(
            GetChannelBrush(palette.PrimaryArgb, palette.PrimaryGradientArgb, artworkBounds),
            null,
            layers.Body);
        drawingContext.DrawGeometry(
            GetChannelBrush(palette.SecondaryArgb, palette.SecondaryGradientArgb, artworkBounds),
            null,
            layers.Secondary);
        drawingContext.DrawGeometry(
            GetChannelBrush(palette.TertiaryArgb, palette.TertiaryGradientArgb, artworkBounds),
            null,
            layers.Tertiary);
    }

    /// <summary>
    /// Gradients use absolute coordinates from the body bounds, so every layer shares one
    /// horizontal span instead of stretching across its own smaller box.
    /// </summary>
    private static Brush GetChannelBrush(
        uint solidArgb,
        IReadOnlyList<uint>? gradientArgb,
        Rect artworkBounds)
    {
        if (gradientArgb is not { Count: >= 2 })
            return GetBrush(solidArgb);

        double middle = artworkBounds.Top + artworkBounds.Height * .5;
        return ColorGradientPaint.CreateBrush(
            gradientArgb,
            new Point(artworkBounds.Left, middle),
            new Point(artworkBounds.Right, middle),
            BrushMappingMode.Absolute,
            1);
    }

    private static IconVectorLayers GetLayers(string? glyph, string? catalogId)
    {
        if (!string.IsNullOrWhiteSpace(catalogId))
        {
            EmojiCatalog.IconEntry? entry = EmojiCatalog.FindById(catalogId);
            // The id-keyed cache is used only when the entry's glyph matches the given glyph
            // exactly. Any other pairing falls through to the glyph-keyed cache.
            if (entry is not null && string.Equals(entry.Glyph, glyph, StringComparison.Ordinal))
                return LayerCache.GetOrAdd(entry.Id, _ => BuildLayers(entry.Glyph));
        }

        string fallbackGlyph = NormalizeFallbackGlyph(glyph);
        if (LegacyLayerCache.TryGetValue(fallbackGlyph, out IconVectorLayers? existing))
            return existing;

        IconVectorLayers built = BuildLayers(fallbackGlyph);
        // If another thread added this glyph first, its layers are returned and this build is
        // discarded.
        if (!LegacyLayerCache.TryAdd(fallbackGlyph, built))
            return LegacyLayerCache.TryGetValue(fallbackGlyph, out IconVectorLayers? raced) ? raced : built;

        LegacyLayerCacheOrder.Enqueue(fallbackGlyph);
        while (LegacyLayerCache.Count > LegacyLayerCacheCapacity &&
               LegacyLayerCacheOrder.TryDequeue(out string? old))
            LegacyLayerCache.TryRemove(old, out _);

        return built;
    }

    private static IconVectorLayers BuildLayers(string glyph)
    {
        // The body is the union of all loaded figures. When none load, Union returns an empty
        // geometry and the empty-bounds path below is taken.
        Geometry[] figures = FluentEmojiArtwork.LoadShapes(glyph);
        Geometry body = Union(figures);
        Rect bounds = body.Bounds;
        if (bounds.IsEmpty)
            return new IconVectorLayers(body, body, body, body);

        // Bottom region of the bounds, closed by a curve that runs from 52% of the height on the
        // right to 76% on the left. It is used as the shadow when the figures give no usable
        // detail.
        StreamGeometry shadowMask = new();
        using (StreamGeometryContext context = shadowMask.Open())
        {
            context.BeginFigure(
                new Point(bounds.Left, bounds.Bottom),
                isFilled: true,
                isClosed: true);
            context.LineTo(new Point(bounds.Right, bounds.Bottom), false, false);
            context.LineTo(new Point(bounds.Right, bounds.Top + bounds.Height * .52), false, false);
            context.BezierTo(
                new Point(bounds.Left + bounds.Width * .74, bounds.Top + bounds.Height * .55),
                new Point(bounds.Left + bounds.Width * .30, bounds.Top + bounds.Height * .74),
                new Point(bounds.Left, bounds.Top + bounds.Height * .76),
                false,
                true);
        }
        shadowMask.Freeze();

        // Top region of the bounds under a curve from 18% of the height on the right to 38% on the
        // left. It is used as the glint mask.
        StreamGeometry glintMask = new();
        using (StreamGeometryContext context = glintMask.Open())
        {
            context.BeginFigure(new Point(bounds.Left, bounds.Top), true, true);
            context.LineTo(new Point(bounds.Right, bounds.Top), false, false);
            context.LineTo(new Point(bounds.Right, bounds.Top + bounds.Height * .18), false, false);
            context.BezierTo(
                new Point(bounds.Left + bounds.Width * .72, bounds.Top + bounds.Height * .16),
                new Point(bounds.Left + bounds.Width * .32, bounds.Top + bounds.Height * .36),
                new Point(bounds.Left, bounds.Top + bounds.Height * .38),
                false,
                true);
        }
        glintMask.Freeze();

        // Detail figures are ordered largest first, so the larger ones fill the shadow layer.
        var detail = figures
            .Where((geometry, index) => IsContainedDetail(figures, geometry, index))
            .OrderByDescending(geometry => Area(geometry.Bounds))
            .ToArray();
        if (detail.Length >= 2)
        {
            // Rounds up. Example: five detail figures give split 3, so the three largest form the
            // secondary layer and the two smallest the tertiary.
            int split = (detail.Length + 1) / 2;
            return NormalizeLayers(
                body,
                Union(detail.Take(split).ToArray()),
                Union(detail.Skip(split).ToArray()),
                shadowMask,
                glintMask);
        }

        // A single detail figure becomes the shadow. With none, the shadow is clipped from the
        // body by the mask.
        Geometry shadow = detail.Length == 1 ? detail[0] : Intersect(body, shadowMask);
        Geometry glint = Intersect(body, glintMask);
        return NormalizeLayers(body, shadow, glint, shadowMask, glintMask);
    }

    /// <summary>
    /// The tertiary layer takes precedence: secondary excludes it, and primary is whatever body
    /// neither of them covers, so the three regions never overlap.
    /// </summary>
    private static IconVectorLayers NormalizeLayers(
        Geometry body,
        Geometry rawSecondary,
        Geometry rawTertiary,
        Geometry secondaryMask,
        Geometry tertiaryMask)
    {
        Geometry tertiary = Intersect(body, rawTertiary);
        Geometry secondary = Difference(Intersect(body, rawSecondary), tertiary);
        Geometry primary = Difference(body, Union(new[] { secondary, tertiary }));

        double bodyArea = body.GetArea();
        // Each region must cover at least 0.2% of the body, and at least 0.01. Example: a body
        // area of 1000 requires 2. If any region falls short, all three are rebuilt from the fixed
        // masks.
        double minimumArea = Math.Max(.01, bodyArea * .002);
        if (primary.GetArea() < minimumArea || secondary.GetArea() < minimumArea || tertiary.GetArea() < minimumArea)
        {
            secondary = Intersect(body, secondaryMask);
            // In the mask fallback the secondary region takes precedence instead, and the glint
            // excludes it.
            tertiary = Difference(Intersect(body, tertiaryMask), secondary);
            primary = Difference(body, Union(new[] { secondary, tertiary }));
        }

        return new IconVectorLayers(body, primary, secondary, tertiary);
    }

    /// <summary>
    /// An empty input yields a frozen empty geometry. A single input is returned as is, and is
    /// frozen if it was not already.
    /// </summary>
    private static Geometry Union(IReadOnlyList<Geometry> geometries)
    {
        if (geometries.Count == 0)
        {
            StreamGeometry empty = new();
            empty.Freeze();
            return empty;
        }

        Geometry result = geometries[0];
        for (int i = 1; i < geometries.Count; i++)
            result = Geometry.Combine(result, geometries[i], GeometryCombineMode.Union, null);
        if (!result.IsFrozen)
            result.Freeze();
        return result;
    }

    private static Geometry Intersect(Geometry first, Geometry second)
    {
        // Results are frozen so cached layers can be used from any thread.
        PathGeometry result = Geometry.Combine(first, second, GeometryCombineMode.Intersect, null);
        result.Freeze();
        return result;
    }

    private static Geometry Difference(Geometry first, Geometry second)
    {
        PathGeometry result = Geometry.Combine(first, second, GeometryCombineMode.Exclude, null);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Negative or empty extents count as zero area, which covers Rect.Empty and its
    /// negative-infinite size.
    /// </summary>
    private static double Area(Rect bounds) => Math.Max(0, bounds.Width) * Math.Max(0, bounds.Height);

    /// <summary>
    /// A figure counts as detail when the bounds of another, strictly larger figure contain its bounds.
    /// An overlap alone does not count as containment.
    /// </summary>
    private static bool IsContainedDetail(IReadOnlyList<Geometry> geometries, Geometry candidate, int candidateIndex)
    {
        for (int i = 0; i < geometries.Count; i++)
        {
            if (candidateIndex == i)
                continue;
            Geometry other = geometries[i];
            // The 0.01 margin stops figures with equal bounds from counting as containers of each
            // other, so neither of two identical boxes becomes detail.
            if (Area(other.Bounds) <= Area(candidate.Bounds) + .01)
                continue;
            if (other.Bounds.Contains(candidate.Bounds))
                return true;
        }
        return false;
    }

    private static string NormalizeFallbackGlyph(string? glyph)
    {
        // Null or blank input becomes a star. Input over 32 characters is also replaced with a
        // star instead of being scanned.
        string value = string.IsNullOrWhiteSpace(glyph) ? "⭐" : glyph.Trim();
        if (value.Length > 32)
            return "⭐";

        var enumerator = StringInfo.GetTextElementEnumerator(value);
        // Returns only the first text element, so a glyph made of several UTF-16 code units comes
        // back whole instead of being split.
        return enumerator.MoveNext() ? enumerator.GetTextElement() : "⭐";
    }

    private static void DrawFallbackText(
        DrawingContext drawingContext,
        string glyph,
        Rect bounds,
        IconTintPalette palette,
        double opacity)
    {
        // The font size is 82% of the target height. Width is bounded by the target, and the text
        // is centred horizontally.
        var formatted = new FormattedText(
            glyph,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Symbol"),
            Math.Max(1, bounds.Height * .82),
            ((Func<Brush>)(() =>
            {
                // Uses the same normalization as the vector path. A non-monochrome palette gives
                // the primary colour or its gradient.
                var normalized = NormalizePalette(palette);
                return normalized.IsMonochrome
                    ? GetBrush(normalized.MonoArgb)
                    : GetBrush(normalized.PrimaryArgb, normalized.PrimaryGradientArgb);
            }))(),
            1)
        {
            MaxTextWidth = bounds.Width,
            MaxTextHeight = bounds.Height,
            TextAlignment = TextAlignment.Center
        };

        if (opacity < 1)
            drawingContext.PushOpacity(Math.Clamp(opacity, 0, 1));
        drawingContext.DrawText(
            formatted,
            new Point(bounds.X, bounds.Y + (bounds.Height - formatted.Height) * .5));
        if (opacity < 1)
            drawingContext.Pop();
    }

    /// <summary>
    /// Linear interpolation per channel after both colours are made opaque. The result is always
    /// fully opaque.
    /// </summary>
    private static uint Blend(uint first, uint second, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        // Rounds halves away from zero and clamps to the byte range before casting.
        static byte Channel(byte x, byte y, double t) => (byte)Math.Clamp(
            Math.Round(x + (y - x) * t, MidpointRounding.AwayFromZero),
            0,
            255);

        Color a = ToColor(ForceOpaque(first));
        Color b = ToColor(ForceOpaque(second));
        return OpaqueMask |
               ((uint)Channel(a.R, b.R, amount) << 16) |
               ((uint)Channel(a.G, b.G, amount) << 8) |
               Channel(a.B, b.B, amount);
    }

    /// <summary>
    /// Keeps the RGB bits and replaces the alpha byte with full opacity.
    /// </summary>
    private static uint ForceOpaque(uint argb) => OpaqueMask | (argb & 0x00FF_FFFF);

    /// <summary>
    /// Unpacks the 32-bit value as alpha, red, green and blue bytes, from most significant to
    /// least.
    /// </summary>
    private static Color ToColor(uint argb)
        => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
