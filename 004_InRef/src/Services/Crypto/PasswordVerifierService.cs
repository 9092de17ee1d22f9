/*
 * Creates and checks password verifiers. A random base64 salt and PBKDF2-SHA256 give a 32-byte
 * key, which keys an HMAC-SHA256 over the purpose, salt text and iteration count. Stored inputs
 * are bounded: iterations from 10,000 to 2,000,000, salt from 8 to 64 decoded bytes, verifier
 * exactly 32 bytes. Verification returns false instead of throwing on bad input and compares in
 * fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace InRef.Services.Crypto;

internal static class PasswordVerifierService
{
    public const int MinimumAcceptedPbkdf2Iterations = 10_000;
    public const int MaximumAcceptedPbkdf2Iterations = 2_000_000;
    public const int MinimumSaltLengthBytes = 8;
    public const int MaximumSaltLengthBytes = 64;
    public const int PurposeVerifierLengthBytes = 32;

    /// <summary>
    /// The requested size is clamped: 4 becomes 8 and 100 becomes 64. The default of 16 bytes
    /// encodes to 24 base64 characters.
    /// </summary>
    public static string CreateSaltBase64(int byteCount = 16)
    {
        var normalizedByteCount = Math.Clamp(
            byteCount,
            MinimumSaltLengthBytes,
            MaximumSaltLengthBytes);
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(normalizedByteCount));
    }

    public static bool IsSupportedIterationCount(int iterations)
    {
        return iterations >= MinimumAcceptedPbkdf2Iterations
               && iterations <= MaximumAcceptedPbkdf2Iterations;
    }

    public static bool IsValidSaltBase64(string? saltBase64)
    {
        return TryDecodeBase64(
            saltBase64,
            MinimumSaltLengthBytes,
            MaximumSaltLengthBytes,
            out _);
    }

    public static bool IsValidPurposeVerifierBase64(string? verifierBase64)
    {
        return TryDecodeBase64(
            verifierBase64,
            PurposeVerifierLengthBytes,
            PurposeVerifierLengthBytes,
            out _);
    }

    public static byte[] DerivePbkdf2Sha256Key(
        string password,
        string saltBase64,
        int iterations,
        int keyLengthBytes = 32)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("A password is required.", nameof(password));
        }

        if (!IsSupportedIterationCount(iterations))
        {
            throw new ArgumentOutOfRangeException(
                nameof(iterations),
                $"PBKDF2 iterations must be between {MinimumAcceptedPbkdf2Iterations:N0} and {MaximumAcceptedPbkdf2Iterations:N0}.");
        }

        if (!TryDecodeBase64(
                saltBase64,
                MinimumSaltLengthBytes,
                MaximumSaltLengthBytes,
                out var salt))
        {
            throw new ArgumentException("The verifier salt is missing or invalid.", nameof(saltBase64));
        }

        // The derived key must be 16 to 64 bytes; the upper bound is the same constant as the salt
        // maximum.
        if (keyLengthBytes is < 16 or > MaximumSaltLengthBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(keyLengthBytes),
                "Derived keys must be between 16 and 64 bytes.");
        }

        return Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            keyLengthBytes);
    }

    public static byte[] CreatePurposeVerifierBytes(
        string password,
        string saltBase64,
        int iterations,
        string purpose)
    {
        if (string.IsNullOrWhiteSpace(purpose))
        {
            throw new ArgumentException("A verifier purpose is required.", nameof(purpose));
        }

        var derivedKey = DerivePbkdf2Sha256Key(
            password,
            saltBase64,
            iterations,
            keyLengthBytes: PurposeVerifierLengthBytes);
        // Binds the result to the purpose, the salt as base64 text, and the iteration count, for
        // example purpose|salt|600000. Changing any stored value changes the verifier even with
        // the same password.
        var message = Encoding.UTF8.GetBytes($"{purpose}|{saltBase64}|{iterations}");

        using var hmac = new HMACSHA256(derivedKey);
        return hmac.ComputeHash(message);
    }

    public static string CreatePurposeVerifierBase64(
        string password,
        string saltBase64,
        int iterations,
        string purpose)
    {
        return Convert.ToBase64String(
            CreatePurposeVerifierBytes(password, saltBase64, iterations, purpose));
    }

    public static bool VerifyPurposeVerifierBase64(
        string? expectedVerifierBase64,
        string? password,
        string? saltBase64,
        int iterations,
        string? purpose)
    {
        // Malformed stored values are rejected up front so they give false rather than an
        // exception; the catch covers anything left.
        if (string.IsNullOrWhiteSpace(expectedVerifierBase64)
            || string.IsNullOrEmpty(password)
            || string.IsNullOrWhiteSpace(purpose)
            || !IsSupportedIterationCount(iterations)
            || !IsValidSaltBase64(saltBase64)
            || !IsValidPurposeVerifierBase64(expectedVerifierBase64))
        {
            return false;
        }

        try
        {
            var expectedBytes = Convert.FromBase64String(expectedVerifierBase64);
            var actualBytes = CreatePurposeVerifierBytes(
                password,
                saltBase64!,
                iterations,
                purpose);
            // FixedTimeEquals takes the same time wherever the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryDecodeBase64(
        string? value,
        int minimumByteCount,
        int maximumByteCount,
        out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(value)
            || minimumByteCount < 0
            || maximumByteCount < minimumByteCount)
        {
            return false;
        }

        // Bound the encoded string before allocating the decoded byte array.
        var maximumEncodedLength = ((long)maximumByteCount + 2) / 3 * 4;
        // For 32 bytes the limit is (32 + 2) / 3 * 4 = 44 characters, and for 64 bytes it is 88.
        // The long cast keeps the sum from overflowing near int.MaxValue.
        if (value.Length > maximumEncodedLength)
        {
            return false;
        }

        try
        {
            bytes = Convert.FromBase64String(value);
            // A string within the length bound can still decode to too few bytes, so the decoded
            // length is checked against both bounds.
            return bytes.Length >= minimumByteCount
                   && bytes.Length <= maximumByteCount;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}
