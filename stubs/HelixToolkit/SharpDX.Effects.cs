// Stand-in for HelixToolkit: the effects manager, render techniques, shader passes and material cores.
// There is no GPU here: passes and shaders are only registered and looked up by name, nothing is compiled or drawn.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HelixToolkit.Maths;
using HelixToolkit.SharpDX.Model;
using HelixToolkit.SharpDX.Render;
using HelixToolkit.SharpDX.Shaders;
using SharpDX.Direct3D11;
using Vector4 = System.Numerics.Vector4;

namespace HelixToolkit.SharpDX
{
    public interface IEffectsManager : IDisposable
    {
        ConstantBufferPool? ConstantBufferPool { get; }
        IRenderTechnique? this[string techniqueName] { get; }
    }

    /// <summary>A named set of shader passes.</summary>
    public interface IRenderTechnique
    {
        string Name { get; }
        ShaderPass? this[string passName] { get; }
        /// <summary>False when a pass of that name is already registered.</summary>
        bool AddPass(ShaderPassDescription description);
    }

    /// <summary>Holds the mesh technique ("RenderMesh", with its default PBR pass) and the constant buffer pool.</summary>
    public class DefaultEffectsManager : IEffectsManager
    {
        internal const string MeshTechniqueName = "RenderMesh";
        private readonly Dictionary<string, RenderTechnique> _techniques = new(StringComparer.Ordinal);

        /// <summary>
        /// HelixToolkit's DefaultEffectsManager creates a Direct3D device and registers many
        /// techniques; this stub has no device and registers only the mesh technique with the
        /// single pass below.
        /// </summary>
        public DefaultEffectsManager()
        {
            var mesh = new RenderTechnique(MeshTechniqueName);
            mesh.AddPass(new ShaderPassDescription(PBRMaterialCore.DefaultPassName)
            {
                InputLayoutDescription = new InputLayoutDescription(DefaultVSShaderByteCodes.VSMeshDefault, DefaultInputLayout.VSInput),
                ShaderList = [DefaultVSShaderDescriptions.VSMeshDefault],
                BlendStateDescription = DefaultBlendStateDescriptions.BSAlphaBlend,
                DepthStencilStateDescription = DefaultDepthStencilDescriptions.DSSDepthLessEqual
            });
            _techniques.Add(mesh.Name, mesh);
        }

        public ConstantBufferPool? ConstantBufferPool { get; private set; } = new();

        public IRenderTechnique? this[string techniqueName] =>
            _techniques.TryGetValue(techniqueName, out var technique) ? technique : null;

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            ConstantBufferPool?.Dispose();
            ConstantBufferPool = null;
            _techniques.Clear();
            GC.SuppressFinalize(this);
        }

        private sealed class RenderTechnique(string name) : IRenderTechnique
        {
            private readonly Dictionary<string, ShaderPass> _passes = new(StringComparer.Ordinal);

            public string Name { get; } = name;

            public ShaderPass? this[string passName] => _passes.TryGetValue(passName, out var pass) ? pass : null;

            public bool AddPass(ShaderPassDescription description)
            {
                ArgumentNullException.ThrowIfNull(description);
                return _passes.TryAdd(description.Name, new ShaderPass(description));
            }
        }
    }
}

namespace HelixToolkit.SharpDX.Render
{
    public enum OITRenderStage
    {
        None,
        Accumulation
    }

    /// <summary>Per-frame render state handed to material variables.</summary>
    public sealed class RenderContext
    {
        public OITRenderStage OITRenderStage { get; set; }
    }

    /// <summary>The device context a frame is recorded on; the stand-in has no device.</summary>
    public sealed class DeviceContextProxy { }
}

namespace HelixToolkit.SharpDX.Shaders
{
    public enum ShaderStage
    {
        Vertex,
        Pixel
    }

    /// <summary>Reads a shader's resource bindings; the stand-in compiles nothing, so it has nothing to read.</summary>
    public sealed class ShaderReflector { }

    public sealed class ShaderDescription
    {
        public ShaderDescription(string name, ShaderStage stage, ShaderReflector reflector, byte[] byteCode)
        {
            Name = name;
            Stage = stage;
            Reflector = reflector;
            ByteCode = byteCode;
        }

        public string Name { get; }
        public ShaderStage Stage { get; }
        public ShaderReflector Reflector { get; }
        public byte[] ByteCode { get; }
    }

    public sealed class InputLayoutDescription
    {
        public InputLayoutDescription(byte[] shaderByteCode, InputElement[] elements)
        {
            ShaderByteCode = shaderByteCode;
            Elements = elements;
        }

