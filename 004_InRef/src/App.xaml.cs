/*
 * Starts the WPF application through a fixed chain of gates: diagnostic arguments that need no
 * subsystems, a launcher handoff check, creation and initialization of the system host, diagnostic
 * arguments that run with the host, a further diagnostic group, a login prompt, and only then the
 * editor window. Any gate that claims the arguments ends the process headlessly with its exit code
 * through ShutdownHeadless. Once the window is shown, board paths and a collaboration invite link
 * from the command line are applied to its view model on the dispatcher. The system host is the
 * only instance state and is released in OnExit, while two global handlers log unhandled
 * exceptions and write a crash file.
 */
using System.IO;
using System.Windows;

namespace InRef;

public partial class App : Application
{
    /// <summary>
    /// Stays null when a pre-system runner or the handoff ends startup, which is why OnExit
    /// disposes it only if it was set.
    /// </summary>
    private Systems.SystemHost? _systemHost;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Handlers are attached before any other startup step, so exceptions from diagnostic
        // runners, host initialization or the login prompt are logged too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        // Explicit mode keeps WPF from ending the application when a window closes before the
        // editor is shown; it is switched to OnMainWindowClose only after the editor becomes
        // MainWindow.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (DiagnosticArgumentRouter.TryRunPreSystem(e.Args, out int preSystemExitCode))
        {
            ShutdownHeadless(preSystemExitCode);
            return;
        }
        if (LauncherHandoff.TryDelegateNormalStartup(e.Args))
        {
            ShutdownHeadless(0);
            return;
        }
        // Everything after this line runs with an initialized host, and the login prompt below
        // resolves AuthenticationSystem from it.
        _systemHost = Systems.DefaultSystemComposition.Create();
        _systemHost.Initialize();
        if (DiagnosticArgumentRouter.TryRunPostSystem(e.Args, out int postSystemExitCode))
        {
            ShutdownHeadless(postSystemExitCode);
            return;
        }
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (DiagnosticArgumentRouter.TryRunExplicitShutdown(e.Args, out int preWindowExitCode))
        {
            ShutdownHeadless(preWindowExitCode);
            return;
        }

        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);
        // A declined or failed login calls Shutdown with the default exit code rather than
        // ShutdownHeadless, after base.OnStartup has already run.
        if (!_systemHost.GetRequired<Systems.Authentication.AuthenticationSystem>().PromptForStartupLogin())
        {
            Shutdown();
            return;
        }
        var editorWindow = new MainWindow();
        MainWindow = editorWindow;
        // Set only after MainWindow is assigned, so closing the editor ends the process while
        // windows closed earlier in startup did not.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        editorWindow.Show();
        // ContextIdle defers argument handling until the window has loaded and rendered, so boards
        // open into a ready view model. Untitled autosaves of an interrupted session are offered
        // first, through the same command as File > Recover Autosaves.
        editorWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The cast yields null if DataContext is not a MainViewModel; recovery is then skipped
            // and ApplyStartupArguments returns at once.
            var viewModel = editorWindow.DataContext as ViewModels.MainViewModel;
            if (viewModel?.RecoverAutosavesCommand.CanExecute(null) == true) viewModel.RecoverAutosavesCommand.Execute(null);
            ApplyStartupArguments(viewModel, e.Args);
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// async void because it is fired from a dispatcher callback with no caller to await it; an
    /// exception after the first await is raised on the dispatcher and reaches
    /// OnDispatcherUnhandledException.
    /// </summary>
    private static async void ApplyStartupArguments(ViewModels.MainViewModel? viewModel, IReadOnlyList<string> arguments)
    {
        if (viewModel is null || arguments.Count == 0)
        {
            return;
        }

        string? collaborationLink = null;
        foreach (string rawArgument in arguments)
        {
            // Null entries become empty and are skipped along with blank ones and the launcher
            // flag.
            string argument = rawArgument?.Trim() ?? string.Empty;
            if (argument.Length == 0 || string.Equals(argument, "--launched-by-launcher", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the first argument that parses as an invite link is kept; later links fall
            // through to the path check, where they are ignored unless they name an existing file.
            if (collaborationLink is null && Collaboration.Infrastructure.CollaborationInviteLink.TryParse(argument, out _, out _))
            {
                collaborationLink = argument;
                continue;
            }

            // Other arguments starting with -- are ignored; the rest open only if the file exists
            // and its extension is .inref or .pur in any letter case, so a.PUR opens but notes.txt
            // does not.
            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                string possiblePath = argument;
                if (File.Exists(possiblePath))
                {
                    string extension = Path.GetExtension(possiblePath);
                    if (extension.Equals(".inref", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".pur", StringComparison.OrdinalIgnoreCase))
                    {
                        // Boards open one at a time in argument order, and ConfigureAwait(true)
                        // resumes on the UI thread that the later view model calls need.
                        await viewModel.OpenBoardFromPathAsync(Path.GetFullPath(possiblePath)).ConfigureAwait(true);
                    }
                }
            }
        }

        if (collaborationLink is null)
        {
            return;
        }

        // A new board is created when none is open, so the collaboration command below runs with
        // at least one board present whenever NewCommand can execute.
        if (!viewModel.HasOpenBoards && viewModel.NewCommand.CanExecute(null))
        {
            viewModel.NewCommand.Execute(null);
        }

        viewModel.CollaborationJoinText = collaborationLink;
        if (viewModel.OpenCollaborationCommand.CanExecute(null))
        {
            viewModel.OpenCollaborationCommand.Execute(null);
        }
        viewModel.StatusText = "Collaboration invitation ready to join.";
    }

    /// <summary>
    /// A diagnostic harness owns its process lifetime.
    /// </summary>
    private void ShutdownHeadless(int exitCode)
    {
        // Both Environment.ExitCode and the Shutdown argument carry the runner's code, so the
        // process exit status matches it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Environment.ExitCode = exitCode;
        Shutdown(exitCode);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // finally makes base.OnExit run even if disposing the host throws, and clearing the field
        // prevents a second dispose.
        try
        {
            _systemHost?.Dispose();
            _systemHost = null;
        }
        finally
        {
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Known WPF automation peer faults are suppressed; every other UI
    /// exception is logged and written to the crash diagnostic.
    /// </summary>
    private static void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The whole handler is wrapped so a failure while logging cannot raise a new exception
        // from inside the exception handler.
        try
        {
            if (IsKnownAutomationPeerException(e.Exception))
            {
                Services.AppLog.Warn(
                    "App",
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "Suppressed known WPF automation exception: {0}",
                        e.Exception.Message));
                // Only the suppressed case is marked handled; every other exception is left
                // unhandled after logging and follows WPF's default path, which ends the process.
                e.Handled = true;
                return;
            }

            Services.AppLog.Error("App", "Unhandled UI exception.", e.Exception);
            WriteCrashDiagnostic("Unhandled UI exception", e.Exception);
        }
        catch
        {
        }
    }

    private static bool IsKnownAutomationPeerException(Exception ex)
    {
        // Walks the inner-exception chain, so a wrapped fault still matches; only
        // NullReferenceException or InvalidOperationException whose stack trace text names one of
        // three automation peer types count. Example: an outer exception whose inner
        // NullReferenceException has ItemAutomationPeer in its trace returns true.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is NullReferenceException || current is InvalidOperationException)
            {
                string stack = current.StackTrace ?? string.Empty;
                if (stack.Contains("System.Windows.Automation.Peers.ItemAutomationPeer", StringComparison.Ordinal)
                    || stack.Contains("System.Windows.Automation.Peers.AutomationPeer", StringComparison.Ordinal)
                    || stack.Contains("System.Windows.Automation.Peers.ItemsControlAutomationPeer", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject can be an object that is not an Exception, which is then ignored.
            if (e.ExceptionObject is Exception ex)
            {
                Services.AppLog.Error("App", "Unhandled domain exception.", ex);
                WriteCrashDiagnostic("Unhandled domain exception", ex);
            }
        }
        catch
        {
        }
    }

    private static void WriteCrashDiagnostic(string category, Exception exception)
    {
        try
        {
            // Each crash overwrites last-crash.txt under local application data, so only the
            // latest one is kept, stamped with a round-trip UTC time.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", "Logs");
            Directory.CreateDirectory(directory);
            File.WriteAllText(
                Path.Combine(directory, "last-crash.txt"),
                $"{DateTime.UtcNow:O} {category}{Environment.NewLine}{exception}");
        }
        catch
        {
        }
    }
}
