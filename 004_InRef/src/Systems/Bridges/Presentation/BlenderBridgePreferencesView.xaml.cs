/*
 * WPF settings panel that displays and changes the static Blender bridge service state. On load it
 * subscribes once to the service's StateChanged event and starts a one-second timer. Both of
 * these, and each settings action except opening the folder, end in LoadUi, which rewrites all
 * controls from the service. Unloading stops the timer and unsubscribes, so the static event no
 * longer references the view. A suppression flag stops LoadUi's own checkbox writes from being
 * treated as user toggles in OnEnabledChanged.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using InRef.Services.Bridges;

namespace InRef.Systems.Bridges.Presentation;

public partial class BlenderBridgePreferencesView : UserControl
{
    /// <summary>
    /// Refreshes the panel every second while the view is loaded, alongside the event-driven
    /// refreshes.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True only while LoadUi is writing controls; OnEnabledChanged returns early when it is set.
    /// </summary>
    private bool _suppressUi;
    /// <summary>
    /// Keeps the handler from being added twice if Loaded fires again before Unloaded.
    /// </summary>
    private bool _subscribed;

    public BlenderBridgePreferencesView()
    {
        InitializeComponent();
        _statusTimer.Tick += (_, _) => LoadUi();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            BlenderBridgeService.StateChanged += OnBridgeStateChanged;
            _subscribed = true;
        }

        _statusTimer.Start();
        LoadUi();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _statusTimer.Stop();
        if (_subscribed)
        {
            BlenderBridgeService.StateChanged -= OnBridgeStateChanged;
            _subscribed = false;
        }
    }

    /// <summary>
    /// The service event may be raised off the UI thread, so the refresh is queued on the
    /// dispatcher.
    /// </summary>
    private void OnBridgeStateChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(LoadUi);

    private void LoadUi()
    {
        _suppressUi = true;
        try
        {
            EnabledCheck.IsChecked = BlenderBridgeService.IsEnabled;
            StatusText.Text = BlenderBridgeService.Status;
            ExecutableText.Text = string.IsNullOrWhiteSpace(BlenderBridgeService.ConfiguredExecutablePath)
                ? "Auto-detect when enabled"
                : BlenderBridgeService.ConfiguredExecutablePath;
            string fingerprint = BlenderBridgeService.AddonFingerprint;
            // Shows at most 12 characters: a 40-character fingerprint shows its first 12, and a
            // 9-character one shows all 9.
            string shortFingerprint = fingerprint.Length > 12 ? fingerprint[..12] : fingerprint;
            VersionText.Text = $"InRef Bridge {BlenderBridgeService.AddonVersion} · manifest {BlenderBridgeService.ManifestVersion} · verified {shortFingerprint}";
            // Reinstall is offered only when the bridge is enabled and an executable path is
            // stored.
            ReinstallButton.IsEnabled = BlenderBridgeService.IsEnabled && !string.IsNullOrWhiteSpace(BlenderBridgeService.ConfiguredExecutablePath);
        }
        finally { _suppressUi = false; }
    }

    private async void OnEnabledChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressUi)
        {
            return;
        }

        // Locks both controls during the await so no second toggle or reinstall starts; finally
        // re-enables the checkbox, and LoadUi recomputes the button.
        EnabledCheck.IsEnabled = false;
        ReinstallButton.IsEnabled = false;
        try
        {
            // Cancellation is swallowed, and the panel then shows whatever state the service ended
            // in.
            await BlenderBridgeService.ConfigureAsync(EnabledCheck.IsChecked == true);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            EnabledCheck.IsEnabled = true;
            LoadUi();
        }
    }

    private void OnChooseBlender(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose Blender",
            Filter = "Blender executable (blender.exe)|blender.exe",
            CheckFileExists = true,
            Multiselect = false,
            FileName = "blender.exe"
        };
        // File.Exists is false for a null or empty path, so the dialog opens in its default folder
        // when none is set.
        if (File.Exists(BlenderBridgeService.ConfiguredExecutablePath))
        {
            dialog.InitialDirectory = Path.GetDirectoryName(BlenderBridgeService.ConfiguredExecutablePath);
        }

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // A rejected path shows the returned error; LoadUi runs either way to show the stored
        // value.
        if (!BlenderBridgeService.SetExecutablePath(dialog.FileName, out string? error))
        {
            MessageBox.Show(Window.GetWindow(this), error, "Choose Blender", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        LoadUi();
    }

    private async void OnReinstallAddon(object sender, RoutedEventArgs e)
    {
        EnabledCheck.IsEnabled = false;
        ReinstallButton.IsEnabled = false;
        try { await BlenderBridgeService.ReinstallAsync(); }
        catch (OperationCanceledException) { }
        finally { EnabledCheck.IsEnabled = true; LoadUi(); }
    }

    private void OnOpenBridgeFolder(object sender, RoutedEventArgs e)
    {
        // Creates the queue folder if needed, then opens Explorer on its parent directory rather
        // than the queue folder itself.
        Directory.CreateDirectory(BlenderBridgeService.QueuePath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe",
            Path.GetDirectoryName(BlenderBridgeService.QueuePath)!) { UseShellExecute = true });
    }
}