        public byte[] ShaderByteCode { get; }
        public InputElement[] Elements { get; }
    }

    public sealed class ShaderPassDescription(string name)
    {
        public string Name { get; } = name;
        public InputLayoutDescription? InputLayoutDescription { get; set; }
        public ShaderDescription[] ShaderList { get; set; } = [];
        public BlendStateDescription? BlendStateDescription { get; set; }
        public DepthStencilStateDescription? DepthStencilStateDescription { get; set; }
    }

    /// <summary>A registered pass: its name and the states and shaders it was described with.</summary>
    public sealed class ShaderPass
    {
        /// <summary>
        /// HelixToolkit's pass creates its shaders and state objects on the device; this one only
        /// keeps the description it was given.
        /// </summary>
        internal ShaderPass(ShaderPassDescription description) => Description = description;

        public string Name => Description.Name;
        public ShaderPassDescription Description { get; }
    }

    /// <summary>The stand-in ships no compiled shaders, so the default vertex shader has empty byte code.</summary>
    public static class DefaultVSShaderByteCodes
    {
        public static byte[] VSMeshDefault { get; } = [];
    }

    public static class DefaultVSShaderDescriptions
    {
        public static ShaderDescription VSMeshDefault { get; } =
            new(nameof(VSMeshDefault), ShaderStage.Vertex, new ShaderReflector(), DefaultVSShaderByteCodes.VSMeshDefault);
    }

    /// <summary>The mesh vertex: position, normal, tangent, bitangent and UV, as MeshGeometry3D holds them.</summary>
    public static class DefaultInputLayout
    {
        public static InputElement[] VSInput { get; } =
        [
            new("POSITION", 0, global::SharpDX.DXGI.Format.R32G32B32_Float, InputElement.AppendAligned, 0),
            new("NORMAL", 0, global::SharpDX.DXGI.Format.R32G32B32_Float, InputElement.AppendAligned, 0),
            new("TANGENT", 0, global::SharpDX.DXGI.Format.R32G32B32_Float, InputElement.AppendAligned, 0),
            new("BINORMAL", 0, global::SharpDX.DXGI.Format.R32G32B32_Float, InputElement.AppendAligned, 0),
            new("TEXCOORD", 0, global::SharpDX.DXGI.Format.R32G32_Float, InputElement.AppendAligned, 0)
        ];
    }

    public static class DefaultDepthStencilDescriptions
    {
        /// <summary>Depth test less-or-equal, depth written.</summary>
        public static DepthStencilStateDescription DSSDepthLessEqual => Create(DepthWriteMask.All);

        /// <summary>Depth test less-or-equal, depth not written.</summary>
        public static DepthStencilStateDescription DSSLessEqualNoWrite => Create(DepthWriteMask.Zero);

        private static DepthStencilStateDescription Create(DepthWriteMask writeMask)
        {
            var description = DepthStencilStateDescription.Default();
            description.IsDepthEnabled = true;
            description.DepthComparison = Comparison.LessEqual;
            description.DepthWriteMask = writeMask;
            return description;
        }
    }

    public static class DefaultBlendStateDescriptions
    {
        /// <summary>Source-alpha over inverse-source-alpha on the first target; a new description on each read.</summary>
        public static BlendStateDescription BSAlphaBlend
        {
            get
            {
                var description = BlendStateDescription.Default();
                var target = description.RenderTarget[0];
                target.IsBlendEnabled = true;
                target.SourceBlend = BlendOption.SourceAlpha;
                target.DestinationBlend = BlendOption.InverseSourceAlpha;
                target.BlendOperation = BlendOperation.Add;
                target.SourceAlphaBlend = BlendOption.SourceAlpha;
                target.DestinationAlphaBlend = BlendOption.InverseSourceAlpha;
                target.AlphaBlendOperation = BlendOperation.Add;
                target.RenderTargetWriteMask = ColorWriteMaskFlags.All;
                description.RenderTarget[0] = target;
                return description;
            }
        }
    }

    /// <summary>A constant buffer of a fixed size; uploads keep the latest bytes.</summary>
    public sealed class ConstantBufferProxy : IDisposable
    {
        /// <summary>
        /// HelixToolkit's proxy wraps a Direct3D buffer; here the buffer is only a byte array of
        /// the given size.
        /// </summary>
        internal ConstantBufferProxy(string name, int size)
        {
            Name = name;
            Data = new byte[size];
        }

        public string Name { get; }
        public byte[] Data { get; }

