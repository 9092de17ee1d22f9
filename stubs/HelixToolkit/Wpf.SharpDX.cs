// Stand-in for HelixToolkit: the WPF scene elements and viewport of the SharpDX renderer.
// Scene elements hold their data; Viewport3DX is a plain WPF control that holds its items and camera,
// raises its render events on request and renders only its background (there is no GPU renderer here).
using System.Collections.ObjectModel;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Maths;
using HelixToolkit.SharpDX;
using HelixToolkit.SharpDX.Model;
using HelixToolkit.SharpDX.Model.Scene;
using HelixToolkit.SharpDX.Utilities;
using HelixToolkit.Wpf.SharpDX.Model;
using CullMode = SharpDX.Direct3D11.CullMode;
using MediaColor = System.Windows.Media.Color;
using MeshGeometry3D = HelixToolkit.SharpDX.MeshGeometry3D;

namespace HelixToolkit.Wpf.SharpDX
{
    /// <summary>Anything placed in a Viewport3DX.</summary>
    public abstract class Element3D
    {
        public bool IsRendering { get; set; } = true;
        public bool IsHitTestVisible { get; set; } = true;
        public Transform3D Transform { get; set; } = Transform3D.Identity;
    }

    public sealed class MeshGeometryModel3D : Element3D
    {
        public MeshGeometry3D? Geometry { get; set; }
        public Material? Material { get; set; }
        public CullMode CullMode { get; set; } = CullMode.None;
        public bool IsThrowingShadow { get; set; }
        public bool IsTransparent { get; set; }
        /// <summary>Names of the post effects (for example an outline) this mesh takes part in.</summary>
        public string PostEffects { get; set; } = string.Empty;
        public bool RenderWireframe { get; set; }
        public MediaColor WireframeColor { get; set; } = Colors.SkyBlue;
    }

    public sealed class GroupModel3D : Element3D
    {
        public IEnumerable<Element3D>? ItemsSource { get; set; }
    }

    /// <summary>Renderer material; a Freezable so a material built on a worker thread can be handed to the UI.</summary>
    public abstract class Material : Freezable { }

    /// <summary>Only named by the app.</summary>
    public sealed class PhongMaterial : Material
    {
        protected override Freezable CreateInstanceCore() => new PhongMaterial();
    }

    /// <summary>A PBR material: every setting is the core's, so materials sharing a core change together.</summary>
    public sealed class PBRMaterial : Material
    {
        public PBRMaterial(PBRMaterialCore core)
        {
            ArgumentNullException.ThrowIfNull(core);
            Core = core;
        }

        public PBRMaterialCore Core { get; private set; }

        /// <summary>An unfrozen material over a copy of the core.</summary>
        public PBRMaterial CloneMaterial() => new((PBRMaterialCore)Core.CloneCore());

        protected override Freezable CreateInstanceCore() => new PBRMaterial(new PBRMaterialCore());

        protected override void CloneCore(Freezable sourceFreezable)
        {
            base.CloneCore(sourceFreezable);
            Core = (PBRMaterialCore)((PBRMaterial)sourceFreezable).Core.CloneCore();
        }

