namespace InRef.Models;

/// <summary>
/// Links a board item to its blobs in the package's PackedAssets table (BoardItemDto.PackedMedia).
/// </summary>
public sealed class PackedBoardMediaRef
{
    public string PackedAssetId { get; set; } = string.Empty;
    public string? PreviewAssetId { get; set; }
    public string? PosterAssetId { get; set; }
}

/// <summary>
/// The saved form of a text item's TextEffectStyle (outline and drop shadow).
/// </summary>
public sealed class TextEffectStyleDto
{
    public bool OutlineEnabled { get; set; }
    public uint OutlineColorArgb { get; set; } = 0xFF000000;
    public double OutlineThicknessPx { get; set; } = 2;
    public bool DropShadowEnabled { get; set; }
    public uint DropShadowColorArgb { get; set; } = 0x99000000;
    public double DropShadowOffsetXPx { get; set; } = 1;
    public double DropShadowOffsetYPx { get; set; } = 1;
    public double DropShadowBlurRadiusPx { get; set; }

    public static TextEffectStyleDto Capture(TextEffectStyle source) => new()
    {
        OutlineEnabled = source.OutlineEnabled,
        OutlineColorArgb = source.OutlineColorArgb,
        OutlineThicknessPx = source.OutlineThicknessPx,
        DropShadowEnabled = source.DropShadowEnabled,
        DropShadowColorArgb = source.DropShadowColorArgb,
        DropShadowOffsetXPx = source.DropShadowOffsetXPx,
        DropShadowOffsetYPx = source.DropShadowOffsetYPx,
        DropShadowBlurRadiusPx = source.DropShadowBlurRadiusPx
    };

    /// <summary>The shadow offset and blur are fixed on TextEffectStyle, so only the settable values are applied.</summary>
    public void ApplyTo(TextEffectStyle target)
    {
        target.OutlineColorArgb = OutlineColorArgb;
        target.OutlineThicknessPx = OutlineThicknessPx;
        target.DropShadowColorArgb = DropShadowColorArgb;
        target.OutlineEnabled = OutlineEnabled;
        target.DropShadowEnabled = DropShadowEnabled;
    }

    /// <summary>Uses the same bound as TextEffectStyle's thickness setter (0 to 64 px).</summary>
    public bool IsWithinSerializationLimits() =>
        double.IsFinite(OutlineThicknessPx) && OutlineThicknessPx is >= 0 and <= 64 &&
        double.IsFinite(DropShadowOffsetXPx) && double.IsFinite(DropShadowOffsetYPx) &&
        double.IsFinite(DropShadowBlurRadiusPx) && DropShadowBlurRadiusPx >= 0;
}
