/*
 * Runs a version check before sign-in and ends with one LauncherDecision (Online, Offline,
 * LocalAccountServer or Exit), which the caller reads from Decision after the window closes. On
 * load it can start CheckForUpdatesAsync, which asks the release feed about the current version
 * and turns the result into a state through ApplyState. ApplyState sets the headline, status text,
 * button visibility and icon colors for that state. When the feed offers a package that the
 * installer can apply, InstallPendingUpdateAsync downloads it and shows progress. Checks, installs
 * and cancellations share one generation counter and one CancellationTokenSource slot, so a newer
 * operation or a close makes older awaits return without touching the UI.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls;
using InRef.UI;

namespace InRef.Launcher;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// Queried by every update check; the constructor throws if it is null.
    /// </summary>
    private readonly ILauncherReleaseFeed _releaseFeed;
    /// <summary>
    /// When this is null, HasInstalledApplication is treated as true everywhere and the in-window
    /// install button never appears, because canInstall in ApplyState requires an installer.
    /// </summary>
    private readonly LauncherUpdateInstaller? _updateInstaller;
    private readonly LauncherConfiguration _configuration;
    /// <summary>
    /// When set, the Unavailable state shows a button to continue with the local account server,
    /// and its status text points there instead of to offline use.
    /// </summary>
    private readonly Uri? _localAccountServerOrigin;
    private readonly LauncherPreferences _preferences;
    /// <summary>
    /// False leaves the window idle after loading until Retry, Enter or ApplyDiagnosticState drives
    /// it.
    /// </summary>
    private readonly bool _automaticCheck;
    /// <summary>
    /// When true, a Latest result or a finished install closes the window with Online after a short
    /// pause; when false the window stays open showing Latest.
    /// </summary>
    private readonly bool _automaticContinuation;
    /// <summary>
    /// Token source of the check or install that is running now. It is swapped atomically, so only
    /// one is live, and whoever replaces it cancels and disposes the old one.
    /// </summary>
    private CancellationTokenSource? _checkCancellation;
    /// <summary>
    /// Every new check or install increments this, and so does CancelPendingCheck. Awaiting code
    /// compares its captured value with the current one to learn that it has been superseded.
    /// </summary>
    private long _checkGeneration;
    /// <summary>
    /// Download page from the latest feed result; ApplyState shows DownloadPageButton only while
    /// this is set and the state is UpdateAvailable.
    /// </summary>
    private Uri? _downloadPage;
    /// <summary>
    /// Set only when the feed result has an install package and an installer exists. A new check or
    /// a successful install clears it.
    /// </summary>
    private LauncherReleaseCheck? _pendingUpdate;
    /// <summary>
    /// Makes the update button read "Retry update" after a failed install; a new check or a
    /// successful install resets it.
    /// </summary>
    private bool _installFailed;
    /// <summary>
    /// Set once by Complete. From then on it blocks new checks, installs, offline clicks and a
    /// second Complete.
    /// </summary>
    private bool _closingWithDecision;
    /// <summary>
    /// Layout size at scale 1. ConfigureResponsiveSize multiplies both dimensions by the same
    /// factor, so the aspect ratio stays fixed.
    /// </summary>
    private const double DesignWidth = 440;
    private const double DesignHeight = 540;

    internal LauncherWindow(
        ILauncherReleaseFeed releaseFeed,
        LauncherPreferences preferences,
        bool automaticCheck = true,
        bool automaticContinuation = true,
        LauncherUpdateInstaller? updateInstaller = null,
        LauncherConfiguration? configuration = null,
        Uri? localAccountServerOrigin = null)
    {
        _releaseFeed = releaseFeed ?? throw new ArgumentNullException(nameof(releaseFeed));
        _updateInstaller = updateInstaller;
        _configuration = configuration ?? LauncherConfiguration.Default;
        _localAccountServerOrigin = localAccountServerOrigin;
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _automaticCheck = automaticCheck;
        _automaticContinuation = automaticContinuation;
        InitializeComponent();
        NetworkTestBadge.Visibility = _configuration.NetworkTestMode ? Visibility.Visible : Visibility.Collapsed;
        // Without an installer the app counts as installed. When it is not installed there is
        // nothing to run offline, so the Offline button is disabled.
        bool hasInstalledApplication = _updateInstaller?.HasInstalledApplication ?? true;
        CurrentVersionText.Text = hasInstalledApplication ? ProductVersion.Current.ToString() : "Not installed";
        OfflineButton.IsEnabled = hasInstalledApplication;
        ConfigureResponsiveSize();
        // The check starts on Loaded rather than here, so the named controls exist and are shown
        // before ApplyState updates them.
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Only Complete sets this. If the window closes any other way, it keeps the enum's default
    /// value.
    /// </summary>
    internal LauncherDecision Decision { get; private set; }

    /// <summary>
    /// Last state passed to ApplyState. It gates installs, which require UpdateAvailable, and
    /// checks, which refuse to run once Offline.
    /// </summary>
    internal LauncherCheckState State { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_automaticCheck)
        {
            // The task is discarded; the check reports its outcome only through ApplyState.
            _ = CheckForUpdatesAsync();
        }
    }

    /// <summary>
    /// Sizes the native WPF window to fit both the fixed design and its on-screen
    /// work area.
    /// </summary>
    private void ConfigureResponsiveSize()
    {
        // Example: UiScale 1.2 on a 1024x600 work area gives available 992x568 and ratios 2.25 and
        // 1.0519. The scale becomes 1.0519, so the window is 462.81 x 568. On a large screen, 1.2
        // wins instead.
        double accessibilityScale = Math.Clamp(_preferences.UiScale, 0.75, 1.5);
        // A 32-pixel margin is kept. Max(1) keeps the size positive on a tiny work area.
        double availableWidth = Math.Max(1d, SystemParameters.WorkArea.Width - 32d);
        double availableHeight = Math.Max(1d, SystemParameters.WorkArea.Height - 32d);
        double fitScale = Math.Min(accessibilityScale, Math.Min(availableWidth / DesignWidth, availableHeight / DesignHeight));
        Width = Math.Max(1d, Math.Round(DesignWidth * fitScale, 2));
        Height = Math.Max(1d, Math.Round(DesignHeight * fitScale, 2));
    }

    private async Task CheckForUpdatesAsync()
    {
        // Offline is final for checks: after the user picks offline, no retry can bring the window
        // back online.
        if (_closingWithDecision || State == LauncherCheckState.Offline)
        {
            return;
        }

        // Claim a new generation, install the new token source and cancel the previous one, so a
        // slower earlier check cannot overwrite this one's result.
        long generation = Interlocked.Increment(ref _checkGeneration);
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _checkCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        // Clear the previous result first so ApplyState cannot show stale install or download
        // buttons.
        _pendingUpdate = null;
        _downloadPage = null;
        _installFailed = false;
        ApplyState(
            LauncherCheckState.Checking,
            "Checking for updates",
            _configuration.NetworkTestMode ? "Network test mode: contacting your configured test server." : "Contacting NorveDor services before sign in.",
            "Checking...");

        // A server host ending in ".invalid" counts as not configured, and no network request is
        // made.
        if (_configuration.ServerUrl.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase))
        {
            ApplyState(
                LauncherCheckState.Unavailable,
                "Download server not configured",
                "This preview launcher needs an NorveDor download server before it can install the app.",
                "Not configured");
            return;
        }

        try
        {
            ProductVersion currentVersion = ProductVersion.Current;
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            LauncherReleaseCheck result = await _releaseFeed.CheckAsync(currentVersion, cancellation.Token).ConfigureAwait(true);
            // Either a newer check has started or CancelPendingCheck ran, for example for offline
            // or close, so this result is dropped.
            if (generation != Volatile.Read(ref _checkGeneration) || cancellation.IsCancellationRequested)
            {
                return;
            }

            _downloadPage = result.DownloadPageUri;
            // A current version with no installed app falls to the else branch, so a first-time
            // install is still offered.
            if (result.IsLatest && (_updateInstaller?.HasInstalledApplication ?? true))
            {
                ApplyState(LauncherCheckState.Latest, "NorveDor is up to date", _configuration.NetworkTestMode ? "Network test mode is active. Continuing with development sign in." : "Version check complete. Continuing to sign in.", result.LatestVersion.ToString());
                if (_automaticContinuation)
                {
                    // The pause lets the user see the Latest state: 80 ms with reduced motion, 550
                    // ms otherwise. Closing cancels the token, which ends the delay with the
                    // exception caught below.
                    await Task.Delay(_preferences.ReduceMotion ? TimeSpan.FromMilliseconds(80) : TimeSpan.FromMilliseconds(550), cancellation.Token).ConfigureAwait(true);
                    // Check again because the user may have retried or chosen offline during the
                    // pause.
                    if (generation == Volatile.Read(ref _checkGeneration) && !cancellation.IsCancellationRequested)
                    {
                        Complete(LauncherDecision.Online);
                    }
                }
            }
            else
            {
                // Offered here only when a package exists and an installer is present. The early
                // return keeps _pendingUpdate set so the update button stays visible.
                if (result.HasInstallPackage && _updateInstaller is not null)
                {
                    _pendingUpdate = result;
                    ApplyState(
                        LauncherCheckState.UpdateAvailable,
                        _updateInstaller.HasInstalledApplication ? "Update NorveDor?" : "Install NorveDor?",
                        _updateInstaller.HasInstalledApplication ? $"Download and install NorveDor {result.LatestVersion} now? Updating is required for online sign in; you can keep working offline." : $"Download and install NorveDor {result.LatestVersion} now? You can start using NorveDor when the installation finishes.",
                        result.LatestVersion.ToString());
                    return;
                }

                // Nothing can be installed in the window, so the user is sent to the download page
                // if one is known, or told to retry.
                string message = _downloadPage is null
                    ? "A newer version is required for online sign in. The download page is unavailable; try again or work offline."
                    : "A newer version is required for online sign in. Install it, then reopen NorveDor.";
                ApplyState(LauncherCheckState.UpdateAvailable, "Update required", message, result.LatestVersion.ToString());
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch
        {
            // Failures from the feed, including timeouts that are not from this token, show
            // Unavailable only when this check is still the current one.
            if (generation != Volatile.Read(ref _checkGeneration) || cancellation.IsCancellationRequested)
            {
                return;
            }

            ApplyState(
                LauncherCheckState.Unavailable,
                "Can't reach NorveDor",
                _localAccountServerOrigin is null ? "The update service could not be verified. Try again, or use the installed version offline." : "The update service could not be verified. Try again, or continue to the account server running on this PC.",
                "Unavailable");
        }
    }

    /// <summary>
    /// Button visibility also depends on _pendingUpdate, _downloadPage and _installFailed, so
    /// callers must set those before calling this method.
    /// </summary>
    private void ApplyState(LauncherCheckState state, string headline, string status, string latestVersion)
    {
        State = state;
        HeadlineText.Text = headline;
        StatusText.Text = status;
        StatusText.ToolTip = null;
        LatestVersionText.Text = latestVersion;
        // Hidden rather than Collapsed keeps the progress bar's layout space, so the window does
        // not shift between states.
        UpdateProgress.Visibility = state == LauncherCheckState.Checking ? Visibility.Visible : Visibility.Hidden;
        UpdateProgress.IsIndeterminate = state == LauncherCheckState.Checking;
        bool canInstall = _pendingUpdate is not null && _updateInstaller is not null;
        bool hasInstalledApplication = _updateInstaller?.HasInstalledApplication ?? true;
        UpdateButton.Content = _installFailed ? "Retry update" : "Download and install";
        UpdateButton.Visibility = state == LauncherCheckState.UpdateAvailable && canInstall ? Visibility.Visible : Visibility.Collapsed;
        DownloadPageButton.Visibility = state == LauncherCheckState.UpdateAvailable && _downloadPage is not null ? Visibility.Visible : Visibility.Collapsed;
        // Retry appears when the service is unreachable, or when an update is required but cannot
        // be installed here.
        RetryButton.Visibility = state == LauncherCheckState.Unavailable ||
            (state == LauncherCheckState.UpdateAvailable && !canInstall)
            ? Visibility.Visible : Visibility.Collapsed;
        // Shown only when an origin was supplied and the app is installed, since the local server
        // path launches the installed app.
        LocalAccountServerButton.Visibility = state == LauncherCheckState.Unavailable &&
            _localAccountServerOrigin is not null && (_updateInstaller?.HasInstalledApplication ?? true)
                ? Visibility.Visible : Visibility.Collapsed;
        OfflineButton.IsEnabled = state != LauncherCheckState.Offline && hasInstalledApplication;
        OfflineButton.Content = state == LauncherCheckState.UpdateAvailable ? "Not now, work offline" : "Work offline";
        // On a first-install prompt, with no app yet, offline work is impossible, so the Offline
        // button is replaced by DeclineButton.
        bool confirmationActions = state == LauncherCheckState.UpdateAvailable && !hasInstalledApplication;
        OfflineButton.Visibility = confirmationActions ? Visibility.Collapsed : Visibility.Visible;
        DeclineButton.Visibility = confirmationActions ? Visibility.Visible : Visibility.Collapsed;

        var (disc, accent) = state switch
        {
            LauncherCheckState.Latest => ("Launcher.Brush.SuccessSoft", "Launcher.Brush.Success"),
            LauncherCheckState.UpdateAvailable => ("Launcher.Brush.WarningSoft", "Launcher.Brush.Warning"),
            LauncherCheckState.Unavailable => ("Launcher.Brush.DangerSoft", "Launcher.Brush.Danger"),
            LauncherCheckState.Offline => ("Launcher.Brush.Control", "Launcher.Brush.TextMuted"),
            _ => ("Launcher.Brush.SuccessSoft", "Launcher.Brush.Accent")
        };
        // SetResourceReference looks up the brush keys dynamically, so the disc and icon follow
        // theme resource changes.
        StateDisc.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, disc);
        StateDisc.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, accent);
        StateIcon.SetResourceReference(TintedIcon.TintProperty, accent);
        // The default branch covers Offline.
        StateIcon.Source = state switch
        {
            LauncherCheckState.Checking => Icons.ToolbarRestart,
            LauncherCheckState.Latest => Icons.ToolbarCheck,
            LauncherCheckState.UpdateAvailable => Icons.ToolbarExport,
            LauncherCheckState.Unavailable => Icons.ToolbarWarning,
            _ => Icons.ToolbarChevronLeft
        };
    }

    /// <summary>
    /// Renders a deterministic visual state without network access.
    /// </summary>
    internal void ApplyDiagnosticState(LauncherCheckState state, string currentVersion, string latestVersion)
    {
        // Sets texts directly and leaves _pendingUpdate as it is, so the update button appears
        // only if an earlier check set it. A fixed URI makes the download button visible in the
        // UpdateAvailable state.
        CurrentVersionText.Text = currentVersion;
        _downloadPage = state == LauncherCheckState.UpdateAvailable ? new Uri("https://downloads.example/download") : null;
        (string headline, string status) = state switch
        {
            LauncherCheckState.Checking => ("Checking for updates", "Contacting NorveDor services before sign in."),
            LauncherCheckState.Latest => ("NorveDor is up to date", "Version check complete. Continuing to sign in."),
            LauncherCheckState.UpdateAvailable => ("Update required", "A newer version is required for online sign in. Install it, then reopen NorveDor."),
            LauncherCheckState.Unavailable => ("Can't reach NorveDor", "The update service could not be verified. Try again, or use the installed version offline."),
            _ => ("Starting offline", "Online services and account sign in will stay disabled for this session.")
        };
        ApplyState(state, headline, status, latestVersion);
    }

    private void OnRetryClick(object sender, RoutedEventArgs e) => _ = CheckForUpdatesAsync();

    private async void OnLocalAccountServerClick(object sender, RoutedEventArgs e)
    {
        if (_localAccountServerOrigin is null)
        {
            return;
        }

        // Cancel first so a check still in flight cannot overwrite the status text during the
        // pause.
        CancelPendingCheck();
        StatusText.Text = $"Starting NorveDor with the local account server at {_localAccountServerOrigin.Authority}.";
        if (!_preferences.ReduceMotion)
        {
            // This delay has no token; the _closingWithDecision guard in Complete stops a second
            // decision from taking effect.
            await Task.Delay(180);
        }

        Complete(LauncherDecision.LocalAccountServer);
    }

    private void OnDownloadPageClick(object sender, RoutedEventArgs e)
    {
        if (_downloadPage is null)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URI to the system's default handler; without it,
            // Process.Start would try to run the URI as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_downloadPage.AbsoluteUri) { UseShellExecute = true });
            StatusText.Text = "The trusted NorveDor download page is open. Install the update, then check again.";
            // Without an in-window install, Retry is shown so the user can check again after
            // installing elsewhere.
            if (_pendingUpdate is null)
            {
                RetryButton.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            // If the page cannot be opened, the UpdateAvailable state is shown again with a new
            // message, and the displayed latest version is kept.
            ApplyState(
                LauncherCheckState.UpdateAvailable,
                "Download page unavailable",
                _pendingUpdate is null
                    ? "Windows could not open the NorveDor download page. Try again, or work offline."
                    : "Windows could not open the download page. You can still download and install the update here.",
                LatestVersionText.Text);
        }
    }

    private async void OnOfflineClick(object sender, RoutedEventArgs e)
    {
        // Ignore clicks while the button is disabled or once a decision is closing the window.
        if (!OfflineButton.IsEnabled || _closingWithDecision)
        {
            return;
        }

        // Cancel before switching state, so an in-flight check cannot replace the Offline state.
        CancelPendingCheck();
        ApplyState(
            LauncherCheckState.Offline,
            "Starting offline",
            "Online services and account sign in will stay disabled for this session.",
            LatestVersionText.Text == "Checking..." ? "Not checked" : LatestVersionText.Text);
        if (!_preferences.ReduceMotion)
        {
            await Task.Delay(180);
        }

        Complete(LauncherDecision.Offline);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Complete(LauncherDecision.Exit);

    /// <summary>
    /// Escape always exits. Enter retries only while the Retry button is visible, so it does
    /// nothing in other states.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Complete(LauncherDecision.Exit);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && RetryButton.Visibility == Visibility.Visible)
        {
            _ = CheckForUpdatesAsync();
            e.Handled = true;
        }
    }

    private void OnDragRegionMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on buttons inside the drag region must not start DragMove, which would take over
        // the mouse and swallow the click.
        if (e.LeftButton == MouseButtonState.Pressed && !IsWithinButton(e.OriginalSource as DependencyObject))
        {
            DragMove();
        }
    }

    private static bool IsWithinButton(DependencyObject? source)
    {
        // Walks up the visual tree from the clicked element; any ButtonBase ancestor counts as a
        // button.
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }
        }

        return false;
    }

    private void Complete(LauncherDecision decision)
    {
        // Makes the method run once: the first decision wins, and later calls, including the Close
        // it triggers, return here.
        if (_closingWithDecision)
        {
            return;
        }

        // The flag is set before Close so that re-entrant handlers running during close see it.
        _closingWithDecision = true;
        Decision = decision;
        CancelPendingCheck();
        Close();
    }

    private void CancelPendingCheck()
    {
        // The generation is bumped even when no token source exists, so progress callbacks and
        // code after awaits still see that they are stale.
        Interlocked.Increment(ref _checkGeneration);
        // Exchanging the slot for null means a later call finds nothing, so the same source is
        // never cancelled or disposed twice.
        CancellationTokenSource? cancellation = Interlocked.Exchange(ref _checkCancellation, null);
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        cancellation.Dispose();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        CancelPendingCheck();
        // Detach the handlers so a closed window does not react to these events again.
        Loaded -= OnLoaded;
        Closed -= OnClosed;
    }

    private void OnUpdateClick(object sender, RoutedEventArgs e) => _ = InstallPendingUpdateAsync();

    internal async Task InstallPendingUpdateAsync()
    {
        LauncherReleaseCheck? update = _pendingUpdate;
        // An install needs a pending update, the UpdateAvailable state, an installer, and a window
        // that is not closing.
        if (_closingWithDecision || State != LauncherCheckState.UpdateAvailable || update is null || _updateInstaller is null)
        {
            return;
        }

        long generation = Interlocked.Increment(ref _checkGeneration);
        CancellationTokenSource cancellation = new();
        CancellationToken token = cancellation.Token;
        CancellationTokenSource? previous = Interlocked.Exchange(ref _checkCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        // The Checking state shows the progress bar and hides the action buttons; the bar is then
        // switched to a determinate 0–100 range.
        ApplyState(LauncherCheckState.Checking, "Installing update", $"Downloading NorveDor {update.LatestVersion} and verifying its integrity.", update.LatestVersion.ToString());
        UpdateProgress.IsIndeterminate = false;
        UpdateProgress.Minimum = 0;
        UpdateProgress.Maximum = 100;
        UpdateProgress.Value = 0;
        // Progress<T> captures the UI synchronization context here, so callbacks run on the UI
        // thread. Reports from a superseded install, or after the state has left Checking, are
        // ignored.
        var progress = new Progress<LauncherUpdateProgress>(reported =>
        {
            if (generation == Volatile.Read(ref _checkGeneration) && !token.IsCancellationRequested && State == LauncherCheckState.Checking)
            {
                ApplyInstallProgress(reported);
            }
        });

        try
        {
            await _updateInstaller.InstallAsync(update, progress, token).ConfigureAwait(true);
            if (generation != Volatile.Read(ref _checkGeneration) || token.IsCancellationRequested)
            {
                return;
            }

            // Clearing these makes ApplyState hide the update button and restore its normal label.
            _pendingUpdate = null;
            _installFailed = false;
            CurrentVersionText.Text = update.LatestVersion.ToString();
            ApplyState(LauncherCheckState.Latest, "Update installed", _configuration.NetworkTestMode ? "Network test mode is active. Starting the updated test client." : "The integrity-checked update is ready. Continuing to sign in.", update.LatestVersion.ToString());
            if (_automaticContinuation)
            {
                await Task.Delay(_preferences.ReduceMotion ? TimeSpan.FromMilliseconds(80) : TimeSpan.FromMilliseconds(550), token).ConfigureAwait(true);
                if (generation == Volatile.Read(ref _checkGeneration) && !token.IsCancellationRequested)
                {
                    Complete(LauncherDecision.Online);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (generation != Volatile.Read(ref _checkGeneration) || token.IsCancellationRequested)
            {
                return;
            }

            // The full exception goes to the log file, a short description goes into the status
            // text, and the raw message goes into the tooltip.
            LogInstallFailure(update.LatestVersion, exception);
            _installFailed = true;
            ApplyState(LauncherCheckState.UpdateAvailable, "Update couldn't be installed", "Try again here. " + DescribeInstallFailure(exception), update.LatestVersion.ToString());
            StatusText.ToolTip = exception.Message;
        }
    }

    private void ApplyInstallProgress(LauncherUpdateProgress progress)
    {
        UpdateProgress.IsIndeterminate = false;
        UpdateProgress.Value = progress.Percentage;
        // The download stage gets a composed message with the percentage rounded to a whole
        // number; other stages are shown as reported.
        StatusText.Text = progress.Stage == "Downloading update"
            ? $"Downloading and verifying update... {progress.Percentage:0}%"
            : progress.Stage;
    }

    private static string DescribeInstallFailure(Exception exception)
    {
        // An OperationCanceledException can reach this method only when the window's own token was
        // not cancelled, so it is described as a timeout.
        string message = exception switch
        {
            UnauthorizedAccessException => "NorveDor couldn't write to its installation folder.",
            OperationCanceledException => "The download timed out.",
            InvalidDataException or HttpRequestException or IOException => exception.Message,
            _ => "The installation could not finish."
        };
        // Splitting on a null separator splits on whitespace, so line breaks and runs of spaces
        // collapse into single spaces.
        message = string.Join(" ", message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Capped at 135 characters: a 200-character message becomes its first 132 characters plus
        // "...", 135 characters in all.
        return message.Length > 135 ? message[..132] + "..." : message;
    }

    private static void LogInstallFailure(ProductVersion version, Exception exception)
    {
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveDor", "Logs");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "launcher-update.log");
            // Over 1 MiB, the log is moved to ".previous" and replaces any older copy, so at most
            // two log files remain.
            if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
            {
                File.Move(path, path + ".previous", overwrite: true);
            }
            // The "O" format writes a round-trip UTC timestamp. The exception's ToString includes
            // its type and stack trace.
            File.AppendAllText(path, $"[{DateTimeOffset.UtcNow:O}] Installation of NorveDor {version} failed.{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never replace the user-safe install error.
        }
    }
}
