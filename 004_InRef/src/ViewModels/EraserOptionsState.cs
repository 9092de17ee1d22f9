/*
 * Keeps the eraser diameter in the user preferences, clamped to 6–256 with 22 used for non-finite
 * input, and exposes it to the tool options bar through MainViewModel.
 */
using System;
using InRef.Services;

namespace InRef.ViewModels;

internal sealed class EraserOptionsState
{
    public double DiameterPx => Normalize(UserPreferencesService.Current.EraserDiameterPx);

    public bool SetDiameter(double value)
    {
        double next = Normalize(value);
        // Returns false when the normalized value is within 0.0001 of the stored value, so callers
        // can skip the update. An input of 300 is stored as 256.
        if (Math.Abs(UserPreferencesService.Current.EraserDiameterPx - next) <= 0.0001)
        {
            return false;
        }

        UserPreferencesService.Current.EraserDiameterPx = next;
        return true;
    }

    private static double Normalize(double value)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 6, 256) : 22;
    }
}

public sealed class EraserOptionsBarContext : IToolOptionsBarContent
{
    private readonly MainViewModel _owner;

    public EraserOptionsBarContext(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    public double DiameterPx
    {
        // Reads and writes go through MainViewModel, not directly to the preferences.
        get => _owner.EraserDiameterPx;
        set => _owner.EraserDiameterPx = value;
    }
}
