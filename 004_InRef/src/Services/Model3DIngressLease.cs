using System;

namespace InRef.Services;

/// <summary>
/// Stable staged copy plus lifetime guard for MODEL_3D URL ingress. A translated OBJ may reference
/// MTL/texture siblings, so its whole ingress directory is leased and deleted when the lease is disposed.
/// </summary>
internal sealed class Model3DIngressLease : IDisposable
{
    internal Model3DIngressLease(
        string originalPath,
        string stagedPath,
        string stagingRoot,
        long stagedBytes,
        Model3DIngressPolicy.ObjIngressPlan objPlan)
    {
        OriginalPath = originalPath;
        StagedPath = stagedPath;
        StagingRoot = stagingRoot;
        StagedBytes = stagedBytes;
        ObjPlan = objPlan;
    }

    internal string OriginalPath { get; }
    internal string StagedPath { get; }
    internal string StagingRoot { get; }
    internal long StagedBytes { get; }
    internal Model3DIngressPolicy.ObjIngressPlan ObjPlan { get; }

    /// <summary>
    /// Deletes the whole staging root, not only the staged file, so companion files staged beside
    /// it go too; the staged path is not usable after this.
    /// </summary>
    public void Dispose()
    {
        Model3DIngressPolicy.TryDeleteStagingDirectory(StagingRoot);
    }
}
