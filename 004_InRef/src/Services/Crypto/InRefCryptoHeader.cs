/*
 * Serializable header describing how a package is encrypted: cipher, key derivation, iteration
 * count, nonce and tag sizes, salt and password verifier. IsConfigured is computed by
 * InRefPackageKeyService and kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace InRef.Services.Crypto;

internal sealed class InRefCryptoHeader
{
    [JsonIgnore]
    public bool IsConfigured => InRefPackageKeyService.IsSupportedHeader(this);

    public string Algorithm { get; set; } = "AES-256-GCM";

    public string KdfAlgorithm { get; set; } = "PBKDF2-SHA256";

    public int KdfIterations { get; set; } = 600_000;

    public int NonceSize { get; set; } = 12;

    public int TagSize { get; set; } = 16;

    public string SaltBase64 { get; set; } = string.Empty;

    public string PasswordVerifierBase64 { get; set; } = string.Empty;
}
