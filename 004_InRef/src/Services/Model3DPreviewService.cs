/*
 * Loads OBJ and STL files, including legacy primitives rebuilt through a temporary OBJ, into one
 * frozen Model3DGroup that is centred and scaled so its largest side is 2 units.
 * CreatePreviewBitmap renders that group: in lit mode with maps it tries the PBR pipeline first.
 * Otherwise, or when that yields nothing visible, it composites a WPF Viewport3D render and a
 * hand-projected wireframe into a DrawingVisual. WritePreview stamps the PNG with a text entry
 * that HasCurrentPreviewContract later reads back. The async overloads load on a pool thread,
 * render on the caller's context and encode on a pool thread.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Loads OBJ and STL models as normalized WPF scenes (centred, largest side 2 units) and renders
/// their board previews: lit with the material through the PBR pipeline, else with WPF's own 3D
/// renderer (lit, clay, wireframe or both), written as PNGs that carry the current preview contract.
/// </summary>
public sealed class Model3DPreviewService
{
    /// <summary>Written into each preview PNG; a preview without it is a legacy still that is re-rendered.</summary>
    private const string PreviewContract = "InRef model preview; contract=2";
    /// <summary>
    /// Addresses a PNG tEXt chunk with the keyword Software; WritePreview sets and
    /// HasCurrentPreviewContract reads this same query, so the two must stay in step.
    /// </summary>
    private const string PreviewContractQuery = "/tEXt/{str=Software}";
    /// <summary>
    /// Shared by the perspective camera, the orthographic width and DrawWireframe's focal length;
    /// changing it in only one of these would misalign the wireframe overlay with the shaded
    /// render.
    /// </summary>
    private const double FieldOfViewDegrees = 42.0;
    private static readonly Color ClayColor = Color.FromRgb(0xC9, 0xC5, 0xBF);
    /// <summary>
    /// Given to meshes that reach CreateLitModel with no material of their own.
    /// </summary>
    internal static readonly Color NeutralColor = Color.FromRgb(0xB4, 0xB6, 0xBC);
    private static readonly Color WireColor = Color.FromRgb(0x37, 0x84, 0xEB);
    /// <summary>
    /// Compared case-insensitively in IsSupportedPath, so "Model.OBJ" is accepted.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".obj", ".stl"];

    /// <summary>
    /// Pairs a description with its semicolon-separated patterns, separated by '|', as file dialogs
    /// expect.
    /// </summary>
    public static string ImportDialogFilter { get; } = "3D models (*.obj;*.stl)|*.obj;*.stl";

    /// <summary>
    /// Null or blank paths and paths with no extension return false, because GetExtension then
    /// yields an empty string that matches neither entry.
    /// </summary>
    public static bool IsSupportedPath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the file decodes and its first frame carries exactly PreviewContract; the
    /// comparison is ordinal, so an older contract string counts as stale.
    /// </summary>
    public static bool HasCurrentPreviewContract(string? previewPath)
    {
        // A missing preview reports false, so the caller treats it like a legacy one that needs
        // rendering.
        if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath)) return false;
        try
        {
            using var stream = File.OpenRead(previewPath);
            // DelayCreation avoids creating the frame's pixels up front; only the first frame's
            // metadata is inspected.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return frame.Metadata is BitmapMetadata metadata
                && metadata.ContainsQuery(PreviewContractQuery)
                && string.Equals(metadata.GetQuery(PreviewContractQuery) as string, PreviewContract, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
                                              or FileFormatException or InvalidOperationException or ArgumentException)
        {
            // A corrupt or non-image file is treated as lacking the contract rather than surfacing
            // an error.
            return false;
        }
    }

    /// <summary>
    /// Checks the extension and then the size, reads the mesh data, and builds one GeometryModel3D
    /// per mesh. It then centres and scales the group and freezes it.
    /// </summary>
    public Model3DGroup LoadNormalizedModel(string path)
    {
        // Unsupported formats throw NotSupportedException before the file is touched; oversized
        // ones throw InvalidDataException.
        if (!IsSupportedPath(path))
            throw new NotSupportedException("Unsupported 3D model format: " + Path.GetExtension(path));
        var fullPath = Path.GetFullPath(path);
        if (new FileInfo(fullPath).Length > Model3DIngressPolicy.MaximumPrimaryModelBytes)
            throw new InvalidDataException("The model file exceeds the 128 MiB primary model size limit.");

        ModelFileData data;
        // An untouched primitive written by an earlier version is read as today's primitive, so it
        // gains the current UV layout.
        if (BuiltInModelPrimitiveService.TryReadLegacyPrimitive(fullPath, out var primitive))
        {
            // The "N" GUID format makes each temporary name unique, so concurrent loads never
            // share a file.
            var upgraded = Path.Combine(Path.GetTempPath(), "inref-primitive-" + Guid.NewGuid().ToString("N") + ".obj");
            try
            {
                BuiltInModelPrimitiveService.WriteObj(primitive, upgraded);
                data = ObjModelReader.Read(upgraded);
            }
            finally
            {
                // Runs even when writing or reading throws, so the temporary OBJ does not outlive
                // the load.
                File.Delete(upgraded);
            }
        }
        else
        {
            // Only .obj and .stl pass IsSupportedPath, so every non-STL file here is read as OBJ.
            data = string.Equals(Path.GetExtension(fullPath), ".stl", StringComparison.OrdinalIgnoreCase)
                ? StlModelReader.Read(fullPath)
                : ObjModelReader.Read(fullPath);
        }

        // A file that parsed but produced no meshes is rejected here rather than yielding an empty
        // scene.
        if (data.Meshes.Count == 0)
            throw new InvalidDataException("The model did not contain any triangle geometry.");
        var group = new Model3DGroup();
        foreach (var mesh in data.Meshes)
        {
            var geometry = new System.Windows.Media.Media3D.MeshGeometry3D
            {
                Positions = new Point3DCollection(mesh.Positions.Select(p => new Point3D(p.X, p.Y, p.Z))),
                TriangleIndices = new Int32Collection(mesh.Indices)
            };
            // Normals are attached only when there is one per position; otherwise none are set and
            // WPF derives its own. A partial array is never applied.
            if (mesh.Normals is { } normals && normals.Count == mesh.Positions.Count)
                geometry.Normals = new Vector3DCollection(normals.Select(n => new Vector3D(n.X, n.Y, n.Z)));
            // OBJ V grows upwards; WPF texture coordinates grow downwards.
            if (mesh.TextureCoordinates is { } uvs && uvs.Count == mesh.Positions.Count)
                geometry.TextureCoordinates = new PointCollection(uvs.Select(uv => new Point(uv.X, 1 - uv.Y)));
            // A mesh with no material name looks up the empty key. When nothing matches, the mesh
            // keeps a null material here, and CreateLitModel later gives it the neutral colour.
            data.Materials.TryGetValue(mesh.MaterialName ?? string.Empty, out var material);
            group.Children.Add(new GeometryModel3D(geometry, material is null ? null : CreateMaterial(material)));
        }

        var bounds = group.Bounds;
        // Example: X from 10 to 14, Y size 2 and Z size 1 give largest 4 and scale 0.5.
        // Translating by -12 in X and then scaling leaves X spanning -1 to 1.
        var largest = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ));
        // A model whose points all coincide has largest 0 and is rejected. A flat model with one
        // zero side still passes because another side is positive.
        if (bounds.IsEmpty || !double.IsFinite(largest) || largest <= 0)
            throw new InvalidDataException("The model geometry has no finite extent.");
        var scale = 2.0 / largest;
        var normalize = new Transform3DGroup();
        // Transform3DGroup applies its children in order, so the centre moves to the origin before
        // scaling; scaling first would also scale the offset.
        normalize.Children.Add(new TranslateTransform3D(
            -(bounds.X + bounds.SizeX / 2), -(bounds.Y + bounds.SizeY / 2), -(bounds.Z + bounds.SizeZ / 2)));
        normalize.Children.Add(new ScaleTransform3D(scale, scale, scale));
        group.Transform = normalize;
        // Freezing makes the group immutable and usable from threads other than the one that built
        // it, which the pool-thread load in LoadNormalizedModelAsync relies on.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// The token only keeps the task from starting; once LoadNormalizedModel runs it does not check
    /// for cancellation.
    /// </summary>
    public Task<Model3DGroup> LoadNormalizedModelAsync(string path, CancellationToken cancellationToken) =>
        Task.Run(() => LoadNormalizedModel(path), cancellationToken);

    /// <summary>
    /// Renders lit, with three-point lighting, keep-in-frame and no orbit offset. Passing false for
    /// renderMaterialTextures drops the material, so neither the PBR branch nor the base colour map
    /// is used.
    /// </summary>
    public void CreatePreviewFile(
        string modelPath, string previewPath, double yaw, double pitch, double zoom, double width, double height,
        ModelMaterialSettings? material = null, bool includeTransparentBackground = true, bool renderMaterialTextures = true)
    {
        var model = LoadNormalizedModel(modelPath);
        var effectiveMaterial = renderMaterialTextures ? material : null;
        var bitmap = CreatePreviewBitmap(model, yaw, pitch, zoom, width, height, effectiveMaterial,
            true, true, 0, Model3DRenderMode.Lit, null, includeTransparentBackground);
        WritePreview(bitmap, previewPath);
    }

    /// <summary>
    /// Loads from a path and then renders; no prepared PBR material is passed.
    /// </summary>
    public Task CreatePreviewFileAsync(
        string sourcePath, string previewPath, double yaw, double pitch, double zoom, double width, double height,
        CancellationToken cancellationToken, ModelMaterialSettings? material, bool threePointLightingEnabled = true,
        bool keepInFrameEnabled = true, double orbitLightAngleDegrees = 0, Model3DRenderMode renderMode = Model3DRenderMode.Lit) =>
        CreatePreparedPreviewFileAsync(sourcePath, previewPath, yaw, pitch, zoom, width, height, cancellationToken, material,
            threePointLightingEnabled, keepInFrameEnabled, orbitLightAngleDegrees, renderMode, null);

    /// <summary>
    /// Reuses a model that is already loaded, skipping the file read.
    /// </summary>
    public Task CreatePreviewFileAsync(
        Model3DGroup model, string previewPath, double yaw, double pitch, double zoom, double width, double height,
        CancellationToken cancellationToken, ModelMaterialSettings? material, bool threePointLightingEnabled = true,
        bool keepInFrameEnabled = true, double orbitLightAngleDegrees = 0, Model3DRenderMode renderMode = Model3DRenderMode.Lit) =>
        RenderAndWriteAsync(model, previewPath, yaw, pitch, zoom, width, height, cancellationToken, material,
            threePointLightingEnabled, keepInFrameEnabled, orbitLightAngleDegrees, renderMode, null);

    /// <summary>As CreatePreviewFileAsync, with a material already built off the UI thread.</summary>
    internal async Task CreatePreparedPreviewFileAsync(
        string sourcePath, string previewPath, double yaw, double pitch, double zoom, double width, double height,
        CancellationToken cancellationToken, ModelMaterialSettings? material, bool threePointLightingEnabled,
        bool keepInFrameEnabled, double orbitLightAngleDegrees, Model3DRenderMode renderMode,
        Model3DPbrMaterialResult? preparedPbrMaterial)
    {
        // ConfigureAwait(true) resumes on the caller's context, so the rendering that follows runs
        // where the viewport objects are created.
        var model = await LoadNormalizedModelAsync(sourcePath, cancellationToken).ConfigureAwait(true);
        await RenderAndWriteAsync(model, previewPath, yaw, pitch, zoom, width, height, cancellationToken, material,
            threePointLightingEnabled, keepInFrameEnabled, orbitLightAngleDegrees, renderMode, preparedPbrMaterial).ConfigureAwait(true);
    }

    /// <summary>Renders on the calling (UI) thread, then encodes and writes the PNG off it.</summary>
    private async Task RenderAndWriteAsync(
        Model3DGroup model, string previewPath, double yaw, double pitch, double zoom, double width, double height,
        CancellationToken cancellationToken, ModelMaterialSettings? material, bool threePointLighting, bool keepInFrame,
        double orbitLightAngleDegrees, Model3DRenderMode renderMode, Model3DPbrMaterialResult? prepared)
    {
        // Cancellation is checked once here; rendering itself does not observe the token, but
        // encoding can still be skipped if the token fires first.
        cancellationToken.ThrowIfCancellationRequested();
        var bitmap = CreatePreviewBitmap(model, yaw, pitch, zoom, width, height, material, threePointLighting,
            keepInFrame, orbitLightAngleDegrees, renderMode, prepared);
        // The WPF path freezes its bitmap, so a pool thread can encode it.
        await Task.Run(() => WritePreview(bitmap, previewPath), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Clamps zoom and tries the PBR capture. Failing that, it builds a shaded model for the mode,
    /// renders it through CreateViewport and overlays a projected wireframe when the mode asks for
    /// one.
    /// </summary>
    internal BitmapSource CreatePreviewBitmap(
        Model3DGroup model, double yaw, double pitch, double zoom, double width, double height,
        ModelMaterialSettings? material, bool threePointLighting, bool keepInFrame, double orbitLightAngleDegrees,
        Model3DRenderMode mode, Model3DPbrMaterialResult? preparedMaterial, bool transparentBackground = true)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Example: 511.6 rounds to 512. A width of 0.4 rounds to 0 and is rejected by the
        // validation.
        var pixelWidth = (int)Math.Round(width);
        var pixelHeight = (int)Math.Round(height);
        Model3DIngressPolicy.ValidatePreviewDimensions(pixelWidth, pixelHeight);
        // The zoom is only lowered, never raised, so a zoom already inside the framing limit
        // passes unchanged.
        if (keepInFrame)
            zoom = Math.Min(zoom, Model3DFraming.MaximumZoom(model, yaw, pitch, pixelWidth, pixelHeight));

        // PBR is tried only in lit mode, and only when a prepared material or a settings map
        // exists.
        if (mode == Model3DRenderMode.Lit && (preparedMaterial is not null || material?.HasAnyMap == true))
        {
            // Without a GPU renderer (or its compiled shaders) the PBR capture fails or comes back
            // empty; the WPF renderer then draws the preview.
            try
            {
                using var scene = Model3DPbrMaterialPipeline.CreateScene(model, material ?? new ModelMaterialSettings(),
                    yaw, pitch, zoom, threePointLighting, orbitLightAngleDegrees, preparedMaterial: preparedMaterial);
                var captured = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, pixelWidth, pixelHeight);
                // A fully transparent capture counts as a failure and falls through to the WPF
                // renderer.
                if (HasVisiblePixel(captured)) return captured;
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException)
            {
                // Only these three exception types fall back; any other exception propagates to
                // the caller.
                AppLog.Warn("ModelPreview", "The PBR preview could not be rendered; using the WPF renderer.", exception);
            }
        }

        // Clay and SolidWire share the clay shading. Wireframe shades an empty group, so only the
        // lines appear.
        Model3D shaded = mode switch
        {
            Model3DRenderMode.Clay or Model3DRenderMode.SolidWire => CreateClayModel(model),
            Model3DRenderMode.Wireframe => new Model3DGroup(),
            _ => CreateLitModel(model, material)
        };
        // CreateViewport multiplies this ratio by CameraDistance(1) again, so its camera stands at
        // CameraDistance(zoom), the same distance DrawWireframe projects with.
        var viewport = CreateViewport(shaded, yaw, pitch, Model3DFraming.CameraDistance(zoom) / Model3DFraming.CameraDistance(1),
            false, 0, threePointLighting, orbitLightAngleDegrees);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The white rectangle is drawn first so the viewport image composites over it.
            if (!transparentBackground)
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, pixelHeight));
            if (mode != Model3DRenderMode.Wireframe)
                context.DrawImage(RenderViewport(viewport, pixelWidth, pixelHeight), new Rect(0, 0, pixelWidth, pixelHeight));
            // Edges come from the untouched normalized model, capped at 200,000; whether the cap
            // was hit is discarded.
            if (mode is Model3DRenderMode.Wireframe or Model3DRenderMode.SolidWire)
                DrawWireframe(context, CreateWireframeVisual(model, out _, 200_000), yaw, pitch,
                    Model3DFraming.CameraDistance(zoom), pixelWidth, pixelHeight);
        }
        // At 96 DPI one device-independent unit is one pixel; Pbgra32 keeps the alpha channel for
        // transparent previews.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A WPF viewport looking down -Z at the model turned by pitch then yaw. The camera stands
    /// 3 × cameraDistanceScale away (perspective, 42° wide) or frames the same width orthographically.
    /// </summary>
    internal Viewport3D CreateViewport(
        Model3D model, double yawDegrees, double pitchDegrees, double cameraDistanceScale, bool orthographic,
        double verticalOffsetPixels, bool threePointLighting = true, double orbitLightAngleDegrees = 0)
    {
        // Example: with a camera distance of 3, the orthographic view width is 2 × 3 × tan 21°,
        // about 2.30 units, the width the perspective camera sees at that distance.
        var distance = Model3DFraming.CameraDistance(1) * cameraDistanceScale;
        Camera camera = orthographic
            ? new OrthographicCamera(new Point3D(0, 0, distance), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0),
                2 * distance * Math.Tan(FieldOfViewDegrees * Math.PI / 360))
            : new PerspectiveCamera(new Point3D(0, 0, distance), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), FieldOfViewDegrees);
        ((ProjectionCamera)camera).NearPlaneDistance = Model3DFraming.NearPlaneDistance(distance);
        ((ProjectionCamera)camera).FarPlaneDistance = Model3DFraming.FarPlaneDistance(distance);

        // The lights sit outside the rotated group, so they stay fixed relative to the camera
        // while the model turns.
        var scene = new Model3DGroup();
        // The ambient level depends on whether the fill and rim lights are present.
        scene.Children.Add(new AmbientLight(Model3DLightingRig.AmbientColor(threePointLighting)));
        // The key light is always added; its direction follows the orbit angle.
        scene.Children.Add(new DirectionalLight(Model3DLightingRig.KeyColor, Model3DLightingRig.OrbitKeyDirection(orbitLightAngleDegrees)));
        if (threePointLighting)
        {
            scene.Children.Add(new DirectionalLight(Model3DLightingRig.FillColor, Model3DLightingRig.FillDirection));
            scene.Children.Add(new DirectionalLight(Model3DLightingRig.RimColor, Model3DLightingRig.RimDirection));
        }
        // Wrapping the model in a new group applies the rotation without setting Transform on the
        // caller's model, which may be frozen.
        scene.Children.Add(new Model3DGroup { Children = { model }, Transform = CreateRotation(yawDegrees, pitchDegrees) });
        var viewport = new Viewport3D { Camera = camera, ClipToBounds = true };
        viewport.Children.Add(new ModelVisual3D { Content = scene });
        // The offset shifts the rendered 2D image after projection; zero leaves no transform set.
        if (verticalOffsetPixels != 0)
            viewport.RenderTransform = new TranslateTransform(0, verticalOffsetPixels);
        return viewport;
    }

    /// <summary>Renders the viewport at the given size with a transparent background and writes it as a PNG.</summary>
    internal void CaptureViewport(Viewport3D viewport, string path, int width, int height)
    {
        // RenderViewport overwrites the viewport's size with these dimensions.
        ArgumentNullException.ThrowIfNull(viewport);
        Model3DIngressPolicy.ValidatePreviewDimensions(width, height);
        WritePreview(RenderViewport(viewport, width, height), path);
    }

    /// <summary>A copy of the model with every mesh in one matte clay material, front and back.</summary>
    public Model3DGroup CreateClayModel(Model3DGroup model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // One frozen material is shared by every mesh; the dark specular at power 24 gives only a
        // faint highlight.
        var clay = new MaterialGroup();
        clay.Children.Add(new DiffuseMaterial(new SolidColorBrush(ClayColor)));
        clay.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), 24));
        clay.Freeze();
        // Clone gives a modifiable deep copy even of a frozen model, so the materials can be
        // swapped without touching the original.
        var copy = model.Clone();
        foreach (var geometry in EnumerateGeometry(copy))
        {
            // The back material lets the inner faces of open meshes render as clay too.
            geometry.Material = clay;
            geometry.BackMaterial = clay;
        }
        copy.Freeze();
        return copy;
    }

    /// <summary>
    /// Each distinct triangle edge once, as point pairs in model space (transforms applied).
    /// At most <paramref name="maximumEdges"/> edges are kept; <paramref name="limited"/> tells whether any were dropped.
    /// </summary>
    public LinesVisual3D CreateWireframeVisual(Model3DGroup model, out bool limited, int maximumEdges)
    {
        // Walks every mesh with its accumulated transform and keeps each new edge until the cap is
        // reached.
        ArgumentNullException.ThrowIfNull(model);
        limited = false;
        var points = new Point3DCollection();
        var edges = 0;
        foreach (var (geometry, transform) in EnumerateGeometryWithTransforms(model, Matrix3D.Identity))
        {
            if (geometry.Geometry is not System.Windows.Media.Media3D.MeshGeometry3D mesh) continue;
            var positions = mesh.Positions;
            var indices = mesh.TriangleIndices;
            // Edges are deduplicated per mesh, so an edge shared by two meshes is drawn once in
            // each; the ordered key makes 3→7 and 7→3 the same edge.
            var seen = new HashSet<(int, int)>();
            // A trailing group of fewer than three indices is ignored.
            for (var i = 0; i + 2 < indices.Count; i += 3)
            {
                for (var corner = 0; corner < 3; corner++)
                {
                    // The modulo wraps the last corner back to the first, giving edges (i0,i1),
                    // (i1,i2) and (i2,i0).
                    int a = indices[i + corner], b = indices[i + (corner + 1) % 3];
                    // The unsigned cast rejects both negative and too-large indices in one
                    // comparison; degenerate edges with a == b are skipped.
                    if ((uint)a >= (uint)positions.Count || (uint)b >= (uint)positions.Count || a == b) continue;
                    if (!seen.Add((Math.Min(a, b), Math.Max(a, b)))) continue;
                    // The cap is checked only after deduplication, so only new edges count;
                    // hitting it returns the points gathered so far.
                    if (edges >= maximumEdges)
                    {
                        limited = true;
                        return Finish();
                    }
                    // Points are stored after transformation, so they share the normalized space
                    // of the shaded render.
                    points.Add(transform.Transform(positions[a]));
                    points.Add(transform.Transform(positions[b]));
                    edges++;
                }
            }
        }
        return Finish();

        // Both return paths freeze the collection the same way.
        LinesVisual3D Finish()
        {
            points.Freeze();
            return new LinesVisual3D { Points = points, Color = WireColor, Thickness = 1 };
        }
    }

    /// <summary>
    /// The WPF texture fallback: the image at <paramref name="path"/> as a frozen tiling brush, decoded
    /// to <paramref name="decodePixelWidth"/> when given (else at most 2048 wide); null when it cannot be read.
    /// </summary>
    private static ImageBrush? TryCreateTextureBrush(string? path, int? decodePixelWidth)
    {
        // A missing or blank path yields null silently, without a warning.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            // Example: with no width given, a 4096-pixel source decodes at 2048 and an 800-pixel
            // one at 800, so small images are never enlarged.
            var width = decodePixelWidth is > 0 ? decodePixelWidth.Value : 2048;
            if (decodePixelWidth is null && WicDecode.TryReadPixelSize(path, out var sourceWidth, out _, out _))
                width = Math.Min(width, sourceWidth);
            var bitmap = WicDecode.DecodeToWidthAsync(path, width, CancellationToken.None).GetAwaiter().GetResult();
            // The decoder's failure placeholder is treated like an unreadable file.
            if (WicDecode.IsFailurePlaceholder(bitmap)) return null;
            // An absolute 0..1 viewport with tiling makes coordinates outside 0..1 repeat: u =
            // 1.25 samples the same texel as 0.25.
            var brush = new ImageBrush(bitmap)
            {
                TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 1, 1)
            };
            // Frozen because materials are built during the pool-thread load and end up inside the
            // frozen group.
            brush.Freeze();
            return brush;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
                                              or FileFormatException or UnauthorizedAccessException or ArgumentException)
        {
            AppLog.Warn("ModelPreview", $"Could not load the texture '{path}'.", exception);
            return null;
        }
    }

    /// <summary>
    /// Builds a diffuse layer from the colour map or colour, an optional specular layer, and an
    /// emissive layer from a map or colour.
    /// </summary>
    private static System.Windows.Media.Media3D.Material CreateMaterial(ModelMaterialData source)
    {
        var group = new MaterialGroup();
        var color = ToColor(source.DiffuseColor);
        // The texture brush is frozen, so CloneCurrentValue supplies a modifiable copy for the
        // opacity below.
        Brush diffuse = TryCreateTextureBrush(source.DiffuseMapPath, null) is { } texture
            ? texture.CloneCurrentValue()
            : new SolidColorBrush(color);
        // Opacity affects only the diffuse layer.
        diffuse.Opacity = source.Opacity;
        group.Children.Add(new DiffuseMaterial(diffuse));
        // An all-zero specular colour adds no layer; the power is raised to at least 1.
        if (source.SpecularColor is { } specular && specular != default)
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(ToColor(specular)), Math.Max(1, source.SpecularPower)));
        // An emissive map takes precedence over an emissive colour.
        if (TryCreateTextureBrush(source.EmissiveMapPath, null) is { } emissiveMap)
            group.Children.Add(new EmissiveMaterial(emissiveMap));
        else if (source.EmissiveColor is { } emissive && emissive != default)
            group.Children.Add(new EmissiveMaterial(new SolidColorBrush(ToColor(emissive))));
        group.Freeze();
        return group;
    }

    /// <summary>The model with a neutral material on meshes that have none, and the material's base colour map when it has one.</summary>
    private static Model3DGroup CreateLitModel(Model3DGroup model, ModelMaterialSettings? material)
    {
        // Loaded once and shared by every mesh with texture coordinates; the base map replaces
        // that mesh's own material.
        var baseColor = TryCreateTextureBrush(material?.BaseColorPath, null);
        var copy = model.Clone();
        foreach (var geometry in EnumerateGeometry(copy))
        {
            // Meshes without UVs keep their material, or get the neutral colour when they have
            // none.
            if (baseColor is not null && geometry.Geometry is System.Windows.Media.Media3D.MeshGeometry3D { TextureCoordinates.Count: > 0 })
                geometry.Material = new DiffuseMaterial(baseColor);
            else if (geometry.Material is null)
                geometry.Material = new DiffuseMaterial(new SolidColorBrush(NeutralColor));
        }
        copy.Freeze();
        return copy;
    }

    /// <summary>
    /// Example: 0.5 maps to 127.5, which rounds to even, giving 128; 1.2 clamps to 255.
    /// </summary>
    private static Color ToColor(System.Numerics.Vector3 value) => Color.FromRgb(
        (byte)Math.Round(Math.Clamp(value.X, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(value.Y, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(value.Z, 0, 1) * 255));

    /// <summary>
    /// The viewport is not in a visual tree, so this layout pass gives it the laid-out size the
    /// bitmap render uses.
    /// </summary>
    private static BitmapSource RenderViewport(Viewport3D viewport, int width, int height)
    {
        viewport.Width = width;
        viewport.Height = height;
        viewport.Measure(new Size(width, height));
        viewport.Arrange(new Rect(0, 0, width, height));
        viewport.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(viewport);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Projects the line pairs with the preview camera (perspective, 42° wide, looking down -Z) and strokes them antialiased.</summary>
    private static void DrawWireframe(DrawingContext context, LinesVisual3D lines, double yaw, double pitch,
        double cameraDistance, int width, int height)
    {
        // Uses the same pitch-then-yaw rotation as CreateViewport, so the lines align with the
        // shaded model.
        var rotation = CreateRotation(yaw, pitch).Value;
        // Focal length in pixels from the horizontal field of view: at width 512, 256 / tan 21°
        // gives about 667.
        var focal = width / 2.0 / Math.Tan(FieldOfViewDegrees * Math.PI / 360);
        var pen = new Pen(new SolidColorBrush(lines.Color), lines.Thickness);
        pen.Freeze();
        Point? Project(Point3D point)
        {
            var p = rotation.Transform(point);
            // The camera sits at +Z looking down -Z. A point at or behind it returns null, and its
            // whole segment is dropped rather than clipped.
            var depth = cameraDistance - p.Z;
            // Screen Y grows downwards, so projected Y is subtracted from the centre.
            return depth <= 1e-6 ? null : new Point(width / 2.0 + p.X / depth * focal, height / 2.0 - p.Y / depth * focal);
        }
        // Points come in pairs; an odd trailing point is ignored.
        for (var i = 0; i + 1 < lines.Points.Count; i += 2)
        {
            if (Project(lines.Points[i]) is { } start && Project(lines.Points[i + 1]) is { } end)
                context.DrawLine(pen, start, end);
        }
    }

    private static void WritePreview(BitmapSource bitmap, string previewPath)
    {
        var metadata = new BitmapMetadata("png");
        metadata.SetQuery(PreviewContractQuery, PreviewContract);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap, null, metadata, null));
        var fullPath = Path.GetFullPath(previewPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // FileMode.Create replaces an existing preview, and FileShare.None keeps others from
        // opening it mid-write.
        using var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }

    /// <summary>
    /// Converting to Bgra32 puts alpha at byte 3 of every pixel whatever the source format; any
    /// nonzero alpha counts as visible.
    /// </summary>
    private static bool HasVisiblePixel(BitmapSource bitmap)
    {
        var bgra = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        for (var i = 3; i < pixels.Length; i += 4)
            if (pixels[i] != 0) return true;
        return false;
    }

    /// <summary>
    /// Pitch about X is applied first and yaw about Y second, so yaw always turns the model around
    /// the world's vertical axis.
    /// </summary>
    private static Transform3D CreateRotation(double yawDegrees, double pitchDegrees)
    {
        var rotation = new Transform3DGroup();
        rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), pitchDegrees)));
        rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), yawDegrees)));
        return rotation;
    }

    /// <summary>
    /// Flattens nested groups, dropping the accumulated transforms.
    /// </summary>
    private static IEnumerable<GeometryModel3D> EnumerateGeometry(Model3D model) =>
        EnumerateGeometryWithTransforms(model, Matrix3D.Identity).Select(pair => pair.Geometry);

    private static IEnumerable<(GeometryModel3D Geometry, Matrix3D Transform)> EnumerateGeometryWithTransforms(
        Model3D model, Matrix3D parent)
    {
        // Appending the parent after the local matrix maps child space into root space; a missing
        // transform counts as identity.
        var local = model.Transform?.Value ?? Matrix3D.Identity;
        local.Append(parent);
        if (model is GeometryModel3D geometry)
            yield return (geometry, local);
        else if (model is Model3DGroup group)
            foreach (var child in group.Children)
                foreach (var pair in EnumerateGeometryWithTransforms(child, local))
                    yield return pair;
    }
}
