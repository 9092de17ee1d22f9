using InRef.Models;

namespace InRef.ViewModels;

/// <summary>
/// The privacy boundary for model materials sent to and received from collaborators. Outgoing
/// copies keep the shared settings but never a local texture path or packed asset id; incoming
/// copies keep this machine's maps and take only the settings the peer actually sent.
/// </summary>
internal static class CollaborationMaterialTransfer
{
    public static ModelMaterialSettings? CreateSafe(ModelMaterialSettings? source)
    {
        if (source is null)
            return null;
        var safe = source.Clone();
        safe.ClearExternalPaths();
        safe.ClearPackedAssetIds();
        ResetInvalidSurfaceResponse(safe);
        return safe;
    }

    /// <summary>
    /// Builds a new material from the peer's shared settings and this machine's maps. Each has*
    /// flag says whether the peer sent that field; an absent field keeps the local value (or the
    /// default for a material this machine does not have yet).
    /// </summary>
    public static ModelMaterialSettings? Restore(
        ModelMaterialSettings? incoming,
        ModelMaterialSettings? existingLocal,
        bool hasParallaxOcclusionEnabled,
        bool hasParallaxDepth,
        bool hasParallaxSteps,
        bool hasAlbedoSaturation,
        bool hasRoughnessInputMin,
        bool hasRoughnessInputMax,
        bool hasRoughnessOutputMin,
        bool hasRoughnessOutputMax)
    {
        if (incoming is null)
            return null;
        var restored = existingLocal?.Clone() ?? new ModelMaterialSettings();
        restored.Name = incoming.Name;
        restored.SourceAssetId = incoming.SourceAssetId;
        restored.SourceAssetRevision = incoming.SourceAssetRevision;
        restored.SourceProviderId = incoming.SourceProviderId;
        restored.IsMaterialAssetSpecimen = incoming.IsMaterialAssetSpecimen;
        restored.ForceOpaque = incoming.ForceOpaque;
        if (hasParallaxOcclusionEnabled) restored.ParallaxOcclusionEnabled = incoming.ParallaxOcclusionEnabled;
        if (hasParallaxDepth) restored.ParallaxDepth = incoming.ParallaxDepth;
        if (hasParallaxSteps) restored.ParallaxSteps = incoming.ParallaxSteps;
        if (hasAlbedoSaturation) restored.AlbedoSaturation = incoming.AlbedoSaturation;
        if (hasRoughnessInputMin) restored.RoughnessInputMin = incoming.RoughnessInputMin;
        if (hasRoughnessInputMax) restored.RoughnessInputMax = incoming.RoughnessInputMax;
        if (hasRoughnessOutputMin) restored.RoughnessOutputMin = incoming.RoughnessOutputMin;
        if (hasRoughnessOutputMax) restored.RoughnessOutputMax = incoming.RoughnessOutputMax;
        ResetInvalidSurfaceResponse(restored);
        return restored;
    }

    /// <summary>An out-of-bounds surface response falls back to the identity response as a whole.</summary>
    private static void ResetInvalidSurfaceResponse(ModelMaterialSettings material)
    {
        if (material.HasValidSurfaceResponse())
            return;
        var identity = new ModelMaterialSettings();
        material.AlbedoSaturation = identity.AlbedoSaturation;
        material.RoughnessInputMin = identity.RoughnessInputMin;
        material.RoughnessInputMax = identity.RoughnessInputMax;
        material.RoughnessOutputMin = identity.RoughnessOutputMin;
        material.RoughnessOutputMax = identity.RoughnessOutputMax;
    }
}
