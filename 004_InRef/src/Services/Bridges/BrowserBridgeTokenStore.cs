/*
 * Keeps the browser bridge pairing token in the Windows credential store and empties the copy once
 * held in user preferences. Resolve prefers a valid stored token, then a valid preferences token,
 * then a fresh one, and writes to the store only when it lacked a valid token. Store writes a
 * given token. Both return the token, whether it is persisted, whether preferences changed (so the
 * caller knows to save them), and any storage error, instead of throwing on storage failure.
 */
using System;
using System.Security.Cryptography;
using InRef.Models;

namespace InRef.Services.Bridges;

/// <summary>
/// BrowserBridgeTokenStore.cs — Moves the browser bridge pairing token to the
/// Windows credential store while retaining JSON preferences only as migration input.
/// </summary>
internal readonly record struct BrowserBridgeTokenResolution(
    string Token,
    bool Persisted,
    bool PreferencesChanged,
    Exception? PersistenceError);

internal sealed class BrowserBridgeCredentialTokenStore
{
    /// <summary>
    /// Fixed credential name. The constructor rejects blank targets.
    /// </summary>
    internal const string DefaultCredentialTarget = "InRef/BrowserBridge/PairingToken/v1";

    private readonly WindowsCredentialSecretStore _credentialStore;
    private readonly string _credentialTarget;
    private readonly Func<string> _generateToken;

    internal BrowserBridgeCredentialTokenStore(
        WindowsCredentialSecretStore? credentialStore = null,
        string credentialTarget = DefaultCredentialTarget,
        Func<string>? generateToken = null)
    {
        _credentialStore = credentialStore ?? new WindowsCredentialSecretStore();
        _credentialTarget = !string.IsNullOrWhiteSpace(credentialTarget)
            ? credentialTarget
            : throw new ArgumentException("A credential target is required.", nameof(credentialTarget));
        // An injected generator's output is still validated before use.
        _generateToken = generateToken ?? GenerateToken;
    }

    internal BrowserBridgeTokenResolution Resolve(UserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        string? credentialToken = null;
        Exception? credentialError = null;
        try { credentialToken = _credentialStore.Read(_credentialTarget); }
        catch (Exception exception) { credentialError = exception; }

        string legacyToken = preferences.BrowserBridgeToken;
        string token = IsValidToken(credentialToken) ? credentialToken!
            : IsValidToken(legacyToken) ? legacyToken
            : _generateToken();
        // Only a generated token can fail here, since the other two choices were already
        // validated.
        EnsureValidGeneratedToken(token);

        // The store is written only when it lacked a valid token. A successful write also clears
        // an earlier read error.
        bool persisted = IsValidToken(credentialToken);
        if (!persisted)
        {
            try
            {
                _credentialStore.Write(_credentialTarget, token);
                persisted = true;
                credentialError = null;
            }
            catch (Exception exception) { credentialError = exception; }
        }
        // The preferences field is cleared even when the store write failed, so in that case the
        // token exists only in the returned result.
        bool changed = ClearLegacyPreference(preferences);
        return new(token, persisted, changed, credentialError);
    }

    internal BrowserBridgeTokenResolution Store(string token, UserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        EnsureValidGeneratedToken(token);
        bool persisted = false;
        Exception? persistenceError = null;
        try
        {
            _credentialStore.Write(_credentialTarget, token);
            persisted = true;
        }
        catch (Exception exception)
        {
            persistenceError = exception;
        }
        bool changed = ClearLegacyPreference(preferences);
        return new(token, persisted, changed, persistenceError);
    }

    /// <summary>
    /// Requires 32 to 128 hex characters of either case. A generated token is 24 random bytes,
    /// giving 48 uppercase hex characters.
    /// </summary>
    internal static bool IsValidToken(string? token)
        => token is { Length: >= 32 and <= 128 }
            && token.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF".AsSpan()) < 0;

    private static string GenerateToken()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static bool ClearLegacyPreference(UserPreferences preferences)
    {
        // Returns true only when a value was actually cleared, letting callers skip saving
        // preferences.
        if (string.IsNullOrEmpty(preferences.BrowserBridgeToken))
            return false;

        preferences.BrowserBridgeToken = string.Empty;
        return true;
    }

    private static void EnsureValidGeneratedToken(string? token)
    {
        if (!IsValidToken(token))
            throw new InvalidOperationException("Browser Bridge token generation returned an invalid value.");
    }
}
