/*
 * Fixed-size package header: an 8-byte magic, then version and flags, then offset/length pairs for
 * the metadata, board, catalog and blob sections, written little-endian by BinaryWriter. Write
 * always emits the current magic. TryRead accepts the current magic and two older ones and leaves
 * version checks to the caller.
 */
namespace InRef.Services.Package;

internal sealed class InRefPackageHeader
{
    public int PackageVersion { get; set; } = InRefPackageConstants.PackageVersion;
    public InRefPackageHeaderFlags Flags { get; set; }

    public bool IsEncryptedPayloadPackage => (Flags & InRefPackageHeaderFlags.EncryptedPayloads) != 0;

    public long MetadataOffset { get; set; }
    public long MetadataLength { get; set; }
    public long BoardOffset { get; set; }
    public long BoardLength { get; set; }
    public long CatalogOffset { get; set; }
    public long CatalogLength { get; set; }
    public long BlobOffset { get; set; }
    public long BlobLength { get; set; }

    /// <summary>
    /// Writes at the stream's current position, so callers must place the stream at 0 first. The
    /// stream is left open afterward.
    /// </summary>
    public void Write(Stream stream)
    {
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(InRefPackageConstants.Magic);
        writer.Write(PackageVersion);
        writer.Write((int)Flags);
        writer.Write(MetadataOffset);
        writer.Write(MetadataLength);
        writer.Write(BoardOffset);
        writer.Write(BoardLength);
        writer.Write(CatalogOffset);
        writer.Write(CatalogLength);
        writer.Write(BlobOffset);
        writer.Write(BlobLength);
    }

    /// <summary>
    /// Returns false, with header null, for a stream shorter than HeaderSize or an unknown magic.
    /// Otherwise it reads from position 0, so the stream must be seekable. Flags are cast without
    /// checking for unknown bits, and PackageVersion is not range-checked here.
    /// </summary>
    public static bool TryRead(Stream stream, out InRefPackageHeader? header)
    {
        header = null;
        if (stream.Length < InRefPackageConstants.HeaderSize)
        {
            return false;
        }

        stream.Position = 0;
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadBytes(InRefPackageConstants.Magic.Length);
        if (magic.Length != InRefPackageConstants.Magic.Length)
        {
            return false;
        }

        if (!MatchesMagic(magic))
        {
            return false;
        }

        header = new InRefPackageHeader
        {
            PackageVersion = reader.ReadInt32(),
            Flags = (InRefPackageHeaderFlags)reader.ReadInt32(),
            MetadataOffset = reader.ReadInt64(),
            MetadataLength = reader.ReadInt64(),
            BoardOffset = reader.ReadInt64(),
            BoardLength = reader.ReadInt64(),
            CatalogOffset = reader.ReadInt64(),
            CatalogLength = reader.ReadInt64(),
            BlobOffset = reader.ReadInt64(),
            BlobLength = reader.ReadInt64()
        };
        return true;
    }

    private static bool MatchesMagic(byte[] magic)
    {
        return magic.SequenceEqual(InRefPackageConstants.Magic) ||
               magic.SequenceEqual(InRefPackageConstants.LegacyMagicV5) ||
               magic.SequenceEqual(InRefPackageConstants.LegacyMagicV4);
    }
}
