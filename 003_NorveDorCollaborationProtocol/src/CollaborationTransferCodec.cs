/*
 * Turns a serialized JSON payload into a transfer. Encode compresses it with Brotli or keeps it as
 * is, and records its length and lowercase SHA-256 hex digest. GetChunkByteCount and GetChunkCount
 * size the pieces for a frame limit, and EncodeChunk renders each piece as base64. The receiver
 * reverses this: DecodeChunk handles each piece, then Decode checks the descriptor, the encoded
 * length, the decompressed length and the digest, and DeserializePayload turns the verified bytes
 * into a message.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace InRef.Collaboration.Protocol;

/// <summary>
/// Bytes is what goes on the wire. PayloadLength and PayloadSha256 describe the original payload,
/// so Decode can verify it after decoding.
/// </summary>
public sealed record CollaborationEncodedPayload(
    byte[] Bytes,
    int PayloadLength,
    string PayloadSha256);

/// <summary>
/// Encodes collaboration JSON envelopes for chunked WebSocket transfer
/// without interpreting the board state inside them.
/// </summary>
public static class CollaborationTransferCodec
{
    private const int CopyBufferBytes = 131_072;

    public static CollaborationEncodedPayload Encode(
        ReadOnlySpan<byte> payload,
        int maximumPayloadBytes,
        string encoding = CollaborationTransferEncodings.Brotli)
    {
        if (payload.Length <= 0 || payload.Length > maximumPayloadBytes) {
            throw new InvalidDataException("The collaboration payload must contain 1 through " +
                maximumPayloadBytes + " bytes.");
        }

        byte[] encoded;
        if (string.Equals(
            encoding,
            CollaborationTransferEncodings.Identity,
            StringComparison.Ordinal)) {
            encoded = payload.ToArray();
        } else if (string.Equals(
            encoding,
            CollaborationTransferEncodings.Brotli,
            StringComparison.Ordinal)) {
            using var compressed = new MemoryStream();
            // The inner using disposes the Brotli stream before ToArray, which flushes its final
            // block. leaveOpen keeps the MemoryStream readable afterwards.
            using (var brotli = new BrotliStream(
                compressed,
                CompressionLevel.Fastest,
                leaveOpen: true)) {
                brotli.Write(payload);
            }
            encoded = compressed.ToArray();
        } else {
            throw new InvalidDataException("The collaboration transfer encoding is not supported.");
        }

        // The digest is taken over the uncompressed input, so it matches what Decode recomputes
        // after decompression.
        return new CollaborationEncodedPayload(
            encoded,
            payload.Length,
            Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant());
    }

    public static byte[] Decode(
        ReadOnlySpan<byte> encoded,
        string encoding,
        int expectedEncodedLength,
        int expectedPayloadLength,
        string expectedPayloadSha256,
        int maximumPayloadBytes)
    {
        // Validation runs first, so an unsupported encoding never reaches the else branch below,
        // which therefore only handles Brotli.
        ValidateDescriptor(
            encoding,
            expectedEncodedLength,
            expectedPayloadLength,
            expectedPayloadSha256,
            maximumPayloadBytes);

        if (encoded.Length != expectedEncodedLength) {
            throw new InvalidDataException(
                "The collaboration transfer encoded length does not match its descriptor.");
        }

        byte[] payload;
        if (string.Equals(
            encoding,
            CollaborationTransferEncodings.Identity,
            StringComparison.Ordinal)) {
            payload = encoded.ToArray();
        } else {
            using var compressed = new MemoryStream(encoded.ToArray(), writable: false);
            using var brotli = new BrotliStream(
                compressed,
                CompressionMode.Decompress,
                leaveOpen: false);
            // Initial capacity is the smaller of the declared length and 131,072 bytes, so a large
            // declared length alone does not allocate a large buffer up front.
            using var decoded = new MemoryStream(Math.Min(
                expectedPayloadLength,
                CopyBufferBytes));
            var buffer = new byte[CopyBufferBytes];
            var total = 0;
            try {
                while (true) {
                    var read = brotli.Read(buffer, 0, buffer.Length);
                    if (read == 0) {
                        break;
                    }

                    // Each read is counted before it is kept, so decompression stops as soon as
                    // output passes the declared length or the maximum. checked turns an int
                    // overflow into an exception.
                    total = checked(total + read);
                    if (total > expectedPayloadLength || total > maximumPayloadBytes) {
                        throw new InvalidDataException(
                            "The decompressed collaboration payload exceeds its declared length.");
                    }
                    decoded.Write(buffer, 0, read);
                }
            } catch (InvalidOperationException ex) {
                throw new InvalidDataException(
                    "The collaboration transfer compressed payload is invalid.",
                    ex);
            }

            // Output shorter than declared is caught here; longer output was already stopped
            // inside the loop.
            if (total != expectedPayloadLength) {
                throw new InvalidDataException(
                    "The decompressed collaboration payload length does not match its descriptor.");
            }
            payload = decoded.ToArray();
        }

        // Compares against the lowercase hex form that Encode produces. ValidateDescriptor has
        // already required that form, so an uppercase digest never gets this far.
        var digest = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        if (!string.Equals(digest, expectedPayloadSha256, StringComparison.Ordinal)) {
            throw new InvalidDataException(
                "The collaboration payload digest does not match its descriptor.");
        }
        return payload;
    }

    public static void ValidateDescriptor(
        string encoding,
        int encodedLength,
        int payloadLength,
        string payloadSha256,
        int maximumPayloadBytes)
    {
        if (!CollaborationTransferEncodings.IsSupported(encoding)) {
            throw new InvalidDataException(
                "The collaboration transfer encoding is not supported.");
        }
        if (payloadLength <= 0 || payloadLength > maximumPayloadBytes) {
            throw new InvalidDataException(
                "The collaboration transfer payload length is outside the allowed range.");
        }
        // The encoded size may exceed the payload limit by up to 1,048,576 bytes, since Brotli
        // output can be larger than its input. With the 16,777,216-byte limit, the cap is
        // 17,825,792.
        if (encodedLength <= 0 || encodedLength > maximumPayloadBytes + 1024 * 1024) {
            throw new InvalidDataException(
                "The collaboration transfer encoded length is outside the allowed range.");
        }
        if (string.Equals(
            encoding,
            CollaborationTransferEncodings.Identity,
            StringComparison.Ordinal) &&
            encodedLength != payloadLength) {
            throw new InvalidDataException(
                "An identity transfer must have matching encoded and payload lengths.");
        }
        if (!IsSha256(payloadSha256)) {
            throw new InvalidDataException(
                "The collaboration transfer requires a lowercase SHA-256 digest.");
        }
    }

    public static int GetChunkByteCount(int maximumFrameBytes)
    {
        if (maximumFrameBytes < 4096) {
            throw new ArgumentOutOfRangeException(nameof(maximumFrameBytes));
        }

        // Leave room for JSON framing.
        var framePayload = maximumFrameBytes - 4096;
        // Base64 turns 3 bytes into 4 characters, so only three quarters of the remaining room
        // carries raw bytes. With a 262,144-byte frame: 262,144 - 4,096 = 258,048, and times 3
        // over 4 gives 193,536 bytes per chunk. At the 4,096 minimum, the floor of 768 applies.
        return Math.Max(768, checked(framePayload * 3) / 4);
    }

    public static int GetChunkCount(int encodedLength, int chunkByteCount)
    {
        if (encodedLength <= 0 || chunkByteCount <= 0) {
            throw new ArgumentOutOfRangeException();
        }

        // This is ceiling division. For example, 500,000 encoded bytes in 193,536-byte chunks
        // gives (500,000 + 193,535) / 193,536 = 3 chunks.
        var count = checked(encodedLength + chunkByteCount - 1) / chunkByteCount;
        if (count <= 0 || count > CollaborationProtocol.MaximumTransferChunkCount) {
            throw new InvalidDataException(
                "The collaboration transfer requires too many chunks.");
        }
        return count;
    }

    public static string EncodeChunk(byte[] encoded, int index, int chunkByteCount)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        // The checked multiplication throws on overflow before the range test. The last chunk is
        // shorter: index 2 of a 500,000-byte array at 193,536 per chunk starts at 387,072 and
        // takes 112,928 bytes.
        var start = checked(index * chunkByteCount);
        if (index < 0 || start >= encoded.Length) {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        var length = Math.Min(chunkByteCount, encoded.Length - start);
        return Convert.ToBase64String(encoded, start, length);
    }

    public static byte[] DecodeChunk(string data)
    {
        // EncodeChunk never produces an empty string, so an empty chunk is rejected.
        if (string.IsNullOrEmpty(data)) {
            throw new InvalidDataException("A collaboration transfer chunk cannot be empty.");
        }
        try {
            return Convert.FromBase64String(data);
        } catch (FormatException ex) {
            throw new InvalidDataException(
                "A collaboration transfer chunk is not valid base64.",
                ex);
        }
    }

    public static T DeserializePayload<T>(byte[] payload) where T : class
    {
        var value = JsonSerializer.Deserialize<T>(
            payload,
            CollaborationProtocolJson.Options);
        // A JSON literal null deserializes to null and is rejected here, so a caller that gets a
        // return value always has an instance.
        return value ?? throw new InvalidDataException(
            "The collaboration transfer payload was empty.");
    }

    public static bool IsSha256(string? value)
    {
        if (value is null || value.Length != 64) {
            return false;
        }

        foreach (var character in value) {
            // Only lowercase hex is accepted, matching the ToLowerInvariant form that Encode and
            // Decode produce.
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) {
                return false;
            }
        }
        return true;
    }
}
