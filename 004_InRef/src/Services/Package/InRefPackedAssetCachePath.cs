/*
 * Produces the cache file path for a packed asset: the file name is the lowercase hex SHA-256 of
 * the asset id and content hash joined by a newline, followed by a sanitized extension, and the
 * file sits directly under the given root. The root is made absolute and created on disk before
 * the name is built. The combined path must then start with the root plus a separator, or an
 * exception is thrown. The extension goes through NormalizeExtension, which falls back to the
 * caller's default and then to ".bin" when the value is not a short run of ASCII letters and
 * digits.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using InRef.Models.Assets;

namespace InRef.Services.Package
{
    /// <summary>
    /// Builds cache file paths for packed assets and makes sure they stay
    /// inside the managed cache root.
    /// </summary>
    internal static class InRefPackedAssetCachePath
    {
        /// <summary>
        /// The same id and hash always give the same name, so a later call finds a file written
        /// earlier; a null id or hash counts as an empty string.
        /// </summary>
        public static string Build(
            string root,
            PackedAssetRecord asset,
            string fallbackExtension = ".bin")
        {
            if (asset == null) throw new ArgumentNullException(nameof(asset));

            var fullRoot = Path.GetFullPath(root);
            Directory.CreateDirectory(fullRoot);

            var extension = NormalizeExtension(asset.Extension, fallbackExtension);
            var fileName  = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    (asset.PackedAssetId ?? string.Empty) + "\n" +
                    (asset.ContentHash ?? string.Empty))))
                .ToLowerInvariant() + extension;

            // The hash name holds only hex digits and a dot, so the prefix check below catches a
            // root that resolves somewhere unexpected rather than a crafted name.
            var cachePath  = Path.GetFullPath(Path.Combine(fullRoot, fileName));
            var rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                             Path.DirectorySeparatorChar;

            if (!cachePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The packed-media cache path escaped its managed root.");

            return cachePath;
        }

        private static string NormalizeExtension(string extension, string fallbackExtension)
        {
            // Example: " MP4" is trimmed to "MP4", gets a leading dot, passes IsSafeExtension and
            // is returned as ".mp4"; "tar.gz" becomes ".tar.gz" and fails because of the inner
            // dot.
            var normalized = (extension ?? string.Empty).Trim();
            if (!normalized.StartsWith(".", StringComparison.Ordinal))
                normalized = "." + normalized;

            if (!IsSafeExtension(normalized))
                normalized = fallbackExtension;

            // The fallback is normalized the same way, so "png" works as well as ".png"; if the
            // fallback is also rejected, ".bin" is returned.
            if (!normalized.StartsWith(".", StringComparison.Ordinal))
                normalized = "." + normalized;

            if (!IsSafeExtension(normalized))
                return ".bin";

            return normalized.ToLowerInvariant();
        }

        private static bool IsSafeExtension(string extension)
        {
            // Lengths 2 to 12 allow the dot plus 1 to 11 characters. The loop starts at index 1
            // because the caller has already ensured index 0 is the dot, and only ASCII letters
            // and digits are accepted.
            if (extension.Length < 2 || extension.Length > 12)
                return false;

            for (int i = 1; i < extension.Length; i++)
            {
                char ch = extension[i];
                bool isLetterOrDigit =
                    (ch >= 'a' && ch <= 'z') ||
                    (ch >= 'A' && ch <= 'Z') ||
                    (ch >= '0' && ch <= '9');

                if (!isLetterOrDigit)
                    return false;
            }

            return true;
        }
    }
}