        /// <summary>
        /// The context is ignored in this stub and the bytes are copied into Data, whereas
        /// HelixToolkit writes them to the GPU buffer through that context.
        /// </summary>
        public void UploadDataToBuffer<T>(DeviceContextProxy context, ref T data) where T : unmanaged
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref data, 1));
            if (bytes.Length > Data.Length)
                throw new ArgumentException($"The data is larger than the {Data.Length}-byte buffer '{Name}'.");
            bytes.CopyTo(Data);
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Only a flag is set, unlike HelixToolkit's proxy, which releases its GPU buffer.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }

    /// <summary>One buffer per name; registering a name again returns the same buffer.</summary>
    public sealed class ConstantBufferPool : IDisposable
    {
        private readonly Dictionary<string, ConstantBufferProxy> _buffers = new(StringComparer.Ordinal);

        public ConstantBufferProxy Register(string name, int size)
        {
            lock (_buffers)
            {
                if (_buffers.TryGetValue(name, out var existing) && !existing.IsDisposed)
                {
                    if (existing.Data.Length != size)
                        throw new ArgumentException($"Constant buffer '{name}' is registered with another size.");
                    return existing;
                }
                var buffer = new ConstantBufferProxy(name, size);
                _buffers[name] = buffer;
                return buffer;
            }
        }

        public void Dispose()
        {
            lock (_buffers)
            {
                foreach (var buffer in _buffers.Values) buffer.Dispose();
                _buffers.Clear();
            }
        }
    }
}

namespace HelixToolkit.SharpDX.Model
{
    /// <summary>Material state shared by the renderer; setters raise PropertyChanged so views can redraw.</summary>
    public abstract class MaterialCore : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public abstract MaterialVariable CreateMaterialVariables(IEffectsManager manager, IRenderTechnique technique);

