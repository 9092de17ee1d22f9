using System.Runtime.CompilerServices;
using InRef.Models.AssetLibrary;
using InRef.Services;

namespace InRef.ViewModels;

/// <summary>Session-only calculated data for the custom tip and rotation.</summary>
internal sealed class RasterBrushTipRuntimeState
{
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so an owner's state can be collected
    /// together with the owner instead of building up here.
    /// </summary>
    private static readonly ConditionalWeakTable<MainViewModel, RasterBrushTipRuntimeState> Instances = new();

    public double Spacing { get; set; } = 0.28;
    public RasterBrushTipMask? Mask { get; private set; }
    public double AngleDegrees { get; set; }
    public RasterBrushDynamics Dynamics { get; set; } = new(0, 0, 0, false, false, true);

    public static RasterBrushTipRuntimeState For(MainViewModel owner)
    {
        // GetValue runs the static factory only when the owner has no entry yet; later calls for
        // the same owner return that same instance.
        return Instances.GetValue(owner, static _ => new RasterBrushTipRuntimeState());
    }

    public void Apply(LocalAssetBrushPreset preset)
    {
        bool loaded = RasterBrushTipMask.TryLoad(
            preset.TipSourcePath,
            out RasterBrushTipMask? mask,
            out string error);
        // A failed load clears any previously loaded mask rather than keeping the old one, while
        // spacing, angle and dynamics below are still taken from the preset.
        Mask = loaded ? mask : null;
        // Example: a preset spacing of 0.01 becomes 0.04 and 3.5 becomes 2.0; the angle is
        // likewise held within -360 to 360 degrees.
        Spacing = Math.Clamp(preset.Spacing, 0.04, 2.0);
        AngleDegrees = Math.Clamp(preset.AngleDegrees, -360, 360);
        Dynamics = new RasterBrushDynamics(
            preset.Scatter,
            preset.AngleJitterDegrees,
            preset.SizeJitter,
            preset.FollowStroke,
            preset.PressureSize,
            preset.PressureOpacity).CreateStroke();
        // The warning is logged only after every other setting has been applied, so a tip that
        // will not load still leaves the preset's other values in effect.
        if (!loaded)
        {
            AppLog.Warn("RasterBrushLibrary", $"Could not load the tip for '{preset.Name}': {error}");
        }
    }
}
