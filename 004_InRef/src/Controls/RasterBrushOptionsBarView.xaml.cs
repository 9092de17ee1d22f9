/*
 * Code-behind for the raster brush options bar, forwarding button clicks and keyboard input to the
 * RasterBrushOptionsBarContext found in DataContext; every handler does nothing when DataContext
 * is of another type. Checking the brush picker button clears the search text, refreshes the brush
 * list and then moves focus into the search box. Down arrow moves focus from the search box into
 * the results, and a click or Enter on a result commits it through SelectBrushAndClose. That
 * method sets the selected brush, clears the search, closes the popup and unchecks the button so
 * the toggle and the popup stay in step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class RasterBrushOptionsBarView : UserControl
{
    public RasterBrushOptionsBarView()
    {
        InitializeComponent();
    }

    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        // The event is marked handled before the context check, so it stops routing even when no
        // context is bound; the clicked element is passed on as the anchor.
        e.Handled = true;
        if (DataContext is RasterBrushOptionsBarContext context)
        {
            context.PickColor(Window.GetWindow(this), sender as FrameworkElement);
        }
    }

    private void OnResetBrush(object sender, RoutedEventArgs e)
    {
        if (DataContext is RasterBrushOptionsBarContext context)
        {
            context.ResetBrush();
        }

        e.Handled = true;
    }

    private void OnTestBrush(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RasterBrushOptionsBarContext context)
        {
            return;
        }

        // The preview starts from the selected library brush's preset and falls back to the
        // current preset when no brush is selected.
        var preview = new AssetLibraryBrushPreview(
            context.SelectedBrush?.BrushPreset ?? context.CurrentPreset,
            context.CurrentPreset,
            context.ApplySavedSettings,
            context.SettingsKey);

        var window = new Window
        {
            Title = "Test brush · " + context.ActiveBrushName,
            Width = 540,
            Height = 690,
            MinWidth = 420,
            MinHeight = 420,
            Content = new ScrollViewer
            {
                Content = preview,
                Margin = new Thickness(18),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Resource references resolve by key rather than copying values now, so the dialog's
        // colours follow later changes to those resources.
        window.SetResourceReference(BackgroundProperty, "Brush.PanelBg");
        window.SetResourceReference(ForegroundProperty, "Brush.Text");
        // ShowDialog blocks until the window closes, and the preview is disposed on close, so it
        // is not used after this handler returns.
        window.Closed += (_, _) => preview.Dispose();
        window.ShowDialog();
        e.Handled = true;
    }

    private async void OnBrushPickerClick(object sender, RoutedEventArgs e)
    {
        if (BrushPickerButton.IsChecked != true || DataContext is not RasterBrushOptionsBarContext context)
        {
            return;
        }

        context.BrushSearchText = string.Empty;
        await context.RefreshAsync();
        // The button is checked again after the await because it may have been unchecked while the
        // refresh ran.
        if (BrushPickerButton.IsChecked == true)
        {
            // Focus is queued at Input priority, which runs after pending Render and Loaded work,
            // instead of being set immediately.
            Dispatcher.BeginInvoke(() =>
            {
                BrushSearchBox.Focus();
                Keyboard.Focus(BrushSearchBox);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void OnBrushResultPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement climbs from the clicked element to its ListBoxItem; clicks on empty
        // space or the scroll bar find no item and stay unhandled.
        if (sender is not ListBox list || ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is not ListBoxItem item ||
            item.DataContext is not LocalAssetLibraryEntry brush)
        {
            return;
        }

        SelectBrushAndClose(brush);
        e.Handled = true;
    }

    private void OnBrushResultsPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || BrushResultsList.SelectedItem is not LocalAssetLibraryEntry brush)
        {
            return;
        }

        SelectBrushAndClose(brush);
        e.Handled = true;
    }

    private void OnBrushSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && BrushResultsList.Items.Count > 0)
        {
            // A SelectedIndex of -1 becomes 0, and an existing selection is kept; for example,
            // index 3 stays 3.
            BrushResultsList.SelectedIndex = Math.Max(0, BrushResultsList.SelectedIndex);
            BrushResultsList.Focus();
            // The container can be null if it has not been generated, and then only the list
            // itself keeps focus.
            if (BrushResultsList.ItemContainerGenerator.ContainerFromIndex(BrushResultsList.SelectedIndex) is ListBoxItem item)
            {
                item.Focus();
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && BrushResultsList.SelectedItem is LocalAssetLibraryEntry brush)
        {
            SelectBrushAndClose(brush);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shared by the click, results Enter and search Enter paths.
    /// </summary>
    private void SelectBrushAndClose(LocalAssetLibraryEntry brush)
    {
        if (DataContext is not RasterBrushOptionsBarContext context)
        {
            return;
        }

        context.SelectedBrush = brush;
        context.BrushSearchText = string.Empty;
        BrushPickerPopup.Close();
        BrushPickerButton.IsChecked = false;
    }
}
