/*
 * Describes a locally stored brush preset: its identity and source paths, its stroke settings and
 * its pressure and highlighter flags. It also computes a few derived values, namely whether tip
 * and thumbnail assets are present, the colour with opacity folded into its alpha, and a one-line
 * summary that differs for highlighters, textured brushes and plain brushes.
 */
using System.Text.Json;
using System.Windows.Media;

namespace InRef.Models.AssetLibrary;

public sealed class LocalAssetBrushPreset
{
    public int SchemaVersion { get; init; } = 1;

    public string PresetId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string PublisherId { get; init; } = string.Empty;

    public string CollectionId { get; init; } = string.Empty;

    public string AssetVersion { get; init; } = string.Empty;

    public string ThumbnailSourcePath { get; init; } = string.Empty;

    public string TipSourcePath { get; init; } = string.Empty;

    public string SourceManifestPath { get; init; } = string.Empty;

    /// <summary>
    /// The default colour is fully opaque, but EffectiveColorArgb replaces this alpha with one
    /// computed from Opacity.
    /// </summary>
    public uint ColorArgb { get; init; } = 0xFFF2F2F2u;

    public double WidthPx { get; init; } = 4;

    public double Opacity { get; init; } = 1d;

    public double Hardness { get; init; } = .8d;

    public double Flow { get; init; } = 1d;

    public double Spacing { get; init; } = .28d;

    public double Smoothing { get; init; }

    public double AngleDegrees { get; init; }

    public double Scatter   { get; init; }

    public double AngleJitterDegrees { get; init; }

    public double SizeJitter { get; init; }

    public bool FollowStroke { get; init; }

    public bool PressureOpacity { get; init; } = true;

    public bool PressureSize { get; init; }

    public bool Highlighter { get; init; }

    public string RemoteTipUrl { get; init; } = string.Empty;

    /// <summary>
    /// A path made only of whitespace counts as absent.
    /// </summary>
    public bool HasTipAsset => !string.IsNullOrWhiteSpace(TipSourcePath);

    public bool HasThumbnailAsset => !string.IsNullOrWhiteSpace(ThumbnailSourcePath);

    /// <summary>
    /// Opacity is clamped to the range 0 to 1, scaled to 0–255 and rounded into the top byte, and
    /// the stored RGB is kept. For example, an opacity of 0.5 gives 127.5, which Math.Round's
    /// to-even rounding turns into 128 (0x80), so the default colour becomes 0x80F2F2F2. An opacity
    /// of 1.7 clamps to 255.
    /// </summary>
    public uint EffectiveColorArgb =>
        (uint)(byte)Math.Round(Math.Clamp(Opacity, 0d, 1d) * 255d) << 24 |
        (ColorArgb & 0x00FFFFFFu);

    /// <summary>
    /// The highlighter case is checked before the tip asset, so a highlighter with a tip still
    /// shows its opacity. The values are shown with one optional decimal place for px and as whole
    /// percentages.
    /// </summary>
    public string Summary =>
        Highlighter
            ? $"Highlighter · {WidthPx:0.#} px · {Opacity:P0} opacity"
            : HasTipAsset
                ? $"Textured brush · {WidthPx:0.#} px · {Spacing:P0} spacing"
                : $"Brush · {WidthPx:0.#} px · {Smoothing:P0} smoothing";
}
