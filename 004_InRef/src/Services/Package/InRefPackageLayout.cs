/*
 * Offset/length pairs for the four package sections: the header's fields without magic, version or
 * flags.
 */
namespace InRef.Services.Package;

internal sealed class InRefPackageLayout
{
    public long MetadataOffset { get; set; }
    public long MetadataLength { get; set; }
    public long BoardOffset { get; set; }
    public long BoardLength { get; set; }
    public long CatalogOffset { get; set; }
    public long CatalogLength { get; set; }
    public long BlobOffset { get; set; }
    public long BlobLength { get; set; }
}
