/*
 * Turns a WPF Model3D tree plus material settings into a HelixToolkit SharpDX PBR scene, and can
 * capture a transparent bitmap from that scene. CreateMaterial decodes up to eight texture paths
 * through a size-capped decode cache, then packs them into albedo, occlusion-roughness-metal,
 * normal-plus-height and emissive textures. CreateScene flattens each triangle mesh's transforms,
 * uses the model's normals or generates crease-aware ones, computes tangents, and places the
 * meshes in a rotated group inside an offscreen Viewport3DX with a camera and four lights.
 * Prepared geometry is cached per frozen model, and both async preparation paths share a semaphore
 * that admits two workers at a time. The showcase path sanitises the settings, builds a scene and
 * fits the camera to the specimen's points; capture renders the viewport over black and over white
 * and derives alpha from the difference.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using HelixToolkit;
using HelixToolkit.Maths;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using InRef.Models;
using AmbientLight3D = HelixToolkit.Wpf.SharpDX.AmbientLight3D;
using Color = System.Windows.Media.Color;
using DiffuseMaterial = System.Windows.Media.Media3D.DiffuseMaterial;
using DirectionalLight3D = HelixToolkit.Wpf.SharpDX.DirectionalLight3D;
using EmissiveMaterial = System.Windows.Media.Media3D.EmissiveMaterial;
using GeometryModel3D = System.Windows.Media.Media3D.GeometryModel3D;
using MaterialGroup = System.Windows.Media.Media3D.MaterialGroup;
using MeshGeometry3D = HelixToolkit.SharpDX.MeshGeometry3D;
using Model3D = System.Windows.Media.Media3D.Model3D;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;
using SpecularMaterial = System.Windows.Media.Media3D.SpecularMaterial;

namespace InRef.Services;

/// <summary>
/// Converts WPF 3D models and material settings into SharpDX PBR preview scenes
/// and captures transparent preview bitmaps from them.
/// </summary>
internal static class Model3DPbrMaterialPipeline
{
    /// <summary>
    /// Caps the longest edge of decoded texture maps and of bitmaps taken from the model's own
    /// materials. It is also the upper bound when DecodeBounded clamps the requested edge.
    /// </summary>
    private const int MaximumTextureEdge = 2048;
    /// <summary>
    /// Smaller edge cap for showcase materials. Because it is part of the cache key, the same file
    /// decoded at 2048 and at 1024 occupies two separate cache entries.
    /// </summary>
    private const int MaterialShowcaseMaximumTextureEdge = 1024;
    /// <summary>
    /// Upper bound on decoded textures kept in DecodedTextureCache. Eviction follows insertion
    /// order from DecodedTextureCacheOrder, not recent use.
    /// </summary>
    private const int MaximumDecodedTextureCacheEntries = 12;
    /// <summary>
    /// Roughness used when no roughness map exists. It still passes through the surface response
    /// before use; unadjusted it gives 128 / 255 ≈ 0.5.
    /// </summary>
    private const byte DefaultRoughness = 128;
    /// <summary>
    /// The value 64 serves three limits: the upper clamp for parallax steps, the lower clamp for
    /// the decode edge in DecodeBounded, and the number of earlier faces on one edge that
    /// ConnectNormalEdge tolerates before throwing.
    /// </summary>
    private const int MaximumFacesPerNormalEdge = 64;
    /// <summary>
    /// Corner budget for generated normals, shared by every mesh in one BuildPreparedGeometry call.
    /// Three corners make a triangle, so the error message reports 500,000 triangles. Meshes with
    /// usable authored normals do not consume it.
    /// </summary>
    private const int MaximumGeneratedNormalCorners = 1_500_000;
    /// <summary>
    /// Compared against the cosine between two face normals. A value this close to zero means faces
    /// merge into one smoothing group unless they are nearly perpendicular or facing further apart.
    /// </summary>
    private const float SmoothNormalCreaseCosine = 0.017452406f;
    /// <summary>
    /// Bounds for the showcase view scale. Values above the dolly scale of 3 no longer move the
    /// camera closer; MaterialShowcaseFieldOfViewDegrees narrows the field of view instead.
    /// </summary>
    internal const double MaterialShowcaseDefaultViewScale = 0.98;
    internal const double MaterialShowcaseMinimumViewScale = 0.65;
    internal const double MaterialShowcaseMaximumViewScale = 24.0;
    internal const double MaterialShowcaseMaximumDollyScale = 3.0;
    /// <summary>
    /// Base field of view for every scene camera. The showcase fit can narrow it down to the 5
    /// degree minimum.
    /// </summary>
    private const double MaterialShowcaseBaseFieldOfViewDegrees = 42.0;
    private const double MaterialShowcaseMinimumFieldOfViewDegrees = 5.0;
    /// <summary>
    /// Fraction of the visible half-extent that the showcase fit may fill. It leaves a margin
    /// around the specimen.
    /// </summary>
    private const double MaterialShowcaseFrameAllowance = 0.86;
    /// <summary>
    /// Serves both as a squared-length threshold for direction vectors and as the smallest UV
    /// determinant magnitude accepted in the tangent solve.
    /// </summary>
    private const float TangentEpsilon = 0.00000001f;
    /// <summary>
    /// One sampler shared by every material built here. It wraps UVs on all axes and uses 8x
    /// anisotropic filtering across the full mip range.
    /// </summary>
    private static readonly SharpDX.Direct3D11.SamplerStateDescription StableSurfaceSampler = new()
    {
        AddressU = SharpDX.Direct3D11.TextureAddressMode.Wrap,
        AddressV = SharpDX.Direct3D11.TextureAddressMode.Wrap,
        AddressW = SharpDX.Direct3D11.TextureAddressMode.Wrap,
        Filter = SharpDX.Direct3D11.Filter.Anisotropic,
        MaximumAnisotropy = 8,
        MinimumLod = 0,
        MaximumLod = float.MaxValue
    };
    /// <summary>
    /// Albedo used when no base-colour or opacity map decodes. Authored bindings without a diffuse
    /// colour start from it as well.
    /// </summary>
    private static readonly Color4 NeutralAlbedo = new(0.274f, 0.296f, 0.342f, 1.0f);
    /// <summary>
    /// Keyed by path, file length, write time and edge cap, so an edited file or a different cap
    /// misses the cache. The Lazy wrapper lets concurrent callers with the same key share one
    /// decode.
    /// </summary>
    private static readonly ConcurrentDictionary<TextureCacheKey, Lazy<DecodedTexture>> DecodedTextureCache = new();
    /// <summary>
    /// Records keys in the order they were first inserted. TrimDecodedTextureCache uses it to evict
    /// the oldest entries.
    /// </summary>
    private static readonly ConcurrentQueue<TextureCacheKey> DecodedTextureCacheOrder = new();
    /// <summary>
    /// Weak-keyed per model, so an entry goes away once the model is collected. Only frozen models
    /// are stored here; see GetPreparedGeometry.
    /// </summary>
    private static readonly ConditionalWeakTable<Model3D, Lazy<IReadOnlyList<PreparedGeometry>>> GeometryCache = new();
    /// <summary>
    /// Admits at most two concurrent material preparations, shared by PrepareMaterialAsync and
    /// PrepareMaterialShowcaseAsync.
    /// </summary>
    private static readonly SemaphoreSlim MaterialShowcasePreparationGate = new(2, 2);

    /// <summary>
    /// The prepared result may be frozen and passed to several scenes. Each scene gets the record
    /// with only Material replaced by CloneMaterial's result; the transparency flags and map count
    /// are copied unchanged.
    /// </summary>
    private static Model3DPbrMaterialResult ClonePreparedMaterial(Model3DPbrMaterialResult source)
    {
        return source with { Material = source.Material.CloneMaterial() };
    }

    /// <summary>
    /// Forces frames through the viewport's render host until two frames succeed. A frame counts
    /// only when UpdateAndRender returned true, the render buffer is initialised and a Rendered
    /// event arrived. Exceptions reported by the host end the wait, and so does a three-second
    /// timeout.
    /// </summary>
    private static void PrepareCaptureRenderFrames(Model3DPbrScene scene)
    {
        // Two counted frames are required before the bitmap is read, rather than relying on the
        // first frame after setup.
        const int requiredInitializedFrames = 2;
        var timeout = Stopwatch.StartNew();
        Exception? renderFailure = null;
        var renderedEvents = 0;
        // The counter is incremented with Interlocked and sampled with Volatile.Read, so the
        // before/after comparison around UpdateAndRender sees the latest count.
        void RecordRender(object? sender, EventArgs args)
            => Interlocked.Increment(ref renderedEvents);
        void RecordException(object? sender, HelixToolkit.SharpDX.Utilities.RelayExceptionEventArgs args)
            => renderFailure = args.Exception;
        IRenderHost? attached = null;
        var initializedFrames = 0;
        try
        {
            while (initializedFrames < requiredInitializedFrames)
            {
                if (renderFailure is not null)
                {
                    throw new InvalidDataException(
                        "The PBR renderer failed while preparing a preview frame.",
                        renderFailure);
                }

                // The timeout covers the whole loop, including time spent pumping the dispatcher
                // while the buffer initialises.
                if (timeout.ElapsedMilliseconds >= 3_000)
                {
                    throw new InvalidDataException(
                        "The PBR renderer did not complete two initialized preview frames.");
                }

                // The viewport can expose a different RenderHost between passes. Handlers move to
                // the new host and the frame count restarts, so frames from the old host never
                // count toward the two required.
                var current = scene.Viewport.RenderHost;
                if (!ReferenceEquals(current, attached))
                {
                    if (attached is not null)
                    {
                        attached.Rendered -= RecordRender;
                        attached.ExceptionOccurred -= RecordException;
                    }

                    attached = current;
                    initializedFrames = 0;
                    if (attached is not null)
                    {
                        attached.Rendered += RecordRender;
                        attached.ExceptionOccurred += RecordException;
                    }
                }

                // Until the render buffer exists nothing can render. Pumping the dispatcher lets
                // layout and loading continue before the next check.
                if (attached?.RenderBuffer?.Initialized != true)
                {
                    PumpRenderQueue();
                    continue;
                }

                // Snapshot taken before forcing a render, so only a Rendered event raised by this
                // pass increases the count.
                var renderedBefore = Volatile.Read(ref renderedEvents);
                attached.InvalidateRender();
                var didRender = attached.UpdateAndRender();
                if (renderFailure is not null)
                {
                    throw new InvalidDataException(
                        "The PBR renderer failed while preparing a preview frame.",
                        renderFailure);
                }

                // All three conditions must hold; otherwise the dispatcher is pumped and the pass
                // is retried until the timeout.
                if (didRender
                    && attached.RenderBuffer?.Initialized == true
                    && Volatile.Read(ref renderedEvents) > renderedBefore)
                {
                    initializedFrames++;
                }
                else
                {
                    PumpRenderQueue();
                }
            }
        }
        finally
        {
            // Handlers are always detached, even when the loop throws, so the scene's host keeps
            // no references to these locals.
            if (attached is not null)
            {
                attached.Rendered -= RecordRender;
                attached.ExceptionOccurred -= RecordException;
            }
        }
    }
    /// <summary>
    /// Builds a complete, non-interactive viewport for one model: material, converted meshes,
    /// camera, lights and a rotated group. The caller owns the returned scene.
    /// </summary>
    internal static Model3DPbrScene CreateScene(
        Model3DGroup sourceModel,
        ModelMaterialSettings settings,
        double yawDegrees,
        double pitchDegrees,
        double zoom,
        bool threePointLighting = true,
        double orbitLightAngleDegrees = 0,
        bool wireframeOnly = false,
        bool materialShowcase = false,
        Model3DPbrMaterialResult? preparedMaterial = null)
    {
        ArgumentNullException.ThrowIfNull(sourceModel);
        ArgumentNullException.ThrowIfNull(settings);

        // A supplied prepared material is cloned per scene; otherwise a new one is decoded
        // synchronously from the settings.
        var prepared = preparedMaterial is null
            ? CreateMaterial(settings, materialShowcase)
            : ClonePreparedMaterial(preparedMaterial);
        var material = prepared.Material;
        // Only when no map path is set, outside the showcase and outside wireframe mode, each mesh
        // takes a PBR material built from its own WPF material instead of the shared one.
        var authoredMaterials = !settings.HasAnyMap && !materialShowcase && !wireframeOnly
            ? new AuthoredMaterialResolver()
            : null;
        var meshes = ConvertMeshes(
            sourceModel,
            material,
            prepared.HasPartialTransparency,
            prepared.Material.RenderNormalMap,
            authoredMaterials,
            out var generatedTextureCoordinateMeshes);
        // An empty result covers models without meshes and meshes whose positions or in-range
        // indices form no triangle.
        if (meshes.Count == 0)
            throw new InvalidDataException("The model did not contain any triangle geometry for the PBR preview.");

        // Wireframe mode gives every mesh one transparent black material with back-face culling
        // off. Only the blue wire lines stay visible.
        if (wireframeOnly)
        {
            var wireMaterial = new PBRMaterial(new Model3DPomMaterialCore
            {
                AlbedoColor = new Color4(0, 0, 0, 0),
                RoughnessFactor = 1, MetallicFactor = 0,
                AmbientOcclusionFactor = 1, ReflectanceFactor = 0,
                EmissiveColor = new Color4(0, 0, 0, 0),
                RenderEnvironmentMap = false, RenderShadowMap = false
            });
            foreach (var mesh in meshes)
            {
                mesh.Material = wireMaterial;
                mesh.CullMode = SharpDX.Direct3D11.CullMode.None;
                mesh.IsTransparent = true;
                mesh.RenderWireframe = true;
                mesh.WireframeColor = Color.FromRgb(0x37, 0x84, 0xEB);
            }
        }

        var effects = new Model3DPomEffectsManager();
        // Share one camera framing with the triangle preview.
        var baseCameraDistance = Model3DFraming.CameraDistance(zoom);
        // The camera sits on +Z looking down -Z with Y up. The model is rotated instead of moving
        // the camera; see CreateRotation.
        var camera = new PerspectiveCamera
        {
            Position = new Point3D(0, 0, baseCameraDistance),
            LookDirection = new Vector3D(0, 0, -1),
            UpDirection = new Vector3D(0, 1, 0),
            FieldOfView = MaterialShowcaseBaseFieldOfViewDegrees,
            NearPlaneDistance = Model3DFraming.NearPlaneDistance(baseCameraDistance),
            FarPlaneDistance = Model3DFraming.FarPlaneDistance(baseCameraDistance)
        };
        // Yaw and pitch become the group's transform, so every mesh turns together around the
        // origin.
        var group = new GroupModel3D
        {
            ItemsSource = meshes.Cast<Element3D>().ToList(),
            Transform = CreateRotation(yawDegrees, pitchDegrees),
            IsHitTestVisible = false
        };
        // The viewport has a transparent background, no gestures, no view cube, no axes and no
        // shadows. It uses 4x MSAA with FXAA off.
        var viewport = new Viewport3DX
        {
            ClipToBounds = true,
            IsHitTestVisible = false,
            EffectsManager = effects,
            Camera = camera,
            Background = Brushes.Transparent,
            BackgroundColor = Color.FromArgb(0, 0, 0, 0),
            BelongsToParentWindow = false,
            EnableSwapChainRendering = false,
            EnableD2DRendering = false,
            FXAALevel = FXAALevel.None,
            MSAA = MSAALevel.X4,
            UseDefaultGestures = false,
            ShowViewCube = false,
            ShowCoordinateSystem = false,
            IsShadowMappingEnabled = false,
            OITRenderMode = OITRenderType.None
        };
        var ambientLight = new AmbientLight3D
        {
            Color = Model3DLightingRig.AmbientColor(threePointLighting)
        };
        var keyLight = new DirectionalLight3D
        {
            Color = Model3DLightingRig.KeyColor,
            Direction = Model3DLightingRig.OrbitKeyDirection(orbitLightAngleDegrees)
        };
        // With three-point lighting off, fill and rim stay in the scene as black lights. They add
        // nothing, yet all four lights remain available to adjust.
        var fillLight = new DirectionalLight3D
        {
            Color = threePointLighting ? Model3DLightingRig.FillColor : System.Windows.Media.Colors.Black,
            Direction = Model3DLightingRig.FillDirection
        };
        var rimLight = new DirectionalLight3D
        {
            Color = threePointLighting ? Model3DLightingRig.RimColor : System.Windows.Media.Colors.Black,
            Direction = Model3DLightingRig.RimDirection
        };
        viewport.Items.Add(ambientLight);
        viewport.Items.Add(keyLight);
        viewport.Items.Add(fillLight);
        viewport.Items.Add(rimLight);
        viewport.Items.Add(group);
        // The reported map count comes from the authored resolver when one was used, otherwise
        // from the prepared material.
        return new Model3DPbrScene(
            viewport, effects, camera, group, meshes,
            ambientLight, keyLight, fillLight, rimLight,
            generatedTextureCoordinateMeshes,
            authoredMaterials?.ActiveMapCount ?? prepared.ActiveMapCount,
            wireframeOnly);
    }

    /// <summary>
    /// Decodes each configured map and packs them into the textures a single PBRMaterial needs. It
    /// also reports whether the albedo has any or only partial transparency and how many maps
    /// decoded.
    /// </summary>
    internal static Model3DPbrMaterialResult CreateMaterial(
        ModelMaterialSettings settings,
        bool materialShowcase = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var maximumTextureEdge = materialShowcase
            ? MaterialShowcaseMaximumTextureEdge
            : MaximumTextureEdge;

        // TryDecode returns null for a blank, relative or missing path and for a failed decode, so
        // every later step treats such a map as absent.
        var baseColor = TryDecode(settings.BaseColorPath, maximumTextureEdge);
        var opacity = TryDecode(settings.OpacityPath, maximumTextureEdge);
        var normal = TryDecode(settings.NormalPath, maximumTextureEdge);
        var height = TryDecode(settings.HeightPath, maximumTextureEdge);
        var roughness = TryDecode(settings.RoughnessPath, maximumTextureEdge);
        var metallic = TryDecode(settings.MetallicPath, maximumTextureEdge);
        var emissive = TryDecode(settings.EmissivePath, maximumTextureEdge);
        var ambientOcclusion = TryDecode(settings.AmbientOcclusionPath, maximumTextureEdge);
        var response = new ModelMaterialSurfaceResponse(settings);
        var albedo = CreateAlbedoTexture(baseColor, opacity, settings.ForceOpaque,
            response, out var hasTransparency, out var hasPartialTransparency);
        var explicitRoughness = CreateRmaTexture(ambientOcclusion, roughness, metallic, response);
        // Parallax needs both a decoded height map and the enabled flag. Without them the height
        // map is left out of the normal texture entirely.
        var parallaxAvailable = height is not null && settings.ParallaxOcclusionEnabled;
        // Depth is clamped to 0..0.25, and a NaN or infinite value falls back to 0.08.
        var parallaxDepth = double.IsFinite(settings.ParallaxDepth)
            ? (float)Math.Clamp(settings.ParallaxDepth, 0d, 0.25d)
            : 0.08f;
        // Steps are clamped to 8..64 and layers to a quarter of that within 4..16. For example 30
        // steps gives 7 layers, and 100 becomes 64 steps with 16 layers.
        var parallaxSteps = Math.Clamp(
            settings.ParallaxSteps,
            8,
            MaximumFacesPerNormalEdge);
        var parallaxLayerCount = Math.Clamp(parallaxSteps / 4, 4, 16);
        // The showcase blends normals 45% of the way back toward flat; see
        // CreateNormalHeightTexture.
        var showcaseNormalMapStrength = materialShowcase ? 0.55f : 1f;
        // Height is packed into the normal map's alpha for parallax occlusion
        // mapping; the displacement channel stays empty.
        var normalMap = CreateNormalHeightTexture(
            normal,
            parallaxAvailable ? height : null,
            showcaseNormalMapStrength);
        // With an albedo map the colour factor is white, so texels pass unscaled; without one the
        // neutral grey is used alone.
        var preparedMaterial = new PBRMaterial(new Model3DPomMaterialCore
        {
            AlbedoColor = albedo is null ? NeutralAlbedo : new Color4(1, 1, 1, 1),
            AlbedoMap = albedo,
            RenderAlbedoMap = albedo is not null,
            NormalMap = normalMap,
            RenderNormalMap = normalMap is not null,
            SurfaceMapSampler = StableSurfaceSampler,
            // Tangents are computed per mesh in ConvertMesh instead.
            EnableAutoTangent = false,
            DisplacementMap = null,
            RenderDisplacementMap = false,
            DisplacementMapScaleMask = new(
                parallaxDepth, parallaxLayerCount, parallaxSteps,
                parallaxAvailable && parallaxDepth > 0 ? 1f : 0f),
            EnableTessellation = false,
            RoughnessMetallicMap = explicitRoughness,
            AmbientOcculsionMap = ambientOcclusion is null ? null : explicitRoughness,
            RenderRoughnessMetallicMap = explicitRoughness is not null,
            RenderAmbientOcclusionMap = ambientOcclusion is not null,
            RoughnessFactor = explicitRoughness is null
                ? response.ApplyRoughness(DefaultRoughness) / 255f : 1f,
            MetallicFactor = explicitRoughness is null ? 0f : 1f,
            AmbientOcclusionFactor = 1f,
            ReflectanceFactor = 0.5f,
            EmissiveMap = CreateDirectTexture(
                emissive, SharpDX.DXGI.Format.R8G8B8A8_UNorm_SRgb),
            EmissiveColor = emissive is null
                ? new Color4(0, 0, 0, 1) : new Color4(1, 1, 1, 1),
            RenderEmissiveMap = emissive is not null,
            RenderEnvironmentMap = false,
            RenderShadowMap = false
        });

        // Counts maps that actually decoded, not paths that were set. A path whose decode failed
        // is not counted.
        var activeMapCount = new[]
        {
            baseColor, opacity, normal, height,
            roughness, metallic, emissive, ambientOcclusion
        }.Count(map => map is not null);

        return new Model3DPbrMaterialResult(
            preparedMaterial, hasTransparency,
            hasPartialTransparency, activeMapCount);
    }

    /// <summary>
    /// Captures a PNG export frame with transparency. The renderer is attached
    /// to an offscreen window and rendered once over black and once over white;
    /// the difference between both frames yields the per-pixel alpha.
    /// </summary>
    internal static BitmapSource CaptureTransparentPreview(
        Model3DPbrScene scene, int width, int height)
    {
        // Each side is raised to at least 64 pixels before validation. The output bitmap has these
        // raised sizes, not the requested ones.
        ArgumentNullException.ThrowIfNull(scene);
        var renderWidth = Math.Max(64, width);
        var renderHeight = Math.Max(64, height);
        Model3DIngressPolicy.ValidatePreviewDimensions(renderWidth, renderHeight);
        // The host window sits far off-screen at almost zero opacity, without activation or a
        // taskbar entry. The viewport gets a real window to render in without being visible.
        var behind = new Window
        {
            Width = renderWidth,
            Height = renderHeight,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -20000,
            Top = -20000,
            Opacity = 0.01,
            Content = scene.Viewport
        };
        try
        {
            // Showing the window and pumping the dispatcher let layout run and the render host
            // attach before the first frame is forced.
            behind.Show();
            PumpRenderQueue();
            var originalBackground = scene.Viewport.BackgroundColor;
            try
            {
                // The same scene renders twice. Only the background changes, so any difference
                // between the two frames comes from coverage alone.
                var black = RenderAgainst(scene, renderWidth, renderHeight, System.Windows.Media.Colors.Black);
                var white = RenderAgainst(scene, renderWidth, renderHeight, System.Windows.Media.Colors.White);
                return ReconstructTransparentBitmap(black, white, renderWidth, renderHeight);
            }
            finally
            {
                // The caller's background colour is restored even if either render fails.
                scene.Viewport.BackgroundColor = originalBackground;
            }
        }
        finally
        {
            // Clearing Content before Close releases the viewport from the temporary window so the
            // scene can be hosted elsewhere.
            behind.Content = null;
            behind.Close();
        }
    }

    /// <summary>
    /// Sets the background, resizes the viewport to the exact capture size, waits for two completed
    /// frames and then reads the bitmap back. A null bitmap throws.
    /// </summary>
    private static BitmapSource RenderAgainst(
        Model3DPbrScene scene, int width, int height, Color background)
    {
        scene.Viewport.BackgroundColor = background;
        PumpRenderQueue();
        scene.Viewport.ResizeAndArrange(width, height);
        PrepareCaptureRenderFrames(scene);
        return scene.Viewport.RenderBitmap(width, height)
            ?? throw new InvalidDataException("The PBR renderer did not return a preview bitmap.");
    }

    /// <summary>
    /// Runs three nested dispatcher frames at ApplicationIdle priority. Each returns only after
    /// queued work of higher priority, such as layout and rendering, has run on the current
    /// dispatcher.
    /// </summary>
    private static void PumpRenderQueue()
    {
        for (var pass = 0; pass < 3; pass++)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(() => { frame.Continue = false; }));
            Dispatcher.PushFrame(frame);
        }
    }

    /// <summary>
    /// Recovers straight-alpha BGRA from the two captures. A pixel that is identical over both
    /// backgrounds is opaque; one that follows the background is transparent.
    /// </summary>
    private static BitmapSource ReconstructTransparentBitmap(
        BitmapSource blackSource, BitmapSource whiteSource, int width, int height)
    {
        var blackBgr = new FormatConvertedBitmap(blackSource, PixelFormats.Bgr24, null, 0);
        var whiteBgr = new FormatConvertedBitmap(whiteSource, PixelFormats.Bgr24, null, 0);
        blackBgr.Freeze(); whiteBgr.Freeze();
        // Both captures are converted to Bgr24, so each pixel occupies 3 bytes and the strides
        // match.
        var stride = checked(width * 3);
        var black = new byte[checked(stride * height)];
        var white = new byte[black.Length];
        blackBgr.CopyPixels(black, stride, 0);
        whiteBgr.CopyPixels(white, stride, 0);
        var outputStride = checked(width * 4);
        var pixels = new byte[checked(outputStride * height)];
        for (var i = 0; i < width * height; i++)
        {
            var source = i * 3; var target = i * 4;
            // The difference between both backgrounds is the per-pixel transmittance.
            var delta = ((white[source + 0] - black[source + 0])
                + (white[source + 1] - black[source + 1])
                + (white[source + 2] - black[source + 2])) / 3;
            // Alpha is 255 minus the mean channel difference. Example: black capture 60 and white
            // capture 188 in every channel gives delta 128 and alpha 127; an opaque pixel gives
            // delta 0 and alpha 255.
            var alpha = Math.Clamp(255 - delta, 0, 255);
            // Pixels at alpha 0 or 1 become fully transparent zeros. Dividing by such a small
            // alpha would blow the colour up.
            if (alpha <= 1)
            {
                pixels[target + 0] = pixels[target + 1] =
                    pixels[target + 2] = pixels[target + 3] = 0;
                continue;
            }
            // The black capture holds colour times alpha. Dividing with rounding recovers the
            // straight colour: for 60 at alpha 127, (15300 + 63) / 127 = 120.
            pixels[target + 0] = (byte)Math.Clamp((black[source + 0] * 255 + alpha / 2) / alpha, 0, 255);
            pixels[target + 1] = (byte)Math.Clamp((black[source + 1] * 255 + alpha / 2) / alpha, 0, 255);
            pixels[target + 2] = (byte)Math.Clamp((black[source + 2] * 255 + alpha / 2) / alpha, 0, 255);
            pixels[target + 3] = (byte)alpha;
        }
        // Built at 96 DPI and frozen, so the result can be used from any thread.
        var bitmap = BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgra32, null, pixels, outputStride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Converts cached prepared geometry into scene meshes. Each gets a new MeshGeometry3D filled
    /// by AssignTo, its material and cull mode. The number of meshes with generated UVs is returned
    /// through the out parameter.
    /// </summary>
    private static IReadOnlyList<MeshGeometryModel3D> ConvertMeshes(
        Model3D source, PBRMaterial material, bool isTransparent,
        bool requiresTangents, AuthoredMaterialResolver? authoredMaterialResolver,
        out int generatedTextureCoordinateMeshes)
    {
        var result = new List<MeshGeometryModel3D>();
        generatedTextureCoordinateMeshes = 0;
        foreach (var prepared in GetPreparedGeometry(source))
        {
            var authored = authoredMaterialResolver?.Resolve(prepared.Source.Material);
            // A mesh is transparent when its authored binding reports transparency; without a
            // resolver it follows the shared material's partial-transparency flag. Transparent
            // meshes render both faces.
            var meshIsTransparent = authored?.HasPartialTransparency ?? isTransparent;
            if (prepared.GeneratedTextureCoordinates)
                generatedTextureCoordinateMeshes++;
            var geometry = new MeshGeometry3D();
            prepared.Geometry.AssignTo(geometry);
            result.Add(new MeshGeometryModel3D
            {
                Geometry = geometry,
                Material = authored?.Material ?? material,
                CullMode = meshIsTransparent
                    ? SharpDX.Direct3D11.CullMode.None : SharpDX.Direct3D11.CullMode.Back,
                IsTransparent = meshIsTransparent,
                IsThrowingShadow = false,
                IsHitTestVisible = false
            });
        }
        return result;
    }

    /// <summary>
    /// Depth-first walk pushing each model's transform onto a shared stack. The finally pop keeps
    /// the stack balanced even when ConvertMesh throws. Meshes with fewer than three positions or
    /// fewer than three valid indices are skipped.
    /// </summary>
    private static void AppendMeshes(
        Model3D model, List<Transform3D> transforms, ICollection<PreparedGeometry> result,
        ref int remainingGeneratedNormalCorners)
    {
        transforms.Add(model.Transform);
        try
        {
            if (model is GeometryModel3D geometryModel
                && geometryModel.Geometry is System.Windows.Media.Media3D.MeshGeometry3D geometry
                && geometry.Positions.Count >= 3)
            {
                // Tangents are always requested here, so every cached geometry carries them
                // whichever material is applied later.
                var converted = ConvertMesh(
                    geometry,
                    transforms,
                    requiresTangents: true,
                    ref remainingGeneratedNormalCorners,
                    out var generatedTextureCoordinates);
                if (converted.Indices is { Count: >= 3 })
                    result.Add(new(geometryModel, converted, generatedTextureCoordinates));
            }

            if (model is Model3DGroup group)
                foreach (var child in group.Children)
                    AppendMeshes(child, transforms, result, ref remainingGeneratedNormalCorners);
        }
        finally
        {
            transforms.RemoveAt(transforms.Count - 1);
        }
    }

    /// <summary>
    /// Bakes the transform chain into positions and normals, builds indices and UVs, and generates
    /// crease-aware normals when the authored ones are unusable. It then adds tangents and
    /// bitangents.
    /// </summary>
    private static MeshGeometry3D ConvertMesh(
        System.Windows.Media.Media3D.MeshGeometry3D source, IReadOnlyList<Transform3D> transforms,
        bool requiresTangents,
        ref int remainingGeneratedNormalCorners,
        out bool generatedTextureCoordinates)
    {
        var positions = new Vector3Collection(source.Positions.Count);
        foreach (var sourcePosition in source.Positions)
        {
            var point = sourcePosition;
            // The loop runs from the mesh's own transform outward to the root. A point is moved by
            // its local transform first and by each ancestor after it.
            for (var index = transforms.Count - 1; index >= 0; index--)
                point = transforms[index].Transform(point);
            positions.Add(new((float)point.X, (float)point.Y, (float)point.Z));
        }

        var indices = CreateIndices(source, positions.Count);
        var normals = TryCreateAuthoredNormals(source, transforms);
        // The budget is checked before any generation work. Example: 1,500,000 remaining and a
        // mesh of 1,200,000 corners passes, leaving 300,000, so a following mesh of 600,000
        // corners throws.
        if (normals is null && indices.Count > remainingGeneratedNormalCorners)
        {
            throw new InvalidDataException(
                $"The model exceeds the {MaximumGeneratedNormalCorners / 3:N0}-triangle "
                + "live PBR normal-generation budget.");
        }
        var textureCoordinates = CreateTextureCoordinates(
            source, positions, out generatedTextureCoordinates);
        if (normals is null)
        {
            // Generation replaces positions, UVs and indices as well as normals, because split
            // vertices change the vertex count.
            remainingGeneratedNormalCorners -= indices.Count;
            // Generated normals are smoothed only across adjacent faces whose
            // directions agree; other faces get their own vertex copies.
            var generated = CreateCreaseAwareGeometry(positions, textureCoordinates, indices);
            positions = generated.Positions;
            normals = generated.Normals;
            textureCoordinates = generated.TextureCoordinates;
            indices = generated.Indices;
        }

        var geometry = new MeshGeometry3D
        {
            Positions = positions,
            Normals = normals,
            TextureCoordinates = textureCoordinates,
            Indices = indices
        };
        if (requiresTangents)
            PopulateStableTangents(geometry);
        return geometry;
    }

    /// <summary>
    /// With explicit indices, only whole triangles whose three indices all lie in range are kept.
    /// Example: five positions and indices 0,1,2,3,4,9,5 keep 0-1-2, drop 3-4-9, and ignore the
    /// trailing 5. Without indices the positions form consecutive triples, so seven positions yield
    /// two triangles and the last position goes unused.
    /// </summary>
    private static IntCollection CreateIndices(System.Windows.Media.Media3D.MeshGeometry3D source, int positionCount)
    {
        var indices = new IntCollection();
        var triangleIndices = source.TriangleIndices;
        if (triangleIndices is { Count: >= 3 })
        {
            for (var index = 0; index + 2 < triangleIndices.Count; index += 3)
            {
                if (triangleIndices[index] is var a and >= 0 && a < positionCount
                    && triangleIndices[index + 1] is var b and >= 0 && b < positionCount
                    && triangleIndices[index + 2] is var c and >= 0 && c < positionCount)
                {
                    indices.Add(a); indices.Add(b); indices.Add(c);
                }
            }
        }
        else
        {
            for (var index = 0; index + 2 < positionCount; index += 3)
            {
                indices.Add(index); indices.Add(index + 1); indices.Add(index + 2);
            }
        }
        return indices;
    }

    /// <summary>
    /// Keeps the model's UVs only when there is one per position and they span a real area.
    /// Otherwise it projects positions onto the two largest bounding-box axes. Example: a box of
    /// size 4×1×2 maps X to U and Z to V, both normalised over their extent, with V flipped.
    /// </summary>
    private static Vector2Collection CreateTextureCoordinates(
        System.Windows.Media.Media3D.MeshGeometry3D source, IReadOnlyList<Vector3> positions, out bool generated)
    {
        if (source.TextureCoordinates is { Count: > 0 } coordinates
            && coordinates.Count == positions.Count
            && HasArea(coordinates))
        {
            generated = false;
            return new Vector2Collection(coordinates.Select(
                point => new Vector2((float)point.X, (float)point.Y)));
        }

        generated = true;
        var bounds = new Vector3(float.PositiveInfinity);
        var maximum = new Vector3(float.NegativeInfinity);
        foreach (var position in positions)
        {
            bounds = Vector3.Min(bounds, position);
            maximum = Vector3.Max(maximum, position);
        }

        var size = maximum - bounds;
        var axes = new[] { 0, 1, 2 };
        Array.Sort(axes, (left, right) => Axis(size, right).CompareTo(Axis(size, left)));
        // Spans are floored at 0.000001, so a flat or single-point axis cannot produce a division
        // by zero.
        var primarySpan = Math.Max(0.000001f, Axis(size, axes[0]));
        var secondarySpan = Math.Max(0.000001f, Axis(size, axes[1]));
        var result = new Vector2Collection(positions.Count);
        foreach (var position in positions)
        {
            var u = (Axis(position, axes[0]) - Axis(bounds, axes[0])) / primarySpan;
            var v = (Axis(position, axes[1]) - Axis(bounds, axes[1])) / secondarySpan;
            result.Add(new Vector2(
                Math.Clamp(u, 0, 1),
                1 - Math.Clamp(v, 0, 1)));
        }
        return result;
    }

    /// <summary>
    /// False when any coordinate is non-finite or when either the U or the V range is at most 1e-9.
    /// A mesh whose UVs all lie on one line therefore gets generated coordinates.
    /// </summary>
    private static bool HasArea(PointCollection coordinates)
    {
        if (coordinates.Count == 0)
            return false;

        var minimumU = double.PositiveInfinity;
        var minimumV = double.PositiveInfinity;
        var maximumU = double.NegativeInfinity;
        var maximumV = double.NegativeInfinity;
        foreach (var point in coordinates)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                return false;
            minimumU = Math.Min(minimumU, point.X);
            minimumV = Math.Min(minimumV, point.Y);
            maximumU = Math.Max(maximumU, point.X);
            maximumV = Math.Max(maximumV, point.Y);
        }

        return maximumU - minimumU > 0.000000001
            && maximumV - minimumV > 0.000000001;
    }

    /// <summary>
    /// Any index other than 0 or 1 reads Z.
    /// </summary>
    private static float Axis(Vector3 vector, int axis) => axis switch
    {
        0 => vector.X,
        1 => vector.Y,
        _ => vector.Z
    };

    /// <summary>
    /// Transform3DGroup applies its children in order: pitch about X first, then yaw about Y.
    /// </summary>
    private static Transform3D CreateRotation(double yawDegrees, double pitchDegrees)
    {
        var group = new Transform3DGroup();
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), pitchDegrees)));
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), yawDegrees)));
        return group;
    }

    /// <summary>
    /// Builds one RGBA sRGB texture at the size of the larger of the base-colour and opacity maps,
    /// sampling the other nearest-neighbour. Example: alpha 255 and opacity luminance 128 give
    /// (32640 + 127) / 255 = 128. Force-opaque pins alpha at 255. Fully cut-out texels set
    /// hasTransparency but not hasPartialTransparency.
    /// </summary>
    private static TextureModel? CreateAlbedoTexture(
        DecodedTexture? baseColor, DecodedTexture? opacity, bool forceOpaque,
        ModelMaterialSurfaceResponse response,
        out bool hasTransparency, out bool hasPartialTransparency)
    {
        hasTransparency = false;
        hasPartialTransparency = false;
        // One RGBA sRGB texture; the opacity map's luminance scales the
        // base-color alpha channel, if present.
        var canonical = new[] { baseColor, opacity }
            .Where(texture => texture is not null)
            .OrderByDescending(texture => texture!.Width * texture.Height)
            .FirstOrDefault();
        if (canonical is null) return null;

        var pixels = new byte[checked(canonical.Width * canonical.Height * 4)];
        for (var y = 0; y < canonical.Height; y++)
        {
            for (var x = 0; x < canonical.Width; x++)
            {
                var target = (y * canonical.Width + x) * 4;
                // With only an opacity map, a fixed light grey stands in for the base colour.
                var color = baseColor?.Sample(x, y, canonical.Width, canonical.Height)
                    ?? new Bgra(202, 198, 196, 255);
                var opacityValue = opacity is null ? (byte)255 : Luminance(
                    opacity.Sample(x, y, canonical.Width, canonical.Height));
                var alpha = forceOpaque ? (byte)255
                    : (byte)((color.A * opacityValue + 127) / 255);
                pixels[target] = color.R; pixels[target + 1] = color.G; pixels[target + 2] = color.B;
                // The surface response adjusts only the colour channels; alpha is written
                // afterwards and stays unaffected.
                response.ApplyAlbedo(
                    ref pixels[target], ref pixels[target + 1], ref pixels[target + 2]);
                pixels[target + 3] = alpha;
                hasTransparency |= alpha < 255;
                hasPartialTransparency |= alpha is > 0 and < 255;
            }
        }
        return new TextureModel(pixels,
            SharpDX.DXGI.Format.R8G8B8A8_UNorm_SRgb, canonical.Width, canonical.Height);
    }

    /// <summary>
    /// Packs occlusion into red (255 when absent), response-adjusted roughness into green (default
    /// 128 when absent), metalness into blue (0 when absent) and 255 into alpha. The texture uses a
    /// linear format, not sRGB.
    /// </summary>
    private static TextureModel? CreateRmaTexture(
        DecodedTexture? ambientOcclusion, DecodedTexture? roughness,
        DecodedTexture? metallic, ModelMaterialSurfaceResponse response)
    {
        var canonical = new[] { ambientOcclusion, roughness, metallic }
            .Where(texture => texture is not null)
            .OrderByDescending(texture => texture!.Width * texture.Height)
            .FirstOrDefault();
        if (canonical is null) return null;

        var pixels = new byte[checked(canonical.Width * canonical.Height * 4)];
        for (var y = 0; y < canonical.Height; y++)
        {
            for (var x = 0; x < canonical.Width; x++)
            {
                var target = (y * canonical.Width + x) * 4;
                pixels[target] = ambientOcclusion is null ? (byte)255 : Luminance(
                    ambientOcclusion.Sample(x, y, canonical.Width, canonical.Height));
                pixels[target + 1] = response.ApplyRoughness(roughness is null ? DefaultRoughness : Luminance(
                    roughness.Sample(x, y, canonical.Width, canonical.Height)));
                pixels[target + 2] = metallic is null ? (byte)0 : Luminance(
                    metallic.Sample(x, y, canonical.Width, canonical.Height));
                pixels[target + 3] = 255;
            }
        }
        return new TextureModel(pixels,
            SharpDX.DXGI.Format.R8G8B8A8_UNorm, canonical.Width, canonical.Height);
    }

    /// <summary>
    /// Reorders the decoder's BGRA bytes into RGBA by swapping the first and third byte of each
    /// pixel; size and alpha stay unchanged.
    /// </summary>
    private static TextureModel? CreateDirectTexture(
        DecodedTexture? texture, SharpDX.DXGI.Format format)
    {
        if (texture is null) return null;
        var pixels = new byte[texture.Pixels.Length];
        for (var index = 0; index < pixels.Length; index += 4)
        {
            pixels[index] = texture.Pixels[index + 2];
            pixels[index + 1] = texture.Pixels[index + 1];
            pixels[index + 2] = texture.Pixels[index];
            pixels[index + 3] = texture.Pixels[index + 3];
        }
        return new TextureModel(pixels, format, texture.Width, texture.Height);
    }

    /// <summary>
    /// Packs the tangent-space normal into RGB and the height luminance into alpha. The fallback
    /// Bgra(255,128,128,255) has R=128, G=128, B=255, which is a flat +Z normal.
    /// </summary>
    private static TextureModel? CreateNormalHeightTexture(
        DecodedTexture? normal, DecodedTexture? height,
        float normalStrength)
    {
        var canonical = new[] { normal, height }
            .Where(texture => texture is not null)
            .OrderByDescending(texture => texture!.Width * texture.Height)
            .FirstOrDefault();
        if (canonical is null) return null;
        var pixels = new byte[checked(canonical.Width * canonical.Height * 4)];
        for (var y = 0; y < canonical.Height; y++)
        {
            for (var x = 0; x < canonical.Width; x++)
            {
                var target = (y * canonical.Width + x) * 4;
                var normalColor = normal?.Sample(x, y, canonical.Width, canonical.Height)
                    ?? new Bgra(255, 128, 128, 255);
                pixels[target] = normalColor.R;
                pixels[target + 1] = normalColor.G;
                pixels[target + 2] = normalColor.B;
                // Below full strength each normal is decoded to -1..1, normalised, blended toward
                // +Z and renormalised before re-encoding. A flat normal therefore stays flat, and
                // 0.55 keeps roughly half the tilt.
                if (normalStrength < 1)
                {
                    var vector = new Vector3(
                        normalColor.R / 127.5f - 1f,
                        normalColor.G / 127.5f - 1f,
                        normalColor.B / 127.5f - 1f);
                    vector = vector.LengthSquared() > TangentEpsilon
                        ? Vector3.Normalize(vector) : Vector3.UnitZ;
                    vector = Vector3.Normalize(Vector3.Lerp(Vector3.UnitZ, vector, normalStrength));
                    pixels[target] = (byte)Math.Clamp(
                        MathF.Round((vector.X * 0.5f + 0.5f) * 255f), 0, 255);
                    pixels[target + 1] = (byte)Math.Clamp(
                        MathF.Round((vector.Y * 0.5f + 0.5f) * 255f), 0, 255);
                    pixels[target + 2] = (byte)Math.Clamp(
                        MathF.Round((vector.Z * 0.5f + 0.5f) * 255f), 0, 255);
                }
                // Alpha is 0 when parallax is off or no height map exists, so the height channel
                // contributes nothing.
                pixels[target + 3] = height is null ? (byte)0 : Luminance(
                    height.Sample(x, y, canonical.Width, canonical.Height));
            }
        }
        return new TextureModel(pixels,
            SharpDX.DXGI.Format.R8G8B8A8_UNorm, canonical.Width, canonical.Height);
    }

    /// <summary>
    /// Requires an existing fully qualified path and returns the cached decode for the file. A null
    /// result from DecodeBounded is cached too. Exceptions from the decode are cached by Lazy and
    /// rethrown for the same key until the entry is trimmed; the listed types are logged each time
    /// and map to null.
    /// </summary>
    private static DecodedTexture? TryDecode(
        string? path, int maximumTextureEdge = MaximumTextureEdge)
    {
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path)
            || !File.Exists(path))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var file = new FileInfo(fullPath);
            var key = new TextureCacheKey(
                fullPath, file.Length, file.LastWriteTimeUtc.Ticks, maximumTextureEdge);
            var created = new Lazy<DecodedTexture?>(
                () => DecodeBounded(key.Path, key.MaximumEdge),
                LazyThreadSafetyMode.ExecutionAndPublication);
            var cached = DecodedTextureCache.GetOrAdd(key, created);
            // Only the call whose Lazy was actually stored enqueues the key and trims, so each key
            // appears in the order queue once per insertion.
            if (ReferenceEquals(created, cached))
            {
                DecodedTextureCacheOrder.Enqueue(key);
                TrimDecodedTextureCache();
            }
            return cached.Value;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                  or NotSupportedException or FileFormatException or ArgumentException)
        {
            AppLog.Warn("ModelMaterial", $"Could not decode texture map '{path}'.", exception);
            return null;
        }
    }

    /// <summary>
    /// Evicts in insertion order while the cache holds more than 12 entries. A caller that already
    /// holds an evicted Lazy can still read its value.
    /// </summary>
    private static void TrimDecodedTextureCache()
    {
        while (DecodedTextureCache.Count > MaximumDecodedTextureCacheEntries
               && DecodedTextureCacheOrder.TryDequeue(out var oldest))
        {
            DecodedTextureCache.TryRemove(oldest, out _);
        }
    }

    /// <summary>
    /// Checks the header size against IsGeometryWithinBounds with the limits shown before decoding,
    /// then asks WIC for a width that keeps the longest edge within the cap. Example with a 2048
    /// cap: 4096×2048 requests width 2048, while 1000×500 keeps width 1000.
    /// </summary>
    private static DecodedTexture? DecodeBounded(string path, int maximumTextureEdge)
    {
        if (!WicDecode.TryReadPixelSize(path, out var sourceWidth, out var sourceHeight, out var sizeError)
            || !BoundedImageIngressPolicy.IsGeometryWithinBounds(
                sourceWidth, sourceHeight, ushort.MaxValue,
                64L * 1024 * 1024))
        {
            if (sizeError is not null)
                AppLog.Warn("ModelMaterial", $"Could not read texture-map dimensions for '{path}'.", sizeError);
            return null;
        }
        // The cap is clamped to 64..2048 whatever the caller passes.
        var maximum = Math.Clamp(
            maximumTextureEdge, MaximumFacesPerNormalEdge, MaximumTextureEdge);
        var requestedWidth = Math.Max(
            1,
            (int)Math.Round(sourceWidth * Math.Min(1d, (double)maximum / Math.Max(sourceWidth, sourceHeight))));
        var source = WicDecode.DecodeToWidthAsync(
            path, requestedWidth, CancellationToken.None).GetAwaiter().GetResult();
        if (WicDecode.IsFailurePlaceholder(source)) return null;
        // If the decoder returns an image still larger than the cap, it is scaled down uniformly
        // here.
        if (Math.Max(source.PixelWidth, source.PixelHeight) > maximum)
        {
            var scale = maximum / (double)Math.Max(source.PixelWidth, source.PixelHeight);
            source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            source.Freeze();
        }
        var decodedBitmap = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        decodedBitmap.Freeze();
        var stride = checked(decodedBitmap.PixelWidth * 4);
        var bytes = new byte[checked(stride * decodedBitmap.PixelHeight)];
        decodedBitmap.CopyPixels(bytes, stride, 0);
        return new DecodedTexture(decodedBitmap.PixelWidth, decodedBitmap.PixelHeight, bytes);
    }

    /// <summary>
    /// The weights sum to 256, so the shift divides by 256 and the added 128 rounds. White gives
    /// (256 × 255 + 128) &gt;&gt; 8 = 255.
    /// </summary>
    private static byte Luminance(Bgra color)
        => (byte)Math.Clamp((54 * color.R + 183 * color.G + 19 * color.B + 128) >> 8, 0, 255);

    /// <summary>
    /// Warms the geometry cache. A frozen model keeps the result; for an unfrozen model the work is
    /// done and discarded.
    /// </summary>
    internal static void PrepareGeometry(Model3D source)
    {
        GetPreparedGeometry(source);
    }

    /// <summary>
    /// Settings are cloned before waiting, so later edits by the caller cannot reach the worker.
    /// The gate is released in finally only after it was acquired; a cancelled wait throws before
    /// the try. The material is frozen so the result can be used on another thread.
    /// </summary>
    internal static async Task<Model3DPbrMaterialResult> PrepareMaterialAsync(
        ModelMaterialSettings settings,
        CancellationToken cancellationToken)
    {
        var snapshot = settings.Clone();
        await MaterialShowcasePreparationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var prepared = CreateMaterial(snapshot);
                prepared.Material.Freeze();
                cancellationToken.ThrowIfCancellationRequested();
                return prepared;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            MaterialShowcasePreparationGate.Release();
        }
    }

    /// <summary>
    /// Only frozen models are cached, because an unfrozen model can change after its geometry was
    /// prepared. The Lazy defaults to ExecutionAndPublication, so concurrent callers build once. An
    /// exception from building is cached for that model.
    /// </summary>
    private static IReadOnlyList<PreparedGeometry> GetPreparedGeometry(Model3D source)
        => source.IsFrozen
            ? GeometryCache.GetValue(
                    source,
                    static model => new Lazy<IReadOnlyList<PreparedGeometry>>(
                        () => BuildPreparedGeometry(model)))
                .Value
            : BuildPreparedGeometry(source);

    /// <summary>
    /// Each build starts with the full generated-normal budget, so the limit applies to the whole
    /// model rather than to each mesh.
    /// </summary>
    private static IReadOnlyList<PreparedGeometry> BuildPreparedGeometry(Model3D source)
    {
        var result = new List<PreparedGeometry>();
        var transforms = new List<Transform3D>();
        var remainingGeneratedNormalCorners = MaximumGeneratedNormalCorners;
        AppendMeshes(source, transforms, result, ref remainingGeneratedNormalCorners);
        return result;
    }

    /// <summary>
    /// Transforms the model's normals with the inverse-transpose of each transform's linear part.
    /// Example: a scale of 2 on X turns normal (1,1,0) into (0.5,1,0) before normalising. It
    /// returns null, so normals are generated instead, when counts mismatch, any transform is
    /// singular, or any normal becomes non-finite or zero.
    /// </summary>
    private static Vector3Collection? TryCreateAuthoredNormals(
        System.Windows.Media.Media3D.MeshGeometry3D source, IReadOnlyList<Transform3D> transforms)
    {
        var sourceNormals = source.Normals;
        if (sourceNormals is null || sourceNormals.Count != source.Positions.Count
            || sourceNormals.Count == 0)
        {
            return null;
        }

        // Inverses are computed once per transform and reused for every normal. They are applied
        // in the same innermost-first order as positions.
        var inverseTransforms = new Matrix3D[transforms.Count];
        for (var index = transforms.Count - 1; index >= 0; index--)
        {
            var matrix = transforms[index].Value;
            if (!matrix.HasInverse)
                return null;
            matrix.Invert();
            // Direction vectors use the transposed inverse linear transform and
            // discard translation. A singular ancestor leaves normals to be generated.
            inverseTransforms[index] = new Matrix3D(
                matrix.M11, matrix.M21, matrix.M31, 0,
                matrix.M12, matrix.M22, matrix.M32, 0,
                matrix.M13, matrix.M23, matrix.M33, 0,
                0, 0, 0, 1);
        }

        var result = new Vector3Collection(sourceNormals.Count);
        foreach (var sourceNormal in sourceNormals)
        {
            var normal = sourceNormal;
            for (var index = transforms.Count - 1; index >= 0; index--)
                normal = inverseTransforms[index].Transform(normal);
            if (!double.IsFinite(normal.X) || !double.IsFinite(normal.Y)
                || !double.IsFinite(normal.Z) || normal.LengthSquared <= 1e-18)
            {
                return null;
            }
            normal.Normalize();
            result.Add(new((float)normal.X, (float)normal.Y, (float)normal.Z));
        }
        return result;
    }

    /// <summary>
    /// Builds smoothing groups around each vertex. Incident faces that share a
    /// neighbouring vertex and whose normals agree within the crease angle are
    /// joined; each group gets its own output vertex with an area-weighted normal.
    /// Edges shared by too many faces abort normal generation.
    /// </summary>
    private static GeneratedMeshGeometry CreateCreaseAwareGeometry(
        IReadOnlyList<Vector3> positions,
        IReadOnlyList<Vector2> textureCoordinates,
        IReadOnlyList<int> indices)
    {
        // Corner-linked store: each source vertex points at its most recent
        // corner; corners of the same source vertex form an intrusive list.
        var vertexHead = new int[positions.Count];
        // A -1 head marks a position no triangle uses. Such positions are skipped and do not
        // appear in the output.
        Array.Fill(vertexHead, -1);
        // Each corner stores the previous corner of the same source vertex. Example: indices
        // 0,1,2,0,2,3 leave vertexHead[0] = 3, and corner 3 points to corner 0, which points to
        // -1.
        var destinationCorner = new int[indices.Count];
        var output = new IntCollection(indices.Count);

        for (var corner = 0; corner < indices.Count; corner++)
        {
            var source = indices[corner];
            destinationCorner[corner] = vertexHead[source];
            vertexHead[source] = corner;
            // Placeholder indices, overwritten once each corner's group vertex is known.
            output.Add(0);
        }

        var generatedPositions = new Vector3Collection();
        var normals = new Vector3Collection();
        var generatedCoordinates = new Vector2Collection();

        var faceStack = new List<int>();
        var weightedFaceNormals = new List<Vector3>();
        var parents = new List<int>();
        var vertexReferences = new List<Vector3>();
        var fallbackNormals = new List<Vector3>();
        var remappedVertices = new List<int>();

        // Per source vertex: for each neighbouring vertex, a linked list of the local faces that
        // touched it. Faces on one list share the edge to that neighbour.
        var edgeHeadByNeighbor = new Dictionary<int, int>();
        var edgeOwners = new List<int>();
        var edgeNext = new List<int>();

        // Each source vertex is handled on its own. The scratch lists are cleared and reused to
        // avoid allocating per vertex.
        for (var sourceVertex = 0; sourceVertex < positions.Count; sourceVertex++)
        {
            if (vertexHead[sourceVertex] < 0)
                continue;

            faceStack.Clear();
            weightedFaceNormals.Clear();
            parents.Clear();
            vertexReferences.Clear();
            fallbackNormals.Clear();
            remappedVertices.Clear();
            edgeHeadByNeighbor.Clear();
            edgeOwners.Clear();
            edgeNext.Clear();

            // Following the corner chain gathers every face that uses this vertex, the most
            // recently indexed first.
            for (var corner = vertexHead[sourceVertex]; corner >= 0; corner = destinationCorner[corner])
                faceStack.Add(corner);

            for (var localFace = 0; localFace < faceStack.Count; localFace++)
            {
                // Every face starts as its own smoothing group; ConnectNormalEdge merges them.
                weightedFaceNormals.Add(CreateWeightedFaceNormal(positions, indices, faceStack[localFace]));
                parents.Add(localFace);
                vertexReferences.Add(Vector3.Zero);
                fallbackNormals.Add(Vector3.Zero);
                remappedVertices.Add(-1);
            }

            // Faces around this vertex are joined through the neighbouring
            // vertices they share.
            for (var localFace = 0; localFace < faceStack.Count; localFace++)
            {
                var corner = faceStack[localFace];
                // Locates the corner within its triangle. Example: corner 7 gives faceFirst 6 and
                // ordinal 1, so the other vertices are indices[8] and indices[6].
                var faceFirst = corner - corner % 3;
                var ordinal = corner - faceFirst;
                var targetSecond = indices[faceFirst + (ordinal + 1) % 3];
                var targetThird = indices[faceFirst + (ordinal + 2) % 3];

                // Degenerate triangles that repeat this vertex, or repeat the same neighbour
                // twice, register each real edge only once.
                if (targetSecond != sourceVertex)
                    ConnectNormalEdge(targetSecond, localFace, weightedFaceNormals,
                        parents, edgeHeadByNeighbor, edgeOwners, edgeNext);
                if (targetThird != sourceVertex && targetThird != targetSecond)
                    ConnectNormalEdge(targetThird, localFace, weightedFaceNormals,
                        parents, edgeHeadByNeighbor, edgeOwners, edgeNext);
            }

            // Sum the raw area-weighted face normals per group; the first usable
            // face normal is kept as a fallback when the sum cancels out.
            for (var localFace = 0; localFace < faceStack.Count; localFace++)
            {
                // Sums run after all unions, so every face adds its weighted normal to its final
                // group root.
                var root = FindNormalRoot(parents, localFace);
                var weightedFaceNormal = weightedFaceNormals[localFace];
                vertexReferences[root] += weightedFaceNormal;
                if (fallbackNormals[root].LengthSquared() <= 1e-12f && weightedFaceNormal.LengthSquared() > 1e-12f)
                    fallbackNormals[root] = weightedFaceNormal;
            }

            // Each group produces exactly one output vertex, with the source position and UV
            // copied. The normal is the summed direction, else the fallback face normal, else +Z.
            for (var localFace = 0; localFace < faceStack.Count; localFace++)
            {
                var root = FindNormalRoot(parents, localFace);
                var targetVertex = remappedVertices[root];
                if (targetVertex < 0)
                {
                    targetVertex = generatedPositions.Count;
                    remappedVertices[root] = targetVertex;
                    generatedPositions.Add(positions[sourceVertex]);
                    generatedCoordinates.Add(textureCoordinates[sourceVertex]);
                    var rootNormal = vertexReferences[root].LengthSquared() > 1e-12f
                        ? vertexReferences[root]
                        : fallbackNormals[root];
                    normals.Add(rootNormal.LengthSquared() > 1e-12f
                        ? Vector3.Normalize(rootNormal) : Vector3.UnitZ);
                }

                // Rewrites each corner to its group's vertex. Faces across a crease then reference
                // different copies of the same position.
                output[faceStack[localFace]] = targetVertex;
            }
        }

        return new(generatedPositions, normals, generatedCoordinates, output);
    }

    /// <summary>
    /// The cross product's length is twice the triangle's area, so larger faces weigh more in a
    /// group's sum. Its direction follows the winding order a, b, c.
    /// </summary>
    private static Vector3 CreateWeightedFaceNormal(
        IReadOnlyList<Vector3> positions, IReadOnlyList<int> indices,
        int cornerOffset)
    {
        var faceCorner = cornerOffset - cornerOffset % 3;
        var first = indices[faceCorner];
        var second = indices[faceCorner + 1];
        var third = indices[faceCorner + 2];
        // Do not normalize here. Groups sum these raw area-weighted face
        // normals, then normalize the sum.
        return Vector3.Cross(positions[second] - positions[first], positions[third] - positions[first]);
    }

    /// <summary>
    /// Compares this face with every earlier face already registered on the edge to the same
    /// neighbour, unions the smooth pairs, then registers this face. A manifold edge has at most
    /// one earlier face; a face finding 64 or more throws.
    /// </summary>
    private static void ConnectNormalEdge(
        int neighbor,
        int localFace,
        IReadOnlyList<Vector3> weightedNormals,
        IList<int> parents,
        IDictionary<int, int> edgeHeadByNeighbor,
        IList<int> edgeOwners,
        IList<int> edgeNext)
    {
        var edgeHead = edgeHeadByNeighbor.TryGetValue(neighbor, out var head) ? head : -1;
        var inspected = 0;
        for (var entry = edgeHead; entry >= 0; entry = edgeNext[entry])
        {
            inspected++;
            // An edge shared by too many faces makes the mesh too costly for
            // live normal generation.
            if (inspected >= MaximumFacesPerNormalEdge)
            {
                throw new InvalidDataException(
                    "A non-manifold mesh edge exceeds the live PBR normal-generation budget.");
            }

            var otherFace = edgeOwners[entry];
            if (NormalsShareSmoothEdge(weightedNormals[localFace], weightedNormals[otherFace]))
                UnionNormalRoots(parents, localFace, otherFace);
        }

        edgeHeadByNeighbor[neighbor] = edgeOwners.Count;
        edgeOwners.Add(localFace);
        edgeNext.Add(edgeHead);
    }

    /// <summary>
    /// Faces of near-zero area join any neighbour. Scaling the cosine by the product of lengths
    /// avoids normalising either vector: perpendicular faces have dot 0 and split, while faces 80
    /// degrees apart have cosine about 0.17 and join.
    /// </summary>
    private static bool NormalsShareSmoothEdge(Vector3 first, Vector3 second)
    {
        var firstLengthSquared = first.LengthSquared();
        var secondLengthSquared = second.LengthSquared();
        if (firstLengthSquared <= 1e-12f || secondLengthSquared <= 1e-12f)
            return true;

        var denominator = MathF.Sqrt(firstLengthSquared * secondLengthSquared);
        return Vector3.Dot(first, second) >= SmoothNormalCreaseCosine * denominator;
    }

    /// <summary>
    /// Walks to the root, then points every node on the path directly at it. Repeated lookups in
    /// the later passes stay short.
    /// </summary>
    private static int FindNormalRoot(IList<int> parents, int index)
    {
        var root = index;
        while (parents[root] != root) root = parents[root];
        while (parents[index] != index)
        {
            var next = parents[index];
            parents[index] = root;
            index = next;
        }
        return root;
    }

    /// <summary>
    /// The second group's root is attached under the first's; already-joined faces are left
    /// unchanged.
    /// </summary>
    private static void UnionNormalRoots(IList<int> parents, int first, int second)
    {
        var firstRoot = FindNormalRoot(parents, first);
        var secondRoot = FindNormalRoot(parents, second);
        if (firstRoot != secondRoot) parents[secondRoot] = firstRoot;
    }

    /// <summary>
    /// Per-shape view scale for the showcase specimens; any shape not listed uses the default of
    /// 0.98.
    /// </summary>
    internal static double MaterialShowcaseCanonicalViewScale(MaterialPreviewShape shape)
        => shape switch
        {
            MaterialPreviewShape.RoundedCube => 1.07,
            MaterialPreviewShape.Sphere => 0.93,
            MaterialPreviewShape.Plane => 1.1,
            MaterialPreviewShape.Cylinder => 1.02,
            MaterialPreviewShape.Cone => 1.08,
            MaterialPreviewShape.Capsule => 0.96,
            _ => MaterialShowcaseDefaultViewScale
        };

    /// <summary>
    /// Up to the dolly scale of 3 the field of view stays at 42 degrees. Beyond it, the half-angle
    /// tangent is divided by scale / 3: scale 6 gives about 21.7 degrees, and scale 24 about 5.5.
    /// Non-finite scales use 1.
    /// </summary>
    internal static double MaterialShowcaseFieldOfViewDegrees(double viewScale)
    {
        var effectiveScale = double.IsFinite(viewScale)
            ? Math.Clamp(
                viewScale,
                MaterialShowcaseMinimumViewScale,
                MaterialShowcaseMaximumViewScale)
            : 1.0;
        // Scales beyond the dolly range narrow the field of view instead.
        var effectiveFocalDistance = Math.Max(
            1.0,
            effectiveScale / MaterialShowcaseMaximumDollyScale);
        var tangent = Math.Atan(
            Math.Tan(MaterialShowcaseBaseFieldOfViewDegrees * Math.PI / 360.0)
            / effectiveFocalDistance);
        return Math.Max(
            MaterialShowcaseMinimumFieldOfViewDegrees,
            tangent * 360.0 / Math.PI);
    }

    /// <summary>
    /// Order matters here. Points and radius come from the untransformed source before the floor is
    /// set up, the rotation is applied before the environment and lighting, and fitting comes last
    /// because it reads the rotation. On any failure the scene is disposed before the exception
    /// propagates.
    /// </summary>
    internal static Model3DPbrScene CreateMaterialShowcaseScene(
        Model3DGroup sourceModel,
        ModelMaterialSettings settings,
        double yaw,
        double pitch,
        double width,
        double height,
        double viewScale = 1d,
        MaterialShowcaseSettings? showcaseSettings = null,
        bool fitProjectedSpecimen = false,
        Model3DPbrMaterialResult? preparedMaterial = null)
    {
        var preview = CreateMaterialShowcaseSettings(settings);
        // Zoom 1 gives the base camera distance; FitMaterialShowcaseScene moves the camera
        // afterwards.
        var scene = CreateScene(
            sourceModel, preview, yaw, pitch, 1,
            materialShowcase: true,
            preparedMaterial: preparedMaterial);
        try
        {
            scene.ShowcasePoints = CollectShowcasePoints(sourceModel);
            scene.ShowcaseRadius = MeasureShowcaseRadius(scene.ShowcasePoints);
            scene.InitializeShowcaseFloor();
            scene.SetMaterialShowcaseRotation(yaw, pitch);
            ApplyMaterialShowcaseSettings(scene, showcaseSettings ?? new());
            FitMaterialShowcaseScene(
                scene, width, height, viewScale,
                fitProjectedSpecimen);
            return scene;
        }
        catch
        {
            scene.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Like PrepareMaterialAsync but with showcase settings and the showcase edge cap. A material
    /// that cannot freeze throws explicitly rather than returning an unfrozen material.
    /// </summary>
    internal static async Task<Model3DPbrMaterialResult> PrepareMaterialShowcaseAsync(
        ModelMaterialSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await MaterialShowcasePreparationGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var preview = CreateMaterialShowcaseSettings(settings);
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = CreateMaterial(preview, materialShowcase: true);
                if (!result.Material.CanFreeze)
                    throw new InvalidOperationException(
                        "The prepared material could not cross the preview worker boundary.");
                result.Material.Freeze();
                cancellationToken.ThrowIfCancellationRequested();
                return result;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            MaterialShowcasePreparationGate.Release();
        }
    }

    /// <summary>
    /// Showcase materials are forced opaque. Parallax depth is clamped to 0..0.025 (NaN becomes
    /// 0.025) and steps are raised to at least 48; CreateMaterial still caps steps at 64, so 100
    /// ends up as 64.
    /// </summary>
    private static ModelMaterialSettings CreateMaterialShowcaseSettings(ModelMaterialSettings settings)
    {
        var result = settings.Clone();
        result.ForceOpaque = true;
        result.ParallaxDepth = double.IsFinite(result.ParallaxDepth)
            ? Math.Clamp(result.ParallaxDepth, 0, 0.025)
            : 0.025;
        result.ParallaxSteps = Math.Max(48, result.ParallaxSteps);
        return result;
    }

    /// <summary>
    /// Settings are normalised once and the same normalised values drive both the environment and
    /// the lighting.
    /// </summary>
    internal static void ApplyMaterialShowcaseSettings(
        Model3DPbrScene scene, MaterialShowcaseSettings settings)
    {
        var normalized = settings.Normalize();
        MaterialShowcaseEnvironment.Apply(
            scene, normalized.EnvironmentId,
            normalized.EnvironmentIntensity, normalized.EnvironmentRotation);
        scene.ApplyShowcaseLighting(normalized);
    }

    /// <summary>
    /// Places the camera so the specimen fills the frame. Degenerate or non-finite frame sizes
    /// return without change, while a missing radius or a broken projection throws.
    /// </summary>
    internal static void FitMaterialShowcaseScene(
        Model3DPbrScene scene,
        double width,
        double height,
        double viewScale = 1d,
        bool fitProjectedSpecimen = false)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 1 || height <= 1)
            return;
        if (!double.IsFinite(scene.ShowcaseRadius) || scene.ShowcaseRadius <= 0)
            throw new InvalidOperationException("The showcase has no finite geometry radius.");
        var effectiveScale = double.IsFinite(viewScale)
            ? Math.Clamp(viewScale, MaterialShowcaseMinimumViewScale, MaterialShowcaseMaximumViewScale)
            : 1.0;
        scene.Camera.FieldOfView = MaterialShowcaseFieldOfViewDegrees(effectiveScale);

        var projection = scene.Camera.CreateProjectionMatrix(width / height);
        // The reciprocal projection terms give the visible half-width and half-height per unit of
        // depth. They are shrunk by the 0.86 margin and grown by the view scale, so a larger scale
        // lets points sit closer and the specimen appears bigger.
        var horizontalHalfWidth = 1 / Math.Abs(projection.M11)
            * MaterialShowcaseFrameAllowance * effectiveScale;
        var verticalHalfHeight = 1 / Math.Abs(projection.M22)
            * MaterialShowcaseFrameAllowance * effectiveScale;
        if (!double.IsFinite(horizontalHalfWidth) || horizontalHalfWidth <= 0
            || !double.IsFinite(verticalHalfHeight) || verticalHalfHeight <= 0)
            throw new InvalidOperationException("The showcase camera projection is invalid.");

        double distance;
        double horizontalOffset = 0;
        double verticalOffset = 0;
        if (fitProjectedSpecimen)
        {
            var points = scene.ShowcasePoints;
            if (points.Count == 0)
                throw new InvalidOperationException("The showcase has no framing points.");

            // A specimen without vertical extent is framed across a full yaw
            // sweep at the current pitch and recentred on that sweep.
            var minimumSpecimenY = double.PositiveInfinity;
            var maximumSpecimenY = double.NegativeInfinity;
            foreach (var point in points)
            {
                minimumSpecimenY = Math.Min(minimumSpecimenY, point.Y);
                maximumSpecimenY = Math.Max(maximumSpecimenY, point.Y);
            }
            // A specimen with no vertical extent, such as a flat plane, is fitted across 72 yaw
            // steps of 5 degrees at the current pitch. Its framing then holds for any yaw.
            var rotatesSpecimen = maximumSpecimenY - minimumSpecimenY < 0.000001;
            var transformedPoints = new List<Point3D>(points.Count * (rotatesSpecimen ? 72 : 1));
            var sweepMinimumY = double.PositiveInfinity;
            var sweepMaximumY = double.NegativeInfinity;
            if (rotatesSpecimen)
            {
                for (var yaw = 0; yaw < 360; yaw += 5)
                {
                    var specimenAttitude = new Transform3DGroup();
                    specimenAttitude.Children.Add(new RotateTransform3D(
                        new AxisAngleRotation3D(new Vector3D(0, 1, 0), yaw)));
                    specimenAttitude.Children.Add(new RotateTransform3D(
                        new AxisAngleRotation3D(new Vector3D(1, 0, 0), scene.ShowcasePitchDegrees)));
                    foreach (var point in points)
                    {
                        var transformed = specimenAttitude.Transform(point);
                        transformedPoints.Add(transformed);
                        if (yaw == 0)
                        {
                            sweepMinimumY = Math.Min(sweepMinimumY, transformed.Y);
                            sweepMaximumY = Math.Max(sweepMaximumY, transformed.Y);
                        }
                    }
                }
            }
            else
            {
                // Otherwise fit the specimen as currently posed.
                var compositionTransform = scene.ModelGroup.Transform;
                foreach (var point in points)
                    transformedPoints.Add(compositionTransform.Transform(point));
            }

            var minimumHorizontalOffset = double.PositiveInfinity;
            var maximumHorizontalOffset = double.NegativeInfinity;
            var minimumVerticalOffset = double.PositiveInfinity;
            var maximumVerticalOffset = double.NegativeInfinity;
            foreach (var transformed in transformedPoints)
            {
                minimumHorizontalOffset = Math.Min(minimumHorizontalOffset, transformed.X);
                maximumHorizontalOffset = Math.Max(maximumHorizontalOffset, transformed.X);
                minimumVerticalOffset = Math.Min(minimumVerticalOffset, transformed.Y);
                maximumVerticalOffset = Math.Max(maximumVerticalOffset, transformed.Y);
            }
            if (rotatesSpecimen)
            {
                horizontalOffset = (minimumHorizontalOffset + maximumHorizontalOffset) / 2;
                // The vertical centre is the midpoint of the yaw-0 pose minus 18% of that pose's
                // height. The horizontal centre spans the whole sweep.
                verticalOffset = (sweepMinimumY + sweepMaximumY) / 2
                    - (sweepMaximumY - sweepMinimumY) * 0.18;
            }

            // Smallest distance that keeps every recentred point inside the frame.
            distance = 0;
            // With the camera on +Z, a point at depth z and offset x needs |x − offset| / (d − z)
            // ≤ halfWidth, hence d ≥ z + |x − offset| / halfWidth. The largest such d over all
            // points and both axes is kept.
            foreach (var transformed in transformedPoints)
            {
                distance = Math.Max(
                    distance,
                    transformed.Z
                        + Math.Abs(transformed.X - horizontalOffset) / horizontalHalfWidth);
                distance = Math.Max(
                    distance,
                    transformed.Z
                        + Math.Abs(transformed.Y - verticalOffset) / verticalHalfHeight);
            }
        }
        else
        {
            // Fit the bounding sphere inside the narrower frame axis.
            var fitScale = Math.Min(horizontalHalfWidth, verticalHalfHeight);
            // The sphere fits when its radius over the distance equals the sine of the half-angle
            // whose tangent is the frame scale, which gives d = r·√(1 + 1/s²). Example: s = 0.5
            // gives d ≈ 2.236 r.
            var cameraForward = Math.Sqrt(1 + 1 / (fitScale * fitScale));
            distance = scene.ShowcaseRadius * cameraForward;
        }
        // Keep the camera clear of the specimen's bounding radius.
        distance = Math.Max(distance, scene.ShowcaseRadius / 0.85);
        if (!double.IsFinite(distance) || distance <= 0)
            throw new InvalidOperationException("The showcase camera fit is invalid.");
        scene.SetCameraFraming(distance, horizontalOffset, verticalOffset);
    }

    /// <summary>
    /// Collects every mesh position in root space. Append places the child's transform before its
    /// parent's, and a null Transform counts as identity. Unlike AppendMeshes, meshes with fewer
    /// than three positions still contribute points.
    /// </summary>
    private static Point3D[] CollectShowcasePoints(Model3D source)
    {
        var points = new List<Point3D>();
        void Visit(Model3D model, Matrix3D parent)
        {
            var local = model.Transform?.Value ?? Matrix3D.Identity;
            local.Append(parent);
            if (model is GeometryModel3D { Geometry: System.Windows.Media.Media3D.MeshGeometry3D mesh })
            {
                foreach (var point in mesh.Positions)
                    points.Add(local.Transform(point));
            }
            else if (model is Model3DGroup group)
            {
                foreach (var child in group.Children)
                    Visit(child, local);
            }
        }
        Visit(source, Matrix3D.Identity);
        if (points.Count == 0)
            throw new InvalidOperationException("The material specimen has no geometry points.");
        return points.ToArray();
    }

    /// <summary>
    /// Measured from the origin, not from the points' centre. It is the largest squared length,
    /// rooted once at the end: (3,4,0) gives 5.
    /// </summary>
    private static double MeasureShowcaseRadius(IReadOnlyList<Point3D> points)
    {
        var maximum = 0d;
        foreach (var point in points)
            maximum = Math.Max(
                maximum, point.X * point.X + point.Y * point.Y + point.Z * point.Z);
        if (!double.IsFinite(maximum) || maximum <= 0)
            throw new InvalidOperationException("The material specimen has no finite geometry bounds.");
        return Math.Sqrt(maximum);
    }

    /// <summary>
    /// Solves a per-triangle tangent and bitangent from positions and UVs and sums them per vertex
    /// unnormalised. It then makes each tangent orthogonal to the normal and derives the bitangent
    /// from their cross product. Example: positions (0,0,0),(1,0,0),(0,1,0) with matching UVs give
    /// tangent (1,0,0) and bitangent (0,1,0).
    /// </summary>
    internal static void PopulateStableTangents(MeshGeometry3D geometry)
    {
        var positions = geometry.Positions;
        var normals = geometry.Normals;
        var texCoords = geometry.TextureCoordinates;
        var indices = geometry.Indices;
        if (positions is null || normals is null || texCoords is null
            || indices is null || positions.Count == 0
            || normals.Count != positions.Count
            || texCoords.Count != positions.Count)
        {
            throw new InvalidOperationException(
                "The PBR mesh did not contain a complete normal/UV basis.");
        }

        var tangentSums = new Vector3[positions.Count];
        var bitangentSums = new Vector3[positions.Count];
        for (var index = 0; index + 2 < indices.Count; index += 3)
        {
            var a = indices[index];
            var b = indices[index + 1];
            var c = indices[index + 2];
            // The unsigned cast rejects negative indices and those past the end in one comparison.
            if ((uint)a >= (uint)positions.Count
                || (uint)b >= (uint)positions.Count
                || (uint)c >= (uint)positions.Count)
            {
                continue;
            }

            var edgeAB = positions[b] - positions[a];
            var edgeAC = positions[c] - positions[a];
            var uvAB = texCoords[b] - texCoords[a];
            var uvAC = texCoords[c] - texCoords[a];
            var determinant = uvAB.X * uvAC.Y - uvAB.Y * uvAC.X;
            // Skip only a degenerate UV solve; the vertices keep contributions
            // from their other triangles.
            if (!float.IsFinite(determinant) || MathF.Abs(determinant) <= TangentEpsilon)
                continue;

            var inverse = 1f / determinant;
            var faceTangent = (edgeAB * uvAC.Y - edgeAC * uvAB.Y) * inverse;
            var faceBitangent = (edgeAC * uvAB.X - edgeAB * uvAC.X) * inverse;
            if (!IsUsableDirection(faceTangent) || !IsUsableDirection(faceBitangent))
                continue;
            tangentSums[a] += faceTangent;
            tangentSums[b] += faceTangent;
            tangentSums[c] += faceTangent;
            bitangentSums[a] += faceBitangent;
            bitangentSums[b] += faceBitangent;
            bitangentSums[c] += faceBitangent;
        }

        var tangents = new Vector3Collection(positions.Count);
        var bitangents = new Vector3Collection(positions.Count);
        for (var index = 0; index < positions.Count; index++)
        {
            var normal = NormalizeOrFallback(normals[index], Vector3.UnitZ);
            // Removing the normal's component keeps the tangent perpendicular. A vertex with no
            // usable contribution gets a fallback built from the normal alone.
            var tangent = tangentSums[index]
                - normal * Vector3.Dot(normal, tangentSums[index]);
            if (!IsUsableDirection(tangent))
                tangent = CreateFallbackTangent(normal);
            else
                tangent = Vector3.Normalize(tangent);

            var bitangent = Vector3.Cross(normal, tangent);
            if (!IsUsableDirection(bitangent))
            {
                bitangent = CreateFallbackBitangent(normal, tangent);
            }
            else
            {
                bitangent = Vector3.Normalize(bitangent);
            }
            // Mirrored UVs yield an accumulated bitangent opposite to normal × tangent. Flipping
            // keeps the handedness those triangles imply.
            if (IsUsableDirection(bitangentSums[index])
                && Vector3.Dot(bitangent, bitangentSums[index]) < 0)
            {
                bitangent = -bitangent;
            }
            tangents.Add(tangent);
            bitangents.Add(bitangent);
        }

        geometry.Tangents = tangents;
        geometry.BiTangents = bitangents;
    }

    /// <summary>
    /// Crosses the normal with Z, or with Y when the normal lies almost along Z. Example: normal
    /// (0,0,1) gives (1,0,0).
    /// </summary>
    private static Vector3 CreateFallbackTangent(Vector3 normal)
        => NormalizeOrFallback(
            Vector3.Cross(
                MathF.Abs(normal.Z) < 0.999f ? Vector3.UnitZ : Vector3.UnitY,
                normal),
            Vector3.UnitX);

    private static Vector3 CreateFallbackBitangent(Vector3 normal, Vector3 tangent)
        => NormalizeOrFallback(Vector3.Cross(normal, tangent), Vector3.UnitY);

    private static Vector3 NormalizeOrFallback(Vector3 value, Vector3 fallback)
        => IsUsableDirection(value) ? Vector3.Normalize(value) : fallback;

    /// <summary>
    /// Rejects NaN and infinite components and any squared length at or below 1e-8.
    /// </summary>
    private static bool IsUsableDirection(Vector3 value)
        => float.IsFinite(value.X)
            && float.IsFinite(value.Y)
            && float.IsFinite(value.Z)
            && value.LengthSquared() > TangentEpsilon;

    /// <summary>
    /// Result of converting one WPF material. CreateBinding always sets RequiresTangents to false.
    /// </summary>
    private sealed record AuthoredMaterialBinding(
        PBRMaterial Material,
        bool HasPartialTransparency,
        bool RequiresTangents);

    private sealed record AuthoredTexture(
        TextureModel Texture,
        bool HasTransparency);

    /// <summary>
    /// Per-scene conversion of the model's own WPF materials, keyed by reference. Meshes sharing a
    /// material share one PBRMaterial, and meshes without one share a single fallback.
    /// ActiveMapCount grows once per binding that produced a map, so one image used by two
    /// materials counts twice.
    /// </summary>
    private sealed class AuthoredMaterialResolver
    {
        private readonly Dictionary<System.Windows.Media.Media3D.Material, AuthoredMaterialBinding> _materials
            = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<BitmapSource, AuthoredTexture> _textures
            = new(ReferenceEqualityComparer.Instance);
        private AuthoredMaterialBinding? _fallback;

        internal int ActiveMapCount { get; private set; }

        internal AuthoredMaterialBinding Resolve(System.Windows.Media.Media3D.Material? source)
        {
            if (source is null)
                return _fallback ??= CreateBinding(null);
            if (_materials.TryGetValue(source, out var cached))
                return cached;
            var binding = CreateBinding(source);
            _materials.Add(source, binding);
            return binding;
        }

        private AuthoredMaterialBinding CreateBinding(
            System.Windows.Media.Media3D.Material? source)
        {
            DiffuseMaterial? diffuse = null;
            SpecularMaterial? specular = null;
            EmissiveMaterial? emissive = null;
            FindComponents(source, ref diffuse, ref specular, ref emissive);

            var albedoColor = Model3DPbrMaterialPipeline.NeutralAlbedo;
            TextureModel? albedoMap = null;
            var hasTransparency = false;
            if (diffuse is not null)
            {
                var color = diffuse.Color;
                // Opacity multiplies the material colour's alpha by the brush opacity, clamped to
                // 0..1.
                var opacity = (float)Math.Clamp(
                    color.ScA * (diffuse.Brush?.Opacity ?? 1.0), 0, 1);
                switch (diffuse.Brush)
                {
                    case SolidColorBrush solid:
                        // A solid brush multiplies its colour with the material colour per
                        // channel, in scRGB.
                        albedoColor = new Color4(
                            Math.Clamp(color.ScR * solid.Color.ScR, 0, 1),
                            Math.Clamp(color.ScG * solid.Color.ScG, 0, 1),
                            Math.Clamp(color.ScB * solid.Color.ScB, 0, 1),
                            Math.Clamp(opacity * solid.Color.ScA, 0, 1));
                        break;
                    // An image brush becomes the albedo map, with the material colour as a tint.
                    // Other brush types leave the neutral albedo in place.
                    case ImageBrush { ImageSource: BitmapSource bitmap }:
                        var decoded = GetTexture(bitmap);
                        albedoMap = decoded.Texture;
                        // The material colour tints the texture map.
                        albedoColor = new Color4(
                            Math.Clamp(color.ScR, 0, 1),
                            Math.Clamp(color.ScG, 0, 1),
                            Math.Clamp(color.ScB, 0, 1),
                            opacity);
                        hasTransparency = decoded.HasTransparency;
                        ActiveMapCount++;
                        break;
                }
            }
            // Transparency is flagged when the texture has any non-opaque texel or the combined
            // alpha falls below 0.999.
            hasTransparency |= albedoColor.Alpha < 0.999f;

            // Imported specular power is converted to a scalar roughness.
            float roughness = specular is null
                ? 0.55f
                : (float)Math.Clamp(
                    Math.Sqrt(2.0 / (Math.Max(1.0, specular.SpecularPower) + 2.0)),
                    0.08, 1.0);

            var emissiveColor = ReadEmissiveColor(emissive, out var emissiveMap);
            if (emissiveMap is not null)
                ActiveMapCount++;

            // Roughness is sqrt(2 / (power + 2)), clamped to 0.08..1 and 0.55 without a specular
            // part. Power 40 gives about 0.22; powers below 1 count as 1, giving about 0.82.
            var core = new Model3DPomMaterialCore
            {
                AlbedoColor = albedoColor,
                AlbedoMap = albedoMap,
                RenderAlbedoMap = albedoMap is not null,
                SurfaceMapSampler = Model3DPbrMaterialPipeline.StableSurfaceSampler,
                RoughnessFactor = roughness,
                MetallicFactor = 0f,
                AmbientOcclusionFactor = 1f,
                ReflectanceFactor = 0.5f,
                EmissiveColor = emissiveColor,
                EmissiveMap = emissiveMap,
                RenderEmissiveMap = emissiveMap is not null,
                RenderEnvironmentMap = false,
                RenderShadowMap = false
            };
            return new(new PBRMaterial(core), hasTransparency, false);
        }

        /// <summary>
        /// A solid brush gives an emissive colour whose alpha includes the brush opacity. An image
        /// brush gives a map with a white factor, and anything else gives black.
        /// </summary>
        private Color4 ReadEmissiveColor(
            EmissiveMaterial? emissive, out TextureModel? map)
        {
            map = null;
            if (emissive?.Brush is SolidColorBrush solid)
            {
                return new(
                    Math.Clamp(solid.Color.ScR, 0, 1),
                    Math.Clamp(solid.Color.ScG, 0, 1),
                    Math.Clamp(solid.Color.ScB, 0, 1),
                    (float)Math.Clamp(solid.Color.ScA * solid.Opacity, 0, 1));
            }
            // An image brush becomes the emissive map with a white factor.
            if (emissive?.Brush is ImageBrush { ImageSource: BitmapSource bitmap })
            {
                map = GetTexture(bitmap).Texture;
                return new(1f, 1f, 1f,
                    (float)Math.Clamp(emissive.Brush.Opacity, 0, 1));
            }
            return new(0, 0, 0, 1);
        }

        /// <summary>
        /// Scales the bitmap so its longest edge is at most 2048, converts it to Bgra32 and swaps
        /// the B and R bytes in place to get RGBA. It records whether any texel is not fully
        /// opaque. Each BitmapSource instance is converted once per resolver.
        /// </summary>
        private AuthoredTexture GetTexture(BitmapSource source)
        {
            if (_textures.TryGetValue(source, out var cached))
                return cached;

            // Decode once per source image into RGBA bytes.
            var image = source;
            if (Math.Max(source.PixelWidth, source.PixelHeight)
                > Model3DPbrMaterialPipeline.MaximumTextureEdge)
            {
                var scale = Model3DPbrMaterialPipeline.MaximumTextureEdge
                    / (double)Math.Max(source.PixelWidth, source.PixelHeight);
                image = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                image.Freeze();
            }
            var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            var stride = checked(converted.PixelWidth * 4);
            var bytes = new byte[checked(stride * converted.PixelHeight)];
            converted.CopyPixels(bytes, stride, 0);

            var hasTransparency = false;
            for (var index = 0; index < bytes.Length; index += 4)
            {
                (bytes[index], bytes[index + 2]) = (bytes[index + 2], bytes[index]);
                var alpha = bytes[index + 3];
                hasTransparency |= alpha < 255;
            }

            var result = new AuthoredTexture(
                new TextureModel(bytes, SharpDX.DXGI.Format.R8G8B8A8_UNorm_SRgb,
                    converted.PixelWidth, converted.PixelHeight),
                hasTransparency);
            _textures.Add(source, result);
            return result;
        }

        /// <summary>
        /// Depth-first through nested groups; the first diffuse, specular and emissive found each
        /// win, and any other material kinds are ignored.
        /// </summary>
        private static void FindComponents(
            System.Windows.Media.Media3D.Material? source,
            ref DiffuseMaterial? diffuse,
            ref SpecularMaterial? specular,
            ref EmissiveMaterial? emissive)
        {
            switch (source)
            {
                case DiffuseMaterial value:
                    diffuse ??= value;
                    break;
                case SpecularMaterial value:
                    specular ??= value;
                    break;
                case EmissiveMaterial value:
                    emissive ??= value;
                    break;
                case MaterialGroup group:
                    foreach (var child in group.Children)
                        FindComponents(child, ref diffuse, ref specular, ref emissive);
                    break;
            }
        }
    }

    private sealed record DecodedTexture(int Width, int Height, byte[] Pixels)
    {
        /// <summary>
        /// Nearest-neighbour lookup scaled to a target size. Example: a 512-wide map sampled for a
        /// 1024 target maps x = 1023 to 511. The long multiply avoids overflow.
        /// </summary>
        internal Bgra Sample(int x, int y, int targetWidth, int targetHeight)
        {
            var sourceX = Math.Clamp((int)((long)x * Width / Math.Max(1, targetWidth)), 0, Width - 1);
            var sourceY = Math.Clamp((int)((long)y * Height / Math.Max(1, targetHeight)), 0, Height - 1);
            var offset = (sourceY * Width + sourceX) * 4;
            return new Bgra(Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], Pixels[offset + 3]);
        }
    }

    /// <summary>
    /// Length and write time make an edited file miss the cache; the edge cap separates showcase
    /// and regular decodes.
    /// </summary>
    private readonly record struct TextureCacheKey(
        string Path,
        long Length,
        long LastWriteUtcTicks,
        int MaximumEdge);

    /// <summary>
    /// Field order matches the byte order of Bgra32 pixel memory, so the four bytes read at an
    /// offset map directly.
    /// </summary>
    private readonly record struct Bgra(byte B, byte G, byte R, byte A);

    /// <summary>
    /// Keeps the source model alongside its converted geometry, so per-mesh authored materials can
    /// be looked up after caching.
    /// </summary>
    private sealed record PreparedGeometry(
        GeometryModel3D Source,
        MeshGeometry3D Geometry,
        bool GeneratedTextureCoordinates);

    private readonly record struct GeneratedMeshGeometry(
        Vector3Collection Positions,
        Vector3Collection Normals,
        Vector2Collection TextureCoordinates,
        IntCollection Indices);
}
