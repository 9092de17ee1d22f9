using System.Text.Json.Serialization;

namespace InRef.Models.Assets;

/// <summary>
/// One media blob of a packed board: what it is, where its bytes lie in the package
/// (BlobOffset/BlobLength) and, before it is written, where to read them from (source hints or
/// in-memory bytes). Shared by the board document's PackedAssets table and the package catalog.
/// </summary>
public class PackedAssetRecord
{
    public string PackedAssetId { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public PackedAssetKind Kind { get; set; }
    public string OriginalName { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Seconds, for video and audio.</summary>
    public double? Duration { get; set; }
    public long BlobOffset { get; set; }
    public long BlobLength { get; set; }
    public string? PreviewAssetId { get; set; }
    public string? PosterAssetId { get; set; }

    /// <summary>A local file or a package media source the bytes can be read from when saving.</summary>
    public string? SourcePathHint { get; set; }
    public long? SourceFileSizeHint { get; set; }
    public long? SourceLastWriteTicksHint { get; set; }

    /// <summary>Where the bytes were last materialized on disk; a runtime cache hint only.</summary>
    [JsonIgnore]
    public string? MaterializedPathHint { get; set; }

    /// <summary>Encoded bytes held in memory (pasted or generated media) that take priority over the source.</summary>
    [JsonIgnore]
    public byte[]? TransientEncodedBytes { get; set; }

    /// <summary>Produces the bytes on demand for a record whose content is not yet on disk.</summary>
    [JsonIgnore]
    public Func<byte[]>? LazyMaterializer { get; set; }
}
