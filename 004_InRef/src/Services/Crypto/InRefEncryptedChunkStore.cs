/*
 * Encrypts and decrypts one byte block with AES-GCM and packs the result as a 12-byte nonce, then
 * a 16-byte tag, then ciphertext of the same length as the plaintext. The purpose string is bound
 * in as associated data, so a block decrypts only with the purpose it was sealed under. Empty
 * input maps to empty output in both directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InRef.Services.Crypto
{
    internal static class InRefEncryptedChunkStore
    {
        /// <summary>
        /// Both values are part of the packed layout and are checked against package headers
        /// elsewhere, so changing them breaks existing data.
        /// </summary>
        public const int NonceSize = 12;
        public const int TagSize = 16;

        public static byte[] EncryptChunk(byte[] plaintext, byte[] key, string purpose)
        {
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
            if (key == null || key.Length == 0) throw new ArgumentException("Encryption key is required.", nameof(key));
            // An empty plaintext yields an empty payload with no nonce or tag, and DecryptChunk
            // maps an empty payload back to empty plaintext.
            if (plaintext.Length == 0) return Array.Empty<byte>();

            // A fresh random nonce for each call keeps two encryptions under the same key from
            // sharing a nonce.
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] ciphertext = new byte[plaintext.Length];
            byte[] tag = new byte[TagSize];
            byte[] associatedData = BuildAdditionalData(purpose);

            // AesGcm accepts only 16-, 24- or 32-byte keys; other non-empty key lengths make this
            // constructor throw.
            using (var gcm = new AesGcm(key, TagSize))
            {
                gcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
            }

            // For example, a 100-byte plaintext gives 12 + 16 + 100 = 128 bytes.
            byte[] payload = new byte[NonceSize + TagSize + ciphertext.Length];
            Buffer.BlockCopy(nonce, 0, payload, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, payload, nonce.Length, tag.Length);
            Buffer.BlockCopy(ciphertext, 0, payload, nonce.Length + tag.Length, ciphertext.Length);
            return payload;
        }

        public static byte[] DecryptChunk(byte[] payload, byte[] key, string purpose)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (key == null || key.Length == 0) throw new ArgumentException("Encryption key is required.", nameof(key));
            if (payload.Length == 0) return Array.Empty<byte>();
            // Any non-empty payload shorter than 28 bytes cannot hold a nonce and tag.
            if (payload.Length < NonceSize + TagSize) throw new InvalidDataException("Encrypted payload is truncated.");

            byte[] nonce = new byte[NonceSize];
            byte[] tag = new byte[TagSize];
            byte[] ciphertext = new byte[payload.Length - NonceSize - TagSize];
            Buffer.BlockCopy(payload, 0, nonce, 0, nonce.Length);
            Buffer.BlockCopy(payload, nonce.Length, tag, 0, tag.Length);
            Buffer.BlockCopy(payload, nonce.Length + tag.Length, ciphertext, 0, ciphertext.Length);

            byte[] plaintext = new byte[ciphertext.Length];
            byte[] associatedData = BuildAdditionalData(purpose);
            try
            {
                using var gcm = new AesGcm(key, TagSize);
                gcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
                return plaintext;
            }
            catch (CryptographicException ex)
            {
                // A wrong key, a different purpose and altered bytes all fail the tag check the
                // same way, so they surface as one data error.
                throw new InvalidDataException("Encrypted package data could not be decrypted. The password may be incorrect or the file may be damaged.", ex);
            }
        }

        private static byte[] BuildAdditionalData(string purpose)
        {
            // A null or whitespace purpose becomes "generic" and others are trimmed, so purposes
            // that differ only in surrounding whitespace produce the same associated data.
            string normalizedPurpose = string.IsNullOrWhiteSpace(purpose) ? "generic" : purpose.Trim();
            return Encoding.UTF8.GetBytes("InRefPacked|" + normalizedPurpose);
        }
    }
}
