/*
 * Wraps one encrypted chunk in a versioned binary envelope. The envelope records the purpose and
 * the plaintext length, so a reader can reject a block of the wrong kind or size before decrypting
 * it. Create writes an 8-byte magic, four little-endian int32 fields (version, purpose length,
 * plaintext length, encrypted length), then the purpose bytes and the chunk. Open checks every
 * field against the caller's expected purpose and size limit, and checks that the byte counts
 * match exactly. Only then does it decrypt, with the same purpose as associated data.
 */
using System;
using System.IO;
using System.Text;

namespace InRef.Services.Crypto
{
    internal static class InRefEncryptedPayloadEnvelope
    {
        private const int EnvelopeVersion = 1;
        private const int MaximumPurposeBytes = 1024;
        /// <summary>
        /// Fixed bytes added to each non-empty chunk: 12 for the nonce and 16 for the tag, 28 in
        /// all.
        /// </summary>
        private const int EncryptedChunkOverheadBytes = InRefEncryptedChunkStore.NonceSize + InRefEncryptedChunkStore.TagSize;
        private static readonly byte[] Magic =
        {
            (byte)'I', (byte)'R', (byte)'E', (byte)'N',
            (byte)'C', (byte)'0', (byte)'1', 0,
        };

        /// <summary>
        /// A null plaintext is treated as empty, which stores an encrypted length of 0 and no chunk
        /// bytes.
        /// </summary>
        public static byte[] Create(byte[] plaintext, byte[] key, string purpose)
        {
            if (plaintext == null) plaintext = Array.Empty<byte>();

            string normalizedPurpose = purpose ?? string.Empty;
            // The character count is checked first because it can never exceed the UTF-8 byte
            // count, so an over-long string fails before being encoded.
            if (normalizedPurpose.Length > MaximumPurposeBytes || Encoding.UTF8.GetByteCount(normalizedPurpose) > MaximumPurposeBytes)
                throw new ArgumentException($"Encrypted payload purposes are limited to {MaximumPurposeBytes} UTF-8 bytes.", nameof(purpose));

            byte[] purposeBytes = Encoding.UTF8.GetBytes(normalizedPurpose);
            // The untrimmed purpose is bound as associated data here, and Open must be given that
            // exact string.
            byte[] encryptedPayload = InRefEncryptedChunkStore.EncryptChunk(plaintext, key, normalizedPurpose);
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
            // Header is 8 + 4 × 4 = 24 bytes. For example, a 1-byte purpose and 100 bytes of
            // plaintext give 24 + 1 + 128 = 153 bytes in total.
            writer.Write(Magic);
            writer.Write(EnvelopeVersion);
            writer.Write(purposeBytes.Length);
            writer.Write(plaintext.Length);
            writer.Write(encryptedPayload.Length);
            if (purposeBytes.Length > 0) writer.Write(purposeBytes);
            if (encryptedPayload.Length > 0) writer.Write(encryptedPayload);
            writer.Flush();
            return output.ToArray();
        }

        /// <summary>
        /// maximumPlaintextBytes lets callers cap the size they accept; it is checked against the
        /// stored length before any ciphertext is read or decrypted.
        /// </summary>
        public static byte[] Open(
            byte[] envelopeBytes,
            byte[] key,
            string expectedPurpose,
            int maximumPlaintextBytes = int.MaxValue)
        {
            if (envelopeBytes == null) throw new ArgumentNullException(nameof(envelopeBytes));
            if (key == null || key.Length == 0) throw new ArgumentException("Encryption key is required.", nameof(key));
            if (maximumPlaintextBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumPlaintextBytes));
            // Anything shorter than the 24-byte header is rejected before reading.
            if (envelopeBytes.Length < Magic.Length + sizeof(int) * 4)
                throw new InvalidDataException("Encrypted payload envelope is truncated.");

            string normalizedExpectedPurpose = expectedPurpose ?? string.Empty;
            if (normalizedExpectedPurpose.Length > MaximumPurposeBytes)
                throw new InvalidDataException("Encrypted payload purpose exceeds the safe length limit.");
            if (Encoding.UTF8.GetByteCount(normalizedExpectedPurpose) > MaximumPurposeBytes)
                throw new InvalidDataException("Encrypted payload purpose exceeds the safe UTF-8 length limit.");

