namespace InRef.Services.Package;

/// <summary>Diagnostics about texture work during model import.</summary>
/// <param name="TexturePayloadReads">Cache misses or bounded/raw source reads while generating model textures.</param>
/// <param name="TexturePayloadBytes">Source payload bytes read by those cache misses.</param>
/// <param name="RetainedTextureHits">Material-LOD planning retains that reused an immutable raster.</param>
/// <param name="HeavyUiThreadOperations">Heavy texture operations performed on the UI thread.</param>
internal readonly record struct InRefModelImportDiagnostics(
    long TexturePayloadReads,
    long TexturePayloadBytes,
    long RetainedTextureHits,
    long HeavyUiThreadOperations);
