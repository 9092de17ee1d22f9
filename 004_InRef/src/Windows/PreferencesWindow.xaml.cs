using System.Linq;
using System.Windows;
using InRef.Services;
using InRef.Services.Bridges;
using InRef.ViewModels;

namespace InRef.Windows;

/// <summary>
/// The editor's preferences: general interface options, board options and the bridges. One window
/// serves the whole application; asking again brings it forward on the requested tab.
/// </summary>
public partial class PreferencesWindow : Window
{
    private readonly MainViewModel _viewModel;

    public PreferencesWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    public static PreferencesWindow ShowForOwner(Window owner, MainViewModel viewModel, bool selectBoard = false, bool selectBridges = false)
    {
        PreferencesWindow window = Application.Current?.Windows.OfType<PreferencesWindow>().FirstOrDefault(candidate => candidate.IsLoaded)
            ?? new PreferencesWindow(viewModel) { Owner = owner };
        if (selectBoard)
        {
            window.Tabs.SelectedItem = window.BoardPreferencesTab;
        }
        else if (selectBridges)
        {
            window.Tabs.SelectedItem = window.BridgesPreferencesTab;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        return window;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void OnBrowserBridgeEnabledClicked(object sender, RoutedEventArgs e) =>
        _viewModel.ConfigureBrowserBridge(((System.Windows.Controls.CheckBox)sender).IsChecked == true);

    private void OnCopyBrowserBridgeToken(object sender, RoutedEventArgs e) =>
        BrowserExtensionResultText.Text = ClipboardUtil.TrySetText(_viewModel.BrowserBridgeToken)
            ? "Pairing token copied."
            : "The clipboard is busy; the token was not copied.";

    private void OnRegenerateBrowserBridgeToken(object sender, RoutedEventArgs e)
    {
        _viewModel.RegenerateBrowserBridgeToken();
        BrowserExtensionResultText.Text = "A new pairing token was made; paste it into the extension's options.";
    }

    /// <summary>
    /// Copies the bundled extension to the per-user folder and opens the browser's extensions page,
    /// where the folder shown is loaded with "Load unpacked".
    /// </summary>
    private void OnPrepareBrowserExtension(object sender, RoutedEventArgs e)
    {
        var result = BrowserExtensionInstaller.PrepareAndOpen(Enum.Parse<ChromiumBrowserKind>((string)((FrameworkElement)sender).Tag));
        BrowserExtensionResultText.Text = string.IsNullOrEmpty(result.ExtensionPath)
            ? result.Message
            : result.Message + Environment.NewLine + result.ExtensionPath;
    }
}
