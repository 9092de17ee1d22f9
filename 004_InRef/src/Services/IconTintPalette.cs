/*
 * Holds three packed ARGB tint colours, an optional monochrome mode and optional gradient lists
 * for each tint.
 */
namespace InRef.Services;

/// <summary>
/// MonoArgb defaults to opaque black; record equality compares the gradient lists by reference, not
/// element by element.
/// </summary>
public readonly record struct IconTintPalette(
    uint PrimaryArgb,
    uint SecondaryArgb,
    uint TertiaryArgb,
    bool IsMonochrome = false,
    uint MonoArgb = 0xFF000000u,
    System.Collections.Generic.IReadOnlyList<uint>? PrimaryGradientArgb = null,
    System.Collections.Generic.IReadOnlyList<uint>? SecondaryGradientArgb = null,
    System.Collections.Generic.IReadOnlyList<uint>? TertiaryGradientArgb = null);
