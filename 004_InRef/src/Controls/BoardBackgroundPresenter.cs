/*
 * Turns a tiled image background into a brush that follows the camera with its own zoom and pan
 * rate. ResolveBrush checks whether the presentation qualifies, clones its ImageBrush once for
 * each source-and-motion pair and attaches a MatrixTransform that this presenter owns.
 * UpdateCamera then rewrites only that transform's matrix as the camera moves. Reset clears the
 * cached state so the next brush that qualifies starts fresh.
 */
using System.Windows;
using System.Windows.Media;
using InRef.Services;

namespace InRef.Controls;

internal sealed class BoardBackgroundPresenter
{
    /// <summary>
    /// Original brush, kept only for the reference comparison; the clone in _brush is the one that
    /// gets transformed and returned.
    /// </summary>
    private Brush? _source;
    private ImageBrush? _brush;
    private MatrixTransform? _transform;
    private BoardBackgroundMotionProfile _motion;
    private Rect _baseTileViewport = Rect.Empty;

    internal Matrix CurrentTransformForDiagnostics => _transform?.Matrix ?? Matrix.Identity;

    public Brush? ResolveBrush(
        BoardBackgroundPresentation presentation,
        Matrix camera,
        Size viewportSize)
    {
        // Only an enabled, tiled brush with an absolute tile viewport of positive size gets
        // motion; anything else is passed back unchanged after the cache is cleared.
        if (presentation.Brush is not ImageBrush source
            || !presentation.Motion.IsEnabled
            || source.TileMode != TileMode.Tile
            || source.ViewportUnits != BrushMappingMode.Absolute
            || source.Viewport.Width <= 0
            || source.Viewport.Height <= 0)
        {
            Reset();
            return presentation.Brush;
        }

        // A new clone is made only when the source instance or the motion profile changes, so
        // repeated calls with the same brush keep updating one transform.
        if (!ReferenceEquals(_source, source) || !_motion.Equals(presentation.Motion))
        {
            _source = source;
            _brush = source.CloneCurrentValue();
            _transform = new MatrixTransform();
            _brush.Transform = _transform;
            _motion = presentation.Motion;
            _baseTileViewport = source.Viewport;
        }

        UpdateCamera(camera, viewportSize);
        return _brush;
    }

    public void UpdateCamera(Matrix camera, Size viewportSize)
    {
        if (_transform is null || _baseTileViewport.IsEmpty || !_motion.IsEnabled)
        {
            return;
        }

        var transform = CalculateTransform(camera, viewportSize, _baseTileViewport, _motion);
        if (!_transform.Matrix.Equals(transform))
        {
            _transform.Matrix = transform;
        }
    }

    public void Reset()
    {
        _source = null;
        _brush = null;
        _transform = null;
        _motion = default;
        _baseTileViewport = Rect.Empty;
    }

    internal static Matrix CalculateTransform(
        Matrix camera,
        Size viewportSize,
        Rect baseTileViewport,
        BoardBackgroundMotionProfile motion)
    {
        if (!motion.IsEnabled || baseTileViewport.IsEmpty
            || baseTileViewport.Width <= 0 || baseTileViewport.Height <= 0)
        {
            return Matrix.Identity;
        }

        // Zoom is read from M11 alone; a zero, infinite or NaN value falls back to 1 so the
        // logarithm below stays defined.
        var absoluteZoom = Math.Abs(camera.M11);
        if (!double.IsFinite(absoluteZoom) || absoluteZoom <= 0)
        {
            absoluteZoom = 1;
        }

        // This is zoom raised to ZoomExponent, then clamped to the profile's range; zoom 4 with
        // exponent 0.5 gives scale 2.
        var scale = Math.Exp(Math.Log(absoluteZoom) * motion.ZoomExponent);
        scale = Math.Clamp(scale, motion.MinimumScale, motion.MaximumScale);
        var width = double.IsFinite(viewportSize.Width) ? Math.Max(0, viewportSize.Width) : 0;
        var height = double.IsFinite(viewportSize.Height) ? Math.Max(0, viewportSize.Height) : 0;
        var centerX = width * 0.5;
        var centerY = height * 0.5;
        // The zoom is undone around the viewport center, and the centerX*(1-scale) term keeps that
        // center fixed while tiles scale. For example, width 800, zoom 4, scale 2, OffsetX 1200
        // and PanFactor 0.5 give cameraX 600 and an offset of -100, which wraps to 100 for a
        // 100-wide tile scaled to 200.
        var cameraX = (camera.OffsetX - centerX) / absoluteZoom + centerX;
        var cameraY = (camera.OffsetY - centerY) / absoluteZoom + centerY;
        var blendedOffsetX = centerX * (1 - scale) + cameraX * motion.PanFactor;
        var blendedOffsetY = centerY * (1 - scale) + cameraY * motion.PanFactor;
        var scaledTileWidth = baseTileViewport.Width * scale;
        var scaledTileHeight = baseTileViewport.Height * scale;
        blendedOffsetX = WrapTileOffset(blendedOffsetX, scaledTileWidth);
        blendedOffsetY = WrapTileOffset(blendedOffsetY, scaledTileHeight);
        return new Matrix(
            scale,
            0,
            0,
            scale,
            blendedOffsetX,
            blendedOffsetY);
    }

    private static double WrapTileOffset(double offset, double period)
    {
        if (!double.IsFinite(offset) || !double.IsFinite(period) || period <= 0)
        {
            return 0;
        }

        // C# remainder keeps the dividend's sign, so negative results are shifted up into [0,
        // period).
        var wrapped = offset % period;
        return wrapped < 0 ? wrapped + period : wrapped;
    }
}
