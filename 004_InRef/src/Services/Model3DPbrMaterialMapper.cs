/*
 * Wraps a HelixToolkit SharpDX viewport with its camera, lights, model group and meshes, so
 * callers can drive framing, rotation, lighting, content opacity, wireframe, a selection outline
 * and a material-showcase floor with shadows. The constructor snapshots each distinct PBR
 * material's albedo and each mesh's transparency, and opacity changes are computed from those
 * snapshots rather than from current values. Showcase mode keeps its yaw, pitch and floor-pitch
 * rotations as live objects whose Angle is changed in place. InitializeShowcaseFloor adds the
 * floor and shadow map, and ApplyShowcaseLighting stores normalized settings that
 * UpdateShowcaseKeyDirection reads again whenever the floor pitch changes.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.SharpDX;
using HelixToolkit.SharpDX.Model;
using HelixToolkit.Wpf.SharpDX;
using SharpDX.Direct3D11;
using Color4 = HelixToolkit.Maths.Color4;
using MediaColor = System.Windows.Media.Color;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;

namespace InRef.Services;

/// <summary>
/// Pairs a built PBR material with transparency flags and the count of active texture maps.
/// </summary>
internal sealed record Model3DPbrMaterialResult(
    PBRMaterial Material,
    bool HasTransparency,
    bool HasPartialTransparency,
    int ActiveMapCount);

internal sealed class Model3DPbrScene : IDisposable
{
    private const string SelectionOutlineEffectName = "InRefModelSelectionOutline";
    /// <summary>
    /// Albedo baseline per material. Materials shared by several meshes appear once, so opacity is
    /// never applied twice to the same material.
    /// </summary>
    private readonly Dictionary<PBRMaterial, Color4> _baseAlbedoColors;
    /// <summary>
    /// Transparency baseline per mesh. Opacity ORs onto it, so meshes that started transparent stay
    /// transparent at full opacity.
    /// </summary>
    private readonly Dictionary<MeshGeometryModel3D, bool> _baseTransparency;
    private readonly bool _wireframeOnly;
    /// <summary>
    /// Created on the first showcase rotation. Later calls only change their angles instead of
    /// building a new transform.
    /// </summary>
    private AxisAngleRotation3D? _showcaseYaw;
    private AxisAngleRotation3D? _showcasePitch;
    private bool _disposed;

    /// <summary>
    /// The floor quad spans ±3.8 on X and Z at a height just below -1.
    /// </summary>
    internal const float ShowcaseFloorHalfExtent = 3.8f;
    internal const float ShowcaseFloorHeight = -1.012f;
    internal const float ShowcaseGridSpacing = 0.5f;
    private const float ShowcaseGridGray = 0.45f;

    internal IReadOnlyList<Point3D> ShowcasePoints { get; set; } = Array.Empty<Point3D>();
    private ShadowMap3D? _showcaseShadowMap;
    private MeshGeometryModel3D? _showcaseFloor;
    private AxisAngleRotation3D? _showcaseFloorPitch;
    private PBRMaterial? _showcaseShadowMaterial;
    private Models.MaterialShowcaseSettings? _showcaseSettings;
    /// <summary>
    /// The last clamped opacity. GetWireframeColor reads it for the wireframe alpha.
    /// </summary>
    private double _contentOpacity = 1.0;

    internal Model3DPbrScene(
        Viewport3DX viewport,
        DefaultEffectsManager effectsManager,
        PerspectiveCamera camera,
        GroupModel3D modelGroup,
        IReadOnlyList<MeshGeometryModel3D> meshes,
        AmbientLight3D ambientLight,
        DirectionalLight3D keyLight,
        DirectionalLight3D fillLight,
        DirectionalLight3D rimLight,
        int generatedTextureCoordinateMeshes,
        int activeMapCount,
        bool wireframeOnly)
    {
        Viewport = viewport;
        EffectsManager = effectsManager;
        Camera = camera;
        ModelGroup = modelGroup;
        Meshes = meshes;
        AmbientLight = ambientLight;
        KeyLight = keyLight;
        FillLight = fillLight;
        RimLight = rimLight;
        GeneratedTextureCoordinateMeshes = generatedTextureCoordinateMeshes;
        ActiveMapCount = activeMapCount;
        _wireframeOnly = wireframeOnly;
        _baseAlbedoColors = meshes
            .Select(mesh => mesh.Material)
            .OfType<PBRMaterial>()
            .Distinct()
            .ToDictionary(material => material, material => material.AlbedoColor);
        _baseTransparency = meshes.ToDictionary(mesh => mesh, mesh => mesh.IsTransparent);
    }

    internal Viewport3DX Viewport { get; }
    internal DefaultEffectsManager EffectsManager { get; }
    internal PerspectiveCamera Camera { get; }
    internal GroupModel3D ModelGroup { get; }
    internal IReadOnlyList<MeshGeometryModel3D> Meshes { get; }
    internal AmbientLight3D AmbientLight { get; }
    internal DirectionalLight3D KeyLight { get; }
    internal DirectionalLight3D FillLight { get; }
    internal DirectionalLight3D RimLight { get; }
    internal int GeneratedTextureCoordinateMeshes { get; }
    internal int ActiveMapCount { get; }
    internal double ShowcaseRadius { get; set; }
    internal double ShowcasePitchDegrees => _showcasePitch?.Angle ?? 0;

    internal void SetCameraDistance(double distance)
    {
        SetCameraFraming(distance, 0, 0);
    }

    internal void SetCameraFraming(double distance, double x, double y)
    {
        // A non-finite x or y is also reported under the distance parameter name.
        if (!double.IsFinite(distance) || distance <= 0 ||
            !double.IsFinite(x) || !double.IsFinite(y))
            throw new ArgumentOutOfRangeException(nameof(distance));

        // The camera sits on the +Z side, shifted by x and y. The near and far planes scale with
        // distance so depth precision follows the framing.
        Camera.Position = new Point3D(x, y, distance);
        Camera.NearPlaneDistance = Model3DFraming.NearPlaneDistance(distance);
        Camera.FarPlaneDistance = Model3DFraming.FarPlaneDistance(distance);
    }

    internal void SetRotation(double yawDegrees, double pitchDegrees)
    {
        var transform = new Transform3DGroup();
        // Transform3DGroup applies its children in order: pitch about X first, then yaw about Y.
        transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), pitchDegrees)));
        transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), yawDegrees)));
        ModelGroup.Transform = transform;
    }

    internal void SetMaterialShowcaseRotation(double yawDegrees, double pitchDegrees)
    {
        // The first call replaces ModelGroup.Transform with a group that holds the live yaw and
        // pitch objects.
        if (_showcaseYaw == null || _showcasePitch == null)
        {
            _showcaseYaw = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
            _showcasePitch = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
            // Unlike SetRotation, yaw is applied first and pitch second, so the model tilts toward
            // the viewer after it spins.
            var transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(_showcaseYaw));
            transform.Children.Add(new RotateTransform3D(_showcasePitch));
            ModelGroup.Transform = transform;
        }
        _showcaseYaw.Angle = yawDegrees;
        _showcasePitch.Angle = pitchDegrees;
        // Keeps the floor at the same pitch as the model, so the model stays seated on it.
        UpdateShowcaseFloorPose(pitchDegrees);
    }

    internal void SetZoom(double zoom)
    {
        var distance = Model3DFraming.CameraDistance(zoom);
        SetCameraDistance(distance);
    }

    internal void SetThreePointLighting(bool enabled)
    {
        AmbientLight.Color = Model3DLightingRig.AmbientColor(enabled);
        // When three-point lighting is off, fill and rim go black, which turns them off without
        // removing them from the scene.
        FillLight.Color = enabled ? Model3DLightingRig.FillColor : System.Windows.Media.Colors.Black;
        RimLight.Color = enabled ? Model3DLightingRig.RimColor : System.Windows.Media.Colors.Black;
    }

    internal void SetOrbitLightAngle(double angleDegrees)
    {
        KeyLight.Direction = Model3DLightingRig.OrbitKeyDirection(angleDegrees);
    }

    internal void SetContentOpacity(double opacity)
    {
        // NaN or infinity falls back to fully opaque; 1.7 clamps to 1.
        var clampedOpacity = double.IsFinite(opacity)
            ? Math.Clamp(opacity, 0, 1)
            : 1;
        _contentOpacity = clampedOpacity;
        // In wireframe-only mode, only the wireframe alpha follows opacity and materials are left
        // untouched.
        if (_wireframeOnly)
        {
            foreach (var mesh in Meshes)
                mesh.WireframeColor = GetWireframeColor();
            return;
        }
        var alpha = (float)clampedOpacity;
        // Scales from the stored baseline: a base alpha of 0.8 at opacity 0.5 gives 0.4, and
        // repeated calls do not compound.
        foreach (var (material, baseColor) in _baseAlbedoColors)
            material.AlbedoColor = new Color4(
                baseColor.Red,
                baseColor.Green,
                baseColor.Blue,
                baseColor.Alpha * alpha);
        foreach (var mesh in Meshes)
        {
            // The 0.999 threshold keeps values that round to 1 from moving the mesh into the
            // transparent pass.
            mesh.IsTransparent = _baseTransparency[mesh] || clampedOpacity < 0.999;
            if (mesh.RenderWireframe)
                mesh.WireframeColor = GetWireframeColor();
        }
    }

    internal void SetWireframeOverlay(bool enabled)
    {
        foreach (var mesh in Meshes)
        {
            mesh.RenderWireframe = enabled;
            mesh.WireframeColor = GetWireframeColor();
        }
    }

    /// <summary>
    /// Alpha is the rounded opacity × 255; 0.5 gives 127.5, which rounds to even (128).
    /// </summary>
    private System.Windows.Media.Color GetWireframeColor() =>
        System.Windows.Media.Color.FromArgb(
            (byte)Math.Round(_contentOpacity * 255),
            0x37,
            0x84,
            0xEB);

    internal void SetSelectionOutline(bool enabled, MediaColor color)
    {
        // Reuses the first border-highlight effect already in the viewport, so repeated calls do
        // not stack outlines.
        var outline = Viewport.Items
            .OfType<PostEffectMeshBorderHighlight>()
            .FirstOrDefault();
        if (outline == null)
        {
            outline = new PostEffectMeshBorderHighlight
            {
                EffectName = SelectionOutlineEffectName,
                Color = color,
                ScaleX = 1.35,
                ScaleY = 1.35,
                NumberOfBlurPass = 1,
                DrawMode = OutlineMode.Merged
            };
            Viewport.Items.Add(outline);
        }
        else
        {
            outline.Color = color;
        }
        outline.IsRendering = enabled;
        // Meshes join the outline by naming its EffectName in PostEffects, and an empty string
        // takes them out.
        foreach (var mesh in Meshes)
            mesh.PostEffects = enabled ? SelectionOutlineEffectName : string.Empty;
    }

    public void Dispose()
    {
        // Repeated calls return at once. The showcase environment is released before the viewport
        // and effects manager are disposed.
        if (_disposed) return;
        _disposed = true;
        MaterialShowcaseEnvironment.Release(this);
        Viewport.Dispose();
        EffectsManager.Dispose();
    }

    internal MeshGeometryModel3D? ShowcaseFloor => _showcaseFloor;
    internal ShadowMap3D? ShowcaseShadowMap => _showcaseShadowMap;

    internal void InitializeShowcaseFloor()
    {
        // Runs once. Later calls keep the existing floor and shadow map.
        if (_showcaseFloor != null) return;
        var builder = new HelixToolkit.Geometry.MeshBuilder();
        // The negative corners use the literal -3.8f, and the positive corners use
        // ShowcaseFloorHalfExtent.
        builder.AddQuad(
            new System.Numerics.Vector3(-3.8f, ShowcaseFloorHeight, -3.8f),
            new System.Numerics.Vector3(-3.8f, ShowcaseFloorHeight, ShowcaseFloorHalfExtent),
            new System.Numerics.Vector3(ShowcaseFloorHalfExtent, ShowcaseFloorHeight, ShowcaseFloorHalfExtent),
            new System.Numerics.Vector3(ShowcaseFloorHalfExtent, ShowcaseFloorHeight, -3.8f));
        // A shadow-catcher material on the floor. Its alpha of 0.38 is replaced by the shadow
        // opacity in ApplyShowcaseLighting.
        _showcaseShadowMaterial = new PBRMaterial(new Model3DShadowCatcherMaterialCore
        {
            AlbedoColor = new Color4(ShowcaseGridGray, ShowcaseGridGray, ShowcaseGridGray, 0.38f),
            RoughnessFactor = 1.0f,
            ReflectanceFactor = 0.0f,
            RenderShadowMap = true,
            RenderEnvironmentMap = false
        });
        // A live pitch rotation that UpdateShowcaseFloorPose sets to match the model's pitch.
        _showcaseFloorPitch = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
        // The floor casts no shadow, ignores hit tests and has no culling, so it still draws when
        // pitched to show its underside.
        _showcaseFloor = new MeshGeometryModel3D
        {
            Geometry = HelixToolkit.SharpDX.Converter.ToMeshGeometry3D(builder),
            Material = _showcaseShadowMaterial,
            Transform = new RotateTransform3D(_showcaseFloorPitch),
            IsTransparent = true,
            IsThrowingShadow = false,
            IsHitTestVisible = false,
            CullMode = CullMode.None
        };
        // An 8-unit orthographic shadow frustum placed 10 units away, with a far field of 24,
        // covers the 7.6-unit floor.
        _showcaseShadowMap = new ShadowMap3D
        {
            Resolution = new System.Windows.Size(1024, 1024),
            OrthoWidth = 8.0,
            Distance = 10.0,
            NearFieldDistance = 0.1,
            FarFieldDistance = 24.0,
            Bias = 0.00015,
            Intensity = 1.0
        };
        // Every mesh casts shadows onto the floor once it exists.
        foreach (var mesh in Meshes)
            mesh.IsThrowingShadow = true;
        Viewport.Items.Add(_showcaseShadowMap);
        Viewport.Items.Add(_showcaseFloor);
    }

    internal void ApplyShowcaseLighting(Models.MaterialShowcaseSettings settings)
    {
        // The normalized settings are kept so UpdateShowcaseKeyDirection can use them after later
        // pitch changes.
        _showcaseSettings = settings.Normalize();
        // An environment counts only when its id is not "none" and its intensity is above zero;
        // ambient light is then made darker.
        var hasEnvironment = _showcaseSettings.EnvironmentId != "none" && _showcaseSettings.EnvironmentIntensity > 0.0;
        AmbientLight.Color = hasEnvironment
            ? System.Windows.Media.Color.FromRgb(8, 9, 11)
            : System.Windows.Media.Color.FromRgb(32, 36, 44);
        KeyLight.Color = System.Windows.Media.Color.FromRgb(255, 244, 228);
        var keyColor = KeyLight.Color;
        var keyIntensity = (float)_showcaseSettings.KeyIntensity;
        ((HelixToolkit.SharpDX.Model.Scene.LightNode)KeyLight.SceneNode).Color = new Color4(
            keyColor.R / 255f * keyIntensity,
            keyColor.G / 255f * keyIntensity,
            keyColor.B / 255f * keyIntensity,
            1f);
        FillLight.Color = System.Windows.Media.Color.FromRgb(56, 64, 74);
        FillLight.Direction = new Vector3D(-1, -0.2, -0.65);
        RimLight.Color = System.Windows.Media.Color.FromRgb(92, 102, 116);
        RimLight.Direction = new Vector3D(-0.8, -0.35, 0.6);
        UpdateShowcaseKeyDirection();
        // Shadow strength scales with key intensity up to 2.2. ShadowOpacity 0.6 at KeyIntensity
        // 1.1 gives 0.6 × 0.5 = 0.3.
        var shadowOpacity = _showcaseSettings.ShadowOpacity * Math.Clamp(_showcaseSettings.KeyIntensity / 2.2, 0.0, 1.0);
        // Near-zero opacity is treated as off, which also turns off shadow mapping in the
        // viewport.
        var shadowEnabled = _showcaseSettings.ShadowEnabled && shadowOpacity > 0.001;
        Viewport.IsShadowMappingEnabled = shadowEnabled;
        if (_showcaseFloor != null)
            _showcaseFloor.IsRendering = true;
        if (_showcaseShadowMap != null)
            _showcaseShadowMap.IsRendering = shadowEnabled;
        // The floor's alpha equals the shadow opacity and is 0 when shadows are off, so the floor
        // keeps rendering but shows nothing.
        if (_showcaseShadowMaterial != null)
        {
            _showcaseShadowMaterial.RenderShadowMap = shadowEnabled;
            _showcaseShadowMaterial.AlbedoColor = new Color4(
                ShowcaseGridGray,
                ShowcaseGridGray,
                ShowcaseGridGray,
                shadowEnabled ? (float)shadowOpacity : 0f);
        }
    }

    private void UpdateShowcaseFloorPose(double pitchDegrees)
    {
        if (_showcaseFloorPitch == null) return;
        // Skips the update when the angle is unchanged, which avoids recomputing the key direction
        // on every rotation call.
        if (Math.Abs(_showcaseFloorPitch.Angle - pitchDegrees) < 1e-6) return;
        _showcaseFloorPitch.Angle = pitchDegrees;
        UpdateShowcaseKeyDirection();
    }

    private void UpdateShowcaseKeyDirection()
    {
        // Does nothing until ApplyShowcaseLighting has stored settings.
        if (_showcaseSettings == null) return;
        // The azimuth is offset by 42.5°. At azimuth 42.5 and elevation 0 the direction is
        // (0,0,-1), and at elevation 90 it points straight down (0,-1,0).
        var azimuthRadians = (_showcaseSettings.KeyAzimuth - 42.5) * Math.PI / 180.0;
        var elevationRadians = _showcaseSettings.KeyElevation * Math.PI / 180.0;
        var localDirection = new Vector3D(
            -Math.Sin(azimuthRadians) * Math.Cos(elevationRadians),
            -Math.Sin(elevationRadians),
            -Math.Cos(azimuthRadians) * Math.Cos(elevationRadians));
        // The direction is rotated by the floor pitch, so the key light keeps the same angle to
        // the tilted floor and shadows do not slide.
        var floorRotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), _showcaseFloorPitch?.Angle ?? 0));
        KeyLight.Direction = floorRotation.Transform(localDirection);
    }
}
