/*
 * On a click, switches the main view model to the selection tool, starts parenting mode on it,
 * then returns keyboard focus to the main window's board.
 */
using System.Windows;
using System.Windows.Controls;

namespace InRef.Controls;

public partial class ParentingToolRailButton : UserControl
{
    public ParentingToolRailButton()
    {
        InitializeComponent();
    }

    private void OnParentClick(object sender, RoutedEventArgs e)
    {
        // Without a MainViewModel data context, no mode is started, but the board is still
        // focused.
        if (DataContext is ViewModels.MainViewModel viewModel)
        {
            viewModel.ActivateSelectionTool();
            viewModel.ParentingMode.Begin(viewModel);
        }
        (Window.GetWindow(this) as MainWindow)?.Board?.Focus();
    }
}
