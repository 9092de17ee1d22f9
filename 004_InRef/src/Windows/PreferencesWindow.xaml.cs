using System.Linq;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Windows;

/// <summary>
/// The editor's preferences: general interface options, board options and the bridges. One window
/// serves the whole application; asking again brings it forward on the requested tab.
/// </summary>
public partial class PreferencesWindow : Window
{
    public PreferencesWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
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
}
