/*
 * Registers the authentication system: Initialize sets up the default auth services and the
 * session coordinator, then logs the configuration status. PromptForStartupLogin decides whether
 * the app may continue at startup, showing a modal login window only when online and no session is
 * authenticated.
 */
using InRef.Services;
using InRef.Services.Auth;
using InRef.Windows;

namespace InRef.Systems.Authentication;

public sealed class AuthenticationSystem : IInRefSystem
{
    public string Id => "authentication";

    public void Initialize()
    {
        AuthServiceRegistry.InitializeDefaults();
        AuthSessionCoordinator.Initialize();
        AppLog.Info("Auth", AuthServiceRegistry.ConfigurationStatus);
    }

    /// <summary>
    /// Returning true lets startup continue; false means the login window was dismissed without a
    /// usable session.
    /// </summary>
    public bool PromptForStartupLogin()
    {
        if (ApplicationRuntimeMode.IsOffline)
        {
            AppLog.Info("Auth", "Launcher selected offline mode; account sign in remains disabled for this session.");
            return true;
        }

        // RequiresStartupLogin returns true exactly when no session is authenticated, so an
        // existing session skips the window.
        if (!RequiresStartupLogin(AuthServiceRegistry.Mode, AuthSessionCoordinator.IsAuthenticated))
            return true;

        var login = new LoginWindow
        {
            ShowInTaskbar = true,
            Topmost = true
        };

        // A true dialog result alone is not enough: the session must also be authenticated, unless
        // the service mode is SignedOutFree.
        return login.ShowDialog() == true &&
               (AuthSessionCoordinator.IsAuthenticated || AuthServiceRegistry.Mode == AuthServiceMode.SignedOutFree);
    }

    internal static bool RequiresStartupLogin(AuthServiceMode mode, bool isAuthenticated) => !isAuthenticated;

    public void Shutdown()
    {
    }
}
