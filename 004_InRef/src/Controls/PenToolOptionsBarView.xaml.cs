/*
 * Pen tool options bar whose colour button opens the picker through the PenBrushDetailsContext,
 * passing the owning window and the clicked element, which is null if the sender is not a
 * FrameworkElement.
 */
using System.Windows;
using System.Windows.Controls;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class PenToolOptionsBarView : UserControl
{
    public PenToolOptionsBarView()
    {
        InitializeComponent();
    }

    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        if (DataContext is PenBrushDetailsContext viewModel)
        {
            viewModel.PickColor(Window.GetWindow(this), sender as FrameworkElement);
        }
    }
}
