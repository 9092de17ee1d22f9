using System.Windows.Media.Imaging;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// What a board material card is built from: the shared material-ball sphere model and the
/// published material-ball thumbnail, each with its bytes and content hash.
/// </summary>
internal sealed record BoardReadyMaterialAssetTemplate(
    string SphereSourcePath,
    byte[] SphereSourceBytes,
    string SphereContentHash,
    string PreviewPath,
    byte[] PreviewBytes,
    string PreviewContentHash,
    int PreviewPixelWidth,
    int PreviewPixelHeight,
    BitmapSource PreviewBitmap);

/// <summary>
/// Counters of BoardReadyMaterialAssetCache: sphere builds, preview loads, cache hits, and the
/// cached previews' count and bytes.
/// </summary>
internal sealed record BoardReadyMaterialAssetCacheDiagnostics(
    int SphereBuilds,
    int PreviewLoads,
    int CacheHits,
    int CachedPreviewCount,
    long CachedPreviewBytes);
