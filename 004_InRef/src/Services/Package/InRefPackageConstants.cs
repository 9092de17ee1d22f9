/*
 * Fixed values of the package file format: the file extension, 8-byte magic markers for the
 * current and two older headers and for checkpoint trailers, the current version and section
 * sizes.
 */
namespace InRef.Services.Package;

internal static class InRefPackageConstants
{
    public const string Extension = ".inref";
    public static readonly byte[] Magic = "IRPACK6\0"u8.ToArray();
    public static readonly byte[] LegacyMagicV5 = "IRPACK5\0"u8.ToArray();
    public static readonly byte[] LegacyMagicV4 = "IRPACK4\0"u8.ToArray();
    public static readonly byte[] CheckpointTrailerMagic = "IRCPNT6\0"u8.ToArray();
    public static readonly byte[] LegacyCheckpointTrailerMagicV5 = "IRCPNT5\0"u8.ToArray();
    public const int PackageVersion = 6;
    /// <summary>
    /// Magic (8) plus version and flags (4 each) plus eight longs (64) gives 80 bytes, the layout
    /// InRefPackageHeader.Write produces.
    /// </summary>
    public const int HeaderSize = 8 + sizeof(int) + sizeof(int) + (sizeof(long) * 8);
    public const int CheckpointTrailerSize = 88;
}
