using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace InRef.Services;

/// <summary>
/// 3-point studio lighting rig for MODEL_3D and LIDAR_SCAN GPU preview:
///   - Key:  warm near-white from upper-front-right (key)
///   - Fill: cool blue-white from left-rear (fill)
///   - Rim:  subtle cool blue back-edge separation
///   - Ambient: base illumination
/// The key light orbits around the Y axis at OrbitDegreesPerSecond for
/// continuous turntable relighting animation.
/// </summary>
internal static class Model3DLightingRig
{
    /// <summary>Turntable orbit speed in degrees per second.</summary>
    internal const double OrbitDegreesPerSecond = 12.0;

    /// <summary>Ambient fill color with 3-point lighting ON, or the brighter base color when OFF.</summary>
    internal static Color AmbientColor(bool threePoint) =>
        threePoint
            ? Color.FromRgb(0x48, 0x4E, 0x5A)   // rgb(72,78,90) -- fill ON
            : Color.FromRgb(0x69, 0x6E, 0x7A);  // rgb(105,110,122) -- fill OFF

    /// <summary>Base studio color before lux scaling (used for Key light).</summary>
    internal static Color KeyColor => Color.FromRgb(0xF5, 0xF2, 0xEC);   // rgb(245,242,236)

    /// <summary>Cool fill color before lux scaling.</summary>
    internal static Color FillColor => Color.FromRgb(0x76, 0x8E, 0xB8);   // rgb(118,142,184)

    /// <summary>Cool rim / back-edge separation color before lux scaling.</summary>
    internal static Color RimColor => Color.FromRgb(0x70, 0x7E, 0xAE);    // rgb(112,126,174)

    /// <summary>Key direction (normalized at construction).</summary>
    internal static Vector3D KeyDirection => new(-0.7, -0.8, -1.2);

    /// <summary>Fill direction (normalized at construction).</summary>
    internal static Vector3D FillDirection => new(0.9, 0.25, 0.6);

    /// <summary>Rim direction (normalized at construction).</summary>
    internal static Vector3D RimDirection => new(0.25, -0.35, 1.0);

    /// <summary>
    /// Returns the key-light direction rotated around the Y axis by the orbit angle.
    /// </summary>
    internal static Vector3D OrbitKeyDirection(double angleDegrees)
    {
        // Rotates the fixed key direction about Y, leaving its height unchanged; e.g. at 12
        // degrees per second a full circle takes 30 seconds.
        var angleRad = angleDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        var d = KeyDirection;

        // Standard Y-axis rotation matrix: x' = x cos + z sin, z' = -x sin + z cos, which keeps
        // the vector's length and leaves it unnormalized like KeyDirection.
        return new Vector3D(d.X * cos + d.Z * sin, d.Y, -d.X * sin + d.Z * cos);
    }
}
