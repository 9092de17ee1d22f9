/*
 * Holds visible, red and blue pixel counts from a UV checker sample, as a private type nested in
 * the smoke harness.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using InRef.Models;
using InRef.Models.Assets;
using InRef.ViewModels;
using SharpDX;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3 = System.Numerics.Vector3;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// As a record struct it compares by value, so samples with equal counts are equal, and nothing
    /// checks the counts' ranges.
    /// </summary>
    private readonly record struct UvCheckerSample(
        int VisiblePixels,
        int RedPixels,
        int BluePixels);
}
