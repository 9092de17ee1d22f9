/*
 * Nested records hold the data the material-store smoke harness gathers: thumbnail file evidence,
 * shadow and roughness pixel metrics, and named shading-feature switches. As records they compare
 * by value, except that array members such as CubeBounds compare by reference.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;
using InRef.Systems.Diagnostics;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    private sealed partial record StudioThumbnailEvidence(
        string Path,
        bool Exists,
        int Width,
        int Height,
        string? Error);

    private sealed partial record LightingCandidate;

    /// <summary>
    /// The constructor takes eleven positional values, several of the same type, so reordering
    /// parameters silently swaps arguments at positional call sites.
    /// </summary>
    private sealed record StudioShadowMetrics(
        int CubePixels,
        int[] CubeBounds,
        int VisibleShadowPixels,
        double ShadowAreaFraction,
        int LateralReachPixels,
        double LateralReachFraction,
        int ShadowFrameEdgePixels,
        int MaximumShadowAlphaDelta,
        int ChangedMaterialPixels,
        int RepeatedChangedComponents,
        int WhiteClippedPixels);

    private sealed record RoughnessHighlights(
        int OpaquePixels,
        int ClippedPixels,
        int DarkDiffuseToWhitePixels);

    /// <summary>
    /// MeanMaximumChannelDelta is a double so an average keeps its fraction, while the peak
    /// MaximumChannelDelta stays an integer.
    /// </summary>
    private sealed record RoughnessDifference(
        int OpaquePixels,
        int ChangedPixels,
        double MeanMaximumChannelDelta,
        int MaximumChannelDelta);

    /// <summary>
    /// Every flag defaults to true, so new ShadingVariant("x", Rim: false) disables only the rim
    /// term; Name is the only required value.
    /// </summary>
    private sealed record ShadingVariant(
        string Name,
        bool Normal = true,
        bool Parallax = true,
        bool Reflectance = true,
        bool Roughness = true,
        bool Rim = true,
        bool Occlusion = true,
        bool Clearcoat = true);
}
