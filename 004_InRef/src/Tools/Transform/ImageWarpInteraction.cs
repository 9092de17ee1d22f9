/*
 * Tracks one warp drag on an image. Begin snapshots the item's rotation, bounds size and current
 * warp values, and Update recomputes one or two warp values from the pointer's total offset since
 * Begin. Cancel restores the snapshot. Because every update starts from the snapshot rather than
 * from the last written value, repeated moves do not compound. Clear ends the drag and keeps
 * whatever values were last written.
 */
using System;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Tools.Transform;

// Holds the warp drag contract: skewX/Y or perspectiveX/Y for the selected image.
internal sealed class ImageWarpInteraction
{
    private ImageItemViewModel? _item;
    private Point _startPointer;
    private double _startRotation;
    private double _width;
    private double _height;
    private double _skewX;
    private double _skewY;
    private double _perspectiveX;
    private double _perspectiveY;
    private bool _perspectiveMode;
    private ImageWarpHandle _handle;

    public bool IsActive => _item != null;

    public void Begin(ImageItemViewModel item, Rect bounds, Point pointer, bool perspectiveMode, ImageWarpHandle handle)
    {
        _item = item;
        _startPointer = pointer;
        _startRotation = item.Rotation;
        // Sizes are floored at 1 so the divisions in Update never divide by zero.
        _width = Math.Max(1.0, bounds.Width);
        _height = Math.Max(1.0, bounds.Height);
        _skewX = item.ImageWarp.SkewXDegrees;
        _skewY = item.ImageWarp.SkewYDegrees;
        _perspectiveX = item.ImageWarp.PerspectiveXPercent;
        _perspectiveY = item.ImageWarp.PerspectiveYPercent;
        _perspectiveMode = perspectiveMode;
        _handle = handle;
    }

    public void Update(Point pointer, bool precision)
    {
        if (_item == null)
        {
            return;
        }

        // Rotating the offset back by the start rotation and undoing the flips expresses the drag
        // along the image's own unrotated axes.
        var delta = Rotate(pointer - _startPointer, -_startRotation * Math.PI / 180.0);
        if (_item.FlipHorizontal)
        {
            delta.X = -delta.X;
        }

        if (_item.FlipVertical)
        {
            delta.Y = -delta.Y;
        }

        // Precision cuts sensitivity to a fifth. A drag across the full width changes skew by 45
        // degrees, or by 9 with precision; perspective moves 80 percent per full extent.
        var limit = precision ? 0.2 : 1.0;
        if (_perspectiveMode)
        {
            var left = _handle is ImageWarpHandle.TopLeft or ImageWarpHandle.BottomLeft;
            var top = _handle is ImageWarpHandle.TopLeft or ImageWarpHandle.TopRight;
            // Perspective X follows vertical drag and Y follows horizontal drag, and the sign
            // depends on which corner is held.
            _item.ImageWarp.PerspectiveXPercent = _perspectiveX + (delta.Y / _height) * 80.0 * limit * (left ? 1.0 : -1.0);
            _item.ImageWarp.PerspectiveYPercent = _perspectiveY + (delta.X / _width) * 80.0 * limit * (top ? 1.0 : -1.0);
        }
        else if (_handle is ImageWarpHandle.Top or ImageWarpHandle.Bottom)
        {
            _item.ImageWarp.SkewXDegrees = _skewX + (delta.X / _width) * 45.0 * limit * (_handle == ImageWarpHandle.Top ? -1.0 : 1.0);
        }
        else
        {
            _item.ImageWarp.SkewYDegrees = _skewY + (delta.Y / _height) * 45.0 * limit * (_handle == ImageWarpHandle.Left ? -1.0 : 1.0);
        }
    }

    public void Cancel()
    {
        if (_item != null)
        {
            // All four starting values are written back together before the drag is cleared.
            _item.ImageWarp.Set(_skewX, _skewY, _perspectiveX, _perspectiveY);
        }

        Clear();
    }

    public void Clear()
    {
        _item = null;
    }

    private static Vector Rotate(Vector value, double radians)
    {
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new Vector(value.X * cos - value.Y * sin, value.X * sin + value.Y * cos);
    }
}
