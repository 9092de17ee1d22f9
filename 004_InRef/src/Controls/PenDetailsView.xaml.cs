/*
 * Pen details panel code-behind: one mouse handler opens a colour picker owned by the containing
 * window, another shows the saved-swatch context menu for the current colour, and both need a
 * PenBrushDetailsContext data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class PenDetailsView : UserControl
{
    public PenDetailsView()
    {
        InitializeComponent();
    }

    private void OnPickColor(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled even when no matching data context is present.
        e.Handled = true;
        if (DataContext is PenBrushDetailsContext viewModel)
        {
            viewModel.PickColor(Window.GetWindow(this));
        }
    }

    private void OnColourSwatchContextMenu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || DataContext is not PenBrushDetailsContext viewModel)
        {
            return;
        }

        // Unlike the picker handler, the event is marked handled only when both the element and
        // the context exist.
        e.Handled = true;
        ColorPickerService.ShowSavedSwatchContextMenu(element, viewModel.ColorArgb);
    }
}
