/*
 * Creates and checks password-based encryption headers for packages, and keeps an in-memory map
 * from package paths to passwords unlocked in this process. CreateHeader stores a random salt, the
 * iteration count and a password verifier. TryUnlockPackage checks a typed password against that
 * verifier and caches it by full path. TryGetSessionKey and TryUnlockWithKnownPasswords then reuse
 * the cached password, verifying it against the header again each time before deriving the 32-byte
 * key. Entries stay in the static map until overwritten or forgotten.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace InRef.Services.Crypto
{
    internal static class InRefPackageKeyService
    {
        /// <summary>
        /// These strings and the iteration count are written into new headers; IsSupportedHeader
        /// rejects any header whose algorithm names differ.
        /// </summary>
        internal const string SupportedEncryptionAlgorithm = "AES-256-GCM";
        internal const string SupportedKdfAlgorithm = "PBKDF2-SHA256";
        internal const int DefaultPbkdf2Iterations = 600000;

        /// <summary>
        /// Keys are full paths compared case-insensitively, so two spellings differing only in
        /// letter case share one cached password.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SessionEntry> SessionPasswords =
            new ConcurrentDictionary<string, SessionEntry>(StringComparer.OrdinalIgnoreCase);

        private sealed class SessionEntry
        {
            public string Password { get; init; } = string.Empty;

            public DateTime UnlockedUtc { get; init; } = DateTime.UtcNow;
        }

        /// <summary>
        /// PasswordPolicy checks the password before anything is built. The header gets a 16-byte
        /// random salt and the default iteration count.
        /// </summary>
        public static InRefCryptoHeader CreateHeader(string password)
        {
            PasswordPolicy.EnsureValidNewPassword(password, nameof(password));

            var header = new InRefCryptoHeader
            {
                Algorithm = SupportedEncryptionAlgorithm,
                KdfAlgorithm = SupportedKdfAlgorithm,
                SaltBase64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
                KdfIterations = DefaultPbkdf2Iterations,
                NonceSize = InRefEncryptedChunkStore.NonceSize,
                TagSize = InRefEncryptedChunkStore.TagSize
            };

            // Only a verifier derived from the password is stored; the password itself is not put
            // in the header.
            byte[] verifier = DeriveVerifier(header, password);
            header.PasswordVerifierBase64 = Convert.ToBase64String(verifier);
            return header;
        }

        /// <summary>
        /// Returns false for unsupported headers, empty passwords and malformed verifier data,
        /// rather than throwing.
        /// </summary>
        public static bool VerifyPassword(InRefCryptoHeader header, string password)
        {
            if (!IsSupportedHeader(header) || string.IsNullOrEmpty(password))
                return false;

            try
            {
                byte[] actual = Convert.FromBase64String(header.PasswordVerifierBase64);
                byte[] expected = DeriveVerifier(header, password);
                // FixedTimeEquals returns false when the lengths differ and otherwise compares all
                // bytes, so the time taken does not depend on where the first mismatch is.
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yields a 32-byte key from the header's salt and iteration count, matching AES-256. It
        /// throws for an unsupported header instead of returning an empty key.
        /// </summary>
        public static byte[] DeriveEncryptionKey(InRefCryptoHeader header, string password)
        {
            if (!IsSupportedHeader(header))
                throw new InvalidDataException("The package encryption header is invalid or uses an unsupported algorithm.");

            return PasswordVerifierService.DerivePbkdf2Sha256Key(
                password,
                header.SaltBase64,
                header.KdfIterations,
                32);
        }

        /// <summary>
        /// A header is usable only when every field matches this service's algorithms and chunk
        /// sizes and passes PasswordVerifierService's checks on iterations, salt and verifier. A
        /// header with a changed nonce or tag size is rejected.
        /// </summary>
        public static bool IsSupportedHeader(InRefCryptoHeader header)
        {
            if (header == null) return false;
            return string.Equals(header.Algorithm, SupportedEncryptionAlgorithm, StringComparison.Ordinal) &&
                   string.Equals(header.KdfAlgorithm, SupportedKdfAlgorithm, StringComparison.Ordinal) &&
                   header.NonceSize == InRefEncryptedChunkStore.NonceSize &&
                   header.TagSize == InRefEncryptedChunkStore.TagSize &&
                   PasswordVerifierService.IsSupportedIterationCount(header.KdfIterations) &&
                   PasswordVerifierService.IsValidSaltBase64(header.SaltBase64) &&
                   PasswordVerifierService.IsValidPurposeVerifierBase64(header.PasswordVerifierBase64);
        }

        /// <summary>
        /// Succeeds only when a cached password exists for the path and still matches this header;
        /// a file re-encrypted under another password will not open with the old entry.
        /// </summary>
        public static bool TryUnlockWithKnownPasswords(string packagePath, InRefCryptoHeader header)
        {
            if (!IsSupportedHeader(header)) return false;
            return TryGetSessionPassword(packagePath, out string password) && VerifyPassword(header, password);
        }

        /// <summary>
        /// Checks run in order: header support, a non-empty password, then the verifier. The
        /// password is cached for the path only after it verifies.
        /// </summary>
        public static bool TryUnlockPackage(string packagePath, InRefCryptoHeader header, string password, out string error)
        {
            if (!IsSupportedHeader(header))
            {
                error = "The package encryption header is missing, invalid, or uses an unsupported algorithm.";
                return false;
            }

            if (string.IsNullOrEmpty(password))
            {
                error = "A password is required to open this package.";
                return false;
            }

            if (!VerifyPassword(header, password))
            {
                error = "The package password is incorrect.";
                return false;
            }

            RememberPasswordForPath(packagePath, password);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// An unusable path normalizes to empty and is treated as having no entry.
        /// </summary>
        public static bool TryGetSessionPassword(string packagePath, out string password)
        {
            password = string.Empty;
            string key = NormalizePath(packagePath);
            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (!SessionPasswords.TryGetValue(key, out SessionEntry entry) || entry == null || string.IsNullOrEmpty(entry.Password))
                return false;

            password = entry.Password;
            return true;
        }

        /// <summary>
        /// Verifies the cached password against the header before deriving. Any failure leaves key
        /// as an empty array and returns false.
        /// </summary>
        public static bool TryGetSessionKey(string packagePath, InRefCryptoHeader header, out byte[] key)
        {
            key = Array.Empty<byte>();
            if (!IsSupportedHeader(header)) return false;
            if (!TryGetSessionPassword(packagePath, out string password)) return false;
            if (!VerifyPassword(header, password)) return false;

            try
            {
                key = DeriveEncryptionKey(header, password);
                return key.Length > 0;
            }
            catch
            {
                key = Array.Empty<byte>();
                return false;
            }
        }

        public static void RememberPasswordForPath(string packagePath, string password)
        {
            string key = NormalizePath(packagePath);
            if (string.IsNullOrWhiteSpace(key))
                return;

            // An empty password removes the entry instead of caching it, so an empty string is
            // never stored.
            if (string.IsNullOrEmpty(password))
            {
                SessionPasswords.TryRemove(key, out _);
                return;
            }

            // Replaces any earlier entry for the same path.
            SessionPasswords[key] = new SessionEntry
            {
                Password = password,
                UnlockedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Copies the cached password of the source path to the destination path; nothing happens
        /// when the source has none.
        /// </summary>
        public static void CopyPasswordAlias(string sourcePath, string destinationPath)
        {
            if (!TryGetSessionPassword(sourcePath, out string password))
                return;

            RememberPasswordForPath(destinationPath, password);
        }

        /// <summary>
        /// Paths that cannot be normalized are ignored.
        /// </summary>
        public static void ForgetPasswordForPath(string packagePath)
        {
            string key = NormalizePath(packagePath);
            if (string.IsNullOrWhiteSpace(key))
                return;

            SessionPasswords.TryRemove(key, out _);
        }

        /// <summary>
        /// The verifier is built by PasswordVerifierService from the password, the header's salt
        /// and iteration count, and a fixed purpose label.
        /// </summary>
        private static byte[] DeriveVerifier(InRefCryptoHeader header, string password)
        {
            return PasswordVerifierService.CreatePurposeVerifierBytes(
                password,
                header.SaltBase64,
                header.KdfIterations,
                "InRefPackageVerifier");
        }

        /// <summary>
        /// Path.GetFullPath resolves relative paths against the current directory, so the same file
        /// reached by different relative spellings maps to one key. Invalid paths map to empty.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
