/*
 * Registers three extra shader passes on Helix's "RenderMesh" technique when the effects manager
 * is built, and supplies the material cores and variables that draw with them. The passes are an
 * opaque POM pass that writes depth, a transparent POM pass and a shadow catcher pass that test
 * depth without writing it. All three pair the default mesh vertex shader with a pixel shader read
 * from a packed .cso resource and use the same alpha-adjusted blend. The POM material variable
 * draws with the opaque pass by default, switches to the transparent pass for transparent items
 * outside OIT, and uploads its core's four-float environment vector after the base bindings. The
 * variables look passes up by name, so they work only with a technique this manager has already
 * extended.
 */
using System;
using System.IO;
using System.Windows;
using HelixToolkit.SharpDX;
using HelixToolkit.SharpDX.Model;
using HelixToolkit.SharpDX.Render;
using HelixToolkit.SharpDX.Shaders;
using HelixToolkit.SharpDX.Utilities;
using SharpDX.Direct3D11;

namespace InRef.Services;

/// <summary>
/// Adds the POM, transparent POM and shadow catcher passes to Helix's mesh render technique.
/// </summary>
internal sealed class Model3DPomEffectsManager : DefaultEffectsManager
{
    /// <summary>
    /// The pass names are shared with the material variables, which pass them to the base class and
    /// index the technique with them, so both sides must keep the same strings.
    /// </summary>
    internal const string PassName = "InRefModelPbrPom";
    internal const string TransparentPassName = "InRefModelPbrPomTransparent";
    private const string ShaderResource =
        "pack://application:,,,/InRef;component/Assets/Shaders/ModelPbr/ModelPbrPom.cso";

    internal const string ShadowCatcherPassName = "InRefMaterialShadowCatcher";

    internal Model3DPomEffectsManager()
    {
        // A missing technique throws here, so no manager can exist without the passes the material
        // variables expect to find.
        IRenderTechnique technique = this["RenderMesh"]
            ?? throw new InvalidOperationException(
                "Helix's mesh render technique is unavailable.");
        // One pixel shader description is built and reused by both POM passes, which differ only
        // in their depth state.
        var pomShader = new ShaderDescription(
            "PSInRefModelPbrPom",
            ShaderStage.Pixel,
            new ShaderReflector(),
            LoadShaderByteCode());
        // All three passes share this layout of the default mesh vertex shader and input, so mesh
        // vertex data binds the same way for each.
        var layout = new InputLayoutDescription(
            DefaultVSShaderByteCodes.VSMeshDefault,
            DefaultInputLayout.VSInput);

        // A false result from AddPass becomes an exception, so construction fails instead of
        // leaving later name lookups to return nothing.
        if (!technique.AddPass(new ShaderPassDescription(PassName)
        {
            InputLayoutDescription = layout,
            ShaderList =
            [
                DefaultVSShaderDescriptions.VSMeshDefault,
                pomShader
            ],
            BlendStateDescription = CreateStraightAlphaBlend(),
            DepthStencilStateDescription = DefaultDepthStencilDescriptions.DSSDepthLessEqual
        }))
        {
            throw new InvalidOperationException(
                "The POM render pass could not be registered.");
        }

        // Less-equal testing without depth writes lets transparent surfaces be hidden by nearer
        // opaque ones without hiding anything drawn after them.
        if (!technique.AddPass(new ShaderPassDescription(TransparentPassName)
        {
            InputLayoutDescription = layout,
            ShaderList =
            [
                DefaultVSShaderDescriptions.VSMeshDefault,
                pomShader
            ],
            BlendStateDescription = CreateStraightAlphaBlend(),
            DepthStencilStateDescription = DefaultDepthStencilDescriptions.DSSLessEqualNoWrite
        }))
        {
            throw new InvalidOperationException(
                "The transparent POM render pass could not be registered.");
        }
        RegisterShadowCatcherPass(technique, layout);
    }

    private static byte[] LoadShaderByteCode()
    {
        // WPF's Application.GetResourceStream resolves the pack URI against the InRef assembly's
        // resources; a null result becomes a FileNotFoundException carrying the URI.
        var uri = new Uri(ShaderResource, UriKind.Absolute);
        using Stream input = (Application.GetResourceStream(uri)
            ?? throw new FileNotFoundException(
                "The embedded model POM shader is unavailable.",
                ShaderResource)).Stream;
        // The stream is copied out whole because ShaderDescription takes the compiled bytecode as
        // a byte array.
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    private static BlendStateDescription CreateStraightAlphaBlend()
    {
        // Only the alpha channel of render target 0 changes: source alpha One, destination
        // InverseSourceAlpha, so alpha builds up as a + d(1 − a), e.g. 0.5 over 0.5 gives 0.75;
        // color blending keeps Helix's alpha-blend setting.
        BlendStateDescription description = DefaultBlendStateDescriptions.BSAlphaBlend;

        // RenderTargetBlendDescription is a struct, so the edited copy has to be written back into
        // the array.
        RenderTargetBlendDescription target = description.RenderTarget[0];
        target.SourceAlphaBlend = BlendOption.One;
        target.DestinationAlphaBlend = BlendOption.InverseSourceAlpha;
        description.RenderTarget[0] = target;
        return description;
    }

    private static void RegisterShadowCatcherPass(
        IRenderTechnique technique,
        InputLayoutDescription layout)
    {
        // The shadow catcher shader is read the same way as the POM shader, with its own error
        // message.
        const string resource =
            "pack://application:,,,/InRef;component/Assets/Shaders/ModelPbr/ModelShadowCatcher.cso";
        var uri = new Uri(resource, UriKind.Absolute);
        using Stream input = (Application.GetResourceStream(uri)
            ?? throw new FileNotFoundException(
                "The material shadow catcher shader is unavailable.",
                resource)).Stream;
        using var output = new MemoryStream();
        input.CopyTo(output);
        var shader = new ShaderDescription(
            "PSInRefMaterialShadowCatcher",
            ShaderStage.Pixel,
            new ShaderReflector(),
            output.ToArray());
        // The catcher uses the no-write depth state, so geometry drawn after it is not
        // depth-rejected by the catcher surface.
        if (!technique.AddPass(new ShaderPassDescription(ShadowCatcherPassName)
        {
            InputLayoutDescription = layout,
            ShaderList =
            [
                DefaultVSShaderDescriptions.VSMeshDefault,
                shader
            ],
            BlendStateDescription = CreateStraightAlphaBlend(),
            DepthStencilStateDescription = DefaultDepthStencilDescriptions.DSSLessEqualNoWrite
        }))
        {
            throw new InvalidOperationException(
                "The material shadow catcher pass could not be registered.");
        }
    }
}

/// <summary>
/// PBR material core that carries an environment parameter vector for the POM pass.
/// </summary>
internal sealed class Model3DPomMaterialCore : PBRMaterialCore
{
    /// <summary>
    /// Returning the POM variable makes Helix draw meshes with this core through the POM passes and
    /// environment buffer.
    /// </summary>
    public override MaterialVariable CreateMaterialVariables(
        IEffectsManager manager,
        IRenderTechnique technique) =>
        new Model3DPomMaterialVariable(manager, technique, this);

