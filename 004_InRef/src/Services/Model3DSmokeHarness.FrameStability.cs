using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.ViewModels;
using PbrCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// Orbits the camera 36 degrees around its target and back in seven frames: the frame rendered
    /// back at the start pose must reproduce the first one.
    /// </summary>
    private static RotationStabilityProbe ValidateRotationFrameStability(Model3DPbrScene scene, string? directory)
        => ValidateFrameStability(scene, directory, "rotation", [0, 12, 24, 36, 24, 12, 0], (camera, target, offset, angle) =>
        {
            var rotated = new RotateTransform3D(new AxisAngleRotation3D(camera.UpDirection, angle)).Transform(offset);
            camera.Position = target + rotated;
            camera.LookDirection = -rotated;
        });

    /// <summary>Dollies the camera in to 55% of its distance and back out in seven frames.</summary>
    private static RotationStabilityProbe ValidateZoomFrameStability(Model3DPbrScene scene, string? directory)
        => ValidateFrameStability(scene, directory, "zoom", [1, 0.85, 0.7, 0.55, 0.7, 0.85, 1], (camera, target, offset, factor) =>
        {
            camera.Position = target + offset * factor;
            camera.LookDirection = -offset * factor;
        });

    private static RotationStabilityProbe ValidateFrameStability(
        Model3DPbrScene scene, string? directory, string name, double[] steps,
        Action<PbrCamera, Point3D, Vector3D, double> pose)
    {
        var camera = scene.Viewport.Camera
            ?? throw new InvalidDataException($"The {name} probe scene has no camera.");
        var (position, look) = (camera.Position, camera.LookDirection);
        var target = position + look;
        byte[]? first = null, last = null;
        try
        {
            for (var frame = 0; frame < steps.Length; frame++)
            {
                pose(camera, target, -look, steps[frame]);
                var bitmap = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 240, 240);
                if (directory is not null)
                    SavePng(bitmap, Path.Combine(directory, $"model-smoke-{name}-{frame}.png"));
                var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
                converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
                first ??= pixels;
                last = pixels;
            }
        }
        finally
        {
            camera.Position = position;
            camera.LookDirection = look;
        }

        double sumOfSquares = 0;
        var maximumDelta = 0;
        for (var i = 0; i < first!.Length; i++)
        {
            var delta = Math.Abs(first[i] - last![i]);
            sumOfSquares += delta * delta;
            maximumDelta = Math.Max(maximumDelta, delta);
        }

        var rms = Math.Sqrt(sumOfSquares / Math.Max(1, first.Length));
        // A render at the same pose is deterministic up to filtering noise.
        if (rms > 2.0 || maximumDelta > 32)
            throw new InvalidDataException(
                $"Returning the {name} to its start pose did not reproduce the first frame (RMS {rms:F3}, max {maximumDelta}).");
        return new RotationStabilityProbe(first.Length, rms, maximumDelta);
    }

    /// <summary>
    /// A reopened live model starts from its cached preview: the inspector is open, the cached
    /// preview file exists, and the live frame is not yet marked ready.
    /// </summary>
    private static void ValidateCachedPreviewHandoffStart(ImageItemViewModel item)
    {
        if (!item.IsModelInspectorOpen || !item.HasModelPreview || !File.Exists(item.ModelPreviewPath) || item.IsModelLiveFrameReady)
            throw new InvalidDataException(
                $"The reopened model did not start from its cached preview (inspector={item.IsModelInspectorOpen}, " +
                $"preview={item.HasModelPreview}, liveReady={item.IsModelLiveFrameReady}).");
    }
}
