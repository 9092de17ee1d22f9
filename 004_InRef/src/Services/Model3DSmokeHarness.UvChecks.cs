/*
 * Validates texture-coordinate handling for the 3D model preview and fails by throwing
 * InvalidDataException at the first check that does not hold. The main method runs the built-in
 * primitive UV checks and the legacy upgrade check. It then confirms that a mesh with no UVs
 * receives fallback coordinates, that a model with authored UVs keeps them, and that rendering the
 * textured model yields enough colored pixels. The remaining helpers are independent. They count
 * overlapping UV triangles with a bounding-box test followed by a separating-axis test, classify
 * checker capture pixels as red or blue, and compose and verify a contact sheet of primitive
 * captures. Small record structs carry probe results back to callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.Controls;
using InRef.Models;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// Runs the checks in a fixed order, so a failing primitive check stops execution before any
    /// material probe is built. The returned MaterialUvProbe bundles the primitive result, the
    /// loaded textured source and both applied counts. It also carries the rendered pixel count, so
    /// callers can report what passed.
    /// </summary>
    private static MaterialUvProbe ValidateMaterialUvPaths(
        Model3DPreviewService service,
        IReadOnlyDictionary<BuiltInModelPrimitive, string> primitivePaths,
        string textureProbePrimitivePath,
        string outputDirectory,
        string textureProbePath)
    {
        PrimitiveUvProbe primitiveUvProbe = ValidateBuiltInPrimitiveUvs(
            service,
            primitivePaths,
            outputDirectory,
            textureProbePath);
        ValidateLegacyPrimitiveUvUpgrade(service, outputDirectory);

        // This fixture has positions and indices but no TextureCoordinates, so any coordinates
        // found after the material step must have been generated by the preview host.
        Model3DGroup fallbackSourceModel = CreateUvLessTextureProbeModel();
        Model3DGroup fallbackModel = BoardModelOverlayHost.CreateMaterialPreviewModel(
            fallbackSourceModel,
            new ModelMaterialSettings
            {
                Name = "UV-less Fallback Probe",
                BaseColorPath = textureProbePath
            },
            out int fallbackApplied);
        GeometryModel3D[] fallbackGeometry = EnumerateGeometry(fallbackModel).ToArray();
        // The fixture has exactly one mesh, so the applied count must be exactly 1. Each mesh
        // needs one texture coordinate per position, otherwise texture sampling would not line up
        // with the vertices.
        if (fallbackApplied != 1 || fallbackGeometry.Length != 1 ||
            fallbackGeometry.Any(geometry => geometry.Geometry is not MeshGeometry3D mesh ||
                                             mesh.TextureCoordinates.Count != mesh.Positions.Count))
        {
            throw new InvalidDataException(
                "The explicit UV-less import fixture did not receive usable fallback coordinates.");
        }

        Model3DGroup texturedSource = service.LoadNormalizedModel(textureProbePrimitivePath);
        Model3DGroup texturedModel = BoardModelOverlayHost.CreateMaterialPreviewModel(
            texturedSource,
            new ModelMaterialSettings
            {
                Name = "Texture Probe",
                BaseColorPath = textureProbePath
            },
            out int textureApplied);
        GeometryModel3D[] texturedGeometry = EnumerateGeometry(texturedModel).ToArray();
        // Here the applied count must be 0, unlike the UV-less probe's 1, because this model
        // already carries authored coordinates. A count above zero, or coordinates that no longer
        // match the positions, is treated as the authored UVs being discarded.
        if (textureApplied != 0 || texturedGeometry.Length == 0 ||
            texturedGeometry.Any(geometry => geometry.Geometry is not MeshGeometry3D mesh ||
                                             mesh.TextureCoordinates.Count != mesh.Positions.Count))
        {
            throw new InvalidDataException(
                "The built-in texture probe discarded its authored UV coordinates.");
        }

        string renderedTexturePath = Path.Combine(outputDirectory, "model-smoke-textured-preview.png");
        Viewport3D viewport = service.CreateViewport(
            model: texturedModel,
            yawDegrees: 28d,
            pitchDegrees: -18d,
            cameraDistanceScale: 1d,
            orthographic: true,
            verticalOffsetPixels: 0d);
        service.CaptureViewport(
            viewport,
            renderedTexturePath,
            width: 480,
            height: UvCheckerTileWidth);
        // A blank or untextured capture would have almost no saturated opaque pixels, so 250 acts
        // as a minimum that a visible textured model easily exceeds.
        int texturedPixels = CountSaturatedOpaquePixels(renderedTexturePath);
        if (texturedPixels < 250)
        {
            throw new InvalidDataException(
                $"The material render probe produced a white or empty viewport ({texturedPixels} textured pixels).");
        }

        return new MaterialUvProbe(
            primitiveUvProbe,
            texturedSource,
            textureApplied,
            fallbackApplied,
            texturedPixels);
    }

    /// <summary>
    /// Builds a flat 2×2 quad from four corners and two triangles (0,1,2 and 0,2,3). It
    /// deliberately sets no TextureCoordinates and no material, so any UVs after processing come
    /// from the fallback path.
    /// </summary>
    private static Model3DGroup CreateUvLessTextureProbeModel()
    {
        MeshGeometry3D mesh = new()
        {
            Positions = new Point3DCollection
            {
                new Point3D(-1d, -1d, 0d),
                new Point3D(1d, -1d, 0d),
                new Point3D(1d, 1d, 0d),
                new Point3D(-1d, 1d, 0d)
            },
            TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
        };
        return new Model3DGroup
        {
            Children =
            {
                new GeometryModel3D
                {
                    Geometry = mesh
                }
            }
        };
    }

    /// <summary>
    /// Returns the 2D cross product of the first two edges, which is twice the signed triangle
    /// area. For example, (0,0),(1,0),(0,1) gives 1·1 − 0·0 = 1, so the area is 0.5. Reversing the
    /// winding flips the sign, and collinear points give 0.
    /// </summary>
    private static double SignedUvAreaTwice(UvTriangle triangle) =>
        (triangle.Second.X - triangle.First.X) *
        (triangle.Third.Y - triangle.First.Y) -
        (triangle.Second.Y - triangle.First.Y) *
        (triangle.Third.X - triangle.First.X);

    /// <summary>
    /// Tests every unordered pair exactly once, giving n·(n−1)/2 tests, so three triangles need
    /// three tests. An empty or single-triangle list returns 0.
    /// </summary>
    private static int CountPositiveAreaUvOverlaps(
        IReadOnlyList<UvTriangle> triangles)
    {
        int overlaps = 0;
        for (int first = 0; first < triangles.Count; first++)
        {
            for (int second = first + 1; second < triangles.Count; second++)
            {
                if (HasPositiveAreaUvOverlap(triangles[first], triangles[second]))
                {
                    overlaps++;
                }
            }
        }

        return overlaps;
    }

    /// <summary>
    /// Overlap must exceed UvOverlapTolerance on every tested axis. Triangles that only share an
    /// edge or a vertex therefore project to touching intervals and are not counted as overlapping.
    /// </summary>
    private static bool HasPositiveAreaUvOverlap(
        UvTriangle first,
        UvTriangle second)
    {
        Vector2 firstMinimum = Vector2.Min(
            first.First, Vector2.Min(first.Second, first.Third));
        Vector2 firstMaximum = Vector2.Max(
            first.First, Vector2.Max(first.Second, first.Third));
        Vector2 secondMinimum = Vector2.Min(
            second.First, Vector2.Min(second.Second, second.Third));
        Vector2 secondMaximum = Vector2.Max(
            second.First, Vector2.Max(second.Second, second.Third));
        // Cheap bounding-box rejection: if the boxes' shared extent on X or Y is within tolerance,
        // the triangles cannot overlap, and the axis test is skipped.
        if (Math.Min(firstMaximum.X, secondMaximum.X) -
            Math.Max(firstMinimum.X, secondMinimum.X) <=
            UvOverlapTolerance ||
            Math.Min(firstMaximum.Y, secondMaximum.Y) -
            Math.Max(firstMinimum.Y, secondMinimum.Y) <=
            UvOverlapTolerance)
        {
            return false;
        }

        // For two triangles, the separating axis theorem only needs the three edge normals of
        // each, so six axes are enough.
        Span<Vector2> axes = stackalloc Vector2[6];
        AddUvTriangleAxes(first, axes[..3]);
        AddUvTriangleAxes(second, axes[3..]);
        foreach (Vector2 axis in axes)
        {
            // A repeated vertex produces a zero-length edge and normal; normalizing it would give
            // NaN, so it is skipped.
            if (axis.LengthSquared() <= float.Epsilon)
            {
                continue;
            }

            // Normalizing keeps projected interval lengths in UV units, so the same tolerance
            // applies on every axis.
            Vector2 normalizedAxis = Vector2.Normalize(axis);
            ProjectUvTriangle(
                first, normalizedAxis, out double firstProjectionStart,
                out double firstProjectionEnd);
            ProjectUvTriangle(
                second, normalizedAxis, out double secondProjectionStart,
                out double secondProjectionEnd);
            // Any axis whose projected intervals overlap by no more than the tolerance separates
            // the triangles, which ends the test early.
            if (Math.Min(
                    firstProjectionEnd, secondProjectionEnd) -
                Math.Max(firstProjectionStart, secondProjectionStart) <=
                UvOverlapTolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rotates each edge by 90 degrees to get its normal. For example, edge (1,0) becomes axis
    /// (0,1), and edge (0,1) becomes (−1,0). The span must hold at least three entries.
    /// </summary>
    private static void AddUvTriangleAxes(
        UvTriangle triangle,
        Span<Vector2> axes)
    {
        Vector2 firstEdge = triangle.Second - triangle.First;
        Vector2 secondEdge = triangle.Third - triangle.Second;
        Vector2 thirdEdge = triangle.First - triangle.Third;
        axes[0] = new Vector2(-firstEdge.Y, firstEdge.X);
        axes[1] = new Vector2(-secondEdge.Y, secondEdge.X);
        axes[2] = new Vector2(-thirdEdge.Y, thirdEdge.X);
    }

    /// <summary>
    /// Projects the three vertices onto the axis and keeps the extremes. The float dot products are
    /// widened to double for the interval comparison.
    /// </summary>
    private static void ProjectUvTriangle(
        UvTriangle triangle,
        Vector2 axis,
        out double minimum,
        out double maximum)
    {
        float first = Vector2.Dot(triangle.First, axis);
        float second = Vector2.Dot(triangle.Second, axis);
        float third = Vector2.Dot(triangle.Third, axis);
        minimum = Math.Min(first, Math.Min(second, third));
        maximum = Math.Max(first, Math.Max(second, third));
    }

    private static UvCheckerSample MeasureUvChecker(BitmapSource source)
    {
        // Conversion to Bgra32 fixes the byte order as blue, green, red, alpha, with four bytes
        // per pixel. This is why the stride is width × 4 and the loop steps by 4.
        FormatConvertedBitmap converted = new(
            source,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0d);
        int stride = converted.PixelWidth * 4;
        byte[] pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);

        int opaque = 0;
        int red = 0;
        int blue = 0;
        for (int offset = 0; offset < pixels.Length; offset += 4)
        {
            // Pixels with alpha below 64 are treated as background and excluded from every count.
            if (pixels[offset + 3] < 64)
            {
                continue;
            }

            opaque++;
            byte b = pixels[offset];
            byte r = pixels[offset + 2];
            // A pixel counts as red only if red exceeds blue by 30 and green by 20. For example,
            // B=40, G=50, R=200 qualifies. The red and blue conditions cannot both hold, so no
            // pixel is counted twice.
            if (r >= b + 30 && r >= pixels[offset + 1] + 20)
            {
                red++;
            }

            if (b >= r + 30 && b >= pixels[offset + 1] + 20)
            {
                blue++;
            }
        }

        return new UvCheckerSample(opaque, red, blue);
    }

    /// <summary>
    /// Lays the captures out left to right in rows of three. For example, index 4 lands in column
    /// 1, row 1, at (UvCheckerTileWidth, UvCheckerTileHeight). Each tile gets a bordered 310×250
    /// panel inset by 5, a label at (12,9), and the capture scaled into 300×220 at (10,31).
    /// </summary>
    private static BitmapSource CreateUvCheckerContactSheet(
        IReadOnlyList<(BuiltInModelPrimitive Primitive, BitmapSource Capture)> captures,
        int width,
        int height)
    {
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(14, 18, 24)),
                null,
                new Rect(0, 0, width, height));
            for (int index = 0; index < captures.Count; index++)
            {
                int column = index % 3;
                int row = index / 3;
                int x = column * UvCheckerTileWidth;
                int y = row * UvCheckerTileHeight;
                context.DrawRectangle(
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(20, 25, 34)),
                    new System.Windows.Media.Pen(
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(48, 58, 72)),
                        1d),
                    new Rect(x + 5, y + 5, 310, 250));
                FormattedText label = new(
                    BuiltInModelPrimitiveService.GetDisplayName(captures[index].Primitive),
                    CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Segoe UI Semibold"),
                    13d,
                    System.Windows.Media.Brushes.White,
                    1d);
                context.DrawText(label, new System.Windows.Point(x + 12, y + 9));
                context.DrawImage(captures[index].Capture, new Rect(x + 10, y + 31, 300, 220));
            }
        }

        // Rendering at 96 DPI makes device-independent units equal pixels, so the width and height
        // passed in are the bitmap's pixel size. Freezing makes the result immutable.
        RenderTargetBitmap sheet = new(
            width,
            height,
            96d,
            96d,
            System.Windows.Media.PixelFormats.Pbgra32);
        sheet.Render(visual);
        sheet.Freeze();
        return sheet;
    }

    private static void ValidateUvCheckerContactSheet(
        string path,
        int expectedWidth,
        int expectedHeight)
    {
        // Files under 4096 bytes are rejected before decoding, which catches missing or truncated
        // writes early.
        if (!File.Exists(path) || new FileInfo(path).Length < 4096L)
        {
            throw new InvalidDataException(
                "The built-in UV checker contact sheet was not written completely.");
        }

        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
        // OnLoad decodes the whole image before the stream is disposed. ReadWrite sharing lets the
        // file open while another handle still has it open.
        BitmapFrame frame = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad)
            .Frames.FirstOrDefault() ??
            throw new InvalidDataException(
                "The built-in UV checker contact sheet did not contain a bitmap frame.");
        // Only the pixel dimensions are compared; the image content is not inspected.
        if (frame.PixelWidth != expectedWidth || frame.PixelHeight != expectedHeight)
        {
            throw new InvalidDataException(
                $"The built-in UV checker contact sheet had the wrong dimensions " +
                $"({frame.PixelWidth}x{frame.PixelHeight}).");
        }
    }

    /// <summary>
    /// Immutable value records that hold probe measurements so callers can compare them and report
    /// the results.
    /// </summary>
    private readonly record struct ModelOverlayInteractionProbe(
        int ViewportSamples,
        int ViewportSyncs,
        double MaximumEdgeErrorDip,
        Size StableSceneSize,
        Size StableViewportSize,
        int SceneSizeChanges,
        int ZoomMotionSamples,
        int GeometrySyncs,
        bool MovementPassed,
        bool ModelInstanceStayedStable);

    private readonly record struct GeometryFramingParityProbe(
        int Cases,
        int Vertices,
        double MaximumError);

    private readonly partial record struct PbrMaterialResponseProbe(
        int DiffuseCenterLuminance,
        int LowRoughnessCenterLuminance,
        int BlackAmbientCenterLuminance,
        int DarkRockMedianLuminance,
        int DarkRockHighlightPixels,
        int DarkRockMedianRed,
        int DarkRockMedianGreen,
        int DarkRockMedianBlue,
        int NeutralMedianLuminance);
}
