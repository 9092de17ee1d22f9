/*
 * Checks that a neutral capsule model renders with consistent normals and without coloured
 * shading, and holds two cube OBJ fixtures with paired hash constants. The capsule check loads and
 * normalizes the model and builds a PBR render scene from it. It then compares each triangle's
 * winding against its vertex normals, captures a transparent preview, and measures how many opaque
 * pixels are strongly saturated. Any failed check throws InvalidDataException; success leaves a
 * PNG and a text report in the output directory.
 */
using System;
using System.IO;
using HelixToolkit;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using InRef.Models;
using WpfMedia3D = System.Windows.Media.Media3D;
using WpfFormatConvertedBitmap = System.Windows.Media.Imaging.FormatConvertedBitmap;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using WpfPoint = System.Windows.Point;
using WpfDrawingContext = System.Windows.Media.DrawingContext;
using WpfDrawingVisual = System.Windows.Media.DrawingVisual;
using WpfGeometry = System.Windows.Media.Geometry;
using WpfGeometryCombineMode = System.Windows.Media.GeometryCombineMode;
using WpfPathGeometry = System.Windows.Media.PathGeometry;
using WpfPathFigure = System.Windows.Media.PathFigure;
using SysMatrix4x4 = System.Numerics.Matrix4x4;
using SysQuaternion = System.Numerics.Quaternion;
using SysVector3 = System.Numerics.Vector3;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    private const string PreHardEdgeCubeHash =
        "9792337AA9DE36DA669F8482803A87BC749E8179D65233DB93D5D214EE8244DE";
    private const string HardEdgePreUvCubeHash =
        "FAEA640FB897017D9DFAADFB6BB8E5D9CEA322B162D44229D1ADFFDB6DDF6970";
    /// <summary>
    /// Eight corner vertices shared by six quad faces, so each corner is referenced by three faces;
    /// OBJ face indices are 1-based.
    /// </summary>
    private const string PreHardEdgeCubeObj =
        "# InRef built-in 3D primitive\r\n" +
        "o Cube\r\n" +
        "v -0.8 -0.8 -0.8\r\n" +
        "v 0.8 -0.8 -0.8\r\n" +
        "v 0.8 0.8 -0.8\r\n" +
        "v -0.8 0.8 -0.8\r\n" +
        "v -0.8 -0.8 0.8\r\n" +
        "v 0.8 -0.8 0.8\r\n" +
        "v 0.8 0.8 0.8\r\n" +
        "v -0.8 0.8 0.8\r\n" +
        "f 1 4 3 2\r\n" +
        "f 5 6 7 8\r\n" +
        "f 1 5 8 4\r\n" +
        "f 2 3 7 6\r\n" +
        "f 1 2 6 5\r\n" +
        "f 4 8 7 3\r\n";
    /// <summary>
    /// Same cube with 24 vertices, four per face, so no two faces share a vertex index even where
    /// positions coincide; the sixth face uses indices 21 to 24.
    /// </summary>
    private const string HardEdgePreUvCubeObj =
        "# InRef built-in 3D primitive\r\n" +
        "o Cube\r\n" +
        "v -0.8 -0.8 -0.8\r\n" +
        "v -0.8 0.8 -0.8\r\n" +
        "v 0.8 0.8 -0.8\r\n" +
        "v 0.8 -0.8 -0.8\r\n" +
        "v -0.8 -0.8 0.8\r\n" +
        "v 0.8 -0.8 0.8\r\n" +
        "v 0.8 0.8 0.8\r\n" +
        "v -0.8 0.8 0.8\r\n" +
        "v -0.8 -0.8 -0.8\r\n" +
        "v -0.8 -0.8 0.8\r\n" +
        "v -0.8 0.8 0.8\r\n" +
        "v -0.8 0.8 -0.8\r\n" +
        "v 0.8 -0.8 -0.8\r\n" +
        "v 0.8 0.8 -0.8\r\n" +
        "v 0.8 0.8 0.8\r\n" +
        "v 0.8 -0.8 0.8\r\n" +
        "v -0.8 -0.8 -0.8\r\n" +
        "v 0.8 -0.8 -0.8\r\n" +
        "v 0.8 -0.8 0.8\r\n" +
        "v -0.8 -0.8 0.8\r\n" +
        "v -0.8 0.8 -0.8\r\n" +
        "v -0.8 0.8 0.8\r\n" +
        "v 0.8 0.8 0.8\r\n" +
        "v 0.8 0.8 -0.8\r\n" +
        "f 1 2 3 4\r\n" +
        "f 5 6 7 8\r\n" +
        "f 9 10 11 12\r\n" +
        "f 13 14 15 16\r\n" +
        "f 17 18 19 20\r\n" +
        "f 21 22 23 24\r\n";
    private const int UvCheckerTileWidth = 320;
    private const int UvCheckerTileHeight = 260;
    private const int UvCheckerRenderWidth = 300;
    private const int UvCheckerRenderHeight = 220;
    private const double UvCoordinateTolerance = 0.00001;
    private const double UvAreaTolerance = 0.00000001;
    private const double UvOverlapTolerance = 0.000002;

    /// <summary>
    /// Writes two files into outputDirectory; File.WriteAllText throws if that directory does not
    /// exist.
    /// </summary>
    private static void ValidateNeutralCapsuleShading(
        Model3DPreviewService service,
        string path,
        string outputDirectory)
    {
        var scene = service.LoadNormalizedModel(path);
        // The using declaration disposes the render scene when the method exits, after the preview
        // has been captured from it.
        using var renderScene = Model3DPbrMaterialPipeline.CreateScene(
            scene,
            new ModelMaterialSettings(),
            28,
            -18,
            1,
            true,
            0,
            false,
            false,
            null);
        foreach (var mesh in renderScene.Meshes)
        {
            // Every mesh must be a SharpDX MeshGeometry3D with positions, normals and indices; any
            // other mesh fails the whole check rather than being skipped.
            if (mesh.Geometry is not HelixToolkit.SharpDX.MeshGeometry3D geometry
                || geometry.Positions is null
                || geometry.Normals is null
                || geometry.Indices is null)
            {
                throw new InvalidDataException("The capsule did not contain renderable normals.");
            }
            // Indices are read as a triangle list in steps of three.
            for (var i = 0; i < geometry.Indices.Count; i += 3)
            {
                var ia = geometry.Indices[i];
                var ib = geometry.Indices[i + 1];
                var ic = geometry.Indices[i + 2];
                // The cross product of two edges follows the winding order; a degenerate triangle
                // gives a zero vector, and normalizing it yields NaN.
                var face = SysVector3.Normalize(SysVector3.Cross(
                    geometry.Positions[ib] - geometry.Positions[ia],
                    geometry.Positions[ic] - geometry.Positions[ia]));
                // Sum of the three vertex normals, normalized, as the shading direction across the
                // triangle.
                var average = SysVector3.Normalize(
                    geometry.Normals[ia] + geometry.Normals[ib] + geometry.Normals[ic]);
                // A dot below 0.95 means the two directions differ by more than about 18 degrees;
                // a negative dot means winding and normals point in opposite directions.
                if (!float.IsFinite(face.X) || SysVector3.Dot(face, average) < 0.95f)
                    throw new InvalidDataException($"Capsule triangle {i / 3} had inverted or discontinuous normals.");
            }
        }

        var rendered = Model3DPbrMaterialPipeline.CaptureTransparentPreview(renderScene, 560, 368);
        SavePng(rendered, Path.Combine(outputDirectory, "model-smoke-capsule-neutral.png"));
        // Bgra32 gives four bytes per pixel in the order blue, green, red, alpha, so the stride is
        // width times four.
        var pixels = new WpfFormatConvertedBitmap(
            rendered,
            WpfPixelFormats.Bgra32,
            null,
            0);
        var stride = pixels.PixelWidth * 4;
        var bytes = new byte[stride * pixels.PixelHeight];
        pixels.CopyPixels(bytes, stride, 0);
        var opaque = 0;
        var coloured = 0;
        for (var i = 0; i < bytes.Length; i += 4)
        {
            // Pixels with alpha below 250 are skipped, so the background and soft silhouette edges
            // are not counted.
            if (bytes[i + 3] < 250) continue;
            opaque++;
            var max = Math.Max(bytes[i], Math.Max(bytes[i + 1], bytes[i + 2]));
            var min = Math.Min(bytes[i], Math.Min(bytes[i + 1], bytes[i + 2]));
            // Channel spread decides saturation: (200,120,120) has spread 80 and counts as
            // coloured, while (180,170,175) has spread 10 and does not.
            if (max - min > 64) coloured++;
        }
        // With 20000 opaque pixels, at most 200 may be coloured (integer division); fewer than
        // 1000 opaque pixels fails regardless.
        if (opaque < 1000 || coloured > opaque / 100)
            throw new InvalidDataException(
                $"The neutral capsule has unexpected coloured shading ({coloured}/{opaque} saturated pixels).");
        // The report is written only after both the normal check and the pixel check have passed.
        File.WriteAllText(
            Path.Combine(outputDirectory, "model-smoke-capsule-neutral.txt"),
            $"CAPSULE_SHADING_OK opaquePixels={opaque} saturatedPixels={coloured}");
    }
}
