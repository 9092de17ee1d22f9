/*
 * Code-behind for the tool details panel, where each handler reads the view model from the
 * sender's own DataContext, meaning the individual colour or brush library entry rather than the
 * view's DataContext. Colour swatches open a picker or a saved-swatch context menu, and brush
 * library entries refresh their contents when the drop-down opens and after the asset library is
 * opened.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using InRef.Models.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Controls
{
    public partial class ToolDetailsView : UserControl
    {
        public ToolDetailsView()
        {
            InitializeComponent();
        }

        private void OnPickColor(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is ToolDetailsColorEntryViewModel color)
            {
                color.PickColor(Window.GetWindow(this));
            }
        }

        private void OnColourSwatchContextMenu(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement anchor ||
                anchor.DataContext is not ToolDetailsColorEntryViewModel entry)
            {
                return;
            }

            e.Handled = true;
            // Handled is set only after both checks pass, so right-clicks on other elements keep
            // routing.
            Services.ColorPickerService.ShowSavedSwatchContextMenu(anchor, entry.ColorArgb);
        }

        private async void OnRasterBrushDropDownOpened(object sender, EventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ToolDetailsBrushLibraryEntryViewModel library)
            {
                // Refreshing on each open means the drop-down shows the library as it is now.
                await library.RefreshAsync();
            }
        }

        private async void OnOpenRasterBrushLibrary(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is not ToolDetailsBrushLibraryEntryViewModel library)
            {
                return;
            }

            var editor = Window.GetWindow(this);
            // The MainWindow is searched for first as this view's window, then as that window's
            // owner, then as the application's main window.
            if (editor is not MainWindow mainWindow)
            {
                mainWindow = editor?.Owner as MainWindow ?? Application.Current?.MainWindow as MainWindow;
            }

            // If no MainWindow is found, the library is not opened but the entry is still
            // refreshed.
            mainWindow?.OpenLocalAssetLibrary(LocalAssetLibraryContentKind.Brush);
            await library.RefreshAsync();
        }
    }
}
