/*
 * For each value of MaterialPreviewShape, checks the shape's mesh, renders the material on a 480
 * by 360 showcase scene, saves the capture as a PNG named after the shape, and measures that
 * capture from its alpha channel. The material settings are cloned for each shape, so no scene
 * shares them with the caller's material. The returned list holds one record per shape with vertex
 * and triangle counts, coverage, active map count and the PNG path.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// Every preview shape builds one valid material mesh and renders the material on its own
    /// showcase scene: the capture must cover at least 5% of the frame and keep transparent corners.
    /// </summary>
    private static object ValidatePreviewShapes(LocalAssetMaterial material, string output)
    {
        var evidence = new List<object>();
        foreach (var shape in Enum.GetValues<MaterialPreviewShape>())
        {
            var mesh = ValidatePreviewShapeGeometry(shape);
            using var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                MaterialPreviewGeometry.Create(shape), material.Settings.Clone(), -32, 22, 480, 360, 1,
                new MaterialShowcaseSettings());
            var capture = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 480, 360);
            var path = Path.Combine(output, "material-preview-shape-" + shape.ToString().ToLowerInvariant() + ".png");
            SaveBitmap(capture, path);
            var converted = new FormatConvertedBitmap(capture, PixelFormats.Bgra32, null, 0);
            // After conversion to Bgra32 each pixel is four bytes with alpha last, so alpha sits
            // at every index that is 3 mod 4; the stride is width times four with no padding.
            var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
            converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
            var covered = 0;
            for (var alpha = 3; alpha < pixels.Length; alpha += 4)
                covered += pixels[alpha] > 0 ? 1 : 0;
            // Coverage counts any non-zero alpha as covered; for a 480 by 360 frame, the 5% floor
            // is 8640 of 172800 pixels.
            var coverage = covered / (double)(converted.PixelWidth * converted.PixelHeight);
            var lastRow = (converted.PixelHeight - 1) * converted.PixelWidth * 4;
            // The four alpha bytes read belong to the top-left, top-right, bottom-left and
            // bottom-right pixels.
            var cornersClear = pixels[3] == 0 && pixels[converted.PixelWidth * 4 - 1] == 0
                               && pixels[lastRow + 3] == 0 && pixels[^1] == 0;
            Require(coverage >= 0.05 && cornersClear,
                $"The {shape} material preview covered {coverage:P1} of its frame or filled its corners.");
            evidence.Add(new
            {
                shape = shape.ToString(),
                vertices = mesh.Positions.Count,
                triangles = mesh.TriangleIndices.Count / 3,
                coverage,
                scene.ActiveMapCount,
                assetEvidence = path
            });
        }

        return evidence;
    }
}
