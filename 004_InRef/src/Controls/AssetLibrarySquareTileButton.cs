using System.Windows;
using System.Windows.Controls;

namespace InRef.Controls;

/// <summary>
/// Provides a button that measures and arranges itself as a square whose side is
/// the proposed (or arranged) cell width.
/// </summary>
public sealed class AssetLibrarySquareTileButton : Button
{
    #region Protected user interface processing services

    protected override Size MeasureOverride(Size constraint)
    {
        // Square within the cell's proposed width; without a finite width the larger
        // measured dimension sets the side.
        double side = double.IsNaN(constraint.Width) || double.IsInfinity(constraint.Width)
            ? double.PositiveInfinity
            : System.Math.Max(1d, constraint.Width);
        // The child is offered a square slot, so its content measures against the same side it
        // will be arranged in.
        Size measured = base.MeasureOverride(new Size(side, side));
        double resolvedSide = double.IsInfinity(side)
            ? System.Math.Max(measured.Width, measured.Height)
            : side;
        return new Size(resolvedSide, resolvedSide);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        // Height is ignored: the tile is always as tall as it is wide, and the side is at least 1.
        double side = System.Math.Max(1d, arrangeBounds.Width);
        base.ArrangeOverride(new Size(side, side));
        return new Size(side, side);
    }

    #endregion
}
