/*
 * Code-behind for a list of raster layers. A button asks the hosting MainWindow to open image
 * adjustments for the active raster image, and a preview mouse press selects the clicked row.
 * Enter or Escape in a layer name box commits or discards the edit and returns focus to the list.
 */
using InRef.ViewModels;
using InRef.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace InRef.Controls;

public partial class RasterLayerStackView : UserControl
{
	public RasterLayerStackView()
	{
		InitializeComponent();
	}

	private void OnOpenImageAdjustments(object sender, RoutedEventArgs e)
	{
		if (Window.GetWindow(this) is MainWindow win)
		{
			// The returned task is discarded. Without a MainViewModel, null is passed.
			_ = win.OpenImageAdjustmentsAsync((DataContext as MainViewModel)?.ActiveRasterImageItem);
		}
	}

	private void OnLayerRowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (sender is not DependencyObject origin)
		{
			return;
		}

		// Walks up the visual tree from the sender, so a press on any element inside a row selects
		// that row.
		ListBoxItem row = FindAncestor<ListBoxItem>(origin);
		if (row != null && !row.IsSelected)
		{
			row.IsSelected = true;
		}
	}

	private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
	{
		for (DependencyObject current = source; current != null; current = VisualTreeHelper.GetParent(current))
		{
			if (current is T match)
			{
				return match;
			}
		}

		return null;
	}

	private void OnLayerNamePreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender is not TextBox textBox)
		{
			return;
		}

		if (e.Key == Key.Enter)
		{
			// Enter pushes the typed text to the bound source, while Escape reloads the text from
			// the source and drops the edit.
			textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			Keyboard.ClearFocus();
			RasterLayerList.Focus();
			e.Handled = true;
			return;
		}

		if (e.Key == Key.Escape)
		{
			textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
			Keyboard.ClearFocus();
			RasterLayerList.Focus();
			e.Handled = true;
		}
	}
}
