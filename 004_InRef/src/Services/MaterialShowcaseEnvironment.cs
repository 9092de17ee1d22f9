/*
 * Attaches one of the bundled cube-map lighting environments to a PBR scene and detaches it again.
 * Apply checks the id against Presets and loads the radiance and irradiance cubes once per id
 * through Cache, header-checking each file first. It keeps one EnvironmentMap3D per scene in
 * Bindings and adds it to the viewport on first use. It then pushes the irradiance map and a
 * packed intensity and rotation vector into each distinct PBR material whose core is a
 * Model3DPomMaterialCore. Release undoes those material settings and removes and disposes the
 * scene's element, while the cached textures remain for later calls.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Element3D = HelixToolkit.Wpf.SharpDX.Element3D;
using EnvironmentMap3D = HelixToolkit.Wpf.SharpDX.EnvironmentMap3D;
using MeshGeometryModel3D = HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D;
using PBRMaterial = HelixToolkit.Wpf.SharpDX.PBRMaterial;
using TextureModel = HelixToolkit.SharpDX.TextureModel;
using Vector4 = System.Numerics.Vector4;

namespace InRef.Services;

/// <summary>Applies bundled HDRI lighting to the shared PBR material scene.</summary>
internal static class MaterialShowcaseEnvironment
{
    /// <summary>Supported bundled lighting environments exposed by the parameter UI.</summary>
    internal static IReadOnlyList<MaterialEnvironmentPreset> Presets { get; } = Array.AsReadOnly(
    [
        new MaterialEnvironmentPreset("studio_small_01", "Studio"),
        new MaterialEnvironmentPreset("studio_small_08", "Soft studio"),
        new MaterialEnvironmentPreset("courtyard", "Courtyard"),
        new MaterialEnvironmentPreset("ninomaru_teien", "Forest"),
        new MaterialEnvironmentPreset("venice_sunset", "Sunset"),
        new MaterialEnvironmentPreset("overcast_soil", "Overcast"),
        new MaterialEnvironmentPreset("none", "No HDRI")
    ]);

    /// <summary>
    /// Each Lazy runs LoadMaps at most once per id, even when GetOrAdd races. If LoadMaps throws,
    /// the Lazy keeps that exception, so later calls for the same id rethrow it. Every scene that
    /// uses an id shares its textures.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<EnvironmentMaps>> Cache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Weak keys let a scene be collected without calling Release, and each binding lives only as
    /// long as its scene.
    /// </summary>
    private static readonly ConditionalWeakTable<Model3DPbrScene, EnvironmentBinding> Bindings = new();

    /// <summary>Loads the named maps once and rotates image space around the vertical axis.</summary>
    internal static void Apply(Model3DPbrScene scene, string environmentId, double intensity, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // A null id matches no preset and also throws here. "none" is in the list, so it passes
        // this check.
        if (Presets.All(preset => preset.Id != environmentId)) throw new ArgumentOutOfRangeException(nameof(environmentId), "Unknown bundled HDR environment.");
        if (environmentId == "none") { Release(scene); scene.Viewport.InvalidateRender(); return; }
        EnvironmentMaps maps = Cache.GetOrAdd(environmentId, id => new Lazy<EnvironmentMaps>(() => LoadMaps(id))).Value;
        // Example: an intensity of 10 becomes 8, and NaN or infinity becomes 0.
        float safeIntensity = double.IsFinite(intensity) ? (float)Math.Clamp(intensity, 0.0, 8.0) : 0f;
        // Example: 450 degrees reduces to 90, which gives cos 0 and sin 1 below. -90 keeps its
        // sign and gives sin -1.
        double sourceToWorld = double.IsFinite(rotationDegrees) ? rotationDegrees % 360.0 * Math.PI / 180.0 : 0.0;
        Vector4 parameters = new((float)safeIntensity, (float)Math.Cos(sourceToWorld), (float)Math.Sin(sourceToWorld), 1f);

        // The first Apply for a scene creates its element and adds it to the viewport once. Later
        // calls reuse the same element.
        if (!Bindings.TryGetValue(scene, out EnvironmentBinding? binding))
        {
            binding = new EnvironmentBinding();
            Bindings.Add(scene, binding);
            scene.Viewport.Items.Add(binding.Environment);
        }
        // Id starts empty, and an empty id never gets past the preset check, so the first Apply
        // always assigns the radiance texture. Repeat calls with the same id skip the
        // reassignment.
        if (binding.Id != environmentId)
        {
            binding.Environment.Texture = maps.Radiance;
            binding.Id = environmentId;
        }
        // Distinct ensures a material shared by several meshes is updated once. Materials with any
        // other core type are skipped and keep their settings.
        foreach (PBRMaterial material in scene.Meshes.Select(mesh => mesh.Material).OfType<PBRMaterial>().Distinct())
        {
            if (material.Core is not Model3DPomMaterialCore core) continue;
            material.IrradianceMap = maps.Irradiance;
            material.RenderIrradianceMap = true;
            material.RenderEnvironmentMap = true;
            core.EnvironmentParameters = parameters;
        }
        scene.Viewport.InvalidateRender();
    }

    /// <summary>Detaches and releases viewport-owned environment maps only.</summary>
    internal static void Release(Model3DPbrScene scene)
    {
        // Returns without change for a scene that was never applied or has already been released.
        if (!Bindings.TryGetValue(scene, out EnvironmentBinding? binding)) return;
        Bindings.Remove(scene);
        foreach (PBRMaterial material in scene.Meshes.Select(mesh => mesh.Material).OfType<PBRMaterial>().Distinct())
        {
            if (material.Core is not Model3DPomMaterialCore core) continue;
            material.RenderEnvironmentMap = false;
            material.RenderIrradianceMap = false;
            material.IrradianceMap = null;
            // Writes intensity 1 with zero rotation (cos 1, sin 0) and a last component of 0,
            // where Apply writes 1.
            core.EnvironmentParameters = new Vector4(1, 1, 0, 0);
        }
        scene.Viewport.Items.Remove(binding.Environment);
        // Clearing Texture detaches the cached radiance map, which other scenes may still use,
        // before the element is disposed. Cache itself is left intact.
        binding.Environment.Texture = null;
        binding.Environment.Dispose();
    }

    /// <summary>Header-checks both cached maps before allocating HelixToolkit textures.</summary>
    private static EnvironmentMaps LoadMaps(string id)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "Assets", "Environments", id);
        string radiancePath = Path.Combine(root, "radiance.dds");
        string irradiancePath = Path.Combine(root, "irradiance.dds");
        // Both files are validated before either texture is created, so a bad file throws before
        // any HelixToolkit allocation.
        ValidateCube(radiancePath, 256, 9);
        ValidateCube(irradiancePath, 32, 1);
        return new EnvironmentMaps(
            TextureModel.Create(radiancePath) ?? throw new InvalidDataException("The radiance cube could not be opened."),
            TextureModel.Create(irradiancePath) ?? throw new InvalidDataException("The irradiance cube could not be opened."));
    }

    /// <summary>Verifies the exact DX10 RGBA16F cube layout before HelixToolkit sees its size object.</summary>
    private static void ValidateCube(string path, int expectedEdge, int expectedMips)
    {
        FileInfo info = new(path);
        // 148 bytes is the smallest file that can hold the headers read below, and the 5 MiB limit
        // bounds what is opened.
        if (!info.Exists || info.Length < 148 || info.Length > 5L * 1024L * 1024L)
            throw new InvalidDataException($"The bundled environment cube is missing or exceeds its size bound: {path}");
        using FileStream stream = File.OpenRead(path);
        using BinaryReader binary = new(stream);
        // The first word must be the DDS magic value and the second the header size of 124.
        if (binary.ReadUInt32() != 0x20534444u || binary.ReadUInt32() != 124u) throw new InvalidDataException("The environment cube has an invalid DDS header.");
        stream.Position = 12;
        // Height is read at offset 12 and width at 16. Because && binds tighter than ||, width is
        // only read when height matches.
        if (binary.ReadUInt32() is var height && height != expectedEdge || binary.ReadUInt32() is var width && width != expectedEdge) throw new InvalidDataException("The environment cube dimensions are unexpected.");
        stream.Position = 28;
        // The mip count at offset 28 must match exactly.
        if (binary.ReadUInt32() != expectedMips) throw new InvalidDataException("The environment mip chain is incomplete.");
        stream.Position = 84;
        if (binary.ReadUInt32() != 0x30315844u) throw new InvalidDataException("The environment is not a DX10 DDS texture.");
        stream.Position = 128;
        // Four fields of the extended header at offset 128 must hold the values for one RGBA16F
        // cube.
        if (binary.ReadUInt32() != 10u || binary.ReadUInt32() != 3u || binary.ReadUInt32() != 4u || binary.ReadUInt32() != 1u) throw new InvalidDataException("The environment is not one linear RGBA16F cube.");
        long expectedLength = 148L;
        // Adds six faces per mip at 8 bytes per texel. Example: edge 256 with 9 mips gives 87381
        // texels per face, 4194288 bytes, plus 148 makes 4194436. Edge 32 with one mip gives
        // 49300.
        for (int mip = 0; mip < expectedMips; mip++)
        {
            // Math.Max keeps each edge at least 1 if there are more mips than halvings.
            int edge = Math.Max(1, expectedEdge >> mip);
            expectedLength += 6L * edge * edge * 8L;
        }
        // An exact match rejects both truncated and padded files.
        if (info.Length != expectedLength) throw new InvalidDataException("The environment cube data is truncated.");
    }

    /// <summary>Radiance and irradiance cube maps cached per bundled environment.</summary>
    private sealed record EnvironmentMaps(TextureModel Radiance, TextureModel Irradiance);
    /// <summary>Stable scene-owned object carrying the current mutable map selection.</summary>
    private sealed class EnvironmentBinding
    {
        internal string Id { get; set; } = string.Empty;
        internal EnvironmentMap3D Environment { get; } = new();
    }
}