        /// <summary>A copy of every value (of the derived type too), with no PropertyChanged handlers.</summary>
        internal MaterialCore CloneCore()
        {
            var clone = (MaterialCore)MemberwiseClone();
            clone.PropertyChanged = null;
            return clone;
        }
    }

    public class PBRMaterialCore : MaterialCore
    {
        internal const string DefaultPassName = "MeshPBR";

        private Color4 _albedoColor = new(1, 1, 1, 1);
        private Color4 _emissiveColor = new(0, 0, 0, 0);
        private float _metallicFactor;
        private float _roughnessFactor;
        private float _ambientOcclusionFactor = 1;
        private float _reflectanceFactor;
        private float _clearCoatStrength;
        private float _clearCoatRoughness;
        private TextureModel? _albedoMap, _normalMap, _roughnessMetallicMap, _ambientOcclusionMap,
            _emissiveMap, _displacementMap, _irradianceMap;
        private bool _renderAlbedoMap = true, _renderNormalMap = true, _renderRoughnessMetallicMap = true,
            _renderAmbientOcclusionMap = true, _renderEmissiveMap = true, _renderDisplacementMap = true,
            _renderIrradianceMap = true, _renderEnvironmentMap, _renderShadowMap;
        private bool _enableAutoTangent, _enableTessellation;
        private Vector4 _displacementMapScaleMask;
        private SamplerStateDescription _surfaceMapSampler = SamplerStateDescription.Default();

        public Color4 AlbedoColor { get => _albedoColor; set => Set(ref _albedoColor, value); }
        public Color4 EmissiveColor { get => _emissiveColor; set => Set(ref _emissiveColor, value); }
        public float MetallicFactor { get => _metallicFactor; set => Set(ref _metallicFactor, value); }
        public float RoughnessFactor { get => _roughnessFactor; set => Set(ref _roughnessFactor, value); }
        public float AmbientOcclusionFactor { get => _ambientOcclusionFactor; set => Set(ref _ambientOcclusionFactor, value); }
        public float ReflectanceFactor { get => _reflectanceFactor; set => Set(ref _reflectanceFactor, value); }
        public float ClearCoatStrength { get => _clearCoatStrength; set => Set(ref _clearCoatStrength, value); }
        public float ClearCoatRoughness { get => _clearCoatRoughness; set => Set(ref _clearCoatRoughness, value); }
        public TextureModel? AlbedoMap { get => _albedoMap; set => Set(ref _albedoMap, value); }
        public TextureModel? NormalMap { get => _normalMap; set => Set(ref _normalMap, value); }
        public TextureModel? RoughnessMetallicMap { get => _roughnessMetallicMap; set => Set(ref _roughnessMetallicMap, value); }
        public TextureModel? AmbientOcculsionMap { get => _ambientOcclusionMap; set => Set(ref _ambientOcclusionMap, value); }
        public TextureModel? EmissiveMap { get => _emissiveMap; set => Set(ref _emissiveMap, value); }
        public TextureModel? DisplacementMap { get => _displacementMap; set => Set(ref _displacementMap, value); }
        public TextureModel? IrradianceMap { get => _irradianceMap; set => Set(ref _irradianceMap, value); }
        public bool RenderAlbedoMap { get => _renderAlbedoMap; set => Set(ref _renderAlbedoMap, value); }
        public bool RenderNormalMap { get => _renderNormalMap; set => Set(ref _renderNormalMap, value); }
        public bool RenderRoughnessMetallicMap { get => _renderRoughnessMetallicMap; set => Set(ref _renderRoughnessMetallicMap, value); }
        public bool RenderAmbientOcclusionMap { get => _renderAmbientOcclusionMap; set => Set(ref _renderAmbientOcclusionMap, value); }
        public bool RenderEmissiveMap { get => _renderEmissiveMap; set => Set(ref _renderEmissiveMap, value); }
        public bool RenderDisplacementMap { get => _renderDisplacementMap; set => Set(ref _renderDisplacementMap, value); }
        public bool RenderIrradianceMap { get => _renderIrradianceMap; set => Set(ref _renderIrradianceMap, value); }
        public bool RenderEnvironmentMap { get => _renderEnvironmentMap; set => Set(ref _renderEnvironmentMap, value); }
        public bool RenderShadowMap { get => _renderShadowMap; set => Set(ref _renderShadowMap, value); }
        public bool EnableAutoTangent { get => _enableAutoTangent; set => Set(ref _enableAutoTangent, value); }
        public bool EnableTessellation { get => _enableTessellation; set => Set(ref _enableTessellation, value); }
        /// <summary>Displacement scale and mask; the app packs its parallax settings into it.</summary>
        public Vector4 DisplacementMapScaleMask { get => _displacementMapScaleMask; set => Set(ref _displacementMapScaleMask, value); }
        public SamplerStateDescription SurfaceMapSampler { get => _surfaceMapSampler; set => Set(ref _surfaceMapSampler, value); }

        public override MaterialVariable CreateMaterialVariables(IEffectsManager manager, IRenderTechnique technique) =>
            new PBRMaterialVariable(manager, technique, this, DefaultPassName);
    }

    /// <summary>Binds one material to one technique for drawing.</summary>
    public abstract class MaterialVariable : IDisposable
    {
        protected MaterialVariable(IEffectsManager manager, IRenderTechnique technique)
        {
            EffectsManager = manager;
            Technique = technique;
        }

        public IEffectsManager EffectsManager { get; }
        public IRenderTechnique Technique { get; }
        public bool IsDisposed { get; private set; }

        public abstract ShaderPass GetPass(RenderType renderType, RenderContext context);

        /// <summary>Binds textures and constants before a draw; false skips the draw.</summary>
        public virtual bool BindMaterialResources(RenderContext context, DeviceContextProxy deviceContext, ShaderPass shaderPass) =>
            !IsDisposed;

        protected virtual void OnDispose(bool disposeManagedResources) { }

        public void Dispose()
        {
            if (IsDisposed) return;
            OnDispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }
    }

    public class PBRMaterialVariable : MaterialVariable
    {
        private readonly string _passName;

        public PBRMaterialVariable(IEffectsManager manager, IRenderTechnique technique, PBRMaterialCore? core, string passName)
            : base(manager, technique)
        {
            Core = core;
            _passName = passName;
        }

        public PBRMaterialCore? Core { get; }

        /// <summary>
        /// Both arguments are ignored and the one named pass is always returned, whereas
        /// HelixToolkit's PBR variable picks another pass when the context is in an
        /// order-independent transparency stage.
        /// </summary>
        public override ShaderPass GetPass(RenderType renderType, RenderContext context) =>
            Technique[_passName] ?? throw new InvalidOperationException(
                $"Technique '{Technique.Name}' has no pass '{_passName}'.");
    }
}

namespace HelixToolkit.SharpDX.Model.Scene
{
    /// <summary>The renderer-side light; its colour already carries the light's intensity.</summary>
    public sealed class LightNode
    {
        public Color4 Color { get; set; }
    }
}

namespace HelixToolkit.SharpDX.Utilities
{
    public sealed class RelayExceptionEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
    }

    public static class DisposeObject
    {
        /// <summary>Disposes the object the field holds and clears the field.</summary>
        public static void RemoveAndDispose<T>(ref T? value) where T : class, IDisposable
        {
            var current = value;
            value = null;
            current?.Dispose();
        }
    }
}
