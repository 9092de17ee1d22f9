/*
 * Carries a planned join's world bounds, pixel size and density, and the resulting bitmap with its
 * bounds and density.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace InRef.Controls;

internal readonly record struct RasterJoinResult(
    BitmapSource Bitmap,
    Rect WorldBounds,
    double Density);

internal readonly record struct RasterJoinPlan(
    Rect WorldBounds,
    int PixelWidth,
    int PixelHeight,
    double Density);
