/*
 * Package-level settings stored in the metadata section. The defaults stamp the current version,
 * the construction time in UTC and a new 32-hex-digit id. Encryption state is IsEncrypted plus an
 * optional crypto header.
 */
using InRef.Services.Crypto;

namespace InRef.Services.Package;

internal sealed class InRefPackageMetadata
{
    public string Format { get; set; } = "InRef";
    public int PackageVersion { get; set; } = InRefPackageConstants.PackageVersion;
    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    public string PackageId { get; set; } = Guid.NewGuid().ToString("N");
    public InRefPackageSaveKind SaveKind { get; set; }
    public string? BasePackagePath { get; set; }
    public string? BasePackageId { get; set; }
    public int CheckpointCount { get; set; }
    public long? ActiveCheckpointTrailerOffset { get; set; }
    public bool IsEncrypted { get; set; }
    public string? EncryptionScope { get; set; }
    public InRefCryptoHeader? Crypto { get; set; }
}
