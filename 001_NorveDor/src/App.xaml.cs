using System.Diagnostics;
using System.Windows;

namespace InRef.Launcher;

/// <summary>
/// Starts InRef.Launcher.exe: reads launcher-config.json and the preferences, applies the theme,
/// shows LauncherWindow and then acts on its decision. Any decision but Exit starts the installed
/// InRef.exe with the launcher marker and the arguments the launcher was given (file paths and
/// invite links the app handed over), so the app does not hand the start back again.
/// </summary>
public partial class App : Application
{
    private const string LauncherMarker = "--launched-by-launcher";

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var configuration = LauncherConfiguration.Read(baseDirectory);
        var preferences = LauncherPreferences.Read();
        LauncherTheme.Apply(Resources, preferences.UseDarkTheme);
        LauncherAccountServerProfile.TryReadLoopbackOrigin(out var accountServerOrigin);

        LauncherDecision decision;
        using (var installer = new LauncherUpdateInstaller(baseDirectory))
        using (var feed = new LauncherReleaseFeed(configuration))
        {
            var window = new LauncherWindow(feed, preferences, true, true, installer, configuration, accountServerOrigin);
            window.ShowDialog();
            decision = window.Decision;
        }

        if (decision != LauncherDecision.Exit)
        {
            var executable = LauncherInstallLayout.ResolveExecutablePath(baseDirectory);
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? baseDirectory
            };
            startInfo.ArgumentList.Add(LauncherMarker);
            foreach (var argument in e.Args)
            {
                startInfo.ArgumentList.Add(argument);
            }

            // The app reads these in ApplicationRuntimeMode and AccountServerRuntime.
            if (decision == LauncherDecision.Offline)
            {
                startInfo.Environment["INREF_RUNTIME_OFFLINE"] = "1";
            }
            else if (decision == LauncherDecision.LocalAccountServer && accountServerOrigin is not null)
            {
                startInfo.Environment["INREF_AUTH_MODE"] = "account-server";
                startInfo.Environment["INREF_ACCOUNT_API_ORIGIN"] = accountServerOrigin.GetLeftPart(UriPartial.Authority);
            }

            Process.Start(startInfo);
        }

        Shutdown();
    }
}