            byte[] expectedPurposeBytes = Encoding.UTF8.GetBytes(normalizedExpectedPurpose);
            using var input = new MemoryStream(envelopeBytes, writable: false);
            using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
            if (!MatchesMagic(reader.ReadBytes(Magic.Length)))
                throw new InvalidDataException("Encrypted payload envelope magic is invalid.");

            int version = reader.ReadInt32();
            if (version != EnvelopeVersion)
                throw new InvalidDataException($"Encrypted payload envelope version '{version}' is not supported.");

            int purposeLength = reader.ReadInt32();
            int plaintextLength = reader.ReadInt32();
            int encryptedPayloadLength = reader.ReadInt32();
            if (purposeLength < 0 || plaintextLength < 0 || encryptedPayloadLength < 0)
                throw new InvalidDataException("Encrypted payload envelope has invalid lengths.");
            // The stored purpose length must equal the expected purpose's UTF-8 length, so a block
            // of another kind fails here before its bytes are compared.
            if (purposeLength > MaximumPurposeBytes || purposeLength != expectedPurposeBytes.Length)
                throw new InvalidDataException("Encrypted payload purpose length is invalid.");
            if (plaintextLength > maximumPlaintextBytes)
                throw new InvalidDataException("Encrypted payload plaintext exceeds the safe length limit.");
            // For non-empty data the chunk must be exactly plaintext + 28 bytes. For example, a
            // stored plaintext length of 100 requires 128, and a length of 0 requires 0. The long
            // arithmetic keeps int.MaxValue + 28 from overflowing.
            long maximumEncryptedLength = plaintextLength == 0
                ? 0L
                : (long)maximumPlaintextBytes + EncryptedChunkOverheadBytes;
            long expectedEncryptedLength = plaintextLength == 0
                ? 0L
                : (long)plaintextLength + EncryptedChunkOverheadBytes;
            if (encryptedPayloadLength > maximumEncryptedLength || encryptedPayloadLength != expectedEncryptedLength)
                throw new InvalidDataException("Encrypted payload ciphertext length is invalid.");

            // The bytes left after the header must equal purpose plus chunk exactly, so both
            // truncated and padded envelopes are rejected.
            long remainingBytes = input.Length - input.Position;
            long declaredRemainingBytes = (long)purposeLength + encryptedPayloadLength;
            if (declaredRemainingBytes != remainingBytes)
                throw new InvalidDataException(declaredRemainingBytes > remainingBytes
                    ? "Encrypted payload envelope is truncated."
                    : "Encrypted payload envelope contains trailing data.");

            byte[] purposeBytes = reader.ReadBytes(purposeLength);
            // The byte-for-byte purpose comparison happens before decryption.
            if (purposeBytes.Length != purposeLength || !purposeBytes.AsSpan().SequenceEqual(expectedPurposeBytes))
                throw new InvalidDataException("Encrypted payload purpose does not match the expected block type.");

            byte[] encryptedPayload = encryptedPayloadLength == 0
                ? Array.Empty<byte>()
                : reader.ReadBytes(encryptedPayloadLength);
            if (encryptedPayload.Length != encryptedPayloadLength)
                throw new InvalidDataException("Encrypted payload envelope is truncated.");

            // Decryption uses the expected purpose as associated data, so the chunk authenticates
            // only under the purpose it was created with.
            byte[] plaintext = InRefEncryptedChunkStore.DecryptChunk(encryptedPayload, key, normalizedExpectedPurpose);
            // Guards against a header whose stored plaintext length disagrees with what decryption
            // produced.
            if (plaintext.Length != plaintextLength)
                throw new InvalidDataException("Encrypted payload length does not match the stored plaintext length.");
            return plaintext;
        }

        /// <summary>
        /// Checks only the magic prefix; a true result does not guarantee that Open will succeed.
        /// </summary>
        public static bool LooksLikeEnvelope(ReadOnlySpan<byte> data)
        {
            return data.Length >= Magic.Length && data.Slice(0, Magic.Length).SequenceEqual(Magic);
        }

        private static bool MatchesMagic(byte[] magic)
        {
            if (magic.Length != Magic.Length) return false;
            for (int i = 0; i < magic.Length; i++)
            {
                if (magic[i] != Magic[i]) return false;
            }

            return true;
        }
    }
}
