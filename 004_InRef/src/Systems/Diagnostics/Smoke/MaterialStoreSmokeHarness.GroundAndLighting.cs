/*
 * Smoke checks render a material showcase scene at a fixed 960×720 size and judge the result from
 * raw Bgra32 pixels, where alpha is byte 3 of each 4-byte pixel. The ground-plane check builds one
 * scene and changes its rotation and shadow settings in a fixed order. Each capture is compared
 * with earlier ones: ProjectGround and GroundPatchAlpha test grid placement, GroundCubeMask hides
 * the cube's pixels, and GroundMaterialChanges counts opaque colour changes. The lighting check
 * builds a new scene for each light candidate and yaw, overrides its lights through
 * SetDiagnosticLight, and records luminance statistics and per-face samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using Color4 = HelixToolkit.Maths.Color4;
using LightNode = HelixToolkit.SharpDX.Model.Scene.LightNode;
using Light3D = HelixToolkit.Wpf.SharpDX.Light3D;
using MeshGeometryModel3D = HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D;
using PBRMaterial = HelixToolkit.Wpf.SharpDX.PBRMaterial;

namespace InRef.Systems.Diagnostics.Smoke
{
    internal static partial class MaterialStoreSmokeHarness
    {
        /// <summary>
        /// Starts with shadows off, then runs the steps in order: receiver structure, grid
        /// projection, cube contact, yaw and pitch changes, then shadow on, off, and on with a zero
        /// key. Later steps compare against captures taken earlier, so reordering them changes
        /// which frames are compared. Returns an anonymous object of the measured counts.
        /// </summary>
        private static object ValidateMaterialGroundPlane(LocalAssetMaterial material, string output)
        {
            // This one settings object is mutated and re-applied later to switch shadows and key
            // intensity, so its fields carry state between steps.
            var showcaseSettings = new MaterialShowcaseSettings
            {
                ShadowEnabled = false,
                KeyIntensity = 2.2,
                ShadowOpacity = 0.38
            };
            var specimen = MaterialPreviewGeometry.CreateRoundedCube(1);
            // Yaw 0 and pitch 18 here match the first capture's label. The 960×720 size must match
            // Capture's fixed buffer size and stride.
            var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                specimen,
                material.Settings.Clone(), 0, 18, 960, 720, showcaseSettings: showcaseSettings);

            // Collects the path of every saved PNG so the returned report lists them in capture
            // order.
            var captures = new List<string>();
            // Renders, saves a PNG named from the base-colour file name plus the label, then
            // returns a copy of the pixels with a stride of 960*4 = 3840 bytes. For pixel (x, y),
            // the alpha byte is at (y*960 + x)*4 + 3.
            byte[] Capture(string label)
            {
                // Requests a new render so that rotation or settings changes made since the last
                // capture can show in this frame.
                scene.Viewport.InvalidateRender();
                var bitmap = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 960, 720);
                var unique = Path.Combine(output,
                    $"{Path.GetFileNameWithoutExtension(material.Settings.BaseColorPath)}-ground-{label}.png");
                SaveBitmap(bitmap, unique);
                captures.Add(unique);
                // Converting to Bgra32 fixes the byte order to B, G, R, A, which every offset
                // calculation in this class relies on.
                var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                var result = new byte[960 * 720 * 4];
                converted.CopyPixels(result, 960 * 4, 0);
                return result;
            }

            try
            {
                // Every later check reads this receiver; a null floor throws InvalidDataException
                // before any capture is taken.
                var floor = scene.ShowcaseFloor ?? throw new InvalidDataException("The material has no world-space ground receiver.");
                // Four positions and six indices mean one quad made of two triangles. It must be
                // transparent, ignored by hit testing, and cast no shadow of its own.
                Require(floor.Geometry is HelixToolkit.SharpDX.MeshGeometry3D floorMesh &&
                        floorMesh.Positions?.Count == 4 &&
                        floorMesh.Indices?.Count == 6 &&
                        floor.IsTransparent &&
                        !floor.IsHitTestVisible &&
                        !floor.IsThrowingShadow,
                    "The grid must share one transparent, non-interactive receiver quad with the shadow.");
                // Exactly one mesh model may sit in the viewport items, so the grid and shadow
                // must share the floor rather than adding an overlay.
                Require(scene.Viewport.Items.OfType<MeshGeometryModel3D>().Count() == 1,
                    "The showcase introduced a second floor overlay rather than sharing its shadow receiver.");
                // With ShadowEnabled false, the floor stays rendered with zero albedo alpha, and
                // shadow mapping is off.
                Require(floor.Material is PBRMaterial {AlbedoColor.Alpha: 0} &&
                        floor.IsRendering &&
                        !scene.Viewport.IsShadowMappingEnabled,
                    "Disabling shadows also disabled the perspective grid or retained shadow opacity.");

                var defaultPan = Capture("pitch18-yaw0-grid");
                // Baseline projection evidence at pitch 18; its depth span is the reference for
                // the pitch-42 comparison.
                var defaultProjection = ValidateGroundProjection(scene, defaultPan, 960, 720);
                // The floor transform and camera position are recorded before any yaw change so
                // the later equality check can show that only the cube turned.
                var floorTransform = floor.Transform.Value;
                var cameraPosition = scene.Camera.Position;
                var contacts = new List<object>();
                // Each yaw and pitch pair moves the cube, and ValidateGroundContact must find the
                // same 0.012 gap at every pose.
                foreach (var rotation in new[] {(0.0, 18.0), (47.0, 18.0), (135.0, 42.0), (225.0, 58.0)})
                {
                    scene.SetMaterialShowcaseRotation(rotation.Item1, rotation.Item2);
                    contacts.Add(ValidateGroundContact(scene, specimen, rotation.Item1, rotation.Item2));
                }
                // Only the yaw differs from the default capture, so pixel differences away from
                // the cube would mean the grid itself moved.
                scene.SetMaterialShowcaseRotation(47, 18);
                Require(floor.Transform.Value == floorTransform && scene.Camera.Position == cameraPosition,
                    "Cube yaw rotated the floor or moved the shared perspective camera.");
                var yawedGrid = Capture("pitch18-yaw47-grid");
                // Marks the cube plus a 3-pixel border in both frames, so the loop below looks
                // only at floor pixels.
                var gridMask = GroundCubeMask(defaultPan, yawedGrid, 960, 720);
                var gridMoved = 0;
                var receiverSpecimenCollisions = 0;
                var maxGridAlpha = 0;
                // Counts floor pixels where either frame shows grid (alpha above 2). Those whose
                // alpha differs by more than 2 between yaw 0 and yaw 47 are counted as moved, and
                // the peak alpha is tracked.
                for (var pixel = 0; pixel < gridMask.Length; pixel++)
                {
                    if (gridMask[pixel]) continue;
                    var alphaOffset = pixel * 4 + 3;
                    maxGridAlpha = Math.Max(maxGridAlpha, Math.Max(defaultPan[alphaOffset], yawedGrid[alphaOffset]));
                    if (defaultPan[alphaOffset] <= 2 && yawedGrid[alphaOffset] <= 2)
                        continue;
                    gridMoved++;
                    if (Math.Abs(defaultPan[alphaOffset] - yawedGrid[alphaOffset]) > 2)
                        receiverSpecimenCollisions++;
                }
                // More than 500 visible samples, fewer than 20 shifted, and a peak alpha of at
                // most 40 keep the grid present, fixed, and faint.
                Require(gridMoved > 500 && receiverSpecimenCollisions < 20 && maxGridAlpha <= 40,
                    $"Yaw moved or made the grid opaque ({gridMoved} samples, {receiverSpecimenCollisions} moved, max alpha {maxGridAlpha}).");
                // Hiding the floor gives a cube-only frame. Rendering is switched back on right
                // after, because the later checks require the floor to be rendering.
                floor.IsRendering = false;
                var cubeOnly = Capture("pitch18-yaw47-cube-only");
                floor.IsRendering = true;
                // Only pixels opaque in both frames are compared, so grid pixels fade out of the
                // count and any change left is in the cube's own colour.
                var backdropCollisions = GroundMaterialChanges(yawedGrid, cubeOnly);
                Require(backdropCollisions < 20,
                    $"The ground receiver changed the material's own pixels ({backdropCollisions}).");

                // Raising the pitch from 18 to 42 at the same yaw should lengthen the floor's
                // projected depth.
                scene.SetMaterialShowcaseRotation(47, 42);
                var higherGrid = Capture("pitch42-yaw47-grid");
                var higherProjection = ValidateGroundProjection(scene, higherGrid, 960, 720);
                // Requires more than 30% growth; for example, a depth span of 100 pixels at pitch
                // 18 needs more than 130 at pitch 42.
                Require(higherProjection.DepthSpan > defaultProjection.DepthSpan * 1.30,
                    "Increasing view pitch did not open up the world-space floor's projected depth.");

                showcaseSettings.ShadowEnabled = true;
                // Settings only take effect when re-applied; changing the flag alone leaves the
                // scene unchanged.
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, showcaseSettings);
                var castShadow = scene.ShowcaseShadowMap;
                Require(floor.IsRendering &&
                        scene.Viewport.IsShadowMappingEnabled &&
                        castShadow?.IsRendering == true,
                    "Enabling the shadow did not retain the same visible grid receiver.");
                var gridStatic = Capture("pitch42-yaw47-grid-shadow");
                // Two captures with no change between them; this counts byte components, not
                // pixels, that differ by more than 2.
                var gridStaticRepeat = Capture("pitch42-yaw47-grid-shadow-repeat");
                var flickerPixels = gridStatic.Zip(gridStaticRepeat)
                    .Count(pair => Math.Abs(pair.First - pair.Second) > 2);
                Require(flickerPixels < 20,
                    $"The grid/shadow receiver flickered between identical frames ({flickerPixels} components).");
                // The mask is built from the shadowless and shadowed frames, so the cube's area is
                // excluded from both.
                var shadowMask = GroundCubeMask(higherGrid, gridStatic, 960, 720);
                var shadowPixels = 0;
                var maxShadowAlpha = 0;
                // A floor pixel counts as shadow when its alpha rises by more than 5 over the
                // shadowless frame. Combined grid and shadow alpha must stay at or below 125 so
                // the floor remains translucent.
                for (var pixel = 0; pixel < shadowMask.Length; pixel++)
                {
                    if (shadowMask[pixel]) continue;
                    var alphaOffset = pixel * 4 + 3;
                    maxShadowAlpha = Math.Max(maxShadowAlpha, gridStatic[alphaOffset]);
                    if (gridStatic[alphaOffset] - higherGrid[alphaOffset] > 5)
                        shadowPixels++;
                }
                Require(shadowPixels > 100 && maxShadowAlpha <= 125,
                    $"The grid lost the translucent cast shadow ({shadowPixels} pixels, combined alpha {maxShadowAlpha}).");
                // The shadow pass may darken the floor but must leave the cube's opaque pixels as
                // they were.
                var shadowColorChanges = GroundMaterialChanges(higherGrid, gridStatic);
                Require(shadowColorChanges < 20,
                    $"The grid/shadow pass altered {shadowColorChanges} material pixels.");

                showcaseSettings.ShadowEnabled = false;
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, showcaseSettings);
                // With the shadow off again, the frame must match the earlier pitch-42 capture to
                // within 20 byte components.
                var unshadowed = Capture("pitch42-yaw47-grid-return");
                var unshadowedChanges = higherGrid.Zip(unshadowed)
                    .Count(pair => Math.Abs(pair.First - pair.Second) > 2);
                Require(unshadowedChanges < 20 && floor.IsRendering && !scene.Viewport.IsShadowMappingEnabled,
                    $"Shadow removal did not restore the unchanged grid ({unshadowedChanges} components).");
                // A zero key intensity with ShadowEnabled true must still leave shadow mapping
                // off, because there is no key light to cast the shadow.
                showcaseSettings.KeyIntensity = 0;
                showcaseSettings.ShadowEnabled = true;
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, showcaseSettings);
                Require(floor.IsRendering && !scene.Viewport.IsShadowMappingEnabled &&
                        floor.Material is PBRMaterial {AlbedoColor.Alpha: 0},
                    "HDRI-only illumination hid the grid or left a shadow from the disabled key.");
                // Map count and mesh opacity are checked last to show that none of the ground
                // changes touched the specimen material.
                Require(scene.ActiveMapCount == ExpectedMapCount(material.Settings) &&
                        scene.Meshes.All(mesh => !mesh.IsTransparent),
                    "Ground-plane settings lost a validated map or specimen opacity.");
                // Several report names differ from their counters. For example, gridLinePairs
                // holds gridMoved and gridLinePairsMoved holds receiverSpecimenCollisions.
                return new
                {
                    gridLinePairs = gridMoved,
                    gridLinePairsMoved = receiverSpecimenCollisions,
                    maxGridAlpha,
                    groundCubeColorChanges = backdropCollisions,
                    shadowPixels,
                    maxShadowAlpha,
                    materialShadowColorChanges = shadowColorChanges,
                    shadowStableComponents = flickerPixels,
                    shadowDisabledComponents = unshadowedChanges,
                    defaultGroundProjection = defaultProjection,
                    higherGroundProjection = higherProjection,
                    contacts,
                    scene.ActiveMapCount,
                    captures
                };
            }
            finally
            {
                // Disposes the scene however the try block exits, including when a check fails
                // part-way through.
                scene.Dispose();
            }
        }

        /// <summary>
        /// Compares alpha at x = k·0.5 with alpha at x = (k+0.5)·0.5, over six columns that leave
        /// out -2 to 2 around the origin and eight rows. For example, column 3, row -4 samples x =
        /// 1.5 and x = 1.75 at z = -1.75. At least 12 usable pairs are needed, and 80% must have
        /// the first point brighter by more than 2.
        /// </summary>
        private static GroundProjectionEvidence ValidateGroundProjection(Model3DPbrScene scene, byte[] pixels, int width,
            int height)
        {
            var validPairs = 0;
            var cellGreaterPairs = 0;
            var cellAlpha = new List<int>();
            var lineAlpha = new List<int>();
            var cell = 0.5f;
            foreach (var column in new[] {-5, -4, -3, 3, 4, 5})
            {
                for (var row = -4; row <= 3; row++)
                {
                    var z = (row + 0.5) * cell;
                    var cellPoint = ProjectGround(scene, column * cell, z, width, height);
                    var linePoint = ProjectGround(scene, (column + 0.5) * cell, z, width, height);
                    var cellValue = GroundPatchAlpha(pixels, cellPoint, width, height);
                    var lineValue = GroundPatchAlpha(pixels, linePoint, width, height);
                    // A pair is skipped if either point is within 2 pixels of the image edge
                    // (value -1) or has an alpha above 64, which is too opaque for the faint grid.
                    if (cellValue < 0 || lineValue < 0 || cellValue > 64 || lineValue > 64) continue;
                    validPairs++;
                    cellAlpha.Add(cellValue);
                    lineAlpha.Add(lineValue);
                    if (cellValue >= 3 && cellValue > lineValue + 2) cellGreaterPairs++;
                }
            }

            Require(validPairs >= 12 && cellGreaterPairs >= validPairs * 0.80,
                $"Rendered grid lines did not follow projected world coordinates ({cellGreaterPairs}/{validPairs} line/cell pairs).");
            // Points one world unit apart at z = 1.5 and z = -1.5. The near span must be more than
            // 1.2 times the far span, as perspective requires.
            var near1 = ProjectGround(scene, -cell, 1.5, width, height);
            var near2 = ProjectGround(scene, cell, 1.5, width, height);
            var far1 = ProjectGround(scene, -cell, -1.5, width, height);
            var far2 = ProjectGround(scene, cell, -1.5, width, height);
            var nearScale = near2.X - near1.X;
            var farScale = far2.X - far1.X;
            Require(nearScale > farScale * 1.20, "World-space grid spacing no longer narrows with camera distance.");
            // The last argument is the vertical pixel distance between the near and far points.
            return new GroundProjectionEvidence(validPairs, cellGreaterPairs, cellAlpha.Average(), lineAlpha.Average(),
                nearScale, farScale, near1.Y - far1.Y);
        }

        /// <summary>
        /// Lifts a floor-local point on y = -1.012 into world space, then applies a perspective
        /// divide by camera Z minus point Z. Only the camera's Z position is used, so this treats
        /// the camera as lying on the Z axis looking toward -Z. A world X of 0 maps to pixel column
        /// 480.
        /// </summary>
        private static Point ProjectGround(Model3DPbrScene scene, double x, double z, int width, int height)
        {
            var floor = scene.ShowcaseFloor ?? throw new InvalidDataException("Ground projection has no receiver.");
            var point = floor.Transform.Transform(new Point3D(x, -1.012f, z));
            var projection = scene.Camera.CreateProjectionMatrix((double)width / height);
            var zScale = scene.Camera.Position.Z - point.Z;
            return new Point((0.5 + 0.5 * point.X * projection.M11 / zScale) * width,
                (0.5 - 0.5 * point.Y * projection.M22 / zScale) * height);
        }

        /// <summary>
        /// Returns the highest alpha in the 3×3 patch around the floored point, or -1 when the
        /// patch would come within 2 pixels of the border. The patch max tolerates a grid line
        /// landing a pixel off the projected spot.
        /// </summary>
        private static int GroundPatchAlpha(byte[] pixels, Point point, int width, int height)
        {
            var centerX = (int)Math.Floor(point.X);
            var centerY = (int)Math.Floor(point.Y);
            if (centerX < 2 || centerX >= width - 2 || centerY < 2 || centerY >= height - 2) return -1;
            var alpha = 0;
            for (var offsetY = -1; offsetY <= 1; offsetY++)
            for (var offsetX = -1; offsetX <= 1; offsetX++)
                alpha = Math.Max(alpha, pixels[((centerY + offsetY) * width + centerX + offsetX) * 4 + 3]);
            return alpha;
        }

        /// <summary>
        /// Measures the signed distance of every vertex of the specimen's first child mesh, after
        /// the model-group transform, from the transformed floor plane. The lowest distance must be
        /// 0.012 to within 1e-5. For example, a vertex at y = -1 with identity transforms gives -1
        /// - (-1.012) = 0.012.
        /// </summary>
        private static object ValidateGroundContact(Model3DPbrScene scene, Model3DGroup specimen, double yaw, double pitch)
        {
            var backdrop = scene.ShowcaseFloor ?? throw new InvalidDataException("Floor contact has no receiver.");
            var planePoint = backdrop.Transform.Transform(new Point3D(0, -1.012f, 0));
            // Transforming a Vector3D ignores translation, so only the floor's rotation and scale
            // affect the normal.
            var planeNormal = backdrop.Transform.Transform(new Vector3D(0, 1, 0));
            var mesh = (MeshGeometry3D)((GeometryModel3D)specimen.Children[0]).Geometry;
            var lowest = mesh.Positions.Min(point =>
                Vector3D.DotProduct(scene.ModelGroup.Transform.Transform(point) - planePoint, planeNormal));
            Require(Math.Abs(lowest - 0.012) < 0.00001,
                $"The cube floats or intersects the floor at yaw {yaw}, pitch {pitch} (gap {lowest}).");
            return new {yaw, pitch, gap = lowest};
        }

        /// <summary>
        /// Every pixel with alpha of at least 128 in either frame marks its 7×7 neighbourhood,
        /// clamped at the image edges. This covers the opaque cube plus a 3-pixel margin for
        /// antialiased edges.
        /// </summary>
        private static bool[] GroundCubeMask(byte[] first, byte[] second, int width, int height)
        {
            var result = new bool[width * height];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var alpha = (y * width + x) * 4 + 3;
                if (first[alpha] < 128 && second[alpha] < 128) continue;
                for (var neighborY = Math.Max(0, y - 3); neighborY <= Math.Min(height - 1, y + 3); neighborY++)
                for (var neighborX = Math.Max(0, x - 3); neighborX <= Math.Min(width - 1, x + 3); neighborX++)
                    result[neighborY * width + neighborX] = true;
            }

            return result;
        }

        /// <summary>
        /// Walks the pixels 4 bytes at a time and skips any pixel whose alpha is below 250 in
        /// either frame. It counts pixels whose blue, green or red values differ by more than 2.
        /// The second array must be at least as long as the first.
        /// </summary>
        private static int GroundMaterialChanges(byte[] first, byte[] second)
        {
            var result = 0;
            for (var offset = 0; offset < first.Length; offset += 4)
            {
                if (first[offset + 3] < 250 || second[offset + 3] < 250) continue;
                var changed = Math.Abs(first[offset] - second[offset]) > 2 ||
                              Math.Abs(first[offset + 1] - second[offset + 1]) > 2 ||
                              Math.Abs(first[offset + 2] - second[offset + 2]) > 2;
                if (changed) result++;
            }
            return result;
        }

        /// <summary>
        /// Renders four candidates at four yaws each, giving 16 scenes at pitch 24. The baseline
        /// candidate keeps the scene's own lights, and the others replace colour, direction and key
        /// energy. Returns one statistics record per render.
        /// </summary>
        private static object[] ValidateMaterialLighting(Model3DGroup specimen, LocalAssetMaterial material,
            string output)
        {
            // The baseline entry leaves every light field at its default and sets its flag to
            // true, so its values are never applied.
            var candidates = new[]
            {
                new LightingCandidate("current", default, default, default, default, default, default, default, 1,
                    true),
                new LightingCandidate("directional-key-1x", Color.FromRgb(20, 24, 30), Color.FromRgb(255, 235, 213),
                    new Vector3D(-1.5, -1.6, -.9), Color.FromRgb(40, 55, 75),
                    new Vector3D(1, -.15, -1), Color.FromRgb(95, 126, 166), new Vector3D(1, -.4, .5), 1, false),
                new LightingCandidate("directional-key-2.4x", Color.FromRgb(20, 24, 30), Color.FromRgb(255, 235, 213),
                    new Vector3D(-1.5, -1.6, -.9), Color.FromRgb(40, 55, 75),
                    new Vector3D(1, -.15, -1), Color.FromRgb(95, 126, 166), new Vector3D(1, -.4, .5), 2.4f, false),
                new LightingCandidate("studio-left-key-2.2x", Color.FromRgb(32, 36, 44), Color.FromRgb(255, 240, 220),
                    new Vector3D(1.1, -1.35, -1.2), Color.FromRgb(46, 64, 88),
                    new Vector3D(-1, -.2, -.65), Color.FromRgb(84, 110, 148), new Vector3D(-.8, -.35, .6), 2.2f, false)
            };
            var diagnostics = new List<object>();
            foreach (var candidate in candidates)
            foreach (var yaw in new[] {-36.0, 54, 144, 234})
            {
                // Each render gets its own scene, disposed at the end of the iteration, so no
                // light override carries over to the next candidate.
                using var lightingScene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(specimen,
                    material.Settings.Clone(), yaw, 24, 960, 720);
                if (!candidate.Baseline)
                {
                    SetDiagnosticLight(lightingScene.AmbientLight, candidate.Ambient);
                    SetDiagnosticLight(lightingScene.KeyLight, candidate.Key, candidate.KeyEnergy);
                    SetDiagnosticLight(lightingScene.FillLight, candidate.Fill);
                    SetDiagnosticLight(lightingScene.RimLight, candidate.Rim);
                    lightingScene.KeyLight.Direction = candidate.KeyDirection;
                    lightingScene.FillLight.Direction = candidate.FillDirection;
                    lightingScene.RimLight.Direction = candidate.RimDirection;
                }
                var bitmap = Model3DPbrMaterialPipeline.CaptureTransparentPreview(lightingScene, 960, 720);
                var capture = Path.Combine(output,
                    $"{Path.GetFileNameWithoutExtension(material.Settings.BaseColorPath)}-lighting-" +
                    $"{candidate.Name}-yaw{yaw:0}.png");
                SaveBitmap(bitmap, capture);
                var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                var pixels = new byte[960 * 720 * 4];
                converted.CopyPixels(pixels, 960 * 4, 0);
                var luminances = new List<double>();
                var neutralPixels = 0;
                var warmPixels = 0;
                var veryDarkPixels = 0;
                // Only pixels with alpha of at least 240 count. Neutral means all channels are at
                // least 180 with a spread of at most 24. The warm counter counts pixels with every
                // channel at least 250, and very dark means luminance of 12 or less.
                for (var offset = 0; offset < pixels.Length; offset += 4)
                {
                    if (pixels[offset + 3] < 240) continue;
                    var mapped = LightingLuminance(pixels, offset);
                    luminances.Add(mapped);
                    var minimum = Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2]));
                    var maximum = Math.Max(pixels[offset], Math.Max(pixels[offset + 1], pixels[offset + 2]));
                    if (minimum >= 180 && maximum - minimum <= 24) neutralPixels++;
                    if (minimum >= 250) warmPixels++;
                    if (mapped <= 12) veryDarkPixels++;
                }
                // Sorting lets the percentiles be read by index. For 1000 samples, p05, the median
                // and p95 are entries 50, 500 and 950. If no pixel is opaque, Average throws on
                // the empty list.
                luminances.Sort();
                var mean = luminances.Average();
                // Population standard deviation: the square root of the mean squared difference
                // from the mean.
                var standardDeviation = Math.Sqrt(luminances.Average(value => (value - mean) * (value - mean)));
                var faceCenters = LightingFaceCenters(lightingScene, pixels);
                diagnostics.Add(new
                {
                    candidate = candidate.Name, yaw, lightingScene.ActiveMapCount, capture,
                    luminances.Count, neutralPixels, warmPixels, veryDarkPixels,
                    p05 = luminances[(int)(luminances.Count * .05)], median = luminances[luminances.Count / 2],
                    p95 = luminances[(int)(luminances.Count * .95)], standardDeviation, faceCenters,
                    ambientEnergy = LightingEnergy(lightingScene.AmbientLight),
                    keyEnergy = LightingEnergy(lightingScene.KeyLight),
                    fillEnergy = LightingEnergy(lightingScene.FillLight),
                    rimEnergy = LightingEnergy(lightingScene.RimLight)
                });
            }

            return diagnostics.ToArray();
        }

        /// <summary>
        /// Sets the light's colour and, when its scene node is a LightNode, writes the node colour
        /// scaled by energy. For example, 255, 235, 213 at an energy of 2.4 becomes about 2.4, 2.21
        /// and 2.00, which lets a key light go above 1.0.
        /// </summary>
        private static void SetDiagnosticLight(Light3D light, Color color, float energy = 1)
        {
            light.Color = color;
            if (light.SceneNode is LightNode lightNode)
                lightNode.Color = new Color4(color.R / 255f * energy, color.G / 255f * energy,
                    color.B / 255f * energy, 1);
        }

        /// <summary>
        /// Casts the scene node directly, so a light without a LightNode throws
        /// InvalidCastException here. The node colour is reported because it carries the energy
        /// scaling.
        /// </summary>
        private static object LightingEnergy(Light3D light)
        {
            var color = ((LightNode)light.SceneNode).Color;
            return new {color.Red, color.Green, color.Blue};
        }

        /// <summary>
        /// Transforms the axis points (0,1,0), (0,0,±1) and (±1,0,0) by the model rotation and
        /// projects them with the same formula as ProjectGround. Each record holds the median
        /// luminance of the opaque pixels in a 9×9 window, clamped to the frame.
        /// </summary>
        private static object[] LightingFaceCenters(Model3DPbrScene scene, byte[] pixels)
        {
            const int width = 960;
            const int height = 720;
            var projection = scene.Camera.CreateProjectionMatrix((double)width / height);
            var faces = new[]
            {
                ("top", new Point3D(0, 1, 0)),
                ("front", new Point3D(0, 0, 1)),
                ("back", new Point3D(0, 0, -1)),
                ("right", new Point3D(1, 0, 0)),
                ("left", new Point3D(-1, 0, 0))
            };
            var diagnostics = new List<object>();
            foreach (var (name, normal) in faces)
            {
                var point = scene.ModelGroup.Transform.Transform(normal);
                var zScale = scene.Camera.Position.Z - point.Z;
                // Drops a face when point.Z times the camera Z is 1 or less. For example, with the
                // camera at Z = 5, a face point needs a Z above 0.2 to be sampled.
                if (point.Z * scene.Camera.Position.Z <= 1) continue;
                var x = (int)Math.Round((.5 + .5 * point.X * projection.M11 / zScale) * width);
                var y = (int)Math.Round((.5 - .5 * point.Y * projection.M22 / zScale) * height);
                var samples = new List<double>();
                for (var sampleY = Math.Max(0, y - 4); sampleY <= Math.Min(719, y + 4); sampleY++)
                for (var sampleX = Math.Max(0, x - 4); sampleX <= Math.Min(959, x + 4); sampleX++)
                {
                    var offset = (sampleY * width + sampleX) * 4;
                    if (pixels[offset + 3] >= 240) samples.Add(LightingLuminance(pixels, offset));
                }
                samples.Sort();
                // A window with no opaque pixels adds no record, so a face can be missing from the
                // result.
                if (samples.Count > 0)
                    diagnostics.Add(new {face = name, x, y, luminance = samples[samples.Count / 2]});
            }

            return diagnostics.ToArray();
        }

        /// <summary>
        /// Weights 0.2126, 0.7152 and 0.0722 for red, green and blue, read from offsets +2, +1 and
        /// +0 in Bgra32 order and applied directly to the stored byte values. The result ranges
        /// from 0 to 255.
        /// </summary>
        private static double LightingLuminance(byte[] pixels, int offset) =>
            .2126 * pixels[offset + 2] + .7152 * pixels[offset + 1] + .0722 * pixels[offset];
    }
}
