/*
 * Checks a launcher release feed when the window first loads and every thirty minutes, and shows
 * the update button only when a newer release with an install package is found. Clicking the
 * button commits the current stroke, saves all boards, then downloads and installs the release
 * through the launcher, reporting progress in the status text. A single busy flag keeps checks and
 * installs from overlapping, and one cancellation source, cancelled in Dispose, ends pending work.
 * The installation root is the folder above a "versions" directory when it holds
 * launcher-config.json, and the base directory otherwise.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using InRef.Launcher;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Shell;

/// <summary>
/// Coordinates the launcher-managed desktop update lifecycle. Kept separate from the window so
/// download error handling does not live in the visual root.
/// </summary>
internal sealed class DesktopUpdateCoordinator : IDisposable
{
    private readonly Window _window;
    private readonly MainViewModel _vm;
    private readonly Button DesktopUpdateButton;
    private readonly Action _commitStroke;
    /// <summary>
    /// Shared by checks and the install; cancelling it makes their pending awaits end quietly.
    /// </summary>
    private readonly CancellationTokenSource _desktopUpdateCancellation = new();
    private DispatcherTimer? _desktopUpdateTimer;
    private LauncherReleaseCheck? _desktopUpdate;
    /// <summary>
    /// Set by both the check and the click handler, so a timer tick during a download is dropped
    /// and a click during a check is ignored.
    /// </summary>
    private bool _desktopUpdateBusy;
    private string _desktopInstallationRoot = AppContext.BaseDirectory;

    internal DesktopUpdateCoordinator(Window window,
                                      MainViewModel vm,
                                      Button button,
                                      Action commitStroke,
                                      bool disabled)
    {
        _window = window;
        _vm = vm;
        DesktopUpdateButton = button;
        _commitStroke = commitStroke;
        // When disabled, no handlers or timer are attached, and Dispose then has nothing to undo
        // but the cancellation.
        if (disabled) return;

        // For a base directory such as ...\versions\<build>\, the root becomes the folder that
        // contains "versions", but only if launcher-config.json is there.
        var parent = new DirectoryInfo(AppContext.BaseDirectory);
        if (string.Equals(parent.Parent?.Name, "versions", StringComparison.OrdinalIgnoreCase)
            && parent.Parent?.Parent is { } installation
            && File.Exists(Path.Combine(installation.FullName, "launcher-config.json")))
        {
            _desktopInstallationRoot = installation.FullName;
        }

        _window.Loaded += OnDesktopUpdatesLoaded;
        DesktopUpdateButton.Click += OnDesktopUpdateClick;

        _desktopUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _desktopUpdateTimer.Tick += OnDesktopUpdateTimer;
        _desktopUpdateTimer.Start();
    }

    private void OnDesktopUpdatesLoaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        // Unsubscribing makes only the first Loaded event start a check.
        _window.Loaded -= OnDesktopUpdatesLoaded;
        _ = CheckDesktopUpdateAsync();
    }
    private void OnDesktopUpdateTimer(object? sender, EventArgs e) => _ = CheckDesktopUpdateAsync();

    private async Task CheckDesktopUpdateAsync()
    {
        if (_desktopUpdateBusy || _desktopUpdateCancellation.IsCancellationRequested) return;
        _desktopUpdateBusy = true;
        try
        {
            // The entry assembly's version is read as three parts; if it cannot be parsed the
            // check stops and the button keeps its previous state.
            if (!ProductVersion.TryParse(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3), out var current))
                return;

            using var feed = new LauncherReleaseFeed(LauncherConfiguration.Read(_desktopInstallationRoot));
            var result = await feed.CheckAsync(current, _desktopUpdateCancellation.Token);
            // A release is kept only if it is newer and has an install package; otherwise the
            // button is hidden.
            _desktopUpdate = result.IsLatest || !result.HasInstallPackage ? null : result;
            DesktopUpdateButton.Visibility = _desktopUpdate is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (_desktopUpdate is not null)
                DesktopUpdateButton.ToolTip = $"InRef {result.LatestVersion} is available. Save all boards and download update.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Info("Update", "Update check unavailable: " + ex.Message); }
        finally { _desktopUpdateBusy = false; }
    }

    private async void OnDesktopUpdateClick(object? sender, System.Windows.RoutedEventArgs e)
    {
        // A local copy keeps the release for the status messages after the field is cleared on
        // success.
        var release = _desktopUpdate;
        if (_desktopUpdateBusy || release is null) return;
        _desktopUpdateBusy = true;
        DesktopUpdateButton.IsEnabled = false;
        try
        {
            // The in-progress stroke is committed first so the save below includes it.
            _commitStroke();
            if (!BoardCloseGuard.SaveAllBeforeUpdate(_vm))
            {
                _vm.StatusText = "Update stopped. Save every board before downloading the update.";
                return;
            }

            _vm.StatusText = $"Work saved. Downloading InRef {release.LatestVersion}...";
            using var installer = new LauncherUpdateInstaller(_desktopInstallationRoot);
            // Progress reports arriving after cancellation are ignored rather than written to the
            // status text.
            var progress = new Progress<LauncherUpdateProgress>(value => { if (!_desktopUpdateCancellation.IsCancellationRequested) _vm.StatusText = $"{value.Stage} — {value.Percentage:0}%"; });
            await installer.InstallAsync(release, progress, _desktopUpdateCancellation.Token);
            _desktopUpdate = null;
            // After a successful install, periodic checks stop and the button stays hidden.
            _desktopUpdateTimer?.Stop();
            DesktopUpdateButton.Visibility = Visibility.Collapsed;
            _vm.StatusText = $"InRef {release.LatestVersion} is ready. Reopen InRef from its launcher to use the update.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _vm.StatusText = "Update download failed. Your saved boards are safe; click the green arrow to retry.";
            AppLog.Info("Update", "Update failed: " + ex.Message);
        }
        finally
        {
            // Re-enabling runs after success too, but the button is collapsed by then.
            _desktopUpdateBusy = false;
            DesktopUpdateButton.IsEnabled = true;
        }
    }

    public void Dispose()
    {
        _window.Loaded -= OnDesktopUpdatesLoaded;
        DesktopUpdateButton.Click -= OnDesktopUpdateClick;
        _desktopUpdateTimer?.Stop();
        if (_desktopUpdateTimer is not null) _desktopUpdateTimer.Tick -= OnDesktopUpdateTimer;
        // Cancelling here ends any running check or download through the swallowed
        // OperationCanceledException.
        _desktopUpdateCancellation.Cancel();
    }
}
