/*
 * Runs a local browser bridge server from the main view model. A user preference turns it on or
 * off, and a pairing token comes from a token store and is cached in `_browserBridgeToken`.
 * `InitializeBrowserBridge` resolves the token first and starts the server only when the
 * preference is already set. `ConfigureBrowserBridge` saves the preference, then stops, keeps or
 * rebuilds the server. Every path reports its outcome through `BrowserBridgeStatus` and
 * `BrowserBridgeStateChanged`.
 */
using System;
using System.Text.Json.Nodes;
using InRef.Services;
using InRef.Services.Bridges;
using BrowserBridgeBoard = InRef.Services.Bridges.BrowserBridgeBoard;
using BrowserBridgeImport = InRef.Services.Bridges.BrowserBridgeImport;
using BrowserBridgeImportResult = InRef.Services.Bridges.BrowserBridgeImportResult;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    public event EventHandler BrowserBridgeStateChanged;

    public bool IsBrowserBridgeEnabled => UserPreferencesService.Current.BrowserBridgeEnabled;
    public bool IsBrowserBridgeRunning => _browserBridge?.IsRunning == true;
    /// <summary>
    /// With no server instance, the endpoint falls back to a loopback URL on port 32182, so the UI
    /// always has an address to show.
    /// </summary>
    public string BrowserBridgeEndpoint => _browserBridge?.Endpoint ?? $"http://127.0.0.1:{32182}";
    /// <summary>
    /// Reading this property may resolve the token through the store and save preferences, so it is
    /// not a plain field read.
    /// </summary>
    public string BrowserBridgeToken => EnsureBrowserBridgeToken();

    private void InitializeBrowserBridge()
    {
        EnsureBrowserBridgeToken();
        if (UserPreferencesService.Current.BrowserBridgeEnabled)
            ConfigureBrowserBridge(true);
    }

    public void ConfigureBrowserBridge(bool enabled)
    {
        // The preference is saved before any server work, so a later start failure still leaves it
        // enabled.
        UserPreferencesService.Current.BrowserBridgeEnabled = enabled;
        UserPreferencesService.Save();
        if (!enabled)
        {
            _browserBridge?.Dispose();
            _browserBridge = null;
            BrowserBridgeStatus = "Disabled";
            NotifyBrowserBridgeStateChanged();
            return;
        }

        // A running server is kept as it is, together with the token it was built with;
        // `RegenerateBrowserBridgeToken` disposes it first to get past this shortcut.
        if (_browserBridge?.IsRunning == true)
        {
            BrowserBridgeStatus = BuildBrowserBridgeListeningStatus();
            NotifyBrowserBridgeStateChanged();
            return;
        }

        try
        {
            _browserBridge?.Dispose();
            _browserBridge = new BrowserBridgeServer(
                BrowserBridgeToken,
                SnapshotBridgeBoards,
                ImportBrowserImageAsync);
            _browserBridge.Start();
            BrowserBridgeStatus = BuildBrowserBridgeListeningStatus();
        }
        catch (Exception ex)
        {
            _browserBridge?.Dispose();
            _browserBridge = null;
            BrowserBridgeStatus = "Could not start: " + ex.Message;
        }
        NotifyBrowserBridgeStateChanged();
    }

    public string RegenerateBrowserBridgeToken()
    {
        // 24 random bytes become a 48-character hex token, two characters per byte.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _browserBridgeToken = ApplyBrowserBridgeTokenResolution(
            _browserBridgeTokenStore.Store(token, UserPreferencesService.Current));
        if (IsBrowserBridgeEnabled)
        {
            _browserBridge?.Dispose();
            _browserBridge = null;
            ConfigureBrowserBridge(true);
        }
        Raise(nameof(BrowserBridgeToken));
        NotifyBrowserBridgeStateChanged();
        return _browserBridgeToken;
    }

    private string EnsureBrowserBridgeToken()
    {
        // A cached token is reused while it passes
        // `BrowserBridgeCredentialTokenStore.IsValidToken`; otherwise the store resolves one
        // against the current preferences.
        if (IsValidBrowserBridgeToken(_browserBridgeToken))
            return _browserBridgeToken;

        _browserBridgeToken = ApplyBrowserBridgeTokenResolution(
            _browserBridgeTokenStore.Resolve(UserPreferencesService.Current));
        return _browserBridgeToken;
    }

    private string ApplyBrowserBridgeTokenResolution(BrowserBridgeTokenResolution resolution)
    {
        // A token that could not be persisted still works for this session, but it adds a warning
        // that is appended to the listening status.
        if (resolution.Persisted)
        {
            _browserBridgeCredentialWarning = string.Empty;
        }
        else
        {
            _browserBridgeCredentialWarning = " Pairing token is session-only because the Windows credential vault is unavailable.";
            AppLog.Error(
                "BrowserBridge",
                "Could not persist the browser bridge pairing token in Windows Credential Manager.",
                resolution.PersistenceError);
        }

        if (resolution.PreferencesChanged)
            UserPreferencesService.Save();
        return resolution.Token;
    }

    private string BuildBrowserBridgeListeningStatus()
    {
        return ("Listening on " + BrowserBridgeEndpoint + "." + _browserBridgeCredentialWarning).TrimEnd();
    }

    private static bool IsValidBrowserBridgeToken(string token)
    {
        return BrowserBridgeCredentialTokenStore.IsValidToken(token);
    }
}
