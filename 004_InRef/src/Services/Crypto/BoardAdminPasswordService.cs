/*
 * Creates, checks and verifies the board admin password verifier, and converts protected-setting
 * scope flags to and from persisted names. CreateVerifierDocument validates the password with
 * PasswordPolicy, then stores a fresh salt, the iteration count and a purpose-bound verifier from
 * PasswordVerifierService. VerifyPassword recomputes that verifier with the same purpose string.
 * The scope helpers mask values to All and, when writing, always include SecuritySettings.
 */
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services.Crypto;

public static class BoardAdminPasswordService
{
    public const string SupportedAlgorithm = "PBKDF2-SHA256";
    public const int DefaultPbkdf2Iterations = 600_000;

    /// <summary>
    /// Included in the verifier's HMAC message, so a verifier made for another purpose fails here
    /// even with the same password, salt and iterations.
    /// </summary>
    private const string VerifierPurpose = "InRefBoardAdminVerifier";

    public static BoardAdminPasswordVerifierDocument CreateVerifierDocument(string password)
    {
        PasswordPolicy.EnsureValidNewPassword(password, nameof(password));

        // Salt and iterations are set first because the hash is computed from the values stored in
        // the document.
        var document = new BoardAdminPasswordVerifierDocument
        {
            Algorithm = SupportedAlgorithm,
            Iterations = DefaultPbkdf2Iterations,
            SaltBase64 = PasswordVerifierService.CreateSaltBase64()
        };
        document.HashBase64 = PasswordVerifierService.CreatePurposeVerifierBase64(
            password,
            document.SaltBase64,
            document.Iterations,
            VerifierPurpose);
        return document;
    }

    /// <summary>
    /// Structural check only: exact algorithm name, iterations from 10,000 to 2,000,000, salt
    /// decoding to 8 to 64 bytes, and hash decoding to exactly 32 bytes. No password is tested.
    /// </summary>
    public static bool HasPasswordVerifier(BoardAdminPasswordVerifierDocument? verifier)
    {
        if (verifier == null)
        {
            return false;
        }

        return string.Equals(verifier.Algorithm, SupportedAlgorithm, StringComparison.Ordinal)
               && PasswordVerifierService.IsSupportedIterationCount(verifier.Iterations)
               && PasswordVerifierService.IsValidSaltBase64(verifier.SaltBase64)
               && PasswordVerifierService.IsValidPurposeVerifierBase64(verifier.HashBase64);
    }

    /// <summary>
    /// Returns false for a null or malformed verifier or an empty password, without throwing.
    /// </summary>
    public static bool VerifyPassword(BoardAdminPasswordVerifierDocument? verifier, string? password)
    {
        if (!HasPasswordVerifier(verifier) || string.IsNullOrEmpty(password))
        {
            return false;
        }

        return PasswordVerifierService.VerifyPurposeVerifierBase64(
            verifier!.HashBase64,
            password,
            verifier.SaltBase64,
            verifier.Iterations,
            VerifierPurpose);
    }

    public static bool TryValidateNewPassword(string? password, out string error)
    {
        return PasswordPolicy.TryValidateNewPassword(password, out error);
    }

    /// <summary>
    /// Unknown bits are dropped, an empty scope means all, and SecuritySettings is always added;
    /// for example, Watermark alone becomes Watermark plus SecuritySettings.
    /// </summary>
    public static BoardProtectedSettingScope NormalizeProtectedScopes(BoardProtectedSettingScope scope)
    {
        scope &= BoardProtectedSettingScope.All;
        if (scope == BoardProtectedSettingScope.None)
        {
            return BoardProtectedSettingScope.All;
        }

        return scope | BoardProtectedSettingScope.SecuritySettings;
    }

    /// <summary>
    /// A null list gives None. Each name is parsed and ORed in, and the result is masked to All;
    /// unlike writing, SecuritySettings is not added.
    /// </summary>
    public static BoardProtectedSettingScope ReadProtectedScopes(
        IEnumerable<string?>? persistedScopes)
    {
        var scope = BoardProtectedSettingScope.None;
        if (persistedScopes == null)
        {
            return scope;
        }

        foreach (var persistedScope in persistedScopes)
        {
            scope |= BoardProtectedSettingScopeNames.Parse(persistedScope);
        }

        return scope & BoardProtectedSettingScope.All;
    }

    /// <summary>
    /// Writing normalizes first, so None becomes all three names. Names are emitted in a fixed
    /// order: HeadingWarning, Watermark, SecuritySettings.
    /// </summary>
    public static IReadOnlyList<string> WriteProtectedScopes(
        BoardProtectedSettingScope scope)
    {
        scope = NormalizeProtectedScopes(scope);

        var names = new List<string>(3);
        if ((scope & BoardProtectedSettingScope.HeadingWarning) != 0)
        {
            names.Add(BoardProtectedSettingScopeNames.ToPersistedName(
                BoardProtectedSettingScope.HeadingWarning));
        }

        if ((scope & BoardProtectedSettingScope.Watermark) != 0)
        {
            names.Add(BoardProtectedSettingScopeNames.ToPersistedName(
                BoardProtectedSettingScope.Watermark));
        }

        if ((scope & BoardProtectedSettingScope.SecuritySettings) != 0)
        {
            names.Add(BoardProtectedSettingScopeNames.ToPersistedName(
                BoardProtectedSettingScope.SecuritySettings));
        }

        return names;
    }
}
