/*
 * Data records for board backgrounds: a selectable choice with optional image and flags, a motion
 * profile active only with positive pan and zoom, and a brush paired with motion.
 */
using System.Security.Cryptography;

namespace InRef.Services;

public sealed record BoardBackgroundChoice(string Id, string DisplayName, string? ImagePath, bool IsThemeDefault = false, bool IsCustom = false);
readonly record struct BoardBackgroundMotionProfile(double PanFactor, double ZoomExponent, double MinimumScale, double MaximumScale)
{
    public bool IsEnabled => PanFactor > 0 && ZoomExponent > 0;
}
readonly record struct BoardBackgroundPresentation(System.Windows.Media.Brush Brush, BoardBackgroundMotionProfile Motion);
