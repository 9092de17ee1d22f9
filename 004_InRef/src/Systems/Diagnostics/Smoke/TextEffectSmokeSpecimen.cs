/*
 * Builds one fixed text-effect DTO and checks a TextEffectStyle against the same constants, so a
 * DTO-to-model round trip can be verified. Colors must match exactly, while pixel values are
 * compared with a tolerance.
 */
using InRef.Models;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class TextEffectSmokeSpecimen
{
    internal static TextEffectStyleDto CreateDto() =>
        new()
        {
            OutlineEnabled = true,
            OutlineColorArgb = 0xFF102030,
            OutlineThicknessPx = 3.5,
            DropShadowEnabled = true,
            DropShadowColorArgb = 0xA0112233,
            DropShadowOffsetXPx = 1,
            DropShadowOffsetYPx = 1,
            DropShadowBlurRadiusPx = 0
        };

    internal static bool Matches(TextEffectStyle actual) =>
        actual.OutlineEnabled &&
        actual.OutlineColorArgb == 0xFF102030 &&
        Nearly(actual.OutlineThicknessPx, 3.5) &&
        actual.DropShadowEnabled &&
        actual.DropShadowColorArgb == 0xA0112233 &&
        Nearly(actual.DropShadowOffsetXPx, 1) &&
        Nearly(actual.DropShadowOffsetYPx, 1) &&
        Nearly(actual.DropShadowBlurRadiusPx, 0);

    /// <summary>
    /// Passes when the two values differ by less than 0.0001. For example, 3.50005 against 3.5
    /// passes, but 3.501 fails.
    /// </summary>
    private static bool Nearly(double left, double right) => Math.Abs(left - right) < 0.0001;
}