        public Color4 AlbedoColor { get => Core.AlbedoColor; set => Core.AlbedoColor = value; }
        public Color4 EmissiveColor { get => Core.EmissiveColor; set => Core.EmissiveColor = value; }
        public float MetallicFactor { get => Core.MetallicFactor; set => Core.MetallicFactor = value; }
        public float RoughnessFactor { get => Core.RoughnessFactor; set => Core.RoughnessFactor = value; }
        public float AmbientOcclusionFactor { get => Core.AmbientOcclusionFactor; set => Core.AmbientOcclusionFactor = value; }
        public float ReflectanceFactor { get => Core.ReflectanceFactor; set => Core.ReflectanceFactor = value; }
        public float ClearCoatStrength { get => Core.ClearCoatStrength; set => Core.ClearCoatStrength = value; }
        public float ClearCoatRoughness { get => Core.ClearCoatRoughness; set => Core.ClearCoatRoughness = value; }
        public TextureModel? AlbedoMap { get => Core.AlbedoMap; set => Core.AlbedoMap = value; }
        public TextureModel? NormalMap { get => Core.NormalMap; set => Core.NormalMap = value; }
        public TextureModel? RoughnessMetallicMap { get => Core.RoughnessMetallicMap; set => Core.RoughnessMetallicMap = value; }
        public TextureModel? AmbientOcculsionMap { get => Core.AmbientOcculsionMap; set => Core.AmbientOcculsionMap = value; }
        public TextureModel? EmissiveMap { get => Core.EmissiveMap; set => Core.EmissiveMap = value; }
        public TextureModel? DisplacementMap { get => Core.DisplacementMap; set => Core.DisplacementMap = value; }
        public TextureModel? IrradianceMap { get => Core.IrradianceMap; set => Core.IrradianceMap = value; }
        public bool RenderAlbedoMap { get => Core.RenderAlbedoMap; set => Core.RenderAlbedoMap = value; }
        public bool RenderNormalMap { get => Core.RenderNormalMap; set => Core.RenderNormalMap = value; }
        public bool RenderRoughnessMetallicMap { get => Core.RenderRoughnessMetallicMap; set => Core.RenderRoughnessMetallicMap = value; }
        public bool RenderAmbientOcclusionMap { get => Core.RenderAmbientOcclusionMap; set => Core.RenderAmbientOcclusionMap = value; }
        public bool RenderEmissiveMap { get => Core.RenderEmissiveMap; set => Core.RenderEmissiveMap = value; }
        public bool RenderDisplacementMap { get => Core.RenderDisplacementMap; set => Core.RenderDisplacementMap = value; }
        public bool RenderIrradianceMap { get => Core.RenderIrradianceMap; set => Core.RenderIrradianceMap = value; }
        public bool RenderEnvironmentMap { get => Core.RenderEnvironmentMap; set => Core.RenderEnvironmentMap = value; }
        public bool RenderShadowMap { get => Core.RenderShadowMap; set => Core.RenderShadowMap = value; }
        public bool EnableAutoTangent { get => Core.EnableAutoTangent; set => Core.EnableAutoTangent = value; }
        public bool EnableTessellation { get => Core.EnableTessellation; set => Core.EnableTessellation = value; }
        public System.Numerics.Vector4 DisplacementMapScaleMask { get => Core.DisplacementMapScaleMask; set => Core.DisplacementMapScaleMask = value; }
        public global::SharpDX.Direct3D11.SamplerStateDescription SurfaceMapSampler { get => Core.SurfaceMapSampler; set => Core.SurfaceMapSampler = value; }
    }

    /// <summary>Only named by the app.</summary>
    public sealed class TextureCoordinateArray : List<Vector2> { }

    /// <summary>A light; setting its colour sets the renderer node's colour at unit intensity.</summary>
    public abstract class Light3D : Element3D
    {
        private MediaColor _color = Colors.White;

        public MediaColor Color
        {
            get => _color;
            set
            {
                _color = value;
                SceneNode.Color = new Color4(value.R / 255f, value.G / 255f, value.B / 255f, value.A / 255f);
            }
        }

        public LightNode SceneNode { get; } = new() { Color = new Color4(1, 1, 1, 1) };
    }

    public sealed class AmbientLight3D : Light3D { }

    public sealed class DirectionalLight3D : Light3D
    {
        public Vector3D Direction { get; set; } = new(0, 0, -1);
    }

    public sealed class ShadowMap3D : Element3D
    {
        public Size Resolution { get; set; } = new(1024, 1024);
        public double OrthoWidth { get; set; }
        public double Distance { get; set; }
        public double NearFieldDistance { get; set; }
        public double FarFieldDistance { get; set; }
        public double Bias { get; set; }
        public double Intensity { get; set; } = 1;
    }

    public sealed class EnvironmentMap3D : Element3D, IDisposable
    {
        public TextureModel? Texture { get; set; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Texture = null;
            IsDisposed = true;
        }
    }

    /// <summary>A screen-space effect that meshes join by naming it in their PostEffects.</summary>
    public abstract class Effect : Element3D
    {
        public string EffectName { get; set; } = string.Empty;
    }

    public enum OutlineMode
    {
        Merged
    }

    public sealed class PostEffectMeshBorderHighlight : Effect
    {
        public MediaColor Color { get; set; } = Colors.Red;
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public int NumberOfBlurPass { get; set; } = 1;
        public OutlineMode DrawMode { get; set; }
    }

    /// <summary>Camera in WPF units; FieldOfView is the horizontal angle in degrees.</summary>
    public sealed class PerspectiveCamera
    {
        public Point3D Position { get; set; } = new(0, 0, 5);
        public Vector3D LookDirection { get; set; } = new(0, 0, -5);
        public Vector3D UpDirection { get; set; } = new(0, 1, 0);
        public double FieldOfView { get; set; } = 45;
        public double NearPlaneDistance { get; set; } = 0.1;
        public double FarPlaneDistance { get; set; } = 100;

        /// <summary>
        /// Right-handed perspective projection: M11 = 1 / tan(FieldOfView / 2) and M22 = M11 * aspect,
        /// so 1/M11 and 1/M22 are the tangents of the horizontal and vertical half angles.
        /// </summary>
        public Matrix3D CreateProjectionMatrix(double aspectRatio)
        {
            var xScale = 1 / Math.Tan(FieldOfView * Math.PI / 360);
            var near = NearPlaneDistance;
            var far = FarPlaneDistance;
            var depth = near - far;
            return new Matrix3D(
                xScale, 0, 0, 0,
                0, xScale * aspectRatio, 0, 0,
                0, 0, far / depth, -1,
                0, 0, near * far / depth, 0);
        }
    }