    /// <summary>
    /// Read each time the variable binds material resources, so a change shows on the next draw;
    /// the default (1, 1, 0, 0) matches the fallback used when no core is attached.
    /// </summary>
    internal System.Numerics.Vector4 EnvironmentParameters
    {
        get => _environmentParameters;
        set => Set(ref _environmentParameters, value);
    }

    private System.Numerics.Vector4 _environmentParameters =
        new(1f, 1f, 0f, 0f);
}

internal sealed class Model3DPomMaterialVariable : PBRMaterialVariable
{
    private readonly ShaderPass? _transparentPass;
    private ConstantBufferProxy? _environmentBuffer;
    private Model3DPomMaterialCore? _environmentCore;

    /// <summary>
    /// The base class receives the opaque POM pass name as its default pass, and the transparent
    /// pass is fetched separately from the same technique.
    /// </summary>
    internal Model3DPomMaterialVariable(
        IEffectsManager manager,
        IRenderTechnique technique,
        PBRMaterialCore? core)
        : base(
            manager,
            technique,
            core,
            Model3DPomEffectsManager.PassName)
    {
        _transparentPass = technique[Model3DPomEffectsManager.TransparentPassName];
        InitializeEnvironment(manager, core);
    }

    public override ShaderPass GetPass(RenderType renderType, RenderContext context)
    {
        // Transparent items rendered outside an OIT stage get the no-depth-write pass, while OIT
        // stages and every other render type go through the base selection.
        if (renderType == RenderType.Transparent &&
            context.OITRenderStage == OITRenderStage.None)
        {
            return _transparentPass!;
        }

        return base.GetPass(renderType, context);
    }

    private void InitializeEnvironment(IEffectsManager manager, PBRMaterialCore? core)
    {
        // A plain PBRMaterialCore leaves this null, and binding then uploads the default vector.
        _environmentCore = core as Model3DPomMaterialCore;
        // 16 bytes holds exactly one Vector4 of four 4-byte floats; a missing pool or failed
        // registration throws rather than leaving the buffer unset.
        _environmentBuffer = manager.ConstantBufferPool?.Register(
                "cbInRefEnvironment",
                16)
            ?? throw new InvalidOperationException(
                "The material environment buffer is unavailable.");
    }

    public override bool BindMaterialResources(
        RenderContext context,
        DeviceContextProxy deviceContext,
        ShaderPass shaderPass)
    {
        // Base resources are bound first; if that fails, nothing is uploaded and false is
        // returned.
        if (!base.BindMaterialResources(context, deviceContext, shaderPass))
        {
            return false;
        }

        var parameters = _environmentCore?.EnvironmentParameters ??
            new System.Numerics.Vector4(1f, 1f, 0f, 0f);
        // The vector is uploaded on every bind rather than only when it changes.
        _environmentBuffer!.UploadDataToBuffer(deviceContext, ref parameters);
        return true;
    }

    protected override void OnDispose(bool disposeManagedResources)
    {
        // The buffer is released and cleared and the core reference dropped before base disposal
        // runs.
        DisposeObject.RemoveAndDispose(ref _environmentBuffer);
        _environmentCore = null;
        base.OnDispose(disposeManagedResources);
    }
}

internal sealed class Model3DShadowCatcherMaterialCore : PBRMaterialCore
{
    public override MaterialVariable CreateMaterialVariables(
        IEffectsManager manager,
        IRenderTechnique technique) =>
        new Model3DShadowCatcherMaterialVariable(manager, technique, this);
}

/// <summary>
/// Draws every mesh with the shadow catcher pass, whatever the render type or context.
/// </summary>
internal sealed class Model3DShadowCatcherMaterialVariable : PBRMaterialVariable
{
    private readonly ShaderPass _pass;

    internal Model3DShadowCatcherMaterialVariable(
        IEffectsManager manager,
        IRenderTechnique technique,
        PBRMaterialCore core)
        : base(
            manager,
            technique,
            core,
            Model3DPomEffectsManager.ShadowCatcherPassName)
    {
        _pass = technique[Model3DPomEffectsManager.ShadowCatcherPassName]!;
    }

    public override ShaderPass GetPass(RenderType renderType, RenderContext context) => _pass;
}