    /// <summary>
    /// The 3D viewport: holds its items, camera and render settings. Frames are raised through its render
    /// host; RenderBitmap returns the background colour only, since no renderer stands behind it.
    /// </summary>
    public class Viewport3DX : Control, IDisposable
    {
        private ViewportRenderHost? _renderHost;

        public Viewport3DX()
        {
            _renderHost = new ViewportRenderHost(Dispatcher);
            _renderHost.Rendered += OnHostRendered;
            SizeChanged += (_, args) => _renderHost?.SetSize(args.NewSize.Width, args.NewSize.Height);
        }

        public ObservableCollection<Element3D> Items { get; } = new();
        public PerspectiveCamera? Camera { get; set; }
        public IEffectsManager? EffectsManager { get; set; }
        public MediaColor BackgroundColor { get; set; } = Colors.White;
        public bool BelongsToParentWindow { get; set; } = true;
        public bool EnableD2DRendering { get; set; } = true;
        public bool EnableSwapChainRendering { get; set; }
        public FXAALevel FXAALevel { get; set; }
        public MSAALevel MSAA { get; set; }
        public OITRenderType OITRenderMode { get; set; }
        public bool IsShadowMappingEnabled { get; set; }
        public bool ShowCoordinateSystem { get; set; }
        public bool ShowViewCube { get; set; } = true;
        public bool UseDefaultGestures { get; set; } = true;

        public IRenderHost? RenderHost => _renderHost;

        /// <summary>Raised after each frame.</summary>
        public event EventHandler? OnRendered;

        /// <summary>Asks for a new frame; it is drawn on the next dispatcher render pass.</summary>
        public void InvalidateRender() => _renderHost?.InvalidateRender();

        /// <summary>Lays the viewport out at the given size, which also sizes its render buffer.</summary>
        public void ResizeAndArrange(int width, int height)
        {
            Width = width;
            Height = height;
            Measure(new Size(width, height));
            Arrange(new Rect(0, 0, width, height));
            UpdateLayout();
            _renderHost?.SetSize(width, height);
        }

        /// <summary>A frozen Pbgra32 bitmap of the given size filled with BackgroundColor.</summary>
        public BitmapSource? RenderBitmap(int width, int height)
        {
            if (width <= 0 || height <= 0 || _renderHost is null) return null;
            var c = BackgroundColor;
            var a = c.A / 255.0;
            var pixel = new[] { (byte)(c.B * a), (byte)(c.G * a), (byte)(c.R * a), c.A };
            var pixels = new byte[checked(width * height * 4)];
            for (var i = 0; i < pixels.Length; i += 4) pixel.CopyTo(pixels, i);
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
            bitmap.Freeze();
            return bitmap;
        }

        private void OnHostRendered(object? sender, EventArgs args) => OnRendered?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            if (_renderHost is null) return;
            _renderHost.Rendered -= OnHostRendered;
            _renderHost = null;
            Items.Clear();
            GC.SuppressFinalize(this);
        }
    }
}

namespace HelixToolkit.Wpf.SharpDX.Model
{
    /// <summary>
    /// Render host of a Viewport3DX: InvalidateRender schedules UpdateAndRender at render priority;
    /// a frame is drawn once the buffer has a size, and raises Rendered.
    /// </summary>
    public sealed class ViewportRenderHost : IRenderHost
    {
        private readonly Dispatcher _dispatcher;
        private bool _invalidated;
        private bool _scheduled;

        public ViewportRenderHost(Dispatcher dispatcher) => _dispatcher = dispatcher;

        public event EventHandler? Rendered;
        public event EventHandler<RelayExceptionEventArgs>? ExceptionOccurred;

        public RenderBuffer? RenderBuffer { get; } = new();

        internal void SetSize(double width, double height)
        {
            RenderBuffer!.Initialized = width >= 1 && height >= 1;
            if (RenderBuffer.Initialized) InvalidateRender();
        }

        public void InvalidateRender()
        {
            _invalidated = true;
            if (_scheduled) return;
            _scheduled = true;
            _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                _scheduled = false;
                UpdateAndRender();
            }));
        }

        /// <summary>Draws a pending frame; false when nothing was pending or the buffer has no size.</summary>
        public bool UpdateAndRender()
        {
            if (!_invalidated || RenderBuffer?.Initialized != true) return false;
            _invalidated = false;
            try
            {
                Rendered?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception exception)
            {
                ExceptionOccurred?.Invoke(this, new RelayExceptionEventArgs(exception));
                return false;
            }
        }
    }
}
